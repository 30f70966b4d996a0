/*
 * Keeps a disk queue of unsent reports, one text file per report in a folder under the data
 * directory. Metti first trims the folder, then writes a header of key=value lines, the separator
 * and the detail, naming the file after the UTC time so that sorting names gives oldest first.
 * InAttesa reads the files back in that order through Leggi, which also deletes expired ones, and
 * Togli removes a file once it is handled. Every failure is swallowed: an unusable folder gives ""
 * or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La coda dei rapporti che non sono partiti.
///
/// Un file per rapporto, con dentro canale, versione, quando e il dettaglio. Questa classe
/// si occupa solo della pila.
/// </summary>
public static class CodaRapporti
{
    public const int Massimo        = 20;   // piu' di cosi' vuol dire che il PC e' isolato da giorni
    public const int GiorniDiValidita = 14;

    const string NomeCartella = "rapporti-in-attesa";
    /// <summary>
    /// Leggi splits on the first occurrence of this marker: the text before it is the header, and
    /// everything after it is the detail.
    /// </summary>
    const string Separatore = "\n---DETTAGLIO---\n";

    /// <summary>
    /// Creates the folder on every access; "" means no usable folder, and each caller checks for
    /// it.
    /// </summary>
    static string Cartella
    {
        get
        {
            try
            {
                string d = Path.Combine(PortablePaths.DataDir, NomeCartella);
                Directory.CreateDirectory(d);
                return d;
            }
            catch { return ""; }
        }
    }

    public static string Metti(RapportoInCoda r)
    {
        if (r == null) return "";
        string dir = Cartella;
        if (dir.Length == 0) return "";

        try
        {
            // Runs before the write so that, counting the new file, the folder holds at most
            // Massimo files.
            Pulisci(dir);   // mai piu' di Massimo

            // Il nome ci porta dentro l'ora: cosi' l'invio li prende in ordine.
            string nome = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff",
                              System.Globalization.CultureInfo.InvariantCulture) + "-" +
                          Pulito(r.Canale) + ".txt";
            // With channel "Beta 2!", the name becomes the timestamp followed by "-beta2.txt".
            string percorso = Path.Combine(dir, nome);
            string contenuto =
                "canale="  + (r.Canale  ?? "") + "\n" +
                "versione=" + (r.Versione ?? "") + "\n" +
                "quando="  + (r.Quando   ?? "") + "\n" +
                Separatore +
                (r.Dettaglio ?? "");
            AtomicFile.WriteAllText(percorso, contenuto);
            // Callers pass this path back to Togli once the report is sent.
            r.File = percorso;
            return percorso;
        }
        catch { return ""; }
    }

    /// <summary>Quelli in attesa, dal piu' vecchio al piu' nuovo. I troppo vecchi si buttano.</summary>
    public static List<RapportoInCoda> InAttesa()
    {
        var lista = new List<RapportoInCoda>();
        string dir = Cartella;
        if (dir.Length == 0) return lista;

        string[] file;
        try { file = Directory.GetFiles(dir, "*.txt"); }
        catch { return lista; }

        // An ordinal sort of names is chronological because the timestamp has fixed width with
        // leading zeros.
        Array.Sort(file, StringComparer.Ordinal);
        foreach (string f in file)
        {
            var r = Leggi(f);
            if (r != null) lista.Add(r);
        }
        return lista;
    }

    public static void Togli(string file)
    {
        if (string.IsNullOrEmpty(file)) return;
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    /// <summary>
    /// Parses every file, so it also deletes expired reports as it counts.
    /// </summary>
    public static int Quanti() { return InAttesa().Count; }

    /// Cancella tutti i rapporti in coda, senza distinguere per installazione.
    internal static void Svuota()
    {
        string dir = Cartella;
        if (dir.Length == 0) return;
        try
        {
            // The catch is outside the loop, so a failing delete ends the loop.
            foreach (string f in Directory.GetFiles(dir, "*.txt")) File.Delete(f);
        }
        catch { }
    }

    static RapportoInCoda Leggi(string percorso)
    {
        try
        {
            var info = new FileInfo(percorso);
            // Age is measured from the file's last write time, not from the quando field.
            if ((DateTime.UtcNow - info.LastWriteTimeUtc).TotalDays > GiorniDiValidita)
            {
                Togli(percorso);
                return null;
            }
            string testo = File.ReadAllText(percorso);
            int sep = testo.IndexOf(Separatore, StringComparison.Ordinal);
            string testa = sep >= 0 ? testo.Substring(0, sep) : testo;
            // Without the marker, the whole text is read as header and the detail is empty.
            string dett = sep >= 0 ? testo.Substring(sep + Separatore.Length) : "";

            var r = new RapportoInCoda { File = percorso, Dettaglio = dett };
            foreach (string riga in testa.Split('\n'))
            {
                int eq = riga.IndexOf('=');
                // Skips lines without '=' or with an empty key; unknown keys are ignored.
                if (eq <= 0) continue;
                string k = riga.Substring(0, eq).Trim();
                string v = riga.Substring(eq + 1).Trim();
                if (k == "canale")   r.Canale   = v;
                else if (k == "versione") r.Versione = v;
                else if (k == "quando")   r.Quando   = v;
            }
            return r;
        }
        catch { return null; }
    }

    static void Pulisci(string dir)
    {
        try
        {
            var file = Directory.GetFiles(dir, "*.txt");
            // With exactly 20 files, the loop runs once for i = 0 and deletes the oldest, leaving
            // 19; with 25, it deletes six.
            if (file.Length < Massimo) return;
            Array.Sort(file, StringComparer.Ordinal);
            // Si lasciano gli ultimi: si buttano i piu' vecchi.
            for (int i = 0; i <= file.Length - Massimo; i++)
            {
                try { File.Delete(file[i]); } catch { }
            }
        }
        catch { }
    }

    static string Pulito(string s)
    {
        // Keeps only lowercased letters and digits; blank input or nothing left gives "x".
        if (string.IsNullOrWhiteSpace(s)) return "x";
        var b = new System.Text.StringBuilder();
        foreach (char c in s)
        {
            if (char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
        }
        return b.Length > 0 ? b.ToString() : "x";
    }
}
