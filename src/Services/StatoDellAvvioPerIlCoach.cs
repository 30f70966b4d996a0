namespace BraleTra.Services;

/// <summary>
/// Lo stato della finestra dei programmi all'avvio, in consegna al coach.
/// </summary>
public readonly record struct StatoDellAvvioPerIlCoach(
    bool Letto,
    int Partono,
    bool SceltoUnoCheParte,
    bool StaLavorando);
