using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BraleTra.Controls;

public class TestoAsciutto : TextBlock
{
    /// <summary>
    /// Changing Testo rebuilds the inlines through Componi; the default is an empty string, which
    /// shows nothing.
    /// </summary>
    public static readonly DependencyProperty TestoProperty =
        DependencyProperty.Register(nameof(Testo), typeof(string), typeof(TestoAsciutto),
            new PropertyMetadata("", static (d, _) => ((TestoAsciutto)d).Componi()));

    // La fine della prima frase: il punto (o punto esclamativo, o interrogativo, o puntini) volta pagina e chi legge
    // sa che il pezzo è andato. Solo se dopo c'è uno spazio e poi una lettera maiuscola o il segno con cui si apre un
    // dialogo: così "480.1" e "manuale.pdf" e "2,8 GHz" non contano.
    private static readonly Regex _fine = new(@"(?<=[\.\!\?…])\s+(?=[\p{Lu}\u201C\""])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    // Le abbreviazioni, che finiscono anche loro con un punto ma non chiudono niente: "e.g.", "n.", "pag.", "vs.".
    private static readonly string[] _abbreviazioni =
        { " es.", "(es.", " p.", " ecc.", " etc.", " e.g.", " i.e.", " n.", " pag.", " art.", " vs." };

    /// <summary>
    /// Whether the reader expanded the text. It is not reset when Testo changes, so new text keeps
    /// the current open or closed state.
    /// </summary>
    private bool _aperto = false;

    public string Testo
    {
        get => (string)GetValue(TestoProperty);
        set => SetValue(TestoProperty, value);
    }

    public TestoAsciutto()
    {
        TextWrapping = TextWrapping.Wrap;
    }

    /// <summary>
    /// Returns everything before the first sentence end that is not an abbreviation, trimmed.
    /// Example: "Disk full. Free space." gives "Disk full.". Null or blank gives "".
    /// </summary>
    public static string PrimaFrase(string testo)
    {
        var t = (testo ?? "").Trim();
        if (t.Length == 0) return "";
        try
        {
            // Matches are tried in order, so a break after "e.g." is skipped and the next real
            // break wins.
            foreach (Match m in _fine.Matches(t))
            {
                var pezzo = t[..m.Index];
                if (!FinisceConUnAbbreviazione(pezzo)) return pezzo;
            }
        }
        catch (RegexMatchTimeoutException) { }
        // With no valid break, or a regex timeout after 200 ms, the whole trimmed text counts as
        // one sentence.
        return t;
    }

    /// <summary>
    /// True only when the first sentence is shorter than the whole trimmed text. Both sides trim,
    /// so surrounding spaces never count.
    /// </summary>
    public static bool HaAltro(string testo)
        => PrimaFrase(testo).Length < (testo ?? "").Trim().Length;

    /// <summary>
    /// Abbreviations with a leading space or parenthesis match only as whole words, so "pages."
    /// does not count as "es.".
    /// </summary>
    private static bool FinisceConUnAbbreviazione(string frase)
    {
        foreach (var a in _abbreviazioni)
            if (frase.EndsWith(a, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void Componi()
    {
        var testo = (Testo ?? "").Trim();
        // Old inlines are cleared first, so each rebuild replaces the previous contents rather
        // than adding to them.
        Inlines.Clear();
        // The accessible name is always the full text, even when only the first sentence is shown.
        AutomationProperties.SetName(this, testo);

        if (testo.Length == 0) return;

        // Single-sentence text gets no link, because there is nothing to expand.
        if (!HaAltro(testo))
        {
            Inlines.Add(new Run(testo));
            return;
        }

        Inlines.Add(new Run(_aperto ? testo : PrimaFrase(testo)));
        Inlines.Add(new Run(" "));

        // The link label follows the current state: "Less" when open, "Details" when closed.
        var link = new Hyperlink(new Run(_aperto ? Helpers.Loc.T("Meno", "Less") : Helpers.Loc.T("Dettagli", "Details")))
        {
            TextDecorations = null
        };
        // A resource reference keeps the link colour in step with theme changes to BluTesto.
        link.SetResourceReference(TextElement.ForegroundProperty, "BluTesto");
        AutomationProperties.SetName(link, _aperto ? Helpers.Loc.T("Nascondi i dettagli", "Hide the details") : Helpers.Loc.T("Mostra i dettagli", "Show the details"));
        // The click flips the state and rebuilds the inlines. Handled stops the click from
        // reaching the parent, such as a menu item.
        link.Click += (_, e) => { _aperto = !_aperto; Componi(); e.Handled = true; };
        Inlines.Add(link);
    }
}
