using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using BraleTra.Helpers;
using BraleTra.Modules;
using BraleTra.Services;
using BraleTra.Views;

namespace BraleTra.ViewModels;

/// <summary>Una lettura hardware: il nome "grezzo" del sensore accanto a quello già
/// ripulito per essere mostrato.</summary>
public sealed class SensorRow : ObservableObject
{
    private string _name = "", _display = "";

    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Display { get => _display; set => SetProperty(ref _display, value); }
}

/// <summary>Un blocco di funzioni della pagina «Tutte le funzioni», con il titolo della
/// sua sezione.</summary>
public sealed class BloccoFunzioni
{
    public ObservableCollection<IndexEntry> Voci { get; } = new();

    public BloccoFunzioni(string titolo) { Titolo = titolo; }

    public string Titolo { get; }
}

/// <summary>
/// Una voce del menu com'è registrata in <see cref="ModuleCatalog"/> (titolo, descrizione,
/// icona, gruppo), più le funzioni di <c>AppIndex</c> che contiene e lo stato che le dà
/// la sua ultima lettura.
/// </summary>
public sealed class VoceDelMenu
{
    /// <summary>L'etichetta breve che vedi nel menu.</summary>
    public string Titolo { get; init; } = "";
    /// <summary>La descrizione breve (resa, e cercata, accanto al titolo).</summary>
    public string Descrizione { get; init; } = "";
    public SymbolRegular Icona { get; init; }
    /// <summary>Il gruppo del menu a cui appartiene, per i colori.</summary>
    public string ColoreGruppo { get; init; } = "Generale";
    public Type? PageType { get; init; }
    /// <summary>Quel che c'è dentro questa voce del menu: le funzioni di <c>AppIndex</c> la
    /// cui pagina è questa.</summary>
    public List<IndexEntry> Dentro { get; init; } = new();
    public bool HaDentro => Dentro.Count > 0;

    /// <summary>Lo stato della voce secondo l'ultima lettura, vuoto se non ce n'è.</summary>
    public string Stato { get; init; } = "";
    /// <summary>La gravità dello stato di <see cref="Stato"/>: «da-guardare»/«da-sistemare»,
    /// vuoto se non c'è stato.</summary>
    public string Livello { get; init; } = "";

    /// <summary>Il testo letto per questa voce: il titolo, lo stato se c'è, e la
    /// descrizione.</summary>
    public string NomePerLettore =>
        Titolo + (Stato.Length > 0 ? ", " + Stato : "") + ". " + Descrizione;
}

/// <summary>Un gruppo del menu con le sue voci.</summary>
public sealed class GruppoDelMenu
{
    public string Titolo { get; init; } = "";
    public List<VoceDelMenu> Voci { get; init; } = new();
    /// <summary>
    /// The singular is handled separately because the format string alone would render "1 voci".
    /// </summary>
    public string Conto => Voci.Count == 1 ? Loc.T("1 voce", "1 item") : Loc.T("{0} voci", "{0} items", Voci.Count);
}

/// <summary>Vista di tutte le funzioni: il menu per gruppo con quel che contiene ogni voce,
/// e i blocchi delle funzioni per sezione, filtrabili con una casella di ricerca.</summary>
public sealed class TutteLeFunzioniViewModel : ObservableObject
{
    private readonly INavigationService _nav;
    private RelayCommand<IndexEntry>? _apriCommand;
    private bool _nessunRisultato;
    private RelayCommand<VoceDelMenu>? _apriVoce;
    private string _riepilogo = "";
    private string _ultimaImpronta = "";

    /// <summary>Il testo del campo di ricerca. Se non è vuoto la pagina mostra la ricerca
    /// via <c>AppIndex.Cerca</c>; se è vuoto, <see cref="Blocchi"/>
    /// torna a mostrare tutte le funzioni visibili via <c>AppIndex.VisibiliPer</c>.</summary>
    public string Filtro
    {
        get => _filtro;
        // InRicerca is derived from Filtro and has no setter, so it is notified here; Ricarica
        // runs first so the blocks are ready when the view reacts.
        set { if (SetProperty(ref _filtro, value)) { Ricarica(); OnPropertyChanged(nameof(InRicerca)); } }
    }
    private string _filtro = "";

    /// <summary>Vero mentre si sta cercando.</summary>
    public bool InRicerca => !string.IsNullOrWhiteSpace(Filtro);

