/*
 * Diagnoses Microsoft Store from its two services, the failed app installs of the last days, and
 * its cache. It repairs by setting the cache aside in a timestamped folder and then running
 * wsreset. The constructor registers Annulla with the cure service under RipristinoCache, so a
 * registry entry made by Ripara can later move the cache back. Rileva reads facts, evaluates them
 * with the static Valuta, and then adds service history. Ripara calls Rileva both before and after
 * its work: the first call decides whether to start, and the second judges the result.
 */
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore di Microsoft Store: guarda i servizi che lo fanno andare, le installazioni di app
/// non riuscite e la cache. La riparazione mette da parte la cache (non la cancella) e lancia
/// wsreset, lo strumento di Microsoft; da «Cosa è cambiato» la cache di prima torna al suo posto.
/// </summary>
public sealed class DottoreStore
{
    /// <summary>Il servizio delle installazioni dello Store e quello delle licenze delle app.</summary>
    public static readonly string[] ServiziGuardati = { "InstallService", "ClipSVC" };
    /// <summary>
    /// Links a registry entry to Annulla. It is written into each entry made by Ripara and checked
    /// again by Annulla.
    /// </summary>
    public const string RipristinoCache = "store-cache";
    /// <summary>
    /// Both the look-back window for failed installs and the age limit for a previous repair.
    /// </summary>
    public const int GiorniGuardati = 14;

    private readonly IServiziDiWindows _windows;
    private readonly IMondoStore _mondo;
    /// <summary>
    /// When this is null, Ripara records no entry, so no undo is offered for that repair.
    /// </summary>
    private readonly RegistroCure? _registro;
    private readonly string _cartellaRipristini;

    public DottoreStore(IServiziDiWindows windows, IMondoStore mondo, CuraServizi cure, RegistroCure? registro)
        : this(windows, mondo, cure, registro, CureDati.Percorso("ripristini")) { }

    /// <summary>Con la cartella dei ripristini data dall'esterno.</summary>
    public DottoreStore(IServiziDiWindows windows, IMondoStore mondo, CuraServizi cure, RegistroCure? registro,
        string cartellaRipristini)
    {
        _windows = windows;
        _mondo = mondo;
        // Falls back to the cure service's own registry.
        _registro = registro ?? cure.Registro;
        _cartellaRipristini = cartellaRipristini;
        // Registration is by key. A later instance replaces the undo handler of an earlier one.
        cure.Annullatori[RipristinoCache] = Annulla;
    }

    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // — lettura —

    public DiagnosiStore Rileva()
    {
        FattiStore f;
        try { f = LeggiFatti(); }
        catch (Exception ex)
        {
            Log.Warn("dottore-store", "lettura non riuscita: " + ex.Message);
            f = new FattiStore { Letti = false };
        }
        var d = Valuta(f);
        // Enrichment runs after Valuta, so Valuta can stay a function of the facts alone.
        StoriaDeiServizi.Arricchisci(d, _windows);
        return d;
    }

    public FattiStore LeggiFatti()
    {
        // Letti starts false and turns true as soon as any single read succeeds. A service that
        // cannot be read is stored as not existing, so Valuta skips it.
        var f = new FattiStore { Letti = false };
        foreach (var nome in ServiziGuardati)
        {
            try { f.Servizi[nome] = _windows.Leggi(nome); f.Letti = true; }
            catch { f.Servizi[nome] = new InfoServizio { Nome = nome, Esiste = false }; }
        }
        try { f.StorePresente = _mondo.StorePresente(); f.Letti = true; } catch { }
        try
        {
            var (byte_, voci) = _mondo.Cache();
            // Converts the cache size from bytes to MB.
            f.CacheMb = byte_ / (1024L * 1024L);
            f.VociCache = voci;
            f.CacheLetta = f.Letti = true;
        }
        catch { }
        try
        {
            // Failures before a recent repair were dealt with by it: only the later ones count.
            var alle = UltimeCure.Quando("store.ripara");
            // A repair counts only if it is within the window. Example: a repair 3 days ago means
            // failures are counted from that moment; a repair 20 days ago is ignored.
            if (alle.HasValue && alle.Value >= DateTime.Now.AddDays(-GiorniGuardati)) f.CuraAlle = alle;
        }
        catch { }
        try
        {
            // Without a recent repair the lower bound is DateTime.MinValue, so only the 14-day
            // window limits the count.
            var (fallite, ultima, date) = _mondo.InstallazioniFallite(GiorniGuardati, f.CuraAlle ?? DateTime.MinValue);
            f.Fallite = fallite;
            f.UltimaFallita = ultima;
            // A null date list becomes an empty one, so Valuta can always pass it on.
            f.Date = date ?? new List<DateTime>();
            f.Letti = true;
        }
        catch { }
        return f;
    }

