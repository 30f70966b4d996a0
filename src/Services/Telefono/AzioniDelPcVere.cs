/*
 * Builds the list of actions a phone may request on this PC, runs the one it picks, and can undo
 * repairs started from the phone. Elenco combines the permission flags, the backup configuration,
 * the restore-point verdict and the allowed catalogue repairs. Each entry's Id is what Esegui
 * later switches on, or parses as a "ricontrolla.area:" or "rip:" prefix. Handlers report back
 * through EsitoAzioneTelefono with Stato "ok", "guarda" or "sistema", and successful ones ask for
 * the affected area to be measured again. Ripara returns a register entry id in RifCura, which the
 * phone passes back to Annulla to undo that repair.
 */
using System.Windows;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services.Telefono;

/// <summary>
/// Le azioni del telefono eseguite sul PC sul serio: l'elenco di quelle permesse,
/// la loro esecuzione e l'annullo delle riparazioni fatte dal telefono.
/// </summary>
public sealed class AzioniDelPcVere : IAzioniDelPc
{
    /// <summary>
    /// Catalogue factory, called again on every use and never cached. Elenco swallows its
    /// exceptions. Ripara and Annulla let them propagate.
    /// </summary>
    private readonly Func<CatalogoRisoluzioni> _catalogo;
    /// <summary>
    /// Backup is listed only when this returns a service whose loaded configuration has a non-blank
    /// TargetPath.
    /// </summary>
    private readonly Func<BackupService?> _backup;
    /// <summary>
    /// Optional. When absent or returning null, the bin handler answers "not available", and the
    /// cleanup handler receives null.
    /// </summary>
    private readonly Func<CleanupService?>? _pulizia;
    /// <summary>
    /// Optional restore-point service. Without it, Ripristino answers "not available" before
    /// reporting any progress.
    /// </summary>
    private readonly Func<RestorePointService?>? _ripristino;
    /// <summary>
    /// Used only by RicontrollaArea. A missing view model or a factory exception means Repairs is
    /// reported as not ready.
    /// </summary>
    private readonly Func<ViewModels.DiagnosticViewModel?>? _riparazioni;

    /// <summary>Gli id delle azioni che il telefono chiede: restano stabili perché il
    /// telefono li usa così come sono.</summary>
    public const string IdPuliziaTemp = "pulizia.temp";
    /// <summary>
    /// Esegui treats this id exactly like IdPuliziaTemp. It is also the Tipo of both the cleanup
    /// entry and the Recycle Bin entry.
    /// </summary>
    public const string IdPuliziaVecchia = "pulizia";
    public const string IdCestino = "cestino";
    public const string IdRipristino = "ripristino.crea";
    public const string IdAggiornamenti = "aggiornamenti.controlla";
    /// <summary>
    /// Three list entries depend on the Ricontrolla permission: this one, "ricontrolla.area" and
    /// IdErroriDaOra.
    /// </summary>
    public const string IdRicontrolla = "ricontrolla";

    /// <summary>Gli errori si contano solo da adesso in poi. Niente viene cancellato da
    /// Windows: il registro resta intero e tornare a contare tutto è un click nelle
    /// Riparazioni.</summary>
    public const string IdErroriDaOra = "errori.daora";

    /// <summary>
    /// Only stores the factories and invokes none of them, so the services can come into existence
    /// after construction.
    /// </summary>
    public AzioniDelPcVere(Func<CatalogoRisoluzioni> catalogo, Func<BackupService?> backup,
                           Func<CleanupService?>? pulizia = null, Func<RestorePointService?>? ripristino = null,
                           Func<ViewModels.DiagnosticViewModel?>? riparazioni = null)
    {
        _catalogo = catalogo;
        _backup = backup;
        _pulizia = pulizia;
        _ripristino = ripristino;
        _riparazioni = riparazioni;
    }

    /// <summary>
    /// Both overloads forward the Italian and English text to Helpers.Loc.T. The second also passes
    /// values for the "{0}" and "{1}" placeholders.
    /// </summary>
    private static string T(string it, string en) => Helpers.Loc.T(it, en);
    private static string T(string it, string en, params object[] v) => Helpers.Loc.T(it, en, v);

