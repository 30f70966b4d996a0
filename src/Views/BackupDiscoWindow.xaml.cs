using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Views
{
    /// <summary>Il foglio che compare quando si collega il disco del Backup: «Il backup parte tra 15 secondi. Si può annullare.» Allo scadere parte il backup da solo; sullo schermo si vede la fase; a backup finito, se è scelto, il disco si scollega e si può staccare.</summary>
    public partial class BackupDiscoWindow : Window
    {
        /// <summary>
        /// Seconds of countdown before the backup starts by itself; it also seeds _restano, so the
        /// first text shows "15 seconds".
        /// </summary>
        public const int SecondiDiAttesa = 15;

        private readonly BackupService _svc;
        private readonly BackupConfig _cfg;
        private readonly string _radice;
        private readonly DispatcherTimer _orologio = new() { Interval = TimeSpan.FromSeconds(1) };
        private int _restano = SecondiDiAttesa;
        /// <summary>
        /// Set once by Parti and never cleared: it blocks a second start, makes Annulla do nothing
        /// and keeps the window open during the copy.
        /// </summary>
        private bool _partito;

        /// <summary>True se la persona ha fermato il countdown: il backup non parte.</summary>
        public bool Annullato { get; private set; }

        public BackupDiscoWindow(BackupService svc, BackupConfig cfg, string radice)
        {
            InitializeComponent();
            _svc = svc; _cfg = cfg; _radice = radice;

            // Sotto l'avviso: di quale disco si tratta.
            string marca = DiscoDiBackup.Leggi(radice)?.Nome ?? "";
            // Trailing backslash removed so "E:\" shows as "E:"; with a volume name the line reads
            // "Name (E:)".
            string es = radice.TrimEnd('\\');
            Sotto.Text = (marca.Length > 0 ? marca + " (" + es + ")" : es)
                       + (cfg.ScollegaAllaFine ? " · " + Loc.T("si scollega alla fine", "disconnects at the end") : "");
            AggiornaIlConto();

            _orologio.Tick += (_, _) =>
            {
                // Decrement before the test: starting at 15, ticks 1 to 14 show 14 down to 1 and
                // the 15th tick starts the backup instead of showing 0.
                if (--_restano <= 0) { Parti(); return; }
                AggiornaIlConto();
            };

            // Sta col bordo in basso a destra dello schermo del cursore, sopra la barra delle applicazioni.
            Loaded += (_, _) =>
            {
                var area = Schermi.DelCursore().LavoroDip;
                Left = area.Right - ActualWidth - 8;
                // Placed 8 DIP from the right edge and 150 DIP above the bottom of the work area
                // of the screen under the cursor; ActualWidth and ActualHeight are only valid once
                // loaded, so this runs in Loaded.
                Top = area.Bottom - ActualHeight - 150;
                // The countdown starts only after the sheet has been placed and shown.
                _orologio.Start();
            };
        }

        /// <summary>
        /// Il backup al collegamento del disco (<see cref="BackupConfig.PartiQuandoSiCollega"/>): ogni 5 secondi
        /// guarda se il disco del backup è appena comparso e allora mostra il foglio. Un disco già collegato
        /// all'avvio non conta: conta il collegamento.
        /// </summary>
        public static void Sorveglia(BackupService svc)
        {
            string Collegato(BackupConfig c) => c.PartiQuandoSiCollega ? DiscoDiBackup.Trova(c) : "";
            string prima = Collegato(svc.Load());
            var guardia = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            guardia.Tick += (_, _) =>
            {
                var cfg = svc.Load();
                var adesso = Collegato(cfg);
                if (adesso.Length > 0 && adesso != prima && !BackupService.BackupInCorso())
                    new BackupDiscoWindow(svc, cfg, adesso).Show();
                prima = adesso;
            };
            guardia.Start();
        }

        private void AggiornaIlConto()
            => Frase.Text = Loc.N(_restano, "Il backup parte tra {0} secondo. Si può annullare.", "Il backup parte tra {0} secondi. Si può annullare.",
                                            "The backup starts in {0} second. You can cancel it.", "The backup starts in {0} seconds. You can cancel it.");

        // ---- azioni ----

        private void Subito_Click(object sender, RoutedEventArgs e) => Parti();

        private void Annulla_Click(object sender, RoutedEventArgs e)
        {
            // Once the backup has started, the cancel flag is never set, so Annullato stays false.
            if (_partito) return;                       // già partito: non si disfa nulla
            Annullato = true;
            _orologio.Stop();
            Log.Info("backup", "backup al collegamento del disco annullato dalla persona.");
            Close();
        }

        private void Chiudi_Click(object sender, RoutedEventArgs e) => Close();

        private void OnTrascina(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer down by the time it runs; the drag
            // is simply skipped.
            try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
            catch (InvalidOperationException) { }
        }

        // ---- il backup e lo scollegamento ----

        [SenzaDomanda(SenzaDomandaAttribute.Perche.Programmato)]
        private async void Parti()
        {
            // The countdown tick and the "Adesso" button can both arrive here; only the first call
            // runs the backup.
            if (_partito) return;
            _partito = true;
            _orologio.Stop();
            BottoneAnnulla.Visibility = Visibility.Collapsed;
            BottoneSubito.Visibility = Visibility.Collapsed;
            Titolo.Text = Loc.T("Backup in corso", "Backup in progress");
            Frase.Text = Loc.T("Copia dei file sul disco di backup…", "Copying the files to the backup drive…");
            Barra.Visibility = Visibility.Visible;

            // Progress is created on the UI thread, so its callback runs there; the first report
            // turns the bar from indeterminate to a real percentage.
            var avanzamento = new Progress<int>(p => { Barra.IsIndeterminate = false; Barra.Value = p; });
            // Lo stato arriva dal thread di lavoro: lo si scrive passando dal Dispatcher.
            Action<string> stato = f => Dispatcher.BeginInvoke(() => Frase.Text = f);
            bool ok = false; string frase = "";
            try
            {
                // The copy runs off the UI thread so the sheet keeps updating; an exception
                // becomes a user message and ok stays false.
                ok = await System.Threading.Tasks.Task.Run(() => _svc.RunFileBackupNow(_cfg, avanzamento, stato, null, "orario"));
                frase = _svc.FraseDellEsito(ok);
            }
            catch (Exception ex) { frase = MessaggioDiErrore.PerLUtente("backup", "backup al collegamento del disco", ex); }

            // Meno danni: scollega il disco subito dopo.
            string sgancio = "";
            bool scollegato = false;
            // The disconnect is tried after a failed backup too, since it depends only on the
            // setting.
            if (_cfg.ScollegaAllaFine)
            {
                Frase.Text = Loc.T("Scollegamento del disco…", "Disconnecting the drive…");
                string perche = "";
                // Runs off the UI thread; when it fails, perche holds the reason shown to the
                // user.
                scollegato = await System.Threading.Tasks.Task.Run(() => DiscoDiBackup.Scollega(_radice, out perche));
                sgancio = scollegato ? Loc.T("Il disco è stato scollegato: si può staccare.", "The drive has been disconnected: it can be unplugged.")
                                     : Loc.T("Il disco non è stato scollegato: ", "The drive wasn't disconnected: ") + perche;
            }

            Barra.Visibility = Visibility.Collapsed;
            Titolo.Text = ok ? Loc.T("Backup fatto", "Backup done") : Loc.T("Backup non riuscito", "Backup failed");
            Frase.Text = frase + (sgancio.Length > 0 ? "\n" + sgancio : "");
            if (scollegato)
            {
                Perche.Text = Loc.T(
                    "Perché si scollega: finché il disco resta collegato, un virus che blocca i file (ransomware) può bloccare anche la copia. Scollegato, la copia è al sicuro. Al prossimo backup ricollegalo: parte da solo.",
                    "Why it disconnects: while the drive stays connected, a virus that locks files (ransomware) can lock the copy too. Disconnected, the copy is safe. For the next backup plug it back in: it starts by itself.");
                Perche.Visibility = Visibility.Visible;
            }
            // Showing Chiudi is also what lets OnClosing allow closing again.
            BottoneChiudi.Visibility = Visibility.Visible;
            // The result stays on screen for 60 seconds, then the sheet closes itself; the timer
            // stops first so Close runs once.
            var chiusura = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };     // il foglio si leva da sé
            chiusura.Tick += (_, _) => { chiusura.Stop(); Close(); };
            chiusura.Start();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A backup in corso non si chiude con la X di soppiatto; a fine e col countdown sì.
            if (_partito && BottoneChiudi.Visibility != Visibility.Visible) { e.Cancel = true; return; }
            _orologio.Stop();
            base.OnClosing(e);
        }
    }
}
