using System.Collections.Generic;
using System.Text;

namespace BraleTra.Services.Recupero.Ntfs;

/// <summary>Un record della tabella dei file ($MFT), già sistemato su tutti i settori che lo compongono.</summary>
public sealed class RecordMft
{
    private const uint FineAttributi = 0xFFFFFFFF;

    private RecordMft() { }

    public byte[] Dati { get; private set; } = null!;
    public long Numero { get; private set; }
    public bool InUso { get; private set; }
    public bool Cartella { get; private set; }
    public ushort Sequenza { get; private set; }

    /// <summary>Verifica l'intestazione FILE e applica la correzione dei settori (update sequence).</summary>
    public static RecordMft? Leggi(byte[] grezzo, long numero, int byteSettore)
    {
        // A header shorter than 48 bytes cannot hold the fields read below (flags at 22, sequence
        // at 16, first attribute at 20, used size at 24).
        if (grezzo == null || grezzo.Length < 48) return null;
        if (grezzo[0] != (byte)'F' || grezzo[1] != (byte)'I' || grezzo[2] != (byte)'L' || grezzo[3] != (byte)'E')
            return null; // record vuoto o non in uso (firma BAAD quando danneggiato)

        // The fixup rewrites sector tails in place, so it works on a copy and leaves the caller's
        // buffer untouched.
        var dati = (byte[])grezzo.Clone();
        if (!ApplicaCorrezioneSettori(dati, byteSettore)) return null;

        // Bit 0x01 marks the record in use and bit 0x02 marks a directory; a deleted file has both
        // bits clear.
        ushort stato = LettureVolume.U16(dati, 22);
        return new RecordMft
        {
            Dati = dati,
            Numero = numero,
            Sequenza = LettureVolume.U16(dati, 16),
            InUso = (stato & 0x01) != 0,
            Cartella = (stato & 0x02) != 0,
        };
    }

    /// <summary>
    /// La parola in coda a ogni settore deve corrispondere alla firma dell'array di correzione;
    /// al suo posto va poi rimesso il valore originale conservato nell'array. Se non torna, il record è sporco.
    /// </summary>
    private static bool ApplicaCorrezioneSettori(byte[] dati, int byteSettore)
    {
        // Offset 4 holds where the fixup array starts and offset 6 how many words it has: the
        // signature word first, then one saved word per sector.
        int offset = LettureVolume.U16(dati, 4);
        int quanti = LettureVolume.U16(dati, 6); // 1 + numero di settori
        // The whole array must fit inside the record, otherwise the saved words below would be
        // read past the end.
        if (quanti < 1 || offset <= 0 || offset + quanti * 2 > dati.Length) return false;

        ushort firma = LettureVolume.U16(dati, offset);
        for (int i = 1; i < quanti; i++)
        {
            // The last two bytes of sector i. With 512-byte sectors and a 1024-byte record:
            // offsets 510 and 1022.
            int posto = i * byteSettore - 2;
            if (posto < 0 || posto + 2 > dati.Length) return false;
            if (LettureVolume.U16(dati, posto) != firma) return false; // sul disco un settore non era stato scritto per intero
            int sostituto = offset + i * 2;
            dati[posto] = dati[sostituto];
            dati[posto + 1] = dati[sostituto + 1];
        }
        return true;
    }

    /// <summary>Tutti gli attributi del record, nell'ordine in cui sono memorizzati.</summary>
    public IEnumerable<AttributoNtfs> Attributi()
    {
        int posizione = LettureVolume.U16(Dati, 20);
        // The used size at offset 24 is capped at the buffer, so a corrupt value cannot push the
        // walk past the data.
        int limite = (int)System.Math.Min(LettureVolume.U32(Dati, 24), Dati.Length);
        if (limite <= 0 || limite > Dati.Length) limite = Dati.Length;

        int quanti = 0;
        // The 256-attribute cap ends the loop on a corrupt record whose lengths keep it inside the
        // limit forever.
        while (posizione >= 0 && posizione + 8 <= limite && quanti++ < 256)
        {
            uint tipo = LettureVolume.U32(Dati, posizione);
            if (tipo == FineAttributi) yield break;
            // Both a zero length and an overrun end the walk, because a zero length would never
            // advance the position.
            int lunghezza = (int)LettureVolume.U32(Dati, posizione + 4);
            // Un attributo a cavallo sulla fine del record non si legge.
            if (lunghezza <= 0 || posizione + lunghezza > limite) yield break;
            var attributo = LeggiAttributo(posizione, lunghezza, tipo);
            if (attributo != null) yield return attributo;
            posizione += lunghezza;
        }
    }

