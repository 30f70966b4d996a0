using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero.Firme;

/// <summary>
/// Il catalogo delle firme dei tipi di file da cercare. Per ognuno: come inizia, e come si capisce dove finisce.
/// Lavora tutto in memoria: prende dei pezzi di byte e risponde, non apre e non scrive niente.
/// </summary>
public static class CatalogoFirme
{
    private static readonly List<FirmaFile> _tutte = Costruisci();

    /// <summary>Tutte le firme del catalogo.</summary>
    public static IList<FirmaFile> Tutte => _tutte;

    // ==================================================================== costruzione

    private static List<FirmaFile> Costruisci()
    {
        var l = new List<FirmaFile>();

        l.Add(new FirmaFile
        {
            Nome = "JPEG", Estensione = "jpg", AncheFuoriSettore = true,
            Inizio = [0xFF, 0xD8, 0xFF],
            MassimoByte = 64L * 1024 * 1024,
            Fine = FineJpeg
        });

        l.Add(new FirmaFile
        {
            Nome = "PNG", Estensione = "png",
            Inizio = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A],
            MassimoByte = 128L * 1024 * 1024,
            Fine = FinePng
        });

        l.Add(new FirmaFile
        {
            Nome = "GIF", Estensione = "gif",
            Inizio = Testo("GIF8"),
            MassimoByte = 64L * 1024 * 1024,
            Fine = FineGif
        });

        l.Add(new FirmaFile
        {
            Nome = "PDF", Estensione = "pdf",
            Inizio = Testo("%PDF-"),
            MassimoByte = 256L * 1024 * 1024,
            Fine = FinePdf
        });

        l.Add(new FirmaFile
        {
            Nome = "ZIP e Office", Estensione = "zip",
            Inizio = [0x50, 0x4B, 0x03, 0x04],
            MassimoByte = 512L * 1024 * 1024,
            Fine = FineZip
        });

        l.Add(new FirmaFile
        {
            Nome = "MP4, MOV e HEIC", Estensione = "mp4",
            Inizio = Testo("ftyp"), SpostamentoFirma = 4,
            MassimoByte = 8L * 1024 * 1024 * 1024,
            Fine = FineBoxIso
        });

        l.Add(new FirmaFile
        {
            Nome = "RIFF (WAV e AVI)", Estensione = "wav",
            Inizio = Testo("RIFF"),
            MassimoByte = 4L * 1024 * 1024 * 1024,
            Fine = FineRiff
        });

        l.Add(new FirmaFile
        {
            Nome = "SQLite", Estensione = "db",
            Inizio = Testo("SQLite format 3\0"),
            MassimoByte = 2L * 1024 * 1024 * 1024,
            Fine = FineSqlite
        });