    /// <summary>Le azioni che non dipendono da un servizio, nell'ordine in cui il telefono le
    /// mostra; il backup, che dipende da un servizio, si aggiunge in <see cref="Elenco"/>.
    /// Con <c>null</c> non ce n'è nessuna.</summary>
    public static List<AzioneTelefono> AzioniSicure(PermessiAzioni? p)
    {
        // Entries are added in a fixed order: the three checks, cleanup, Recycle Bin, restore
        // point, updates, restart, shutdown.
        var a = new List<AzioneTelefono>();
        // A null permission set yields an empty list rather than an exception.
        if (p == null) return a;
        // Three separate checks of the same flag keep each entry independent, so one can move to
        // its own permission later without touching the others.
        if (p.Ricontrolla)
            a.Add(new AzioneTelefono { Id = IdRicontrolla, Tipo = "aggiorna", Area = "stato",
                                       Titolo = T("Ricontrolla il computer", "Check the computer again"),
                                       Domanda = T("Ricontrollare il computer", "Check the computer again"),
                                       Spiega = T("Rifà la misura e manda subito lo stato nuovo", "Measures again and sends the new status right away"),
                                       Durata = T("meno di un minuto", "less than a minute"),
                                       Bottone = T("Ricontrolla", "Re-check") });

        // Ricontrolla un'area di Riparazioni: sta sotto lo stesso permesso di «ricontrolla».
        if (p.Ricontrolla)
            a.Add(new AzioneTelefono { Id = "ricontrolla.area", Tipo = "aggiorna", Area = "riparazioni",
                                       Titolo = T("Ricontrolla un'area", "Check an area again"),
                                       Domanda = T("Ricontrollare quest'area", "Check this area again"),
                                       Spiega = T("Rilegge solo quell'area di Riparazioni e manda lo stato nuovo", "Reads only that Repairs area again and sends the new status"),
                                       Durata = T("pochi secondi", "a few seconds"),
                                       Bottone = T("Ricontrolla", "Re-check") });

        // Anche contare gli errori da adesso sta sotto il permesso di «ricontrolla».
        if (p.Ricontrolla)
            a.Add(new AzioneTelefono { Id = IdErroriDaOra, Tipo = "errori", Area = "errori",
                                       Titolo = T("Conta gli errori da adesso", "Count errors from now on"),
                                       Domanda = T("Contare gli errori di Windows da adesso", "Count Windows errors from now on"),
                                       Spiega = T("Gli errori già scritti non contano più; quelli nuovi sì", "Errors already logged no longer count; new ones do"),
                                       Conferma = T("Non si cancella niente da Windows: il registro resta intero. Dal computer (Riparazioni, Errori) si torna a contare tutto con un clic.",
                                                    "Nothing is deleted from Windows: the log stays whole. On the computer (Repairs, Errors) you can count everything again with one click."),
                                       Durata = T("pochi secondi", "a few seconds"),
                                       Bottone = T("Conta da adesso", "Count from now") });

        // The Id is "pulizia.temp" but the Tipo is "pulizia". The confirmation text is taken from
        // PuliziaRapida so it matches what the cleanup really does.
        if (p.Pulizia)
            a.Add(new AzioneTelefono { Id = IdPuliziaTemp, Tipo = IdPuliziaVecchia, Area = "spazio",
                                       Titolo = T("Pulisci file temporanei", "Clean temporary files"),
                                       Domanda = T("Pulire i file temporanei", "Clean temporary files"),
                                       Spiega = T("File temporanei e cache: mai documenti, foto o programmi", "Temporary files and caches: never documents, photos or programs"),
                                       Conferma = PuliziaRapida.Conferma,
                                       Durata = T("1-2 minuti", "1-2 minutes"),
                                       Bottone = T("Pulisci", "Clean") });

        // The only entry marked Irreversibile. Together with Conferma2 it asks the phone for a
        // second confirmation.
        if (p.Cestino)
            a.Add(new AzioneTelefono { Id = IdCestino, Tipo = IdPuliziaVecchia, Area = "spazio",
                                       Titolo = T("Svuota il Cestino", "Empty the Recycle Bin"),
                                       Domanda = T("Svuotare il Cestino", "Empty the Recycle Bin"),
                                       Spiega = T("I file cancellati spariscono per sempre", "Deleted files disappear for good"),
                                       Conferma = T("I file nel Cestino non si potranno più recuperare.", "The files in the Recycle Bin can no longer be recovered."),
                                       Durata = T("pochi secondi", "a few seconds"),
                                       Bottone = T("Svuota", "Empty"),
                                       Irreversibile = true, Conferma2 = true });

        // Added whenever the permission allows it. Elenco may remove it again when the
        // restore-point verdict says one cannot be created.
        if (p.Ripristino)
            a.Add(new AzioneTelefono { Id = IdRipristino, Tipo = "ripristino", Area = "ripristino",
                                       Titolo = T("Crea un punto di ripristino", "Create a restore point"),
                                       Domanda = T("Creare un punto di ripristino", "Create a restore point"),
                                       Spiega = T("Un punto a cui tornare se qualcosa va storto", "A point to go back to if something goes wrong"),
                                       Durata = T("1-2 minuti", "1-2 minutes"),
                                       Bottone = T("Crea", "Create") });

        // Cerca soltanto: non scarica e non installa.
        if (p.Aggiornamenti)
            a.Add(new AzioneTelefono { Id = IdAggiornamenti, Tipo = "aggiornamenti", Area = "aggiornamenti",
                                       Titolo = T("Cerca aggiornamenti", "Look for updates"),
                                       Domanda = T("Cercare gli aggiornamenti di Windows", "Look for Windows updates"),
                                       Spiega = T("Solo cerca: non installa niente", "Only looks: installs nothing"),
                                       Durata = T("1-5 minuti", "1-5 minutes"),
                                       Bottone = T("Cerca", "Look") });

        // Il riavvio e lo spegnimento: un minuto di conto alla rovescia che si può annullare
        // dal computer o dal telefono, niente si chiude a forza, ma il computer spegne tutto:
        // è la categoria più pesante, quindi dietro il suo interruttore e con la doppia conferma.
        if (p.Riavvio)
            a.Add(new AzioneTelefono { Id = "riavvia", Tipo = "pc", Area = "stato",
                                       Titolo = T("Riavvia il computer", "Restart the computer"),
                                       Domanda = T("Riavviare il computer", "Restart the computer"),
                                       Spiega = T("Con 60 secondi di conto alla rovescia, annullabile dal computer o dal telefono", "With a 60-second countdown, can be canceled from the computer or the phone"),
                                       Conferma = T("Chi sta usando il computer vede il conto alla rovescia e può annullare. Niente viene chiuso a forza: un programma con lavoro non salvato può fermarlo.", "Whoever is using the computer sees the countdown and can cancel. Nothing is force-closed: a program with unsaved work can stop it."),
                                       Durata = T("60 secondi, poi il riavvio", "60 seconds, then the restart"),
                                       Bottone = T("Riavvia", "Restart"),
                                       Annullabile = true, Conferma2 = true });

        // Restart and shutdown share the Riavvio permission. Esegui has no case for "riavvia" or
        // "spegni"; ContoAllaRovescia, Riavvia and Spegni below perform them.
        if (p.Riavvio)
            a.Add(new AzioneTelefono { Id = "spegni", Tipo = "pc", Area = "stato",
                                       Titolo = T("Spegni il computer", "Shut down the computer"),
                                       Domanda = T("Spegnere il computer", "Shut down the computer"),
                                       Spiega = T("Con 60 secondi di conto alla rovescia, annullabile dal computer o dal telefono", "With a 60-second countdown, can be canceled from the computer or the phone"),
                                       Conferma = T("Chi sta usando il computer vede il conto alla rovescia e può annullare. Niente viene chiuso a forza: un programma con lavoro non salvato può fermarlo.", "Whoever is using the computer sees the countdown and can cancel. Nothing is force-closed: a program with unsaved work can stop it."),
                                       Durata = T("60 secondi, poi lo spegnimento", "60 seconds, then the shutdown"),
                                       Bottone = T("Spegni", "Shut down"),
                                       Annullabile = true, Conferma2 = true });
        // Example: with only Pulizia and Cestino true, the list is ["pulizia.temp", "cestino"].
        return a;
    }

