using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using BraleTra.Services.Telefono;
using BraleTra.ViewModels;
using BraleTra.Views;

namespace BraleTra;

/// <summary>
/// L'avvio di BraleTra. La riga di comando dice in che modo si parte:
/// <list type="bullet">
/// <item><c>--al-riavvio &lt;id&gt;</c>: il lavoro di una cura che si completa al riavvio, senza finestra.</item>
/// <item><c>--auto &lt;id&gt;</c>: un'automazione a orario (salute, pulizia), senza finestra.</item>
/// <item><c>--backup</c>: il backup automatico dei file, senza finestra.</item>
/// <item><c>--sentinella</c>: il giro della Sentinella, senza finestra: guarda, avvisa se serve, finisce.</item>
/// <item>una seconda copia passa alla prima quello che le chiedeva la notifica (<c>--apri</c>,
/// <c>--sistemalo</c>) e finisce.</item>
/// <item>altrimenti la finestra, con la sorveglianza degli avvisi, l'icona accanto all'orologio e il
/// ponte col telefono.</item>
/// </list>
/// </summary>
public partial class App : Application
{
    private static readonly Lazy<IServiceProvider> _servizi = new(ServiceConfig.Build);

    /// <summary>I servizi della sessione, fatti una volta sola alla prima richiesta.</summary>
    public static IServiceProvider Services => _servizi.Value;

    /// <summary>Il segno che BraleTra è già aperto con la sua finestra, per questo utente.</summary>
    internal const string NomeIstanza = @"Local\BraleTra";
    /// <summary>Il campanello con cui una seconda copia dice alla prima di leggere la sua richiesta.</summary>
    internal const string NomeCampanello = @"Local\BraleTra.richiesta";

    /// <summary>L'argomento delle automazioni a orario, come lo scrive AutomationService.</summary>
    internal const string ArgomentoAutomazione = "--auto";

    /// <summary>Quanto si aspetta che la copia aperta lasci il posto (riapertura come amministratore)
    /// prima di considerarla una copia che resta.</summary>
    private static readonly TimeSpan AttesaDellaCopiaCheEsce = TimeSpan.FromSeconds(2);

    /// <summary>Quanto aspetta il ponte col telefono prima del primo giro: la finestra prima di tutto.</summary>
    private static readonly TimeSpan PrimaAttesaDelTelefono = TimeSpan.FromSeconds(30);

