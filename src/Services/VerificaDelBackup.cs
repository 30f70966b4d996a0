using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BraleTra.Services;

/// <summary>
/// Checks a random sample of source files against the copy and writes the result in words.
/// </summary>
public static class VerificaDelBackup
{
    /// <summary>Quanti file si ricontrollano. Pochi, perché guardare un file in rete costa qualche decina di millisecondi quando va bene.</summary>
    public const int FileNelCampione = 200;

    /// <summary>
    /// Quanti file si guardano al massimo per scegliere il campione: tutto un disco sarebbe un'attesa di minuti
    /// dopo ogni backup
    /// </summary>
    public const int FileGuardatiAlMassimo = 20000;

    /// <summary>Quanto si rilegge al massimo per dire che la copia è buona. Un file più grande di questo non si rilegge: la sua dimensione sì.</summary>
    public const long ByteDaRileggere = 200L * 1024 * 1024;

    /// <summary>
    /// Il margine tra l'istante del campione e l'età dei file che vi entrano: un file scritto più di
    /// recente può non essere ancora nella copia
    /// </summary>
    public static readonly TimeSpan MargineDiCopia = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Quanto si può impiegare a rileggere, in tutto. Raggiunto il limite, il resto resta confrontato
    /// per dimensione e data
    /// </summary>
    public static readonly TimeSpan TempoDiRilettura = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Se due file hanno lo stesso contenuto, confrontato byte per byte dopo la dimensione. Null se un file
    /// non si riesce a leggere, e allora chi chiama resta al controllo per dimensione e data
    /// </summary>
    internal static bool? StessoContenuto(string originale, string copia)
    {
        try
        {
            using var a = new FileStream(originale, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            using var b = new FileStream(copia, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            // Different lengths settle the question without reading a single byte.
            if (a.Length != b.Length) return false;
            var quanti1 = new byte[64 * 1024];
            var quanti2 = new byte[64 * 1024];
            while (true)
            {
                // Both buffers are filled as far as possible, so chunks line up even when the two
                // streams return short reads at different points.
                int x = LeggiPieno(a, quanti1), y = LeggiPieno(b, quanti2);
                if (x != y) return false;
                if (x == 0) return true;
                if (!quanti1.AsSpan(0, x).SequenceEqual(quanti2.AsSpan(0, y))) return false;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads until the buffer is full or the stream ends; it returns less than the buffer only at
    /// the end.
    /// </summary>
    private static int LeggiPieno(Stream s, byte[] buf)
    {
        int n = 0, r;
        while (n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0) n += r;
        return n;
    }

    public static EsitoVerificaBackup Campione(
        IEnumerable<(string Origine, string Destinazione)> coppie, DateTime istante, int quanti, Random caso)
        => Campione(coppie, istante, quanti, caso, ByteDaRileggere, TempoDiRilettura);

    /// <summary>Stesso metodo, con i limiti di rilettura dati da chi chiama</summary>
    public static EsitoVerificaBackup Campione(
        IEnumerable<(string Origine, string Destinazione)> coppie, DateTime istante, int quanti, Random caso,
        long byteDaRileggere, TimeSpan tempoDiRilettura)
    {
        var e = new EsitoVerificaBackup();
        // Pairs with a blank origin or destination are dropped before anything is looked at.
        var c = (coppie ?? Enumerable.Empty<(string, string)>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Origine) && !string.IsNullOrWhiteSpace(x.Destinazione))
            .ToList();

        // Nessuna destinazione raggiungibile: l'esito resta non letto
        if (!c.Any(x => { try { return Directory.Exists(x.Destinazione); } catch { return false; } })) return e;

        // Il campione si sceglie mentre si guardano i file, con un limite a quanti se ne guardano
        var tutti = new List<(string Origine, string Destinazione, string File)>();
        int visti = 0;
        // I file scritti dopo questo istante possono non essere ancora nella copia
        var limite = istante - MargineDiCopia;
        // Origins are visited in random order, so the limit on files looked at doesn't always
        // leave out the same origins.
        foreach (var (origine, destinazione) in Mescola(c, caso))
        {
            foreach (var file in FileDellOrigine(origine, caso))
            {
                // This only leaves the inner loop; each later origin then opens its first folder
                // before stopping too.
                if (visti >= FileGuardatiAlMassimo) break;
                DateTime scritto;
                try { scritto = File.GetLastWriteTime(file); }
                catch { continue; }
                if (scritto > limite) continue;
                // Only files old enough to be in the copy count towards the limit and the sample.
                visti++;
                // Reservoir sampling: il campione è uniforme qualunque sia l'ordine in cui i file si contano
                if (tutti.Count < quanti) tutti.Add((origine, destinazione, file));
                else
                {
                    // Example: when the 300th eligible file is seen with 200 slots, it takes a
                    // slot with chance 200/300.
                    int posto = caso.Next(visti);
                    if (posto < quanti) tutti[posto] = (origine, destinazione, file);
                }
            }
        }
        // From here on the destination counts as read, even if no file qualified and nothing gets
        // checked.
        e.Letta = true;
        // Si rilegge per intero ogni file abbastanza piccolo, finché restano byte e tempo: dimensione
        // e data da sole non vedono una copia rovinata
        long bytePer = byteDaRileggere;
        var tempoPer = new System.Diagnostics.Stopwatch();
        tempoPer.Start();
        foreach (var (origine, destinazione, file) in tutti)
        {
            e.Controllati++;
            bool uguale;
            try
            {
                var src = new FileInfo(file);
                // La copia è sotto la destinazione, allo stesso percorso relativo all'origine
                int da = origine.TrimEnd('\\', '/').Length;
                var copia = new FileInfo(Path.Combine(destinazione, file.Substring(da).TrimStart('\\', '/')));
                // A two-second tolerance allows for coarser timestamps on some destination file
                // systems.
                uguale = copia.Exists && copia.Length == src.Length
                         && Math.Abs((copia.LastWriteTimeUtc - src.LastWriteTimeUtc).TotalSeconds) <= 2;
                // Reading back is limited by a byte budget and a time budget; files past either
                // limit keep the size and date verdict.
                if (uguale && src.Length <= bytePer && tempoPer.Elapsed < tempoDiRilettura)
                {
                    var stesso = StessoContenuto(file, copia.FullName);
                    if (stesso != null)
                    {
                        // Only files actually read back use up the byte budget, so a failed read
                        // costs nothing.
                        e.Riletti++; bytePer -= src.Length;
                        if (stesso == false) { uguale = false; e.Rovinati++; }
                    }
                }
            }
            catch { uguale = false; }
            if (!uguale)
            {
                e.Diversi++;
                if (e.Esempi.Count < 3) e.Esempi.Add(Path.GetFileName(file));
            }
        }
        return e;
    }

    /// <summary>I file sotto l'origine, in ordine casuale cartella per cartella. Si saltano i file di sistema,
    /// quelli collegati e quelli non presenti in locale, e non si scende nelle cartelle collegate
    ///</summary>
    internal static IEnumerable<string> FileDellOrigine(string origine, Random caso)
    {
        // A stack gives depth-first order; each folder's files are offered before its subfolders
        // are opened.
        var cartelle = new Stack<string>();
        cartelle.Push(origine);
        while (cartelle.Count > 0)
        {
            var dir = cartelle.Pop();
            string[] sotto, files;
            try { files = Directory.GetFiles(dir); sotto = Directory.GetDirectories(dir); }
            catch { continue; }
            foreach (var f in Mescola(files, caso))
            {
                bool oneroso;
                try { oneroso = (File.GetAttributes(f) & (FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0; }
                catch { oneroso = true; }
                if (!oneroso) yield return f;
            }
            foreach (var s in Mescola(sotto, caso))
            {
                // Linked folders are not entered, which prevents loops and stops the walk leaving
                // the origin.
                try { if ((new DirectoryInfo(s).Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                cartelle.Push(s);
            }
        }
    }
    /// <summary>
    /// Fisher–Yates shuffle on a copy; the list passed in is left unchanged.
    /// </summary>
    internal static List<T> Mescola<T>(IList<T> elenco, Random caso)
    {
        var e = new List<T>(elenco);
        for (int i = e.Count - 1; i > 0; i--)
        { int j = caso.Next(i + 1); (e[i], e[j]) = (e[j], e[i]); }
        return e;
    }

    public static string Frase(EsitoVerificaBackup e)
    {
        // An empty result means nothing to say; an empty sample is not reported as success.
        if (e == null) return "";
        if (!e.Letta) return Helpers.Loc.T("Il ricontrollo della copia non si è potuto fare: la destinazione non si legge adesso.", "The copy couldn't be checked again: the destination can't be read right now.");
        if (e.Controllati == 0) return "";
        string dim = e.Riletti > 0 ? " " + Helpers.Loc.N(e.Riletti, "1 riletto per intero, uguale all'originale.", "{0} riletti per intero, uguali all'originale.",
            "1 read back in full, identical to the original.", "{0} read back in full, identical to the original.") : "";
        if (e.Diversi == 0) return Helpers.Loc.N(e.Controllati, "Ricontrollato a campione 1 file: è nella copia.", "Ricontrollati a campione {0} file: sono tutti nella copia.",
            "1 file checked again by sampling: it's in the copy.", "{0} files checked again by sampling: they're all in the copy.") + dim;
        // Damage takes priority in the message over copies that are missing or don't match.
        if (e.Rovinati > 0) return Helpers.Loc.N(e.Rovinati,
            "1 file nella copia ha il contenuto diverso dall'originale, pur con la stessa dimensione: la copia si è rovinata (per esempio {1}). Rifai il backup; se si ripete, controlla il disco di destinazione.",
            "{0} file nella copia hanno il contenuto diverso dall'originale, pur con la stessa dimensione: la copia si è rovinata (per esempio {1}). Rifai il backup; se si ripete, controlla il disco di destinazione.",
            "1 file in the copy has different content from the original despite the same size: the copy is damaged (for example {1}). Run the backup again, and if it repeats check the destination drive.",
            "{0} files in the copy have different content from the original despite the same size: the copy is damaged (for example {1}). Run the backup again, and if it repeats check the destination drive.",
            e.Esempi.FirstOrDefault() ?? "");
        return Helpers.Loc.T("{1} file su {0} controllati a campione non sono nella copia (per esempio {2}).", "{1} of {0} files checked by sampling aren't in the copy (for example {2}).", e.Controllati, e.Diversi, e.Esempi.FirstOrDefault() ?? "");
    }
}
