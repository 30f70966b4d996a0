/*
 * Backs the speed-up page, which lists the system optimizations from OptimizationService and lets
 * the user apply the selected ones, switch a single one on or off, or restore them all. It also
 * keeps a short history of what was applied through OptimizeHistoryService. Each action sets
 * IsBusy, runs the service's Toggle calls on a worker thread, and builds a localized outcome for
 * StatusText and EsitoAzione; the batch apply also shows a toast. Each action then calls
 * RileggiTutto, so the rows and the gaming status are read again. Most header properties are
 * computed from the Optimizations list on each read, so NotificaLaFascia raises them again by name
 * whenever a row's selection or applied state, the busy flag or the list itself changes. The
 * static helpers that choose the wording take plain values, so they can be called without building
 * the page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using Wpf.Ui.Controls;

namespace BraleTra.ViewModels
{
    public partial class SpeedUpViewModel : ObservableObject
    {
        /// <summary>
        /// Reads like "3 of 10 active now", and adds a clause about Windows defaults when none is
        /// applied. It is not in NotificaLaFascia's list, so only LoadOptimizations raises its
        /// change.
        /// </summary>
        public string AttiveText => Loc.T("{0} su {1} attive adesso", "{0} of {1} active now", QuanteApplicate, Optimizations.Count)
            + (QuanteApplicate == 0 ? Loc.T(": il computer usa le impostazioni di Windows", ": the computer is using Windows defaults") : "");

        /// <summary>
        /// The rows shown on the page. LoadOptimizations replaces them all and hooks RigaCambiata
        /// on each one, and the constructor attaches Ordine to this collection.
        /// </summary>
        public ObservableCollection<Optimization> Optimizations { get; } = new();

        /// <summary>
        /// Holds at most the first five entries of the history service's list. CaricaStoricoAsync
        /// refills it after each load and each write.
        /// </summary>
        public ObservableCollection<OptimizeRecord> Storico { get; } = new();

        private readonly OptimizationService _optService;

        private readonly OptimizeHistoryService _storico;

        private bool _isBusy;

        private bool _hasResult;

        private bool _hasStorico;

        /// <summary>
        /// Written only by CaricaStoricoAsync. It is true when at least one history entry was
        /// loaded.
        /// </summary>
        public bool HasStorico { get => _hasStorico; private set => SetProperty(ref _hasStorico, value); }

        public bool IsBusy
        {
            get => _isBusy;
            // A real change also raises StaLeggendo, NienteDaMostrare and the whole band, because
            // those properties and the SiPuo… flags all read IsBusy.
            set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(StaLeggendo)); OnPropertyChanged(nameof(NienteDaMostrare)); NotificaLaFascia(); } }
        }

        // Quante voci hanno gia' l'impostazione della tabella, quante no.
        public int QuanteApplicate => Optimizations.Count(o => o.IsApplied);

        public string ParolaApplicate => Loc.T("OK", "OK");

        // Tutte impostate: la fascia torna verde.
        public bool TuttoGiaCosi => Optimizations.Count > 0 && QuanteDaApplicare == 0;

        /// <summary>
        /// Together with QuanteApplicate it always adds up to Optimizations.Count, and both count
        /// the list again on every read.
        /// </summary>
        public int QuanteDaApplicare => Optimizations.Count(o => !o.IsApplied);

        // La frase della fascia, tutta qui.
        public string TitoloFascia => Optimizations.Count == 0
            ? Loc.T("Nessuna ottimizzazione da mostrare", "No optimization to show")
            : FraseDelTitolo(QuanteDaApplicare);

        /// <summary>
        /// Delegates to LivelloDellaFascia: (0, any) gives "sconosciuto", (10, 0) gives "ok" and
        /// (10, 3) gives "informazione".
        /// </summary>
        public string LivelloFascia => LivelloDellaFascia(Optimizations.Count, QuanteDaApplicare);

        // (righe, quelle da applicare) -> come si presenta la fascia. A parte, cosi' si prova
        // senza dover mettere in piedi tutta la pagina e senza il catalogo delle ottimizzazioni.
        internal static string LivelloDellaFascia(int righe, int daApplicare)
            => righe == 0 ? "sconosciuto"
             : daApplicare == 0 ? "ok"
             : "informazione";

        /// <summary>
        /// Empty when there are no rows. Otherwise FraseDellaRiga builds it from the applied count
        /// and the time of the last load.
        /// </summary>
        public string TestoFascia => Optimizations.Count == 0
            ? ""
            : FraseDellaRiga(QuanteApplicate, _letteAlle);

        // Quando stiamo leggendo lo stato e non c'e' ancora nessuna voce.
        public bool StaLeggendo => IsBusy && Optimizations.Count == 0;

        // E' passata la lettura e non c'è niente.
        public bool NienteDaMostrare => !IsBusy && Optimizations.Count == 0;

        /// <summary>
        /// Hint shown before any action has run; the first StatusText assignment replaces it.
        /// </summary>
        private string _statusText = Loc.T("Con “Applica le selezionate” le ottimizzazioni selezionate si attivano in un passaggio solo.", "“Apply selected” turns on the selected optimizations in a single pass.");

        public string StatusText
        {
            get => _statusText;
            // Each new status text is also passed to the progress bar through SoloTesto, so the
            // bar's caption follows the status line.
            set { if (SetProperty(ref _statusText, value)) Avanzamento.SoloTesto(value); }
        }

        /// <summary>
        /// Full multi-line report of the last batch apply. Only OptimizeAllAsync writes it,
        /// together with HasResult.
        /// </summary>
        public string LastResult { get => _lastResult; set => SetProperty(ref _lastResult, value); }

        private string _lastResult = string.Empty;

        public bool HasResult { get => _hasResult; set => SetProperty(ref _hasResult, value); }

        private string _esitoAzione = string.Empty;

        // Quello che ha combinato l'ultima volta che ha fatto qualcosa.
        public string EsitoAzione { get => _esitoAzione; private set => SetProperty(ref _esitoAzione, value); }

        // Tutto quello che la fascia mostra: se cambia uno stato, si dice di nuovo.
        private void NotificaLaFascia()
        {
            // These are plain strings, so each must match a property name exactly for its binding
            // to refresh. AttiveText is not among them.
            foreach (var nome in new[] { "QuanteApplicate", "ParolaApplicate", "QuanteDaApplicare", "TitoloFascia", "TestoFascia", "TitoloStoricoVuoto", "SpiegazioneStoricoVuoto", "RigaStoricoVuoto", "TuttoGiaCosi", "LivelloFascia", "TutteScelte", "SiPuoOttimizzare", "SiPuoRipristinare", "NienteDaMostrare", "StaLeggendo" })
                OnPropertyChanged(nome);
        }

        private void RigaCambiata(object? _, PropertyChangedEventArgs e)
        {
            // Only selection and applied state change what the band shows, so any other row
            // notification is ignored here.
            if (e.PropertyName == nameof(Optimization.IsSelected) || e.PropertyName == nameof(Optimization.IsApplied))
                NotificaLaFascia();
        }

        /// <summary>
        /// Each command is created on first read and kept in the field below it, so later reads
        /// return the same instance.
        /// </summary>
        public IAsyncRelayCommand OptimizeAllCommand => optimizeAllCommand ??= new AsyncRelayCommand(OptimizeAllAsync);

        private AsyncRelayCommand? optimizeAllCommand;

        public IAsyncRelayCommand<Optimization> ToggleOneCommand => toggleOneCommand ??= new AsyncRelayCommand<Optimization>(ToggleOneAsync);

        private AsyncRelayCommand<Optimization>? toggleOneCommand;

        public IAsyncRelayCommand RestoreAllCommand => restoreAllCommand ??= new AsyncRelayCommand(RestoreAllAsync);

        private AsyncRelayCommand? restoreAllCommand;

        // Il barrino di avanzamento insieme allo stato: stessa cosa della scheda Spazio, qui è l'ottimizzazione.
        public Avanzamento Avanzamento { get; } = new Avanzamento();

        /// <summary>
        /// Kept so RileggiTutto can refresh its status; the constructor also reloads the rows
        /// whenever its IsActive changes.
        /// </summary>
        public GamingViewModel Gioco { get; }

        // Ordine dell'elenco: per nome e per stato.
        public BraleTra.Helpers.OrdineElenco Ordine { get; }

        public SpeedUpViewModel(OptimizationService optService, GamingViewModel gioco, OptimizeHistoryService storico)
        {
            // The list can be sorted by name or by applied state, and starts sorted by name.
            // Ordine is attached to the collection before LoadOptimizations fills it.
            Ordine = new BraleTra.Helpers.OrdineElenco("velocizza", new[] { BraleTra.Helpers.ColonnaOrdine.Di<Optimization>("nome", "Ottimizzazione", "Optimization", x => x.Name),
                                            BraleTra.Helpers.ColonnaOrdine.Di<Optimization>("stato", "Stato", "Status", x => x.IsApplied) },
                                            "nome", o => (o as Optimization)?.Name, true);
            Ordine.Applica(Optimizations);
            _optService = optService;
            _storico = storico;
            Gioco = gioco;
            // Whenever the gaming view model's IsActive changes, the rows are read again from the
            // service.
            gioco.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(GamingViewModel.IsActive)) LoadOptimizations(); };

            // Registers this view model under "prestazioni" with an IsBusy check and a callback
            // that calls RileggiTutto and returns an already completed task.
            BraleTra.Services.Risoluzioni.AggiornamentoDopoCura.Aggancia<SpeedUpViewModel>("prestazioni", this, vm => vm.IsBusy, (vm, _) => { vm.RileggiTutto(); return System.Threading.Tasks.Task.CompletedTask; });

            LoadOptimizations();
            // The history load is started and not awaited. CaricaStoricoAsync catches its own
            // exceptions, so the discarded task never ends faulted.
            _ = CaricaStoricoAsync();
        }

        private void LoadOptimizations()
        {
            // Remembers each current row's checkbox by Id, so a reload keeps the user's choices.
            // Ids must be unique here, since ToDictionary throws on a repeated key; on the first
            // call the map is empty.
            var scelte = Optimizations.ToDictionary(o => o.Id, o => o.IsSelected);
            // Old rows are unhooked before they are dropped, so they can no longer trigger band
            // notifications.
            foreach (var o in Optimizations) o.PropertyChanged -= RigaCambiata;
            Optimizations.Clear();
            foreach (var o in _optService.GetOptimizations())
            {
                // A row whose Id was not in the old list keeps whatever selection the service gave
                // it.
                if (scelte.TryGetValue(o.Id, out var era))
                    o.IsSelected = era;
                o.PropertyChanged += RigaCambiata;
                Optimizations.Add(o);
            }
            // Stamps the read time that FraseDellaRiga shows after "read at".
            _letteAlle = DateTime.Now;
            OnPropertyChanged(nameof(AttiveText));
            NotificaLaFascia();
        }

        // Rilegge le ottimizzazioni e lo stato del gioco, cosi' quello che c'e' scritto resta vero.
        private void RileggiTutto()
        {
            LoadOptimizations();
            Gioco.RefreshStatus();
        }


        private async System.Threading.Tasks.Task CaricaStoricoAsync()
        {
            try
            {
                // Load runs on the thread pool, and the collection is changed only after the await
                // returns.
                var lista = await System.Threading.Tasks.Task.Run(() => _storico.Load());
                Storico.Clear();
                // Keeps the first five entries, in the order Load returns them.
                foreach (var voce in lista.Take(5)) Storico.Add(voce);
                HasStorico = Storico.Count > 0;
            }
            catch { /* il riquadro resta senza storico: non si blocca per la lista della cronologia */ }
        }

        private async System.Threading.Tasks.Task ScriviNelloStoricoAsync(int quante, System.Collections.Generic.List<string> nomi)
        {
            try
            {
                // One entry per action, holding the count applied and the names joined with ", ".
                var voce = new OptimizeRecord { Date = DateTime.Now, Applicate = quante, Nomi = string.Join(", ", nomi) };
                await System.Threading.Tasks.Task.Run(() => _storico.Add(voce));
                // Reloads the list so the new entry appears among the latest five.
                await CaricaStoricoAsync();
            }
            catch { /* scrivere lo storico non blocca mai la pagina */ }
        }

        private async System.Threading.Tasks.Task OptimizeAllAsync()
        {
            // A request that arrives while another action runs is dropped.
            if (IsBusy) return;

            // Used only to build the confirmation. The worker loop below checks the same condition
            // again on the live list.
            var toApply = Optimizations.Where(o => o.IsSelected && !o.IsApplied).ToList();
            // With nothing pending, no question is asked and the run goes on to report that
            // nothing was needed. The dialog lists at most eight names: with 11 pending it shows 8
            // bullets plus "and 3 more".
            if (toApply.Count > 0)
            {
                // Si dice cosa si mette e che si toglie quando si vuole: se e' la prima volta,
                // e' in questo momento che lo si deve sapere.
                if (!DangerGate.Confirm(toApply.Count == 1
                        ? Loc.T("Applicare 1 regolazione?", "Apply 1 tweak?")
                        : Loc.T("Applicare {0} regolazioni?", "Apply {0} tweaks?", toApply.Count),
                    string.Join("\n", toApply.Take(8).Select(o => "• " + o.Name))
                    + (toApply.Count > 8 ? "\n• " + Loc.T("e altre {0}", "and {0} more", toApply.Count - 8) : "")
                    + "\n\n" + Loc.T("Si tolgono quando si vuole, una alla volta o tutte insieme con “Ripristina tutto”.", "They can be removed whenever you want, one at a time or all together with “Restore all”."),
                    true, Loc.T("Applica", "Apply")))
                    return;
            }

            IsBusy = true;
            HasResult = false;
            StatusText = Loc.T("Ottimizzazione in corso…", "Optimization in progress…");
            // senza percentuale
            Avanzamento.Inizia(StatusText, 0);

            // These counters and lists are filled on the worker thread and read only after the
            // await has completed.
            int optimizationsApplied = 0;
            var applicate = new System.Collections.Generic.List<string>();
            var errors = new System.Collections.Generic.List<string>();

            try
            {
                StatusText = Loc.T("Attivazione delle ottimizzazioni di sistema…", "Applying system optimizations…");
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Un passaggio solo per tutte le voci scelte e non ancora applicate.
                    foreach (var opt in Optimizations)
                    {
                        if (opt.IsSelected && !opt.IsApplied)
                        {
                            // A true result counts the row as applied and records its name. A
                            // false one adds the service's error text to errors.
                            if (_optService.Toggle(opt, out var error))
                            {
                                optimizationsApplied++;
                                applicate.Add(opt.Name);
                            }
                            else
                            {
                                errors.Add(error);
                            }
                        }
                    }
                });

                var parti = new System.Collections.Generic.List<string>();
                string statoFinale;
                BraleTra.Helpers.ToastKind finale;

                // Zero applied is split by cause. Any error means every attempt failed; no error
                // means no selected row was pending.
                if (optimizationsApplied == 0)
                {
                    parti.Add(errors.Count > 0
                        ? Loc.T("Nessuna ottimizzazione attivata: Windows non ha accettato le modifiche.", "No optimization applied: Windows refused the changes.")
                        : Loc.T("Non c'era niente da attivare: le ottimizzazioni spuntate erano già attive.", "Nothing to apply: the selected optimizations were already active."));
                }
                else
                {
                    parti.Add(Loc.N(optimizationsApplied, "Applicata 1 ottimizzazione di sistema:", "Applicate {0} ottimizzazioni di sistema:", "Applied 1 system optimization:", "Applied {0} system optimizations:"));
                    foreach (var nome in applicate) parti.Add("- " + nome);
                }

                if (errors.Count > 0)
                    parti.Add(Loc.N(errors.Count, "1 ottimizzazione non applicata", "{0} ottimizzazioni non applicate", "1 optimization not applied", "{0} optimizations not applied"));

                // This closing line is always added, so LastResult always says that no file was
                // deleted.
                parti.Add(Loc.T("Nessun file è stato cancellato: per liberare spazio c’è “Libera spazio”, in Spazio su disco.", "No file was deleted: to free up space use “Free up space”, in Disk space."));
                LastResult = string.Join("\n", parti);
                HasResult = true;
                // When nothing was applied, the short outcome reuses the first report line.
                // Otherwise it names the items inline; for example, 2 applied and 1 failed give
                // "Applied 2 optimizations: A, B. 1 not applied. No file was deleted."
                EsitoAzione = optimizationsApplied == 0
                    ? parti[0]
                    : Loc.N(optimizationsApplied, "Applicata 1 ottimizzazione: {1}.", "Applicate {0} ottimizzazioni: {1}.", "Applied 1 optimization: {1}.", "Applied {0} optimizations: {1}.", string.Join(", ", applicate))
                      + (errors.Count > 0 ? " " + Loc.N(errors.Count, "1 non applicata.", "{0} non applicate.", "1 not applied.", "{0} not applied.") : "") + " " + Loc.T("Nessun file è stato cancellato.", "No file was deleted.");

                (statoFinale, finale) = FineDellOttimizzazione(optimizationsApplied, errors.Count);
                StatusText = statoFinale;
                Toast.Show(statoFinale, finale);

                // The history write and the "lentezza" re-measure happen only when at least one
                // optimization was applied.
                if (optimizationsApplied > 0)
                {
                    await ScriviNelloStoricoAsync(optimizationsApplied, applicate);
                    BraleTra.Services.Risoluzioni.CureEventi.Rimisura("lentezza");
                }

                // Runs after partial or total failure too, so every row shows the state the
                // service now reports.
                RileggiTutto();
            }
            catch (System.Exception ex)
            {
                // Any exception becomes a user message in StatusText. The finally block still
                // stops the progress bar and clears the busy flag.
                StatusText = MessaggioDiErrore.PerLUtente("velocita", "errore", ex);
            }
            finally
            {
                Avanzamento.Finisci();
                IsBusy = false;
            }
        }

        [BraleTra.Helpers.SenzaDomanda(BraleTra.Helpers.SenzaDomandaAttribute.Perche.Interruttore)]
        private async System.Threading.Tasks.Task ToggleOneAsync(Optimization? opt)
        {
            // A null parameter, or an action already running, makes the click do nothing.
            if (opt is null || IsBusy) return;

            IsBusy = true;
            // cosa sta facendo, letto anche dagli screen reader
            StatusText = Loc.T("Modifica di “{0}” in corso…", "Changing “{0}”…", opt.Name);
            Avanzamento.Inizia(StatusText, 0);
            try
            {
                var (ok, err) = await System.Threading.Tasks.Task.Run(() =>
                {
                    bool result = _optService.Toggle(opt, out string e);
                    return (result, e);
                });

                // After a successful toggle, opt.IsApplied tells which way it went: applied gives
                // the applied message, otherwise the undone message. On failure the service's
                // error text is shown as it is.
                StatusText = EsitoAzione = ok
                    ? (opt.IsApplied ? Loc.T("“{0}” applicata.", "“{0}” applied.", opt.Name) : Loc.T("“{0}” annullata: torna l’impostazione di Windows.", "“{0}” undone: the Windows setting is back.", opt.Name))
                    : err;

                // Togliere una regolazione non è un'ottimizzazione, quindi nello storico non si scrive nulla.
                if (ok && opt.IsApplied)
                    await ScriviNelloStoricoAsync(1, new System.Collections.Generic.List<string> { opt.Name });

                // The re-measure follows a successful toggle in either direction, unlike the
                // history write above it.
                if (ok) BraleTra.Services.Risoluzioni.CureEventi.Rimisura("lentezza");
                RileggiTutto();
            }
            catch (System.Exception ex)
            {
                StatusText = MessaggioDiErrore.PerLUtente("velocita", "errore", ex);
            }
            finally
            {
                Avanzamento.Finisci();
                IsBusy = false;
            }
        }

        // Come si è chiusa un'ottimizzazione, per la riga di stato e per il riquadretto che
        // saluta: un ToastKind al posto del simbolo.
        internal static (string Frase, BraleTra.Helpers.ToastKind Tipo) FineDellOttimizzazione(int applicate, int nonApplicate)
        {
            // The checks run in this order, so failures take precedence over the empty case. (0,
            // 2) gives the "no optimization applied" warning, (3, 1) the partial warning, (0, 0)
            // the informational "nothing to apply", and (3, 0) success.
            if (applicate == 0 && nonApplicate > 0)
                return (Loc.T("Nessuna ottimizzazione applicata: Windows non ha accettato le modifiche.", "No optimization applied: Windows didn't accept the changes."), BraleTra.Helpers.ToastKind.Warning);
            if (nonApplicate > 0)
                return (Loc.T("Ottimizzazione fatta in parte: {0} applicate, {1} no.", "Optimization partly done: {0} applied, {1} not.", applicate, nonApplicate), BraleTra.Helpers.ToastKind.Warning);
            if (applicate == 0)
                return (Loc.T("Niente da applicare: le regolazioni scelte erano già attive.", "Nothing to apply: the chosen tweaks were already on."), BraleTra.Helpers.ToastKind.Info);
            return (Loc.T("Ottimizzazione completata.", "Optimization complete."), BraleTra.Helpers.ToastKind.Success);
        }

        // Com'è andato l'annullamento, tutto qui così si prova senza mettere in piedi la pagina.
        // «tenute»: le voci rimaste tali perché cambiate a mano dopo.
        public static string EsitoRipristino(int rimesse, System.Collections.Generic.IReadOnlyList<string>? tenute = null)
        {
            // Zero or negative counts give the "nothing to put back" text. Otherwise any kept
            // names are added after the final period is removed; for example, (2, ["A"]) gives "2
            // settings put back as they were, except what you changed yourself afterwards: A."
            if (rimesse <= 0) return Loc.T("Niente da rimettere: il computer usa già le impostazioni di Windows.", "Nothing to put back: the computer already uses the Windows settings.");
            string r = rimesse == 1 ? Loc.T("1 impostazione rimessa com’era.", "1 setting put back as it was.") : Loc.T("{0} impostazioni rimesse com’erano.", "{0} settings put back as they were.", rimesse);
            if (tenute is null || tenute.Count == 0) return r;
            return r.TrimEnd('.') + Loc.T(", tranne quello cambiato a mano dopo: {0}.", ", except what you changed yourself afterwards: {0}.", string.Join(", ", tenute));
        }

        /// <summary>
        /// Unlike OptimizeAllAsync, restoring asks for no confirmation and goes straight to the
        /// worker loop.
        /// </summary>
        [BraleTra.Helpers.SenzaDomanda(BraleTra.Helpers.SenzaDomandaAttribute.Perche.Annullo)]
        private async System.Threading.Tasks.Task RestoreAllAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            StatusText = Loc.T("Ripristino delle impostazioni predefinite…", "Restoring default settings…");
            Avanzamento.Inizia(StatusText, 0);
            try
            {
                int rimesse = 0, nonRimesse = 0;
                var tenute = new System.Collections.Generic.List<string>();
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Every applied row is switched back, whether it is selected or not.
                    foreach (var opt in Optimizations)
                    {
                        if (opt.IsApplied)
                        {
                            if (_optService.Toggle(opt, out _))
                            {
                                rimesse++;
                                // TenutoComeLaPersona is read right after this row's successful
                                // Toggle and before the next call, so the flag belongs to this
                                // row.
                                if (_optService.TenutoComeLaPersona) tenute.Add(opt.Name);
                            }
                            else
                                nonRimesse++;
                        }
                    }
                });
                // The count of rows that did not go back is added as its own sentence after the
                // restore summary.
                StatusText = EsitoAzione = EsitoRipristino(rimesse, tenute)
                                   + (nonRimesse > 0 ? " " + Loc.N(nonRimesse, "1 non è tornata: Windows non ha accettato, resta com’è.", "{0} non sono tornate: Windows non ha accettato, restano come sono.", "1 didn't go back: Windows didn't accept, it stays as it is.", "{0} didn't go back: Windows didn't accept, they stay as they are.") : "");
                if (rimesse > 0) BraleTra.Services.Risoluzioni.CureEventi.Rimisura("lentezza");
                RileggiTutto();
            }
            catch (System.Exception ex)
            {
                StatusText = MessaggioDiErrore.PerLUtente("velocita", "errore", ex);
            }
            finally
            {
                Avanzamento.Finisci();
                IsBusy = false;
            }
        }

        // quante non sono ancora applicate -> testo dell'intestazione
        internal static string FraseDelTitolo(int daApplicare) => daApplicare == 0
            ? Loc.T("Tutte OK", "All OK")
            : Loc.N(daApplicare, "1 ottimizzazione da applicare", "{0} ottimizzazioni da applicare", "1 optimization to apply", "{0} optimizations to apply");

        // Cosa dice il riquadro dello storico quando e' vuoto: se era gia' tutto impostato, lo si dice.
        internal static (string Titolo, string Spiegazione) StoricoVuoto(int righe, int daApplicare)
        {
            // The empty history says nothing was needed only when rows exist and none is left to
            // apply. No rows, or any pending row, gives the "nothing applied yet" text instead.
            if (righe > 0 && daApplicare == 0)
                return (Loc.T("Non c’era niente da applicare", "There was nothing to apply"),
                        Loc.T("Erano già tutte impostate: BraleTra non ha dovuto cambiare niente.", "They were all already set: BraleTra didn’t need to change anything."));
            return (Loc.T("BraleTra non ha ancora applicato niente", "BraleTra hasn’t applied anything yet"),
                    Loc.T("Qui resta l’elenco di quello che applichi da questa pagina: quando, cosa è cambiato e com’è andata.", "The list of what you apply from this page stays here: when, what changed and how it went."));
        }

        /// <summary>
        /// Optimizations.Count - QuanteApplicate is the same value as QuanteDaApplicare.
        /// </summary>
        public string TitoloStoricoVuoto => StoricoVuoto(Optimizations.Count, Optimizations.Count - QuanteApplicate).Titolo;

        public string SpiegazioneStoricoVuoto => StoricoVuoto(Optimizations.Count, Optimizations.Count - QuanteApplicate).Spiegazione;

        /// <summary>
        /// The empty-history title and explanation joined into one line through UnaRiga.
        /// </summary>
        public string RigaStoricoVuoto => UnaRiga(TitoloStoricoVuoto, SpiegazioneStoricoVuoto);

        // Titolo e spiegazione in una riga sola.
        public static string UnaRiga(string titolo, string spiegazione)
        {
            // Null inputs count as empty. The title loses spaces and trailing periods and colons,
            // so exactly one period joins it to the text: "Title:" and "Text" give "Title. Text".
            // An empty title returns the explanation alone, and an empty explanation gives
            // "Title.".
            var t = (titolo ?? "").Trim().TrimEnd('.', ':');
            var s = (spiegazione ?? "").Trim();
            if (t.Length == 0) return s;
            return s.Length == 0 ? t + "." : t + ". " + s;
        }

        // La frase della riga tecnica (ottimizzazioni sotto il titolo): il conto delle impostazioni
        // già applicate + quando si è letto.
        internal static string FraseDellaRiga(int applicate, DateTime? letteAlle)
        {
            // Zero applied gives the "still uses the Windows settings" sentence, otherwise a
            // count. The read time is added only when letteAlle has a value, formatted through Loc
            // from the HH:mm pattern.
            var stato = applicate == 0
                ? Loc.T("Il computer usa ancora le impostazioni di Windows", "The computer still uses the Windows settings")
                : Loc.N(applicate, "1 è già così", "{0} sono già così", "1 is already set", "{0} are already set");
            return letteAlle is not null ? stato + Loc.T(" · lette alle {0}", " · read at {0}", letteAlle.Value.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate)) : stato;
        }

        // Quando sono state lette (per "lette alle ..."): si riscrive a ogni ricaricamento,
        // che e' quando ci si ricontrolla davvero.
        private DateTime? _letteAlle;

        /// <summary>
        /// Drives a three-state "select all" box. No rows or none selected give false, all selected
        /// give true, and a mix gives null.
        /// </summary>
        public System.Nullable<bool> TutteScelte
        {
            get
            {
                if (Optimizations.Count == 0) return false;
                int chiusi = Optimizations.Count(o => o.IsSelected);
                if (chiusi == Optimizations.Count) return true;
                return chiusi == 0 ? false : null;
            }
            set
            {
                // Both true and null select every row; only false clears them all. Each row's
                // change also reaches RigaCambiata, which refreshes the band.
                bool scelte = value != false;
                foreach (var o in Optimizations) o.IsSelected = scelte;
                OnPropertyChanged(nameof(TutteScelte));
            }
        }

        /// <summary>
        /// True only when idle and at least one selected row is not yet applied, the same condition
        /// the apply loop uses.
        /// </summary>
        public bool SiPuoOttimizzare => !IsBusy && Optimizations.Any(o => o.IsSelected && !o.IsApplied);

        // Stato delle regolazioni per il coach: quel che c'è già sullo schermo.
        public StatoDelleRegolazioniPerIlCoach StatoPerIlCoach
        {
            get
            {
                // With no rows, the coach gets a false first flag and zero counts. Otherwise it
                // gets the number of rows still to apply and, among those, how many are selected.
                if (Optimizations.Count == 0) return new StatoDelleRegolazioniPerIlCoach(false, 0, 0, IsBusy, HasResult);
                int daApplicare = Optimizations.Count(o => !o.IsApplied);
                int scelteNonApplicate = Optimizations.Count(o => o.IsSelected && !o.IsApplied);
                return new StatoDelleRegolazioniPerIlCoach(true, daApplicare, scelteNonApplicate, IsBusy, HasResult);
            }
        }

        // Ripristinare ha senso solo se qualcosa e' applicato
        public bool SiPuoRipristinare => !IsBusy && QuanteApplicate > 0;
    }
}
