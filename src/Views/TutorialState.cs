/*
 * Reads the tutorial-seen flag from the app settings, and sets and saves it.
 */
using BraleTra.Helpers;

namespace BraleTra.Views
{
    public static class TutorialState
    {
        public static bool Seen => AppSettings.Current.TutorialSeen;
        public static void MarkSeen() { AppSettings.Current.TutorialSeen = true; AppSettings.Current.Save(); }
    }
}
