using System;
using System.Collections.Generic;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero
{
    /// <summary>
    /// Che tipo di file è un recuperato, dalla sua estensione. Serve sia a
    /// mostrartelo scritto per esteso ("Immagine JPEG" e non "jpg"), sia a
    /// farti cercare per tipo invece che per estensione.
    /// </summary>
    public static class TipiFile
    {
        public const string Immagini = "Immagini";
        public const string Documenti = "Documenti";
        public const string Video = "Video";
        public const string Audio = "Audio";
        public const string Archivi = "Archivi";
        public const string Altro = "Altro";

        /// <summary>
        /// L'estensione in minuscolo, senza il punto. Senza estensione, stringa vuota.
        /// </summary>
        public static string Estensione(string nomeFile)
        {
            // Null, empty or blank names give an empty extension rather than an exception, so
            // every caller can test Length == 0.
            if (string.IsNullOrWhiteSpace(nomeFile)) return "";
            string ext;
            // Path.GetExtension can throw on some malformed paths, and a recovered name can hold
            // anything; any failure counts as "no extension".
            try
            {
                ext = Path.GetExtension(nomeFile);
            }
            catch
            {
                return "";
            }
            if (string.IsNullOrEmpty(ext)) return "";
            // The result has no leading dot and is lower-case in invariant culture, so ".JPG" and
            // "jpg" both give "jpg", which the switch in Formato relies on.
            return ext.TrimStart('.').ToLowerInvariant();
        }

        /// <summary>
        /// Il tipo di un recuperato, preferendo quello riconosciuto dal contenuto
        /// quando il nome non ha estensione.
        /// </summary>
        public static string Formato(FileRecuperabile file)
        {
            // A null file is handled like a null name, so it still gets the "no extension"
            // description.
            if (file == null) return Formato((string)null);
            // The extension found from the content is used only when the name itself has none and
            // the content check has marked it. Otherwise the name wins, even when the stored
            // extension is set.
            if (Estensione(file.Nome).Length == 0 && file.TipoDalContenuto && !string.IsNullOrEmpty(file.Estensione))
                return Formato("x." + file.Estensione);
            return Formato(file.Nome);
        }

        /// <summary>
        /// Il tipo di file per esteso, tenendo conto anche di quelli di cui non c'è
        /// nome: da tre lettere oscure a una descrizione che si capisce.
        /// </summary>
        public static string Formato(string nomeFile)
        {
            // Estensione already lower-cases, so every case label below must be lower-case or it
            // will never match.
            string ext = Estensione(nomeFile);
            if (ext.Length == 0) return Loc.T("File senza estensione", "File with no extension");

            // This list and Mappa are kept separately. An extension can have a category but no
            // wording here (svg, csv, m4a, iso) and falls to the generic text at the end.
            switch (ext)
            {
                case "jpg":
                case "jpeg":
                    return Loc.T("Immagine JPEG", "JPEG image");
                case "png":
                    return Loc.T("Immagine PNG", "PNG image");
                case "gif":
                    return Loc.T("Immagine GIF", "GIF image");
                case "bmp":
                    return Loc.T("Immagine BMP", "BMP image");
                case "webp":
                    return Loc.T("Immagine WebP", "WebP image");
                case "heic":
                    return Loc.T("Immagine HEIC", "HEIC image");
                case "tif":
                case "tiff":
                    return Loc.T("Immagine TIFF", "TIFF image");
                case "dng":
                case "nef":
                case "cr2":
                case "arw":
                    return Loc.T("Foto RAW della fotocamera", "Camera RAW photo");
                case "pdf":
                    return Loc.T("Documento PDF", "PDF document");
                case "doc":
                case "docx":
                    return Loc.T("Documento Word", "Word document");
                case "xls":
                case "xlsx":
                    return Loc.T("Foglio Excel", "Excel spreadsheet");
                case "ppt":
                case "pptx":
                    return Loc.T("Presentazione PowerPoint", "PowerPoint presentation");
                case "txt":
                    return Loc.T("Testo semplice", "Plain text");
                case "rtf":
                    return Loc.T("Documento RTF", "RTF document");
                case "mp4":
                    return Loc.T("Video MP4", "MP4 video");
                case "mov":
                    return Loc.T("Video QuickTime", "QuickTime video");
                case "avi":
                    return Loc.T("Video AVI", "AVI video");
                case "mkv":
                    return Loc.T("Video MKV", "MKV video");
                case "mp3":
                    return Loc.T("Musica MP3", "MP3 audio");
                case "wav":
                    return Loc.T("Audio WAV", "WAV audio");
                case "flac":
                    return Loc.T("Audio FLAC", "FLAC audio");
                case "zip":
                    return Loc.T("Archivio ZIP", "ZIP archive");
                case "rar":
                    return Loc.T("Archivio RAR", "RAR archive");
                case "7z":
                    return Loc.T("Archivio 7-Zip", "7-Zip archive");
                case "cab":
                    return Loc.T("Archivio CAB", "CAB archive");
                case "gz":
                    return Loc.T("Archivio GZIP", "GZIP archive");
                case "ogg":
                case "oga":
                    return Loc.T("Audio OGG", "OGG audio");
                case "ogv":
                    return Loc.T("Video OGG", "OGG video");
                case "opus":
                    return Loc.T("Audio Opus", "Opus audio");
                case "wma":
                    return Loc.T("Audio WMA", "WMA audio");
                case "wmv":
                    return Loc.T("Video WMV", "WMV video");
                case "htm":
                case "html":
                    return Loc.T("Pagina web", "Web page");
                case "xml":
                    return Loc.T("Documento XML", "XML document");
                case "exe":
                    return Loc.T("Programma", "Program");
                case "dll":
                    return Loc.T("Libreria di un programma", "Program library");
            }
            // Any extension not listed is shown upper-case in the generic form, for example "abc"
            // becomes "File ABC" or "ABC file".
            return Loc.T("File {0}", "{0} file", ext.ToUpperInvariant());
        }

        /// <summary>
        /// In quale cartella finisce un file con quel nome. Si guarda l'estensione
        /// ma non il resto, come dal tipo in parole.
        /// </summary>
        public static string Categoria(string nomeFile)
        {
            // Only the final extension counts, so "archive.tar.gz" gives category "gz" and not
            // "tar".
            string ext = Estensione(nomeFile);
            if (ext.Length == 0) return Altro;
            // The dictionary ignores case, but Estensione already lower-cases, so that is only a
            // second safeguard.
            if (Mappa.TryGetValue(ext, out string cat)) return cat;
            return Altro;
        }

        /// <summary>
        /// Mappa is built once per process and only read. Adding an extension here without a case
        /// in Formato still gives it a category and the generic wording.
        /// </summary>
        private static readonly Dictionary<string, string> Mappa =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Immagini, compresi i raw delle fotocamere
                { "jpg", Immagini }, { "jpeg", Immagini }, { "png", Immagini },
                { "gif", Immagini }, { "bmp", Immagini }, { "tif", Immagini },
                { "tiff", Immagini }, { "heic", Immagini }, { "webp", Immagini },
                { "raw", Immagini }, { "cr2", Immagini }, { "nef", Immagini },
                { "arw", Immagini }, { "dng", Immagini }, { "svg", Immagini },
                { "ico", Immagini },

                // Testi e documenti d'ufficio
                { "pdf", Documenti }, { "doc", Documenti }, { "docx", Documenti },
                { "xls", Documenti }, { "xlsx", Documenti }, { "ppt", Documenti },
                { "pptx", Documenti }, { "odt", Documenti }, { "ods", Documenti },
                { "odp", Documenti }, { "rtf", Documenti }, { "txt", Documenti },
                { "csv", Documenti }, { "xml", Documenti }, { "json", Documenti },
                { "md", Documenti }, { "log", Documenti }, { "eml", Documenti },
                { "msg", Documenti }, { "pst", Documenti }, { "html", Documenti },
                { "htm", Documenti },

                { "mp4", Video }, { "mov", Video }, { "avi", Video },
                { "mkv", Video }, { "wmv", Video }, { "m4v", Video },
                { "mpg", Video }, { "mpeg", Video }, { "3gp", Video },
                { "flv", Video }, { "webm", Video }, { "ogv", Video },

                { "mp3", Audio }, { "wav", Audio }, { "flac", Audio },
                { "m4a", Audio }, { "aac", Audio }, { "wma", Audio },
                { "ogg", Audio }, { "opus", Audio }, { "oga", Audio },

                { "zip", Archivi }, { "rar", Archivi }, { "7z", Archivi },
                { "tar", Archivi }, { "gz", Archivi }, { "iso", Archivi },
                { "cab", Archivi },
            };
    }

    /// <summary>
    /// Riconosce il tipo di un file dal suo contenuto, per quelli che del nome non
    /// sanno nulla.
    /// </summary>
    public static class TipoDalContenuto
    {
        /// <summary>
        /// Only this many leading bytes are read for recognition. Text, PE and gzip checks look at
        /// this window alone, never at the rest of the file.
        /// </summary>
        public const int ByteTesta = 4096;

        /// <summary>
        /// L'estensione, o stringa vuota se non riconosce niente.
        /// </summary>
        public static string Riconosci(Firme.LettoreByte leggi, long lunghezza)
        {
            // A missing reader or a file of zero or negative length cannot be recognised, and the
            // empty string means "unknown" to callers.
            if (leggi == null || lunghezza <= 0) return "";

            byte[] testa;
            // The read is capped at the file length, so a 100-byte file asks for 100 bytes and not
            // 4096. The cast to int is safe because the minimum is at most ByteTesta.
            try { testa = leggi(0, (int)Math.Min(ByteTesta, lunghezza)); }
            catch { return ""; }
            // Fewer than two bytes fit no signature or text rule here.
            if (testa == null || testa.Length < 2) return "";
            // A head of all zeros, as left on wiped space, would otherwise pass as plain text
            // because the later checks reject only non-zero control bytes in certain positions;
            // here it is treated as unknown instead.
            if (TuttiZeri(testa)) return "";

            // Prima le firme per offset fisso, così un OLE riconosciuto diventa doc e
            // xls a seconda di cosa contiene.
            foreach (var firma in Firme.CatalogoFirme.Tutte)
            {
                // Catalogue entries without a start pattern or an end finder cannot confirm a file
                // from offset zero, so they are skipped and not treated as matches.
                if (firma.Inizio == null || firma.Inizio.Length == 0) continue;
                if (firma.Fine == null) continue;
                if (!Firme.CatalogoFirme.Uguale(testa, firma.SpostamentoFirma, firma.Inizio)) continue;
                Firme.EsitoFirma fine;
                // A failing end finder rules out only this entry; the loop goes on with the next
                // one.
                try { fine = firma.Fine(leggi, 0, lunghezza); }
                catch { continue; }
                // A signature match alone is not enough: the end finder must give a positive
                // length that fits inside the file.
                if (fine == null || fine.Lunghezza <= 0 || fine.Lunghezza > lunghezza) continue;

                // The end finder may name a more precise extension than the catalogue entry; if
                // not, the entry's own extension is used.
                string ext = string.IsNullOrEmpty(fine.Estensione) ? firma.Estensione : fine.Estensione;
                // Any match reported as "doc" is narrowed by reading the compound-file directory.
                // If that gives nothing, the entry is dropped instead of guessing Word.
                if (string.Equals(ext, "doc", StringComparison.Ordinal))
                {
                    string precisa = TipoOfficeVecchio(leggi, testa, lunghezza);
                    if (precisa.Length == 0) continue;
                    ext = precisa;
                }
                // Un tipo che il controllo d'integrità dichiara illeggibile, o che non si
                // riesce a controllare, non si prende.
                try
                {
                    // The integrity check runs on the whole recovered length, not only on the head
                    // already read.
                    var integrita = Integrita.ControlloIntegrita.Verifica(ext, lunghezza, leggi);
                    if (integrita != null && integrita.Esito == IntegritaFile.Illeggibile)
                        continue;
                }
                catch { continue; }
                // The first catalogue entry that passes every check wins, so the catalogue order
                // decides between overlapping signatures.
                return ext;
            }

            // gzip header: magic 1F 8B, method 08, and the top three flag bits must be zero
            // because the format reserves them. This is checked only when no catalogue entry
            // matched.
            if (testa.Length >= 4 && testa[0] == 0x1F && testa[1] == 0x8B && testa[2] == 0x08 && (testa[3] & 0xE0) == 0)
                return "gz";

            // Executables are checked before text, because an MZ head is made of bytes the text
            // check could also accept.
            string exe = Programma(testa);
            if (exe.Length > 0) return exe;

            // Text comes last as the broadest guess, so it never hides a binary format recognised
            // above.
            string testo = Testo(testa, lunghezza);
            if (testo.Length > 0) return testo;

            return "";
        }

        /// <summary>
        /// Aggiunge al file l'estensione dedotta dal contenuto, se il nome non ce l'ha.
        /// Non tocca niente quando il nome ce l'ha, quando il tipo c'è già, e quando
        /// non si sa cosa ci sia dentro.
        /// </summary>
        public static void Applica(FileRecuperabile voce, ILettoreVolume lettore)
        {
            // Folders, and entries already typed from content, are left alone; this also makes
            // repeated calls do nothing.
            if (voce == null || voce.Cartella || voce.TipoDalContenuto) return;
            // I ritrovati per firma e i contenuti non interpretabili non passano da qui.
            if (voce.Origine == OrigineRitrovamento.Firma || voce.ContenutoNonInterpretabile) return;
            // The content type is added only when both the name and the stored extension are
            // empty.
            if (TipiFile.Estensione(voce.Nome).Length > 0 || !string.IsNullOrEmpty(voce.Estensione)) return;
            if (voce.Dimensione <= 0) return;

            // The reader and the length come together: resident bytes give their own length, data
            // runs give the entry's size.
            Firme.LettoreByte leggi = ComeSiLegge(voce, lettore, out long lunghezza);
            if (leggi == null) return;

            string ext;
            try { ext = Riconosci(leggi, lunghezza); }
            catch { return; }
            if (string.IsNullOrEmpty(ext)) return;

            voce.Estensione = ext;
            // The category is worked out through the same dummy-name path as Formato, so both stay
            // consistent for the same extension.
            voce.Categoria = TipiFile.Categoria("x." + ext);
            voce.TipoDalContenuto = true;
            string nota = Loc.T("Il nome non ha estensione: dal contenuto è {0}. Recuperandolo, al nome viene aggiunta l’estensione giusta (.{1}).",
                "The name has no extension: from its content it is {0}. When recovered, the right extension (.{1}) is added to the name.",
                TipiFile.Formato("x." + ext), ext);
            // The note is appended to any existing note, separated by a space, never written over
            // it.
            voce.Nota = string.IsNullOrEmpty(voce.Nota) ? nota : voce.Nota + " " + nota;
        }

        /// <summary>
        /// Dove leggere un file per vederne il contenuto: il contenuto residente se c'è,
        /// altrimenti i suoi tratti sul volume, purché il primo tratto con dati non manchi.
        /// </summary>
        private static Firme.LettoreByte ComeSiLegge(FileRecuperabile voce, ILettoreVolume lettore, out long lunghezza)
        {
            lunghezza = 0;
            // Resident content is preferred because it is already in memory and needs no volume
            // reader.
            if (voce.ContenutoResidente != null && voce.ContenutoResidente.Length > 0)
            {
                byte[] dentro = voce.ContenutoResidente;
                lunghezza = dentro.Length;
                // The reader returns a copy of the slice, clipped to the array: at position 90 of
                // 100 bytes asking for 50 it returns 10. Out-of-range requests give an empty array
                // instead of throwing.
                return (posizione, quanti) =>
                {
                    if (posizione < 0 || posizione >= dentro.Length || quanti <= 0) return Array.Empty<byte>();
                    int n = (int)Math.Min(quanti, dentro.Length - posizione);
                    byte[] fetta = new byte[n];
                    Array.Copy(dentro, posizione, fetta, 0, n);
                    return fetta;
                };
            }

            // Without resident content, both a volume reader and at least one data run are needed.
            if (lettore == null || voce.Tratti == null || voce.Tratti.Count == 0) return null;
            TrattoDati tratto = null;
            // Zero-length runs are skipped; only the first run holding data decides whether the
            // head can be read.
            foreach (TrattoDati t in voce.Tratti)
            {
                if (t.Lunghezza > 0) { tratto = t; break; }
            }
            // If that first run is marked missing, the head cannot be read, so no guess is made
            // from whatever lies there.
            if (tratto == null || tratto.Mancante) return null;

            lunghezza = voce.Dimensione;
            return (posizione, quanti) => ProvaDelContenuto.LeggiDalFile(voce, lettore, posizione, quanti);
        }

        private static bool TuttiZeri(byte[] dati)
        {
            foreach (byte b in dati) if (b != 0) return false;
            return true;
        }

        /// <summary>
        /// "exe" se c'è una testa PE, "dll" se è una libreria, "" se no.
        /// </summary>
        private static string Programma(byte[] testa)
        {
            // 64 bytes is the DOS header size; the offset of the PE header sits at byte 60.
            if (testa.Length < 64 || testa[0] != (byte)'M' || testa[1] != (byte)'Z') return "";
            long e_lfanew = LettureVolume.U32(testa, 60);
            // The PE header and its 20-byte file header must both lie inside the head window
            // (offset plus 24). An offset pointing back into the DOS header is rejected.
            if (e_lfanew < 64 || e_lfanew + 24 > testa.Length) return "";
            // "PE\0\0"
            if (testa[e_lfanew] != (byte)'P' || testa[e_lfanew + 1] != (byte)'E' ||
                testa[e_lfanew + 2] != 0 || testa[e_lfanew + 3] != 0) return "";
            // Characteristics sit 22 bytes past the PE signature, that is 4 for the signature plus
            // 18 into the file header; the 0x2000 bit marks a DLL in the PE format.
            int caratteristiche = LettureVolume.U16(testa, (int)e_lfanew + 22);
            if ((caratteristiche & 0x2000) == 0) return "exe";
            return "dll";
        }

        /// <summary>
        /// Dice di che tipo è un file OLE dai nomi delle voci della sua directory.
        /// </summary>
        private static string TipoOfficeVecchio(Firme.LettoreByte leggi, byte[] testa, long lunghezza)
        {
            // The header fields read below go up to byte 52.
            if (testa.Length < 52) return "";
            int esponenteSettore = LettureVolume.U16(testa, 30);
            // The sector size is 2 raised to this value; 7 to 16 gives sizes from 128 bytes to 64
            // KB, and other values are taken as not compound files.
            if (esponenteSettore < 7 || esponenteSettore > 16) return "";
            long dimensioneSettore = 1L << esponenteSettore;
            // Sector numbers start after the header, which fills sector 0, hence the +1. With
            // 512-byte sectors and directory sector 1, the offset is 1024.
            long offsetDirectory = (LettureVolume.U32(testa, 48) + 1L) * dimensioneSettore;
            if (offsetDirectory <= 0 || offsetDirectory >= lunghezza) return "";
            byte[] tabella;
            // At most 8 KB of directory is read, which is why a type whose entry lies further down
            // is not found.
            try { tabella = leggi(offsetDirectory, (int)Math.Min(8192, lunghezza - offsetDirectory)); }
            catch { return ""; }
            // 128 bytes is one directory entry; anything shorter cannot hold a name.
            if (tabella == null || tabella.Length < 128) return "";

            // Directory names are UTF-16LE. An odd trailing byte is dropped so decoding stays
            // aligned.
            string nomi = System.Text.Encoding.Unicode.GetString(tabella, 0, tabella.Length - tabella.Length % 2);
            // The order matters: the first stream name found decides, so a file holding several of
            // them counts as Word.
            if (nomi.IndexOf("WordDocument", StringComparison.Ordinal) >= 0) return "doc";
            if (nomi.IndexOf("Workbook", StringComparison.Ordinal) >= 0) return "xls";
            if (nomi.IndexOf("PowerPoint Document", StringComparison.Ordinal) >= 0) return "ppt";
            if (nomi.IndexOf("__substg1.0_", StringComparison.Ordinal) >= 0) return "msg";
            return "";
        }

        /// <summary>
        /// Testo semplice, RTF, XML o HTML, se i primi byte sono testo valido. Un file
        /// letto solo in parte può finire a metà di un carattere.
        /// </summary>
        private static string Testo(byte[] testa, long lunghezza)
        {
            // Fewer than 8 bytes are too little to call text.
            if (testa.Length < 8) return "";

            // UTF-16, col suo byte order mark.
            if ((testa[0] == 0xFF && testa[1] == 0xFE) || (testa[0] == 0xFE && testa[1] == 0xFF))
                return TestoADueByte(testa) ? "txt" : "";

            // UTF-8, saltando il byte order mark se c'è.
            int da = testa.Length >= 3 && testa[0] == 0xEF && testa[1] == 0xBB && testa[2] == 0xBF ? 3 : 0;

            // If the head is shorter than the file, it may stop in the middle of a multi-byte
            // character, and that is then accepted.
            bool tagliato = testa.Length < lunghezza;
            if (!TestoUtf8(testa, da, tagliato)) return "";

            // Only the first 256 bytes after the byte order mark, with leading whitespace removed,
            // are used to tell RTF, XML and HTML apart. The RTF check is case-sensitive; the
            // others are not.
            string inizio = System.Text.Encoding.UTF8.GetString(testa, da, Math.Min(testa.Length - da, 256)).TrimStart();
            if (inizio.StartsWith("{\\rtf", StringComparison.Ordinal)) return "rtf";
            if (inizio.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)) return "xml";
            if (inizio.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase) ||
                inizio.StartsWith("<html", StringComparison.OrdinalIgnoreCase)) return "html";
            return "txt";
        }

        /// <summary>
        /// Sì se dopo il byte order mark ci sono almeno quattro caratteri UTF-16, tutti
        /// stampabili o di spaziatura.
        /// </summary>
        private static bool TestoADueByte(byte[] testa)
        {
            bool little = testa[0] == 0xFF;
            int caratteri = 0;
            // Counting starts after the two-byte mark; an odd final byte is ignored.
            for (int i = 2; i + 1 < testa.Length; i += 2)
            {
                int u = little ? testa[i] | (testa[i + 1] << 8) : (testa[i] << 8) | testa[i + 1];
                caratteri++;
                // Control characters other than tab, LF and CR are rejected, and so is any value
                // from the surrogate range upward, so text using surrogate pairs or characters at
                // U+E000 and above fails.
                bool ok = u == 0x09 || u == 0x0A || u == 0x0D || (u >= 0x20 && u < 0xD800);
                if (!ok) return false;
            }
            // The mark followed by fewer than four characters is not enough to call it text.
            return caratteri >= 4;
        }

        /// <summary>
        /// Sì se i byte sono UTF-8 valido senza caratteri di controllo. Una sequenza
        /// interrotta in fondo va bene solo se il file è stato letto in parte.
        /// </summary>
        private static bool TestoUtf8(byte[] testa, int da, bool tagliato)
        {
            int resto = 0;
            for (int i = da; i < testa.Length; i++)
            {
                byte b = testa[i];
                // Inside a multi-byte sequence every byte must be a continuation byte (10xxxxxx).
                if (resto > 0)
                {
                    if ((b & 0xC0) != 0x80) return false;
                    resto--;
                    continue;
                }
                // Tab, LF, CR and form feed are the only control bytes allowed.
                if (b == 0x09 || b == 0x0A || b == 0x0D || b == 0x0C) continue;
                if (b < 0x20 || b > 0x7E)
                {
                    // Lead bytes C0, C1 and F5 to FF are never valid in UTF-8. DEL (7F) is also
                    // rejected here as a control byte.
                    if (b >= 0xC2 && b <= 0xDF) resto = 1;
                    else if (b >= 0xE0 && b <= 0xEF) resto = 2;
                    else if (b >= 0xF0 && b <= 0xF4) resto = 3;
                    else return false;
                }
            }
            // A sequence left open at the end is accepted only for a truncated head. The
            // non-short-circuit | gives the same result as || here.
            return resto == 0 | tagliato;
        }
    }
}
