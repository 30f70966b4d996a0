using System.IO;
using System.Text.Json;
using BraleTra.Services.Risoluzioni;
using BraleTra.Services.Recupero;

namespace BraleTra.Services;

/// <summary>Fatto salvato: se lo stesso problema ritorna più avanti BraleTra propone il gradino dopo,
/// non lo stesso pulsante.</summary>
public sealed class AzioneFatta
{
    public string Chiave { get; set; } = "";
    public DateTime Quando { get; set; }
    public int Gradino { get; set; }
    /// <summary>I byte da pulire alla prima misura presa dopo l'azione.</summary>
    public long? Riferimento { get; set; }
    /// <summary>Com'era la pagina quando l'azione è stata fatta: bene, o da sistemare.</summary>
    public bool EraDaSistemare { get; set; }
    public string Variante { get; set; } = "";
    public bool StatoPreso { get; set; }
}

public sealed record PassoSuccessivo(string Frase, string Breve, string Azione, Type Pagina);

/// <summary>Le misure con cui il catalogo riscrive la frase. Tutte nullabili: se non si conoscono i byte,
/// la frase non cita i byte.</summary>
public sealed class MisureDelleAzioni
{
    public long? ByteDaPulire;
    public long? ByteLiberi;
    public long? VirtualiByte;
}

/// <summary>Azioni già fatte su questo computer, salvate nella cartella dei dati del programma.</summary>
public sealed class AzioniFatte(string file)
{
    /// <summary>
    /// Raised after Segna saves, and, when Applica brings an action back to the top, from a
    /// thread-pool thread; handlers must not assume the UI thread.
    /// </summary>
    public static event Action? Cambiato;
    /// <summary>Quando l'accumulo sale di una soglia dopo un'azione, il computer sta producendo di nuovo:
    /// non è buona fede ripetere lo stesso consiglio e torna in cima.</summary>
    public const long SogliaRiaccumulo = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// The instance is rebuilt whenever the folder changes, so switching between the guided test
    /// and the real data folder never mixes their notebooks.
    /// </summary>
    public static AzioniFatte Correnti
    {
        get
        {
            // Nella prova guidata le azioni fatte devono essere quelle della prova, non quelle vere.
            string cartella = AccessoAiDischi.SottoProveAutomatiche
                ? Path.Combine(Path.GetTempPath(), "tf-azioni-fatte-" + Environment.ProcessId)
                : BraleTra.Helpers.PortablePaths.DataDir;
            // The lock makes check-and-replace atomic: two threads asking at once get the same
            // instance, not two that would overwrite each other's file.
            lock (_serraturaCorrenti)
            {
                if (_correnti is null || _cartellaCorrenti != cartella)
                {
                    _correnti = new AzioniFatte(Path.Combine(cartella, "azioni-fatte.json"));
                    _cartellaCorrenti = cartella;
                }
                return _correnti;
            }
        }
    }
    private static AzioniFatte? _correnti;
    private static string? _cartellaCorrenti;
    private static readonly object _serraturaCorrenti = new();
    private readonly string _file = file;
    private readonly object _lock = new();
    private Stato? _stato;
    /// <summary>
    /// Virtual disks are mentioned in the sentence only from 5 GB upward (5 × 1024³ = 5,368,709,120
    /// bytes).
    /// </summary>
    public const long SogliaVirtualiDaNominare = 5L * 1024 * 1024 * 1024;

    /// <summary>
    /// Loads the file lazily once and keeps it in memory; a missing file gives an empty notebook.
    /// </summary>
    private Stato Corrente()
    {
        lock (_lock)
        {
            if (_stato != null) return _stato;
            try
            {
                // A JSON "null" deserializes to null and falls back to an empty state too.
                _stato = !File.Exists(_file)
                    ? new Stato()
                    : JsonSerializer.Deserialize<Stato>(File.ReadAllText(_file)) ?? new Stato();
                _stato.Azioni ??= [];
                // Entries without a key are dropped on load, so every lookup by key can rely on
                // Chiave being set.
                _stato.Azioni.RemoveAll(a => a is null || string.IsNullOrWhiteSpace(a.Chiave));
            }
            catch { _stato = new Stato(); }
            return _stato;
        }
    }

