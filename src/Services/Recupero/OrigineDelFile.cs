using System;
using System.Collections.Generic;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero
{
    /// <summary>
    /// Capisce «da dove viene» un file della griglia e come si presenta in riga di colonna «Cartella», senza
    /// che il cliente debba guardare un percorso di venti caratteri per indovinarlo.
    ///
    /// <para>I file ritrovati per firma non hanno un percorso vero, e i percorsi che passano per voci di
    /// servizio di NTFS (come <c>$OBJ_ID</c> o <c>System Volume Information</c>) non sono una posizione
    /// che il cliente riconosca: per questi si mostra una descrizione al posto del percorso.</para>
    /// </summary>
    public static class OrigineDelFile
    {
        /// <summary>
        /// Compared as a prefix in DalCestino, so piece names that start with this text also count
        /// as the Recycle Bin.
        /// </summary>
        private const string Cestino = "$RECYCLE.BIN";

        /// <summary>
        /// È un <c>$OBJ_ID</c> o un’altra voce di servizio di NTFS, non una posizione del disco: Windows di
        /// norma la tiene nascosta. Non è una vera posizione del file.
        /// </summary>
        public static bool PezzoDiServizio(string pezzo)
        {
            if (string.IsNullOrWhiteSpace(pezzo)) return false;
            string p = pezzo.Trim();
            // Any piece that starts with "$" counts, $RECYCLE.BIN included. A path through the
            // Recycle Bin is therefore a service path, and it falls through to the "from the
            // Recycle Bin" wording instead of showing the folder.
            if (p.StartsWith("$", StringComparison.Ordinal)) return true;
            return string.Equals(p, "System Volume Information", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// I pezzi del percorso, tolto quello che non è una cartella: niente lettera del disco nuda, niente
        /// vuoti.
        /// </summary>
        public static List<string> Pezzi(string percorso)
        {
            var tenuti = new List<string>();
            if (string.IsNullOrWhiteSpace(percorso)) return tenuti;
            // Forward slashes are turned into backslashes first, so both separators split the same
            // way.
            var tutti = percorso.Trim().Replace('/', '\\').Split('\\');
            foreach (string r in tutti)
            {
                string p = r.Trim();
                if (p.Length == 0) continue;
                // A bare drive letter is dropped only as the first kept piece. For example,
                // "C:\Users\x" gives ["Users", "x"], but a later "D:" piece would stay.
                if (tenuti.Count == 0 && p.Length == 2 && p[1] == ':') continue;
                tenuti.Add(p);
            }
            return tenuti;
        }

        public static bool PercorsoDiServizio(string percorso)
        {
            // True as soon as one piece is a service entry, wherever it sits in the path.
            foreach (string p in Pezzi(percorso))
            {
                if (PezzoDiServizio(p)) return true;
            }
            return false;
        }

        /// <summary>Dice se il percorso passa per il Cestino.</summary>
        public static bool DalCestino(string percorso)
        {
            foreach (string p in Pezzi(percorso))
            {
                if (p.StartsWith(Cestino, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Il percorso così com’è quando la cartella c’è per davvero, e niente quando passa per una
        /// struttura interna di NTFS.
        /// </summary>
        public static string CartellaUmana(string percorso)
        {
            // Empty means "no real folder"; PerLaRicevuta relies on the length being zero to fall
            // back to a description.
            if (PercorsoDiServizio(percorso)) return "";
            List<string> tenuti = Pezzi(percorso);
            return tenuti.Count == 0 ? "" : string.Join("\\", tenuti);
        }

        public static string InBreve(FileRecuperabile file)
        {
            // A null file gets the same short wording as an unknown origin.
            return file == null ? Sconosciuta() : InBreve(file.PercorsoOriginale, file.Origine);
        }

        public static string InBreve(string percorso, OrigineRitrovamento origine)
        {
            // Service paths and empty paths never show pieces; they get a description chosen from
            // the origin.
            if (PercorsoDiServizio(percorso) || string.IsNullOrWhiteSpace(percorso))
            {
                return SenzaCartella(percorso, origine);
            }
            var pezzi = Pezzi(percorso);
            // Reached for a path such as "C:\" that holds only a drive letter.
            if (pezzi.Count == 0) return Loc.T("Cartella principale del disco", "Top folder of the drive");

            // Only the last two pieces are shown. For example, "C:\a\b\c.jpg" gives "b → c.jpg",
            // and a single piece is shown on its own.
            int da = Math.Min(2, pezzi.Count);
            var sb = new StringBuilder();
            for (int i = pezzi.Count - da; i < pezzi.Count; i++)
            {
                if (sb.Length > 0) sb.Append(" → ");
                sb.Append(pezzi[i]);
            }
            return sb.ToString();
        }

        public static string PerEsteso(FileRecuperabile file)
        {
            if (file == null) return Loc.T("Non si sa più dove fosse.", "Where it was is no longer known.");
            // A null path is treated as empty, so a null never reaches the service check.
            string percorso = (file.PercorsoOriginale ?? "").Trim();
            if (percorso.Length == 0 || PercorsoDiServizio(percorso))
            {
                return SenzaCartellaEstesa(percorso, file.Origine);
            }
            return percorso;
        }

        /// <summary>
        /// Dove mettere il file nella ricevuta del recupero: cartella vera se c’è, altrimenti «dal Cestino»,
        /// oppure «dallo spazio libero del disco» se ritrovato a firma, oppure «posizione incerta».
        /// </summary>
        public static string PerLaRicevuta(string percorso, OrigineRitrovamento origine)
        {
            string cartella = CartellaUmana(percorso);
            if (cartella.Length > 0) return cartella;
            // The origin flag and the path are both checked, so either one alone is enough for the
            // Recycle Bin wording.
            if (origine == OrigineRitrovamento.DalCestino || DalCestino(percorso))
                return Loc.T("dal Cestino", "from the Recycle Bin");
            if (origine == OrigineRitrovamento.Firma)
                return Loc.T("dallo spazio libero del disco", "from the free space on the disk");
            return Loc.T("posizione incerta", "location uncertain");
        }

        private static string SenzaCartella(string percorso, OrigineRitrovamento origine)
        {
            if (origine == OrigineRitrovamento.DalCestino || DalCestino(percorso))
                return Loc.T("Dal Cestino", "From the Recycle Bin");
            if (origine == OrigineRitrovamento.Firma)
                return Loc.T("Dallo spazio del disco", "From the free space on the disk");
            return Sconosciuta();
        }

        private static string SenzaCartellaEstesa(string percorso, OrigineRitrovamento origine)
        {
            if (origine == OrigineRitrovamento.DalCestino || DalCestino(percorso))
                return Loc.T("Veniva dal Cestino, e la cartella di prima non si sa più.", "It came from the Recycle Bin, and the folder it was in is no longer known.");
            if (origine == OrigineRitrovamento.Firma)
                return Loc.T("Ritrovato nello spazio libero del disco, dove le cartelle non ci sono più.", "Found in the free space on the disk, where folders no longer exist.");
            return Loc.T("Non si sa più dove fosse.", "Where it was is no longer known.");
        }

        private static string Sconosciuta()
        {
            return Loc.T("Posizione incerta", "Location uncertain");
        }
    }
}
