using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BraleTra.Helpers;
using BraleTra.Services.Recupero.Integrita;

namespace BraleTra.Services.Recupero.Riparazione
{
    /// <summary>
    /// Ripara i file che l'integrità ha dichiarato danneggiati, senza mai toccare l'originale.
    /// Le riparazioni riguardano soltanto ciò che è tecnicamente recuperabile: un indice di archivio
    /// ricostruito dalle voci ancora integre, la chiusura mancante di un'immagine JPEG, una codifica
    /// di testo rimessa in UTF-8. Per gli altri tipi di file la riparazione non si dichiara
    /// disponibile.
    /// </summary>
    public sealed class ServizioRiparazione
    {
        /// <summary>
        /// Files above this size are refused before ReadAllBytes, because the whole file and its
        /// repaired copy are both held in memory at once.
        /// </summary>
        private const long ByteMassimi = 512L * 1024 * 1024;

        /// <summary>Guarda il file e dice se è riparabile, senza toccarlo.</summary>
        public EsitoRiparazione Analizza(string percorso)
        {
            var esito = new EsitoRiparazione();
            if (string.IsNullOrWhiteSpace(percorso) || !File.Exists(percorso))
            {
                esito.Diagnosi = Loc.T("Il file non esiste.", "The file doesn't exist.");
                return esito;
            }

            // Integrity is checked first so a file judged intact is never rewritten; the type
            // switch below only runs for damaged files.
            var integrita = ControlloIntegrita.VerificaFile(percorso);
            var tipo = TipiFile.Estensione(percorso);
            if (integrita.Esito == IntegritaFile.Integro)
            {
                esito.GiaIntegro = true;
                esito.Diagnosi = Loc.T(
                    "Il file risulta completo: non c'è niente da riparare.",
                    "The file is complete: there's nothing to repair.");
                return esito;
            }

            switch (tipo)
            {
                case "zip": case "docx": case "xlsx": case "pptx":
                    esito.Diagnosi = Loc.T(
                        "Archivio senza indice finale: il contenuto c'è, ma il programma che lo apre non riesce a trovarlo. L'indice si può ricostruire.",
                        "Archive without its final index: the content is there, but the program opening it can't find it. The index can be rebuilt.");
                    return esito;
                case "jpg": case "jpeg":
                    esito.Diagnosi = Loc.T(
                        "Immagine JPEG interrotta: manca la chiusura. Si può salvare la parte leggibile dell'immagine.",
                        "Truncated JPEG image: the closing marker is missing. The readable part of the image can be saved.");
                    return esito;
                case "txt": case "log": case "csv": case "xml": case "ini": case "json": case "md":
                    esito.Diagnosi = Loc.T(
                        "File di testo in una codifica non riconosciuta: si può riscrivere in UTF-8, la codifica che leggono tutti i programmi.",
                        "Text file in an unrecognized encoding: it can be rewritten in UTF-8, the encoding every program reads.");
                    return esito;
                // Any other extension leaves Esito filled in, and Ripara takes a non-empty Esito
                // as the signal to stop before touching the file.
                default:
                    esito.Diagnosi = string.IsNullOrEmpty(integrita.Nota)
                        ? Loc.T("Il file risulta danneggiato.", "The file appears to be damaged.")
                        : integrita.Nota;
                    esito.Esito = Loc.T(
                        "Per questo tipo di file la riparazione non è disponibile in questa versione.",
                        "Repair isn't available for this file type in this version.");
                    return esito;
            }
        }