    private void Salva()
    {
        // Always called under _lock, so the serialized list cannot change while it is written.
        try { BraleTra.Helpers.CodaSuDisco.ScriviTesto(_file, JsonSerializer.Serialize(Corrente(), new JsonSerializerOptions { WriteIndented = true }), false); }
        catch { /* secondo piano: se non si salva, pazienza */ }
    }

    /// <summary>Il ricordo di un'azione, per chi deve distinguere quella dalle altre.</summary>
    public AzioneFatta? Di(string chiave) { lock (_lock) return Corrente().Azioni.FirstOrDefault(a => a.Chiave == chiave); }

    /// <summary>
    /// Only the highest rung is kept: marking rung 1 after rung 2 does not go back, but it still
    /// resets the reference and the timestamp.
    /// </summary>
    public void Segna(string chiave, int gradino, DateTime adesso, CosaDaGuardare cosa = null)
    {
        // An empty key or a rung of zero or less is ignored, so nothing meaningless is saved.
        if (string.IsNullOrWhiteSpace(chiave) || gradino <= 0) return;
        lock (_lock)
        {
            AzioneFatta? a = Corrente().Azioni.FirstOrDefault(x => x.Chiave == chiave);
            if (a is null) Corrente().Azioni.Add(a = new AzioneFatta { Chiave = chiave });
            a.Quando = adesso;
            if (gradino > a.Gradino) a.Gradino = gradino;
            // The reference is cleared so the next measurement after this action becomes the new
            // starting point for the re-accumulation check.
            a.Riferimento = null;
            // Without a CosaDaGuardare the page state is unknown; the first later comparison in
            // Peggiorata will take it.
            a.StatoPreso = cosa is not null;
            if (cosa is not null)
            {
                a.EraDaSistemare = cosa.DaSistemare;
                a.Variante = cosa.Variante ?? "";
            }
            Salva();
        }
        // Logging and the event happen outside the lock, so a handler that calls back into this
        // class cannot deadlock.
        BraleTra.Services.Log.Info("azioni", $"fatta: {chiave} (gradino {gradino})");
        try { Cambiato?.Invoke(); } catch { /* chi ascolta non deve mettere in crisi chi scrive */ }
    }

    private static bool _ascoltaLeCure;

    /// <summary>Si iscrive una sola volta agli esiti delle cure: ogni cura riuscita, che non sia un annullo
    /// né una rimisura, segna come fatte le chiavi del quaderno che la riguardano.</summary>
    public static void AscoltaLeCure(Func<string, IReadOnlyList<string>> tesserePerCura)
    {
        lock (_serraturaCorrenti)
        {
            // The flag is checked and set under the lock, so the handler is attached only once
            // even with concurrent calls.
            if (_ascoltaLeCure) return;
            _ascoltaLeCure = true;
        }
        CureEventi.Eseguita += cura =>
        {
            // Failed cures, undos and re-measurements do not count as a step the user took.
            if (cura is null || !cura.Riuscita || cura.Annullo) return;
            if (AggiornamentoDopoCura.ERimisura(cura.Chiave)) return;
            foreach (string chiave in ChiaviDellaCura(cura.Chiave, tesserePerCura))
                Correnti.Segna(chiave, gradino: 1, DateTime.Now);
        };
    }

    /// <summary>Le chiavi del quaderno toccate da una cura: le sue tessere e l'area della sua famiglia.</summary>
    internal static List<string> ChiaviDellaCura(string chiaveCura, Func<string, IReadOnlyList<string>> tesserePerCura)
    {
        List<string> chiavi = [];
        // A null delegate or a null result means no cards, only the family area.
        IReadOnlyList<string> tessere = tesserePerCura?.Invoke(chiaveCura) ?? Array.Empty<string>();
        foreach (string tessera in tessere)
            chiavi.Add("guai:" + tessera);
        // Families not listed here add no area key; "avvio" and "lentezza" share the same area.
        switch (AggiornamentoDopoCura.FamigliaDi(chiaveCura))
        {
            case "avvio":
            case "lentezza":
                chiavi.Add("area:avvio");
                break;
            case "spazio":
                chiavi.Add("area:spazio");
                break;
            case "windows-update":
                chiavi.Add("aggiornamenti");
                break;
        }
        return chiavi;
    }