    /// <summary>Si può CHIEDERE un punto di ripristino? Se si sa che non si può crearne uno,
    /// azionare «ripristino» manda il telefono a caccia del suo blocco.</summary>
    /// <remarks>Regola esplicita: un verdetto assente (<c>null</c>) NON blocca — si può
    /// tentare. Solo un criterio o una gestione disattivati tolgono l'azione dall'elenco.</remarks>
    public static bool RipristinoSiPuoChiedere(VerdettoRipristino? v) =>
        v == null || v.SiPuoCreare || (v.Stato != "criterio" && v.Stato != "gestito");

    /// <summary>
    /// Final order is backup first if offered, then AzioniSicure, then allowed repairs sorted by
    /// key. For example, Backup and Pulizia with a configured target and no repairs give ["backup",
    /// "pulizia.temp"].
    /// </summary>
    public IReadOnlyList<AzioneTelefono> Elenco(PermessiAzioni p)
    {
        var out_ = new List<AzioneTelefono>();
        // Guard kept even though the parameter is not declared nullable, so a null from the caller
        // still yields an empty list.
        if (p == null) return out_;

        // Any failure while loading the configuration leaves c null, and the backup entry is
        // simply left out instead of breaking the whole list.
        if (p.Backup)
        {
            BackupConfig? c = null;
            try { c = _backup()?.Load(); } catch { }
            // A configuration without a destination folder is treated as not set up, so the phone
            // is not offered a backup that has nowhere to go.
            if (c != null && !string.IsNullOrWhiteSpace(c.TargetPath))
                out_.Add(new AzioneTelefono { Id = "backup", Tipo = "backup", Area = "backup",
                                              Titolo = T("Avvia un backup", "Start a backup"),
                                              Spiega = T("Copia le cartelle scelte nella destinazione del backup", "Copies the chosen folders to the backup destination"),
                                              Durata = T("da pochi minuti a un'ora", "from a few minutes to an hour"),
                                              Conferma = T("Il backup parte sul computer con le scelte fatte in BraleTra. Il computer resta usabile.", "The backup starts on the computer with the choices made in BraleTra. The computer stays usable."),
                                              Bottone = T("Avvia il backup", "Start the backup") });
        }

        // The backup entry must stay ahead of these, because AddRange appends after it.
        out_.AddRange(AzioniSicure(p));

        // «Crea un punto di ripristino» non si offre quando si sa che non si può creare.
        VerdettoRipristino? ripV = null;
        // Prefers the last stored verdict; otherwise it computes one now from a light measurement.
        // An exception leaves ripV null, which RipristinoSiPuoChiedere treats as "may try".
        try { ripV = StatoDelRipristino.UltimoVerdetto ?? StatoDelRipristino.Blocco(StatoDelRipristino.MisuraLeggera(), DateTime.Now); }
        catch { }
        // Example: a verdict with SiPuoCreare false and Stato "criterio" or "gestito" removes
        // "ripristino.crea". With any other Stato, or a null verdict, the entry stays.
        if (!RipristinoSiPuoChiedere(ripV)) out_.RemoveAll(a => a.Id == IdRipristino);

        // Without the Riparazioni permission no "rip:" entry is listed, though Ripara still
        // rechecks each key on its own.
        if (p.Riparazioni)
        {
            CatalogoRisoluzioni? cat = null;
            // A catalogue that cannot be built just means no repairs are listed; the rest of the
            // list is still returned.
            try { cat = _catalogo(); } catch { }
            if (cat != null)
                foreach (var k in cat.Chiavi.OrderBy(k => k, StringComparer.Ordinal))
                {
                    // The keys come from the catalogue itself; Ammessa decides on the resolved
                    // entry, including a possibly null result.
                    var r = cat.Trova(k);
                    // Ripara repeats this same check, so a "rip:" id that reaches Esegui without
                    // having been listed is still filtered.
                    if (!RegolaRiparazioniDaRemoto.Ammessa(r)) continue;
                    // The "rip:" prefix is stripped again by Esegui (4 characters). Spiega and
                    // Conferma both come from r.Conferma, cut to 160 and 300 characters. An empty
                    // Pulsante falls back to "Ripara". Every repair entry is marked Annullabile.
                    out_.Add(new AzioneTelefono { Id = "rip:" + r.Chiave, Tipo = "riparazione",
                                                  Area = RegolaRiparazioniDaRemoto.Area(r.Chiave),
                                                  Titolo = r.Titolo, Corto = r.Etichetta,
                                                  Spiega = EsitoAzioneTelefono.Taglia(r.Conferma, 160),
                                                  Durata = r.Durata, Domanda = r.Domanda,
                                                  Conferma = EsitoAzioneTelefono.Taglia(r.Conferma, 300),
                                                  Bottone = r.Pulsante.Length > 0 ? r.Pulsante : T("Ripara", "Repair"),
                                                  Annullabile = true });
                }
        }
        return out_;
    }

