namespace BraleTra.Services.Risoluzioni;

/// <summary>OneDrive su questo computer: cosa si legge, avviarlo, il criterio che lo blocca.</summary>
public interface IMondoOneDrive
{
    FattiOneDrive Leggi();
    bool Avvia();
    bool InEsecuzione();
    /// <summary>Il valore del criterio che impedisce OneDrive; null se non c'è.</summary>
    int? LeggiCriterio();
    /// <summary>Scrive il criterio; null lo toglie.</summary>
    bool ScriviCriterio(int? valore);
    void Aspetta(int millisecondi);
}
