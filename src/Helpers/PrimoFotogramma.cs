using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>
/// Quello che si sa della grafica già al primo fotogramma.
/// </summary>
public static class PrimoFotogramma
{
    /// <summary>
    /// Il livello di accelerazione grafica di WPF: 0 senza (disegno in software), 1 parziale,
    /// 2 piena.
    /// </summary>
    public static int LivelloDiAccelerazione => RenderCapability.Tier >> 16;
}