    /// <summary>
    /// L'intestazione dell'attributo sta per intero dentro il record e dentro la lunghezza dichiarata:
    /// 24 byte per un attributo residente, 64 per uno non residente.
    /// </summary>
    internal static bool IntestazioneIntera(int byteScheda, int posizione, int lunghezza, bool nonResidente)
    {
        // 24 bytes are enough for a resident header, whose value fields end at 22; a non-resident
        // one reads the real size at 48 and needs 64.
        int intestazione = nonResidente ? 64 : 24;
        return posizione >= 0 && lunghezza >= intestazione && posizione + (long)intestazione <= byteScheda;
    }

    /// <summary>L'attributo di un certo tipo (come $DATA); null se non c'è.</summary>
    public AttributoNtfs? Attributo(uint tipo)
    {
        foreach (var a in Attributi())
            if (a.Tipo == tipo && a.Nome.Length == 0) return a;
        return null;
    }

    // ------------------------------------------------------------------ singoli attributi

    private AttributoNtfs? LeggiAttributo(int posizione, int lunghezza, uint tipo)
    {
        // Un attributo con l'intestazione troncata non si legge.
        if (!IntestazioneIntera(Dati.Length, posizione, lunghezza,
                                posizione + 8 < Dati.Length && Dati[posizione + 8] != 0))
            return null;
        var attributo = new AttributoNtfs
        {
            Tipo = tipo,
            NonResidente = Dati[posizione + 8] != 0,
            Segnali = LettureVolume.U16(Dati, posizione + 12),
        };
        int lunghezzaNome = Dati[posizione + 9];
        int inizioNome = LettureVolume.U16(Dati, posizione + 10);
        if (lunghezzaNome > 0 && posizione + inizioNome + lunghezzaNome * 2 <= Dati.Length)
            attributo.Nome = Encoding.Unicode.GetString(Dati, posizione + inizioNome, lunghezzaNome * 2);

        if (!attributo.NonResidente)
        {
            int lunghezzaValore = (int)LettureVolume.U32(Dati, posizione + 16);
            int inizioValore = LettureVolume.U16(Dati, posizione + 20);
            // The offset sum is done in long so that a huge declared length cannot wrap and pass
            // the check.
            if (lunghezzaValore < 0 || (long)posizione + inizioValore + lunghezzaValore > Dati.Length) return null;
            attributo.ValoreResidente = new byte[lunghezzaValore];
            System.Array.Copy(Dati, posizione + inizioValore, attributo.ValoreResidente, 0, lunghezzaValore);
            attributo.DimensioneReale = lunghezzaValore;
            return attributo;
        }

        // A non-resident attribute's value size is at offset 48; the run list offset is at 32.
        attributo.DimensioneReale = (long)LettureVolume.U64(Dati, posizione + 48);
        int inizioTratti = LettureVolume.U16(Dati, posizione + 32);
        // An attribute with no run list is still returned, with no runs, and the caller then marks
        // it as having no content location.
        if (inizioTratti <= 0 || posizione + inizioTratti >= posizione + lunghezza) return attributo;

        foreach (var tratto in LeggiTratti(Dati, posizione + inizioTratti, posizione + lunghezza))
            attributo.Tratti.Add(tratto);
        return attributo;
    }

