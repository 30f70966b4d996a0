using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
using System.Diagnostics.CodeAnalysis;
using BraleTra.Services.Risoluzioni;
using BraleTra.Views;
using WpfApplication = System.Windows.Application;

namespace BraleTra.ViewModels;

/// <summary>
/// La pagina iniziale. Mostra le cifre del computer (processore, memoria, dischi); il punteggio e i
/// suggerimenti arrivano quando le letture lente sono finite.
/// </summary>
public partial class DashboardViewModel : ObservableObject, IDisposable
{
    private void ApplySnapshot(SystemSnapshot s)
    {
        CpuName = s.Cpu.Name;
        CpuCores = Loc.T("{0} core · {1} thread", "{0} cores · {1} threads", s.Cpu.CoreCount, s.Cpu.ThreadCount);
        CpuUsage = s.Cpu.UsagePercent ?? 0;
        CpuUsageText = s.Cpu.UsagePercent.HasValue ? $"{s.Cpu.UsagePercent:0}%" : "-";
        CpuTempText = s.Cpu.TemperatureCelsius.HasValue ? $"{s.Cpu.TemperatureCelsius:0}°C" : "-";
        CpuClockText = TestiVitali.Frequenza(s.Cpu.ClockMhz);

        // Il colore della lancetta segue il livello del processore (senza lettura: livello sconosciuto).
        CpuArcColor = ColoreDelLivello(Soglie.LivelloProcessore(s.Cpu.UsagePercent ?? -1));
        CpuTempLabel = s.Cpu.TemperatureCelsius.HasValue ? $"{s.Cpu.TemperatureCelsius:0}°C" : "-";
        CpuCoreThread = $"{s.Cpu.CoreCount} / {s.Cpu.ThreadCount}";
        CpuFreqCurrent = TestiVitali.Frequenza(s.Cpu.ClockMhz);

        RamUsage = s.Ram.UsagePercent;
        RamUsageText = TestiVitali.MemoriaPercento(s.Ram.UsagePercent);
        RamDetailText = TestiVitali.MemoriaUsata(s.Ram.UsedGb, s.Ram.TotalGb);

        // La tessera della memoria si rifa' sui numeri nuovi.
        AggiornaLaTesseraDellaMemoria();

        // I dischi si prendono cosi' come arrivano dalla lettura.
        SyncDisks(s.Disks);

        LastUpdate = Loc.T("Aggiornato alle {0:HH:mm:ss}", "Updated at {0:HH:mm:ss}", s.Timestamp);

        try
        {
            var acceso = TimeSpan.FromMilliseconds(Environment.TickCount64);
            StatUptime = TestiVitali.TempoAcceso(acceso);

            // Free space adds up every drive; with more than one the text also gives the drive
            // count.
            var liberi = s.Disks.Sum(d => d.FreeGb);
            StatFreeSpace = s.Disks.Count > 1
                ? Loc.T("{0} su {1} dischi", "{0} across {1} drives", TestiVitali.Gb(liberi), s.Disks.Count)
                : TestiVitali.Gb(liberi);

            // Si guarda il disco di Windows, non il primo che capita; se non c'e', il primo della lista.
            var lettera = DiscoDiWindows.Lettera;
            // The comparison ignores case; if the Windows drive is not in the list, the first
            // drive is used, and with no drives none of the drive fields change.
            var disco = s.Disks.FirstOrDefault(d => string.Equals(d.Name, lettera, StringComparison.OrdinalIgnoreCase))
                     ?? s.Disks.FirstOrDefault();
            if (disco != null)
            {
                MainDiskUsagePercent = disco.UsagePercent;
                var (lasciato, lasciatoGb, totGb, qualeLivello) = SpazioDelDiscoDiWindows();
                // An empty total text means the Windows drive space could not be read: the
                // previous figures stay and the level becomes unknown.
                if (totGb.Length > 0) { DiskFreeGbText = lasciatoGb; DiskTotalGbText = totGb; }
                LivelloSpazio = totGb.Length > 0 ? qualeLivello : "sconosciuto";

                // Il colore segue il livello dello spazio.
                MainDiskArcColor = ColoreDelLivello(LivelloSpazio);

                EtichettaSpazio = Loc.T("Spazio su {0}", "Space on {0}", disco.Name);
                AggiornaSaluteDelDisco(DiscoDellaSalute(s.Disks, disco));
                MainDiskLabel = Loc.T("Disco {0}", "Drive {0}", disco.Name);
                DiskCardTitle = Loc.T("Utilizzo disco {0}", "Drive {0} usage", disco.Name);
            }

            // Quanto si puo' recuperare, dall'ultima lettura dei file da pulire.
            StatCleanable = _recuperabileTotaleCache > 0 ? CleanupService.FormatBytes(_recuperabileTotaleCache) : "-";
        }
        catch { /* ignore */ }
    }

