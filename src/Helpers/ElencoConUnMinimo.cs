using System;
using System.Windows.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Dà alla griglia di una pagina l'altezza del foglio che la fa scorrere, così la
/// riga dell'elenco prende tutto lo spazio che avanza; se non basta a dare
/// all'elenco il suo minimo, la griglia cresce e la pagina scorre come ogni altra.
/// </summary>
public static class ElencoConUnMinimo
{
    /// <summary>
    /// L'altezza della griglia: quella della finestra, e mai meno delle righe
    /// fisse più il minimo dell'elenco.
    /// </summary>
    public static double Altezza(double finestra, double fisso, double minimo) =>
        Math.Max(Math.Max(0, finestra), fisso + minimo);

    /// <summary>
    /// Collega la griglia alla misura del proprio foglio: si ricalcola quando il
    /// foglio cambia dimensione e a ogni aggiornamento del layout della griglia.
    /// </summary>
    public static void Collega(ScrollViewer scorrimento, Grid radice, int rigaElenco, double minimo) =>
        Collega(scorrimento, radice, rigaElenco, minimo, null);

    /// <summary>
    /// Come Collega, con la condizione che decide ogni volta se il rimedio vale
    /// ancora: quando è falsa la griglia torna alla propria altezza automatica.
    /// </summary>
    public static void Collega(ScrollViewer scorrimento, Grid radice, int rigaElenco,
        double minimo, Func<bool>? conElenco)
    {
        void Aggiorna()
        {
            if (conElenco is not null && !conElenco()) { if (!double.IsNaN(radice.Height)) radice.Height = double.NaN; return; }
            // Before the viewer has a real height there is nothing to fit; the grid keeps its
            // current height.
            if (scorrimento.ViewportHeight <= 0) return;
            double fisso = 0;
            for (int i = 0; i < radice.RowDefinitions.Count; i++)
                if (i != rigaElenco) fisso += radice.RowDefinitions[i].ActualHeight;
            double margini = radice.Margin.Top + radice.Margin.Bottom;
            // Arrotondato per difetto, così una differenza di frazioni di pixel
            // non fa ripartire il layout.
            double datoNuovo = Math.Floor(Altezza(scorrimento.ViewportHeight - margini, fisso, minimo));
            // Un cambio sotto il mezzo pixel non si scrive: ogni scrittura
            // aggiorna il layout e richiama questo stesso calcolo.
            if (double.IsNaN(radice.Height) || Math.Abs(radice.Height - datoNuovo) > .5)
                radice.Height = datoNuovo;
        }
        // The handlers are never removed; they live as long as the viewer and the grid do.
        scorrimento.SizeChanged += (_, _) => Aggiorna();
        radice.LayoutUpdated += (_, _) => Aggiorna();
    }
}
