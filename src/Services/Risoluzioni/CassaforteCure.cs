using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La cassaforte: prima di toccare il registro di Windows, le chiavi che la cura
/// sta per cambiare si esportano in file .reg (<c>reg export</c>), chiave per chiave, con un
/// indice che dice quale file contiene quale chiave.
///
/// <para>Sta nella cartella dei dati delle cure.</para>
/// </summary>
public sealed class CassaforteCure
{
    public const int SecondiPerChiave = 60;

    private readonly string _cartella;

    public static string CartellaDiSerie => CureDati.Percorso("cassaforte");

    public CassaforteCure() : this(CartellaDiSerie) { }
    public CassaforteCure(string cartella) { _cartella = cartella; }

    // chi esegue reg.exe: sostituibile per le prove
    public System.Func<string, string[], int, ProcessResult> Esegui { get; set; } =
        (exe, args, ms) => ProcessRunner.Run(exe, args, ms);

    private static string Reg => ProcessRunner.ResolveSystemExe("reg.exe");

    /// <summary>
    /// Esporta le chiavi da rimettere a posto prima di cambiarle. Restituisce la cartella della
    /// cassaforte solo se TUTTE sono state esportate e l'indice riletto le contiene; altrimenti
    /// una stringa vuota, e la cura non tocca il registro.
    /// </summary>
    public string Salva(string etichetta, IEnumerable<string> chiaviRegistro)
    {
        var chiavi = (chiaviRegistro ?? Array.Empty<string>())
            .Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
        // With no usable keys the result is empty, the same as a failure, so the repair does not
        // touch the registry.
        if (chiavi.Count == 0) return "";

        // The folder name uses local time to the second plus the cleaned label, e.g.
        // "20240101-120000-dns"; /y below overwrites a file already there.
        var sottocartella = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Pulito(etichetta);
        var dove = Path.Combine(_cartella, sottocartella);
        try { Directory.CreateDirectory(dove); }
        catch (Exception ex) { Log.Warn("cassaforte", "cartella non creata: " + ex.Message); return ""; }

        var ricevute = new List<string>();
        var i = 0;
        foreach (var chiave in chiavi)
        {
            i++;
            // Files are numbered 01, 02 and so on in key order; the index below pairs each number
            // with its key.
            var file = Path.Combine(dove, i.ToString("00") + ".reg");
            ProcessResult p;
            try { p = Esegui(Reg, new[] { "export", chiave, file, "/y" }, SecondiPerChiave * 1000); }
            catch (Exception ex)
            {
                Log.Warn("cassaforte", "reg export " + chiave + ": " + ex.Message);
                return "";
            }
            // A missing file fails even with exit code 0; any one failure leaves earlier exports
            // in place but returns empty.
            if (p.StartFailed || p.TimedOut || p.ExitCode != 0 || !File.Exists(file))
            {
                Log.Warn("cassaforte", "reg export " + chiave + " non riuscito (codice " + p.ExitCode + "): la cura non tocca il registro");
                return "";
            }
            ricevute.Add(i.ToString("00") + ".reg\t" + chiave);
        }
        var indice = Path.Combine(dove, "indice.txt");
        try { File.WriteAllLines(indice, ricevute); }
        catch (Exception ex)
        {
            Log.Warn("cassaforte", "indice non scritto: " + ex.Message + ": la cura non tocca il registro");
            return "";
        }
        // l'indice si rilegge dal disco: deve contenere esattamente le chiavi appena esportate
        var lette = FileDellIndice(dove);
        // Duplicate file names or files missing on disk make the reread count differ.
        if (lette.Length != ricevute.Count)
        {
            Log.Warn("cassaforte", "indice riletto incompleto: la cura non tocca il registro");
            return "";
        }
        var riletto = ChiaviSalvate(dove);
        // The keys reread must match the requested ones exactly and in the same order, including
        // duplicates.
        if (!riletto.SequenceEqual(chiavi))
        {
            Log.Warn("cassaforte", "indice riletto incompleto: la cura non tocca il registro");
            return "";
        }
        return dove;
    }

