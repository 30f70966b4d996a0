/*
 * View models for the system cleanup summary: each PuliziaVoce wraps a source object and reads or
 * writes its tick through delegates, and each PuliziaSezione groups items and derives totals, a
 * three-state tick and a summary text from them. An item reports a tick change through
 * SelectionChanged, while the section's bulk tick uses SetSelectedQuiet on each item and then
 * raises SelezioneCambiata once. The section's computed properties are not re-announced by
 * themselves: RefreshTotals must be called after items or ticks change. Cleaning runs through the
 * Pulisci delegate, which the owner assigns.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>
/// Una voce del riepilogo della pulizia di sistema.
/// </summary>
public sealed class PuliziaVoce : ObservableObject
{
    /// <summary>
    /// The tick is not stored here; these delegates read and write it on whatever holds that state,
    /// so IsSelected reflects that holder.
    /// </summary>
    private readonly Func<bool> _getSelected;
    private readonly Action<bool> _setSelected;
    /// <summary>
    /// Created on first access and then reused, so bindings always get the same command instance.
    /// </summary>
    private CommunityToolkit.Mvvm.Input.IRelayCommand? _nonPulireMai;

    /// <summary>
    /// Raised after a tick change through IsSelected and after the never-clean toggle;
    /// SetSelectedQuiet does not raise it.
    /// </summary>
    public System.Action? SelectionChanged { get; set; }

    public bool DiSerie { get; init; }

    public PuliziaVoce(object source, string name, string description, long sizeBytes,
        Func<bool> getSelected, Action<bool> setSelected, bool isIrreversible = false,
        bool isDelicata = false)
    {
        Source = source;
        Name = name;
        Description = description;
        SizeBytes = sizeBytes;
        _getSelected = getSelected;
        _setSelected = setSelected;
        IsIrreversible = isIrreversible;
        IsDelicata = isDelicata;
    }

    public string Name { get; }
    public string Description { get; }
    public long SizeBytes { get; }

    /// <summary>
    /// In-use items get a suffix saying they stay; otherwise only the formatted size is shown.
    /// </summary>
    public string SizeReadable => InUso
        ? CleanupService.FormatBytes(SizeBytes) + " · " + Loc.T("in uso, resta", "in use, stays")
        : CleanupService.FormatBytes(SizeBytes);

    public bool InUso { get; init; }

    /// <summary>
    /// Bytes that count toward totals: zero when the item is in use or cannot be ticked, e.g. a 5
    /// MB item marked never-clean contributes 0.
    /// </summary>
    public long BytesLiberabili => !InUso && SiPuoSpuntare ? SizeBytes : 0L;

    public object Source { get; }
    public bool IsIrreversible { get; }
    public bool IsDelicata { get; }

    /// <summary>
    /// True only for delicate items that are not also irreversible.
    /// </summary>
    public bool MostraDelicata => IsDelicata && !IsIrreversible;

    public string InUsoTesto
    {
        get
        {
            // Empty for sources other than CleanupCategory or with no in-use bytes; otherwise
            // Loc.N picks singular or plural from InUsoCount and fills {1} with the formatted
            // in-use size.
            if (Source is not CleanupCategory c || c.InUsoBytes <= 0) return "";
            return Loc.N(c.InUsoCount,
                "1 file ({1}) in uso da un programma aperto: si pulirà quando lo chiudi.",
                "{0} file ({1}) in uso da programmi aperti: si puliranno quando li chiudi.",
                "1 file ({1}) in use by an open program: it will be cleaned when you close it.",
                "{0} files ({1}) in use by open programs: they will be cleaned when you close them.",
                CleanupService.FormatBytes(c.InUsoBytes));
        }
    }

    /// <summary>
    /// Every CleanupCategory can be excluded except the one whose special action empties the
    /// recycle bin.
    /// </summary>
    public bool SiPuoEscludere => Source is CleanupCategory c && c.SpecialAction != "EmptyRecycleBin";

    /// <summary>Per i browser e le app: l'icona del programma, presa dai suoi
    /// processi o, in mancanza, dal nome; per le altre voci null.</summary>
    public ImageSource? IconaProgramma
    {
        get
        {
            // Any failure while looking up an icon yields null, so the getter does not throw into
            // the binding.
            try
            {
                if (Source is BrowserCleanupCategory browser)
                    return IconeDeiProgrammi.PerProcessi(
                               BrowserCleanupService.ProcessiDelBrowser(browser.BrowserName))
                           ?? IconeDeiProgrammi.NelTesto(Name); // l'icona presa dal programma vince
                if (Source is AppCleanupCategory app)
                    return IconeDeiProgrammi.PerProcessi(app.Processi)
                           ?? IconeDeiProgrammi.NelTesto(Name);
                return null;
            }
            catch { return null; }
        }
    }

    public bool MaiPulita
    {
        // The flag lives on the CleanupCategory itself; for other sources it reads false and the
        // setter does nothing.
        get => Source is CleanupCategory c && c.MaiPulita;
        private set { if (Source is CleanupCategory c) c.MaiPulita = value; }
    }

    /// <summary>Gli elementi «non pulire mai» non si spuntano.</summary>
    public bool SiPuoSpuntare => !MaiPulita &&
                                 (Source is not CleanupCategory c || c.NonOraPerche.Length <= 0);

    public string TestoNonPulireMai => MaiPulita
        ? Loc.T("Pulisci di nuovo", "Clean again")
        : Loc.T("Non pulire mai", "Never clean");

    public string NomeNonPulireMai =>
        (MaiPulita
            ? Loc.T("Pulisci di nuovo: {0}", "Clean again: {0}")
            : Loc.T("Non pulire mai: {0}", "Never clean: {0}")).Replace("{0}", Name);

    /// <summary>
    /// Flips the category's exception through Eccezioni and mirrors the returned state onto the
    /// category.
    /// </summary>
    public CommunityToolkit.Mvvm.Input.IRelayCommand NonPulireMaiCommand =>
        _nonPulireMai ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            // Only CleanupCategory sources can be protected; for any other source the command does
            // nothing.
            if (Source is not CleanupCategory cat) return;
            bool nuovo = Eccezioni.Correnti.Inverti(
                "pulizia", Eccezioni.ChiaveDellaCategoria(cat),
                cat.Name, DateTime.Now);
            MaiPulita = nuovo;
            // Chi si protegge non si pulisce: la spunta si toglie.
            if (nuovo) IsSelected = false;
            OnPropertyChanged(nameof(MaiPulita));
            OnPropertyChanged(nameof(SiPuoSpuntare));
            OnPropertyChanged(nameof(BytesLiberabili));
            // Raised even when the tick did not change, because BytesLiberabili changes with the
            // protection and the owner's totals depend on it.
            SelectionChanged?.Invoke();
            OnPropertyChanged(nameof(TestoNonPulireMai));
            OnPropertyChanged(nameof(NomeNonPulireMai));
        });

    /// <summary>Cambia la spunta senza avvisare la sezione; niente se la
    /// spunta è già allineata.</summary>
    internal void SetSelectedQuiet(bool value)
    {
        // Returning early on an unchanged value avoids a redundant notification.
        if (_getSelected() == value) return;
        _setSelected(value);
        OnPropertyChanged(nameof(IsSelected));
    }

    public bool IsSelected
    {
        get => _getSelected();
        set
        {
            // SelectionChanged fires only on a real change, so setting the same value does not
            // make the owner recompute.
            if (_getSelected() == value) return;
            _setSelected(value);
            OnPropertyChanged(nameof(IsSelected));
            SelectionChanged?.Invoke();
        }
    }
}

/// <summary>Una sezione della pulizia di sistema, con le sue voci e il suo totale.</summary>
public sealed class PuliziaSezione : ObservableObject
{
    /// <summary>
    /// Format strings whose {0} is filled with the section title.
    /// </summary>
    public static string FormatoIncludi => Loc.T("{0}: includi nella pulizia", "{0}: include in the cleanup");
    public static string FormatoVoci => Loc.T("{0}: mostra o nascondi le singole voci", "{0}: show or hide the individual items");
    private bool _dettagli;
    private double _quota;
    private string _testoQuandoVuota;
    private bool _analizzato;

    public PuliziaSezione(string key, string title, string subtitle, string icon,
                          string colore, string coloreSoft, string testoDelicate,
                          string emptyText)
    {
        Key = key;
        Title = title;
        Subtitle = subtitle;
        Icon = icon;
        Colore = colore;
        ColoreSoft = coloreSoft;
        TestoDelicate = testoDelicate;
        _testoQuandoVuota = emptyText;
    }

    public string Key { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string Icon { get; }
    public string Colore { get; }
    public string ColoreSoft { get; }

    public string TestoDelicate { get; }

    /// <summary>
    /// Adding or removing items does not re-announce the computed properties below; RefreshTotals
    /// does that.
    /// </summary>
    public ObservableCollection<PuliziaVoce> Voci { get; } = new();

    public bool HasVoci => Voci.Count > 0;

    /// <summary>Il testo per la sezione vuota, mostrato solo dopo l'analisi.</summary>
    public string EmptyText => Analizzato ? _testoQuandoVuota : "";

    public void CambiaTestoQuandoVuota(string testo)
    {
        // A null text is stored as an empty string.
        _testoQuandoVuota = testo ?? "";
        OnPropertyChanged(nameof(EmptyText));
    }

    /// <summary>
    /// Only a real change also re-announces EmptyText and VuotaDopoLAnalisi, which both depend on
    /// this flag.
    /// </summary>
    public bool Analizzato { get => _analizzato; set { if (SetProperty(ref _analizzato, value, nameof(Analizzato)))
                                           { OnPropertyChanged(nameof(EmptyText));
                                             OnPropertyChanged(nameof(VuotaDopoLAnalisi)); } } }

    /// <summary>
    /// Sums BytesLiberabili, so in-use and never-clean items count as zero.
    /// </summary>
    public long TotalBytes => Voci.Sum(v => v.BytesLiberabili);
    public string TotalReadable => CleanupService.FormatBytes(TotalBytes);
    /// <summary>Quanto si libera con le sole voci spuntate.</summary>
    public string SelectedReadable => CleanupService.FormatBytes(
        Voci.Where(v => v.IsSelected).Sum(v => v.BytesLiberabili));
    /// <summary>
    /// Counts any ticked item, even one whose BytesLiberabili is zero.
    /// </summary>
    public bool HasSelection => Voci.Any(v => v.IsSelected);

    /// <summary>
    /// Changing the share re-announces both column widths derived from it.
    /// </summary>
    public double Quota
    {
        get => _quota;
        set { if (SetProperty(ref _quota, value, nameof(Quota)))
              { OnPropertyChanged(nameof(LarghezzaQuota));
                OnPropertyChanged(nameof(LarghezzaResto)); } }
    }
    /// <summary>
    /// Star widths split a row by Quota, e.g. 0.3 gives 0.3* and 0.7*; the 0.0001 floor keeps both
    /// columns positive, so Quota 1 gives the rest 0.0001*.
    /// </summary>
    public GridLength LarghezzaQuota => new(Math.Max(Quota, 0.0001), GridUnitType.Star);
    public GridLength LarghezzaResto => new(Math.Max(1.0 - Quota, 0.0001), GridUnitType.Star);

    public bool Dettagli
    {
        get => _dettagli;
        set => SetProperty(ref _dettagli, value, nameof(Dettagli));
    }

    /// <summary>Stato totale della spunta: vuota, tutta, oppure alcune scelte
    /// (indeterminato).</summary>
    public bool? Selezione
    {
        get
        {
            // An empty section reads as unticked.
            if (Voci.Count == 0) return false;
            int scelte    = Voci.Count(v => v.IsSelected);
            // Already ticked items count as tickable even if they can no longer be ticked, e.g.
            // two ticked plus one never-clean unticked gives 2 of 2, so the state is true.
            int pulibili  = Voci.Count(v => v.SiPuoSpuntare || v.IsSelected);
            if (scelte == 0) return false;
            return scelte >= pulibili ? true : null;
        }
        set
        {
            if (value == null) return;   // lo stato indeterminato si ottiene da solo
            // Ticking all skips items that cannot be ticked, while clearing reaches every item;
            // quiet updates avoid one callback per item, and a single SelezioneCambiata follows.
            foreach (var v in Voci)
                if (value == true && !v.SiPuoSpuntare) continue;   // «non pulire mai» resta fuori
                else v.SetSelectedQuiet(value == true);
            SelezioneCambiata?.Invoke();
        }
    }

    public System.Action? SelezioneCambiata { get; set; }

    /// <summary>«3 voci · 2 scelte» — così si legge il riepilogo senza aprire le voci.</summary>
    public string RiepilogoText
    {
        get
        {
            // An empty section gives an empty text; otherwise the wording depends on counts, e.g.
            // 3 items with 2 ticked reads "3 items · 2 chosen".
            if (Voci.Count == 0) return "";
            int scelte = Voci.Count(v => v.IsSelected);
            return scelte == 0
                ? ( Voci.Count == 1 ? Loc.T("1 voce · non scelta", "1 item · not chosen") : Loc.T("{0} voci · nessuna scelta", "{0} items · none chosen", Voci.Count) )
                : scelte == Voci.Count
                    ? ( Voci.Count == 1 ? Loc.T("1 voce · scelta", "1 item · chosen") : Loc.T("{0} voci · tutte scelte", "{0} items · all chosen", Voci.Count) )
                    : ( scelte == 1 ? Loc.T("{0} voci · 1 scelta", "{0} items · 1 chosen", Voci.Count) : Loc.T("{0} voci · {1} scelte", "{0} items · {1} chosen", Voci.Count, scelte) );
        }
    }

    /// <summary>L'avviso resta finché una voce delicata è scelta.</summary>
    public bool MostraAvviso => Voci.Any(v => v.IsSelected && v.IsDelicata);

    /// <summary>
    /// With items, true if any item is irreversible; with none, it falls back to whether the key is
    /// "Cestino".
    /// </summary>
    public bool Irreversibile =>
        Voci.Count > 0 ? Voci.Any(v => v.IsIrreversible) : Key == "Cestino";

    public bool VuotaDopoLAnalisi => Analizzato && Voci.Count == 0;

    /// <summary>
    /// Runs the Pulisci delegate on this section; until the owner assigns it, the default completes
    /// without doing anything.
    /// </summary>
    public IAsyncRelayCommand CleanCommand => cleanCommand
        ??= new AsyncRelayCommand(() => Pulisci(this));
    public IRelayCommand ToggleDettagliCommand => toggleDettagliCommand
        ??= new RelayCommand(() => { Dettagli = !Dettagli; });
    private AsyncRelayCommand? cleanCommand;
    private RelayCommand? toggleDettagliCommand;
    /// <summary>
    /// Assigned by the owner to perform the cleaning for a section.
    /// </summary>
    internal Func<PuliziaSezione, Task> Pulisci = _ => Task.CompletedTask;

    /// <summary>
    /// Call after items or ticks change; EmptyText and Dettagli are not among the properties
    /// re-announced here.
    /// </summary>
    public void RefreshTotals()
    {
        OnPropertyChanged(nameof(HasVoci));
        OnPropertyChanged(nameof(TotalBytes));
        OnPropertyChanged(nameof(TotalReadable));
        OnPropertyChanged(nameof(SelectedReadable));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(Selezione));
        OnPropertyChanged(nameof(RiepilogoText));
        OnPropertyChanged(nameof(MostraAvviso));
        OnPropertyChanged(nameof(Irreversibile));
        OnPropertyChanged(nameof(VuotaDopoLAnalisi));
    }
}
