namespace BraleTra.Services.Recupero;

/// <summary>Il file system riconosciuto sul volume.</summary>
public enum TipoFilesystem
{
    Sconosciuto,
    Fat12,
    Fat16,
    Fat32,
    ExFat,
    Ntfs,
}
