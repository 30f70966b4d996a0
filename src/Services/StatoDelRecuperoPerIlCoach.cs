namespace BraleTra.Services;

/// <summary>
/// Lo stato della pagina Recupero file, in consegna al coach.
/// </summary>
public readonly record struct StatoDelRecuperoPerIlCoach(
    string Disco,
    bool InCorso,
    bool RicercaInCorso,
    bool HaCercato,
    int Trovati,
    int Scelti,
    bool DestinazionePronta,
    string ProblemaDestinazione,
    bool Recuperati);
