/*
 * Holds the interface language and the cultures tied to it. Risolvi reads the saved choice, falls
 * back to the Windows UI language for «auto», and sets the default thread cultures. It runs in the
 * static constructor and again on Blocca. T and N pick the Italian or English text and format it
 * with it-IT or en-US, rewriting Italian date patterns into US ones for English. SetPreference
 * only saves the choice, and Lang changes on the next resolution.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BraleTra.Helpers;

/// <summary>Lingua dell'interfaccia: italiano, inglese, o «auto» per seguire
/// la lingua di Windows. La scelta si legge e si salva nelle impostazioni.</summary>
public static class Loc
{
    public const string Auto = "auto";
    public const string Italian = "it";
    public const string EnglishCode = "en";

    [DllImport("kernel32.dll", EntryPoint = "GetUserDefaultUILanguage")]
    private static extern ushort GetUserDefaultUILanguage();

    public static bool English => Lang == EnglishCode;
    public static string Preference { get; private set; } = Auto;
    public static string Lang { get; private set; } = Italian;

    static Loc() => Risolvi();

    public static void Blocca() => Risolvi();

    internal static void UsaLinguaPerTest(string lang)
    {
        // Sets Lang directly without touching the thread cultures. Any other value re-reads the
        // saved setting instead.
        if (lang == Italian || lang == EnglishCode)
        {
            Lang = lang;
            return;
        }
        Risolvi();
    }

    private static void Risolvi()
    {
        try
        {
            var scelta = AppSettings.Current.Lang;
            // Anything other than it or en, including a settings store that cannot be read, is
            // treated as auto.
            Preference = scelta == Italian || scelta == EnglishCode ? scelta : Auto;
        }
        catch { Preference = Auto; }
        Lang = Resolve(Preference);
        try
        {
            // The UI culture follows the bare language (it or en), while numbers and dates use the
            // full it-IT or en-US culture. Failures here are ignored.
            CultureInfo.DefaultThreadCurrentUICulture = CulturaDi(Lang);
            CultureInfo.DefaultThreadCurrentCulture = CulturaDeiNumeri;
            CultureInfo.CurrentCulture = CulturaDeiNumeri;
        }
        catch { }
    }

    public static string LinguaDiWindows()
    {
        // If the system call fails, the interface falls back to English.
        try { return LinguaPerAuto(GetUserDefaultUILanguage()); }
        catch { return EnglishCode; }
    }

    /// <summary>Italiano se la lingua primaria (i 10 bit bassi) è 0x10,
    /// altrimenti inglese.</summary>
    internal static string LinguaPerAuto(ushort langId)
        => (langId & 0x3FF) == 0x10 ? Italian : EnglishCode;

    private static CultureInfo CulturaDi(string lang)
    {
        // An unknown culture name yields the invariant culture.
        try { return CultureInfo.GetCultureInfo(lang); }
        catch { return CultureInfo.InvariantCulture; }
    }

    private static string Resolve(string pref)
        => pref == Italian || pref == EnglishCode ? pref : LinguaDiWindows();

    public static string T(string it, string en)
    {
        if (Lang == Italian) return it;
        // Lang is only ever it or en, so this is the English case. An empty English text falls
        // back to the Italian one.
        return !string.IsNullOrEmpty(en) ? en : it;
    }

    public static string T(string it, string en, params object[] args)
    {
        var testo = T(it, en);
        // With no arguments there is no formatting, so braces in the text stay as written.
        if (args == null || args.Length == 0) return testo;
        try
        {
            // In inglese i formati di data nel modello diventano all'americana.
            if (Lang == EnglishCode && testo.IndexOf(':') >= 0)
                return string.Format(CulturaDelleDate, FormatiDataInInglese(testo), args);
            // Italian output also passes through TestoItaliano.ArticoliDavantiAiNumeri. A
            // malformed template returns the unformatted text.
            var fatto = string.Format(CulturaDelleDate, testo, args);
            return string.Equals(Lang, Italian, StringComparison.Ordinal)
                ? TestoItaliano.ArticoliDavantiAiNumeri(fatto) : fatto;
        }
        catch (FormatException) { return testo; }
    }

    /// <summary>Singolare o plurale secondo <paramref name="n"/>, che è
    /// sempre l'argomento {0}; gli altri seguono da {1}.</summary>
    public static string N(int n, string unoIt, string tantiIt, string unoEn, string tantiEn,
                           params object[] altri)
    {
        // Example: N(3, "{0} file", "{0} file", "{0} file", "{0} files") builds {3}, picks the
        // plural and gives "3 files" in English. Only n == 1 is singular, so 0 takes the plural.
        var tutti = new object[1 + (altri?.Length ?? 0)];
        tutti[0] = n;
        for (int i = 0; i < tutti.Length - 1; i++) tutti[i + 1] = altri![i];
        return n == 1 ? T(unoIt, unoEn, tutti) : T(tantiIt, tantiEn, tutti);
    }

    public static string Numero(double valore, int decimali = 1)
    {
        decimali = Math.Clamp(decimali, 0, 6);
        // Values are rounded half away from zero, and # drops trailing zeros. Numero(2.25) gives
        // 2,3 in Italian and 2.3 in English, and Numero(3.0) gives 3.
        var arrotondato = Math.Round(valore, decimali, MidpointRounding.AwayFromZero);
        return arrotondato.ToString(decimali == 0 ? "0" : "0." + new string('#', decimali),
                                    CulturaDeiNumeri);
    }

    public static string FormatoData(string formatoItaliano)
        => Lang == EnglishCode ? DataAllAmericana(formatoItaliano) : formatoItaliano;

    public static string Orario(int ora, int minuti)
        => new DateTime(2000, 1, 1, Math.Clamp(ora, 0, 23), Math.Clamp(minuti, 0, 59), 0)
            .ToString(FormatoData("HH:mm"), CulturaDelleDate);

    public static CultureInfo CulturaDelleDate => CulturaDeiNumeri;

    internal static string DataAllAmericana(string f)
    {
        if (string.IsNullOrEmpty(f)) return f;
        // Order matters: longer patterns go first so that shorter ones do not split them, such as
        // HH:mm:ss before HH:mm and ddd dd/MM before dd/MM. Trace of dd/MM HH:mm: HH:mm gives
        // dd/MM h:mm tt, dd/MM then gives MMM d h:mm tt, and the last step adds the comma to give
        // MMM d, h:mm tt.
        return f.Replace("HH:mm:ss", "h:mm:ss tt")
                .Replace("HH:mm", "h:mm tt")
                .Replace("dddd d MMMM yyyy", "dddd, MMMM d, yyyy")
                .Replace("dddd d MMMM", "dddd, MMMM d")
                .Replace("ddd dd/MM", "ddd, MMM d")
                .Replace("d MMMM yyyy", "MMMM d, yyyy")
                .Replace("d MMMM", "MMMM d")
                .Replace("dd/MM/yyyy", "MMM d, yyyy")
                .Replace("dd.MM.yyyy", "MMM d, yyyy")
                .Replace("dd/MM/yy", "MMM d, yy")
                .Replace("dd/MM", "MMM d")
                .Replace("MM/yyyy", "MMM yyyy")
                .Replace("d MMM", "MMM d")
                .Replace("MMM d h:", "MMM d, h:");
    }

    /// <summary>Riscrive all'americana solo i segnaposto con un formato di
    /// data o ora; quelli con un trattino restano come sono.</summary>
    internal static string FormatiDataInInglese(string modello)
        => Regex.Replace(modello, @"\{(\d+(?:,-?\d+)?):([^}]+)\}", m =>
        {
            // Group 1 is the index with its optional alignment, and group 2 is the format.
            // {0:dd/MM/yyyy} becomes {0:MMM d, yyyy}, while {1:N2} has none of the markers and
            // stays as it is.
            var formato = m.Groups[2].Value;
            if (!(formato.Contains("dd") || formato.Contains("MM") || formato.Contains("HH")
                  || formato.Contains("yyyy")) || formato.Contains('-'))
                return m.Value;
            return "{" + m.Groups[1].Value + ":" + DataAllAmericana(formato) + "}";
        });

    public static CultureInfo CulturaDeiNumeri
        => CultureInfo.GetCultureInfo(Lang == EnglishCode ? "en-US" : "it-IT");

    public static void SetPreference(string pref)
    {
        // Unknown values are stored as auto.
        if (pref != Italian && pref != EnglishCode) pref = Auto;
        Preference = pref;
        try
        {
            // Save failures are ignored, and the in-memory preference stays updated.
            AppSettings.Current.Lang = pref;
            AppSettings.Current.Save();
        }
        catch { }
    }
}
