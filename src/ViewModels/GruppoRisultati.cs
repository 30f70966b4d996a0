/*
 * Keeps every result of one category in Voci and copies a page of them into Visibili, so a large
 * group never displays all its rows at once. The constructor subscribes to changes in Voci. Items
 * appended at the end fill Visibili up to the current limit, and any other change rebuilds
 * Visibili from the start. MostraAltriCommand raises the limit by one page and appends the next
 * rows. The count and the select-all properties are announced again only when Aggiorna is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using Recupero = BraleTra.Services.Recupero;

namespace BraleTra.ViewModels;

/// <summary>
/// Un gruppo dei file trovati, per categoria.
/// </summary>
public sealed class GruppoRisultati : ObservableObject
{
    /// <summary>
    /// Page size. It is both the starting limit and the step that each MostraAltriCommand click
    /// adds.
    /// </summary>
    internal const int RigheAllaVolta = 100;

    private bool _aperto;
    private RelayCommand? _mostraAltri;
    private RelayCommand? _scegliTutti;
    private RelayCommand? _nonSceglierneNessuno;

    /// <summary>
    /// Upper bound on Visibili.Count. It grows by RigheAllaVolta per click and never shrinks, so a
    /// rebuild after a removal keeps the pages already opened.
    /// </summary>
    private int _quanteMostrare = RigheAllaVolta;

    /// <summary>
    /// Tutti i file del gruppo.
    /// </summary>
    public ObservableCollection<VoceRecupero> Voci { get; } = [];

    /// <summary>
    /// Quello che si vede davvero: una pagina alla volta, perché troppe righe insieme rallentano.
    /// </summary>
    public ObservableCollection<VoceRecupero> Visibili { get; } = [];

    /// <summary>
    /// La chiave è il nome interno della categoria ("documenti", "video", …).
    /// </summary>
    public GruppoRisultati(string chiave)
    {
        Chiave = chiave;
        // A category that starts closed also hides the show-more button until it is opened.
        _aperto = !Recupero.CategorieRisultati.ChiusoDiSerie(chiave);
        var (it, en) = Recupero.CategorieRisultati.Nome(chiave);
        Nome = Loc.T(it, en);
        var (spiegaIt, spiegaEn) = Recupero.CategorieRisultati.Spiegazione(chiave);
        // An empty Italian text means there is no explanation, and HaSpiegazione is then false.
        Spiegazione = spiegaIt.Length == 0 ? "" : Loc.T(spiegaIt, spiegaEn);
        Icona = Recupero.CategorieRisultati.Icona(chiave);

        Voci.CollectionChanged += SincronizzaVisibili;
    }

    public string Chiave { get; }
    public string Nome { get; }
    public string Icona { get; }
    public string Spiegazione { get; }
    public bool HaSpiegazione => Spiegazione.Length > 0;

    private void SincronizzaVisibili(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Quelli aggiunti in coda vanno in coda anche qui, finché c'è posto nella pagina.
        // Tutto il resto cambia l'ordine e si riallinea intero.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null
            && e.NewStartingIndex == Voci.Count - e.NewItems.Count)
        {
            // This runs only when the new items sit at the end of Voci: adding 3 items to reach
            // 103 needs NewStartingIndex 100. Items beyond the limit are left out, and
            // CeNeSonoAltri then counts them.
            foreach (VoceRecupero nuova in e.NewItems)
            {
                if (Visibili.Count < _quanteMostrare) Visibili.Add(nuova);
            }
        }
        else
        {
            // Inserts, removals, replacements, moves and resets rebuild the page from index 0 up
            // to the limit.
            Visibili.Clear();
            for (var i = 0; i < Voci.Count && i < _quanteMostrare; i++) Visibili.Add(Voci[i]);
        }
        AggiornaAltri();
    }

    /// <summary>Se restano file non ancora visti dentro Visibili.</summary>
    public bool CeNeSonoAltri => Voci.Count > Visibili.Count;

    /// <summary>Il pulsante non si fa vedere dentro un gruppo chiuso.</summary>
    public bool PulsanteAltriVisibile => _aperto && CeNeSonoAltri;

    public string EtichettaMostraAltri
    {
        get
        {
            var restano = Voci.Count - Visibili.Count;
            // With 250 files and 100 visible, 150 remain and the label offers 100; with only 40
            // remaining it offers 40.
            var quanti = Math.Min(RigheAllaVolta, restano);
            return Loc.T("Mostra altri {0} (ne restano {1})", "Show {0} more ({1} left)", quanti, restano);
        }
    }

    public IRelayCommand MostraAltriCommand => _mostraAltri ??= new RelayCommand(() =>
    {
        _quanteMostrare += RigheAllaVolta;
        // This starts from the current Visibili.Count, so rows already shown are not added twice:
        // with the limit at 200 and 100 visible, it adds Voci[100] to Voci[199].
        for (var i = Visibili.Count; i < Voci.Count && i < _quanteMostrare; i++) Visibili.Add(Voci[i]);
        AggiornaAltri();
    });

    private void AggiornaAltri()
    {
        OnPropertyChanged(nameof(CeNeSonoAltri));
        OnPropertyChanged(nameof(PulsanteAltriVisibile));
        OnPropertyChanged(nameof(EtichettaMostraAltri));
    }

    public string Conteggio => Voci.Count == 1
        ? Loc.T("1 file", "1 file")
        : Loc.T("{0} file", "{0} files", Voci.Count);

    public bool Aperto
    {
        get => _aperto;
        set
        {
            // The button's visibility depends on _aperto, so it is re-announced only when the
            // value really changes.
            if (SetProperty(ref _aperto, value)) OnPropertyChanged(nameof(PulsanteAltriVisibile));
        }
    }

    public bool DiSistema => Chiave == "sistema";
    public bool Spento => Chiave == "non-si-aprono";
    public double Opacita => Spento ? 0.72 : 1;

    /// <summary>Quanti qui dentro si possono davvero riportare indietro.</summary>
    public int QuantiSiPossono => Voci.Count(v => v.SiPuoRecuperare);
    public bool SiPuoScegliereTutto => QuantiSiPossono > 0;

    public string EtichettaScegliTutti
    {
        get
        {
            var (it, en) = Recupero.CategorieRisultati.ScegliTutti(Chiave);
            return $"{Loc.T(it, en)} ({QuantiSiPossono})";
        }
    }

    public IRelayCommand ScegliTuttiCommand => _scegliTutti ??= new RelayCommand(() =>
    {
        // Items that cannot be recovered are left as they are, while NonSceglierneNessunoCommand
        // clears every item.
        foreach (var voce in Voci.Where(v => v.SiPuoRecuperare)) voce.Scelto = true;
    });

    public IRelayCommand NonSceglierneNessunoCommand => _nonSceglierneNessuno ??=
        new RelayCommand(() => { foreach (var voce in Voci) voce.Scelto = false; });

    /// <summary>
    /// Changes to Voci refresh only the paging properties, so call this after filling the group or
    /// after recoverability changes.
    /// </summary>
    internal void Aggiorna()
    {
        OnPropertyChanged(nameof(Conteggio));
        OnPropertyChanged(nameof(QuantiSiPossono));
        OnPropertyChanged(nameof(SiPuoScegliereTutto));
        OnPropertyChanged(nameof(EtichettaScegliTutti));
    }
}
