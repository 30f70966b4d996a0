/*
 * Diagnoses the current user's Windows profile and prepares repairs or undos that run at the next
 * restart, before sign-in. LeggiFatti gathers facts from IMondoProfilo and from job folders under
 * a root folder, and Valuta turns those facts into signals, a severity, a suggested cure and an
 * explanation. Ripara and Annulla follow the same sequence: write a job plan under the root,
 * schedule it through IAttivitaAlRiavvio, remove the plan if scheduling fails, then log a VoceCura
 * in the registro. Ripara also exports a copy of the profiles key first. CollegaAnnulla must run
 * for Annulla to be reachable from the cure services, and the root folder is resolved lazily and
 * cached.
 */
using BraleTra.Helpers;
namespace BraleTra.Services.Risoluzioni;
public sealed class DottoreProfilo
{
    /// <summary>
    /// Day window passed to the error-event query and repeated in every text that reports the error
    /// count.
    /// </summary>
    public const int GiorniGuardati = 14;
    /// <summary>
    /// Subfolder name handed to CartellaSicura.Prepara to build the job root when none is injected.
    /// </summary>
    public const string SottocartellaLavori = "AlRiavvio";
    /// <summary>
    /// Restore tag written into VoceCura.Ripristino and used as the key in Annullatori; Annulla
    /// refuses entries carrying any other tag.
    /// </summary>
    public const string RipristinoProfilo = "profilo";
    /// <summary>
    /// Key of the cure-registry entry logged when an undo is scheduled.
    /// </summary>
    public const string ChiaveAnnullo = "profilo.annulla";
    public const int BitProfiloTemporaneo = 0x0800;
    private readonly IMondoProfilo _mondo;
    /// <summary>
    /// Folder that receives the exported .reg copies; it is created on demand before every export.
    /// </summary>
    private readonly string _cartellaRipristini;
    private readonly IAttivitaAlRiavvio _attivita;
    /// <summary>
    /// Null means not resolved yet. Radice fills it on first use, and callers treat an empty string
    /// as no protected folder.
    /// </summary>
    private string? _radice;
    /// <summary>
    /// May stay null. Registra calls then are skipped through ?., and Ripara and Annulla still go
    /// ahead without logging an entry.
    /// </summary>
    private RegistroCure? _registro;
    public DottoreProfilo(IMondoProfilo mondo) : this(mondo, CureDati.Percorso("ripristini")) { }
    public DottoreProfilo(IMondoProfilo mondo, string cartellaRipristini) : this(mondo, cartellaRipristini, null, null, null) { }
    /// <summary>
    /// A null attivita falls back to AttivitaAlRiavvioVera. A null root or registro is resolved
    /// later, by Radice and by CollegaAnnulla.
    /// </summary>
    public DottoreProfilo(IMondoProfilo mondo, string cartellaRipristini, IAttivitaAlRiavvio? attivita, string? radiceLavori, RegistroCure? registro)
    {
        _mondo = mondo;
        _cartellaRipristini = cartellaRipristini;
        _attivita = attivita ?? new AttivitaAlRiavvioVera();
        _radice = radiceLavori;
        _registro = registro;
    }
    public void CollegaAnnulla(CuraServizi cure)
    {
        // ??= keeps a registro given to the constructor and only borrows the services' one when
        // none was given.
        _registro ??= cure.Registro;
        // Entries that Ripara logs with Ripristino = RipristinoProfilo are routed to Annulla
        // through this slot. Any earlier handler under the same key is replaced.
        cure.Annullatori[RipristinoProfilo] = Annulla;
    }
    /// <summary>
    /// ??= caches whatever Prepara returns, including an empty string, so an unavailable folder is
    /// not retried for this instance.
    /// </summary>
    private string Radice => _radice ??= CartellaSicura.Prepara(SottocartellaLavori);
    /// <summary>
    /// Holds the last result from SalvaCopia or Ripara, including refusals.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }
    /// <summary>
    /// Never lets a read failure escape: any exception from LeggiFatti becomes facts with Letti =
    /// false, which Valuta reports as an unreadable profile.
    /// </summary>
    public DiagnosiProfilo Rileva()
    {
        FattiProfilo f;
        try { f = LeggiFatti(); }
        catch (Exception e) { Log.Warn("dottore-profilo", "lettura non riuscita: " + e.Message); f = new FattiProfilo { Letti = false }; }
        return Valuta(f);
    }
    public FattiProfilo LeggiFatti()
    {
        var f = new FattiProfilo();
        (f.Utente, f.CartellaProfilo) = _mondo.ProfiloCorrente();
        // Each optional source is read in its own try block, so a failing source leaves its
        // defaults and the others still load.
        try { (f.VoceBak, f.StatoProfilo) = _mondo.VoceDelRegistro(); } catch { }
        // A null list of dates from a successful call is replaced with an empty list; a throwing
        // call leaves DateErrori as it was.
        try { (f.ErroriProfilo, f.UltimoErrore, var date) = _mondo.ErroriConLeDate(GiorniGuardati); f.DateErrori = date ?? new List<DateTime>(); } catch { }
        try { f.CartellaGb = _mondo.CartellaGb(f.CartellaProfilo); } catch { }
        // Piano is computed only when the entries were read; a null Piano is what Valuta and
        // Ripara treat as "entries unreadable".
        try { f.Voci = _mondo.LeggiVoci(); if (f.Voci is not null) f.Piano = RegolaProfilo.Calcola(f.Voci); } catch (Exception e) { Log.Warn("dottore-profilo", "voci: " + e.Message); }
        // Runs after the entry read so it can use the entries; Voci may still be null here.
        f.Temporaneo = RegolaProfilo.SessioneTemporanea(f.CartellaProfilo, f.StatoProfilo, f.Voci);
        // Counts files only when the real folder is known and something looks off (a temporary
        // session, no plan, or a plan that isn't Corretto). A healthy profile skips the folder
        // scan.
        if (f.CartellaVera.Length > 0 && (f.Temporaneo || f.Piano is null || f.Piano.Esito != EsitoPianoProfilo.Corretto))
        {
            // On failure the counts keep their defaults, and DoveSonoIFile prints counts only when
            // both are non-negative.
            try { (f.ElementiDesktop, f.ElementiDocumenti) = _mondo.ContaElementi(f.CartellaVera); } catch { }
        }
        // Jobs are matched by SID, so without the entries no pending or finished job is looked up.
        if (f.Voci is not null)
            LeggiLavori(f, f.Voci.Sid);
        // un esito riuscito con data uguale o più nuova dice che gli eventi fino a quella data non contano più
        if (f.UltimoEsito is { Riuscita: true } && f.UltimoErrore.HasValue && f.UltimoErrore.Value <= f.UltimoEsito.Quando)
        {
            // Example: a last error at 09:00 and a successful outcome stamped 10:00 zero the
            // count, so Valuta adds no errori-profilo signal; a last error at 11:00 keeps every
            // counted error.
            f.ErroriProfilo = 0;
            f.DateErrori.Clear();
        }
        return f;
    }
    /// <summary>
    /// Treats every subfolder of the root as a job id and keeps the jobs whose plan reads back and
    /// whose SID matches case-insensitively, together with their outcome if one exists.
    /// </summary>
    private void LeggiLavori(FattiProfilo f, string sid)
    {
        var radice = Radice;
        // A missing or empty root leaves InAttesa and UltimoEsito untouched.
        if (radice.Length == 0 || !Directory.Exists(radice))
            return;
        var lavori = new List<(LavoroProfilo lavoro, EsitoLavoroProfilo? esito)>();
        foreach (var cartella in Directory.EnumerateDirectories(radice))
        {
            var id = Path.GetFileName(cartella);
            var l = LavoroProfiloAlRiavvio.LeggiPiano(radice, id);
            if (l is not null && l.Sid.Equals(sid, StringComparison.OrdinalIgnoreCase))
                lavori.Add((l, LavoroProfiloAlRiavvio.LeggiEsito(radice, id)));
        }
        // Only "ripara" jobs are considered, newest first by CreatoIl, so the first pending hit
        // and the first finished hit are the most recent of each kind; "annulla" jobs are ignored
        // here.
        foreach (var (lavoro, esito) in lavori.Where(x => x.lavoro.Tipo == "ripara").OrderByDescending(x => x.lavoro.CreatoIl))
        {
            // A job with no outcome, or with a postponed one, counts as pending; only the newest
            // pending job and its outcome are kept.
            if (esito is null || esito.Rimandato)
            {
                if (f.InAttesa is null)
                {
                    f.InAttesa = lavoro;
                    f.EsitoInAttesa = esito;
                }
            }
            else
                f.UltimoEsito ??= esito;
        }
    }
    /// <summary>
    /// Static: reads only the facts. It adds signals in a fixed order, takes the worst as the
    /// severity, then picks the cure and builds the explanation.
    /// </summary>
    public static DiagnosiProfilo Valuta(FattiProfilo f)
    {
        var d = new DiagnosiProfilo { Fatti = f, Letta = f.Letti };
        // Unreadable facts return at once with only an explanation: no signals, no cure.
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Il profilo utente non si è potuto leggere.", "The user profile couldn't be read.");
            return d;
        }
        var segnali = d.Segnali;
        var piano = f.Piano;
        // Only a DaRiparare plan counts; a NonSicuro or Corretto plan never leads to a repair.
        var serveRiparazione = piano is not null && piano.Esito == EsitoPianoProfilo.DaRiparare;
        // A temporary session is always rated InDifficolta.
        if (f.Temporaneo)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "profilo-temporaneo",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T("Windows ha caricato un profilo temporaneo per {0}", "Windows loaded a temporary profile for {0}", f.Utente),
                Dettaglio = DoveSonoIFile(f) + " " + Loc.T("Quello che vedi adesso è una cartella temporanea: non salvare niente qui, sparisce al prossimo accesso.", "What you see now is a temporary folder: don't save anything here, it disappears at the next sign-in."),
            });
        // The .bak entry is severe only together with a temporary session; the repair sentence is
        // added only when a repair applies.
        if (f.VoceBak)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "voce-bak",
                Gravita = f.Temporaneo ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Nel registro di sistema c'è la voce del profilo messa da parte (.bak)", "The registry holds the profile entry set aside (.bak)"),
                Dettaglio = Loc.T("Di solito vuol dire che Windows non è riuscito a caricare il profilo, lo ha messo da parte e ne ha creato uno temporaneo.", "It usually means Windows couldn't load the profile, set it aside and created a temporary one.") + (serveRiparazione ? " " + Loc.T("La riparazione rimette al suo posto la voce giusta.", "The repair puts the right entry back in place.") : ""),
            });
        // Added only when neither earlier signal already covers the needed repair, so the same
        // problem is not reported twice.
        if (serveRiparazione && !f.Temporaneo && !f.VoceBak)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "voce-profilo",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("La voce del profilo nel registro di sistema va sistemata", "The profile entry in the registry needs fixing"),
                Dettaglio = Loc.T("Motivo: {0}. Se non si sistema, al prossimo accesso Windows può caricare un profilo temporaneo.", "Reason: {0}. If it isn't fixed, at the next sign-in Windows may load a temporary profile.", ElencoDiFrasi.Unisci(piano!.Motivi)),
            });
        // A pending job takes precedence. A failed last outcome is shown only when nothing is
        // pending and the problem is still visible, meaning a temporary session or a repair still
        // needed.
        if (f.InAttesa is not null)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "riparazione-al-riavvio",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = f.EsitoInAttesa?.Rimandato == true ? Loc.T("La riparazione del profilo aspetta ancora il riavvio", "The profile repair is still waiting for the restart") : Loc.T("La riparazione del profilo è pronta: si completa al riavvio", "The profile repair is ready: it completes at the restart"),
                Dettaglio = (f.EsitoInAttesa?.Rimandato == true ? f.EsitoInAttesa.Testo + " " : "") + Loc.T("Riavvia il computer: non basta uscire dall'account. Dopo il riavvio BraleTra controlla che abbia funzionato.", "Restart the computer: signing out isn't enough. After the restart BraleTra checks that it worked."),
            });
        else if (f.UltimoEsito is { Riuscita: false } && (f.Temporaneo || serveRiparazione))
            segnali.Add(new SegnaleGuaio
            {
                Codice = "riparazione-non-riuscita",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T("La riparazione del profilo al riavvio non è riuscita", "The profile repair at restart didn't succeed"),
                Dettaglio = f.UltimoEsito.Testo,
            });
        // Severity rises to InDifficolta when GiorniDiversi.Insiste returns true for the error
        // dates; otherwise it stays DaGuardare.
        if (f.ErroriProfilo > 0)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "errori-profilo",
                Gravita = GiorniDiversi.Insiste(f.DateErrori) ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = f.ErroriProfilo == 1 ? Loc.T("Un errore del Servizio profili utente negli ultimi {0} giorni", "One User Profile Service error in the last {0} days", GiorniGuardati) : Loc.T("{0} errori del Servizio profili utente negli ultimi {1} giorni", "{0} User Profile Service errors in the last {1} days", f.ErroriProfilo, GiorniGuardati),
                Dettaglio = (f.UltimoErrore.HasValue ? Loc.T("L'ultimo il {0:dd/MM} alle {0:HH:mm}. ", "The last one was on {0:dd/MM} at {0:HH:mm}. ", f.UltimoErrore.Value) : "") +
                            Loc.T("Sono gli eventi 1500/1508/1511/1515: il profilo non si è caricato o salvato del tutto. Se si ripetono, vuol dire che il file del profilo (NTUSER.DAT) o i permessi della cartella hanno un problema.", "They are events 1500/1508/1511/1515: the profile didn't fully load or save. If they keep happening, it means the profile file (NTUSER.DAT) or the folder permissions have a problem."),
            });
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // A pending job leads to a restart suggestion rather than a second repair, matching
        // Ripara's refusal in that case.
        if (f.InAttesa is not null)
        {
            d.CuraConsigliata = "sistema.riavvia";
            d.EtichettaCura = Loc.T("Riavvia adesso", "Restart now");
        }
        else if (serveRiparazione && (f.Temporaneo || f.VoceBak || segnali.Any(x => x.Codice == "voce-profilo")))
        {
            // Because voce-profilo is added exactly when a repair is needed without a temporary
            // session or .bak entry, this branch is taken whenever serveRiparazione holds and
            // nothing is pending.
            d.CuraConsigliata = "profilo.ripara";
            d.EtichettaCura = Loc.T("Ripara il profilo", "Repair the profile");
        }
        // Runs last because Spiega reads the final Gravita and CuraConsigliata.
        d.Spiegazione = Spiega(d);
        return d;
    }
    /// <summary>
    /// Chooses one of three texts, depending on whether the real folder and its counts are known.
    /// </summary>
    private static string DoveSonoIFile(FattiProfilo f)
    {
        var vera = f.CartellaVera;
        // Unknown real folder: gives a generic hint built from the user name.
        if (vera.Length == 0)
            return Loc.T("Desktop, documenti e impostazioni sembrano spariti, ma quasi sempre stanno ancora nella cartella del profilo vero (di solito C:\\Users\\{0}).", "Desktop, documents and settings seem gone, but they are almost always still in the real profile folder (usually C:\\Users\\{0}).", f.Utente);
        // Both counts at zero: points the user to the OneDrive folder inside the real profile.
        if (f.ElementiDesktop == 0 && f.ElementiDocumenti == 0)
            return Loc.T("Il profilo vero è in {0}, ma lì il desktop e i documenti risultano vuoti: se usi OneDrive, i file stanno di solito nella sua cartella, dentro {0}.", "The real profile is in {0}, but there the desktop and documents look empty: if you use OneDrive, the files are usually in its folder, inside {0}.", vera);
        // A negative value in either count drops the counts sentence.
        var conta = f.ElementiDesktop >= 0 && f.ElementiDocumenti >= 0 ? " " + Loc.T("Ancora lì dentro, sul desktop: {0}; nei documenti: {1}.", "Still in there, on the desktop: {0}; in the documents: {1}.", f.ElementiDesktop, f.ElementiDocumenti) : "";
        return Loc.T("I tuoi file non sono persi: stanno ancora in {0}.", "Your files aren't lost: they are still in {0}.", vera) + conta;
    }
    /// <summary>
    /// A healthy profile gets a single sentence, with the folder size only when CartellaGb &gt;= 0.
    /// Otherwise it gives an opening sentence by severity plus at most one follow-up from the first
    /// matching branch.
    /// </summary>
    private static string Spiega(DiagnosiProfilo d)
    {
        var f = d.Fatti;
        if (d.Gravita == GravitaGuaio.Sano)
            return f.CartellaGb >= 0
                ? Loc.T("Il profilo di {0} è OK: caricato da {1} ({2}), nessun errore negli ultimi {3} giorni.", "The profile of {0} is OK: loaded from {1} ({2}), no error in the last {3} days.", f.Utente, f.CartellaProfilo, TestiVitali.Gb(f.CartellaGb), GiorniGuardati)
                : Loc.T("Il profilo di {0} è OK: caricato da {1}, nessun errore negli ultimi {2} giorni.", "The profile of {0} is OK: loaded from {1}, no error in the last {2} days.", f.Utente, f.CartellaProfilo, GiorniGuardati);
        var frasi = new List<string> { d.InDifficolta ? Loc.T("Il profilo utente è da sistemare.", "The user profile needs fixing.") : Loc.T("Il profilo funziona, ma c'è qualcosa da controllare.", "The profile works, but there is something to check.") };
        // Falls back to C:\Users\<user> when the real folder is unknown.
        var cartellaVera = f.CartellaVera.Length > 0 ? f.CartellaVera : $"C:\\Users\\{f.Utente}";
        // Branch order: pending job, then recommended repair, then a NonSicuro plan with a
        // temporary session or .bak entry, then any other temporary or .bak case.
        if (f.InAttesa is not null)
            frasi.Add(Loc.T("La riparazione è pronta e si completa al prossimo riavvio, prima dell'accesso: riavvia il computer (non basta uscire dall'account).", "The repair is ready and completes at the next restart, before sign-in: restart the computer (signing out isn't enough)."));
        else if (d.CuraConsigliata == "profilo.ripara")
            frasi.Add(Loc.T("La riparazione salva prima una copia delle voci dei profili, poi sistema la voce del tuo profilo, che punta a {0}. Si completa al riavvio, prima dell'accesso. Nessuna cartella viene spostata o cancellata, e da “Cosa è cambiato” si può rimettere com'era.", "The repair first saves a copy of the profile entries, then puts your profile entry back in order, pointing to {0}. It completes at the restart, before sign-in. No folder is moved or deleted, and it can be put back from “What changed”.", cartellaVera));
        else if (f.Piano?.Esito == EsitoPianoProfilo.NonSicuro && (f.Temporaneo || f.VoceBak))
            frasi.Add(Loc.T("Qui BraleTra non ripara da solo: {0}. La strada sicura: 1) salva una copia della chiave dei profili col pulsante qui sotto; 2) riavvia il computer una volta (a volte il profilo torna da solo); 3) se resta temporaneo, accedi con un altro account amministratore e apri Pannello di controllo → Sistema → Impostazioni di sistema avanzate → Profili utente: elimina solo il profilo temporaneo, non quello con il tuo nome; 4) i tuoi documenti restano in {1}.", "Here BraleTra doesn't repair on its own: {0}. The safe way: 1) save a copy of the profiles key with the button below; 2) restart the computer once (sometimes the profile comes back on its own); 3) if it stays temporary, sign in with another administrator account and open Control Panel → System → Advanced system settings → User Profiles: delete only the temporary profile, not the one with your name; 4) your documents stay in {1}.", ElencoDiFrasi.Unisci(f.Piano!.Motivi), cartellaVera));
        else if (f.Temporaneo || f.VoceBak)
            frasi.Add(Loc.T("Le voci dei profili nel registro non si sono potute leggere: la riparazione non si può preparare. Riavvia il computer una volta; i tuoi documenti restano in {0}.", "The profile entries in the registry couldn't be read: the repair can't be prepared. Restart the computer once; your documents stay in {0}.", cartellaVera));
        return string.Join(" ", frasi);
    }
    /// <summary>
    /// Only exports the profiles key to a file; the registry is not written.
    /// </summary>
    public EsitoRiparazioneGuaio SalvaCopia(Action<string>? avanzamento = null)
    {
        // Exceptions from the progress callback are swallowed so a UI fault cannot stop the copy.
        try { avanzamento?.Invoke(Loc.T("Copia della chiave dei profili…", "Saving a copy of the profiles key…")); } catch { }
        var file = FileCopia();
        var salvata = false;
        // The folder is created first because the export writes into it; any exception counts as
        // not saved.
        try { Directory.CreateDirectory(_cartellaRipristini); salvata = _mondo.EsportaProfileList(file); }
        catch (Exception ex) { Log.Warn("dottore-profilo", "export: " + ex.Message); }
        var e = new EsitoRiparazioneGuaio
        {
            Riuscita = salvata,
            Testo = salvata
                ? Loc.T("Copia salvata in {0}. Il registro di sistema non è stato cambiato: è un file di riserva da tenere prima di qualunque intervento a mano.", "Copy saved in {0}. The registry wasn't changed: it's a backup file to keep before any manual intervention.", file)
                : Loc.T("La copia non si è potuta salvare (esportazione del registro non riuscita). Il registro di sistema non è stato toccato.", "The copy couldn't be saved (registry export failed). The registry wasn't touched."),
        };
        // Stores the result directly, with the same effect as Finisci.
        UltimaRiparazione = e;
        if (!salvata)
            Log.Warn("dottore-profilo", e.Testo);
        return e;
    }
    /// <summary>
    /// Uses local time to the second, so two copies made within the same second get the same name.
    /// </summary>
    private string FileCopia() => Path.Combine(_cartellaRipristini, $"profilo-{DateTime.Now:yyyyMMdd-HHmmss}.reg");
    /// <summary>
    /// Never changes the registry itself. It checks fresh facts, saves a copy, writes a job plan
    /// and schedules it; the actual change happens at restart.
    /// </summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Wraps the progress callback so its exceptions are ignored at every step.
        void Passo(string p) { try { avanzamento?.Invoke(p); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        // Re-reads the facts instead of trusting an earlier diagnosis, so changes since Rileva are
        // respected.
        var f = LeggiFatti();
        // Prevents a second repair from being scheduled on top of a pending one.
        if (f.InAttesa is not null)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("La riparazione del profilo è già pronta: si completa al prossimo riavvio.", "The profile repair is already set up: it completes at the next restart.");
            return Finisci(e);
        }
        var piano = f.Piano;
        if (piano is null || f.Voci is null || piano.Esito != EsitoPianoProfilo.DaRiparare)
        {
            e.NonAvviata = true;
            // The refusal text depends on why: entries unreadable, plan already Corretto, or the
            // plan's own reasons for any other outcome.
            e.Testo = piano is null || f.Voci is null
                ? Loc.T("Riparazione non avviata: le voci dei profili non si sono potute leggere. Niente è stato toccato.", "Repair not started: the profile entries couldn't be read. Nothing was touched.")
                : piano.Esito == EsitoPianoProfilo.Corretto
                    ? Loc.T("Il profilo è già OK: niente da cambiare.", "The profile is already OK: nothing to change.")
                    : Loc.T("Riparazione non avviata: {0}. Niente è stato toccato.", "Repair not started: {0}. Nothing was touched.", ElencoDiFrasi.Unisci(piano.Motivi));
            return Finisci(e);
        }
        Passo(Loc.T("Copia della chiave dei profili…", "Saving a copy of the profiles key…"));
        var file = FileCopia();
        var salvata = false;
        try { Directory.CreateDirectory(_cartellaRipristini); salvata = _mondo.EsportaProfileList(file); }
        catch (Exception ex) { Log.Warn("dottore-profilo", "export: " + ex.Message); }
        // The backup copy is a precondition; without it nothing is written or scheduled.
        if (!salvata)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: la copia della chiave dei profili non si è potuta salvare, e senza copia non si cambia niente.", "Repair not started: the copy of the profiles key couldn't be saved, and without a copy nothing is changed.");
            return Finisci(e);
        }
        e.PassiFatti.Add(Loc.T("copia della chiave dei profili salvata in {0}", "copy of the profiles key saved in {0}", file));
        Passo(Loc.T("Preparazione della riparazione al riavvio…", "Preparing the repair at restart…"));
        var radice = Radice;
        // The "N" format gives 32 hex digits with no hyphens; the same id names the job folder and
        // the scheduled task.
        var id = Guid.NewGuid().ToString("N");
        // LeggiLavori later finds this plan by its Tipo "ripara" and its Sid, and orders it by
        // CreatoIl.
        var piano2 = new LavoroProfilo
        {
            Id = id,
            Tipo = "ripara",
            Sid = f.Voci.Sid,
            Utente = f.Utente,
            CreatoIl = DateTime.Now,
            Tieni = piano.Tieni,
            CartellaVera = piano.CartellaVera,
        };
        string motivoNegozio = "";
        var programmata = false;
        // With no root, nothing is written and the failure text below explains why.
        if (radice.Length == 0)
            motivoNegozio = Loc.T("la cartella protetta di BraleTra non è disponibile", "the BraleTra protected folder isn't available");
        else
        {
            try
            {
                // The plan is written before scheduling so the task finds it at restart.
                LavoroProfiloAlRiavvio.ScriviPiano(radice, piano2);
                programmata = _attivita.Programma(id, out motivoNegozio);
            }
            catch (Exception ex) { motivoNegozio = ex.Message; }
            // When scheduling returns false or throws, the plan is removed so LeggiLavori does not
            // report a pending job that will never run.
            if (!programmata)
                LavoroProfiloAlRiavvio.TogliPiano(radice, id);
        }
        // The reason comes from the empty root, from Programma's out value, or from the caught
        // exception's message.
        if (!programmata)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non preparata: {0}. Il registro non è stato toccato; la copia della chiave resta in {1}.", "Repair not prepared: {0}. The registry wasn't touched; the copy of the key stays in {1}.", motivoNegozio, file);
            return Finisci(e);
        }
        try
        {
            // A failure to log the entry is only logged as a warning and does not fail the repair.
            // The entry's Dati keep the job id, the SID and the copy path for Annulla.
            e.Voce = _registro?.Registra(new VoceCura
            {
                Chiave = "profilo.ripara",
                Cosa = Loc.T("Profilo di {0}: la voce del registro torna a puntare a {1} (al riavvio)", "Profile of {0}: the registry entry points again to {1} (at restart)", f.Utente, piano.CartellaVera),
                Ripristino = RipristinoProfilo,
                Dati = new Dictionary<string, string> { ["id"] = id, ["sid"] = f.Voci.Sid, ["copia"] = file },
                Riuscita = true,
            });
        }
        catch (Exception o) { Log.Warn("dottore-profilo", "registro: " + o.Message); }
        e.Riuscita = true;
        e.ServeRiavvio = true;
        // The undo sentence is added only when an entry was actually logged.
        e.Testo = Loc.T("Copia della chiave dei profili salvata in {0}. La riparazione è pronta: al prossimo riavvio, prima dell'accesso, la voce del tuo profilo torna a puntare a {1}. Riavvia il computer (non basta uscire dall'account): dopo il riavvio BraleTra controlla che abbia funzionato.", "Copy of the profiles key saved in {0}. The repair is ready: at the next restart, before sign-in, your profile entry points again to {1}. Restart the computer (signing out isn't enough): after the restart BraleTra checks that it worked.", file, piano.CartellaVera) + (e.Voce is not null ? " " + Loc.T("Da “Cosa è cambiato” si può rimettere com'era.", "It can be put back from “What changed”.") : "");
        // Copies the final text onto the logged entry as its outcome.
        if (e.Voce is not null)
            e.Voce.Esito = e.Testo;
        return Finisci(e);
    }
    /// <summary>
    /// Checks in order: invalid entry, root unavailable, an undo already scheduled, the repair
    /// still pending, nothing changed. Only after those does it schedule an undo job.
    /// </summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // Refuses null entries, entries not marked undoable, entries with another restore tag, and
        // entries with no job id.
        if (voce is null || !voce.Annullabile || voce.Ripristino != RipristinoProfilo || !voce.Dati.TryGetValue("id", out var id) || id is null)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        var radice = Radice;
        if (radice.Length == 0)
            return new EsitoCura { Riuscita = false, Testo = Loc.T("La cartella protetta di BraleTra non è disponibile: l'annullo non si può preparare.", "The BraleTra protected folder isn't available: the undo can't be prepared.") };
        // An "annullo" key means an undo was scheduled by an earlier call, through the DatiRimasti
        // it returned.
        if (voce.Dati.TryGetValue("annullo", out var idAnnullo) && idAnnullo is not null)
        {
            var esitoAnnullo = LavoroProfiloAlRiavvio.LeggiEsito(radice, idAnnullo);
            // An undo still waiting for restart is reported as pending, and the data are handed
            // back unchanged.
            if (esitoAnnullo is null || esitoAnnullo.Rimandato)
                return new EsitoCura { Riuscita = false, DatiRimasti = voce.Dati, Testo = Loc.T("L'annullo è già pronto: si completa al prossimo riavvio del computer.", "The undo is already set up: it completes at the next restart of the computer.") };
            // A finished, successful undo ends here; a failed undo falls through, and a new undo
            // is scheduled.
            if (esitoAnnullo.Riuscita)
                return new EsitoCura { Riuscita = true, Testo = esitoAnnullo.Testo };
        }
        var esito = LavoroProfiloAlRiavvio.LeggiEsito(radice, id);
        // The repair has not run yet: it unschedules the task and deletes the plan, then judges
        // success by whether the plan still reads back.
        if (esito is null || esito.Rimandato)
        {
            _attivita.Togli(id);
            LavoroProfiloAlRiavvio.TogliPiano(radice, id);
            var resta = LavoroProfiloAlRiavvio.LeggiPiano(radice, id) is not null;
            return new EsitoCura { Riuscita = !resta, Testo = !resta ? Loc.T("La riparazione del profilo non era ancora avvenuta (aspettava il riavvio): è stata tolta. Il registro non è stato toccato.", "The profile repair had not happened yet (it was waiting for the restart): it was removed. The registry wasn't touched.") : Loc.T("La riparazione preparata non si è potuta togliere: si può riprovare.", "The prepared repair couldn't be removed: you can try again.") };
        }
        // Nothing to restore when the repair failed and DaRimettere returns false, or when its
        // recorded Prima set is empty.
        if ((!esito.Riuscita && !LavoroProfiloAlRiavvio.DaRimettere(esito)) || esito.Prima.Count == 0)
            return new EsitoCura { Riuscita = true, Testo = Loc.T("Non c'è niente da rimettere: al riavvio la riparazione non aveva cambiato le voci del profilo.", "There is nothing to put back: at restart the repair had not changed the profile entries.") };
        var idAnnul = Guid.NewGuid().ToString("N");
        // Takes the SID from the entry data, else from the repair plan, else an empty string.
        var sid = voce.Dati.TryGetValue("sid", out var s) && s is not null ? s : LavoroProfiloAlRiavvio.LeggiPiano(radice, id)?.Sid ?? "";
        var motivo = "";
        var programmata = false;
        try
        {
            // The undo plan points back to the repair through Riferimento. Its Tipo "annulla"
            // keeps it out of LeggiLavori's pending-repair search.
            LavoroProfiloAlRiavvio.ScriviPiano(radice, new LavoroProfilo { Id = idAnnul, Tipo = "annulla", Sid = sid, CreatoIl = DateTime.Now, Riferimento = id });
            programmata = _attivita.Programma(idAnnul, out motivo);
        }
        catch (Exception e) { motivo = e.Message; }
        if (!programmata)
        {
            // Removes the undo plan so a job that was never scheduled leaves no folder behind.
            LavoroProfiloAlRiavvio.TogliPiano(radice, idAnnul);
            return new EsitoCura { Riuscita = false, Testo = Loc.T("L'annullo non si è potuto preparare: {0}. Niente è cambiato.", "The undo couldn't be prepared: {0}. Nothing changed.", motivo) };
        }
        // A copy of the entry data plus the undo id; returning it lets the next Annulla call take
        // the undo-id branch.
        var dati = new Dictionary<string, string>(voce.Dati) { ["annullo"] = idAnnul };
        try
        {
            // Logs a separate entry whose DopoIlRiavvio tracks the undo job and whose data point
            // back to the undone entry's id.
            _registro?.Registra(new VoceCura
            {
                Chiave = ChiaveAnnullo,
                Cosa = Loc.T("Profilo: annullo della riparazione (al riavvio)", "Profile: undo of the repair (at restart)"),
                Esito = Loc.T("Le voci del profilo tornano com'erano al prossimo riavvio.", "The profile entries go back as they were at the next restart."),
                Riuscita = true,
                DopoIlRiavvio = DopoIlRiavvio.DelLavoro(idAnnul),
                Dati = new Dictionary<string, string> { ["annulla-voce"] = voce.Id },
            });
        }
        catch (Exception e) { Log.Warn("dottore-profilo", "registro: " + e.Message); }
        // Reports not yet successful and returns the updated data, because the entries only change
        // at restart.
        return new EsitoCura
        {
            Riuscita = false,
            DatiRimasti = dati,
            Testo = Loc.T("L'annullo è pronto: le voci del profilo tornano com'erano al prossimo riavvio del computer, prima dell'accesso. Dopo il riavvio BraleTra controlla che siano tornate.", "The undo is ready: the profile entries go back as they were at the next restart of the computer, before sign-in. After the restart BraleTra checks that they are back."),
        };
    }
    /// <summary>
    /// Returns null when the root is unavailable or the job has no outcome or only a postponed one;
    /// otherwise it copies the success flag and text.
    /// </summary>
    public EsitoDopoIlRiavvio? EsitoDelLavoro(string id)
    {
        var radice = Radice;
        if (radice.Length == 0) return null;
        var esito = LavoroProfiloAlRiavvio.LeggiEsito(radice, id);
        return esito is null || esito.Rimandato ? null : new EsitoDopoIlRiavvio { Riuscita = esito.Riuscita, Testo = esito.Testo };
    }
    /// <summary>
    /// Quick pending check that reads only the entries and the job folders; any exception, or
    /// entries that can't be read, gives false.
    /// </summary>
    public bool RiparazioneInAttesa()
    {
        try
        {
            var f = new FattiProfilo();
            var voci = _mondo.LeggiVoci();
            if (voci is null) return false;
            LeggiLavori(f, voci.Sid);
            return f.InAttesa is not null;
        }
        catch { return false; }
    }
    /// <summary>
    /// Shared exit for Ripara: stores the result and logs the text of every unsuccessful result,
    /// refusals such as "already OK" included.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita)
            Log.Warn("dottore-profilo", e.Testo);
        return e;
    }
}