    private Mutex? _istanza;
    private EventWaitHandle? _campanello;
    private RegisteredWaitHandle? _ascolto;
    private NotificaVolante? _fumetto;
    private System.Windows.Forms.NotifyIcon? _vassoio;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, ev) => QuandoCade(ev.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => { if (ev.ExceptionObject is Exception ex) QuandoCade(ex); };
        TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            if (!SpegnimentoApp.EeSoloLaChiusura(ev.Exception)) Log.Warn("app", "lavoro in sottofondo non riuscito: " + ev.Exception.Message);
            ev.SetObserved();
        };
        SessionEnding += (_, _) => SpegnimentoApp.LaSessioneFinisce();

        var args = e.Args ?? Array.Empty<string>();

        // Il lavoro al riavvio gira come SYSTEM prima dell'accesso: niente finestra, niente servizi.
        if (ValoreDi(args, AttivitaAlRiavvioVera.Argomento) is { } id)
        {
            AttivitaAlRiavvioVera.EseguiDaAttivita(id);
            Shutdown();
            return;
        }

        // L'identità Windows del programma, prima di ogni finestra e di ogni notifica; i dati delle
        // cure passano nella cartella protetta, una volta sola, prima che le si legga.
        IdentitaWindows.Imposta();
        CureDati.MigraSeServe();
        // Le misure pubblicate (spazio, errori, punti di ripristino) restano nel diario.
        RegistroMisure.ScriviNelDiario = punto => Services.GetRequiredService<DiarioService>().Record(punto);

        // Un'automazione a orario (AutomationService la pianifica con «--auto id»): il lavoro, il
        // suo rapporto, e basta.
        if (ValoreDi(args, ArgomentoAutomazione) is { } automazione)
        {
            try { Services.GetRequiredService<AutomationService>().RunHeadless(automazione); }
            catch (Exception ex) { Log.Warn("auto", "automazione " + automazione + " non eseguita: " + ex.Message); }
            Shutdown();
            return;
        }

        // Il backup automatico (BackupService lo pianifica con «--backup»): la copia, e basta.
        if (args.Any(a => string.Equals(a, BackupService.ArgomentoOrario, StringComparison.OrdinalIgnoreCase)))
        {
            try { var backup = Services.GetRequiredService<BackupService>(); backup.RunFileBackupNow(backup.Load(), null, null, null, "orario"); }
            catch (Exception ex) { Log.Warn("backup", "backup a orario non eseguito: " + ex.Message); }
            Shutdown();
            return;
        }

        if (args.Any(a => string.Equals(a, Sentinella.Argomento, StringComparison.OrdinalIgnoreCase)))
        {
            _ = GiroDellaSentinella();
            return;
        }

        _istanza = new Mutex(true, NomeIstanza, out bool prima);
        // La copia che si chiude per riaprirsi come amministratore lascia il segno un attimo dopo.
        if (!prima) prima = AspettaIlSegno(_istanza);
        if (!prima)
        {
            PassaAllaPrimaCopia(args);
            Shutdown();
            return;
        }
        ApriLaFinestra(args);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SpegnimentoApp.Comincia();
        // Una chiusura in ordine mentre si aprivano i sensori non conta come una caduta.
        try { SentinellaSensori.ChiusuraInOrdine(); } catch { }
        try { _ascolto?.Unregister(null); } catch { }
        // Only services already made are closed: a start without them does not build them now.
        try { if (_servizi.IsValueCreated) Services.GetService<AvvisiService>()?.Dispose(); } catch { }
        try { _fumetto?.Dispose(); } catch { }
        try { if (_vassoio is not null) { _vassoio.Visible = false; _vassoio.Dispose(); } } catch { }
        try { _campanello?.Dispose(); } catch { }
        try { _istanza?.ReleaseMutex(); } catch { }
        _istanza?.Dispose();
        base.OnExit(e);
    }

    private static bool AspettaIlSegno(Mutex segno)
    {
        try { return segno.WaitOne(AttesaDellaCopiaCheEsce); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>Un errore che nessuno ha preso: si scrive nel registro e si manda il rapporto.</summary>
    private static void QuandoCade(Exception ex)
    {
        if (SpegnimentoApp.EeSoloLaChiusura(ex)) return;
        try { Log.Error("app", ex); } catch { }
        // Se a far cadere il programma è stata la lettura dei dischi, la volta dopo non la si ritenta.
        try { SentinellaDischi.Segna(ex); } catch { }
        try { CrashReportService.ReportFatalAndWait("crash", ex); } catch { }
    }

    /// <summary>Il valore che segue l'argomento (<c>--al-riavvio 12</c> dà «12»), o null.</summary>
    internal static string? ValoreDi(string[] args, string argomento)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, argomento, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    // =====================================================================================
    // La Sentinella: un giro senza finestra
    // =====================================================================================

    /// <summary>
    /// Il giro della Sentinella: se BraleTra è già aperto non fa niente (i controlli li fa l'app);
    /// aspetta che finisca il silenzio (al massimo un'ora), guarda con le regole degli avvisi, mostra
    /// la notifica se c'è qualcosa da dire, aspetta un poco il clic, e finisce.
    /// </summary>
    private async Task GiroDellaSentinella()
    {
        try
        {
            if (Mutex.TryOpenExisting(NomeIstanza, out var aperta))
            {
                aperta.Dispose();
                Log.Info("sentinella", "BraleTra è già aperto: il giro lo fa l'app.");
                return;
            }
            var avvisi = Services.GetRequiredService<AvvisiService>();
            using var notifica = new NotificaVolante();
            var fineDelSilenzio = DateTime.UtcNow + Sentinella.AttesaDelSilenzio;
            while (Silenzio.Adesso && DateTime.UtcNow < fineDelSilenzio)
                await Task.Delay(AvvisiService.ControlloDelSilenzio);

            // Il clic sulla notifica riapre BraleTra con la pagina dell'avviso e, se scelta, la sua
            // cura: le porta NotificaVolante negli argomenti della riapertura.
            bool detto = avvisi.GiroUnico(notifica, pagina => NotificaVolante.RiapriBraleTra(pagina, ""), _ => { });
            Log.Info("sentinella", detto ? "giro finito: avviso mostrato." : "giro finito: niente da dire.");
            if (notifica.HaMostrato)
            {
                var fine = DateTime.UtcNow + (notifica.Moderna ? Sentinella.AttesaClicNotifica : Sentinella.AttesaClic);
                while (!notifica.Cliccata && DateTime.UtcNow < fine)
                    await Task.Delay(TimeSpan.FromMilliseconds(500));
            }
        }
        catch (Exception ex)
        {
            Log.Warn("sentinella", "giro non riuscito: " + ex.Message);
        }
        finally
        {
            Shutdown();
        }
    }

    // =====================================================================================
    // Una seconda copia
    // =====================================================================================

    /// <summary>
    /// BraleTra è già aperto: la richiesta (la pagina da aprire, la cura da fare) va alla prima copia,
    /// che la legge al suono del campanello; senza richiesta la prima copia si fa solo vedere.
    /// </summary>
    private static void PassaAllaPrimaCopia(string[] args)
    {
        RichiestaDaUnaCopia.Scrivi(args);
        try
        {
            if (EventWaitHandle.TryOpenExisting(NomeCampanello, out var campanello))
                using (campanello) campanello.Set();
        }
        catch (Exception ex) { Log.Warn("avvio", "la copia già aperta non risponde: " + ex.Message); }
    }

    /// <summary>La prima copia ascolta il campanello delle altre.</summary>
    private void AscoltaLeAltreCopie()
    {
        try
        {
            _campanello = new EventWaitHandle(false, EventResetMode.AutoReset, NomeCampanello);
            _ascolto = ThreadPool.RegisterWaitForSingleObject(_campanello,
                (_, _) => Dispatcher.BeginInvoke(new Action(QuandoUnaCopiaChiede)), null, Timeout.Infinite, false);
        }
        catch (Exception ex) { Log.Warn("avvio", "le altre copie non si sentiranno: " + ex.Message); }
    }

    private void QuandoUnaCopiaChiede()
    {
        MostraLaFinestra();
        if (RichiestaDaUnaCopia.Leggi() is { } richiesta) EseguiLaRichiesta(richiesta);
    }

    /// <summary>Le coppie <c>--apri pagina</c> e <c>--sistemalo cura</c>, nell'ordine in cui arrivano.</summary>
    private void EseguiLaRichiesta(string[] richiesta)
    {
        for (int i = 0; i + 1 < richiesta.Length; i += 2)
        {
            if (string.Equals(richiesta[i], Sentinella.ArgomentoApri, StringComparison.OrdinalIgnoreCase))
                ApriSchermata(richiesta[i + 1]);
            else if (string.Equals(richiesta[i], Sentinella.ArgomentoSistemalo, StringComparison.OrdinalIgnoreCase))
                Sistemalo(richiesta[i + 1]);
        }
    }

    // =====================================================================================
    // La finestra
    // =====================================================================================

    private void ApriLaFinestra(string[] args)
    {
        AvvioSorvegliato.Inizia();
        Loc.Blocca();
        AscoltaLeAltreCopie();
        Services.GetRequiredService<ThemeService>().ApplyFromSettings();
        Services.GetRequiredService<AccessibilitaService>().ApplicaDaImpostazioni();

        var schermata = new SchermataDiAvvio();
        try { schermata.Show(ThemeService.ScuroInUso, AppSettings.Current.FinestraIngrandita == true); }
        catch (Exception ex) { Log.Warn("avvio", "schermata di avvio non mostrata: " + ex.Message); }

        var finestra = new MainWindow();
        MainWindow = finestra;
        // Le cure che sono porte («Sistemalo ora» di una notifica) aprono la loro pagina sul filo della finestra.
        Services.GetRequiredService<MotoreRisoluzioni>().Naviga = pagina => Dispatcher.BeginInvoke(new Action(() => ApriSchermata(pagina.Name)));
        finestra.Closed += (_, _) => Shutdown();
        finestra.Show();
        schermata.Close(SchermataDiAvvio.DurataDissolvenza,
            allaFine: () => Dispatcher.BeginInvoke(new Action(() => finestra.Activate())));
        SorveglianzaBlocchi.Avvia(Dispatcher);

        // Quello che non serve alla prima pagina parte quando la finestra è comparsa.
        DopoIlPrimoFotogramma.Esegui(() =>
        {
            AvvioSorvegliato.Stabile();
            AvviaLeSorveglianze();
            // Aperto da una notifica: la pagina dell'avviso, e la sua cura se l'ha chiesta.
            EseguiLaRichiesta(RichiestaDaUnaCopia.DellaNotifica(args));
        });
    }

    /// <summary>Gli avvisi con la faccia dell'assistente, l'icona accanto all'orologio, il telefono.</summary>
    private void AvviaLeSorveglianze()
    {
        try { MettiIlVassoio(); }
        catch (Exception ex) { Log.Warn("tray", "icona non messa: " + ex.Message); }

        // I fumetti degli avvisi escono dall'icona del vassoio: accanto all'orologio ce n'è una sola.
        try
        {
            _fumetto = new NotificaVolante(_vassoio);
            Services.GetRequiredService<AvvisiService>().Avvia(
                new NotificatoreConLaFaccia(_fumetto, domanda => Dispatcher.BeginInvoke(new Action(() => ApriAssistenteCon(domanda)))),
                pagina => Dispatcher.BeginInvoke(new Action(() => ApriSchermata(pagina))),
                cura => Dispatcher.BeginInvoke(new Action(() => Sistemalo(cura))));
        }
        catch (Exception ex) { Log.Warn("avvisi", "sorveglianza non avviata: " + ex.Message); }

        try { BackupDiscoWindow.Sorveglia(Services.GetRequiredService<BackupService>()); }
        catch (Exception ex) { Log.Warn("backup", "disco del backup non sorvegliato: " + ex.Message); }

        // Chi sa fare una misura nuova (la chiedono il telefono e «ripara tutto»): il cruscotto,
        // sul filo della finestra.
        SaluteCorrente.ChiediUnaMisura = () => Dispatcher.InvokeAsync(
            () => Services.GetRequiredService<DashboardViewModel>().RicalcolaIlPunteggioAsync()).Task.Unwrap();

        // Il giro dei traguardi e le statistiche d'uso (queste solo col consenso).
        try { Services.GetRequiredService<BraleTra.Services.Traguardi.RaccoltaTraguardi>().Avvia(); }
        catch (Exception ex) { Log.Warn("traguardi", "raccolta non avviata: " + ex.Message); }
        try { Services.GetRequiredService<ITelemetryService>().Start(); }
        catch (Exception ex) { Log.Warn("telemetria", "statistiche non avviate: " + ex.Message); }

        try
        {
            var telefono = Services.GetRequiredService<ServizioTelefono>();
            telefono.Ponte.AvvisoPerIlPc += (titolo, testo) =>
                Dispatcher.BeginInvoke(new Action(() => Toast.Show(titolo, testo, ToastKind.Warning)));
            telefono.Avvia(PrimaAttesaDelTelefono);
            // All'apertura, con un telefono collegato, l'avvio con Windows si accende (una volta sola).
            AvvioPerIlTelefono.Allinea(telefono.Ponte.Dati);
        }
        catch (Exception ex) { Log.Warn("telefono", "ponte non avviato: " + ex.Message); }

        Task.Run(async () =>
        {
            // La Sentinella accesa vuole la sua attività pianificata: se manca, o se è di una versione
            // con un altro tempo massimo, si rifà.
            try
            {
                if (AppSettings.Current.SentinellaAccesa
                    && (!SentinellaPianificata.Esiste() || SentinellaPianificata.VaRifatta(SentinellaPianificata.XmlInstallato())))
                    SentinellaPianificata.Imposta(true);
            }
            catch (Exception ex) { Log.Warn("sentinella", "attività pianificata non controllata: " + ex.Message); }
            // I rapporti d'errore rimasti in coda, e il segnale del giorno.
            await CrashReportService.RispedisciArretratiAsync();
            await SegnaleInstallazione.MandaAsync();
        });
    }

    private void MostraLaFinestra()
    {
        if (MainWindow is not Window w) return;
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    /// <summary>La pagina dell'avviso, per nome della classe (<c>PuliziaPage</c>).</summary>
    private void ApriSchermata(string pagina)
    {
        if (string.IsNullOrWhiteSpace(pagina)) return;
        MostraLaFinestra();
        Services.GetRequiredService<INavigationService>().Navigate(pagina);
    }

    /// <summary>La cura chiesta dalla notifica («Sistemalo ora»), fatta come la fa l'assistente; l'esito in un riquadro.</summary>
    private void Sistemalo(string cura)
    {
        if (string.IsNullOrWhiteSpace(cura)) return;
        Log.Info("avvisi", "cura chiesta dalla notifica: " + cura);
        var attrezzi = Services.GetRequiredService<IAttrezzi>();
        Task.Run(() =>
        {
            bool fatta = false;
            string esito = "";
            try { fatta = attrezzi.EseguiRisoluzione(cura); esito = attrezzi.UltimoEsitoRiparazione ?? ""; }
            catch (Exception ex) { esito = ex.Message; }
            Dispatcher.BeginInvoke(new Action(() => Toast.Show(
                fatta ? Loc.T("Fatto", "Done") : Loc.T("Non è andata", "It didn't work"),
                esito, fatta ? ToastKind.Success : ToastKind.Error)));
        });
    }

    /// <summary>L'assistente aperto con la domanda dell'avviso già posta.</summary>
    private void ApriAssistenteCon(string? domanda)
    {
        if (!string.IsNullOrWhiteSpace(domanda)) AssistenteViewModel.DepositaDomanda(domanda);
        MostraLaFinestra();
        Services.GetRequiredService<INavigationService>().Navigate(typeof(AssistentePage));
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(AssistentePage.PoniLaDomandaSeGiaAperta));
    }

    // =====================================================================================
    // L'icona accanto all'orologio e il suo pannello
    // =====================================================================================

    private void MettiIlVassoio()
    {
        string? exe = EseguibileCorrente.Reale;
        _vassoio = new System.Windows.Forms.NotifyIcon
        {
            Icon = (string.IsNullOrEmpty(exe) ? null : System.Drawing.Icon.ExtractAssociatedIcon(exe))
                   ?? System.Drawing.SystemIcons.Application,
            Text = "BraleTra",
            Visible = true,
        };
        _vassoio.MouseClick += (_, ev) =>
        {
            if (ev.Button != System.Windows.Forms.MouseButtons.Left && ev.Button != System.Windows.Forms.MouseButtons.Right) return;
            var punto = System.Windows.Forms.Control.MousePosition;
            Dispatcher.BeginInvoke(new Action(() => new PannelloVassoio(AzioniDelVassoio()).ApriVicinoA(punto)));
        };
        _vassoio.MouseDoubleClick += (_, _) => Dispatcher.BeginInvoke(new Action(MostraLaFinestra));
    }

    private PannelloVassoio.Azioni AzioniDelVassoio()
    {
        var nav = Services.GetRequiredService<INavigationService>();
        void Vai(Type pagina) { MostraLaFinestra(); nav.Navigate(pagina); }
        DashboardViewModel Stato() => Services.GetRequiredService<DashboardViewModel>();
        return new PannelloVassoio.Azioni
        {
            ApriApp = MostraLaFinestra,
            ApriStato = () => Vai(typeof(DashboardPage)),
            AvviaPercorso = () => { Vai(typeof(DashboardPage)); Stato().AvviaIlPercorso(); },
            Controlla = () => { Vai(typeof(DashboardPage)); Stato().OptimizeCommand.Execute(null); },
            EseguiBackup = () => Task.Run(() =>
            {
                try
                {
                    var backup = Services.GetRequiredService<BackupService>();
                    bool ok = backup.RunFileBackupNow(backup.Load(), null, null, null, "vassoio");
                    Toast.ShowConPagina(ok ? Loc.T("Backup completato", "Backup completed") : Loc.T("Backup non riuscito", "Backup failed"),
                        backup.FraseDellEsito(ok), ok ? ToastKind.Success : ToastKind.Error, Loc.T("Apri Backup e ripristino", "Open Backup and restore"), typeof(BackupPage));
                }
                catch (Exception ex) { Log.Warn("backup", "backup dal vassoio non eseguito: " + ex.Message); }
            }),
            LiberaSpazio = () => Vai(typeof(PuliziaPage)),
            TestoInizia = () => Stato().PulsanteInizia,
            Backup = () => Services.GetRequiredService<BackupService>().Stato(),
            AvvioAcceso = Autostart.IsEnabled,
            CambiaAvvio = acceso => Task.Run(() => Autostart.Set(acceso)),
            Esci = Shutdown,
        };
    }
}
