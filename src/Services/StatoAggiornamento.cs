namespace BraleTra.Services;

/// <summary>A che punto è l'installazione di una versione nuova, per la barra della pagina.</summary>
public sealed class StatoAggiornamento
{
    public FaseAggiornamento Fase { get; init; }
    /// <summary>La percentuale del passo; -1 quando non si sa.</summary>
    public int Percentuale { get; init; } = -1;
    /// <summary>I byte scaricati finora; -1 fuori dallo scaricamento.</summary>
    public long Scaricati { get; init; } = -1;
    /// <summary>I byte da scaricare; -1 se il server non lo dice.</summary>
    public long Totale { get; init; } = -1;
    public string Testo { get; init; } = "";
}
