/*
 * Gathers every diagnosing "doctor" and fixing "cure" component into one place, builds the fixed
 * table of resolutions from them once, and hands resolutions out by key. The overloaded
 * constructors all funnel into the full one, which replaces each missing component with a default
 * bound to the shared CuraServizi and its RegistroCure. It then wraps each resolution from
 * Costruisci so that a successful fix needing a restart is marked in that register. Trova looks in
 * the fixed table first and builds two-part keys on demand, each family with its own caching rule.
 * After a restart, DiagnosiDopoLaCura and EsitoDelLavoroAlRiavvio route a key or id back to the
 * component able to check it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BraleTra.Services.Audio;
using BraleTra.Services.AvvioLento;
using BraleTra.Services.Batteria;
using BraleTra.Services.Certificati;
using BraleTra.Services.Connessione;
using BraleTra.Services.Diagnostica;
using BraleTra.Services.Disco;
using BraleTra.Services.Driver;
using BraleTra.Services.Processi;
using BraleTra.Services.SchermataBlu;
using BraleTra.Services.SicurezzaWindows;
using BraleTra.Services.Wifi;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il catalogo dei gesti di cura: per ogni problema che BraleTra sa riconoscere, il gesto che
/// il computer esegue e come ne nasce il gesto inverso per annullarlo.
/// </summary>
public sealed partial class CatalogoRisoluzioni
{
    /// <summary>
    /// The EFI repair, antivirus, performance report, fonts, Windows cures and startup repair are
    /// always created inside the constructor and cannot be passed in. Outlook and OneDrive can
    /// arrive as optional arguments, and a default is built only when the argument is null.
    /// </summary>
    private readonly RiparazioneEfi _riparazioneEfi;
    private readonly DottoreOutlook _dottoreOutlook;
    private readonly DottoreOneDrive _dottoreOneDrive;
    private readonly DottoreAntivirus _dottoreAntivirus;
    private readonly DottoreRapportoPrestazioni _dottorePrestazioni;
    private readonly DottoreCaratteri _dottoreCaratteri;
    private readonly CureDiWindows _cureDiWindows;
    private readonly RiparazioneAvvio _avvioWindows;

    /// <summary>
    /// Both are stored exactly as received, with no null check, and nothing else in this part reads
    /// them.
    /// </summary>
    private readonly DiagnosticService _diagnostica;
    private readonly RepairService _riparazioni;
    /// <summary>
    /// This is shared by almost every component built below, and its Registro is the single
    /// register of cures. It must not be null, because the constructor dereferences it directly,
    /// for example at CollegaRegistro(_servizi.Registro).
    /// </summary>
    private readonly CuraServizi _servizi;
    /// <summary>
    /// This is handed to the default MondoAppVero, so the app doctor and the catalog work on the
    /// same integrity object.
    /// </summary>
    private readonly IntegritaWindows _integrita;
    private readonly DottoreWindowsUpdate _dottoreWu;
    private readonly DottoreRete _dottoreRete;
    private readonly DottoreAudio _dottoreAudio;
    private readonly DottoreStampa _dottoreStampa;
    private readonly DottoreUsb _dottoreUsb;
    private readonly DottoreBluetooth _dottoreBluetooth;
    private readonly DottoreEsplora _dottoreEsplora;
    private readonly DottoreRicerca _dottoreRicerca;
    private readonly DottoreStore _dottoreStore;
    private readonly DottoreOra _dottoreOra;
    private readonly DottoreAvvioLento _dottoreAvvioLento;
    private readonly DottoreLentezza _dottoreLentezza;
    private readonly DottoreDisco _dottoreDisco;
    private readonly DottoreServizi _dottoreServizi;
    private readonly DottoreDriver _dottoreDriver;
    private readonly DottoreMemoria _dottoreMemoria;
    private readonly DottoreWifi _dottoreWifi;
    private readonly DottoreReteLenta _dottoreReteLenta;
    private readonly DottoreAvvioSospetto _dottoreAvvioSospetto;
    private readonly DottoreCertificati _dottoreCertificati;
    private readonly DottoreSicurezzaWindows _dottoreSicurezzaWindows;
    private readonly CuraFirewall _firewall;
    private readonly CuraReteCasa _reteCasa;
    private readonly CuraAccessoRemoto _accessoRemoto;
    private readonly CuraSmb1 _smb1;
    private readonly CuraPasswordInChiaro _passwordInChiaro;
    private readonly CuraBrowserImposto _browserImposto;
    private readonly CuraDischi _dischi;
    private readonly CuraTestMemoria _testMemoria;
    private readonly CuraDns _dns;
    private readonly DottoreSospensione _dottoreSospensione;
    private readonly DottoreProfilo _dottoreProfilo;
    private readonly DottoreSpazioNascosto _dottoreSpazioNascosto;
    private readonly DottoreMicrofonoWebcam _dottoreMicrofonoWebcam;
    private readonly DottoreConnessione _dottoreConnessione;
    private readonly DottoreProcesso _dottoreProcesso;
    private readonly DottoreBatteria _dottoreBatteria;
    private readonly DottoreSchermi _dottoreSchermi;
    private readonly DottoreVideo _dottoreVideo;
    private readonly DottoreTemperatura _dottoreTemperatura;
    private readonly DottoreApp _dottoreApp;
    private readonly DottoreSchermataBlu _dottoreSchermataBlu;

    private bool _riavvioProgrammato;
    private bool _riavvioPerAggiornamenti;
    private EsitoRiparazioneIntegrita _ultimaIntegrita;

    /// <summary>
    /// This is the shortest entry point. It builds a CuraServizi over real Windows services with a
    /// fresh RegistroCure, plus a fresh IntegritaWindows, and passes them down the chain.
    /// </summary>
    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni)
        : this(diagnostica, riparazioni, new CuraServizi(new ServiziDiWindowsVeri(), new RegistroCure()), new IntegritaWindows())
    {
    }

    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi)
        : this(diagnostica, riparazioni, servizi, new IntegritaWindows())
    {
    }

    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi,
        IntegritaWindows integrita)
        : this(diagnostica, riparazioni, servizi, integrita, null)
    {
    }

    /// <summary>
    /// Each overload adds the next group of components and fills the rest with null. Every path
    /// therefore ends in the full constructor, where null means "build the default". For example,
    /// passing only dottoreWu leaves network, audio and printing as null, and they become
    /// real-world defaults there.
    /// </summary>
    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi,
        IntegritaWindows integrita, DottoreWindowsUpdate dottoreWu)
        : this(diagnostica, riparazioni, servizi, integrita, dottoreWu, null, null, null)
    {
    }

    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi,
        IntegritaWindows integrita, DottoreWindowsUpdate dottoreWu, DottoreRete dottoreRete,
        DottoreAudio dottoreAudio, DottoreStampa dottoreStampa)
        : this(diagnostica, riparazioni, servizi, integrita, dottoreWu, dottoreRete, dottoreAudio, dottoreStampa,
            null, null)
    {
    }

    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi,
        IntegritaWindows integrita, DottoreWindowsUpdate dottoreWu, DottoreRete dottoreRete,
        DottoreAudio dottoreAudio, DottoreStampa dottoreStampa, DottoreUsb dottoreUsb,
        DottoreBluetooth dottoreBluetooth)
        : this(diagnostica, riparazioni, servizi, integrita, dottoreWu, dottoreRete, dottoreAudio, dottoreStampa,
            dottoreUsb, dottoreBluetooth, null, null, null, null)
    {
    }

    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi,
        IntegritaWindows integrita, DottoreWindowsUpdate dottoreWu, DottoreRete dottoreRete,
        DottoreAudio dottoreAudio, DottoreStampa dottoreStampa, DottoreUsb dottoreUsb,
        DottoreBluetooth dottoreBluetooth, DottoreVideo dottoreVideo, DottoreTemperatura dottoreTemperatura,
        DottoreApp dottoreApp, DottoreSchermataBlu dottoreSchermataBlu)
        : this(diagnostica, riparazioni, servizi, integrita, dottoreWu, dottoreRete, dottoreAudio, dottoreStampa,
            dottoreUsb, dottoreBluetooth, dottoreVideo, dottoreTemperatura, dottoreApp, dottoreSchermataBlu,
            null, null, null, null)
    {
    }

    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi,
        IntegritaWindows integrita, DottoreWindowsUpdate dottoreWu, DottoreRete dottoreRete,
        DottoreAudio dottoreAudio, DottoreStampa dottoreStampa, DottoreUsb dottoreUsb,
        DottoreBluetooth dottoreBluetooth, DottoreVideo dottoreVideo, DottoreTemperatura dottoreTemperatura,
        DottoreApp dottoreApp, DottoreSchermataBlu dottoreSchermataBlu, DottoreEsplora dottoreEsplora,
        DottoreRicerca dottoreRicerca, DottoreStore dottoreStore, DottoreOra dottoreOra)
        : this(diagnostica, riparazioni, servizi, integrita, dottoreWu, dottoreRete, dottoreAudio, dottoreStampa,
            dottoreUsb, dottoreBluetooth, dottoreVideo, dottoreTemperatura, dottoreApp, dottoreSchermataBlu,
            dottoreEsplora, dottoreRicerca, dottoreStore, dottoreOra, null, null, null, null, null)
    {
    }

    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi,
        IntegritaWindows integrita, DottoreWindowsUpdate dottoreWu, DottoreRete dottoreRete,
        DottoreAudio dottoreAudio, DottoreStampa dottoreStampa, DottoreUsb dottoreUsb,
        DottoreBluetooth dottoreBluetooth, DottoreVideo dottoreVideo, DottoreTemperatura dottoreTemperatura,
        DottoreApp dottoreApp, DottoreSchermataBlu dottoreSchermataBlu, DottoreEsplora dottoreEsplora,
        DottoreRicerca dottoreRicerca, DottoreStore dottoreStore, DottoreOra dottoreOra,
        DottoreAvvioLento dottoreAvvioLento, DottoreSospensione dottoreSospensione, DottoreProfilo dottoreProfilo,
        DottoreSpazioNascosto dottoreSpazioNascosto, DottoreMicrofonoWebcam dottoreMicrofonoWebcam)
        : this(diagnostica, riparazioni, servizi, integrita, dottoreWu, dottoreRete, dottoreAudio, dottoreStampa,
            dottoreUsb, dottoreBluetooth, dottoreVideo, dottoreTemperatura, dottoreApp, dottoreSchermataBlu,
            dottoreEsplora, dottoreRicerca, dottoreStore, dottoreOra, dottoreAvvioLento, dottoreSospensione,
            dottoreProfilo, dottoreSpazioNascosto, dottoreMicrofonoWebcam, null, null, null, null)
    {
    }

    /// <summary>
    /// Every argument after integrita may be null or omitted, and the body substitutes a default
    /// for it. The trailing optional parameters let a test inject one component, such as
    /// dottoreDisco, without naming all the others.
    /// </summary>
    public CatalogoRisoluzioni(DiagnosticService diagnostica, RepairService riparazioni, CuraServizi servizi,
        IntegritaWindows integrita, DottoreWindowsUpdate dottoreWu, DottoreRete dottoreRete,
        DottoreAudio dottoreAudio, DottoreStampa dottoreStampa, DottoreUsb dottoreUsb,
        DottoreBluetooth dottoreBluetooth, DottoreVideo dottoreVideo, DottoreTemperatura dottoreTemperatura,
        DottoreApp dottoreApp, DottoreSchermataBlu dottoreSchermataBlu, DottoreEsplora dottoreEsplora,
        DottoreRicerca dottoreRicerca, DottoreStore dottoreStore, DottoreOra dottoreOra,
        DottoreAvvioLento dottoreAvvioLento, DottoreSospensione dottoreSospensione, DottoreProfilo dottoreProfilo,
        DottoreSpazioNascosto dottoreSpazioNascosto, DottoreMicrofonoWebcam dottoreMicrofonoWebcam,
        DottoreConnessione dottoreConnessione, DottoreProcesso dottoreProcesso, DottoreBatteria dottoreBatteria,
        DottoreSchermi dottoreSchermi, DottoreLentezza dottoreLentezza = null, DottoreDisco dottoreDisco = null,
        DottoreServizi dottoreServizi = null, DottoreDriver dottoreDriver = null,
        DottoreMemoria dottoreMemoria = null, DottoreWifi dottoreWifi = null,
        DottoreAvvioSospetto dottoreAvvioSospetto = null, DottoreCertificati dottoreCertificati = null,
        DottoreSicurezzaWindows dottoreSicurezzaWindows = null, DottoreOutlook dottoreOutlook = null,
        DottoreOneDrive dottoreOneDrive = null, CuraFirewall firewall = null, CuraReteCasa reteCasa = null,
        CuraAccessoRemoto accessoRemoto = null, CuraSmb1 smb1 = null,
        CuraPasswordInChiaro passwordInChiaro = null, CuraBrowserImposto browserImposto = null,
        CuraDischi dischi = null, CuraTestMemoria testMemoria = null, CuraDns dns = null,
        DottoreReteLenta dottoreReteLenta = null)
    {
        // These four are taken as given. All the other components depend on servizi, so it has to
        // be in place before any line below runs.
        _diagnostica = diagnostica;
        _riparazioni = riparazioni;
        _servizi = servizi;
        _integrita = integrita;

        // The default Windows Update doctor gets its own ServiziDiWindowsVeri, separate from the
        // one shared below. CollegaAnnulla runs even on an injected doctor, so a doctor passed in
        // is still bound to the shared servizi.
        _dottoreWu = dottoreWu ?? new DottoreWindowsUpdate(new ServiziDiWindowsVeri(), null);
        _dottoreWu.CollegaAnnulla(_servizi);

        // One real-services instance is reused by every default below that asks for it, instead of
        // each creating its own.
        var serviziVeri = new ServiziDiWindowsVeri();
        _dottoreRete = dottoreRete ?? new DottoreRete(serviziVeri, new MondoReteVero(), null);
        _dottoreRete.CollegaAnnulla(_servizi);
        _dottoreAudio = dottoreAudio ?? new DottoreAudio(serviziVeri, new MondoAudioVero(), _servizi, null);
        _dottoreStampa = dottoreStampa ?? new DottoreStampa(serviziVeri, new MondoStampaVero(), _servizi, null);
        _dottoreUsb = dottoreUsb ?? new DottoreUsb(new MondoUsbVero(), _servizi, null);
        _dottoreBluetooth = dottoreBluetooth ?? new DottoreBluetooth(serviziVeri, new MondoBluetoothVero(), _servizi, null);
        _dottoreVideo = dottoreVideo ?? new DottoreVideo(new MondoVideoVero(), _servizi, null);
        _dottoreTemperatura = dottoreTemperatura ?? new DottoreTemperatura(new MondoTemperaturaPigro(), null);
        _dottoreApp = dottoreApp ?? new DottoreApp(new MondoAppVero(_integrita));
        _dottoreSchermataBlu = dottoreSchermataBlu ?? new DottoreSchermataBlu(new MondoSchermataBluVero());
        // This runs whether the doctor was injected or built here, so the blue-screen doctor
        // always uses the catalog's register.
        _dottoreSchermataBlu.CollegaRegistro(_servizi.Registro);

        // This one has no parameter, so a caller cannot replace it. It is always bound to the
        // shared servizi for undo.
        _riparazioneEfi = new RiparazioneEfi(new RegistroEfiVero(), null);
        _riparazioneEfi.CollegaAnnulla(_servizi);
        _dottoreOutlook = dottoreOutlook ?? new DottoreOutlook(new MondoOutlookVero(), null);
        _dottoreOutlook.CollegaAnnulla(_servizi);
        _dottoreOneDrive = dottoreOneDrive ?? new DottoreOneDrive(new MondoOneDriveVero(), null);
        _dottoreOneDrive.CollegaAnnulla(_servizi);

        // Where a default receives _servizi, an injected component is used as passed. Only the
        // doctors followed by an explicit CollegaAnnulla or CollegaRegistro call are bound
        // afterwards regardless of where they came from.
        _dottoreEsplora = dottoreEsplora ?? new DottoreEsplora(new MondoEsploraVero(), _servizi, null);
        _dottoreRicerca = dottoreRicerca ?? new DottoreRicerca(serviziVeri, new MondoRicercaVero(), _servizi, null);
        _dottoreStore = dottoreStore ?? new DottoreStore(serviziVeri, new MondoStoreVero(), _servizi, null);
        _dottoreOra = dottoreOra ?? new DottoreOra(serviziVeri, new MondoOraVero(), _servizi, null);
        _dottoreAvvioLento = dottoreAvvioLento ?? new DottoreAvvioLento(new MondoAvvioLentoVuoto(), _servizi, null);
        _dottoreSospensione = dottoreSospensione ?? new DottoreSospensione(new MondoSospensioneVero(), _servizi, null);
        _dottoreProfilo = dottoreProfilo ?? new DottoreProfilo(new MondoProfiloVero());
        _dottoreProfilo.CollegaAnnulla(_servizi);
        _dottoreSpazioNascosto = dottoreSpazioNascosto ?? new DottoreSpazioNascosto(new MondoSpazioNascostoVero());
        _dottoreMicrofonoWebcam = dottoreMicrofonoWebcam ?? new DottoreMicrofonoWebcam(new MondoMicrofonoWebcamVero(), _servizi, null);
        _dottoreConnessione = dottoreConnessione ?? new DottoreConnessione(new MondoConnessioneVero());
        _dottoreProcesso = dottoreProcesso ?? new DottoreProcesso(new MondoProcessoVuoto(), _servizi, null);
        _dottoreBatteria = dottoreBatteria ?? new DottoreBatteria(new MondoBatteriaVuoto());
        _dottoreSchermi = dottoreSchermi ?? new DottoreSchermi(new MondoSchermiVero());
        _dottoreLentezza = dottoreLentezza ?? new DottoreLentezza(new MondoLentezzaVuoto(), _servizi, null);
        _dottoreDisco = dottoreDisco ?? new DottoreDisco(new MondoDiscoVuoto());
        _dottoreServizi = dottoreServizi ?? new DottoreServizi(new MondoServiziVuoto());
        _dottoreDriver = dottoreDriver ?? new DottoreDriver(new MondoDriverVuoto());
        _dottoreDriver.CollegaAnnulla(_servizi);
        _dottoreMemoria = dottoreMemoria ?? new DottoreMemoria(new MondoMemoriaVuoto());
        _dottoreWifi = dottoreWifi ?? new DottoreWifi(new MondoWifiVuoto());
        // The lambda reads _dottoreWifi each time it is invoked, so the slow-network doctor sees
        // current Wi-Fi facts rather than a snapshot. _dottoreWifi is assigned on the line above,
        // so it is never null when the lambda runs.
        _dottoreReteLenta = dottoreReteLenta ?? new DottoreReteLenta(new MondoReteLentaVero(),
            () => _dottoreWifi.Rileva().Fatti, new MondoDnsVero());
        _dottoreWifi.CollegaAnnulla(_servizi);
        _dottoreAvvioSospetto = dottoreAvvioSospetto ?? new DottoreAvvioSospetto(new MondoAvvioSospettoVuoto());
        _dottoreCertificati = dottoreCertificati ?? new DottoreCertificati(new MondoCertificatiVuoto());
        _dottoreSicurezzaWindows = dottoreSicurezzaWindows ?? new DottoreSicurezzaWindows(new MondoSicurezzaWindowsVuoto());

        // The cures all receive the shared register. All but the plain-text password cure also
        // receive servizi, and the password cure gets only the register.
        _firewall = firewall ?? new CuraFirewall(new MondoFirewallVero(), _servizi, _servizi.Registro);
        _reteCasa = reteCasa ?? new CuraReteCasa(new MondoTipoDiReteVero(), _servizi, _servizi.Registro);
        _accessoRemoto = accessoRemoto ?? new CuraAccessoRemoto(new MondoAccessoRemotoVero(), _servizi, _servizi.Registro);
        _smb1 = smb1 ?? new CuraSmb1(new MondoSmb1Vero(), _servizi, _servizi.Registro);
        _passwordInChiaro = passwordInChiaro ?? new CuraPasswordInChiaro(new MondoPasswordDiAccessoVero(), _servizi.Registro);
        _browserImposto = browserImposto ?? new CuraBrowserImposto(new MondoBrowserImpostoVero(), _servizi, _servizi.Registro);
        _dischi = dischi ?? new CuraDischi(new MondoDischiVero(), _servizi, _servizi.Registro);
        _testMemoria = testMemoria ?? new CuraTestMemoria(new MondoTestMemoriaVero(), _servizi, _servizi.Registro);
        _dns = dns ?? new CuraDns(new MondoDnsVero(), _servizi, _servizi.Registro);

        // These five are always new and use real worlds. The public accessors below expose the
        // antivirus and performance doctors, but the fonts, Windows cures and startup components
        // are not exposed there.
        _dottoreAntivirus = new DottoreAntivirus(new MondoAntivirusVero());
        _dottorePrestazioni = new DottoreRapportoPrestazioni(new MondoPrestazioniVero());
        _dottoreCaratteri = new DottoreCaratteri(new MondoCaratteriSuCartella(MondoCaratteriSuCartella.CartellaDiWindows), _servizi, _servizi.Registro);
        _cureDiWindows = new CureDiWindows(new MondoComandiVero(), _servizi, _servizi.Registro);
        _avvioWindows = new RiparazioneAvvio(new MondoAvvioVero(), _servizi, _servizi.Registro);

        // This loop comes after every field assignment so that any component Costruisci reads is
        // no longer null. Moving it earlier would build resolutions against unset fields.
        foreach (var risoluzione in Costruisci())
        {
            // The register is passed as a lambda, so it is read when a fix is re-read after
            // running, not while the catalog is being built.
            ChiudeAlRiavvio(risoluzione, () => _servizi.Registro);
            // The indexer overwrites, so if Costruisci yields two resolutions with the same key,
            // the later one silently replaces the earlier.
            _voci[risoluzione.Chiave] = risoluzione;
        }
    }

    /// <summary>
    /// Avvolge il gesto di una risoluzione: se la rilettura dice che è riuscita ma serve un
    /// riavvio, la voce del registro nata da questo gesto chiede la domanda dopo il riavvio;
    /// se la voce non c'è, la si scrive.
    /// </summary>
    public static void ChiudeAlRiavvio(Risoluzione r, Func<RegistroCure> registro)
    {
        // Without a Rilettura there is no outcome to inspect, so the resolution is left exactly as
        // it was and never gets a restart mark.
        if (r == null || r.Rilettura == null)
            return;

        // This timestamp is shared by both run wrappers and the re-read wrapper below. Each run
        // sets it, and the re-read then uses it to find the register entry written by that same
        // run.
        DateTime inizio = DateTime.MinValue;
        // The original delegates are captured before they are replaced. Otherwise each wrapper
        // would call itself instead of the real gesture.
        Func<bool> esegui = r.Esegui;
        Func<Action<string>, bool> lungo = r.EseguiLungo;
        // Only a delegate that exists is wrapped, so a resolution with just one way of running
        // keeps the other one null.
        if (esegui != null)
        {
            r.Esegui = () =>
            {
                inizio = DateTime.Now;
                return esegui();
            };
        }
        if (lungo != null)
        {
            r.EseguiLungo = avanzamento =>
            {
                inizio = DateTime.Now;
                return lungo(avanzamento);
            };
        }

        // The same capture is needed here so the wrapper can still reach the original re-read.
        Func<bool, EsitoRisoluzione> rilettura = r.Rilettura;
        r.Rilettura = ok =>
        {
            var esito = rilettura(ok);
            // Only an outcome that is both successful and needs a restart touches the register. A
            // null, failed or restart-free outcome passes through untouched.
            if (esito == null || !esito.Riuscita || !esito.ServeRiavvio)
                return esito;
            try
            {
                var reg = registro();
                if (reg == null)
                    return esito;
                string tipo = DopoIlRiavvio.TipoPerCura(r.Chiave);
                // An entry matches when it has the same key, is not undone, and was recorded no
                // earlier than one second before the run began. For example, with a run starting
                // at 10:00:05, an entry at 10:00:04.5 matches and one at 10:00:03 does not. When
                // several match, the first in Elenco order wins.
                var voce = reg.Elenco().FirstOrDefault(v =>
                    v.Chiave == r.Chiave && v.Quando >= inizio.AddSeconds(-1) && !v.Annullata);
                if (voce != null)
                {
                    // The entry written by the gesture itself is marked with the restart type for
                    // this key, so the question after the restart refers to that same entry.
                    reg.ChiediDopoIlRiavvio(voce.Id, tipo);
                }
                else
                {
                    // When the gesture wrote nothing, a new successful entry is created. Its
                    // description is the title, or the label when the title is empty, and the
                    // outcome text is taken from the re-read.
                    reg.Registra(new VoceCura
                    {
                        Chiave = r.Chiave,
                        Cosa = r.Titolo.Length > 0 ? r.Titolo : r.Etichetta,
                        Esito = esito.Testo,
                        Riuscita = true,
                        DopoIlRiavvio = tipo,
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged. The outcome is still returned unchanged, so a
                // register problem never turns a successful fix into a failed one.
                Log.Warn("catalogo", "domanda al riavvio non scritta: " + ex.Message);
            }
            return esito;
        };
    }

    /// <summary>La diagnosi da rifare dopo il riavvio per la cura con questa chiave, o null.</summary>
    public DiagnosiGuaio DiagnosiDopoLaCura(string chiave)
    {
        // Exceptions from any doctor become null after logging. Callers get null both for an
        // unknown key and for a diagnosis that failed.
        try
        {
            // Each key is mapped to the doctor that can re-check it after the restart. Both
            // network keys use the network doctor, and all four driver keys use the driver doctor.
            switch (chiave)
            {
                case "rete.profondo":
                case "rete.ripristina":
                    return _dottoreRete.Rileva();
                case "usb.ripara":
                    return _dottoreUsb.Rileva();
                case "profilo.ripara":
                    // While the profile repair is still pending there is nothing to diagnose yet,
                    // so null is returned instead of a premature result.
                    return _dottoreProfilo.RiparazioneInAttesa() ? null : _dottoreProfilo.Rileva();
                case "driver.torna-precedente":
                case "driver.rimetti-nel-computer":
                case "driver.cerca-windows-update":
                case "driver.da-windows-update":
                    return _dottoreDriver.Rileva();
                default:
                    return null;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("catalogo", "diagnosi dopo il riavvio: " + ex.Message);
            return null;
        }
    }

    /// <summary>L'esito del lavoro lasciato al riavvio, per il suo identificativo.</summary>
    public EsitoDopoIlRiavvio EsitoDelLavoroAlRiavvio(string id)
    {
        try
        {
            // Only "smb1" and "memoria" have their own handlers. Every other id, including an
            // unknown one, goes to the profile doctor.
            return id == "smb1" ? _smb1.EsitoDopoIlRiavvio()
                : id == "memoria" ? _testMemoria.EsitoDopoIlRiavvio()
                : _dottoreProfilo.EsitoDelLavoro(id);
        }
        catch (Exception ex)
        {
            // A failing lookup is logged and reported as null, the same as no result.
            Log.Warn("catalogo", "esito del lavoro al riavvio: " + ex.Message);
            return null;
        }
    }

    /// <summary>Il registro delle cure fatte.</summary>
    public RegistroCure Registro => _servizi.Registro;

    /// <summary>
    /// The accessors return the very instances the catalog wired up, so callers and resolutions
    /// share the same objects and the same register.
    /// </summary>
    public DottoreWindowsUpdate DottoreWindowsUpdate => _dottoreWu;
    public DottoreRete DottoreRete => _dottoreRete;
    public DottoreAudio DottoreAudio => _dottoreAudio;
    public DottoreStampa DottoreStampa => _dottoreStampa;
    public DottoreUsb DottoreUsb => _dottoreUsb;
    public DottoreBluetooth DottoreBluetooth => _dottoreBluetooth;
    public DottoreVideo DottoreVideo => _dottoreVideo;
    public DottoreTemperatura DottoreTemperatura => _dottoreTemperatura;
    public DottoreApp DottoreApp => _dottoreApp;
    public DottoreSchermataBlu DottoreSchermataBlu => _dottoreSchermataBlu;
    public RiparazioneEfi RiparazioneEfi => _riparazioneEfi;
    public DottoreOutlook DottoreOutlook => _dottoreOutlook;
    public DottoreOneDrive DottoreOneDrive => _dottoreOneDrive;
    public DottoreAntivirus DottoreAntivirus => _dottoreAntivirus;
    public DottoreRapportoPrestazioni DottoreRapportoPrestazioni => _dottorePrestazioni;
    public DottoreEsplora DottoreEsplora => _dottoreEsplora;
    public DottoreRicerca DottoreRicerca => _dottoreRicerca;
    public DottoreStore DottoreStore => _dottoreStore;
    public DottoreOra DottoreOra => _dottoreOra;
    public DottoreAvvioLento DottoreAvvioLento => _dottoreAvvioLento;
    public DottoreSospensione DottoreSospensione => _dottoreSospensione;
    public DottoreProfilo DottoreProfilo => _dottoreProfilo;
    public DottoreSpazioNascosto DottoreSpazioNascosto => _dottoreSpazioNascosto;
    public DottoreMicrofonoWebcam DottoreMicrofonoWebcam => _dottoreMicrofonoWebcam;
    public DottoreConnessione DottoreConnessione => _dottoreConnessione;
    public DottoreProcesso DottoreProcesso => _dottoreProcesso;
    public DottoreBatteria DottoreBatteria => _dottoreBatteria;
    public DottoreSchermi DottoreSchermi => _dottoreSchermi;
    public DottoreLentezza DottoreLentezza => _dottoreLentezza;
    public DottoreDisco DottoreDisco => _dottoreDisco;
    public DottoreServizi DottoreServizi => _dottoreServizi;
    public DottoreDriver DottoreDriver => _dottoreDriver;
    public DottoreMemoria DottoreMemoria => _dottoreMemoria;
    public DottoreWifi DottoreWifi => _dottoreWifi;
    public DottoreReteLenta DottoreReteLenta => _dottoreReteLenta;
    public DottoreAvvioSospetto DottoreAvvioSospetto => _dottoreAvvioSospetto;
    public DottoreCertificati DottoreCertificati => _dottoreCertificati;
    public DottoreSicurezzaWindows DottoreSicurezzaWindows => _dottoreSicurezzaWindows;
    public CuraFirewall Firewall => _firewall;
    public CuraReteCasa ReteCasa => _reteCasa;

    /// <summary>Annulla un gesto preso dal registro.</summary>
    public EsitoCura Annulla(VoceCura voce) => _servizi.Annulla(voce);

    /// <summary>
    /// Any exception from the backup helper becomes null. Callers must treat null as "unknown", not
    /// as "no drives".
    /// </summary>
    private static ISet<string> LettereDelDiscoCheCede()
    {
        try
        {
            return CopiaDiSalvataggio.LettereDelDiscoCheCede();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A result counts as successful only when the gesture returned true and the doctor's own
    /// report also succeeded. In that case the doctor's restart flag is copied.
    /// </summary>
    private static EsitoRisoluzione RilettaDalDottore(bool riuscita, EsitoRiparazioneGuaio letto, string seNonLetto)
    {
        // A missing report yields empty text, so the fallback message below is what gets shown.
        string testo = letto?.Testo ?? "";
        if (riuscita && letto != null && letto.Riuscita)
            return new EsitoRisoluzione { Stato = StatoEsito.Riuscita, Testo = testo, ServeRiavvio = letto.ServeRiavvio };
        // Examples: with ok=true and a failed report whose text is "X", the outcome is not
        // successful with text "X". With ok=false and no report at all, it is not successful with
        // seNonLetto as the text.
        return new EsitoRisoluzione { Stato = StatoEsito.NonRiuscita, Testo = testo.Length > 0 ? testo : seNonLetto };
    }

    /// <summary>
    /// La risoluzione per chiave: dalla tabella se c'è, altrimenti, per le chiavi a due pezzi
    /// ("servizio.cura:wuauserv"), la si costruisce su richiesta.
    /// </summary>
    public Risoluzione Trova(string chiave)
    {
        // A blank key yields null. Trimming means " rete.ripristina " finds the same entry as
        // "rete.ripristina". Lookups in the fixed table are case-sensitive.
        if (string.IsNullOrWhiteSpace(chiave))
            return null;
        chiave = chiave.Trim();

        // Il gesto in cache: le etichette su ogni riga e il pulsante che si trova mentre scrivi
        // chiedono lo stesso gesto più volte, e costruirlo non è gratis.
        if (_voci.TryGetValue(chiave, out var prese))
            return prese;

        // A second part of length zero is treated as absent by every branch below.
        var (famiglia, due) = Risoluzione.Spezza(chiave);

        // La risoluzione di un dispositivo si tiene per due minuti: oltre la si ricostruisce,
        // perché nel frattempo il dispositivo può essere cambiato.
        if (famiglia == "errori.torna-driver")
        {
            // An empty device part is rejected before the lock, so nothing is cached for it.
            if (due.Length == 0)
                return null;
            // The lock keeps concurrent callers from building the same device resolution twice or
            // corrupting the dictionary.
            lock (_perDispositivo)
            {
                // The two-minute window is strict. For example, a resolution built at 10:00:00 is
                // reused when asked for at 10:01:30 but rebuilt at 10:02:00. This dictionary
                // compares keys case-insensitively, so keys that differ only in case share one
                // entry.
                if (_perDispositivo.TryGetValue(chiave, out var pres) &&
                    DateTime.Now - pres.ora < TimeSpan.FromMinutes(2))
                    return pres.r;
                var costruita = PerDispositivo(due);
                // The new build replaces the old one along with a fresh timestamp. A null result
                // is stored too, and is returned until its two minutes run out.
                _perDispositivo[chiave] = (costruita, DateTime.Now);
                return costruita;
            }
        }

        // Il programma da aggiornare si costruisce ogni volta.
        if (famiglia == "programma.aggiorna")
            return due.Length == 0 ? null : PerProgramma(due);

        // Le altre chiavi a due pezzi, solo per le famiglie che il catalogo riconosce.
        if (due.Length == 0 || System.Array.IndexOf(FamiglieConArgomento, famiglia) < 0)
            return null;
        // This has its own lock, separate from the device cache, so service-style builds never
        // wait on device builds.
        lock (_perServizio)
        {
            if (_perServizio.TryGetValue(chiave, out var presa))
                return presa;
            // A built resolution stays cached for the life of the catalog with no expiry. A null
            // result is rebuilt on every request.
            var costruita = PerServizio(famiglia, due);
            // Quel che non si è potuto costruire non si tiene.
            if (costruita != null) _perServizio[chiave] = costruita;
            return costruita;
        }
    }

    /// <summary>Le risoluzioni fisse per chiave, costruite una volta nel costruttore.</summary>
    private readonly Dictionary<string, Risoluzione> _voci =
        new Dictionary<string, Risoluzione>(StringComparer.Ordinal);

    /// <summary>
    /// Le risoluzioni a due pezzi gia' costruite su richiesta: la stessa chiave non si rifa'.
    /// </summary>
    private readonly Dictionary<string, Risoluzione> _perServizio =
        new Dictionary<string, Risoluzione>(StringComparer.Ordinal);

    /// <summary>
    /// Le risoluzioni per dispositivo con il momento in cui sono state costruite.
    /// </summary>
    private readonly Dictionary<string, (Risoluzione r, DateTime ora)> _perDispositivo =
        new Dictionary<string, (Risoluzione, DateTime)>(StringComparer.OrdinalIgnoreCase);

    private string _ultimoRiattivaWu = "";

    /// <summary>Le chiavi delle risoluzioni fisse.</summary>
    public IReadOnlyCollection<string> Chiavi => _voci.Keys.ToList();

    /// <summary>L'etichetta della risoluzione per chiave, o vuoto se non c'è.</summary>
    public string EtichettaPer(string chiave) => Trova(chiave)?.Etichetta ?? "";

    /// <summary>Il nome interno di un servizio, dato il nome interno o quello visibile.</summary>
    public string NomeInternoServizio(string nomeOVisibile) => _servizi.NomeInterno(nomeOVisibile);
}