    /// <summary>Il colore con cui la lancetta e il numero mostrano il livello in cui sta un valore.</summary>
    internal static Brush ColoreDelLivello(string livello) => livello switch
    {
        "da-sistemare" => RedBrush,
        "da-guardare" => AmberBrush,
        "ok" => GreenBrush,
        _ => NeutralBrush,
    };

    /// <summary>
    /// Tiene i dischi della schermata accoppiati per ordine a quelli di adesso: se il numero cambia la lista
    /// si rifa' da capo, altrimenti si sostituisce posto per posto.
    /// </summary>
    private void SyncDisks(List<DiskInfo> newDisks)
    {
        // A change in drive count rebuilds the list; otherwise entries are replaced by position,
        // which assumes the same order between reads.
        if (Disks.Count != newDisks.Count)
        {
            Disks.Clear();
            foreach (var d in newDisks) Disks.Add(d);
            return;
        }
        for (int i = 0; i < newDisks.Count; i++)
        {
            Disks[i] = newDisks[i];
        }
    }

    /// <summary>
    /// Ricalcola il punteggio sulle letture attuali, adesso, senza aspettare il prossimo giro.
    /// Una sola volta alla volta: se un ricalcolo sta ancora girando, si restituisce quello.
    /// </summary>
    public Task RicalcolaIlPunteggioAsync()
    {
        var in_corso_adesso = _ricalcolo;
        // Only an unfinished recalculation is shared; a completed or faulted one is replaced by a
        // fresh run, so a failed run never blocks the next press.
        if (in_corso_adesso is { IsCompleted: false }) return in_corso_adesso;
        return _ricalcolo = RicalcolaDavveroAsync();
    }

    /// <summary>Se adesso il punteggio si sta rimisurando: chi lo guarda puo' mostrare che ci sta lavorando.</summary>
    public bool StaMisurando => _ricalcolo is { IsCompleted: false };

    private async Task RicalcolaDavveroAsync()
    {
        StaRicalcolando = true;
        // Un minimo, perche' il bottone non sembri non aver fatto niente.
        var minimo = Task.Delay(600);
        try
        {
            await CalcolaIlPunteggioAsync(LetturaIstantanea.Leggi(RicalcolaQuandoArriva)).ConfigureAwait(true);
            Log.Info("dashboard", "punteggio rimisurato su richiesta: " + HealthScore);
        }
        catch (Exception e)
        {
            Log.Warn("dashboard", "Ricalcolo salute su richiesta fallito: " + e.Message);
        }
        finally
        {
            // The 600 ms floor is awaited even when the calculation threw, so the busy state lasts
            // at least that long either way.
            try { await minimo; } catch { }
            // StaRicalcolando goes false only after the floor delay, so a quick calculation still
            // shows the button as busy for about 600 ms.
            StaRicalcolando = false;
            // The flag is cleared before RicalcolaQuandoArriva is called, so a reading that
            // arrives during the follow-up pass can set it again and get its own pass.
            if (_ricalcolaAncora) { _ricalcolaAncora = false; RicalcolaQuandoArriva(); }
        }
    }

    /// <summary>Schiaccia "ricalcola": non parte un secondo ricalcolo se il primo sta ancora girando.</summary>
    public IAsyncRelayCommand AggiornaPunteggioCommand => _aggiornaPunteggioCommand ??= new AsyncRelayCommand(RicalcolaIlPunteggioAsync);

    /// <summary>Se il punteggio e' in rimisura: cosi' il bottone si dice occupato.</summary>
    public bool StaRicalcolando { get => _staRicalcolando; private set => SetProperty(ref _staRicalcolando, value); }

    #region Piano pigro (letture lente fuori dal primo giro)

    /// <summary>
    /// La lettura di processore, memoria e dischi, con il suo tetto di tempo.
    /// </summary>
    private LetturaConTetto<SystemSnapshot> LetturaIstantanea => _letturaIstantanea ??= new(
        "istantanea: processore, memoria e dischi (SMART, volumi)", () => _monitor.GetSnapshot(), TettoDellaLettura);

