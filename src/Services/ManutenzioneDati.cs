using System;
using System.Collections.Generic;
using System.IO;

namespace BraleTra.Services;

/// <summary>
/// Manutenzione dei dati locali visibili all'utente in Impostazioni → Dati: il
/// diario delle riparazioni e il riporto alle impostazioni di fabbrica.
/// </summary>
public static class ManutenzioneDati
{
    // I file del diario.
    public static readonly string[] FileDelDiario =
        { "diario.json", "health-history.json", "smart-history.json" };

    /// <summary>Somma dei file del diario presenti in <paramref name="cartellaDati"/>.</summary>
    public static long PesoDelDiario(string cartellaDati)
    {
        long tot = 0;
        foreach (var n in FileDelDiario)
        {
            try
            {
                // A null folder becomes "" here, so the file names resolve against the current
                // directory; failures to read a file simply add nothing.
                var fi = new FileInfo(Path.Combine(cartellaDati ?? "", n));
                if (fi.Exists) tot += fi.Length;
            }
            catch { }
        }
        return tot;
    }

    /// <summary>
    /// Copia i file del diario presenti in una cartella datata sotto
    /// <paramref name="cartellaDestinazione"/>. Restituisce il percorso creato,
    /// "" se non c'è nulla da esportare.
    /// </summary>
    public static string EsportaDiario(string cartellaDati, string cartellaDestinazione, DateTime giorno)
    {
        if (string.IsNullOrWhiteSpace(cartellaDati) || string.IsNullOrWhiteSpace(cartellaDestinazione))
            return "";

        var presenti = new List<string>();
        foreach (var n in FileDelDiario)
        {
            var da = Path.Combine(cartellaDati, n);
            try { if (File.Exists(da)) presenti.Add(n); } catch { }
        }
        if (presenti.Count == 0) return "";

        // One folder per day: exporting twice on the same day overwrites the copies in the same
        // folder.
        string quando = giorno.ToString("yyyy-MM-dd");
        string dest = Path.Combine(cartellaDestinazione, "BraleTra diario " + quando);
        Directory.CreateDirectory(dest);

        foreach (var n in presenti)
        {
            // A file that fails to copy is logged and skipped; the folder path is still returned
            // even when nothing copied.
            try { File.Copy(Path.Combine(cartellaDati, n), Path.Combine(dest, n), true); }
            catch (Exception ex)
            {
                Log.Warn("diario", "non copiato " + n + ": " + ex.Message);
            }
        }
        return dest;
    }

    /// <summary>
    /// Cancella i file del diario. Restituisce il numero di file rimossi.
    /// </summary>
    public static int CancellaDiario(string cartellaDati)
    {
        if (string.IsNullOrWhiteSpace(cartellaDati)) return 0;

        int n = 0;
        foreach (var f in FileDelDiario)
        {
            var p = Path.Combine(cartellaDati, f);
            try
            {
                // Files that don't exist are not counted, so the result is the number actually
                // removed, and zero writes no log line.
                if (!File.Exists(p)) continue;
                File.Delete(p);
                n++;
            }
            catch (Exception ex)
            {
                Log.Warn("diario", "non cancellato " + f + ": " + ex.Message);
            }
        }
        if (n > 0) Log.Info("diario", "diario cancellato su richiesta dell'utente (" + n + " file)");
        return n;
    }

    /// <summary>
    /// Riporta BraleTra ai valori di serie: impostazioni, scelte di pulizia e siti
    /// da tenere. Il diario delle riparazioni resta: si cancella a parte da
    /// Impostazioni → Dati.
    /// </summary>
    public static void RipristinaImpostazioni()
    {
        // Le impostazioni generali.
        BraleTra.Helpers.AppSettings.RipristinaAiValoriDiSerie();

        // Le scelte di pulizia tornano a quelle consigliate.
        SceltePulizia.Correnti.Consigliate();

        // La lista dei siti da tenere si svuota.
        SceltePulizia.Correnti.ImpostaSitiDaTenere(Array.Empty<string>());

        Log.Info("impostazioni", "impostazioni riportate ai valori di serie su richiesta dell'utente");
    }
}
