using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Models;

namespace BraleTra.Helpers;

/// <summary>Una colonna per cui un elenco si può ordinare.</summary>
/// <remarks>Le voci possibili le dichiara il chiamante, con il valore da confrontare e il
/// verso da cui partire.</remarks>
public sealed class ColonnaOrdine(
    string chiave,
    string it,
    string en,
    Func<object, object?> valore,
    bool partePerDecrescente = false)
{
    /// <summary>Come sta nelle impostazioni: stabile, per la lingua sono <see cref="It"/> ed <see cref="En"/>.</summary>
    public string Chiave { get; } = chiave;
    public string It { get; } = it;
    public string En { get; } = en;
    /// <summary>Il valore dall'elemento del confronto. null = da mettere sempre in coda.</summary>
    public Func<object, object?> Valore { get; } = valore;
    /// <summary>Il verso con cui la colonna parte quando la si sceglie.</summary>
    public bool PartePerDecrescente { get; } = partePerDecrescente;

    public string Nome => Loc.T(It, En);
    /// <summary>Il pettine la mostra così.</summary>
    public override string ToString() => Nome;

    /// <summary>Da una lambda tipizzata: gli elementi di altro tipo danno null.</summary>
    public static ColonnaOrdine Di<T>(string chiave, string it, string en,
        Func<T, object?> valore,
        bool partePerDecrescente = false)
        => new(chiave, it, en, o => o is T t ? valore(t) : null, partePerDecrescente);
}

/// <summary>Quale colonna tiene l'ordine e in che verso. Il triangolo nell'intestazione
/// dice il verso: <c>▲</c> dal minore verso il maggiore, <c>▼</c> invertito, come in
/// Esplora risorse.</summary>
public sealed class OrdineElenco : ObservableObject
{
    /// <summary>Il prefisso sotto il quale, nelle impostazioni, ciascuno si tiene il proprio.</summary>
    public const string PrefissoChiave = "ordine.";

    public const string FrecciaSu = "▲";
    public const string FrecciaGiu = "▼";

    private readonly List<ColonnaOrdine> _colonne;
    private readonly Func<object, object?>? _spareggio;
    private readonly bool _salva;

    private string _colonna;
    private bool _discendente;

    private RelayCommand<string>? _ordinaPer;
    private RelayCommand? _inverti;

    /// <summary>Le viste già trovate, da riordinare a ogni cambio.</summary>
    private readonly List<ListCollectionView> _viste = [];
    /// <summary>Le raccolte registrate, le cui viste si cercano in <see cref="Attiva"/>.</summary>
    private readonly List<IEnumerable> _sorgenti = [];

    /// <param name="schermata">Una chiave stabile, dove si ricordano le preferenze di
    /// questa pagina. Non si traduce e non si cambia.</param>
    /// <param name="salva">false dove l'ordine non va ricordato.</param>
    public OrdineElenco(
        string schermata,
        IEnumerable<ColonnaOrdine> colonne,
        string predefinita,
        Func<object, object?>? spareggio = null,
        bool salva = true)
    {
        Schermata = schermata;
        _colonne = colonne.ToList();
        _spareggio = spareggio;
        // The static switch turns saving off for every list at once, whatever the caller asked.
        _salva = salva && Ricorda;

        // An unknown default falls back to the first column; an empty list of columns throws here.
        var iniziale = _colonne.FirstOrDefault(c => c.Chiave == predefinita) ?? _colonne[0];
        _colonna = iniziale.Chiave;
        _discendente = iniziale.PartePerDecrescente;

        // Reading back runs after the defaults are set, so an unreadable or unknown saved value
        // leaves them in place.
        if (_salva) Rileggi();
    }

    /// <summary>La chiave della pagina, come data al costruttore.</summary>
    public string Schermata { get; }

    /// <summary>Dove sta <see cref="Valore"/> nelle impostazioni.</summary>
    public string ChiaveImpostazione => PrefissoChiave + Schermata;
    public IReadOnlyList<ColonnaOrdine> Scelte => _colonne;

    public string Colonna => _colonna;
    public bool Discendente => _discendente;