    /// <summary>
    /// Conta dei file da liberare (temporanei e cache): la piu' cara, per questo sta sotto il suo tetto.
    /// </summary>
    private LetturaConTetto<InventarioPulizia.FotografiaPulizia> LetturaPulizia => _letturaPulizia ??= new(
        "file da pulire (temporanei e cache)",
        () => InventarioPulizia.Fotografia(_cleanupService, _appCleanupService, _browserCleanupService), TettoDellaLettura);

    /// <summary>Gli errori di Windows da controllare.</summary>
    private LetturaConTetto<int> LetturaErroriSettimana => _letturaErroriSettimana ??= new(
        "errori di Windows da controllare", EventLogService.VolteDaControllare, TettoDellaLettura);

    /// <summary>
    /// Programmi all'avvio e secondi dell'accensione: una lettura sola (GetStartupItems), da non fare due volte.
    /// </summary>
    private LetturaConTetto<LetturaDellAvvio> LetturaAvvio => _letturaAvvio ??= new(
        "avvio: programmi e secondi dell'accensione",
        () =>
        {
            // The startup items are read once and passed on, so the boot-seconds estimate does not
            // trigger a second enumeration.
            var voci = _startupService.GetStartupItems();
            return new LetturaDellAvvio(_startupService.QuantiPartonoConWindows(), _startupService.QuantiDaAlleggerire(),
                EventLogService.SecondiAvvioSuCuiSiPuoAgire(voci));
        }, TettoDellaLettura);

    /// <summary>
    /// Quando una lettura lenta arriva, il punteggio si rifa' sul thread della finestra; se un ricalcolo e'
    /// gia' in corso, lo si segna per dopo.
    /// </summary>
    private void RicalcolaQuandoArriva()
    {
        var d = WpfApplication.Current?.Dispatcher;
        if (d == null) return;
        _ = d.InvokeAsync(() =>
        {
            // A reading that arrives while a recalculation runs is not lost: the flag is picked up
            // in the finally of RicalcolaDavveroAsync, which starts one more pass once the current
            // one is done.
            if (StaMisurando) { _ricalcolaAncora = true; return; }   // un giro alla volta
            _ = RicalcolaEPubblicaAsync();
        });
    }

    private async Task RicalcolaEPubblicaAsync()
    {
        try { await RicalcolaIlPunteggioAsync().ConfigureAwait(true); }
        catch (Exception e) { Log.Warn("dashboard", "punteggio dopo una lettura lenta: " + e.Message); }
        PubblicaIlQuadro();
    }

    #endregion
    internal static CpuInfo? CpuSeFresca(SystemSnapshot? ultima, DateTime adesso)
    {
        if (ultima is null) return null;
        var eta = adesso - ultima.Timestamp;
        // A reading up to 5 seconds in the future is still accepted, to tolerate small clock
        // differences; older than ScadenzaUltimaLettura it is dropped.
        return eta >= TimeSpan.FromSeconds(-5) && eta <= ScadenzaUltimaLettura ? ultima.Cpu : null;
    }

    /// <summary>
    /// Un'istantanea senza dischi, per quando la lettura dell'hardware non e' arrivata: processore (se la
    /// sua ultima lettura e' fresca) e memoria restano.
    /// </summary>
    private static SystemSnapshot IstantaneaSenzaDischi() => new()
    {
        Cpu = CpuSeFresca(HardwareMonitorService.UltimaLettura, DateTime.Now),
        Ram = HardwareMonitorService.LeggiMemoria(),
        Disks = [],
        Timestamp = DateTime.Now,
    };

    // Il giro normale arriva con un'istantanea gia' letta: il punteggio si calcola su quella.
    private Task RefreshHealthAsync(SystemSnapshot snapshot)
        => CalcolaIlPunteggioAsync(Task.FromResult((true, snapshot)));

