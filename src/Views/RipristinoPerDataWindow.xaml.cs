using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Views
{
    /// <summary>
    /// Il ripristino per data: parte dalla cartella dei backup, fa scegliere un giorno e ne mostra
    /// i file, filtrabili per nome o cartella. I file scelti si rimettono in una cartella nuova
    /// (<see cref="RipristinoPerData.Rimetti"/>) oppure al loro posto originale
    /// (<see cref="RipristinoPerData.RimettiAlPosto"/>), dopo una conferma.
    /// Senza cornice di Windows, come le altre finestre: trascinamento e chiusura li fa questa.
    /// </summary>
    public partial class RipristinoPerDataWindow : Window
    {
        /// <summary>Quanti file al massimo si mostrano alla volta: con un filtro si sfoltisce, ma
        /// su una cartella con centomila file (i modelli dell'IA, per dire) non è comodo scorrerla
        /// tutta. Chi vuole li vede tutti quando li rimette — <see cref="Rimetti_Click"/> prende
        /// la scelta intera, non quella a video.</summary>
        private const int RigheMostrate = 500;

        private readonly string _radicePc;

        /// <summary>Le cartelle d'origine, per rimettere i file al loro posto: vengono da chi apre la finestra.</summary>
        private readonly IReadOnlyDictionary<string, string> _origini;
        private List<RipristinoPerData.Voce> _voci = new();
        private List<RipristinoPerData.Voce> _scelte = new();
        private RipristinoPerData.Giorno _giorno;
        private bool _lavora;

        /// <summary>Dove è arrivato l'ultimo ripristino (o dove sono finiti i file sostituiti),
        /// per il tasto «Apri la cartella».</summary>
        private string _arrivo = "";

        public RipristinoPerDataWindow(string radicePc,
                                       IReadOnlyDictionary<string, string> origini = null)
        {
            InitializeComponent();
            _radicePc = radicePc;
            _origini = origini ?? new Dictionary<string, string>();
            // The days are read only once the window is loaded, so the status text and lists exist
            // before the work starts.
            Loaded += async (_, _) => await CaricaIGiorni();
        }

        /// <summary>
        /// Legge i giorni dei backup in un thread a parte e sceglie il più recente; se non ce n'è
        /// nessuno, dice perché.
        /// </summary>
        private async Task CaricaIGiorni()
        {
            Stato.Text = Loc.T("Lettura dei giorni dei backup…", "Reading the backup days…");
            // An empty backup root means no destination was ever chosen; the read is skipped and
            // the empty list leads to the matching message.
            var giorni = _radicePc.Length == 0
                ? new List<RipristinoPerData.Giorno>()
                : await Task.Run(() => RipristinoPerData.Giorni(_radicePc));
            Giorni.ItemsSource = giorni.Select(g => new RigaGiorno(
                g,
                Maiuscola(RipristinoPerData.InParole(g.Quando)),
                Loc.N(g.File, "{1} file", "{1} file", "{1} file", "{1} files",
                      g.File.ToString("N0", Loc.CulturaDeiNumeri)) + " · "
                    + CleanupService.FormatBytes(g.Byte))).ToList();
            Stato.Text = "";
            if (giorni.Count == 0)
            {
                MostraVuoto(_radicePc.Length == 0
                    ? Loc.T("Prima scegli dove salvare e fai un backup.",
                            "First choose where to save and run a backup.")
                    : Directory.Exists(_radicePc)
                        ? Loc.T("Non c’è ancora nessun giorno da rimettere: se ne aggiunge uno a ogni backup (da questa versione di BraleTra, con “Tieni le versioni recenti” acceso). Intanto i file dell’ultimo backup sono nella cartella dei backup.",
                                "There is no day to restore yet: one is added at every backup (from this version of BraleTra, with “Keep recent versions” on). Meanwhile the files of the last backup are in the backup folder.")
                        : Loc.T("La copia non si raggiunge: collega il disco di backup (o la rete) e riapri questa finestra.",
                                "The copy can't be reached: connect the backup drive (or the network) and open this window again."));
                return;
            }
            // Selecting the first row triggers Giorni_SelectionChanged, which loads that day's
            // files.
            Giorni.SelectedIndex = 0;   // il più recente
        }

        /// <summary>La frase con la prima lettera maiuscola, per il titolo di un giorno.</summary>
        private static string Maiuscola(string s) =>
            s.Length == 0 ? s : char.ToUpper(s[0], Loc.CulturaDeiNumeri) + s[1..];

        /// <summary>Il conto sotto la lista, con o senza filtro: una frase per numero, coi numeri
        /// scritti nella cultura del programma.</summary>
        internal static string FraseDelConto(int quanti, bool conLaRicerca, string peso)
        {
            string n = quanti.ToString("N0", Loc.CulturaDeiNumeri);
            return conLaRicerca
                ? Loc.N(quanti, "Trovato 1 file ({2}).", "Trovati {1} file ({2}).",
                        "1 file found ({2}).", "{1} files found ({2}).", n, peso)
                : Loc.T("Tutti i file di quel giorno: {0} ({1}).",
                        "All the files of that day: {0} ({1}).", n, peso);
        }

        private void MostraVuoto(string frase)
        {
            Vuoto.Text = frase;
            Vuoto.Visibility = Visibility.Visible;
            Files.Visibility = Visibility.Collapsed;
            BottoneRimetti.IsEnabled = false;
            BottoneAlPosto.IsEnabled = false;
            Conto.Text = "";
        }

        private async void Giorni_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Giorni.SelectedItem is not RigaGiorno riga) return;
            _giorno = riga.Giorno;
            Stato.Text = Loc.T("Lettura dei file di quel giorno…",
                               "Reading the files of that day…");
            string stampo = riga.Giorno.Stampo;
            try
            {
                var voci = await Task.Run(() => RipristinoPerData.ElencoDel(_radicePc, stampo));
                // The day list can change while the read runs on another thread; a result for a
                // day no longer selected is dropped, so a slow read never overwrites the files of
                // the newer choice. The check compares the Giorno object the row held when this
                // handler started.
                if (_giorno != riga.Giorno) return;   // nel frattempo ne è stato scelto un altro
                _voci = voci;
                Stato.Text = "";
                if (_voci.Count == 0)
                {
                    MostraVuoto(Loc.T("Di quel giorno non c'è nessun file da rimettere.",
                                      "There's no file to restore from that day."));
                    return;
                }
                Filtra();
            }
            catch (Exception ex)
            {
                // The same guard on failure: an error from a day the user already left must not
                // blank the list of the current one.
                if (_giorno != riga.Giorno) return;
                _voci = new List<RipristinoPerData.Voce>();
                // The selection is emptied together with the list, so the buttons and the click
                // handlers, which test _scelte, cannot act on files of the day that failed.
                _scelte = _voci;
                Stato.Text = "";
                MostraVuoto(MessaggioDiErrore.PerLUtente(
                    "backup", "lettura dei file di quel giorno", ex));
            }
        }

        private void Cerca_TextChanged(object sender, TextChangedEventArgs e) => Filtra();

        /// <summary>Applica il filtro di testo sui file del giorno scelto.</summary>
        private void Filtra()
        {
            string q = (Cerca.Text ?? "").Trim();
            _scelte = q.Length == 0
                ? _voci
                : _voci.Where(v => (v.Cartella + "\\" + v.Relativo)
                    .Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

            Vuoto.Visibility = Visibility.Collapsed;
            Files.Visibility = Visibility.Visible;
            // Only the first RigheMostrate rows (500) become visible items; _scelte keeps the full
            // filtered set, and that full set is what both restore buttons take. With 1,200
            // matches the list shows 500 and the caption adds that all 1,200 are restored.
            Files.ItemsSource = _scelte.Take(RigheMostrate).Select(v =>
            {
                string nome = Path.GetFileName(v.Relativo);
                string dove = v.Cartella
                              + ((Path.GetDirectoryName(v.Relativo) is { Length: > 0 } d) ? "\\" + d : "");
                return new RigaFile(nome, dove, CleanupService.FormatBytes(v.Byte));
            }).ToList();

            long byteScelti = _scelte.Sum(v => v.Byte);
            string nScelti = _scelte.Count.ToString("N0", Loc.CulturaDeiNumeri);
            Conto.Text = FraseDelConto(_scelte.Count, q.Length > 0, CleanupService.FormatBytes(byteScelti))
                         + (_scelte.Count > RigheMostrate
                             ? " " + Loc.T("Qui sotto i primi {0}; si rimettono tutti.",
                                           "The first {0} are shown below; all of them are restored.", RigheMostrate)
                             : "");

            BottoneRimetti.IsEnabled = !_lavora && _scelte.Count > 0;
            // Putting files back in place needs the origin folders passed by whoever opens the
            // window; with an empty dictionary this button stays off even when files are selected.
            BottoneAlPosto.IsEnabled = !_lavora && _scelte.Count > 0 && _origini.Count > 0;
            BottoneRimetti.Content = _scelte.Count == 0
                ? Loc.T("Rimetti", "Restore")
                : Loc.N(_scelte.Count, "Rimetti {1} file", "Rimetti {1} file",
                        "Restore {1} file", "Restore {1} files", nScelti);

            // Un filtro che non trova niente: meglio dirselo che lasciare una lista muta.
            if (_scelte.Count == 0 && _voci.Count > 0)
                Conto.Text = Loc.T("Nessun file con questo nome quel giorno.",
                                   "No file with this name on that day.");
        }

        private async void Rimetti_Click(object sender, RoutedEventArgs e)
        {
            using var segno = SegnoDiLavoro.Inizia(sender);
            // _lavora keeps a second click, or the other restore button, from starting a parallel
            // run; the close button also refuses while it is set.
            if (_giorno is null || _scelte.Count == 0 || _lavora) return;
            _lavora = true;
            BottoneRimetti.IsEnabled = false;

            string casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The destination folder is chosen from the user's profile and the day's date, with
            // Directory.Exists passed in so the helper can pick a name that is not already taken.
            string arrivo = RipristinoPerData.CartellaDiArrivo(casa, _giorno.Quando, Directory.Exists);
            // A copy of the selection is handed to the worker thread, so a filter change while
            // restoring cannot alter the list being restored.
            var voci = _scelte.ToList();
            string stampo = _giorno.Stampo;
            var avanzamento = new Progress<int>(p =>
                Stato.Text = Loc.T("Ripristino in corso… {0}%", "Restoring… {0}%", p));
            RipristinoPerData.Esito esito;
            try
            {
                esito = await Task.Run(() => RipristinoPerData.Rimetti(
                    _radicePc, stampo, voci, arrivo, avanzamento));
            }
            catch (Exception ex)
            {
                Stato.Text = MessaggioDiErrore.PerLUtente("backup", "ripristino per data", ex);
                _lavora = false;
                BottoneRimetti.IsEnabled = true;
                return;
            }

            _lavora = false;
            _arrivo = esito.Dove;
            string pezzi = esito.Rimessi.ToString("N0", Loc.CulturaDeiNumeri);
            string fatto = Loc.N(esito.Rimessi,
                "Rimesso {1} file", "Rimessi {1} file",
                "{1} file restored", "{1} files restored", pezzi);
            Stato.Text = fatto + " " + Loc.T("in {0}.", "to {0}.", esito.Dove) + (esito.NonDisponibili > 0
                ? " " + Loc.N(esito.NonDisponibili,
                    "{1} file non c’era più com’era quel giorno nella copia: non è stato rimesso.",
                    "{1} file non c’erano più com’erano quel giorno nella copia: non sono stati rimessi.",
                    "{1} file was no longer in the copy as it was that day: not restored.",
                    "{1} files were no longer in the copy as they were that day: not restored.",
                    esito.NonDisponibili.ToString("N0", Loc.CulturaDeiNumeri))
                : "");
            BottoneApri.Visibility = esito.Rimessi > 0 ? Visibility.Visible : Visibility.Collapsed;
            BottoneRimetti.IsEnabled = true;
            if (esito.Rimessi > 0)
                Apri.Cartella(esito.Dove);   // niente da aprire se non arriva neanche un file
        }

        /// <summary>
        /// Rimette i file nei punti da cui venivano (<see cref="RipristinoPerData.RimettiAlPosto"/>):
        /// prima li confronta con quelli che ci sono adesso e chiede conferma, poi per i file
        /// cambiati chiede se sostituirli; quelli sostituiti vanno in una cartella a parte. Il
        /// lavoro gira in un thread, gli errori li racconta MessaggioDiErrore.
        /// </summary>
        private async void AlPosto_Click(object sender, RoutedEventArgs e)
        {
            using var segno = SegnoDiLavoro.Inizia(sender);
            if (_giorno is null || _scelte.Count == 0 || _lavora || _origini.Count == 0) return;
            _lavora = true;
            BottoneRimetti.IsEnabled = false;
            BottoneAlPosto.IsEnabled = false;
            try
            {
                var voci = _scelte.ToList();
                string stampo = _giorno.Stampo;
                string giorno = RipristinoPerData.InParole(_giorno.Quando);
                Stato.Text = Loc.T("Confronto con i file che ci sono adesso…",
                                   "Comparing with the files there now…");
                RipristinoPerData.PianoAlPosto piano =
                    await Task.Run(() => RipristinoPerData.Anteprima(voci, _origini));
                Stato.Text = "";
                // Nothing is missing and nothing differs from the current files: the preview
                // sentence is shown and no dialog appears.
                if (piano.Mancanti + piano.Diversi == 0)
                {
                    Stato.Text = RipristinoPerData.FraseAnteprimaAlPosto(piano);
                    return;
                }
                string casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The folder for replaced files is named from the current time, not the backup
                // day, since it holds the files as they are now.
                string sostituiti = RipristinoPerData.CartellaDeiSostituiti(casa, DateTime.Now, Directory.Exists);
                // The first confirmation is asked only when some files are missing at their
                // origin; if there are none, the flow goes straight to the question about changed
                // files.
                if (piano.Mancanti > 0 && !DangerGate.Confirm(
                        Loc.T("Rimettere i file al loro posto?", "Put the files back in place?"),
                        RipristinoPerData.FraseAnteprimaAlPosto(piano), true,
                        testoSi: Loc.T("Rimetti", "Restore"),
                        testoNo: "",
                        nienteAllarme: true,
                        sottotitolo: Loc.T("Com'erano al backup di {0}", "As they were in the backup of {0}", giorno)))
                    return;
                // Changed files are replaced only on an explicit yes; declining still lets the
                // missing ones be put back.
                bool sostituisci = piano.Diversi > 0 && DangerGate.Confirm(
                    Loc.N(piano.Diversi,
                        "Sostituire anche il file cambiato?", "Sostituire anche i {0} file cambiati?",
                        "Replace the changed file too?", "Replace the {0} changed files too?"),
                    RipristinoPerData.FraseSostituire(piano, sostituiti), true,
                    testoSi: Loc.T("Sostituisci", "Replace"),
                    testoNo: Loc.T("Lascia come sono", "Leave them as they are"),
                    nienteAllarme: true,
                    sottotitolo: Loc.T("Com'erano al backup di {0}", "As they were in the backup of {0}", giorno));
                // With nothing missing and replacement declined there is no work left, so the
                // restore is not started.
                if (piano.Mancanti == 0 && !sostituisci)
                {
                    Stato.Text = Loc.T("Nessun file rimesso: i file cambiati restano come sono.",
                                       "No file restored: the changed files stay as they are.");
                    return;
                }
                var avanzamento = new Progress<int>(p => Stato.Text = Loc.T("Ripristino in corso… {0}%", "Restoring… {0}%", p));
                RipristinoPerData.EsitoAlPosto esito = await Task.Run(() => RipristinoPerData.RimettiAlPosto(
                    _radicePc, stampo, voci, _origini, sostituisci, sostituiti, avanzamento));
                Stato.Text = RipristinoPerData.FraseEsitoAlPosto(esito);
                // After an in-place restore the folder to open is where replaced files were moved;
                // an empty path hides the open button.
                _arrivo = esito.Spostati;
                BottoneApri.Visibility = _arrivo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Stato.Text = MessaggioDiErrore.PerLUtente(
                    "backup", "ripristino al posto originale", ex);
            }
            finally
            {
                _lavora = false;
                // The finally block runs on every exit, including the early returns after a
                // dialog, so the buttons are always re-enabled there.
                BottoneRimetti.IsEnabled = _scelte.Count > 0;
                BottoneAlPosto.IsEnabled = _scelte.Count > 0;
            }
        }

        private void Apri_Click(object sender, RoutedEventArgs e)
        {
            if (_arrivo.Length > 0) { string avviso = Apri.Cartella(_arrivo); if (avviso.Length > 0) Stato.Text = avviso; }
        }

        private void Chiudi_Click(object sender, RoutedEventArgs e) { if (!_lavora) Close(); }

        private void OnTrascina(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException if the button is no longer down when it
            // runs; the drag is simply skipped then.
            try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); } catch (InvalidOperationException) { }
        }

        /// <summary>Titolo e dettaglio di un giorno nella lista.</summary>
        public sealed record RigaGiorno(RipristinoPerData.Giorno Giorno, string Titolo, string Dettaglio);

        /// <summary>Un file del giorno scelto: il nome, la cartella dove stava e quanto pesa.</summary>
        public sealed record RigaFile(string Nome, string Cartella, string Peso);
    }
}
