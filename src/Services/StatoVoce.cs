namespace BraleTra.Services;

/// <summary>A che punto è una voce della scansione rapida: una voce nuova è da fare.</summary>
public enum StatoVoce
{
    DaFare,
    InLavorazione,
    Fatto,
}
