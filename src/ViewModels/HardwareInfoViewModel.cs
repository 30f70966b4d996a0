/*
 * Reads this PC's hardware into a technical sheet and exposes it to a page as cards, two columns
 * of components, a title, a summary and a CPU temperature history. LoadAsync queries the PC and
 * builds the surrounding context (memory, disks, updates, security, GPU temperatures) off the UI
 * thread. SchedaTecnica.Componi then composes the view, and Mostra copies it into the observable
 * collections and raises the property notifications. Mostra also starts a background read of the
 * temperature history. A static MisureDelGiorno.Cambiato event triggers a context-only recompose,
 * and Dispose must unsubscribe from it. IsBusy keeps full reads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
using System.Windows.Threading;

namespace BraleTra.ViewModels
{
    public class HardwareInfoViewModel : ObservableObject, IDisposable
    {
        private readonly HardwareInfoService _service;
        private readonly HardwareMonitorService _monitor;
        /// <summary>
        /// Last successful raw reading. RileggiLeTessereAsync reuses it to recompose with fresh
        /// context without querying the PC again.
        /// </summary>
        private LetturaHardware? _lettura;
        private bool _isBusy;
        /// <summary>
        /// Set by Mostra after any attempt, successful or not, and never reset. It separates the
        /// waiting state from Letta and NonLetta.
        /// </summary>
        private bool _primaLetturaFatta;
        private AsyncRelayCommand? _ricontrolla;
        private RelayCommand? _copia;
        /// <summary>
        /// Only one temperature history read runs at a time; Mostra calls made while a read is
        /// running start none.
        /// </summary>
        private bool _temperatureInLettura;

        public ObservableCollection<TesseraHardware> Tessere { get; } = new();
        /// <summary>
        /// Filled with the components whose Colonna is 0, SchedeDestra with those whose Colonna is
        /// 1; components with any other Colonna appear in neither.
        /// </summary>
        public ObservableCollection<SchedaComponente> SchedeSinistra { get; } = new();
        public ObservableCollection<SchedaComponente> SchedeDestra { get; } = new();
        public Avanzamento Avanzamento { get; } = new();

        // La pagina ascolta le misure del giorno: quando cambia il numero degli
        // aggiornamenti la scheda rilegge da sola le tessere.
        private int _aggiornamentiMostrati = int.MinValue;

        /// <summary>
        /// Starts empty so HaTemperatureNelTempo is false until the first history read arrives.
        /// </summary>
        private double?[] _temperature = Array.Empty<double?>();
        private string _temperaturaInCima = "";
        private string _temperaturaQuando = "";

        /// <summary>
        /// Starts the first read without awaiting it; LoadAsync catches its own failures.
        /// Subscribing to the static event keeps this instance reachable until Dispose.
        /// </summary>
        public HardwareInfoViewModel(HardwareInfoService service, HardwareMonitorService monitor)
        {
            _service = service;
            _monitor = monitor;
            _ = LoadAsync();
            MisureDelGiorno.Cambiato += OnMisureCambiate;
        }

        public void Dispose() => MisureDelGiorno.Cambiato -= OnMisureCambiate;

        /// <summary>
        /// Reacts only when the update count differs from the last one handled, so repeated events
        /// with the same count do nothing. The int.MinValue start lets the first real count
        /// through.
        /// </summary>
        private void OnMisureCambiate()
        {
            int n = MisureDelGiorno.Aggiornamenti;
            if (n == _aggiornamentiMostrati) return;
            _aggiornamentiMostrati = n;
            try
            {
                // Marshals the reread onto the UI dispatcher because the event may fire on any
                // thread. Without a running Application nothing is queued, and dispatcher failures
                // are swallowed.
                Application.Current?.Dispatcher.BeginInvoke(
                    (Action)(() => _ = RileggiLeTessereAsync()));
            }
            catch { }
        }

        // Con senzaLettura la prima lettura del PC non parte.
        internal HardwareInfoViewModel(HardwareInfoService service, HardwareMonitorService monitor, bool senzaLettura)
        {
            // This constructor does not subscribe to MisureDelGiorno.Cambiato, so its instances
            // never reread the cards on their own.
            _service = service;
            _monitor = monitor;
            if (!senzaLettura) _ = LoadAsync();
        }

        /// <summary>L'interrogazione del PC è in corso.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            // NotificaStati runs only when the value actually changes.
            private set { if (SetProperty(ref _isBusy, value)) NotificaStati(); }
        }

        /// <summary>Primo giro: niente da mostrare ancora, solo l'attesa del cartello.</summary>
        public bool StaLeggendo => !_primaLetturaFatta;

        /// <summary>Abbiamo provato e non siamo riusciti: va detto chiaro, non sembrare un vuoto.</summary>
        public bool NonLetta => _primaLetturaFatta && !_vista.Letta;

        /// <summary>C'è una scheda vera da mostrare.</summary>
        public bool Letta => _primaLetturaFatta && _vista.Letta;

        public string Titolo => _vista.Titolo;
        public string Riassunto => _vista.Riassunto;

        /// <summary>Da quando è scritta la scheda: «Questo computer · letto alle …».</summary>
        public string RigaSopra => _vista.Letta ? Loc.T("Questo computer · letto alle {0}", "This computer · read at {0}", _vista.LettoAlle) : "";

        /// <summary>
        /// Cleared by a successful load and set by Copia to report the copy outcome.
        /// </summary>
        public string Esito
        {
            get => _esito;
            private set => SetProperty(ref _esito, value);
        }
        private string _esito = "";

        /// <summary>Rilegge il computer.</summary>
        public IAsyncRelayCommand RicontrollaCommand => _ricontrolla ??= new AsyncRelayCommand(LoadAsync);

        /// <summary>Lo stesso comando di <see cref="RicontrollaCommand"/>.</summary>
        public IAsyncRelayCommand LoadCommand => RicontrollaCommand;

        /// <summary>Copia la scheda tecnica negli appunti.</summary>
        public IRelayCommand CopiaCommand => _copia ??= new RelayCommand(Copia, () => Letta);

        /// <summary>
        /// StaLeggendo, NonLetta and Letta are computed from fields, so they and the copy command's
        /// CanExecute must be re-raised by hand whenever _vista or _primaLetturaFatta changes.
        /// </summary>
        private void NotificaStati()
        {
            OnPropertyChanged(nameof(StaLeggendo));
            OnPropertyChanged(nameof(NonLetta));
            OnPropertyChanged(nameof(Letta));
            _copia?.NotifyCanExecuteChanged();
        }

        private async Task LoadAsync()
        {
            // The check and the set happen before any await, so on the UI thread a second call
            // during a read returns immediately.
            if (IsBusy) return;
            IsBusy = true;
            Avanzamento.Inizia(
                Loc.T("Lettura dei componenti del computer…", "Reading the computer's components…"),
                0);
            try
            {
                // The service reading and the context are both gathered inside one Task.Run, so
                // neither blocks the interface.
                var lettura = await Task.Run(() => (_service.Leggi(), LeggiIlContesto()));
                _lettura = lettura.Item1;
                Mostra(SchedaTecnica.Componi(lettura.Item1, lettura.Item2));
                Esito = "";
            }
            catch (Exception ex)
            {
                Log.Warn("hardware", "lettura della scheda tecnica: " + ex.Message);
                // On failure an empty view is shown and _lettura keeps its previous value. Mostra
                // still marks the first attempt done, so the page leaves the waiting state.
                Mostra(new SchedaTecnicaVista());
            }
            finally
            {
                Avanzamento.Finisci();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Rilegge solo il contesto delle tessere, e solo se la scheda è scritta, senza
        /// rifare tutta l'interrogazione del PC.
        /// </summary>
        public async Task RileggiLeTessereAsync()
        {
            // Only a completed successful reading can be recomposed, and never while a full read
            // is running.
            if (IsBusy || _lettura is null || !_lettura.Letta) return;
            var lettura = _lettura;
            var contesto = await Task.Run(LeggiIlContesto);
            // A full reload may have started during the await; its result takes precedence, so
            // this stale recompose is dropped.
            if (IsBusy) return;
            Mostra(SchedaTecnica.Componi(lettura, contesto));
        }

        /// <summary>
        /// Quello che la scheda scrive sopra ai componenti: memoria, dischi, aggiornamenti,
        /// sicurezza e temperature della scheda video. Si legge fuori dal thread di interfaccia.
        /// </summary>
        private ContestoScheda LeggiIlContesto()
        {
            var c = new ContestoScheda();
            // Falls back to "C" when no letter is known; if indexing or upper-casing throws, the
            // default letter of ContestoScheda stays.
            try { c.LetteraDiWindows = char.ToUpperInvariant((DiscoDiWindows.Lettera ?? "C")[0]); } catch { }
            List<DiarioPoint>? diario = null;
            try
            {
                // Each section has its own try, so a failing source leaves only its own fields at
                // their defaults and the rest is still filled.
                var snap = _monitor?.GetSnapshot();
                if (snap is not null)
                {
                    c.Volumi = snap.Disks ?? new List<DiskInfo>();
                    // Memory is judged only with a positive total; otherwise its fields stay
                    // unset.
                    if (snap.Ram is not null && snap.Ram.TotalGb > 0)
                    {
                        c.MemoriaUsataGb = snap.Ram.UsedGb;
                        c.MemoriaTotaleGb = snap.Ram.TotalGb;
                        // Lo stesso giudizio che mostra la cornice: una sola regola per il
                        // conteggio, perché altrimenti colore e parola potrebbero discordare.
                        double dMin = -1;
                        try { dMin = new DiarioService().MemoriaDiOggi(); } catch { }
                        c.LivelloMemoria = DashboardViewModel.GiudizioDellaMemoria(snap.Ram.UsagePercent, dMin);
                        c.NotaMemoria = DashboardViewModel.NotaDellaMemoria(
                            snap.Ram.UsagePercent, dMin, TestiVitali.MemoriaUsata(snap.Ram.UsedGb, snap.Ram.TotalGb));
                    }
                }
            }
            catch (Exception ex) { Log.Warn("hardware", "memoria e dischi per le tessere: " + ex.Message); }
            // On failure diario stays null, and AggiornamentiOppureDiario receives that null.
            try { diario = new DiarioService().Load(); } catch { }
            c.AggiornamentiWindows = MisureDelGiorno.AggiornamentiOppureDiario(diario);
            try { c.Sicurezza = new SystemInfoService().GetSecurityHardware(); } catch { }
            try
            {
                if (_monitor is not null)
                {
                    // Reads current sensors through the monitor and keeps the three GPU readings:
                    // core, hotspot and memory.
                    var (nucleo, puntoCaldo, memoria) = TemperaturaService.TemperatureDellaScheda(_monitor.ReadSensors());
                    c.GpuNucleo = nucleo;
                    c.GpuPuntoCaldo = puntoCaldo;
                    c.GpuMemoria = memoria;
                }
            }
            catch { }
            return c;
        }

        internal void Mostra(SchedaTecnicaVista v)
        {
            // A null view is replaced by an empty one, so the properties below never dereference
            // null.
            _vista = v ?? new SchedaTecnicaVista();
            _primaLetturaFatta = true;
            // Every Mostra, including a failed load, asks for a fresh temperature history; the
            // guard inside skips it if one is already running.
            AggiornaTemperatureNelTempo();
            Rimpiazza(Tessere, _vista.Tessere);
            Rimpiazza(SchedeSinistra, _vista.Schede.Where(s => s.Colonna == 0));
            Rimpiazza(SchedeDestra, _vista.Schede.Where(s => s.Colonna == 1));
            OnPropertyChanged(nameof(Titolo));
            OnPropertyChanged(nameof(Riassunto));
            OnPropertyChanged(nameof(RigaSopra));
            NotificaStati();
        }
        private SchedaTecnicaVista _vista = new();

        /// <summary>
        /// Clears and re-adds item by item, raising CollectionChanged each time, so it must run on
        /// the thread that owns the bound collections.
        /// </summary>
        private static void Rimpiazza<T>(ObservableCollection<T> dove, IEnumerable<T> cosa)
        {
            dove.Clear();
            foreach (var x in cosa) dove.Add(x);
        }

        /// <summary>
        /// Reachable through the command only while Letta is true.
        /// </summary>
        private void Copia()
        {
            try
            {
                Clipboard.SetText(_vista.TestoDaCopiare);
                Esito = Loc.T("Scheda tecnica copiata: si incolla in un messaggio o in un documento.", "Technical sheet copied: you can paste it into a message or a document.");
            }
            catch (Exception ex)
            {
                // Clipboard.SetText throws when another program holds the clipboard; the message
                // tells the user to retry instead of failing silently.
                Esito = Loc.T("La scheda tecnica non si è potuta copiare: gli appunti di Windows sono occupati da un altro programma. Riprova fra un attimo.", "The technical sheet couldn't be copied: the Windows clipboard is busy with another program. Try again in a moment.");
                Log.Warn("hardware", "copia della scheda tecnica: " + ex.Message);
            }
        }

        // ── la temperatura della CPU nel tempo ───────────────────────────────
        // Il grafico è la temperatura massima del processore letta dallo storico dei grafici.
        public double?[] TemperatureNelTempo
        {
            get => _temperature;
            private set
            {
                // SetProperty compares arrays by reference, so every new array from the history
                // notifies, even with equal contents.
                if (!SetProperty(ref _temperature, value)) return;
                OnPropertyChanged(nameof(HaTemperatureNelTempo));
                OnPropertyChanged(nameof(NomeTemperatureNelTempo));
            }
        }
        /// <summary>
        /// True as soon as at least one point has a value; an all-null series counts as no data.
        /// </summary>
        public bool HaTemperatureNelTempo => TemperatureNelTempo.Any(v => v.HasValue);
        /// <summary>La temperatura della CPU in evidenza, oppure vuota se non la si legge.</summary>
        public string TemperaturaInCima
        {
            get => _temperaturaInCima;
            private set => SetProperty(ref _temperaturaInCima, value);
        }
        public string TemperaturaQuando
        {
            get => _temperaturaQuando;
            private set => SetProperty(ref _temperaturaQuando, value);
        }
        public string NomeTemperatureNelTempo
            => DashboardViewModel.FraseDellaSerie(
                Loc.T("Temperatura massima del processore", "Highest processor temperature"), TemperatureNelTempo, " °C");

        private void AggiornaTemperatureNelTempo()
        {
            // Set here and cleared in the continuation; the check and the set are not atomic
            // across threads.
            if (_temperatureInLettura) return;
            _temperatureInLettura = true;
            _ = Task.Run(() =>
                {
                    // History read failures are logged and turned into null, so t.Result in the
                    // continuation does not throw for them.
                    try { return StoricoGrafici.Leggi(DateTime.Now); }
                    catch (Exception ex) { Log.Warn("hardware", "temperatura nel tempo: " + ex.Message); return null; }
                })
                .ContinueWith(t =>
                {
                    // Cleared before the null check, so a failed read does not block later
                    // refreshes.
                    _temperatureInLettura = false;
                    // A null history leaves the previous series and highlight in place.
                    if (t.Result is null) return;
                    TemperatureNelTempo = t.Result.TempMax;
                    (TemperaturaInCima, TemperaturaQuando) = InEvidenza.Temperatura(t.Result) ?? ("", "");
                }, System.Threading.SynchronizationContext.Current is null
                    ? TaskScheduler.Default
                    : TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