    /// <summary>
    /// Entry point for every phone request. Known constants go through the switch first; only then
    /// are the "ricontrolla.area:" and "rip:" prefixes tried, and anything else is answered as
    /// unknown.
    /// </summary>
    public async Task<EsitoAzioneTelefono> Esegui(string id, Action<int, string>? avanzamento = null)
    {
        // Quel che parte da qui risulta partito dal telefono.
        LavoriInCorso.DaDove.Value = "telefono";
        // A null id matches no case and fails both prefix guards, so it ends in the "unknown"
        // answer.
        switch (id)
        {
            case "backup":
                // Long jobs run through Task.Run with ConfigureAwait(false), so neither the work
                // nor its continuation runs on the caller's context, which may be the UI thread.
                return await Task.Run(() => Backup(avanzamento)).ConfigureAwait(false);
            case IdPuliziaTemp:
            case IdPuliziaVecchia:
                // Both cleanup ids run the same routine. When no cleanup service exists, null is
                // passed on and PuliziaRapida decides the answer.
                return await Task.Run(() => PuliziaRapida.Esegui(_pulizia?.Invoke(), avanzamento)).ConfigureAwait(false);
            case IdCestino:
                // After emptying the bin only the "spazio" family is remeasured. Restore points
                // and errors use the empty family, which signals a general health remeasure.
                return Rimisura(await Task.Run(Cestino).ConfigureAwait(false), "spazio");
            case IdRipristino:
                return Rimisura(await Task.Run(() => Ripristino(avanzamento)).ConfigureAwait(false), "");
            case IdAggiornamenti:
                return await Task.Run(() => Aggiornamenti(avanzamento)).ConfigureAwait(false);
            case IdRicontrolla:
                // Not wrapped in Task.Run: Ricontrolla is already asynchronous and mostly waits on
                // SaluteCorrente.
                return await Ricontrolla(avanzamento).ConfigureAwait(false);
            case IdErroriDaOra:
                // Runs synchronously on the calling thread, because ErroriDaOra only updates
                // counters and baselines.
                return Rimisura(ErroriDaOra(), "");
        }
        // "ricontrolla.area".Length + 1 is 17, the length of "ricontrolla.area:". So
        // "ricontrolla.area:rete" passes "rete" as the key.
        if (id != null && id.StartsWith("ricontrolla.area:", StringComparison.Ordinal))
            return await RicontrollaArea(id[("ricontrolla.area".Length + 1)..]).ConfigureAwait(false);
        // id[4..] drops "rip:", so "rip:abc" passes "abc" to Ripara.
        if (id != null && id.StartsWith("rip:", StringComparison.Ordinal))
            return await Ripara(id[4..]).ConfigureAwait(false);
        // Unknown ids get "guarda", not an exception, so the phone always receives an answer.
        return new EsitoAzioneTelefono { Titolo = T("Il computer non la conosce", "The computer doesn't know it"), Stato = "guarda" };
    }

    /// <summary>Le azioni fatte da qui si vedono da qui: si predispone la rimisura
    /// della famiglia toccata (nessuna famiglia = la salute).</summary>
    private static EsitoAzioneTelefono? Rimisura(EsitoAzioneTelefono? e, string famiglia = "")
    {
        // Only a result with Stato "ok" triggers a remeasure. Null, "guarda" and "sistema" results
        // are returned untouched, so a failed action does not refresh the status.
        if (e?.Stato != "ok") return e;
        // A named family asks CureEventi to remeasure just that family; an empty one raises the
        // general "stato.rimisura" signal.
        if (famiglia.Length > 0) BraleTra.Services.Risoluzioni.CureEventi.Rimisura(famiglia);
        else BraleTra.Services.Risoluzioni.CureEventi.Segnala("stato.rimisura");
        return e;
    }

    /// <summary>
    /// Rereads one Repairs area on request from the phone and reports whether the reread happened.
    /// </summary>
    private async Task<EsitoAzioneTelefono?> RicontrollaArea(string chiave)
    {
        ViewModels.DiagnosticViewModel? vm = null;
        // A throwing factory is treated the same as an absent one: Repairs is reported as not
        // ready.
        try { vm = _riparazioni?.Invoke(); } catch { }
        // Null when there is no WPF Application, for example outside the running app; then nothing
        // can run on the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (vm == null || dispatcher == null)
            return new EsitoAzioneTelefono { Titolo = T("Area non ricontrollabile adesso", "Area can't be checked again now"),
                                             Testo = T("Sul computer Riparazioni non è pronta.", "Repairs isn't ready on the computer."), Stato = "guarda" };
        // Stesso invariante del pulsante su schermo: la raccolta si muta nell'UI thread.
        bool fatto = await dispatcher.InvokeAsync(() => vm.RileggiUnaAreaAsync(chiave)).Task.Unwrap().ConfigureAwait(false);
        // fatto comes from the reread itself. InvokeAsync yields an operation wrapping a
        // Task<bool>, and Unwrap waits for the asynchronous reread to finish, not just for it to
        // be started on the UI thread.
        return fatto
            ? new EsitoAzioneTelefono { Titolo = T("Area ricontrollata", "Area checked again"), Testo = T("Lo stato nuovo arriva sul telefono.", "The new status reaches the phone."), Stato = "ok" }
            : new EsitoAzioneTelefono { Titolo = T("Area non ricontrollata", "Area not checked again"), Testo = T("Il computer non conosce quest'area o sta già controllando.", "The computer doesn't know this area or is already checking."), Stato = "guarda" };
    }