    /// <summary>
    /// Il giro lento: aspetta ogni lettura (ciascuna con il suo tetto) e poi calcola il punteggio su
    /// quello che e' venuto bene. Quanto non arriva si segna come mancante.
    /// </summary>
    private async Task CalcolaIlPunteggioAsync(Task<(bool Ok, SystemSnapshot Snapshot)> istantanea)
    {
        try
        {
            var tFoto = LetturaPulizia.Leggi(RicalcolaQuandoArriva);
            var tErrori = LetturaErroriSettimana.Leggi(RicalcolaQuandoArriva);
            var tAvvio = LetturaAvvio.Leggi(RicalcolaQuandoArriva);

            // All four reads are awaited together, so the score waits for the slowest one, and
            // each of them is bounded by TettoDellaLettura.
            await Task.WhenAll(istantanea, tFoto, tErrori, tAvvio).ConfigureAwait(true);

            var (ok, snapshot) = istantanea.Result;
            // If the hardware read did not arrive, the score still uses processor (when fresh) and
            // memory, with an empty disk list.
            if (!ok) snapshot = IstantaneaSenzaDischi();
            var (ganciOk, conteggio) = tAvvio.Result;
            // -1 marks an unknown value for the health calculation, kept apart from a real count
            // of zero.
            _startupCountCache = ganciOk ? conteggio.Programmi : -1;
            _startupDaAlleggerireCache = ganciOk ? conteggio.DaAlleggerire : -1;
            _secondiAvvioCache = ganciOk ? conteggio.Secondi : -1;
            if (_startupDaAlleggerireCache >= 0)
                RegistroMisure.Pubblica("avvio.da-alleggerire", _startupDaAlleggerireCache, "avvio");

            // Una lettura degli errori non riuscita non vale 0: e' -1, cioe' sconosciuta.
            var (erroriL, erroriQ) = tErrori.Result;
            _erroriSettimanaCache = erroriL ? erroriQ : -1;

            var (fotoOk, foto) = tFoto.Result;
            _cleanableBytesCache = fotoOk ? foto.ByteTemporaneiDiSistema : -1;
            // The total recoverable size keeps its last good value when a read fails, unlike the
            // system temp bytes, which become -1.
            if (fotoOk) _recuperabileTotaleCache = foto.ByteTotali;

            // La lettura della pulizia e' finita se e' riuscita o se non sta piu' girando.
            if (fotoOk || !LetturaPulizia.InCorso)
                FinitaLaLettura("pulizia");

            // Se manca anche una sola lettura il punteggio e' parziale: si rifa' quando arriva.
            _punteggioParziale = !(ok && ganciOk && erroriL && fotoOk);
            if (_punteggioParziale)
                Log.Info("letture-stato", "punteggio senza: " + string.Join(", ", new[]
                {
                    ok ? null : "dischi", fotoOk ? null : "file da pulire", erroriL ? null : "errori",
                    ganciOk ? null : "avvio",
                }.Where(x => x is not null)) + " (si rifa' quando arrivano)");

            // La memoria del giorno: si registra il campione attuale nel diario e se ne prende la media di oggi.
            var memoriaDelGiorno = await Task.Run(() => TempiDelleLetture.Misura<double>(
                    "memoria del giorno (diario)", () =>
                {
                    // The lock keeps the record-then-average step whole, so two passes cannot
                    // interleave a write and a read of today's memory.
                    lock (MemoriaDelGiornoInUnPezzo)
                    {
                        // A zero total means no memory reading was taken, so nothing is recorded
                        // and no fallback percentage is used.
                        if (snapshot?.Ram != null && snapshot.Ram.TotalGb > 0)
                        {
                            try { _diario.RegistraMemoriaDelGiorno(snapshot.Ram.UsagePercent); } catch { }
                        }
                        return _diario.MemoriaDiOggi();
                    }
                })).ConfigureAwait(true);
            // Se non c'e' ancora alcun valore, si usa quello attuale.
            if (memoriaDelGiorno < 0)
                { if (snapshot?.Ram != null && snapshot.Ram.TotalGb > 0) memoriaDelGiorno = snapshot.Ram.UsagePercent; }
            // Stays negative when neither the diary nor the current reading has a value.
            _memoriaDelGiorno = memoriaDelGiorno;
            AggiornaLaTesseraDellaMemoria();
            // Le cartelle che crescono si misurano in sottofondo: il dato c'e' al prossimo ricalcolo.
            try { CartelleCheCrescono.MisuraOggiInSottofondo(() => App.Services?.GetService(typeof(SpazioService)) as SpazioService, TimeSpan.FromMinutes(3)); }
            catch { }

            // Le cause del giorno, dal registro eventi e dal catalogo, anche queste in sottofondo.
            try { CauseDelGiorno.CalcolaOggiInSottofondo(() => App.Services?.GetService(typeof(EventLogService)) as EventLogService, () => App.Services?.GetService(typeof(CatalogoRisoluzioni)) as CatalogoRisoluzioni, TimeSpan.FromMinutes(5)); }
            catch { }

            // I secondi dell'accensione dalla storia del diario, letti fuori dal thread della finestra.
            var secondiAvvio = await Task.Run(() => TempiDelleLetture.Misura<double>(
                    "secondi dell'accensione (diario)",
                    () => { try { return AvvioStorico.SecondiPerIlGiudizio(_diario?.Load(), DateTime.Now); } catch { return -1; } }));

            // A null result means the newer readings are not ready: the score is computed without
            // them now and recalculated once the background read delivers them.
            var letture = LettureNuove.SeGiaLette(DateTime.Now);
            if (letture is null)
                LettureNuove.LeggiInSottofondo(_backupService).ContinueWith(_ =>
                {
                    // Appena le letture ci sono, il punteggio si rifa' senza aspettare il prossimo giro.
                    if (LettureNuove.SeGiaLette(DateTime.Now) is not null)
                        WpfApplication.Current?.Dispatcher.InvokeAsync(() => RicalcolaIlPunteggioAsync());
                }, TaskScheduler.Default);

            var report = _healthService.Calculate(snapshot, _cleanableBytesCache, _startupCountCache, _erroriSettimanaCache, memoriaDelGiorno, _secondiAvvioCache,
                AppSettings.Current.AreeSaluteEscluse, null, letture, secondiAvvio,
                _startupDaAlleggerireCache);
            HealthScore = report.Score;
            TempoDellaPrimaVolta("punteggio calcolato");

            // Lo stato si salva solo se il punteggio e' cambiato.
            var cambiato = report.Score != _lastPersistedHealthScore;
            // Updated even when unchanged, so the comparison always refers to the most recently
            // computed score, not the most recently saved one.
            _lastPersistedHealthScore = report.Score;
            _ultimoCalcolo = report;

            HealthScoreText = report.Score.ToString();
            MostraIlPunteggioUnico();
            PunteggioNonRiuscito = false;
            _vociDelPunteggio = report.Voci; RifaiIlResocontoDelPunteggio();
            AggiornaVoceChePesa();
            AggiornaMiglioraIlPunteggio();

            // Tips are what the user acts on; alerts are the tips that want attention.
            HealthTips.Clear();
            Alerts.Clear();
            // Every tip is shown; the alert tips are also added to Alerts, and AllOk is true only
            // when no tip is an alert.
            foreach (var tip in report.Tips)
            {
                HealthTips.Add(tip);
                if (tip.IsAlert) Alerts.Add(tip);
            }

            AllOk = Alerts.Count == 0;
            _ultimoPunteggio = report.Score;
            AggiornaLaRigaDiStato();

            // Il giudizio scritto, dallo stesso calcolo del punteggio.
            _giudizioSenzaCoda = report.Rating;
            AggiornaIlGiudizio();

            // Non salvato se manca anche una sola lettura: si risalva quando le ha.
            if (cambiato && !_punteggioParziale) SaveCurrentStateToCache();
        }
        catch (Exception e)
        {
            Log.Warn("dashboard", "Ricalcolo salute fallito: " + e.Message);
            // The failure message is shown only if no score was ever displayed; an earlier score
            // stays on screen after a later failure.
            if (HealthScoreText == "-")
            {
                PunteggioNonRiuscito = true;
                RigaMisurato = Loc.T("Stato del computer · misura non riuscita", "Computer status · measurement failed");
            }
        }
    }

