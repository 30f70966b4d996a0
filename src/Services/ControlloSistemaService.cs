namespace BraleTra.Services;

using System.Diagnostics;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services.Risoluzioni;

/// <summary>
/// Il controllo generale: una misura di tutto il computer, senza toccare nulla.
/// Riusa le stesse letture e gli stessi giudizi delle altre pagine, una per una.
///
/// Non deve mai bloccarsi se qualcosa non si legge: ogni lettura sta in un suo giro, e il
/// risultato di quella che non riesce resta vuoto.
/// </summary>
public sealed class ControlloSistemaService
{
    private readonly HardwareMonitorService _monitor;
    private readonly SmartReadService _smart;
    private readonly RestorePointService _ripristino;
    private readonly SystemInfoService _sistema;
    private readonly EventLogService _eventi;
    private readonly StartupService _avvio;
    private readonly BatteryWearService _batteria;
    private readonly TemperaturaService _temperatura;
    private readonly DriverDispositiviService _driver = new();
    private readonly DottoreWindowsUpdate? _dottoreWu;
    private readonly DottoreRete? _dottoreRete;
    private readonly DottoreAudio? _dottoreAudio;
    private readonly DottoreStampa? _dottoreStampa;
    private readonly DottoreUsb? _dottoreUsb;
    private readonly DottoreBluetooth? _dottoreBluetooth;
    private readonly DottoreVideo? _dottoreVideo;
    private readonly DottoreTemperatura? _dottoreTemperatura;
    private readonly DottoreApp? _dottoreApp;
    private readonly DottoreSchermataBlu? _dottoreSchermataBlu;
    private readonly DottoreEsplora? _dottoreEsplora;
    private readonly DottoreRicerca? _dottoreRicerca;
    private readonly DottoreStore? _dottoreStore;
    private readonly DottoreOra? _dottoreOra;
    private readonly DottoreAvvioLento? _dottoreAvvioLento;
    private readonly DottoreSospensione? _dottoreSospensione;
    private readonly DottoreProfilo? _dottoreProfilo;
    private readonly DottoreSpazioNascosto? _dottoreSpazioNascosto;
    private readonly DottoreMicrofonoWebcam? _dottoreMicrofonoWebcam;
    private readonly DottoreConnessione? _dottoreConnessione;
    private readonly DottoreProcesso? _dottoreProcesso;
    private readonly DottoreBatteria? _dottoreBatteria;
    private readonly DottoreSchermi? _dottoreSchermi;
    private readonly DottoreLentezza? _dottoreLentezza;
    private readonly DottoreSicurezzaWindows? _dottoreSicurezzaWindows;
    private readonly BackupService? _backup;
    private readonly IntegritaWindows? _integrita;
    private readonly SmartHistoryService? _storicoSmart;

