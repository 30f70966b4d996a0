using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// Paracadute sull'avvio: se BraleTra si e' chiuso da solo mentre si stava aprendo, la prossima volta
    /// parte in modalita' prudente.
    ///
    /// Il foglietto si scrive con Inizia e si cancella con Stabile.
    public static class AvvioSorvegliato
    {
        private const string NomeFile = "avvio-in-corso.txt";

        /// Vero se l'avvio precedente della stessa versione non e' arrivato a Stabile.
        public static bool ModalitaPrudente { get; private set; }

        internal static void Dimentica() => ModalitaPrudente = false;

        /// Spiegazione per l'utente della modalita' prudente; vuota se non c'e'.
        public static string Spiegazione()
        {
            if (ModalitaPrudente)
            {
                return Loc.T(
                    "L'ultima volta BraleTra si è chiuso da solo mentre si apriva. Questa volta è partito in modalità " +
                    "prudente: senza leggere temperature e ventole e senza preparare le schermate in anticipo. Tutto " +
                    "il resto funziona. Alla prossima apertura riproverà normalmente.",
                    "Last time BraleTra closed by itself while starting. This time it started in safe mode: " +
                    "without reading temperatures and fans and without preparing screens in advance. Everything " +
                    "else works. Next time it will try normally again.");
            }
            return "";
        }

        // Lo stesso numero di SentinellaSensori.VersioneOra, cosi' una versione nuova non eredita
        // il sospetto della precedente.
        internal static string VersioneOra = SentinellaSensori.VersioneOra;

        private static string Percorso
        {
            get
            {
                // If the data folder cannot be resolved the path is empty, and both Inizia and
                // Stabile then do nothing.
                try { return Path.Combine(PortablePaths.DataDir, NomeFile); }
                catch { return ""; }
            }
        }

        public static void Inizia()
        {
            string percorso = Percorso;
            if (percorso.Length == 0) return;
            try
            {
                // Safe mode is enabled only when the leftover marker names this same version. A
                // marker left by another version, or a read error, means a normal start.
                ModalitaPrudente = File.Exists(percorso) &&
                                   string.Equals(File.ReadAllText(percorso).Trim(), VersioneOra, System.StringComparison.Ordinal);
            }
            catch
            {
                ModalitaPrudente = false;
            }
            try
            {
                // The marker is written again on every start, so a crash before Stabile triggers
                // safe mode on the next launch.
                File.WriteAllText(percorso, VersioneOra);
            }
            catch
            {
            }
        }

        public static void Stabile()
        {
            string percorso = Percorso;
            if (percorso.Length == 0) return;
            try
            {
                // Deleting the marker shows that startup completed. Errors are swallowed, so the
                // worst case is one unnecessary safe start.
                if (File.Exists(percorso)) File.Delete(percorso);
            }
            catch
            {
            }
        }
    }
}
