using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>
/// Una grafica modesta: c'è un'accelerazione, ma non piena, oppure la scheda video non regge le
/// texture grandi. Lì il disegno si fa leggero (<see cref="Movimento.Leggero"/>).
/// </summary>
public static class GraficaModesta
{
    /// <summary>La texture più piccola che una grafica non modesta regge.</summary>
    internal const int TexturePiena = 4096;

    public static bool Attiva => Modesta(PrimoFotogramma.LivelloDiAccelerazione, LatoTextureMassimo());

    /// <summary>Con un'accelerazione parziale, o con texture più piccole di <see cref="TexturePiena"/>.</summary>
    internal static bool Modesta(int livello, int latoTexture) =>
        livello == 1 || (livello >= 2 && latoTexture > 0 && latoTexture < TexturePiena);

    private static int LatoTextureMassimo()
    {
        try
        {
            var s = RenderCapability.MaxHardwareTextureSize;
            return (int)System.Math.Min(s.Width, s.Height);
        }
        catch { return 0; }
    }
}
