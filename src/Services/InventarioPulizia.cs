using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraleTra.Cervello;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // La misura di quanto si puo' liberare — una sola volta, per tutti.
    // Le pagine che ne hanno bisogno leggono la stessa fotografia qui sotto.
    public static class InventarioPulizia
    {
        // Per quanto una fotografia resta buona senza rifarla.
        public static readonly TimeSpan Freschezza = TimeSpan.FromSeconds(90);
        static readonly object _serratura = new();
        /// <summary>
        /// Guarded by _serratura, together with _ultimoVivo and _dimenticata.
        /// </summary>
        static FotografiaPulizia _ultima;

        // Se la misura e' invalidata mentre gira, il risultato non si conserva.
        static long _dimenticata;
        static InventarioVivo _ultimoVivo;

        // Quanto c'e' da pulire — l'ultima misura pubblicata.
        public static long UltimoTrovatoByte { get; private set; }
        /// <summary>
        /// Negative values are clamped to zero.
        /// </summary>
        public static void PubblicaTrovato(long byteTrovati) =>
            UltimoTrovatoByte = Math.Max(0L, byteTrovati);

        // Quanto si puo' liberare: le voci che non sono in uso e che si possono pulire.
        public static long Totale(IEnumerable<VoceCategoria> voci) =>
            voci.Where(v => !v.InUso && !v.NonSiPulisce).Sum(v => v.Byte);

        // La misura per la pagina: se ce n'e' una appena fatta la si riusa, altrimenti si misura.
        public static InventarioVivo MisuraAdessoOPrendiQuellaAppenaFatta(
            CleanupService pulizia, AppCleanupService programmi, BrowserCleanupService browser, out bool riusata,
            CancellationToken ct = default, Action<string> passo = null, Action<int> quantiPassi = null,
            Action fatto = null, Action<CleanupCategory> misurata = null, bool primoPiano = true)
        {
            riusata = false;
            // On return the measurement lock is held; the finally below releases it, whichever
            // branch runs.
            AspettaIlTurno(primoPiano, ct);
            try
            {
                // Only a live inventory younger than 60 seconds is reused, and taking it clears
                // it, so two pages never share the same live categories.
                InventarioVivo fresca = PrendiLaVivaSeFresca(FreschezzaPerLaPagina);
                if (fresca != null)
                {
                    riusata = true;           // appena fatta — niente seconda misura
                    return fresca;
                }
                return Misura(pulizia, programmi, browser, ct, passo, quantiPassi, fatto, misurata, primoPiano);
            }
            finally { Monitor.Exit(_unaMisuraAllaVolta); }
        }

        // Una misura alla volta: due insieme si pesterebbero i piedi.
        static void AspettaIlTurno(bool primoPiano, CancellationToken ct)
        {
            // The lock is not reentrant across threads; the caller owns it after this returns and
            // must exit it.
            if (Monitor.TryEnter(_unaMisuraAllaVolta, 0)) return;

            // Chi e' in primo piano segnala che sta aspettando.
            if (primoPiano) DirectorySize.ComincioAdAspettare();
            try
            {
                // Polling every 200 ms lets cancellation interrupt the wait, which a plain
                // blocking enter could not.
                while (!Monitor.TryEnter(_unaMisuraAllaVolta, TimeSpan.FromMilliseconds(200)))
                    ct.ThrowIfCancellationRequested();
            }
            finally { if (primoPiano) DirectorySize.HoSmessoDiAspettare(); }
        }

        // Misura adesso, aspettando il turno.
        public static InventarioVivo MisuraAdesso(
            CleanupService pulizia, AppCleanupService programmi, BrowserCleanupService browser,
            CancellationToken ct = default, Action<string> passo = null, Action<int> quantiPassi = null,
            Action fatto = null, Action<CleanupCategory> misurata = null, bool primoPiano = false)
        {
            AspettaIlTurno(primoPiano, ct);
            try
            {
                return Misura(pulizia, programmi, browser, ct, passo, quantiPassi, fatto, misurata, primoPiano);
            }
            finally { Monitor.Exit(_unaMisuraAllaVolta); }
        }

        static InventarioVivo Misura(
            CleanupService pulizia, AppCleanupService programmi, BrowserCleanupService browser,
            CancellationToken ct, Action<string> passo, Action<int> quantiPassi,
            Action fatto, Action<CleanupCategory> misurata, bool primoPiano = false)
        {
            pulizia ??= new CleanupService();
            System.Diagnostics.Stopwatch cronometro = System.Diagnostics.Stopwatch.StartNew();
            InventarioVivo vivo = new InventarioVivo();
            FotografiaPulizia fotografia = new FotografiaPulizia { Misurata = DateTime.UtcNow };

            // Se nel frattempo qualcuno chiama Dimentica, il risultato non si conserva.
            long dimenticataAlPartire = Interlocked.Read(ref _dimenticata);

            List<CleanupCategory> sistema = pulizia.BuildCategories();

            // Quanti passi ci sono — uno per ogni categoria di sistema, piu' i due
            // giri per i programmi e per i browser.
            quantiPassi?.Invoke(sistema.Count(c => c.Group != "Browser") + 2);

            // Le categorie si misurano in parallelo, ma i passi si annunciano uno alla volta.
            object serraturaDeiPassi = new object();
            // Callers' callbacks may update UI lists that are not thread-safe; one lock serialises
            // all three callbacks.
            Action<string> passoUnoAllaVolta = passo == null ? null : (Action<string>)(n =>
            {
                lock (serraturaDeiPassi) passo(n);
            });
            Action fattoUnoAllaVolta = fatto == null ? null : (Action)(() =>
            {
                lock (serraturaDeiPassi) fatto();
            });

            // Programmi e browser si preparano intanto, in parallelo al sistema.
            Task<List<AppCleanupCategory>> bucataProgrammi = programmi == null ? null
                : Task.Run(() => programmi.BuildCategories(ct).ToList(), ct);
            Task<List<BrowserCleanupCategory>> bucataBrowser = browser == null ? null
                : Task.Run(() => browser.BuildCategories(ct).ToList(), ct);

            try
            {
                Parallel.ForEach(
                    sistema.Where(c => c.Group != "Browser"),
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = primoPiano ? DirectorySize.CartelleInsiemeInPrimoPiano : Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                        CancellationToken = ct,
                    },
                    c =>
                    {
                        // Un filo del pool si restituisce con la priorita' che aveva.
                        Thread filo = Thread.CurrentThread;
                        ThreadPriority prima = filo.Priority;
                        DirectorySize.AllaPrioritaGiusta(filo, primoPiano);
                        try
                        {
                            passoUnoAllaVolta?.Invoke(c.Name);
                            pulizia.ScanCategory(c, ct, prudente: false, primoPiano: primoPiano);
                            fattoUnoAllaVolta?.Invoke();
                            if (misurata != null) lock (serraturaDeiPassi) misurata(c);   // la pagina tiene una lista sola
                        }
                        finally { try { filo.Priority = prima; } catch { } }
                    });
            }
            catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException))
            {
                // Solo annullamenti: si rilancia come annullamento semplice.
                throw new OperationCanceledException(ct);
            }

            // Runs after the parallel scan, so totals are summed on one thread in the original
            // category order.
            foreach (CleanupCategory c in sistema)
            {
                ct.ThrowIfCancellationRequested();

                if (c.Group == "Browser")
                {
                    vivo.SistemaBrowser.Add(c);
                    continue;
                }

                vivo.Sistema.Add(c);

                // Svuotare il cestino non si annulla.
                bool svuotaDaSe = c.SpecialAction == "EmptyRecycleBin";

                // Tutto il resto conta fra i temporanei di sistema.
                if (!svuotaDaSe)
                {
                    fotografia.ByteTemporaneiDiSistema += c.SizeBytes;
                    fotografia.FileTemporaneiDiSistema += c.FileCount;
                }

                // Il cestino ha la sua colonna; le altre voci spuntate di partenza vanno
                // nei byte predefiniti.
                if (svuotaDaSe) fotografia.ByteCestino += c.SizeBytes;
                else if (c.NasceSpuntata) fotografia.BytePredefiniti += c.SizeBytes;

                fotografia.Voci.Add(new VoceCategoria
                {
                    Nome = c.Name,
                    Descrizione = c.Description,
                    Byte = c.SizeBytes,
                    File = c.FileCount,
                    Irreversibile = svuotaDaSe,    // il chip rosso
                    NelleSceltePredefinite = c.NasceSpuntata,
                    Famiglia = "sistema",
                    // Mai pulita, oppure non adesso per un motivo.
                    NonSiPulisce = c.MaiPulita || c.NonOraPerche.Length > 0,
                });
            }

            if (programmi != null)
            {
                passo?.Invoke(Loc.T("cache dei programmi", "program caches"));
                // This blocks until the background build finishes; a fault or cancellation there
                // surfaces here.
                List<AppCleanupCategory> prog = bucataProgrammi.GetAwaiter().GetResult();
                HashSet<string> apertiOra = null;   // letto al massimo una volta
                foreach (AppCleanupCategory ac in prog)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!ac.IsInstalled) continue;   // programma non trovato
                    vivo.Programmi.Add(ac);
                    // Un programma aperto non va nelle predefinite.
                    bool inUso = ac.Processi.Count > 0 &&
                                 ProgrammiAperti.Aperto(ac.Processi, apertiOra ??= ProgrammiAperti.Leggi() ?? new());
                    if (ac.IsSelected && !inUso) fotografia.BytePredefiniti += ac.SizeBytes;
                    fotografia.Voci.Add(new VoceCategoria
                    {
                        Nome = ac.AppName,
                        Descrizione = ac.Description,
                        Byte = ac.SizeBytes,
                        File = ac.FileCount,
                        NelleSceltePredefinite = ac.IsSelected,
                        Famiglia = "programmi",
                        InUso = inUso,
                    });
                }
                fatto?.Invoke();
            }

            if (browser != null)
            {
                passo?.Invoke(Loc.T("cache dei browser", "browser caches"));
                List<BrowserCleanupCategory> brw = bucataBrowser.GetAwaiter().GetResult();
                List<string> apertiAdesso = null;   // letto al massimo una volta
                foreach (BrowserCleanupCategory c in brw)
                {
                    ct.ThrowIfCancellationRequested();
                    vivo.Browser.Add(c);
                    // Di un browser aperto non si conta niente nei byte predefiniti, e la voce
                    // risulta in uso.
                    List<string> aperti = apertiAdesso ??= (browser.GetRunningBrowsers()?.ToList() ?? new());
                    bool inUso = aperti.Contains(c.BrowserName, StringComparer.OrdinalIgnoreCase);
                    if (c.IsSelected && !inUso)
                        fotografia.BytePredefiniti += c.SizeBytes;
                    // Le voci di sola cache contano anche fra i temporanei.
                    if (c.ESoloCache) fotografia.ByteTemporaneiDiSistema += c.SizeBytes;
                    fotografia.Voci.Add(new VoceCategoria
                    {
                        Nome = c.BrowserName + " - " + c.CategoryName,
                        Descrizione = c.Description,
                        Byte = c.SizeBytes,
                        NelleSceltePredefinite = c.IsSelected,
                        Famiglia = "browser",
                        InUso = inUso,
                    });
                }
                fatto?.Invoke();
            }

            fotografia.ByteTotali = Totale(fotografia.Voci);
            vivo.Fotografia = fotografia;
            lock (_serratura)
            {
                // Se nel frattempo e' stata chiamata Dimentica, il risultato non si conserva.
                if (Interlocked.Read(ref _dimenticata) == dimenticataAlPartire)
                {
                    _ultima = fotografia;
                    // Misurata in primo piano, l'inventario vivo non si tiene da parte.
                    _ultimoVivo = primoPiano ? null : vivo;
                }
            }
            Log.Info("pulizia", $"misura di quanto si puo' liberare: {cronometro.ElapsedMilliseconds} ms");
            return vivo;
        }

        // La fotografia di quanto si puo' liberare: quella recente se c'e', altrimenti una nuova.
        // Se una misura sta gia' girando, si aspetta quella.
        public static FotografiaPulizia Fotografia(
            CleanupService pulizia = null, AppCleanupService programmi = null, BrowserCleanupService browser = null,
            CancellationToken ct = default)
        {
            // Fast path without the measurement lock; cached snapshots are served for up to 90
            // seconds.
            lock (_serratura) if (_ultima != null && _ultima.Eta < Freschezza) return _ultima;

            // Se sta già girando, aspettiamo la sua — non la facciamo due volte.
            while (!Monitor.TryEnter(_unaMisuraAllaVolta, TimeSpan.FromMilliseconds(200)))
                ct.ThrowIfCancellationRequested();
            try
            {
                // Checked again under the lock, because a measurement that finished while we
                // waited may have filled the cache.
                lock (_serratura) if (_ultima != null && _ultima.Eta < Freschezza) return _ultima;
                // Monitor is reentrant on the same thread, so MisuraAdesso can take the lock again
                // here; both exits balance.
                return MisuraAdesso(pulizia ?? new CleanupService(),
                    programmi ?? new AppCleanupService(), browser ?? new BrowserCleanupService(), ct).Fotografia;
            }
            finally { Monitor.Exit(_unaMisuraAllaVolta); }
        }

        // L'inventario vivo, solo se e' abbastanza recente; chi lo prende lo consuma.
        internal static InventarioVivo PrendiLaVivaSeFresca(TimeSpan freschezza)
        {
            lock (_serratura)
            {
                // Age at or above the limit counts as stale.
                if (_ultimoVivo?.Fotografia == null || _ultimoVivo.Fotografia.Eta >= freschezza) return null;
                InventarioVivo dalla = _ultimoVivo;
                _ultimoVivo = null;                    // consumata
                return dalla;
            }
        }

        // Mette da parte un inventario gia' pronto, con la sua fotografia.
        internal static void MettiInCassaPerProva(InventarioVivo vivo)
        {
            lock (_serratura)
            {
                _ultimoVivo = vivo;
                // A null inventory clears both cached values.
                _ultima = vivo?.Fotografia;
            }
        }

        // Butta la misura tenuta da parte: la prossima richiesta ne fa una nuova.
        public static void Dimentica()
        {
            lock (_serratura)
            {
                _ultima = null;
                _ultimoVivo = null;
                // Incremented under _serratura while Misura reads it with Interlocked.Read; the
                // end comparison is also done under _serratura.
                _dimenticata++;      // chi sta misurando ora non conserva il suo risultato
            }
        }

        // La fotografia recente (senza lanciarne una nuova), se c'e'.
        public static FotografiaPulizia SePronta()
        {
            lock (_serratura)
                return _ultima != null && _ultima.Eta < Freschezza ? _ultima : null;
        }

        // Il riepilogo della misura, coi totali gia' sommati.
        public sealed class FotografiaPulizia
        {
            public long ByteTotali { get; set; }
            public long BytePredefiniti { get; set; }
            public long ByteCestino { get; set; }
            public long ByteTemporaneiDiSistema { get; set; }
            public int FileTemporaneiDiSistema { get; set; }
            public DateTime Misurata { get; set; }              // quando — per non servire una vecchia
            public List<VoceCategoria> Voci { get; set; } = new();
            /// <summary>
            /// Measured in UTC, so a clock change to or from daylight saving does not alter the
            /// age.
            /// </summary>
            public TimeSpan Eta => DateTime.UtcNow - Misurata;
        }

        // Le categorie misurate, vive, per la pagina di pulizia.
        public sealed class InventarioVivo
        {
            public List<CleanupCategory> Sistema { get; set; } = new();
            public List<CleanupCategory> SistemaBrowser { get; set; } = new();
            public List<AppCleanupCategory> Programmi { get; set; } = new();
            public List<BrowserCleanupCategory> Browser { get; set; } = new();
            public FotografiaPulizia Fotografia { get; set; }
        }
        static readonly object _unaMisuraAllaVolta = new object();   // una misura di quanto si libera alla volta, al massimo
        public static readonly TimeSpan FreschezzaPerLaPagina = TimeSpan.FromSeconds(60);

    }
}
