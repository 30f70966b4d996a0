using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BraleTra.Helpers
{
    /// <summary>
    ///   Le finestre dell'app si aprono sopra a chi le ha chiamate.
    ///   I modali non sono il problema qui: per quelli il proprietario
    ///   si prende con ShowDialog. Qui si tratta delle finestre aperte
    ///   senza proprietario.
    ///   Per ognuna si provano due strade, nell'ordine:
    ///     1. la finestra attiva;
    ///     2. la principale, solo se Windows la segna ancora visibile.
    /// </summary>
    public static class SempreDavanti
    {
        /// <summary>Si aggancia una volta sola, all'avvio: da qui in poi
        /// ogni finestra che si carica si prende il proprietario.</summary>
        public static void Aggancia()
        {
            // Registered as a class handler on Window, so every window of any type raises this on
            // Loaded, including ones created by libraries. Calling this more than once would
            // register the handler again and run it twice per window.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(AlCaricamento));
        }

        /// <summary>Solo i casi sicuri: la finestra deve mostrarsi lei
        /// (ShowActivated), l'evento deve essere della finestra stessa e
        /// non di un controllo al suo interno, e non deve essere la principale.</summary>
        private static void AlCaricamento(object sender, RoutedEventArgs e)
        {
            // Loaded bubbles up from child elements too, so OriginalSource must be the window
            // itself or the handler would run once per loaded control.
            if (sender is not Window finestra
                || !ReferenceEquals(e.OriginalSource, finestra)
                || !finestra.ShowActivated)
                return;
            var app = Application.Current;
            // The main window never gets an owner; with no Application (for example in tests)
            // nothing is done.
            if (app == null || ReferenceEquals(finestra, app.MainWindow))
                return;
            try
            {
                // Proprietario solo se non ce l'ha già, e mai uno che
                // discende da lei: una catena che torna a sé stessa manda
                // Owner nell'eccezione e rompe l'apertura.
                if (finestra.Owner == null)
                {
                    // Example: with a visible active dialog and a main window, the dialog wins;
                    // with nothing active and the main window hidden, the result is null and the
                    // window stays unowned.
                    var proprietario = Proprietario(
                        finestra,
                        app.Windows.OfType<Window>(),
                        x => x.IsActive,
                        x => x.IsVisible,
                        app.MainWindow);
                    // Discende(proprietario, finestra) walks the candidate's owner chain; if the
                    // new window is already in it, assigning Owner would form a cycle.
                    if (proprietario != null && !Discende(proprietario, finestra))
                        finestra.Owner = proprietario;
                }
                // Topmost per un attimo la mette davanti anche alle altre
                // app e poi la restituisce alla regola normale, così non
                // resta in una posizione fissa.
                if (!finestra.Topmost)
                {
                    // Setting and clearing Topmost raises the window above other apps' windows
                    // without leaving it pinned on top.
                    finestra.Topmost = true;
                    finestra.Topmost = false;
                }
                finestra.Activate();
            }
            catch (Exception ex)
            {
                // Se il proprietario non si riesce a dare, Windows non si
                // tocca: una finestra indietro è meglio di una che non si apre.
                BraleTra.Services.Log.Warn("finestre",
                    "non riesco a portare davanti " + finestra.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Chi resta padrone: la finestra attiva se è visibile,
        /// altrimenti la principale ma solo se è ancora visibile; se no
        /// nessuno e la nuova resta libera.</summary>
        public static T Proprietario<T>(T finestra, IEnumerable<T> aperte,
            Func<T, bool> attiva, Func<T, bool> visibile, T principale) where T : class
        {
            // Null entries and the window itself are skipped; a null list counts as no open
            // windows.
            var attiva_ = (aperte ?? Enumerable.Empty<T>()).FirstOrDefault(w => w != null
                && !ReferenceEquals(w, finestra)
                && visibile(w)
                && attiva(w));
            // The main window is a fallback only when no active visible window exists, and never
            // when it is the new window itself.
            return attiva_ ?? (principale != null && !ReferenceEquals(principale, finestra) && visibile(principale)
                ? principale : null);
        }

        /// <summary>Vero se l'antenato si trova nella catena dei
        /// proprietari della figlia (o è lei stessa).</summary>
        private static bool Discende(Window figlia, Window antenato)
        {
            // Includes the starting window itself, so figlia == antenato returns true.
            for (var w = figlia; w != null; w = w.Owner)
                if (ReferenceEquals(w, antenato)) return true;
            return false;
        }

    }
}
