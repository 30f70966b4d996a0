namespace BraleTra.Services;

/// <summary>
/// Lo stato della finestra della pulizia, in consegna al coach.
/// </summary>
public readonly record struct StatoDellaPuliziaPerIlCoach(
    bool Analizzato,
    bool CeDaPulire,
    bool HaScelte,
    string? QuantoScelto,
    bool StaPulendo,
    bool PuliziaFinita);