    /// <summary>
    /// I tratti sono codificati in modo compatto: il primo byte dice quanti sono i byte della lunghezza e
    /// quanti quelli dello spostamento, ed è lo spostamento rispetto a dove sta il tratto precedente — per
    /// questo il suo segno conta.
    /// </summary>
    internal static IList<TrattoCluster> LeggiTratti(byte[] dati, int posizione, int limite)
    {
        var tratti = new List<TrattoCluster>();
        long posizioneUltimoCluster = 0;
        while (posizione < limite && posizione < dati.Length && dati[posizione] != 0)
        {
            // Low nibble: bytes of the length. High nibble: bytes of the offset. For 0x21: a
            // 1-byte length and a 2-byte offset.
            int quantiLunghezza = dati[posizione] & 0x0F;
            int quantiSpostamento = (dati[posizione] >> 4) & 0x0F;
            posizione++;
            if (quantiLunghezza == 0 || posizione + quantiLunghezza + quantiSpostamento > dati.Length) break;

            long quanti = SenzaSegno(dati, posizione, quantiLunghezza);
            posizione += quantiLunghezza;

            // A zero offset nibble marks a sparse run, which never moves the last cluster
            // position.
            if (quantiSpostamento == 0)
            {
                // Spostamento nullo: i clusters non esistono sul disco, e al posto loro si leggono zeri.
                tratti.Add(new TrattoCluster(-1, quanti, true));
                continue;
            }

            // Each offset is relative to the previous run's start. Example: runs at +100 and then
            // -40 start at clusters 100 and 60.
            posizioneUltimoCluster += ConSegno(dati, posizione, quantiSpostamento);
            posizione += quantiSpostamento;
            if (quanti <= 0) break;
            tratti.Add(new TrattoCluster(posizioneUltimoCluster, quanti, false));
            // Corrupt data could otherwise fill memory with runs.
            if (tratti.Count > 65536) break; // record corrotto
        }
        return tratti;
    }

    private static long SenzaSegno(byte[] dati, int posizione, int quanti)
    {
        long valore = 0;
        for (int i = quanti - 1; i >= 0; i--) valore = (valore << 8) | dati[posizione + i];
        return valore;
    }

    private static long ConSegno(byte[] dati, int posizione, int quanti)
    {
        long valore = 0;
        for (int i = quanti - 1; i >= 0; i--) valore = (valore << 8) | dati[posizione + i];
        // Sign-extends the little-endian value from its top byte: one byte 0xFF becomes -1.
        long segno = 1L << (quanti * 8 - 1);
        if ((valore & segno) != 0) valore -= segno << 1;
        return valore;
    }

    // ------------------------------------------------------------------ nomi e date

    /// <summary>Tutti i nomi con cui il file è conosciuto (Windows, DOS, e varianti).</summary>
    public IList<NomeNtfs> Nomi()
    {
        var nomi = new List<NomeNtfs>();
        foreach (var a in Attributi())
        {
            // 0x30 is the file name attribute; 66 bytes is its fixed part before the UTF-16 name.
            if (a.Tipo != 0x30 || a.ValoreResidente == null || a.ValoreResidente.Length < 66) continue;
            byte[] v = a.ValoreResidente;
            ulong riferimento = LettureVolume.U64(v, 0);
            int lunghezza = v[64];
            if (66 + lunghezza * 2 > v.Length) continue;
            nomi.Add(new NomeNtfs
            {
                Nome = Encoding.Unicode.GetString(v, 66, lunghezza * 2),
                RecordPadre = (long)(riferimento & 0xFFFFFFFFFFFF),
                SequenzaPadre = (ushort)(riferimento >> 48),
                Spazio = v[65],
            });
        }
        return nomi;
    }

    /// <summary>Il nome da usare: quello vero, non la copia corta solo-DOS (in maiuscolo all'antica).</summary>
    public NomeNtfs? NomeMigliore()
    {
        NomeNtfs? soloDos = null;
        foreach (var n in Nomi())
        {
            if (n.Nome.Length == 0) continue;
            // A full name wins as soon as it appears; the first DOS-only one is kept only as a
            // fallback.
            if (!n.SoloDos) return n;
            soloDos ??= n;
        }
        return soloDos;
    }

    /// <summary>Date dell'attributo delle informazioni standard.</summary>
    public bool Date(out System.DateTime? creazione, out System.DateTime? modifica, out System.DateTime? cambioScheda)
    {
        creazione = modifica = cambioScheda = null;
        var attributo = Attributo(0x10);
        // 0x10 is standard information; its first 32 bytes hold four FILETIMEs, of which three are
        // read.
        if (attributo?.ValoreResidente == null || attributo.ValoreResidente.Length < 32) return false;
        byte[] v = attributo.ValoreResidente;
        creazione = DaFiletime(LettureVolume.U64(v, 0));
        modifica = DaFiletime(LettureVolume.U64(v, 8));
        cambioScheda = DaFiletime(LettureVolume.U64(v, 16));
        return true;
    }

    private static System.DateTime? DaFiletime(ulong valore)
    {
        // Zero means no date. Values above long.MaxValue, and out-of-range ones caught below, give
        // null rather than an exception.
        if (valore == 0 || valore > long.MaxValue) return null;
        try { return System.DateTime.FromFileTimeUtc((long)valore).ToLocalTime(); }
        catch { return null; }
    }
}
