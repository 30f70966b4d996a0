using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>
/// Il diario delle misure (Salute, scheda “Andamento”). Per ogni misura mostra la data e il
/// livello. Mostra anche il dato di un mese fa, i punteggi del resoconto e il giorno peggiore.
/// Conta le giornate in verde, in ambra e in rosso, e dice quanto manca perché il Guardiano
/// abbia imparato il normale del PC.
/// </summary>
public class HealthTrendViewModel : ObservableObject
{
    // Si costruiscono i brush con i token di tema per avere il colore secondo la skin.
    private const string TokenVerde = "AppGreen";
    private const string TokenAmbra = "AppAmber";
    private const string TokenRosso = "AppRed";
    private const string TokenNeutro = "AppInk3";

    /// <summary>La chiave della tessera di tendenza, messa sopra il grafico.</summary>
    public const string ChiaveDellaFascia = "tendenza";

    /// <summary>Dalle quante giornate col punteggio conta la tendenza.</summary>
    public const int GiornateMinimePerLaTendenza = 5;

    private static readonly Color GrigioCheSiLeggeSempre = Color.FromRgb(138, 148, 166);

    // Il giro di lettura: l'andamento si può caricare in un secondo momento, e quel che
    // restituisce un giro che nel frattempo è stato scavalcato si butta via. Senza di lui una
    // lettura arretrata scriverebbe sopra la più recente.
    private int _giroLettura;

    /// <summary>La tessera di testa, messa sopra il grafico.</summary>
    public TesseraAndamento? Fascia
    {
        get => _fascia;
        private set
        {
            if (!SetProperty(ref _fascia, value)) return;
            OnPropertyChanged(nameof(HaFascia));
            OnPropertyChanged(nameof(TitoloFascia));
            OnPropertyChanged(nameof(TestoFascia));
            OnPropertyChanged(nameof(LivelloFascia));
        }
    }
    private TesseraAndamento? _fascia;
    public bool HaFascia => _fascia != null;

    /// <summary>«Dove sta il computer oggi: bene».</summary>
    public string TitoloFascia => TitoloDellaTendenza(_fascia);

    /// <summary>Il dettaglio della tessera. Vuoto se non c'è.</summary>
    public string TestoFascia => _fascia == null ? "" : _fascia.Dettaglio;

    /// <summary>"ok" / "da-guardare" / "intervieni".</summary>
    public string LivelloFascia => _fascia?.Livello ?? "sconosciuto";

    /// <summary>
    /// Il titolo della tessera di tendenza: l'etichetta, i due punti e il valore con
    /// l'iniziale minuscola («Dove sta il computer oggi: bene»).
    /// </summary>
    internal static string TitoloDellaTendenza(TesseraAndamento? t)
    {
        if (t == null) return "";

        // La parola dopo i due punti si scrive minuscola: è una continuazione del discorso, non
        // una frase nuova (le voci arrivano maiuscole quando stanno da sole).
        var valore = t.Valore ?? "";
        var etichetta = t.Etichetta;
        const string due = ": ";
        string minuscola;
        if (valore.Length == 0)
            minuscola = "";
        else
        {
            var c = char.ToLower(valore[0], CultureInfo.CurrentCulture);
            minuscola = c + valore.Substring(1);
        }
        return etichetta + due + minuscola;
    }

    /// <summary>
    /// Quante giornate guarda il grafico: 7, 30 o 90. Di default 7.
    /// </summary>
    public int GiorniGrafico
    {
        get => _giorniGrafico;
        private set
        {
            if (!SetProperty(ref _giorniGrafico, value)) return;
            OnPropertyChanged(nameof(SetteAttivo));
            OnPropertyChanged(nameof(TrentaAttivo));
            OnPropertyChanged(nameof(NovantaAttivo));
            // Changing the period redraws everything at once, so bars, tiles, bands and numbers
            // always match the period just picked.
            Refresh();
        }
    }
    private int _giorniGrafico = 7;

    public bool SetteAttivo => GiorniGrafico == 7;
    public bool TrentaAttivo => GiorniGrafico == 30;
    public bool NovantaAttivo => GiorniGrafico == 90;

