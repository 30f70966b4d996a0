using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;
using Wpf.Ui.Controls;

namespace BraleTra.Views
{
    /// <summary>
    /// La pagina del backup. Il coach guida dal primo passo all'ultimo e dice dove guardare.
    /// Il programma di backup si indica col suo file e si toglie con una domanda; l'immagine si accende a conferma.
    /// </summary>
    public partial class BackupPage : Page
    {
        private Helpers.CoachDiPagina? _coach;
        private readonly BackupViewModel _vm;

        internal Func<(bool Accendi, string Titolo, string Corpo, string Colore), bool> ChiediPerLImmagine;
        internal Func<(string Voce, string Corpo), bool>? ChiediPerLaDestinazioneImmagine;

        private bool _rimettoLaTendina;
        private bool _tendinaAnnullata;

        private static readonly DependencyPropertyDescriptor ApertaChiusa =
            DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.ComboBox.IsDropDownOpenProperty, typeof(System.Windows.Controls.ComboBox));

        /// <summary>
        /// The coach is built on first use. Everything else reads it through _coach?, so an event
        /// arriving earlier never creates it.
        /// </summary>
        internal Helpers.CoachDiPagina Coach => _coach ??= new Helpers.CoachDiPagina(
            this, PannelloCoach, Scorrimento, "backup",
            Services.GuidaDelBackup.Crea(() => _vm.StatoPerIlCoach),
            BersaglioDelPasso)
        {
            // Con la tendina delle immagini aperta, Esc spetta a lei.
            EscOccupato = () => SceltaDestinazioneImmagine.IsDropDownOpen,
        };

        // Il bersaglio di ogni passo, per evidenziarlo. Il coach non sa quali sono gli elementi della pagina:
        // la pagina glielo dice. Passo pieno = la scheda; passo azione = l'elemento su cui agire.
        private (FrameworkElement? Riquadro, FrameworkElement? Azione) BersaglioDelPasso(string passo) =>
            passo switch
            {
                "cosa" => (SchedaCosa, BtnAggiungi),
                "dove" => (SchedaDove, CampoDove),
                "quando" => (SchedaQuando, InterruttoreAutomatico),
                "salva" => (SchedaSalva, BtnSalva),
                _ => (null, null),
            };

        private void AgganciaIlCoach()
        {
            // Subscribed on Loaded and undone in SganciaIlCoach on Unloaded. A page that loads
            // again is never subscribed twice.
            _vm.PropertyChanged += OnPaginaCambiata;
            _vm.Folders.CollectionChanged += OnCartelleCambiate;
            Coach.Aggancia();
        }

        private void SganciaIlCoach()
        {
            _vm.PropertyChanged -= OnPaginaCambiata;
            _vm.Folders.CollectionChanged -= OnCartelleCambiate;
            Coach.Sgancia();
        }

        /// <summary>
        /// The null check leaves the coach uncreated if a change comes in before the page is
        /// loaded.
        /// </summary>
        private void OnPaginaCambiata(object? sender, PropertyChangedEventArgs e) => _coach?.Osserva();

