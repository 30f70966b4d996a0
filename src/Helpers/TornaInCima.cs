using System;
using System.Windows;
using System.Windows.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Riporta in cima lo ScrollViewer quando il valore legato a
/// <c>Quando</c> cambia davvero.
///
/// Proprietà allegata e non una logica nella pagina, perché si mette sullo
/// ScrollViewer che contiene le stanze.
/// </summary>
public static class TornaInCima
{
    public static readonly DependencyProperty QuandoProperty =
        DependencyProperty.RegisterAttached(
            "Quando", typeof(object), typeof(TornaInCima),
            new PropertyMetadata(null, QuandoCambiato));

    public static object? GetQuando(DependencyObject o) => o.GetValue(QuandoProperty);

    public static void SetQuando(DependencyObject o, object? valore)
        => o.SetValue(QuandoProperty, valore);

    private static void QuandoCambiato(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        // Only a ScrollViewer responds, and only when the value truly changes.
        if (o is not ScrollViewer sv || !SiTorna(e.OldValue, e.NewValue)) return;
        sv.ScrollToTop();
        // E una volta calcolato il layout, quando il contenuto nuovo ha la sua altezza.
        sv.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, sv.ScrollToTop);
    }

    /// <summary>
    /// Prima impostazione (nessun valore precedente): no; lo stesso valore,
    /// a meno di una barra in coda o delle maiuscole: no.
    /// </summary>
    internal static bool SiTorna(object? prima, object? dopo)
    {
        // The first value set (none before) is the page loading, not a change, so nothing scrolls.
        if (prima is null) return false;
        string a = TrimEnd(prima.ToString());
        string b = TrimEnd(dopo?.ToString());
        return !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // A trailing backslash is ignored: "C:\dati\" and "c:\DATI" count as the same value.
        static string TrimEnd(string? s) => (s ?? "").TrimEnd('\\');
    }
}
