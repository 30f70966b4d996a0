namespace BraleTra.Services.Recupero;

/// <summary>Perché le regole di sicurezza rifiutano una destinazione.</summary>
public enum MotivoRifiuto
{
    Nessuno,
    PercorsoNonValido,
    StessaUnitaDellOrigine,
    DestinazioneNonRaggiungibile,
    SpazioInsufficiente,
}
