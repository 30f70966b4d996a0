using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Come va la fase appena iniziata dell'immagine (DISM /Capture-Image).
/// </summary>
public enum FaseImmagine
{
    /// <summary>Windows sta preparando lo snapshot dei dischi (VSS).</summary>
    Preparazione,
    /// <summary>Sta copiando i dati: l'unica fase in cui la percentuale segue i byte.</summary>
    Copia,
    /// <summary>I dati ci sono: sta chiudendo l'immagine, scrive il catalogo e smonta.</summary>
    Chiusura,
    /// <summary>La chiusura sta durando così tanto che vale la pena segnalarlo senza allarmare.</summary>
    ChiusuraLunga
}

/// <summary>
/// Il racconto dell'immagine: quale fase è iniziata, quanto dura e a che punto è la barra.
/// </summary>
public sealed class FasiDellImmagine
{
    // Tre minuti senza righe durante la copia: DISM sta chiudendo l'immagine.
    private static readonly TimeSpan SilenzioCheVuolDireChiusura = TimeSpan.FromMinutes(3);

    // Oltre questa durata la chiusura si racconta come lunga.
    private static readonly TimeSpan ChiusuraChePreoccupa = TimeSpan.FromMinutes(45);

    private readonly DateTime _inizio;
    private DateTime _ultimaRiga;
    private DateTime _iniziofase;

    private int _barra;
    private int _baseDelPasso;
    /// <summary>
    /// Starts at -1 so the first heartbeat in a phase always reports, even at minute 0.
    /// </summary>
    private int _minutiDetti = -1;

    // Quanto pesa (in MB) ogni volume, in ordine: il totale della barra si tira fuori da qui.
    // Vuoto finché DISM non dichiara le dimensioni.
    private double[] _dimensioni = Array.Empty<double>();

    // Chi sta copiando adesso: è così che DISM dice «sto passando al volume dopo».
    private string _volume = "";

    /// <summary>
    /// All three clocks start at the same instant, so the first phase and the silence timer count
    /// from construction.
    /// </summary>
    public FasiDellImmagine(DateTime ora)
    {
        _inizio = ora;
        _ultimaRiga = ora;
        _iniziofase = ora;
    }

    /// <summary>La fase in cui siamo adesso.</summary>
    public FaseImmagine Fase { get; private set; }

    /// <summary>Quanto la DISM dice del passo corrente (0-100).</summary>
    public int Percentuale { get; private set; }

    /// <summary>
    /// Destinazione di rete: cambia il testo della chiusura.
    /// </summary>
    public bool DestinazioneDiRete { get; set; }

    /// <summary>La percentuale della barra: 0 in preparazione, poi tra 1 e 99.</summary>
    public int PerLaBarra => Fase != FaseImmagine.Preparazione ? Math.Min(Math.Max(_barra, 1), 99) : 0;

    /// <summary>
    /// Su quale passo del wim multi-file siamo adesso. Il contatore si alza quando DISM passa a un
    /// altro volume con un percento più basso di quello di prima.
    /// </summary>
    public int Passo { get; private set; }

    /// <summary>
    /// Zero until DISM declares the sizes; then one step per declared volume.
    /// </summary>
    public int PassiTotali { get => _dimensioni.Length; }

    internal static double[] DimensioniDeiVolumi(string riga)
    {
        // Mai la riga del percento: ogni misura tra parentesi è un volume, in ordine.
        if (string.IsNullOrWhiteSpace(riga) || riga.IndexOf('%') >= 0) return Array.Empty<double>();

        // Accepts dot or comma decimals, for example "(1,5 GB)" becomes 1.5 GB.
        var misure = Regex.Matches(riga, @"\((\d+(?:[.,]\d+)?)\s*(KB|MB|GB|TB)\)", RegexOptions.IgnoreCase);
        var mb = new double[misure.Count];
        for (int i = 0; i < misure.Count; i++)
        {
            double n = double.Parse(misure[i].Groups[1].Value.Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture);
            string unita = misure[i].Groups[2].Value.ToUpperInvariant();
            // Binary units: 1.5 GB is 1536 MB, 2048 KB is 2 MB, and no unit other than KB, GB or
            // TB passes the regex except MB.
            mb[i] = unita == "KB" ? n / 1024.0 : unita == "GB" ? n * 1024.0 : unita == "TB" ? n * 1024.0 * 1024.0 : n;
        }
        return mb;
    }

