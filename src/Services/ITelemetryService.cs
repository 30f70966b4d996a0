namespace BraleTra.Services;

/// <summary>Le statistiche d'uso anonime, solo con il consenso.</summary>
public interface ITelemetryService
{
    /// <summary>Il consenso, salvato nelle impostazioni.</summary>
    bool IsEnabled { get; set; }

    /// <summary>Il primo invio e quelli periodici.</summary>
    void Start();

    Task PingAsync(bool force = false);

    /// <summary>L'ultimo avviso, alla disinstallazione.</summary>
    Task SendUninstallAsync();
}
