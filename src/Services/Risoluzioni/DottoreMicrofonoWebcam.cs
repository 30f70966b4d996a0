using System.Globalization;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore di microfono e webcam: legge dispositivi, permessi di privacy di Windows e chi li sta
/// usando, e ripara quello che si può riparare da qui.
///
/// Le letture e le azioni passano da un'interfaccia iniettabile, come nei dottori vicini: il test
/// rigira segnali veri senza toccare il computer.
/// </summary>
public sealed class DottoreMicrofonoWebcam
{
    /// <summary>Id di ripristino di un dispositivo che è stato riattivato (la scheda lo annulla).</summary>
    public const string RipristinoDispositivo = "mic-webcam-dispositivo";
    public const string RipristinoMicrofono = "mic-webcam-microfono";
    private readonly IMondoMicrofonoWebcam _mondo;
    private readonly RegistroCure _registro;
    private readonly CuraServizi _cure;

    /// <summary>L'ultima riparazione fatta da qui, per il copione.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    public DottoreMicrofonoWebcam(IMondoMicrofonoWebcam mondo, CuraServizi cure, RegistroCure registro)
    {
        _mondo = mondo;
        _registro = registro;
        _cure = cure;
        // Both undo ids lead to the same Annulla, which chooses the path from voce.Ripristino.
        // Registering here means entries saved in earlier runs can still be undone.
        cure.Annullatori[RipristinoDispositivo] = Annulla;
        cure.Annullatori[RipristinoMicrofono] = Annulla;
    }

    // ---------------------------------------------------------------- rilevazione

    /// <summary>Misura tutto senza toccare niente.</summary>
    public DiagnosiMicrofonoWebcam Rileva()
    {
        FattiMicrofonoWebcam f;
        try
        {
            f = LeggiFatti();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-mic-webcam", "lettura non riuscita: " + ex.Message);
            f = new FattiMicrofonoWebcam { Letti = false };
        }
        // Valuta runs even after a failed reading, and returns the "couldn't be read" diagnosis.
        return Valuta(f);
    }

    /// <summary>Le letture, separate dal giudizio.</summary>
    public FattiMicrofonoWebcam LeggiFatti()
    {
        // Dispositivi is read outside any try. If it throws, the exception reaches Rileva, which
        // then builds facts with Letti = false.
        var f = new FattiMicrofonoWebcam { Dispositivi = _mondo.Dispositivi() };
        // If this read throws, WebcamLette keeps its initial value. Valuta then skips the "no
        // webcam" signal and Spiega says the webcams couldn't be read.
        try { f.WebcamLette = _mondo.WebcamLette(); } catch { /* lo dice da solo, sotto */ }
        try { (f.PermessoMicrofono, f.PermessoWebcam, f.CriterioAziendale) = _mondo.Permessi(); }
        catch { /* si valuta con quello che c'è */ }
        try
        {
            (f.PermessoMicrofonoDispositivo, f.PermessoWebcamDispositivo,
             f.PermessoMicrofonoDesktop, f.PermessoWebcamDesktop) = _mondo.PermessiEstesi();
        }
        catch { /* gli interruttori nuovi, quando non leggono, non dicono niente */ }
        // A null result becomes an empty list, so the "in use" loop in Valuta can always enumerate
        // it.
        try { f.InUso = _mondo.InUso() ?? new List<UsoDiCattura>(); }
        catch { }
        return f;
    }

    /// <summary>
    /// Perché il permesso di Windows è spento e chi lo ha deciso, per il segnale che ne parla.
    /// </summary>
    private static string SceltaDiPrivacy() => Loc.T("è un'impostazione di privacy scelta da chi usa il computer",
        "it's a privacy setting chosen by whoever uses the computer");

