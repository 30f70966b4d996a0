/*
 * Runs a periodic watch that gathers readings about the machine and hands them, with saved state,
 * to MotoreAvvisi.Decidi, which picks at most one warning to deliver through a list of channels.
 * The readings cover system-drive space, backup state, the SMART trend, a battery median from the
 * diary, stopped automatic services, slowness, and cached heavy readings of faulty devices and
 * crashes. Avvia starts a timer whose tick runs Giro and then an update check, while GiroUnico
 * runs a single round on demand. The notifier is wrapped in NotificatoreSilenzioso, so a warning
 * held back by silence sets a flag and starts a one-minute poll that reruns the round once silence
 * ends. State is loaded from avvisi.json at the start of each round and saved at its end, and one
 * lock guards the notifier, the callbacks, the timers and the held-back flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services
{
    /// <summary>
    /// Owns two timers and the channel list. Dispose stops both timers and empties the channels,
    /// and after that Avvia does nothing.
    /// </summary>
    public sealed class AvvisiService : IDisposable
    {
        /// <summary>
        /// Delay before the first tick after Avvia in normal mode. The start log prints this value
        /// even in notification test mode, where the real delay is eight seconds.
        /// </summary>
        public static readonly TimeSpan PrimaAttesa = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Interval between ticks in normal mode.
        /// </summary>
        public static readonly TimeSpan Periodo = TimeSpan.FromHours(6);

        // Le letture pesanti (periferiche e crash) si rifanno al massimo ogni
        // PeriodoLetturePesanti; stanno in avvisi.json e oltre questi giorni
        // non valgono più.
        public const int LetturePesantiScadenzaGiorni = 3;
        /// <summary>
        /// With ticks every 6 hours, a 20-hour period means a refresh roughly every fourth tick.
        /// After a refresh at hour 0, the ticks at hours 6, 12 and 18 are under 20 hours and reuse
        /// the saved values, so the next refresh comes at hour 24.
        /// </summary>
        public static readonly TimeSpan PeriodoLetturePesanti = TimeSpan.FromHours(20);

        // Quanto aspetta un avviso trattenuto dal silenzio prima di chiedere
        // di nuovo se il silenzio è passato.
        public static readonly TimeSpan ControlloDelSilenzio = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Indented JSON for avvisi.json.
        /// </summary>
        private static readonly JsonSerializerOptions OpzioniScrittura = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// Number of days back from today whose diary points feed the battery median.
        /// </summary>
        public const int BatteriaGiorniDiario = 60;
        private readonly BackupService _backup;
        private readonly DiarioService _diario;
        private readonly HealthHistoryService _salute;
        private readonly SmartHistoryService _storicoSmart;
        private readonly PerifericheService _periferiche;
        private readonly CrashService _crash;
        /// <summary>
        /// Guards _timer, _attesaDelSilenzio, _notificatore, _apriSchermata, _sistemalo,
        /// _trattenuto and _chiuso.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Non-null once Avvia has started. It also decides whether a held-back warning may start
        /// the silence poll.
        /// </summary>
        private System.Threading.Timer _timer;
        private System.Action<string> _apriSchermata;
        private INotificatoreAvvisi _notificatore;
        /// <summary>
        /// Set by Dispose, and it stops Avvia from starting again.
        /// </summary>
        private bool _chiuso;
        private System.Action<string> _sistemalo;
        /// <summary>
        /// True after the silent notifier held a warning back. It is cleared when a warning is
        /// shown, or when a round finds nothing to show while silence is over.
        /// </summary>
        private bool _trattenuto;
        /// <summary>
        /// At most one silence poll runs at a time. It is disposed before the rerun it triggers.
        /// </summary>
        private System.Threading.Timer _attesaDelSilenzio;
        /// <summary>
        /// Static, so crash reporting happens at most once per process, whatever the number of
        /// instances.
        /// </summary>
        private static bool _crashNostriGiaSegnalati;
        /// <summary>
        /// Receives each chosen warning through Consegna.
        /// </summary>
        private readonly CanaliAvvisi _canali = new CanaliAvvisi();

        // Segnaliamo solo i servizi che nascono con l'avvio automatico e
        // sono fermi. Per un test gli si passa una lista finta.
        public System.Func<List<string>> LettoreServiziFermi { get; set; } = LeggiServiziFermiVeri;

        // La storia di un servizio, letta per nome: finisce nel riquadro
        // accanto al servizio fermo.
        public System.Func<string, string> LettoreStoria { get; set; } = StoriaVera;

        /// <summary>
        /// Optional hook run at the start of every round. A true result is only logged, and an
        /// exception is logged as a warning without stopping the round.
        /// </summary>
        public System.Func<bool> FotografiaDelGiorno { get; set; }

        /// <summary>
        /// Optional. When it is null, or when it throws, Lentezza stays at its default.
        /// </summary>
        public System.Func<VerdettoLentezza> LettoreLentezza { get; set; }

        public AvvisiService(BackupService backup, DiarioService diario, HealthHistoryService salute, SmartHistoryService storicoSmart, PerifericheService periferiche, CrashService crash)
        {
            _backup = backup;
            _diario = diario;
            _salute = salute;
            _storicoSmart = storicoSmart;
            _periferiche = periferiche;
            _crash = crash;
        }

        // Da quanto ogni servizio è fermo: conta dal primo giro in cui si
        // trova fermo. Senza lettore niente giudizio (null).
        public List<ServizioFermoLetto> LeggiServiziFermi(StatoAvvisi stato, DateTime adessoUtc)
        {
            // A null reader, or a reader that returns null, gives null to the caller, which means
            // no judgement and not an empty list.
            var fermi = LettoreServiziFermi != null ? LettoreServiziFermi() : null;
            if (fermi == null)
                return null;
            // A null state is replaced by a fresh object that nobody keeps, so first-seen times
            // are lost and every service reads as stopped for 0 hours.
            if (stato == null)
                stato = new StatoAvvisi();
            if (stato.ServiziVistiFermiUtc == null)
                stato.ServiziVistiFermiUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var ora = new HashSet<string>(fermi, StringComparer.OrdinalIgnoreCase);
            // Services that are no longer stopped are forgotten, so a service that stops again
            // later counts from zero. The keys are copied with ToList because removing entries
            // while enumerating the live key collection would throw.
            foreach (var chiave in stato.ServiziVistiFermiUtc.Keys.ToList())
            {
                if (!ora.Contains(chiave))
                    stato.ServiziVistiFermiUtc.Remove(chiave);
            }
            var lista = new List<ServizioFermoLetto>();
            foreach (var chiave in fermi)
            {
                // Keys that are not in the ServiziCheDevonoGirare catalogue are skipped, though
                // their first-seen time is still kept by the loop above.
                var voce = ServiziCheDevonoGirare.Trova(chiave);
                if (voce == null)
                    continue;
                DateTime da;
                // A first sighting, or a stored time later than now (for example after the clock
                // moved back), restarts the count at now. A service first seen at 10:00 and read
                // again at 16:00 gives OreFermo 6.
                if (!stato.ServiziVistiFermiUtc.TryGetValue(chiave, out da) || da > adessoUtc)
                {
                    da = adessoUtc;
                    stato.ServiziVistiFermiUtc[chiave] = da;
                }
                var storia = "";
                // A failing history reader leaves the story empty and does not drop the service
                // from the list.
                try { storia = LettoreStoria?.Invoke(voce.Chiave) ?? ""; } catch { }
                lista.Add(new ServizioFermoLetto
                {
                    Chiave = voce.Chiave,
                    Nome = voce.Nome,
                    CosaServe = voce.CosaServe,
                    OreFermo = Math.Max(0, (adessoUtc - da).TotalHours),
                    Storia = storia
                });
            }
            return lista;
        }

        private static List<string> LeggiServiziFermiVeri()
        {
            try
            {
                var det = new ServiziDiWindowsVeri();
                // Defaults to true, so when the printer query throws, services marked printer-only
                // are still checked.
                var laggiu = true;
                try { laggiu = new DiagnosticService().GetPrinters().Count > 0; } catch { }
                var fermi = new List<string>();
                foreach (var voce in ServiziCheDevonoGirare.Elenco)
                {
                    if (voce.SoloConUnaStampante && !laggiu)
                        continue;
                    var info = det.Leggi(voce.Chiave);
                    // Only services that exist, are stopped and are set to start automatically are
                    // reported.
                    if (info.Esiste && info.Stato == StatoServizio.Fermo && info.Avvio == TipoAvvio.Automatico)
                        fermi.Add(voce.Chiave);
                }
                return fermi;
            }
            catch
            {
                // Any failure yields null, which LeggiServiziFermi passes on as "no judgement"
                // rather than "none stopped".
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string when the service does not exist or no event reader is set or it
        /// returns null. Otherwise it builds the sentence from the events, with local time as now.
        /// </summary>
        private static string StoriaVera(string chiave)
        {
            var det = new ServiziDiWindowsVeri();
            var info = det.Leggi(chiave);
            var eventi = StoriaDeiServizi.Lettore?.Invoke();
            if (!info.Esiste || eventi == null)
                return "";
            return StoriaDeiServizi.Frase(
                StoriaDeiServizi.Di(info, eventi, DateTime.Now, StoriaDeiServizi.ChiaveScrittaIl(info.Nome)),
                info,
                StoriaDeiServizi.ProgrammiEntrati);
        }

        public void Avvia(INotificatoreAvvisi notificatore, Action<string> apriSchermata, Action<string> sistemalo)
        {
            // The fix callback is stored first, so it changes even when the timer is already
            // running and the call below returns early.
            lock (_lock)
            {
                _sistemalo = sistemalo; // un notificatore già in campo non si tocca per questo
            }

            Avvia(notificatore, apriSchermata);
        }

        public void Avvia(INotificatoreAvvisi notificatore, Action<string> apriSchermata)
        {
            lock (_lock)
            {
                // A second call, or a call after Dispose, changes nothing.
                if (_chiuso || _timer != null)
                    return;
                _apriSchermata = apriSchermata;
                // Wrapped so that a warning held back by silence calls Trattenuto.
                _notificatore = ConIlSilenzio(notificatore);
                // Emptied first, so channels added through AggiungiCanale before Avvia are
                // dropped. Then the Windows notification channel over the wrapped notifier and the
                // email channel are added.
                _canali.Svuota();
                _canali.Aggiungi(new CanaleNotificaWindows(_notificatore));
                _canali.Aggiungi(new CanaleEmail());
                // In modo prova delle notifiche il primo giro parte dopo pochi
                // secondi e si ripete ogni venti.
                var prova = AppUpdateService.ModoProvaNotifica;
                var primaMossa = prova ? TimeSpan.FromSeconds(8) : PrimaAttesa;
                var cadenza = prova ? TimeSpan.FromSeconds(20) : Periodo;
                // The callback runs on a thread-pool thread. Each tick runs a round and then the
                // update check, and neither holds _lock for the whole round.
                _timer = new System.Threading.Timer(_ =>
                {
                    Giro();
                    ControllaAggiornamenti(); // probe indipendente dalle sorveglianze
                }, null, primaMossa, cadenza);
            }
            Log.Info("avvisi", "sorveglianza avviata (primo controllo fra " + (int)PrimaAttesa.TotalMinutes + " minuti, poi ogni " + (int)Periodo.TotalHours + " ore)");
        }
        /// <summary>
        /// Goes straight to the channel list without taking _lock.
        /// </summary>
        public void AggiungiCanale(ICanaleAvvisi canale)
        {
            _canali.Aggiungi(canale);
        }
        /// <summary>
        /// Returns true if a warning or a post-restart result was shown in this round.
        /// </summary>
        public bool GiroUnico(INotificatoreAvvisi notificatore, Action<string> apriSchermata, Action<string> sistemalo)
        {
            bool nuovo;
            lock (_lock)
            {
                // The unwrapped notifier is compared by reference. Passing the same raw notifier
                // again neither re-wraps it nor adds a second Windows channel, while a different
                // one gets wrapped and gets its own channel.
                nuovo = _notificatore == null || !ReferenceEquals(Dentro(_notificatore), notificatore);
                _apriSchermata = apriSchermata;
                _sistemalo = sistemalo;
                // Se cambia il notificatore, si ricomincia dal nuovo.
                if (nuovo)
                {
                    _notificatore = ConIlSilenzio(notificatore);
                    // A null notifier clears _notificatore and adds no channel. Channels added
                    // earlier stay in the list.
                    if (notificatore != null)
                        _canali.Aggiungi(new CanaleNotificaWindows(_notificatore));
                }
            }

            // When an earlier warning was held back, this round runs in the "together" mode.
            return Giro(TrattenutoDalSilenzio);
        }

        public bool TrattenutoDalSilenzio { get { lock (_lock) { return _trattenuto; } } }

        /// <summary>
        /// Does nothing when either argument is null. When any backup exists it fills the last
        /// backup, the days since the last successful one, and whether it is stale. When none
        /// exists and none has succeeded since configuration, it marks the backup as stopped and
        /// never successful and adds the cause sentence. Otherwise the fields stay untouched.
        /// </summary>
        internal static void MettiIlBackup(LettureAvvisi l, StatoDelBackup s, DateTime adesso)
        {
            if (l == null || s == null)
                return;
            if (s.UltimoBackupQualsiasi != null)
            {
                l.BackupUltimo = s.UltimoBackupQualsiasi;
                l.BackupGiorniFa = s.GiorniDallUltimoRiuscito(adesso);
                l.BackupFermo = s.Vecchio(adesso);
            }
            else if (s.MaiRiuscitoDaConfigurato(adesso))
            {
                l.BackupFermo = true;
                l.BackupMaiRiuscito = true;
                l.BackupCausa = ContoDelleCose.FraseMaiRiuscito(s, adesso);
            }
        }

        private INotificatoreAvvisi ConIlSilenzio(INotificatoreAvvisi n)
        {
            // An already-silent notifier is not wrapped again, and null passes through unchanged.
            if (n != null && !(n is NotificatoreSilenzioso))
            {
                return new NotificatoreSilenzioso(n,
                    _ => Trattenuto());
            }
            return n;
        }

        /// <summary>
        /// Returns the notifier inside a silent wrapper, or the argument itself when it is not
        /// wrapped.
        /// </summary>
        private static INotificatoreAvvisi Dentro(INotificatoreAvvisi n)
        {
            var s = n as NotificatoreSilenzioso;
            return s == null ? n : s.Dentro;
        }

        // Un giro trattenuto dal silenzio lascia la traccia, e un controllo
        // alla volta guarda ogni minuto se il silenzio è passato.
        private void Trattenuto()
        {
            lock (_lock)
            {
                _trattenuto = true;
                // The flag is set even when no poll is started, for example on the GiroUnico path
                // without Avvia. The poll starts only while the periodic timer runs, Dispose has
                // not been called and no poll is already running.
                if (_timer == null || _chiuso || _attesaDelSilenzio != null)
                    return;
                _attesaDelSilenzio = new System.Threading.Timer(_ => GuardaSeIlSilenzioEFinito(),
                    null, ControlloDelSilenzio, ControlloDelSilenzio);
            }
        }

        internal void GuardaSeIlSilenzioEFinito()
        {
            if (Silenzio.Adesso)
                return; // ancora silenzio: si ricontrolla al minuto dopo
            lock (_lock)
            {
                // The poll is disposed before the rerun, so a new hold during that round can start
                // a fresh poll.
                _attesaDelSilenzio?.Dispose();
                _attesaDelSilenzio = null;
            }
            // Runs in the "together" mode because a warning was held back.
            Giro(true);
            ControllaAggiornamenti(); // probe indipendente dalle sorveglianze
        }

        // Chiamabile anche a mano (e dai test): esegue un giro completo e riporta se
        // è stato mostrato un avviso.
        public bool Giro()
        {
            return Giro(false);
        }

        public bool Giro(bool insieme)
        {
            try
            {
                // The delegate is read once into a local, so a concurrent reassignment cannot turn
                // it null between the check and the call.
                var fotografia = FotografiaDelGiorno;
                if (fotografia != null && fotografia())
                    Log.Info("avvisi", "fotografia del giorno registrata dal giro della Sentinella.");
            }
            catch (Exception ex) { Log.Warn("avvisi", "fotografia del giorno non registrata: " + ex.Message); }
            // Post-restart results are shown before the main round, and the main round runs
            // whether or not any were shown. The result is true if either showed something.
            var esitiMostrati = MostraGliEsitiDopoIlRiavvio();
            return GiroDegliAvvisi(insieme) | esitiMostrati;
        }

        /// <summary>
        /// Supplies (id, message) pairs to show after a restart. A null or empty list ends the
        /// step.
        /// </summary>
        public System.Func<System.Collections.Generic.List<System.ValueTuple<string, AvvisoDaMostrare>>> EsitiDopoIlRiavvio { get; set; }
        /// <summary>
        /// Called with the id of each result that was actually shown.
        /// </summary>
        public System.Action<string> NotificatoDopoIlRiavvio { get; set; }
        private bool MostraGliEsitiDopoIlRiavvio()
        {
            bool detto = false;
            try
            {
                var esiti = EsitiDopoIlRiavvio?.Invoke();
                if (esiti == null || esiti.Count == 0)
                    return false;
                INotificatoreAvvisi n;
                Action<string> apri;
                lock (_lock)
                {
                    n = _notificatore;
                    apri = _apriSchermata;
                }
                // Without a notifier nothing is shown and NotificatoDopoIlRiavvio is called for
                // none of them.
                if (n == null)
                    return false;
                foreach (var (id, messaggio) in esiti)
                {
                    var pagina = messaggio.Pagina;
                    // Mostra's result decides whether the id is reported. Clicking opens the
                    // result's page when it has one and a page opener is set.
                    if (n.Mostra(messaggio, () =>
                    {
                        try { if (apri != null && !string.IsNullOrEmpty(pagina)) apri(pagina); } catch { }
                    }))
                    {
                        NotificatoDopoIlRiavvio?.Invoke(id);
                        detto = true;
                        Log.Info("avvisi", "mostrato l'esito dopo il riavvio della voce " + id);
                    }
                }
            }
            catch (Exception ex) { Log.Warn("avvisi", "esiti dopo il riavvio: " + ex.Message); }
            return detto;
        }

        private bool GiroDegliAvvisi(bool insieme)
        {
            try
            {
                var imp = ImpostazioniAvvisi.Da(AppSettings.Current);
                // When every kind of warning is switched off, the round returns without loading or
                // saving state.
                if (!imp.QualcunoAcceso())
                    return false;

                var stato = CaricaStato();
                var adesso = DateTime.UtcNow;
                // Heavy readings are refreshed into the state before Leggi, because DallePesanti
                // copies them from there.
                AggiornaLetturePesanti(stato, adesso);
                var letture = Leggi(stato, adesso);

                // If a warning was held back and silence is over, this round runs in the
                // "together" mode even from the periodic timer.
                if (!insieme)
                {
                    lock (_lock)
                    {
                        if (_trattenuto && !Silenzio.Adesso)
                            insieme = true;
                    }
                }
                // Decidi returns one warning or null. The ignore predicate is checked against
                // local time, while the rest of the round uses UTC.
                var avviso = MotoreAvvisi.Decidi(letture, imp, stato, adesso,
                    SoglieSentinella.Da(AppSettings.Current), insieme,
                    a => CoseIgnorate.Correnti.Taciuto(a, DateTime.Now));
                if (avviso == null)
                {
                    // Saved even with nothing to show, so first-seen service times and refreshed
                    // heavy readings persist. The held-back flag is cleared only outside silence.
                    SalvaStato(stato);
                    lock (_lock)
                    {
                        if (_trattenuto && !Silenzio.Adesso)
                            _trattenuto = false;
                    }
                    return false;
                }

                Action<string> apri;
                Action<string> sistemalo;
                // The callbacks are copied under the lock and captured by the click handler, so
                // later changes to them do not affect this notification.
                lock (_lock) { apri = _apriSchermata; sistemalo = _sistemalo; }

                var pagina = avviso.Pagina;
                var risoluzione = avviso.Risoluzione ?? "";
                // Consegna reports whether the warning was shown. On click, the page is prepared
                // and opened, then the resolution runs if there is one. Each step has its own try,
                // so a failure in the first does not skip the second.
                var mostrato = _canali.Consegna(avviso, () =>
                {
                    try
                    {
                        if (apri != null && !string.IsNullOrEmpty(pagina))
                        {
                            DomandeDegliAvvisi.PreparaLaPagina(avviso);
                            apri(pagina);
                        }
                    }
                    catch (Exception ex) { Log.Warn("avvisi", "apertura schermata non riuscita: " + ex.Message); }
                    try
                    {
                        if (sistemalo != null && risoluzione.Length > 0)
                            sistemalo(risoluzione);
                    }
                    catch (Exception ex) { Log.Warn("avvisi", "cura dalla notifica non riuscita: " + ex.Message); }
                });
                // Only a shown warning clears the hold and is recorded in the state's memory. The
                // state is saved in both cases.
                if (mostrato)
                {
                    lock (_lock) { _trattenuto = false; }
                    MotoreAvvisi.Registra(stato, avviso, adesso);
                    Log.Info("avvisi", "mostrato avviso '" + avviso.Tipo + "' (livello " + avviso.Livello + ")");
                }
                SalvaStato(stato);
                return mostrato;
            }
            catch (Exception ex)
            {
                // Any error returns false without saving the state, so changes made during this
                // round are lost.
                try { Log.Warn("avvisi", "giro non riuscito: " + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Runs the update check through the current notifier, and nothing happens without one.
        /// Errors are logged, and logging errors are swallowed.
        /// </summary>
        void ControllaAggiornamenti()
        {
            INotificatoreAvvisi n;
            lock (_lock) { n = _notificatore; }
            if (n == null)
                return;
            try { AppUpdateService.NotifyViaTrayIfAvailable(n); } catch (Exception ex) { try { Log.Warn("avvisi", "controllo aggiornamenti non avviato: " + ex.Message); } catch { } }
        }

        public LettureAvvisi Leggi(StatoAvvisi stato, DateTime adessoUtc)
        {
            // Stopped services and slowness are read after the rest, each in its own try, so a
            // failure there leaves only that field at its default.
            var l = LeggiSenzaServizi(stato, adessoUtc);
            try { l.ServiziFermi = LeggiServiziFermi(stato, adessoUtc); } catch (Exception ex) { Log.Warn("avvisi", "servizi non letti: " + ex.Message); }
            try { l.Lentezza = LettoreLentezza?.Invoke(); } catch (Exception ex) { Log.Warn("avvisi", "lentezza non letta: " + ex.Message); }
            return l;
        }
        /// <summary>
        /// Every section is guarded on its own, so one failing reading leaves its fields at their
        /// defaults and the others still fill in.
        /// </summary>
        private LettureAvvisi LeggiSenzaServizi(StatoAvvisi stato, DateTime adessoUtc)
        {
            var l = new LettureAvvisi();

            try
            {
                // Root of the drive holding the Windows system folder, with C:\ when no root is
                // found.
                var root = System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                var drive = new DriveInfo(root);
                if (drive.IsReady)
                {
                    // Free space is set only when MisuraSpazio reports it as measured, while total
                    // size is set whenever the drive is ready. Both are in GiB rounded to one
                    // decimal, so 128849018880 bytes gives 120.0.
                    var misura = MisuraSpazio.Componi(drive.AvailableFreeSpace, drive.TotalFreeSpace, drive.Name);
                    if (misura.Misurato)
                        l.SpazioLiberoGb = Math.Round(misura.UsabiliGb, 1);
                    l.SpazioTotaleGb = Math.Round(drive.TotalSize / (1024.0 * 1024.0 * 1024.0), 1);
                    l.LetteraDiWindows = CopiaDiSalvataggio.LetteraDi(drive.Name);
                }
            }
            catch (Exception ex) { Log.Warn("avvisi", "spazio non letto: " + ex.Message); }

            try
            {
                if (_backup != null)
                {
                    var b = _backup.Load();
                    // A backup counts as configured only with a non-blank target path.
                    l.BackupConfigurato = b != null && !string.IsNullOrWhiteSpace(b.TargetPath);
                    if (l.BackupConfigurato)
                    {
                        l.BackupDestinazione = b.TargetPath ?? "";
                        try
                        {
                            // Re-checks the backup when needed before its state is read. A failure
                            // here is logged and the reading goes on.
                            _backup.VerificaSeServe();
                        }
                        catch (Exception ex) { Log.Warn("avvisi", "ricontrollo del backup: " + ex.Message); }
                        var sb = _backup.Stato();
                        var lastResultFail = b.LastResult ?? "";
                        // A failure needs both the state result "fail" and a stored result
                        // starting with "fail". The detail is the text after the first '|', so
                        // "fail|disk full" gives "disk full", and "fail|" or "fail" gives "".
                        if (sb.Esito == "fail" &&
                            lastResultFail.StartsWith("fail", StringComparison.OrdinalIgnoreCase))
                        {
                            l.BackupUltimoFallito = true;
                            var sep = lastResultFail.IndexOf('|');
                            l.BackupDettaglioErrore = (sep >= 0 && sep + 1 < lastResultFail.Length)
                                ? lastResultFail.Substring(sep + 1) : "";
                        }
                        // The backup age is judged in local time, unlike the UTC used elsewhere in
                        // the round.
                        MettiIlBackup(l, sb, DateTime.Now);
                        l.BackupProtettoDa = sb.ProtettoDa ?? "";

                        var destImmagine = BackupService.DestinazioneDellImmagine(b);
                        var discoImmagine = DoveVannoIBackup.Disco(destImmagine);
                        // System images are measured only when the image destination resolves to a
                        // drive.
                        if (discoImmagine.Length > 0)
                        {
                            try { l.Immagini = DoveVannoIBackup.MisuraLeImmagini(discoImmagine, CancellationToken.None, false); } catch (Exception ex) { Log.Warn("avvisi", "immagini di sistema non misurate: " + ex.Message); }
                        }
                    }
                    else
                    {
                        // Senza backup configurato si guardano le copie dei file.
                        l.Copie = CopiaDeiFile.Leggi(_backup);
                        // Marks whether the "copie" area is excluded in the settings.
                        l.CopieEsclusa = AreeSalute.Escluse(BraleTra.Helpers.AppSettings.Current.AreeSaluteEscluse)
                            .Contains("copie");
                    }
                }
            }
            catch (Exception ex) { Log.Warn("avvisi", "backup non letto: " + ex.Message); }

            try
            {
                if (_salute != null)
                    l.Salute = _salute.Load();
            }
            catch (Exception ex) { Log.Warn("avvisi", "storico salute non letto: " + ex.Message); }

            // The diary is loaded once and shared between the Diario field and the battery median.
            List<DiarioPoint> diario = null;
            try
            {
                if (_diario != null)
                    diario = _diario.Load();
            }
            catch (Exception ex) { Log.Warn("avvisi", "diario non letto: " + ex.Message); }
            l.Diario = diario;

            try { LeggiDisco(l); }
            catch (Exception ex) { Log.Warn("avvisi", "storico SMART non letto: " + ex.Message); }

            try { LeggiBatteria(l, diario); }
            catch (Exception ex) { Log.Warn("avvisi", "batteria non letta: " + ex.Message); }

            try { DallePesanti(l, stato, adessoUtc); }
            catch (Exception ex) { Log.Warn("avvisi", "misure care non lette: " + ex.Message); }

            return l;
        }

        public LettureAvvisi Leggi()
        {
            return Leggi(new StatoAvvisi(), DateTime.UtcNow);
        }

        private void LeggiDisco(LettureAvvisi l)
        {
            if (_storicoSmart == null)
                return;
            var storico = _storicoSmart.Load();
            if (storico == null || storico.Count == 0)
                return;
            var report = SmartTrendService.Analizza(storico);
            if (report == null || report.Dischi.Count == 0)
                return;

            // Takes the first disk in report order that is pre-failure or worsened, and the disk
            // fields stay empty when there is none.
            var scelto = report.Dischi.FirstOrDefault(x => x != null && (x.PreGuasto || x.Peggiorato));
            if (scelto == null)
                return;

            l.DiscoNome = !string.IsNullOrWhiteSpace(scelto.Etichetta) ? scelto.Etichetta : scelto.Disco;
            l.DiscoPreGuasto = scelto.PreGuasto ? 1 : 0;
            var lettereDelDisco = CopiaDiSalvataggio.LettereDelDisco(storico, scelto.Disco);
            // The disk's letters are sorted by ordinal and joined with ", ", and become empty when
            // no letters are found.
            l.DiscoLettere = lettereDelDisco != null
                ? string.Join(", ", lettereDelDisco.OrderBy(x => x, StringComparer.Ordinal))
                : "";
            try
            {
                // Any failure while loading the last saved copy drops it. The whole days since it
                // are floored and never negative, and a copy with no time keeps the default.
                l.Salvataggio = CopiaDiSalvataggio.CaricaUltimo();
                if (l.Salvataggio != null && l.Salvataggio.QuandoUtc != DateTime.MinValue)
                    l.SalvataggioGiorniFa = Math.Max(0, (int)Math.Floor((DateTime.UtcNow - l.Salvataggio.QuandoUtc).TotalDays));
            }
            catch
            {
                l.Salvataggio = null;
            }

            DateTime misura;
            // The last measurement is parsed with the invariant culture and counted in whole local
            // calendar days, with negatives clamped to 0.
            if (DateTime.TryParse(scelto.UltimaMisura, CultureInfo.InvariantCulture, DateTimeStyles.None, out misura))
            {
                var giorniFa = (int)Math.Floor((DateTime.Now.Date - misura.Date).TotalDays);
                l.DiscoMisuraGiorniFa = giorniFa < 0 ? 0 : giorniFa;
            }

            // Tra i contatori in salita vengono prima quelli critici, poi
            // quello salito di più.
            var salita = scelto.Peggiorati
                .OrderBy(x => x.Gravita == "critical" ? 0 : 1)
                .ThenByDescending(x => x.Aumento)
                .FirstOrDefault();
            if (salita != null)
            {
                l.DiscoContatore = salita.Nome;
                l.DiscoContatorePrima = salita.Prima;
                l.DiscoContatoreAdesso = salita.Adesso;
                l.DiscoContatoreGiorni = salita.Giorni;
                // The worsening counts as grave only for a critical counter on a disk whose
                // letters overlap the critical letters.
                l.DiscoPeggioramentoGrave = PeggioramentoGrave(
                    salita.Gravita == "critical", lettereDelDisco, SaluteDischi.LettereCritiche());
            }
        }

        internal static bool PeggioramentoGrave(bool contatoreCritico, HashSet<string> lettereDelDisco, HashSet<string> lettereCritiche)
        {
            // Any null set gives false.
            return contatoreCritico && lettereDelDisco != null && lettereCritiche != null
                && lettereDelDisco.Overlaps(lettereCritiche);
        }

        // La salute della batteria è la mediana delle misure degli ultimi
        // BatteriaGiorniDiario giorni del diario.
        private static void LeggiBatteria(LettureAvvisi l, List<DiarioPoint> diario)
        {
            if (diario == null || diario.Count == 0)
                return;
            // The cut is built as yyyy-MM-dd, and ordinal comparison keeps dates on or after it
            // because that format sorts as text. Negative battery values are left out.
            var cut = DateTime.Now.Date.AddDays(-BatteriaGiorniDiario).ToString("yyyy-MM-dd");
            var valori = diario
                .Where(p => p != null && p.BatteryHealthPercent >= 0
                    && !string.IsNullOrWhiteSpace(p.Date) && string.CompareOrdinal(p.Date, cut) >= 0)
                .Select(p => p.BatteryHealthPercent)
                .OrderBy(v => v)
                .ToList();
            if (valori.Count == 0)
                return;
            l.BatteriaMisure = valori.Count;
            // Median of the sorted values: 80, 84, 90 gives 84, while 80, 84, 88, 90 gives the
            // mean of the middle two, 86.
            l.BatteriaSalutePercento = valori.Count % 2 == 1
                ? valori[valori.Count / 2]
                : (valori[valori.Count / 2 - 1] + valori[valori.Count / 2]) / 2.0;
        }

        private void AggiornaLetturePesanti(StatoAvvisi stato, DateTime adessoUtc)
        {
            if (stato == null)
                return;
            if (stato.Pesanti == null)
                stato.Pesanti = new LetturePesanti();
            var p = stato.Pesanti;
            // Skipped while the last refresh is newer than PeriodoLetturePesanti. A never-read
            // state, whose time is MinValue, is refreshed at once.
            if (p.QuandoUtc != DateTime.MinValue && adessoUtc - p.QuandoUtc < PeriodoLetturePesanti)
                return;

            // The previous device name is kept so DallePesanti can tell whether the same device is
            // reported again.
            p.PerifericaPrecedente = p.PerifericaNome ?? "";
            // The -1 and empty values mean not measured. They are reset before reading so a
            // failure leaves them that way.
            p.PerifericheGuaste = -1;
            p.PerifericaNome = "";
            p.PerifericaCategoria = "";
            p.PerifericaSignificato = "";
            try
            {
                if (_periferiche != null)
                {
                    var per = _periferiche.Leggi();
                    if (per != null && per.Misurato)
                    {
                        // Keeps the count and the first faulty device as the one to name.
                        p.PerifericheGuaste = per.Guaste != null ? per.Guaste.Count : 0;
                        var tra = per.Guaste != null ? per.Guaste.FirstOrDefault() : null;
                        if (tra != null)
                        {
                            p.PerifericaNome = tra.Nome ?? "";
                            p.PerifericaCategoria = tra.Categoria ?? "";
                            p.PerifericaSignificato = tra.Significato ?? "";
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("avvisi", "periferiche non lette: " + ex.Message); }

            p.CrashMisurato = false;
            p.CrashProgramma = "";
            p.CrashPercorso = "";
            p.CrashEpisodi = -1;
            p.CrashGiorni = -1;
            p.CrashUltimoGiorniFa = -1;
            try
            {
                if (_crash != null)
                {
                    // Crashes over the last 30 days.
                    var cr = _crash.Leggi(30);
                    if (cr != null && cr.Misurato)
                    {
                        p.CrashMisurato = true;
                        p.CrashGiorni = cr.GiorniGuardati;
                        // Picks the program with most episodes among those that are actionable and
                        // not this application itself.
                        var tra = cr.Programmi != null ? cr.Programmi
                            .Where(v => BraleTra.Cervello.ComponentiDiSfondo.Azionabile(v.Programma, v.Percorso))
                            .Where(v => !SonoIo.Vale(v.Programma))
                            .OrderByDescending(v => v.Totale).FirstOrDefault() : null;
                        // I crash nostri si segnalano anche quando non c'è
                        // nessun programma esterno da nominare.
                        try { SegnalaICrashNostri(cr.Io, cr.GiorniGuardati); } catch (Exception ex) { Log.Warn("avvisi", "segnalazione dei crash nostri: " + ex.Message); }
                        if (tra != null)
                        {
                            p.CrashProgramma = tra.Programma ?? "";
                            p.CrashPercorso = tra.Percorso ?? "";
                            p.CrashEpisodi = tra.Totale;
                            if (tra.Ultima != DateTime.MinValue)
                            {
                                // Days since the program's last crash, in whole local days and
                                // never negative.
                                var giorniFa = (int)Math.Floor((DateTime.Now - tra.Ultima).TotalDays);
                                p.CrashUltimoGiorniFa = giorniFa < 0 ? 0 : giorniFa;
                            }
                        }
                        else
                        {
                            // Measured with nothing to name gives 0 episodes, unlike the -1 for
                            // not measured.
                            p.CrashEpisodi = 0;
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("avvisi", "crash non letti: " + ex.Message); }

            // The time is stored even when both readings failed, so a failing source is not
            // retried before the period passes.
            p.QuandoUtc = adessoUtc;
        }

        // Una volta per sessione: gli episodi nuovi dei nostri crash vanno
        // nel registro e nella segnalazione, e si ricorda fin dove sono
        // stati mandati.
        internal static void SegnalaICrashNostri(VoceCrash io, int giorniGuardati)
        {
            if (io == null || io.Totale <= 0)
                return;
            // The static flag is set before any work, so later failures in this method are not
            // retried in this process.
            if (_crashNostriGiaSegnalati)
                return;
            _crashNostriGiaSegnalati = true;

            var giaMandatiFino = DateTime.MinValue;
            // A missing or unreadable mark gives MinValue, so every episode in the window counts
            // as new.
            try { giaMandatiFino = LeggiSegnalatiFino(AppSettings.Current.CrashNostriSegnalatiFino); } catch { }
            var (testo, fino) = RiassuntoDegliEpisodiNuovi(io.Episodi, giaMandatiFino, giorniGuardati);
            if (testo.Length == 0)
                return;
            try { Log.Warn("crash-nostri", testo.Replace("\n", " | ")); } catch { }
            try { CrashReportService.ReportIfEnabled("crash-storico", new Exception(testo)); } catch { }
            try
            {
                // Saves the newest sent episode's time as the new mark.
                AppSettings.Current.CrashNostriSegnalatiFino = ScriviSegnalatiFino(fino);
                AppSettings.Current.Save();
            }
            catch { }
        }

        // Il segno degli episodi già mandati si tiene al secondo.
        internal static string ScriviSegnalatiFino(DateTime fino)
        {
            // Truncates to the whole second, so 12:30:45.900 is written as 12:30:45.
            return AlSecondo(fino).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null or unparseable text gives MinValue. Parsed values are cut to the whole second.
        /// </summary>
        internal static DateTime LeggiSegnalatiFino(string salvata)
        {
            DateTime d;
            if (!DateTime.TryParse(salvata ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return DateTime.MinValue;
            return AlSecondo(d);
        }

        internal static DateTime AlSecondo(DateTime d)
        {
            // Drops the sub-second ticks and keeps the DateTimeKind.
            return new DateTime(d.Ticks - d.Ticks % TimeSpan.TicksPerSecond, d.Kind);
        }

        internal static (string Testo, DateTime Fino) RiassuntoDegliEpisodiNuovi(IEnumerable<EpisodioCrash> episodi, DateTime giaMandatiFino, int giorniGuardati)
        {
            // Both sides are compared at whole seconds, so an episode in the same second as the
            // mark is not sent again. The newest episode comes first.
            var nuovi = (episodi ?? Enumerable.Empty<EpisodioCrash>())
                .Where(e => e != null && AlSecondo(e.Quando) > AlSecondo(giaMandatiFino))
                .OrderByDescending(e => e.Quando)
                .ToList();
            if (nuovi.Count == 0)
                return ("", giaMandatiFino);

            var ultimo = nuovi[0];
            // The headline describes the newest episode: a hang, or a sudden close with its
            // module.
            var cosa = ultimo.Blocco
                ? "blocco"
                : "chiusura improvvisa in " + (ultimo.Modulo.Length > 0 ? ultimo.Modulo : "modulo non registrato");
            var chiusure = nuovi.Count(e => !e.Blocco);
            var blocchi = nuovi.Count(e => e.Blocco);

            var sb = new StringBuilder();
            sb.Append("BraleTra risulta caduto su questo computer: ").Append(cosa).Append(". ")
              .Append(nuovi.Count).Append(nuovi.Count == 1 ? " episodio nuovo" : " episodi nuovi")
              .Append(" negli ultimi ").Append(giorniGuardati).Append(" giorni (")
              .Append(chiusure).Append(" chiusure improvvise, ").Append(blocchi).Append(" blocchi).");
            // At most five detail lines are written. Seven new episodes give five lines and a note
            // about two older ones.
            foreach (var e in nuovi.Take(5))
            {
                sb.Append("\n").Append(e.Quando.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                  .Append(" - ").Append(e.Evento)
                  .Append(", versione ").Append(e.Versione.Length > 0 ? e.Versione : "non scritta");
                if (!e.Blocco)
                {
                    sb.Append(", modulo ").Append(e.Modulo.Length > 0 ? e.Modulo : "non scritto")
                      .Append(", codice ").Append(e.Codice.Length > 0 ? e.Codice : "non scritto");
                    if (e.Eccezione.Length > 0)
                        sb.Append(", eccezione ").Append(e.Eccezione);
                    sb.Append(", ").Append(e.Installazione.Length > 0 ? e.Installazione : "nessuna installazione di BraleTra nelle 3 ore vicine");
                }
            }
            if (nuovi.Count > 5)
                sb.Append("\n(altri ").Append(nuovi.Count - 5).Append(" episodi piu' vecchi)");
            // The newest episode's time becomes the new mark.
            return (sb.ToString(), ultimo.Quando);
        }

        // Le letture pesanti salvate valgono per LetturePesantiScadenzaGiorni
        // giorni; il "da quanti giorni" del crash avanza con il tempo passato.
        private static void DallePesanti(LettureAvvisi l, StatoAvvisi stato, DateTime adessoUtc)
        {
            if (l == null || stato == null || stato.Pesanti == null)
                return;
            var p = stato.Pesanti;
            // Nothing is copied when heavy readings were never taken, or when they are older than
            // the expiry, so those fields keep their defaults.
            if (p.QuandoUtc == DateTime.MinValue)
                return;
            if ((adessoUtc - p.QuandoUtc).TotalDays > LetturePesantiScadenzaGiorni)
                return;

            l.PerifericheGuaste = p.PerifericheGuaste;
            l.PerifericaNome = p.PerifericaNome ?? "";
            l.PerifericaCategoria = p.PerifericaCategoria ?? "";
            l.PerifericaSignificato = p.PerifericaSignificato ?? "";
            // True only when a device is named and matches the name from the refresh before,
            // ignoring case.
            l.PerifericaVistaAnchePrima = l.PerifericaNome.Length > 0
                && string.Equals(l.PerifericaNome, p.PerifericaPrecedente ?? "", StringComparison.OrdinalIgnoreCase);
            l.CrashMisurato = p.CrashMisurato;
            l.CrashProgramma = p.CrashProgramma ?? "";
            l.CrashPercorso = p.CrashPercorso ?? "";
            l.CrashEpisodi = p.CrashEpisodi;
            l.CrashGiorni = p.CrashGiorni;
            // The saved age grows by the whole days passed since the refresh. Saved as 2 days ago
            // with 1.5 days since gives 3, and -1 stays -1.
            l.CrashUltimoGiorniFa = p.CrashUltimoGiorniFa < 0
                ? -1
                : p.CrashUltimoGiorniFa + (int)Math.Floor((adessoUtc - p.QuandoUtc).TotalDays);
        }

        private static string PercorsoStato
        {
            // avvisi.json in the application's data folder.
            get { return Path.Combine(PortablePaths.DataDir, "avvisi.json"); }
        }

        public static StatoAvvisi CaricaStato()
        {
            try
            {
                // Queued text still waiting for the disk is preferred over the file. Any error, a
                // missing file or a null result gives a fresh state, and missing lists are filled
                // in.
                var percorso = PercorsoStato;
                var inAttesa = CodaSuDisco.TestoInAttesa(percorso);
                if (inAttesa != null || File.Exists(percorso))
                {
                    var stato = JsonSerializer.Deserialize<StatoAvvisi>(inAttesa ?? File.ReadAllText(percorso));
                    if (stato != null)
                    {
                        if (stato.Memorie == null)
                            stato.Memorie = new List<MemoriaAvviso>();
                        if (stato.Pesanti == null)
                            stato.Pesanti = new LetturePesanti();
                        return stato;
                    }
                }
            }
            catch { }
            return new StatoAvvisi();
        }

        public static void SalvaStato(StatoAvvisi stato)
        {
            if (stato == null)
                return;
            // Written through CodaSuDisco, and errors are swallowed, so a failed save only loses
            // this round's changes.
            try
            {
                CodaSuDisco.ScriviTesto(PercorsoStato, JsonSerializer.Serialize(stato, OpzioniScrittura), false);
            }
            catch { }
        }

        public void Dispose()
        {
            // Done under the lock, so no Avvia or Trattenuto call can start a timer halfway
            // through. _notificatore and _sistemalo are kept, while the channels and the page
            // opener are cleared.
            lock (_lock)
            {
                _chiuso = true;
                try
                {
                    if (_timer != null)
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
                catch { }
                try
                {
                    _attesaDelSilenzio?.Dispose();
                    _attesaDelSilenzio = null;
                }
                catch { }
                _canali.Svuota();
                _apriSchermata = null;
            }
        }
    }
}
