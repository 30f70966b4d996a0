namespace BraleTra.Services.Risoluzioni;

/// <summary>Dove si legge la memoria: il diario dei giorni, il file di paging, chi cresce.</summary>
public interface IMondoMemoria
{
    FattiMemoria Leggi();
}
