/*
 * Diagnoses and repairs File Explorer. Rileva gathers readings through IMondoEsplora into a
 * FattiEsplora, and the static Valuta turns them into signals, a severity, a recommended cure and
 * an explanation. Ripara restarts the process. RicostruisciCache stops Explorer, moves its cache
 * into a timestamped folder under the restore directory, starts it again and records an undo
 * entry. Both repairs wait, run Rileva again and describe the outcome through Racconta. Annulla is
 * registered with CuraServizi under RipristinoCache and moves a set-aside cache back; every repair
 * result passes through Finisci into UltimaRiparazione.
 */
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Raw readings for one diagnosis. When a single read fails, its numeric field stays 0 and its
/// nullable field stays null; Letti false means nothing usable was read.
/// </summary>
public sealed class FattiEsplora
{
    public bool InEsecuzione { get; set; }
    public long MemoriaMb { get; set; }
    public int Crash { get; set; }
    public int Blocchi { get; set; }
    public DateTime? UltimoGuaio { get; set; }
    public long CacheMb { get; set; }
    public int FileCache { get; set; }
    public DateTime? CuraAlle { get; set; }
    /// <summary>
    /// Only Rileva sets this to false, when LeggiFatti throws; Valuta then returns at once with
    /// just the explanation and no signals.
    /// </summary>
    public bool Letti { get; set; } = true;
    /// <summary>
    /// Incident dates passed to GiorniDiversi.Insiste to choose the severity; the default
    /// GuaiConLeDate always returns this list empty.
    /// </summary>
    public List<DateTime> Date { get; set; } = new();
}

public sealed class DiagnosiEsplora : DiagnosiGuaio
{
    public FattiEsplora Fatti { get; set; } = new();
}

public interface IMondoEsplora
{
    bool InEsecuzione();
    long MemoriaMb();
    (int, int, DateTime?) Guai(int giorni);
    (long, int) Cache();
    EsitoComando Riavvia();
    bool Ferma();
    bool Avvia();
    int MettiDaParteLaCache(string cartella);
    int RimettiLaCache(string cartella);
    void Aspetta(int millisecondi);

    /// <summary>
    /// The default forwards to Guai without using dal, so unless an implementation overrides it,
    /// the counts cover the whole window even after a recent cure.
    /// </summary>
    public (int, int, DateTime?) GuaiDal(int giorni, DateTime dal) => Guai(giorni);

    public (int, int, DateTime?, List<DateTime>) GuaiConLeDate(int giorni, DateTime dal)
    {
        // DateTime.MinValue is the caller's marker for no recent cure, and it routes to the plain
        // Guai call.
        var (crash, blocchi, ultimo) = dal != DateTime.MinValue ? GuaiDal(giorni, dal) : Guai(giorni);
        return (crash, blocchi, ultimo, new List<DateTime>());
    }
}

public sealed class DottoreEsplora
{
    /// <summary>
    /// Key under which Annulla is registered and which is stored in VoceCura.Ripristino; Annulla
    /// refuses entries carrying any other key.
    /// </summary>
    public const string RipristinoCache = "esplora-cache";
    /// <summary>
    /// Look-back window in days, used for incidents, for the recent-cure check and in the
    /// user-facing text.
    /// </summary>
    public const int GiorniGuardati = 14;
    /// <summary>
    /// Inclusive thresholds: Explorer memory of 800 MB or more, or a cache of 500 MB or more,
    /// raises a signal.
    /// </summary>
    public const long MemoriaSospettaMb = 800;
    public const long CacheGrandeMb = 500;

    private readonly IMondoEsplora _mondo;
    private readonly RegistroCure? _registro;
    private readonly string _cartellaRipristini;

    /// <summary>
    /// Uses the shared "ripristini" data path as the restore directory.
    /// </summary>
    public DottoreEsplora(IMondoEsplora mondo, CuraServizi cure, RegistroCure registro)
        : this(mondo, cure, registro, CureDati.Percorso("ripristini"))
    {
    }

