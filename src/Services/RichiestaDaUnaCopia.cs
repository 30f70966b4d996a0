using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La richiesta che una copia di BraleTra passa a chi e' gia' in esecuzione: <c>--apri</c>
/// e <c>--sistemalo &lt;destinazione&gt;</c>, messi da parte in un file.
/// </summary>
public static class RichiestaDaUnaCopia
{
    /// <summary>Una richiesta fatta troppo tempo fa non vale piu'.</summary>
    internal static readonly TimeSpan Validita = TimeSpan.FromMinutes(2);

    internal static string Percorso(string? cartella = null)
        => Path.Combine(cartella ?? PortablePaths.DataDir, "richiesta-apertura.txt");

    /// <summary>
    /// Da args serve solo quello che va detto alla copia gia' aperta.
    /// </summary>
    internal static string[] DellaNotifica(string[] args)
    {
        var tenuto = new List<string>();
        if (args == null) return tenuto.ToArray();
        // Stopping at i + 1 drops a flag left last with no value. Skipping with i++ means a value
        // that reads like a flag, as in "--apri --sistemalo", is never taken as a flag itself.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (string.Equals(args[i], "--apri", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[i], "--sistemalo", StringComparison.OrdinalIgnoreCase))
            {
                tenuto.Add(args[i]);
                tenuto.Add(args[i + 1]);
                i++;
            }
        }
        return tenuto.ToArray();
    }

    /// <summary>Chi sta aprendo la copia dice cosa le serve e va oltre.</summary>
    public static void Scrivi(string[] args, string? cartella = null)
    {
        try
        {
            var tenuto = DellaNotifica(args);
            // With nothing to pass on, no file is written and any earlier one is left in place.
            if (tenuto.Length == 0) return;
            var righe = new List<string> { DateTime.UtcNow.ToString("o") };
            righe.AddRange(tenuto);
            var f = Percorso(cartella);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllLines(f, righe);
        }
        catch (Exception e)
        {
            // Even a failing log must not stop the launch.
            try { Log.Warn("avvio", "richiesta per la copia accesa non scritta: " + e.Message); } catch { }
        }
    }

    /// <summary>
    /// Quello che una copia aveva da chiedere, se scritto da poco.
    /// </summary>
    public static string[]? Leggi(string? cartella = null, DateTime? adesso = null)
    {
        string f = Percorso(cartella);
        try
        {
            if (!File.Exists(f)) return null;
            var righe = File.ReadAllLines(f);
            // The file is deleted before any check, so a stale or malformed request is consumed
            // too.
            File.Delete(f); // una richiesta resta valida una volta sola.
            // At least the timestamp plus one flag and its value.
            if (righe.Length < 3) return null;
            // RoundtripKind keeps the UTC kind written by the "o" format, so ToUniversalTime below
            // does not shift it.
            if (!DateTime.TryParse(righe[0], null, DateTimeStyles.RoundtripKind, out DateTime scritta)) return null;
            // A timestamp in the future gives a negative difference and still passes.
            if ((adesso ?? DateTime.UtcNow) - scritta.ToUniversalTime() > Validita) return null;
            var args = new string[righe.Length - 1];
            Array.Copy(righe, 1, args, 0, args.Length);
            var tenuto = DellaNotifica(args); // un file scritto a mano non e' di fiducia.
            return tenuto.Length == 0 ? null : tenuto;
        }
        catch (Exception e)
        {
            try { Log.Warn("avvio", "richiesta della copia non letta: " + e.Message); } catch { }
            return null;
        }
    }
}