        /// <summary>
        /// Crea un file riparato nella cartella indicata lasciando intatto l'originale, poi
        /// ricontrolla il risultato con lo stesso collaudatore così da dire con onestà se è riuscita.
        /// </summary>
        public EsitoRiparazione Ripara(string percorso, string cartellaDestinazione)
        {
            var esito = Analizza(percorso);
            // Analizza sets Esito only when repair is unavailable, so a non-empty Esito here means
            // there is nothing to attempt.
            if (esito.GiaIntegro || !string.IsNullOrEmpty(esito.Esito)) return esito;
            if (string.IsNullOrWhiteSpace(esito.Diagnosi)) return esito;

            try
            {
                var info = new FileInfo(percorso);
                // The 512 MiB cap keeps the int casts in the archive code in range, since every
                // offset stays below int.MaxValue.
                if (info.Length > ByteMassimi)
                {
                    esito.Esito = Loc.T(
                        "Il file è troppo grande per essere riparato in memoria.",
                        "The file is too large to repair in memory.");
                    return esito;
                }

                var dati = File.ReadAllBytes(percorso);
                var tipo = TipiFile.Estensione(percorso);
                byte[] riparato;
                switch (tipo)
                {
                    case "zip": case "docx": case "xlsx": case "pptx":
                        riparato = RiparaArchivio(dati);
                        break;
                    case "jpg": case "jpeg":
                        riparato = RiparaJpeg(dati);
                        break;
                    // Only text extensions reach this branch, because Analizza already stopped
                    // every other type through Esito.
                    default:
                        riparato = RiparaTesto(dati);
                        break;
                }

                // Each repair returns null when it has nothing to do or cannot recover anything,
                // for example text that is already valid UTF-8 or an archive with no readable
                // entry.
                if (riparato == null || riparato.Length == 0)
                {
                    esito.Esito = Loc.T(
                        "Non è stato possibile riparare il file: i dati mancanti non si possono ricostruire.",
                        "The file couldn't be repaired: the missing data can't be rebuilt.");
                    return esito;
                }

                Directory.CreateDirectory(cartellaDestinazione);
                var destinazione = Path.Combine(cartellaDestinazione,
                    Path.GetFileNameWithoutExtension(percorso) + " (riparato)" + Path.GetExtension(percorso));
                // Name collisions are resolved by counter, giving "x (riparato).zip", then "x
                // (riparato 2).zip", and so on; after 1000 attempts the loop stops and the last
                // name is overwritten.
                int progressivo = 2;
                while (File.Exists(destinazione))
                {
                    destinazione = Path.Combine(cartellaDestinazione,
                        Path.GetFileNameWithoutExtension(percorso) + " (riparato " + progressivo++ + ")" + Path.GetExtension(percorso));
                    if (progressivo > 1000) break;
                }
                File.WriteAllBytes(destinazione, riparato);

                esito.Riuscita = true;
                esito.PercorsoRiparato = destinazione;
                esito.Esito = Loc.T(
                    "File riparato e salvato come copia nuova: {0}",
                    "File repaired and saved as a new copy: {0}",
                    Path.GetFileName(destinazione));

                // Si ricontrolla il risultato: se il collaudatore lo giudica ancora dubbio lo si dice,
                // così "riparato" non suona mai più di quanto il file consenta davvero.
                var dopo = ControlloIntegrita.VerificaFile(destinazione);
                if (dopo.Esito == IntegritaFile.Integro)
                    esito.Esito += " " + Loc.T("Il file riparato risulta completo.", "The repaired file is complete.");
                else if (!string.IsNullOrEmpty(dopo.Nota))
                    esito.Esito += " " + dopo.Nota;
                return esito;
            }
            catch (Exception ex)
            {
                esito.Esito = Loc.T("Riparazione non riuscita: {0}", "Repair failed: {0}",
                    MessaggioDiErrore.Motivo("recupero", "riparazione di un file", ex));
                return esito;
            }
        }

        // ---------- Archivio: indice centrale ricostruito dalle voci ----------

        private sealed class VoceArchivio
        {
            /// <summary>
            /// This is the offset of the local header in the damaged file; the name and extra-field
            /// lengths are read again from here when the entry is copied.
            /// </summary>
            public int Posizione;            // dove inizia l'intestazione nel file danneggiato
            public byte[] Nome = Array.Empty<byte>();
            public ushort Segnali, Metodo, Ora, Data;
            public uint Controllo, Compressi, Originali;
            /// <summary>
            /// This is the offset written into the central directory; it must equal the position in
            /// the output stream at which the local header starts.
            /// </summary>
            public long PosizioneNuova;      // dove finirà la voce nel file riparato
        }