    /// <summary>Il periodo lo può scegliere il tecnico col pannello sotto il grafico.</summary>
    public IRelayCommand<string?> PeriodoCommand => _periodoCommand
        ??= new RelayCommand<string?>(g =>
        {
            // Anything other than "7", "30" or "90", including null or text that isn't a number,
            // is ignored and the period stays as it was.
            if (int.TryParse(g, out var n) && n is 7 or 30 or 90) GiorniGrafico = n;
        });
    private IRelayCommand<string?>? _periodoCommand;

    /// <summary>La data di oggi, per il grafico.</summary>
    public DateTime OggiGrafico => DateTime.Today;

    /// <summary>Le tessere di andamento del quadro, senza quella di testa.</summary>
    public ObservableCollection<TesseraAndamento> Tessere { get; } = new();

    /// <summary>Le tre fasce impilate, a proporzioni del tempo. Giornate con misura, non di calendario.</summary>
    public int Verdi { get => _verdi; private set => SetProperty(ref _verdi, value); }
    public int Ambra { get => _ambra; private set => SetProperty(ref _ambra, value); }
    public int Rosse { get => _rosse; private set => SetProperty(ref _rosse, value); }
    public int SenzaMisura { get => _senzaMisura; private set => SetProperty(ref _senzaMisura, value); }

    // Le quote, come larghezze proporzionali delle colonne di una griglia: una colonna
    // larga 0 non disegna nulla.
    public GridLength LargoVerdi => new(Verdi, GridUnitType.Star);
    public GridLength LargoAmbra => new(Ambra, GridUnitType.Star);
    public GridLength LargoRosse => new(Rosse, GridUnitType.Star);
    public GridLength LargoSenza => new(SenzaMisura, GridUnitType.Star);

    private int _verdi, _ambra, _rosse, _senzaMisura;

    /// <summary>Il periodo delle fasce, per le didascalie sotto il colpo d’occhio: «ultimi 7 giorni».</summary>
    public string PeriodoFasce => Loc.T("ultimi {0} giorni", "last {0} days", GiorniGrafico);

    /// <summary>
    /// Apprendimento in corso del Guardiano: se sta ancora imparando, quanti giorni ha e quanti
    /// ne servono.
    /// </summary>
    private (bool In, int Giorni, int Totale) _impara = (true, 0, 23);

    public bool SiImpara => _impara.In;

    /// <summary>La barra di avanzamento dell’apprendimento, 0..100.</summary>
    public double ProgressoImpara => _impara.Totale > 0
        ? Math.Min(100d, 100d * _impara.Giorni / _impara.Totale) : 0d;

    public string ProgressoImparaTesto => Loc.T("{0} di {1} giorni", "{0} of {1} days", _impara.Giorni, _impara.Totale);

    /// <summary>Le barre del grafico: una per giorno registrato, con punteggio e livello.</summary>
    public ObservableCollection<HealthBar> Bars { get; } = new();

    // ---- numeri aggregati (oggi dentro la media) ----

    public string LastText { get => _lastText; private set => SetProperty(ref _lastText, value); }
    public string AvgText { get => _avgText; private set => SetProperty(ref _avgText, value); }
    public string MinText { get => _minText; private set => SetProperty(ref _minText, value); }
    public string MaxText { get => _maxText; private set => SetProperty(ref _maxText, value); }
    public Brush MaxBrush { get => _maxBrush; private set => SetProperty(ref _maxBrush, value); }
    public Brush MinBrush { get => _minBrush; private set => SetProperty(ref _minBrush, value); }
    public string RangeText { get => _rangeText; private set => SetProperty(ref _rangeText, value); }
    public string TrendText { get => _trendText; private set => SetProperty(ref _trendText, value); }
    public string TrendPeriodo { get => _trendPeriodo; private set => SetProperty(ref _trendPeriodo, value); }
    public Brush TrendBrush { get => _trendBrush; private set => SetProperty(ref _trendBrush, value); }