    /// <summary>
    /// Mette insieme il resoconto del punteggio con il guadagno stimato di ogni voce (ModelloDelVoto). Si
    /// rifa' solo quando il calcolo, il punteggio o le cose da guardare cambiano.
    /// </summary>
    private void RifaiIlResocontoDelPunteggio()
    {
        var r = _ultimoCalcolo;
        if (r is null || r.Voci is null) return;

        var cose = SaluteCorrente.Cose;
        // The fingerprint combines the identity of the report object (not its contents), the shown
        // score and the things to look at, with "!" on those to fix. For example
        // "41|72|ram!,disco" means report hash 41, score 72, ram marked to fix.
        var impronta = RuntimeHelpers.GetHashCode(r) + "|" + SaluteCorrente.Punteggio + "|"
                     + string.Join(",", (cose ?? []).Select(c => c.Chiave + (c.DaSistemare ? "!" : "")));
        if (impronta == _improntaDelResoconto) return;
        _improntaDelResoconto = impronta;

        // Le misure delle azioni di adesso entrano in ogni voce; il guadagno si stima solo per le voci
        // misurate, non escluse e che tolgono punti.
        var misure = MisureDelleAzioniDiAdesso();
        var viste = new List<VocePunteggio>();
        foreach (var v in r.Voci)
        {
            // Gain is estimated only for items that are measured, not excluded and actually take
            // points; all others show 0.
            var guadagno = v.PuntiTolti > 0 && v.Misurata && !v.Esclusa
                ? ModelloDelVoto.Guadagno(r.Voci, cose, [v.Area])
                : 0;
            viste.Add(new VocePunteggio(v, GreenBrush, AmberBrush, RedBrush, NeutralBrush, misure, guadagno));
        }

        // La lista mostrata si rifa' solo se e' davvero diversa, perche' lo schermo non sfarfalli.
        if (viste.Count != VociPunteggio.Count
            || !viste.Zip(VociPunteggio).All(x => x.First.Area == x.Second.Area && x.First.PuntiText == x.Second.PuntiText
                                                && x.First.Recupero == x.Second.Recupero
                                                && x.First.Dettaglio == x.Second.Dettaglio
                                                && x.First.Livello == x.Second.Livello
                                                && x.First.Impatto == x.Second.Impatto))
        {
            VociPunteggio.Clear();
            foreach (var v in viste) VociPunteggio.Add(v);
            AggiornaVoceChePesa();
        }

        RiepilogoPunteggio = ModelloDelVoto.FraseDelTotale(r.PuntiTenuti, r.PuntiPossibili, r.Score, SaluteCorrente.Punteggio, cose);
    }

