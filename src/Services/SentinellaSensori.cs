using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il ricordo di quando aprire le temperature e le ventole ha fatto chiudere il programma: dopo due
/// cadute di fila con la stessa versione non le si apre più da sé. Dopo un aggiornamento si riprova.
/// </summary>
public static class SentinellaSensori
{
    /// <summary>Quante cadute di fila prima di smettere di aprire le temperature da sé.</summary>
    public const int TentativiPrimaDiArrendersi = 2;

    private const string NomeFile = "sensori-in-apertura.txt";

    /// <summary>
    /// Set only after the pending attempt is written, so ChiusuraInOrdine rolls back only an
    /// attempt that was actually recorded.
    /// </summary>
    private static volatile bool inApertura;
    private static int contoPrima;

    private static string LeggiLaVersione()
    {
        try
        {
            return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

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
    /// Quante aperture di fila, con questa versione, non sono arrivate in fondo. Un file che non si
    /// legge conta zero.
    /// </summary>
    public static int MortiDiFila()
    {
        string path = Percorso;
        if (path.Length == 0) return 0;
        try
        {
            if (!File.Exists(path)) return 0;
            string letto = (File.ReadAllText(path) ?? "").Trim();
            int sep = letto.LastIndexOf('|');
            // A record without "|version" or from another version counts zero; LastIndexOf keeps
            // the version as the text after the final bar.
            if (sep < 0 || !string.Equals(letto.Substring(sep + 1).Trim(), VersioneOra, StringComparison.Ordinal)) return 0;
            letto = letto.Substring(0, sep).Trim();

            // A malformed count still counts as one crash, not zero.
            return int.TryParse(letto, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 1;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Le temperature non si aprono: troppe cadute di fila, o avvio in modalità prudente.
    /// </summary>
    public static bool MeglioNonAprirli() => MortiDiFila() >= TentativiPrimaDiArrendersi || AvvioSorvegliato.ModalitaPrudente;

    /// <summary>
    /// Prima di aprire: si segna un tentativo in più, che si toglie se tutto va bene.
    /// </summary>
    public static void StoPerAprire()
    {
        string path = Percorso;
        if (path.Length == 0) return;
        // Keeps the previous count so an orderly shutdown can restore it; a crash leaves the
        // increased count in the file.
        contoPrima = MortiDiFila();
        int conto = contoPrima + 1;
        try
        {
            File.WriteAllText(path, conto.ToString(CultureInfo.InvariantCulture) + "|" + VersioneOra);
            inApertura = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Il programma si chiude in ordine durante l'apertura: il conto torna a quello di prima.
    /// </summary>
    public static void ChiusuraInOrdine()
    {
        if (!inApertura) return;
        inApertura = false;
        string path = Percorso;
        if (path.Length == 0) return;
        try
        {
            // With no earlier crashes the file is removed instead of being written back with zero.
            if (contoPrima <= 0)
            {
                if (File.Exists(path)) File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, contoPrima.ToString(CultureInfo.InvariantCulture) + "|" + VersioneOra);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// L'apertura è riuscita: il ricordo si cancella.
    /// </summary>
    public static void AndataBene()
    {
        inApertura = false;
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
    /// Riprovare ad aprire le temperature, a mano dalle Impostazioni.
    /// </summary>
    public static void Riprova() => AndataBene();

    /// <summary>
    /// Il testo da mostrare quando le temperature non si aprono più; vuoto altrimenti.
    /// </summary>
    public static string Spiegazione()
    {
        // Uses the count alone, so prudent mode by itself shows no explanation.
        if (MortiDiFila() < TentativiPrimaDiArrendersi) return "";
        return "Temperature e ventole su questo computer non riesco a leggerle: le ultime volte che ci ho provato BraleTra si è chiuso di colpo, quindi ho preferito lasciar perdere e aprirmi lo stesso. Tutto il resto funziona normalmente. Di solito dipende dal driver dei sensori: una volta sistemato, dalle Impostazioni si può far riprovare.";
    }
}
