namespace BraleTra.Services;

/// <summary>
/// Lo stato della finestra delle regolazioni, in consegna al coach.
/// </summary>
public readonly record struct StatoDelleRegolazioniPerIlCoach(
    bool Lette,
    int DaApplicare,
    int Scelte,
    bool StaLavorando,
    bool Applicate);