    /// <summary>Il triangolo di una colonna qualunque, vuoto se non è su quella che ordina:
    /// nelle intestazioni se ne mette sempre uno, puntato solo dove conta.</summary>
    public string this[string colonna] =>
        !string.Equals(colonna, _colonna, StringComparison.Ordinal) ? ""
        : _discendente ? FrecciaGiu : FrecciaSu;

    /// <summary>Il triangolo del verso corrente.</summary>
    public string FrecciaVerso => _discendente ? FrecciaGiu : FrecciaSu;

    /// <summary>Triangolo e parola, messi insieme: il triangolo da solo non si capiva.</summary>
    public string EtichettaVerso => FrecciaVerso + "  " + NomeVerso;

    /// <summary>La parola del verso, nella lingua corrente.</summary>
    public string NomeVerso => _discendente
        ? Loc.T("Decrescente", "Descending")
        : Loc.T("Crescente", "Ascending");

    /// <summary>La colonna corrente come <see cref="ColonnaOrdine"/>, per il pettine:
    /// <see cref="Colonna"/> è solo la chiave interna. Impostarla con una voce diversa
    /// ordina per quella, partendo dal suo
    /// <see cref="ColonnaOrdine.PartePerDecrescente"/>.</summary>
    public ColonnaOrdine SceltaCorrente
    {
        // If the key no longer matches any column, the first column is shown instead.
        get => _colonne.FirstOrDefault(c => c.Chiave == _colonna) ?? _colonne[0];
        set { if (value != null && value.Chiave != _colonna) OrdinaPer(value.Chiave); }
    }

    /// <summary>Clic su un'intestazione. Il primo riordina secondo la colonna, partendo dal
    /// suo verso; ogni clic successivo sulla stessa colonna inverte il verso.</summary>
    public IRelayCommand<string> OrdinaPerCommand => _ordinaPer ??= new(OrdinaPer);

    /// <summary>Inverte il verso della colonna in uso.</summary>
    public IRelayCommand InvertiCommand => _inverti ??= new(Inverti);

    public event EventHandler? Cambiato;

    public void OrdinaPer(string colonna)
    {
        if (string.IsNullOrWhiteSpace(colonna)) return;
        var voce = _colonne.FirstOrDefault(x => x.Chiave == colonna);
        if (voce is null) return;

        // Clicking the column already in use only flips the direction; another column starts from
        // its own direction.
        if (voce.Chiave == _colonna)
            _discendente = !_discendente;
        else
        {
            _colonna = voce.Chiave;
            _discendente = voce.PartePerDecrescente;
        }
        Dopo();
    }

    /// <summary>Il pulsante delle frecce basta a sé: inverte il verso della colonna in uso.</summary>
    public void Inverti()
    {
        _discendente = !_discendente;
        Dopo();
    }

    /// <summary>Registra una raccolta perché venga ordinata e riordinata a ogni giro.</summary>
    public void Applica(IEnumerable? sorgente)
    {
        // Duplicates are ignored, so calling this on every visit does not register a collection
        // twice.
        if (sorgente is null || _sorgenti.Contains(sorgente)) return;
        _sorgenti.Add(sorgente);
    }

    /// <summary>Da fare la prima volta che la pagina viene mostrata: cerca le viste delle
    /// raccolte registrate e vi mette il confronto.</summary>
    public void Attiva()
    {
        // Works on a copy of the list, so registering during the loop does not break the
        // enumeration.
        foreach (var origine in _sorgenti.ToList())
        {
            ListCollectionView? v = CollectionViewSource.GetDefaultView(origine) as ListCollectionView;
            if (v is null) continue;
            if (!_viste.Contains(v)) _viste.Add(v);
            // Setting CustomSort makes the view sort again straight away.
            v.CustomSort = new Comparatore(this);
        }
    }

    public void Riordina()
    {
        foreach (var v0 in _viste)
        {
            // Ogni vista si tocca solo dal suo thread: da un altro si rimanda a quello.
            ListCollectionView vista = v0;
            if (!vista.Dispatcher.CheckAccess())
                vista.Dispatcher.BeginInvoke(() => RiordinaSeServe(vista));
            else
                RiordinaSeServe(vista);
        }
    }