    /// <summary>Le funzioni raggruppate per sezione (o i risultati della ricerca).</summary>
    public ObservableCollection<BloccoFunzioni> Blocchi { get; } = new();
    public ObservableCollection<GruppoDelMenu> Gruppi { get; } = new();

    public string Sottotitolo { get; private set; } = "";

    public string Riepilogo
    {
        get => _riepilogo;
        set => SetProperty(ref _riepilogo, value);
    }

    public bool NessunRisultato
    {
        get => _nessunRisultato;
        private set => SetProperty(ref _nessunRisultato, value);
    }

    public IRelayCommand<VoceDelMenu> ApriVoceCommand => _apriVoce ??= new RelayCommand<VoceDelMenu>(v =>
    {
        if (v?.PageType is not null) _nav.Navigate(v.PageType);
    });

    public IRelayCommand<IndexEntry> ApriCommand => _apriCommand ??= new RelayCommand<IndexEntry>(voce =>
    {
        if (voce?.PageType is null) return;
        // These static hand-offs must be set before Navigate, because the target page reads them
        // when it is shown; the guide key is left alone when the entry has none.
        if (!string.IsNullOrEmpty(voce.ChiaveGuida)) GuidePage.GuidaDaAprire = voce.ChiaveGuida;
        // The settings tab is always overwritten, even with an empty value, so a tab chosen
        // earlier is not reopened by mistake.
        SettingsPage.SchedaDaAprire = voce.SchedaImpostazioni;
        voce.PreparaLinguetta();
        _nav.Navigate(voce.PageType);
    });

    public TutteLeFunzioniViewModel(INavigationService nav)
    {
        _nav = nav;
        ComponiIlMenu();
        Ricarica();
    }

    /// <summary>Riesegue la composizione del menu (voci, stati, contenuti).</summary>
    public void Aggiorna() => ComponiIlMenu();

    /// <summary>Compone il menu per gruppo del catalogo; se il risultato non è cambiato
    /// rispetto all'ultima composizione lascia il menu com'è.</summary>
    private void ComponiIlMenu()
    {
        var esperto = AppModeState.IsExpert;
        var moduli = ModuleCatalog.VisibleFor(esperto).ToList();
        // Anchors exclude guide entries and entries without a page, so "Dentro" lists only
        // features that open a page directly.
        var ancoraggi = AppIndex.VisibiliPer(esperto).Where(e =>
                string.IsNullOrEmpty(e.ChiaveGuida) && e.PageType is not null).ToList();
        var gruppi = new List<GruppoDelMenu>();

        foreach (var gruppoDelCatalogo in moduli.GroupBy(m => m.Group))
        {
            var titoloGruppo = Loc.T(AppIndex.NomeGruppoIt(gruppoDelCatalogo.Key), AppIndex.NomeGruppoEn(gruppoDelCatalogo.Key));
            var gruppo = new GruppoDelMenu { Titolo = titoloGruppo };
            foreach (var m in gruppoDelCatalogo)
            {
                // The "all features" page is left out of its own menu, so the subtitle counts the
                // other items only.
                if (m.PageType == typeof(TutteLeFunzioniPage)) continue; // chi è qui è già arrivato
                var (badge, stato, esitoFunziona, daSistemare) = MainWindow.StatoDellaVoce(m.PageType.Name);
                // "da-sistemare" wins over "da-guardare" when both flags are set; with neither
                // flag the level stays empty and no badge colour applies.
                var livello = daSistemare ? "da-sistemare" : esitoFunziona ? "da-guardare" : "";
                gruppo.Voci.Add(new VoceDelMenu
                {
                    Titolo = Loc.T(m.TitleIt, m.TitleEn),
                    Descrizione = MainWindow.DescrizioneLungaDellaVoce(m.PageType.Name),
                    Icona = m.Icon,
                    ColoreGruppo = MainWindow.NomeDelGruppoPerIColori(m.Group),
                    PageType = m.PageType,
                    Dentro = ancoraggi.Where(e => e.PageType != m.PageType
                        || !string.Equals(e.TitleIt, m.TitleIt, StringComparison.Ordinal)).Where(e =>
                            MappaDelleSchedeContenitore(e.PageType) == m.PageType
                            && !moduli.Any(x => string.Equals(x.TitleIt, e.TitleIt, StringComparison.Ordinal))).ToList(),
                    Stato = stato,
                    Livello = livello,
                });
            }
            gruppi.Add(gruppo);
        }

        // The fingerprint must cover every field the view shows, or a changed status or
        // description would be skipped by the early return below.
        var impronta = Impronta(gruppi);
        // Rebuilding only when the fingerprint changes keeps the bound collection and its
        // selection stable on repeated refreshes; the Gruppi.Count check still forces the first
        // fill even when the fingerprint is empty.
        if (impronta == _ultimaImpronta && Gruppi.Count > 0) return;
        _ultimaImpronta = impronta;
        Gruppi.Clear();
        foreach (var gruppo in gruppi) Gruppi.Add(gruppo);
        var totaleVoci = gruppi.Sum(g => g.Voci.Count);
        Sottotitolo = Loc.T("Le altre {0} voci del menu, con quello che trovi dentro ognuna.",
            "The other {0} menu items, with what you find inside each one.", totaleVoci);
        // Sottotitolo has a private setter with no notification, so the change has to be raised by
        // hand here.
        OnPropertyChanged(nameof(Sottotitolo));
    }

