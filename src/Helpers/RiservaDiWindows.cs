using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace BraleTra.Helpers;

/// <summary>Il disco dei programmi nella riserva di Windows (SR, storage reserve).
/// - Id: l'identificativo della riserva;
/// - Garantito: lo spazio sicuro; Usato: quanto ne e' occupato (Garantito + sforato).</summary>
public static class RiservaDiWindows
{
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationFile(
        SafeFileHandle h, out IO_STATUS_BLOCK io, out int informazione, int lunghezza, int classe);

    // SafeFileHandle da sé: disporlo non può perderne il conto, nemmeno se una chiamata a centro
    // lancia un'eccezione; resta tenuto finché la query di centro non è finita.
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string nome, uint accesso, uint condivisione, IntPtr sicurezza, uint creazione, uint attributi, IntPtr modello);

    /// <summary>
    /// Information class number passed to NtQueryInformationFile; the answer is read as a single
    /// int id.
    /// </summary>
    private const int ClasseRiserva = 74;

    private struct IO_STATUS_BLOCK { public IntPtr Status; public IntPtr Information; }

    /// <param name="Id">Id della riserva (per confronti prima/dopo).</param>
    /// <param name="Garantito">Spazio garantito alla riserva.</param>
    /// <param name="Usato">Quanto se ne è messo in pratica: il garantito più ciò che ha sforato.</param>
    public readonly record struct Riserva(int Id, long Garantito, long Usato)
    {
        /// <summary>Quanto la riserva occupa sopra il garantito: Usato - Garantito,
        /// mai meno di zero.</summary>
        public long Sforato => Math.Max(0L, Usato - Garantito);
    }

    /// <summary>Id della riserva a cui appartiene l'handle dato; 0 se non si riesce a leggerlo.</summary>
    public static int IdDi(SafeFileHandle? h)
    {
        try
        {
            if (h is null || h.IsInvalid)
                return 0;

            // Status 0 means success; any other status yields 0, so 0 always means unknown, and
            // comparisons against it must treat it that way.
            return NtQueryInformationFile(h, out _, out int informazione, sizeof(int), ClasseRiserva) == 0 ? informazione : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Da un percorso come \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3
    /// o D:\caseficio: 0 se non si riesce ad aprire.</summary>
    public static int IdDi(string percorso)
    {
        try
        {
            using SafeFileHandle h = CreateFile(percorso,
                0x80,    // FILE_READ_ATTRIBUTES: basta per le informazioni
                7,       // condivisione piena
                IntPtr.Zero, 3 /* OPEN_EXISTING */, 0x02000000 /* FILE_FLAG_BACKUP_SEMANTICS: anche le cartelle */, IntPtr.Zero);
            // The handle is disposed when this method returns, after the query has read it.
            return IdDi(h);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Da <c>fsutil storagereserve query</c>: un elemento per ogni blocco con un Id
    /// e almeno tre valori esadecimali (il secondo è il garantito, il terzo l'usato).
    /// Funzione pura (testo -> lista).</summary>
    public static List<Riserva> Leggi(string uscita)
    {
        var lista = new List<Riserva>();

        if (string.IsNullOrWhiteSpace(uscita))
            return lista;

        // CR is removed first so blank-line splitting works on both CRLF and LF output; each block
        // is one reserve.
        foreach (string blocco in Regex.Split(uscita.Replace("\r", ""), @"\n\s*\n"))
        {
            // The id is the last number on a line ending with ": digits"; blocks without one are
            // skipped.
            Match id = Regex.Match(blocco, @":\s*(\d+)\s*$", RegexOptions.Multiline);
            var valori = Regex.Matches(blocco, @"0x([0-9a-fA-F]+)");

            // The first hex value is ignored; only the second and third are used, so at least
            // three are required.
            if (!id.Success || valori.Count < 3)
                continue;

            // A hex value too big for long fails TryParse and the whole block is skipped, not
            // clamped.
            if (!long.TryParse(valori[1].Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long garantito))
                continue;
            if (!long.TryParse(valori[2].Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long usato))
                continue;
            lista.Add(new Riserva(
                Id: int.Parse(id.Groups[1].Value, CultureInfo.InvariantCulture),
                Garantito: garantito,
                Usato: usato));
        }

        return lista;
    }

    /// <summary>I dati di adesso: <c>fsutil storagereserve query</c> del disco di sistema.
    /// Se fsutil non risponde o fallisce torna semplicemente lista vuota.</summary>
    public static List<Riserva> Adesso()
    {
        // Sotto prove automatiche non si legge nulla dal sistema.
        if (Services.Recupero.AccessoAiDischi.SottoProveAutomatiche)
            return new List<Riserva>();

        try
        {
            // The trailing backslash is trimmed so fsutil gets a bare "C:" form; without the
            // variable it falls back to "C:".
            string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            var start = new ProcessStartInfo("fsutil.exe", $"storagereserve query {drive}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using Process? p = Process.Start(start);

            if (p is null)
                return new List<Riserva>();

            // Output is read in full before waiting, otherwise a full pipe could block fsutil and
            // the wait would time out.
            string output = p.StandardOutput.ReadToEnd();
            bool finito = p.WaitForExit(5000);

            // A timeout or nonzero exit gives an empty list, never partial data.
            return finito && p.ExitCode == 0 ? Leggi(output) : new List<Riserva>();
        }
        catch
        {
            return new List<Riserva>();
        }
    }

    /// <summary>«Tornati alla riserva» (prima/dopo): per ognuna della prima lista, chi ha
    /// la stessa Id nella seconda; conta il calo dell'usato, tolto quanto è calato lo sforato.</summary>
    public static long TornatiAllaRiserva(IReadOnlyList<Riserva> prima, IReadOnlyList<Riserva> dopo)
    {
        // Without both snapshots there is nothing to compare, so the result is 0, not an error.
        if (prima is null || dopo is null || prima.Count == 0 || dopo.Count == 0)
            return 0;

        long recuperato = 0;
        foreach (Riserva p in prima)
        {
            Riserva? d = null;
            // If an id repeats in the second list, the last match wins.
            foreach (Riserva cand in dopo)
                if (cand.Id == p.Id)
                    d = cand;

            if (d is null)
                continue;

            long su = p.Usato - d.Value.Usato;

            // Only a drop in used space counts; growth never subtracts from the total.
            if (su <= 0)
                continue;

            long sforoPrima = p.Sforato - d.Value.Sforato;
            // The part of the drop that was only overflow shrinking is not counted. Example: used
            // 10→6 (drop 4) with overflow 3→1 (drop 2) counts 2.
            recuperato += Math.Max(0, su - Math.Max(0, sforoPrima));
        }

        return recuperato;
    }
}