    /// <summary>Il giudizio sulle letture. Pura.</summary>
    public static DiagnosiMicrofonoWebcam Valuta(FattiMicrofonoWebcam f)
    {
        var d = new DiagnosiMicrofonoWebcam { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Microfono e webcam non si sono potuti leggere.", "Microphone and webcam couldn't be read.");
            return d;
        }
        // Devices with code 0, and codes DispositiviAssenti treats as absent, raise no error
        // signal.
        var tolti = f.Dispositivi.Where(x => x.CodiceErrore != 0 && !DispositiviAssenti.Assente(x.CodiceErrore));
        foreach (var m in tolti)
        {
            // Disabilitato in Gestione dispositivi è quasi sempre messo apposta (il LED della webcam è
            // spento da qui), e non è un guasto. Resta da dirlo, e da riattivarlo su richiesta.
            bool spento = DispositiviAssenti.Spento(m.CodiceErrore);
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = spento ? "dispositivo-disattivato" : m.CodiceErrore == 28 ? "dispositivo-senza-driver" : "dispositivo-con-errore",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = spento ? Loc.T("{0} è disattivato in Gestione dispositivi", "{0} is disabled in Device Manager", m.Nome)
                    : Loc.T("{0} ha un errore (codice {1})", "{0} has an error (code {1})", m.Nome, m.CodiceErrore),
                Dettaglio = spento ? Loc.T("La riparazione lo riattiva, e da “Cosa è cambiato” si disattiva di nuovo.", "The repair re-enables it, and you can disable it again from “What changed”.")
                    : DottoreAudio.CodiceInParole(m.CodiceErrore),
                RisoltoDa = m.CodiceErrore == 28 ? "dispositivi" : "microfono-webcam.ripara",
                Scelta = spento ? Loc.T("è spento apposta in Gestione dispositivi", "it's turned off on purpose in Device Manager") : ""
            });
            // Codes 43 and 10 are left to the restart, so they don't ask for Device Manager. Other
            // non-disabled errors do.
            if (!spento && m.CodiceErrore is not 43 and not 10) d.ServeGestioneDispositivi = true;
        }

        // Un microfono spento mentre un altro funziona è una scelta, non un guasto.
        bool microfonoSpentoApposta = f.Microfoni.Any(m => m.CodiceErrore == 0 && m.Stato == DispositiviAudio.Attivo);
        void Interruttore(string valore, bool webcam, bool dispositivo)
        {
            // Only "Deny", in any case, raises a signal. "Allow", empty and unknown values are
            // ignored.
            if (!valore.Equals("Deny", StringComparison.OrdinalIgnoreCase)) return;
            bool presente = webcam ? f.Webcam.Any() : f.Microfoni.Any();
            string risorsa = webcam ? Loc.T("la fotocamera", "the camera") : Loc.T("il microfono", "the microphone");
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = $"permesso-{(webcam ? "webcam" : "microfono")}-{(dispositivo ? "dispositivo" : "desktop")}",
                Gravita = presente ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
                Titolo = dispositivo
                    ? (webcam ? Loc.T("L'accesso alla fotocamera è spento per tutto il computer", "Camera access is off for the whole computer")
                             : Loc.T("L'accesso al microfono è spento per tutto il computer", "Microphone access is off for the whole computer"))
                    : Loc.T("Le app desktop non possono usare {0}", "Desktop apps can't use {0}", risorsa),
                Dettaglio = dispositivo
                    ? Loc.T("È il primo interruttore della pagina Privacy di Windows: spento, nessuna app lo può usare, di nessun utente. È una scelta di chi usa il computer e BraleTra non la cambia: il pulsante della Privacy apre la pagina giusta.", "It's the first switch on the Windows Privacy page: off, no app can use it, for any user. It's the choice of whoever uses the computer and BraleTra doesn't change it: the Privacy button opens the right page.")
                    : Loc.T("È l'interruttore “Consenti alle app desktop”, in fondo alla pagina Privacy di Windows: spento, i programmi installati dal sito (quelli per le videochiamate, per esempio) restano senza, anche se le app dello Store funzionano. È una scelta di chi usa il computer e BraleTra non la cambia: il pulsante della Privacy apre la pagina giusta.", "It's the “Let desktop apps access” switch, at the bottom of the Windows Privacy page: off, programs installed from a website (video call ones, for example) go without it, even if Store apps work. It's the choice of whoever uses the computer and BraleTra doesn't change it: the Privacy button opens the right page."),
                RisoltoDa = "propria",
                Scelta = SceltaDiPrivacy()
            });
            d.ServePrivacy = true;
        }

        foreach (var m in f.Microfoni.Where(m => m.CodiceErrore == 0 && m.Stato == DispositiviAudio.Disattivato))
        {
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "microfono-disattivato-in-windows",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Il microfono {0} è disattivato nelle impostazioni audio di Windows", "The microphone {0} is disabled in the Windows sound settings", m.Nome),
                Dettaglio = Loc.T("Non è il driver: è disattivato nel pannello Audio di Windows (Registrazione). La riparazione lo riattiva, e si può annullare.",
                    "It isn't the driver: it's disabled in the Windows Sound panel (Recording). The repair re-enables it, and you can undo it."),
                RisoltoDa = "microfono-webcam.ripara",
                Scelta = microfonoSpentoApposta ? Loc.T("è spento apposta e un altro microfono funziona", "it's turned off on purpose and another microphone works") : ""
            });
        }

        // A company policy replaces all the privacy signals, because the user's switches don't
        // matter while it is in force.
        if (f.CriterioAziendale)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "criterio-aziendale",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Un criterio aziendale disattiva microfono o webcam per tutti", "A company policy turns off microphone or webcam for everyone"),
                Dettaglio = Loc.T("Lo decide chi amministra il computer (dominio o strumento di gestione): nessun programma lo può cambiare da qui.",
                    "It's decided by whoever manages the computer (domain or management tool): no program can change it from here."),
                RisoltoDa = "nessuna",
                Scelta = Loc.T("lo decide chi gestisce il computer", "it's decided by whoever manages the computer")
            });
        else
        {
            if (f.PermessoMicrofono.Equals("Deny", StringComparison.OrdinalIgnoreCase))
            {
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "permesso-microfono",
                    Gravita = f.Microfoni.Any() ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
                    Titolo = Loc.T("L'accesso al microfono è negato nelle impostazioni Privacy di Windows", "Microphone access is denied in the Windows Privacy settings"),
                    Dettaglio = Loc.T("Nessuna app può usarlo finché resta così. È una scelta di chi usa il computer e BraleTra non la cambia: il pulsante “Privacy del microfono” apre la pagina giusta di Windows, dove si riattiva con un interruttore.",
                        "No app can use it while it stays like this. It's the choice of whoever uses the computer and BraleTra doesn't change it: the “Microphone privacy” button opens the right Windows page, where it is turned back on with a switch."),
                    RisoltoDa = "propria",
                    Scelta = SceltaDiPrivacy()
                });
                d.ServePrivacy = true;
            }
            // Il permesso del microfono e della fotocamera si spegne in due posti: per tutto il computer o
            // per le app desktop.
            Interruttore(f.PermessoMicrofonoDispositivo, webcam: false, dispositivo: true);
            Interruttore(f.PermessoMicrofonoDesktop, webcam: false, dispositivo: false);
            Interruttore(f.PermessoWebcamDispositivo, webcam: true, dispositivo: true);
            Interruttore(f.PermessoWebcamDesktop, webcam: true, dispositivo: false);
            if (f.PermessoWebcam.Equals("Deny", StringComparison.OrdinalIgnoreCase))
            {
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "permesso-webcam",
                    Gravita = f.Webcam.Any() ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
                    Titolo = Loc.T("L'accesso alla fotocamera è negato nelle impostazioni Privacy di Windows", "Camera access is denied in the Windows Privacy settings"),
                    Dettaglio = Loc.T("Nessuna app può usarla finché resta così. È una scelta di chi usa il computer e BraleTra non la cambia: il pulsante “Privacy della fotocamera” apre la pagina giusta di Windows.",
                        "No app can use it while it stays like this. It's the choice of whoever uses the computer and BraleTra doesn't change it: the “Camera privacy” button opens the right Windows page."),
                    RisoltoDa = "propria",
                    Scelta = SceltaDiPrivacy()
                });
                d.ServePrivacy = true;
            }
        }

        // Chi tiene il microfono o la webcam adesso, dal registro di Windows.
        foreach (bool webcam in new[] { true, false })
        {
            // Empty names are dropped and repeated names merged, so each program is listed once
            // per kind.
            var chi = f.InUso.Where(u => u.Webcam == webcam).Select(u => u.Programma).Where(p => p.Length > 0).Distinct().ToList();
            if (chi.Count is 0) continue;
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = webcam ? "webcam-in-uso" : "microfono-in-uso",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = webcam
                    ? Loc.T("Adesso la fotocamera la sta usando: {0}", "Right now the camera is being used by: {0}", string.Join(", ", chi))
                    : Loc.T("Adesso il microfono lo sta usando: {0}", "Right now the microphone is being used by: {0}", string.Join(", ", chi)),
                Dettaglio = Loc.T("Se un altro programma dice che è occupata o non la trova, è questo che la tiene: chiudilo e riprova. Letto dalle voci di consenso di Windows.", "If another program says it's busy or can't find it, this is what's using it: close it and try again. Read from Windows consent records.")
            });
        }

        // È quasi sempre normale (computer fisso senza webcam, macchina virtuale), quindi non spaventa.
        if (!f.Webcam.Any() && f.WebcamLette)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "nessuna-webcam",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Nessuna webcam vista da Windows", "No webcam seen by Windows"),
                Dettaglio = Loc.T("Normale su un fisso senza webcam e su una macchina virtuale. Se c'è ed è sparita: cavo o interruttore fisico (molti portatili ne hanno uno), poi il driver in Gestione dispositivi.", "Normal on a desktop without a webcam and on a virtual machine. If it's there and has vanished: cable or physical switch (many laptops have one), then the driver in Device Manager.")
            });
        if (!f.Microfoni.Any())
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "nessun-microfono",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Nessun microfono visto da Windows", "No microphone seen by Windows"),
                Dettaglio = Loc.T("Normale su una macchina virtuale o su un fisso senza microfono collegato. Se c'è: il cavo nella presa rosa, il driver audio in Gestione dispositivi.", "Normal on a virtual machine or on a desktop with no microphone connected. If there is one: the cable in the pink jack, the audio driver in Device Manager.")
            });

        // The overall severity is the worst among the signals. Informational signals like "in use"
        // don't raise it.
        d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
        // Nulla di funzionante e nulla in errore: su una macchina virtuale senza webcam è lo stato normale, non un guasto.
        if (d.Gravita is GravitaGuaio.Nessuna && !f.Webcam.Any() && !f.Microfoni.Any()) d.NonPresente = true;

        // The repair is offered for any device error except code 28 and absent codes, and for working
        // microphones disabled in the Sound panel. This matches the loops in Ripara.
        if (f.Dispositivi.Any(x => x.CodiceErrore != 0 && x.CodiceErrore != 28 && !DispositiviAssenti.Assente(x.CodiceErrore)) ||
            f.Microfoni.Any(m => m.CodiceErrore == 0 && m.Stato == DispositiviAudio.Disattivato))
        {
            d.CuraConsigliata = "microfono-webcam.ripara";
            d.EtichettaCura = Loc.T("Ripara microfono e webcam", "Repair microphone and webcam");
        }
        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>
    /// Chi tiene la fotocamera o il microfono adesso, letto dalle voci di consenso di Windows. Pura e a
    /// parte per provarla. <paramref name="voce"/> è il nome del valore nel registro,
    /// <paramref name="inizio"/> e <paramref name="fine"/> gli istanti in cui è cominciato e finito l'uso
    /// (<c>LastUsedTimeStart</c>/<c>LastUsedTimeStop</c>); per un programma desktop <paramref name="desktop"/>
    /// è vero, il nome viene dopo l'ultimo '#' della voce e conta solo se il test <paramref name="aperto"/> lo conferma.
    /// </summary>
    public static string? ChiLaUsa(string voce, long inizio, long fine, bool desktop, Func<string, bool> aperto,
        DateTime adesso, DateTime inizioLocale)
    {
        // Stop a zero: sta usando il microfono/la fotocamera adesso. Manca il nome: niente da dire.
        if (inizio <= 0 || fine != 0 || string.IsNullOrWhiteSpace(voce)) return null;
        // For a desktop program the name is the text after the last '#'. With no '#', LastIndexOf
        // gives -1, so the whole entry is taken. Example: "C:#Tools#rec.exe" gives "rec.exe". The
        // name is returned only if the `aperto` check confirms it.
        if (desktop)
        {
            string programma = voce[(voce.LastIndexOf('#') + 1)..];
            if (programma.Length is 0 || !aperto(programma)) return null;
            return programma;
        }
        // App dello Store: il nome del pacchetto è quello prima del '_'.
        int trattino = voce.IndexOf('_');
        // For a Store package the name ends before the first '_'. Example: "Pkg_abc" gives "Pkg".
        // With no '_', or '_' at position 0, the whole entry is returned.
        return trattino > 0 ? voce[..trattino] : voce;
    }

    private static string Spiega(DiagnosiMicrofonoWebcam d)
    {
        FattiMicrofonoWebcam f = d.Fatti;
        if (d.Gravita is GravitaGuaio.Nessuna)
        {
            int cw = f.Webcam.Count(), cm = f.Microfoni.Count();
            if (cw is 0 && cm is 0 && f.WebcamLette) return Loc.T("Nessun microfono e nessuna webcam su questo computer: niente da controllare.", "No microphone and no webcam on this computer: nothing to check.");
            if (!f.WebcamLette) return Loc.T("I microfoni sono OK ({0} in funzione); le webcam non si sono potute leggere.", "Microphones are OK ({0} working); the webcams couldn't be read.", Loc.N(cm, "1 microfono", "{0} microfoni", "1 microphone", "{0} microphones"));
            // If any of the six permissions isn't "Allow", including values never read (for
            // example empty), the message leaves out "permissions on".
            if (!new[] { f.PermessoMicrofono, f.PermessoWebcam, f.PermessoMicrofonoDispositivo, f.PermessoWebcamDispositivo, f.PermessoMicrofonoDesktop, f.PermessoWebcamDesktop }
                .All(p => p.Equals("Allow", StringComparison.OrdinalIgnoreCase)))
                return Loc.T("Microfono e webcam sono OK: {0} e {1} in funzione.", "Microphone and webcam are OK: {0} and {1} working.", Loc.N(cw, "1 webcam", "{0} webcam", "1 webcam", "{0} webcams"), Loc.N(cm, "1 microfono", "{0} microfoni", "1 microphone", "{0} microphones"));
            return Loc.T("Microfono e webcam sono OK: {0} e {1} in funzione, permessi di Windows attivi.", "Microphone and webcam are OK: {0} and {1} working, Windows permissions on.", Loc.N(cw, "1 webcam", "{0} webcam", "1 webcam", "{0} webcams"), Loc.N(cm, "1 microfono", "{0} microfoni", "1 microphone", "{0} microphones"));
        }
        var p = new List<string> { Loc.T("Microfono o webcam sono da sistemare.", "Microphone or webcam need fixing.") };
        if (d.ServePrivacy)
            p.Add(Loc.T("Il permesso di Windows è disattivato: si riattiva da Privacy e sicurezza, non da qui.", "The Windows permission is off: you can turn it back on from Privacy & security, not from here."));
        // When a repair is recommended, its text replaces the Device Manager hint.
        if (d.CuraConsigliata.Length > 0)
            p.Add(Loc.T("La riparazione riavvia o riattiva il dispositivo in errore (e si può annullare); un driver mancante non si installa da qui: viene segnalato.", "The repair restarts or re-enables the device in error (and you can undo it); a missing driver isn't installed from here: it's reported."));
        else if (d.ServeGestioneDispositivi)
            p.Add(Loc.T("Il problema è nel driver: controlla in Gestione dispositivi.", "The problem is in the driver: check in Device Manager."));
        return string.Join(" ", p);
    }

    // ---------------------------------------------------------------- riparazione

    /// <summary>
    /// Riavvia o riattiva il dispositivo in errore, riaccende il microfono spento nel pannello Audio e in
    /// quel caso riavvia il servizio che tiene l'elenco dei punti di ingresso (<c>AudioEndpointBuilder</c>),
    /// poi rilegge tutto.
    /// </summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Exceptions from the progress callback are swallowed, so a broken display can't stop a
        // repair halfway.
        void Passo(string c) { try { avanzamento?.Invoke(c); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        DiagnosiMicrofonoWebcam d = Rileva();
        var tolte = new List<VoceCura>();
        bool trovato = false;

        // Code 28, absent codes and devices with no id are skipped, since there is nothing to run on
        // them. Code 22 is re-enabled; every other code is restarted.
        foreach (DispositivoDiCattura x in d.Fatti.Dispositivi.Where(x => x.CodiceErrore != 0 && x.CodiceErrore != 28 && !DispositiviAssenti.Assente(x.CodiceErrore) && x.Id.Length > 0))
        {
            trovato = true;
            if (x.CodiceErrore == 22)
            {
                Passo(Loc.T("Riattivazione di {0}…", "Re-enabling {0}…", x.Nome));
                EsitoComando r0 = _mondo.Pnputil(["/enable-device", x.Id]);
                Segna(e, r0.Ok, r0.Ok ? Loc.T("{0} riattivato", "{0} re-enabled", x.Nome) : Loc.T("{0} non riattivato ({1})", "{0} not re-enabled ({1})", x.Nome, r0.Motivo("dottore-microfono-webcam", "non riattivato")));
                if (r0.Ok)
                    try
                    {
                        // Only a successful re-enable is recorded for undo. A failure to record is
                        // logged and doesn't change the step's result.
                        VoceCura? z = _registro?.Registra(new VoceCura
                        {
                            Chiave = "microfono-webcam.ripara",
                            Cosa = Loc.T("Microfono/webcam: {0} riattivato (era disattivato in Gestione dispositivi)", "Microphone/webcam: {0} re-enabled (it was disabled in Device Manager)", x.Nome),
                            Ripristino = RipristinoDispositivo,
                            Dati = new Dictionary<string, string> { ["id"] = x.Id, ["nome"] = x.Nome },
                            Riuscita = true
                        });
                        if (z is not null) tolte.Add(z);
                    }
                    catch (Exception ex) { Log.Warn("dottore-mic-webcam", "registro: " + ex.Message); }
            }
            else
            {
                Passo(Loc.T("Riavvio di {0}…", "Restarting {0}…", x.Nome));
                EsitoComando r = _mondo.Pnputil(["/restart-device", x.Id]);
                Segna(e, r.Ok, r.Ok ? Loc.T("{0} riavviato", "{0} restarted", x.Nome) : Loc.T("{0} non riavviato ({1})", "{0} not restarted ({1})", x.Nome, r.Motivo("dottore-microfono-webcam", "non riavviato")));
            }
        }

        // Il microfono spento nel pannello Audio di Windows: lo si riaccende, prima di toccare il servizio.
        foreach (DispositivoDiCattura m in d.Fatti.Microfoni.Where(m => m.CodiceErrore == 0 && m.Stato == DispositiviAudio.Disattivato && m.Id.Length > 0))
        {
            trovato = true;
            Passo(Loc.T("Riattivazione del microfono {0}…", "Re-enabling the microphone {0}…", m.Nome));
            // The new state is built from the raw value, which is also saved so the undo can
            // restore exactly that value.
            bool riacceso = _mondo.ImpostaStatoMicrofono(m.Id, UscitaAudio.ConStato(m.ValoreGrezzo, DispositiviAudio.Attivo));
            Segna(e, riacceso, riacceso ? Loc.T("microfono {0} riattivato", "microphone {0} re-enabled", m.Nome) : Loc.T("microfono {0} non riattivato", "microphone {0} not re-enabled", m.Nome));
            if (riacceso)
                try
                {
                    VoceCura? z = _registro?.Registra(new VoceCura
                    {
                        Chiave = "microfono-webcam.ripara",
                        Cosa = Loc.T("Microfono: {0} riattivato nel pannello Audio (era disattivato)", "Microphone: {0} re-enabled in the Sound panel (it was disabled)", m.Nome),
                        Ripristino = RipristinoMicrofono,
                        Dati = new Dictionary<string, string> { ["id"] = m.Id, ["nome"] = m.Nome, ["stato"] = m.ValoreGrezzo.ToString(CultureInfo.InvariantCulture) },
                        Riuscita = true
                    });
                    if (z is not null) tolte.Add(z);
                }
                catch (Exception ex) { Log.Warn("dottore-mic-webcam", "registro: " + ex.Message); }
        }

        // The service restart depends on two things: at least one step succeeded, and the first
        // reading had a working microphone disabled in the Sound panel. A device restart alone,
        // with no disabled microphone, never restarts AudioEndpointBuilder.
        if (e.PassiFatti.Any() && d.Fatti.Microfoni.Any(m => m.CodiceErrore == 0 && m.Stato == DispositiviAudio.Disattivato))
        {
            // Con un microfono riacceso si riavvia anche il servizio che tiene l'elenco dei punti di ingresso.
            Passo(Loc.T("Riavvio del servizio che tiene l'elenco dei microfoni…", "Restarting the service that keeps the list of microphones…"));
            EsitoCura r = _cure.FermaLavoraRiavvia("AudioEndpointBuilder");
            // A refused result adds no step, so it affects neither the done nor the failed list.
            if (!r.Rifiutata) Segna(e, r.Riuscita, r.Testo.TrimEnd('.'));
        }

        // With nothing attempted, the result is a success with an explanation, and no wait or
        // second reading happens.
        if (!trovato)
        {
            e.Riuscita = true;
            e.Testo = d.ServePrivacy ? Loc.T("Niente da riavviare: il problema è il permesso di Windows, che si riattiva da Privacy e sicurezza.", "Nothing to restart: the problem is the Windows permission, which you can turn back on from Privacy & security.") : Loc.T("Nessun dispositivo in errore da riavviare.", "No device in error to restart.");
            return Finisci(e);
        }

        // Gives the restarted devices and the audio service time before the second reading.
        _mondo.Aspetta(3000);
        Passo(Loc.T("Nuova lettura di microfono e webcam…", "Reading microphone and webcam again…"));
        DiagnosiMicrofonoWebcam dopo = Rileva();
        // Success needs all steps done, a readable second reading, and none of the faults the
        // repair handles still present. Code 28 and absent codes stay outside the count.
        e.Riuscita = e.PassiNonRiusciti.Count is 0
                     && dopo.Letta
                     && !dopo.Fatti.Dispositivi.Any(x => x.CodiceErrore != 0 && x.CodiceErrore != 28 && !DispositiviAssenti.Assente(x.CodiceErrore))
                     && !dopo.Fatti.Microfoni.Any(m => m.CodiceErrore == 0 && m.Stato == DispositiviAudio.Disattivato);
        // The result links to the last recorded change. Every recorded change gets the final text.
        e.Voce = tolte.LastOrDefault();
        var parole = new List<string>();
        if (e.PassiFatti.Count > 0) parole.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) parole.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));
        parole.Add(dopo.Letta ? Loc.T("Riletto: {0}", "Checked again: {0}", dopo.Spiegazione) : Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));
        if (e.Voce is not null) parole.Add(Loc.T("Si annulla da “Cosa è cambiato”.", "You can undo it from “What changed”."));
        e.Testo = string.Join(" ", parole);
        foreach (VoceCura r in tolte) r.Esito = e.Testo;
        return Finisci(e);
    }

    /// <summary>
    /// Annulla: rimette disattivato il dispositivo in Gestione dispositivi, o il microfono nel pannello
    /// Audio, com'erano prima. Il permesso di Windows non si tocca: è una scelta, e BraleTra non la prende.
    /// </summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        if (voce is null || !voce.Annullabile || (voce.Ripristino != RipristinoDispositivo && voce.Ripristino != RipristinoMicrofono))
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        string id = voce.Dati.TryGetValue("id", out string? idV) ? idV : "";
        string nome = voce.Dati.TryGetValue("nome", out string? nomeV) ? nomeV : id;

        if (voce.Ripristino == RipristinoMicrofono)
        {
            // Lo si rispegne nel pannello Audio di Windows, non in Gestione dispositivi.
            int stato = voce.Dati.TryGetValue("stato", out string? so) && int.TryParse(so, out int s) ? s : DispositiviAudio.Disattivato;
            int? adesso;
            // Only non-webcam entries are matched, by id, ignoring case. Any read error makes the
            // undo refuse instead of write.
            try { adesso = _mondo.Dispositivi().FirstOrDefault(x => !x.Webcam && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))?.Stato; }
            catch (Exception ex) { Log.Warn("dottore-mic-webcam", "annulla, lettura: " + ex.Message); adesso = null; }
            // If the microphone can't be found or read, the undo is refused and nothing is
            // written, so it can be tried again later.
            if (adesso is null) return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("{0}: il microfono non c'è più o non si è potuto leggere, niente è stato toccato.", "{0}: the microphone is no longer there or couldn't be read, nothing was touched.", nome) };
            // If the microphone is already not active, the entry is still marked undone, because
            // there is nothing left to put back.
            if (adesso != DispositiviAudio.Attivo) { _registro?.SegnaAnnullata(voce.Id); return new EsitoCura { Riuscita = true, Testo = Loc.T("Il microfono {0} è già disattivato: non è stato toccato niente.", "The microphone {0} is already disabled: nothing was touched.", nome) }; }
            bool scritto = _mondo.ImpostaStatoMicrofono(id, stato);
            // Waits one second so the Sound panel state has time to settle before it is read back.
            _mondo.Aspetta(1000);
            int? j = null;
            try { j = _mondo.Dispositivi().FirstOrDefault(x => !x.Webcam && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))?.Stato; } catch { }
            // The undo counts only if the write succeeded and the state read back matches the
            // state derived from the saved raw value. A read that throws leaves j null, and the
            // undo is reported as failed.
            bool ok = scritto && j == UscitaAudio.StatoDellUscita(stato);
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("Microfono {0} rimesso disattivato nel pannello Audio, com'era prima.", "Microphone {0} set back to disabled in the Sound panel, as it was before.", nome) : Loc.T("Il microfono {0} non si è potuto rimettere com'era.", "The microphone {0} couldn't be put back as it was.", nome) };
        }

        // The reading throws when the webcams couldn't be read. That keeps a failed webcam list
        // from looking the same as a webcam that is gone. Entries of either kind are matched, by id,
        // ignoring case.
        return AnnullaDelDispositivo.Rispegni(nome,
            () => { List<DispositivoDiCattura> cc = _mondo.Dispositivi(); if (!_mondo.WebcamLette()) throw new InvalidOperationException("webcam non lette"); return cc.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))?.CodiceErrore; },
            () => _mondo.Pnputil(["/disable-device", id]),
            _mondo.Aspetta,
            () => _registro?.SegnaAnnullata(voce.Id),
            Loc.T("{0} di nuovo disattivato, com'era prima.", "{0} disabled again, as it was before.", nome),
            r => Loc.T("{0} non si è potuto disattivare di nuovo ({1}).", "{0} couldn't be disabled again ({1}).", nome, r.Motivo("dottore-microfono-webcam", "non si è potuto disattivare di nuovo")));
    }

    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        if (ok) e.PassiFatti.Add(cosa); else e.PassiNonRiusciti.Add(cosa);
    }

    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        // Kept for the script. Only failures are logged.
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-mic-webcam", e.Testo);
        return e;
    }
}
