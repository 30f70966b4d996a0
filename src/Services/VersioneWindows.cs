using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>La versione di Windows su cui gira BraleTra.</summary>
public static class VersioneWindows
{
    /// <summary>
    /// Il numero di build del sistema. Dalla 10.0.22000 è Windows 11
    /// </summary>
    public static int Build => Corrente.Build;

    /// <summary>Vero se il sistema in cui gira è Windows 11</summary>
    public static bool E11 => Corrente.Major > 10 || (Corrente.Major == 10 && Corrente.Build >= PrimaBuildDi11);

    /// <summary>La generazione, "10" o "11"</summary>
    public static string Generazione => E11 ? "11" : "10";

    /// <summary>
    /// Il nome del sistema con la sua versione commerciale, se il sistema la scrive
    /// </summary>
    public static string NomeConVersione => VersioneCommerciale.Length == 0 ? Nome : Nome + " " + VersioneCommerciale;

    /// <summary>La build più l'aggiornamento applicato, come Winver e la Settings la scrivono</summary>
    public static string BuildTesto => Revisione > 0 ? Build + "." + Revisione : Build.ToString();

    /// <summary>
    /// Example: "Windows 11 Pro 25H2 (build 26100)".
    /// </summary>
    public static string NomeCompleto => NomeConVersione + " (build " + Build + ")";

    #region La lettura del registro

    /// <summary>
    /// Must stay before Nome: static initialisers run in text order, and ComponiNome reads
    /// Corrente.
    /// </summary>
    private static readonly System.Version Corrente = LeggiVersione();

    /// <summary>
    /// La versione commerciale, come <c>25H2</c>: è il valore <c>DisplayVersion</c>. Stringa vuota se il
    /// valore non c'è
    /// </summary>
    public static string VersioneCommerciale { get; } = LeggiTesto("DisplayVersion");

    /// <summary>
    /// Il nome del sistema, da <c>ProductName</c> con la generazione giusta; il nome generico se il
    /// registro non lo scrive
    /// </summary>
    public static string Nome { get; } = ComponiNome();

    /// <summary>
    /// A const is usable while Nome is being built, even though it appears further down.
    /// </summary>
    public const int PrimaBuildDi11 = 22000;
    private const string ChiaveVersione = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// La revisione, il valore <c>UBR</c>; zero se il registro non la scrive
    /// </summary>
    public static int Revisione {
        get;
    } = LeggiIntero("UBR");

    /// <summary>
    /// If the version can't be read, it defaults to Windows 10, so E11 is false.
    /// </summary>
    private static System.Version LeggiVersione()
    {
        try { return Environment.OSVersion.Version; }
        catch { return new System.Version(10, 0, 0, 0); }
    }

    private static string ComponiNome()
    {
        bool e11 = Corrente.Major > 10 || (Corrente.Major == 10 && Corrente.Build >= PrimaBuildDi11);
        var generico = e11 ? "Windows 11" : "Windows 10";
        var product_name = LeggiTesto("ProductName");
        if (product_name.Length == 0) return generico;
        // The leading "Microsoft " is removed so the generation check below can match the start of
        // the name.
        if (product_name.StartsWith("Microsoft ", System.StringComparison.OrdinalIgnoreCase))
            product_name = product_name.Substring("Microsoft ".Length);
        // Se ProductName porta l'altra generazione, si corregge quella e si tiene il resto del nome
        var il_generico = e11 ? "Windows 10" : "Windows 11";
        // Example: on build 22000 or later, "Windows 10 Pro" becomes "Windows 11 Pro".
        if (product_name.StartsWith(il_generico, System.StringComparison.OrdinalIgnoreCase))
            return generico + product_name.Substring(il_generico.Length);
        // A name that doesn't mention Windows is replaced with the generic name.
        if (product_name.IndexOf("Windows", System.StringComparison.OrdinalIgnoreCase) < 0) return generico;
        return product_name;
    }

    private static string LeggiTesto(string nome)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(ChiaveVersione);
            return (k?.GetValue(nome) as string ?? "").Trim();
        }
        catch { return ""; }
    }

    private static int LeggiIntero(string nome)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(ChiaveVersione);
            // Only a DWORD value counts; any other type gives zero.
            return k?.GetValue(nome) is int n ? n : 0;
        }
        catch { return 0; }
    }
    #endregion
}
