using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il ricordo di quando la lettura della temperatura dei dischi ha fatto chiudere il programma: con la
/// stessa versione non la si riprova più; dopo un aggiornamento sì.
/// </summary>
public static class SentinellaDischi
{
    /// <summary>Quante cadute prima di non leggerli più.</summary>
    public const int CadutePrimaDiRinunciare = 1;

    private const string NomeFile = "dischi-caduta.txt";

    private static string LeggiLaVersione()
    {
        try
        {
            System.Version? v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return v != null ? v.ToString() : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Read once at load time; a crash record is only valid for this exact version string.
    /// </summary>
    internal static string VersioneOra = LeggiLaVersione();

    private static string Percorso
    {
        get
        {
            try
            {
                return Path.Combine(PortablePaths.DataDir, NomeFile);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Se l'errore viene dalla lettura dei dischi.
    /// </summary>
    public static bool Riconosce(Exception? ex)
    {
        if (ex == null) return false;
        try
        {
            return Riconosce(ex.ToString());
        }
        catch
        {
            return false;
        }
    }

    public static bool Riconosce(string? testoErrore)
    {
        if (string.IsNullOrEmpty(testoErrore)) return false;
        foreach (string f in firme)
            if (testoErrore.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    public static bool Segna(Exception? ex)
    {
        if (!Riconosce(ex)) return false;

        string path = Percorso;
        // With no usable path the crash is still recognised and true is returned, though nothing
        // is saved.
        if (path.Length == 0) return true;
        try
        {
            int cadute = CaduteDiFila() + 1;
            File.WriteAllText(path, cadute.ToString(CultureInfo.InvariantCulture) + "|" + VersioneOra);
        }
        catch
        {
        }
        return true;
    }

    /// <summary>
    /// Quante volte, con questa versione, la lettura dei dischi ha fatto chiudere il programma. Un file
    /// che non si legge conta zero.
    /// </summary>
    public static int CaduteDiFila()
    {
        string path = Percorso;
        if (path.Length == 0) return 0;
        try
        {
            if (!File.Exists(path)) return 0;
            string letto = (File.ReadAllText(path) ?? "").Trim();
            if (letto.Length == 0) return 0;

            string[] pezzi = letto.Split('|');
            // A record from another version counts zero; a file with no version part is still
            // counted.
            if (pezzi.Length > 1 && !string.Equals(pezzi[1].Trim(), VersioneOra, StringComparison.Ordinal)) return 0;

            int n;
            // An unreadable or non-positive count is treated as the threshold, so a damaged file
            // still stops disk reads.
            return int.TryParse(pezzi[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0 ? n : CadutePrimaDiRinunciare;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// La temperatura dei dischi non si legge più.
    /// </summary>
    public static bool MeglioNonLeggerli() => CaduteDiFila() >= CadutePrimaDiRinunciare;

    /// <summary>
    /// Si torna a provare: il ricordo si cancella.
    /// </summary>
    public static void Riprova()
    {
        string path = Percorso;
        if (path.Length == 0) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Il testo da mostrare quando la lettura dei dischi è sospesa; vuoto altrimenti.
    /// </summary>
    public static string Spiegazione()
    {
        if (!MeglioNonLeggerli()) return "";
        return "La temperatura dei dischi su questo computer non la leggo più: l'ultima volta che ci ho provato BraleTra si è chiuso di colpo, mentre il computer stava riconoscendo una memoria collegata. Il difetto è in un componente di lettura dei dischi, non in questo computer. Tutto il resto (spazio, salute dei dischi, pulizia e ottimizzazione) funziona normalmente. Ci riprovo da solo al primo aggiornamento di BraleTra.";
    }

    /// <summary>
    /// Matched as substrings of the whole exception text, stack trace included, ignoring case.
    /// </summary>
    private static readonly string[] firme = new[] { "DiskInfoToolkit", "LibreHardwareMonitor.Hardware.Storage" };
}
