using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services.Recupero;

namespace BraleTra.Services
{
    /// <summary>
    /// Conta al giorno le riparazioni riuscite, quelle fallite e gli errori, e li manda
    /// in telemetria al più sette giorni alla volta.
    ///
    /// <b>Il file</b>, <c>conti-del-giorno.txt</c>: una riga per data,
    /// <c>giorno TAB riuscite TAB fallite TAB errori</c>; si tengono gli ultimi trenta giorni.
    /// <b>I dati</b>: mai dati personali — solo i conti, e solo con la telemetria accesa.
    /// <b>Come si tiene in piedi</b>: <c>lock</c> attorno alla lettura e scrittura, e
    /// ogni errore viene isolato da <c>catch</c> — il conto non deve <i>rompere</i> la
    /// riparazione. File nel <see cref="BraleTra.Helpers.PortablePaths.DataDir">data/</see>
    /// della cartella, scritto intero con <c>File.WriteAllLines</c>.
    /// </summary>
    public static class ContiDelGiorno
    {
        /// <summary>Quanti giorni si mandano al più in una volta.</summary>
        public const int GiorniPerSegnale = 7;

        /// <summary>Quanti giorni si tengono nel file.</summary>
        private const int GiorniTenuti = 30;

        /// <summary>La cartella per le prove. Nulla per la cartella dati vera.</summary>
        internal static string CartellaPerProve;

        private static string Dir
        {
            // The test folder always wins over the real data folder, so tests never write beside
            // the user's data.
            get { return CartellaPerProve ?? PortablePaths.DataDir; }
        }

        private static string FileConti
        {
            get { return Path.Combine(Dir, "conti-del-giorno.txt"); }
        }

        /// <summary>L'ultimo giorno già mandato.</summary>
        private static string FileMandati
        {
            get { return Path.Combine(Dir, "conti-mandati.txt"); }
        }

        /// <summary>
        /// Una riparazione finita: conta tra le riuscite se <paramref name="riuscita"/> è vero,
        /// altrimenti tra le fallite.
        /// </summary>
        public static void Riparazione(bool riuscita)
        {
            Aggiungi(DateTime.Now,
                riuscita ? 1 : 0,
                riuscita ? 0 : 1,
                0);
        }

        /// <summary>
        /// Un errore durante la riparazione: conta tra gli errori del giorno.
        /// </summary>
        public static void Errore()
        {
            Aggiungi(DateTime.Now, 0, 0, 1);
        }

        /// <summary>
        /// Aggiunge alla cifra del giorno e tiene soltanto gli ultimi trenta.
        /// Carica il file, aggiunge, toglie i giorni più vecchi e lo riscrive intero.
        /// </summary>
        internal static void Aggiungi(DateTime quando, int riuscite, int nonRiuscite, int errori)
        {
            try
            {
                // Le prove automatiche non toccano i conti veri; con una cartella di prova
                // si conta lo stesso.
                if (CartellaPerProve == null && AccessoAiDischi.SottoProveAutomatiche) { return; }
                // Con la telemetria spenta non si conta nulla.
                if (!StatisticheAccese()) return;
                // An invariant yyyyMMdd key makes ordinal string order equal date order, which the
                // pruning and sending comparisons rely on.
                string giorno = quando.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // Reading, changing and rewriting the file is one step under the lock, so two
                // concurrent counts cannot overwrite each other's increment.
                lock (Serratura)
                {
                    var on = Leggi();
                    int[] conto;
                    // A day not yet in the file starts at zero. The array stays in the dictionary,
                    // so the increments below land in it.
                    if (!on.TryGetValue(giorno, out conto)) { conto = new int[3]; on[giorno] = conto; }
                    conto[0] += riuscite;
                    conto[1] += nonRiuscite;
                    conto[2] += errori;
                    // Il giornale non cresce all'infinito: tiene gli ultimi trenta giorni.
                    string primo = quando.AddDays(-GiorniTenuti).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    // ToList copies the keys first; removing from the dictionary while enumerating
                    // its keys would throw.
                    foreach (var g in on.Keys.Where(g => string.CompareOrdinal(g, primo) < 0).ToList()) on.Remove(g);
                    Directory.CreateDirectory(Dir);
                    // The whole file is rewritten in ordinal key order, so it always reads back
                    // oldest day first.
                    File.WriteAllLines(FileConti, on.Select(kv =>
                        kv.Key + "\t" + kv.Value[0] + "\t" + kv.Value[1] + "\t" + kv.Value[2]));
                }
            }
            catch (Exception e)
            {
                // Il conto non deve interrompere la riparazione: resta solo un avviso nel log.
                try { Log.Warn("conti-del-giorno", e.Message); } catch { }
            }
        }

