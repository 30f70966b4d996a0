/*
 * Describes files and folders in a disk view with a title and a short note. CartelleNote collects
 * the paths of this computer's well-known folders and page files once, and Descrivi compares each
 * listed path against them to choose the note. NomiDelDisco also asks the Windows shell for an
 * item's display name, which Descrivi prefers as the title, and recognises a drive's Recycle Bin
 * folder. Any path that cannot be read stays empty, and an empty path never matches anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    public sealed class CartelleNote
    {
        public string Windows { get; init; } = "";
        public string Programmi { get; init; } = "";
        public string Programmi32 { get; init; } = "";
        public string DatiComuni { get; init; } = "";
        public string Profili { get; init; } = "";
        public string Profilo { get; init; } = "";
        public IReadOnlyCollection<string> MemoriaDiRiserva { get; init; } = Array.Empty<string>();

        public static CartelleNote DiQuestoComputer()
        {
            // Any folder Windows cannot resolve becomes an empty string instead of throwing.
            string Cartella(Environment.SpecialFolder f)
            {
                try { return Environment.GetFolderPath(f); } catch { return ""; }
            }

            string profilo = Cartella(Environment.SpecialFolder.UserProfile);
            string profili = "";
            // The folder holding all profiles is taken as the parent of the current user's
            // profile; on failure it stays empty.
            try { profili = Directory.GetParent(profilo)?.FullName ?? ""; } catch { }

            var riserva = new List<string>();
            try
            {
                // Page file paths come from WMI; if the query fails the list stays empty and page
                // files simply go unrecognised.
                using var cerca = new ManagementObjectSearcher("SELECT Name FROM Win32_PageFileUsage");
                foreach (ManagementObject f in cerca.Get())
                    if (f["Name"] is string nome && nome.Length > 0) riserva.Add(nome);
            }
            catch (Exception ex)
            {
                Log.Warn("space", "file di scambio non letto: " + ex.Message);
            }

            return new CartelleNote
            {
                Windows = Cartella(Environment.SpecialFolder.Windows),
                Programmi = Cartella(Environment.SpecialFolder.ProgramFiles),
                Programmi32 = Cartella(Environment.SpecialFolder.ProgramFilesX86),
                DatiComuni = Cartella(Environment.SpecialFolder.CommonApplicationData),
                Profili = profili,
                Profilo = profilo,
                MemoriaDiRiserva = riserva,
            };
        }
    }

    public static class NomiDelDisco
    {
        private const uint SHGFI_DISPLAYNAME = 0x000000200;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// The fixed buffer sizes must match the native structure, or SizeOf and the filled
            /// fields would be wrong.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        /// <summary>
        /// Empty strings never match; trailing backslashes and case are ignored, so "C:\Windows\"
        /// equals "c:\windows".
        /// </summary>
        private static bool Uguale(string a, string b)
            => a.Length > 0 && b.Length > 0
               && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For files, a page file gets a fixed title, and a hidden system file gets a Windows note.
        /// For folders, the first matching known folder sets the note; the Recycle Bin returns its
        /// own title right away.
        /// </summary>
        public static (string Titolo, string Nota) Descrivi(
            string percorso, string nomeVero, string nomeDiWindows, bool cartella,
            FileAttributes attributi, CartelleNote note)
        {

            // The shell display name is preferred; the real name is used only when that is blank.
            string titolo = string.IsNullOrWhiteSpace(nomeDiWindows) ? nomeVero : nomeDiWindows;
            bool nascosto = (attributi & FileAttributes.Hidden) != 0;
            bool sistema = (attributi & FileAttributes.System) != 0;

            if (!cartella)
            {
                if (note.MemoriaDiRiserva.Any(p => Uguale(p, percorso)))
                    return (Loc.T("Memoria di riserva sul disco", "Virtual memory on disk"), Loc.T("il file di scambio di Windows: si regola in Velocizza", "the Windows swap file: it's set in Speed up"));
                if (nascosto && sistema)
                    return (titolo, Loc.T("file di Windows, lo gestisce Windows", "a Windows file, managed by Windows"));
                return (titolo, "");
            }

            string nota = "";
            if (Uguale(percorso, note.Windows)) nota = Loc.T("il sistema: si guarda, non si tocca", "the system: look, don't touch");
            else if (Uguale(percorso, note.Programmi)) nota = Loc.T("i programmi installati", "installed programs");
            else if (Uguale(percorso, note.Programmi32)) nota = Loc.T("i programmi a 32 bit", "32-bit programs");
            else if (Uguale(percorso, note.DatiComuni)) nota = Loc.T("dati comuni dei programmi", "data shared by programs");
            else if (Uguale(percorso, note.Profili)) nota = Loc.T("i profili, con Documenti, Desktop e Download", "the profiles, with Documents, Desktop and Downloads");
            else if (Uguale(percorso, note.Profilo)) nota = Loc.T("il tuo profilo, con Documenti, Desktop e Download", "your profile, with Documents, Desktop and Downloads");
            else if (EIlCestino(percorso))
                return (Loc.T("Cestino", "Recycle Bin"), Loc.T("i file cancellati, finché non lo svuoti", "deleted files, until you empty it"));
            else if (nascosto && sistema)
                nota = Loc.T("cartella di Windows, si guarda e non si tocca", "a Windows folder, look but don't touch");

            // A hidden non-system folder gets an extra note, appended when one exists, for example
            // "your profile, ..., hidden folder".
            if (nascosto && !sistema)
                nota = nota.Length == 0 ? Loc.T("cartella nascosta", "hidden folder") : nota + Loc.T(", cartella nascosta", ", hidden folder");
            return (titolo, nota);
        }

        public static bool EIlCestino(string percorso)
        {
            try
            {
                string radice = Path.GetPathRoot(percorso) ?? "";
                // Only the $Recycle.Bin directly under the drive root matches, for example
                // "D:\$Recycle.Bin".
                return radice.Length > 0 && Uguale(percorso, Path.Combine(radice, "$Recycle.Bin"));
            }
            catch { return false; }
        }

        public static string NomeDiWindows(string percorso)
        {
            try
            {
                var info = new SHFILEINFO();
                var esito = SHGetFileInfo(percorso, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_DISPLAYNAME);
                // SHGetFileInfo returning zero means failure, so an empty string is returned and
                // Descrivi falls back to the real name.
                return esito == IntPtr.Zero ? "" : (info.szDisplayName ?? "");
            }
            catch { return ""; }
        }
    }
}