    /// <summary>
    /// La barra non la muove la percentuale: la muovono i MB riusciti. La percentuale di DISM
    /// ricomincia a ogni volume, quindi ogni volume vale per quello che pesa. Senza dimensioni
    /// note, il passo si riscala sul resto della barra. La barra non torna mai indietro.
    /// </summary>
    void RicalcolaLaBarra()
    {
        // Without sizes the step is rescaled onto what is left: base 40 at 50% gives 40 + 60 * 50
        // / 100 = 70.
        int calcolata;
        double totale = 0;
        foreach (var mb in _dimensioni) totale += mb;

        // Weighted by size, for example volumes of 100 and 300 MB, step 2 at 50%: (100 + 150) *
        // 100 / 400 = 62.
        if (Passo >= 1 && Passo <= _dimensioni.Length && totale > 0)
        {
            double gia = 0;
            for (int i = 0; i < Passo - 1; i++) gia += _dimensioni[i];
            calcolata = (int)((gia + _dimensioni[Passo - 1] * Percentuale / 100.0) * 100.0 / totale);
        }
        else
        {
            // Nessun volume nominato: rimane l'andamento del passo, riscalato sul resto della barra.
            calcolata = _baseDelPasso + (100 - _baseDelPasso) * Percentuale / 100;
        }
        // The bar never moves back and never reaches 100 here; PerLaBarra also keeps it at 1 or
        // above once copying starts.
        _barra = Math.Max(_barra, Math.Min(calcolata, 99));
    }

    /// <summary>Una riga di DISM: true se il racconto o la barra vanno aggiornati.</summary>
    public bool Riga(string riga, DateTime ora)
    {
        _ultimaRiga = ora;
        if (string.IsNullOrWhiteSpace(riga)) return false;

        // Sizes are taken only once, before the first percent line; later size lines are treated
        // as ordinary lines.
        if (Passo == 0 && _dimensioni.Length == 0)
        {
            var misure = DimensioniDeiVolumi(riga);
            if (misure.Length > 0)
            {
                _dimensioni = misure;
                // A size line moves nothing on screen, so it reports no update.
                return false;
            }
        }

        int percento = BackupService.ExtractPercent(riga);
        // Percentages outside 0-100 are ignored without changing state.
        if (percento < 0 || percento > 100) return false;

        var volume = VolumeDellaRiga(riga);
        // The first percent line only records the volume; a change needs a previous volume to
        // compare with.
        bool cambioDiVolume = _volume.Length > 0 && volume.Length > 0
                              && !string.Equals(volume, _volume, StringComparison.OrdinalIgnoreCase);
        if (volume.Length > 0) _volume = volume;
        if (Passo == 0) Passo = 1;

        // A new step needs both a different volume text and a lower percent, for example 98% on
        // one volume then 3% on the next.
        if (cambioDiVolume && percento < Percentuale)
        {
            Passo++;
            _baseDelPasso = _barra;
            Percentuale = percento;
            RicalcolaLaBarra();
            if (Fase != FaseImmagine.Copia)
            {
                Fase = FaseImmagine.Copia;
                _iniziofase = ora;
                _minutiDetti = -1;
            }
            return true;
        }

        // Within the same volume a lower percent is ignored, so the text never shows the copy
        // going backwards.
        if (percento < Percentuale) return false;

        bool barraCambiata = percento != Percentuale || Fase == FaseImmagine.Preparazione;
        Percentuale = percento;
        RicalcolaLaBarra();

        // 100% on a step that is not the last stays Copia; with no sizes known, PassiTotali is 0
        // and 100% means Chiusura.
        bool copia = Passo < PassiTotali || percento < 100;
        var nuova = percento >= 100 && !copia ? FaseImmagine.Chiusura : FaseImmagine.Copia;
        if (nuova != Fase)
        {
            Fase = nuova;
            _iniziofase = ora;
            _minutiDetti = -1;
            barraCambiata = true;
        }
        return barraCambiata;
    }

    /// <summary>La riga del percento senza il numero: cambia quando DISM passa a un altro volume.</summary>
    internal static string VolumeDellaRiga(string riga)
    {
        if (string.IsNullOrWhiteSpace(riga) || riga.IndexOf('%') < 0) return "";
        // "12.5 %" and "40%" both become "%", so lines differing only in the number compare equal.
        return Regex.Replace(riga, @"\d+([.,]\d+)?\s*%", "%").Trim();
    }

