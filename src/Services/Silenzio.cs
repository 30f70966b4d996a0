using System.Runtime.InteropServices;

namespace BraleTra.Services;

/// <summary>
/// Il momento in cui non si disturba: un programma a tutto schermo, un gioco, una presentazione
/// o le ore di non disturbo di Windows.
/// </summary>
public static class Silenzio
{
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int stato);

    /// <summary>Vero mentre Windows dice che la persona non va disturbata; falso se non si sa.</summary>
    public static bool Adesso
    {
        get
        {
            try
            {
                if (SHQueryUserNotificationState(out int stato) != 0) return false;
                // 2 a tutto schermo, 3 un gioco Direct3D, 4 una presentazione, 6 le ore di non disturbo.
                return stato is 2 or 3 or 4 or 6;
            }
            catch { return false; }
        }
    }
}
