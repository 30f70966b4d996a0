/*
 * Decides whether a recovered file is complete, cut short or unreadable by checking format
 * structure rather than content. The public entry points, one for a path and one for an in-memory
 * array, both turn their source into a LettoreByte delegate that returns the bytes at a position.
 * Verifica uses it to take the first and last 64 KB and picks a check by extension. Some formats
 * walk their internal chain of blocks instead. For a file on disk that comes out Integro with a
 * common image extension, a real decode follows that can still demote the result to Illeggibile.
 */
using System;
using System.IO;
using System.Linq;
using BraleTra.Services.Recupero.Firme;

namespace BraleTra.Services.Recupero.Integrita
{
    /// <summary>
    /// Dice se un file recuperato è un file completo o un avanzo rimasto a metà.
    ///
    /// Guarda la struttura del formato, non il contenuto: un file può avere dati
    /// sbagliati in mezzo ed essere comunque integro, o essere vero al 99% ed essere
    /// inutile. Quello che qui si accerta è soprattutto una cosa: se il file ha l'inizio e
    /// la fine che dice di dover avere. E' abbastanza per distinguere "immagine
    /// completa" da "immagine troncata a tre quarti", che è la distinzione che conta.
    /// </summary>
    public static class ControlloIntegrita
    {
        /// <summary>
        /// Size of the head and tail windows that Verifica reads; most magic-number and end-marker
        /// checks only look inside these two arrays.
        /// </summary>
        private const int ByteEstremita = 64 * 1024;
        /// <summary>
        /// Above this size a PNG keeps the result of the signature and IEND test and skips the
        /// per-chunk CRC walk, which would read the whole file.
        /// </summary>
        private const long TettoPerIlCodiceDiControllo = 256L * 1024 * 1024;
        /// <summary>
        /// Above this size no real decode is attempted, because BitmapFrame with OnLoad holds the
        /// whole decoded image in memory.
        /// </summary>
        private const long TettoPerAprire = 96L * 1024 * 1024;

        // -------------------------------------------------------------- File intero sul disco, dal disco

