using System.Collections;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Un tema completo sotto contrasto alto di Windows (ADR-0133). In quella modalità Windows impone una
/// sola combinazione di colori leggibile: fondo, testo, testo spento, collegamenti, un colore che evidenzia, la
/// scrittura su quel colore e i colori dei suggerimenti. Ogni chiave del tema riceve il colore del suo ruolo.</summary>
public static class ContrastoDiWindows
{
    /// <summary>Acceso quando Windows è in contrasto alto, o quando un test lo forza; se la lettura fallisce, spento.</summary>
    public static bool Acceso
    {
        get
        {
            // A forced value wins over the system setting, so a test sees the same theme on any
            // machine; clearing it to null returns to the live reading.
            if (Forzato.HasValue) return Forzato.Value;
            // Any failure reading the system flag counts as contrast off, so the normal theme
            // stays in place.
            try { return System.Windows.SystemParameters.HighContrast; }
            catch { return false; }
        }
    }

    // Un test lo forza: ogni cambio avvisa chi segue lo stato del contrasto.
    internal static bool? Forzato
    {
        get;
        set
        {
            field = value;
            // Notifies even when the new value equals the old one, so listeners may refresh more
            // often than the state changes.
            Stato.Avvisa();
        }
    }

    public static StatoDelContrasto Stato { get; } = new();

    /// <summary>
    /// The subscription is made once, when the type is first touched, and never removed; other
    /// system parameter changes are ignored.
    /// </summary>
    static ContrastoDiWindows() => SystemParameters.StaticPropertyChanged += (_, e) =>
    {
        if (e.PropertyName == nameof(SystemParameters.HighContrast)) Stato.Avvisa();
    };

