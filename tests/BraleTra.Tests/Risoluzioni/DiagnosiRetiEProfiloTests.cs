/*
 * Runs each diagnostic "doctor" for network, slow network, user profile, microphone and webcam,
 * slowness and Windows Update against small hand-built fake worlds. Each test builds the same
 * doctor several times, each time on a world with different readings, calls Rileva and checks the
 * outcome flags, finding codes and recommended cure on the returned diagnosis. Fakes pass failures
 * through by calling a supplied function that throws, which is how the unreadable-world cases
 * arise. Doctors that take cures get a fresh CuraServizi and register from ServiziFinti on every
 * build, so no state carries over between cases.
 */
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

/// <summary>Rete, rete lenta, profilo, microfono e webcam, lentezza e Windows Update: guaio trovato, niente, mondo illeggibile.</summary>
public class DiagnosiRetiEProfiloTests
{
    /// <summary>
    /// Fake network world: every host gets the same router answer from Ping, every name the same
    /// RisolveNome answer, and both Internet and IpPubblico return the same internet value. Schede
    /// calls the supplied function on each read, so a throwing function makes the adapter list
    /// unreadable.
    /// </summary>
    private sealed class Rete(Func<List<SchedaReteLetta>> schede, bool? router, bool? nomi, bool? internet) : IMondoRete
    {
        public List<SchedaReteLetta> Schede() => schede();
        public bool? Ping(string host) => router;
        public bool? RisolveNome(string host) => nomi;
        public bool? Internet() => internet;
        public EsitoComando Esegui(string exe, string[] argomenti, int millisecondi) => new();
        public void Aspetta(int millisecondi) { }
        public (bool? Attivo, string Server) Proxy() => (false, "");
        public bool? IpPubblico() => internet;
    }

    /// <summary>
    /// Hands back whatever the supplied function returns or throws, so a single fake covers both
    /// readable and unreadable slow-network facts.
    /// </summary>
    private sealed class ReteLenta(Func<FattiReteLenta> leggi) : IMondoReteLenta { public FattiReteLenta Leggi() => leggi(); }

    /// <summary>
    /// Fake profile world: the registry state is fixed, and both error methods ignore the day
    /// window and report every supplied date, with the latest date as the last one. For dates
    /// yesterday and yesterday plus five minutes, Errori returns a count of 2 with the later of the
    /// two as the last error.
    /// </summary>
    private sealed class Profilo(Func<(string, string)> corrente, int stato, params DateTime[] errori) : IMondoProfilo
    {
        public (string Utente, string Cartella) ProfiloCorrente() => corrente();
        public (bool Presente, int Stato) VoceDelRegistro() => (false, stato);
        public (int Conta, DateTime? Ultimo) Errori(int giorni) => (errori.Length, errori.Length > 0 ? errori.Max() : null);
        public (int Conta, DateTime? Ultimo, List<DateTime> Date) ErroriConLeDate(int giorni) => (errori.Length, errori.Length > 0 ? errori.Max() : null, errori.ToList());
        public double CartellaGb(string cartella) => 2;
        public bool EsportaProfileList(string file) => false;
        public StatoProfileList LeggiVoci() => null!;
        public (int Desktop, int Documents) ContaElementi(string cartella) => (-1, -1);
    }

    /// <summary>
    /// Fake capture world with every permission set to Allow and no policy ban, so only the device
    /// list decides the outcome.
    /// </summary>
    private sealed class Cattura(Func<List<DispositivoDiCattura>> dispositivi) : IMondoMicrofonoWebcam
    {
        public List<DispositivoDiCattura> Dispositivi() => dispositivi();
        public (string permessoMicrofono, string permessoWebcam, bool vietatoDaPolicy) Permessi() => ("Allow", "Allow", false);
        public EsitoComando Pnputil(params string[] argomenti) => new();
        public bool ImpostaStatoMicrofono(string id, int stato) => false;
        public void Aspetta(int millisecondi) { }
    }