    private string _lastText = "";
    private string _avgText = "";
    private string _minText = "";
    private string _maxText = "";
    private Brush _maxBrush = ColoriDelTema.Pennello("AppInk", GrigioCheSiLeggeSempre);
    private Brush _minBrush = ColoriDelTema.Pennello("AppInk", GrigioCheSiLeggeSempre);
    private string _rangeText = "";
    private string _trendText = "";
    private string _trendPeriodo = "";
    private Brush _trendBrush = Brushes.Gray;

    // ---- il quadro del passato: mesi, misure, giornate, guardiano ----

    public string MeseFaText { get => _meseFaText; private set => SetProperty(ref _meseFaText, value); }
    public string MeseFaDelta { get => _meseFaDelta; private set => SetProperty(ref _meseFaDelta, value); }
    public string PeggioreText { get => _peggioreText; private set => SetProperty(ref _peggioreText, value); }
    public Brush PeggioreBrush { get => _peggioreBrush; private set => SetProperty(ref _peggioreBrush, value); }
    public string PeggioreQuando { get => _peggioreQuando; private set => SetProperty(ref _peggioreQuando, value); }
    public string FasceText { get => _fasceText; private set => SetProperty(ref _fasceText, value); }
    public bool HasFasce { get => _hasFasce; private set => SetProperty(ref _hasFasce, value); }

    public ObservableCollection<RigaMisura> Misure { get; } = new();
    public bool HasMisure { get => _hasMisure; private set => SetProperty(ref _hasMisure, value); }

    public string GuardianoTitolo { get => _guardianoTitolo; private set => SetProperty(ref _guardianoTitolo, value); }
    public ObservableCollection<string> GuardianoRighe { get; } = new();
    public bool HasGuardiano { get => _hasGuardiano; private set => SetProperty(ref _hasGuardiano, value); }

    // ---- stato vuoto ----

    public bool HasData { get => _hasData; private set { if (SetProperty(ref _hasData, value)) OnPropertyChanged(nameof(IsEmpty)); } }
    public bool IsEmpty => !_hasData;
    public string TitoloVuoto { get => _titoloVuoto; private set => SetProperty(ref _titoloVuoto, value); }
    public string SpiegazioneVuoto { get => _spiegazioneVuoto; private set => SetProperty(ref _spiegazioneVuoto, value); }

    private static string InAttesa => Loc.T("in attesa", "waiting");

    private string _meseFaText = "";
    private string _meseFaDelta = "";
    private string _peggioreText = "";
    private string _peggioreQuando = "";
    private Brush _peggioreBrush = ColoriDelTema.Pennello("AppInk", GrigioCheSiLeggeSempre);
    private string _fasceText = "";
    private bool _hasFasce, _hasMisure, _hasGuardiano;

    private string _guardianoTitolo = "";
    private string _titoloVuoto = "";
    private string _spiegazioneVuoto = "";
    private bool _hasData;

    private readonly HealthHistoryService _storico;
    private readonly DiarioService _diario;

    public HealthTrendViewModel(HealthHistoryService storico, DiarioService diario)
    {
        _storico = storico;
        _diario = diario;
        Refresh();
    }

    /// <summary>
    /// I punteggi salvati con il punteggio da vivo in coda: se l'ultimo punto salvato è di
    /// oggi, il punteggio da vivo ne prende il posto, altrimenti si aggiunge. Con
    /// <paramref name="oggi"/> negativo restano i soli punteggi salvati.
    /// </summary>
    internal static List<int> ScoresConOggi(List<HealthPoint> punti,
        int oggi, string dataDiOggi)
    {
        // A null list counts as empty, so with a live score of 62 the result is just [62].
        var scores = (punti ?? new List<HealthPoint>()).Select(p => p.Score).ToList();
        if (oggi < 0) return scores;
        // Only the last saved point is compared with today, with an ordinal match on the
        // "yyyy-MM-dd" text; an older point for today is not replaced.
        if (scores.Count > 0 && string.Equals(punti![punti.Count - 1].Date, dataDiOggi,
                                              StringComparison.Ordinal))
            scores[scores.Count - 1] = oggi;      // scavalca il valore segnato stamattina
        else
            scores.Add(oggi);
        return scores;
    }