    // La chiave si giudica dal ruolo che rappresenta, quello con cui la si dipinge fra i colori di Windows:
    // il confronto sul nome la assegna a fondo, bordo, testo o evidenza; quel che non ha un ruolo resta invariato.
    public static Ruolo RuoloDi(string chiave)
    {
        // A trailing "Color" is cut so that "FooColor" and "Foo" fall under the same role, e.g.
        // "BluTestoColor" is judged as "BluTesto".
        string n = chiave.EndsWith("Color", StringComparison.Ordinal) ? chiave[..^5] : chiave;
        bool Ha(string parte) => n.Contains(parte, StringComparison.Ordinal);
        bool Inizia(string parte) => n.StartsWith(parte, StringComparison.Ordinal);
        bool Finisce(string parte) => n.EndsWith(parte, StringComparison.Ordinal);
        // I colori del codice QR dello scanner Wi‑Fi sono dati: invertirli per il tema li renderebbe non leggibili.
        if (Inizia("Qr")) return Ruolo.Invariato;
        // Order matters from here on: earlier, narrower tests must run before the broad Contains
        // checks below, or "SuggerimentoTesto" would fall to Testo.
        if (Inizia("Suggerimento")) return Finisce("Testo") ? Ruolo.TestoSuggerimento : Ruolo.Suggerimento;
        if (Inizia("IconaMenu")) return Finisce("Velo") ? Ruolo.Fondo : Ruolo.Testo;
        if (Finisce("Velo")) return Ruolo.Velo;
        // Only "Su" followed by a capital counts, so names that merely start with those letters,
        // such as "Superficie", do not become SuEvidenza.
        if (Inizia("Su") && n.Length > 2 && char.IsUpper(n[2])) return Ruolo.SuEvidenza;
        if (Ha("InkOn")) return Ruolo.SuEvidenza;
        // Checked before the "Spento" test so that these two state colours keep full text
        // strength.
        if (n is "StatoAcceso" or "StatoSpento") return Ruolo.Testo;
        if (Ha("Spento")) return Ruolo.TestoSpento;
        // The TextPlaceholder check is repeated inside, so every placeholder key becomes
        // TestoSpento whether or not it mentions Disabled.
        if (Inizia("TextFillColor") || Inizia("TextPlaceholder"))
            return (Ha("Disabled") || Inizia("TextPlaceholder")) ? Ruolo.TestoSpento : Ruolo.Testo;

        if (Ha("Tenue") || Finisce("Soft") || Ha("Fondo") || Ha("Superficie")
            || Inizia("Hover") || Inizia("Premuto") || Ha("Canvas") || Ha("CardBg") || Ha("CardHi")
            || Ha("Grad") || (Inizia("Btn") && Finisce("Bg")) || Ha("HoverBg") || Ha("PressBg")
            || n is "MenuHover" or "MenuPress" or "AreaTinta" or "EroeVerde" or "EroeAmbra" or "EroeRosso"
                  or "Scheletro" or "MenuSel" or "MenuSelezionata" or "MenuSelFill" or "ChromeHover"
                  or "ChromePress" or "ChromeField" or "AppIconChip" or "EroeTraccia" or "AppAmberGlow"
                  or "EroeNeutra" or "EroeTracciaNeutra" or "SegmentoScelto") return Ruolo.Fondo;
        // La barra del browser resta più scura della finestra anche in contrasto alto: testo secondario.
        if (string.Equals(n, "EvidenzaBarra", StringComparison.Ordinal)) return Ruolo.TestoSpento;

        // Runs after the background group, so a key that is both, such as a hover border, is
        // painted as a background.
        if (n == "BarraBinario" || Ha("Bordo") || Ha("Border") || Ha("Line") || Ha("Filo")
            || Ha("Rilievo") || (Ha("Riga") && Inizia("Eroe"))) return Ruolo.Bordo;

        // Keys ending in "Thumb" become dimmed text; other scroll thumb keys become full text.
        if (Inizia("ScrollThumb")) return Finisce("Thumb") ? Ruolo.TestoSpento : Ruolo.Testo;
        if (n == "BluTesto") return Ruolo.Collegamento;
        if (Ha("Testo") || Ha("Ink") || n == "StatText"
            || Inizia("MarchioScritta") || Inizia("MenuStato")) return Ruolo.Testo;

        // Il principio per l'avanti (ADR-0143): un accento, o un colore che nomina qualcosa, diventa l'evidenza.
        if (Inizia("Verde") || Ha("Success")) return Ruolo.Evidenza;
        // Broad prefixes such as "Blu" and "Barra" only reach here after the text, border and
        // background tests, so "BluTesto" and "BarraBinario" have already been taken.
        if (Inizia("Blu") || Inizia("Evidenza") || Ha("Accent")
            || Inizia("Rosso") || Inizia("Area") || Inizia("Gruppo") || Finisce("Punto") || Inizia("Barra") || n is "Focus"
            or "AppGreen" or "AppAmber" or "AppRed" or "AppTeal" or "AppViolet" or "TourBordo"
            or "AppAmberPress" or "BadgeNovita" or "CartellaGiallo" or "SchedaAttivaRiga") return Ruolo.Evidenza;

        return Ruolo.Invariato;
    }

    /// <summary>Il colore che una chiave deve avere sotto contrasto alto: conta solo il suo ruolo (ADR-0143).</summary>
    public static Color ColoreDi(Ruolo r, Tavolozza t, Color prima) => r switch
    {
        Ruolo.Fondo => t.Fondo,
        Ruolo.Testo or Ruolo.Bordo => t.Testo,
        Ruolo.TestoSpento => t.TestoSpento,
        Ruolo.Evidenza => t.Evidenza,
        Ruolo.SuEvidenza => t.SuEvidenza,
        Ruolo.Collegamento => t.Collegamento,
        Ruolo.Suggerimento => t.Suggerimento,
        Ruolo.TestoSuggerimento => t.TestoSuggerimento,
        Ruolo.Velo => Color.FromArgb(prima.A, t.Fondo.R, t.Fondo.G, t.Fondo.B),
        _ => prima,
    };

    /// <summary>Il dizionario da sovrapporre al tema: i colori delle chiavi cromatiche secondo il loro ruolo
    /// (ADR-0133 e ADR-0136), e le ombre spente.</summary>
    public static ResourceDictionary Costruisci(ResourceDictionary tema, Tavolozza t)
    {
        // Only keys that change are put into the result; it is meant to be layered over the theme,
        // not to replace it.
        var d = new ResourceDictionary();
        foreach (DictionaryEntry voce in Voci(tema))
        {
            if (voce.Key is not string chiave) continue;
            // Le ombre si sostituiscono sempre; gli altri valori solo se la chiave ha un ruolo.
            if (voce.Value is not DropShadowEffect && RuoloDi(chiave) == Ruolo.Invariato) continue;
            // Values that are neither colours, brushes nor shadows yield null and are left out.
            if (Sostituto(chiave, voce.Value, t) is { } nuovo) d[chiave] = nuovo;
        }
        return d;
    }

