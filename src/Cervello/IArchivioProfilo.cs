namespace BraleTra.Cervello;

/// <summary>Dove si legge e si scrive il profilo di chi usa l'assistente.</summary>
public interface IArchivioProfilo
{
    ProfiloUtente Carica();
    void Salva(ProfiloUtente profilo);
}
