/*
 * Fills the dashboard's summary cards and trend charts by doing slow reads off the UI thread and
 * applying their results on the dispatcher. AggiornaGraficiNelTempo reads the stored history and
 * the Windows disk on a worker, then publishes the chart series and rebuilds the highlighted cards
 * through RicomponiEvidenze. RicomponiEvidenze also runs whenever SaluteCorrente.Cambiato fires.
 * RefreshAsync applies a system snapshot and recomputes health only at set intervals.
 * LeggiLeCardAsync starts one timed task per card, and Riempi writes each result on the dispatcher
 * as it arrives. Once every card has finished or the time cap has passed, the shared count of
 * things to look at is computed and the time of the reading is stamped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Gets the service from App.Services. Returns null when there is no container, the service is
    /// not registered, or Rileva throws, so the start-up card then falls back to "sconosciuto" in
    /// LivelloDellAvvio.
    /// </summary>
    private static DiagnosiAvvioLento? LeggiDiagnosiAvvio()
    {
        try
        {
            DottoreAvvioLento? dottore = App.Services?.GetService(typeof(DottoreAvvioLento)) as DottoreAvvioLento;
            return dottore != null ? dottore.Rileva() : null;
        }
        catch { return null; }
    }
    public IReadOnlyList<CardInEvidenza> Evidenze
    {
        get => _evidenze;
        private set
        {
            // A list that InEvidenza.Uguali considers equal to the current one raises no
            // notification, and HaEvidenze is raised only when SetProperty actually stored a new
            // list.
            if (!InEvidenza.Uguali(_evidenze, value) && SetProperty(ref _evidenze, value))
                OnPropertyChanged(nameof(HaEvidenze));
        }
    }

    public bool HaEvidenze => Evidenze.Count > 0;

    private void AgganciaEvidenze()
    {
        // The flag keeps the handler subscribed only once, although every chart read calls this
        // method. The handler queues RicomponiEvidenze on the UI dispatcher without waiting, and
        // it does nothing when Application.Current is null.
        if (_evidenzeAgganciate) return;
        _evidenzeAgganciate = true;
        SaluteCorrente.Cambiato += () => Application.Current?.Dispatcher.BeginInvoke(new Action(RicomponiEvidenze));
    }

    private void RicomponiEvidenze()
    {
        var adesso = DateTime.Now;
        // The history is re-read when it is older than StoricoGrafici.Durata or its last day (Dal
        // plus Giorni minus 1) is not today. For example, Dal on the 1st with 7 Giorni ends on the
        // 7th, so on the 8th it is re-read. The re-read is asynchronous, so this pass still uses
        // the old history, and the read calls this method again when it completes.
        if (_ultimoStorico is not null && (adesso - _storicoLettoIl >= StoricoGrafici.Durata || _ultimoStorico.Dal.AddDays(_ultimoStorico.Giorni - 1) != adesso.Date))
            if (!BraleTra.Services.Recupero.AccessoAiDischi.SottoProveAutomatiche) AggiornaGraficiNelTempo();

        // -1 is passed when there is no health score yet.
        Evidenze = InEvidenza.Componi(
            _ultimoStorico,
            SaluteCorrente.CeUnPunteggio ? SaluteCorrente.Punteggio : -1,
            _ultimoDisco);
        RicomponiLeTessere();
    }

    public double?[] SerieVoto { get => _serieVoto; private set => SetProperty(ref _serieVoto, value); }
    public string ColoreVoto { get => _coloreVoto; private set => SetProperty(ref _coloreVoto, value); }
    public double?[] SerieSpazio { get => _serieSpazio; private set => SetProperty(ref _serieSpazio, value); }
    public double CapacitaSpazio { get => _capacitaSpazio; private set => SetProperty(ref _capacitaSpazio, value); }

    public bool SpazioHaStoria => GraficoNelTempo.AbbastanzaDati(SerieSpazio);

    public string NomeGraficoVoto => FraseDellaSerie(Loc.T("Voto", "Score"), SerieVoto, "");
    public string NomeGraficoSpazio => FraseDellaSerie(Loc.T("GB liberi", "Free GB"), SerieSpazio, " GB");

    internal static string FraseDellaSerie(string cosa, double?[] serie, string unita)
    {
        // Null days are dropped, but the day count below uses the full array length. For example,
        // [null, 10, 12.5, 15] with "Score" gives "Score over the last 4 days: from 10 to 15".
        // With fewer than three real values the placeholder sentence is returned instead.
        var valori = (serie ?? Array.Empty<double?>()).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        if (valori.Count < 3) return GraficoNelTempo.FraseDaRiempire;
        return Loc.T("{0} negli ultimi {1} giorni: da {2} a {3}", "{0} over the last {1} days: from {2} to {3}",
            cosa, serie!.Length, Num(valori.First()) + unita, Num(valori.Last()) + unita);
    }
    /// <summary>The brush key of the last score in the history; Testo3 when there is none.</summary>
    private static string ColoreVotoSerie(StoricoGrafici storico)
        => storico.Punteggio.LastOrDefault(v => v.HasValue) is { } v ? ColoreDelPunteggioConverter.Chiave((int)Math.Round(v)) : "Testo3";

    /// <summary>
    /// Values within 0.05 of a whole number print without decimals, otherwise with one decimal,
    /// using the current culture's separator. For example, 41.97 gives "42" and 41.93 gives "41.9".
    /// </summary>
    private static string Num(double v) => Math.Abs(v - Math.Round(v)) < 0.05 ? Math.Round(v).ToString(System.Globalization.CultureInfo.CurrentCulture) : v.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);

    private void AggiornaGraficiNelTempo()
    {
        // Re-entry guard: while a read is running, a new request is only recorded in
        // _graficiDaRifare and no second read starts.
        if (_graficiInLettura) { _graficiDaRifare = true; return; }
        _graficiInLettura = true;
        _graficiDaRifare = false;
        AgganciaEvidenze();
        var voto = SaluteCorrente.CeUnPunteggio ? SaluteCorrente.Punteggio : -1;
        var disco = DiscoDiWindows.Radice;
        // The history file and the disk query are both read on the thread pool.
        Task.Run(() =>
        {
            var storico = StoricoGrafici.Leggi(DateTime.Now);
            return (storico, SpazioDisco.DiWindows());
        }).ContinueWith(letta =>
        {
            // The continuation runs on the caller's synchronization context when there is one,
            // otherwise on the thread pool. The in-progress flag is cleared before the fault check
            // so a failed read does not block later ones.
            _graficiInLettura = false;
            if (letta.IsFaulted) { BraleTra.Services.Log.Warn("dashboard", "andamento nel tempo: " + letta.Exception?.GetBaseException().Message); return; }
            var (storico, disco2) = letta.Result;
            // RicomponiEvidenze compares against this timestamp to decide when the history is
            // stale.
            _storicoLettoIl = DateTime.Now;
            _ultimoStorico = storico;
            SerieVoto = storico.Valori("voto");
            ColoreVoto = ColoreVotoSerie(storico);
            SerieSpazio = storico.Valori("libero_gb");
            CapacitaSpazio = storico.Capacita("totale_gb");
            OnPropertyChanged(nameof(SpazioHaStoria));
            OnPropertyChanged(nameof(NomeGraficoVoto));
            OnPropertyChanged(nameof(NomeGraficoSpazio));
            _ultimoDisco = disco2;
            // Runs after _ultimoStorico and _ultimoDisco are set, so the highlights are built from
            // this read.
            RicomponiEvidenze();
            OnPropertyChanged("CrudoDischiLiberiGb");
            OnPropertyChanged("CrudoDischiLiberiPerc");
        },
        System.Threading.SynchronizationContext.Current != null
            ? TaskScheduler.FromCurrentSynchronizationContext()
            : TaskScheduler.Default);
    }

    private async Task QuickRefreshAsync()
    {
        try
        {
            // The snapshot is taken on the thread pool and applied after the await on the calling
            // context. On failure only IsFirstLoad is cleared, so the view still leaves its
            // first-load state.
            var snapshot = await Task.Run(() => _monitor.GetSnapshot());
            ApplySnapshot(snapshot);
            IsFirstLoad = false;
            CacheFreshness = "";
            LoadingStatus = Loc.T("Raccolta delle informazioni di sistema…", "Collecting system information…");
        }
        catch (Exception)
        {
            IsFirstLoad = false;
        }
    }

    private async Task RefreshAsync()
    {
        // Skips the tick while a previous reading is still running. Exceptions are swallowed, and
        // the finally block always releases the flag and marks the readings as finished.
        if (_isReading) return;
        _isReading = true;
        try
        {
            var snapshot = await Task.Run(() => _monitor.GetSnapshot());
            ApplySnapshot(snapshot);

            // Calcola salute/disco solo dopo il boot
            bool ready = (DateTime.Now - _viewModelCreatedAt).TotalSeconds >= 3.0;
            bool needFirstHealth = _lastPersistedHealthScore < 0;

            // Health is computed on the first ready tick while nothing has been persisted (score
            // below 0), then on every 300th call. The counter grows on every tick, including those
            // before the 3-second wait ends, so the multiples of 300 count all calls.
            if (ready && (needFirstHealth || (_healthRefreshCounter % 300 == 0)))
                await RefreshHealthAsync(snapshot);

            _healthRefreshCounter++;
        }
        catch (Exception)
        {
        }
        finally { _isReading = false; FinitaLaLettura("salute-disco", "memoria"); }
    }

    private Task LeggiLeCardSeServe() => LetturaDelleCard.SeServe();

    private static Task<T> LetturaDellaCard<T>(string nome, Func<T> leggi)
        => Task.Run(() => TempiDelleLetture.Misura("card: " + nome, leggi));

    private static Task Riempi<T>(Task<T> lettura, Action<T> riempi, Func<bool> contoGiaFatto, Action rifaiIlConto)
        => lettura.ContinueWith(t =>
        {
            // Only a successful read fills its card; a faulted or cancelled read leaves the card
            // unchanged.
            if (t.Status != TaskStatus.RanToCompletion) return;
            // The filling runs synchronously on the UI dispatcher. If the first full count has
            // already been done, the count is redone so that a card arriving late is included.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                riempi(t.Result);
                if (contoGiaFatto()) rifaiIlConto();
            });
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

    private async Task LeggiLeCardAsync()
    {
        try
        {
            // The reader lambdas catch their own errors and return 0, -1 or null, so their tasks
            // normally complete, and -1 is shown as "not read".
            var letturaOpts = LetturaDellaCard("ottimizzazioni da applicare",
                () => { try { return _optimizationService.GetOptimizations().Count(o => !o.IsApplied); } catch { return 0; } });

            var letturaStartup = LetturaDellaCard("programmi all'avvio",
                () => { try { return _startupService.QuantiPartonoConWindows(); } catch { return -1; } });

            var tPunti = LetturaDellaCard("punti di ripristino",
                () => { try { var esito = _restorePointService.LeggiPunti(); return esito.LetturaRiuscita ? esito.Punti.Count : -1; } catch { return -1; } });
            // The verdict is read only after the points count finishes, whether or not that read
            // succeeded, because ContinueWith is combined with Unwrap.
            var tVerdetto = tPunti.ContinueWith(_ => LetturaDellaCard("verdetto dei punti di ripristino",
                () => { try { return StatoDelRipristino.Adesso(); } catch { return null; } }),
                TaskScheduler.Default).Unwrap();

            var tRiassunto = LetturaDellaCard("backup: riassunto", BackupSummary);
            var tBackup = LetturaDellaCard("backup: stato", LeggiIlBackup);

            var letturaDisco = LetturaDellaCard("spazio del disco di Windows", SpazioDelDiscoDiWindows);
            var letturaErrori = LetturaDellaCard("errori recenti di Windows",
                () => { try { return EventLogService.VolteDaControllare(); } catch { return -1; } });
            var letturaAvvio = LetturaDellaCard("diagnosi dell'avvio", LeggiDiagnosiAvvio);
            // A local function, so each late filling reads the field at that moment and sees it
            // once it is set at the end of this method.
            bool contoGiaFatto() => _extrasLetti;
            Action rifaiIlConto = RicontaLeAltreCoseDaGuardare;
            var riempite = new List<(string Nome, Task Lettura)>
            {
                ("ottimizzazioni", Riempi(letturaOpts, opts =>
                {
                    OptimizationsText = opts == 0 ? Loc.T("OK", "OK") : Loc.T("{0} da applicare", "{0} to apply", opts);
                    OptimizationsBrush = opts == 0 ? GreenBrush : NeutralBrush;
                }, contoGiaFatto, rifaiIlConto)),
                ("programmi all'avvio", Riempi(letturaStartup, startup =>
                {
                    StartupCountText = startup < 0 ? Loc.T("non letto", "not read") : Loc.N(startup, "1 programma", "{0} programmi", "1 program", "{0} programs");
                    (AvvioVitale, AvvioVitaleNota) = TestiVitali.Avvio(startup);
                    FinitaLaLettura("avvio");
                }, contoGiaFatto, rifaiIlConto)),
                ("punti di ripristino", Riempi(Task.WhenAll(tPunti, tVerdetto).ContinueWith(_ => (Totale: tPunti.Result, VerdettoPunti: tVerdetto.Result), TaskScheduler.Default), pv =>
                {
                    int punti = pv.Totale; var verdetto = pv.VerdettoPunti;
                    RestorePointsText = TestiVitali.PuntiDiRipristino(punti);
                    // Parsed as: a negative count gives Neutral. Otherwise Amber when the
                    // verdict's DaSegnalare is true, or, with no verdict, when the count is 0.
                    // Otherwise Green when PuntiAPosto, else Neutral. For example, 0 points with
                    // no verdict gives Amber.
                    RestorePointsBrush = punti < 0 ? NeutralBrush : verdetto?.DaSegnalare ?? punti == 0 ? AmberBrush : PuntiAPosto(verdetto, punti) ? GreenBrush : NeutralBrush;
                    // Same rule as the brush: the verdict decides when present, otherwise a zero
                    // count does.
                    _puntiDiRipristinoAZero = verdetto is not null ? verdetto.DaSegnalare : punti == 0;
                    _frasePunti = verdetto?.Breve ?? "";
                    _puntiAPosto = PuntiAPosto(verdetto, punti);
                    _verdettoPunti = verdetto;
                    MisureDelGiorno.PubblicaPunti(punti);
                    _puntiMostrati = punti;
                    FinitaLaLettura("ripristino");
                }, contoGiaFatto, rifaiIlConto)),
                ("errori recenti", Riempi(letturaErrori, logErrors =>
                {
                    LogErrorsText = TestiVitali.ErroriDaControllareInSetteGiorni(logErrors);
                    LogErrorsBrush = logErrors < 0 ? NeutralBrush
                        : HealthScoreService.PenalitaErrori(logErrors) == 0 ? GreenBrush : AmberBrush;
                    _erroriMostrati = logErrors;
                    (ErroriVitale, ErroriVitaleNota) = TestiVitali.ErroriDaControllare(logErrors);
                    FinitaLaLettura("errori");
                }, contoGiaFatto, rifaiIlConto)),
                ("backup", Riempi(Task.WhenAll(tRiassunto, tBackup).ContinueWith(_ => (Riassunto: tRiassunto.Result, Backup: tBackup.Result), TaskScheduler.Default), ok =>
                {
                    (string riassunto, bool w) = ok.Riassunto;
                    var (stato, soffre, fallito, frase, breve) = ok.Backup;
                    LastBackupShort = riassunto;
                    _backupNonOk = soffre || fallito;
                    _backupFallito = fallito;
                    _fraseBackup = frase;
                    _breveBackup = breve;
                    _statoBackup = stato;
                    _backupLetto = stato != null;
                    // The backup counts as OK only when the summary says so and the state is
                    // neither suffering nor failed.
                    w = w && !_backupNonOk;
                    var (valore, nota, _) = BackupPezzi();
                    BackupVitale = valore;
                    BackupVitaleNota = TestiVitali.NotaBackup(nota);
                    BackupOk = w;
                    // Red when the backup failed, green only when OK, amber in every other case.
                    BackupBrush = _backupFallito ? RedBrush : w ? GreenBrush : AmberBrush;
                    FinitaLaLettura("backup");
                }, contoGiaFatto, rifaiIlConto)),
                ("spazio del disco", Riempi(letturaDisco, disk =>
                {
                    DiskFreeGbText = disk.FreeGb;
                    DiskTotalGbText = disk.TotalGb;
                    // An empty total, which comes from the fallback in SpazioDelDiscoDiWindows,
                    // maps to the "sconosciuto" level.
                    LivelloSpazio = disk.TotalGb.Length > 0 ? disk.Livello : "sconosciuto";
                    MainDiskArcColor = ColoreDelLivello(LivelloSpazio);
                    FinitaLaLettura("spazio");
                }, contoGiaFatto, rifaiIlConto)),
                ("diagnosi dell'avvio", Riempi(letturaAvvio, diagnosiAvvio =>
                {
                    string lvl = LivelloDellAvvio(diagnosiAvvio);
                    AvvioBrush = ColoreDelLivello(lvl);
                    LivelloAvvio = lvl;
                }, contoGiaFatto, rifaiIlConto)),
            };

            // Waits at most TettoDelleCard and logs the names of the reads still running. Those
            // reads still fill their cards later through Riempi, which recounts because
            // _extrasLetti is set by then.
            if (!await LavoroLasciato.EntroAsync(Task.WhenAll(riempite.Select(r => r.Lettura)), TettoDelleCard, "letture delle card").ConfigureAwait(true))
            {
                BraleTra.Helpers.TempiDelleLetture.OltreIlTetto("card: " + string.Join(", ", riempite.Where(r => !r.Lettura.IsCompleted).Select(r => r.Nome)), TettoDelleCard);
            }
            // The first full count and the reading time are set on the dispatcher after all cards
            // have finished or the cap has passed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _extrasLetti = true;
                RicontaLeAltreCoseDaGuardare();
                LettiAlle = Loc.T("letti alle {0:HH:mm}", "as of {0:HH:mm}", DateTime.Now);
            });
            TempoDellaPrimaVolta("letture delle card");
        }
        catch (Exception ex)
        {
            BraleTra.Services.Log.Warn("dashboard", "letture delle card: " + ex.Message);
        }
    }

    internal static string LivelloDellAvvio(DiagnosiAvvioLento? d)
    {
        // An absent or unread diagnosis is "sconosciuto". RegolaDellAzione.Applica runs before
        // Gravita is inspected. Niente maps to "informazione" or "ok", InDifficolta maps to
        // "da-sistemare", and any other severity maps to "da-guardare".
        if (d is null || !d.Letta) return "sconosciuto";
        RegolaDellAzione.Applica(d);
        if (d.Gravita == GravitaGuaio.Niente) return d.Informativa ? "informazione" : "ok";
        return d.Gravita == GravitaGuaio.InDifficolta ? "da-sistemare" : "da-guardare";
    }

    private (string Riassunto, bool Ok) BackupSummary()
    {
        var (ultimo, nota, ok) = BackupPezzi();
        // The "when" part is appended after " · " only when it is non-empty.
        return (ultimo + (nota.Length > 0 ? " · " + nota : ""), ok);
    }

    private (string Ultimo, string Quando, bool Ok) BackupPezzi()
    {
        try
        {
            StatoDelBackup il = _backupService.Stato();
            var (u, p, w) = BackupPezziDiBraleTra(il);
            AltroBackup? quelliDegliAltri = null;
            try
            {
                // On the UI thread the last cached result for other programs is used instead of
                // searching, and any error from this lookup is ignored.
                quelliDegliAltri = Application.Current?.Dispatcher?.CheckAccess() == true
                    ? BackupDiAltriProgrammi.UltimoLetto
                    : BackupDiAltriProgrammi.Cerca();
            }
            catch { }
            var elenco = StatoDelBackup.ElencoDeiBackup(il, "", quelliDegliAltri);
            // With two or more backups and this program's own backup OK, the card shows the count
            // and the most recent date. Any exception gives ("-", "", false).
            if (elenco.Count >= 2 && w)
            {
                DateTime? piuRecente = StatoDelBackup.PiuRecente(elenco);
                return (Loc.N(elenco.Count, "1 backup", "{0} backup", "1 backup", "{0} backups"),
                        piuRecente.HasValue ? RelativeShort(piuRecente.Value) : "", w);
            }
            return (u, p, w);
        }
        catch { return ("-", "", false); }
    }

    private (string Ultimo, string Quando, bool Ok) BackupPezziDiBraleTra(StatoDelBackup s)
    {
        // The checks run in this order, and the first match wins: protected elsewhere, image only,
        // never done, failed, warnings (still OK), image failed, plain OK.
        if (s.ProtettoAltrove)
            return (Loc.T("protetto da {0}", "protected by {0}", s.ProtettoDa),
                    s.ProtettoDaUltima.HasValue ? RelativeShort(s.ProtettoDaUltima.Value) : "",
                    !s.BraleTraInDifetto(DateTime.Now));
        if (s.SoloImmagine) return (Loc.T("solo immagine di Windows", "Windows image only"), RelativeShort(s.Immagine.UltimaRiuscita!.Value), false);
        if (s.MaiFatto) return (Loc.T("mai", "never"), "", false);
        string w = s.Quando.HasValue ? RelativeShort(s.Quando.Value) : "";
        if (s.Esito == "fail") return (Loc.T("non riuscito", "failed"), w, false);
        if (s.Esito == "warn") return (Loc.T("OK, con avvisi", "OK, with warnings"), w, true);
        if (s.ImmagineNonRiuscita) return (Loc.T("immagine non riuscita", "image failed"), w, false);
        return ("OK", w, true);
    }

    private static (double FreePerc, string FreeGb, string TotalGb, string Livello) SpazioDelDiscoDiWindows()
    {
        try
        {
            var disco = SpazioDisco.DiWindows();
            // An unknown or zero-sized disk, or any error, reads as 100% free with empty texts and
            // level "sconosciuto". Otherwise the percentage is rounded to 2 decimals, for example
            // 50 of 200 GB gives 25.
            if (disco == null || disco.TotaleGb <= 0) return (100, "", "", "sconosciuto");
            return (Math.Round(disco.LiberiGb / disco.TotaleGb * 100.0, 2),
                    TestiVitali.Gb(disco.LiberiGb), TestiVitali.Gb(disco.TotaleGb), disco.Livello);
        }
        catch { return (100, "", "", "sconosciuto"); }
    }

    internal static string RelativeShort(DateTime dt)
    {
        // Times from today and yesterday get a word prefix and the hour; older times show day and
        // month.
        DateTime t = InOraLocale(dt);
        if (t.Date == DateTime.Today) return Loc.T("oggi ", "today ") + t.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
        if (t.Date == DateTime.Today.AddDays(-1)) return Loc.T("ieri ", "yesterday ") + t.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
        return t.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate);
    }

    /// <summary>
    /// Only UTC values are converted; Local and Unspecified values are taken as local time
    /// unchanged.
    /// </summary>
    private static DateTime InOraLocale(DateTime d) => d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;

    private static string WhenLong(DateTime dt)
    {
        // Same rules as RelativeShort, with a capitalised prefix and a comma.
        DateTime t = InOraLocale(dt);
        if (t.Date == DateTime.Today) return Loc.T("Oggi, ", "Today, ") + t.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
        if (t.Date == DateTime.Today.AddDays(-1)) return Loc.T("Ieri, ", "Yesterday, ") + t.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
        return t.ToString(Loc.FormatoData("dd/MM, HH:mm"), Loc.CulturaDelleDate);
    }
}
