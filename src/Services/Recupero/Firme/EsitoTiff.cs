using System;
using System.Collections.Generic;

namespace BraleTra.Services.Recupero.Firme;

/// <summary>
/// Struttura letta da una intestazione TIFF/NEF/ARW/CR2/DNG.
///
/// Questi formati hanno la stessa intestazione e la stessa struttura dei dati:
/// l'estensione si decide dall'intestazione, dal tag DNG o dal fabbricante in Marca.
/// Il file finisce dove finisce una tabella o un blocco di dati indicato negli indici.
/// </summary>
public sealed class EsitoTiff
{
    public long Lunghezza { get; set; }
    /// <summary>Lunghezza dichiarata da indici, strisce e riquadri, anche oltre lo spazio leggibile; mai meno di Lunghezza.</summary>
    public long LunghezzaDichiarata { get; set; }
    public string Estensione { get; set; } = "tif";
    public string Marca { get; set; } = "";
}

/// <summary>
/// Struttura di un file TIFF: si seguono gli indici (la catena principale, i figli, EXIF e GPS)
/// e il file finisce al dato più lontano che vi é indicato.
/// </summary>
public static class StrutturaTiff
{
    const int MassimiIndici = 64;
    const int MassimeVociPerIndice = 1000;
    const long TettoRagionevole = 8L * 1024 * 1024 * 1024;