        private void OnCartelleCambiate(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => _coach?.Osserva();

        public BackupPage() : this(App.Services.GetRequiredService<BackupViewModel>()) { }

        internal BackupPage(BackupViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = _vm;
            // Every keystroke pushes the password to the VM. Clearing the box later fires this
            // handler too, so the VM receives an empty string.
            Pwd.PasswordChanged += (s, e) => _vm.Password = Pwd.Password;

            // La consegna dell'assistente si ritira a pagina montata.
            Loaded += RitiraLaConsegna;

            // La domanda sull'immagine si fa col riquadro del programma.
            ChiediPerLImmagine = ChiediConLaFinestra;

            // Handlers attached here must each be removed in Unloaded. A page can load and unload
            // several times, so the two lists must stay paired.
            Loaded += (_, _) =>
            {
                // Consegnata la password, la casella si svuota.
                _vm.PasswordConsegnata += SvuotaLaPassword;
                // Il VM chiede di scrivere la via del NAS: la pagina apre le credenziali e porta alla casella.
                _vm.ScriviIlNas += ApriIlNas;
                // Alla chiusura della tendina si applica la scelta della destinazione dell'immagine.
                ApertaChiusa.AddValueChanged(SceltaDestinazioneImmagine, OnTendinaImmagineApertaOChiusa);
                AgganciaIlCoach();
            };
            Unloaded += (_, _) =>
            {
                _vm.PasswordConsegnata -= SvuotaLaPassword;
                _vm.ScriviIlNas -= ApriIlNas;
                ApertaChiusa.RemoveValueChanged(SceltaDestinazioneImmagine, OnTendinaImmagineApertaOChiusa);
                SganciaIlCoach();
            };
        }

        private void SvuotaLaPassword()
        {
            // L'evento può arrivare da un altro thread: le chiamate UI si fanno dall'interfaccia.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(SvuotaLaPassword)); return; }
            // This only clears when there is text. Clearing fires PasswordChanged and writes an
            // empty password back to the VM.
            if (Pwd.Password.Length > 0) Pwd.Clear();
        }

        // Indica il programma col suo file e fa rileggere il programma indicato.
        private void OnIndicaProgramma(object sender, RoutedEventArgs e)
        {
            if (ProgrammaDiBackupWindow.Scegli(Window.GetWindow(this)))
                _vm.RileggiIlProgrammaIndicato();
        }

        private void OnTogliProgramma(object sender, RoutedEventArgs e)
        {
            var vecchio = BackupIndicato.Attuale?.Nome ?? "";
            // The extra sentence appears only when the program was excluded from here and the
            // "copie" area is among the excluded health areas.
            var perAltroMotivo = BackupIndicato.Attuale?.EsclusaDaQui == true
                && AreeSalute.Escluse(AppSettings.Current.AreeSaluteEscluse).Contains("copie");
            var sicuro = new ConfirmDialog(
                Loc.T("Togliere “{0}” come programma di backup?", "Remove “{0}” as the backup program?", vecchio),
                Loc.T(
                    "Da quel momento la copia dei file si giudica dal backup di BraleTra e dagli altri programmi riconosciuti. Si può indicare di nuovo quando serve.",
                    "From then on the file copy is judged by the BraleTra backup and the other recognized programs. It can be set again when needed.")
                + (perAltroMotivo
                    ? " " + Loc.T("La copia dei file torna nel punteggio.", "The file copy counts in the score again.")
                    : ""),
                true, false, Loc.T("Togli", "Remove"), Loc.T("Annulla", "Cancel"))
            { Owner = Window.GetWindow(this) };
            // A closed or cancelled dialog returns false or null. Either way nothing is removed.
            if (sicuro.ShowDialog() != true) return;

            BackupIndicato.Togli();
            Helpers.Toast.Show(Loc.T("Programma di backup tolto.", "Backup program removed."), Helpers.ToastKind.Success);
            _vm.RileggiIlProgrammaIndicato();
        }

        // L'immagine si accende a conferma, chiesta quando il clic sull'interruttore è finito.
        private void OnInterruttoreImmagine(object sender, RoutedEventArgs e)
        {
            // Queued at Input priority so the confirmation opens after the click has finished, not
            // inside the Checked event.
            Dispatcher.BeginInvoke(new Action(() => _vm.ConfermaAccensioneImmagine(ChiediPerLImmagine)),
                DispatcherPriority.Input);
        }

        // Il riquadro del programma, con la finestra della pagina come proprietaria.
        private bool ChiediConLaFinestra((bool Accendi, string Titolo, string Corpo, string Colore) d) =>
            new ConfirmDialog(d.Titolo, d.Corpo, true, !d.Accendi,
                d.Accendi ? Loc.T("Accendi l'immagine", "Turn on the image") : "",
                d.Accendi ? Loc.T("Lascia spenta", "Leave it off") : "",
                "", false, false, "", d.Colore)
            { Owner = Window.GetWindow(this) }.ShowDialog() == true;

        // Apre l'elenco delle immagini e ci porta.
        private void OnVediLeImmagini(object sender, RoutedEventArgs e)
        {
            ElencoImmagini.IsExpanded = true;
            PortaA(ElencoImmagini);
        }

        // Una scelta cambiata a tendina chiusa non vale: la voce torna quella del VM.
        private void OnSceltaDestinazioneImmagine(object sender, SelectionChangedEventArgs e)
        {
            // This skips the change made by RimettiLaTendina itself, and any change made while the
            // list is open. An open list is handled when it closes.
            if (_rimettoLaTendina || SceltaDestinazioneImmagine.IsDropDownOpen) return;

            // Send priority restores the VM's item before any other queued work can see the stray
            // selection.
            Dispatcher.BeginInvoke(new Action(RimettiLaTendina), DispatcherPriority.Send);
        }

        private void OnTendinaImmagineApertaOChiusa(object? sender, EventArgs e)
        {
            // Aperta: si riparte senza annullamento.
            if (SceltaDestinazioneImmagine.IsDropDownOpen) { _tendinaAnnullata = false; return; }
            OnTendinaImmagineChiusa(sender, e);
        }

        private void OnTendinaImmagineChiusa(object? sender, EventArgs e)
        {
            // The flag is read and reset before anything else. The next opening then starts
            // uncancelled, even if applying the choice throws.
            var annullata = _tendinaAnnullata;
            _tendinaAnnullata = false;
            // Esc sets the flag, so the highlighted item is discarded. A test-supplied question
            // takes precedence over the dialog.
            if (!annullata && SceltaDestinazioneImmagine.SelectedItem is BackupViewModel.SceltaImmagine s)
                _vm.ScegliLaDestinazioneDellImmagine(s, ChiediPerLaDestinazioneImmagine
                    ?? ChiediLaDestinazioneConLaFinestra);

            // This runs whether the choice was applied, refused or cancelled. The VM's current
            // item always wins.
            RimettiLaTendina();   // la tendina torna alla scelta del VM
        }

        // Chiusa, le frecce la aprono: già aperta comandano loro.
        private void OnTastoTendinaImmagine(object sender, KeyEventArgs e)
        {
            var tendina = SceltaDestinazioneImmagine;
            if (tendina.IsDropDownOpen)
            {
                // Esc chiude la tendina senza scegliere.
                if (e.Key == Key.Escape) _tendinaAnnullata = true;
                return;
            }
            // Arrow and paging keys on a closed list would change the selection silently. Here
            // they open it instead, and Handled stops the change.
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)
            {
                tendina.IsDropDownOpen = true;
                e.Handled = true;
            }
        }

