using System.Windows.Controls;

namespace BraleTra.Services;

/// <summary>I comandi della finestra principale che le pagine possono chiedere.</summary>
public interface IShellService
{
    void SetSystemStatus(int score);
    void ApplyMode();
    Page GetOrCreatePage(System.Type pageType);
}