    /// <summary>Sola funzione sui fatti.</summary>
    public static DiagnosiStore Valuta(FattiStore f)
    {
        var d = new DiagnosiStore { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo stato dello Store non si è potuto leggere.", "The Store state couldn't be read.");
            return d;
        }
        // Only a definite false stops the check here. Any other value goes on to the service and
        // failure checks.
        if (f.StorePresente == false)
        {
            d.NonPresente = true;
            d.Spiegazione = Loc.T("Microsoft Store non è installato su questo computer: niente da controllare.", "Microsoft Store isn't installed on this computer: nothing to check.");
            return d;
        }

        foreach (var nome in ServiziGuardati)
        {
            // A signal is raised only for a service that is present, exists and is disabled.
            // Missing or non-existent entries are skipped.
            if (!f.Servizi.TryGetValue(nome, out var s) || !s.Esiste || s.Avvio != TipoAvvio.Disabilitato) continue;
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "servizio-disattivato:" + nome,
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T("Il servizio {0} è disattivato", "The {0} service is disabled", CuraServizi.NomeDaMostrare(s)),
                Dettaglio = Loc.T("Senza questo servizio lo Store non installa né aggiorna le app. Lo spengono certi “ottimizzatori”: prima va riattivato, poi si ripara.", "Without this service the Store doesn't install or update apps. Some “optimizers” turn it off: first re-enable it, then repair."),
                RisoltoDa = "riattiva",
            });
            // When both services are disabled, the first one in ServiziGuardati is named for
            // re-enabling.
            if (!d.ServeRiattivare) { d.ServeRiattivare = true; d.ServizioDaRiattivare = nome; }
        }

        // Severity becomes InDifficolta when GiorniDiversi.Insiste holds for the failure dates;
        // otherwise it is DaGuardare.
        if (f.Fallite > 0)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "installazioni-fallite",
                Gravita = GiorniDiversi.Insiste(f.Date) ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = Loc.N(f.Fallite,
                    "Un'installazione di app non riuscita negli ultimi {1} giorni", "{0} installazioni di app non riuscite negli ultimi {1} giorni",
                    "One app install failed in the last {1} days", "{0} app installs failed in the last {1} days", GiorniGuardati),
                Dettaglio = (f.UltimaFallita is { } u ? Loc.T("L'ultima il {0:dd/MM} alle {0:HH:mm}. ", "The last one on {0:dd/MM} at {0:HH:mm}. ", u) : "")
                    + Loc.T("Quando le app non si installano o non si aggiornano, la causa più comune è la cache dello Store rovinata: la riparazione la mette da parte e la fa rifare.", "When apps won't install or update, the most common cause is a damaged Store cache: the repair sets it aside and has it rebuilt."),
                RisoltoDa = "store.ripara|ripara",
            });
        else if (f.CuraAlle is { } dopo)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "dopo-la-cura",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Nessuna installazione non riuscita dopo la riparazione del {0:dd/MM}", "No failed install after the repair of {0:dd/MM}", dopo),
                Dettaglio = Loc.T("Contano solo i fallimenti venuti dopo la riparazione.", "Only failures after the repair count."),
                RisoltoDa = "nessuna",
            });

        d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
        // The cache reset is suggested only when there are failures and no service needs
        // re-enabling, because Ripara refuses to start in that case.
        if (!d.ServeRiattivare && d.Ha("installazioni-fallite"))
        {
            d.CuraConsigliata = "store.ripara";
            d.EtichettaCura = Loc.T("Azzera la cache dello Store", "Reset the Store cache");
        }
        d.Spiegazione = d.Gravita == GravitaGuaio.Nessuna
            ? Loc.T("Lo Store è OK: servizi al loro posto, nessuna installazione non riuscita negli ultimi {0} giorni.", "The Store is OK: services in place, no failed install in the last {0} days.", GiorniGuardati)
            : d.ServeRiattivare
                ? Loc.T("Lo Store non può installare app: prima va riattivato il servizio disattivato.", "The Store can't install apps: the disabled service must be re-enabled first.")
                : Loc.T("Lo Store ha delle installazioni non riuscite. L'azzeramento della cache mette da parte quella di adesso e lascia app, acquisti e account come sono.", "The Store has failed installs. The cache reset sets the current one aside and leaves apps, purchases and the account as they are.");
        return d;
    }

    // — riparazione —

    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        // Reads the state again, so the decision uses current facts rather than an earlier
        // diagnosis.
        var prima = Rileva();
        if (prima.NonPresente)
        {
            // An absent Store counts as success with nothing done.
            e.Riuscita = true;
            e.Testo = Loc.T("Microsoft Store non è installato: niente da riparare.", "Microsoft Store isn't installed: nothing to repair.");
            return Finisci(e);
        }
        if (prima.ServeRiattivare)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: il servizio {0} è disattivato. Prima va riattivato (tasto “Riattiva”).", "Repair not started: the {0} service is disabled. It must be re-enabled first (“Re-enable” button).", prima.ServizioDaRiattivare);
            return Finisci(e);
        }

        // Each repair gets its own folder, named with the second it started.
        var cartella = Path.Combine(_cartellaRipristini, "store-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Passo(Loc.T("Messa da parte della cache dello Store…", "Setting the Store cache aside…"));
        int messi = 0;
        // A failure here is only logged and wsreset still runs. With zero items set aside, no
        // registry entry is made, so there is nothing to undo.
        try { messi = _mondo.MettiDaParteLaCache(cartella); }
        catch (Exception ex) { Log.Warn("dottore-store", "cache: " + ex.Message); }
        if (messi > 0)
        {
            e.PassiFatti.Add(Loc.N(messi, "cache messa da parte in {1} (1 voce)", "cache messa da parte in {1} ({0} voci)",
                "cache set aside in {1} (1 item)", "cache set aside in {1} ({0} items)", cartella));
            try
            {
                // The folder and the count go into Dati. Annulla reads the folder back from there.
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "store.ripara",
                    Cosa = Loc.T("Microsoft Store: cache messa da parte (non cancellata) e azzerata", "Microsoft Store: cache set aside (not deleted) and reset"),
                    Ripristino = RipristinoCache,
                    Dati = new Dictionary<string, string> { ["cartella"] = cartella, ["quanti"] = messi.ToString() },
                    Riuscita = true,
                });
            }
            catch (Exception ex) { Log.Warn("dottore-store", "registro: " + ex.Message); }
        }

        Passo(Loc.T("Azzeramento della cache con lo strumento di Microsoft…", "Resetting the cache with Microsoft's tool…"));
        var reset = _mondo.Wsreset();
        Segna(e, reset.Ok, reset.Ok ? Loc.T("cache azzerata (wsreset)", "cache reset (wsreset)")
            : Loc.T("azzeramento non riuscito ({0})", "reset failed ({0})", reset.Motivo("dottore-store", "wsreset")));
        _mondo.Aspetta(3000);

        Passo(Loc.T("Nuova lettura dello Store…", "Reading the Store again…"));
        var dopo = Rileva();
        // Success needs wsreset to succeed, the re-read to succeed, and no disabled service.
        // Setting the cache aside does not count toward it.
        e.Riuscita = reset.Ok && dopo.Letta && !dopo.ServeRiattivare;
        var p = new List<string>();
        if (e.PassiFatti.Count > 0) p.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) p.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));
        p.Add(dopo.Letta
            ? Loc.T("Lo Store si riapre da solo, pulito: le app e gli acquisti restano. Se un'app non si installava, riprova adesso.", "The Store reopens on its own, clean: apps and purchases stay. If an app wouldn't install, try again now.")
            : Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));
        // The undo hint appears only when an entry was actually recorded.
        if (e.Voce != null) p.Add(Loc.T("Da “Cosa è cambiato” la cache di prima torna al suo posto.", "From “What changed” the previous cache goes back in place."));
        e.Testo = string.Join(" ", p);
        // Copies the final summary into the entry as its outcome.
        if (e.Voce != null) e.Voce.Esito = e.Testo;
        return Finisci(e);
    }

    // — annullo —

    public EsitoCura Annulla(VoceCura voce)
    {
        // Null entries, entries that cannot be undone, and entries from another undo kind are
        // refused.
        if (voce == null || !voce.Annullabile || voce.Ripristino != RipristinoCache)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        var cartella = voce.Dati.TryGetValue("cartella", out var c) ? c : "";
        // A missing folder is not a refusal, but it does not count as success either.
        if (cartella.Length == 0 || !Directory.Exists(cartella))
            return new EsitoCura { Testo = Loc.T("La cartella con la cache messa da parte non c'è più: niente da rimettere.", "The folder with the cache set aside is no longer there: nothing to put back.") };
        int rimessi = 0;
        try { rimessi = _mondo.RimettiLaCache(cartella); }
        catch (Exception ex) { Log.Warn("dottore-store", "rimetti cache: " + ex.Message); }
        // The cache holds folders as well as files: whatever is still set aside means not all came back.
        bool ok = rimessi > 0 && (!Directory.Exists(cartella) || !Directory.EnumerateFileSystemEntries(cartella).Any());
        // The entry is marked undone only when everything came back, so a partial restore can be
        // tried again.
        if (ok) _registro?.SegnaAnnullata(voce.Id);
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok ? Loc.T("La cache di prima dello Store è tornata al suo posto ({0} voci).", "The previous Store cache is back in place ({0} items).", rimessi)
                       : Loc.T("La cache di prima non è tornata del tutto ({0} voci rimesse): chiudi lo Store e riprova.", "The previous cache didn't fully come back ({0} items put back): close the Store and try again.", rimessi),
        };
    }

    /// <summary>
    /// Sends the step text to the done list or the failed list. The final summary is built from
    /// these lists.
    /// </summary>
    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        if (ok) e.PassiFatti.Add(cosa); else e.PassiNonRiusciti.Add(cosa);
    }

    /// <summary>
    /// Every exit of Ripara passes here, and any result that is not a success is logged.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-store", e.Testo);
        return e;
    }
}
