using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// Progress state for one panel, bound by WPF. Property setters run on the window's dispatcher
    /// through SulFiloGiusto; counts and text coming from other threads are queued under _arrivo
    /// and applied together by Applica.
    /// </summary>
    public sealed class Avanzamento : INotifyPropertyChanged
    {
        #region Avvisi

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        private string _testo = "";
        /// Frase in chiaro su cosa si sta facendo.
        public string Testo
        {
            get { return _testo; }
            private set
            {
                Cambia(ref _testo, value ?? "");
            }
        }

        private int _percento;
        /// Percento conosciuto 0..99, e MAI 100.
        public int Percento
        {
            get { return _percento; }
            private set
            {
                // Percentuale depends on Percento, so it is announced only when Percento really
                // changes.
                if (Cambia(ref _percento, value))
                {
                    Avvisa(nameof(Percentuale));
                }
            }
        }

        private bool _indeterminato = true;
        /// True finche' non si sa ancora quanti sono in tutto.
        public bool Indeterminato
        {
            get { return _indeterminato; }
            private set
            {
                // Determinato and Percentuale are both derived from this flag and must be
                // announced with it.
                if (Cambia(ref _indeterminato, value))
                {
                    Avvisa(nameof(Determinato));
                    Avvisa(nameof(Percentuale));
                }
            }
        }
        public bool Determinato => !_indeterminato;

        /// Testo del percento: "42%", vuoto se indeterminato.
        public string Percentuale => _indeterminato ? "" : _percento.ToString() + "%";

        private bool _attivo;
        public bool Attivo
        {
            get { return _attivo; }
            private set
            {
                // The old value is read before Cambia overwrites it, so only a real off-to-on
                // change restarts the elapsed-time count.
                bool era = _attivo;
                if (!Cambia(ref _attivo, value))
                {
                    return;
                }

                // Il conto di 'in corso da' parte quando il pannello si accende.
                if (value && !era)
                {
                    _iniziatoIl = Orologio();
                    AccendiIlBattito();
                }

                // Mentre il pannello e' spento, il battito non c'e'.
                if (!value)
                {
                    SpegniIlBattito();
                }

                // The static set of active panels is shared across threads, so it is changed only
                // under its own lock.
                lock (_accesi)
                {
                    if (value) _accesi.Add(this);
                    else _accesi.Remove(this);
                }

                Avvisa(nameof(DaQuanto));
            }
        }

        /// Copia dei pannelli accesi in questo momento.
        internal static HashSet<Avanzamento> Attivi()
        {
            // A copy is returned so callers can iterate it without holding the lock while panels
            // switch on or off.
            lock (_accesi) return new HashSet<Avanzamento>(_accesi);
        }
        private static readonly HashSet<Avanzamento> _accesi = new HashSet<Avanzamento>();

        private DateTime _iniziatoIl;
        public string DaQuanto => !_attivo ? "" : TestoDaQuanto(Orologio() - _iniziatoIl);

        /// Da quanto e' in corso; vuoto sotto i tre secondi.
        public static string TestoDaQuanto(TimeSpan quanto)
        {
            // Floor means 2.9 s still counts as 2 and shows nothing. 125 s gives "2 min 05 s",
            // since the seconds are padded to two digits.
            int secondi = (int)Math.Floor(quanto.TotalSeconds);
            if (secondi < 3)
            {
                return "";
            }
            return secondi < 60 ? Loc.T("in corso da {0} s", "running for {0} s", secondi)
                                : Loc.T("in corso da {0} min {1} s", "running for {0} min {1} s", secondi / 60, (secondi % 60).ToString("00"));
        }

        // Battito di un secondo, acceso solo mentre il pannello e' acceso.
        private DispatcherTimer _battito;

        private void AccendiIlBattito()
        {
            try
            {
                // A DispatcherTimer must be created and started on the UI thread. Off that thread,
                // or with no Application, the one-second refresh is simply skipped.
                if (Application.Current == null || !Application.Current.Dispatcher.CheckAccess())
                {
                    return;
                }
                if (_battito == null)
                {
                    _battito = new DispatcherTimer(DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromSeconds(1),
                    };
                }
                // Removing the handler before adding it keeps repeated starts from attaching
                // Battito twice.
                _battito.Tick -= Battito;
                _battito.Tick += Battito;
                _battito.Start();
            }
            catch
            {
            }
        }

        private void SpegniIlBattito()
        {
            try
            {
                _battito?.Stop();
            }
            catch
            {
            }
        }

        private void Battito(object sender, EventArgs e)
        {
            if (!_attivo)
            {
                // Si e' spento nel frattempo: il battito non serve piu'.
                SpegniIlBattito();
                return;
            }
            Avvisa(nameof(DaQuanto));
            ControllaSeFerma();
        }

        internal static readonly TimeSpan FermaAlMassimo = TimeSpan.FromSeconds(3);

        /// Vero se acceso, col totale noto, non gia' indeterminato e fermo da almeno [FermaAlMassimo].
        internal static bool DeveScorrere(bool attivo, bool percentualeNota, bool scorreGia, TimeSpan fermaDa) =>
            attivo && percentualeNota && !scorreGia && fermaDa >= FermaAlMassimo;

        /// Fermo da troppo ([FermaAlMassimo]): la barra passa da sola a indeterminata.
        internal void ControllaSeFerma()
        {
            // A stall counts only with a known total and a bar that is still determinate. For
            // example, with no progress for 3 s the bar turns indeterminate and remembers the
            // percent it stopped at.
            if (!DeveScorrere(_attivo, _totale > 0, _indeterminato, Orologio() - _mossaIl)) return;
            _fermaDaSola = true;
            _percentoAllaFermata = Percento;
            Indeterminato = true;
        }

        // Quando il percento si e' mosso l'ultima volta, e dove si era fermato da solo.
        private DateTime _mossaIl;
        private bool _fermaDaSola;
        private int _percentoAllaFermata;

        // Appena il percento avanza di almeno due punti dalla fermata, si torna alla barra vera.
        private void SeSiEMossa(int prima)
        {
            if (Percento > prima) _mossaIl = Orologio();
            // A two-point margin keeps the bar from flickering back to determinate on a single
            // rounding step. If it stalled at 40, it returns at 42.
            if (_fermaDaSola && Percento >= _percentoAllaFermata + 2)
            {
                _fermaDaSola = false;
                Indeterminato = false;
            }
        }

        private string _fileInCorso = "";
        /// Percorso accorciato del file che si sta elaborando in questo momento; vuoto se non c'e'.
        public string FileInCorso
        {
            get { return _fileInCorso; }
            private set { Cambia(ref _fileInCorso, value ?? ""); }
        }

        private string _ritmo = "";
        /// Ritmo del lavoro in un'unica riga.
        public string Ritmo
        {
            get { return _ritmo; }
            private set { Cambia(ref _ritmo, value ?? ""); }
        }

        private CampioneLavoro _campione;
        private DispatcherTimer _prelievo;
        private long _quantiPrima;
        private long _bytePrima;
        private DateTime _quandoPrima;
        private double _fileAlSecondo;
        private double _byteAlSecondo;

        /// Aggancia al pannello il campione di contatori di un lavoro finche' dura.
        public void Campiona(CampioneLavoro campione)
        {
            SulFiloGiusto(() =>
            {
                _campione = campione;
                _quantiPrima = 0;
                _bytePrima = 0;
                _quandoPrima = DateTime.UtcNow;
                _fileAlSecondo = 0;
                _byteAlSecondo = 0;
                FileInCorso = "";
                Ritmo = "";
                try
                {
                    // The fields above are reset even when there is no sample, so a detached
                    // sample leaves the file and rate empty.
                    if (campione == null || Application.Current == null || !Application.Current.Dispatcher.CheckAccess()) return;
                    if (_prelievo == null)
                    {
                        _prelievo = new DispatcherTimer(DispatcherPriority.Background)
                        {
                            Interval = TimeSpan.FromMilliseconds(100),
                        };
                    }
                    // The same unsubscribe-then-subscribe guard against double handlers as the
                    // one-second timer.
                    _prelievo.Tick -= Preleva;
                    _prelievo.Tick += Preleva;
                    _prelievo.Start();
                }
                catch
                {
                }
            });
        }

        /// Ogni decimo di secondo rinnova file in corso e ritmo; il ritmo si ricalcola solo quando
        /// dall'ultima presa e' passato almeno mezzo secondo.
        private void Preleva(object sender, EventArgs e)
        {
            // The field is read once into a local, so Finisci nulling it cannot change the sample
            // halfway through a tick.
            CampioneLavoro campione = _campione;
            if (campione == null || !_attivo)
            {
                try
                {
                    _prelievo?.Stop();
                }
                catch
                {
                }
                return;
            }
            DateTime adesso = DateTime.UtcNow;
            long quanti = campione.Quanti;
            long byteAdesso = campione.Byte;
            TimeSpan tra = adesso - _quandoPrima;
            // Rates are measured over windows of at least 0.5 s, so 100 ms ticks do not divide by
            // tiny intervals.
            if (tra.TotalSeconds >= 0.5)
            {
                double f = (quanti - _quantiPrima) / tra.TotalSeconds;
                double b = (byteAdesso - _bytePrima) / tra.TotalSeconds;
                // Media sciolta: la fetta di ora pesa quattro decimi, il resto e' la storia.
                _fileAlSecondo = _fileAlSecondo <= 0 ? f : _fileAlSecondo * 0.6 + f * 0.4;
                _byteAlSecondo = _byteAlSecondo <= 0 ? b : _byteAlSecondo * 0.6 + b * 0.4;
                _quantiPrima = quanti;
                _bytePrima = byteAdesso;
                _quandoPrima = adesso;
            }
            FileInCorso = CampioneLavoro.PercorsoCorto(campione.File, 60);
            Ritmo = CampioneLavoro.TestoRitmo(campione.Copia, _fileAlSecondo, _byteAlSecondo, quanti, byteAdesso);
        }

        public void Inizia(string testo, int totale = 0)
        {
            SulFiloGiusto(() =>
            {
                // Counts still queued from an earlier run are dropped before the new totals, so
                // they cannot leak into this run.
                SvuotaLeNotizie();
                // A total of zero or less means unknown, so the bar starts indeterminate.
                _totale = totale > 0 ? totale : 0;
                _fatti = 0;
                Percento = 0;
                Indeterminato = _totale <= 0;
                _fermaDaSola = false;
                _mossaIl = Orologio();
                Testo = testo;
                Attivo = true;
            });
        }

        /// Il totale e' arrivato dopo l'inizio: si passa alla barra vera senza tornare indietro.
        /// Zero non basta a sciogliere: sarebbe 100% di un obiettivo non noto.
        public void TotaleNoto(int totale)
        {
            SulFiloGiusto(() =>
            {
                if (totale <= 0) return;
                _totale = totale;
                Indeterminato = false;
                _fermaDaSola = false;
                _mossaIl = Orologio();
                // Math.Max keeps the bar from moving backwards when the real total turns out
                // larger than the progress shown so far.
                Percento = Math.Max(Percento, Conto());
            });
        }

        public void Passo(string testo)
        {
            SulFiloGiusto(() =>
            {
                // A pending SoloTesto or step text would otherwise overwrite this sentence when
                // Applica runs later.
                lock (_arrivo) _testoInArrivo = null;
                Testo = testo;
                Attivo = true;
            });
        }

        /// Cambia solo la frase, e solo se il pannello e' acceso quando la si applica.
        public void SoloTesto(string testo)
        {
            Raccogli(() => { _testoInArrivo = testo; _testoSoloSeAttivo = true; });
        }

        /// Conta un passo in piu', con la frase se c'e'.
        public void UnoFatto(string testo = null)
        {
            Raccogli(() =>
            {
                _piuFatti++;
                if (testo != null) { _testoInArrivo = testo; _testoSoloSeAttivo = false; }
            });
        }

        /// Il contatore fatti messo a un certo numero in una volta sola (invece di aggiungere i propri).
        public void Fatti(int quanti, string testo = null)
        {
            Raccogli(() =>
            {
                // -1 marks "no absolute count pending", so negatives are clamped to 0 to keep that
                // marker distinct.
                _fattiInArrivo = quanti < 0 ? 0 : quanti;
                // I passi singoli in attesa si buttano, se no si conterebbero due volte.
                _piuFatti = 0;
                if (testo != null) { _testoInArrivo = testo; _testoSoloSeAttivo = false; }
            });
        }

        /// Le notizie in attesa di essere applicate sul filo della finestra.
        private int _fattiInArrivo = -1;
        private int _piuFatti;
        private string _testoInArrivo;
        private bool _testoSoloSeAttivo;
        private bool _inViaggio;

        /// Il posto condiviso dove le notizie aspettano di essere applicate.
        private readonly object _arrivo = new object();

        private void Raccogli(Action notizia)
        {
            lock (_arrivo) notizia();
            Dispatcher filo = FiloDellaFinestra;
            // With no dispatcher, one shutting down, or when already on the UI thread, the news is
            // applied at once instead of being queued.
            if (filo == null || filo.HasShutdownStarted || filo.CheckAccess())
            {
                Applica();
                return;
            }
            // Un solo giro alla volta sul filo della finestra: chi arriva mentre ce n'e' gia' uno
            // in viaggio lascia le sue notizie a quello.
            lock (_arrivo)
            {
                if (_inViaggio) return;
                _inViaggio = true;
            }
            try
            {
                // If this queued call is still pending, a later Raccogli returns early above. The
                // pending call picks up everything gathered up to the moment it takes the lock.
                filo.BeginInvoke((Action)Applica, DispatcherPriority.Background);
            }
            catch
            {
                // Non ci si puo' piu' mettere in coda: si libera il posto.
                lock (_arrivo) _inViaggio = false;
            }
        }

        // Prende e svuota le notizie in un solo gesto, poi le applica.
        private void Applica()
        {
            int prese;
            int fatti;
            string testo;
            bool soloSeAttivo;
            lock (_arrivo)
            {
                prese = _piuFatti;
                fatti = _fattiInArrivo;
                testo = _testoInArrivo;
                soloSeAttivo = _testoSoloSeAttivo;
                _piuFatti = 0;
                _fattiInArrivo = -1;
                _testoInArrivo = null;
                // _inViaggio is released in the same lock that empties the queue, so news arriving
                // afterwards schedules a fresh pass rather than being lost.
                _inViaggio = false;
            }
            // An absolute count replaces _fatti first, then single steps gathered after it are
            // added on top.
            if (fatti >= 0) _fatti = fatti;
            _fatti += prese;
            if (testo != null && (!soloSeAttivo || _attivo)) Testo = testo;
            int prima = Percento;
            // The percent only ever rises while work is running. Only Inizia and Finisci bring it
            // back to 0.
            if (_totale > 0) Percento = Math.Max(Percento, Conto());
            SeSiEMossa(prima);
        }

        private void SvuotaLeNotizie()
        {
            lock (_arrivo)
            {
                _piuFatti = 0;
                _fattiInArrivo = -1;
                _testoInArrivo = null;
            }
        }

        public void Finisci()
        {
            SulFiloGiusto(() =>
            {
                SvuotaLeNotizie();
                _campione = null;
                try
                {
                    _prelievo?.Stop();
                }
                catch
                {
                }
                FileInCorso = "";
                Ritmo = "";
                // Attivo is switched off before the counters are reset, which also stops the
                // one-second timer and removes the panel from the active set.
                Attivo = false;
                _fermaDaSola = false;
                _totale = 0;
                _fatti = 0;
                Percento = 0;
                Indeterminato = true;
                Testo = "";
            });
        }

        /// <summary>
        /// Replaceable clock, so elapsed time and stall detection can be driven by hand.
        /// </summary>
        internal System.Func<System.DateTime> Orologio { get; set; } = () => DateTime.UtcNow;

        private int _totale;
        private int _fatti;

        private int Conto()
        {
            if (_totale <= 0) return 0;
            // The result is capped at 99, so the bar never reads 100 before Finisci. For example,
            // 199 of 200 rounds to 100 and is shown as 99.
            int p = (int)Math.Round(_fatti * 100.0 / _totale);
            if (p > 99) p = 99;
            if (p < 0) p = 0;
            return p;
        }

        private bool Cambia<T>(ref T campo, T valore, [CallerMemberName] string nome = null)
        {
            // Equal values raise no event, and the bool result lets callers announce dependent
            // properties only on a real change.
            if (Equals(campo, valore))
            {
                return false;
            }
            campo = valore;
            Avvisa(nome);
            return true;
        }

        private void Avvisa(string nome)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }

        /// Tutto quel che tocca le proprieta' si fa sul filo della finestra, aspettando che sia fatto.
        private void SulFiloGiusto(Action azione) => SulFilo(FiloDellaFinestra, azione);

        /// Come sopra, ma senza aspettare.
        private void SulFiloSenzaAspettare(Action azione) => SulFiloSenzaAspettare(FiloDellaFinestra, azione);

        /// Filo a parte per le prove; in produzione si usa quello della finestra.
        internal Dispatcher FiloPerLeProve { get; set; }

        private Dispatcher FiloDellaFinestra => FiloPerLeProve ?? Application.Current?.Dispatcher;

        /// Mette la cosa in coda sul filo senza aspettarla, o la fa subito se si e' gia' sul filo,
        /// se non c'e' filo o se il filo si sta chiudendo.
        internal static void SulFiloSenzaAspettare(Dispatcher filo, Action azione)
        {
            if (filo == null || filo.HasShutdownStarted || filo.CheckAccess())
            {
                azione();
                return;
            }
            try
            {
                // Send priority runs the action ahead of the queued Background progress updates.
                filo.BeginInvoke(azione, DispatcherPriority.Send);
            }
            catch
            {
            }
        }

        /// Esegue la cosa sul filo e aspetta che sia fatta; senza filo, o gia' sul filo, la fa subito.
        /// Se il filo si chiude mentre si aspetta, la fa qui.
        internal static void SulFilo(Dispatcher filo, Action azione)
        {
            // Invoke from the UI thread would deadlock, and a dispatcher that is closing may never
            // run the action, so in those cases it runs inline.
            if (filo == null || filo.HasShutdownStarted || filo.CheckAccess())
            {
                azione();
                return;
            }
            try
            {
                filo.Invoke(azione);
            }
            catch (TaskCanceledException) when (filo.HasShutdownStarted)
            {
                azione();
            }
        }
    }
}