    /// <summary>
    /// Fake slowness world: only the boot-delay entries and the startup programs change between
    /// cases, while boot seconds, memory, disk type and free space are fixed. Disattiva and
    /// Riattiva always fail.
    /// </summary>
    private sealed class Lentezza(Func<List<VoceRitardoAvvio>> ritardi, params ProgrammaAllAvvio[] avvio) : IMondoLentezza
    {
        public List<VoceRitardoAvvio> Ritardi(int giorni) => ritardi();
        public List<GiornoDiLentezza> Diario() => new();
        public List<ProgrammaAllAvvio> ProgrammiAllAvvio() => avvio.ToList();
        public (double, double) SecondiDiAccensione() => (45, 45);
        public (double, double) Memoria() => (50, 16);
        public bool DiscoDiSistemaMeccanico() => false;
        public double SpazioPercentoLibero() => 40;
        public string Oggi() => DateTime.Now.ToString("yyyy-MM-dd");
        public bool Disattiva(string nome, out string messaggio) { messaggio = ""; return false; }
        public bool Riattiva(string nome, out string messaggio) { messaggio = ""; return false; }
    }

    /// <summary>
    /// A new service fake and a new cure register on each call, so cures from one case cannot show
    /// up in another.
    /// </summary>
    private static CuraServizi Cure() => new(new ServiziFinti(), ServiziFinti.RegistroNuovo());

    [Fact]
    public void LaReteColRouterMutoEInDifficoltaSenzaSchedeSiGuarda()
    {
        // A single physical wired adapter that is up, uses DHCP and has an IP and a gateway, so
        // the router and internet answers are what separate the cases.
        List<SchedaReteLetta> Cavo() => new() { new SchedaReteLetta { Nome = "Ethernet", Su = true, Fisica = true, Dhcp = true, Ip = "192.168.1.5", Gateway = "192.168.1.1" } };
        DiagnosiRete Con(Func<List<SchedaReteLetta>> schede, bool? router, bool? internet) =>
            new DottoreRete(new ServiziFinti(), new Rete(schede, router, true, internet), ServiziFinti.RegistroNuovo(), Path.GetTempPath()).Rileva();

        // Router and internet both silent: the test expects the router finding alone and no
        // separate internet finding, so the nearest failing hop is what gets reported.
        var routerMuto = Con(Cavo, false, false);
        var buona = Con(Cavo, true, true);
        // An exception while listing adapters yields a "look at it" diagnosis with the
        // nessuna-scheda code, not an unreadable result.
        var senzaSchede = Con(() => throw new IOException("wmi"), null, null);

        Assert.True(routerMuto.InDifficolta);
        Assert.True(routerMuto.Ha("router-non-risponde"));
        Assert.False(routerMuto.Ha("internet-non-raggiunto"));
        Assert.True(buona.APosto);
        Assert.True(senzaSchede.DaGuardare);
        Assert.True(senzaSchede.Ha("nessuna-scheda"));
    }