    public ControlloSistemaService(
        HardwareMonitorService monitor,
        SmartReadService smart,
        RestorePointService ripristino,
        SystemInfoService sistema,
        EventLogService eventi,
        StartupService avvio,
        BatteryWearService batteria,
        TemperaturaService temperatura,
        IntegritaWindows? integrita = null,
        SmartHistoryService? storicoSmart = null,
        DottoreWindowsUpdate? dottoreWu = null,
        DottoreRete? dottoreRete = null,
        DottoreAudio? dottoreAudio = null,
        DottoreStampa? dottoreStampa = null,
        DottoreUsb? dottoreUsb = null,
        DottoreBluetooth? dottoreBluetooth = null,
        DottoreVideo? dottoreVideo = null,
        DottoreTemperatura? dottoreTemperatura = null,
        DottoreApp? dottoreApp = null,
        DottoreSchermataBlu? dottoreSchermataBlu = null,
        DottoreEsplora? dottoreEsplora = null,
        DottoreRicerca? dottoreRicerca = null,
        DottoreStore? dottoreStore = null,
        DottoreOra? dottoreOra = null,
        DottoreAvvioLento? dottoreAvvioLento = null,
        DottoreSospensione? dottoreSospensione = null,
        DottoreProfilo? dottoreProfilo = null,
        DottoreSpazioNascosto? dottoreSpazioNascosto = null,
        DottoreMicrofonoWebcam? dottoreMicrofonoWebcam = null,
        DottoreConnessione? dottoreConnessione = null,
        DottoreProcesso? dottoreProcesso = null,
        DottoreBatteria? dottoreBatteria = null,
        DottoreSchermi? dottoreSchermi = null,
        DottoreLentezza? dottoreLentezza = null,
        DottoreSicurezzaWindows? dottoreSicurezzaWindows = null,
        BackupService? backup = null)
    {
        _dottoreSicurezzaWindows = dottoreSicurezzaWindows;
        _backup = backup;
        _dottoreConnessione = dottoreConnessione;
        _dottoreProcesso = dottoreProcesso;
        _dottoreBatteria = dottoreBatteria;
        _dottoreSchermi = dottoreSchermi;
        _dottoreLentezza = dottoreLentezza;
        _dottoreAvvioLento = dottoreAvvioLento;
        _dottoreSospensione = dottoreSospensione;
        _dottoreProfilo = dottoreProfilo;
        _dottoreSpazioNascosto = dottoreSpazioNascosto;
        _dottoreMicrofonoWebcam = dottoreMicrofonoWebcam;
        _dottoreEsplora = dottoreEsplora;
        _dottoreRicerca = dottoreRicerca;
        _dottoreStore = dottoreStore;
        _dottoreOra = dottoreOra;
        _dottoreVideo = dottoreVideo;
        _dottoreTemperatura = dottoreTemperatura;
        _dottoreApp = dottoreApp;
        _dottoreSchermataBlu = dottoreSchermataBlu;
        _dottoreUsb = dottoreUsb;
        _dottoreBluetooth = dottoreBluetooth;
        _integrita = integrita;
        _dottoreWu = dottoreWu;
        _dottoreRete = dottoreRete;
        _dottoreAudio = dottoreAudio;
        _dottoreStampa = dottoreStampa;
        _storicoSmart = storicoSmart;
        _monitor = monitor;
        _smart = smart;
        _ripristino = ripristino;
        _sistema = sistema;
        _eventi = eventi;
        _avvio = avvio;
        _batteria = batteria;
        _temperatura = temperatura;
    }

    /// <summary>
    /// Fa la misura. <paramref name="avanzamento"/>, se c'e', viene chiamato a ogni passo con
    /// quello che si sta leggendo, cosi' la pagina sa dire a che punto e' ("sto guardando
    /// Windows Update") invece di restare ferma.
    /// </summary>
    public MisureControllo Misura(Action<string>? avanzamento = null)
    {
        return Misura(avanzamento, pronta: null);
    }

