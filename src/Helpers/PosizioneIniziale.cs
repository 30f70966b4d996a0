using System;
using System.Windows;

namespace BraleTra.Helpers;

/// <summary>
/// Dove e quanto grande si apre la finestra principale sul monitor di partenza.
/// </summary>
public static class PosizioneIniziale
{
    /// <summary>
    /// La finestra più piccola, in punti, col testo normale: sotto i 960 punti il menu a sinistra
    /// e una pagina a due colonne non stanno più affiancati, sotto i 600 la pagina non mostra
    /// più del suo titolo e di una riga. Col testo grande cresce con il testo.
    /// </summary>
    public static readonly Size Minimo = new(960, 600);

    /// <summary>Quanto cresce il minimo col testo grande.</summary>
    internal const double ConTestoGrande = 1.2;

    /// <summary>La misura minima dentro l'area data: mai più grande dell'area stessa.</summary>
    public static Size MinimeDentro(Rect area, bool testoGrande)
    {
        double f = testoGrande ? ConTestoGrande : 1;
        return new Size(Math.Min(Minimo.Width * f, Math.Max(0, area.Width)),
                        Math.Min(Minimo.Height * f, Math.Max(0, area.Height)));
    }

    /// <summary>
    /// Il rettangolo in pixel della finestra sullo schermo: tutta l'area di lavoro se ingrandita,
    /// altrimenti la misura voluta (in punti, cresciuta col testo) dentro l'area e al centro.
    /// </summary>
    public static Rect InPixelSu(Schermo schermo, double larghezza, double altezza, double fattoreDelTesto,
        bool ingrandita)
    {
        var area = schermo.LavoroPx;
        if (ingrandita || area.IsEmpty) return area;
        double f = double.IsNaN(fattoreDelTesto) || fattoreDelTesto < 1 ? 1 : fattoreDelTesto;
        double w = Math.Min(larghezza * f * schermo.Scala, area.Width);
        double h = Math.Min(altezza * f * schermo.Scala, area.Height);
        return new Rect(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
    }
}
