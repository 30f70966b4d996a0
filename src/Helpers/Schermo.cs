using System.Windows;

namespace BraleTra.Helpers;

/// <summary>Un monitor: l'area intera e quella di lavoro in pixel, con la
/// sua scala.</summary>
public readonly struct Schermo
{
    public Schermo(Rect areaPx, Rect lavoroPx, double scala)
    {
        AreaPx = areaPx;
        LavoroPx = lavoroPx;
        // A zero or negative scale becomes 1, so conversions to points never divide by zero.
        Scala = scala > 0 ? scala : 1;
    }

    public Rect AreaPx { get; }

    public Rect LavoroPx { get; }

    public double Scala { get; }

    /// <summary>L'area di lavoro in punti indipendenti dal dispositivo.</summary>
    public Rect LavoroDip => Schermi.InPunti(LavoroPx, Scala);
}
