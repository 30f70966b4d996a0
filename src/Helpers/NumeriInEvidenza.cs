using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BraleTra.Helpers;

/// <summary>
/// Mette in evidenza i numeri di un testo: più grandi, con il carattere dei titoli e in
/// semigrassetto, così il dato principale si legge prima del resto.
/// Si aggancia a TextBlock.
/// </summary>
public static class NumeriInEvidenza
{
    public static readonly DependencyProperty TestoProperty =
        DependencyProperty.RegisterAttached("Testo", typeof(string), typeof(NumeriInEvidenza),
            new PropertyMetadata(null, TestoCambiato));

    public static string GetTesto(DependencyObject d) => (string)d.GetValue(TestoProperty);
    public static void   SetTesto(DependencyObject d, string? value)
        => d.SetValue(TestoProperty, value);

    // CultureInvariant, con il meno tipografico facoltativo davanti e le parti dopo punto o
    // virgola; un secondo al massimo per ogni ricerca.
    private static readonly Regex Numero =
        new(@"−?\d+(?:[.,]\d+)*", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>Il testo spezzato nei numeri e nel resto.</summary>
    internal static List<(string Testo, bool Numero)> Pezzi(string? testo)
        => Pezzi(testo, Numero);

    /// <summary>Come sopra, con la regola da usare.</summary>
    internal static List<(string Testo, bool Numero)> Pezzi(string? testo, Regex regola)
    {
        // Pieces come back in text order and, joined, rebuild the input exactly; null or empty
        // input gives an empty list.
        var pezzi = new List<(string, bool)>();
        if (string.IsNullOrEmpty(testo)) return pezzi;

        var fine = 0;
        try
        {
            foreach (Match m in regola.Matches(testo))
            {
                var prima = m.Index > 0 ? testo[m.Index - 1] : ' ';
                var dopo = m.Index + m.Length < testo.Length ? testo[m.Index + m.Length] : ' ';
                // 7/50 e 10:12 non sono quantità, e Gen14 neanche: non si stacca una
                // cifra da ciò che la tiene insieme.
                if (prima is '/' or ':' || dopo is '/' or ':' || char.IsLetter(prima))
                    continue;
                // The text between the previous kept number and this one becomes a plain piece;
                // numbers skipped above stay inside it.
                if (m.Index > fine)
                    pezzi.Add((testo[fine..m.Index], false));
                pezzi.Add((m.Value, true));
                fine = m.Index + m.Length;
            }
        }
        // Se la regola impiega troppo, il testo resta com'è, tutto in un pezzo.
        catch (RegexMatchTimeoutException) { return [(testo, false)]; }
        // Whatever follows the last kept number, or the whole text when none was kept, closes the
        // list as a plain piece.
        if (fine < testo.Length)
            pezzi.Add((testo[fine..], false));
        return pezzi;
    }

    private static void TestoCambiato(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock blocco) return;

        // A null or non-string value clears the block instead of leaving the old runs.
        var testo = e.NewValue is string s ? s : "";

        // Il lettore di schermo legge il testo intero, non i pezzi in cui il blocco sta
        // per essere diviso.
        AutomationProperties.SetName(blocco, testo);

        // Every change rebuilds the runs from scratch, so no earlier emphasis survives.
        blocco.Inlines.Clear();
        foreach (var (pezzo, numero) in Pezzi(testo))
        {
            var traccia = new Run(pezzo);
            if (numero)
            {
                // Resource references, not fixed values, so a theme change resizes the numbers
                // without rebuilding the runs.
                traccia.SetResourceReference(TextElement.FontSizeProperty, "CarattereNumeroGrande");
                traccia.SetResourceReference(TextElement.FontFamilyProperty, "AppFontDisplay");
                traccia.FontWeight = FontWeights.SemiBold;
                // Le cifre sono tabulari, per allinearle in colonne.
                Typography.SetNumeralAlignment(traccia, FontNumeralAlignment.Tabular);
            }
            blocco.Inlines.Add(traccia);
        }
    }
}