    /// <summary>
    /// Il voto appena mostrato entra una volta sola nello storico, nel diario di oggi e nella tendenza;
    /// poi i grafici nel tempo si rifanno.
    /// </summary>
    private void RegistraIlVotoMostrato(int mostrato)
    {
        // Negative values mean no score; a repeated value is ignored, so each distinct score is
        // recorded only once in a row.
        if (mostrato < 0 || mostrato == _votoRegistrato) return;
        _votoRegistrato = mostrato;
        try { _storicoSalute.Record(mostrato); }
        catch (Exception e) { Log.Warn("dashboard", "storico del voto: " + e.Message); }
        try { _diario.UpdateTodayHealth(mostrato); }
        catch (Exception e) { Log.Warn("dashboard", "diario del voto: " + e.Message); }
        AggiornaTendenzaAsync(mostrato);
        // I grafici nel tempo si dimenticano e si rifanno con il voto nuovo.
        StoricoGrafici.Dimentica();
        AggiornaGraficiNelTempo();
    }

    /// <summary>
    /// Il controllo rapido: analizza il computer mostrando i passi, rimisura il punteggio e apre la finestra
    /// con l'esito. Uno alla volta.
    /// </summary>
    private async Task OnOptimize()
    {
        // One check at a time: a second call returns at once while the first is still running.
        if (_optimizing) return;
        _optimizing = true;
        var cronometro = Stopwatch.StartNew();
        Avanzamento.Inizia(Loc.T("Controllo rapido in corso…", "Quick check in progress…"), 0);
        try
        {
            var esito = await Task.Run(() => _scansione.Analizza(msg =>
            {
                // The scan runs on a worker thread, so the summary text is set through the window
                // dispatcher.
                WpfApplication.Current.Dispatcher.Invoke(() => { SystemSummary = msg; });
                Avanzamento.Passo(msg);
            }));
            // Runs after the scan so the final summary and the result window reflect the new
            // score.
            await RicalcolaIlPunteggioAsync();
            SystemSummary = SaluteCorrente.CeUnPunteggio
                ? Loc.T("Controllo finito: {0}.", "Check finished: {0}.", SaluteCorrente.FraseCompleta(false))
                : Loc.T("Controllo finito.", "Check finished.");
            cronometro.Stop();

            var finestra = new EsitoScansioneWindow(esito, cronometro.Elapsed);
            var principale = WpfApplication.Current?.MainWindow;
            // The owner is set only when a main window exists and it is not the new window itself.
            if (principale != null && principale != finestra) finestra.Owner = principale;
            finestra.Show();
            RefreshAsync();
        }
        catch (Exception e)
        {
            SystemSummary = MessaggioDiErrore.PerLUtente("dashboardviewmodel.optimize.cs", "la scansione", e);
        }
        finally
        {
            Avanzamento.Finisci();
            // Reset in finally so a failed scan does not leave the check locked out for good.
            _optimizing = false;
        }
    }

