using System.Threading.Tasks;

namespace BraleTra.Services;

/// <summary>Le statistiche d'uso, solo con il consenso.</summary>
public interface ITelemetryService
{
    bool IsEnabled { get; set; }
    void Start();
    Task PingAsync(bool force = false);
    Task SendUninstallAsync();
}
