using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Rappresenta un'app con aggiornamenti disponibili. ObservableObject per
/// far aggiornare la TextBlock Stato inline durante l'aggiornamento.
/// </summary>
public partial class UpdateItem : ObservableObject
{
    /// <summary>
    /// Every new update starts out selected.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
    [ObservableProperty] private string _stato = Loc.T("Pronto da installare", "Ready to install");
    /// <summary>
    /// Livello carries key words, not text to display, so it is never translated; the row colour
    /// keys on these exact five values.
    /// </summary>
    [ObservableProperty] private string _livello = "pronto"; // pronto | lavoro | ok | attenzione | errore -> colore della riga

    /// <summary>
    /// Label for the checkbox, so screen readers announce the app and both versions.
    /// </summary>
    public string NomeDellaScelta => Loc.T("Aggiorna {0} da {1} a {2}", "Update {0} from {1} to {2}", Name, CurrentVersion, AvailableVersion);

    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string AvailableVersion { get; set; } = "";
    public ImageSource? IconSource { get; set; }

    /// <summary>La prima lettera del nome, maiuscola, oppure "?" se il nome manca.</summary>
    public string InitialLetter => !string.IsNullOrEmpty(Name) ? Name.Substring(0, 1).ToUpperInvariant() : "?";

    /// <summary>
    /// Includes Stato, so the text changes as the installation moves forward.
    /// </summary>
    public override string ToString() => $"{Name}, {CurrentVersion} → {AvailableVersion}, {Stato}";
}