    /// <summary>
    /// Stessa misura, ma <paramref name="pronta"/> viene chiamato a ogni riga aggiunta con la
    /// copia di quello che c'e' finora: la pagina l'appende appena arriva, invece di aspettare
    /// che finiscano tutte e ciondolare prima del risultato.
    /// </summary>
    public MisureControllo Misura(Action<string>? avanzamento, Action<MisureControllo>? pronta)
    {
        var m = new MisureControllo { Quando = DateTime.Now };
        var cronometro = Stopwatch.StartNew();

        // Le letture sono indipendenti l'una dall'altra: ognuna scrive su campi suoi e non
        // tocca il resto. Girano in parallelo, poche per volta (LettureInsieme), e ognuna ha
        // un tempo massimo: quella che non risponde in tempo resta tra le non lette.
        var letture = new List<(string Nome, string Fase, Action<MisureControllo> Leggi)>();

        string fase = Loc.T("Lettura di memoria, dischi e temperature…", "Reading memory, disks and temperatures…");
        string fireChk = Loc.T("Lettura dei contatori interni dei dischi…", "Reading the drives' internal counters…");
        string safft = Loc.T("Controllo di sicurezza, aggiornamenti e ripristino…", "Checking security, updates and restore…");
        string errUpd = Loc.T("Lettura di errori, avvio e driver…", "Reading errors, startup and drivers…");
        string corruption = Loc.T("Lettura di cosa Windows annota sui suoi file (DISM)…", "Reading what Windows notes about its files (DISM)…");
        letture.Add(("integrita", corruption, LeggiIntegrita));
        letture.Add(("driver", errUpd, LeggiDriver));
        letture.Add(("smart", fireChk, LeggiSmart));
        letture.Add(("snapshot", fase, LeggiSnapshot));
        letture.Add(("temperatura", fase, LeggiTemperatura));
        letture.Add(("sistema", safft, LeggiSistemaSenzaDottori));
        letture.Add(("ripristino", safft, LeggiRipristino));
        letture.Add(("copie", safft, x => x.Copie = CopiaDeiFile.Leggi(_backup)));
        letture.Add(("firewall", safft, x =>
        {
            // PcGestito is taken from the same firewall reading, so the two values always come
            // from one read.
            x.Firewall = ProtezioneDiBase.LeggiFirewall(true);
            x.PcGestito = x.Firewall.PcGestito;
        }));
        // Che rete e com'e configurato: servono a giudicare davvero Smb1 e l'accesso remoto.
        letture.Add(("rete-casa", safft, x => x.TipoDiRete = new MondoTipoDiReteVero().Leggi()));
        letture.Add(("accesso-remoto", safft, x => x.AccessoRemoto = new MondoAccessoRemotoVero().Leggi()));
        letture.Add(("smb1", safft, x => x.Smb1 = new MondoSmb1Vero().Leggi()));
        letture.Add(("password", safft, x => x.Password = new MondoPasswordDiAccessoVero().Leggi()));
        letture.Add(("browser", safft, x => x.Browser = new MondoBrowserImpostoVero().Leggi()));
        letture.Add(("dischi-manutenzione", safft, x => x.Dischi = new MondoDischiVero().Leggi()));
        letture.Add(("test-memoria", safft, x => x.TestMemoria = new MondoTestMemoriaVero().Leggi()));
        letture.Add(("dns", safft, x => x.Dns = new MondoDnsVero().Leggi()));
        // A negative count means the log could not be read. It becomes null, so it is shown as
        // missing rather than zero.
        letture.Add(("errori", errUpd, x => x.ErroriSettimana = EventLogService.VolteDaControllare() is var n && n >= 0 ? n : null));
        letture.Add(("avvio", errUpd, x =>
        {
            x.ProgrammiAllAvvio = _avvio.QuantiPartonoConWindows();
            int d = _avvio.QuantiDaAlleggerire();
            // As above, a negative value means not read and is stored as null.
            x.ProgrammiDaAlleggerire = d >= 0 ? d : null;
        }));
        letture.Add(("batteria", errUpd, LeggiBatteria));

        // Only the troubleshooters that were supplied to the constructor take part. All of them
        // are announced under the security and updates phase.
        foreach (var (nome, leggi) in LettureDeiDottori())
        {
            letture.Add((nome, safft, leggi));
        }

        var tempi = new System.Collections.Concurrent.ConcurrentBag<(string, long)>();
        var serraturaAvanzamento = new object();
        var dette = new HashSet<string>();
        // Ogni lettura, appena finita, si unisce alla misura e la pagina ne riceve una copia.
        // L'avanzamento si annuncia prima di ogni lettura, una volta per fase.
        var nonLette = LeggiNelTempo(letture, m.Quando, LettureInsieme, fase =>
        {
            // With no listener, nothing is locked or recorded.
            if (avanzamento is null)
            {
                return;
            }
            lock (serraturaAvanzamento)
            {
                // Many readings share the same phase text. The set makes each text be announced
                // only once, the first time a reading of that phase starts, even when several
                // workers reach it together.
                if (dette.Add(fase))
                {
                    avanzamento(fase);
                }
            }
        }, parte =>
        {
            MisureControllo? pagina;
            lock (m)
            {
                // Only fields this reading actually changed from their initial value are merged,
                // so readings that run at the same time and write different fields never undo each
                // other. Locking on m keeps a merge and the copy for the page from interleaving
                // with another reading's merge.
                Unisci(parte, m);
                // The page receives a snapshot taken under the lock, never m itself, so it can
                // hold and display it while later readings keep merging into m.
                pagina = pronta is null ? null : Copia(m);
            }
            if (pagina is not null)
            {
                // Exceptions from the page callback are caught and logged so that one failed
                // display update cannot stop the remaining readings or lose their results.
                try { pronta!(pagina); }
                catch (Exception ex) { Log.Warn("controllo", "righe man mano: " + ex.Message); }
            }
        }, tempi);
        // NonLette stays null rather than an empty array when every reading answered.
        m.NonLette = nonLette.Count > 0 ? [.. nonLette] : null;

        cronometro.Stop();
        Log.Info("controllo", $"Controllo completo: {cronometro.ElapsedMilliseconds} ms; le piu' lente: " +
            string.Join(", ", tempi.OrderByDescending(x => x.Item2).Take(6).Select(x => $"{x.Item1} {x.Item2} ms")));

        // The last measurement is static and shared by every instance. The lock makes UltimaMisura
        // see either the old or the new complete object.
        lock (_ultimaMisuraSerratura)
        {
            _ultimaMisura = m;
        }
        // E' la misura di questa sessione: il diario si aggiorna da qui, senza rifarlo.
        LettureNuove.Ricorda(m);
        return m;
    }