        /// <summary>
        /// Legge il file a pezzi, così un'immagine da diverse centinaia di MB non viene
        /// caricata tutta in memoria solo per guardarne la fine.
        /// </summary>
        public static EsitoIntegrita VerificaFile(string percorso)
        {
            // Any exception from the size lookup, opening, reading or checking ends in an empty
            // result (Nessuno), not an error for the caller.
            try
            {
                var info = new FileInfo(percorso);
                // A missing path gives the same empty result as an exception, so the caller cannot
                // tell "gone" from "not checkable".
                if (!info.Exists) return Nessuno();
                if (info.Length == 0)
                    return new EsitoIntegrita { Esito = IntegritaFile.Illeggibile, Nota = BraleTra.Helpers.Loc.T("Il file recuperato è vuoto.", "The recovered file is empty.") };

                // The extension is taken from the path, so the check follows the name the file was
                // saved with, not what its bytes look like.
                string ext = TipiFile.Estensione(percorso);
                EsitoIntegrita e;
                // FileShare.ReadWrite lets the check run while another handle still has the file
                // open for writing. The stream lives only for the structural check, and the decode
                // step opens its own streams through the factory below.
                using (var flusso = new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    e = Verifica(ext, info.Length, (posizione, quanti) => LeggiDaFlusso(flusso, posizione, quanti));
                // The factory is handed over instead of a stream so the decode step can open a
                // fresh stream each time it needs one, starting at position 0.
                return SeDiceCheEUNIMMAGINE_SIPROVAADAPRIRLA(e, ext, info.Length, () =>
                    new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            }
            catch { return Nessuno(); }
        }

        /// <summary>Stessa verifica su un contenuto già in memoria.</summary>
        public static EsitoIntegrita VerificaContenuto(byte[] contenuto, string estensione)
        {
            // Null and empty arrays are treated alike, as an empty recovered file.
            if (contenuto == null || contenuto.Length == 0)
                return new EsitoIntegrita { Esito = IntegritaFile.Illeggibile, Nota = BraleTra.Helpers.Loc.T("Il file recuperato è vuoto.", "The recovered file is empty.") };

            // Content in memory never reaches the real-decode step, so here an Integro result
            // rests on structure alone.
            return Verifica(estensione, contenuto.Length, (posizione, quanti) =>
            {
                // Out-of-range positions return an empty array instead of throwing, matching
                // LeggiDaFlusso. Callers then see a short read and fail their own length checks.
                if (posizione < 0 || posizione >= contenuto.Length) return Array.Empty<byte>();
                int n = (int)Math.Min(quanti, contenuto.Length - posizione);
                var r = new byte[n];
                Array.Copy(contenuto, posizione, r, 0, n);
                return r;
            });
        }

        /// <summary>Controllo di integrità su un file con l'estensione che si sceglie nel salvataggio.</summary>
        public static EsitoIntegrita Verifica(string estensione, long lunghezza, LettoreByte leggi)
        {
            // For a file of 1000 bytes the head and the tail below are both the whole file; for
            // 100000 bytes the head is bytes 0 to 65535.
            byte[] testa = leggi(0, (int)Math.Min(ByteEstremita, lunghezza));
            // Continuing the example, the tail starts at 100000 − 65536 = 34464, so the two
            // windows overlap; they only separate above 128 KB.
            long da = Math.Max(0, lunghezza - ByteEstremita);
            // The count is capped by the full length rather than the remaining bytes. The start
            // was already clamped, so the read never goes past the end.
            byte[] coda = leggi(da, (int)Math.Min(ByteEstremita, lunghezza));

            // A null extension becomes the empty string and falls to default, giving an empty
            // result.
            switch ((estensione ?? "").ToLowerInvariant())
            {
            case "jpg":
            case "jpeg":
                // The JPEG end marker must be the very last two bytes; any trailing data after FF
                // D9 counts as truncation.
                return Confronta(Comincia(testa, 0xFF, 0xD8, 0xFF), FinisceCon(coda, 0xFF, 0xD9),
                    BraleTra.Helpers.Loc.T("Immagine JPEG completa.", "Complete JPEG image."),
                    BraleTra.Helpers.Loc.T("Immagine JPEG interrotta: si apre, ma l'ultima parte manca.", "Truncated JPEG image: it opens, but the last part is missing."),
                    BraleTra.Helpers.Loc.T("Non è un'immagine JPEG valida.", "Not a valid JPEG image."));

            case "png":
            {
                // La firma e il blocco IEND in coda non bastano: si controllano
                // anche i codici di controllo di ogni blocco.
                EsitoIntegrita apertura = Confronta(Comincia(testa, 0x89, 0x50, 0x4E, 0x47), Contiene(coda, "IEND"),
                    BraleTra.Helpers.Loc.T("Immagine PNG completa.", "Complete PNG image."),
                    BraleTra.Helpers.Loc.T("Immagine PNG interrotta: manca il blocco di chiusura.", "Truncated PNG image: the closing block is missing."),
                    BraleTra.Helpers.Loc.T("Non è un'immagine PNG valida.", "Not a valid PNG image."));
                // A PNG that already fails the signature or IEND test is returned as is; only a
                // structurally whole one pays for the CRC walk.
                if (apertura.Esito != IntegritaFile.Integro) return apertura;
                // Zero or oversized lengths keep the head and tail verdict instead of scanning the
                // file.
                if (lunghezza <= 0 || lunghezza > TettoPerIlCodiceDiControllo) return apertura;
                // The walk reads the whole file again through the same delegate, chunk by chunk,
                // from position 0.
                if (IPezziDelPngTornano(lunghezza, leggi)) return apertura;
                return new EsitoIntegrita { Esito = IntegritaFile.Illeggibile, Nota = BraleTra.Helpers.Loc.T("Immagine PNG rovinata: i codici di controllo non tornano, non si aprirà.", "Damaged PNG image: the checksums do not match, it will not open.") };
            }

            case "gif":
                // "GIF8" may start anywhere in the first 6 bytes, and the last byte must be
                // exactly 0x3B.
                return Confronta(Contiene(testa, "GIF8", 6), FinisceCon(coda, 0x3B),
                    BraleTra.Helpers.Loc.T("Immagine GIF completa.", "Complete GIF image."),
                    BraleTra.Helpers.Loc.T("Immagine GIF interrotta.", "Truncated GIF image."),
                    BraleTra.Helpers.Loc.T("Non è un'immagine GIF valida.", "Not a valid GIF image."));

            case "pdf":
                // "%PDF-" only has to fit within the first 16 bytes, while "%%EOF" may sit
                // anywhere in the last 64 KB, so trailing bytes after it are tolerated.
                return Confronta(Contiene(testa, "%PDF-", 16), Contiene(coda, "%%EOF"),
                    BraleTra.Helpers.Loc.T("Documento PDF completo.", "Complete PDF document."),
                    BraleTra.Helpers.Loc.T("Documento PDF incompleto: manca la chiusura. Molti lettori lo aprono lo stesso.", "Incomplete PDF document: the end marker is missing. Many readers still open it."),
                    BraleTra.Helpers.Loc.T("Non è un documento PDF valido.", "Not a valid PDF document."));

            // Office and OpenDocument files are zip containers, so they share the check for "PK"
            // at the start and the end-of-central-directory signature 50 4B 05 06 somewhere in the
            // tail.
            case "zip":
            case "odt":
            case "ods":
            case "docx":
            case "xlsx":
            case "pptx":
                // L'intestazione sola («PK») diceva completo un file che si
                // apre solo con “Ripara”: lo zip senza end-of-central-directory.
                return Confronta(Comincia(testa, 0x50, 0x4B), Contiene(coda, new byte[] { 0x50, 0x4B, 0x05, 0x06 }),
                    BraleTra.Helpers.Loc.T("Archivio completo: l'indice interno c'è.", "Complete archive: the internal index is present."),
                    BraleTra.Helpers.Loc.T("Archivio senza indice finale: il contenuto c'è ma non si apre. Si può sistemare con “Ripara un file rovinato”.", "Archive without its final index: the content is there but it will not open. It can be fixed with “Repair a damaged file”."),
                    BraleTra.Helpers.Loc.T("Non è un archivio valido.", "Not a valid archive."));

            case "ogg":
            case "oga":
            case "ogv":
            case "cab":
            case "wmv":
            case "wma":
            case "opus":
            case "7z":
            {
                // Sulla lunghezza dichiarata dentro: senza, un «.ogg» troncato
                // diceva completo sulla sola intestazione.
                string minuscola = estensione.ToLowerInvariant();
                // Dichiara returns null when the content does not match the type, and otherwise an
                // object with a declared length and a Chiuso flag. The decisions below rest only
                // on those two values.
                var e = CatalogoFirme.Dichiara(minuscola, leggi, 0, lunghezza);
                if (e == null)
                    return Illeggibile(BraleTra.Helpers.Loc.T("Il contenuto non è un file di questo tipo.", "The content is not a file of this type."));
                // A declared length above the real one means bytes are missing, whatever the
                // format.
                if (e.Lunghezza > lunghezza)
                    return Troncato(BraleTra.Helpers.Loc.T("Il file è più corto di quanto dichiara: manca la parte finale.", "The file is shorter than declared: the final part is missing."));
                // Only extensions starting with "og", plus "opus", must match the real length
                // exactly. For cab, wmv, wma and 7z, extra bytes after the declared end are
                // accepted as long as Chiuso is set.
                bool deveChiudersi = minuscola.StartsWith("og", StringComparison.Ordinal) || string.Equals(minuscola, "opus", StringComparison.Ordinal);
                if (!e.Chiuso || (deveChiudersi && e.Lunghezza != lunghezza))
                    return Troncato(BraleTra.Helpers.Loc.T("La registrazione è interrotta: manca la chiusura.", "The recording is cut off: the closing part is missing."));
                // 7z gets one more check on its index. False is damage, while null means it could
                // not be decided and turns the whole result into the empty, unverified one.
                if (string.Equals(minuscola, "7z", StringComparison.Ordinal))
                {
                    bool? indice = CatalogoFirme.LIndiceDel7zTorna(leggi, 0);
                    if (indice == false) return Illeggibile(BraleTra.Helpers.Loc.T("Archivio rovinato: l'indice interno non torna.", "Damaged archive: the internal index does not match."));
                    if (indice == null) return Nessuno();
                }
                return Integro(BraleTra.Helpers.Loc.T("File completo: la lunghezza dichiarata dentro corrisponde.", "Complete file: the length declared inside matches."));
            }

            case "webp":
            {
                // "RIFF" must be at offset 0 (it has to fit in the first 4 bytes), and "WEBP" must
                // lie within the first 12.
                if (!Contiene(testa, "RIFF", 4) || !Contiene(testa, "WEBP", 12)) 
                    return Illeggibile(BraleTra.Helpers.Loc.T("Non è un'immagine WebP valida.", "Not a valid WebP image."));
                // The RIFF size field counts everything after its own 8 bytes, hence the +8. For
                // example, a field of 1000 expects a 1008-byte file.
                long attesa = LettureVolume.U32(testa, 4) + 8;
                // One extra byte is also accepted, so 1009 passes in the example, for a padding
                // byte after an odd-sized body.
                if (attesa != lunghezza && attesa + 1 != lunghezza)
                    return Troncato(BraleTra.Helpers.Loc.T("Immagine WebP interrotta: manca la parte finale.", "Truncated WebP image: the final part is missing."));
                return Integro(BraleTra.Helpers.Loc.T("Immagine WebP completa.", "Complete WebP image."));
            }

            case "wav":
            case "avi":
            {
                // WAV and AVI, unlike WebP, do not check the form type after RIFF and demand an
                // exact length match with no slack byte.
                if (!Contiene(testa, "RIFF", 4))
                    return Illeggibile(BraleTra.Helpers.Loc.T("Non è un file RIFF valido.", "Not a valid RIFF file."));
                // Same arithmetic as WebP: the size field plus the 8-byte RIFF header must equal
                // the file length.
                long attesa = LettureVolume.U32(testa, 4) + 8;
                if (attesa != lunghezza)
                    return Troncato(BraleTra.Helpers.Loc.T("Il file è più corto di quanto dichiara: manca la parte finale.", "The file is shorter than declared: the final part is missing."));
                return Integro(BraleTra.Helpers.Loc.T("File audio o video completo.", "Complete audio or video file."));
            }

            case "db":
            case "sqlite":
            {
                if (!Contiene(testa, "SQLite format 3", 16))
                    return Illeggibile(BraleTra.Helpers.Loc.T("Non è un database SQLite valido.", "Not a valid SQLite database."));
                // The page size is a big-endian 16-bit value at offsets 16–17 of the SQLite
                // header.
                long dimensionePagina = (testa[16] << 8) | testa[17];
                // In SQLite, 1 in this field stands for a page size of 65536, which does not fit
                // in 16 bits.
                if (dimensionePagina == 1) dimensionePagina = 65536;
                // The page count at offset 28 comes from the header's database size field.
                long pagine = CatalogoFirme.Grande32(testa, 28);
                // The file must be exactly pages × page size. For example, 4096 × 10 = 40960
                // bytes, and a file of 36864 bytes is reported as missing pages.
                if (dimensionePagina <= 0 || pagine <= 0 || dimensionePagina * pagine != lunghezza)
                    return Troncato(BraleTra.Helpers.Loc.T("Database incompleto: mancano delle pagine.", "Incomplete database: some pages are missing."));
                return Integro(BraleTra.Helpers.Loc.T("Database completo.", "Complete database."));
            }

            // MP4, MOV and HEIC share the same box layout, so one walk serves all three.
            case "mp4":
            case "mov":
            case "heic":
                return VerificaBoxIso(lunghezza, leggi);

            case "bmp":
            {
                if (!Comincia(testa, (byte)'B', (byte)'M'))
                    return Illeggibile(BraleTra.Helpers.Loc.T("Non è un'immagine BMP valida.", "Not a valid BMP image."));
                // The 32-bit size at offset 2 of a BMP header must equal the length exactly, so
                // extra trailing bytes also count as truncation.
                if ((long)LettureVolume.U32(testa, 2) != lunghezza)
                    return Troncato(BraleTra.Helpers.Loc.T("Immagine BMP interrotta: il file è più corto di quanto dichiara.", "Truncated BMP image: the file is shorter than it declares."));
                return Integro(BraleTra.Helpers.Loc.T("Immagine BMP completa.", "Complete BMP image."));
            }

            case "cr2": case "arw": case "tif": case "nef": case "dng": case "tiff":
            {
                // TIFF e raw: hanno una catena di intestazioni che dice dove finiscono.
                EsitoTiff fine = null;
                // An exception while parsing the TIFF chain is treated as an unreadable structure,
                // not passed on.
                try { fine = StrutturaTiff.Fine(leggi, 0, lunghezza); } catch { fine = null; }
                if (fine == null)
                    return Illeggibile(BraleTra.Helpers.Loc.T("La struttura interna dell'immagine non si legge: manca l'inizio o è rovinata.", "The internal structure of the image cannot be read: the beginning is missing or damaged."));
                // Only a declared end past the real length is truncation; bytes after the declared
                // end are accepted.
                if (fine.LunghezzaDichiarata > lunghezza)
                    return Troncato(BraleTra.Helpers.Loc.T("Immagine interrotta: manca l'ultima parte dei dati.", "Truncated image: the last part of the data is missing."));
                return Integro(BraleTra.Helpers.Loc.T("Immagine completa: l'indice interno arriva fino in fondo.", "Complete image: the internal index reaches the end."));
            }

            // A RAR with its signature gets the empty, unverified result instead of a verdict.
            case "rar":
                // RAR non è apribile in lettura da questo programma: non si dice
                // "non è un file" su un file che nessuno, qui, sa leggere.
                return Contiene(testa, "Rar!", 8) ? Nessuno() : Illeggibile(BraleTra.Helpers.Loc.T("Non è un archivio RAR valido.", "Not a valid RAR archive."));

            case "mkv":
            case "webm":
                // Matroska and WebM only have their 4-byte EBML magic checked. A match is left
                // unverified and a mismatch is unreadable.
                return Comincia(testa, 0x1A, 0x45, 0xDF, 0xA3) ? Nessuno() : Illeggibile(BraleTra.Helpers.Loc.T("Non è un filmato Matroska valido.", "Not a valid Matroska video."));

            case "flac":
                // Wrapped apart from the switch because the FLAC walk can throw and has a third,
                // undecidable outcome.
                return VerificaFlac(lunghezza, leggi);

            case "csv": case "txt": case "log": case "xml": case "ini": case "json": case "md":
                // Text is judged only on the first 64 KB; the tail is not used.
                return VerificaTesto(testa);

            default:
                // Any extension not listed gets the empty result, which callers see as "not
                // checked".
                return Nessuno();
            }
        }

        // -------------------------------------------------------------- I formati composti qui

        /// <summary>MP4/MOV/HEIC: una catena di box, il primo a 4 byte dice come va.</summary>
        private static EsitoIntegrita VerificaBoxIso(long lunghezza, LettoreByte leggi)
        {
            // Each box starts with a 32-bit size that includes its header. The walk jumps from box
            // to box and is complete only if the jumps land exactly on the end of the file.
            long pos = 0;
            int giri = 0;
            // The 10000-box limit bounds the loop if sizes are small but valid and the file is
            // large.
            while (pos < lunghezza && giri++ < 10000)
            {
                // Sixteen bytes cover the 8-byte header plus the 64-bit size that some boxes use.
                byte[] q = leggi(pos, 16);
                if (q == null || q.Length < 8) break;
                // Fewer than 8 bytes at this position means the file ended inside a box header,
                // and the loop stops short of the length.
                long misura = CatalogoFirme.Grande32(q, 0);
                // A size of 1 means the real size is the 64-bit value in bytes 8–15, read
                // big-endian here.
                if (misura == 1)
                {
                    if (q.Length < 16) break;
                    misura = 0;
                    for (int i = 8; i < 16; i++) misura = (misura << 8) | q[i];
                }
                // Sizes below 8 cannot hold even a header. This includes 0, so the walk stops
                // rather than looping in place.
                if (misura < 8) break;
                pos += misura;
            }
            // For example, boxes of 32, 1000 and 500 bytes in a 1532-byte file reach 1532 and are
            // complete. If the last box claims 600, pos reaches 1632 and the video is reported as
            // truncated.
            return pos == lunghezza
                ? Integro(BraleTra.Helpers.Loc.T("Filmato completo.", "Complete video."))
                : Troncato(BraleTra.Helpers.Loc.T("Filmato interrotto: la registrazione non è stata chiusa. Molti lettori non lo aprono.", "Truncated video: the recording was not finalized. Many players will not open it."));
        }

        private static EsitoIntegrita VerificaFlac(long lunghezza, LettoreByte leggi)
        {
            CatalogoFirme.PercorsoFlac p;
            // An exception inside the FLAC walk is treated the same as a null result, meaning not
            // FLAC.
            try { p = CatalogoFirme.PercorriFlac(leggi, 0, lunghezza); }
            catch { p = null; }
            // Null means the stream did not parse as FLAC at all, so it is unreadable rather than
            // truncated.
            if (p == null) return Illeggibile(BraleTra.Helpers.Loc.T("Non è un file audio FLAC valido.", "Not a valid FLAC audio file."));
            // Without a declared sample count there is nothing to compare against, so the result
            // is NonVerificata instead of a guess either way.
            if (p.CampioniDichiarati <= 0) return new EsitoIntegrita { Esito = IntegritaFile.NonVerificata, Nota = BraleTra.Helpers.Loc.T("Il file non dichiara quanto dura: non si può stabilire se sia completo.", "The file does not declare its duration: it is not possible to establish whether it is complete.") };
            if (p.Completo) return Integro(BraleTra.Helpers.Loc.T("Brano completo: l'audio arriva fino in fondo.", "Complete track: the audio reaches the end."));
            return Troncato(BraleTra.Helpers.Loc.T("Brano tagliato: manca la parte finale dell'audio.", "Truncated track: the final part of the audio is missing."));
        }

        private static EsitoIntegrita VerificaTesto(byte[] testa)
        {
            // I file di testo non hanno firma: controllo soltanto che la prima
            // pagina si possa leggere col testo giusto.
            if (testa == null || testa.Length == 0) return Nessuno();
            // A UTF-16 byte-order mark (FF FE or FE FF) is accepted as readable text without any
            // decoding.
            if (testa.Length >= 2 && ((testa[0] == 0xFF && testa[1] == 0xFE) || (testa[0] == 0xFE && testa[1] == 0xFF)))
                return Integro(BraleTra.Helpers.Loc.T("File di testo leggibile.", "Readable text file."));
            try
            {
                // The decoder is built to throw on invalid bytes. The head is first trimmed to the
                // last whole character so a multi-byte character cut by the 64 KB window does not
                // count as bad encoding.
                new System.Text.UTF8Encoding(false, true).GetString(testa, 0, TaglioAlConfineUtf8(testa));
                return Integro(BraleTra.Helpers.Loc.T("File di testo leggibile.", "Readable text file."));
            }
            catch
            {
                // Un testo in latin-1 (a, e, o accentate) non è in UTF-8: se
                // sembra un testo a un byte, dico che il testo c'è ma la
                // codifica è un'altra.
                if (SembraTestoAUnByte(testa))
                    return new EsitoIntegrita { Esito = IntegritaFile.NonVerificata,
                        Nota = BraleTra.Helpers.Loc.T("Testo in una codifica diversa da UTF-8: di solito si apre lo stesso. Se le lettere accentate escono sbagliate, si sistema con “Ripara un file rovinato”.", "Text in an encoding other than UTF-8: it usually opens anyway. If accented letters come out wrong, “Repair a damaged file” fixes it.") };
                // Control bytes that single-byte text would not contain, together with invalid
                // UTF-8, make the file unreadable.
                return new EsitoIntegrita { Esito = IntegritaFile.Illeggibile,
                    Nota = BraleTra.Helpers.Loc.T("Il testo è scritto con una codifica non riconosciuta. Si può sistemare con “Ripara un file rovinato”.", "The text is not in a recognized encoding. It can be fixed with “Repair a damaged file”.") };
            }
        }

        /// <summary>
        /// Dove finisce l'ultimo carattere intero: la prima pagina è tagliata in un
        /// punto qualsiasi, e un carattere UTF-8 spezzato dal taglio non deve far dire
        /// che il testo è rovinato. Guarda al massimo tre byte dalla fine.
        /// </summary>
        internal static int TaglioAlConfineUtf8(byte[] b)
        {
            // Returns how many leading bytes to decode; the whole array unless its end splits a
            // multi-byte character.
            if (b == null || b.Length == 0) return 0;
            int i = b.Length - 1, salitaContinuazioni = 0;
            // Steps back over at most three continuation bytes (10xxxxxx) to find the lead byte of
            // the last character.
            while (i >= 0 && salitaContinuazioni < 3 && (b[i] & 0xC0) == 0x80) { i--; salitaContinuazioni++; }
            // Only an array made entirely of continuation bytes can get here; the full length is
            // returned and the decoder decides.
            if (i < 0) return b.Length;   // tutto continuazioni: non si capisce, lascio passare
            byte guida = b[i];
            // The lead byte gives how many continuation bytes should follow: 0 for ASCII, 1 for
            // 110xxxxx, 2 for 1110xxxx, 3 for 11110xxx, and -1 for anything else.
            int attese = guida < 0x80 ? 0 : (guida & 0xE0) == 0xC0 ? 1 : (guida & 0xF0) == 0xE0 ? 2 : (guida & 0xF8) == 0xF0 ? 3 : -1;
            if (attese < 0) return b.Length;   // guida non valida: conta sulle altre verifiche
            // For example, an array ending E2 82 AC has 2 continuations and E2 expects 2, so the
            // full length is kept.
            if (salitaContinuazioni >= attese) return b.Length;   // il carattere finisce col taglio: integro
            // An array ending E2 82 has only 1 of the 2 expected continuations, so the cut falls
            // at E2's index and the partial character is left out.
            return i;   // il taglio cade a metà di quel carattere: fuori questa parte
        }

        /// <summary>
        /// Dice se il contenuto può essere un testo in una codifica a un byte solo
        /// (ISO-8859, Windows-125x): nessun carattere di controllo oltre a tabulazione,
        /// a capo, cambio pagina e fine file.
        /// </summary>
        internal static bool SembraTestoAUnByte(byte[] b)
        {
            if (b == null || b.Length == 0) return false;
            // Tab (9), line feed (10), form feed (12), carriage return (13) and 26 are allowed.
            // Every other byte below 32 and DEL (127) reject the text, because && binds tighter
            // than ||.
            foreach (byte c in b)
                if (c < 32 && c != 9 && c != 10 && c != 13 && c != 12 && c != 26 || c == 127) return false;
            return true;
        }

        // -------------------------------------------------------------- Il ragionamento

        private static EsitoIntegrita Confronta(bool testaBuona, bool codaBuona,
            string seIntegro, string seTroncato, string seIlleggibile)
        {
            // The head is checked first, so a bad start is unreadable even when the end marker is
            // present.
            if (!testaBuona) return Illeggibile(seIlleggibile);
            if (!codaBuona) return Troncato(seTroncato);
            return Integro(seIntegro);
        }

        private static EsitoIntegrita Integro(string nota) => new() { Esito = IntegritaFile.Integro, Nota = nota };
        private static EsitoIntegrita Troncato(string nota) => new() { Esito = IntegritaFile.Troncato, Nota = nota };
        private static EsitoIntegrita Illeggibile(string nota) => new() { Esito = IntegritaFile.Illeggibile, Nota = nota };
        /// <summary>
        /// Default-constructed result with no Esito or Nota set; the code uses it for "could not or
        /// would not check".
        /// </summary>
        private static EsitoIntegrita Nessuno() => new();

        private static bool Comincia(byte[] dati, params byte[] attesi)
        {
            // An array too short to hold the expected bytes fails instead of throwing.
            if (dati == null || dati.Length < attesi.Length) return false;
            for (int i = 0; i < attesi.Length; i++) if (dati[i] != attesi[i]) return false;
            return true;
        }

        private static bool FinisceCon(byte[] dati, params byte[] attesi)
        {
            if (dati == null || dati.Length < attesi.Length) return false;
            // The comparison is anchored at the last bytes of the array, so the marker has to be
            // the final bytes of the file.
            int dove = dati.Length - attesi.Length;
            for (int i = 0; i < attesi.Length; i++) if (dati[dove + i] != attesi[i]) return false;
            return true;
        }

        private static bool Contiene(byte[] dati, string testo, int soloNeiPrimi = int.MaxValue)
        {
            var cercato = new byte[testo.Length];
            // Each char is cast to a single byte, so this only suits ASCII markers such as the
            // ones used here.
            for (int i = 0; i < testo.Length; i++) cercato[i] = (byte)testo[i];
            return Contiene(dati, cercato, soloNeiPrimi);
        }

        private static bool Contiene(byte[] dati, byte[] cercato, int soloNeiPrimi = int.MaxValue)
        {
            if (dati == null || cercato == null || cercato.Length == 0) return false;
            // soloNeiPrimi limits where a match may end. With "GIF8" and 6, only starts 0, 1 and 2
            // are tried.
            int fino = Math.Min(dati.Length, soloNeiPrimi);
            // If the array or window is shorter than the pattern, the loop does not run and the
            // result is false.
            for (int i = 0; i <= fino - cercato.Length; i++)
                if (CatalogoFirme.Uguale(dati, i, cercato)) return true;
            return false;
        }

        private static byte[] LeggiDaFlusso(FileStream flusso, long posizione, int quanti)
        {
            // Positions outside the file and non-positive counts give an empty array, the same
            // contract as the in-memory reader.
            if (posizione < 0 || quanti <= 0 || posizione >= flusso.Length) return Array.Empty<byte>();
            int n = (int)Math.Min(quanti, flusso.Length - posizione);
            var r = new byte[n];
            flusso.Position = posizione;
            int letti = 0;
            // FileStream.Read may return fewer bytes than asked, so reading loops until the count
            // is filled or the stream ends.
            while (letti < n)
            {
                int q = flusso.Read(r, letti, n - letti);
                if (q <= 0) break;
                letti += q;
            }
            // If the file shrank under a shared handle, a shorter array comes back instead of one
            // padded with zeros.
            if (letti == n) return r;
            var parte = new byte[letti];
            Array.Copy(r, parte, letti);
            return parte;
        }

        // -------------------------------------------------------------- Poterle davvero aprire

        /// <summary>
        /// Le immagini che il programma sa aprire da sé, e che quindi si possono
        /// provare davvero oltre al confronto sulla testa e sulla coda.
        /// </summary>
        private static bool ImmagineChePossiamoAprire(string estensione)
        {
            switch ((estensione ?? "").ToLowerInvariant())
            {
                case "jpg": case "jpeg": case "png": case "gif": case "bmp":
                case "tif": case "tiff":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Solo se la verifica per struttura dice integro prova ad aprirlo davvero:
        /// su un file già troncato il test non aggiunge nulla e si paga del tempo.
        /// <para>Gli errori di lettura del file (memoria, accesso, I/O) lasciano
        /// l'esito com'era; ogni altro errore nell'aprirlo dice che non si apre.</para>
        /// </summary>
        private static EsitoIntegrita SeDiceCheEUNIMMAGINE_SIPROVAADAPRIRLA(EsitoIntegrita esito,
            string estensione, long lunghezza, Func<Stream> apri)
        {
            // Anything other than Integro is returned untouched; only the real decode can demote a
            // good result, and it never upgrades a bad one.
            if (esito == null || esito.Esito != IntegritaFile.Integro) return esito;
            if (!ImmagineChePossiamoAprire(estensione)) return esito;
            // A length of zero or above TettoPerAprire skips the decode and keeps the structural
            // verdict.
            if (lunghezza <= 0 || lunghezza > TettoPerAprire) return esito;

            // PNG first goes through the CRC chunk walk on a freshly opened stream, before and in
            // addition to the decode below.
            if (string.Equals(estensione, "png", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A CRC mismatch returns at once; the decode is attempted only when every
                    // chunk up to IEND checks out.
                    using (Stream s = apri())
                        if (!IPezziDelPngTornano(s))
                            return NonSiApre();
                }
                catch (OutOfMemoryException) { return esito; }
                catch (IOException) { return esito; }
                catch (UnauthorizedAccessException) { return esito; }
                catch { return NonSiApre(); }
            }

            try
            {
                using (Stream s = apri())
                {
                    // OnLoad decodes the whole image while the stream is still open, so the stream
                    // can be disposed at the end of the using block.
                    var frame = System.Windows.Media.Imaging.BitmapFrame.Create(s,
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    // Si decodifica davvero l'ultima riga: è lì che un pezzo
                    // rovinato in mezzo fa fallire l'apertura.
                    if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0) return NonSiApre();
                    // The row length in bytes is rounded up from bits. For example, 1000 pixels at
                    // 24 bits give 3000 bytes, and 3 pixels at 1 bit give (3+7)/8 = 1 byte.
                    int bytePerRiga = (frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8;
                    var ultimaRiga = new byte[bytePerRiga];
                    // Copying the last row forces the decoder to produce the bottom of the image;
                    // a failure here lands in the catch-all and becomes NonSiApre.
                    frame.CopyPixels(new System.Windows.Int32Rect(0, frame.PixelHeight - 1, frame.PixelWidth, 1), ultimaRiga, bytePerRiga, 0);
                }
            }
            catch (OutOfMemoryException) { return esito; }
            catch (IOException) { return esito; }
            catch (UnauthorizedAccessException) { return esito; }
            catch { return NonSiApre(); }
            // Only a decode that got through to the last row keeps the Integro result.
            return esito;
        }

        /// <summary>
        /// Result used when the head and tail look right but the image does not decode or its PNG
        /// chunks do not check out.
        /// </summary>
        private static EsitoIntegrita NonSiApre() => new()
        {
            Esito = IntegritaFile.Illeggibile,
            Nota = BraleTra.Helpers.Loc.T("Comincia e finisce come un’immagine, ma non si apre: la parte in mezzo è rovinata.", "It starts and ends like an image, but it does not open: the middle part is damaged.")
        };

        /// <summary>
        /// La prova che il PNG è davvero sano: percorre i blocchi dalla firma fino
        /// a IEND e confronta il codice di controllo (CRC-32) di ognuno con quello
        /// scritto nel file. Se uno non torna, il blocco è stato cambiato o tagliato.
        /// </summary>
        private static bool IPezziDelPngTornano(long lunghezza, LettoreByte leggi)
        {
            try
            {
                // A PNG is an 8-byte signature followed by chunks. Each chunk has a 4-byte
                // big-endian length, a 4-byte type, the data, and a CRC-32 of type plus data.
                long pos = 0;
                byte[] firma = Prendi(leggi, ref pos, 8, lunghezza);
                if (firma == null) return false;
                // These are the 8 bytes of the PNG signature, the full form of the four-byte
                // prefix Verifica checks first.
                var attese = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
                for (int i = 0; i < attese.Length; i++) if (firma[i] != attese[i]) return false;

                byte[] intestazione;
                // do/while, so the IEND test sees the chunk whose CRC was just checked; the walk
                // ends only after IEND's own CRC matches.
                do
                {
                    intestazione = Prendi(leggi, ref pos, 8, lunghezza);
                    if (intestazione == null) return false;
                    // Built from four bytes into a long, the length is always between 0 and 2^32 −
                    // 1, so only the upper bound can reject it.
                    long misura = ((long)intestazione[0] << 24) | ((long)intestazione[1] << 16) | ((long)intestazione[2] << 8) | intestazione[3];
                    // Chunks claiming more than 512 MB are rejected without reading them.
                    if (misura < 0 || misura > 512L * 1024 * 1024) return false;
                    // The CRC starts from all ones over the 4 type bytes (offsets 4–7), and the
                    // data is fed in after; the length field is not part of it.
                    uint corrente = Crc32(0xFFFFFFFF, intestazione, 4, 4);
                    long restante = misura;
                    // Data is read in 64 KB pieces so a large chunk is never held in memory at
                    // once.
                    while (restante > 0)
                    {
                        int daLeggere = (int)Math.Min(restante, 64 * 1024);
                        byte[] parte = Prendi(leggi, ref pos, daLeggere, lunghezza);
                        if (parte == null) return false;
                        corrente = Crc32(corrente, parte, 0, parte.Length);
                        restante -= parte.Length;
                    }
                    // The final inversion completes the standard CRC-32, since Crc32 itself
                    // neither inverts nor starts from a fixed value.
                    corrente = ~corrente;
                    byte[] codice = Prendi(leggi, ref pos, 4, lunghezza);
                    if (codice == null) return false;
                    // The stored CRC is big-endian and is compared as an unsigned 32-bit value.
                    uint dichiarato = (uint)(codice[0] << 24) | (uint)(codice[1] << 16) | (uint)(codice[2] << 8) | (uint)codice[3];
                    if (corrente != dichiarato) return false;
                } while (!(intestazione[4] == (byte)'I' && intestazione[5] == (byte)'E' && intestazione[6] == (byte)'N' && intestazione[7] == (byte)'D'));
                return true;
            }
            catch { return false; }
        }

        private static byte[] Prendi(LettoreByte leggi, ref long posizione, int quanti, long lunghezza)
        {
            // Refuses any read that would pass the stated length, so a chunk size pointing past
            // the end fails here instead of reading outside the file.
            if (quanti <= 0 || posizione + quanti > lunghezza) return null;
            byte[] b = leggi(posizione, quanti);
            // A short or null read also fails, which covers a delegate that returns less than
            // asked.
            if (b == null || b.Length != quanti) return null;
            // The position only advances on a full read, keeping it exactly at the next field.
            posizione += quanti;
            return b;
        }

        /// <summary>
        /// Stesso controllo su un flusso già aperto (file dal disco, flusso in memoria).
        /// </summary>
        private static bool IPezziDelPngTornano(Stream flusso)
        {
            // Same walk as the delegate version, but sequential on a stream with no known length:
            // the end shows up as Read returning 0.
            byte[] firma = LeggiEsatti(flusso, 8);
            if (firma == null) return false;
            var attese = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < attese.Length; i++) if (firma[i] != attese[i]) return false;

            var buffer = new byte[64 * 1024];
            // Runs until an IEND chunk whose CRC matches, or until a read comes up short or a CRC
            // fails.
            for (;;)
            {
                byte[] intestazione = LeggiEsatti(flusso, 8);
                if (intestazione == null) return false;
                long misura = ((long)intestazione[0] << 24) | ((long)intestazione[1] << 16) | ((long)intestazione[2] << 8) | intestazione[3];
                if (misura < 0 || misura > 512L * 1024 * 1024) return false;
                uint corrente = Crc32(0xFFFFFFFF, intestazione, 4, 4);
                long restante = misura;
                while (restante > 0)
                {
                    int daLeggere = (int)Math.Min(restante, buffer.Length);
                    // A short read is fine here; the loop keeps going, feeding each piece to the
                    // CRC, until the whole declared length has been consumed.
                    int letto = flusso.Read(buffer, 0, daLeggere);
                    if (letto <= 0) return false;
                    corrente = Crc32(corrente, buffer, 0, letto);
                    restante -= letto;
                }
                corrente = ~corrente;
                byte[] codice = LeggiEsatti(flusso, 4);
                if (codice == null) return false;
                uint dichiarato = (uint)(codice[0] << 24) | (uint)(codice[1] << 16) | (uint)(codice[2] << 8) | (uint)codice[3];
                if (corrente != dichiarato) return false;
                // Here the IEND test comes after the CRC check as well, so a damaged IEND still
                // returns false.
                if (intestazione[4] == (byte)'I' && intestazione[5] == (byte)'E' && intestazione[6] == (byte)'N' && intestazione[7] == (byte)'D')
                    return true;
            }
        }

        private static byte[] LeggiEsatti(Stream flusso, int quanti)
        {
            // Returns null unless exactly the requested count could be read, looping over partial
            // reads.
            var b = new byte[quanti];
            int letti = 0;
            while (letti < quanti)
            {
                int q = flusso.Read(b, letti, quanti - letti);
                if (q <= 0) return null;
                letti += q;
            }
            return b;
        }

        /// <summary>
        /// Lookup table for the reflected CRC-32 polynomial, built on first use and then reused.
        /// </summary>
        private static uint[] _tabellaCrc;

        private static uint Crc32(uint corrente, byte[] dati, int da, int quanti)
        {
            // A call that finds the table null builds a complete new one before assigning it, so
            // the field is never set to a half-filled table.
            if (_tabellaCrc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    // Each entry is the byte value shifted through 8 rounds of the polynomial
                    // 0xEDB88320, the bit-reversed form used by PNG and zip.
                    for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                _tabellaCrc = t;
            }
            // The running value comes in from the caller, so one CRC can be built over several
            // pieces. The caller supplies the 0xFFFFFFFF start and the final inversion.
            uint r = corrente;
            // One table lookup per byte: the low byte of the running value XOR the input byte
            // picks the entry, and it is combined with the value shifted right 8 bits.
            for (int i = da; i < da + quanti; i++) r = _tabellaCrc[(r ^ dati[i]) & 0xFF] ^ (r >> 8);
            return r;
        }
    }
}
