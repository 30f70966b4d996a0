/*
 * Picks the repair to recommend when Windows Update is stuck, and runs the update-cache reset. The
 * diagnosis helpers read the collected facts (FattiWindowsUpdate) and write into a
 * DiagnosiWindowsUpdate: they add signals and can overwrite CuraConsigliata and EtichettaCura, so
 * a helper that runs later replaces an earlier choice unless it checks for it first.
 * CuraDellaDiagnosi reduces a diagnosis to one repair key, and Spiega turns it into plain
 * sentences. Ripara refuses before stopping anything when a service is blocklisted, a required
 * service is off, or a postpone reason is given. Otherwise it writes a recovery entry in the
 * register, moves SoftwareDistribution and catroot2, restarts what it stopped, and then closes or
 * removes that entry.
 */
namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Fa riprendere Windows Update quando è bloccato.
/// </summary>
public sealed partial class DottoreWindowsUpdate
{
    /// <summary>
    /// Looks past the code Windows Update reports. It does nothing when a service must be
    /// re-enabled, when a silent cause is already set, or when no failure was repeated with a code
    /// that counts. It takes the oldest such failure. If the component log holds a different code,
    /// logged since that failure began, and that code has a specific cure, that cure replaces the
    /// recommendation. Otherwise, if the cache was set aside after the failure began and the
    /// failure came back after that, it moves up to the deep reset.
    /// </summary>
    private static void CausaVeraEScala(FattiWindowsUpdate f, DiagnosiWindowsUpdate d, string codiceNoto)
    {
        // Se c'è un pezzo da sistemare la cura è già lì e bastano due frasi in meno: la
        // spiegazione di questo cartiglio è per chi non ha altro da fare che guardare.
        if (d.ServeRiattivare || d.CausaSilenziosa) return;

        // Il fallimento aperto più vecchio fra quelli ripetuti, lasciando fuori i codici che non
        // indicano un guasto: se il registro dei componenti (CBS.log) ha una causa precisa da quel
        // giorno in poi, la cura è quella.
        var causa = f.Aperti
            .Where(a => a.Tentativi >= 2 && !CodiceNonApplicabile(a.Codice))
            .OrderBy(a => a.DalGiorno)
            .FirstOrDefault();
        // Only failures tried at least twice are considered, so with none of them there is neither
        // a component cause nor an escalation to report.
        if (causa == null) return;

        CausaDaiComponenti? vera = f.CausaCbs;
        // The log date is compared with the failure's day at midnight, so any log time on that
        // same day qualifies. Example: a failure open since three days ago and a log cause written
        // today match. A log code equal to the reported one (case ignored) adds nothing new and is
        // skipped.
        if (vera != null && vera.Quando >= causa.DalGiorno.Date && !string.Equals(vera.Codice, codiceNoto, StringComparison.OrdinalIgnoreCase))
        {
            string curaVera = CuraPerCodice(vera.Codice);
            // An empty cure means no specific repair is known for the log code, so the code falls
            // through to the escalation check instead of reporting the component cause.
            if (curaVera.Length > 0)
            {
                d.CuraConsigliata = curaVera;
                // The label comes from EtichettaPerCura, so a cure key it doesn't list gets the
                // generic "Repair" button text.
                d.EtichettaCura = EtichettaPerCura(curaVera);

                // The package phrase is added only when the log named a package; otherwise the
                // sentence ends right after the code and its name.
                string pacchetto = vera.Pacchetto.Length > 0 ? BraleTra.Helpers.Loc.T(" per il pacchetto {0}", " for package {0}", vera.Pacchetto) : "";
                string significato = SignificatoDelCodice(vera.Codice);
                d.Segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "causa-cbs:" + vera.Codice.ToLowerInvariant(),
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = BraleTra.Helpers.Loc.T("La causa vera è nell'archivio dei componenti di Windows", "The real cause is in the Windows component store"),
                    Dettaglio = BraleTra.Helpers.Loc.T("Windows Update dice {0}, ma il registro dei componenti di Windows (CBS.log) scrive {1}{2}{3}.", "Windows Update says {0}, but the Windows component log (CBS.log) says {1}{2}{3}.", codiceNoto.Length > 0 ? codiceNoto : BraleTra.Helpers.Loc.T("un errore senza codice", "an error with no code"), vera.Codice, vera.Nome.Length > 0 ? " (" + vera.Nome + ")" : "", pacchetto) + (significato.Length > 0 ? " " + BraleTra.Helpers.Loc.T("Vuol dire: {0}.", "It means: {0}.", significato) : "") + " " + PercheQuellaCura(vera.Codice),
                    RisoltoDa = curaVera,
                });
                // Returning here skips the escalation, because a specific component cause takes
                // the place of the cache-reset path entirely.
                return;
            }
        }

        // Escalation needs an order in time: the cache was set aside after the failure began, and
        // the failure was tried again after that. Example: failing since day 1, cache moved on day
        // 3, last attempt on day 5 → escalate; a last attempt on day 2 → no escalation. It also
        // applies only when no cure or the plain cache reset is recommended, so a more specific
        // cure chosen earlier is kept.
        var cache = f.UltimaCacheMessaDaParte;
        // La cache era già stata messa da parte dopo il primo fallimento, e l'aggiornamento è
        // fallito di nuovo: si passa al ripristino profondo.
        bool siScala = (d.CuraConsigliata.Length == 0 || string.Equals(d.CuraConsigliata, "windows-update.ripristina", StringComparison.Ordinal))
            && cache is not null && cache > causa.DalGiorno && causa.UltimoTentativo > cache;
        if (siScala)
        {
            d.CuraConsigliata = "windows-update.profondo";
            d.EtichettaCura = EtichettaPerCura("windows-update.profondo");
        }
        if (siScala)
        {
            // The signal code uses the KB number when there is one and the update name otherwise;
            // cache is non-null here because siScala required it.
            d.Segnali.Add(new SegnaleWindowsUpdate
            {
                Codice = "scala:" + (causa.Kb.Length > 0 ? causa.Kb : causa.Nome),
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = BraleTra.Helpers.Loc.T("Mettere da parte la cache non è bastato", "Setting the cache aside wasn't enough"),
                Dettaglio = BraleTra.Helpers.Loc.T("La cache di Windows Update è stata messa da parte il {0}, e l'aggiornamento {1} è fallito di nuovo dopo. Rifarlo non serve: il passo successivo è il ripristino profondo dei componenti di Windows Update (servizi, coda dei download, identità del client), con Annulla.", "The Windows Update cache was set aside on {0}, and update {1} failed again afterwards. Doing it again won't help: the next step is the deep reset of the Windows Update components (services, download queue, client identity), with Undo.", cache!.Value.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM"), BraleTra.Helpers.Loc.CulturaDelleDate), causa.Nome),
                RisoltoDa = "windows-update.profondo",
            });
        }
    }

    /// <summary>
    /// Le cause note del codice 0x800f0922: la partizione di avvio (EFI) piena, un'attività di
    /// sistema rovinata, un componente di .NET Framework che fallisce.
    ///
    /// Se nessuna si trova, si dice comunque ciò che si è controllato.
    /// </summary>
    private static void Cause0922InDiagnosi(FattiWindowsUpdate f, DiagnosiWindowsUpdate d)
    {
        var c = f.Cause0922;
        bool qualcosa = false;
        // A negative free-space value means the EFI partition wasn't read, so mb stays empty and
        // each message falls back to wording without a number.
        string mb = c.EspLiberoMb >= 0 ? BraleTra.Helpers.Loc.Numero(c.EspLiberoMb, 0) : "";

        // A low EFI reading or a log hint is enough to add the signal; what the signal says and
        // whether the cure changes both depend on CbsSpazioEsp.
        if (c.EspStretta)
        {
            qualcosa = true;
            d.Segnali.Add(new SegnaleWindowsUpdate
            {
                Codice = "0922-efi",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = mb.Length > 0
                    ? BraleTra.Helpers.Loc.T("La partizione di avvio (EFI) ha solo {0} MB liberi", "The boot partition (EFI) has only {0} MB free", mb)
                    : BraleTra.Helpers.Loc.T("Il registro dell'installazione dice che la partizione di avvio (EFI) è piena", "The install log says the boot partition (EFI) is full"),
                Dettaglio = BraleTra.Helpers.Loc.T("È una causa di 0x800f0922 descritta da Microsoft: con 10 MB o meno liberi l'aggiornamento arriva al 35-36% del riavvio e torna indietro (“Annullamento delle modifiche”). ", "It's a cause of 0x800f0922 described by Microsoft: with 10 MB or less free the update gets to 35-36% of the restart and rolls back (“Undoing changes”). ") + (c.CbsSpazioEsp
                    ? BraleTra.Helpers.Loc.T("Qui il registro dell'installazione lo conferma. La riparazione applica la soluzione di Microsoft (un'impostazione del registro, col valore di prima e l'annullo), poi serve un riavvio e un nuovo tentativo.", "Here the install log confirms it. The repair applies Microsoft's fix (a registry setting, with the previous value and undo), then a restart and a new attempt are needed.")
                    : BraleTra.Helpers.Loc.T("Il registro dell'installazione non lo conferma, quindi BraleTra non cambia niente: se l'errore resta, installa l'aggiornamento più recente, che Microsoft ha corretto dal 26/05/2026.", "The install log doesn't confirm it, so BraleTra changes nothing: if the error stays, install the latest update, which Microsoft fixed as of May 26, 2026.")) + " " + BraleTra.Helpers.Loc.T("I file della partizione EFI non si cancellano mai: il computer potrebbe non avviarsi più.", "Files in the EFI partition are never deleted: the computer might no longer start."),
            });
            // Only an install-log confirmation sets the EFI fix as the cure; without it the signal
            // is informational and the earlier recommendation stays.
            if (c.CbsSpazioEsp)
            {
                d.CuraConsigliata = "windows-update.efi";
                // The label is set directly because EtichettaPerCura has no case for this key and
                // would give the generic "Repair".
                d.EtichettaCura = BraleTra.Helpers.Loc.T("Applica la soluzione per la partizione EFI", "Apply the EFI partition fix");
            }
        }

        // Per un'attività di sistema rovinata nessuna cura di qui serve: la soluzione la fa un tecnico.
        if (c.AttivitaRovinata)
        {
            qualcosa = true;
            d.Segnali.Add(new SegnaleWindowsUpdate
            {
                Codice = "0922-attivita",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = BraleTra.Helpers.Loc.T("Un'attività di sistema di Windows è rovinata", "A Windows system task is damaged"),
                Dettaglio = BraleTra.Helpers.Loc.T("L'Utilità di pianificazione non riesce a caricare l'attività {0}, e Microsoft la indica come causa di 0x800f0922. La soluzione di Microsoft tocca le voci interne dell'Utilità di pianificazione: la fa un tecnico, con la guida “Error code 0x800F0922 when installing Windows updates”. La riparazione dei file di Windows qui non serve.", "Task Scheduler can't load the task {0}, and Microsoft names it as a cause of 0x800f0922. Microsoft's fix touches the internal entries of Task Scheduler: a technician does it, with the guide “Error code 0x800F0922 when installing Windows updates”. The Windows file repair doesn't help here.", @"\Microsoft\Windows\PI\SecureBootEncodeUEFI"),
            });
        }

        // Un componente di .NET Framework fallito si cura con la riparazione dei file di Windows.
        bool netFalliti = f.Aperti.Any(a => a.Codice.Equals("0x800F0922", StringComparison.OrdinalIgnoreCase) && a.Titolo.IndexOf(".NET Framework", StringComparison.OrdinalIgnoreCase) >= 0)
            || f.TitoliFalliti.Any(t => t.IndexOf(".NET Framework", StringComparison.OrdinalIgnoreCase) >= 0);
        // A .NET failure is recognised either from an open 0x800F0922 failure whose title mentions
        // .NET Framework, or from any failed title mentioning it, whatever its code.
        if (netFalliti)
        {
            qualcosa = true;
            d.Segnali.Add(new SegnaleWindowsUpdate
            {
                Codice = "0922-net",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = BraleTra.Helpers.Loc.T("Fallisce un componente di .NET Framework", "A .NET Framework component fails"),
                Dettaglio = BraleTra.Helpers.Loc.T("Per 0x800f0922 su .NET Framework il passo di Microsoft è la riparazione dei file di Windows (DISM): è la riparazione proposta qui.", "For 0x800f0922 on .NET Framework Microsoft's step is the Windows file repair (DISM): it's the repair offered here."),
            });
            // The EFI fix set above wins; otherwise the file repair replaces whatever cure was
            // recommended before.
            if (d.CuraConsigliata != "windows-update.efi")
            {
                d.CuraConsigliata = "integrita.procedura";
                d.EtichettaCura = EtichettaPerCura("integrita.procedura");
            }
        }

        // When none of the three causes matched, a signal with no severity lists what was checked,
        // including the EFI free space when it was read.
        if (!qualcosa) d.Segnali.Add(new SegnaleWindowsUpdate
        {
            Codice = "0922-controllato",
            Gravita = GravitaGuaio.Nessuna,
            Titolo = BraleTra.Helpers.Loc.T("Le cause note di 0x800f0922 controllate", "The known causes of 0x800f0922 checked"),
            Dettaglio = ((mb.Length > 0 ? BraleTra.Helpers.Loc.T("Partizione EFI: {0} MB liberi, nella norma. ", "EFI partition: {0} MB free, within normal range. ", mb) : BraleTra.Helpers.Loc.T("Partizione EFI: non letta. ", "EFI partition: not read. ")) + BraleTra.Helpers.Loc.T("Nessuna attività di sistema rovinata. Resta la connessione ai server di Microsoft: se c'è una VPN, staccala e riprova l'aggiornamento.", "No damaged system task. That leaves the connection to Microsoft's servers: if a VPN is on, disconnect it and retry the update.")),
        });
    }

    /// <summary>
    /// Reduces a diagnosis to one repair key. A null or unread diagnosis gives empty, and a
    /// disabled service gives re-enable. A specific cure is returned when the diagnosis is in
    /// trouble or needs watching. The plain cache reset is returned when it is in trouble with no
    /// specific cure. Anything else gives empty, so a specific cure on a healthy diagnosis is not
    /// offered.
    /// </summary>
    public static string CuraDellaDiagnosi(DiagnosiWindowsUpdate? d)
    {
        if (d is null || !d.Letta) return "";
        if (d.ServeRiattivare) return "windows-update.riattiva";
        // La causa concreta appena scoperta (se c'è) è più precisa del generico "Ripara".
        if (d.CuraConsigliata.Length > 0 && (d.InDifficolta || d.DaGuardare)) return d.CuraConsigliata;
        return d.InDifficolta ? "windows-update.ripristina" : "";
    }

    /// <summary>
    /// I codici di Windows Update che non indicano un guasto da curare: un aggiornamento
    /// fallito con uno di questi non fa cercare una causa.
    /// </summary>
    public static bool CodiceNonApplicabile(string? codice)
    {
        // Null becomes empty, then the text is trimmed and upper-cased, so " 0x80070103 " matches;
        // the upper-casing is why the literals are written with "0X".
        string c = (codice ?? "").Trim().ToUpperInvariant();
        return c is "0X80070103" or "0X80240017" or "0X800F081E" or "0X80240020";
    }

    /// <summary>
    /// Builds a list of repair keys joined by pipes. The generic repair and the cache reset are
    /// always there, followed by the specific cure when CuraPerCodice has one. Example: a code with
    /// no specific cure gives exactly "ripara|windows-update.ripristina".
    /// </summary>
    public static string CureDelCodice(string codice)
    {
        string specifica = CuraPerCodice(codice);
        return "ripara|windows-update.ripristina" + (specifica.Length > 0 ? "|" + specifica : "");
    }

    /// <summary>L'etichetta (in due lingue) del pulsante di ogni cura che Windows Update può usare.</summary>
    private static string EtichettaPerCura(string chiave) => chiave switch
    {
        "windows-update.ripristina" => BraleTra.Helpers.Loc.T("Metti da parte la cache", "Set the cache aside"),
        "integrita.procedura"       => BraleTra.Helpers.Loc.T("Ripara i file di Windows", "Repair the Windows files"),
        "windows-update.riattiva"   => BraleTra.Helpers.Loc.T("Riattiva", "Re-enable"),
        "rete.profondo"             => BraleTra.Helpers.Loc.T("Ripristino profondo della rete", "Deep network reset"),
        "spazio.pulizia"            => BraleTra.Helpers.Loc.T("Libera spazio", "Free up space"),
        "spazio.componenti"         => BraleTra.Helpers.Loc.T("Pulisci i componenti di Windows", "Clean up Windows components"),
        "ora.sincronizza"           => BraleTra.Helpers.Loc.T("Sincronizza l'ora", "Sync the time"),
        "windows-update.profondo"   => BraleTra.Helpers.Loc.T("Ripristina Windows Update a fondo", "Reset Windows Update in depth"),
        _ => BraleTra.Helpers.Loc.T("Ripara", "Repair"),
    };

    /// <summary>
    /// Writes the plain-language summary of a diagnosis. With no severity it joins the good facts
    /// with commas, leaving out any whose value is negative, meaning unread. Otherwise it opens
    /// with the severity sentence and adds one advice line. In order of priority, that line covers
    /// a disabled service, a silent cause with or without its text, trouble (with the low-space
    /// wording when space is needed and under 4 GB are free), pending updates, and nothing to do.
    /// </summary>
    private static string Spiega(DiagnosiWindowsUpdate d)
    {
        var f = d.Fatti;

        if (d.Gravita == GravitaGuaio.Nessuna)
        {
            var buono = new System.Collections.Generic.List<string> { BraleTra.Helpers.Loc.T("Windows Update non mostra problemi: i suoi servizi sono OK", "Windows Update shows no problems: its services are OK") };
            // A negative count means the history wasn't read, so neither the zero sentence nor the
            // past-failures sentence is added.
            if (f.AggiornamentiFalliti == 0) buono.Add(BraleTra.Helpers.Loc.T("nessun aggiornamento è fallito negli ultimi {0} giorni", "no update failed in the last {0} days", GiorniStorico));
            else if (f.AggiornamentiFalliti > 0)
            {
                // DateTime.MinValue marks no known success date, and the sentence then leaves out
                // the " on dd/MM" part.
                string riuscito = f.UltimoRiuscitoIl > DateTime.MinValue
                    ? BraleTra.Helpers.Loc.T(" il {0}", " on {0}", f.UltimoRiuscitoIl.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM"), BraleTra.Helpers.Loc.CulturaDelleDate))
                    : "";
                buono.Add(f.AggiornamentiFalliti == 1
                    ? BraleTra.Helpers.Loc.T("in passato un tentativo non è riuscito, ma l'ultimo aggiornamento è riuscito{0} e ora risulta aggiornato e funzionante", "one attempt failed in the past, but the last update succeeded{0} and it's now up to date and working", riuscito)
                    : BraleTra.Helpers.Loc.T("in passato {0} tentativi non sono riusciti, ma l'ultimo aggiornamento è riuscito{1} e ora risulta aggiornato e funzionante", "{0} attempts failed in the past, but the last update succeeded{1} and it's now up to date and working", f.AggiornamentiFalliti, riuscito));
            }
            // RiavvioInAttesa is nullable, so only a definite true adds a sentence; the wording
            // depends on whether Windows Update itself is the one waiting for the restart.
            if (f.RiavvioInAttesa == true)
                buono.Add(f.RiavvioDiWindowsUpdate
                    ? BraleTra.Helpers.Loc.T("manca solo il riavvio per completare quelli già installati", "only a restart is needed to finish the ones already installed")
                    : BraleTra.Helpers.Loc.T("aspetta un riavvio per finire un'installazione di componenti (può essere un driver o una funzionalità, non per forza un aggiornamento)", "it's waiting for a restart to finish a component installation (it may be a driver or a feature, not necessarily an update)"));
            // The cache and disk sizes use negative values for "not read", and then their facts
            // are left out.
            if (f.CacheDownloadGb >= 0) buono.Add(BraleTra.Helpers.Loc.T("la cache dei download è OK ({0})", "the download cache is OK ({0})", TestiVitali.Gb(f.CacheDownloadGb)));
            if (f.DiscoLiberiGb >= 0) buono.Add(BraleTra.Helpers.Loc.T("il disco ha {0} liberi", "the drive has {0} free", TestiVitali.Gb(f.DiscoLiberiGb)));
            return string.Join(", ", buono) + ".";
        }

        var righe = new System.Collections.Generic.List<string>
        {
            d.Gravita == GravitaGuaio.InDifficolta
                ? BraleTra.Helpers.Loc.T("Windows Update è da sistemare.", "Windows Update needs fixing.")
                : BraleTra.Helpers.Loc.T("Windows Update funziona, ma c'è qualcosa da controllare.", "Windows Update works, but there is something to check."),
        };
        if (d.ServeRiattivare) righe.Add(BraleTra.Helpers.Loc.T("Prima di tutto va riattivato il servizio disattivato: finché non può partire, nessuna riparazione serve.", "First of all the disabled service must be re-enabled: as long as it can't start, no repair helps."));
        else if (d.CausaSilenziosa && d.CausaDaDire.Length > 0) righe.Add(BraleTra.Helpers.Loc.T("Prima di riparare c'è una causa da togliere: {0}. Nessuna riparazione della cache cambia questo.", "Before repairing there is a cause to remove: {0}. No cache repair changes that.", d.CausaDaDire));
        else if (d.CausaSilenziosa) righe.Add(BraleTra.Helpers.Loc.T("Prima di riparare c'è una causa da togliere (vedi i controlli): nessuna riparazione della cache la cambia.", "Before repairing there is a cause to remove (see the checks): no cache repair changes it."));
        else if (d.Gravita == GravitaGuaio.InDifficolta) righe.Add(d.ServeSpazio && f.DiscoLiberiGb < 4
            ? BraleTra.Helpers.Loc.T("Con così poco spazio, la prima cosa è liberarne (solo i file che si possono eliminare senza rischi); poi la riparazione mette da parte la cache degli aggiornamenti e fa ripartire i servizi.", "With so little space, the first thing is to free some (only files that can be deleted safely); then the repair sets the update cache aside and restarts the services.")
            : BraleTra.Helpers.Loc.T("Nella maggior parte dei casi basta mettere da parte la cache degli aggiornamenti e far ripartire i servizi: Windows la ricostruisce da solo. Tutto reversibile, e senza toccare i file personali.", "In most cases it's enough to set the update cache aside and restart the services: Windows rebuilds it on its own. All reversible, and without touching personal files."));
        else if (d.Ha(CodiceAggiornamentiInAttesa)) righe.Add(BraleTra.Helpers.Loc.T("Windows ha trovato degli aggiornamenti e non li ha ancora installati: si installano da Windows Update, di solito con un riavvio.", "Windows found some updates and hasn't installed them yet: they are installed from Windows Update, usually with a restart."));
        else righe.Add(BraleTra.Helpers.Loc.T("Non serve riparare adesso: se un aggiornamento fallisce di nuovo, la riparazione è qui.", "No need to repair now: if an update fails again, the repair is here."));
        return string.Join(" ", righe);
    }

    private const int LCentraleLeggibile = 70;

    /// <summary>
    /// Titles longer than 70 characters are cut to 67 and get an ellipsis. Example: a 100-character
    /// title becomes 67 characters plus "…".
    /// </summary>
    private static string Accorcia(string titolo) => titolo.Length > LCentraleLeggibile ? titolo[..(LCentraleLeggibile - 3)] + "…" : titolo;

    /// <summary>Il nome semplice di un servizio, per frasi da far leggere a chi non sa di WU.</summary>
    public static string NomeUmano(string servizio) => servizio.ToLowerInvariant() switch
    {
        "wuauserv"      => BraleTra.Helpers.Loc.T("Windows Update", "Windows Update"),
        "bits"          => BraleTra.Helpers.Loc.T("Il trasferimento in background (BITS)", "The background transfer (BITS)"),
        "cryptsvc"      => BraleTra.Helpers.Loc.T("Il servizio di crittografia", "The cryptographic service"),
        "msiserver"     => BraleTra.Helpers.Loc.T("Windows Installer", "Windows Installer"),
        "usosvc"        => BraleTra.Helpers.Loc.T("Il servizio che organizza gli aggiornamenti", "The service that orchestrates updates"),
        "waasmedicsvc"  => BraleTra.Helpers.Loc.T("Il servizio che ripara Windows Update", "The Windows Update repair service"),
        _               => servizio,
    };

    /// <summary>
    /// Sets the update cache aside and restarts the services, with undo. It stops only the services
    /// that are running and records them in order, so every exit path restarts those services plus
    /// the dependents collected before the stop. The recovery entry is written before any folder
    /// moves and removed if nothing was moved. Success needs SoftwareDistribution moved and every
    /// service restarted. Old copies are pruned only when SiTolgonoLeCopieVecchie allows it after
    /// Verifica.
    /// </summary>
    public EsitoRiparazioneWindowsUpdate Ripara(Action<string>? avanzamento = null)
    {
        var esito = new EsitoRiparazioneWindowsUpdate();
        var ripartiti = new List<string>();

        // ── i servizi che BraleTra non tocca: se uno è in lista nera non si comincia ──
        foreach (var servizio in ServiziDaFermare)
            if (CuraServizi.InListaNera(_windows.Leggi(servizio)))
            {
                esito.Testo = BraleTra.Helpers.Loc.T("Riparazione non avviata: {0} è fra i servizi che BraleTra non tocca.", "Repair not started: {0} is among the services BraleTra doesn't touch.", NomeUmano(servizio));
                // No service has been stopped at this point, so there is nothing to restart before
                // returning.
                return Finisci(esito);
            }

        // ── si guarda prima di fermare qualcosa: se un servizio necessario è spento, la riparazione non serve ──
        var fermi = PercheServiziSpenti(ServiziNecessari, _windows.Leggi);
        if (fermi.Length > 0) { esito.Testo = fermi; return Finisci(esito); }

        // ── ancora prima di fermare: se c'è un motivo per rinviare, lo si dice e non si tocca niente ──
        string programma = "";
        // A callback that throws counts as no reason to postpone, so the repair goes ahead.
        try { programma = PercheNonAdesso?.Invoke() ?? ""; } catch { }
        if (programma.Length > 0)
        {
            esito.Testo = BraleTra.Helpers.Loc.T("Riparazione non avviata: {0} Niente è stato toccato.", "Repair not started: {0} Nothing was touched.", programma);
            return Finisci(esito);
        }

        avanzamento?.Invoke(BraleTra.Helpers.Loc.T("Arresto dei servizi degli aggiornamenti…", "Stopping the update services…"));
        // Dependents are collected before any stop, so the list reflects the services as they were
        // before the repair.
        var dipendenti = DipendentiInEsecuzione(ServiziDaFermare);

        foreach (var servizio in ServiziDaFermare)
        {
            var stato = _windows.Leggi(servizio);
            // Missing or already stopped services are skipped and not added to ripartiti, so they
            // are not started at the end.
            if (!stato.Esiste || stato.Stato == StatoServizio.Fermo) continue;
            int uscita = _windows.Ferma(servizio, SecondiDiAttesa);
            if (uscita != 0)
            {
                esito.Testo = BraleTra.Helpers.Loc.T("Riparazione non eseguita: {0} non si è fermato ({1}). Niente è stato toccato.", "Repair not carried out: {0} didn't stop ({1}). Nothing was touched.", NomeUmano(servizio), CodiciWindows.InParole(uscita));
                // Only the services stopped so far are restarted. Example: if the third service
                // won't stop, the first two and the dependents are brought back.
                RiavviaTutti(ripartiti, dipendenti, esito.NonRipartiti);
                return Finisci(esito);
            }
            ripartiti.Add(servizio);
        }

        // The same minute stamp names both folder copies and the paths planned in the pre-written
        // entry, so the entry points at the copies actually created.
        string data = DateTime.Now.ToString("yyyyMMdd-HHmm");
        var spostate = new List<CartellaMessaDaParte>();
        // This entry has no restore text and no data, only the planned folders; it is null when
        // neither folder exists or there is no register.
        var voce = VocePrimaDiSpostare("windows-update.ripristina", BraleTra.Helpers.Loc.T("Windows Update: cache degli aggiornamenti messa da parte, servizi riavviati", "Windows Update: update cache set aside, services restarted"), data, "", null);
        avanzamento?.Invoke(BraleTra.Helpers.Loc.T("Spostamento della cache degli aggiornamenti…", "Setting the update cache aside…"));

        if (Directory.Exists(_softwareDistribution))
        {
            string copia = _softwareDistribution + Prefisso + data;
            try
            {
                Directory.Move(_softwareDistribution, copia);
                spostate.Add(new CartellaMessaDaParte { Originale = _softwareDistribution, Copia = copia });
                esito.CartellaMessaDaParte = true;
            }
            catch (Exception e)
            {
                // In uso: o un processo che non abbiamo fermato, o l'antivirus su qualche file.
                Log.Warn("dottore-wu", "SoftwareDistribution non rinominata: " + e.Message);
                esito.Testo = BraleTra.Helpers.Loc.T("Riparazione non eseguita: la cartella SoftwareDistribution è in uso e non si è potuta mettere da parte ({0}). Niente è cambiato.", "Repair not carried out: the SoftwareDistribution folder is in use and couldn't be set aside ({0}). Nothing changed.", BraleTra.Helpers.MessaggioDiErrore.Motivo("windows-update", "SoftwareDistribution messa da parte", e));
                // The move failed, so the pre-written entry would point at a copy that doesn't
                // exist; it is removed before the services restart.
                TogliLaVoce(voce);
                RiavviaTutti(ripartiti, dipendenti, esito.NonRipartiti);
                return Finisci(esito);
            }
        }

        if (Directory.Exists(_catroot2))
        {
            string copia = _catroot2 + Prefisso + data;
            try
            {
                Directory.Move(_catroot2, copia);
                spostate.Add(new CartellaMessaDaParte { Originale = _catroot2, Copia = copia });
                // A failure on catroot2 only leaves this flag false; unlike SoftwareDistribution
                // it doesn't stop the repair.
                esito.Catroot2MessaDaParte = true;
            }
            catch (Exception e)
            {
                // catroot2 è il posto dei cataloghi firmati: se non si muove si va avanti lo stesso, non è bloccante.
                Log.Info("dottore-wu", "catroot2 lasciata dov'e' (in uso): " + e.Message);
            }
        }

        avanzamento?.Invoke(BraleTra.Helpers.Loc.T("Riavvio dei servizi…", "Restarting the services…"));
        RiavviaTutti(ripartiti, dipendenti, esito.NonRipartiti);

        // catroot2 doesn't count toward success. Example: cache moved, catroot2 left in place and
        // every service back up gives Riuscita true.
        esito.Riuscita = esito.CartellaMessaDaParte && esito.NonRipartiti.Count == 0;
        esito.Testo = Racconta(esito);

        // The progress callback is wrapped, so Verifica always gets a non-null delegate even when
        // avanzamento is null.
        Verifica(esito, s => avanzamento?.Invoke(s));

        // Se la riparazione lo consente, delle copie messe da parte si tiene solo l'ultima.
        if (SiTolgonoLeCopieVecchie(esito))
            foreach (var c in spostate) TieniSoloLUltimaCopia(c);

        // The entry is closed with the real folder list and the outcome whenever at least one
        // folder moved. If SoftwareDistribution was absent and catroot2 didn't move, the
        // pre-written entry is discarded.
        if (spostate.Count > 0)
        {
            string quali = esito.Catroot2MessaDaParte ? BraleTra.Helpers.Loc.T("Windows Update: cache degli aggiornamenti e cartella dei cataloghi messe da parte, servizi riavviati", "Windows Update: update cache and catalog folder set aside, services restarted") : BraleTra.Helpers.Loc.T("Windows Update: cache degli aggiornamenti messa da parte, servizi riavviati", "Windows Update: update cache set aside, services restarted");
            // The description names the catalog folder only when catroot2 was actually moved.
            esito.Voce = ChiudiLaVoce(voce, new VoceCura { Chiave = "windows-update.ripristina", Cosa = quali, Cartelle = spostate, Riuscita = esito.Riuscita, Esito = esito.Testo });
        }
        else TogliLaVoce(voce);

        return Finisci(esito);
    }

    /// <summary>Scrive la voce prima di toccare qualcosa: se il computer si spegne a metà, resta da rimettere a posto.</summary>
    private VoceCura? VocePrimaDiSpostare(string chiave, string cosa, string data, string ripristino, Dictionary<string, string>? dati)
    {
        // Without a register there is nothing to write, and callers get null, which ChiudiLaVoce
        // and TogliLaVoce both accept.
        if (_registro is null) return null;
        var previste = new List<CartellaMessaDaParte>();
        foreach (string cartella in new[] { _softwareDistribution, _catroot2 })
            if (Directory.Exists(cartella)) previste.Add(new() { Originale = cartella, Copia = cartella + Prefisso + data });
        // With no existing folder and no restore text there would be nothing to undo, so no entry
        // is written.
        if (previste.Count == 0 && ripristino.Length == 0) return null;
        // The entry is stored as failed, with an interrupted message; ChiudiLaVoce overwrites
        // these fields when the run ends. A register error is logged and gives null, and the
        // repair continues without an entry.
        try { return _registro.Registra(new VoceCura { Chiave = chiave, Cosa = cosa, Cartelle = previste, Ripristino = ripristino, Dati = dati is not null ? new(dati) : [], Riuscita = false, Esito = BraleTra.Helpers.Loc.T("Riparazione interrotta a metà: da qui si rimette quello che era stato spostato.", "Repair interrupted halfway: from here what had been moved is put back.") }); }
        catch (Exception e) { Log.Warn("dottore-wu", "registro (prima): " + e.Message); return null; }
    }

    /// <summary>
    /// Copies the final fields onto the pre-written entry and returns it as read back from the
    /// register. When there was no earlier entry or Aggiorna returns false, it registers the final
    /// entry as a new one instead. Any register error is logged and gives null, so the repair's
    /// result is not changed.
    /// </summary>
    private VoceCura? ChiudiLaVoce(VoceCura? prima, VoceCura finale)
    {
        try
        {
            if (prima is not null && _registro is not null && _registro.Aggiorna(prima.Id, v =>
            {
                v.Chiave = finale.Chiave; v.Cosa = finale.Cosa; v.Cartelle = finale.Cartelle; v.Ripristino = finale.Ripristino;
                v.Dati = finale.Dati; v.Riuscita = finale.Riuscita; v.Esito = finale.Esito;
            })) return _registro.Trova(prima.Id);
            return _registro?.Registra(finale);
        }
        catch (Exception e) { Log.Warn("dottore-wu", "registro: " + e.Message); return null; }
    }

    /// <summary>
    /// Removes an entry whose repair moved nothing; a null entry or a missing register does
    /// nothing, and a removal error is only logged.
    /// </summary>
    private void TogliLaVoce(VoceCura? voce) { if (voce is not null) try { _registro?.Togli(voce.Id); } catch (Exception e) { Log.Warn("dottore-wu", "registro (togli): " + e.Message); } }

    /// <summary>
    /// Perché il proxy di sistema resta com'è: se è vuoto non c'è niente da cambiare; se sta su un
    /// altro computer non si tocca; se è su questo computer si guarda se qualcosa ascolta sulla sua
    /// porta. Stringa vuota quando il proxy è locale e nessuno ascolta.
    /// </summary>
    /// <remarks><c>ascolta</c> è a parte perché i test non possono fare una vera chiamata su una porta.</remarks>
    public static string PercheIlProxyResta(string proxy, Func<int, bool?>? ascolta)
    {
        // Blank or whitespace proxy text means a direct connection, so a reason is returned and
        // nothing is changed.
        if (string.IsNullOrWhiteSpace(proxy)) return BraleTra.Helpers.Loc.T("proxy di sistema: diretto, niente da cambiare", "system proxy: direct, nothing to change");
        // A proxy on another machine is always kept, whatever is listening locally.
        if (!DottoreRete.ProxyELocale(proxy))
            return BraleTra.Helpers.Loc.T("proxy di sistema lasciato com'è ({0}): sta su un altro computer, e senza la prova che sia la causa non si tocca", "system proxy left as it is ({0}): it's on another computer, and without proof that it's the cause it isn't touched", proxy);

        // Senza una porta scritta con un numero non si può guardare se qualcosa ascolta.
        int porta = DottoreRete.PortaDelProxy(proxy);
        bool? sentito = null;
        // A port of zero or less means none could be read, so sentito stays null and the "couldn't
        // be seen" message is returned.
        if (porta > 0)
        {
            // A null probe or one that throws also leaves sentito null, which keeps the proxy.
            try { sentito = ascolta?.Invoke(porta); } catch { }
        }
        // Only a local proxy whose port is confirmed free returns empty. Example: a local proxy on
        // port 8080 with no listener on 8080 gives "".
        if (sentito == false) return "";
        return sentito == true
            ? BraleTra.Helpers.Loc.T("proxy di sistema lasciato com'è ({0}): è di un programma di questo computer che risponde", "system proxy left as it is ({0}): it belongs to a program on this computer that is answering", proxy)
            : BraleTra.Helpers.Loc.T("proxy di sistema lasciato com'è ({0}): non si è potuto vedere se risponde", "system proxy left as it is ({0}): it couldn't be seen whether it answers", proxy);
    }

    /// <summary>
    /// The probe for PercheIlProxyResta: true when any active TCP listener uses the port, on any
    /// local address; false when none does; null when the listener table can't be read.
    /// </summary>
    private static bool? AscoltaInLocaleVero(int porta)
    {
        try
        {
            foreach (var ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (ep.Port == porta) return true;
            return false;
        }
        catch { return null; }
    }

    public Func<byte[]?>? LeggiWinHttpGrezzo { get; set; }
    public Func<byte[], bool>? ScriviWinHttpGrezzo { get; set; }

    public Func<string?>? ServerAggiornamenti { get; set; }

}