    /// <summary>Impronta testuale del menu composto: cambia solo se cambia qualcosa di
    /// visibile (titoli, descrizioni, stati, icone, pagine e contenuti).</summary>
    internal static string Impronta(IEnumerable<GruppoDelMenu> gruppi)
    {
        var sb = new StringBuilder();
        foreach (var g in gruppi)
        {
            sb.Append('#').Append(g.Titolo);
            foreach (var v in g.Voci)
            {
                sb.Append('|').Append(v.Titolo).Append('~').Append(v.Descrizione)
                  .Append('~').Append(v.Stato).Append('~').Append(v.Livello).Append('~')
                  .Append(v.Icona).Append('~').Append(v.ColoreGruppo).Append('~')
                  .Append(v.PageType?.FullName);
                // Dentro may be null because its init can be overridden with null, so an empty
                // list stands in to keep the loop running.
                foreach (var e in v.Dentro ?? new List<IndexEntry>()) sb.Append('>').Append(e.TitleIt).Append('/').Append(e.PageType?.Name);
            }
        }
        return sb.ToString();
    }

    /// <summary>La pagina che contiene quella data (la stessa, se non è dentro un'altra).</summary>
    private static Type? MappaDelleSchedeContenitore(Type? pagina) => MappaDelleSchede.Dove(pagina).Item1 ?? pagina;

    /// <summary>Ricompone i blocchi per sezione: i risultati della ricerca se il filtro non
    /// è vuoto, altrimenti tutte le funzioni visibili.</summary>
    private void Ricarica()
    {
        var esperto = AppModeState.IsExpert;
        IEnumerable<IndexEntry> sorgente;
        // Whitespace-only text counts as no filter and shows every visible feature; a search
        // returns at most 200 results.
        if (!string.IsNullOrWhiteSpace(Filtro))
            sorgente = AppIndex.Cerca(Filtro, esperto, 200);
        else
            sorgente = AppIndex.VisibiliPer(esperto);
        // The source is materialised once so that grouping and the result count below enumerate it
        // only once.
        var voci = sorgente.ToList();

        Blocchi.Clear();
        // Sections keep the order in which they first appear in the source, while titles are
        // sorted within each section, ignoring case in the current culture.
        foreach (var gruppo in voci.GroupBy(v => v.Sezione))
        {
            var blocco = new BloccoFunzioni(gruppo.Key);
            foreach (var voce in gruppo.OrderBy(v => v.Titolo, StringComparer.CurrentCultureIgnoreCase)) blocco.Voci.Add(voce);
            Blocchi.Add(blocco);
        }
        // The empty-result flag is raised only while searching; an empty unfiltered list shows no
        // message.
        NessunRisultato = !string.IsNullOrWhiteSpace(Filtro) && voci.Count == 0;
        Riepilogo = string.IsNullOrWhiteSpace(Filtro)
            ? ""
            : voci.Count == 0
                ? Loc.T("Nessuna funzione trovata per questa ricerca.", "No feature found for this search.")
                : Loc.N(voci.Count,
                    "1 funzione trovata.", "{0} funzioni trovate.",
                    "1 feature found.", "{0} features found.");
    }

    // La sezione di una funzione è il suo «Contesto» troncato al primo punto medio:
    // «Silenzia/Potenzia · Scheda pratica» → «Silenzia/Potenzia».
    private static string Sezione(string contesto)
    {
        if (string.IsNullOrEmpty(contesto)) return "";
        int punto = contesto.IndexOf('·');
        // A dot at index 0 gives no section name, so the whole context is kept instead; for
        // example "· X" stays "· X".
        return punto > 0 ? contesto[..punto].Trim() : contesto.Trim();
    }
}