    /// <summary>Il colore del punteggio secondo il suo livello: verde, ambra o rosso.</summary>
    private static Brush ColoreDelPunteggio(int punteggio) => GiudizioDelPunteggio.Livello(punteggio) switch
    {
        "ok" => ColoriDelTema.Pennello(TokenVerde, Color.FromRgb(0x0E, 0x7A, 0x4C)),
        "da-guardare" => ColoriDelTema.Pennello(TokenAmbra, Color.FromRgb(0x9A, 0x64, 0x10)),
        _ => ColoriDelTema.Pennello(TokenRosso, Color.FromRgb(0xC1, 0x35, 0x2C)),
    };

    /// <summary>Rilegge lo storico fuori dal thread della UI; vale solo l'ultima lettura chiesta.</summary>
    public async Task RefreshAsync()
    {
        // Each read takes a new round number; if another read starts while this one waits, the
        // numbers no longer match and these points are dropped.
        var giro = ++_giroLettura;
        // ConfigureAwait(true) brings the result back to the UI thread, which the observable
        // collections filled by Applica need.
        var punti = await Task.Run(() => _storico.Load()).ConfigureAwait(true);
        if (giro == _giroLettura) Applica(punti);
    }

    /// <summary>Rilegge lo storico subito.</summary>
    public void Refresh()
    {
        // Moving the round forward here also invalidates any RefreshAsync still waiting, so a late
        // background read can't overwrite this one.
        _giroLettura++;
        Applica(_storico.Load());
    }