    /// <summary>
    /// Il battito senza righe nuove: passa alla chiusura dopo un silenzio lungo, alla chiusura lunga
    /// quando dura troppo, e risponde true anche quando cambia il minuto da scrivere.
    /// </summary>
    public bool Battito(DateTime ora)
    {
        // Silence is counted from the last line received, blank lines included.
        if (Fase == FaseImmagine.Copia && ora - _ultimaRiga >= SilenzioCheVuolDireChiusura) { Fase = FaseImmagine.Chiusura; _iniziofase = ora; _minutiDetti = -1; return true; }
        // _iniziofase is kept, so the minutes shown keep counting from the start of the closing.
        if (Fase == FaseImmagine.Chiusura && ora - _iniziofase >= ChiusuraChePreoccupa) { Fase = FaseImmagine.ChiusuraLunga; _minutiDetti = -1; return true; }

        int minuti = MinutiInQuestaFase(ora);
        // Reports true only once per change of the whole minute.
        if (minuti == _minutiDetti) return false;
        _minutiDetti = minuti;
        return true;
    }

    public int MinutiInQuestaFase(DateTime ora) => (int)Math.Max(0, (ora - _iniziofase).TotalMinutes);

    public int MinutiDallInizio(DateTime ora) => (int)Math.Max(0, (ora - _inizio).TotalMinutes);

    /// <summary>
    /// La riga da scrivere adesso, secondo la fase e la destinazione.
    /// </summary>
    public string Racconto(DateTime ora)
    {
        var quanto = Da(MinutiInQuestaFase(ora));
        return Fase switch
        {
            FaseImmagine.Preparazione => Loc.T("Preparazione dell'immagine (da {0}): Windows sta creando la copia istantanea dei dischi. Il computer si può continuare a usare.", "Getting the image ready (for {0}): Windows is creating the disk snapshot. You can keep using your computer.", quanto),
            // Su un wim multi-file il percento ricomincia da zero a ogni volume: senza il passo,
            // chi guarda crede che tutto sia ripartito.
            FaseImmagine.Copia => PassiTotali > 1 || Passo > 1
                ? Loc.T("{0}: copia dei dati, {1}% di questo passo (da {2}). Il computer si può continuare a usare.", "{0}: copying data, {1}% of this step (for {2}). You can keep using your computer.", NomeDelPasso(), Percentuale, quanto)
                : Loc.T("Copia dei dati in corso: {0}% (da {1}). Il computer si può continuare a usare.", "Copying data: {0}% (for {1}). You can keep using your computer.", Percentuale, quanto),
            FaseImmagine.Chiusura => DestinazioneDiRete
                ? Loc.T("I dati sono copiati. Windows sta chiudendo l'immagine (da {0}): scrive il catalogo e smonta il disco virtuale. Su una cartella di rete questa parte richiede spesso parecchi minuti. Non serve fare niente.", "The data is copied. Windows is finalizing the image (for {0}): it writes the catalog and unmounts the virtual disk. On a network folder this part often takes several minutes. Nothing to do.", quanto)
                : Loc.T("I dati sono copiati. Windows sta chiudendo l'immagine (da {0}): scrive il catalogo e smonta il disco virtuale. Può richiedere qualche minuto. Non serve fare niente.", "The data is copied. Windows is finalizing the image (for {0}): it writes the catalog and unmounts the virtual disk. This step usually takes a few minutes. Nothing to do.", quanto),
            _ => DestinazioneDiRete
                ? Loc.T("Windows sta ancora chiudendo l'immagine (da {0}). Non è stata interrotta e non è persa: BraleTra continua ad aspettare. La lentezza di questa parte, su una cartella di rete, di solito dipende dalla rete o dal NAS.", "Windows is still finalizing the image (for {0}). It has not been interrupted and it is not lost: BraleTra keeps waiting. On a network folder the slowness of this part usually comes from the network or the NAS.", quanto)
                : Loc.T("Windows sta ancora chiudendo l'immagine (da {0}). Non è stata interrotta e non è persa: BraleTra continua ad aspettare. Conviene controllare che il disco di destinazione non si sia scollegato.", "Windows is still finalizing the image (for {0}). It has not been interrupted and it is not lost: BraleTra keeps waiting. It is worth checking that the destination disk has not been disconnected.", quanto),
        };
    }

    string NomeDelPasso()
    {
        int n = Math.Max(Passo, 1);
        // If more steps occur than declared sizes, the total is left out rather than shown smaller
        // than the current step.
        return PassiTotali >= n ? Loc.T("Passo {0} di {1}", "Step {0} of {1}", n, PassiTotali) : Loc.T("Passo {0}", "Step {0}", n);
    }

    static string Da(int minuti) => DurataInParole.Minuti(minuti);
}
