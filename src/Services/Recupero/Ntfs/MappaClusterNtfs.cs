using System;

namespace BraleTra.Services.Recupero.Ntfs
{
    /// <summary>
    /// Mappa dell'occupazione dei cluster del volume, letta dal file $Bitmap (record 6) della MFT:
    /// 1 = cluster assegnato, 0 = libero. Serve a sapere, per una voce cancellata, se i suoi cluster
    /// sono stati riassegnati o se sono ancora liberi (recuperabili).
    /// </summary>
    public sealed class MappaClusterNtfs
    {
        /// <summary>
        /// Upper limit on the size of $Bitmap for non-resident reads, since the whole bitmap is
        /// allocated in memory.
        /// </summary>
        private const long ByteMassimi = 64L * 1024 * 1024;

        private byte[] _bit = null!;

        /// <summary>True se il cluster è assegnato, cioè non più recuperabile.</summary>
        public bool Occupato(long cluster)
        {
            if (_bit == null || cluster < 0) return false;
            long b = cluster / 8;
            // Clusters beyond the bitmap count as free, and so does a negative cluster.
            if (b >= _bit.Length) return false;
            // Cluster n is bit n % 8 of byte n / 8, counted from the least significant bit; for
            // example, cluster 10 is bit 2 of byte 1.
            return (_bit[b] & (1 << (int)(cluster % 8))) != 0;
        }

        /// <summary>
        /// Legge $Bitmap dalla MFT principale. Gestisce il caso residente (piccolo) e quello
        /// non residente (tratto dalle corse di cluster). Restituisce null se non si riesce.
        /// </summary>
        public static MappaClusterNtfs? Leggi(ILettoreVolume lettore, GeometriaNtfs g, TabellaMft tabella)
        {
            if (lettore is null || g is null || tabella is null) return null;
            const long bitmap = 6;
            try
            {
                var rec = tabella.Record(bitmap);
                if (rec is null) return null;
                var dati = rec.Attributo(AttributoNtfs.Dati);
                if (dati is null) return null;

                if (!dati.NonResidente)
                {
                    if (dati.ValoreResidente is null) return null;
                    return new MappaClusterNtfs { _bit = dati.ValoreResidente };
                }

                long dimensione = dati.DimensioneReale;
                if (dimensione <= 0 || dimensione > ByteMassimi) return null; // tetto di sicurezza
                var bit = new byte[dimensione];
                long scritti = 0;
                foreach (var tratto in dati.Tratti)
                {
                    if (scritti >= dimensione) break;
                    // The last run is cut to the real size, since allocated clusters can go past
                    // the end of the data.
                    long quanto = Math.Min(tratto.Quanti * g.ByteCluster, dimensione - scritti);
                    // Sparse runs stay zero in the bitmap, which means all their clusters read as
                    // free.
                    if (tratto.Sparso) { scritti += quanto; continue; }
                    var d = LettureVolume.Blocco(lettore, g.PosizioneCluster(tratto.PrimoCluster), (int)quanto);
                    // A short read leaves the rest of that stretch at zero.
                    Array.Copy(d, 0, bit, scritti, Math.Min(d.Length, quanto));
                    scritti += quanto;
                }
                // When nothing at all is written, there is no map.
                return scritti > 0 ? new MappaClusterNtfs { _bit = bit } : null;
            }
            catch { return null; }
        }
    }
}
