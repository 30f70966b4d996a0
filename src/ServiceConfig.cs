/*
 * Builds the application's dependency-injection container. Build registers services, the "Dottore"
 * troubleshooters and view models, mostly as singletons, and wires many of them together through
 * factory lambdas that pull shared instances such as RegistroCure and CuraServizi from the
 * provider. Factories run lazily, the first time their type is resolved, so the order of the Add
 * calls does not set the order of creation; what matters is that every type a factory asks for is
 * registered somewhere in Build. Some factories also assign static members of other classes as a
 * side effect, so those statics are set only once the owning singleton has been resolved. After
 * registration, Build records every type registered with singleton lifetime so DiTuttaLaSessione
 * can answer later whether a type lives for the whole session.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra;

/// <summary>
/// Waiter: who prepares the tools before you cook. Here we prepare the team of collaborators.
/// </summary>
internal static class ServiceConfig
{
    /// <summary>
    /// Dice se il tipo è registrato come singleton, cioè se per tutta la sessione
    /// ne esiste un solo esemplare (i servizi) e non uno per pagina.
    /// </summary>
    public static bool DiTuttaLaSessione(Type? tipo) =>
        tipo != null && _diTuttaLaSessione.Contains(tipo);

    /// <summary>
    /// Replaced as a whole at the end of Build rather than filled in place. Until Build has run it
    /// is empty, so DiTuttaLaSessione returns false for every type; a later call to Build replaces
    /// it with that call's registrations.
    /// </summary>
    private static System.Collections.Generic.HashSet<Type> _diTuttaLaSessione = new();

    /// <summary>
    /// Each call creates a fresh ServiceCollection and provider, so two calls give two independent
    /// sets of singletons. The static members assigned inside factories keep whichever instance was
    /// created last.
    /// </summary>
    public static IServiceProvider Build()
    {
        // Nothing is constructed while registering: the lambdas below only run when a type is
        // first requested from the finished provider.
        var services = new ServiceCollection();

        // Servizi condivisi da più funzioni
        services.AddSingleton<BraleTra.Services.AdvancedToolsService>();
        services.AddSingleton<BraleTra.Services.AppCleanupService>();
        // L'Avvisatore vede in un solo punto avvisi, cure, ore e batteria: gli servono
        // il Backup, il DiarioService, la storia della salute, lo storico SMART, le
        // periferiche e i crash.
        services.AddSingleton(sp =>
        {
            // Built by hand so the delegate properties can be set. The six constructor services
            // are resolved when AvvisiService itself is first resolved. The delegates resolve
            // CatalogoRisoluzioni, ControlliProfonditaService and MeccanicoService only when
            // invoked, so creating AvvisiService does not create the catalogue and its doctors.
            // NotificatoDopoIlRiavvio uses ?. on Registro, so it does nothing while the catalogue
            // has no registry.
            return new BraleTra.Services.AvvisiService(
                sp.GetRequiredService<BraleTra.Services.BackupService>(),
                sp.GetRequiredService<BraleTra.Services.DiarioService>(),
                sp.GetRequiredService<BraleTra.Services.HealthHistoryService>(),
                sp.GetRequiredService<BraleTra.Services.SmartHistoryService>(),
                sp.GetRequiredService<BraleTra.Services.PerifericheService>(),
                sp.GetRequiredService<BraleTra.Services.CrashService>())
            {
                // Il curatore degli avvisi legge lì il verdetto, non lo ricalcola da sé.
                LettoreLentezza = () => sp.GetRequiredService<BraleTra.Services.Risoluzioni.CatalogoRisoluzioni>()
                    .DottoreLentezza.Rileva().Verdetto(),
                // Il primo avvio del giorno segna la fotografia di confronto, così il
                // Diario guadagna la traccia "oggi" senza che l'utente faccia nulla.
                FotografiaDelGiorno = () => sp.GetRequiredService<BraleTra.Services.ControlliProfonditaService>()
                    .RegistraOggiSeServe(() =>
                        sp.GetRequiredService<BraleTra.Services.MeccanicoService>()
                            .RegistraDiarioOggi()),
                // Dopo il riavvio, il cruscotto ripassa le cure in attesa
                // e dice quali hanno davvero funzionato.
                EsitiDopoIlRiavvio = () =>
                {
                    // Looked up again on every call. Because it is a singleton, this is the same
                    // catalogue each time, so Giro and its callback see one registry.
                    var catalogo = sp.GetRequiredService<BraleTra.Services.Risoluzioni.CatalogoRisoluzioni>();
                    // The second argument is a lambda, so LeggiDavvero runs only if and when Giro
                    // invokes it, not before Giro is entered.
                    return BraleTra.Services.Risoluzioni.DopoIlRiavvio.Giro(
                        catalogo.Registro,
                        () => BraleTra.Services.Risoluzioni.DopoIlRiavvio.LeggiDavvero(
                            catalogo.DiagnosiDopoLaCura,
                            catalogo.EsitoDelLavoroAlRiavvio));
                },
                NotificatoDopoIlRiavvio = (id) =>
                    sp.GetRequiredService<BraleTra.Services.Risoluzioni.CatalogoRisoluzioni>()
                        .Registro?.SegnaNotificatoDopoIlRiavvio(id)
            };
        });
        // Registered after AvvisiService, which already asks for it. That is fine because
        // GetRequiredService runs at resolution time, when the whole collection has been built.
        services.AddSingleton<BraleTra.Services.BackupService>();
        services.AddSingleton<BraleTra.Services.BrowserCleanupService>();
        // La zona di sicurezza porta in pulizia lo stesso paracadute del registro delle cure.
        services.AddSingleton(sp => new BraleTra.Services.CleanupService
        {
            Zona = BraleTra.Services.ZonaDiSicurezza.DiSerie(
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>())
        });
        // CleanupService, registered just above, gets its Zona from ZonaDiSicurezza.DiSerie using
        // the same RegistroCure singleton. The CuraServizi factory later links that zone to undo.
        services.AddSingleton<BraleTra.Services.ConsumiService>();
        services.AddSingleton<BraleTra.Services.TemperaturaService>();
        services.AddSingleton<BraleTra.Services.CrashService>();
        services.AddSingleton<BraleTra.Services.AttivazioneService>();
        services.AddSingleton<BraleTra.Services.PerifericheService>();
        services.AddSingleton<BraleTra.Services.DriverDispositiviService>();
        services.AddSingleton<BraleTra.Services.SegnaliSospettiService>();
        services.AddSingleton<BraleTra.Services.SpazioService>();
        services.AddSingleton<BraleTra.Services.DashboardCacheService>();
        services.AddSingleton<BraleTra.Services.DiagnosticService>();
        // Il diario: ogni lavoro finito finisce scritto qui.
        services.AddSingleton<BraleTra.Services.DiarioService>();
        services.AddSingleton<BraleTra.Services.Traguardi.TraguardiService>();
        // The explicit generic argument registers the factory under RaccoltaTraguardi itself. Its
        // three collaborators are the same singletons used elsewhere, so progress, diary and
        // backup state are shared.
        services.AddSingleton<BraleTra.Services.Traguardi.RaccoltaTraguardi>(sp =>
            new BraleTra.Services.Traguardi.RaccoltaTraguardi(
                sp.GetRequiredService<BraleTra.Services.Traguardi.TraguardiService>(),
                sp.GetRequiredService<BraleTra.Services.DiarioService>(),
                sp.GetRequiredService<BraleTra.Services.BackupService>()));
        services.AddSingleton<BraleTra.Services.HealthHistoryService>();
        // Lo storico SMART: una snapshot per verifica, così Previsione e Diario
        // possono dire SE di peggio compare e QUANDO.
        services.AddSingleton<BraleTra.Services.SmartHistoryService>();
        // Salute della batteria (solo portatili).
        services.AddSingleton<BraleTra.Services.BatteryWearService>();
        // Used by the battery doctor through MondoBatteriaVero. BatteryWearService above is a
        // separate registration.
        services.AddSingleton<BraleTra.Services.BatteriaService>();
        services.AddSingleton<BraleTra.Services.ServiziWindowsService>();
        services.AddSingleton<BraleTra.Services.ControlliProfonditaService>();
        services.AddSingleton<BraleTra.Services.EventLogService>();
        services.AddSingleton<BraleTra.Services.StatoErroriService>();
        services.AddSingleton<BraleTra.Services.HardwareInfoService>();
        services.AddSingleton<BraleTra.Services.HardwareMonitorService>();
        services.AddSingleton<BraleTra.Services.HealthScoreService>();
        services.AddSingleton<BraleTra.Services.HtmlToPdfService>();
        // Il Meccanico lavora sullo STESSO elenco di lavori delle pagine:
        // il catalogo delle cure e il loro registro.
        services.AddSingleton<BraleTra.Cervello.IAttrezzi>(sp =>
        {
            // ActivatorUtilities fills the AttrezziVeri constructor from the provider even though
            // AttrezziVeri itself is not registered; only IAttrezzi is, so asking for AttrezziVeri
            // directly would fail. Catalogo and Registro are assigned after construction, so
            // constructor code in AttrezziVeri still sees them unset.
            var attrezzi = ActivatorUtilities.CreateInstance<BraleTra.Cervello.AttrezziVeri>(sp);
            attrezzi.Catalogo = sp.GetRequiredService<BraleTra.Services.Risoluzioni.CatalogoRisoluzioni>();
            attrezzi.Registro = sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>();
            return attrezzi;
        });
        // Dove il Meccanico legge e scrive: i suoi appunti e il registro delle azioni.
        services.AddSingleton<BraleTra.Cervello.IArchivioProfilo, BraleTra.Cervello.ArchivioProfiloFile>();
        // Both are registered by interface. Code that asks for the file classes themselves will
        // not find them.
        services.AddSingleton<BraleTra.Cervello.IRegistroAzioni, BraleTra.Cervello.RegistroAzioniFile>();
        // L'assistente: un solo motore e una sola conversazione, per la pagina e per la barra.
        services.AddSingleton<BraleTra.Cervello.MotoreCervello>();
        // One instance per session, so DiTuttaLaSessione(typeof(AssistenteViewModel)) is true,
        // unlike most page view models, which are transient.
        services.AddSingleton<AssistenteViewModel>();
        // Il backup di ogni cura: una classe di mezzo tra il Meccanico e il ripristino.
        services.AddSingleton<BraleTra.Services.IAttivatoreBackup, BraleTra.Services.AttivatoreBackup>();
        // Registered under the interface, so the set used by DiTuttaLaSessione holds
        // INavigationService, not NavigationService. The same holds for IShellService below.
        services.AddSingleton<BraleTra.Services.INavigationService, BraleTra.Services.NavigationService>();
        services.AddSingleton<BraleTra.Services.IShellService, BraleTra.Services.ShellService>();
        services.AddSingleton<BraleTra.Services.OptimizationService>();
        // Storico delle modifiche delle ottimizzazioni, per poter tornare indietro.
        services.AddSingleton<BraleTra.Services.OptimizeHistoryService>();
        services.AddSingleton<BraleTra.Services.PowerTuningService>();
        services.AddSingleton<BraleTra.Services.ProcessService>();
        services.AddSingleton<BraleTra.Services.RepairService>();
        // This singleton is what CuraServizi receives. Several doctors below build their own
        // ServiziDiWindowsVeri with new, and those instances are separate from this one.
        services.AddSingleton<BraleTra.Services.Risoluzioni.IServiziDiWindows, BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri>();

        // Il registro di ciò che le cure hanno toccato.
        services.AddSingleton<BraleTra.Services.Risoluzioni.RegistroCure>();
        // Takes the shared RegistroCure. Its undo link is attached only inside the CuraServizi
        // factory, when CuraServizi is first resolved.
        services.AddSingleton(sp =>
            new BraleTra.Services.VociRimaste(
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));
        // "Annulla" ridà davvero la voce: le cure salvano l'esito e lo custodiscono.
        services.AddSingleton(sp =>
        {
            // Resolving CuraServizi does more than construct it. In order, it links undo to
            // VociRimaste, creates the residue quarantine and publishes it on
            // UninstallerService.Quarantena, forces CleanupService into existence and links its
            // zone, and sets EnergiaComeEra.Attivo. Until something resolves CuraServizi, for
            // example any doctor below that takes it, those statics hold whatever value they had
            // before.
            var f = new BraleTra.Services.Risoluzioni.CuraServizi(
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.IServiziDiWindows>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>());
            // f is fully constructed here, so it can be handed out before the factory returns it
            // to the container.
            sp.GetRequiredService<BraleTra.Services.VociRimaste>().CollegaAnnulla(f);
            // I residui post-disinstallazione vanno in quarantena
            // (riga reversibile in registro), mai giù di secco.
            var quarantena = BraleTra.Services.Risoluzioni.QuarantenaResidui.DiSerie(
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>());
            // This quarantine is not registered in the container. Other code reaches it only
            // through the static UninstallerService.Quarantena.
            quarantena.CollegaAnnulla(f);
            BraleTra.Services.UninstallerService.Quarantena = quarantena;
            // La zona di sicurezza: i file in attesa di eliminazione definitiva vanno
            // in quarantena reversibile.
            sp.GetRequiredService<BraleTra.Services.CleanupService>().Zona?.CollegaAnnulla(f);
            // Energia come era: ciò che si cambia nelle impostazioni di energia si può ripristinare.
            BraleTra.Services.EnergiaComeEra.Attivo = new BraleTra.Services.EnergiaComeEra(
                new BraleTra.Services.MondoEnergiaVero(
                    sp.GetRequiredService<BraleTra.Services.PowerTuningService>()),
                f,
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>());
            // Returned once per provider: because of singleton lifetime, the linking and static
            // assignments above run only on first resolution.
            return f;
        });
        // Needed by MondoAppVero inside the DottoreApp factory.
        services.AddSingleton<BraleTra.Services.Risoluzioni.IntegritaWindows>();
        // Gets its own ServiziDiWindowsVeri and the shared RegistroCure. It takes no CuraServizi,
        // so resolving it does not trigger the CuraServizi side effects.
        services.AddSingleton(sp => new BraleTra.Services.Risoluzioni.DottoreWindowsUpdate(
            new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri(),
            sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));
        // Like the Windows Update doctor, it combines a new Windows-services object with a
        // Mondo...Vero for the network and the shared registry.
        services.AddSingleton(sp => new BraleTra.Services.Risoluzioni.DottoreRete(
            new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri(),
            new BraleTra.Services.Risoluzioni.MondoReteVero(),
            sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // Most doctors follow this shape: an unregistered Mondo...Vero made inside the factory,
        // plus the CuraServizi and RegistroCure singletons. Resolving any doctor of this shape
        // therefore creates CuraServizi and runs its wiring.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreAudio>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreAudio(
                new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri(),
                new BraleTra.Services.Risoluzioni.MondoAudioVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // Same shape as the audio doctor, with its own Windows-services instance and Mondo object.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreStampa>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreStampa(
                new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri(),
                new BraleTra.Services.Risoluzioni.MondoStampaVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // Takes no Windows-services object, only its Mondo, CuraServizi and the registry.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreUsb>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreUsb(
                new BraleTra.Services.Risoluzioni.MondoUsbVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreBluetooth>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreBluetooth(
                new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri(),
                new BraleTra.Services.Risoluzioni.MondoBluetoothVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // Same three-argument shape as the USB doctor.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreVideo>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreVideo(
                new BraleTra.Services.Risoluzioni.MondoVideoVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // MondoTemperaturaVero combines four shared services. SmartReadService and ProcessService
        // are registered further down, which works because resolution is lazy. This doctor
        // receives RegistroCure but not CuraServizi.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreTemperatura>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreTemperatura(
                new BraleTra.Services.Risoluzioni.MondoTemperaturaVero(
                    sp.GetRequiredService<BraleTra.Services.TemperaturaService>(),
                    sp.GetRequiredService<BraleTra.Services.SmartReadService>(),
                    sp.GetRequiredService<BraleTra.Services.ConsumiService>(),
                    sp.GetRequiredService<BraleTra.Services.ProcessService>()),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // Gets neither CuraServizi nor the registry. Its only link to the rest is
        // IntegritaWindows, passed through MondoAppVero.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreApp>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreApp(
                new BraleTra.Services.Risoluzioni.MondoAppVero(
                    sp.GetRequiredService<BraleTra.Services.Risoluzioni.IntegritaWindows>())));

        // Built from its Mondo alone, with no shared services.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreSchermataBlu>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreSchermataBlu(new BraleTra.Services.Risoluzioni.MondoSchermataBluVero()));

        // Takes CuraServizi and the registry but no Windows-services object.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreEsplora>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreEsplora(
                new BraleTra.Services.Risoluzioni.MondoEsploraVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // Same four-argument shape as the audio, store and time doctors.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreRicerca>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreRicerca(
                new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri(),
                new BraleTra.Services.Risoluzioni.MondoRicercaVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreStore>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreStore(
                new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri(),
                new BraleTra.Services.Risoluzioni.MondoStoreVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreOra>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreOra(
                new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri(),
                new BraleTra.Services.Risoluzioni.MondoOraVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // The MondoAvvioLentoVero made here is its own instance. The slowness doctor below builds
        // a second one from the same three services.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreAvvioLento>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreAvvioLento(
                new BraleTra.Services.Risoluzioni.MondoAvvioLentoVero(
                    sp.GetRequiredService<BraleTra.Services.StartupService>(),
                    sp.GetRequiredService<BraleTra.Services.DiarioService>(),
                    sp.GetRequiredService<BraleTra.Services.EventLogService>()),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreSospensione>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreSospensione(
                new BraleTra.Services.Risoluzioni.MondoSospensioneVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // Built from its Mondo alone; the hidden-space and connection doctors below follow the
        // same pattern.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreProfilo>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreProfilo(new BraleTra.Services.Risoluzioni.MondoProfiloVero()));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreSpazioNascosto>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreSpazioNascosto(new BraleTra.Services.Risoluzioni.MondoSpazioNascostoVero()));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreMicrofonoWebcam>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreMicrofonoWebcam(
                new BraleTra.Services.Risoluzioni.MondoMicrofonoWebcamVero(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // No shared services are involved, so resolving it has no effect on other singletons.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreConnessione>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreConnessione(new BraleTra.Services.Risoluzioni.MondoConnessioneVero()));

        // MondoProcessoVero gets its own ServiziDiWindowsVeri alongside the shared consumption and
        // process services.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreProcesso>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreProcesso(
                new BraleTra.Services.Risoluzioni.MondoProcessoVero(
                    sp.GetRequiredService<BraleTra.Services.ConsumiService>(),
                    sp.GetRequiredService<BraleTra.Services.ProcessService>(),
                    new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri()),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>()));

        // The only doctor that reaches BatteriaService, through MondoBatteriaVero.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreBatteria>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreBatteria(new BraleTra.Services.Risoluzioni.MondoBatteriaVero(
                sp.GetRequiredService<BraleTra.Services.BatteriaService>())));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreSchermi>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreSchermi(new BraleTra.Services.Risoluzioni.MondoSchermiVero()));

        // Reads SMART data through the same SmartReadService and SmartHistoryService singletons
        // that AvvisiService and the temperature doctor use.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreDisco>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreDisco(new BraleTra.Services.Risoluzioni.MondoDiscoVero(
                sp.GetRequiredService<BraleTra.Services.SmartReadService>(),
                sp.GetRequiredService<BraleTra.Services.SmartHistoryService>())));

        // The Windows-services object it sees is a new ServiziDiWindowsVeri wrapped in
        // MondoServiziVero, not the IServiziDiWindows singleton.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreServizi>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreServizi(
                new BraleTra.Services.Risoluzioni.MondoServiziVero(new BraleTra.Services.Risoluzioni.ServiziDiWindowsVeri())));

        // Passes null for registro by name, so this doctor is built without a RegistroCure. The
        // Windows Update source comes through the Wu initializer, which runs after the constructor
        // has finished.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreDriver>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreDriver(
                new BraleTra.Services.Risoluzioni.MondoDriverVero(
                    sp.GetRequiredService<BraleTra.Services.PerifericheService>(),
                    sp.GetRequiredService<BraleTra.Services.DriverDispositiviService>()),
                new BraleTra.Services.Risoluzioni.MondoDriverPrecedenteVero(), registro: null)
            { Wu = new BraleTra.Services.Risoluzioni.MondoDriverWuVero() });

        // MondoMemoriaVero takes DiarioService and TuningService. TuningService is registered
        // further down, which resolution order allows.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreMemoria>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreMemoria(
                new BraleTra.Services.Risoluzioni.MondoMemoriaVero(
                    sp.GetRequiredService<BraleTra.Services.DiarioService>(),
                    sp.GetRequiredService<BraleTra.Services.TuningService>())));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreWifi>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreWifi(
                new BraleTra.Services.Risoluzioni.MondoWifiVero()));

        // Reads the same SegnaliSospettiService singleton that other parts of the app use.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreAvvioSospetto>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreAvvioSospetto(
                new BraleTra.Services.Risoluzioni.MondoAvvioSospettoVero(
                    sp.GetRequiredService<BraleTra.Services.SegnaliSospettiService>())));

        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreCertificati>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreCertificati(
                new BraleTra.Services.Risoluzioni.MondoCertificatiVero()));

        // ChiediCartella lets the doctor ask the user for a folder. Dispatcher.Invoke runs the
        // dialog on the UI thread and blocks the calling thread until it closes. When
        // Application.Current is null, ?. skips the call and the result is null.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreSicurezzaWindows>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreSicurezzaWindows(
                new BraleTra.Services.Risoluzioni.MondoSicurezzaWindowsVero())
            {
                // La cartella si chiede con la finestra WPF, sul thread dell'interfaccia.
                ChiediCartella = () => System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Loc.T is given the Italian text first and the English text second.
                    var d = new Microsoft.Win32.OpenFolderDialog { Title = BraleTra.Helpers.Loc.T("Dove salvare la chiave di ripristino (meglio una chiavetta)", "Where to save the recovery key (a USB drive is best)") };
                    // ShowDialog returns bool?, so only an explicit true yields the chosen folder;
                    // cancelling (false) or null both yield null.
                    return d.ShowDialog() == true ? d.FolderName : null;
                })
            });

        // MondoLentezzaVero wraps a fresh MondoAvvioLentoVero plus DiarioService and
        // EventLogService. Storico is set in the initializer, so it is in place only after the
        // constructor has finished.
        services.AddSingleton<BraleTra.Services.Risoluzioni.DottoreLentezza>(sp =>
            new BraleTra.Services.Risoluzioni.DottoreLentezza(
                new BraleTra.Services.Risoluzioni.MondoLentezzaVero(
                    new BraleTra.Services.Risoluzioni.MondoAvvioLentoVero(
                        sp.GetRequiredService<BraleTra.Services.StartupService>(),
                        sp.GetRequiredService<BraleTra.Services.DiarioService>(),
                        sp.GetRequiredService<BraleTra.Services.EventLogService>()),
                    sp.GetRequiredService<BraleTra.Services.DiarioService>(),
                    sp.GetRequiredService<BraleTra.Services.EventLogService>()),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.CuraServizi>(),
                sp.GetRequiredService<BraleTra.Services.Risoluzioni.RegistroCure>())
            {
                // DiSerie supplies the default history source, without going through the
                // container.
                Storico = BraleTra.Services.Risoluzioni.StoricoLentoAdesso.DiSerie()
            });

        // Il catalogo delle cure e il motore che le esegue.
        services.AddSingleton<BraleTra.Services.Risoluzioni.CatalogoRisoluzioni>();
        // Registered after all the doctors. Since nothing resolves until asked, the catalogue and
        // engine can depend on any of them.
        services.AddSingleton<BraleTra.Services.Risoluzioni.MotoreRisoluzioni>();

        // Il Ponte del Telefono: il TelefonoViewModel lo prende già pronto.
        services.AddSingleton(sp => new BraleTra.Services.Telefono.PonteTelefono(
            new BraleTra.Services.Telefono.ArchivioTelefono(
                BraleTra.Services.Telefono.ArchivioTelefono.FileDiSerie()),
            new BraleTra.Services.Telefono.PonteHttpVero(),
            // Le azioni usano gli stessi servizi dei pulsanti dell'app.
            new BraleTra.Services.Telefono.AzioniDelPcVere(
                () => sp.GetRequiredService<BraleTra.Services.Risoluzioni.CatalogoRisoluzioni>(),
                () => sp.GetRequiredService<BraleTra.Services.BackupService>(),
                () => sp.GetRequiredService<BraleTra.Services.CleanupService>(),
                () => sp.GetRequiredService<BraleTra.Services.RestorePointService>(),
                () => sp.GetRequiredService<BraleTra.ViewModels.DiagnosticViewModel>()),
            // Lo stato è una FOTOGRAFIA dei servizi già in esercizio.
            new BraleTra.Services.Telefono.StatoDelPcVero(
                () => sp.GetRequiredService<BraleTra.Services.BackupService>(),
                () => sp.GetRequiredService<BraleTra.ViewModels.DiagnosticViewModel>(),
                () => sp.GetRequiredService<BraleTra.Services.Risoluzioni.CatalogoRisoluzioni>(),
                () => sp.GetRequiredService<BraleTra.Services.MeccanicoService>()),
            new BraleTra.Services.Telefono.IdentitaPerPonteVera()));
        // The PonteTelefono registered just above receives its PC actions and state as Func
        // delegates. Catalogue, backup, cleanup, restore points, DiagnosticViewModel and
        // MeccanicoService are therefore resolved only when the bridge calls them, and, all being
        // singletons, they are the same instances the app's pages use.
        services.AddSingleton<BraleTra.Services.Telefono.ServizioTelefono>();
        // Registered with no factory, so its constructor arguments come straight from the
        // provider.
        services.AddSingleton<BraleTra.Services.Risoluzioni.RiparazioneDiEmergenza>();

        services.AddSingleton<BraleTra.Services.ReportService>();
        services.AddSingleton<BraleTra.Services.RestorePointService>();
        services.AddSingleton<BraleTra.Services.RiepilogoFamigliaService>();
        services.AddSingleton<BraleTra.Services.ScansioneRapidaService>();
        services.AddSingleton<BraleTra.Services.ControlloSistemaService>();
        services.AddSingleton<BraleTra.Services.SpaceAnalyzerService>();
        services.AddSingleton<BraleTra.Services.BigFilesService>();
        services.AddSingleton<BraleTra.Services.StartupService>();
        services.AddSingleton<BraleTra.Services.SystemInfoService>();
        services.AddSingleton<BraleTra.Services.ThemeService>();
        services.AddSingleton<BraleTra.Services.AccessibilitaService>();
        // Registered by interface, like the telemetry service below; DiTuttaLaSessione sees the
        // interface types.
        services.AddSingleton<BraleTra.Services.IReviewService, BraleTra.Services.ReviewService>();
        services.AddSingleton<BraleTra.Services.ITelemetryService, BraleTra.Services.TelemetryService>();
        services.AddSingleton<BraleTra.Services.EventiTelemetria>();
        services.AddSingleton<BraleTra.Services.StoricoChat>();
        services.AddSingleton<BraleTra.Services.TuningService>();
        services.AddSingleton<BraleTra.Services.UninstallerService>();
        services.AddSingleton<BraleTra.Services.UpdateService>();

        // Pagine + ViewModel
        foreach (var descrizione in BraleTra.Modules.ModuleCatalog.All)
        {
            // The module catalogue decides the page view models. The Dashboard is kept as a
            // singleton, every other non-null type is transient, and a null ViewModelType
            // registers no view model but still lets the module add its own services.
            if (descrizione.ViewModelType == typeof(DashboardViewModel))
            {
                // La Dashboard resta una sola per tutta la sessione.
                services.AddSingleton(descrizione.ViewModelType);
            }
            else if (descrizione.ViewModelType != null)
            {
                services.AddTransient(descrizione.ViewModelType);
            }
            // Runs after the view model's registration. With
            // Microsoft.Extensions.DependencyInjection, a later registration of the same type wins
            // when a single instance is resolved, so a module can override what was added above.
            descrizione.RegisterServices?.Invoke(services);
        }
        // Added after the module loop. If a module also registers TuningViewModel, this transient
        // registration is the later one and the one resolved.
        services.AddTransient<TuningViewModel>();
        // Singleton, so the advanced-tools page keeps its state between visits.
        services.AddSingleton<AdvancedToolsViewModel>();

        // Modalità di gioco
        services.AddSingleton<BraleTra.Services.GamingModeService>();
        // Like GamingModeService, lives for the whole session.
        services.AddSingleton<BraleTra.Services.AutomationService>();

        // Transient: each resolution gives a new view model with empty state.
        services.AddTransient<BraleTra.ViewModels.PuliziaViewModel>();
        services.AddTransient<BraleTra.ViewModels.SpaceAnalyzerViewModel>();

        // Registered by interface so IstantaneeHyperV, resolved from the container, can receive
        // it.
        services.AddSingleton<BraleTra.Services.IMondoHyperV, BraleTra.Services.MondoHyperVVero>();
        services.AddSingleton<BraleTra.Services.IstantaneeHyperV>();
        services.AddSingleton<BraleTra.Services.GrandiNeiTemporanei>();

        // Singletons among view models keep their state across navigation; DiTuttaLaSessione
        // reports them as session-wide.
        services.AddSingleton<BraleTra.ViewModels.CosaCresceViewModel>();
        services.AddSingleton<BraleTra.ViewModels.RecuperoFileViewModel>();
        services.AddTransient<BraleTra.ViewModels.BigFilesViewModel>();
        services.AddTransient<BraleTra.ViewModels.TutteLeFunzioniViewModel>();
        services.AddTransient<BraleTra.ViewModels.SpeedUpViewModel>();
        services.AddTransient<BraleTra.ViewModels.GamingViewModel>();
        services.AddTransient<BraleTra.ViewModels.StartupViewModel>();
        services.AddTransient<BraleTra.ViewModels.ProcessesViewModel>();
        services.AddTransient<BraleTra.ViewModels.HealthTrendViewModel>();
        services.AddTransient<BraleTra.ViewModels.CosaECambiatoViewModel>();
        // The same instance that AvvisiService's FotografiaDelGiorno and the phone state reach.
        services.AddSingleton<BraleTra.Services.MeccanicoService>();
        services.AddTransient<BraleTra.ViewModels.RestorePointViewModel>();
        services.AddTransient<BraleTra.ViewModels.PrevisioneViewModel>();
        services.AddTransient<BraleTra.ViewModels.BackupViewModel>();
        services.AddTransient<BraleTra.ViewModels.HardwareInfoViewModel>();
        services.AddTransient<BraleTra.ViewModels.EventLogViewModel>();
        // Singleton, so the phone bridge and the diagnostic page share one diagnostic state.
        services.AddSingleton<BraleTra.ViewModels.DiagnosticViewModel>();
        services.AddSingleton<BraleTra.ViewModels.TelefonoViewModel>();
        // Registered late but used by the temperature and disk doctors; lazy resolution makes this
        // order work.
        services.AddSingleton<BraleTra.Services.SmartReadService>();
        services.AddSingleton<BraleTra.Services.FailurePredictionService>();
        services.AddTransient<BraleTra.ViewModels.ReviewViewModel>();

        // Si annotano i tipi registrati come singleton: durano tutta la sessione.
        _diTuttaLaSessione = new System.Collections.Generic.HashSet<Type>(
            services.Where(d => d.Lifetime == ServiceLifetime.Singleton).Select(d => d.ServiceType));

        // ValidateOnBuild is false, so missing dependencies are not checked here and surface only
        // when a type is first resolved, as an exception from GetRequiredService. ValidateScopes
        // makes the root provider refuse scoped services. The set used by DiTuttaLaSessione is
        // filled just before this call from each descriptor's ServiceType. For example,
        // AddSingleton<IShellService, ShellService> records IShellService, so
        // DiTuttaLaSessione(typeof(ShellService)) is false.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = false, ValidateScopes = true });
    }
}
