using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero
{
    /// <summary>Esito della valutazione di una cartella di destinazione: consentita o motivo del rifiuto.</summary>
    public sealed class EsitoRegole
    {
        /// <summary>
        /// Spiegazione is never null, so callers can show it without checking.
        /// </summary>
        private EsitoRegole(bool consentito, MotivoRifiuto motivo, string spiegazione)
        {
            Consentito = consentito;
            Motivo = motivo;
            Spiegazione = spiegazione ?? "";
        }

        public bool Consentito { get; }
        public MotivoRifiuto Motivo { get; }
        public string Spiegazione { get; }

        public static EsitoRegole Ok()
        {
            return new EsitoRegole(true, MotivoRifiuto.Nessuno, "");
        }

        public static EsitoRegole No(MotivoRifiuto motivo, string spiegazione)
        {
            return new EsitoRegole(false, motivo, spiegazione);
        }
    }

    /// <summary>
    /// Tentativo di scrittura bloccato: il percorso di scrittura non è valido oppure risulta sullo stesso
    /// volume dell'unità di origine.
    /// </summary>
    public sealed class RegolaDiSicurezzaException : Exception
    {
        public RegolaDiSicurezzaException(MotivoRifiuto motivo, string messaggio) : base(messaggio)
        {
            Motivo = motivo;
        }

        public MotivoRifiuto Motivo { get; }
    }

    /// <summary>
    /// Regole di sicurezza del pannello di recupero. La regola assoluta è una sola: nulla viene mai scritto sul
    /// volume di origine, nemmeno per ricavarne un identificativo.
    /// </summary>
    public static class RegoleDiSicurezza
    {
        /// <summary>
        /// Spazio da tenere di riserva sul disco di destinazione: il recupero scrive grosso e un riempimento al
        /// 100% finirebbe a metà di un file.
        /// </summary>
        public const long MargineByte = 16L * 1024 * 1024;

        /// <summary>
        /// Declared with SetLastError, so the Windows error code stays available after a failed
        /// call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string nome,
            uint accesso,
            uint condivisione,
            IntPtr sicurezza,
            uint creazione,
            uint attributi,
            IntPtr modello);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle h, System.Text.StringBuilder percorso, uint lunghezza, uint opzioni);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathName(string percorso, System.Text.StringBuilder innesto, uint lunghezza);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string innesto, System.Text.StringBuilder nome, uint lunghezza);

        /// <summary>
        /// Identificativo del volume logico che contiene il percorso indicato. Niente scritture su nessun
        /// volume: si chiede al filesystem, poi a Windows, a chi appartiene quel percorso.
        /// </summary>
        public static string IdentitaVolume(string percorso)
        {
            if (string.IsNullOrWhiteSpace(percorso)) return "";
            string pieno;
            try
            {
                pieno = Path.GetFullPath(percorso);
            }
            catch
            {
                return "";
            }

            // Se il percorso esiste già, il filesystem dice dove sta per davvero, anche dietro un giunto NTFS;
            // l'apertura senza diritti di accesso non scrive nulla sull'unità.
            string vero = VolumeVero(pieno);
            // Order of attempts: the real volume of an existing ancestor, then the mount point and
            // its volume GUID, then the textual root. Each step is used only if the one before
            // gave nothing.
            if (vero.Length > 0) return vero;

            try
            {
                var innesto = new System.Text.StringBuilder(1024);
                // GetVolumePathName also works for paths that don't exist yet, so a new
                // destination folder still gets an identity.
                if (GetVolumePathName(pieno, innesto, (uint)innesto.Capacity))
                {
                    string radice = innesto.ToString();
                    var buffer = new System.Text.StringBuilder(1024);
                    if (GetVolumeNameForVolumeMountPoint(radice, buffer, (uint)buffer.Capacity))
                        return buffer.ToString().ToUpperInvariant();
                    // A mount point with no volume GUID is used as is.
                    return radice.ToUpperInvariant();
                }
            }
            catch
            {
            }

            try
            {
                // Last resort: the textual root, such as "C:\", upper-cased.
                return (Path.GetPathRoot(pieno) ?? "").ToUpperInvariant();
            }
            catch
            {
                return "";
            }
        }

        public static bool StessoVolume(string percorsoA, string percorsoB)
        {
            string identitaA = IdentitaVolume(percorsoA);
            string identitaB = IdentitaVolume(percorsoB);
            if (identitaA.Length == 0 || identitaB.Length == 0) return true; // nel dubbio si rifiuta
            return string.Equals(identitaA, identitaB, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Verifica una cartella di destinazione rispetto alle regole di sicurezza: percorso indicato,
        /// unità riconosciuta, collisione col volume d'origine, raggiungibilità e spazio libero.
        /// </summary>
        public static EsitoRegole Valuta(string identitaOrigine, string identitaDestinazione, string cartellaDestinazione, bool destinazioneRaggiungibile, long byteRichiesti, long spazioLibero)
        {
            if (string.IsNullOrWhiteSpace(cartellaDestinazione))
                return EsitoRegole.No(MotivoRifiuto.PercorsoNonValido, Loc.T(
                    "Scegli la cartella in cui salvare i file recuperati.",
                    "Choose the folder where the recovered files will be saved."));

            // Senza l'identificativo della cartella non si può sapere se coincide con l'origine: si rifiuta.
            if (string.IsNullOrWhiteSpace(identitaDestinazione))
                return EsitoRegole.No(MotivoRifiuto.PercorsoNonValido, Loc.T(
                    "Non è stato possibile determinare su quale unità si trova la cartella selezionata. Scegline un'altra: il recupero non viene avviato finché non è certo che nulla verrà scritto sull'unità di origine.",
                    "The drive of the selected folder couldn't be determined. Choose another one: recovery doesn't start until it's certain that nothing will be written to the source drive."));

            // An empty origin identity skips this check, so a missing source never blocks saving.
            if (!string.IsNullOrWhiteSpace(identitaOrigine)
                && string.Equals(identitaOrigine, identitaDestinazione, StringComparison.OrdinalIgnoreCase))
                return EsitoRegole.No(MotivoRifiuto.StessaUnitaDellOrigine, Loc.T(
                    "Questa cartella sta sullo stesso disco da cui si sta recuperando, e lì non si può salvare. Tutto quello che si scrive su questo disco rischia di finire proprio sopra i file da riprendere, e a quel punto non tornano più indietro. Serve un altro disco: va benissimo una chiavetta USB.",
                    "This folder is on the same disk being recovered from, and nothing can be saved there. Anything written to this disk risks landing right on top of the files being taken back, and then they are gone for good. Another disk is needed: a USB drive is perfectly fine."));

            // Checked after the same-drive test, so a folder on the source drive is reported as
            // such even though it was never created.
            if (!destinazioneRaggiungibile)
                return EsitoRegole.No(MotivoRifiuto.DestinazioneNonRaggiungibile, Loc.T(
                    "La cartella di destinazione non esiste e non è stato possibile crearla: {0}",
                    "The destination folder doesn't exist and couldn't be created: {0}", cartellaDestinazione));

            // The margin applies only when a size is requested. For example, 100 MB requested
            // needs 116 MB free, since MargineByte is 16 MB (16,777,216 bytes).
            if (byteRichiesti > 0 && spazioLibero < byteRichiesti + MargineByte)
                return EsitoRegole.No(MotivoRifiuto.SpazioInsufficiente, Loc.T(
                    "Spazio insufficiente nella cartella di destinazione: sono necessari {0}, disponibili {1}.",
                    "Not enough space in the destination folder: {0} required, {1} available.",
                    Misura(byteRichiesti + MargineByte), Misura(spazioLibero)));

            return EsitoRegole.Ok();
        }

        /// <summary>
        /// Valuta la destinazione leggendo da sé le identità dei volumi e lo spazio libero, creando la
        /// cartella se manca. Restituisce il rifiuto con la spiegazione pronta.
        /// </summary>
        public static EsitoRegole VerificaDestinazione(string radiceOrigine, string cartellaDestinazione, long byteRichiesti)
        {
            string identitaOrigine = IdentitaVolume(radiceOrigine);
            string identitaDestinazione = IdentitaVolume(cartellaDestinazione);

            // Un'origine indicata ma sconosciuta non si può confrontare: si rifiuta.
            if (!string.IsNullOrWhiteSpace(radiceOrigine) && string.IsNullOrWhiteSpace(identitaOrigine))
                return EsitoRegole.No(MotivoRifiuto.PercorsoNonValido, Loc.T(
                    "Non è stato possibile determinare su quale unità si trova l'origine del recupero: {0}",
                    "The drive of the recovery source couldn't be determined: {0}", radiceOrigine ?? ""));

            // Sullo stesso volume non si tocca la cartella: il rifiuto è quello per l'unità di origine.
            if (!string.IsNullOrWhiteSpace(identitaOrigine) && !string.IsNullOrWhiteSpace(identitaDestinazione)
                && string.Equals(identitaOrigine, identitaDestinazione, StringComparison.OrdinalIgnoreCase))
            {
                // Same drive: the folder is not created or measured; Valuta returns the same-drive
                // refusal before reachability or space are looked at.
                return Valuta(identitaOrigine, identitaDestinazione, cartellaDestinazione, false, byteRichiesti, 0);
            }

            // La raggiungibilità si prova davvero, creando la cartella se manca.
            bool raggiungibile = false;
            long spazio = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(cartellaDestinazione))
                {
                    // The folder is created only here, after the same-drive test has passed, so
                    // nothing is written on the source volume.
                    if (!Directory.Exists(cartellaDestinazione)) Directory.CreateDirectory(cartellaDestinazione);
                    raggiungibile = Directory.Exists(cartellaDestinazione);
                    var spazioLibero = MisuraSpazio.Leggi(cartellaDestinazione);
                    // A space that was not measured stays 0. That refuses any request above zero
                    // bytes.
                    if (spazioLibero.Misurato && spazioLibero.UsabiliGb >= 0)
                        spazio = (long)(spazioLibero.UsabiliGb * (1024.0 * 1024.0 * 1024.0));
                }
            }
            catch
            {
                raggiungibile = false;
            }

            return Valuta(identitaOrigine, identitaDestinazione, cartellaDestinazione, raggiungibile, byteRichiesti, spazio);
        }

        /// <summary>Controllo da mettere davanti a ogni scrittura durante il recupero.</summary>
        public static void VietaScritturaSullOrigine(string radiceOrigine, string percorsoDaScrivere)
        {
            // With no origin there is nothing to compare against, so every write is allowed.
            if (string.IsNullOrWhiteSpace(radiceOrigine)) return; // non c'è un'origine con cui confrontare
            if (string.IsNullOrWhiteSpace(percorsoDaScrivere))
                throw new RegolaDiSicurezzaException(MotivoRifiuto.PercorsoNonValido, Loc.T(
                    "Percorso di scrittura non valido.", "Invalid write path."));

            // StessoVolume answers true when either identity is unknown, so a write whose volume
            // can't be found is also refused.
            if (StessoVolume(radiceOrigine, percorsoDaScrivere))
                throw new RegolaDiSicurezzaException(MotivoRifiuto.StessaUnitaDellOrigine, Loc.T(
                    "Operazione annullata: tentativo di scrittura sull'unità di origine del recupero ({0}). Percorso rifiutato: {1}",
                    "Operation canceled: attempted write to the recovery source drive ({0}). Rejected path: {1}",
                    radiceOrigine, percorsoDaScrivere));
        }

        public static string Misura(long byteTotali)
        {
            if (byteTotali < 0) byteTotali = 0;
            // Units step by 1024: under 1024 in bytes, then KB with no decimals, MB with one
            // decimal, and GB formatted elsewhere.
            if (byteTotali < 1024) return byteTotali + " byte";
            double kb = byteTotali / 1024.0;
            if (kb < 1024) return kb.ToString("0") + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return mb.ToString("0.#") + " MB";
            double gb = mb / 1024.0;
            return TestiVitali.Gb(gb, null);
        }

        private static string VolumeVero(string pieno)
        {
            try
            {
                // Il percorso dev'esistere per essere aperto: si risale finché c'è una cartella davvero.
                string esistente = pieno;
                // Climbs to the nearest existing folder; a path with no existing ancestor gives ""
                // and the caller's fallbacks are used.
                while (!string.IsNullOrEmpty(esistente) && !System.IO.Directory.Exists(esistente))
                    esistente = Path.GetDirectoryName(esistente);
                if (string.IsNullOrEmpty(esistente)) return "";

                // Access 0 opens the handle with no read or write rights. BACKUP_SEMANTICS is what
                // lets CreateFile open a directory, and full sharing avoids clashing with other
                // handles already open.
                using (SafeFileHandle h = CreateFile(esistente, 0, 7 /* lettura, scrittura, eliminazione */,
                    IntPtr.Zero, 3 /* OPEN_EXISTING */, 0x02000000 /* BACKUP_SEMANTICS */, IntPtr.Zero))
                {
                    if (h.IsInvalid) return "";
                    var buffer = new System.Text.StringBuilder(1024);
                    uint n = GetFinalPathNameByHandle(h, buffer, (uint)buffer.Capacity, 0x1 /* VOLUME_NAME_GUID */);
                    // A return value at or above the capacity is the size that would be needed,
                    // meaning the path did not fit; it is treated as unknown.
                    if (n == 0 || n >= buffer.Capacity) return "";
                    string risposta = buffer.ToString();
                    // \\?\Volume{GUID}\percorso: solo la parte del volume, che identifica l'unità
                    int fine = risposta.IndexOf('}');
                    if (!risposta.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) || fine < 0) return "";
                    // Keeps "\\?\Volume{...}" and adds a trailing backslash, the same shape as the
                    // identity given by GetVolumeNameForVolumeMountPoint.
                    return risposta.Substring(0, fine + 1).ToUpperInvariant() + "\\";
                }
            }
            catch
            {
                return "";
            }
        }
    }
}
