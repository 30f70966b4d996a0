using System;
using System.Text;

namespace BraleTra.Services.Recupero.Ntfs
{
    /// <summary>
    /// Geometria di un volume NTFS, letta dal settore di avvio: dimensione del settore, del cluster,
    /// posizione della MFT principale e della copia di riserva, dimensione di un record.
    /// </summary>
    public sealed class GeometriaNtfs
    {
        public int ByteSettore { get; private set; }
        public int SettoriPerCluster { get; private set; }
        public long ByteCluster => (long)ByteSettore * SettoriPerCluster;
        public long InizioMft { get; private set; }
        public long InizioMftRiserva { get; private set; } // in byte
        public int ByteRecord { get; private set; }
        public long ByteVolume { get; private set; }
        public ulong NumeroSerie { get; private set; }

        /// <summary>Posizione su disco di un cluster logico, in byte.</summary>
        public long PosizioneCluster(long cluster) => cluster < 0 ? -1 : cluster * ByteCluster;

        /// <summary>
        /// Legge e valida il settore di avvio. Restituisce null se il volume non è NTFS o se la
        /// geometria è implausibile.
        /// </summary>
        public static GeometriaNtfs? Leggi(ILettoreVolume lettore)
        {
            if (lettore is null) return null;
            // The boot sector is read as one 512-byte block; a short read means it is not NTFS.
            var b = LettureVolume.Blocco(lettore, 0, 512, out int letti);
            if (letti < 512) return null;
            // The OEM ID at offset 3 must be exactly "NTFS" followed by four spaces.
            if (Encoding.ASCII.GetString(b, 3, 8) != "NTFS    ") return null;

            int settore = LettureVolume.U16(b, 11);
            int perCluster = b[13];
            long volumeSettori = (long)LettureVolume.U64(b, 40);
            long lcnMft = (long)LettureVolume.U64(b, 48);
            long lcnMftMirr = (long)LettureVolume.U64(b, 56);
            int scrittura = unchecked((sbyte)(b[64]));

            switch (settore)
            {
                case 512: case 1024: case 2048: case 4096: break;
                default: return null;
            }
            // Sectors per cluster must be a non-zero power of two: x & (x-1) is zero only for
            // powers of two.
            if (perCluster == 0 || (perCluster & (perCluster - 1)) != 0) return null;
            if (lcnMft <= 0 || volumeSettori <= 0) return null;

            long byteCluster = (long)settore * perCluster;
            // A positive value gives clusters per record. A negative value gives a size of
            // 2^-value bytes; for example, -10 gives 1024.
            int record = scrittura > 0 ? (int)(scrittura * byteCluster) : (int)Math.Pow(2, -scrittura);
            // Record sizes outside 256–65536 are rejected as an implausible geometry.
            if (record < 256 || record > 65536) return null;

            return new GeometriaNtfs
            {
                ByteSettore = settore,
                SettoriPerCluster = perCluster,
                ByteRecord = record,
                InizioMft = lcnMft * byteCluster,
                InizioMftRiserva = lcnMftMirr * byteCluster,
                ByteVolume = volumeSettori * settore,
                NumeroSerie = LettureVolume.U64(b, 72),
            };
        }
    }
}