    /// <summary>
    /// Riempie grafico, tessere, fasce, numeri e tendenza dai punti dello storico.
    /// </summary>
    private void Applica(List<HealthPoint> points)
    {
        Bars.Clear();
        foreach (var p in points) Bars.Add(new HealthBar(p));

        // La misura da vivo (SaluteCorrente) entra nei minimi/massimi del quadro e nel
        // riquadro tendenza.
        int oggi = SaluteCorrente.CeUnPunteggio ? SaluteCorrente.Punteggio : -1;

        // The tiles and bands are given the live score too (-1 when there is none), and the chosen
        // period.
        var giorni = AndamentoSalute.Componi(points, oggi, DateTime.Now, GiorniGrafico);


        Tessere.Clear();
        // The tile keyed "tendenza" moves to the head tile; if there is none, Fascia becomes null
        // and the head title and text come out empty.
        var fascia = giorni.Tessere.FirstOrDefault(t => t.Chiave == ChiaveDellaFascia);
        foreach (var t in giorni.Tessere) if (t != fascia) Tessere.Add(t);
        Fascia = fascia;

        Verdi = giorni.Verdi;
        Ambra = giorni.Ambra;
        Rosse = giorni.Rosse;
        SenzaMisura = giorni.SenzaMisura;
        // The column widths are derived from the counts, so they are raised by hand after the
        // counts change.
        OnPropertyChanged(nameof(LargoVerdi));
        OnPropertyChanged(nameof(LargoAmbra));
        OnPropertyChanged(nameof(LargoRosse));
        OnPropertyChanged(nameof(LargoSenza));
        OnPropertyChanged(nameof(PeriodoFasce));
        OnPropertyChanged(nameof(OggiGrafico));

        // La misura da vivo nel grafico, se oggi non c'è ancora un punto salvato.
        if (oggi >= 0
            && !points.Any(p => p.Date == DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
            Bars.Add(new HealthBar(new HealthPoint
            {
                Date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Score = oggi,
            }));

        // L'altezza dipende dalle barre che finiscono davvero nel grafico.
        OnPropertyChanged(nameof(AltezzaGrafico));

        HasData = AndamentoSalute.CeLAndamento(points);
        if (!HasData)
        {
            MinText = MaxText = AvgText = LastText = InAttesa;
            RangeText = Loc.T("Ancora nessun dato.", "No data yet.");
            TrendText = "";

            // Se ci sono già giornate misurate la spiegazione onesta è "ne mancano ancora
            // alcune", non "nessuno storico".
            int senzaPunteggio = AndamentoSalute.GiorniMisurati(points);
            if (senzaPunteggio > 0)
            {
                TitoloVuoto = Loc.T("Servono ancora alcuni giorni di misure per vedere l’andamento",
                    "A few more days of measurements are needed to see the trend");
                SpiegazioneVuoto = senzaPunteggio == 1
                    ? Loc.T("Finora c’è 1 giorno con il punteggio: il grafico compare da solo quando i giorni sono {0}.",
                        "So far there is 1 day with a score: the chart appears on its own once there are {0} days.", GiornateMinimePerLaTendenza)
                    : Loc.T("Finora ci sono {0} giorni con il punteggio: il grafico compare da solo quando i giorni sono {1}.",
                        "So far there are {0} days with a score: the chart appears on its own once there are {1} days.", senzaPunteggio, GiornateMinimePerLaTendenza);
            }
            else
            {
                TitoloVuoto = Loc.T("Ancora nessuno storico", "No history yet");
                SpiegazioneVuoto = Loc.T("BraleTra segna il punteggio del giorno quando apri lo Stato del computer. L’andamento compare dopo qualche giorno.",
                    "BraleTra records the day's score when you open Computer status. The trend appears after a few days.");
            }
            return;
        }

        // Dati: con il punteggio di oggi in cima alla storia.
        var all = points.Select(p => p.Score).ToList();
        // Without a live score, the last saved score stands in for today; HasData is true here, so
        // the list is not empty.
        var oggiDato = SaluteCorrente.CeUnPunteggio ? SaluteCorrente.Punteggio : all[all.Count - 1];
        LastText = oggiDato.ToString();

        var withToday = ScoresConOggi(points, oggiDato, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        // The average is rounded to the nearest whole number: scores 70, 71, 73 average 71.33 and
        // show as 71.
        AvgText = ((int)System.Math.Round(withToday.Average())).ToString();
        MinText = withToday.Min().ToString();
        MaxText = withToday.Max().ToString();
        MinBrush = ColoreDelPunteggio(withToday.Min());
        MaxBrush = ColoreDelPunteggio(withToday.Max());
        RangeText = points.Count == 1 ? Loc.T("1 giorno registrato", "1 day recorded") : Loc.T("{0} giorni registrati", "{0} days recorded", points.Count);

        // La tendenza distingue «in miglioramento / in calo / stabile» da
        // «non ancora abbastanza giorni», sugli ultimi trenta giorni.
        var tendenza = TendenzaSalute.Calcola(points, oggiDato, 30);
        switch (tendenza.Verso)
        {
            case VersoTendenza.Sale:
                TrendText = Loc.T("in miglioramento", "improving"); TrendBrush = DalTema(TokenVerde); break;
            case VersoTendenza.Scende:
                TrendText = Loc.T("in calo", "declining"); TrendBrush = DalTema(TokenRosso); break;
            case VersoTendenza.Ferma:
                TrendText = Loc.T("stabile", "stable"); TrendBrush = DalTema(TokenNeutro); break;
            default:
                TrendText = Loc.T("in raccolta", "collecting"); TrendBrush = DalTema(TokenNeutro); break;
        }
        // A stable trend shows only its period; a rising or falling one also shows how much it
        // moved.
        TrendPeriodo = tendenza.Verso == VersoTendenza.Ferma
            ? TendenzaSalute.Periodo(tendenza, 30)
            : TendenzaSalute.MovimentoEPeriodo(tendenza);

        // Il quadro del passato.
        (MeseFaText, MeseFaDelta) = SaluteTempoQuadro.MeseFa(points);
        (PeggioreText, PeggioreQuando) = SaluteTempoQuadro.GiornoPeggiore(points);
        // If the worst-day text is not a number, for example while it is still being collected,
        // the neutral gray is used.
        PeggioreBrush = int.TryParse(PeggioreText, out var pp)
            ? ColoreDelPunteggio(pp)
            : ColoriDelTema.Pennello("AppInk", GrigioCheSiLeggeSempre);
        var (verde, ambra, rosso) = SaluteTempoQuadro.Fasce(points);
        // The three-colour line needs at least three recorded days, otherwise the text stays
        // empty.
        HasFasce = points.Count >= 3;
        FasceText = HasFasce ? Loc.N(verde, "1 giornata in verde, {1} in ambra, {2} in rosso", "{0} giornate in verde, {1} in ambra, {2} in rosso", "1 day in green, {1} in amber, {2} in red", "{0} days in green, {1} in amber, {2} in red", ambra, rosso) : "";

        // Le misure e il Guardiano si caricano a parte: il punteggio è già pronto, il diario
        // può arrivare un attimo dopo.
        _ = CaricaMisureAsync();
    }

    /// <summary>Carica dal diario le misure e il riquadro del Guardiano.</summary>
    private async Task CaricaMisureAsync()
    {
        try
        {
            // After the await, execution continues on the UI thread, which the collections below
            // need.
            var diario = await Task.Run(() => _diario.Load());
            var righe = SaluteTempoQuadro.Misure(diario, 30);
            Misure.Clear();
            foreach (var riga in righe) Misure.Add(riga);
            HasMisure = Misure.Count > 0;

            var (titolo, righeGuardiano) = GuardianoNelTempo.Riquadro(diario);
            // Measured against today's date; the progress bar and its text are raised by hand
            // because _impara is a plain field.
            _impara = GuardianoNelTempo.Apprendimento(diario, DateTime.Today);
            OnPropertyChanged(nameof(SiImpara));
            OnPropertyChanged(nameof(ProgressoImpara));
            OnPropertyChanged(nameof(ProgressoImparaTesto));
            GuardianoTitolo = titolo;
            GuardianoRighe.Clear();
            foreach (var r in righeGuardiano) GuardianoRighe.Add(r);
            // Set only on success; if the journal fails, the Guardian box keeps whatever it showed
            // before.
            HasGuardiano = true;
        }
        catch
        {
            // Il diario illeggibile lascia il quadro com'era.
        }
    }

    /// <summary>Un pennello da un colore esadecimale; grigio se il testo non è un colore.</summary>
    internal static Brush FromHex(string hex)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch
        {
            return Brushes.Gray;
        }
    }

    /// <summary>Il pennello del tema per il token dato; grigio se il tema non lo ha.</summary>
    internal static Brush DalTema(string token)
        => Application.Current?.TryFindResource(token) as Brush ?? Brushes.Gray;

    public static int MisureNelPeriodo(IEnumerable<string> date, DateTime oggi, int giorni)
    {
        // Da quando conta lo storico: dalla data più antica del periodo visto.
        var da = oggi.Date.AddDays(-(giorni - 1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Conteggio puro delle date che cadono nel periodo visto.
        return date.Count(d => string.CompareOrdinal(d ?? "", da) >= 0);
    }

    /// <summary>
    /// L'altezza dell'area del grafico: due livelli. Con poche misure basta un'area bassa,
    /// con tante serve quella alta. Il bordo è a cinque misure.
    /// </summary>
    public static double AltezzaPerMisure(int misure) => misure >= 5 ? 240 : 140;

    /// <summary>
    /// L'altezza del grafico secondo quante barre cadono nel periodo scelto.
    /// </summary>
    public double AltezzaGrafico => AltezzaPerMisure(
        MisureNelPeriodo(Bars.Select(b => b.DateText), DateTime.Now, GiorniGrafico));
}

public sealed class HealthBar
{
    private const double MaxHeight = 114; // area di pittura del grafico

    public HealthBar(HealthPoint p)
    {
        Score = p.Score;
        // A bar is never shorter than 3 units, so a score of 0 still shows: 50 gives 57, 0 gives
        // 3.
        Height = Math.Max(3, p.Score / 100d * MaxHeight);
        DateText = p.Date;
        Tooltip = $"{p.Date} · {p.Score}/100";
        // Il colore della barra segue il livello del punteggio, con i token del tema.
        Fill = GiudizioDelPunteggio.Livello(p.Score) switch
        {
            "ok" => HealthTrendViewModel.DalTema("AppGreen"),
            "da-guardare" => HealthTrendViewModel.DalTema("AppAmber"),
            _ => HealthTrendViewModel.DalTema("AppRed"),
        };
    }
    public int Score { get; }
    public double Height { get; }
    public string DateText { get; }
    public string Tooltip { get; }
    public Brush Fill { get; }
    // La data breve sotto la barra.
    public string Etichetta => AvvioStorico.DataBreve(DateText);
}