    #region Il percorso

    /// Il percorso in corso, con il suo passo. Vuoto finché non lo si avvia.
    public PercorsoDaFare? Percorso => _percorso;

    /// Un passo del percorso da aprire. Il piano non apre mai una pagina da sé.
    public event Action<PassoDelPercorso>? ApriIlPasso;

    /// Se c'è un percorso in corso.
    public bool PercorsoAttivo => _percorso != null;

    public bool PercorsoAperto => _percorso is { Aperto: true, Finito: false };

    public bool PercorsoDaAprire => _percorso is { Aperto: false, Finito: false };

    public bool PercorsoFinito => _percorso is { Finito: true };

    public string PercorsoTitolo => _percorso?.Titolo ?? "";

    public string PercorsoFrase => _percorso?.Frase ?? "";

    /// "Passo 4 di 8" e, se dentro ci sono più cose, "· 3 cose": di che passo sta, in numeri.
    public string PercorsoAvanzamento => TestoDelPasso(_percorso);

    /// La riga "Passo x di y · n cose": che passo è, e se dentro ce n'è più d'una, quante. Vuota se non c'è
    /// un percorso o se è finito.
    internal static string TestoDelPasso(PercorsoDaFare? p)
    {
        // Empty when there is no path or it is finished; "· n things" is added only when the
        // current step holds more than one.
        if (p is null || p.Finito) return "";
        var riga = Loc.T("Passo {0} di {1}", "Step {0} of {1}", p.NumeroCorrente, p.Passi.Count);
        return p.Corrente.Quante <= 1 ? riga : riga + " · " + Loc.T("{0} cose", "{0} things", p.Corrente.Quante);
    }

    /// Una rimisura del percorso è in corso.
    public bool PercorsoRimisura
    {
        get => _percorsoRimisura;
        // PercorsoPronto is notified only when the value actually changes.
        private set { if (SetProperty(ref _percorsoRimisura, value)) OnPropertyChanged(nameof(PercorsoPronto)); }
    }

    /// Il contrario della rimisura: il percorso può avanzare.
    public bool PercorsoPronto => !_percorsoRimisura;

    /// Avvia il percorso sulle schede da fare e apre il suo passo corrente.
    public void AvviaIlPercorso()
    {
        // The path starts from the current cards to do; the counter is reset before notifying so
        // bindings read the new state.
        _percorso = PercorsoDaFare.Avvia(SchedeDaFare);
        RipartiIlConto();
        NotificaIlPercorso();
        ApriIlPassoCorrente();
    }

    /// I punti che si possono recuperare con le letture di adesso.
    public int PuntiRecuperabili
    {
        get => _puntiRecuperabili;
        private set
        {
            // Both dependent properties are notified only on a real change.
            if (SetProperty(ref _puntiRecuperabili, value))
            {
                OnPropertyChanged(nameof(MiglioraIlPunteggioTesto));
                OnPropertyChanged(nameof(MiglioraIlPunteggioCE));
            }
        }
    }

    /// La riga "Migliora il punteggio: ...". Vuota quando non c'è niente da guadagnare.
    public string MiglioraIlPunteggioTesto => _puntiRecuperabili > 0
        ? Loc.T("Migliora il punteggio: {0}", "Improve the score: {0}",
            PercorsoDaFare.PuntiInParole(_puntiRecuperabili))
        : "";

    /// C'è davvero qualcosa da guadagnare (per quella stessa riga).
    public bool MiglioraIlPunteggioCE => _puntiRecuperabili > 0;

    /// La frase del punteggio in cima alla pagina del percorso. Vuota se il percorso non è quello del punteggio.
    public string PercorsoPunteggioTesto => _percorso is { PerIlPunteggio: true }
        ? PercorsoDaFare.FraseDelPunteggio((int)Math.Round(HealthScore), _percorso.PuntiRecuperabili)
        : "";

    #endregion
}
