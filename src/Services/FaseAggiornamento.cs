namespace BraleTra.Services;

/// <summary>A che punto è l'aggiornamento di BraleTra: si scarica, si verifica, si installa, è fatto.</summary>
public enum FaseAggiornamento
{
    Download,
    Verifica,
    Installazione,
    Fatto,
}
