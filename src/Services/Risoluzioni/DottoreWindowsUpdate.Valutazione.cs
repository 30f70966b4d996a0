/*
 * Turns a snapshot of Windows Update facts into a diagnosis without touching the machine or the
 * clock. Valuta runs fixed groups of checks in order: disabled services, pending restart, failing
 * updates, pause and policies, event-log errors and cache size, disk space, known issues, pending
 * updates and version support. Each group appends SegnaleWindowsUpdate entries to the diagnosis's
 * single Segnali list. Some groups also set shared flags on the diagnosis (ServeRiattivare,
 * CausaSilenziosa, ServeSpazio, CausaDaDire). After all signals exist, the severity is taken as
 * their maximum. Ordered steps then read those flags to pick one recommended cure and its label,
 * and Spiega writes the explanation from the finished diagnosis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Valuta i fatti e dà un giudizio: a che punto sta Windows Update e, se Windows non riesce ad
    /// aggiornarsi, qual è il colpevole più probabile. È una funzione pura, senza accessi né al
    /// computer né all'ora: riceve i fatti e restituisce la relazione, e ogni parola della frase
    /// viene scritta qui, in base a quello che i fatti contengono.
    /// </summary>
    public sealed partial class DottoreWindowsUpdate
    {
        /// <summary>
        /// Builds a fresh diagnosis from the facts alone; "now" is f.Adesso, never the system
        /// clock, so the same facts always give the same report. The order of the sections matters:
        /// flags set early (ServeRiattivare, CausaSilenziosa, CausaDaDire) decide which later cure
        /// steps may run, and each later cure step either only fills an empty CuraConsigliata or
        /// overrides it under its own stated conditions.
        /// </summary>
        public static DiagnosiWindowsUpdate Valuta(FattiWindowsUpdate f)
        {
            // Letta mirrors f.Letti, so callers can tell an unreadable machine from a healthy one
            // without looking inside Fatti.
            var diagnosi = new DiagnosiWindowsUpdate { Fatti = f, Letta = f.Letti };

            // Unreadable facts return at once with only the explanation set: no signals, no cure,
            // default severity, and Spiega is not called, so none of the checks below ever sees
            // unread facts.
            if (!f.Letti)
            {
                diagnosi.Spiegazione = Loc.T(
                    "Non è stato possibile leggere lo stato di Windows Update su questo computer.",
                    "It wasn't possible to read the state of Windows Update on this computer.");
                return diagnosi;
            }

            // Local alias for the same list object as diagnosi.Segnali; later code adds both
            // through this alias and through diagnosi.Segnali directly, and both land in one list.
            var segnali = diagnosi.Segnali;

            // 1) Servizi spenti. wuauserv, bits e usosvc vanno riattivati; usosvc spento è anche
            //    una causa silenziosa, perché Windows smette di aggiornarsi senza dare errori.
            foreach (var nome in ServiziGuardati)
            {
                // A service missing from the dictionary, mapped to null, or marked as not existing
                // is skipped without any signal, so absent services never count as disabled or
                // stopped.
                if (!f.Servizi.TryGetValue(nome, out var s) || s is null || !s.Esiste) continue;
                // Display name used only in the signal title; the internal name is what the
                // comparisons below and the signal code use.
                var umano = NomeUmano(nome);
                if (s.Avvio == TipoAvvio.Disabilitato)
                {
                    // Sorts a disabled service into roles: wuauserv and bits are required for
                    // updating, usosvc is required and also a silent cause, waasmedicsvc only
                    // earns a lighter warning. Any other watched name (for example cryptsvc) gets
                    // a signal but sets neither flag and is resolved by nothing.
                    bool chiaveHaiBisogno = nome is "wuauserv" or "bits", audit = nome == "usosvc", medic = nome == "waasmedicsvc";
                    if (chiaveHaiBisogno || audit)
                    {
                        diagnosi.ServeRiattivare = true;
                        // Only the first required service found, in ServiziGuardati order, is
                        // remembered for the reactivation step. If two are disabled, both still
                        // get their own signal, but ServizioDaRiattivare names just the earlier
                        // one.
                        if (diagnosi.ServizioDaRiattivare.Length == 0) diagnosi.ServizioDaRiattivare = nome;
                    }
                    // Disabling usosvc marks a silent cause, but because ServeRiattivare is set at
                    // the same time, the silent-cause cure choice near the end does not run for
                    // it. Reactivation takes precedence.
                    if (audit) diagnosi.CausaSilenziosa = true;

                    // waasmedicsvc is rated DaGuardare, every other disabled service InDifficolta.
                    // The detail is picked by a chain tested in this order: bits, then wuauserv
                    // (the remaining required one), usosvc, waasmedicsvc, cryptsvc, and the .msi
                    // text for any other name. RisoltoDa is "riattiva" only for the two roles that
                    // set ServeRiattivare.
                    segnali.Add(new SegnaleWindowsUpdate
                    {
                        Codice = "servizio-disattivato:" + nome,
                        Gravita = medic ? GravitaGuaio.DaGuardare : GravitaGuaio.InDifficolta,
                        Titolo = Loc.T("{0} è disattivato", "{0} is disabled", umano),
                        Dettaglio = nome == "bits"
                            ? Loc.T(
                                "Scarica gli aggiornamenti in background: disattivato, non possono né scaricarsi né installarsi. Per impostazione predefinita è su Automatico. Lo fanno certi “ottimizzatori” o certe guide.",
                                "It downloads updates in the background: disabled, they can neither download nor install. By default it's set to Automatic. Some “optimizers” or guides do this.")
                            : chiaveHaiBisogno
                                ? Loc.T(
                                    "Non può partire nemmeno quando serve: così gli aggiornamenti non possono né scaricarsi né installarsi. Per impostazione predefinita è su Manuale. Lo fanno certi “ottimizzatori” o certe guide.",
                                    "It can't start even when needed: this way updates can neither download nor install. By default it's set to Manual. Some “optimizers” or guides do this.")
                                : audit
                                    ? Loc.T(
                                        "Decide quando cercare e installare gli aggiornamenti: disattivato, Windows non si aggiorna più da solo e nessuna riparazione della cache lo cambia. Di serie parte da solo. Lo fanno certi programmi che “bloccano gli aggiornamenti”.",
                                        "It decides when to search for and install updates: disabled, Windows no longer updates on its own and no cache repair changes that. By default it starts on its own. Some programs that “block updates” do this.")
                                    : medic
                                        ? Loc.T(
                                            "Ripara i componenti di Windows Update quando qualcuno li spegne o si rovinano: disattivarlo è un trucco dei programmi che “bloccano gli aggiornamenti”. Di serie è su Manuale.",
                                            "It fixes the Windows Update components when someone turns them off or they break: disabling it is a trick used by programs that “block updates”. By default it's set to Manual.")
                                        : nome == "cryptsvc"
                                            ? Loc.T(
                                                "Verifica le firme degli aggiornamenti: senza, niente si installa.",
                                                "It verifies the signatures of updates: without it, nothing installs.")
                                            : Loc.T(
                                                "Installa i pacchetti .msi: alcuni aggiornamenti vengono installati tramite questo servizio.",
                                                "It installs .msi packages: some updates are installed through this service."),
                        RisoltoDa = chiaveHaiBisogno || audit ? "riattiva" : "nessuna",
                    });
                }
                else if (nome == "cryptsvc" && s.Stato == StatoServizio.Fermo)
                {
                    // Only cryptsvc is checked for being stopped, and only when it is not
                    // disabled, since this is the else branch. A stopped service of any other name
                    // raises nothing, and this case never sets ServeRiattivare.
                    segnali.Add(new SegnaleWindowsUpdate
                    {
                        Codice = "servizio-fermo:cryptsvc",
                        Gravita = GravitaGuaio.DaGuardare,
                        Titolo = Loc.T("Il servizio di crittografia è fermo", "The cryptographic service is stopped"),
                        Dettaglio = Loc.T(
                            "Di norma è sempre in esecuzione: verifica le firme degli aggiornamenti. Riparte da solo quando serve; se resta fermo, gli aggiornamenti non si installano.",
                            "It's normally always running: it verifies update signatures. It starts on its own when needed; if it stays stopped, updates don't install."),
                        RisoltoDa = "nessuna",
                    });
                }
            }

            // 2) Riavvio in attesa e installazione in corso.
            if (f.RiavvioInAttesa is true)
            {
                // RiavvioInAttesa is a nullable flag; only an explicit true raises this, and
                // unknown (null) is treated like no restart. RiavvioDiWindowsUpdate only chooses
                // between the two wordings; both ask for "sistema.riavvia".
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "riavvio-in-attesa",
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = f.RiavvioDiWindowsUpdate
                        ? Loc.T("Windows ha installato aggiornamenti e aspetta un riavvio", "Windows installed updates and is waiting for a restart")
                        : Loc.T("Windows aspetta un riavvio per finire un'installazione", "Windows is waiting for a restart to finish an installation"),
                    Dettaglio = f.RiavvioDiWindowsUpdate
                        ? Loc.T(
                            "Gli aggiornamenti sono già scaricati e installati a metà: si completano al riavvio del computer. Finché non si riavvia, quelle correzioni non stanno proteggendo niente, e il prossimo aggiornamento resta in coda dietro a questo.",
                            "The updates are already downloaded and half installed: they finish when the computer restarts. Until then those fixes aren't protecting anything, and the next update stays queued behind this one.")
                        : Loc.T(
                            "Windows ha segnato un'installazione di componenti da completare al riavvio. Può essere un aggiornamento, ma anche un driver o una funzionalità di Windows: il registro di sistema non dice quale. Finché non si riavvia, quell'installazione resta a metà e la successiva può restare in coda.",
                            "Windows flagged a component installation to be completed at restart. It may be an update, but it may also be a driver or a Windows feature: the registry doesn't say which. Until the restart, that installation stays half done and the next one may stay queued."),
                    RisoltoDa = "sistema.riavvia",
                });
            }
            // CureFerme is free text already describing what is being installed, placed in front
            // of a fixed sentence. The signal appears only when no restart is known to be pending,
            // so a pending restart and an install in progress are never reported together.
            if (f.CureFerme.Length > 0 && f.RiavvioInAttesa is not true)
            {
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "installazione-in-corso",
                    Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("Windows sta installando qualcosa adesso", "Windows is installing something right now"),
                    Dettaglio = f.CureFerme + " " + Loc.T("Le riparazioni di Windows Update aspettano che finisca.", "Windows Update repairs wait until it finishes."),
                    RisoltoDa = "nessuna",
                });
            }

            // 3) Aggiornamenti che non riescono (e se l'ultimo invece riesce).
            foreach (var ap in f.Aperti)
            {
                // Age of the failure measured against f.Adesso, not the real clock; 0 selects the
                // "today" wordings below.
                int giorni = ap.Giorni(f.Adesso);
                // Two or more attempts count as a stuck update. Example: Tentativi 1 and 3 days
                // gives "failed 3 days ago" rated DaGuardare; Tentativi 3 and 3 days gives "has
                // been failing for 3 days (3 attempts)" rated InDifficolta.
                bool coatto = ap.Tentativi >= 2;
                // In the Loc.N forms {0} is the day count that drives singular or plural, {1} the
                // update name and {2} the attempt count. The Loc.T "today" forms use {0} for the
                // name instead.
                string titolo = !coatto
                    ? (giorni == 0
                        ? Loc.T("L'aggiornamento {0} non è riuscito oggi", "Update {0} failed today", ap.Nome)
                        : Loc.N(giorni, "L'aggiornamento {1} non è riuscito 1 giorno fa", "L'aggiornamento {1} non è riuscito {0} giorni fa",
                              "Update {1} failed 1 day ago", "Update {1} failed {0} days ago", ap.Nome))
                    : (giorni == 0
                        ? Loc.T("L'aggiornamento {0} non riesce da oggi ({1} tentativi)", "Update {0} has been failing since today ({1} attempts)", ap.Nome, ap.Tentativi)
                        : Loc.N(giorni, "L'aggiornamento {1} non riesce da 1 giorno ({2} tentativi)", "L'aggiornamento {1} non riesce da {0} giorni ({2} tentativi)",
                              "Update {1} has been failing for 1 day ({2} attempts)", "Update {1} has been failing for {0} days ({2} attempts)", ap.Nome, ap.Tentativi));

                // Un codice di «non è per questo computer né per questa versione di Windows» non lo
                // cambia nessuna riparazione.
                bool incurabile = CodiceNonApplicabile(ap.Codice);
                // Adds "others succeeded meanwhile" only when the last success is later than both
                // the failure's start day and one minute before its last attempt. Example: last
                // attempt at 10:00 and a success at 09:59:30 still passes, because the bound is
                // 09:59. A success before DalGiorno never does.
                string coda = f.UltimoRiuscitoIl > ap.UltimoTentativo.AddMinutes(-1) && f.UltimoRiuscitoIl > ap.DalGiorno
                    ? " " + Loc.T("Nel frattempo altri aggiornamenti sono riusciti: questo resta bloccato.", "Meanwhile other updates succeeded: this one is still blocked.")
                    : "";

                // The code uses the KB number when there is one, else the name, so two entries
                // sharing a KB produce the same code. A not-applicable error code overrides the
                // attempt count and is rated Nessuna with no cure. Otherwise the cure comes from
                // CureDelCodice and may be empty when the code has none.
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "aggiornamento-bloccato:" + (ap.Kb.Length > 0 ? ap.Kb : ap.Nome),
                    Gravita = incurabile ? GravitaGuaio.Nessuna : (coatto ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare),
                    Titolo = titolo,
                    Dettaglio = Accorcia(ap.Titolo) + "." + (ap.Codice.Length > 0 ? " " + FraseDelCodice(ap.Codice) : "") + " " +
                        (incurabile
                            ? Loc.T(
                                "Il codice dice che non si può installare su questo computer, o che c'è già una versione uguale o più nuova (succede spesso con i driver): nessuna riparazione lo cambia, e gli altri aggiornamenti passano lo stesso.",
                                "The code says it can't be installed on this computer, or that the same or a newer version is already there (it often happens with drivers): no repair changes that, and the other updates go through anyway.")
                            : coatto
                                ? Loc.T(
                                    "Windows lo ritenta e fallisce ogni volta: non si sbloccherà da solo.",
                                    "Windows retries it and it fails every time: it won't unblock on its own.")
                                : Loc.T(
                                    "Un tentativo solo di solito si ripete da solo: da controllare, non da riparare.",
                                    "A single attempt usually repeats on its own: needs checking, no need to repair.")) + coda,
                    RisoltoDa = incurabile ? "nessuna" : CureDelCodice(ap.Codice),
                });
            }
            // This history-based summary appears only when there is no open failure to report one
            // by one, so the same failures are not described twice.
            if (f.Aperti.Count == 0 && f.AggiornamentiFalliti > 0)
            {
                // Example titles are shortened and joined into one sentence; with no titles the
                // part is an empty string and the detail simply ends earlier.
                string titoliD = f.TitoliFalliti.Count > 0
                    ? " " + Loc.T("Per esempio: {0}.", "For example: {0}.", ElencoDiFrasi.Unisci(f.TitoliFalliti.Select(x => Accorcia(x))))
                    : "";
                // An empty last failed code adds nothing; otherwise FraseDelCodice supplies the
                // sentence, prefixed with a space so it can be appended directly.
                string codD = f.UltimoCodiceFallito.Length > 0 ? " " + FraseDelCodice(f.UltimoCodiceFallito) : "";
                // When the most recent attempt succeeded, the old failures are reported as past,
                // rated Nessuna and left without any RisoltoDa.
                if (f.UltimoRiuscito)
                {
                    // DateTime.MinValue means the success date is not known; the " on dd/MM" part
                    // is then dropped and the sentence reads "The last update succeeded:".
                    string quando = f.UltimoRiuscitoIl > DateTime.MinValue
                        ? Loc.T(" il {0}", " on {0}", f.UltimoRiuscitoIl.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate))
                        : "";
                    // The title counts attempts: exactly 1 uses the singular sentence; any other
                    // positive count is placed into {0} of the plural one.
                    segnali.Add(new SegnaleWindowsUpdate
                    {
                        Codice = "aggiornamenti-falliti",
                        Gravita = GravitaGuaio.Nessuna,
                        Titolo = f.AggiornamentiFalliti == 1
                            ? Loc.T("In passato un tentativo non riuscito, ma ora è aggiornato e funzionante", "One failed attempt in the past, but now it's up to date and working")
                            : Loc.T("In passato {0} tentativi non riusciti, ma ora è aggiornato e funzionante", "{0} failed attempts in the past, but now it's up to date and working", f.AggiornamentiFalliti),
                        Dettaglio = Loc.T(
                            "L'ultimo aggiornamento è riuscito{0}: quei tentativi sono un evento passato, non un problema di adesso. Lo indica la Cronologia aggiornamenti di Windows (Impostazioni → Windows Update → Cronologia aggiornamenti).",
                            "The last update succeeded{0}: those attempts are a past event, not a problem now. The Windows Update history shows it (Settings → Windows Update → Update history).", quando)
                            + titoliD + codD,
                    });
                }
                else
                {
                    // With the last attempt failed, exactly one failure is an episode rated
                    // DaGuardare; two or more are rated InDifficolta and blamed on the download
                    // cache in the detail.
                    bool episodio = f.AggiornamentiFalliti < 2;
                    // RisoltoDa comes from the last failed code; with no code CureDelCodice
                    // decides what an empty code maps to. The title's {0} or {1} is the history
                    // window GiorniStorico, not the failure count.
                    segnali.Add(new SegnaleWindowsUpdate
                    {
                        Codice = "aggiornamenti-falliti",
                        Gravita = episodio ? GravitaGuaio.DaGuardare : GravitaGuaio.InDifficolta,
                        Titolo = f.AggiornamentiFalliti == 1
                            ? Loc.T("Un aggiornamento non è riuscito negli ultimi {0} giorni, e l'ultimo tentativo è fallito", "One update failed in the last {0} days, and the last attempt failed", GiorniStorico)
                            : Loc.T("{0} aggiornamenti non sono riusciti negli ultimi {1} giorni, e l'ultimo tentativo è fallito", "{0} updates failed in the last {1} days, and the last attempt failed", f.AggiornamentiFalliti, GiorniStorico),
                        Dettaglio = Loc.T(
                            "Lo indica la Cronologia aggiornamenti di Windows (Impostazioni → Windows Update → Cronologia aggiornamenti): l'ultimo tentativo non è riuscito, quindi è un problema di adesso.",
                            "The Windows Update history shows it (Settings → Windows Update → Update history): the last attempt failed, so it's a problem now.")
                            + " " + (episodio
                                ? Loc.T("Un tentativo solo di solito si ripete da solo: da controllare, non da riparare.", "A single attempt usually repeats on its own: needs checking, no need to repair.")
                                : Loc.T("Quando un aggiornamento fallisce più volte, di solito è la cache dei download che si è rovinata.", "When an update fails several times, it's usually the download cache that got corrupted.")) + titoliD + codD,
                        RisoltoDa = CureDelCodice(f.UltimoCodiceFallito),
                    });
                }
            }

            // 4) Pausa e criteri che tengono fermi gli aggiornamenti.
            bool inDominio = f.InDominio is true || PcGestito.ServerAziendaleVero(f.ServerAziendale);
            bool fermoScelto = false;  // se la pausa l'ha già detto.
            // A pause counts only while its end is after f.Adesso; an expired pause is ignored
            // entirely. It sets the silent cause and the cause text, and fermoScelto records that
            // this text came from the pause.
            if (f.PausaFinoAl is { } pausa && pausa > f.Adesso)
            {
                diagnosi.CausaSilenziosa = true;
                fermoScelto = true;
                // The same date formatting is repeated for the title below, so both show the
                // identical dd/MM/yyyy value.
                diagnosi.CausaDaDire = Loc.T("gli aggiornamenti sono in pausa fino al {0}", "updates are paused until {0}", f.PausaFinoAl.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate));
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "pausa",
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("Gli aggiornamenti sono in pausa fino al {0}", "Updates are paused until {0}", f.PausaFinoAl.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate)),
                    Dettaglio = Loc.T(
                        "Finché dura la pausa Windows non scarica niente, nemmeno le correzioni di sicurezza, e nessuna riparazione della cache cambia questo.",
                        "While the pause lasts Windows downloads nothing, not even security fixes, and no cache repair changes that.") + " " + ComeSiToglie(f),
                    RisoltoDa = "windows-update.sblocca|windows-update.impostazioni",
                    Scelta = Loc.T("la pausa l'ha messa chi usa il computer, dalle Impostazioni", "the pause was set by whoever uses the computer, from Settings"),
                });
            }
            // The server policy is reported in every case; only the severity, the detail wording
            // and the silent-cause effect depend on whether the computer counts as managed.
            if (f.ServerAziendale.Length > 0)
            {
                // Unmanaged means neither the domain flag is true nor PcGestito accepts the
                // address as a real organization server; only then does the policy count as a
                // silent cause.
                if (!inDominio)
                {
                    diagnosi.CausaSilenziosa = true;
                    // Keeps an earlier cause only if it exists and did not come from the pause, so
                    // a blocking policy replaces a pause as the cause to tell. Example: pause then
                    // server gives the server text; no pause, server then automatic-off keeps the
                    // server text.
                    diagnosi.CausaDaDire = diagnosi.CausaDaDire.Length > 0 && !fermoScelto
                        ? diagnosi.CausaDaDire
                        : Loc.T("un criterio manda Windows Update a questo stesso computer", "a policy sends Windows Update to this very computer");
                    // Clearing fermoScelto makes this policy's text stick: later policies see a
                    // non-pause cause and leave it in place, so the first blocking policy wins.
                    fermoScelto = false;
                }
                // On a managed computer the signal is informational (Nessuna); on an unmanaged one
                // it is DaGuardare and the detail says the address points back at this computer.
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "criterio-server",
                    Gravita = inDominio ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    Titolo = inDominio ? Loc.T("Gli aggiornamenti arrivano dal server dell'organizzazione", "Updates come from the organization's server") : Loc.T("Windows Update chiede gli aggiornamenti a questo stesso computer", "Windows Update asks this very computer for updates"),
                    Dettaglio = Loc.T("Un criterio dice a Windows di chiedere gli aggiornamenti a {0} e non a Microsoft", "A policy tells Windows to ask {0} for updates instead of Microsoft", f.ServerAziendale)
                        + (f.SoloServerInterno ? Loc.T(", e di non collegarsi mai a Windows Update su internet", ", and never to connect to Windows Update on the internet") : "") + ". "
                        + (inDominio
                            ? Loc.T("Questo computer lo gestisce un'organizzazione: è normale, gli aggiornamenti li decide chi lo gestisce. Se il computer non è più dell'organizzazione, quel server lo toglie chi lo gestiva o un tecnico: BraleTra non lo tocca.", "This computer is managed by an organization: this is OK, updates are decided by whoever manages it. If the computer no longer belongs to the organization, that server is removed by whoever managed it or by a technician: BraleTra doesn't touch it.")
                            : Loc.T("Quell'indirizzo è questo stesso computer, dove non c'è nessun server: è il segno tipico di un programma che “blocca gli aggiornamenti”. Finché resta, le riparazioni di Windows Update non servono.", "That address is this very computer, where there is no server: it's the typical sign of a program that “blocks updates”. While it stays, Windows Update repairs don't help.")),
                    RisoltoDa = "windows-update.sblocca",
                });
            }
            // Automatic updates turned off by policy are treated like the server policy: a silent
            // cause only when unmanaged.
            if (f.AutomaticiSpenti)
            {
                if (!inDominio)
                {
                    diagnosi.CausaSilenziosa = true;
                    // Same precedence rule as for the server: replace an empty or pause-derived
                    // cause, otherwise keep the policy text already set.
                    diagnosi.CausaDaDire = diagnosi.CausaDaDire.Length > 0 && !fermoScelto ? diagnosi.CausaDaDire : Loc.T("un criterio ha spento gli aggiornamenti automatici", "a policy turned automatic updates off");
                    fermoScelto = false;
                }
                // ComeSiToglie is appended only when unmanaged, so a managed computer is not told
                // how to remove its organization's policy.
                segnali.Add(new SegnaleWindowsUpdate {
                    Codice = "criterio-automatici",
                    Gravita = inDominio ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("Gli aggiornamenti automatici sono spenti da un criterio", "Automatic updates are turned off by a policy"),
                    Dettaglio = Loc.T(
                        "Windows non cerca e non installa più da solo: gli aggiornamenti arrivano solo se li cerchi tu. Di solito lo fa un programma “ottimizzatore” o una guida; nessuna riparazione della cache lo cambia.",
                        "Windows no longer searches and installs on its own: updates arrive only if you search for them. Usually an “optimizer” or a guide does this; no cache repair changes it.")
                        + (inDominio ? "" : " " + ComeSiToglie(f)),
                    RisoltoDa = "windows-update.sblocca",
                });
            }
            // Removing manual search does not set a silent cause, since automatic updates keep
            // running as configured; it only adds a signal.
            if (f.RicercaTolta)
            {
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "criterio-ricerca",
                    Gravita = inDominio ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("La ricerca degli aggiornamenti a mano è stata tolta da un criterio", "Manual update search was removed by a policy"),
                    Dettaglio = Loc.T(
                        "In Impostazioni non si possono più cercare gli aggiornamenti a mano; quelli automatici continuano come impostati.",
                        "In Settings you can no longer search for updates yourself; automatic ones continue as configured."),
                    RisoltoDa = "windows-update.sblocca",
                });
            }
            // A version hold is reported as a choice (Scelta) with no RisoltoDa, so no repair is
            // offered for it.
            if (f.VersioneBloccata.Length > 0)
            {
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "criterio-versione",
                    Gravita = inDominio ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("Windows è fermato alla versione {0} da un criterio", "Windows is held at version {0} by a policy", f.VersioneBloccata),
                    Dettaglio = Loc.T(
                        "Riceve le correzioni di sicurezza di quella versione, non le versioni nuove. Quando quella versione esce dal supporto, finiscono anche le correzioni.",
                        "It receives that version's security fixes, not new versions. When that version leaves support, the fixes end too."),
                    Scelta = Loc.T("fermarsi a una versione è una scelta, e le correzioni di sicurezza continuano", "holding a version is a choice, and security fixes keep coming"),
                });
            }
            // Either deferral alone is enough. The list holds one or two phrases, so the title
            // reads like "fixes by 7 days" or both joined by ElencoDiFrasi.Unisci.
            if (f.RinvioQualitaGiorni > 0 || f.RinvioFunzionalitaGiorni > 0)
            {
                var rinvii = new List<string>();
                if (f.RinvioQualitaGiorni > 0) rinvii.Add(Loc.N(f.RinvioQualitaGiorni, "le correzioni di 1 giorno", "le correzioni di {0} giorni", "fixes by 1 day", "fixes by {0} days"));
                if (f.RinvioFunzionalitaGiorni > 0) rinvii.Add(Loc.N(f.RinvioFunzionalitaGiorni, "le versioni nuove di 1 giorno", "le versioni nuove di {0} giorni", "new versions by 1 day", "new versions by {0} days"));
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "criterio-rinvio",
                    Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("Un criterio rinvia gli aggiornamenti: {0}", "A policy defers updates: {0}", ElencoDiFrasi.Unisci(rinvii)),
                    Dettaglio = Loc.T(
                        "Windows installa gli aggiornamenti solo quando è passato il rinvio dalla loro uscita: per quei giorni restano in attesa, ed è voluto.",
                        "Windows installs updates only once the deferral since their release has passed: for those days they wait, and that's intended."),
                    Scelta = Loc.T("il rinvio lo ha deciso chi gestisce gli aggiornamenti di questo computer", "the deferral was decided by whoever manages this computer's updates"),
                });
            }
            // Only an explicit true counts as metered, since unknown is treated as not metered.
            // The signal is skipped when downloads are allowed on metered connections anyway.
            if (f.ConnessioneAConsumo is true && !f.ScaricaAncheAConsumo)
            {
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "connessione-a-consumo",
                    Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("La connessione di adesso è a consumo", "The current connection is metered"),
                    Dettaglio = Loc.T(
                        "Su una connessione a consumo Windows non scarica gli aggiornamenti da solo, per non consumare i dati: partono appena il computer è su una rete normale. Si può cambiare da Impostazioni → Windows Update → Opzioni avanzate.",
                        "On a metered connection Windows doesn't download updates on its own, to save data: they start as soon as the computer is on a normal network. It can be changed in Settings → Windows Update → Advanced options."),
                    RisoltoDa = "windows-update.impostazioni",
                    Scelta = Loc.T("la connessione è segnata a consumo, e Windows aspetta apposta", "the connection is marked as metered, and Windows waits on purpose"),
                });
            }
            // Only an explicit false raises this; a null CriteriLetti produces no signal.
            if (f.CriteriLetti is false)
            {
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "criteri-non-letti",
                    Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("Pausa e criteri degli aggiornamenti: non letti", "Update pause and policies: not read"),
                    Dettaglio = Loc.T(
                        "Non si sono potuti leggere nel registro di Windows: se gli aggiornamenti restano fermi, la causa può essere lì.",
                        "They couldn't be read in the Windows registry: if updates stay stuck, the cause may be there."),
                });
            }

            // 6) Errori nel Registro eventi e cache gonfia.
            if (f.ErroriEventi >= 3 || (f.ErroriEventi > 0 && f.AggiornamentiFalliti < 0))
            {
                // Se l'ultimo tentativo è riuscito, quegli errori sono storia: lo si dice.
                bool storia = f.UltimoRiuscito && !(f.AggiornamentiFalliti < 0);
                // An empty event code adds nothing. The signal itself needs three or more errors,
                // or at least one when AggiornamentiFalliti is negative, and in that negative case
                // storia is always false.
                string codEv = f.UltimoCodiceEvento.Length > 0 ? " " + Loc.T("L'ultimo porta il codice {0}.", "The last one carries code {0}.", f.UltimoCodiceEvento) : "";
                // Rated Nessuna when the errors are history, otherwise DaGuardare. Exactly one
                // error uses the singular title; GiorniEventi is the window shown in both forms.
                // The cure comes from the last event code.
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "errori-eventi",
                    Gravita = storia ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    Titolo = (f.ErroriEventi == 1
                        ? Loc.T("Un errore di Windows Update nel Registro eventi ({0} giorni)", "One Windows Update error in the Event Log ({0} days)", GiorniEventi)
                        : Loc.T("{0} errori di Windows Update nel Registro eventi ({1} giorni)", "{0} Windows Update errors in the Event Log ({1} days)", f.ErroriEventi, GiorniEventi))
                        + (storia ? Loc.T(", ma ora funziona", ", but now it works") : ""),
                    Dettaglio = Loc.T(
                        "Sono gli errori che il client degli aggiornamenti scrive nel Registro eventi quando un download o un'installazione non va: con “Svuota i registri di Windows…” o “Conta solo da ora in poi” (in Riparazioni, scheda Errori di Windows) spariscono da qui.",
                        "They are the errors the update client writes in the Event Log when a download or an install fails: with “Clear the Windows logs…” or “Only count from now on” (in Repairs, Windows errors tab) they disappear from here.")
                        + (storia ? " " + Loc.T("L'ultimo aggiornamento è riuscito: sono un evento passato.", "The last update succeeded: they are a past event.") : "") + codEv,
                    RisoltoDa = CureDelCodice(f.UltimoCodiceEvento),
                });
            }
            // CacheGonfiaGb is the threshold for a swollen cache; the same value is printed in the
            // detail with no decimals.
            if (f.CacheDownloadGb >= CacheGonfiaGb)
            {
                // A large cache is expected while a restart is pending or updates are waiting, so
                // it is then rated Nessuna. Otherwise it is rated DaGuardare and treated as
                // leftover half downloads.
                bool attivo = f.RiavvioInAttesa is true || f.AggiornamentiInAttesa > 0;
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "cache-gonfia",
                    Gravita = attivo ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("La cache dei download pesa {0}", "The download cache takes up {0}", TestiVitali.Gb(f.CacheDownloadGb)),
                    Dettaglio = attivo
                        ? Loc.T("Dentro c'è un aggiornamento scaricato che aspetta di essere installato: è normale, e si svuota dopo l'installazione.", "It holds a downloaded update waiting to be installed: that's normal, and it empties after the install.")
                        : Loc.T("Di norma sta sotto i {0} GB: quando cresce così, dentro ci sono download rimasti a metà. Metterla da parte la fa ricostruire pulita.", "It normally stays under {0} GB: when it grows like this, it holds downloads left halfway. Setting it aside makes Windows rebuild it clean.", CacheGonfiaGb.ToString("0")),
                    RisoltoDa = "ripara|windows-update.ripristina",
                });
            }

            // 7) Spazio sul disco: un aggiornamento si scarica e si scompatta prima di installarsi, e
            //    senza lo spazio che gli serve fallisce con un codice che non dice nulla di tutto
            //    questo. Sotto i 4 GB è la causa probabile.
            if (f.DiscoLiberiGb >= 0 && f.DiscoLiberiGb < DiscoBassoGb)
            {
                // A negative free-space value skips this check entirely. Below DiscoBassoGb it
                // warns, and below the lower DiscoCriticoGb it is rated InDifficolta.
                bool difatti = f.DiscoLiberiGb < DiscoCriticoGb;
                // ServeSpazio is set at both levels; the cure override near the end uses only the
                // critical level.
                diagnosi.ServeSpazio = true;
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "disco-basso",
                    Gravita = difatti ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("Sul disco di Windows restano {0} liberi", "{0} free are left on the Windows drive", TestiVitali.Gb(f.DiscoLiberiGb)),
                    Dettaglio = difatti
                        ? Loc.T(
                            "Troppo pochi: un aggiornamento deve scaricarsi e scompattarsi, e senza spazio fallisce con un codice che non dice il perché. Prima si libera spazio, poi si ripara.",
                            "Too few: an update must download and unpack, and without space it fails with a code that doesn't say why. First free space, then repair.")
                        : Loc.T(
                            "Un aggiornamento grande ne richiede anche di più: con poco spazio può fallire. Conviene liberarne un po' (solo i file che si possono eliminare senza rischi) prima di riprovare.",
                            "A large update needs even more space: with little space it can fail. Free up some (only files that can be deleted safely) before trying again."),
                    RisoltoDa = "spazio.pulizia",
                });
            }

            // 8) Guai noti di Microsoft per questa versione di Windows.
            foreach (var d in f.GuaiNoti)
            {
                // Each known issue becomes one signal keyed by its Id. Incerto only changes the
                // title to "Possible…". A resolved issue points to Windows Update settings, and an
                // unresolved one offers no repair.
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "guaio-noto:" + d.Guaio.Id,
                    Titolo = d.Incerto ? Loc.T("Possibile problema noto di Microsoft: {0}", "Possible known Microsoft issue: {0}", d.Guaio.Titolo) : Loc.T("Problema noto di Microsoft: {0}", "Known Microsoft issue: {0}", d.Guaio.Titolo),
                    Dettaglio = GuaiNotiDiMicrosoft.Racconto(d),
                    Gravita = GuaiNotiDiMicrosoft.Gravita(d.Guaio),
                    RisoltoDa = d.Guaio.Risolto ? "windows-update.impostazioni" : "nessuna",
                });
            }

            // 9) Aggiornamenti trovati ma non ancora installati: non è un guasto da riparare, si
            //    installano da Windows Update.
            if (f.AggiornamentiInAttesa > 0)
            {
                // The Scelta text explains the wait: an active pause is tested first, then
                // AttesaVoluta, and otherwise Scelta stays empty.
                segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = CodiceAggiornamentiInAttesa,
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.N(f.AggiornamentiInAttesa, "1 aggiornamento di Windows da installare", "{0} aggiornamenti di Windows da installare",
                        "1 Windows update to install", "{0} Windows updates to install"),
                    Dettaglio = Loc.T(
                        "Windows li ha trovati ma non li ha ancora installati. Si installano da Windows Update: di solito chiedono un riavvio.",
                        "Windows found them but hasn't installed them yet. They are installed from Windows Update: they usually ask for a restart."),
                    RisoltoDa = "windows-update.impostazioni|windows-update.sblocca",
                    Scelta = f.PausaFinoAl is { } ancora && ancora > f.Adesso
                        ? Loc.T("restano in attesa per la pausa scelta", "they wait because of the chosen pause")
                        : f.AttesaVoluta ? Loc.T("restano in attesa per un rinvio o per la connessione a consumo, ed è voluto", "they wait because of a deferral or the metered connection, and that's intended") : "",
                });
            }

            // 9b) Supporto della versione di Windows.
            SegnaleSupporto(f, segnali);

            // 10) Gravità della relazione, cura consigliata, verdetto.
            diagnosi.Gravita = segnali.Count == 0 ? GravitaGuaio.Nessuna : segnali.Max(x => x.Gravita);

            // A silent cause with nothing to reactivate leads to resuming updates when
            // BlocchiDaTogliere finds something to remove, and to opening Windows Update settings
            // otherwise.
            if (diagnosi.CausaSilenziosa && !diagnosi.ServeRiattivare)
            {
                bool dariprendere = BlocchiDaTogliere(f).Count > 0;
                diagnosi.CuraConsigliata = dariprendere ? "windows-update.sblocca" : "windows-update.impostazioni";
                diagnosi.EtichettaCura = dariprendere ? Loc.T("Riprendi gli aggiornamenti", "Resume updates") : Loc.T("Apri Windows Update", "Open Windows Update");
            }
            // The last failed update's code is preferred; the last event-log code is used only
            // when no failed code exists.
            string codScelto = f.UltimoCodiceFallito.Length > 0 ? f.UltimoCodiceFallito : f.UltimoCodiceEvento;
            // CuraPerCodice may return an empty string when the code has no targeted cure; the
            // check below then skips the whole step.
            string cura = CuraPerCodice(codScelto);
            // A targeted cure needs the overall severity to be InDifficolta, a known cure for the
            // code, and no reactivation or silent cause. It overwrites any cure chosen just above.
            if (diagnosi.Gravita == GravitaGuaio.InDifficolta && cura.Length > 0 && !diagnosi.ServeRiattivare && !diagnosi.CausaSilenziosa)
            {
                diagnosi.CuraConsigliata = cura;
                diagnosi.EtichettaCura = EtichettaPerCura(cura);
                // This explanatory signal is added after the severity was computed, so it never
                // changes diagnosi.Gravita.
                diagnosi.Segnali.Add(new SegnaleWindowsUpdate
                {
                    Codice = "cura-mirata:" + codScelto.ToLowerInvariant(),
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("Il codice {0} ha una soluzione mirata", "Code {0} has a targeted fix", codScelto),
                    Dettaglio = PercheQuellaCura(codScelto),
                    RisoltoDa = cura,
                });
            }

            // Runs after the cure choices above and receives the same chosen code, so it sees the
            // diagnosis as those steps left it.
            CausaVeraEScala(f, diagnosi, codScelto);

            // The 0922 analysis runs only for that failure with causes actually read (Letta true),
            // and only when no reactivation or silent cause already decides the cure.
            if (f.Fallisce0922 && f.Cause0922 is { Letta: true } && !diagnosi.ServeRiattivare && !diagnosi.CausaSilenziosa)
            {
                Cause0922InDiagnosi(f, diagnosi);
            }

            // Con meno di 4 GB liberi la cura è liberare spazio, salvo un blocco da togliere.
            if (!diagnosi.ServeRiattivare && f.DiscoLiberiGb >= 0 && f.DiscoLiberiGb < DiscoCriticoGb && diagnosi.CuraConsigliata != "windows-update.sblocca")
            {
                // The critical-disk check overrides any earlier cure except unblocking, including
                // a targeted code cure. Example: cure "ripara…" chosen and free space below
                // DiscoCriticoGb gives "spazio.pulizia".
                diagnosi.CuraConsigliata = "spazio.pulizia";
                diagnosi.EtichettaCura = EtichettaPerCura("spazio.pulizia");
            }

            if (diagnosi.CuraConsigliata.Length == 0 && !diagnosi.ServeRiattivare)
            {
                // A restart is suggested only if no other cure was chosen and the overall severity
                // is below InDifficolta, so a serious problem is not answered with just a restart.
                if (f.RiavvioInAttesa is true && diagnosi.Gravita != GravitaGuaio.InDifficolta)
                {
                    diagnosi.CuraConsigliata = "sistema.riavvia";
                    diagnosi.EtichettaCura = Loc.T("Riavvia il computer", "Restart the computer");
                }
            }
            // This last fallback runs only while no cure has been chosen by any earlier step.
            if (diagnosi.CuraConsigliata.Length == 0 && !diagnosi.ServeRiattivare)
            {
                // Un guaio noto già risolto, aggiornamenti in attesa o un avviso di supporto:
                // la strada è Impostazioni → Windows Update.
                if (f.GuaiNoti.Any(d => d.Guaio.Risolto) || f.AggiornamentiInAttesa > 0 || diagnosi.Segnali.Any(x => x.Codice.StartsWith("supporto-", StringComparison.Ordinal) && x.Gravita != GravitaGuaio.Nessuna))
                {
                    // Chosen for a resolved known issue, pending updates, or any support signal
                    // rated above Nessuna.
                    diagnosi.CuraConsigliata = "windows-update.impostazioni";
                    diagnosi.EtichettaCura = Loc.T("Apri Windows Update", "Open Windows Update");
                }
            }

            // The explanation is written last because it depends on the final signals, severity
            // and cure.
            diagnosi.Spiegazione = Spiega(diagnosi);
            return diagnosi;
        }
    }
}
