/*
 * Packs a fixed list of JSON settings files from the data folder into a zip package with a
 * manifest, and unpacks such a package back over them. Esporta takes each allowed file, preferring
 * text still waiting in CodaSuDisco over what is on disk. It keeps only valid JSON, builds the zip
 * under a temporary name beside the target, and moves it into place only if at least one file went
 * in. Leggi refuses a package unless its manifest names this app and every entry is an allowed
 * file. Importa reuses Leggi, validates every entry before writing anything, backs up the current
 * files into a timestamped folder and then overwrites them. RicaricaTutto lets the in-memory
 * copies re-read the replaced files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // Impostazioni di BraleTra da portare su un altro computer:
    //   - le impostazioni generali;
    //   - le eccezioni e le cose ignorate;
    //   - le scelte della pulizia.
    //
    // Il file lo scegli tu, dove vuoi; il nome proposto porta già la data.
    public sealed class EsportaImpostazioni
    {
        /// <summary>
        /// NomeProposto appends this extension. Esporta writes first to a name ending in
        /// ".tfxnuovo", so a half-built package never carries this extension.
        /// </summary>
        public const string Estensione = ".tfxset";
        /// <summary>
        /// Written into the manifest's App on export. Leggi compares it with ordinal equality and
        /// refuses any package whose App differs.
        /// </summary>
        public const string NomeApp = "BraleTra";
        /// <summary>
        /// Zip entry holding the manifest. Leggi skips it when checking that every other entry is
        /// in FileAmmessi.
        /// </summary>
        private const string NomeManifesto = "manifesto.json";

        /// <summary>
        /// Esporta reads the allowed files from this folder. Importa overwrites them here and
        /// creates its backup subfolder inside it.
        /// </summary>
        private readonly string _cartellaDati;
        private readonly string _versione;

        public EsportaImpostazioni(string cartellaDati, string versione)
        {
            _cartellaDati = cartellaDati;
            // A null version becomes an empty string, so the manifest always carries a string.
            _versione = versione ?? "";
        }

        public static EsportaImpostazioni DiSerie()
        {
            return new EsportaImpostazioni(PortablePaths.DataDir,
                (typeof(EsportaImpostazioni).Assembly.GetName().Version ?? new Version(0, 0)).ToString(3));
        }

        public static string NomeProposto(DateTime adesso)
        {
            // The date is formatted as year-month-day, so proposed names sort by date.
            return "BraleTra-impostazioni-" + adesso.ToString("yyyy-MM-dd") + Estensione;
        }

        /// <summary>
        /// Returns how many files were packed. With 0, nothing was found or valid, the temporary
        /// file is deleted and the destination is left as it was.
        /// </summary>
        public int Esporta(string fileDestinazione, DateTime adesso)
        {
            var manifesto = new ManifestoImpostazioni
            {
                App = NomeApp, Versione = _versione, Quando = adesso,
                Computer = Environment.MachineName
            };

            // Everything is built under this name first, so an existing file at the destination
            // stays intact until the package is complete.
            var temporaneo = fileDestinazione + ".tfxnuovo";
            using (var flusso = new FileStream(temporaneo, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(flusso, ZipArchiveMode.Create))
            {
                foreach (var file in FileAmmessi)
                {
                    var percorso = Path.Combine(_cartellaDati, file);
                    // La coda in testa: copiando solo ciò che è su disco si
                    // perderebbero le scelte dell'istante appena fatto.
                    var testo = CodaSuDisco.TestoInAttesa(percorso);
                    // A file is skipped only when there is no pending text for it and nothing on
                    // disk.
                    if (testo == null && !File.Exists(percorso)) continue;
                    var contenuto = testo ?? File.ReadAllText(percorso, Encoding.UTF8);
                    // Un file rotto non si porta: chi lo importa riceve
                    // impostazioni valide o nessuna.
                    if (!JsonValido(contenuto)) continue;

                    // The entry name is the bare file name, which is the exact form Leggi checks
                    // against FileAmmessi.
                    var voce = zip.CreateEntry(file, CompressionLevel.Optimal);
                    using var dove = new StreamWriter(voce.Open(), new UTF8Encoding(false));
                    dove.Write(contenuto);
                    // Only files actually written are listed, so the manifest never names a
                    // missing entry.
                    manifesto.File.Add(file);
                }

                // The manifest is written after the loop, once its file list is final.
                var manDaScrivere = zip.CreateEntry(NomeManifesto, CompressionLevel.Optimal);
                using var w = new StreamWriter(manDaScrivere.Open(), new UTF8Encoding(false));
                w.Write(JsonSerializer.Serialize(manifesto, new JsonSerializerOptions { WriteIndented = true }));
            }
            // This check runs after the using block has closed the zip, so the temporary file is
            // complete or can be deleted.
            if (manifesto.File.Count == 0)
            {
                try { File.Delete(temporaneo); }
                catch { }
                return 0;
            }
            // Overwrite is true, so an earlier package with the same name is replaced.
            File.Move(temporaneo, fileDestinazione, true);
            Log.Info("impostazioni", "esportate: " + string.Join(", ", manifesto.File) + " -> " + fileDestinazione);
            return manifesto.File.Count;
        }

        // Vero solo per un testo JSON che sia un oggetto o un elenco.
        internal static bool JsonValido(string testo)
        {
            // Empty or whitespace text is rejected without parsing.
            if (string.IsNullOrWhiteSpace(testo)) return false;
            try
            {
                using var documento = JsonDocument.Parse(testo);
                // A bare value such as a number or a quoted string parses without error but still
                // yields false.
                return documento.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
            }
            catch
            {
                return false;
            }
        }

        // Legge un pacchetto e dice se è di BraleTra, senza portare via nulla.
        public static ManifestoImpostazioni Leggi(string file, out string motivo)
        {
            // An empty reason goes with a successful read.
            motivo = "";
            try
            {
                using var zip = ZipFile.OpenRead(file);
                var voceMan = zip.GetEntry(NomeManifesto);
                if (voceMan == null)
                {
                    motivo = Loc.T("Non è un file di impostazioni di BraleTra (manca il manifesto).",
                                   "Not a BraleTra settings file (manifest missing).");
                    return null;
                }
                ManifestoImpostazioni man;
                using (var r = new StreamReader(voceMan.Open(), Encoding.UTF8))
                    man = JsonSerializer.Deserialize<ManifestoImpostazioni>(r.ReadToEnd());
                // The manifest is refused when it deserializes to null or names another app.
                if (man == null || man.App != NomeApp)
                {
                    motivo = Loc.T("Non è un file di impostazioni di BraleTra.",
                                   "Not a BraleTra settings file.");
                    return null;
                }
                // Un pacchetto che contiene qualcosa fuori dall'elenco dei file
                // ammessi non viene caricato.
                foreach (ZipArchiveEntry p in zip.Entries)
                {
                    if (p.FullName == NomeManifesto) continue;
                    // The comparison is ordinal, so an entry that differs only in case, or sits
                    // under a folder prefix, counts as foreign and the whole package is refused.
                    if (!FileAmmessi.Contains(p.FullName, StringComparer.Ordinal))
                    {
                        motivo = Loc.T("Il file contiene qualcosa che non è un'impostazione ({0}): non si importa.",
                                       "The file contains something that is not a setting ({0}): it is not imported.", p.FullName);
                        return null;
                    }
                }
                // Fra i file del manifesto deve comparire solo ciò che sta nello zip.
                man.File = man.File
                    .Where(f => FileAmmessi.Contains(f, StringComparer.Ordinal) && zip.GetEntry(f) != null)
                    .ToList();
                // If nothing survives the filter, the package is refused rather than returned
                // empty.
                if (man.File.Count == 0)
                {
                    motivo = Loc.T("Il file non contiene impostazioni.",
                                   "The file contains no settings.");
                    return null;
                }
                return man;
            }
            catch (Exception e)
            {
                // Any exception, such as a file that is not a zip, a malformed manifest or an I/O
                // error, becomes a localized reason and a null result. Leggi reports failures only
                // through motivo.
                motivo = Loc.T("File non leggibile: {0}", "Unreadable file: {0}", MessaggioDiErrore.Motivo("impostazioni", "lettura del file delle impostazioni", e));
                return null;
            }
        }

        /// <summary>
        /// Returns the names written and, through cartellaDiPrima, the backup folder. Throws
        /// InvalidDataException when the package is refused or any entry is invalid, and in both
        /// cases this happens before anything on disk changes.
        /// </summary>
        public List<string> Importa(string file, DateTime adesso, out string cartellaDiPrima)
        {
            cartellaDiPrima = "";
            // Il pacchetto è arrivato: lettura comune, senza ripeterne la logica.
            ManifestoImpostazioni man = Leggi(file, out string motivoLettura);
            if (man == null) throw new InvalidDataException(motivoLettura);
            // All contents are kept in memory, so every entry is validated before the first write.
            var contenuti = new Dictionary<string, string>();
            using (var zip = ZipFile.OpenRead(file))
            {
                foreach (var f in man.File)
                {
                    // Si controlla la forma di ogni file: uno solo rotto e non
                    // si importa niente.
                    using var r = new StreamReader(zip.GetEntry(f).Open(), Encoding.UTF8);
                    var testo = r.ReadToEnd();
                    if (!JsonValido(testo))
                        throw new InvalidDataException(
                            Loc.T("{0} dentro il file non è leggibile: non si importa niente.",
                                  "{0} inside the file is unreadable: nothing is imported.", f));
                    contenuti[f] = testo;
                }
            }

            // Le scritture in coda finiscono su disco prima di fotografare lo stato.
            CodaSuDisco.Svuota(CodaSuDisco.AttesaAllaChiusura);

            // The timestamp has second resolution, so two imports in the same second share a
            // folder and the later copies overwrite the earlier ones.
            cartellaDiPrima = Path.Combine(_cartellaDati,
                                           "impostazioni-prima-dell-import-" + adesso.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(cartellaDiPrima);
            foreach (var f in contenuti.Keys)
            {
                var oggi = Path.Combine(_cartellaDati, f);
                // Only files that exist are backed up. A setting that did not exist before the
                // import has no copy to restore.
                if (File.Exists(oggi)) File.Copy(oggi, Path.Combine(cartellaDiPrima, f), true);
            }

            Directory.CreateDirectory(_cartellaDati);
            foreach (var f in contenuti)
                AtomicFile.WriteAllText(Path.Combine(_cartellaDati, f.Key), f.Value);

            Log.Info("impostazioni", "importate: " + string.Join(", ", contenuti.Keys) +
                                     " (prima in " + cartellaDiPrima + ")");
            return contenuti.Keys.ToList();
        }

        // Ricarica le impostazioni che hanno una copia in memoria.
        public static void RicaricaTutto()
        {
            // Each reload is isolated: a failure in one is swallowed and the others still run.
            try { AppSettings.Ricarica(); } catch { }
            try { Eccezioni.Ricarica(); } catch { }
            try { CoseIgnorate.Ricarica(); } catch { }
            try { SceltePulizia.Ricarica(); } catch { }
        }

        /// <summary>
        /// Maps an allowed file name to a localized label. Any other name is returned as it is.
        /// </summary>
        public static string NomeLeggibile(string file) => file switch
        {
            "settings.json" => Loc.T("impostazioni", "settings"),
            "eccezioni.json" => Loc.T("eccezioni", "exceptions"),
            "cose-ignorate.json" => Loc.T("cose ignorate", "ignored items"),
            "scelte-pulizia.json" => Loc.T("scelte della pulizia", "cleanup choices"),
            _ => file
        };

        // Solo questi file si esportano e si importano.
        public static readonly string[] FileAmmessi =
        {
            "settings.json",
            "eccezioni.json",
            "cose-ignorate.json",
            "scelte-pulizia.json",
        };
    }
}