        /// <summary>
        /// Ricostruisce l'indice centrale di uno ZIP scandendo le sue intestazioni locali.
        /// Ogni voce che inizia con un'intestazione riconoscibile e i cui dati stanno interi nel file
        /// resta recuperata con il suo nome e il suo contenuto; quelle spezzate a metà no.
        /// </summary>
        internal static byte[] RiparaArchivio(byte[] contenuto)
        {
            var voci = new List<VoceArchivio>();
            int i = 0;
            // 30 is the fixed size of a ZIP local header, so the loop never reads a header past
            // the end of the buffer.
            while (i + 30 <= contenuto.Length)
            {
                // This is the local header signature "PK\x03\x04". Bytes that do not match are
                // skipped one at a time, so damaged stretches are passed over.
                if (contenuto[i] != 0x50 || contenuto[i + 1] != 0x4B || contenuto[i + 2] != 0x03 || contenuto[i + 3] != 0x04)
                {
                    i++;
                    continue;
                }
                var voce = new VoceArchivio { Posizione = i };
                voce.Segnali = LettureVolume.U16(contenuto, i + 6);
                voce.Metodo = LettureVolume.U16(contenuto, i + 8);
                voce.Ora = LettureVolume.U16(contenuto, i + 10);
                voce.Data = LettureVolume.U16(contenuto, i + 12);
                voce.Controllo = LettureVolume.U32(contenuto, i + 14);
                voce.Compressi = LettureVolume.U32(contenuto, i + 18);
                voce.Originali = LettureVolume.U32(contenuto, i + 22);
                int lungNome = LettureVolume.U16(contenuto, i + 26);
                int lungCampi = LettureVolume.U16(contenuto, i + 28);
                // A name of zero length, or one cut off by the end of the file, is taken as a
                // false signature match, and the scan moves on by one byte.
                if (lungNome <= 0 || i + 30 + lungNome > contenuto.Length)
                {
                    i++;
                    continue;
                }
                voce.Nome = new byte[lungNome];
                Array.Copy(contenuto, i + 30, voce.Nome, 0, lungNome);
                long dati = i + 30L + lungNome + lungCampi;

                // Se l'intestazione non conosce le dimensioni, il cui valore sta dopo i dati, si cerca
                // la "coda" di controllo che le riporta.
                if (voce.Compressi == 0 && (voce.Segnali & 0x08) != 0)
                {
                    long coda = CercaCodaDati(contenuto, dati);
                    if (coda < 0) { i++; continue; }
                    voce.Controllo = LettureVolume.U32(contenuto, (int)coda + 4);
                    voce.Compressi = LettureVolume.U32(contenuto, (int)coda + 8);
                    voce.Originali = LettureVolume.U32(contenuto, (int)coda + 12);
                }
                // Entries whose data runs past the end of the file are dropped. After an accepted
                // entry, the scan resumes right after its data.
                if (dati + voce.Compressi > contenuto.Length) { i++; continue; }
                voci.Add(voce);
                // With bit 3 set, this lands on the data descriptor, which the signature scan then
                // skips byte by byte.
                i = (int)(dati + voce.Compressi);
            }
            // With no recoverable entry the method returns null, and the caller reports that
            // repair failed.
            if (voci.Count == 0) return null;

            using var uscita = new MemoryStream();
            // I dati delle voci vengono ricopiati così come sono stati trovati: da compressi restano
            // compressi, e lo stesso vale per chi è cifrato.
            foreach (var voce in voci)
            {
                int lungNome = LettureVolume.U16(contenuto, voce.Posizione + 26);
                int lungCampi = LettureVolume.U16(contenuto, voce.Posizione + 28);
                long intestazione = 30L + lungNome + lungCampi;
                long totale = intestazione + voce.Compressi;
                voce.PosizioneNuova = uscita.Length;
                // The local header is copied along with the data, so each entry's PosizioneNuova
                // points to a valid header in the output.
                uscita.Write(contenuto, voce.Posizione, (int)totale);
                if ((voce.Segnali & 0x08) != 0)
                {
                    // The descriptor is not copied, so the local header carries the real sizes itself.
                    uscita.Position = voce.PosizioneNuova + 6;
                    Scrivi16(uscita, (ushort)(voce.Segnali & ~0x08));
                    uscita.Position = voce.PosizioneNuova + 14;
                    Scrivi32(uscita, voce.Controllo);
                    Scrivi32(uscita, voce.Compressi);
                    Scrivi32(uscita, voce.Originali);
                    uscita.Position = uscita.Length;
                }
            }

            // The central directory begins right after the last copied entry; its offset and
            // length go into the end record.
            long alt = uscita.Length;
            foreach (var voce in voci) ScriviVoceIndice(uscita, voce);
            long lunghezzaIndice = uscita.Length - alt;
            ScriviChiusura(uscita, voci.Count, lunghezzaIndice, alt);
            return uscita.ToArray();
        }

