/*
 * Decides whether recovered image bytes really form a picture that opens. It returns a message for
 * the user when they don't and null otherwise. CosaNonVa is the entry point. JPEG data first goes
 * through CatenaJpegSana, a cheap byte walk over the segment chain that hands off to
 * DentroIDatiTuttoTorna at the start of scan. Types that WPF can decode and that fit under
 * TettoDecodifica are then fully decoded by SiApreDavvero. ScaldaInSottofondo can be called early
 * so the first real decode doesn't pay WPF's start-up cost; the shared _scaldato flag makes every
 * later call return at once.
 */
using System;
using System.Windows.Media.Imaging;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero.Integrita
{
    /// <summary>
    /// Prova che un'immagine ritrovata si apra davvero: prima la catena dei marcatori del
    /// JPEG, poi la decodifica vera con WPF.
    /// </summary>
    internal static class ProvaDiApertura
    {
        /// <summary>
        /// Byte ceiling for the real decode: 64 MB, that is 67,108,864 bytes. Larger data skips
        /// SiApreDavvero in CosaNonVa, which then reports nothing wrong.
        /// </summary>
        public const long TettoDecodifica = 64L * 1024 * 1024;

        /// <summary>I tipi che la decodifica di WPF sa aprire.</summary>
        public static bool ETipoConDecodifica(string estensione)
        {
            // A null extension becomes empty and one or more leading dots are dropped, so ".JPG"
            // and "jpg" both match; anything else, including empty, gives false.
            switch ((estensione ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "jpg": case "png": case "gif": case "bmp": case "tif": case "jpeg": case "tiff":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Il JPEG si legge PRIMA di decodificarlo: la catena dei marcatori costa poco,
        /// la decodifica molto. Dentro i dati dell'immagine il byte FF00 vale un FF e i
        /// marcatori di ripartenza si saltano; un secondo inizio di JPEG attaccato non passa.</summary>
        public static bool CatenaJpegSana(byte[] dati, out string perche)
        {
            perche = "";
            if (dati == null || dati.Length < 4)
            {
                perche = "troppo corto";
                return false;
            }
            if (dati[0] != 0xFF || dati[1] != 0xD8)
            {
                perche = "non comincia con l'inizio di un JPEG";
                return false;
            }
            // p starts right after the two start bytes. conosciuti counts the segments and
            // standalone markers passed, so an end marker straight after the start (FF D8 FF D9)
            // returns false instead of passing an empty image.
            int p = 2, conosciuti = 0;
            while (p + 1 < dati.Length)
            {
                if (dati[p] != 0xFF)
                {
                    perche = "la catena dei segmenti si interrompe";
                    return false;
                }
                // A run of FF bytes is fill before a marker code; skipping all of it makes the
                // next byte read the marker itself.
                while (p < dati.Length && dati[p] == 0xFF)
                {
                    p++;
                }
                if (p >= dati.Length)
                {
                    perche = "la catena finisce a meta'";
                    return false;
                }
                byte m = dati[p];
                p++;
                if (m == 0xD8)
                {
                    perche = "ci sono due inizi di JPEG attaccati";
                    return false;
                }
                if (m == 0xD9)
                {
                    return conosciuti > 0;
                }
                // Start of scan ends the header walk. p now sits on the scan header's length
                // bytes, which DentroIDatiTuttoTorna walks like data because only FF-prefixed
                // pairs matter there.
                if (m == 0xDA)
                {
                    if (conosciuti == 0)
                    {
                        perche = "i dati arrivano prima delle intestazioni";
                        return false;
                    }
                    return DentroIDatiTuttoTorna(dati, p, out perche);
                }
                // TEM and the restart markers D0 to D7 carry no length field, so only the marker
                // byte is consumed.
                if (m == 0x01 || (m >= 0xD0 && m <= 0xD7))
                {
                    conosciuti++;
                    continue;
                }
                if (!MarcatoreConosciuto(m))
                {
                    perche = "marcatore non valido (0x" + m.ToString("x2") + ")";
                    return false;
                }
                if (p + 1 >= dati.Length)
                {
                    perche = "la lunghezza del segmento e' tagliata";
                    return false;
                }
                // The big-endian length counts its own two bytes but not the marker, so p += lungo
                // lands on the next FF. For example, 00 10 skips 16 bytes. A value under 2 would
                // leave p inside its own length.
                int lungo = (dati[p] << 8) | dati[p + 1];
                if (lungo < 2)
                {
                    perche = "lunghezza di segmento impossibile";
                    return false;
                }
                p += lungo;
                conosciuti++;
                // p equal to the array length is allowed. The loop then ends and falls through to
                // the "doesn't reach the image data" reason.
                if (p > dati.Length)
                {
                    perche = "un segmento esce dal file";
                    return false;
                }
            }
            perche = "la catena non arriva ai dati dell'immagine";
            return false;
        }

        /// <summary>
        /// Walks entropy-coded data from da and needs an end marker to pass. The loop stops one
        /// byte before the end because every check reads a pair p, p+1.
        /// </summary>
        private static bool DentroIDatiTuttoTorna(byte[] dati, int da, out string perche)
        {
            perche = "";
            int p = da;
            while (p < dati.Length - 1)
            {
                if (dati[p] != 0xFF)
                {
                    p++;
                    continue;
                }
                byte m = dati[p + 1];
                // FF 00 stands for a data byte of value FF, so both bytes are consumed.
                if (m == 0x00)
                {
                    p += 2;
                    continue;
                }
                // For FF FF, advance by one only, so the second FF is re-examined as the prefix of
                // a marker.
                if (m == 0xFF)
                {
                    p++;
                    continue;
                }
                if (m >= 0xD0 && m <= 0xD7)
                {
                    p += 2;
                    continue;
                }
                if (m == 0xD9)
                {
                    return true;
                }
                if (m == 0xD8)
                {
                    perche = "ci sono due inizi di JPEG attaccati";
                    return false;
                }
                // Any other known marker, such as a table segment between scans, is skipped whole.
                // p += 2 + lungo covers the marker pair and the segment; for example, FF C4 00 1F
                // advances p by 33.
                if (!MarcatoreConosciuto(m))
                {
                    perche = "marcatore non valido dentro i dati (0x" + m.ToString("x2") + ")";
                    return false;
                }
                // The two length bytes sit at p+2 and p+3 and both must be inside the array.
                if (p + 3 >= dati.Length)
                {
                    perche = "la lunghezza del segmento e' tagliata";
                    return false;
                }
                int lungo = (dati[p + 2] << 8) | dati[p + 3];
                if (lungo < 2)
                {
                    perche = "lunghezza di segmento impossibile";
                    return false;
                }
                p += 2 + lungo;
                if (p > dati.Length)
                {
                    perche = "un segmento esce dal file";
                    return false;
                }
            }
            perche = "i dati finiscono senza la chiusura dell'immagine";
            return false;
        }

        /// <summary>Marcatori con un segmento e la sua lunghezza: SOFn, DHT, JPG, DAC, SOS, DQT,
        /// DNL, DRI, DHP, EXP, APPn, JPGn e COM.</summary>
        private static bool MarcatoreConosciuto(byte m)
        {
            // True for C0 to CF, DA to DF, E0 to EF, F0 to FD and FE. Any other code that reaches
            // this check makes the callers fail with an "invalid marker" reason.
            if ((m >= 0xC0 && m <= 0xCF) && m != 0xC8)
            {
                return true;
            }
            if (m == 0xC8)
            {
                return true;
            }
            if (m >= 0xDA && m <= 0xDF)
            {
                return true;
            }
            if (m >= 0xE0 && m <= 0xEF)
            {
                return true;
            }
            if (m >= 0xF0 && m <= 0xFD)
            {
                return true;
            }
            if (m == 0xFE)
            {
                return true;
            }
            return false;
        }

        /// <summary>Sveglia una volta sola, in sottofondo, gli encoder e i decoder di WPF con
        /// un'immagine di 8x8, cosi' la prima prova vera non ne paga il costo.</summary>
        private static int _scaldato;

        public static void ScaldaInSottofondo()
        {
            // Exchange sets the flag and returns the old value atomically, so only the first
            // caller on any thread starts the warm-up task.
            if (System.Threading.Interlocked.Exchange(ref _scaldato, 1) == 1)
            {
                return;
            }
            // The work runs on the thread pool and the caller doesn't wait. Encoding a blank 8x8
            // picture as JPEG and as PNG, then decoding each through SiApreDavvero, exercises both
            // encoders and both decoders.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Rgb24 uses 3 bytes per pixel, so the stride is 24 and the buffer is 192 zero
                    // bytes.
                    byte[] px = new byte[8 * 8 * 3];
                    BitmapSource fotogramma = BitmapSource.Create(8, 8, 96, 96,
                        System.Windows.Media.PixelFormats.Rgb24, null, px, 8 * 3);
                    BitmapEncoder[] encoder = new BitmapEncoder[] { new JpegBitmapEncoder(), new PngBitmapEncoder() };
                    for (int k = 0; k < encoder.Length; k++)
                    {
                        encoder[k].Frames.Add(BitmapFrame.Create(fotogramma));
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            encoder[k].Save(ms);
                            string perche;
                            SiApreDavvero(ms.ToArray(), out perche);
                        }
                    }
                }
                catch
                {
                    // niente da scaldare, non si rompe per questo
                }
            });
        }

        /// <summary>Decodifica davvero il primo fotogramma e ne copia i pixel, con un tetto di
        /// 512 MB alla misura dichiarata.</summary>
        public static bool SiApreDavvero(byte[] dati, out string perche)
        {
            perche = "";
            if (dati == null || dati.Length == 0)
            {
                perche = "non c'e' contenuto";
                return false;
            }
            try
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(dati, false))
                {
                    // OnLoad decodes everything while the stream is open, so format errors surface
                    // inside this try. PreservePixelFormat keeps the file's own format, so
                    // BitsPerPixel reflects the data.
                    BitmapDecoder dec = BitmapDecoder.Create(
                        ms,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    if (dec.Frames == null || dec.Frames.Count == 0)
                    {
                        perche = "l'immagine non ha nessun fotogramma";
                        return false;
                    }
                    BitmapFrame frame = dec.Frames[0];
                    if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0)
                    {
                        perche = "l'immagine ha una misura impossibile";
                        return false;
                    }
                    // 32 bits per pixel is assumed when the format reports none.
                    int bpp = frame.Format.BitsPerPixel > 0 ? frame.Format.BitsPerPixel : 32;
                    // The stride is rounded up to whole bytes. Width 10 at 1 bit gives (10+7)/8 =
                    // 2 bytes. 4000x3000 at 24 bits gives a stride of 12,000 and 36,000,000 bytes,
                    // under the 536,870,912-byte ceiling.
                    int passo = (frame.PixelWidth * bpp + 7) / 8;
                    long pixelByteLong = (long)passo * frame.PixelHeight;
                    if (pixelByteLong <= 0 || pixelByteLong > 512L * 1024 * 1024)
                    {
                        perche = "l'immagine dichiara una misura fuori scala";
                        return false;
                    }
                    byte[] px = new byte[pixelByteLong];
                    // Copying the pixels forces the full decode. A failure throws and becomes the
                    // reason in the catch.
                    frame.CopyPixels(px, passo, 0);
                    return true;
                }
            }
            catch (Exception e)
            {
                perche = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Null means either that the checks passed or that they could not run: empty data, a type
        /// WPF doesn't decode, or data over TettoDecodifica. So null alone is not proof that the
        /// file opens.
        /// </summary>
        public static string CosaNonVa(byte[] dati, string estensione)
        {
            string ext = (estensione ?? "").TrimStart('.').ToLowerInvariant();
            if (dati == null || dati.Length == 0)
            {
                return null;
            }
            if (ext == "jpg" || ext == "jpeg")
            {
                string prima;
                // The marker-chain reason is only logged; the user gets a generic damaged-file
                // message.
                if (!CatenaJpegSana(dati, out prima))
                {
                    Log.Info("recupero",
                        "JPEG scartato dalla catena dei marcatori: " + prima);
                    return Loc.T("Il file è danneggiato: dentro non è un'immagine valida.", "The file is damaged: what is inside isn't a valid image.");
                }
            }
            if (!ETipoConDecodifica(ext))
            {
                return null;
            }
            if (dati.Length > TettoDecodifica)
            {
                return null;
            }
            string perche;
            if (!SiApreDavvero(dati, out perche))
            {
                Log.Info("recupero", "Immagine che non si apre (" + ext + "): " + perche);
                return Loc.T("Il file è danneggiato: non si apre.", "The file is damaged: it doesn't open.");
            }
            return null;
        }
    }
}
