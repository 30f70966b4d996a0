using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>
/// Un gruppo del riquadro doppioni visto dall'interfaccia: le copie identiche di un file, una
/// riga per copia, con la copia da tenere che non si può spuntare.
/// </summary>
public sealed class GruppoDoppioni : ObservableObject
{
    private bool _espanso;

    public GruppoDoppioni(DuplicateGroup modello, System.Action quandoCambia, bool espanso = false)
    {
        _espanso = espanso;
        Modello = modello;
        // If the group has no keeper, the empty string is used as the keeper path when comparing.
        var daTenere = modello.Keeper?.FullPath ?? "";
        foreach (var copia in modello.Files)
            Righe.Add(new RigaDoppione(copia,
                string.Equals(copia.FullPath, daTenere, System.StringComparison.OrdinalIgnoreCase), quandoCambia));
    }

    public DuplicateGroup Modello { get; }

    public ObservableCollection<RigaDoppione> Righe { get; } = new();

    /// <summary>Il nome della copia da tenere.</summary>
    public string Titolo => Modello.Keeper?.Name ?? "";

    public string SizeReadable => Modello.SizeReadable;
    public string WastedReadable => Modello.WastedReadable;

    /// <summary>«3 copie», letto per quante sono le righe del gruppo.</summary>
    public string CopieTesto => Loc.T("{0} copie", "{0} copies", Righe.Count.ToString());

    /// <summary>La frase che riassume il gruppo: quante copie e quanto si libera tenendone una.</summary>
    public string Riepilogo => RiepilogoDi(Righe.Count, Modello.WastedBytes);

    /// <summary>
    /// Negative byte counts are clamped to zero before formatting. For example, 1200 copies and -5
    /// bytes give "1,200 identical copies · free" followed by zero bytes, with the separator
    /// depending on the current culture.
    /// </summary>
    internal static string RiepilogoDi(int copie, long liberabili)
        => Loc.T(
            "{0} copie identiche · liberi {1} tenendone una",
            "{0} identical copies · free {1} by keeping one",
            copie.ToString("N0"),
            CleanupService.FormatBytes(System.Math.Max(0, liberabili)));

    /// <summary>Spunta le copie in più del gruppo, o le toglie tutte; la copia da tenere resta fuori.</summary>
    public void ScegliLeCopieInPiu(bool scegli)
    {
        // Passing false clears every row; passing true ticks every row except the keeper.
        foreach (var riga in Righe)
            riga.Selezionato = scegli && riga.Selezionabile;
    }

    /// <summary>Avvisa la tabella che il numero di copie, lo spazio liberabile e il riepilogo
    /// del gruppo vanno riletti.</summary>
    public void Aggiorna()
    {
        // These texts depend on Righe.Count and the model, but nothing raises their change notices
        // when those change, so callers must invoke this method.
        OnPropertyChanged(nameof(CopieTesto));
        OnPropertyChanged(nameof(WastedReadable));
        OnPropertyChanged(nameof(Riepilogo));
    }

    public bool Espanso
    {
        get => _espanso;
        set => SetProperty(ref _espanso, value);
    }
}