        /// <summary>
        /// Cerca la coda di controllo dopo i dati di una voce: si accetta la prima firma trovata
        /// che lasci spazio ai sedici byte della coda.
        /// </summary>
        private static long CercaCodaDati(byte[] contenuto, long da)
        {
            for (long j = da; j + 16 <= contenuto.Length; j++)
            {
                if (contenuto[j] == 0x50 && contenuto[j + 1] == 0x4B && contenuto[j + 2] == 0x07 && contenuto[j + 3] == 0x08)
                    return j;
            }
            return -1;
        }

        private static void ScriviVoceIndice(MemoryStream uscita, VoceArchivio voce)
        {
            Scrivi32(uscita, 0x02014B50); // intestazione della voce nell'indice
            Scrivi16(uscita, 20);         // versione usata per crearla
            Scrivi16(uscita, 20);         // versione necessaria
            // Bit 3 is cleared because the central directory now holds the real sizes and CRC
            // taken from the descriptor.
            Scrivi16(uscita, (ushort)(voce.Segnali & ~0x08)); // le dimensioni ora stanno nell'indice
            Scrivi16(uscita, voce.Metodo);
            Scrivi16(uscita, voce.Ora);
            Scrivi16(uscita, voce.Data);
            Scrivi32(uscita, voce.Controllo);
            Scrivi32(uscita, voce.Compressi);
            Scrivi32(uscita, voce.Originali);
            Scrivi16(uscita, (ushort)voce.Nome.Length);
            Scrivi16(uscita, 0); // niente campi supplementari
            Scrivi16(uscita, 0); // niente commento
            Scrivi16(uscita, 0); // disco di partenza
            Scrivi16(uscita, 0); // attributi interni
            Scrivi32(uscita, 0); // attributi esterni
            // 32-bit offset with no ZIP64 record; the 512 MiB input cap keeps it in range.
            Scrivi32(uscita, (uint)voce.PosizioneNuova);
            uscita.Write(voce.Nome, 0, voce.Nome.Length);
        }

        private static void ScriviChiusura(MemoryStream uscita, int quanti, long lunghezzaIndice, long inizioIndice)
        {
            Scrivi32(uscita, 0x06054B50);
            // Disk numbers are both zero, since the output is always a single-disk archive.
            Scrivi16(uscita, 0); Scrivi16(uscita, 0);
            // The entry counts are 16-bit, so more than 65535 entries would wrap around.
            Scrivi16(uscita, (ushort)quanti);
            Scrivi16(uscita, (ushort)quanti);
            Scrivi32(uscita, (uint)lunghezzaIndice);
            Scrivi32(uscita, (uint)inizioIndice);
            Scrivi16(uscita, 0); // commento vuoto
        }

        // ---------- JPEG: chiusura mancante restituita all'immagine ----------