    // Byte per elemento di ciascun tipo TIFF.
    static readonly int[] ByteDelTipo = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8, 4 };

    // Etichette dei tag letti: fabbricante, posizioni e lunghezze di strisce, riquadri e anteprima JPEG,
    // indici figli, EXIF, GPS e versione DNG.
    const int TagFabbricante = 271;
    const int TagPosizioniStrisce = 273;
    const int TagLunghezzeStrisce = 279;
    const int TagPosizioniRiquadri = 324;
    const int TagLunghezzeRiquadri = 325;
    const int TagAnteprimaJpeg = 513;
    const int TagLunghezzaAnteprimaJpeg = 514;
    const int TagIndiciFigli = 330;
    const int TagIndiceExif = 34665;
    const int TagIndiceGps = 34853;
    const int TagVersioneDng = 50706;

    /// <summary>
    /// Returns null unless the header, the first directory and at least two readable entries in it
    /// are valid. Lunghezza stays within massimo, while LunghezzaDichiarata may reach up to 8 GB.
    /// </summary>
    public static EsitoTiff? Fine(LettoreByte leggi, long inizio, long massimo)
    {
        var testa = leggi(inizio, 16);
        if (testa is null || testa.Length < 16) return null;
        bool alContrario;
        if (testa[0] == 0x49 && testa[1] == 0x49) alContrario = false;        // II: Intel, little-endian
        else if (testa[0] == 0x4D && testa[1] == 0x4D) alContrario = true;    // MM: Motorola
        else return null;
        if (Numero16(testa, 2, alContrario) != 42) return null;

        long indice = Numero32(testa, 4, alContrario);
        // The first directory must lie after the 8-byte header and inside the readable limit.
        if (indice < 8 || indice >= massimo) return null;

        var esito = new EsitoTiff();
        long arriva = 8;                      // fin dove arrivano i dati dichiarati
        long comunque = 8;                    // fin dove arrivano i dati entro lo spazio leggibile
        bool eDng = false;
        bool primaPagina = true;
        var daFare = new Queue<long>();
        var giaVisti = new HashSet<long>();
        daFare.Enqueue(indice);

        int fatti = 0;
        // The visited set and the caps of 64 directories and 256 queued entries stop loops and
        // runaway chains in a corrupt file.
        while (daFare.Count > 0 && fatti < MassimiIndici)
        {
            long dove = daFare.Dequeue();
            if (dove < 8 || dove >= massimo) continue;
            if (!giaVisti.Add(dove)) continue;
            fatti++;

            var numero = leggi(inizio + dove, 2);
            // A broken first directory rejects the whole file; a broken later directory is simply
            // skipped.
            if (numero is null || numero.Length < 2) { if (primaPagina) return null; continue; }
            int vociIndice = Numero16(numero, 0, alContrario);
            if (vociIndice < 1 || vociIndice > MassimeVociPerIndice) { if (primaPagina) return null; continue; }
            // A directory is 2 bytes of count, 12 bytes per entry, then a 4-byte next offset.
            // Example: 10 entries take 126 bytes.
            int spazio = 2 + vociIndice * 12 + 4;
            if (dove + spazio > massimo) { if (primaPagina) return null; continue; }

            var pagina = leggi(inizio + dove, spazio);
            if (pagina is null || pagina.Length < spazio) { if (primaPagina) return null; continue; }

            comunque = Math.Max(comunque, dove + spazio);
            arriva = Math.Max(arriva, dove + spazio);

            // Posizioni e lunghezze di strisce (tag 273/279), riquadri (tag 324/325) e anteprima JPEG (tag 513/514).
            long[]? posStrisce = null, lunStrisce = null, posRiquadri = null, lunRiquadri = null;
            long offJpi = -1, lenJpi = -1;
            int contate = 0;
            for (int i = 0; i < vociIndice; i++)
            {
                int campo = 2 + i * 12;
                int etichetta = Numero16(pagina, campo, alContrario);
                int tipo = Numero16(pagina, campo + 2, alContrario);
                long quante = Numero32(pagina, campo + 4, alContrario);
                if (tipo < 1 || tipo >= ByteDelTipo.Length) continue;
                if (quante < 0 || quante > 100_000_000) continue;
                contate++;
                // Data of more than 4 bytes lives at an external offset; up to 4 bytes sits inline
                // in the entry itself.
                long grandezza = quante * ByteDelTipo[tipo];
                long dataDove = -1;
                if (grandezza > 4)
                {
                    dataDove = Numero32(pagina, campo + 8, alContrario);
                    if (dataDove < 8) continue;
                    // The declared end may go past massimo, but only up to the 8 GB ceiling; the
                    // readable end counts only data that fits within massimo.
                    if (dataDove + grandezza <= TettoRagionevole) arriva = Math.Max(arriva, dataDove + grandezza);
                    if (dataDove + grandezza > massimo) continue;
                    comunque = Math.Max(comunque, dataDove + grandezza);
                }
                switch (etichetta)
                {
                    case TagFabbricante:
                        esito.Marca = Testo(leggi, inizio, pagina, campo, alContrario, tipo, quante, dataDove);
                        break;
                    case TagVersioneDng:
                        eDng = true;
                        break;
                    case TagPosizioniStrisce:
                        posStrisce = Numeri(leggi, inizio, pagina, campo, alContrario, tipo, quante, dataDove);
                        break;
                    case TagLunghezzeStrisce:
                        lunStrisce = Numeri(leggi, inizio, pagina, campo, alContrario, tipo, quante, dataDove);
                        break;
                    case TagPosizioniRiquadri:
                        posRiquadri = Numeri(leggi, inizio, pagina, campo, alContrario, tipo, quante, dataDove);
                        break;
                    case TagLunghezzeRiquadri:
                        lunRiquadri = Numeri(leggi, inizio, pagina, campo, alContrario, tipo, quante, dataDove);
                        break;
                    case TagAnteprimaJpeg:
                        // The JPEG preview offset and length are read as single inline values.
                        offJpi = Numero(pagina, campo, alContrario, tipo);
                        break;
                    case TagLunghezzaAnteprimaJpeg:
                        lenJpi = Numero(pagina, campo, alContrario, tipo);
                        break;
                    case TagIndiciFigli:
                    case TagIndiceExif:
                    case TagIndiceGps:
                        var figli = Numeri(leggi, inizio, pagina, campo, alContrario, tipo, quante, dataDove);
                        if (figli is not null)
                            foreach (long ff in figli)
                                if (daFare.Count < 256 && ff >= 8 && ff < massimo) daFare.Enqueue(ff);
                        break;
                }
            }
            if (primaPagina && contate < 2) return null;
            primaPagina = false;

            // Fine dei dati di strisce e riquadri: entro lo spazio leggibile per la lunghezza,
            // entro il tetto per la lunghezza dichiarata.
            comunque = Math.Max(comunque, FineDegliElenchi(posStrisce, lunStrisce, massimo));
            comunque = Math.Max(comunque, FineDegliElenchi(posRiquadri, lunRiquadri, massimo));
            arriva = Math.Max(arriva, FineDegliElenchi(posStrisce, lunStrisce, TettoRagionevole));
            arriva = Math.Max(arriva, FineDegliElenchi(posRiquadri, lunRiquadri, TettoRagionevole));
            if (offJpi > 0 && lenJpi > 0)
            {
                long fineJpi = offJpi + lenJpi;
                if (fineJpi <= TettoRagionevole) arriva = Math.Max(arriva, fineJpi);
                if (fineJpi <= massimo) comunque = Math.Max(comunque, fineJpi);
            }

            // La pagina successiva nella catena.
            long successiva = Numero32(pagina, 2 + vociIndice * 12, alContrario);
            if (successiva >= 8 && successiva < massimo) daFare.Enqueue(successiva);
        }

        // No data beyond the header means the file is rejected.
        if (comunque <= 8 || comunque > massimo) return null;

        esito.Lunghezza = comunque;
        esito.LunghezzaDichiarata = Math.Max(arriva, comunque);
        esito.Estensione = Sigla(testa, esito.Marca, eDng);
        return esito;
    }

    // Un CR2 porta "CR" subito dopo l'intestazione; poi conta il tag DNG, poi il fabbricante.
    static string Sigla(byte[] testa, string marca, bool eDng)
    {
        // Bytes 8 and 9 are ASCII "CR". This check runs before DNG and the maker name, so it takes
        // priority over both.
        if (testa.Length >= 11 && testa[8] == 0x43 && testa[9] == 0x52) return "cr2";
        if (eDng) return "dng";
        string m = (marca ?? "").ToUpperInvariant();
        if (m.StartsWith("NIKON", StringComparison.Ordinal)) return "nef";
        if (m.StartsWith("SONY", StringComparison.Ordinal)) return "arw";
        return "tif";
    }

    // La posizione piú lontana raggiungibile tramite i dati registrati in questa pagina: fine di ciascuna strisce/riquadri.
    static long FineDegliElenchi(long[]? posizioni, long[]? lunghezze, long massimo)
    {
        if (posizioni is null || lunghezze is null) return 0;
        long fine = 0;
        int quante = Math.Min(posizioni.Length, lunghezze.Length);
        for (int i = 0; i < quante; i++)
        {
            long dove = posizioni[i], grandezza = lunghezze[i];
            if (dove < 0 || grandezza < 0) continue;
            long f = dove + grandezza;
            if (f <= massimo && f > fine) fine = f;
        }
        return fine;
    }

    /// <summary>
    /// Only SHORT, LONG and IFD types are read; any other type yields null. When the values fit in
    /// 4 bytes they are taken from the entry itself, at b+8.
    /// </summary>
    static long[]? Numeri(LettoreByte leggi, long inizio, byte[] indice, int b, bool alContrario, int tipo, long quante, long dove)
    {
        if (tipo != 3 && tipo != 4 && tipo != 13) return null;   // SHORT, LONG, IFD
        if (quante <= 0 || quante > 200_000) return null;        // più di 800 KB di numeri in un campo: un file cosí non esiste
        int grandeCadaUno = ByteDelTipo[tipo];
        long gruppo = quante * grandeCadaUno;
        byte[]? dati; int comincia;
        if (gruppo <= 4) { dati = indice; comincia = b + 8; }
        else
        {
            if (dove < 0) return null;
            dati = leggi(inizio + dove, (int)gruppo);
            if (dati is null || dati.Length < gruppo) return null;
            comincia = 0;
        }
        var risultato = new long[quante];
        for (int i = 0; i < quante; i++)
            risultato[i] = grandeCadaUno == 2
                ? Numero16(dati, comincia + i * 2, alContrario)
                : Numero32(dati, comincia + i * 4, alContrario);
        return risultato;
    }

    static long Numero(byte[] indice, int b, bool alContrario, int tipo)
    {
        if (tipo == 3) return Numero16(indice, b + 8, alContrario);
        if (tipo == 4 || tipo == 13) return Numero32(indice, b + 8, alContrario);
        return -1;
    }

    static string Testo(LettoreByte leggi, long inizio, byte[] indice, int b, bool alContrario, int tipo, long quante, long dove)
    {
        // Reads at most 64 ASCII characters and stops at the first NUL or non-printable byte.
        if (tipo != 2 || quante <= 0) return "";                  // ASCII
        int quanti = (int)Math.Min(quante, 64);
        byte[]? dati; int comincia;
        if (quante <= 4) { dati = indice; comincia = b + 8; }
        else
        {
            if (dove < 0) return "";
            dati = leggi(inizio + dove, quanti);
            if (dati is null || dati.Length == 0) return "";
            comincia = 0;
            quanti = Math.Min(quanti, dati.Length);
        }
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < quanti && comincia + i < dati.Length; i++)
        {
            byte c = dati[comincia + i];
            if (c == 0 || c < 32 || c > 126) break;
            sb.Append((char)c);
        }
        return sb.ToString().Trim();
    }

    // Ordine di lettura: integer a 16 e 32 bit, big-endian o little-endian secondo l'intestazione TIFF.
    static int Numero16(byte[] dati, int i, bool alContrario)
    {
        // Out-of-range indexes return 0, and a 0 fails the callers' checks such as the minimum
        // offset of 8.
        if (dati is null || i < 0 || i + 2 > dati.Length) return 0;
        return alContrario ? (dati[i] << 8) | dati[i + 1] : dati[i] | (dati[i + 1] << 8);
    }

    static long Numero32(byte[] dati, int i, bool alContrario)
    {
        if (dati is null || i < 0 || i + 4 > dati.Length) return 0;
        return alContrario
            ? ((long)dati[i] << 24) | ((long)dati[i + 1] << 16) | ((long)dati[i + 2] << 8) | dati[i + 3]
            : dati[i] | ((long)dati[i + 1] << 8) | ((long)dati[i + 2] << 16) | ((long)dati[i + 3] << 24);
    }
}
