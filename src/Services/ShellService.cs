/*
 * Forwards shell commands to the main window, running each one on the UI dispatcher. Calls are
 * dropped when there is no application or the main window is not a MainWindow. Pages are built
 * standalone until that window exists.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using BraleTra.Helpers;
using BraleTra.Pages;

namespace BraleTra.Services;

/// <summary>Offre a altre pagine il loro comando nello shell della finestra.</summary>
public sealed class ShellService : IShellService
{
    private static MainWindow Window
    {
        get => Application.Current?.MainWindow as MainWindow;
    }

    private static void OnShell(Action<MainWindow> action)
    {
        Application app = Application.Current;
        if (app == null) return;
        if (app.Dispatcher.CheckAccess())
        {
            if (Window != null) action(Window);
            return;
        }
        // Queued without waiting, so off-thread callers return before the action runs. The window
        // is checked again at that point.
        app.Dispatcher.InvokeAsync(() =>
        {
            if (Window != null) action(Window);
        });
    }

    public void SetSystemStatus(int score)
    {
        OnShell(w => w.SetSystemStatus(score));
    }

    public void ApplyMode()
    {
        OnShell(w => w.ApplyMode());
    }

    public Page GetOrCreatePage(System.Type pageType)
    {
        if (pageType == null) return null;
        // Without a window, the page is created through its parameterless constructor and is not
        // cached.
        if (Window == null)
        {
            // Finestra non ancora disponibile: la pagina si crea a parte.
            Page page = (Page)System.Activator.CreateInstance(pageType);
            ColoriDelleAree.ApplicaA(page);
            return page;
        }
        return Window.GetOrCreatePage(pageType);
    }
}