    /// <summary>Toglie dalla colonna «errori» solo il passato.</summary>
    private static EsitoAzioneTelefono? ErroriDaOra()
    {
        // If the new baseline cannot be set, the exception message goes to the phone and none of
        // the counters below are touched.
        try { LineaDiBaseErrori.GuardaDaOra(); }
        catch (Exception ex) { return new EsitoAzioneTelefono { Titolo = T("Non è stato possibile", "It wasn't possible"), Testo = ex.Message, Stato = "guarda" }; }
        // Runs only after the baseline is set. It clears the errors cached for the phone, then
        // publishes zero for today's error count.
        ErroriPerIlTelefono.Dimentica();
        MisureDelGiorno.PubblicaErrori(0);
        // Records one action for the errors area at the current time, alongside the other actions
        // done today.
        AzioniFatte.Correnti.Segna(ContoDelleCose.ChiaveDellArea("errori"), 1, DateTime.Now);
        return new EsitoAzioneTelefono
        {
            Titolo = T("Errori contati da adesso", "Errors counted from now on"),
            Testo = T("Da qui in poi si contano solo gli errori nuovi.", "From now on only new errors are counted."),
            Stato = "ok"
        };
    }

    /// <summary>
    /// Runs on a thread-pool thread from Esegui, so the blocking backup call does not hold up the
    /// caller.
    /// </summary>
    private EsitoAzioneTelefono Backup(Action<int, string>? avanzamento)
    {
        var svc = _backup()!;
        var cfg = svc.Load();
        // A backup already running produces "guarda" and starts nothing. The configuration is
        // loaded before this check.
        if (BackupService.BackupInCorso())
            return new EsitoAzioneTelefono { Titolo = T("Un backup è già in corso", "A backup is already running"),
                                             Testo = T("Quando finisce, l'esito si vede nello stato.", "When it ends, the result shows in the status."),
                                             Stato = "guarda" };

        // Times the whole run, so the result can report its length in minutes.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Progress<int> is created inside Task.Run, where no synchronisation context is current,
        // so its reports are posted to the thread pool. Each percentage is turned into a progress
        // sentence.
        var prog = avanzamento == null ? null : new Progress<int>(pc => avanzamento(pc, T("Backup in corso: {0}%", "Backup running: {0}%", pc)));
        // Each file name is reported with percentage 0. The origin "telefono" marks this run as
        // started from the phone.
        bool ok = svc.RunFileBackupNow(cfg, prog, f => avanzamento?.Invoke(0, f), origine: "telefono");
        var st = svc.Stato();
        // Failure shows the service's short status text, or a pointer to the computer when there
        // is none, and uses Stato "sistema".
        var esito = !ok
            ? new EsitoAzioneTelefono { Titolo = T("Backup non riuscito", "Backup failed"), Testo = st.TestoBreve ?? T("Guarda il computer per il dettaglio.", "Check the computer for details."), Stato = "sistema" }
            : new EsitoAzioneTelefono { Titolo = T("Backup completato", "Backup completed"), Testo = st.TestoBreve ?? "", Stato = "ok" };
        // Only on success, at least 1. For example, 20 seconds gives 0.33, rounded to 0 and raised
        // to 1; 150 seconds gives 2.5, which Math.Round's default banker's rounding makes 2.
        if (ok) esito.Numeri["minuti"] = Math.Max(1, Math.Round(sw.Elapsed.TotalMinutes));
        return esito;
    }

    /// <summary>L'esito di una pulizia in parole per il telefono: niente da togliere,
    /// spazio liberato, oppure una pulizia già in corso.</summary>
    public static EsitoAzioneTelefono EsitoPulizia(CleanupResult? r, string titoloFatto)
    {
        // A null result means the cleanup produced nothing to report, which is treated as a
        // failure.
        if (r == null)
            return new EsitoAzioneTelefono { Titolo = T("Pulizia non riuscita", "Cleanup failed"), Stato = "sistema" };
        // A cleanup already running gives "guarda" with the service's own sentence, and no numbers
        // are shown.
        if (r.GiaInCorso)
            return new EsitoAzioneTelefono { Titolo = T("Pulizia non partita", "Cleanup not started"), Testo = CleanupService.FraseGiaInCorso, Stato = "guarda" };
        // Zero files and zero bytes mean nothing to remove. Otherwise BytesLiberatiDavvero above 0
        // picks the "freed" sentence; else BytesFreed is reported as removed. For example, 1 file,
        // 0 really freed and BytesFreed 4096 gives the "Tolti" wording with "1 file".
        // FraseDelResto is always appended.
        return new EsitoAzioneTelefono
        {
            Titolo = titoloFatto,
            Testo = (r.FilesDeleted == 0 && r.BytesFreed == 0
                        ? T("Non c'era niente da togliere.", "Nothing to remove.")
                        : (r.BytesLiberatiDavvero > 0
                              ? T("Liberati {0} ({1}).",
                                  "Freed {0} ({1}).",
                                  CleanupService.FormatBytes(r.BytesLiberatiDavvero),
                                  r.FilesDeleted == 1 ? T("1 file", "1 file") : T("{0} file", "{0} files", r.FilesDeleted))
                              : T("Tolti {0} di file inutili ({1}).",
                                  "Removed {0} of useless files ({1}).",
                                  CleanupService.FormatBytes(r.BytesFreed),
                                  r.FilesDeleted == 1 ? T("1 file", "1 file") : T("{0} file", "{0} files", r.FilesDeleted)))) +
                     CleanupService.FraseDelResto(r),
            Stato = "ok"
        };
    }