    // Quante letture del controllo insieme: la meta' dei processori, tra 2 e 4, cosi' il
    // programma resta reattivo mentre il controllo gira.
    internal static int LettureInsieme =>
        Math.Clamp(Environment.ProcessorCount / 2, 2, 4);

    // Copia in `tutte` i campi che `parte` ha letto davvero, cioe' diversi dal valore iniziale.
    internal static void Unisci(MisureControllo parte, MisureControllo tutte)
    {
        // A field is treated as read only if it differs from a fresh MisureControllo. A reading
        // that sets a field to its initial value, such as false, 0 or null, is therefore never
        // merged and leaves whatever is already in the total.
        var vuoto = new MisureControllo();
        foreach (var pp in typeof(MisureControllo).GetProperties())
        {
            // Quando is skipped because every part carries the same stamp as the total. Read-only
            // or write-only properties cannot be copied this way.
            if (!pp.CanRead || !pp.CanWrite || pp.Name == nameof(MisureControllo.Quando))
            {
                continue;
            }
            var suo = pp.GetValue(parte);
            var iniziale = pp.GetValue(vuoto);
            if (!Equals(suo, iniziale))
            {
                pp.SetValue(tutte, suo);
            }
        }
    }

    /// <summary>
    /// Shallow copy: the properties are copied, but any lists or objects they point to are shared
    /// with m.
    /// </summary>
    private static MisureControllo Copia(MisureControllo m)
    {
        var c = new MisureControllo();
        foreach (var pp in typeof(MisureControllo).GetProperties())
        {
            if (pp.CanRead && pp.CanWrite)
            {
                pp.SetValue(c, pp.GetValue(m));
            }
        }
        return c;
    }

