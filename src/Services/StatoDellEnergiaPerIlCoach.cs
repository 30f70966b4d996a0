namespace BraleTra.Services;

/// <summary>
/// Lo stato della finestra dell'energia, in consegna al coach.
/// </summary>
public readonly record struct StatoDellEnergiaPerIlCoach(
    bool Letto,
    string? Profilo,
    bool SiPuoCambiare);
