using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services
{
    /// <summary>
    /// Una voce del riepilogo della pulizia: quanto misura, se e` spuntata, e dove si trova.
    /// </summary>
    public class CleanupCategory
    {
        bool _cartellaDiLavoro;

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>Il gruppo a cui appartiene la voce, ad esempio "Sistema".</summary>
        public string Group { get; set; } = "Sistema";
        /// <summary>Il programma a cui appartiene la voce, se è di un programma.</summary>
        public string Programma { get; set; } = "";
        /// <summary>
        /// Un file che un programma tiene ancora aperto non si cancella: si conta a parte.
        /// </summary>
        public long InUsoBytes { get; set; }
        /// <summary>Quanti file di questa voce non si sono toccati perche' in uso.</summary>
        public int InUsoCount { get; set; }
        /// <summary>
        /// Processi da chiudere prima, per le voci di un programma aperto.
        /// </summary>
        public List<string> Processi { get; set; } = new();
        /// <summary>Le cartelle di questa voce.</summary>
        public List<string> Paths { get; set; } = new();
        /// <summary>
        /// Starts checked; NasceSpuntata holds the initial state separately from the user's choice.
        /// </summary>
        public bool IsSelected { get; set; } = true;
        /// <summary>
        /// Il segno con cui la voce nasce.
        /// </summary>
        public bool NasceSpuntata { get; set; } = true;
        public long SizeBytes { get; set; }
        public int FileCount { get; set; }
        /// <summary>
        /// La voce e` una cartella di lavoro dei programmi: lo e` se e` segnata cosi`, o se una
        /// delle sue cartelle sta in una cartella temporanea.
        /// </summary>
        public bool CartellaDiLavoroDeiProgrammi
        {
            // Set to false, it can still read true when any path lies in a temp folder; a null
            // Paths counts as none.
            get => _cartellaDiLavoro || (Paths?.Any(StaInUnaCartellaTemporanea) ?? false);
            set => _cartellaDiLavoro = value;
        }

        /// <summary>
        /// Il percorso sta nella cartella temporanea dell'utente o in quella di Windows.
        /// </summary>
        public static bool StaInUnaCartellaTemporanea(string percorso)
        {
            if (string.IsNullOrWhiteSpace(percorso)) return false;
            string det;
            // A trailing backslash is added to both sides so that a folder such as Temp2 does not
            // match Temp by prefix alone.
            try { det = System.IO.Path.GetFullPath(percorso).TrimEnd('\\') + "\\"; }
            catch { return false; }
            foreach (var cartella in new[]
            {
                System.IO.Path.GetTempPath(),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "Temp"),
            })
            {
                string temp;
                // A temp folder that cannot be resolved is skipped, not treated as a match.
                try { temp = System.IO.Path.GetFullPath(cartella).TrimEnd('\\') + "\\"; }
                catch { continue; }
                // Case is ignored, matching Windows paths.
                if (det.StartsWith(temp, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public string SizeReadable => CleanupService.FormatBytes(SizeBytes);

        public bool MaiPulita { get; set; }

        /// <summary>La voce riguarda l'area di Windows Update.</summary>
        public bool AreaDiWindowsUpdate { get; set; }

        public string SpecialAction { get; set; } = "";

        public string NonOraPerche { get; set; } = "";
    }
}