    // Gira le letture in parallelo, al piu' `insieme` alla volta, ciascuna con un tempo
    // massimo. Ogni lettura scrive in una sua copia datata `quando`.
    // `fase` viene chiamato per ogni lettura prima che parta: chi sta ascoltando sa a che
    // punto e' il controllo. `finita` viene chiamato con cio' che la lettura e' riuscita a
    // leggere, appena finisce in tempo: la pagina aggiorna la sola riga di quella lettura.
    //
    // Restituisce i nomi delle letture che non hanno risposto in tempo, o che di recente
    // non avevano risposto.
    internal static List<string> LeggiNelTempo(
        IReadOnlyList<(string Nome, string Fase, Action<MisureControllo> Leggi)> letture,
        DateTime quando, int insieme, Action<string>? fase, Action<MisureControllo>? finita,
        System.Collections.Concurrent.ConcurrentBag<(string, long)>? tempi = null)
    {
        var nonLette = new List<string>();
        try
        {
            // NoBuffering makes each worker take one reading at a time instead of a chunk. A slow
            // reading then holds up only itself, and the phase announcements follow the list order
            // more closely.
            Parallel.ForEach(
                System.Collections.Concurrent.Partitioner.Create(letture, System.Collections.Concurrent.EnumerablePartitionerOptions.NoBuffering),
                new ParallelOptions { MaxDegreeOfParallelism = insieme },
                l =>
            {
                // Una lettura che di recente non ha risposto non si riprova: resta tra le non lette.
                if (LettureRecenti.HaNonRisposto(l.Nome))
                {
                    lock (nonLette) { nonLette.Add(l.Nome); }
                    return;
                }
                fase?.Invoke(l.Fase);
                var cronometro = Stopwatch.StartNew();
                // Ogni lettura scrive nella sua copia: chi la riceve ci trova solo quello che
                // ha letto lei, e lo mette sopra cio' che c'e' gia'.
                var parte = new MisureControllo { Quando = quando };
                TimeSpan confineLettura;
                // Once any reading is among the unread, every reading started afterwards gets
                // TempoDopoUnBlocco instead of TempoDiUnaLettura as its limit. The list is locked
                // because other workers add to it at the same time.
                lock (nonLette)
                {
                    confineLettura = nonLette.Count > 0
                        ? LettureRecenti.TempoDopoUnBlocco
                        : LettureRecenti.TempoDiUnaLettura;
                }
                bool entro = LavoroLasciato.Entro(Task.Run(() =>
                {
                    // La lettura gira a priorita' piu' bassa, per non togliere processore al
                    // resto del programma.
                    var filo = Thread.CurrentThread;
                    var prima = filo.Priority;
                    // Changing priority can throw on some threads. Failures are ignored, because
                    // priority only affects responsiveness and never the result.
                    try { filo.Priority = ThreadPriority.BelowNormal; } catch { }
                    // Sicuro catches and logs the reading's exceptions. A reading that throws
                    // still counts as finished in time, and only what it wrote before failing is
                    // merged.
                    try { Sicuro(() => l.Leggi(parte)); }
                    finally { try { filo.Priority = prima; } catch { } }
                }), confineLettura, "Controllo completo, lettura " + l.Nome);
                // The time is recorded even for readings that ran out of time, so the log of the
                // slowest readings includes them.
                tempi?.Add((l.Nome, cronometro.ElapsedMilliseconds));
                if (entro)
                {
                    finita?.Invoke(parte);
                }
                else
                {
                    Log.Warn("controllo", l.Nome + ": non ha risposto in tempo");
                    // Being marked here is what makes the check near line 307 skip this reading
                    // the next time it comes up.
                    LettureRecenti.NonRisponde(l.Nome);
                    lock (nonLette) { nonLette.Add(l.Nome); }
                }
            });
        }
        catch (Exception ex)
        {
            // If the parallel loop itself fails, the failure is logged and the names collected so
            // far are still returned, never an exception.
            Log.Warn("controllo", "letture in parallelo: " + ex.GetBaseException().Message);
        }
        return nonLette;
    }