    public DottoreEsplora(IMondoEsplora mondo, CuraServizi cure, RegistroCure registro, string cartellaRipristini)
    {
        _mondo = mondo;
        _registro = registro;
        _cartellaRipristini = cartellaRipristini;
        // Assigning through the indexer means a later instance replaces the undo handler for this
        // key with its own.
        cure.Annullatori[RipristinoCache] = Annulla;
    }

    /// <summary>
    /// Result of the last Ripara or RicostruisciCache, set by Finisci; null until one of them runs.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    public DiagnosiEsplora Rileva()
    {
        FattiEsplora fatti;
        // Only an exception that escapes LeggiFatti lands here, in practice one from the unguarded
        // InEsecuzione call, because the other reads swallow their own errors.
        try { fatti = LeggiFatti(); }
        catch (Exception ex)
        {
            Log.Warn("dottore-esplora", "lettura non riuscita: " + ex.Message);
            fatti = new FattiEsplora { Letti = false };
        }
        return Valuta(fatti);
    }

    public FattiEsplora LeggiFatti()
    {
        // InEsecuzione is read outside any try, so its failure aborts the whole read and Rileva
        // turns it into an unread diagnosis.
        var f = new FattiEsplora { InEsecuzione = _mondo.InEsecuzione() };
        // Memory is asked for only while the process runs; a stopped process reports 0, which also
        // keeps the memory signal off.
        try { f.MemoriaMb = f.InEsecuzione ? _mondo.MemoriaMb() : 0; }
        catch { }
        try
        {
            // A cure counts as recent only within the last 14 days: a restart 20 days ago leaves
            // CuraAlle null, and incidents are then counted over the full window.
            var quando = UltimeCure.Quando(new[] { "esplora.riavvia", "esplora.cache" });
            if (quando.HasValue && quando.Value >= DateTime.Now.AddDays(-GiorniGuardati))
                f.CuraAlle = quando;
        }
        catch { }
        try
        {
            var (crash, blocchi, ultimo, date) = _mondo.GuaiConLeDate(GiorniGuardati, f.CuraAlle ?? DateTime.MinValue);
            f.Crash = crash;
            f.Blocchi = blocchi;
            f.UltimoGuaio = ultimo;
            // A null list from an implementation is replaced by an empty one, so Valuta never
            // passes null to GiorniDiversi.Insiste.
            f.Date = date ?? new List<DateTime>();
        }
        catch { }
        try
        {
            var (byteCache, fileCache) = _mondo.Cache();
            // Integer division truncates to whole MiB: 524,287,999 bytes give 499 MB, just under
            // the threshold, while 524,288,000 bytes give 500 MB and raise the cache signal.
            f.CacheMb = byteCache / (1024L * 1024L);
            f.FileCache = fileCache;
        }
        catch { }
        return f;
    }