    /// <summary>La percentuale di avanzamento mentre la pulizia cammina, sempre tra 5 e 95:
    /// il telefono mostra quel numero.</summary>
    public static int PercentoPulizia(int fatte, int totali)
        => totali > 0 ? Math.Clamp(5 + 90 * fatte / totali, 5, 95) : 5;

    /// <summary>
    /// Runs on a thread-pool thread; the result later goes through Rimisura with the "spazio"
    /// family.
    /// </summary>
    private EsitoAzioneTelefono Cestino()
    {
        var svc = _pulizia?.Invoke();
        if (svc == null)
            return new EsitoAzioneTelefono { Titolo = T("Cestino non disponibile", "Recycle Bin not available"), Stato = "guarda" };
        // r is kept for the success message, but the outcome depends on the recount below.
        var r = svc.SvuotaIlCestino();
        // Windows può non togliere un elemento (in uso, permesso): allora non mentiamo.
        int resta = CleanupService.GetRecycleBinSize().Item2;
        // Item2 of the size pair is read as the number of items still in the bin. Any leftover
        // makes the answer "guarda", whatever r says; one item and several items get different
        // wording.
        if (resta > 0)
            return new EsitoAzioneTelefono { Titolo = T("Cestino non svuotato", "Recycle Bin not emptied"),
                                             Testo = resta == 1 ? T("Nel Cestino resta 1 elemento: Windows non l'ha tolto.", "1 item is left in the Recycle Bin: Windows didn't remove it.")
                                             : T("Nel Cestino restano {0} elementi: Windows non li ha tolti.", "{0} items are left in the Recycle Bin: Windows didn't remove them.", resta),
                                             Stato = "guarda" };
        // The bin really is empty here, so the usual cleanup wording reports what was removed.
        return EsitoPulizia(r, T("Cestino svuotato", "Recycle Bin emptied"));
    }

    /// <summary>
    /// Runs on a thread-pool thread; a successful result leads Esegui to request a general
    /// remeasure.
    /// </summary>
    private EsitoAzioneTelefono Ripristino(Action<int, string>? avanzamento)
    {
        var svc = _ripristino?.Invoke();
        if (svc == null)
            return new EsitoAzioneTelefono { Titolo = T("Punto di ripristino non disponibile", "Restore point not available"), Stato = "guarda" };
        // Reports 10 before the call because CreaPunto gives no intermediate progress.
        avanzamento?.Invoke(10, T("Creazione del punto di ripristino…", "Creating the restore point…"));
        var esito = svc.CreaPunto(T("BraleTra dal telefono", "BraleTra from the phone"));
        // Counted as one "punti" action whether or not Windows created the point.
        AzioniFatte.Correnti.Segna("punti", 1, DateTime.Now);
        // Creato gives "ok", SenzaPermessi gives "guarda". Any other outcome gives "sistema" with
        // the service's last diagnosis, or a pointer to the computer when it is blank.
        return esito switch
        {
            RestorePointService.EsitoCreazione.Creato
                => new EsitoAzioneTelefono { Titolo = T("Punto di ripristino creato", "Restore point created"), Testo = T("Si torna qui da Backup e ripristino.", "You can go back to it from Backup and restore."), Stato = "ok" },
            RestorePointService.EsitoCreazione.SenzaPermessi
                => new EsitoAzioneTelefono { Titolo = T("Punto non creato", "Point not created"), Testo = T("BraleTra sul computer non ha i permessi di amministratore.", "BraleTra on the computer doesn't have administrator rights."), Stato = "guarda" },
            // Mai vuoto: la diagnosi del servizio o un rimando al computer.
            _ => new EsitoAzioneTelefono
            {
                Titolo = T("Punto non creato", "Point not created"),
                Testo = string.IsNullOrWhiteSpace(svc.UltimaDiagnosiCreazione)
                    ? T("Windows non l'ha creato: il motivo è in Backup e ripristino sul computer.", "Windows didn't create it: the reason is in Backup and restore on the computer.")
                    : svc.UltimaDiagnosiCreazione,
                Stato = "sistema"
            }
        };
    }

    /// <summary>Il testo e il numero di «cerca aggiornamenti» cambiano con quel che Windows
    /// ha trovato davvero — mai il «nessuno» d'ufficio quando non lo sai.</summary>
    public static EsitoAzioneTelefono EsitoAggiornamenti(EsitoRicercaWu? r)
    {
        // A null or unfinished search is reported as "still searching", never as zero updates.
        if (r == null || !r.Finita)
            return new EsitoAzioneTelefono { Titolo = T("Ricerca non finita", "Search not finished"),
                                             Testo = T("Windows ci sta mettendo più del solito: la ricerca continua sul computer.", "Windows is taking longer than usual: the search goes on on the computer."),
                                             Stato = "guarda" };
        // A finished search that failed explains why, with text from ConteggioWindowsUpdate.
        if (!r.Riuscita)
            return new EsitoAzioneTelefono { Titolo = T("Ricerca non riuscita", "Search failed"),
                                             Testo = ConteggioWindowsUpdate.PercheNonContati(r),
                                             Stato = "sistema" };
        // Example: Disponibili 0 gives the title from TestiVitali with empty text; 1 gives the
        // singular sentence; 3 gives "3 aggiornamenti da installare…".
        var e = new EsitoAzioneTelefono
        {
            Titolo = r.Disponibili == 0 ? TestiVitali.AggiornamentiWindows(0) : T("Aggiornamenti trovati", "Updates found"),
            Testo = r.Disponibili == 0 ? "" :
                r.Disponibili == 1 ? T("1 aggiornamento da installare: si installa dal computer.", "1 update to install: install it from the computer.") :
                T("{0} aggiornamenti da installare: si installano dal computer.", "{0} updates to install: install them from the computer.", r.Disponibili),
            Stato = "ok"
        };
        // Set only for a finished, successful search, so "in_attesa" is 0 only when Windows really
        // found none.
        e.Numeri["in_attesa"] = r.Disponibili;
        return e;
    }