    [Fact]
    public void IlWifiCheSiAddormentaFrenaAlRouterEIlRisparmioSiToglie()
    {
        // Internet latencies are the router latencies plus 20 ms each. A null router entry stays
        // null, because int? plus int is lifted, so a fully silent router also means a fully
        // silent internet.
        FattiReteLenta Con(bool wifi, params int?[] router) => new()
            { SuWifi = wifi, ScaricaMbps = 50, Router = router, Internet = router.Select(x => x + 20).ToList() };
        // Connected Wi-Fi with an 80% signal whose power settings were read and allow the adapter
        // to be switched off. Only the Wi-Fi case receives it; the other cases pass null! for both
        // extra arguments.
        var energia = new FattiWifi { Connesso = true, SegnalePercento = 80, Energia = new EnergiaWifi { Letta = true, SpegnimentoConsentito = true } };

        // On Wi-Fi, router pings of 45, 60, 50 and 40 ms with power saving allowed put the
        // bottleneck at the router and recommend the Wi-Fi power-saving cure.
        var addormentato = new DottoreReteLenta(new ReteLenta(() => Con(true, 45, 60, 50, 40)), () => energia, null!).Rileva();
        var buona = new DottoreReteLenta(new ReteLenta(() => Con(false, 1, 1, 2, 1)), null!, null!).Rileva();
        // Three null pings on a wired link give NonPresente rather than a fault, while a throwing
        // reader below gives Letta false.
        var muta = new DottoreReteLenta(new ReteLenta(() => Con(false, null, null, null)), null!, null!).Rileva();
        var illeggibile = new DottoreReteLenta(new ReteLenta(() => throw new IOException("ping")), null!, null!).Rileva();

        Assert.True(addormentato.DaGuardare);
        Assert.Equal("router", addormentato.Collo);
        Assert.Equal("wifi.risparmio", addormentato.CuraConsigliata);
        Assert.True(buona.APosto);
        Assert.Equal("", buona.Collo);
        Assert.True(muta.NonPresente);
        Assert.False(illeggibile.Letta);
    }

    [Fact]
    public void IlProfiloTemporaneoEInDifficoltaGliErroriDiUnGiornoSiGuardano()
    {
        var ieri = DateTime.Now.AddDays(-1);
        DiagnosiProfilo Con(int stato, params DateTime[] errori) =>
            new DottoreProfilo(new Profilo(() => ("mario", @"C:\Users\mario"), stato, errori), Path.GetTempPath()).Rileva();

        // The temporary-profile bit alone, with no logged errors, is enough for InDifficolta.
        var temporaneo = Con(DottoreProfilo.BitProfiloTemporaneo);
        // Two errors five minutes apart on one day are only worth a look, while three errors
        // spread over five days below count as trouble.
        var unGiorno = Con(0, ieri, ieri.AddMinutes(5));
        var treGiorni = Con(0, ieri, ieri.AddDays(-2), ieri.AddDays(-4));
        var sano = Con(0);
        // The current-profile read throws, so the whole diagnosis counts as not read.
        var illeggibile = new DottoreProfilo(new Profilo(() => throw new UnauthorizedAccessException(), 0), Path.GetTempPath()).Rileva();

        Assert.True(temporaneo.InDifficolta);
        Assert.True(temporaneo.Ha("profilo-temporaneo"));
        Assert.True(unGiorno.DaGuardare);
        Assert.True(unGiorno.Ha("errori-profilo"));
        Assert.True(treGiorni.InDifficolta);
        Assert.True(sano.APosto);
        Assert.False(illeggibile.Letta);
    }

    [Fact]
    public void LaWebcamDisattivataSiRiattivaSenzaDispositiviNonCEProblema()
    {
        DiagnosiMicrofonoWebcam Con(Func<List<DispositivoDiCattura>> dispositivi) =>
            new DottoreMicrofonoWebcam(new Cattura(dispositivi), Cure(), ServiziFinti.RegistroNuovo()).Rileva();
        var microfono = new DispositivoDiCattura { Nome = "Microfono", Id = "mic" };

        // Error code 22 on the webcam gives the disabled-device finding and the microphone-webcam
        // repair cure, even though the microphone beside it has no error.
        var spenta = Con(() => new() { microfono, new DispositivoDiCattura { Nome = "Webcam", Id = "cam", Webcam = true, CodiceErrore = 22 } });
        var entrambi = Con(() => new() { microfono, new DispositivoDiCattura { Nome = "Webcam", Id = "cam", Webcam = true } });
        var nessuno = Con(() => new());
        // Unlike the network doctor, an exception while listing capture devices leaves the
        // diagnosis unread instead of producing a finding.
        var illeggibile = Con(() => throw new IOException("wmi"));

        Assert.True(spenta.InDifficolta);
        Assert.True(spenta.Ha("dispositivo-disattivato"));
        Assert.Equal("microfono-webcam.ripara", spenta.CuraConsigliata);
        Assert.True(entrambi.APosto);
        Assert.True(nessuno.NonPresente);
        Assert.False(illeggibile.Letta);
    }