    private void RiordinaSeServe(ListCollectionView vista)
    {
        // The comparer captures column and direction now, so a later change needs a new one.
        var nuovo = new Comparatore(this);
        // Con lo stesso confronto e le righe già in ordine, rimetterlo rifarebbe la vista
        // senza bisogno.
        if (vista.CustomSort is Comparatore prec && string.Equals(prec.Firma, nuovo.Firma, StringComparison.Ordinal))
        {
            // Only when the signature matches is the cheap scan worth it; a different signature
            // always resorts.
            if (GiaInOrdine(vista, nuovo)) return;
        }
        vista.CustomSort = nuovo;
    }

    private static bool GiaInOrdine(ListCollectionView vista, IComparer cmp)
    {
        object? precedente = null;
        var primo = true;
        foreach (var riga in vista)
        {
            // Due righe pari (0) non rompono l'ordine: con il confronto stretto una vista
            // già ordinata sembrerebbe sempre da riordinare.
            if (!primo && cmp.Compare(precedente, riga) > 0) return false;
            precedente = riga;
            primo = false;
        }
        return true;
    }

    /// <summary>La stessa cosa, come copia ordinata, per chi tiene già una raccolta sua e
    /// non usa il <see cref="ListCollectionView"/> predefinito.</summary>
    public List<T> Ordina<T>(IEnumerable<T> righe)
    {
        // OrderBy is stable, so the ThenBy on position keeps arrival order for ties, e.g. two
        // equal rows at 3 and 7 stay 3 then 7.
        var cmp = new Comparatore(this);
        // A parità vale l'ordine d'arrivo.
        return righe
            .Select((r, i) => (r, i))
            .OrderBy(x => (object?)x.r, Comparer<object?>.Create(cmp.Compare)).ThenBy(x => x.i)
            .Select(x => x.r)
            .ToList();
    }