    /// <summary>
    /// Runs on a thread-pool thread because the count blocks until Windows answers or the limit set
    /// by Tetto is reached.
    /// </summary>
    private EsitoAzioneTelefono Aggiornamenti(Action<int, string>? avanzamento)
    {
        avanzamento?.Invoke(10, T("Ricerca degli aggiornamenti di Windows…", "Looking for Windows updates…"));
        return EsitoAggiornamenti(ConteggioWindowsUpdate.Conta(ConteggioWindowsUpdate.Tetto));
    }

    private static async Task<EsitoAzioneTelefono> Ricontrolla(Action<int, string>? avanzamento)
    {
        // Reports 10 at once, since the remeasure below can take up to 45 seconds.
        avanzamento?.Invoke(10, T("Controllo in corso…", "Checking…"));
        // Si aspetta una misura nuova per al massimo 45 secondi; altrimenti vale l'ultima.
        bool nuova = await SaluteCorrente.RimisuraAdesso(TimeSpan.FromSeconds(45)).ConfigureAwait(false);
        // Stato is "ok" even when no new measure arrived in time; only title and text tell whether
        // the last known status was sent instead.
        var esito = new EsitoAzioneTelefono
        {
            Titolo = nuova ? T("Controllo rifatto", "Check done again") : T("Ultima misura inviata", "Latest measure sent"),
            Testo = nuova ? T("Lo stato nuovo è già sul telefono.", "The new status is already on the phone.") : T("Una misura nuova non era pronta.", "A new measure wasn't ready."),
            Stato = "ok"
        };
        // "punteggio" is added only when a score exists, so the phone never gets a placeholder
        // value.
        if (SaluteCorrente.CeUnPunteggio)
            esito.Numeri["punteggio"] = SaluteCorrente.Punteggio;
        return esito;
    }

    /// <summary>Mostra il conto alla rovescia sul computer e torna il suo esito: falso se
    /// è annullato o non si può mostrare, vero se si deve procedere.</summary>
    public Task<bool> ContoAllaRovescia(int secondi, CancellationToken annullaDalTelefono)
        => ContoAllaRovescia(secondi, annullaDalTelefono, spegni: false);

    public Task<bool> ContoAllaRovescia(int secondi, CancellationToken annullaDalTelefono, bool spegni)
    {
        // RunContinuationsAsynchronously keeps whoever awaits this task from running inline on the
        // UI thread when the window sets the result.
        var fine = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a dispatcher no window can be shown, so the answer is false: do not proceed.
        if (dispatcher == null) { fine.TrySetResult(false); return fine.Task; }
        // BeginInvoke does not wait; the task completes only when FinestraRiavvio, which receives
        // fine, sets the result. A failure to show it is logged and ends in false.
        dispatcher.BeginInvoke((Action)(() =>
        {
            try { Views.FinestraRiavvio.Mostra(secondi, annullaDalTelefono, fine, spegni); }
            catch (Exception ex) { Log.Warn("telefono", "conto alla rovescia non mostrato: " + ex.Message); fine.TrySetResult(false); }
        }));
        return fine.Task;
    }

    /// <summary>Riavvia il computer davvero, subito: il conto alla rovescia c'è già stato.</summary>
    public string Riavvia() => Lancia("/r");

    /// <summary>Spegne il computer davvero, subito.</summary>
    public string Spegni() => Lancia("/s");

    /// <summary>Lancia shutdown.exe e aspetta al massimo 15 secondi: vuoto se Windows ha
    /// accettato, altrimenti il perché del rifiuto.</summary>
    private static string Lancia(string tipo)
    {
        // Calls shutdown.exe with the given switch and "/t 0", waiting at most 15000 ms.
        var r = ProcessRunner.Run("shutdown.exe", new[] { tipo, "/t", "0" }, 15000);
        // Error and standard output are joined and trimmed. The "/s" switch selects the shutdown
        // wording.
        return MotivoDelRifiuto(r.StartFailed, r.TimedOut, r.ExitCode, (r.StdErr + " " + r.StdOut).Trim(), tipo == "/s");
    }

    /// <summary>La frase di un rifiuto di Windows: i permessi e «già in corso» hanno il loro
    /// codice e il loro tono, il resto dice il codice e quel che ha risposto (taglio a 120
    /// caratteri). Statico per il test: la categoria viene dal numero.</summary>
    internal static string MotivoDelRifiuto(bool nonPartito, bool scaduto, int codiceUscita, string uscita, bool spegni)
    {
        // Empty string means accepted. That needs the process to have started, not timed out, and
        // exited with code 0.
        if (!nonPartito && !scaduto && codiceUscita == 0) return "";
        // The noun phrase for the action, used inside the permission and unknown-code sentences.
        string cosa = spegni ? T("lo spegnimento", "the shutdown") : T("il riavvio", "the restart");
        // 5 e 1314 = diritti mancanti; 1115 e 1190 = Windows sta già facendone una.
        if (codiceUscita == 5 || codiceUscita == 1314)
            return "[permessi] " + T("Windows non dà a BraleTra il permesso di avviare {0}.", "Windows doesn't give BraleTra permission to start {0}.", cosa);
        // Both "already in progress" codes share one sentence, which does not depend on the
        // action.
        if (codiceUscita == 1115 || codiceUscita == 1190)
            return "[occupato] " + T("Windows sta già spegnendo o riavviando il computer.", "Windows is already shutting down or restarting the computer.");
        // Example: exit code 87 with output "x" gives "[sconosciuto] … : x (87)." When the process
        // never started, the code is shown as "-". Empty output adds nothing before the brackets.
        return $"[sconosciuto] {T("Windows non ha accettato {0}", "Windows didn't accept {0}", cosa)}{(uscita.Length > 0 ? ": " + EsitoAzioneTelefono.Taglia(uscita, 120) : "")} ({(nonPartito ? "-" : codiceUscita.ToString())}).";
    }