    /// <summary>L'azione resta come è stata scelta: cliccarla da capo mostra il gradino dopo (v. GiaFatta).</summary>
    public void SegnaIlPassoMostrato(CosaDaGuardare cosa, DateTime adesso)
    {
        if (cosa is null) return;
        AzioneFatta? gia = Di(cosa.Chiave);
        // Each time the step is shown the rung goes up by one: never done → 1, rung 1 → 2.
        Segna(cosa.Chiave, gradino: (gia?.Gradino ?? 0) + 1, adesso, cosa);
    }

    /// <summary>Toglie un'azione dal quaderno.</summary>
    public void Dimentica(string chiave)
    {
        lock (_lock)
        {
            // Nothing is saved when the key was not there.
            if (Corrente().Azioni.RemoveAll(a => a.Chiave == chiave) == 0) return;
            Salva();
        }
    }

    /// <summary>Riscrive la lista secondo le azioni già fatte. <c>contoCompleto</c> dice che la lista è tutta,
    /// e così i pareri vecchi di controlli che non ci sono più vengono tolti.</summary>
    public (List<(CosaDaGuardare Cosa, object Suggerimento)> Pezzi, List<CosaDaGuardare> Informazioni) Applica(
        IEnumerable<(CosaDaGuardare Cosa, object Suggerimento)>? lista, MisureDelleAzioni misure, bool contoCompleto)
    {
        List<(CosaDaGuardare Cosa, object Suggerimento)> pezzi = [];
        List<CosaDaGuardare> informazioni = [];
        HashSet<string> presenti = new(StringComparer.Ordinal);
        bool cambiato = false, daPortareInCima = false;
        lock (_lock)
        {
            foreach ((CosaDaGuardare cosa, object suggerimento) in lista ?? Enumerable.Empty<(CosaDaGuardare, object)>())
            {
                if (cosa is null) continue;
                presenti.Add(cosa.Chiave);
                // At most one entry per key: Segna only adds one when none exists.
                AzioneFatta? gia = Corrente().Azioni.FirstOrDefault(a => a.Chiave == cosa.Chiave);
                if (gia is null)
                {
                    var prossimo = PassoSenzaPulizia(cosa.Chiave, misure);
                    // For "guai" entries the original sentence is kept and only the short text
                    // changes.
                    pezzi.Add(prossimo is null ? (cosa, suggerimento)
                        : (cosa with { Frase = cosa.Fonte == "guai" ? cosa.Frase : prossimo.Frase,
                                       Breve = prossimo.Breve, PassoDopo = prossimo }, suggerimento));
                    continue;
                }
                // Peggiorata may fill in state or the reference and set cambiato, so the list is
                // saved even when nothing is removed.
                if (Peggiorata(gia, cosa, misure, ref cambiato))
                {
                    // Il computer dice che è tornato peggio, o non ha smesso di rifare: lo stesso consiglio,
                    // non il gradino dopo.
                    Corrente().Azioni.Remove(gia);
                    cambiato = daPortareInCima = true;
                    BraleTra.Services.Log.Info("azioni", $"peggiorata dopo l'azione, torna in cima: {cosa.Chiave}");
                    pezzi.Add((cosa, suggerimento));
                    continue;
                }
                // With no next step the item moves to the information list instead of the pieces.
                var dopo = PassoDopo(cosa.Chiave, gia.Gradino, misure);
                bool informazione = cosa.Fonte == "guai";
                if (dopo is not null)
                    pezzi.Add((cosa with { Frase = informazione ? cosa.Frase : dopo.Frase, Breve = dopo.Breve, PassoDopo = dopo, GradinoFatto = gia.Gradino }, suggerimento));
                else
                {
                    string frase = FraseInformazione(cosa.Chiave, misure);
                    informazioni.Add(cosa with { Frase = informazione ? cosa.Frase : frase, Breve = frase, Informazione = true, GradinoFatto = gia.Gradino });
                }
            }
            // Solo col catalogo intero: una lista parziale non sa ancora cosa entrerebbe, e toglierebbe
            // dal quaderno azioni ancora valide.
            if (contoCompleto) cambiato |= Corrente().Azioni.RemoveAll(a => !presenti.Contains(a.Chiave)) > 0;
            // Saves once at the end of the pass, not once per item.
            if (cambiato) Salva();
        }
        if (daPortareInCima)
            // Si avvisa chi ascolta fuori dalla serratura, su un altro filo.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Cambiato?.Invoke(); } catch { }
            });
        return (pezzi, informazioni);
    }

    public bool GiaFatta(string chiave, MisureDelleAzioni misure,
                         out PassoSuccessivo? dopo, out bool informazione)
    {
        dopo = null;
        informazione = false;
        lock (_lock)
        {
            AzioneFatta? g = Corrente().Azioni.FirstOrDefault(a => a.Chiave == chiave);
            // An action never done can still have a step right away (little space, little to
            // clean).
            if (g is null)
            {
                dopo = PassoSenzaPulizia(chiave, misure);
                return dopo is not null;
            }
            // Salite di nuovo di 2 GB nel solo contatore che questa azione toglie: il computer produce
            // da capo quello che aveva appena pulito.
            if (RiaccumuloOltreSoglia(g, misure)) return false;
            dopo = PassoDopo(chiave, g.Gradino, misure);
            informazione = dopo is null;
            return true;
        }
    }

    /// <summary>Aree che un'azione fatta ha portato in fondo: nessun gradino dopo e nessun riaccumulo.</summary>
    public HashSet<string> AreeSoloInformazione(MisureDelleAzioni misure)
    {
        HashSet<string> s = new(StringComparer.Ordinal);
        lock (_lock)
            foreach (var a in Corrente().Azioni)
                if (a.Chiave.StartsWith("area:", StringComparison.Ordinal) &&
                    !RiaccumuloOltreSoglia(a, misure) && PassoDopo(a.Chiave, a.Gradino, misure) is null)
                    s.Add(a.Chiave["area:".Length..]);
        return s;
    }

    private static bool Peggiorata(AzioneFatta a, CosaDaGuardare cosa, MisureDelleAzioni misure, ref bool cambiato)
    {
        // Azioni ante-versione non hanno lo stato: il primo confronto lo prende per buono.
        if (!a.StatoPreso)
        {
            a.EraDaSistemare = cosa.DaSistemare;
            a.Variante = cosa.Variante ?? "";
            a.StatoPreso = true;
            cambiato = true;
        }
        else if (cosa.DaSistemare && !a.EraDaSistemare) return true;
        // A changed variant means a different problem; an empty variant on either side is not
        // compared.
        if (!string.IsNullOrEmpty(a.Variante) && !string.IsNullOrEmpty(cosa.Variante) && a.Variante != cosa.Variante)
            return true;
        // Si ricontrolla sempre sullo stesso contatore: il primo riferimento per i byte da pulire
        // (vedi RiaccumuloOltreSoglia).
        if (UsaIlRiaccumulo(a.Chiave))
            if (misure?.ByteDaPulire is { } oraDaPulire)
            {
                // The first measurement after the action becomes the reference and is never worse.
                if (a.Riferimento is null) { a.Riferimento = oraDaPulire; cambiato = true; return false; }
                // Example: reference 1 GB, now 3.5 GB → 2.5 GB ≥ 2 GB, so the action counts as
                // worse.
                return oraDaPulire - a.Riferimento.Value >= SogliaRiaccumulo;
            }
        return false;
    }

    /// <summary>Il computer continua a produrre la stessa roba. Si ricontrolla sempre sullo stesso
    /// "dove si è fermata": il primo riferimento per i byte da pulire.
    /// Confrontare con "la misura fatta l'ultima volta" passava il limite un colpo alla volta e
    /// non scattava mai.</summary>
    private static bool RiaccumuloOltreSoglia(AzioneFatta a, MisureDelleAzioni misure)
    {
        // It checks only once a reference exists; before the first measurement after the action it
        // never fires.
        if (UsaIlRiaccumulo(a.Chiave) &&
            a.Riferimento is { } riferimento && misure?.ByteDaPulire is { } oraDaPulire)
            return oraDaPulire - riferimento >= SogliaRiaccumulo;
        return false;
    }

    private static bool UsaIlRiaccumulo(string chiave)
        => chiave is "area:spazio" or "area:pulizia";

    /// <summary>Spazio poco ma pulizia che toglierebbe meno della soglia: si propone subito di guardare
    /// cosa occupa spazio.</summary>
    public static PassoSuccessivo? PassoSenzaPulizia(string chiave, MisureDelleAzioni misure)
    {
        // Applies only to space, and only when the cleanup would remove under 2 GB: for example,
        // 800 MB can be cleaned → files step at once.
        if (chiave == "area:spazio" &&
            misure?.ByteDaPulire is { } daPulire && daPulire < SogliaRiaccumulo)
        {
            long byteDaPulire = daPulire;
            // PassoDopo with rung 1 for "area:spazio" always gives a step, so the "!" holds here.
            PassoSuccessivo? dopo = PassoDopo(chiave, 1, misure);
            // A negative value is shown as zero.
            string quanto = CleanupService.FormatBytes(Math.Max(0, byteDaPulire));
            return new PassoSuccessivo(
                Helpers.Loc.T("La pulizia toglierebbe solo {0}.", "Cleanup would remove only {0}.", quanto) + FraseDischiVirtuali(misure) +
                " " + Helpers.Loc.T("Guarda cosa occupa spazio: i file e le cartelle più grandi.", "See what is taking up space: the largest files and folders."),
                Helpers.Loc.T("Guarda cosa occupa spazio", "See what takes up space"),
                dopo!.Azione, dopo.Pagina);
        }
        return null;
    }

    /// <summary>Una frase sui dischi virtuali, solo se occupano almeno la soglia da nominare.</summary>
    internal static string FraseDischiVirtuali(MisureDelleAzioni? misure)
        => misure?.VirtualiByte is { } vb && vb >= SogliaVirtualiDaNominare
            ? " " + Helpers.Loc.T("Le macchine virtuali occupano {0}.", "Virtual machines take up {0}.", CleanupService.FormatBytes(vb))
            : "";

    /// <summary>Una chiave che la misura sa verificare da sé: backup, protezione e le aree verificate.</summary>
    public static bool SiVerificaConLaMisura(string chiave)
        => chiave is "backup" or "protezione" ||
           (chiave is not null && chiave.StartsWith("area:", StringComparison.Ordinal) &&
            PunteggioNuoviControlli.AreeVerificateDallaMisura.Contains(chiave["area:".Length..]));

    /// <summary>Il dopo vero di un'azione. Quando non c'è niente di meglio resta null: si torna al parere
    /// di partenza.</summary>
    public static PassoSuccessivo? PassoDopo(string chiave, int fatte, MisureDelleAzioni misure)
    {
        string? liberi = misure?.ByteLiberi is { } b ? CleanupService.FormatBytes(b) : null;
        // A null key is treated as empty and ends in null.
        chiave ??= "";
        if (chiave == "area:spazio")
        {
            string dischiVirtuali = FraseDischiVirtuali(misure);
            // Space has only one next step: from rung 2 onward it becomes information.
            return fatte == 1
                ? new PassoSuccessivo((liberi is null ? Helpers.Loc.T("Pulizia fatta, ma lo spazio resta poco.", "Cleanup done, but space is still low.")
                                                       : Helpers.Loc.T("Pulizia fatta, ancora {0} liberi.", "Cleanup done, still {0} free.", liberi)) + dischiVirtuali +
                    " " + Helpers.Loc.T("Guarda cosa occupa spazio: BraleTra mostra i file e le cartelle più grandi, con la dimensione.", "See what is taking up space: BraleTra shows the largest files and folders, with their size."),
                    Helpers.Loc.T("Guarda cosa occupa spazio", "See what takes up space"),
                    Helpers.Loc.T("Guarda i file più grandi", "Look at the largest files"), typeof(BraleTra.Views.SpaceAnalyzerPage))
                : null;
        }
        if (chiave == "backup" && fatte == 1)
            return new PassoSuccessivo(Helpers.Loc.T("Il backup è stato fatto ma il problema resta: nella pagina del backup c'è il motivo, riga per riga.", "The backup was run but the problem remains: the backup page shows the reason, line by line."),
                Helpers.Loc.T("Backup fatto, il problema resta: guarda il motivo", "Backup run, problem remains: see the reason"),
                Helpers.Loc.T("Guarda il motivo", "See the reason"), typeof(BraleTra.Views.BackupPage));
        if (chiave == "punti" && fatte == 1)
        {
            // Il perché c'è, non "vedi la pagina".
            string perche = Services.RestorePointService.UltimoPercheNonCreato;
            return new PassoSuccessivo(perche.Length > 0
                    ? Helpers.Loc.T("Il punto di ripristino non si è creato. {0}", "The restore point was not created. {0}", perche)
                    : Helpers.Loc.T("Il punto di ripristino non si è creato: il motivo è nella pagina Punti di ripristino.", "The restore point was not created: the reason is on the Restore points page."),
                Helpers.Loc.T("Punto non creato: guarda il motivo", "Point not created: see the reason"),
                Helpers.Loc.T("Vedi i punti di ripristino", "See the restore points"), typeof(BraleTra.Views.RestorePointPage));
        }
        if (chiave == "aggiornamenti" && fatte == 1)
            return new PassoSuccessivo(Helpers.Loc.T("L'installazione è partita ma gli aggiornamenti restano: Problemi e soluzioni guarda cosa li blocca.", "Installation started but the updates remain: Problems and solutions looks at what blocks them."),
                Helpers.Loc.T("Aggiornamenti ancora in attesa: guarda cosa li blocca", "Updates still pending: see what blocks them"),
                Helpers.Loc.T("Vedi Problemi e soluzioni", "See Problems and solutions"), typeof(BraleTra.Views.RiparazioniPage));
        // Protection has a step at every rung, so it never ends up as information only.
        if (chiave == "protezione")
            return new PassoSuccessivo(Helpers.Loc.T("Sicurezza di Windows è stata aperta, ma l'antivirus risulta ancora spento: accendi la Protezione in tempo reale.", "Windows Security was opened, but the antivirus is still off: turn on Real-time protection."),
                Helpers.Loc.T("Antivirus ancora spento: accendi la Protezione in tempo reale", "Antivirus still off: turn on Real-time protection"),
                Helpers.Loc.T("Come si accende", "How to turn it on"), typeof(BraleTra.Views.GuidePage));
        if (chiave.StartsWith("guai:", StringComparison.Ordinal) && fatte == 1)
            return new PassoSuccessivo(Helpers.Loc.T("La riparazione è stata fatta ma il problema resta: la guida di quest'area spiega i passi a mano.", "The fix was applied but the problem remains: the guide for this area explains the manual steps."),
                Helpers.Loc.T("Riparazione fatta, il problema resta: segui la guida", "Fix applied, problem remains: follow the guide"),
                Helpers.Loc.T("Apri le guide", "Open the guides"), typeof(BraleTra.Views.GuidePage));
        if (chiave == "area:disco" && fatte == 1)
            return new PassoSuccessivo(Helpers.Loc.T("Il disco resta da controllare: la cosa che conta adesso è avere un backup recente dei tuoi file.", "The drive still needs checking: what matters now is a recent backup of your files."),
                Helpers.Loc.T("Disco da controllare: fai un backup", "Drive needs checking: make a backup"),
                Helpers.Loc.T("Fai il backup", "Run the backup"), typeof(BraleTra.Views.BackupPage));
        // Una chiave che la misura sa verificare: segnata come fatta, ma conta solo quando la misura
        // la vede risolta.
        if (SiVerificaConLaMisura(chiave) && fatte >= 1)
        {
            Type pagina = chiave == "backup" ? typeof(BraleTra.Views.BackupPage)
                : DaFare.DellArea(chiave["area:".Length..]).Pagina ?? typeof(BraleTra.Views.DiagnosticPage);
            return new PassoSuccessivo(Helpers.Loc.T("Segnato come fatto, ma la misura vede ancora il problema: conta quando risulta risolto. Dopo averlo sistemato, “Ricontrolla”.", "Marked as done, but the measurement still sees the problem: it counts once it's resolved. After fixing it, “Re-check”."),
                Helpers.Loc.T("Ancora da risolvere secondo la misura", "Still to be resolved according to the measurement"),
                Helpers.Loc.T("Apri e controlla", "Open and check"), pagina);
        }
        if (chiave == "area:avvio" && fatte == 1)
            return new PassoSuccessivo(Helpers.Loc.T("L'avvio è stato alleggerito ma l'accensione resta lenta: Problemi e soluzioni guarda il resto.", "Startup was lightened but the computer still starts slowly: Problems and solutions looks at the rest."),
                Helpers.Loc.T("Accensione ancora lenta: guarda Problemi e soluzioni", "Still starts slowly: see Problems and solutions"),
                Helpers.Loc.T("Vedi Problemi e soluzioni", "See Problems and solutions"), typeof(BraleTra.Views.RiparazioniPage));
        return null;
    }

    /// <summary>Frase di chi è già arrivato in fondo: invece di "fatto", dice lo stato attuale della misura.</summary>
    public static string FraseInformazione(string chiave, MisureDelleAzioni? misure)
    {
        string? liberi = misure?.ByteLiberi is { } b ? CleanupService.FormatBytes(b) : null;
        // Unlisted keys get the generic sentence.
        return (chiave ?? "") switch
        {
            "area:spazio" => (liberi is null
                ? Helpers.Loc.T("Spazio ancora poco: pulizia e file grandi sono già stati guardati.", "Disk space still low: cleanup and large files were already checked.")
                : Helpers.Loc.T("Spazio ancora poco ({0} liberi): pulizia e file grandi sono già stati guardati.", "Disk space still low ({0} free): cleanup and large files were already checked.", liberi)) + FraseDischiVirtuali(misure) +
                " " + Helpers.Loc.T("Restano due strade: spostare dei file altrove o montare un disco più grande.", "Two options remain: move some files elsewhere or install a larger drive."),
            "area:pulizia" =>
                Helpers.Loc.T("Pulizia fatta: i file che restano sono in uso o recenti, si tolgono più avanti.", "Cleanup done: the remaining files are in use or recent, and can be removed later."),
            "area:temperatura" =>
                Helpers.Loc.T("Il processore scalda ancora: da qui non si può fare di più. Conviene pulire le prese d'aria.", "The processor still runs hot: nothing more can be done from here. Cleaning the air vents helps."),
            "area:errori" =>
                Helpers.Loc.T("Gli errori di Windows sono stati guardati: restano nel registro, senza altro da fare da qui.", "Windows errors were checked: they stay in the log, with nothing more to do from here."),
            _ => Helpers.Loc.T("Già guardato: da qui non c'è altro da fare.", "Already checked: nothing more to do from here."),
        };
    }

    /// <summary>
    /// Wrapper for the JSON file: the root object holds the list of actions.
    /// </summary>
    private sealed class Stato { public List<AzioneFatta> Azioni { get; set; } = []; }
}