    private static object? Sostituto(string chiave, object valore, Tavolozza t) => valore switch
    {
        Color c => ColoreDi(RuoloDi(chiave), t, c),
        SolidColorBrush { } s => Congelato(new SolidColorBrush(ColoreDi(RuoloDi(chiave), t, s.Color)) { Opacity = s.Opacity }),
        // Sotto contrasto alto un gradiente diventa pieno, del colore del primo fermo.
        GradientBrush g => Congelato(new SolidColorBrush(ColoreDi(RuoloDi(chiave), t,
            g.GradientStops.Count > 0 ? g.GradientStops[0].Color : Colors.Transparent))),
        // Le ombre si spengono.
        DropShadowEffect => Congelato(new DropShadowEffect { Opacity = 0, BlurRadius = 0, ShadowDepth = 0 }),
        _ => null,
    };

    private static T Congelato<T>(T f) where T : Freezable
    {
        // Frozen brushes and effects are read-only and can be shared across threads and elements.
        f.Freeze();
        return f;
    }

    private static System.Collections.Generic.IEnumerable<DictionaryEntry> Voci(ResourceDictionary d)
    {
        // Merged dictionaries come first and the owning dictionary last, so a key defined at both
        // levels keeps the owner's value in the result.
        foreach (var m in d.MergedDictionaries) foreach (DictionaryEntry v in Voci(m)) yield return v;
        foreach (DictionaryEntry v in d) yield return v;
    }

    /// <summary>Luminanza relativa di un colore, come la definisce WCAG (ADR-0136).</summary>
    public static double Luminanza(Color c)
    {
        static double Uno(byte v)
        {
            var u = v / 255.0;
            // sRGB linearisation: 0.03928 is the curve's cutoff; e.g. byte 128 gives u about
            // 0.502, which linearises to about 0.216.
            return u <= 0.03928 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Uno(c.R) + 0.7152 * Uno(c.G) + 0.0722 * Uno(c.B);
    }

    /// <summary>Il rapporto di contrasto: da 1 a 21 (AAA = 7 per il testo).</summary>
    public static double Rapporto(Color a, Color b)
    {
        var la = Luminanza(a);
        var lb = Luminanza(b);
        // The 0.05 offset keeps the ratio finite for black: white on black gives (1 + 0.05) / (0 +
        // 0.05) = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    public enum Ruolo
    {
        Fondo,            // sfondi delle superfici
        Testo,          // testo e icone
        Bordo,           // righe di separazione e bordi
        TestoSpento,      // testo e icone meno evidenti
        Evidenza,           // un colore che si nomina: blu, verde, rosso, evidenza
        SuEvidenza,       // testo e icone sopra un fondo evidenziato
        Collegamento,      // testi cliccabili
        Suggerimento,     // sfondo dei tooltip
        TestoSuggerimento,// testo dei tooltip
        Velo,             // sfondi traslucidi: il colore del fondo con l'opacità di prima
        Invariato,        // ombre, tratteggi, colori dei grafici, e ogni altra decorazione priva di significato
    }

    /// <summary>Gli otto colori di sistema che Windows impone sotto contrasto alto (ADR-0136).</summary>
    public readonly record struct Tavolozza(
        Color Fondo,
        Color Testo,
        Color TestoSpento,
        Color Evidenza,
        Color SuEvidenza,
        Color Collegamento,
        Color Suggerimento,
        Color TestoSuggerimento)
    {
        /// <summary>Letta dai colori di sistema di Windows.</summary>
        public static Tavolozza DiWindows() => new(
            SystemColors.WindowColor, SystemColors.WindowTextColor, SystemColors.GrayTextColor,
            SystemColors.HighlightColor, SystemColors.HighlightTextColor, SystemColors.HotTrackColor,
            SystemColors.InfoColor, SystemColors.InfoTextColor);

        /// <summary>
        /// A background with luminance under 0.18 counts as dark; black, 0, is dark and white, 1,
        /// is not.
        /// </summary>
        public bool FondoScuro => ContrastoDiWindows.Luminanza(Fondo) < 0.18;
    }
}
