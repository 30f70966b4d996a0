using System.Windows.Controls;
using BraleTra.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Un gruppo di scelte (linguette fatte di pulsanti di scelta) guidato da codice.
/// </summary>
internal static class GruppoDiScelte
{
    /// <summary>
    /// Preme la scelta come un clic: un <see cref="PulsanteDiScelta"/> passa dal suo clic, con
    /// Click e Command; un pulsante di scelta qualunque si accende.
    /// </summary>
    public static void Premi(RadioButton scelta)
    {
        if (scelta == null || !scelta.IsEnabled) return;
        if (scelta is PulsanteDiScelta pulsante) pulsante.PremiComeUnClic();
        else scelta.IsChecked = true;
    }
}
