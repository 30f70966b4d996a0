namespace BraleTra.Services.Recupero;

/// <summary>Cosa c'è sul disco dove stava un file: il suo contenuto, zeri, o altro.</summary>
public enum EsitoContenuto
{
    NonVerificato,
    Presente,
    Azzerato,
    DiQualcunAltro,
}
