using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views
{
    public partial class TuningPage : System.Windows.Controls.Page
    {
        internal CoachDiPagina Coach { get; private set; } = null!;
        private readonly TuningViewModel _vm;

        // Chiavi delle impostazioni per l'ordine e le sezioni nascoste di Energia.
        private const string ChiaveOrdine = "energia.sezioni.ordine";
        private const string ChiaveNascoste = "energia.sezioni.nascoste";

        /// <summary>
        /// Guards against adding the Cambiato handler again each time the panel opens.
        /// </summary>
        private bool _pannelloCollegato;

        // Le sezioni della pagina per chiave, il loro margine quando stanno da sole
        // e il primo posto che occupano nel corpo.
        private System.Collections.Generic.Dictionary<string, System.Windows.FrameworkElement>? _sezioni;
        private System.Collections.Generic.Dictionary<string, System.Windows.Thickness>? _marginiDaSola;
        /// <summary>
        /// -1 means not yet collected; then it holds the body index where the first section or the
        /// side-by-side columns start.
        /// </summary>
        private int _primoPosto = -1;

        // Le sezioni predefinite: chiave, titolo italiano e titolo inglese.
        private static readonly (string clef, string fr, string en)[] Sezioni =
        {
            ("adesso", "Processore, piano e temperatura", "Processor, plan and temperature"),
            ("regolazioni", "Profilo energetico", "Energy profile"),
            ("sensori", "Ventole e temperature", "Fans and temperatures"),
            ("gioco", "Profilo Gioco", "Gaming Profile"),
        };

        // Il coach di pagina: la guida dell'energia legge lo stato dal view model,
        // il coach osserva il view model e segue la pagina.
        private void CreaIlCoach(TuningViewModel vm)
        {
            Coach = new CoachDiPagina(
                    pagina: this,
                    lavagna: PannelloCoach,
                    scorrimento: Scorrimento,
                    guidaId: "prest",
                    guida: GuidaDellEnergia.Crea(() => vm.StatoPerIlCoach),
                    bersaglio: BersaglioDelPasso)
                .Guarda(vm)
                .SeguiLaPagina();
        }

        // Il riquadro che un passo evidenzia: solo `profilo` ne ha uno.
        private (System.Windows.FrameworkElement? a, System.Windows.FrameworkElement? b) BersaglioDelPasso(string passo) =>
            passo == "profilo" ? (SchedeProfilo, null) : (null, null);

        public TuningPage()
        {
            InitializeComponent();
            _vm = App.Services.GetRequiredService<TuningViewModel>();
            DataContext = _vm;
            CreaIlCoach(_vm);
            // Mette in pausa il view model quando la pagina non si vede.
            IsVisibleChanged += OnVisibleChanged;

            // Le sezioni si dispongono al caricamento e di nuovo quando cambia NoSensors.
            Loaded += (_, _) => AggiornaSezioni();
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TuningViewModel.NoSensors))
                    Dispatcher.BeginInvoke(AggiornaSezioni);
            };
        }

        private static AppSettings Impostazioni => AppSettings.Current;

        private void RaccogliSezioni()
        {
            // Collected once: after the first rearrangement the sections no longer sit in their
            // original containers, so a second scan would miss them.
            if (_sezioni != null) return;
            _sezioni = new System.Collections.Generic.Dictionary<string, System.Windows.FrameworkElement>(System.StringComparer.OrdinalIgnoreCase);
            _marginiDaSola = new System.Collections.Generic.Dictionary<string, System.Windows.Thickness>(System.StringComparer.OrdinalIgnoreCase);
            _primoPosto = -1;
            // Le sezioni dirette del corpo, riconosciute dalla chiave "sez:".
            for (int k = 0; k < Corpo.Children.Count; k++)
            {
                if (Corpo.Children[k] is System.Windows.FrameworkElement el
                    && BlocchiPersonalizzabili.Chiave(el, "sez:") is not null and var ch)
                {
                    // Only the first matching child fixes the insert position; sections after it
                    // are reinserted from there.
                    if (_primoPosto < 0) _primoPosto = k;
                    _sezioni[ch] = el;
                    _marginiDaSola[ch] = el.Margin;
                }
            }
            // Le sezioni dentro le colonne affiancate prendono il margine del contenitore.
            foreach (System.Windows.UIElement child in Affiancate.Children)
            if (child is System.Windows.FrameworkElement el && BlocchiPersonalizzabili.Chiave(el, "sez:") is not null and var ch)
            {
                _sezioni[ch] = el;
                // A section that starts in the columns takes the columns' margin when it stands
                // alone.
                _marginiDaSola[ch] = Affiancate.Margin;
            }
            // If no section sits directly in the body, insertion starts where the columns
            // container is.
            if (_primoPosto < 0) _primoPosto = Corpo.Children.IndexOf(Affiancate);
        }

        private System.Collections.Generic.List<(string clef, string fr, string en)> SezioniDisponibili() =>
            Sezioni.Where(s => !string.Equals(s.clef, "sensori", System.StringComparison.Ordinal) || !_vm.NoSensors).ToList();

        // Rimette le sezioni nel corpo secondo l'ordine e le sezioni nascoste
        // scelti in Personalizza.
        private void AggiornaSezioni()
        {
            RaccogliSezioni();
            var ordine = Impostazioni.Personalizzazione(ChiaveOrdine);
            var nascosta = Impostazioni.Personalizzazione(ChiaveNascoste);
            // The settings are read before this check even though they are unused when there are
            // no sections.
            if (_sezioni == null) return;
            // Toglie le sezioni dai loro contenitori prima di rimetterle in ordine.
            foreach (var el in _sezioni.Values)
                if (el.Parent is System.Windows.Controls.Panel p) p.Children.Remove(el);
            // The columns container is removed too, so it is reinserted only when a two-section
            // row needs it.
            Corpo.Children.Remove(Affiancate);
            var predefinite = Sezioni.Select(s => s.clef).ToList();
            // Without sensors "sensori" is passed as the tail list for Righe.
            var coda = _vm.NoSensors ? new[] { "sensori" } : new string[0];
            // Clamped because removing the sections can leave the body shorter than the original
            // first position.
            int pos = Math.Min(_primoPosto, Corpo.Children.Count);
            // Una riga doppia (sensori e gioco) va nelle colonne affiancate, le altre da sole nel corpo.
            foreach (var riga in BlocchiPersonalizzabili.Righe(predefinite, ordine, nascosta, coda, ("sensori", "gioco")))
            {
                // A pair drops its own margin to 0 because the columns container supplies the
                // spacing.
                if (riga.Count == 2)
                {
                    foreach (var chiave in riga)
                    {
                        var el = _sezioni[chiave];
                        el.Margin = new System.Windows.Thickness(0);
                        el.Visibility = System.Windows.Visibility.Visible;
                        Affiancate.Children.Add(el);
                    }
                    Affiancate.Visibility = System.Windows.Visibility.Visible;
                    Corpo.Children.Insert(pos++, Affiancate);
                    Affiancate.InvalidateMeasure();
                    continue;
                }
                var sola = _sezioni[riga[0]];
                // Each section alone gets back the margin recorded when it was collected, e.g. a
                // section from the columns takes that container's margin.
                sola.Margin = _marginiDaSola![riga[0]];
                sola.Visibility = System.Windows.Visibility.Visible;
                Corpo.Children.Insert(pos++, sola);
            }
        }

        // Accendi/spegni il pannello. Le modifiche si salvano e si applicano all'istante.
        private void OnPersonalizza(object sender, System.Windows.RoutedEventArgs e)
        {
            // The same button toggles the panel; closing only hides it and relabels the button.
            var apri = PannelloPersonalizza.Visibility != System.Windows.Visibility.Visible;
            PannelloPersonalizza.Visibility = apri ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            TxtPersonalizza.Text = apri ? Loc.T("Fine", "Done") : Loc.T("Personalizza", "Customize");
            if (!apri) return;
            // Salvataggio e riordino si collegano una volta sola.
            if (!_pannelloCollegato)
            {
                _pannelloCollegato = true;
                Pannello.Cambiato += () =>
                {
                    // A failed save is ignored so the page still rearranges with the new values in
                    // memory.
                    try { Impostazioni.Save(); } catch { }
                    AggiornaSezioni();
                };
            }
            // The group list is rebuilt on every open, so it reflects the current NoSensors value.
            Pannello.Imposta(new[]
            {
                new GruppoPersonalizzabile(
                    Loc.T("Sezioni di Energia", "Power sections"),
                    SezioniDisponibili().Select(v => new VoceRiordinabile(v.clef, Loc.T(v.fr, v.en), true)).ToList(),
                    () => Impostazioni.Personalizzazione(ChiaveOrdine),
                    o => Impostazioni.ImpostaPersonalizzazione(ChiaveOrdine, o),
                    () => Impostazioni.Personalizzazione(ChiaveNascoste),
                    n => Impostazioni.ImpostaPersonalizzazione(ChiaveNascoste, n)),
            });
        }

        // Lascia libero tutto quando la pagina non si vede più (cambio
        // finestra o minimizzazione) — si riprende quando si torna indietro.
        private void OnVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Values other than bool are ignored; when hidden, the view model pauses and resumes
            // when shown again.
            if (e.NewValue is not bool shown) return;
            if (shown) _vm.Resume(); else _vm.Pause();
        }
    }
}
