using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Elenco di riquadri che non prende il fuoco della tastiera: un ItemsControl con
/// Focusable spento e un proprio peer di automazione.
/// </summary>
public class ElencoDiRiquadri : ItemsControl
{
    public ElencoDiRiquadri()
    {
        // Tab and arrow keys pass over the list itself and reach the tiles inside.
        Focusable = false;
    }

    /// <summary>
    /// A plain framework peer instead of the items-control peer, so automation sees this as a
    /// single element.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
