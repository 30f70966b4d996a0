namespace BraleTra.Services;

/// <summary>
/// Lo stato della finestra degli aggiornamenti, in consegna al coach.
/// </summary>
public readonly record struct StatoDegliAggiornamentiPerIlCoach(
    bool Controllato,
    bool RicercaNonRiuscita,
    int Trovati,
    int Scelti,
    bool StaAggiornando,
    bool Aggiornati);
