using System;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// Le cartelle di Windows e dei programmi installati: non sono cartelle di
    /// file personali, e quasi nulla di ciò che contengono si può copiare.
    /// </summary>
    public static class CartelleProtette
    {
        /// <summary>
        /// Le radici di sistema, come le dice Windows.
        /// </summary>
        private static string[] RadiciDiSistema()
        {
            return new[]
            {
                Cartella(Environment.SpecialFolder.Windows),
                Cartella(Environment.SpecialFolder.ProgramFiles),
                Cartella(Environment.SpecialFolder.ProgramFilesX86),
                Cartella(Environment.SpecialFolder.CommonApplicationData),
                Cartella(Environment.SpecialFolder.System),
                Cartella(Environment.SpecialFolder.SystemX86),
            };
        }

        private static string Cartella(Environment.SpecialFolder quale)
        {
            // A folder Windows does not have (e.g. SystemX86 on 32 bits) comes back empty and is
            // skipped by the callers.
            try { return Environment.GetFolderPath(quale) ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Se il percorso è proprio una radice di sistema.
        /// </summary>
        public static bool EUnaRadiceDiSistema(string percorso)
        {
            if (string.IsNullOrWhiteSpace(percorso)) return false;
            // Trailing separators are removed from both sides, so "C:\Windows\" and "C:\Windows"
            // count as the same root.
            string p = percorso.TrimEnd('\\', '/');
            foreach (string r in RadiciDiSistema())
            {
                if (r.Length == 0) continue;
                if (string.Equals(r.TrimEnd('\\', '/'), p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Se sta dentro una di quelle radici: allora la parte protetta c’è.</summary>
        public static bool EDentroIlSistema(string percorso)
        {
            if (string.IsNullOrWhiteSpace(percorso)) return false;
            // The added separator stops "C:\WindowsOld" from looking like it is inside
            // "C:\Windows"; the root itself also counts as inside.
            string p = percorso.TrimEnd('\\', '/') + "\\";
            foreach (string r in RadiciDiSistema())
            {
                if (r.Length == 0) continue;
                if (p.StartsWith(r.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Come la si chiama nei messaggi: il suo nome, non l’intero percorso.</summary>
        public static string Nome(string percorso)
        {
            // If the path is not valid, the text as it stands is used, so the message still has a
            // name.
            try { return new DirectoryInfo(percorso).Name; } catch { return percorso ?? ""; }
        }

        public static string PerchePropriaNo(string percorso) =>
            Loc.T("“{0}” è una cartella di Windows, non una cartella di file personali: quasi niente di quello che contiene si può copiare, e i programmi installati non tornerebbero comunque a funzionare da una copia dei file. Per proteggere tutto il computer c’è l’Immagine di sistema, qui sotto.",
                  "“{0}” is a Windows folder, not a folder of personal files: almost nothing inside it can be copied, and installed programs would not work again from a copy of their files anyway. To protect the whole computer, use the System image below.", Nome(percorso));

        /// <summary>Da dire, senza impedire nulla, quando la cartella sta dentro una di Windows.</summary>
        public static string AvvisoPerUnaSottocartella(string percorso) =>
            Loc.T("“{0}” sta dentro una cartella di Windows: una parte dei file è protetta e verrà saltata. Il backup non fallisce per questo, ma nella copia non ci sarà tutto.",
                  "“{0}” is inside a Windows folder: some of the files are protected and will be skipped. The backup doesn't fail because of this, but not everything will be in the copy.", Nome(percorso));
    }
}