        // La scelta la tiene il VM: la tendina si rimette sulla sua voce, senza staccare il binding.
        private void RimettiLaTendina()
        {
            // The flag lets OnSceltaDestinazioneImmagine ignore the SelectionChanged raised by
            // this assignment. The finally block resets it even on failure.
            _rimettoLaTendina = true;
            // SetCurrentValue keeps any binding on SelectedItem. Plain assignment would replace
            // it.
            try { SceltaDestinazioneImmagine.SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, _vm.SceltaImmagineAttuale); }
            finally { _rimettoLaTendina = false; }
        }

        private bool ChiediLaDestinazioneConLaFinestra((string Voce, string Corpo) d) =>
            new ConfirmDialog(d.Voce, d.Corpo, true, false,
                Loc.T("Sì, su quel disco", "Yes, on that drive"),
                Loc.T("Lascia com'era", "Keep it as it was"))
            { Owner = Window.GetWindow(this) }.ShowDialog() == true;

        // Porta alla tendina della destinazione dell'immagine.
        private void OnCambiaDestinazioneImmagine(object sender, RoutedEventArgs e) => PortaA(SceltaDestinazioneImmagine);


        private async void OnTogliImmaginiVecchie(object sender, RoutedEventArgs e)
        {
            // The work marker is disposed on every exit, including the early returns.
            using var segno = SegnoDiLavoro.Inizia(sender);
            var domanda = _vm.DomandaPerTogliere();
            // Null means there is nothing to remove, so no dialog is shown.
            if (domanda is null) return;

            var conferma = new ConfirmDialog(domanda.Value.Titolo, domanda.Value.Corpo, false, false,
                Loc.T("Togli", "Remove"), Loc.T("Annulla", "Cancel"), "", false, true, "",
                domanda.Value.Nota)
            { Owner = Window.GetWindow(this) };
            if (conferma.ShowDialog() != true) return;

            // A failure is only logged. The page stays usable and no error reaches the user here.
            try { await _vm.TogliLeImmaginiVecchieAsync(); }
            catch (Exception ex) { Log.Warn("backup", "immagini vecchie non tolte: " + ex.Message); }
        }

        // Apre le credenziali del NAS e porta alla casella della destinazione, col cursore in fondo.
        private void ApriIlNas()
        {
            CredenzialiNas.IsExpanded = true;
            PortaA(CampoDove);
            CampoDove.CaretIndex = CampoDove.Text.Length;
        }

        // Il pulsante in fascia porta all'azione del passo attivo. Con la copia sullo stesso disco la
        // destinazione è sbagliata: oltre il primo passo si va alla casella del Dove.
        private void OnAzioneFascia(object sender, RoutedEventArgs e)
        {
            // With the copy on the same drive, any step past Dove leads back to the destination
            // box, because the destination has to change first.
            if (_vm.CopiaSulloStessoDisco && _vm.PassoAttivo is not (PassoDelBackup.Cosa or PassoDelBackup.Dove))
            { PortaA(CampoDove); return; }
            switch (_vm.PassoAttivo)
            {
                case PassoDelBackup.Cosa: PortaA(BtnAggiungi); break;
                case PassoDelBackup.Dove: PortaA(CampoDove); break;
                // Once automatic backup is on, the Quando step has nothing to point to.
                case PassoDelBackup.Quando: if (!_vm.Enabled) PortaA(InterruttoreAutomatico); break;
            }
        }

        // I pallini dei passi portano all'elemento del passo scritto nel Tag.
        private void OnPasso(object sender, RoutedEventArgs e)
        {
            switch ((sender as FrameworkElement)?.Tag as string)
            {
                case "cosa":    PortaA(BtnAggiungi); break;
                case "dove":    PortaA(CampoDove); break;
                case "quando":  PortaA(InterruttoreAutomatico); break;
            }
        }

        private static void PortaA(FrameworkElement dove)
        {
            // The requested rectangle extends 80 units above and below the element. For a 30-high
            // box it is y -80, height 190, so the target does not sit at the edge.
            dove.BringIntoView(new Rect(0, -80, dove.ActualWidth, dove.ActualHeight + 160));
            dove.Focus();
            // Focus alone may not move keyboard focus inside the scroller. This forces it.
            Keyboard.Focus(dove);
        }

        // La consegna dell'assistente: i campi consegnati vanno nel VM, quelli da completare si accendono.
        private void RitiraLaConsegna(object sender, RoutedEventArgs e)
        {
            // The delivery is taken once. A later Loaded finds nothing and returns.
            var pacco = BancoConsegne.Ritira("backup"); if (pacco is null) return;
            try
            {
                // Empty fields are skipped, so they never overwrite what the VM already holds.
                if (pacco.Campi.TryGetValue("backup.destinazione", out var dest) && dest.Length > 0) _vm.TargetPath = dest;
                if (pacco.Campi.TryGetValue("backup.orario", out var ora) && ora.Length > 0) _vm.TimeText = ora;
                if (pacco.Campi.TryGetValue("backup.utente", out var utente) && utente.Length > 0) _vm.Username = utente;
                if (pacco.Campi.TryGetValue("backup.cartelle", out var cartelle) && cartelle.Length > 0)
                {
                    // The list is replaced only when the field is non-empty. For "C:\a| C:\a
                    // ||D:\b", the result is C:\a and D:\b.
                    _vm.Folders.Clear();
                    foreach (var c in cartelle.Split('|'))
                    { var t = c.Trim(); if (t.Length > 0 && !_vm.Folders.Contains(t)) _vm.Folders.Add(t); }
                }
                if (!string.IsNullOrWhiteSpace(pacco.Perche)) _vm.StatusText = pacco.Perche;
                // Any failure is logged and leaves the fields applied so far in place.
                CampoDaCompletare.AccendiCampi(this, pacco.DaCompletare);
            }
            catch (Exception ex) { Log.Warn("backup", "consegna dall'assistente non applicata: " + ex.Message); }
        }
    }

    /// <summary>Un'automazione a sé, mostrata con la card delle automazioni.</summary>
    public abstract class BloccoAutomazione : ContentControl
    {
        protected abstract string AutomationId { get; }
        protected abstract (string It, string En) TitleText { get; }
        protected abstract (string It, string En) DescText { get; }
        protected abstract bool ReadOnlySafe { get; }

        /// <summary>
        /// Abstract members are read from the base constructor before the derived constructor runs.
        /// Overrides must return constants and not depend on derived fields.
        /// </summary>
        protected BloccoAutomazione()
        {
            var svc = App.Services.GetRequiredService<AutomationService>();
            DataContext = new AutomationItem(svc, AutomationId, Loc.T(TitleText.It, TitleText.En), Loc.T(DescText.It, DescText.En), ReadOnlySafe);
            Focusable = false;
            Content = new AutomationCardControl();
        }
    }

    public sealed class BloccoControlloAutomatico : BloccoAutomazione
    {
        protected override string AutomationId => "health";
        protected override (string It, string En) TitleText => ("Controllo automatico", "Automatic check");
        protected override (string It, string En) DescText => ("Calcola il punteggio e aggiorna la Salute nel tempo, anche a finestra chiusa. Non tocca nessun file.",
            "Computes the score and updates Health over time, even with the window closed. It touches no files.");
        /// <summary>
        /// This value goes to AutomationItem as ReadOnlySafe. The check only reads and computes,
        /// the cleanup deletes files.
        /// </summary>
        protected override bool ReadOnlySafe => true;
    }

    public sealed class BloccoPuliziaPeriodica : BloccoAutomazione
    {
        protected override string AutomationId => "cleanup";
        protected override (string It, string En) TitleText => ("Pulizia periodica", "Periodic cleanup");
        protected override (string It, string En) DescText => ("Toglie file temporanei e cache come la pulizia a mano. I documenti non si toccano.",
            "Removes temporary files and caches like the manual cleanup. Documents are never touched.");
        protected override bool ReadOnlySafe => false;
    }
}
