using System;
using System.Text;

namespace BraleTra.Services.Recupero.Fat;

/// <summary>Parametri che descrivono un volume FAT: settori, cluster, posizioni nel disco.</summary>
public sealed class GeometriaFat
{
    public TipoFilesystem Tipo { get; private set; }
    public int ByteSettore { get; private set; }
    public int SettoriPerCluster { get; private set; }
    public long ByteCluster => (long)ByteSettore * SettoriPerCluster;

    public long InizioFat { get; private set; }    // Volume-relative byte offset of the first FAT.
    public long ByteFat { get; private set; }      // Dimension of a single FAT copy.
    public int NumeroFat { get; private set; }
    public long InizioRootFisso { get; private set; } // Volume-relative byte offset of the fixed root only for FAT12/16; FAT32 has no fixed root.
    public int VociRoot { get; private set; }
    public uint ClusterRoot { get; private set; } // Solo FAT32: cluster iniziale della root (v. BPB_RootClus).
    public string Etichetta { get; private set; } = "";

    /// <summary>Posizione in byte, dall'inizio del volume, del cluster indicato (i cluster 0 e 1 sono riservati).</summary>
    public long PosizioneCluster(uint cluster)
    {
        if (cluster < 2) return -1;
        long indice = cluster - 2L;
        if (NumeroCluster > 0 && indice >= NumeroCluster) return -1;
        return InizioDati + indice * ByteCluster;
    }

    public long InizioDati { get; private set; }
    public long NumeroCluster { get; private set; }
    // Un cluster é valido solo se cade tra quelli del volume.
    public bool ClusterValido(uint cluster) => cluster >= 2 && (NumeroCluster <= 0 || cluster - 2L < NumeroCluster);

    /// <summary>
    /// Legge il boot sector del volume @p lettore e ne deduce la geometria FAT12/16/32.
    /// Ritorna null se l'OEM ID indica exFAT o se i parametri di base sono fuori da quelli previsti dalla specifica (settore fuori intervallo, NumeroFat = 0, ecc.).
    /// </summary>
    public static GeometriaFat? Leggi(ILettoreVolume lettore)
    {
        if (lettore is null) return null;
        var settore = LettureVolume.Blocco(lettore, 0, 512, out int letti);
        if (letti < 512) return null;

        // An exFAT boot sector would otherwise be misread as a FAT BPB, so it is rejected here.
        if (Encoding.ASCII.GetString(settore, 3, 8) == "EXFAT   ") return null; // è exFAT, non FAT

        int byteSettore = LettureVolume.U16(settore, 11);
        int settoriPerCluster = settore[13];
        int settoriReservati = LettureVolume.U16(settore, 14);
        int numeroFat = settore[16];
        int vociRoot = LettureVolume.U16(settore, 17);
        long totaleSettori16 = LettureVolume.U16(settore, 19);
        int dimensioneFat16 = LettureVolume.U16(settore, 22);
        long totaleSettori32 = LettureVolume.U32(settore, 32);
        long dimensioneFat32 = LettureVolume.U32(settore, 36);

        switch (byteSettore)
        {
            case 512: case 1024: case 2048: case 4096: break;
            default: return null;
        }
        // The number of sectors per cluster must be a non-zero power of two.
        if (settoriPerCluster == 0 || (settoriPerCluster & (settoriPerCluster - 1)) != 0) return null;
        if (settoriReservati == 0 || numeroFat == 0 || numeroFat > 4) return null;

        // The 16-bit FAT size wins when it is non-zero; FAT32 stores it in the 32-bit field
        // instead.
        long dimensioneFat = dimensioneFat16 > 0 ? dimensioneFat16 : dimensioneFat32;
        if (dimensioneFat <= 0) return null;

        long totaleSettori = totaleSettori16 > 0 ? totaleSettori16 : totaleSettori32;
        if (totaleSettori <= 0) return null;

        // Each root entry takes 32 bytes, rounded up to whole sectors. Example: 512 entries at 512
        // bytes per sector take 32 sectors.
        long settoriRoot = ((long)vociRoot * 32 + byteSettore - 1) / byteSettore;
        long inizioDatiSettori = settoriReservati + (long)numeroFat * dimensioneFat + settoriRoot;
        long settoriDati = totaleSettori - inizioDatiSettori;
        if (settoriDati <= 0) return null;
        long numeroCluster = settoriDati / settoriPerCluster;

        var geometria = new GeometriaFat
        {
            ByteSettore = byteSettore,
            SettoriPerCluster = settoriPerCluster,
            NumeroFat = numeroFat,
            VociRoot = vociRoot,
            InizioFat = (long)settoriReservati * byteSettore,
            ByteFat = dimensioneFat * byteSettore,
            NumeroCluster = numeroCluster,
            InizioDati = inizioDatiSettori * byteSettore
        };
        if (vociRoot > 0) geometria.InizioRootFisso = (settoriReservati + numeroFat * dimensioneFat) * byteSettore;

        // With no fixed root and no 16-bit FAT size the volume is FAT32. Otherwise the type
        // follows the cluster count: under 4085 is FAT12, under 65525 is FAT16, anything more is
        // FAT32.
        if (vociRoot == 0 && dimensioneFat16 == 0) geometria.Tipo = TipoFilesystem.Fat32;
        else geometria.Tipo = numeroCluster < 4085 ? TipoFilesystem.Fat12
                            : numeroCluster < 65525 ? TipoFilesystem.Fat16
                            : TipoFilesystem.Fat32;

        if (geometria.Tipo == TipoFilesystem.Fat32)
        {
            geometria.ClusterRoot = LettureVolume.U32(settore, 44);
            // A root cluster below 2 is not a valid position, so the first data cluster is used
            // instead.
            if (geometria.ClusterRoot < 2) geometria.ClusterRoot = 2;
            // The volume label sits at a different offset in the FAT32 boot sector (71) than in
            // FAT12/16 (43).
            geometria.Etichetta = Testo(settore, 71, 11);
        }
        else
        {
            geometria.Etichetta = Testo(settore, 43, 11);
        }

        return geometria;
    }

    static string Testo(byte[] dati, int inizio, int quanti)
    {
        if (dati is null || inizio + quanti > dati.Length) return "";
        try { return Encoding.ASCII.GetString(dati, inizio, quanti).Trim(); }
        catch { return ""; }
    }
}
