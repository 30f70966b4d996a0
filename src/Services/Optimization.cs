using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;

namespace BraleTra.Services;

public class Optimization : ObservableObject
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Icona { get; set; } = "Flash24";

    private bool _isApplied;
    public bool IsApplied
    {
        get => _isApplied;
        // Stato, LivelloStato, NomeAzione and NomeDellAzione all derive from IsApplied, so each is
        // raised again only when the value really changed.
        set { if (SetProperty(ref _isApplied, value)) { OnPropertyChanged(nameof(Stato)); OnPropertyChanged(nameof(LivelloStato)); OnPropertyChanged(nameof(NomeAzione)); OnPropertyChanged(nameof(NomeDellAzione)); } }
    }

    /// <summary>
    /// Starts selected, so a new optimization is included unless it is unchecked.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Stato is not raised when the language changes. A bound view keeps the old text until
    /// IsApplied changes.
    /// </summary>
    public string Stato => IsApplied ? Loc.T("OK", "OK") : Loc.T("Da applicare", "To apply");

    // Il livello del pallino di stato: "ok" se applicata, "nd" altrimenti.
    public string LivelloStato => IsApplied ? "ok" : "nd";

    // In che direzione va il click: applicare o annullare.
    public string NomeAzione => IsApplied ? Loc.T("Annulla", "Undo") : Loc.T("Applica", "Apply");

    // Il nome completo dell'azione Applica/Annulla («Applica “Piano prestazioni”»).
    public string NomeDellAzione => IsApplied
        ? Loc.T("Annulla “{0}”: torna l’impostazione di Windows", "Undo “{0}”: the Windows setting comes back", Name)
        : Loc.T("Applica “{0}”", "Apply “{0}”", Name);

    // La scelta fra le ottimizzazioni ancora da applicare (un checkbox, non un'impostazione già fatta).
    public string NomeDellaScelta => Loc.T("Includi “{0}” fra le ottimizzazioni da applicare",
        "Include “{0}” in the optimizations to apply", Name);

    /// <summary>
    /// Used as the accessible text, for example "Piano prestazioni, Da applicare".
    /// </summary>
    public override string ToString() => Name + ", " + Stato;
}
