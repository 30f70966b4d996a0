using System;

namespace BraleTra.Services.Recupero;

/// <summary>Letture esatte dal volume: si sa sempre quanti byte sono arrivati davvero,
/// la stessa cosa per tutti i lettori.</summary>
public static class LettureVolume
{
    /// <summary>Un blocco dal punto giusto. Puo' leggere meno di quanto chiesto (fine del volume):
    /// i byte che mancano restano a zero, e letti dice quanti sono buoni.</summary>
    public static byte[] Blocco(this ILettoreVolume lettore, long posizione, int quanti, out int letti)
    {
        if (lettore == null) throw new ArgumentNullException(nameof(lettore));
        // Zero is allowed and returns an empty block with letti 0.
        if (quanti < 0) throw new ArgumentOutOfRangeException(nameof(quanti));
        var blocco = new byte[quanti];
        letti = 0;
        while (letti < quanti)
        {
            int n = lettore.Leggi(posizione + letti, blocco, letti, quanti - letti);
            // A reader returning 0 ends the loop, so a short volume leaves the tail of the block
            // at zero.
            if (n <= 0) break;
            letti += n;
        }
        return blocco;
    }
    public static byte[] Blocco(this ILettoreVolume lettore, long posizione, int quanti) => Blocco(lettore, posizione, quanti, out _);

    /// <summary>Numeri little-endian letti dal buffer; fuori dai limiti tornano zero.</summary>
    public static ushort U16(byte[] b, int i)
    {
        // Little-endian: bytes 0x34, 0x12 give 0x1234.
        return b == null || i < 0 || i + 2 > b.Length ? (ushort)0 : (ushort)(b[i] | (b[i + 1] << 8));
    }
    public static uint U32(byte[] b, int i)
    {
        return b == null || i < 0 || i + 4 > b.Length
            ? 0u : (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24));
    }
    public static ulong U64(byte[] b, int i)
    {
        // Low word first: the first four bytes are the low 32 bits.
        return b == null || i < 0 || i + 8 > b.Length ? 0UL : U32(b, i) | ((ulong)U32(b, i + 4) << 32);
    }
}
