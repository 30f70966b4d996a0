namespace BraleTra.Services;

/// <summary>
/// Lo stato della finestra della disinstallazione, in consegna al coach.
/// </summary>
public readonly record struct StatoDellaDisinstallazionePerIlCoach(
    bool Letto,
    int Installati,
    string? Scelto,
    bool StaLavorando,
    int Residui);
