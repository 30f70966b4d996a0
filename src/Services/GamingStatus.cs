namespace BraleTra.Services;

/// <summary>Lo stato della modalità gioco, come lo legge GamingModeService.</summary>
public sealed class GamingStatus
{
    public bool Active { get; init; }
    public string PowerPlanName { get; init; } = "";
    public bool GameModeOn { get; init; }
}