    /// <summary>Applica una trasformazione del catalogo come la applicherebbe il tuo click.</summary>
    /// <remarks>Non c'è conferma a questo punto: la fa il telefono, con la sua riga nella
    /// casella bianca e il doppio clic delle trasformazioni non annullabili.</remarks>
    private async Task<EsitoAzioneTelefono> Ripara(string chiave)
    {
        // Unlike Elenco, catalogue exceptions are not caught here, so they reach the caller of
        // Esegui.
        var cat = _catalogo();
        var r = cat.Trova(chiave);
        // Rechecked because the key comes straight from the phone's id.
        if (!RegolaRiparazioniDaRemoto.Ammessa(r))
            return new EsitoAzioneTelefono { Titolo = T("Il computer non la permette", "The computer doesn't allow it"), Stato = "guarda" };

        var reg = cat.Registro;
        // Snapshot of the register ids before applying, used below to find the entry this repair
        // adds.
        var prima = new HashSet<string>((reg?.Elenco() ?? new List<VoceCura>()).Select(v => v.Id), StringComparer.Ordinal);
        // The Conferma delegate always answers false, and giaConfermata is true because the phone
        // has already confirmed. puntoGiaFatto false tells the engine no restore point was made
        // beforehand.
        var esito = await new MotoreRisoluzioni { Conferma = (_, _, _) => false }.Applica(r, null, giaConfermata: true, puntoGiaFatto: false).ConfigureAwait(false);
        // La voce da annullare è quella nata con questo clic: non c'era prima ed è di questa riparazione.
        var mia = reg?.Elenco().LastOrDefault(v => !prima.Contains(v.Id) && v.Chiave == r.Chiave && v.Annullabile);
        // A null engine text becomes empty, so the restart note below can be appended safely.
        var testo = esito.Testo ?? "";
        // When a restart is needed the note is added, but the restart itself is left to the user.
        if (esito.ServeRiavvio)
            testo = (testo + " " + T("Per completarla serve riavviare il computer: BraleTra non lo fa da solo.", "It needs a computer restart to finish: BraleTra doesn't restart on its own.")).Trim();
        // On success the new register entry, if any, becomes RifCura. The phone passes it back to
        // Annulla, and Annullabile is true only when such an entry exists.
        if (esito.Stato == StatoEsito.Riuscita)
            return new EsitoAzioneTelefono { Titolo = r.Titolo + ": " + T("fatta", "done"), Testo = testo, Stato = "ok", Annullabile = mia != null, RifCura = mia?.Id ?? "" };
        // GiaInCorso is reported as "Not started". With no engine text, the fallback says the
        // restore point was not created.
        if (esito.Stato == StatoEsito.GiaInCorso)
            return new EsitoAzioneTelefono { Titolo = T("Non partita", "Not started"),
                                             Testo = testo.Length > 0 ? testo : T("Il punto di ripristino non si è creato: senza, dal telefono non si ripara.", "The restore point wasn't created: without it, repairs don't run from the phone."),
                                             Stato = "guarda" };
        // A failed repair that still logged an undoable entry keeps its reference, so the phone
        // can offer to undo it.
        return new EsitoAzioneTelefono { Titolo = r.Titolo + ": " + T("non riuscita", "not successful"), Testo = testo, Stato = "sistema", Annullabile = mia != null, RifCura = mia?.Id ?? "" };
    }

    /// <summary>Annulla una trasformazione fatta col telefono.</summary>
    public Task<EsitoAzioneTelefono?> Annulla(string id, string rifCura)
        => Task.Run(() =>
        {
            // Runs on the thread pool; the catalogue is built fresh for each undo.
            var cat = _catalogo();
            var v = cat.Registro?.Trova(rifCura);
            // An unknown rifCura, or an entry no longer undoable, gives "guarda" rather than an
            // error.
            if (v == null || !v.Annullabile)
                return new EsitoAzioneTelefono { Titolo = T("Niente da annullare", "Nothing to undo"), Testo = T("La riparazione è già stata annullata o non si può più rimettere com'era.", "The repair was already undone or can no longer be reverted."), Stato = "guarda" };
            var e = cat.Annulla(v);
            // A null or failed undo result gives "sistema" with whatever text the catalogue
            // returned.
            if (e == null || !e.Riuscita)
                return new EsitoAzioneTelefono { Titolo = T("Annullo non riuscito", "Undo failed"), Testo = e?.Testo ?? "", Stato = "sistema" };
            // On success the catalogue's text is used, or a default sentence when it has none.
            return new EsitoAzioneTelefono { Titolo = T("Riparazione annullata", "Repair undone"), Testo = e.Testo ?? T("Il computer è tornato com'era prima.", "The computer is back as it was."), Stato = "ok" };
        });
}