    /// <summary>
    /// Static, so facts can be judged without a world. Signals are added in a fixed order, and the
    /// overall severity is the worst among them.
    /// </summary>
    public static DiagnosiEsplora Valuta(FattiEsplora f)
    {
        var d = new DiagnosiEsplora { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo stato di Esplora file non si è potuto leggere.", "The state of File Explorer couldn't be read.");
            return d;
        }
        var segnali = d.Segnali;

        if (!f.InEsecuzione)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "explorer-fermo", Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T("Esplora file non sta girando", "File Explorer isn't running"),
                Dettaglio = Loc.T("È il programma che disegna il desktop, la barra e il menu Start: senza, restano solo le finestre aperte. Il riavvio lo fa ripartire.",
                                  "It's the program that draws the desktop, the taskbar and the Start menu: without it, only the open windows remain. The restart brings it back."),
                RisoltoDa = "ripara|esplora.riavvia"
            });

        // Crashes and freezes share one signal, and the title picks one of three wordings. For
        // example, Crash 2 and Blocchi 0 give the "closed on its own twice" form.
        if (f.Crash + f.Blocchi > 0)
        {
            string titolo = f.Blocchi > 0 && f.Crash > 0
                ? Loc.T("Esplora file si è chiuso da solo {0} e si è bloccato {1} in {2}", "File Explorer crashed {0} and froze {1} in {2}", Volte(f.Crash), Volte(f.Blocchi), InGiorni())
                : f.Crash > 0
                    ? Loc.T("Esplora file si è chiuso da solo {0} in {1}", "File Explorer closed on its own {0} in {1}", Volte(f.Crash), InGiorni())
                    : Loc.T("Esplora file si è bloccato {0} in {1}", "File Explorer froze {0} in {1}", Volte(f.Blocchi), InGiorni());
            // An empty string when no last-incident time is known, so the detail then starts
            // straight with the Event Log sentence.
            string quando = f.UltimoGuaio.HasValue
                ? Loc.T("L'ultima volta il {0:dd/MM} alle {0:HH:mm}. ", "Last time on {0:dd/MM} at {0:HH:mm}. ", f.UltimoGuaio.Value)
                : "";
            segnali.Add(new SegnaleGuaio
            {
                Codice = "explorer-si-blocca",
                Gravita = GiorniDiversi.Insiste(f.Date) ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = titolo,
                Dettaglio = quando + Loc.T("Letto dal Registro eventi di Windows. Se capita spesso, di solito la causa è un'estensione di terze parti nel menu del tasto destro (programmi di archivi, cloud, antivirus) o la cache delle miniature danneggiata: il riavvio risolve subito, la ricostruzione della cache toglie la seconda causa.",
                                           "Read from the Windows Event Log. When it happens often, the cause is usually a third-party extension in the right-click menu (archive tools, cloud, antivirus) or a damaged thumbnail cache: the restart fixes it right away, rebuilding the cache removes the second cause."),
                RisoltoDa = "ripara|esplora.riavvia|esplora.cache"
            });
        }
        else if (f.CuraAlle.HasValue)
        {
            // Reached only with zero incidents and a cure within the window; this reassurance
            // signal carries severity Nessuna.
            segnali.Add(new SegnaleGuaio
            {
                Codice = "dopo-la-cura", Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Nessuna ricaduta dopo la riparazione del {0}", "No relapse after the repair of {0}",
                               f.CuraAlle.Value.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate)),
                Dettaglio = Loc.T("Contano solo i blocchi venuti dopo la riparazione: quelli di prima sono stati affrontati.",
                                  "Only freezes after the repair count: the earlier ones have been dealt with."),
                RisoltoDa = "nessuna"
            });
        }

        if (f.InEsecuzione && f.MemoriaMb >= MemoriaSospettaMb)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "explorer-memoria", Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Esplora file occupa {0} MB di memoria", "File Explorer is using {0} MB of memory", f.MemoriaMb),
                Dettaglio = Loc.T("Di solito succede dopo giorni senza riavvio o con molte cartelle aperte: è il segno classico di un Esplora file che rallenta. Il riavvio lo riporta a poche decine di MB.",
                                  "It usually happens after days without a restart or with many folders open: the classic sign of a slowing File Explorer. The restart brings it back to a few tens of MB."),
                RisoltoDa = "ripara|esplora.riavvia"
            });

        // Raised whether or not Explorer is running.
        if (f.CacheMb >= CacheGrandeMb)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "cache-grande", Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("La cache di miniature e icone pesa {0} MB", "The thumbnail and icon cache takes up {0} MB", f.CacheMb),
                Dettaglio = Loc.T("Sono le anteprime delle immagini e le icone dei programmi ({0} file). Una cache così grande rallenta le cartelle piene di foto; ricostruirla la riporta a zero e Windows la rifà man mano.",
                                  "They are the image previews and program icons ({0} files). A cache this big slows down folders full of photos; rebuilding it starts from scratch and Windows refills it as it goes.", f.FileCache),
                RisoltoDa = "esplora.cache|ripara"
            });

        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // A restart wins over a cache rebuild: any InDifficolta result or the memory signal picks
        // the restart, and cache-grande alone picks the rebuild; with neither, no cure is set
        // here.
        if (d.InDifficolta || d.Ha("explorer-memoria"))
        {
            d.CuraConsigliata = "esplora.riavvia";
            d.EtichettaCura = Loc.T("Riavvia Esplora file", "Restart File Explorer");
        }
        else if (d.Ha("cache-grande"))
        {
            d.CuraConsigliata = "esplora.cache";
            d.EtichettaCura = Loc.T("Ricostruisci miniature e icone", "Rebuild thumbnails and icons");
        }
        // Spiega reads CuraConsigliata, so it must run after the cure has been chosen.
        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>
    /// Loc.N picks the singular or plural form from n: 1 gives "once", 3 gives "3 times".
    /// </summary>
    private static string Volte(int n) =>
        Loc.N(n, "una volta", "{0} volte", "once", "{0} times");

    private static string InGiorni() =>
        Loc.T("{0} giorni", "{0} days", GiorniGuardati);

    private static string Spiega(DiagnosiEsplora d)
    {
        var f = d.Fatti;
        if (d.Gravita == GravitaGuaio.Nessuna)
            return Loc.T("Esplora file è OK: in esecuzione con {0} MB, nessun blocco negli ultimi {1} giorni, cache di miniature e icone di {2} MB. Se il menu Start o la barra dovessero bloccarsi, il riavvio è qui.",
                         "File Explorer is OK: running with {0} MB, no freeze in the last {1} days, thumbnail and icon cache of {2} MB. If the Start menu or the taskbar should freeze, the restart is here.",
                         f.MemoriaMb, GiorniGuardati, f.CacheMb);

        // The opening sentence depends only on InDifficolta, so a result that is only DaGuardare
        // reads as "works, but something to check".
        var parti = new List<string>
        {
            d.InDifficolta
                ? Loc.T("Esplora file è da sistemare.", "File Explorer needs fixing.")
                : Loc.T("Esplora file funziona, ma c'è qualcosa da controllare.", "File Explorer works, but there is something to check.")
        };
        // The second sentence matches the cure chosen in Valuta; with no cure, only the opening
        // sentence is returned.
        if (d.CuraConsigliata == "esplora.riavvia")
            parti.Add(Loc.T("Il riavvio di Esplora file non è un riavvio del computer: i programmi aperti restano aperti, spariscono e tornano solo la barra e le finestre delle cartelle, in un paio di secondi. Non c'è niente da annullare: non cambia nessuna impostazione.",
                            "Restarting File Explorer isn't a computer restart: open programs stay open, only the taskbar and the folder windows vanish and come back, in a couple of seconds. There is nothing to undo: no setting changes."));
        else if (d.CuraConsigliata == "esplora.cache")
            parti.Add(Loc.T("La ricostruzione mette da parte i file della cache con la data (non li cancella) e Windows li rifà man mano: da “Cosa è cambiato” si rimettono com'erano.",
                            "The rebuild sets the cache files aside with the date (it doesn't delete them) and Windows remakes them as it goes: from “What changed” they are put back as they were."));
        return string.Join(" ", parti);
    }

    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Errors from the progress callback are swallowed, so a failing handler can't interrupt
        // the repair.
        void Passo(string testo)
        {
            try { avanzamento?.Invoke(testo); }
            catch { }
        }

        var esito = new EsitoRiparazioneGuaio();
        Passo(Loc.T("Riavvio di Esplora file…", "Restarting File Explorer…"));
        var comando = _mondo.Riavvia();
        // Segna files the message under done or failed steps, depending on comando.Ok.
        Segna(esito, comando.Ok, comando.Ok
            ? Loc.T("Esplora file riavviato", "File Explorer restarted")
            : Loc.T("Esplora file non riavviato ({0})", "File Explorer not restarted ({0})",
                    comando.Motivo("dottore-esplora", "Esplora file non riavviato")));
        // A 3-second pause before the re-read, so it runs after the restart has had time to
        // complete.
        _mondo.Aspetta(3000);
        Passo(Loc.T("Nuova lettura di Esplora file…", "Reading File Explorer again…"));
        var dopo = Rileva();
        // Success needs all three: the command reported OK, the re-read worked, and Explorer is
        // running again. An OK command with Explorer still down counts as a failure.
        esito.Riuscita = comando.Ok && dopo.Letta && dopo.Fatti.InEsecuzione;
        // false because a restart leaves nothing to undo.
        esito.Testo = Racconta(esito, dopo, false);
        return Finisci(esito);
    }

    public EsitoRiparazioneGuaio RicostruisciCache(Action<string>? avanzamento = null)
    {
        void Passo(string testo)
        {
            try { avanzamento?.Invoke(testo); }
            catch { }
        }

        var esito = new EsitoRiparazioneGuaio();
        // One folder per run, named from the local time to the second, so two runs share a folder
        // only if they start within the same second.
        string cartella = Path.Combine(_cartellaRipristini, "esplora-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Passo(Loc.T("Arresto di Esplora file e messa da parte della cache…", "Stopping File Explorer and setting the cache aside…"));
        // The cache is moved only after a successful stop; a failure while moving is logged and
        // leaves messi at 0.
        bool fermato = _mondo.Ferma();
        int messi = 0;
        if (fermato)
        {
            _mondo.Aspetta(1500);
            try { messi = _mondo.MettiDaParteLaCache(cartella); }
            catch (Exception ex) { Log.Warn("dottore-esplora", "cache: " + ex.Message); }
        }
        // Avvia is attempted whether or not Ferma succeeded.
        bool avviato = _mondo.Avvia();
        bool ok = fermato && avviato;
        Segna(esito, ok, ok
            ? Loc.T("Esplora file fermato e riavviato", "File Explorer stopped and restarted")
            : Loc.T("Esplora file non si è potuto fermare e riavviare", "File Explorer couldn't be stopped and restarted"));

        // Cache steps are reported only if Explorer was stopped; after a failed stop, only the
        // failed stop/start step appears.
        if (fermato)
        {
            if (messi > 0)
            {
                // In these texts {1} is the folder path, and Loc.N picks the form from messi.
                esito.PassiFatti.Add(Loc.N(messi,
                    "1 file della cache messo da parte in {1}", "{0} file della cache messi da parte in {1}",
                    "1 cache file set aside in {1}", "{0} cache files set aside in {1}", cartella));
                try
                {
                    // An undo entry is recorded only when at least one file moved, and its Dati
                    // carry the folder and count that Annulla reads back. A registry failure is
                    // logged and leaves Voce null, which makes the result non-undoable.
                    esito.Voce = _registro?.Registra(new VoceCura
                    {
                        Chiave = "esplora.cache",
                        Cosa = Loc.N(messi,
                            "Esplora file: cache di miniature e icone messa da parte (1 file, non cancellato)",
                            "Esplora file: cache di miniature e icone messa da parte ({0} file, non cancellati)",
                            "File Explorer: thumbnail and icon cache set aside (1 file, not deleted)",
                            "File Explorer: thumbnail and icon cache set aside ({0} files, not deleted)"),
                        Ripristino = RipristinoCache,
                        Dati = new Dictionary<string, string> { ["cartella"] = cartella, ["quanti"] = messi.ToString() },
                        Riuscita = true
                    });
                }
                catch (Exception ex) { Log.Warn("dottore-esplora", "registro: " + ex.Message); }
            }
            else
                esito.PassiFatti.Add(Loc.T("nessun file di cache da mettere da parte", "no cache file to set aside"));
        }

        _mondo.Aspetta(3000);
        Passo(Loc.T("Nuova lettura di Esplora file…", "Reading File Explorer again…"));
        var dopo = Rileva();
        esito.Riuscita = ok && dopo.Letta && dopo.Fatti.InEsecuzione;
        // Whether the text offers an undo follows only from whether an entry was recorded.
        esito.Testo = Racconta(esito, dopo, esito.Voce != null);
        if (esito.Voce != null)
            esito.Voce.Esito = esito.Testo;
        return Finisci(esito);
    }

    /// <summary>
    /// Builds the user text in a fixed order: done steps, failed steps, the state found by the
    /// re-read, a note on recorded freezes, then the undo sentence.
    /// </summary>
    public static string Racconta(EsitoRiparazioneGuaio e, DiagnosiEsplora dopo, bool annullabile)
    {
        var parti = new List<string>();
        if (e.PassiFatti.Count > 0)
            parti.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0)
            parti.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));

        if (!dopo.Letta)
            parti.Add(Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));
        else if (dopo.Fatti.InEsecuzione)
            parti.Add(Loc.T("Riletto: Esplora file in esecuzione con {0} MB.", "Checked again: File Explorer running with {0} MB.", dopo.Fatti.MemoriaMb));
        else
            parti.Add(Loc.T("Riletto: Esplora file non risulta in esecuzione.", "Checked again: File Explorer doesn't appear to be running."));

        // Checked only when the re-read worked, since an unread diagnosis carries no signals.
        if (dopo.Letta && dopo.Ha("explorer-si-blocca"))
            parti.Add(Loc.T("I blocchi passati restano scritti nel Registro eventi di Windows: si vedrà nei prossimi giorni se tornano.",
                            "Past freezes are recorded in the Windows Event Log: the next days will tell whether they come back."));

        parti.Add(annullabile
            ? Loc.T("Si annulla da “Cosa è cambiato”.", "You can undo it from “What changed”.")
            : Loc.T("Niente da annullare: il riavvio non cambia impostazioni.", "Nothing to undo: the restart changes no setting."));
        return string.Join(" ", parti);
    }

    public EsitoCura Annulla(VoceCura? voce)
    {
        // Rifiutata marks entries this handler doesn't own or can't undo, as distinct from an
        // attempt that failed.
        if (voce == null || !voce.Annullabile || voce.Ripristino != RipristinoCache)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        string cartella = voce.Dati.TryGetValue("cartella", out var c) ? c : "";
        // A missing or empty folder path fails without stopping Explorer.
        if (cartella.Length == 0 || !Directory.Exists(cartella))
            return new EsitoCura
            {
                Riuscita = false,
                Testo = Loc.T("La cartella con la cache messa da parte non c'è più: niente da rimettere.",
                              "The folder with the cache set aside is no longer there: nothing to put back.")
            };

        // The same stop, wait, move and start sequence as RicostruisciCache, with the files moving
        // in the opposite direction.
        bool fermato = _mondo.Ferma();
        int rimessi = 0;
        if (fermato)
        {
            _mondo.Aspetta(1500);
            try { rimessi = _mondo.RimettiLaCache(cartella); }
            catch (Exception ex) { Log.Warn("dottore-esplora", "rimetti cache: " + ex.Message); }
        }
        bool avviato = _mondo.Avvia();
        // MessaDaParte.Restano counts what is still left in the folder. Success needs every file
        // back: 40 restored with 2 left over is a failure.
        int restano = MessaDaParte.Restano(cartella);
        bool ok = fermato && avviato && rimessi > 0 && restano == 0;
        // Only a full restore marks the entry undone, so after a partial one the same entry can be
        // tried again.
        if (ok)
            _registro?.SegnaAnnullata(voce.Id);

        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok
                ? Loc.N(rimessi,
                    "1 file della cache rimesso al suo posto; Esplora file riavviato.",
                    "{0} file della cache rimessi al loro posto; Esplora file riavviato.",
                    "1 cache file put back in place; File Explorer restarted.",
                    "{0} cache files put back in place; File Explorer restarted.")
                : Loc.T("Cache non rimessa (file rimessi: {0}, su quelli messi da parte).",
                        "Cache not put back (files put back: {0}, of those set aside).", rimessi)
        };
    }

    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        if (ok) e.PassiFatti.Add(cosa);
        else e.PassiNonRiusciti.Add(cosa);
    }

    /// <summary>
    /// Both repair paths end here, so UltimaRiparazione is always the latest result and every
    /// failure is logged.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita)
            Log.Warn("dottore-esplora", e.Testo);
        return e;
    }
}