    [Fact]
    public void IlProgrammaCheFrenaOgniAccensioneSiMetteDaParte()
    {
        var oggi = DateTime.Now;
        // The same executable slowed boot by 25 s two days ago and by 23 s today. It matches the
        // startup program whose command path ends in Lumaca.exe.
        List<VoceRitardoAvvio> Frena() => new()
        {
            new VoceRitardoAvvio { Nome = "Lumaca.exe", Secondi = 25, Quando = oggi.AddDays(-2) },
            new VoceRitardoAvvio { Nome = "Lumaca.exe", Secondi = 23, Quando = oggi },
        };
        DiagnosiLentezza Con(Func<List<VoceRitardoAvvio>> ritardi) =>
            new DottoreLentezza(new Lentezza(ritardi, new ProgrammaAllAvvio { Nome = "Lumaca", Comando = @"C:\Lumaca\Lumaca.exe" }), Cure(), ServiziFinti.RegistroNuovo()).Rileva();

        var lenta = Con(Frena);
        var nessuno = Con(() => new());
        // A throwing boot-delay reader still yields a diagnosis, carrying the registro-non-letto
        // code and an empty culprit list.
        var illeggibile = Con(() => throw new UnauthorizedAccessException());

        Assert.True(lenta.InDifficolta);
        Assert.True(lenta.Ha("colpevole-avvio"));
        Assert.Equal("lentezza.metti-da-parte", lenta.CuraConsigliata);
        Assert.True(nessuno.APosto);
        Assert.True(nessuno.Ha("nessun-colpevole"));
        Assert.True(illeggibile.Ha("registro-non-letto"));
        Assert.Empty(illeggibile.Colpevoli);
    }

    [Fact]
    public void WindowsUpdateColServizioSpentoORegistroChiusoNonSiAggiorna()
    {
        // The two folder arguments name paths that do not exist. The registry reader is injected
        // per case and the machine is reported as not joined to a domain.
        DiagnosiWindowsUpdate Con(ServiziFinti windows, Func<string, string, object?> registro) =>
            new DottoreWindowsUpdate(windows, null, "SoftwareDistribution-assente", "catroot2-assente")
                { LeggiRegistro = registro, InDominio = () => false }.Rileva();
        // wuauserv is stopped with the start type under test, bits is stopped and manual, and
        // cryptsvc is running and automatic, so only wuauserv's start type changes between cases.
        ServiziFinti Servizi(TipoAvvio wu) => new ServiziFinti()
            .Con("wuauserv", StatoServizio.Fermo, wu).Con("bits", StatoServizio.Fermo, TipoAvvio.Manuale)
            .Con("cryptsvc", StatoServizio.InEsecuzione, TipoAvvio.Automatico);

        // A disabled wuauserv is trouble, is flagged for re-enabling and is named as the service
        // to re-enable.
        var spento = Con(Servizi(TipoAvvio.Disabilitato), (_, _) => null);
        // A manual wuauserv with the registry value NoAutoUpdate set to 1 yields the
        // automatic-updates policy finding and no disabled-service finding.
        var bloccato = Con(Servizi(TipoAvvio.Manuale), (chiave, nome) => nome == "NoAutoUpdate" ? 1 : null);
        // A registry read that throws turns into a criteri-non-letti finding instead of an
        // unreadable diagnosis.
        var chiuso = Con(Servizi(TipoAvvio.Manuale), (_, _) => throw new UnauthorizedAccessException());

        Assert.True(spento.InDifficolta);
        Assert.True(spento.ServeRiattivare);
        Assert.Equal("wuauserv", spento.ServizioDaRiattivare);
        Assert.True(bloccato.Ha("criterio-automatici"));
        Assert.False(bloccato.Ha("servizio-disattivato:wuauserv"));
        Assert.True(chiuso.Ha("criteri-non-letti"));
    }
}