        /// <summary>
        /// Toglie i byte nulli in coda e aggiunge la chiusura dell'immagine, così che la parte
        /// leggibile si possa aprire.
        /// </summary>
        internal static byte[] RiparaJpeg(byte[] contenuto)
        {
            if (contenuto == null || contenuto.Length < 4) return null;
            // The file must begin with the SOI marker FFD8; anything else is not treated as a
            // JPEG.
            if (contenuto[0] != 0xFF || contenuto[1] != 0xD8) return null;
            int fine = contenuto.Length;
            // I byte di riempimento in coda sono sicuri: non appartengono a nessun segmento.
            while (fine > 2 && contenuto[fine - 1] == 0x00) fine--;
            var ripara = new byte[fine + 2];
            Array.Copy(contenuto, ripara, fine);
            // The EOI marker FFD9 is always appended, even if the file already ends with one.
            ripara[fine] = 0xFF;
            ripara[fine + 1] = 0xD9;
            return ripara;
        }

        // ---------- Testo: codifica riconosciuta e riscritta in UTF-8 ----------

        /// <summary>
        /// Rimette un testo in una codifica valida: Unicode con segnatura, oppure la tabella
        /// dell'occidente europeo quando i caratteri accentati non sono UTF-8 (è di gran lunga il
        /// caso più comune dei file di testo arrivati "rotti"). Se il testo è già UTF-8 valido,
        /// nessuna riparazione.
        /// </summary>
        internal static byte[] RiparaTesto(byte[] contenuto)
        {
            if (contenuto == null || contenuto.Length == 0) return null;
            // A UTF-16 LE byte-order mark; the two mark bytes are dropped before re-encoding.
            if (contenuto.Length >= 2 && contenuto[0] == 0xFF && contenuto[1] == 0xFE)
                return Encoding.UTF8.GetBytes(Encoding.Unicode.GetString(contenuto, 2, contenuto.Length - 2));
            if (contenuto.Length >= 2 && contenuto[0] == 0xFE && contenuto[1] == 0xFF)
                return Encoding.UTF8.GetBytes(Encoding.BigEndianUnicode.GetString(contenuto, 2, contenuto.Length - 2));
            try
            {
                // Here throwOnInvalidBytes is true, so GetString throws on any invalid sequence
                // and that exception is what sends the text to the fallback.
                var utf8 = new UTF8Encoding(false, true);
                utf8.GetString(contenuto); // valida: se passa, il contenuto è già corretto
                // Text that is already valid UTF-8 yields null, so no repaired copy is written.
                return null;
            }
            catch { /* non è UTF-8: si prova la tabella occidentale */ }
            try
            {
                // Every byte maps to one char, so this conversion can never fail for lack of a
                // mapping.
                var testo = DaWindows1252(contenuto);
                return Encoding.UTF8.GetBytes(testo);
            }
            catch { return null; }
        }

        /// <summary>
        /// Decodifica la tabella dell'occidente europeo senza dipendere dai provider di codifica a
        /// parte che il runtime non sempre include di serie: i valori fra 128 e 159 sono i soli che
        /// differiscono dall'ISO-8859-1, gli altri coincidono già con l'Unicode.
        /// </summary>
        internal static string DaWindows1252(byte[] contenuto)
        {
            var sb = new StringBuilder(contenuto.Length);
            foreach (byte b in contenuto)
            {
                // Only 0x80–0x9F are looked up in the table, indexed by b - 0x80 across 32
                // entries; every other byte maps straight to the same code point.
                if (b >= 0x80 && b <= 0x9F)
                    sb.Append("€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’\u201C\u201D•–—˜™š›œ\u009DžŸ"[b - 0x80]);
                else sb.Append((char)b);
            }
            return sb.ToString();
        }

        private static void Scrivi16(MemoryStream uscita, ushort valore)
        {
            uscita.WriteByte((byte)(valore & 0xFF));
            uscita.WriteByte((byte)(valore >> 8));
        }

        private static void Scrivi32(MemoryStream uscita, uint valore)
        {
            for (int j = 0; j < 4; j++) uscita.WriteByte((byte)((valore >> (8 * j)) & 0xFF));
        }
    }
}
