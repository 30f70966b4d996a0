/*
 * Shows one assistant notice at a time, with a title, optional body text and an optional face, and
 * closes it on its own after Durata. Mostra fills the texts, stores the two button callbacks and
 * starts a timer that will call Chiudi. Each button handler takes its callback, calls Chiudi
 * (which clears the stored callbacks and the timer), and only then runs the callback, ignoring any
 * exception it throws. When motion is on, the notice slides and fades in, and fades out over 200
 * ms when closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views.Controls
{
    /// <summary>
    /// La voce dell'assistente: un avviso con una faccina in cima.
    /// "Dimmi di più" esegue l'azione indicata; "Non ora" lo liquida.
    /// </summary>
    public partial class FacciaCheSiFaViva : UserControl
    {
        /// <summary>Quanto resta visibile da sola. Dopo, sparisce.</summary>
        public static readonly TimeSpan Durata = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Set by Mostra and cleared by Chiudi; only the button handlers read them.
        /// </summary>
        private Action? _dimmiDiPiu;
        private Action? _nonOra;
        private DispatcherTimer? _timer;

        public FacciaCheSiFaViva()
        {
            this.InitializeComponent();
        }

        public bool Aperto => this.Visibility == Visibility.Visible;

        public string TitoloMostrato => this.Titolo.Text ?? "";
        public string TestoMostrato => this.Testo.Text ?? "";

        public bool Mostra(AvvisoDaMostrare avviso, Action dimmiDiPiu, Action nonOra)
        {
            // Returns false and changes nothing for a null notice, a blank title or a notice
            // already visible.
            if (avviso == null || string.IsNullOrWhiteSpace(avviso.Titolo)) return false;
            if (this.Aperto) return false; // una sola alla volta

            this._dimmiDiPiu = dimmiDiPiu;
            this._nonOra = nonOra;

            this.Titolo.Text = avviso.Titolo ?? "";
            this.Testo.Text = avviso.Testo ?? "";
            this.Testo.Visibility = string.IsNullOrEmpty(this.Testo.Text) ? Visibility.Collapsed : Visibility.Visible;

            try { this.Faccia.Visibility = AppSettings.Current.FacciaAssistente ? Visibility.Visible : Visibility.Collapsed; }
            catch { }

            this.Visibility = Visibility.Visible;
            // Passing null to BeginAnimation drops any running animation, otherwise its held value
            // would override the plain values set here.
            if (!Movimento.Attive) { this.Radice.BeginAnimation(OpacityProperty, null); this.Entrata.BeginAnimation(TranslateTransform.YProperty, null); this.Radice.Opacity = 1; this.Entrata.Y = 0; }
            else
            {
                this.Radice.Opacity = 0; this.Entrata.Y = 14;
                this.Radice.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
                this.Entrata.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            try { this.Faccia.Stato = StatoFaccia.Consegna; } catch { }

            this._timer?.Stop();
            this._timer = new DispatcherTimer { Interval = Durata };
            // With Durata at 90 seconds, an unanswered notice closes after a minute and a half
            // without calling either callback.
            this._timer.Tick += (_, _) => { this._timer.Stop(); this.Chiudi(); };
            this._timer.Start();
            return true;
        }

        private void OnDimmiDiPiu(object sender, RoutedEventArgs e)
        {
            // Copied first because Chiudi nulls the field before the action runs.
            Action? andataNellaScheda = this._dimmiDiPiu;
            this.Chiudi();
            try { andataNellaScheda?.Invoke(); } catch { }
        }

        private void OnNonOra(object sender, RoutedEventArgs e)
        {
            Action? segnatoComeLetto = this._nonOra;
            this.Chiudi();
            try { segnatoComeLetto?.Invoke(); } catch { }
        }

        public void Chiudi()
        {
            this._timer?.Stop();
            this._timer = null;
            this._dimmiDiPiu = this._nonOra = null;
            // Callbacks and timer are cleared even when the notice is already hidden.
            if (!this.Aperto) return;
            if (!Movimento.Attive) { this.Visibility = Visibility.Collapsed; return; } // nessuna animazione di uscita
            // The fade starts from the current opacity; Aperto stays true until it completes, so
            // Mostra refuses new notices meanwhile.
            var sparizione = new DoubleAnimation(this.Radice.Opacity, 0, TimeSpan.FromMilliseconds(200));
            sparizione.Completed += (_, _) => this.Visibility = Visibility.Collapsed;
            this.Radice.BeginAnimation(OpacityProperty, sparizione);
        }
    }
}