    private IEnumerable<(string, Action<MisureControllo>)> LettureDeiDottori()
    {
        if (_dottoreWu is not null)
        {
            yield return ("windows update", x => x.WindowsUpdate = Recente(() => _dottoreWu.Rileva()));
        }
        if (_dottoreRete is not null)
        {
            yield return ("rete", x => x.Rete = Recente(() => _dottoreRete.Rileva()));
        }
        if (_dottoreAudio is not null)
        {
            yield return ("audio", x => x.Audio = Recente(() => _dottoreAudio.Rileva()));
        }
        if (_dottoreStampa is not null)
        {
            yield return ("stampa", x => x.Stampa = Recente(() => _dottoreStampa.Rileva()));
        }
        if (_dottoreUsb is not null)
        {
            yield return ("usb", x => x.Usb = Recente(() => _dottoreUsb.Rileva()));
        }
        if (_dottoreBluetooth is not null)
        {
            yield return ("bluetooth", x => x.Bluetooth = Recente(() => _dottoreBluetooth.Rileva()));
        }
        if (_dottoreVideo is not null)
        {
            yield return ("video", x => x.Video = Recente(() => _dottoreVideo.Rileva()));
        }
        if (_dottoreTemperatura is not null)
        {
            yield return ("dottore temperatura", x => x.Temperatura = Recente(() => _dottoreTemperatura.Rileva()));
        }
        if (_dottoreApp is not null)
        {
            yield return ("programmi", x => x.App = Recente(() => _dottoreApp.Rileva()));
        }
        if (_dottoreSchermataBlu is not null)
        {
            yield return ("schermata blu", x => x.SchermataBlu = Recente(() => _dottoreSchermataBlu.Rileva()));
        }
        if (_dottoreEsplora is not null)
        {
            yield return ("esplora", x => x.Esplora = Recente(() => _dottoreEsplora.Rileva()));
        }
        if (_dottoreRicerca is not null)
        {
            yield return ("ricerca", x => x.Ricerca = Recente(() => _dottoreRicerca.Rileva()));
        }
        if (_dottoreStore is not null)
        {
            yield return ("store", x => x.Store = Recente(() => _dottoreStore.Rileva()));
        }
        if (_dottoreOra is not null)
        {
            yield return ("ora", x => x.Ora = Recente(() => _dottoreOra.Rileva()));
        }
        if (_dottoreAvvioLento is not null)
        {
            yield return ("avvio lento", x => x.AvvioLento = Recente(() => _dottoreAvvioLento.Rileva()));
        }
        if (_dottoreSospensione is not null)
        {
            yield return ("sospensione", x => x.Sospensione = Recente(() => _dottoreSospensione.Rileva()));
        }
        if (_dottoreProfilo is not null)
        {
            yield return ("profilo", x => x.Profilo = Recente(() => _dottoreProfilo.Rileva()));
        }
        if (_dottoreSpazioNascosto is not null)
        {
            yield return ("spazio nascosto", x => x.SpazioNascosto = Recente(() => _dottoreSpazioNascosto.Rileva()));
        }
        if (_dottoreMicrofonoWebcam is not null)
        {
            yield return ("microfono/webcam", x => x.MicrofonoWebcam = Recente(() => _dottoreMicrofonoWebcam.Rileva()));
        }
        if (_dottoreConnessione is not null)
        {
            yield return ("connessione", x => x.Connessione = Recente(() => _dottoreConnessione.Rileva()));
        }
        if (_dottoreProcesso is not null)
        {
            yield return ("processo", x => x.Processo = Recente(() => _dottoreProcesso.Rileva()));
        }
        if (_dottoreBatteria is not null)
        {
            yield return ("dottore batteria", x => x.Batteria = Recente(() => _dottoreBatteria.Rileva()));
        }
        if (_dottoreSchermi is not null)
        {
            yield return ("schermi", x => x.Schermi = Recente(() => _dottoreSchermi.Rileva()));
        }
        if (_dottoreLentezza is not null)
        {
            yield return ("lentezza", x => x.Lentezza = Recente(() => _dottoreLentezza.Rileva()));
        }
        if (_dottoreSicurezzaWindows is not null)
        {
            yield return ("sicurezza windows", x => x.SicurezzaWindows = Recente(() => _dottoreSicurezzaWindows.Rileva()));
        }
    }

    /// <summary>L'ultima misura, per rileggerla senza rifare il giro (la dashboard se la prende).</summary>
    public static MisureControllo? UltimaMisura { get { lock (_ultimaMisuraSerratura) { return _ultimaMisura; } } }

    private static readonly object _ultimaMisuraSerratura = new();
    private static MisureControllo? _ultimaMisura;

    private void LeggiIntegrita(MisureControllo m)
    {
        if (_integrita is null)
        {
            return;
        }
        var esito = LettureRecenti.IntegritaRecente(_integrita);
        if (esito.Stato != StatoIntegrita.NonLetto)
        {
            m.Integrita = esito.Stato;
        }
        else if (esito.Motivo.Length > 0)
        {
            Log.Warn("controllo", "integrita' non letta: " + esito.Motivo);
        }
    }

    private static void Sicuro(Action lettura)
    {
        try
        {
            lettura();
        }
        catch (Exception ex)
        {
            Log.Warn("controllo", "misura non riuscita: " + ex.Message);
        }
    }

