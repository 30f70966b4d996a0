namespace BraleTra.Helpers;

/// <summary>
/// Com'è andata la lettura d'un file di BraleTra (<see cref="LetturaSicura"/>): il chiamante
/// riscrive il file solo quando sa che cosa c'era.
/// </summary>
public enum StatoLettura
{
    /// <summary>Letto e capito.</summary>
    Letto,
    /// <summary>Né il file né la sua riserva ci sono: un primo avvio.</summary>
    Assente,
    /// <summary>Lo stesso di <see cref="Assente"/>.</summary>
    NonEsiste = Assente,
    /// <summary>Il file mancava o non si capiva: il valore viene dalla copia di riserva.</summary>
    RecuperatoDallaRiserva,
    /// <summary>Il file c'è ma adesso non si apre: non va riscritto.</summary>
    Bloccato,
    /// <summary>Il file non si capiva ed è stato messo da parte; non c'era una riserva buona.</summary>
    MessoDaParte,
}
