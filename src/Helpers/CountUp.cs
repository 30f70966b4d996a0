/*
 * Attached properties that make a TextBlock or Run count up to the number in its text instead of
 * jumping to it. Setting Text parses the first number with Leggi. The text around the number
 * becomes a format template, and the number's decimals and thousands grouping become a numeric
 * format. The private Shown value carries the number, and every change to Shown rewrites the
 * element's text through that template. A count starts only when the template and Chiave match the
 * previous ones; otherwise, or when Movimento.Attive is false, the text is written at once.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace BraleTra.Helpers;

public static class CountUp
{
    /// <summary>
    /// Input text; each change goes through OnTextChanged.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(CountUp),
            new PropertyMetadata(null, OnTextChanged));

    /// <summary>
    /// When set locally, this replaces the format Leggi derives from the text; the default "0"
    /// alone is never used.
    /// </summary>
    public static readonly DependencyProperty FormatProperty =
        DependencyProperty.RegisterAttached("Format", typeof(string), typeof(CountUp),
            new PropertyMetadata("0"));

    public static readonly DependencyProperty ChiaveProperty =
        DependencyProperty.RegisterAttached("Chiave", typeof(string), typeof(CountUp),
            new PropertyMetadata(null, OnChiaveChanged));

    /// <summary>
    /// Number currently displayed; NaN means none, and OnShownChanged ignores NaN, so NaN resets
    /// Shown without writing text.
    /// </summary>
    private static readonly DependencyProperty ShownProperty =
        DependencyProperty.RegisterAttached("Shown", typeof(double), typeof(CountUp),
            new PropertyMetadata(double.NaN, OnShownChanged));

    /// <summary>
    /// Composite format with the number's place as {0}, built by Leggi; null after a text that held
    /// no number.
    /// </summary>
    private static readonly DependencyProperty StampoProperty =
        DependencyProperty.RegisterAttached("Stampo", typeof(string), typeof(CountUp));

    private static readonly DependencyProperty FormatoProperty =
        DependencyProperty.RegisterAttached("Formato", typeof(string), typeof(CountUp),
            new PropertyMetadata("0"));

    /// <summary>
    /// Chiave in force when Stampo was last recorded; it is compared with Chiave to decide whether
    /// to count or jump.
    /// </summary>
    private static readonly DependencyProperty ChiaveMostrataProperty =
        DependencyProperty.RegisterAttached("ChiaveMostrata", typeof(string), typeof(CountUp));

    public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);
    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);

    public static void SetFormat(DependencyObject d, string value) => d.SetValue(FormatProperty, value);
    public static string? GetFormat(DependencyObject d) => (string?)d.GetValue(FormatProperty);

    /// <summary>Chiave dell'oggetto mostrato: quando cambia, il numero compare subito, senza contare.</summary>
    public static void SetChiave(DependencyObject d, string value) => d.SetValue(ChiaveProperty, value);
    public static string? GetChiave(DependencyObject d) => (string?)d.GetValue(ChiaveProperty);

    private static readonly Regex Numero = new(@"-?\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant);

    /// <summary>
    /// Cava il valore da un testo e scopre come va mostrato man mano che conto:
    /// il testo attorno al numero, le cifre dopo la virgola e il separatore delle migliaia.
    /// I testi arrivano così (85 MB, 7% memoria libera, 51,3%).
    /// </summary>
    internal static (double Valore, string Stampo, string Formato)? Leggi(
        string testo, System.Globalization.CultureInfo cultura)
    {
        var m = Numero.Match(testo ?? "");
        if (!m.Success) return null;

        string s = m.Value;
        string sep = cultura.NumberFormat.NumberDecimalSeparator;
        string inglese = sep == ","
            ? s.Replace(".", "").Replace(",", ".")     // 663,82 → 663.82
            : s.Replace(",", "");                      // 663.82 → 663.82
        // A lone separator that isn't the culture's decimal one is taken as grouping. For an
        // Italian culture, "1.234" reads as 1234 with format "#,0", while "51,3%" gives 51.3,
        // format "0.0" and template "{0}%".
        bool migliaia = sep == ","
            ? s.Contains('.') && !s.Contains(',')      // 1.234 → 1234
            : s.Contains(',');                         // 1,234 → 1234
        if (sep == "," && migliaia) inglese = s.Replace(".", ""); // 1.234 → 1234

        if (!double.TryParse(inglese, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double valore))
            return null;

        // Decimals are counted on the normalized string: "663.82" gives 2, so the format becomes
        // "0.00".
        int decimali = inglese.Contains('.') ? inglese.Length - inglese.IndexOf('.') - 1 : 0;
        string formato = (migliaia ? "#,0" : "0") + (decimali > 0 ? "." + new string('0', decimali) : "");
        // Braces in the surrounding text are doubled so that string.Format keeps them literal.
        string stampo = testo!.Substring(0, m.Index).Replace("{", "{{").Replace("}", "}}")
            + "{0}" + testo.Substring(m.Index + m.Length).Replace("{", "{{").Replace("}", "}}");
        return (valore, stampo, formato);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Run and TextBlock both implement IAnimatable; any other object is ignored.
        if (d is not IAnimatable target) return;

        string nuovo = e.NewValue as string ?? "";
        var cavato = Leggi(nuovo, System.Globalization.CultureInfo.CurrentCulture);
        // For text without a number, any running count stops and Shown and Stampo are cleared, so
        // the next number can't count from a stale value; the text is then shown as is.
        if (cavato is null) { NumeriInMovimento.Fermo(target, ShownProperty); d.SetValue(ShownProperty, double.NaN); d.SetValue(StampoProperty, null); WriteText(d, nuovo); return; }
        var (valore, stampo, formato) = cavato.Value;

        double prima = (double)d.GetValue(ShownProperty);
        string? stampoPrima = (string?)d.GetValue(StampoProperty);

        // Si conta solo se il testo ha la stessa forma e la stessa chiave di prima:
        // un oggetto diverso mostra subito il suo valore.
        string? chiave = GetChiave(d);
        bool proveniente = stampoPrima == stampo
            && (string?)d.GetValue(ChiaveMostrataProperty) == chiave;

        d.SetValue(FormatoProperty, d.ReadLocalValue(FormatProperty) != DependencyProperty.UnsetValue
            ? GetFormat(d) : formato);
        d.SetValue(StampoProperty, stampo);
        d.SetValue(ChiaveMostrataProperty, chiave);

        // There is no count for the first number, with motion off, for a different shape or key,
        // or for an unchanged value.
        if (double.IsNaN(prima) || !Movimento.Attive || !proveniente || Math.Abs(prima - valore) < 1e-9)
        {
            NumeriInMovimento.Fermo(target, ShownProperty);
            // Passing through NaN makes the following set a real change even when valore equals
            // the old value. OnShownChanged skips NaN, and WriteText then puts the original text
            // over the formatted one, while Shown keeps valore as the start of the next count.
            d.SetValue(ShownProperty, double.NaN);
            d.SetValue(ShownProperty, valore);
            WriteText(d, nuovo);
            return;
        }

        // The animation is built inside the callback handed to CambioAVista.QuandoAVista together
        // with the host element.
        CambioAVista.QuandoAVista(Ospite(d), () =>
        {
            // Text is read again here, so the count targets the latest value and starts from
            // whatever Shown holds at this moment; if the text no longer has a number, nothing
            // starts.
            if (Leggi(GetText(d) ?? "", System.Globalization.CultureInfo.CurrentCulture) is not { } ora) return;
            var animazione = new DoubleAnimation(
                (double)d.GetValue(ShownProperty), ora.Valore,
                CambioAVista.Durata) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // Each tick of Shown is formatted through OnShownChanged with Formato. The original
            // text goes back at the end because it can differ from the formatted number, for
            // example under a local Format.
            animazione.Completed += (_, _) =>
            {
                // A fine corsa rimetto il testo vero, se il numero non è cambiato nel frattempo.
                if (GetText(d) is { } ancora && Leggi(ancora, System.Globalization.CultureInfo.CurrentCulture)?.Valore == ora.Valore)
                    WriteText(d, ancora);
            };
            NumeriInMovimento.Anima(target, ShownProperty, animazione);
        });
    }

    private static void OnChiaveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A key equal to the one already shown changes nothing; otherwise the count stops and the
        // current number appears at once with the stored Stampo and Formato.
        if (d is not IAnimatable target || (string?)d.GetValue(ChiaveMostrataProperty) == (string?)e.NewValue) return;
        d.SetValue(ChiaveMostrataProperty, e.NewValue);

        if (Leggi(GetText(d) ?? "", System.Globalization.CultureInfo.CurrentCulture) is not { } cavato) return;
        NumeriInMovimento.Fermo(target, ShownProperty);
        d.SetValue(ShownProperty, cavato.Valore);
        // The text is written explicitly because setting Shown to an unchanged value would not
        // reach OnShownChanged.
        WriteText(d, string.Format(System.Globalization.CultureInfo.CurrentCulture,
            (string?)d.GetValue(StampoProperty) ?? "{0}",
            cavato.Valore.ToString((string)d.GetValue(FormatoProperty), System.Globalization.CultureInfo.CurrentCulture)));
    }

    /// <summary>
    /// Il primo FrameworkElement che ospita il testo, risalendo tra i contenuti
    /// al massimo otto passi.
    /// </summary>
    private static FrameworkElement? Ospite(DependencyObject d)
    {
        DependencyObject? c = d;
        // The walk climbs only through FrameworkContentElement parents, so a Run inside a
        // TextBlock resolves to the TextBlock; any other object ends it with null.
        for (int i = 0; i < 8 && c is not null; i++, c = (c as FrameworkContentElement)?.Parent)
            if (c is FrameworkElement fe) return fe;
        return null;
    }

    private static void OnShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        double v = (double)e.NewValue;
        if (double.IsNaN(v)) return;
        // With Shown 42.5, Formato "0.0" and Stampo "{0}%", this writes "42.5%", or "42,5%" in an
        // Italian culture.
        string text = v.ToString((string)d.GetValue(FormatoProperty), System.Globalization.CultureInfo.CurrentCulture);
        WriteText(d, string.Format(System.Globalization.CultureInfo.CurrentCulture,
            (string?)d.GetValue(StampoProperty) ?? "{0}", text));
    }

    /// <summary>
    /// Only Run and TextBlock receive the text; on other objects nothing is written.
    /// </summary>
    private static void WriteText(DependencyObject d, string text)
    {
        if (d is Run run) run.Text = text;
        else if (d is TextBlock tb) tb.Text = text;
    }
}
