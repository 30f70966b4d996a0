using System;
using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>I dati delle cure — la cassaforte del registro e le copie di ripristino — vivono nella cartella protetta dell'utente; se non c'è restano nella cartella dati. Unico punto dove si decide dove stanno le cure. La migrazione dalla vecchia cartella avviene una sola volta, all'avvio.</summary>
public static class CureDati
{
    /// <summary>«cassaforte», «ripristini», «cure.json».</summary>
    public static string Cartella
    {
        get
        {
            string sicura = CartellaSicura.DellUtente("cure");
            if (sicura.Length > 0)
            {
                return sicura;
            }

            Log.Warn("cure", "cartella protetta non disponibile: i dati delle cure restano nella cartella dati.");
            return PortablePaths.DataDir;
        }
    }

    public static string Percorso(string nome) => Path.Combine(Cartella, nome);

    /// <summary>Se un percorso sta dentro la cartella delle cure.</summary>
    public static bool StaDentro(string percorso) => StaDentro(percorso, Cartella);

    /// <summary>Se un percorso sta dentro la radice data.</summary>
    internal static bool StaDentro(string percorso, string radice)
    {
        if (string.IsNullOrWhiteSpace(percorso) || string.IsNullOrWhiteSpace(radice))
        {
            return false;
        }

        try
        {
            string pieno = Path.GetFullPath(percorso);
            // The trailing separator stops "C:\cure" from counting as a parent of "C:\cure2".
            string dentro = Path.GetFullPath(radice).TrimEnd('\\') + "\\";
            return pieno.StartsWith(dentro, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An invalid path is treated as outside the folder.
            return false;
        }
    }

    public static void MigraSeServe()
    {
        try
        {
            string nuova = CartellaSicura.DellUtente("cure");
            if (nuova.Length == 0)
            {
                return;
            }

            string dati = PortablePaths.DataDir;
            string vecchioJson = Path.Combine(dati, "cure.json");
            bool cequalcosa = File.Exists(vecchioJson) || Directory.Exists(Path.Combine(dati, "cassaforte")) || Directory.Exists(Path.Combine(dati, "ripristini"));
            // An existing cure.json in the new folder means the migration already ran, so it never
            // runs twice. No old data at all also skips it.
            if (!cequalcosa || File.Exists(Path.Combine(nuova, "cure.json")))
            {
                return;
            }

            // One timestamp for the whole run gives all three renamed items the same suffix, for
            // example "cassaforte.migrato-20240101-120000".
            string segno = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            foreach (string cartella in new[] { "cassaforte", "ripristini" })
            {
                string da = Path.Combine(dati, cartella);
                // Links are never followed, so a link placed in the old folder cannot pull outside
                // content into the protected folder.
                if (Directory.Exists(da) && !EUnCollegamento(da))
                {
                    CopiaSenzaCollegamenti(da, Path.Combine(nuova, cartella));
                }
            }

            if (File.Exists(vecchioJson) && !EUnCollegamento(vecchioJson))
            {
                string scritto = File.ReadAllText(vecchioJson);
                // Il database porta i percorsi per intero: senza questo ogni ripristino punterebbe alla vecchia cartella.
                scritto = RiscriviIPercorsi(scritto, dati, nuova);
                AtomicFile.WriteAllText(Path.Combine(nuova, "cure.json"), scritto);
            }

            // In fondo, e su cure.json per primo.
            foreach (string nome in new[] { "cure.json", "cassaforte", "ripristini" })
            {
                string vecchio = Path.Combine(dati, nome);
                try
                {
                    if (File.Exists(vecchio))
                    {
                        File.Move(vecchio, vecchio + ".migrato-" + segno);
                    }
                    else if (Directory.Exists(vecchio))
                    {
                        Directory.Move(vecchio, vecchio + ".migrato-" + segno);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("cure", "vecchio " + nome + " non rinominato: " + ex.Message);
                }
            }

            Log.Info("cure", "dati delle cure spostati nella cartella protetta: " + nuova);
        }
        catch (Exception ex)
        {
            // Any failure only writes a warning, so startup always continues.
            Log.Warn("cure", "spostamento dei dati delle cure non riuscito: " + ex.Message);
        }
    }

    /// <summary>Sostituisce nel JSON la vecchia cartella con la nuova, scritte come le scrive JsonSerializer, solo dove sono seguite da un separatore.</summary>
    internal static string RiscriviIPercorsi(string json, string vecchia, string nuova)
    {
        if (string.IsNullOrEmpty(json))
        {
            return json;
        }

        // Serializing the folder name gives it the same escaping the stored JSON uses, so each
        // backslash becomes a double backslash, and Trim drops the quotes Serialize adds. TrimEnd
        // first keeps a trailing separator from being doubled.
        string daScritto = JsonSerializer.Serialize(vecchia.TrimEnd('\\')).Trim('"');
        string aScritto = JsonSerializer.Serialize(nuova.TrimEnd('\\')).Trim('"');
        // Matching only on "folder + escaped separator" keeps a sibling such as "data2" from being
        // rewritten when the old folder is "data". The match ignores case, as Windows paths do.
        return json.Replace(daScritto + "\\\\", aScritto + "\\\\", StringComparison.OrdinalIgnoreCase);
    }

    private static bool EUnCollegamento(string p)
    {
        try { return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0; }
        catch { return true; }
    }

    private static void CopiaSenzaCollegamenti(string da, string a)
    {
        Directory.CreateDirectory(a);
        foreach (string f in Directory.GetFiles(da))
        {
            if (!EUnCollegamento(f))
            {
                // Files are overwritten, so copying again after a partial run is harmless. A
                // single failed file is logged and the copy goes on.
                try { File.Copy(f, Path.Combine(a, Path.GetFileName(f)), true); }
                catch (Exception ex) { Log.Warn("cure", "non copiato " + f + ": " + ex.Message); }
            }
        }
        foreach (string d in Directory.GetDirectories(da))
        {
            if (!EUnCollegamento(d))
            {
                CopiaSenzaCollegamenti(d, Path.Combine(a, Path.GetFileName(d)));
            }
        }
    }
}
