/*
 * Turns a recovered file's extension, length and available bytes into null when the format's
 * internal structure checks out, or into a message saying why the file can't be promised to open.
 * PercheNonSiPuoPromettere dispatches on the extension to one private checker per format family.
 * Most checkers look only at the head (testa) and tail (coda). JPEG, GIF and ZIP-based files need
 * the whole piece (tutto), and some formats read past the head through a LettoreByte. Two stock
 * messages separate "couldn't verify" (NonSiSaDire) from "structure broken" (NonRegge), and some
 * checks return more specific messages. Any exception is logged and becomes "couldn't verify".
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using BraleTra.Helpers;
using BraleTra.Services.Recupero.Firme;

namespace BraleTra.Services.Recupero.Integrita
{
    /// <summary>
    /// Dopo la firma, un posto solo che controlla se la struttura interna del formato regge,
    /// prima di promettere che il file ritrovato si apre.
    /// </summary>
    internal static class VerificaPerFirma
    {
        public const int Finestra = 64 * 1024;

        /// <param name="tutto">Il pezzo intero se c'e', null se no: JPEG, GIF e ZIP senza il
        /// pezzo intero non si possono verificare.</param>
        /// <param name="leggiFile">Lettura viva del file trovato; se manca si legge dal pezzo
        /// intero.</param>
        public static string PercheNonSiPuoPromettere(string estensione, long lunghezza,
            byte[] testa, byte[] coda, byte[] tutto, LettoreByte leggiFile = null)
        {
            string ext = (estensione ?? "").TrimStart('.').ToLowerInvariant();
            // A zero or negative length can't be checked, so it gives "couldn't verify" instead of
            // "damaged".
            if (lunghezza <= 0)
            {
                return NonSiSaDire();
            }
            try
            {
                switch (ext)
                {
                    // For GIF, CosaNonVa skips the marker chain and goes straight to the WPF
                    // decode; JPEG gets both.
                    case "jpg": case "gif": case "jpeg":
                        if (tutto == null)
                        {
                            return NonSiSaDire();
                        }
                        return ProvaDiApertura.CosaNonVa(tutto, ext);

                    // The camera raw extensions listed here are all checked only by the TIFF
                    // header, with II/MM, 42 (or the ORF/RW2 variant) and the first IFD offset.
                    case "tif": case "cr2": case "arw": case "orf": case "nef": case "dng":
                    case "raw": case "rw2": case "tiff":
                        return taglieTif(testa, lunghezza);

                    case "bmp":
                        return bmp(testa, lunghezza);

                    case "png":
                        return png(testa, coda);

                    case "pdf":
                        return pdf(testa, coda);

                    // Without the whole piece the archive can't be opened, since its central
                    // directory sits at the end.
                    case "zip": case "docx": case "xlsx": case "pptx":
                        if (tutto == null)
                        {
                            return NonSiSaDire();
                        }
                        return zipInterno(tutto);

                    case "mp4": case "mov": case "heic":
                        // leggiFile is passed so fast-start files, whose index comes before the
                        // data, can be followed past the head.
                        return contenitore(testa, coda, lunghezza, leggiFile);

                    case "mkv": case "webm":
                        return matroska(testa);

                    case "wav": case "avi": case "webp":
                        return struttura(testa, lunghezza);

                    case "cab": case "wmv": case "wma": case "ogg": case "oga": case "ogv":
                    case "opus": case "7z":
                        // Senza la lettura viva si legge dal pezzo che si ha gia' in mano.
                        LettoreByte leggi = leggiFile;
                        // With no live reader, prese serves reads from the whole piece instead.
                        if (leggi == null && tutto != null)
                        {
                            leggi = (posizione, quanti) => prese(tutto, posizione, quanti);
                        }
                        if (leggi == null)
                        {
                            return NonSiSaDire();
                        }
                        EsitoIntegrita esito = ControlloIntegrita.Verifica(ext, lunghezza, leggi);
                        // Integro passes. Sconosciuto means "couldn't verify". Any other outcome,
                        // including a null result, counts as damaged.
                        if (esito != null && esito.Esito == IntegritaFile.Integro)
                        {
                            return null;
                        }
                        return esito != null && esito.Esito == IntegritaFile.Sconosciuto ? NonSiSaDire() : NonRegge();

                    case "mp3":
                        return strutturaMp3(testa);

                    case "db":
                        return sqlite(testa, lunghezza);

                    case "ppt": case "doc": case "xls":
                        return ole(testa, lunghezza);

                    case "rar":
                        return rar(testa);

                    case "flac":
                        return flac(testa);

                    case "txt":
                        // The whole piece is used if present. Otherwise the head is used, cut at
                        // the index from ControlloIntegrita.TaglioAlConfineUtf8 only when the file
                        // runs past the head. A head that is the whole file is checked as is.
                        return testoIntero(tutto ?? (testa != null && lunghezza > testa.Length ? testa[..ControlloIntegrita.TaglioAlConfineUtf8(testa)] : testa));

                    default:
                        // Un formato senza controllo interno non e' una bugia: e' onesto
                        // dirlo cosi', ed esce come recuperabile, mai buono.
                        return NonSiSaDire();
                }
            }
            catch (Exception e)
            {
                // This also catches ZipArchive rejecting an unreadable archive with an exception.
                // A truncated ZIP therefore ends up as "couldn't verify", not "damaged".
                Log.Info("recupero", "verifica per firma non riuscita (" + ext + "): " + e.Message);
                return NonSiSaDire();
            }
        }

        // ---------------------------------------------------- i controlli veri

        private static byte[] prese(byte[] tutto, long posizione, int quanti)
        {
            // Returns the slice starting at posizione, clamped to the array end. With a 100-byte
            // piece, position 90 and 16 bytes asked, it returns 10 bytes. Out of range gives an
            // empty array, which callers treat as a short read.
            if (posizione < 0 || posizione >= tutto.Length || quanti <= 0)
            {
                return Array.Empty<byte>();
            }
            int n = (int)Math.Min((long)quanti, tutto.Length - posizione);
            byte[] x = new byte[n];
            Array.Copy(tutto, posizione, x, 0, n);
            return x;
        }

        private static string NonSiSaDire()
        {
            return Loc.T("Ritrovato nello spazio libero, ma non è stato possibile verificare che si apra: potrebbe non essere integro.", "Found in free space, but it couldn't be verified that it opens: it may not be intact.");
        }
        private static string NonRegge()
        {
            return Loc.T("Il file è danneggiato: la sua struttura interna non regge.", "The file is damaged: its internal structure doesn't hold.");
        }

        /// <summary>PNG: gli otto byte di inizio, poi la chiusura IEND cercata nella coda (nella
        /// testa se la coda manca).</summary>
        private static string png(byte[] testa, byte[] coda)
        {
            byte[] firmaPng = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (testa == null || testa.Length < firmaPng.Length)
            {
                return NonRegge();
            }
            for (int i = 0; i < firmaPng.Length; i++)
            {
                if (testa[i] != firmaPng[i])
                {
                    return NonRegge();
                }
            }
            // The tail is used only when it has at least 8 bytes. A match of the four
            // closing-chunk bytes anywhere in it passes.
            byte[] dove = coda != null && coda.Length >= 8 ? coda : testa;
            for (int i = 0; i + 4 <= dove.Length; i++)
            {
                if (dove[i] == 0x49 && dove[i + 1] == 0x45 && dove[i + 2] == 0x4E && dove[i + 3] == 0x44)
                {
                    return null;
                }
            }
            return Loc.T("Il file è danneggiato: manca la chiusura, l'immagine è tagliata.", "The file is damaged: the closing marker is missing, the image is cut off.");
        }

        private static string taglieTif(byte[] testa, long lunghezza)
        {
            if (testa == null || testa.Length < 16)
            {
                return NonRegge();
            }
            bool piccolo;
            // II marks little-endian and MM big-endian; every later field is read in that order.
            if (testa[0] == 0x49 && testa[1] == 0x49)
            {
                piccolo = true;
            }
            else if (testa[0] == 0x4D && testa[1] == 0x4D)
            {
                piccolo = false;
            }
            else
            {
                return NonRegge();
            }
            // The magic number (42, or the ORF and RW2 variants) is read in the byte order that
            // the II or MM prefix declares.
            int numero = piccolo ? (testa[2] | (testa[3] << 8)) : ((testa[2] << 8) | testa[3]);
            if (numero != 42 && numero != 0x4F52 && numero != 0x5352 && numero != 0x55)
            {
                return NonRegge();
            }
            // The first directory offset is read as unsigned 32 bits. It must be at least 8, past
            // the header, and leave 2 bytes for the entry count. With a length of 1000, an offset
            // of 998 passes and 999 fails.
            long primaDirectory = piccolo
                ? (uint)(testa[4] | (testa[5] << 8) | (testa[6] << 16) | (testa[7] << 24))
                : (uint)((testa[4] << 24) | (testa[5] << 16) | (testa[6] << 8) | testa[7]);
            if (primaDirectory < 8 || primaDirectory + 2 > lunghezza)
            {
                return Loc.T("Il file è danneggiato: l'indice interno punta fuori dal file.", "The file is damaged: its internal index points outside the file.");
            }
            return null;
        }

        private static string bmp(byte[] testa, long lunghezza)
        {
            if (testa == null || testa.Length < 30)
            {
                return NonRegge();
            }
            if (testa[0] != 0x42 || testa[1] != 0x4D)
            {
                return NonRegge();
            }
            // The declared total size is read at offset 2 and the pixel-data offset at 10. A
            // declared size smaller than the recovered length is accepted.
            uint dichiarato = LettureVolume.U32(testa, 2);
            long puntamentoPixel = LettureVolume.U32(testa, 10);
            if ((long)dichiarato > lunghezza)
            {
                return Loc.T("Il file è danneggiato: dentro dichiara più byte di quelli rimasti.", "The file is damaged: inside it declares more bytes than are left.");
            }
            // 26 e' il minimo: 14 byte di intestazione del file piu' i 12 dell'intestazione
            // OS/2, la piu' piccola.
            if (puntamentoPixel < 26 || puntamentoPixel >= lunghezza)
            {
                return Loc.T("Il file è danneggiato: i punti dell'immagine non stanno dentro il file.", "The file is damaged: the image pixels don't fit inside the file.");
            }
            return null;
        }

        private static string pdf(byte[] testa, byte[] coda)
        {
            if (testa == null || testa.Length < 8)
            {
                return NonRegge();
            }
            // The head must be at least 8 bytes, but only the first 5 are compared here; the
            // object search below scans the whole head.
            if (Encoding.ASCII.GetString(testa, 0, 5) != "%PDF-")
            {
                return NonRegge();
            }
            // Nella testa deve esserci almeno un oggetto; la chiusura %%EOF si cerca nella coda,
            // o nella testa se la coda manca.
            if (Encoding.ASCII.GetString(testa).IndexOf(" obj", StringComparison.Ordinal) < 0)
            {
                return NonRegge();
            }
            // An empty tail falls back to the head, so a short file whose end lies in the head
            // still passes.
            string ultimi = coda != null && coda.Length > 0 ? Encoding.ASCII.GetString(coda) : Encoding.ASCII.GetString(testa);
            if (ultimi.IndexOf("%%EOF", StringComparison.Ordinal) < 0)
            {
                return Loc.T("Il file è danneggiato: manca la chiusura, il documento è tagliato.", "The file is damaged: the closing marker is missing, the document is cut off.");
            }
            return null;
        }

        /// <summary>
        /// docx/xlsx/pptx sono ZIP veri: si aprono con la libreria di .NET e devono avere
        /// almeno una voce.
        /// </summary>
        private static string zipInterno(byte[] tutto)
        {
            // In Read mode, ZipArchive reads the central directory while it is being built. A
            // missing or broken directory throws there, so the empty-entries check is reached only
            // for a readable archive.
            using (MemoryStream ms = new MemoryStream(tutto, false))
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                if (zip.Entries.Count == 0)
                {
                    return NonRegge();
                }
            }
            return null;
        }

        private static string contenitore(byte[] testa, byte[] coda, long lunghezza, LettoreByte leggiFile)
        {
            if (testa == null || testa.Length < 16)
            {
                return NonRegge();
            }
            // The first box must be ftyp, sized 12 to 1024 bytes and a multiple of 4.
            if (Encoding.ASCII.GetString(testa, 4, 4) != "ftyp")
            {
                return NonRegge();
            }
            long primaDimensione = Be32(testa, 0);
            if (primaDimensione < 12 || primaDimensione > 1024 || primaDimensione % 4 != 0)
            {
                return NonRegge();
            }
            bool moov = false, mdat = false;
            // Walks the top-level boxes in the head. Each box has a big-endian 32-bit size and a
            // 4-character name. A size of 1 means a 64-bit size follows, and a size of 0 stops the
            // walk. The walk also stops on a non-printable name or a box that runs past the file
            // end, and giri caps it at 4096 steps.
            long p = 0;
            int giri = 0;
            while (p + 8 <= testa.Length && p < lunghezza && giri++ < 4096)
            {
                long dim = Be32(testa, (int)p);
                string nome = Encoding.ASCII.GetString(testa, (int)p + 4, 4);
                if (!stampabile(nome))
                {
                    break;
                }
                if (dim == 1)
                {
                    if (p + 16 > testa.Length)
                    {
                        break;
                    }
                    dim = (long)Be64(testa, (int)p + 8);
                }
                if (dim < 8 || p + dim > lunghezza)
                {
                    break;
                }
                // HEIC keeps its index in a meta box instead of moov.
                if (nome == "moov" || nome == "meta")
                {
                    moov = true;
                }
                else if (nome == "mdat")
                {
                    mdat = true;
                }
                // The walk returns as soon as both an index box and mdat have been seen. Example:
                // ftyp of 32 bytes, moov of 5000 at 32, and mdat at 5032 all within a 64 KB head
                // gives null.
                if (moov && mdat)
                {
                    return null;
                }
                p += dim;
            }
            // When mdat was seen but no index box was found in the head, the tail is searched for
            // moov.
            if (!moov && mdat && contenitoreConBoxInCoda(coda, "moov", lunghezza))
            {
                moov = true;
            }
            // With moov seen and the next box starting past the head, as in a fast-start file,
            // the walk goes on through the live reader to find mdat.
            while (moov && !mdat && p + 8 > testa.Length && p + 8 <= lunghezza && giri++ < 4096)
            {
                // Each step reads 16 bytes at p so a 64-bit size fits. A missing reader or a short
                // read gives "couldn't verify" instead of "damaged".
                byte[] box = leggiFile?.Invoke(p, 16);
                if (box == null || box.Length < 8)
                {
                    return NonSiSaDire();
                }
                long dim = Be32(box, 0);
                if (dim == 1 && box.Length == 16)
                {
                    dim = (long)Be64(box, 8);
                }
                if (dim < 8 || p + dim > lunghezza)
                {
                    break;
                }
                // mdat is set for the box just read; the loop ends once it is true.
                mdat = Encoding.ASCII.GetString(box, 4, 4) == "mdat";
                p += dim;
            }
            // Any other mix of found boxes counts as damaged.
            if (!(moov && mdat))
            {
                return NonRegge();
            }
            return null;
        }

        /// <summary>Mp4 con mdat in testa e moov in fondo: il box cercato si trova nella coda
        /// e la misura scritta davanti al suo nome deve stare dentro il file.</summary>
        private static bool contenitoreConBoxInCoda(byte[] coda, string tipo, long lunghezza)
        {
            if (coda == null || coda.Length < 16)
            {
                return false;
            }
            byte[] cercato = Encoding.ASCII.GetBytes(tipo);
            // i starts at 4 so the four size bytes before the name exist. Any match whose size is
            // 8 to lunghezza counts, wherever it sits in the tail.
            for (int i = 4; i + 4 <= coda.Length; i++)
            {
                bool combacia = true;
                for (int k = 0; k < 4 && combacia; k++)
                {
                    if (coda[i + k] != cercato[k]) combacia = false;
                }
                if (!combacia)
                {
                    continue;
                }
                // La misura e' nei quattro byte PRIMA del titolo: se torna, il box c'e'.
                long dim = Be32(coda, i - 4);
                if (dim >= 8 && dim <= lunghezza)
                {
                    return true;
                }
            }
            return false;
        }

        private static string matroska(byte[] testa)
        {
            if (testa == null || testa.Length < 64)
            {
                return NonRegge();
            }
            // Four fixed start bytes come first. Then the doc-type text "matroska" or "webm" must
            // appear in the first 4096 bytes, then a second fixed four-byte sequence anywhere in
            // the head.
            if (testa[0] != 0x1A || testa[1] != 0x45 || testa[2] != 0xDF || testa[3] != 0xA3)
            {
                return NonRegge();
            }
            string primi = Encoding.ASCII.GetString(testa, 0, Math.Min(testa.Length, 4096));
            if (primi.IndexOf("matroska", StringComparison.Ordinal) < 0 &&
                primi.IndexOf("webm", StringComparison.Ordinal) < 0)
            {
                return NonRegge();
            }
            for (int i = 0; i + 4 <= testa.Length; i++)
            {
                if (testa[i] == 0x18 && testa[i + 1] == 0x53 && testa[i + 2] == 0x80 && testa[i + 3] == 0x67)
                {
                    return null;
                }
            }
            return NonRegge();
        }

        private static string struttura(byte[] testa, long lunghezza)
        {
            if (testa == null || testa.Length < 12)
            {
                return NonRegge();
            }
            if (Encoding.ASCII.GetString(testa, 0, 4) != "RIFF")
            {
                return NonRegge();
            }
            string tipo = Encoding.ASCII.GetString(testa, 8, 4);
            if (tipo != "WAVE" && tipo != "AVI " && !string.Equals(tipo, "WEBP", StringComparison.Ordinal))
            {
                return NonRegge();
            }
            // The RIFF size counts everything after the first 8 bytes, hence the +8. A declared
            // 1000 needs a length of at least 1008; extra trailing bytes are accepted.
            uint dichiarato = LettureVolume.U32(testa, 4);
            if ((long)dichiarato + 8 > lunghezza)
            {
                return Loc.T("Il file è danneggiato: dentro dichiara più byte di quelli rimasti.", "The file is damaged: inside it declares more bytes than are left.");
            }
            return null;
        }

        /// <summary>
        /// Un MP3 con l'intestazione ID3 non basta a dichiararlo intero: dopo l'intestazione,
        /// dentro la testa, deve esserci un fotogramma audio con un'intestazione plausibile.
        /// Se il corpo cade fuori dalla testa, non si sa dire.
        /// </summary>
        private static string strutturaMp3(byte[] testa)
        {
            if (testa == null || testa.Length < 10)
            {
                return NonRegge();
            }
            if (Encoding.ASCII.GetString(testa, 0, 3) != "ID3")
            {
                return NonRegge();
            }
            // The ID3 size packs 7 bits per byte. Bytes 00 00 02 01 give 2*128+1 = 257, so the
            // audio starts at offset 267.
            int misura = ((testa[6] & 0x7F) << 21) | ((testa[7] & 0x7F) << 14) |
                         ((testa[8] & 0x7F) << 7) | (testa[9] & 0x7F);
            int inizio = 10 + misura;
            if (inizio < 0 || inizio + 4 > testa.Length)
            {
                return NonSiSaDire();
            }
            // Scans up to 8192 bytes after the tag for a frame sync: FF followed by a byte with
            // its top three bits set. The frame must have a non-reserved version and layer, a
            // bitrate index other than 0 and 15, and a non-reserved sample rate.
            for (int i = inizio; i + 4 <= Math.Min(testa.Length, inizio + 8192); i++)
            {
                if (testa[i] == 0xFF && (testa[i + 1] & 0xE0) == 0xE0)
                {
                    int versione = (testa[i + 1] >> 3) & 0x03;
                    int livello  = (testa[i + 1] >> 1) & 0x03;
                    int tipo     = (testa[i + 2] >> 4) & 0x0F;
                    int ritmo    = (testa[i + 2] >> 2) & 0x03;
                    if (versione != 0x01 && livello != 0x00 && tipo != 0x0F && tipo != 0x00 && ritmo != 0x03)
                    {
                        return null;
                    }
                }
            }
            return NonRegge();
        }

        private static string sqlite(byte[] testa, long lunghezza)
        {
            if (testa == null || testa.Length < 20)
            {
                return NonRegge();
            }
            if (Encoding.ASCII.GetString(testa, 0, 15) != "SQLite format 3")
            {
                return NonRegge();
            }
            // The page size is big-endian at offset 16, and the stored value 1 means 65536. The
            // power-of-two test (pagina & (pagina - 1)) == 0 rejects values such as 1000.
            int pagina = (testa[16] << 8) | testa[17];
            if (pagina == 1)
            {
                pagina = 65536;
            }
            if (pagina < 512 || (pagina & (pagina - 1)) != 0)
            {
                return NonRegge();
            }
            // The length must be whole pages: with 4096-byte pages, 12,288 passes and 12,300
            // fails.
            if (lunghezza % pagina != 0)
            {
                return Loc.T("Il file è danneggiato: le pagine interne non tornano.", "The file is damaged: the internal pages don't add up.");
            }
            return null;
        }

        private static string ole(byte[] testa, long lunghezza)
        {
            if (testa == null || testa.Length < 32)
            {
                return NonRegge();
            }
            byte[] firma = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
            for (int i = 0; i < firma.Length; i++)
            {
                if (testa[i] != firma[i])
                {
                    return NonRegge();
                }
            }
            // The sector shift is read little-endian at offset 30: 9 gives 512-byte sectors and 12
            // gives 4096-byte ones. The length must be a whole number of sectors.
            int esponente = testa[30] | (testa[31] << 8);
            if (esponente != 9 && esponente != 12)
            {
                return NonRegge();
            }
            int settore = 1 << esponente;
            if (lunghezza % settore != 0)
            {
                return Loc.T("Il file è danneggiato: i settori interni non tornano.", "The file is damaged: the internal sectors don't add up.");
            }
            return null;
        }

        private static string rar(byte[] testa)
        {
            if (testa == null || testa.Length < 8)
            {
                return NonRegge();
            }
            // Six fixed bytes come first. After them, byte 6 must be 00, or it must be 01 with
            // byte 7 equal to 00.
            if (testa[0] != 0x52 || testa[1] != 0x61 || testa[2] != 0x72 || testa[3] != 0x21)
            {
                return NonRegge();
            }
            if (testa[4] != 0x1A || testa[5] != 0x07)
            {
                return NonRegge();
            }
            if (testa[6] != 0x00 && (testa[6] != 0x01 || testa[7] != 0x00))
            {
                return NonRegge();
            }
            return null;
        }

        private static string flac(byte[] testa)
        {
            if (testa == null || testa.Length < 8)
            {
                return NonRegge();
            }
            if (Encoding.ASCII.GetString(testa, 0, 4) != "fLaC")
            {
                return NonRegge();
            }
            // The first metadata block header follows the four-byte marker. Its type, in the low 7
            // bits, must be 0, and its 24-bit length must be 34.
            int tipo = testa[4] & 0x7F;
            int dimensione = (testa[5] << 16) | (testa[6] << 8) | testa[7];
            if (tipo != 0 || dimensione != 34)
            {
                return NonRegge();
            }
            return null;
        }

        /// <summary>
        /// Il testo non ha intestazione: l'unica prova e' di contenuto, cioe' che tutto il pezzo
        /// sia UTF-8 valido.
        /// </summary>
        private static string testoIntero(byte[] dati)
        {
            if (dati == null || dati.Length < 3)
            {
                return NonRegge();
            }
            try
            {
                // throwOnInvalidBytes set to true makes any invalid sequence throw
                // DecoderFallbackException instead of being replaced. A leading byte-order mark is
                // skipped.
                UTF8Encoding utf8 = new UTF8Encoding(false, true);
                int inizio = dati[0] == 0xEF && dati[1] == 0xBB && dati[2] == 0xBF ? 3 : 0;
                utf8.GetString(dati, inizio, dati.Length - inizio);
                return null;
            }
            catch (System.Text.DecoderFallbackException)
            {
                return NonRegge();
            }
        }

        private static bool stampabile(string nome)
        {
            // A box name must be exactly four letters, digits, spaces, dots, dashes or
            // underscores; anything else ends the box walk in contenitore.
            if (string.IsNullOrEmpty(nome) || nome.Length != 4)
            {
                return false;
            }
            foreach (char c in nome)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                      c == ' ' || c == '.' || c == '-' || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The result is a long, so sizes of 0x80000000 and above stay positive.
        /// </summary>
        private static long Be32(byte[] d, int i)
        {
            return ((long)d[i] << 24) | ((long)d[i + 1] << 16) | ((long)d[i + 2] << 8) | d[i + 3];
        }
        private static ulong Be64(byte[] d, int i)
        {
            ulong v = 0;
            for (int k = 0; k < 8; k++)
            {
                v = (v << 8) | d[i + k];
            }
            return v;
        }
    }
}