    private void LeggiSnapshot(MisureControllo m)
    {
        var fotografia = _monitor.GetSnapshot();
        if (fotografia is null)
        {
            return;
        }

        var dischi = (fotografia.Disks ?? new List<DiskInfo>())
            .Where(d => d is not null && d.SaluteWindows != DiskHealth.NonDisponibile)
            .ToList();

        if (dischi.Count > 0)
        {
            // This relies on DiskHealth being ordered from better to worse, so the highest value
            // is the worst disk. Disks whose health is not available were filtered out above.
            var peggiore = dischi.OrderByDescending(d => d.SaluteWindows).First();
            m.SaluteWindowsPeggiore = peggiore.SaluteWindows;
            // The disk is named only when the worst disk is worse than Sano. With all disks
            // healthy the name is left as it is.
            if (peggiore.SaluteWindows > DiskHealth.Sano)
            {
                m.DiscoWindowsDaGuardare = peggiore.Name ?? "";
            }
        }

        // A total of zero is treated as unread memory, and then no memory field is set at all.
        if (fotografia.Ram is not null && fotografia.Ram.TotalGb > 0)
        {
            m.MemoriaUsataPercento = Math.Round(fotografia.Ram.UsagePercent, 1);
            m.MemoriaTotaleGb = fotografia.Ram.TotalGb;
            try
            {
                m.MemoriaDelGiorno = new DiarioService().MemoriaDiOggi();
            }
            catch
            {
                m.MemoriaDelGiorno = null;
            }
        }

        var maxPieno = HealthScoreService.DiscoDaDescrivere(fotografia.Disks);
        if (maxPieno is not null)
        {
            m.DiscoPiuPienoNome = maxPieno.Name;
            m.DiscoPiuPienoUsatoPercento = Math.Round(maxPieno.UsagePercent, 1);
            m.DiscoPiuPienoLiberiGb = Math.Round(maxPieno.FreeGb, 1);
            m.DiscoPiuPienoTotaleGb = Math.Round(maxPieno.TotalGb, 1);
        }
    }

    private void LeggiTemperatura(MisureControllo m)
    {
        TemperaturaOra? t = _temperatura.Leggi();
        if (t is not null && t.CpuMisurata)
        {
            m.CpuGradi = t.CpuGradi;
        }
    }

    private void LeggiSmart(MisureControllo m)
    {
        var dischi = _smart.Read() ?? new List<SmartDisk>();
        // Un disco senza numeri non e' un disco sano: la lettura conta solo se c'e' almeno
        // un disco con i numeri, o uno che segnala da se' il guasto in arrivo.
        var conNumeri = dischi.Where(d => d is not null && d.HasAttributes).ToList();
        // Disks without attributes and with no failure warning are not taken as proof of health.
        // In that case SmartLetto stays false and every SMART field stays empty.
        if (conNumeri.Count == 0 && !dischi.Any(d => d is not null && d.PredictFailure))
        {
            return;
        }

        m.SmartLetto = true;
        m.DischiInPreguasto = dischi.Count(d => d is not null && d.PredictFailure);
        // Raw values of attributes 5 and 197 are summed over the disks that have numbers, and a
        // missing attribute counts as 0. Example: raws of 3 and 8 on two disks give 11. The sum is
        // narrowed to int.
        m.SettoriRiallocati = (int)conNumeri.Sum(d => d.Raw(5) ?? 0);
        m.SettoriInAttesa = (int)conNumeri.Sum(d => d.Raw(197) ?? 0);

        // La valutazione guarda tutti i dischi, non solo quelli con i numeri.
        List<SmartPoint> storico;
        // A history that cannot be loaded counts as empty. The assessment still runs, on the
        // current readings only.
        try { storico = _storicoSmart?.Load() ?? []; }
        catch { storico = []; }

        var report = FailurePredictionService.Valuta(dischi, storico);
        m.SegnalazioniDischi = report.Previsioni.Count;
        m.DischiDaSistemare = report.Previsioni.Any(p => p.Severita == "critical");

        // Il disco da guardare: prima quello che segnala da se' il guasto in arrivo (o l'unico
        // disco); altrimenti quello nominato dalle segnalazioni, se e' uno solo.
        var conPrevisione = dischi.FirstOrDefault(d => d is not null && d.PredictFailure) ?? (dischi.Count == 1 ? dischi[0] : null);
        if (conPrevisione is not null)
        {
            m.DiscoDaGuardare = conPrevisione.Label;
            return;
        }
        var conErrore = report.Previsioni.Select(p => p.Componente).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        // Several different components named by the predictions make the target ambiguous, so no
        // disk is named.
        if (conErrore.Count == 1)
        {
            m.DiscoDaGuardare = conErrore[0];
        }
    }