        /// <summary>Il giornale intero letto dal file; le righe non valide si saltano.</summary>
        private static SortedDictionary<string, int[]> Leggi()
        {
            // Ordinal ordering keeps the days in date order for TakeLast in DaMandare.
            var on = new SortedDictionary<string, int[]>(StringComparer.Ordinal);
            if (!File.Exists(FileConti)) return on;
            foreach (var riga in File.ReadAllLines(FileConti))
            {
                var busta = riga.Split('\t');
                // Lines without exactly four fields or with a malformed date are skipped, not
                // fatal.
                if (busta.Length != 4 || !Giorno(busta[0])) continue;
                int riuscite, fallite, errori;
                // NumberStyles.None rejects signs, spaces and separators, so a negative or padded
                // count drops the whole line.
                if (int.TryParse(busta[1], NumberStyles.None, CultureInfo.InvariantCulture, out riuscite)
                    && int.TryParse(busta[2], NumberStyles.None, CultureInfo.InvariantCulture, out fallite)
                    && int.TryParse(busta[3], NumberStyles.None, CultureInfo.InvariantCulture, out errori))
                {
                    // If a date appears twice, the later line replaces the earlier one.
                    on[busta[0]] = new[] { riuscite, fallite, errori };
                }
            }
            return on;
        }

        /// <summary>Una data scritta come va scritta: otto cifre che cominciano con «20».</summary>
        private static bool Giorno(string g)
        {
            // A null argument would throw here, so callers pass at least an empty string.
            return g.Length == 8 && g.All(char.IsAsciiDigit) && g.StartsWith("20", StringComparison.Ordinal);
        }

        /// <summary>
        /// Replaceable so tests can switch telemetry on or off without the real settings.
        /// </summary>
        internal static Func<bool> StatisticheAccese = () => AppSettings.Current.TelemetryEnabled;

        /// <summary>
        /// Quello che c'è da mandare, e la data dell'ultimo giorno incluso.
        /// Al più gli ultimi sette giorni finiti, con almeno un conto e dopo l'ultimo già
        /// mandato: una voce per giorno come <c>20250102.8.4.1</c>, separate da virgole.
        /// </summary>
        public static (string Attesto, string Mandati) DaMandare(DateTime oggi)
        {
            try
            {
                var inizio = oggi.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                lock (Serratura)
                {
                    // Only days strictly before today qualify, so a day is never sent while it can
                    // still grow.
                    string limite = inizio; // i giorni si mandano finiti, mai quello in corso
                    // A missing or malformed sent-marker fails Giorno below, and then every stored
                    // finished day is eligible.
                    string mandati = File.Exists(FileMandati) ? File.ReadAllText(FileMandati).Trim() : "";
                    var giorni = Leggi()
                        .Where(kv => string.CompareOrdinal(kv.Key, limite) < 0
                            && (!Giorno(mandati) || string.CompareOrdinal(kv.Key, mandati) > 0)
                            && kv.Value.Any(n => n > 0))
                        .TakeLast(GiorniPerSegnale).ToList();
                    // Both parts are empty when there is nothing to send, and also on any error.
                    if (giorni.Count == 0) return ("", "");
                    // For example "20250102.8.4.1,20250103.0.1.0" with Mandati "20250103", the
                    // last day included.
                    return (string.Join(",", giorni.Select(kv => kv.Key + "." + kv.Value[0] + "." + kv.Value[1] + "." + kv.Value[2])),
                            giorni[giorni.Count - 1].Key);
                }
            }
            catch { return ("", ""); }
        }

        /// <summary>
        /// Segna l'ultimo giorno mandato: i giorni fino a questo non si mandano più.
        /// Si tiene solo il più recente, in un file separato; perso il file, un giorno
        /// parte di nuovo, mai uno in meno.
        /// </summary>
        public static void Mandati(string ultimo)
        {
            // A null or malformed day is ignored, so the marker file only ever holds a valid date.
            if (!Giorno(ultimo ?? "")) return;
            try
            {
                lock (Serratura)
                {
                    Directory.CreateDirectory(Dir);
                    // Overwrites the marker; only the most recent day sent is kept.
                    File.WriteAllText(FileMandati, ultimo);
                }
            }
            catch { }
        }

        private static readonly object Serratura = new object();
    }
}