    /// <summary>Le chiavi scritte nell'indice della cassaforte.</summary>
    public static List<string> ChiaviSalvate(string cartella)
    {
        try
        {
            var indice = Path.Combine(cartella ?? "", "indice.txt");
            if (!File.Exists(indice)) return new List<string>();
            // Rows without exactly one tab are skipped.
            return File.ReadAllLines(indice).Select(r => r.Split('\t'))
                .Where(p => p.Length == 2).Select(p => p[1]).ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Rimette le chiavi salvate: <c>reg import</c> di ciascun file dell'indice. La
    /// cartella resta com'è.
    /// </summary>
    public EsitoCura Rimetti(string cartella)
    {
        if (string.IsNullOrWhiteSpace(cartella) || !Directory.Exists(cartella))
            return new EsitoCura { Riuscita = false, Testo = Loc.T("La cassaforte di questa riparazione non c'è più: niente da rimettere.", "This repair's backup is gone: nothing to put back.") };
        // una cassaforte fuori dalla cartella protetta non si legge
        if (!CureDati.StaDentro(cartella, _cartella))
        {
            Log.Warn("cassaforte", "cassaforte fuori dalla cartella protetta, rifiutata: " + cartella);
            return new EsitoCura { Riuscita = false, Testo = Loc.T("Questa cassaforte non sta dove BraleTra tiene le sue: per sicurezza non si rimette niente.", "This backup isn't in BraleTra's own folder: to be safe, nothing is put back.") };
        }
        string[] per;
        try { per = FileDellIndice(cartella); }
        catch (Exception ex) { return new EsitoCura { Riuscita = false, Testo = ex.Message }; }
        if (per.Length == 0) return new EsitoCura { Riuscita = false, Testo = Loc.T("La cassaforte è vuota: niente da rimettere.", "The backup is empty: nothing to put back.") };

        var rimesse = new List<string>();
        var non = new List<string>();
        // Each file is tried even after one fails; the result counts as success only if all of
        // them import.
        foreach (var file in per)
        {
            ProcessResult p;
            try { p = Esegui(Reg, new[] { "import", file }, SecondiPerChiave * 1000); }
            catch (Exception ex) { non.Add(Path.GetFileName(file) + " (" + ex.Message + ")"); continue; }
            if (p.StartFailed || p.TimedOut || p.ExitCode != 0)
                non.Add(Path.GetFileName(file) + " (" + Loc.T("codice {0}", "code {0}", p.ExitCode) + ")");
            else
                rimesse.Add(Path.GetFileName(file));
        }
        var tutte = non.Count == 0;
        var msg = tutte
            ? Loc.N(rimesse.Count, "Registro di sistema rimesso com'era dalla cassaforte (1 chiave).", "Registro di sistema rimesso com'era dalla cassaforte ({0} chiavi).", "Registry restored from the backup (1 key).", "Registry restored from the backup ({0} keys).")
            : Loc.N(per.Length, "Chiavi rimesse: {1} su 1; non rimesse: {2}.", "Chiavi rimesse: {1} su {0}; non rimesse: {2}.", "Keys put back: {1} of 1; not put back: {2}.", "Keys put back: {1} of {0}; not put back: {2}.", rimesse.Count, string.Join(", ", non));
        return new EsitoCura { Riuscita = tutte, Testo = msg };
    }

    // dall'indice solo nomi semplici .reg dentro alla cassaforte: un indice
    // toccato a mano non deve poter far importare file da un'altra parte
    internal static string[] FileDellIndice(string cartella)
    {
        var indice = Path.Combine(cartella, "indice.txt");
        if (!File.Exists(indice)) return Array.Empty<string>();
        var fine = new List<string>();
        foreach (var riga in File.ReadAllLines(indice))
        {
            var testa = riga.Split('\t')[0].Trim();
            // Only bare file names ending in .reg are accepted; a name with a separator differs
            // from its GetFileName and is skipped.
            if (testa.Length == 0 || testa != Path.GetFileName(testa)
                || !testa.EndsWith(".reg", System.StringComparison.OrdinalIgnoreCase)) continue;
            var f = Path.Combine(cartella, testa);
            // A path already listed is skipped, ignoring case, so the same file is imported only
            // once.
            if (File.Exists(f) && !fine.Contains(f, System.StringComparer.OrdinalIgnoreCase)) fine.Add(f);
        }
        return fine.ToArray();
    }

    internal static string Pulito(string etichetta)
    {
        var parti = new StringBuilder();
        foreach (var c in (etichetta ?? "cura").ToLowerInvariant())
            parti.Append(char.IsLetterOrDigit(c) ? c : '-');
        var s = parti.ToString().Trim('-');
        // A label that is null or has nothing left after cleaning becomes "cura".
        return s.Length == 0 ? "cura" : s;
    }
}