        l.Add(new FirmaFile
        {
            Nome = "Office 97-2003", Estensione = "doc",
            Inizio = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1],
            MassimoByte = 128L * 1024 * 1024,
            Fine = FineOle
        });

        l.Add(new FirmaFile
        {
            Nome = "MP3", Estensione = "mp3",
            Inizio = Testo("ID3"),
            MassimoByte = 512L * 1024 * 1024,
            Fine = FineMp3
        });

        l.Add(new FirmaFile
        {
            Nome = "TIFF e foto RAW (intel)", Estensione = "tif",
            Inizio = [0x49, 0x49, 0x2A, 0x00],
            MassimoByte = 512L * 1024 * 1024,
            Fine = FineTiff
        });

        l.Add(new FirmaFile
        {
            Nome = "TIFF e foto RAW (motorola)", Estensione = "tif",
            Inizio = [0x4D, 0x4D, 0x00, 0x2A],
            MassimoByte = 512L * 1024 * 1024,
            Fine = FineTiff
        });

        l.Add(new FirmaFile
        {
            Nome = "RAR", Estensione = "rar",
            Inizio = Testo("Rar!"), MassimoByte = 4L * 1024 * 1024 * 1024,
            Fine = FineRar
        });

        l.Add(new FirmaFile
        {
            Nome = "Matroska (MKV e WebM)", Estensione = "mkv",
            Inizio = [0x1A, 0x45, 0xDF, 0xA3], MassimoByte = 8L * 1024 * 1024 * 1024,
            Fine = FineMatroska
        });

        l.Add(new FirmaFile
        {
            Nome = "FLAC", Estensione = "flac",
            Inizio = Testo("fLaC"), MassimoByte = 1024L * 1024 * 1024,
            Fine = FineFlac
        });

        l.Add(new FirmaFile
        {
            Nome = "BMP", Estensione = "bmp",
            Inizio = Testo("BM"), MassimoByte = 256L * 1024 * 1024,
            Fine = FineBmp
        });

        l.Add(new FirmaFile
        {
            Nome = "Testo con contrassegno UTF-8", Estensione = "txt",
            Inizio = [0xEF, 0xBB, 0xBF],
            MassimoByte = 64L * 1024 * 1024,
            Fine = FineTesto
        });

        l.AddRange(FirmeDel95());

        return l;
    }

    // ============================================================== come finisce

    /// <summary>Trova la prima FF D9 dopo i segmenti che precedono i dati dell'immagine.</summary>
    private static EsitoFirma? FineJpeg(LettoreByte leggi, long inizio, long massimo)
    {
        // The first two bytes are FF D8 themselves, so the search starts just past them.
        long pos = inizio + 2;
        // Si saltano i segmenti con la loro misura fino all'inizio dei dati (FF DA): un'anteprima
        // dentro i metadati ha la sua FF D9, che non è la fine della foto.
        while (pos - inizio < massimo)
        {
            byte[]? s = leggi(pos, 4);
            if (s == null || s.Length < 4 || s[0] != 0xFF) break;
            if (s[1] == 0xFF) { pos++; continue; }
            if (s[1] == 0xDA || s[1] == 0xD9 || (s[1] >= 0xD0 && s[1] <= 0xD7) || s[1] == 0x01) break;
            int lun = (s[2] << 8) | s[3];
            if (lun < 2) break;
            pos += 2 + lun;
        }
        while (pos - inizio < massimo)
        {
            byte[]? b = leggi(pos, 64 * 1024);
            if (b == null || b.Length < 2) break;
            for (int i = 0; i < b.Length - 1; i++)
                if (b[i] == 0xFF && b[i + 1] == 0xD9)
                    return new EsitoFirma { Lunghezza = pos + i + 2 - inizio, Estensione = "jpg" };
            // Advancing by Length - 1 makes the last byte of this block the first of the next, so
            // an FF D9 split across two reads is still found.
            pos += b.Length - 1;             // si riparte un byte indietro, per non perdere una firma a cavallo
            if (b.Length < 64 * 1024) break;
        }
        return null;
    }

    /// <summary>Il PNG è fatto di pezzi: ognuno dice quanto pesa, si scorrono finché non si trova la fine.</summary>
    private static EsitoFirma? FinePng(LettoreByte leggi, long inizio, long massimo)
    {
        long pos = inizio + 8;                              // la firma
        while (pos - inizio < massimo)
        {
            byte[]? b = leggi(pos, 8);
            if (b == null || b.Length < 8) break;
            long len = Grande32(b, 0);
            string tipo = Encoding.ASCII.GetString(b, 4, 4);
            // A chunk length that is negative or larger than the whole allowed file means these
            // bytes are no longer a PNG chunk list, so the walk stops without a result.
            if (len < 0 || len > massimo) break;                 // non è un pezzo: è finito
            // Each chunk takes 4 bytes of length + 4 of type + data + 4 of CRC; for example IEND
            // with length 0 takes 12 bytes.
            pos += 8 + len + 4;                                  // intestazione + dati + controllo
            if (tipo == "IEND") return new EsitoFirma { Lunghezza = pos - inizio, Estensione = "png" };
        }
        return null;
    }

    private static EsitoFirma? FineGif(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? head = leggi(inizio, 6);
        if (head == null || head.Length < 6) return null;
        string v = Encoding.ASCII.GetString(head, 0, 6);
        // Only the two real version strings are accepted, so "GIF8" followed by anything else is
        // rejected before any scan.
        if (v != "GIF87a" && v != "GIF89a") return null;

        // Si percorrono i blocchi fino al byte 3B di chiusura: ogni blocco dice quanto pesa.
        byte[]? schermo = leggi(inizio + 6, 7);
        if (schermo == null || schermo.Length < 7) return null;
        long pos = inizio + 13;
        // Tavolozza globale: 3 × 2^(N+1) byte.
        if ((schermo[4] & 0x80) != 0) pos += 3L << ((schermo[4] & 0x07) + 1);
        while (pos - inizio < massimo)
        {
            byte[]? b = leggi(pos, 10);
            if (b == null || b.Length == 0) break;
            if (b[0] == 0x3B)
                return new EsitoFirma { Lunghezza = pos + 1 - inizio, Estensione = "gif" };
            if (b[0] == 0x21) pos += 2;                          // estensione: introduttore ed etichetta
            else if (b[0] == 0x2C && b.Length == 10)
            {
                pos += 10;                                       // descrittore dell'immagine
                if ((b[9] & 0x80) != 0) pos += 3L << ((b[9] & 0x07) + 1);
                pos++;                                           // misura minima del codice LZW
            }
            else break;
            // I sotto-blocchi: ognuno comincia con la sua misura, uno zero li chiude.
            while (pos - inizio < massimo)
            {
                byte[]? s = leggi(pos, 1);
                if (s == null || s.Length == 0) return null;
                pos += 1 + s[0];
                if (s[0] == 0) break;
            }
        }
        return null;
    }

    /// <summary>
    /// Il PDF finisce con %%EOF, ma un PDF non ne ha uno solo: a ogni salvataggio se ne
    /// aggiunge in fondo un altro. Un %%EOF conta solo se lo precede uno startxref che
    /// punta dentro questo file; ci si ferma quando dopo non segue un'aggiunta.
    /// </summary>
    private static EsitoFirma? FinePdf(LettoreByte leggi, long inizio, long massimo)
    {
        byte[] eof = Testo("%%EOF");
        byte[] inizioFile = Testo("%PDF-");
        long pos = inizio + 5;
        long ultimo = -1;
        int pazienza = 0;
        while (pos - inizio < massimo)
        {
            byte[]? b = leggi(pos, 256 * 1024);
            if (b == null || b.Length < eof.Length) break;
            for (int i = 0; i <= b.Length - eof.Length; i++)
            {
                // Un nuovo PDF dopo la fine di questo: finisce lì.
                if (ultimo > 0 && Uguale(b, i, inizioFile) && pos + i >= ultimo)
                    return EsitoPdf(leggi, inizio, ultimo);

                if (!Uguale(b, i, eof))
                    continue;

                long dopo = pos + i + eof.Length;
                if (FineDiQuestoPdf(leggi, inizio, pos + i))
                {
                    ultimo = dopo;
                    pazienza = 0;
                    // Se segue un'aggiunta si continua a cercare.
                    if (!SegueAggiuntaPdf(leggi, dopo)) return EsitoPdf(leggi, inizio, ultimo);
                }
                else if (++pazienza > 16 && ultimo > 0)
                {
                    // Tanti falsi %%EOF di fila senza una fine vera: ci si ferma a quello buono.
                    return EsitoPdf(leggi, inizio, ultimo);
                }
            }
            // Stepping back by the marker length keeps a %%EOF or "%PDF-" that is split across two
            // reads.
            pos += b.Length - eof.Length;
            if (b.Length < 256 * 1024) break;
        }
        // With no confirmed %%EOF the file is not reported at all, rather than reported with a
        // guessed length.
        if (ultimo < 0) return null;
        return EsitoPdf(leggi, inizio, ultimo);
    }

    /// <summary>La lunghezza del PDF fino all'ultimo %%EOF buono.</summary>
    private static EsitoFirma EsitoPdf(LettoreByte leggi, long inizio, long ultimo)
    {
        // L'a capo dopo il %%EOF (uno o due byte) fa parte del file.
        byte[]? acapo = leggi(ultimo, 2);
        long fine = ultimo - inizio;
        // A single CR or LF adds one byte; the pair CR LF adds two. A lone LF followed by CR
        // counts only as one.
        if (acapo != null && acapo.Length > 0 && (acapo[0] == '\r' || acapo[0] == '\n')) fine++;
        if (acapo != null && acapo.Length > 1 && acapo[0] == '\r' && acapo[1] == '\n') fine++;
        return new EsitoFirma { Lunghezza = fine, Estensione = "pdf" };
    }

    /// <summary>Dopo un %%EOF comincia un'aggiunta del file, o un suo pezzo: lo dicono i primi byte.</summary>
    private static bool SegueAggiuntaPdf(LettoreByte leggi, long dopo)
    {
        byte[]? b = leggi(dopo, 40);
        if (b == null || b.Length == 0) return false;
        string t = Encoding.ASCII.GetString(b).TrimStart('\r', '\n', ' ', '\t');
        // Besides a new xref table, a line starting with "%" (a comment) or an "N G obj" header is
        // taken as the start of an appended update.
        if (t.StartsWith("xref", StringComparison.Ordinal) || t.StartsWith("%", StringComparison.Ordinal)) return true;
        return InizioDiOggetto(t);
    }

    /// <summary>"12 0 obj": un numero, uno spazio, un altro numero e "obj".</summary>
    private static bool InizioDiOggetto(string t)
    {
        int i = 0;
        while (i < t.Length && char.IsDigit(t[i])) i++;
        if (i == 0 || i >= t.Length || t[i] != ' ') return false;
        i++;
        int j = i;
        while (i < t.Length && char.IsDigit(t[i])) i++;
        // For example "12 0 obj" passes; "12  0 obj", "12 obj" and "x 0 obj" fail.
        return i > j && t.Substring(i).StartsWith(" obj", StringComparison.Ordinal);
    }

    /// <summary>
    /// Il %%EOF trovato è davvero la fine di questo PDF: lo startxref che lo precede
    /// deve puntare, dentro questo file, a una tabella "xref" o a un oggetto.
    /// </summary>
    internal static bool FineDiQuestoPdf(LettoreByte leggi, long inizio, long doveEof)
    {
        // Only the last 64 bytes before %%EOF are searched for startxref, and never before the
        // start of the file.
        long da = Math.Max(inizio, doveEof - 64);
        byte[]? coda = leggi(da, (int)(doveEof - da));
        if (coda == null || coda.Length == 0) return false;
        string testo = Encoding.ASCII.GetString(coda);
        int i = testo.LastIndexOf("startxref", StringComparison.Ordinal);
        if (i < 0) return false;
        long dove = 0;
        bool cifra = false;
        for (int k = i + 9; k < testo.Length; k++)
        {
            char c = testo[k];
            if (c >= '0' && c <= '9')
            {
                dove = dove * 10 + (c - '0');
                cifra = true;
                // Parsing stops early as soon as the offset passes the distance to this %%EOF,
                // which also keeps the long from overflowing on long runs of digits.
                if (dove > doveEof - inizio) return false;
            }
            else
            {
                if (cifra) break;
                // Between "startxref" and the number only spaces, CR and LF are allowed; any other
                // byte rejects this %%EOF.
                if (c != ' ' && c != '\r' && c != '\n') return false;
            }
        }
        if (!cifra || dove <= 0) return false;
        // Il punto indicato deve stare dentro questo file: è "xref", o un oggetto (pdf a flusso).
        if (inizio + dove >= doveEof) return false;
        byte[]? davanti = leggi(inizio + dove, 24);
        if (davanti == null || davanti.Length < 4) return false;
        string t = Encoding.ASCII.GetString(davanti);
        if (t.StartsWith("xref", StringComparison.Ordinal)) return true;
        return InizioDiOggetto(t);
    }

    /// <summary>
    /// Office (docx, xlsx...) e pacchetti ZIP: l'ultimo pezzo di uno ZIP è la sua tabella finale,
    /// di 22 byte più un commento facoltativo di cui si conosce la lunghezza.
    /// </summary>
    private static EsitoFirma? FineZip(LettoreByte leggi, long inizio, long massimo)
    {
        // Si cerca la prima tabella finale la cui misura e posizione della directory centrale
        // tornano con il punto in cui sta.
        byte[] marchio = [0x50, 0x4B, 0x05, 0x06];
        long pos = inizio;
        long fine = -1;
        int sospetti = 0;
        while (fine < 0 && pos - inizio < massimo)
        {
            byte[]? b = leggi(pos, 256 * 1024);
            if (b == null || b.Length < 22) break;
            // The loop stops 22 bytes before the end of the block so that the fixed fields of the
            // end record are always inside the array.
            for (int i = 0; i <= b.Length - 22; i++)
            {
                if (!Uguale(b, i, marchio)) continue;
                long abs = pos + i - inizio;
                // La lunghezza della directory centrale e il suo posto devono dire la stessa cosa.
                uint peso = LettureVolume.U32(b, i + 12);
                uint dove = LettureVolume.U32(b, i + 16);
                // When neither field is the ZIP64 marker FFFFFFFF, the directory offset plus its
                // size must equal the position of this end record. One that does not match is a
                // record of a nested or earlier archive.
                if (peso != uint.MaxValue && dove != uint.MaxValue && (long)((ulong)dove + peso) != abs)
                {
                    // More than 16 records that do not match end the search with no result.
                    if (++sospetti > 16) return null;
                    continue;
                }
                int comm = LettureVolume.U16(b, i + 20);
                // The end record is 22 bytes plus the comment whose length is stored at offset 20.
                fine = pos + i + 22 + comm;
                break;
            }
            // The overlap of 22 bytes keeps a record that is split across two reads.
            pos += b.Length - 22;
            if (b.Length < 256 * 1024) break;
        }
        if (fine <= inizio) return null;
        return new EsitoFirma
        {
            Lunghezza = fine - inizio,
            Estensione = TipoOffice(leggi, inizio, fine - inizio)
        };
    }

    /// <summary>
    /// Office (docx/xlsx/pptx) e pacchetti ZIP usano la stessa firma: si capisce guardando le
    /// cartelle scritte nel file (word/, xl/, ppt/), cercate in un pezzo all'inizio.
    /// </summary>
    private static string TipoOffice(LettoreByte leggi, long inizio, long lunghezza)
    {
        // Only the first 8 KiB is searched. An archive whose first entries are outside those
        // folders is reported as plain "zip".
        int quanti = (int)Math.Min(lunghezza, 8192);
        byte[]? b = leggi(inizio, quanti);
        if (b == null || b.Length == 0) return "zip";
        string t = Encoding.ASCII.GetString(b);
        if (t.Contains("word/")) return "docx";
        if (t.Contains("xl/")) return "xlsx";
        if (t.Contains("ppt/")) return "pptx";
        return "zip";
    }

    /// <summary>MP4, MOV e HEIC sono box uno di fila all'altro: si percorrono così. Il primo deve essere ftyp.</summary>
    private static EsitoFirma? FineBoxIso(LettoreByte leggi, long inizio, long massimo)
    {
        long offset = inizio;
        string brand = "";
        bool haMoov = false, haMdat = false, haMeta = false;
        int conteggio = 0;
        // At most 4096 boxes are walked, so a corrupt chain of tiny boxes cannot loop forever.
        while (offset - inizio < massimo && conteggio++ < 4096)
        {
            byte[]? hdr = leggi(offset, 16);
            if (hdr == null || hdr.Length < 8) break;
            long size = Grande32(hdr, 0);
            string nome = Encoding.ASCII.GetString(hdr, 4, 4);

            if (!NomeDiBoxPlausibile(nome)) break;

            // The first box is checked strictly: it must be ftyp, 12 to 1024 bytes long, a
            // multiple of 4, with a readable major brand. Otherwise this is not an ISO file.
            if (offset == inizio)
            {
                if (nome != "ftyp") return null;                 // il primo box deve essere ftyp
                // A multiple of 4 holds because ftyp is made of whole 4-byte fields after its
                // 8-byte header.
                if (size < 12 || size > 1024 || size % 4 != 0) return null;
                if (hdr.Length < 12) return null;
                brand = Encoding.ASCII.GetString(hdr, 8, 4);
                if (!NomeDiBoxPlausibile(brand)) return null;
            }

            if (size == 1)                                        // box largo: la vera misura sta dopo il nome
            {
                if (hdr.Length < 16) break;
                // A 64-bit size that is cast to long can become negative. The check size < 8 below
                // catches it.
                size = (long)Grande64(hdr, 8);
            }
            else if (size == 0)                                   // box che va fino alla fine del file
            {
                // A box that runs to the end of the file has no size, so the walk stops before it
                // and the length counts only the boxes before it.
                break;
            }

            // A box smaller than its own 8-byte header, or one going past the maximum, ends the
            // walk at the previous box.
            if (size < 8 || (offset - inizio) + size > massimo) break;
            if (nome == "moov") haMoov = true;
            if (nome == "mdat") haMdat = true;
            if (nome == "meta") haMeta = true;
            offset += size;
        }

        long lunghezza = offset - inizio;
        // Nothing more than a bare header is not a file.
        if (lunghezza <= 8) return null;

        string est = "mp4";
        if (brand.StartsWith("qt", StringComparison.OrdinalIgnoreCase)) est = "mov";
        else if (brand.StartsWith("heic", StringComparison.OrdinalIgnoreCase)
              || brand.StartsWith("heix", StringComparison.OrdinalIgnoreCase)
              || brand.StartsWith("mif1", StringComparison.OrdinalIgnoreCase)) est = "heic";
        // Senza moov, o meta per HEIC (l'indice: dove sta ogni pezzo) il file è inutilizzabile,
        // così come senza mdat (i dati veri) non c'è niente da salvare.
        if ((!haMoov && !(haMeta && est == "heic")) || !haMdat) return null;
        return new EsitoFirma { Lunghezza = lunghezza, Estensione = est };
    }

    /// <summary>Un nome di box ha quattro caratteri: lettere, cifre, spazi, punti, trattini o sottolineature.</summary>
    private static bool NomeDiBoxPlausibile(string nome)
    {
        if (string.IsNullOrEmpty(nome) || nome.Length != 4) return false;
        foreach (char c in nome)
            if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z')
                && !(c >= '0' && c <= '9') && c != ' ' && c != '.' && c != '-' && c != '_')
                return false;
        return true;
    }

    /// <summary>Avi, wav e webp portano la misura nell'intestazione.</summary>
    private static EsitoFirma? FineRiff(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? h = leggi(inizio, 12);
        if (h == null || h.Length < 12) return null;
        // The RIFF size field leaves out the 8 bytes of "RIFF" and the size itself, so they are
        // added. For example 36 + 8 = 44 bytes, a WAV header with no samples.
        long dichiarata = LettureVolume.U32(h, 4) + 8;
        // A declared length of at most 12 would not hold even the form type.
        if (dichiarata <= 12) return null;
        string tipo = Encoding.ASCII.GetString(h, 8, 4);
        // Only AVI, WAVE and WEBP are accepted. Any other RIFF form leaves est empty and is
        // rejected below.
        string est = tipo == "AVI " ? "avi" : tipo == "WAVE" ? "wav" : "";
        if (string.Equals(tipo, "WEBP", StringComparison.Ordinal))
        {
            // WebP: vale solo se il primo pezzo è VP8, VP8L o VP8X.
            byte[]? sotto = leggi(inizio + 12, 4);
            string tipoSotto = sotto != null && sotto.Length == 4 ? Encoding.ASCII.GetString(sotto, 0, 4) : "";
            if (string.Equals(tipoSotto, "VP8 ", StringComparison.Ordinal)
                || string.Equals(tipoSotto, "VP8L", StringComparison.Ordinal)
                || string.Equals(tipoSotto, "VP8X", StringComparison.Ordinal))
                est = "webp";
        }
        if (est.Length == 0) return null;
        // Misura dichiarata oltre il massimo: si taglia al massimo, come stima.
        if (dichiarata > massimo)
            return new EsitoFirma { Lunghezza = massimo, Estensione = est, LunghezzaStimata = true };
        return new EsitoFirma { Lunghezza = dichiarata, Estensione = est };
    }

    /// <summary>SQLite porta pagine uguali in grandezza: grandezza della pagina per numero di pagine.</summary>
    private static EsitoFirma? FineSqlite(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? h = leggi(inizio, 32);
        if (h == null || h.Length < 32) return null;
        // The page size is stored big-endian at 16; the value 1 stands for 65536 because 65536
        // does not fit in 16 bits.
        long pagina = (h[16] << 8) | h[17];
        if (pagina == 1) pagina = 65536;
        // A power of two at least 512: (p & (p - 1)) is zero only for powers of two. For example
        // 4096 & 4095 = 0, but 4000 & 3999 != 0.
        if (pagina < 512 || (pagina & (pagina - 1)) != 0) return null;
        long pagine = Grande32(h, 28);
        if (pagine <= 0) return null;
        // Length = page size × page count from offset 28; for example 4096 × 250 = 1,024,000
        // bytes. A result over the maximum is rejected rather than cut down.
        long lun = pagina * pagine;
        if (lun > massimo) return null;
        return new EsitoFirma { Lunghezza = lun, Estensione = "db" };
    }

    /// <summary>I vecchi Office: la lunghezza si stima dalla grandezza dei settori e dal numero di settori della mappa.</summary>
    private static EsitoFirma? FineOle(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? h = leggi(inizio, 512);
        if (h == null || h.Length < 512) return null;
        int pot = LettureVolume.U16(h, 30);
        // The sector shift is accepted only from 7 to 16, that is sectors of 128 bytes to 64 KiB,
        // which keeps 1L << pot and the product below in range.
        if (pot < 7 || pot > 16) return null;
        long grande = 1L << pot;
        long settoriMappa = LettureVolume.U32(h, 44);
        if (settoriMappa <= 0 || settoriMappa > 100000) return null;
        // Estimate: one header sector plus, for each sector of the map, as many sectors as the map
        // can point to (sector size / 4 entries of 4 bytes). With 2^9 = 512 and 1 map sector: 512
        // × (1 + 128) = 66,048 bytes. This is an upper bound, so the result is always marked as
        // estimated.
        long lun = grande * (1 + settoriMappa * (grande / 4));
        // If the estimate overflows or goes past the maximum, it falls back to the smaller of the
        // maximum and 8 MiB.
        if (lun <= 0 || lun > massimo) lun = Math.Min(massimo, 8L * 1024 * 1024);
        return new EsitoFirma { Lunghezza = lun, Estensione = "doc", LunghezzaStimata = true };
    }

    /// <summary>Dopo l'intestazione ID3, una fila di fotogrammi: si contano finché tornano.</summary>
    private static EsitoFirma? FineMp3(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? h = leggi(inizio, 10);
        if (h == null || h.Length < 10) return null;
        // The ID3 tag size is "synchsafe": four bytes with seven useful bits each. For example 00
        // 00 02 01 gives 2·128 + 1 = 257 bytes of tag after the 10-byte header.
        long marcatore = ((h[6] & 0x7F) << 21) | ((h[7] & 0x7F) << 14)
                      | ((h[8] & 0x7F) << 7) | (h[9] & 0x7F);
        long pos = inizio + 10 + marcatore;
        int fotogrammi = 0;
        while (pos - inizio < massimo)
        {
            byte[]? f = leggi(pos, 4);
            if (f == null || f.Length < 4) break;
            // Frame sync: 11 bits set. The first byte that is not a frame ends the count, so
            // trailing bytes that are not audio are left out of the length.
            if (f[0] != 0xFF || (f[1] & 0xE0) != 0xE0) break;
            int lun = LunghezzaFotogrammaMp3(f);
            if (lun <= 4) break;
            pos += lun; fotogrammi++;
        }
        // At least 10 chained frames are required, so that an ID3 header followed by random bytes
        // is not taken for a song.
        if (fotogrammi < 10) return null;                    // l'ID3 da solo non basta
        return new EsitoFirma { Lunghezza = pos - inizio, Estensione = "mp3" };
    }

    /// <summary>La lunghezza di un fotogramma MP3 si legge nella sua intestazione di quattro byte.</summary>
    private static int LunghezzaFotogrammaMp3(byte[] h)
    {
        int[] kbit = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
        int[] hz = [44100, 48000, 32000, 0];
        int indiceBit = (h[2] >> 4) & 0xF;
        int indiceHz = (h[2] >> 2) & 0x3;
        int imbottitura = (h[2] >> 1) & 0x1;
        int kb = kbit[indiceBit], frequenza = hz[indiceHz];
        if (kb == 0 || frequenza == 0) return 0;
        // Layer III frame length = 144 × bitrate / sample rate + padding. At 128 kbit/s and 44100
        // Hz: 144 × 128000 / 44100 = 417 bytes, or 418 with padding. The tables cover only MPEG-1
        // values, and indexes 0 and 15 give 0, which the caller rejects.
        return (144 * kb * 1000 / frequenza) + imbottitura;
    }

    private static byte[] Testo(string t) { var b = new byte[t.Length]; for (int i = 0; i < t.Length; i++) b[i] = (byte)t[i]; return b; }

    /// <summary>Confronta byte per byte, senza allocare.</summary>
    internal static bool Uguale(byte[] dove, int posizione, byte[] cosa)
    {
        if (posizione < 0 || posizione + cosa.Length > dove.Length) return false;
        for (int i = 0; i < cosa.Length; i++)
            if (dove[posizione + i] != cosa[i]) return false;
        return true;
    }

    internal static long Grande32(byte[] dati, int i)
    {
        if (dati == null || i + 4 > dati.Length) return -1;
        return ((long)dati[i] << 24) | ((long)dati[i + 1] << 16) | ((long)dati[i + 2] << 8) | dati[i + 3];
    }

    private static ulong Grande64(byte[] dati, int i)
    {
        if (dati == null || i + 8 > dati.Length) return 0;
        ulong v = 0;
        for (int k = 0; k < 8; k++) v = (v << 8) | dati[i + k];
        return v;
    }

    private static EsitoFirma? FineBmp(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? h = leggi(inizio, 54);
        if (h == null || h.Length < 30) return null;
        if (h[0] != 0x42 || h[1] != 0x4D) return null;
        // The two reserved 16-bit fields at 6 and 8 must be zero; this drops most random "BM"
        // pairs.
        if (LettureVolume.U16(h, 6) != 0 || LettureVolume.U16(h, 8) != 0) return null;
        long dich = LettureVolume.U32(h, 2);
        long datiDa = LettureVolume.U32(h, 10);
        long loTesto = LettureVolume.U32(h, 14);
        if (dich < 26 || dich > massimo) return null;
        // Only the known DIB header sizes are accepted: 12 (OS/2) and 40, 52, 56, 64, 108, 124.
        if (loTesto != 12 && loTesto != 40 && loTesto != 52 && loTesto != 56 && loTesto != 64
            && loTesto != 108 && loTesto != 124) return null;
        // Pixel data must start after the 14-byte file header and the DIB header, and inside the
        // declared file.
        if (datiDa < 14 + loTesto || datiDa > dich) return null;
        // La forma "OS/2" (12 byte) porta larghezza, altezza, piani e profondità a 16 bit;
        // le forme classiche (40 e oltre) a 32 bit, con la compressione a 30.
        long larghezza, altezza, piani, profondita;
        long compressione;
        if (loTesto == 12)
        {
            larghezza = LettureVolume.U16(h, 18);
            altezza = LettureVolume.U16(h, 20);
            piani = LettureVolume.U16(h, 22);
            profondita = LettureVolume.U16(h, 24);
            compressione = 0;
        }
        else
        {
            if (h.Length < 38) return null; // forma classica senza i 38 byte necessari: si scarta
            // The casts to int make widths and heights read as signed. A negative height, which
            // means rows stored top-down, is then handled with Math.Abs.
            larghezza = (int)LettureVolume.U32(h, 18);
            altezza = (int)LettureVolume.U32(h, 22);
            piani = LettureVolume.U16(h, 26);
            profondita = LettureVolume.U16(h, 28);
            compressione = h.Length >= 34 ? (int)LettureVolume.U32(h, 30) : 0;
        }
        // Su un file vero i piani sono 1 e il colore è in 1, 4, 8, 16, 24 o 32 bit.
        if (piani != 1) return null;
        if (larghezza <= 0 || larghezza > 100000) return null;
        long altezzaAssoluta = Math.Abs(altezza);
        if (altezzaAssoluta <= 0 || altezzaAssoluta > 100000) return null;
        if (profondita != 1 && profondita != 4 && profondita != 8
         && profondita != 16 && profondita != 24 && profondita != 32) return null;
        // Senza compressione, le righe devono stare dentro la misura dichiarata.
        if (compressione == 0)
        {
            // Each row is padded to a multiple of 4 bytes. For example 100 pixels at 24 bits:
            // (2400 + 31) / 32 × 4 = 300 bytes.
            long rigaDa = (larghezza * profondita + 31) / 32 * 4;
            if (datiDa + rigaDa * altezzaAssoluta > dich) return null;
        }
        return new EsitoFirma { Lunghezza = dich, Estensione = "bmp" };
    }

    /// <summary>
    /// Cerca le anteprime JPEG (FF D8 FF fino alla FF D9 che chiude i dati) dentro i byte di un file già letto
    /// in memoria, e restituisce la più grande che raggiunge almeno minimoByte.
    /// </summary>
    internal static byte[]? AnteprimaDentroUnaFoto(byte[] dati, int minimoByte)
    {
        if (dati == null || dati.Length < minimoByte) return null;
        var leggi = new LettoreByte((posizione, quanti) =>
        {
            if (posizione < 0 || posizione >= dati.Length || quanti <= 0) return Array.Empty<byte>();
            int n = (int)Math.Min(quanti, dati.Length - posizione);
            var c = new byte[n];
            Array.Copy(dati, posizione, c, 0, n);
            return c;
        });
        byte[]? migliore = null;
        for (int i = 0; i + 3 < dati.Length; i++)
        {
            if (dati[i] != 0xFF || dati[i + 1] != 0xD8 || dati[i + 2] != 0xFF) continue;
            EsitoFirma? e;
            // The lambda reads from the array in memory; an exception on a damaged candidate only
            // skips that candidate.
            try { e = FineJpeg(leggi, i, dati.Length - i); }
            catch { continue; }
            if (e == null || e.Lunghezza < minimoByte) continue;
            if (migliore == null || e.Lunghezza > migliore.Length)
            {
                migliore = new byte[e.Lunghezza];
                Array.Copy(dati, i, migliore, 0, (int)e.Lunghezza);
            }
            // After a hit the scan goes past it, so previews nested inside an accepted JPEG are
            // not measured again; the loop's i++ supplies the last byte.
            i += (int)e.Lunghezza - 1;           // si salta ciò che si è misurato
        }
        return migliore;
    }

    /// <summary>
    /// TIFF e foto raw (ARW, CR2, NEF, DNG): la misura la dà StrutturaTiff. Se la misura
    /// dichiarata supera quella trovata, l'immagine è interrotta.
    /// </summary>
    private static EsitoFirma? FineTiff(LettoreByte leggi, long inizio, long massimo)
    {
        EsitoTiff? e = StrutturaTiff.Fine(leggi, inizio, massimo);
        if (e == null) return null;
        string nota = e.Estensione == "tif" ? ""
            : Loc.T("Foto in formato RAW: si apre con il programma della fotocamera o con un editor fotografico.",
                    "RAW photo: it opens with the camera software or with a photo editor.");
        // When the declared length is larger than what could be walked, the result is marked as
        // estimated and carries the truncation note.
        bool troncato = e.LunghezzaDichiarata > e.Lunghezza;
        if (troncato) nota = nota.Length == 0 ? Loc.T("Immagine interrotta: l'ultima parte dei dati non è più sull'unità.",
                "Truncated image: the last part of the data is no longer on the drive.")
                    : nota + " " + Loc.T("Immagine interrotta: l'ultima parte dei dati non è più sull'unità.",
                "Truncated image: the last part of the data is no longer on the drive.");
        return new EsitoFirma { Lunghezza = e.Lunghezza, Estensione = e.Estensione,
            LunghezzaStimata = troncato, Nota = nota };
    }

    private static EsitoFirma? FineRar(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? h = leggi(inizio, 8);
        if (h == null || h.Length < 8) return null;
        // The bytes are "Rar!" followed by 1A 07, the common start of RAR 4 and RAR 5; the seventh
        // and eighth bytes choose the version.
        if (h[0] != 82 || h[1] != 97 || h[2] != 114 || h[3] != 33 || h[4] != 26 || h[5] != 7) return null;
        if (h[6] == 0x00) return FineRar4(leggi, inizio, massimo);        // RAR 1.5-4.x
        if (h[6] == 0x01 && h[7] == 0x00) return FineRar5(leggi, inizio, massimo);  // RAR 5.0+
        return null;
    }

    /// <summary>RAR fino alla versione 4: si percorrono i blocchi fino a quello di chiusura (0x7B).</summary>
    private static EsitoFirma? FineRar4(LettoreByte leggi, long inizio, long massimo)
    {
        long pos = 0;
        int conteggio = 0;
        while (pos < massimo && conteggio++ < 200000)
        {
            byte[]? h = leggi(inizio + pos, 11);
            if (h == null || h.Length < 7) break;
            int tipo = h[2];
            // Block types outside 0x72..0x7B are not RAR 4 blocks, so the walk ends there.
            if (tipo < 0x72 || tipo > 0x7b) break;
            int indicatori = LettureVolume.U16(h, 3);
            long usato = LettureVolume.U16(h, 5);
            if (usato < 7) break;
            long piu = 0;
            // Flag 0x8000 means a 32-bit data size follows the 7-byte header and has to be added
            // to the step.
            if ((indicatori & 0x8000) != 0)
            {
                if (h.Length < 11) break;
                piu = LettureVolume.U32(h, 7);
            }
            long passo = usato + piu;
            if (passo <= 0 || pos + passo > massimo) break;
            pos += passo;
            if (tipo == 0x7b) return new EsitoFirma { Lunghezza = pos, Estensione = "rar" };
        }
        // Archives with no closing block that are shorter than 1 KiB are thrown away as noise.
        if (pos < 1024) return null;
        return new EsitoFirma { Lunghezza = pos, Estensione = "rar", LunghezzaStimata = true,
            Nota = Loc.T("Archivio senza blocco di chiusura: manca la parte finale.", "Archive without its closing block: the final part is missing.") };
    }

    /// <summary>RAR dalla versione 5. Misure in numero variabile (sette bit per byte), tipo 5 = fine.</summary>
    private static EsitoFirma? FineRar5(LettoreByte leggi, long inizio, long massimo)
    {
        long pos = 8;                       // si salta la firma intera
        int conteggio = 0;
        while (pos < massimo && conteggio++ < 200000)
        {
            byte[]? h = leggi(inizio + pos, 64);
            if (h == null || h.Length < 12) break;
            // The first 4 bytes of each RAR 5 header are its CRC32. The header size vint follows
            // them.
            int lettura = 4;
            long usato = NumeroVariabile(h, ref lettura);
            // Header sizes are capped at 16 MiB; a larger or unreadable value ends the walk.
            if (usato <= 0 || usato > 0x1000000) break;
            int inizioAreaTaglia = lettura;
            long tipo = NumeroVariabile(h, ref lettura);
            if (tipo < 1 || tipo > 5) break;
            long indicatori = NumeroVariabile(h, ref lettura);
            if (indicatori < 0) break;
            if ((indicatori & 0x1) != 0) NumeroVariabile(h, ref lettura);    // dati extra
            long piu = (indicatori & 0x2) != 0 ? NumeroVariabile(h, ref lettura) : 0;
            if (piu < 0) break;
            // The step counts the CRC, the size vint itself, the header and any data area. For
            // example a 4-byte CRC, a 1-byte vint and a header of 10 bytes give 15.
            long passo = inizioAreaTaglia + usato + piu;
            if (passo <= 0 || pos + passo > massimo) break;
            pos += passo;
            if (tipo == 5) return new EsitoFirma { Lunghezza = pos, Estensione = "rar" };
        }
        if (pos < 1024) return null;
        return new EsitoFirma { Lunghezza = pos, Estensione = "rar", LunghezzaStimata = true,
            Nota = Loc.T("Archivio senza blocco di chiusura: manca la parte finale.", "Archive without its closing block: the final part is missing.") };
    }

    private static long NumeroVariabile(byte[] dati, ref int i)
    {
        long n = 0;
        for (int k = 0; k < 10; k++)
        {
            if (i >= dati.Length) return -1;
            byte b = dati[i++];
            // Seven bits per byte, least significant first: 0x96 0x01 = 0x16 + (1 << 7) = 150.
            // More than 10 bytes or a buffer that runs out gives -1.
            n |= ((long)(b & 0x7f)) << (k * 7);
            if ((b & 0x80) == 0) return n;
        }
        return -1;
    }

    /// <summary>
    /// MKV e WebM (Matroska): dopo l'intestazione EBML viene il segmento, che dichiara la sua misura.
    /// Se la misura manca o va oltre il massimo, si percorrono gli elementi figli uno a uno.
    /// </summary>
    private static EsitoFirma? FineMatroska(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? h = leggi(inizio, 4);
        if (h == null || h.Length < 4) return null;
        if (h[0] != 0x1A || h[1] != 0x45 || h[2] != 0xDF || h[3] != 0xA3) return null;
        byte[]? n = leggi(inizio + 4, 128);
        if (n == null || n.Length < 2) return null;
        int lettura = 0;
        long piccolo = MisuraEbml(n, ref lettura, out bool ignotaH);
        // The EBML header is at most 4 KiB; a larger size or an unknown one means this is not
        // Matroska.
        if (ignotaH || piccolo < 0 || piccolo > 4096) return null;
        long da = 4 + lettura;
        string tipo = TipoMatroska(leggi, inizio + da, (int)piccolo);
        long sotto = da + piccolo;
        if (sotto + 12 > massimo) return null;
        byte[]? bl = leggi(inizio + sotto, 16);
        if (bl == null || bl.Length < 12) return null;
        // The element after the EBML header must be the Segment ID 18 53 80 67.
        if (bl[0] != 0x18 || bl[1] != 0x53 || bl[2] != 0x80 || bl[3] != 0x67) return null;
        int piccoloL = 4;
        long primoBuco = MisuraEbml(bl, ref piccoloL, out bool ignotaL);
        long testaDelSegmento = sotto + piccoloL;
        // A declared segment size within the maximum is taken as final; an unknown size (a live
        // recording) or one too large falls through to walking the children.
        if (!ignotaL && primoBuco > 0 && testaDelSegmento + primoBuco <= massimo)
            return new EsitoFirma { Lunghezza = testaDelSegmento + primoBuco, Estensione = tipo };

        // Misura del segmento ignota o troppo grande: si percorrono gli elementi figli
        // e ci si ferma alla fine dell'ultimo che torna.
        long fine = PercorriElementi(leggi, inizio, testaDelSegmento, massimo);
        if (fine <= testaDelSegmento)
            return null;
        return new EsitoFirma { Lunghezza = fine, Estensione = tipo,
            LunghezzaStimata = true, Nota = Loc.T("Filmato interrotto durante la registrazione: la lunghezza non è dichiarata nel file.", "Video interrupted while recording: its length is not declared inside the file.") };
    }

    /// <summary>webm se l'intestazione EBML lo nomina, altrimenti mkv.</summary>
    private static string TipoMatroska(LettoreByte leggi, long dove, int quanti)
    {
        try
        {
            byte[]? dati = leggi(dove, Math.Max(0, Math.Min(quanti, 4096)));
            if (dati == null || dati.Length == 0) return "mkv";
            return Encoding.ASCII.GetString(dati).Contains("webm") ? "webm" : "mkv";
        }
        catch { return "mkv"; }
    }

    /// <summary>
    /// Si percorrono gli elementi uno dopo l'altro leggendo solo codice e misura, senza leggerne i dati;
    /// ci si ferma al primo che non torna o che va oltre il massimo.
    /// </summary>
    private static long PercorriElementi(LettoreByte leggi, long inizio, long da, long massimo)
    {
        long quanto = da;
        int conteggio = 0;
        while (quanto < massimo && conteggio++ < 100000)
        {
            byte[]? h = leggi(inizio + quanto, 16);
            if (h == null || h.Length < 4) break;
            int pos = 0;
            int piccolo = LunghezzaCodiceEbml(h[0]);
            // Element IDs are 1 to 4 bytes; any other first byte stops the walk.
            if (piccolo <= 0 || piccolo > 4) break;
            pos += piccolo;
            long misura = MisuraEbml(h, ref pos, out bool ignota);
            if (ignota || misura < 0) break;
            long passo = pos + misura;
            if (passo <= 0 || quanto + passo > massimo) break;
            quanto += passo;
        }
        return quanto;
    }

    /// <summary>Quanti byte pesa il codice di un atomo EBML, dal primo byte.</summary>
    private static int LunghezzaCodiceEbml(byte primo)
    {
        if ((primo & 0x80) != 0) return 1;
        if ((primo & 0x40) != 0) return 2;
        if ((primo & 0x20) != 0) return 3;
        if ((primo & 0x10) != 0) return 4;
        return 0;
    }

    /// <summary>
    /// Una misura EBML a lunghezza variabile: il primo byte ne indica la larghezza (da uno a otto byte),
    /// il marchio non fa parte del valore. Una misura con tutti i bit a uno è ignota.
    /// </summary>
    private static long MisuraEbml(byte[] dati, ref int i, out bool ignota)
    {
        ignota = false;
        if (dati == null || i < 0 || i >= dati.Length) { ignota = true; return -1; }
        byte primo = dati[i];
        int lunghezza = LunghezzaCodiceEbml(primo);
        if (lunghezza == 0)                          // misura da cinque a otto byte
        {
            for (int p = 5; p <= 8; p++)
                if ((primo & (0x100 >> p)) != 0) { lunghezza = p; break; }
            if (lunghezza == 0) { ignota = true; return -1; }
        }
        if (i + lunghezza > dati.Length) { ignota = true; return -1; }
        // The width marker bit is masked off. For example 0x81 is width 1 with value 1; 0x40 0x02
        // is width 2 with value 2.
        long valore = primo & (0xFF >> lunghezza);
        long massimoValore = 0xFF >> lunghezza;
        for (int k = 1; k < lunghezza; k++) { valore = (valore << 8) | dati[i + k]; massimoValore = (massimoValore << 8) | 0xFF; }
        i += lunghezza;
        // All value bits set (0xFF for width 1) is the reserved "unknown size".
        if (valore == massimoValore) { ignota = true; return -1; }
        return valore;
    }

    /// <summary>
    /// FLAC: si percorrono i fotogrammi audio; la fine è stimata dopo l'ultimo trovato,
    /// al più di un fotogramma massimo, senza gli zeri in fondo.
    /// </summary>
    private static EsitoFirma? FineFlac(LettoreByte leggi, long inizio, long massimo)
    {
        PercorsoFlac? f = PercorriFlac(leggi, inizio, massimo);
        if (f == null || f.Fotogrammi < 8 || f.UltimoFotogramma < 0) return null;
        // The end is estimated as the last frame plus the largest frame size from STREAMINFO; if
        // that is unknown, the search limit is used instead.
        long tetto = f.TettoFotogramma > 0 ? f.TettoFotogramma : f.TettoRicerca;
        long oltre = Math.Min(f.UltimoFotogramma + tetto, massimo);
        oltre = SenzaZeriInFondo(leggi, inizio, f.UltimoFotogramma, oltre);
        // If nothing usable lies past the last frame, one byte is kept past it so that the length
        // stays greater than where the frame starts.
        if (oltre <= f.UltimoFotogramma) oltre = Math.Min(f.UltimoFotogramma + 1, massimo);
        if (oltre <= 0) return null;
        return new EsitoFirma { Lunghezza = oltre, Estensione = "flac", LunghezzaStimata = true };
    }

    /// <summary>Quello che si è visto percorrendo i fotogrammi di un FLAC.</summary>
    internal sealed class PercorsoFlac
    {
        public int Fotogrammi;
        public long Campioni;
        public long CampioniDichiarati;
        public long TettoFotogramma;
        public int TettoRicerca;
        /// <summary>
        /// Complete only when the total length is known: a zero from STREAMINFO means unknown, so
        /// the walk runs on until frames stop.
        /// </summary>
        public bool Completo => CampioniDichiarati > 0 && Campioni >= CampioniDichiarati;
        public long UltimoFotogramma = -1;
    }

    internal static PercorsoFlac? PercorriFlac(LettoreByte leggi, long inizio, long massimo)
    {
        byte[]? h = leggi(inizio, 42);
        if (h == null || h.Length < 42) return null;
        if (h[0] != 0x66 || h[1] != 0x4C || h[2] != 0x61 || h[3] != 0x43) return null;
        // Il primo blocco deve essere STREAMINFO, lungo 34 byte.
        if ((h[4] & 0x7f) != 0) return null;
        // The 24-bit STREAMINFO length must be exactly 34.
        if (((ulong)h[5] << 16 | (ulong)h[6] << 8 | h[7]) != 34) return null;
        int minimoBlocco = h[8] << 8 | h[9];
        int massimoBlocco = h[10] << 8 | h[11];
        if (minimoBlocco < 16 || massimoBlocco < minimoBlocco) return null;
        // The sample rate takes 20 bits, from byte 18 to the upper half of byte 20. 44100 Hz is
        // stored as 0A C4 4x.
        long frequenza = (long)h[18] << 12 | (long)h[19] << 4 | h[20] >> 4;
        if (frequenza == 0 || frequenza > 655350) return null;
        long campioniDichiarati = (long)(h[21] & 0x0f) << 32 | (long)h[22] << 24
            | (long)h[23] << 16 | (long)h[24] << 8 | h[25];
        var p = new PercorsoFlac
        {
            TettoFotogramma = (long)h[15] << 16 | (long)h[16] << 8 | h[17],
            CampioniDichiarati = campioniDichiarati
        };
        // The search window for the next frame is twice the largest frame, at least 4 KiB and at
        // most 1 MiB.
        p.TettoRicerca = (int)Math.Max(4096, Math.Min(
            p.TettoFotogramma > 0 ? p.TettoFotogramma * 2 : 1024L * 1024, 1024 * 1024));
        long fotogramma = InizioAudioFlac(leggi, inizio, massimo);
        if (fotogramma <= 0 || fotogramma >= massimo) return null;
        while (fotogramma < massimo && p.Fotogrammi < 500000)
        {
            int dimensione = LunghezzaIntestazioneFlac(leggi, inizio + fotogramma, out int campioni);
            if (dimensione < 0) break;
            p.UltimoFotogramma = fotogramma;
            p.Campioni += campioni;
            p.Fotogrammi++;
            if (p.Completo) break;
            long prossimo = ProssimoFotogrammaFlac(leggi, inizio,
                fotogramma + 4, massimo, p.TettoRicerca);
            if (prossimo < 0) break;
            fotogramma = prossimo;
        }
        return p;
    }

    /// <summary>Si saltano i blocchi di metadati fino all'ultimo: subito dopo cominciano i fotogrammi audio.</summary>
    private static long InizioAudioFlac(LettoreByte leggi, long inizio, long massimo)
    {
        long quanto = 4;
        // At most 128 metadata blocks are read; the block whose top bit is set is the last one.
        for (int n = 0; n < 128 && quanto + 4 <= massimo; n++)
        {
            byte[]? h = leggi(inizio + quanto, 4);
            if (h == null || h.Length < 4) return -1;
            bool ultimo = (h[0] & 0x80) != 0;
            long dimensione = (long)h[1] << 16 | (long)h[2] << 8 | h[3];
            if (dimensione < 0) return -1;
            quanto += 4 + dimensione;
            if (quanto > massimo) return -1;
            if (ultimo) return quanto;
        }
        return -1;
    }

    /// <summary>Cerca, da "da" e per al più "tetto" byte, la prossima intestazione di fotogramma valida.</summary>
    private static long ProssimoFotogrammaFlac(LettoreByte leggi, long inizio, long da, long massimo, int tetto)
    {
        long quanto = da;
        long limite = Math.Min(massimo, da + tetto);
        while (quanto < limite)
        {
            // Two extra bytes are requested so that a sync pair at the edge of the window can
            // still be checked.
            int chiede = (int)Math.Min(16384, limite - quanto + 2);
            byte[]? h = leggi(inizio + quanto, chiede);
            if (h == null || h.Length < 2) return -1;
            for (int n = 0; n < h.Length - 1; n++)
            {
                if (h[n] == 0xFF && (h[n + 1] & 0xFC) == 0xF8
                    && LunghezzaIntestazioneFlac(leggi, inizio + quanto + n, out _) >= 0)
                    return quanto + n;
            }
            // Si riparte un byte indietro, per non perdere un'intestazione a cavallo di due letture.
            if (h.Length < chiede) return -1;
            quanto += h.Length - 1;
        }
        return -1;
    }

    /// <summary>
    /// La lunghezza dell'intestazione di un fotogramma FLAC, controllata col suo CRC-8,
    /// o -1 se non è un'intestazione valida. In campioni, quanti campioni porta il fotogramma.
    /// </summary>
    private static int LunghezzaIntestazioneFlac(LettoreByte leggi, long dove, out int campioni)
    {
        campioni = 0;
        byte[]? h = leggi(dove, 16);
        if (h == null || h.Length < 6) return -1;
        if (h[0] != 0xFF || (h[1] & 0xFC) != 0xF8) return -1;
        // Bit riservato: deve essere zero.
        if ((h[1] & 0x02) != 0) return -1;
        int codBlocco = h[2] >> 4 & 0xF;
        int codFreq = h[2] & 0xF;
        int codCanali = h[3] >> 4 & 0xF;
        int codCampioni = h[3] >> 1 & 0x7;
        if (codBlocco == 0 || codFreq == 15) return -1;
        if (codCanali > 10) return -1;                       // 11-15 sono riservati
        // Sample size code 3 is reserved, and so is the low bit of byte 3.
        if (codCampioni == 3 || (h[3] & 0x01) != 0) return -1;
        int lNumero = LunghezzaNumeroFlac(h[4]);
        if (lNumero <= 0) return -1;
        int l = 4 + lNumero;
        // Grandezza del blocco in coda all'intestazione (codici 6 e 7).
        if (codBlocco == 6) l += 1;
        else if (codBlocco == 7) l += 2;
        // Frequenza in coda all'intestazione (codici 12, 13 e 14).
        if (codFreq == 12) l += 1;
        else if (codFreq == 13 || codFreq == 14) l += 2;
        if (l + 1 > h.Length) return -1;
        // The CRC-8 covers every header byte before the one that holds it, so a random FF F8 pair
        // almost never passes.
        if (CodiceControllo8(h, l) != h[l]) return -1;
        if (codBlocco == 1) campioni = 192;
        else if (codBlocco >= 2 && codBlocco <= 5) campioni = 576 << (codBlocco - 2);
        else if (codBlocco == 6) campioni = h[4 + lNumero] + 1;
        else if (codBlocco == 7) campioni = (h[4 + lNumero] << 8 | h[5 + lNumero]) + 1;
        else campioni = 256 << (codBlocco - 8);
        return l + 1;
    }

    /// <summary>Quanti byte occupa il numero del fotogramma, dal primo byte. -1 se non è valido.</summary>
    private static int LunghezzaNumeroFlac(byte primo)
    {
        if (primo < 0x80) return 1;
        if (primo >= 0xC0 && primo <= 0xDF) return 2;
        if (primo >= 0xE0 && primo <= 0xEF) return 3;
        if (primo >= 0xF0 && primo <= 0xF7) return 4;
        if (primo >= 0xF8 && primo <= 0xFB) return 5;
        if (primo >= 0xFC && primo <= 0xFD) return 6;
        if (primo == 0xFE) return 7;
        return -1;
    }

    /// <summary>CRC-8 (polinomio 0x07) dei primi byte dell'intestazione.</summary>
    private static byte CodiceControllo8(byte[] dati, int quanti)
    {
        int crc = 0;
        for (int i = 0; i < quanti && i < dati.Length; i++)
        {
            crc ^= dati[i];
            for (int j = 0; j < 8; j++)
                crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
        }
        return (byte)crc;
    }

    /// <summary>Toglie gli zeri in fondo, cercandoli all'indietro nell'ultimo megabyte; mai prima di minimo.</summary>
    private static long SenzaZeriInFondo(LettoreByte leggi, long inizio, long minimo, long fine)
    {
        try
        {
            // Only the last 1 MiB before the estimated end is searched, and never past the last
            // frame.
            int quanto = (int)Math.Min(fine - minimo, 1024 * 1024);
            if (quanto <= 0) return fine;
            byte[]? dati = leggi(inizio + fine - quanto, quanto);
            if (dati == null || dati.Length == 0) return fine;
            int dove = dati.Length - 1;
            while (dove >= 0 && dati[dove] == 0) dove--;
            if (dove < 0) return fine;
            long taglia = fine - quanto + dove + 1;
            // The cut is used only if it stays beyond the last frame; otherwise the untouched
            // estimate is kept.
            return taglia > minimo ? taglia : fine;
        }
        catch
        {
            return fine;
        }
    }

    /// <summary>Testo UTF-8 con contrassegno: finisce dove i byte smettono di essere testo valido.</summary>
    private static EsitoFirma? FineTesto(LettoreByte leggi, long inizio, long massimo)
    {
        long quanto = inizio + 3;
        long dove = -1;
        int resto = 0;   // byte di continuazione ancora attesi
        while (quanto - inizio < massimo && dove < 0)
        {
            int da = (int)Math.Min(64 * 1024, (inizio + massimo) - quanto);
            if (da <= 0) { dove = quanto; break; }
            byte[]? h = leggi(quanto, da);
            if (h == null || h.Length == 0) { dove = quanto; break; }
            for (int i = 0; i < h.Length; i++)
            {
                byte b = h[i];
                if (resto > 0)
                {
                    // A lead byte without the continuation bytes it needs ends the text at that
                    // byte.
                    if ((b & 0xC0) != 0x80) { dove = quanto + i; break; }
                    resto--;
                    continue;
                }
                if (b == 0x09 || b == 0x0A || b == 0x0D) continue;
                if (b >= 0x20 && b <= 0x7E) continue;
                // C0, C1 and F5..FF are never valid in UTF-8, nor are control bytes other than
                // tab, LF and CR, so any of them ends the text.
                if (b >= 0xC2 && b <= 0xDF) { resto = 1; continue; }
                if (b >= 0xE0 && b <= 0xEF) { resto = 2; continue; }
                if (b >= 0xF0 && b <= 0xF4) { resto = 3; continue; }
                dove = quanto + i; break;
            }
            if (dove >= 0) break;
            quanto += h.Length;
            if (h.Length < da) { dove = quanto; break; }
        }
        if (dove < 0) dove = Math.Min(quanto, inizio + massimo);
        long lunghezza = dove - inizio;
        // Texts below 512 bytes are dropped, because short runs of printable bytes are common in
        // any data.
        if (lunghezza < 512) return null;
        return new EsitoFirma { Lunghezza = lunghezza, Estensione = SiglaDelTesto(leggi, inizio),
            LunghezzaStimata = true, Nota = Loc.T("File di testo: la lunghezza è stabilita dove i byte smettono di essere testo.", "Text file: its length is set where the bytes stop being text.") };
    }

    /// <summary>Un testo che dopo il contrassegno comincia con "&lt;?xml" è un xml.</summary>
    private static string SiglaDelTesto(LettoreByte leggi, long inizio)
    {
        try
        {
            byte[]? testa = leggi(inizio + 3, 5);
            if (testa != null && testa.Length >= 5 && Uguale(testa, 0, Testo("<?xml"))) return "xml";
        }
        catch { }
        return "txt";
    }

    // ================================================================= firme del '95

    /// <summary>Le firme di 7-Zip, Ogg, CAB e Windows Media: si misurano da quanto dichiara la loro intestazione.</summary>
    private static FirmaFile[] FirmeDel95() =>
    [
        new FirmaFile
        {
            Nome = "7-Zip", Estensione = "7z",
            Inizio = Marchi95.Firma7z,
            MassimoByte = 4L * 1024 * 1024 * 1024,
            Fine = Fine7z
        },
        new FirmaFile
        {
            Nome = "OGG e Opus", Estensione = "ogg",
            Inizio = Testo("OggS"), MassimoByte = 1024L * 1024 * 1024,
            Fine = FineOgg
        },
        new FirmaFile
        {
            Nome = "CAB", Estensione = "cab",
            Inizio = Testo("MSCF"), MassimoByte = 2L * 1024 * 1024 * 1024,
            Fine = FineCab
        },
        new FirmaFile
        {
            Nome = "Windows Media (WMV e WMA)", Estensione = "wmv",
            Inizio = Marchi95.GuidAsfIntestazione, MassimoByte = 8L * 1024 * 1024 * 1024,
            Fine = FineAsf
        }
    ];

    /// <summary>Vero per le estensioni che si misurano dalla loro intestazione dichiarata.</summary>
    internal static bool EDel95(string estensione)
    {
        switch ((estensione ?? "").ToLowerInvariant())
        {
            case "7z": case "ogg": case "oga": case "wma": case "ogv":
            case "wmv": case "cab": case "opus": return true;
            default: return false;
        }
    }

    /// <summary>Quanto dichiara di essere lungo un file, con che estensione, e se è chiuso.</summary>
    internal sealed class Dichiarazione
    {
        public long Lunghezza;
        public string Estensione = "";
        public bool Chiuso = true;
    }

    /// <summary>
    /// Dispatches by extension to the header-based measurers; any exception thrown while reading is
    /// swallowed and reported as null, so a caller sees an unreadable header the same way as an
    /// unrecognised one.
    /// </summary>
    internal static Dichiarazione? Dichiara(string estensione, LettoreByte leggi, long inizio, long tetto)
    {
        try
        {
            switch ((estensione ?? "").ToLowerInvariant())
            {
                case "7z": return Dichiara7z(leggi, inizio);
                case "ogg": case "oga": case "ogv": case "opus": return DichiaraOgg(leggi, inizio, tetto);
                case "cab": return DichiaraCab(leggi, inizio);
                case "wma": case "wmv": return DichiaraAsf(leggi, inizio);
            }
        }
        catch { }
        return null;
    }

    /// <summary>Da una dichiarazione all'esito: scartata se vuota o oltre il massimo.</summary>
    private static EsitoFirma? DaDichiarazione(Dichiarazione? d, long massimo)
    {
        if (d == null || d.Lunghezza <= 0) return null;
        if (d.Lunghezza > massimo) return null;
        var e = new EsitoFirma { Lunghezza = d.Lunghezza, Estensione = d.Estensione };
        if (!d.Chiuso)
        {
            e.LunghezzaStimata = true;
            e.Nota = Loc.T("La registrazione non ha la sua chiusura: l'ultima parte può mancare.",
                           "The recording has no closing page: the last part may be missing.");
        }
        return e;
    }

    // -------------------------------------------------------------------- 7-Zip

    /// <summary>7-Zip: l'intestazione di 32 byte dice dove sta l'indice e quanto è lungo.</summary>
    private static EsitoFirma? Fine7z(LettoreByte leggi, long inizio, long massimo)
        => DaDichiarazione(Dichiara7z(leggi, inizio), massimo);

    private static EsitoFirma? FineOgg(LettoreByte leggi, long inizio, long massimo)
        => DaDichiarazione(DichiaraOgg(leggi, inizio, massimo), massimo);

    private static EsitoFirma? FineCab(LettoreByte leggi, long inizio, long massimo)
        => DaDichiarazione(DichiaraCab(leggi, inizio), massimo);

    private static EsitoFirma? FineAsf(LettoreByte leggi, long inizio, long massimo)
        => DaDichiarazione(DichiaraAsf(leggi, inizio), massimo);

    /// <summary>La lunghezza di un 7-Zip: 32 byte di intestazione, più la posizione e la lunghezza dell'indice.</summary>
    private static Dichiarazione? Dichiara7z(LettoreByte leggi, long inizio)
    {
        byte[]? h = leggi(inizio, 32);
        if (h == null || h.Length < 32) return null;
        if (!Uguale(h, 0, Marchi95.Firma7z)) return null;
        // Only major version 0 is accepted, which is the byte at offset 6.
        if (h[6] != 0) return null;
        // The start-header CRC covers the 20 bytes at 12..31 (index offset, index length, index
        // CRC) and is stored at 8; a random match of the six magic bytes almost never passes this.
        if (Crc32(h, 12, 20) != LettureVolume.U32(h, 8)) return null;
        ulong scostamento = LettureVolume.U64(h, 12);
        ulong lunghezza = LettureVolume.U64(h, 20);
        // Each field is capped at 2^61 - 1 so that 32 + offset + length cannot overflow a long:
        // three values each below 2^61 add up to less than 2^63.
        if (scostamento > (1UL << 61) - 1 || lunghezza > (1UL << 61) - 1) return null;
        return new Dichiarazione { Lunghezza = 32L + (long)scostamento + (long)lunghezza, Estensione = "7z" };
    }

    /// <summary>
    /// Controlla il CRC dell'indice di un 7-Zip. Null se l'indice è troppo grande per controllarlo.
    /// </summary>
    internal static bool? LIndiceDel7zTorna(LettoreByte leggi, long inizio)
    {
        byte[]? h = leggi(inizio, 32);
        if (h == null || h.Length < 32) return false;
        long scostamento = (long)LettureVolume.U64(h, 12);
        long lunghezza = (long)LettureVolume.U64(h, 20);
        // An empty index has nothing to check, so it counts as matching.
        if (lunghezza == 0) return true;
        // The index is read whole into one array, so it is checked only up to 32 MiB; past that
        // the answer is null (unknown), not false, and a length that became negative when cast
        // from the unsigned field also lands here.
        if (lunghezza < 0 || lunghezza > 32L << 20) return null;
        byte[]? parte = leggi(inizio + 32 + scostamento, (int)lunghezza);
        if (parte == null || parte.Length != lunghezza) return false;
        return Crc32(parte, 0, parte.Length) == LettureVolume.U32(h, 28);
    }

    // ------------------------------------------------------------- OGG, Opus e compagnia

    private static Dichiarazione? DichiaraOgg(LettoreByte leggi, long inizio, long tetto)
    {
        // Dalla prima pagina si riconosce il contenuto (e quindi l'estensione),
        // poi si va pagina per pagina: ognuna dice quanto pesa.
        byte[]? primo = PaginaOgg(leggi, inizio);
        if (primo == null) return null;
        // The first page must have the begin-of-stream flag set (0x02); flag 0x04 marks the end of
        // the stream.
        if ((primo[5] & 0x02) == 0) return null;              // la prima pagina deve segnare l'inizio del flusso
        if (!IlCodiceOggTorna(primo)) return null;
        string est = "ogg";
        int quante = primo[26];
        int primaMisura = 27 + quante;
        // An Opus packet starts right at the segment data; Vorbis-style headers such as theora and
        // the FLAC mapping carry a type byte before the name, hence the + 1.
        if (Comincia(primo, primaMisura, "OpusHead")) est = "opus";
        else if (Comincia(primo, primaMisura + 1, "theora")) est = "ogv";
        else if (Comincia(primo, primaMisura + 1, "FLAC")) est = "oga";
        long offset = inizio + primo.Length;
        bool chiuso = (primo[5] & 0x04) != 0;  // pagina di fine flusso
        // Only the first page has its CRC checked. After that pages are chained by their capture
        // pattern and size alone, and the last one read decides whether the stream was closed.
        while (offset - inizio < tetto)
        {
            byte[]? pagina = leggi(offset, 27);
            if (pagina == null || pagina.Length < 27) break;
            if (pagina[0] != 0x4F || pagina[1] != 0x67 || pagina[2] != 0x67 || pagina[3] != 0x53 || pagina[4] != 0) break;
            int quore = pagina[26];
            byte[] misure = quore == 0 ? [] : leggi(offset + 27, quore) ?? [];
            if (misure.Length < quore) break;
            long dati = 27 + quore;
            // Page length = 27 + number of segments + sum of the segment sizes. For example 2
            // segments of 255 and 10: 27 + 2 + 265 = 294 bytes.
            for (int j = 0; j < quore; j++) dati += misure[j];
            offset += dati;
            chiuso = (pagina[5] & 0x04) != 0;
        }
        return new Dichiarazione { Lunghezza = offset - inizio, Estensione = est, Chiuso = chiuso };
    }

    /// <summary>Una pagina Ogg intera: intestazione, tabella delle misure e dati. Null se non è una pagina.</summary>
    private static byte[]? PaginaOgg(LettoreByte leggi, long posizione)
    {
        byte[]? riga = leggi(posizione, 27);
        if (riga == null || riga.Length < 27) return null;
        if (riga[0] != 0x4F || riga[1] != 0x67 || riga[2] != 0x67 || riga[3] != 0x53) return null;
        if (riga[4] != 0) return null;
        int numero = riga[26];
        if (numero == 0) return null;
        byte[]? misure = leggi(posizione + 27, numero);
        if (misure == null || misure.Length < numero) return null;
        int dati = 27 + numero;
        for (int j = 0; j < numero; j++) dati += misure[j];
        byte[]? pagina = leggi(posizione, dati);
        if (pagina == null || pagina.Length != dati) return null;
        return pagina;
    }

    /// <summary>Il CRC-32 della pagina Ogg, calcolato col campo del codice a zero, deve tornare.</summary>
    private static bool IlCodiceOggTorna(byte[] pagina)
    {
        // The table is built lazily without a lock. Two threads can at most build it twice with
        // the same contents.
        if (_tabellaOgg == null)
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n << 24;
                for (int k = 0; k < 8; k++)
                    c = (c & 0x80000000u) != 0 ? (c << 1) ^ 0x04C11DB7u : c << 1;
                t[n] = c;
            }
            _tabellaOgg = t;
        }
        uint atteso = LettureVolume.U32(pagina, 22);
        uint calcolo = 0;
        for (int i = 0; i < pagina.Length; i++)
        {
            // The 4 CRC bytes at 22..25 are counted as zero, as when the CRC was written. The CRC
            // is non-reflected, with initial value 0 and polynomial 04C11DB7.
            byte b = (i >= 22 && i < 26) ? (byte)0 : pagina[i];
            calcolo = (calcolo << 8) ^ _tabellaOgg[((calcolo >> 24) ^ b) & 0xFF];
        }
        return calcolo == atteso;
    }

    // ---------------------------------------------------------------------- CAB

    /// <summary>
    /// CAB: l'intestazione dichiara la lunghezza dell'intero archivio. Si controllano i campi
    /// riservati, la versione e il primo file elencato.
    /// </summary>
    private static Dichiarazione? DichiaraCab(LettoreByte leggi, long inizio)
    {
        byte[]? h = leggi(inizio, 36);
        if (h == null || h.Length < 36) return null;
        if (h[0] != 0x4D || h[1] != 0x53 || h[2] != 0x43 || h[3] != 0x46) return null;
        // Campi riservati a zero.
        if (LettureVolume.U32(h, 4) != 0 || LettureVolume.U32(h, 12) != 0 || LettureVolume.U32(h, 20) != 0)
            return null;
        // Versione 1.0-1.3.
        if (h[25] != 1 || h[24] > 3) return null;
        long peso = LettureVolume.U32(h, 8);
        long primaDiC = LettureVolume.U32(h, 16);
        int cartelle = LettureVolume.U16(h, 26);
        int messi = LettureVolume.U16(h, 28);
        int indicatori = LettureVolume.U16(h, 30);
        if (cartelle == 0 || messi == 0 || (indicatori & ~0x7) != 0) return null;
        // The first file entry must lie after the 36-byte header and fit, with its 16 fixed bytes
        // plus the first byte of the name, inside the declared cabinet.
        if (primaDiC < 36 || primaDiC + 17 > peso) return null;
        // Il primo file: la sua cartella deve esistere e il nome deve cominciare con un carattere stampabile.
        byte[]? folia = leggi(inizio + primaDiC, 17);
        if (folia == null || folia.Length < 17) return null;
        int primoFile = LettureVolume.U16(folia, 8);
        // Folder indexes from FFFD upward are the special "continued" values and are allowed even
        // though they are not below the folder count.
        if (primoFile >= cartelle && primoFile < 0xFFFD) return null;
        if (folia[16] < 0x20) return null;
        return new Dichiarazione { Lunghezza = peso, Estensione = "cab" };
    }

    // ------------------------------------------------------------------ WMA e WMV

    /// <summary>
    /// ASF (WMA e WMV): l'oggetto delle proprietà del file dice la lunghezza; è un WMV se uno
    /// dei flussi è video. Dopo l'intestazione deve seguire l'oggetto dei dati.
    /// </summary>
    private static Dichiarazione? DichiaraAsf(LettoreByte leggi, long inizio)
    {
        byte[]? h = leggi(inizio, 30);
        if (h == null || h.Length < 30 || !Uguale(h, 0, Marchi95.GuidAsfIntestazione)) return null;
        ulong grande = LettureVolume.U64(h, 16);
        uint oggetti = LettureVolume.U32(h, 24);
        // The whole header object is read into memory, so it is accepted only from 54 to 16 MiB.
        if (grande < 54 || grande > 16UL << 20) return null;
        if (oggetti == 0 || oggetti > 1000) return null;
        // The two reserved bytes after the object count must be 1 and 2.
        if (h[28] != 1 || h[29] != 2) return null;
        byte[]? tutto = leggi(inizio, (int)grande);
        if (tutto == null || tutto.Length != (long)grande) return null;
        long peso = -1;
        bool visto = false, haVideo = false;
        int scost = 30;
        for (uint n = 0; n < oggetti && scost + 24 <= tutto.Length; n++)
        {
            ulong punta = LettureVolume.U64(tutto, scost + 16);
            // Each child object must be at least 24 bytes, a GUID plus a size, and end inside the
            // header. Otherwise the whole file is rejected.
            if (punta < 24 || (ulong)(scost + (long)punta) > (ulong)tutto.Length) return null;
            if (Uguale(tutto, scost, Marchi95.GuidAsfProprietaFile) && punta >= 104)
            {
                // The broadcast flag means the file size field is not valid, so such a file cannot
                // be measured.
                if ((LettureVolume.U32(tutto, scost + 88) & 0x1) != 0) return null;  // trasmissione: lunghezza non valida
                ulong p = LettureVolume.U64(tutto, scost + 40);
                if (p > 2305843009213693951UL) return null;
                peso = (long)p;
            }
            else if (Uguale(tutto, scost, Marchi95.GuidAsfProprietaFlusso) && punta >= 40)
            {
                visto = true;
                if (Uguale(tutto, scost + 24, Marchi95.GuidAsfVideo)) haVideo = true;
            }
            scost += (int)punta;
        }
        // At least one stream must be present, and the file must be longer than the header plus
        // the 50-byte head of the data object.
        if (!visto || peso < (long)grande + 50) return null;
        byte[]? dati = leggi(inizio + (long)grande, 16);
        if (dati == null || dati.Length < 16 || !Uguale(dati, 0, Marchi95.GuidAsfDati)) return null;
        return new Dichiarazione { Lunghezza = peso, Estensione = haVideo ? "wmv" : "wma" };
    }

    private static bool Comincia(byte[] dati, int da, string testo)
    {
        if (da < 0 || da + testo.Length > dati.Length) return false;
        for (int i = 0; i < testo.Length; i++) if (dati[da + i] != (byte)testo[i]) return false;
        return true;
    }

    /// <summary>CRC-32 (quello di 7-Zip e ZIP).</summary>
    internal static uint Crc32(byte[] dati, int da, int quanti)
    {
        if (_tabellaCrc32 == null)
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            _tabellaCrc32 = t;
        }
        // Standard reflected CRC-32 (EDB88320) with an initial value of all ones and a final XOR;
        // it is the same value that ZIP and 7-Zip store.
        uint crc = 0xFFFFFFFF;
        for (int i = da; i < da + quanti; i++)
            crc = _tabellaCrc32[(crc ^ dati[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }

    private static uint[]? _tabellaOgg;

    private static uint[]? _tabellaCrc32;

    private static readonly byte[] ContrassegnoUtf8 = [0xEF, 0xBB, 0xBF];

    /// <summary>Le firme e i GUID dei formati misurati dalla loro intestazione.</summary>
    private static class Marchi95
    {
        internal static readonly byte[] Firma7z = [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C];

        internal static readonly byte[] GuidAsfIntestazione =
            [0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11, 0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C];

        internal static readonly byte[] GuidAsfDati =
            [0x36, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11, 0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C];

        internal static readonly byte[] GuidAsfProprietaFile =
            [0xA1, 0xDC, 0xAB, 0x8C, 0x47, 0xA9, 0xCF, 0x11, 0x8E, 0xE4, 0x00, 0xC0, 0x0C, 0x20, 0x53, 0x65];

        internal static readonly byte[] GuidAsfProprietaFlusso =
            [0x91, 0x07, 0xDC, 0xB7, 0xB7, 0xA9, 0xCF, 0x11, 0x8E, 0xE6, 0x00, 0xC0, 0x0C, 0x20, 0x53, 0x65];

        internal static readonly byte[] GuidAsfVideo =
            [0xC0, 0xEF, 0x19, 0xBC, 0x4D, 0x5B, 0xCF, 0x11, 0xA8, 0xFD, 0x00, 0x80, 0x5F, 0x5C, 0x44, 0x2B];
    }
}