    /// <summary>Confronta due valori senza verso: testo con testo, numero con numero,
    /// altrimenti per tipo o per testo.</summary>
    public static int ConfrontaValori(object a, object b)
    {
        // Il testo si confronta nella cultura corrente, senza badare a maiuscole,
        // larghezza dei caratteri e tipo di kana.
        if (a is string sa && b is string sb)
            return string.Compare(sa, sb, CultureInfo.CurrentCulture,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth
                | CompareOptions.IgnoreKanaType);

        // Mixed numeric types compare by value: int 5 and double 5.0 are equal; when a float or
        // double is involved the comparison runs as double, so infinities and NaN stay comparable.
        if (IsNumero(a) && IsNumero(b))
            return a is float or double || b is float or double
                ? Convert.ToDouble(a, CultureInfo.InvariantCulture)
                    .CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture))
                : Convert.ToDecimal(a, CultureInfo.InvariantCulture)
                    .CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));

        // Only same-type comparables use CompareTo, so CompareTo never meets a different type.
        if (a is IComparable ica && a.GetType() == b?.GetType())
            return ica.CompareTo(b);

        // Last resort: both sides as text, so unlike types still give a stable order.
        return string.Compare(
            Convert.ToString(a, CultureInfo.CurrentCulture),
            Convert.ToString(b, CultureInfo.CurrentCulture),
            CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
    }

    /// <summary>Perché valori come <c>10.0.26030.1000</c> e <c>10.0.14393 / 1607</c> si
    /// ordinino per numero: la parte iniziale di cifre e punti come <see cref="Version"/>,
    /// altrimenti il testo stesso.
    /// Niente testo: null, a fine gruppo.</summary>
    public static object? ComeVersione(string? testo)
    {
        if (string.IsNullOrWhiteSpace(testo)) return null;

        // Conta solo ciò che sta davanti, cifre e punti.
        var radice = new string(testo.Trim().TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()).Trim('.');
        // For "1607" the root becomes "1607.0", so it parses and sorts among versions.
        if (radice.Length > 0 && !radice.Contains('.'))
            radice += ".0";      // un numero solo Version non lo legge
        // Text with no leading digits stays a string; versions and strings then meet in the text
        // fallback.
        return Version.TryParse(radice, out var v) ? v : testo;
    }

    private static bool IsNumero(object? o) => o is byte or sbyte or short or ushort or int or uint
                                            or long or ulong or float or double or decimal;
    /// <summary>
    /// Default dates and NaN count as empty, so they sort at the end like null.
    /// </summary>
    private static bool Vuoto(object? o) => o is null || (o is string s && string.IsNullOrWhiteSpace(s))
                                         || (o is DateTime d && d == default)
                                         || (o is double z && double.IsNaN(z));

    private void Dopo()
    {
        OnPropertyChanged(nameof(Colonna));
        OnPropertyChanged(nameof(Discendente));
        OnPropertyChanged(nameof(SceltaCorrente));
        OnPropertyChanged(nameof(FrecciaVerso));
        OnPropertyChanged(nameof(NomeVerso));
        OnPropertyChanged(nameof(EtichettaVerso));
        // L'indicizzatore: uno solo, nominato per ogni intestazione.
        OnPropertyChanged("Item[]");
        // Order matters: bindings update, views resort, then the choice is saved and listeners are
        // told.
        Riordina();
        if (_salva) Salva();
        Cambiato?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>La coppia <c>"&lt;colonna&gt;,&lt;verso&gt;"</c>, come sta nell'impostazione.</summary>
    public string Valore => _colonna + "," + (_discendente ? "giu" : "su");

    /// <summary>Rimette una coppia letta da <see cref="Valore"/>: la colonna se c'è,
    /// altrimenti resta com'era; il verso o, se manca, quello della voce.</summary>
    public bool Riprendi(string? salvato)
    {
        if (string.IsNullOrWhiteSpace(salvato)) return false;
        var p = salvato.Split(',');
        var voce = _colonne.FirstOrDefault(x => x.Chiave == p[0]);
        if (voce is null) return false;
        _colonna = voce.Chiave;
        // Any second part other than "giu" means ascending; with no second part the column's own
        // direction is used.
        _discendente = p.Length > 1 ? p[1] == "giu" : voce.PartePerDecrescente;
        return true;
    }

    private void Rileggi()
    {
        // Settings errors are swallowed: a bad file leaves the defaults instead of blocking the
        // page.
        try { Riprendi(AppSettings.Current.Personalizzazione(ChiaveImpostazione)); }
        catch (Exception) { }
    }

    private void Salva()
    {
        try
        {
            // Every change writes to disk, one save per click.
            AppSettings.Current.ImpostaPersonalizzazione(ChiaveImpostazione, Valore);
            AppSettings.Current.Save();
        }
        catch (Exception) { }
    }

    public static bool Ricorda { get; set; } = true;

    private sealed class Comparatore : IComparer
    {
        private readonly Func<object, object?> _valore;
        private readonly Func<object, object?>? _spareggio;
        private readonly bool _giu;

        public Comparatore(OrdineElenco o)
        {
            // Copies the delegates and direction, so later changes to the list do not affect a
            // sort already running.
            _valore = o.SceltaCorrente.Valore;
            _spareggio = o._spareggio;
            _giu = o._discendente;
            Firma = o._colonna + (o._discendente ? ",giu" : ",su");
        }

        /// <summary>Quale combinazione di colonna e verso è costruita: se è la stessa, la
        /// vista non va rifatta.</summary>
        public string Firma { get; }

        public int Compare(object? x, object? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null items always go last, in both directions.
            if (x is null) return 1;
            if (y is null) return -1;

            var a = _valore(x);
            var b = _valore(y);

            var va = OrdineElenco.Vuoto(a);
            var vb = OrdineElenco.Vuoto(b);
            // Senza valore non sta né prima né dopo: sta in fondo, in tutti e due i versi.
            int r;
            if (va | vb)
                r = va == vb ? 0 : va ? 1 : -1;
            else
            {
                r = OrdineElenco.ConfrontaValori(a!, b!);
                if (_giu) r = -r;
            }
            // The tie-breaker always runs ascending and ignores the chosen direction.
            if (r != 0 || _spareggio == null) return r;

            var c = _spareggio(x);
            var d = _spareggio(y);
            // An empty tie-breaker value counts as a tie, not as last.
            return OrdineElenco.Vuoto(c) || OrdineElenco.Vuoto(d)
                ? 0 : OrdineElenco.ConfrontaValori(c!, d!);
        }
    }
}
