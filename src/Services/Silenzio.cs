using System.Runtime.InteropServices;

namespace BraleTra.Services;

/// <summary>
/// Il momento in cui non si disturba: un gioco o una presentazione a tutto schermo, le ore di
/// quiete di Windows, lo schermo bloccato. Lo dice Windows stesso.
/// </summary>
public static class Silenzio
{
    // QUERY_USER_NOTIFICATION_STATE: only "accepts notifications" lets an alert through.
    private const int AccettaLeNotifiche = 5;

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int stato);

    /// <summary>Vero se adesso un avviso disturberebbe; se Windows non risponde, non c'è silenzio.</summary>
    public static bool Adesso
    {
        get
        {
            try { return SHQueryUserNotificationState(out int stato) == 0 && stato != AccettaLeNotifiche; }
            catch { return false; }
        }
    }
}
