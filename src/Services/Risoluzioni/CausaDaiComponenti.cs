using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Il vero messaggio d’errore di Windows Update, letto da CBS.log.</summary>
public sealed class CausaDaiComponenti
{
    public string Codice { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>Il pacchetto del KB, quando CBS.log lo dice.</summary>
    public string Pacchetto { get; set; } = "";
    public DateTime Quando { get; set; }

    /// <summary>‘2026-07-17 07:33:59, Error CBS Hotpatch: [HRESULT = 0x800f0982]’</summary>
    private static readonly Regex Riga = new(
        @"^(?<data>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}),\s+\w+\s+CBS\s+.*\[HRESULT = (?<codice>0x[0-9A-Fa-f]{8})(?: - (?<nome>[A-Za-z0-9_]+))?\]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    private static readonly Regex Kb = new(@"KB\d{6,8}", RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    private static readonly Regex Pacchetti = new(@"Package_for_[A-Za-z0-9]+(?:_[A-Za-z0-9]+)*?(?=~|'|\s|$)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// This is 32 × 1024 × 1024 = 33,554,432 bytes. Only this tail of CBS.log is searched, so older
    /// failures are never seen. LetturaCause0922 reads the same tail.
    /// </summary>
    public const long CodaDaLeggere = 32L * 1024 * 1024;

    /// <summary>Legge la CODA di CBS.log, non il file intero.</summary>
    public static CausaDaiComponenti? Leggi(DateTime dopo)
    {
        try
        {
            var testo = LetturaCause0922.CodaDelFile(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "CBS", "CBS.log"),
                CodaDaLeggere);
            // Splitting on '\n' leaves a trailing '\r' on CRLF lines. Riga has no end anchor, so
            // it still matches. A first line cut mid-way by the tail fails the leading-date anchor
            // and is skipped.
            return testo.Length == 0 ? null : UltimoFallimento(testo.Split('\n'), dopo);
        }
        catch (Exception ex)
        {
            // Any read failure becomes "no cause found" rather than an exception to the caller.
            Log.Warn("dottore-wu", $"cbs: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// L’ULTIMO fallimento con una cura, non prima dell’istante dato: non il primo, non uno qualunque.
    /// </summary>
    public static CausaDaiComponenti? UltimoFallimento(IEnumerable<string> righe, DateTime dopo)
    {
        CausaDaiComponenti? causa = null;
        // Every line is scanned and each curable match overwrites causa, so the last one in the
        // file wins.
        foreach (var riga in righe ?? Array.Empty<string>())
        {
            if (string.IsNullOrEmpty(riga)) continue;
            Match m;
            // A line that hits the one-second regex timeout is skipped, not treated as fatal.
            try { m = Riga.Match(riga); } catch (RegexMatchTimeoutException) { continue; }

            if (!m.Success) continue;
            // A timestamp equal to dopo is kept; only strictly earlier ones are dropped.
            if (!DateTime.TryParseExact(m.Groups["data"].Value, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var quando) || quando < dopo)
                continue;

            // The hex digits are upper-cased: "0x800f0982" becomes "0x800F0982" before
            // CuraPerCodice sees it.
            var codice = "0x" + m.Groups["codice"].Value[2..].ToUpperInvariant();
            // Solo gli errori che DottoreWindowsUpdate sa curare.
            if (DottoreWindowsUpdate.CuraPerCodice(codice).Length == 0) continue;

            causa = new CausaDaiComponenti
            {
                Codice = codice,
                Nome = m.Groups["nome"].Value,
                Pacchetto = PacchettoDellaRiga(riga),
                Quando = quando,
            };
        }
        return causa;
    }

    /// <summary>Il pacchetto o il KB di una riga di CBS.log.</summary>
    internal static string PacchettoDellaRiga(string riga)
    {
        // A KB number takes precedence over a Package_for_ name when a line has both.
        var kb = Kb.Match(riga);
        if (kb.Success) return kb.Value;
        var p = Pacchetti.Match(riga);
        return p.Success ? p.Value : "";
    }
}