    private void LeggiSistemaSenzaDottori(MisureControllo m)
    {
        var info = _sistema.GetSystemInfo();
        if (info is null)
        {
            return;
        }

        m.AntivirusAttivo = info.AntivirusStato;
        m.AntivirusNome = info.AntivirusName ?? "";
        m.AntivirusFirmeVecchie = info.AntivirusFirmeVecchie;
        m.BitLockerAttivo = info.BitLockerActive;
        m.ServiziCriticiFermi = info.StoppedCriticalServices;
        m.ServiziFermiNomi = info.StoppedCriticalServiceNames;
        m.ServiziFermiChiavi = info.StoppedCriticalServiceKeys;
        m.ServiziDisattivatiChiavi = info.DisabledCriticalServiceKeys;

        // A negative count means the updates could not be read, and then the field keeps its
        // initial value.
        if (info.PendingUpdates >= 0)
        {
            m.AggiornamentiInAttesa = info.PendingUpdates;
        }

        if (info.LastBoot is DateTime avvio)
        {
            // Whole days, rounded down: a boot 2.9 days ago gives 2. A boot time in the future,
            // for example after a clock change, gives a negative number and is not stored.
            var giorni = (int)Math.Floor((DateTime.Now - avvio).TotalDays);
            if (giorni >= 0)
            {
                m.GiorniSenzaRiavvio = giorni;
            }
        }

        // TPM e Avvio protetto: controlli di sicurezza dell'hardware, letti insieme al sistema.
        var sec = _sistema.GetSecurityHardware();
        if (sec is not null && sec.TpmLetto)
        {
            // TPM counts as active only when it is both present and active. If the TPM or secure
            // boot could not be read, those fields keep their initial values.
            m.TpmAttivo = sec.TpmPresente && sec.TpmAttivo;
        }
        if (sec is not null && sec.AvvioProtettoLetto)
        {
            m.AvvioProtettoAttivo = sec.AvvioProtettoAttivo;
        }
    }

    private void LeggiRipristino(MisureControllo m)
    {
        var r = StatoDelRipristino.Misura();
        m.Ripristino = r;
        // Il giudizio sul ripristino si pubblica anche per il resto del programma.
        StatoDelRipristino.Pubblica(StatoDelRipristino.Giudica(r, DateTime.Now));
        // Any protection state other than on or off gives null, so an unknown state is not
        // reported as off.
        m.RipristinoAttivo = r.Protezione == RestorePointService.StatoProtezione.Attiva ? true
            : r.Protezione == RestorePointService.StatoProtezione.Spenta ? false
            : null;
        // The protection state above is set even when the reading failed. The point count and age
        // are set only after a successful read.
        if (!r.LetturaRiuscita)
        {
            return;
        }
        m.PuntiDiRipristino = r.Punti;
        if (r.Ultimo is DateTime ultimo)
        {
            // A restore point dated in the future is clamped to 0 days instead of a negative age.
            m.GiorniDallUltimoPunto = Math.Max(0, (int)Math.Floor((DateTime.Now - ultimo).TotalDays));
        }
    }

    private void LeggiDriver(MisureControllo m)
    {
        // Nessuna inferenza: senza lettura (niente WMI) la misura resta assente, non
        // diventa "0 driver vecchi".
        var r = _driver.Leggi(DateTime.Now, 3);
        // Drivers are counted only when the reading actually took place, so an unread list is
        // never shown as zero drivers to check.
        if (r is null || !r.Misurato)
        {
            return;
        }
        m.DriverDaControllare = r.DaControllare?.Count ?? 0;
        m.DriverSogliaAnni = r.SogliaAnni;
    }
    private void LeggiBatteria(MisureControllo m)
    {
        var u = _batteria.Leggi();
        // The health value is stored only for a present, readable battery with a positive
        // percentage. Zero is taken as not read.
        if (u is not null && u.BatteriaPresente && u.Disponibile && u.SalutePercento > 0)
        {
            m.BatteriaSalutePercento = Math.Round(u.SalutePercento, 1);
        }
    }

    // Se un controllo perde una risposta sola, non deve buttar via le altre.
    internal static T? Recente<T>(Func<T?> leggi) where T : class => LettureRecenti.Usa(leggi);
}
