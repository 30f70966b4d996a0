using System.Text;

namespace BraleTra.Services.Recupero.Fat;

/// <summary>Parametri che descrivono un volume exFAT: settori, cluster, posizione della FAT e del cluster 2.</summary>
public sealed class GeometriaExFat
{
    public int ByteSettore { get; private set; }
    public int SettoriPerCluster { get; private set; }
    public long ByteCluster => (long)ByteSettore * SettoriPerCluster;

    public long InizioFat { get; private set; }   // Volume-relative byte offset of the FAT region.
    public long ByteFat { get; private set; }     // Dimension of a single FAT copy.
    public long InizioDati { get; private set; }  // Volume-relative byte offset of cluster 2.
    public long NumeroCluster { get; private set; }
    public uint ClusterRoot { get; private set; }
    /// <summary>Dimensione totale del volume come annunciata al boot sector.</summary>
    public long ByteVolume { get; private set; }

    /// <summary>Posizione in byte, dall'inizio del volume, del cluster indicato; il cluster 2 é l'inizio dei dati.</summary>
    public long PosizioneCluster(uint cluster)
    {
        // Clusters 0 and 1 have no data position, and neither does a cluster beyond the count;
        // both return -1.
        if (cluster < 2) return -1;
        long indice = cluster - 2L;
        if (NumeroCluster > 0 && indice >= NumeroCluster) return -1;
        return InizioDati + indice * ByteCluster;
    }

    public bool ClusterValido(uint cluster) => cluster >= 2 && (NumeroCluster <= 0 || cluster - 2L < NumeroCluster);

    /// <summary>
    /// Legge il boot sector exFAT del volume. Restituisce null se l'OEM ID non è "EXFAT   ", se gli esponenti sono fuori dall'intervallo previsto
    /// dalla specifica (9..12 per i byte per settore, fino a 25 per i settori per cluster), o se uno dei campi principali è zero.
    /// </summary>
    public static GeometriaExFat? Leggi(ILettoreVolume lettore)
    {
        if (lettore is null) return null;
        var settore = LettureVolume.Blocco(lettore, 0, 512, out int letti);
        if (letti < 512) return null;
        // Bytes 3 to 10 hold the file-system name, which must match exactly, trailing spaces
        // included.
        if (Encoding.ASCII.GetString(settore, 3, 8) != "EXFAT   ") return null;

        int shiftSettore = settore[108];
        int shiftCluster = settore[109];
        if (shiftSettore < 9 || shiftSettore > 12) return null;
        // Example: a sector exponent of 9 with a cluster exponent of 3 gives 512-byte sectors and
        // 4 KB clusters.
        if (shiftCluster > 25) return null;

        int byteSettore = 1 << shiftSettore;
        int settoriPerCluster = 1 << shiftCluster;

        // These boot-sector fields are counted in sectors and are converted to bytes below.
        long offsetFat = LettureVolume.U32(settore, 80); // in settori
        long lunghezzaFat = LettureVolume.U32(settore, 84); // in settori
        long offsetClusterHeap = LettureVolume.U32(settore, 88); // inizio dati in settori
        long numeroCluster = LettureVolume.U32(settore, 92);
        uint clusterRoot = LettureVolume.U32(settore, 96);
        long voxDimensione = (long)LettureVolume.U64(settore, 72);

        if (offsetFat <= 0 || offsetClusterHeap <= 0 || lunghezzaFat <= 0 || numeroCluster <= 0) return null;
        if (clusterRoot < 2) return null;

        return new GeometriaExFat
        {
            ByteSettore = byteSettore,
            SettoriPerCluster = settoriPerCluster,
            InizioFat = offsetFat * byteSettore,
            ByteFat = lunghezzaFat * byteSettore,
            InizioDati = offsetClusterHeap * byteSettore,
            NumeroCluster = numeroCluster,
            ClusterRoot = clusterRoot,
            ByteVolume = voxDimensione * byteSettore,
        };
    }
}
