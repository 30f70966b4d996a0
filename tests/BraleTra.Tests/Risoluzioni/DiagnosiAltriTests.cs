/*
 * Tests the detection rules of several more doctors against fake worlds built from delegates. For
 * each doctor there are three cases: a problem found, nothing found, and a reader that throws,
 * which must come out as not read (Letta false) rather than as fine. The fakes take Func
 * arguments, so one fake class can return data or throw depending on the lambda. The last tests
 * cover the confirmation a driver rollback needs, and the performance report, which succeeds when
 * either the live snapshot or the report opens.
 */
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

/// <summary>Le regole di altri dottori su quello che riporta il loro mondo: guaio trovato, niente, mondo illeggibile.</summary>
public class DiagnosiAltriTests
{
    /// <summary>
    /// crash is invoked on each call, so a throwing lambda makes the crash log unreadable for that
    /// case.
    /// </summary>
    private sealed class App(Func<List<CrashDiProgramma>> crash, StatoIntegrita? integrita = null, List<UpdateItem>? aggiornamenti = null) : IMondoApp
    {
        public List<CrashDiProgramma> Crash(int giorni) => crash();
        public StatoIntegrita? Integrita() => integrita;
        public IReadOnlyList<UpdateItem>? Aggiornamenti() => aggiornamenti;
    }

    private sealed class Outlook(Func<FattiOutlook> leggi) : IMondoOutlook
    {
        public FattiOutlook Leggi() => leggi();
        public bool? OutlookAperto() => false;
        public int? LeggiLoadBehavior(AddInOutlook a) => a.LoadBehavior;
        /// <summary>
        /// Set and rename methods return false; these tests only exercise Rileva, or a cure that
        /// stops before them.
        /// </summary>
        public bool ImpostaLoadBehavior(AddInOutlook a, int valore) => false;
        public bool Esiste(string percorso) => true;
        public bool Rinomina(string da, string a) => false;
    }

    private sealed class Driver(Func<FattiDriver> leggi) : IMondoDriver { public FattiDriver Leggi() => leggi(); }

    /// <summary>Il driver di adesso e, nel computer, quelli compatibili dello stesso fornitore.</summary>
    private sealed class DriverNelComputer(PacchettoDriver attuale, params PacchettoDriver[] compatibili) : IMondoDriverPrecedente
    {
        public PacchettoDriver? Attuale(string id) => attuale;
        public List<PacchettoDriver> Compatibili(string id) => compatibili.ToList();
        public int Installa(string id, PacchettoDriver p, out bool serveRiavvio) { serveRiavvio = false; return -1; }
        public int Codice(string id) => 10;
    }

    private sealed class AvvioSospetto(Func<FattiAvvioSospetto> leggi) : IMondoAvvioSospetto { public FattiAvvioSospetto Leggi() => leggi(); }

    private sealed class Prestazioni(Func<IstantaneaPrestazioni> istantanea, bool aperto) : IMondoPrestazioni
    {
        public IstantaneaPrestazioni Istantanea() => istantanea();
        public EsitoApriRapporto ApriRapportoWindows() => new() { Aperto = aperto };
    }

    /// <summary>
    /// Builds a crash dated giorniFa days before now.
    /// </summary>
    private static CrashDiProgramma Caduta(string programma, string modulo, int giorniFa) =>
        new() { Programma = programma, Modulo = modulo, Quando = DateTime.Now.AddDays(-giorniFa) };

    [Fact]
    public void IlProgrammaCheCadeInGiorniDiversiSiGuardaUnaVoltaSolaNo()
    {
        // Two crashes of one program on days 1 and 4 count as recurring; a single crash leaves the
        // doctor APosto; a throwing reader must give Letta false.
        var ciTorna = new DottoreApp(new App(() => new() { Caduta("Gestionale.exe", "gestionale.dll", 1), Caduta("Gestionale.exe", "gestionale.dll", 4) })).Rileva();
        var unaVolta = new DottoreApp(new App(() => new() { Caduta("Gestionale.exe", "gestionale.dll", 1) })).Rileva();
        var illeggibile = new DottoreApp(new App(() => throw new UnauthorizedAccessException("registro eventi"))).Rileva();

        Assert.True(ciTorna.DaGuardare);
        // The key uses the program name in lower case.
        Assert.True(ciTorna.Ha("programma-che-cade:gestionale.exe"));
        // The crash module is the program's own DLL, so Causa is expected to be programma, with no
        // cure suggested.
        Assert.Equal("programma", ciTorna.Programmi.Single().Causa);
        Assert.Equal("", ciTorna.CuraConsigliata);
        Assert.True(unaVolta.APosto);
        Assert.False(illeggibile.Letta);
        Assert.False(illeggibile.APosto);
    }

    [Fact]
    public void LaCuraDelProgrammaCheCadeLaScegliePrimaIlDannoDiWindowsPoiLAggiornamento()
    {
        // Crashes in ntdll.dll; with repairable damage, integrita.ripara is chosen ahead of the
        // update, and without damage the update Id is appended to programma.aggiorna:.
        List<CrashDiProgramma> InWindows() => new() { Caduta("Gestionale.exe", "ntdll.dll", 1), Caduta("Gestionale.exe", "ntdll.dll", 3) };
        var aggiornamento = new List<UpdateItem> { new() { Id = "Ditta.Gestionale", Name = "Gestionale", CurrentVersion = "1.0", AvailableVersion = "2.0" } };

        var danno = new DottoreApp(new App(InWindows, StatoIntegrita.DannoRiparabile, aggiornamento)).Rileva();
        var daAggiornare = new DottoreApp(new App(InWindows, StatoIntegrita.NessunDannoAnnotato, aggiornamento)).Rileva();

        Assert.True(danno.InDifficolta);
        Assert.True(danno.Ha("componenti-danneggiati"));
        Assert.Equal("integrita.ripara", danno.CuraConsigliata);
        Assert.Equal("programma.aggiorna:Ditta.Gestionale", daAggiornare.CuraConsigliata);
        Assert.False(daAggiornare.Ha("componenti-danneggiati"));
    }

    /// <summary>
    /// Three closures, one on each of the last three days, all in the given module, plus one ost
    /// file of 1L &lt;&lt; 30 bytes, which is 1 GiB.
    /// </summary>
    private static FattiOutlook Outlook3Chiusure(string modulo, bool? imap = false, params AddInOutlook[] addIn) => new()
    {
        Installato = true, AccountImap = imap, AddIn = addIn.ToList(),
        Chiusure = Enumerable.Range(1, 3).Select(i => new ChiusuraOutlook { Quando = DateTime.Now.AddDays(-i), Modulo = modulo }).ToList(),
        FileDati = { new FileDatiOutlook { Percorso = @"C:\Users\a\posta.ost", Tipo = "ost", Byte = 1L << 30 } },
    };

    [Fact]
    public void OutlookCheSiChiudeSpegneIlComponenteColpevoleOppureRifaLaCacheMaiConImap()
    {
        var componente = new AddInOutlook { ProgId = "Firma.Addin", Nome = "Firma", Dll = "firma.dll", LoadBehavior = 3 };

        // The module is FIRMA.DLL while the add-in's Dll is firma.dll, yet the add-in is expected
        // to be blamed.
        var colpaDelComponente = new DottoreOutlook(new Outlook(() => Outlook3Chiusure("FIRMA.DLL", false, componente)), null).Rileva();
        var colpaDellaCache = new DottoreOutlook(new Outlook(() => Outlook3Chiusure("OUTLOOK.EXE")), null).Rileva();
        // A null AccountImap, meaning unknown, still leaves si-chiude reported but no cure
        // suggested.
        var conImap = new DottoreOutlook(new Outlook(() => Outlook3Chiusure("OUTLOOK.EXE", imap: null)), null).Rileva();

        Assert.True(colpaDelComponente.InDifficolta);
        Assert.True(colpaDelComponente.Ha("componente-aggiuntivo"));
        Assert.Equal("outlook.componente-spento", colpaDelComponente.CuraConsigliata);
        Assert.Equal("outlook.cache-rifatta", colpaDellaCache.CuraConsigliata);
        Assert.NotNull(colpaDellaCache.CacheDaRifare);
        Assert.True(conImap.Ha("si-chiude"));
        Assert.Equal("", conImap.CuraConsigliata);
    }

    [Fact]
    public void OutlookSenzaChiusureEAPostoSenzaOutlookNonCeIlleggibileNonEAPosto()
    {
        var sano = new DottoreOutlook(new Outlook(() => new FattiOutlook { Installato = true }), null).Rileva();
        // 48L << 30 bytes is a 48 GiB pst file; it alone makes the result DaGuardare with
        // file-grande.
        var fileGrande = new DottoreOutlook(new Outlook(() => new FattiOutlook { Installato = true,
            FileDati = { new FileDatiOutlook { Percorso = "archivio.pst", Tipo = "pst", Byte = 48L << 30 } } }), null).Rileva();
        var assente = new DottoreOutlook(new Outlook(() => new FattiOutlook { Installato = false }), null).Rileva();
        var illeggibile = new DottoreOutlook(new Outlook(() => throw new IOException("registro")), null).Rileva();

        Assert.True(sano.APosto);
        Assert.True(fileGrande.DaGuardare);
        Assert.True(fileGrande.Ha("file-grande"));
        Assert.True(assente.NonPresente);
        Assert.False(illeggibile.Letta);
        Assert.False(illeggibile.APosto);
    }

    [Fact]
    public void IlDispositivoInErroreConIlDriverDiPrimaNelComputerSiRimetteSenzaSiCercaSuWindowsUpdate()
    {
        // A local builder of one faulty device whose error code is the parameter.
        FattiDriver Guasto(int codice) => new()
        {
            Periferiche = new PerifericheOra { Misurato = true, Guaste = { new VocePeriferica { Nome = "Lettore", Id = @"PCI\LETTORE", Categoria = "Sensori", Codice = codice, Guasto = true } } },
            Driver = new DriverOra { Misurato = true },
        };
        var nuovo = new PacchettoDriver { Inf = "oem9.inf", Versione = new Version(2, 0), Fornitore = "Ditta", Data = new DateTime(2025, 5, 1) };
        var vecchio = new PacchettoDriver { Inf = "oem4.inf", Versione = new Version(1, 0), Fornitore = "Ditta", Data = new DateTime(2024, 1, 1) };

        // Code 10 with an older compatible package on the machine leads to the rollback cure,
        // while code 28 with no such package leads to a Windows Update search.
        var conIlPrecedente = new DottoreDriver(new Driver(() => Guasto(10)), new DriverNelComputer(nuovo, nuovo, vecchio), null).Rileva();
        var senzaDriver = new DottoreDriver(new Driver(() => Guasto(28))).Rileva();
        var sano = new DottoreDriver(new Driver(() => new FattiDriver { Periferiche = new PerifericheOra { Misurato = true }, Driver = new DriverOra { Misurato = true } })).Rileva();
        // An empty FattiDriver has nothing marked Misurato, and is expected to read as
        // NonPresente.
        var nienteMisurato = new DottoreDriver(new Driver(() => new FattiDriver())).Rileva();
        var illeggibile = new DottoreDriver(new Driver(() => throw new InvalidOperationException("wmi"))).Rileva();

        Assert.True(conIlPrecedente.InDifficolta);
        Assert.True(conIlPrecedente.Ha(@"driver-precedente:PCI\LETTORE"));
        Assert.Equal("driver.torna-precedente", conIlPrecedente.CuraConsigliata);
        Assert.True(conIlPrecedente.ServeGestioneDispositivi);
        Assert.True(senzaDriver.Ha(@"driver-da-cercare:PCI\LETTORE"));
        Assert.Equal("driver.cerca-windows-update", senzaDriver.CuraConsigliata);
        Assert.True(sano.APosto);
        Assert.True(nienteMisurato.NonPresente);
        Assert.False(illeggibile.Letta);
    }

    [Fact]
    public void IlDriverDiPrimaSiRimetteSoloDopoLaConferma()
    {
        var guasto = new FattiDriver
        {
            Periferiche = new PerifericheOra { Misurato = true, Guaste = { new VocePeriferica { Nome = "Lettore", Id = @"PCI\LETTORE", Categoria = "Sensori", Codice = 10, Guasto = true } } },
            Driver = new DriverOra { Misurato = true },
        };
        var nuovo = new PacchettoDriver { Inf = "oem9.inf", Versione = new Version(2, 0), Fornitore = "Ditta", Data = new DateTime(2025, 5, 1) };
        var vecchio = new PacchettoDriver { Inf = "oem4.inf", Versione = new Version(1, 0), Fornitore = "Ditta", Data = new DateTime(2024, 1, 1) };
        var dottore = new DottoreDriver(new Driver(() => guasto), new DriverNelComputer(nuovo, nuovo, vecchio), null);

        // TornaAlPrecedente must not start before ConfermaAdesso returns a non-empty text; after
        // that it starts, whatever Installa then returns.
        Assert.True(dottore.TornaAlPrecedente().NonAvviata);
        Assert.NotEmpty(dottore.ConfermaAdesso());
        Assert.False(dottore.TornaAlPrecedente().NonAvviata);
    }

    [Fact]
    public void LAttivitaCheParteDaUnaCartellaTemporaneaSiGuardaIlProxyELeAltreNo()
    {
        // The task launched from a temporary folder carries DaCartellaDiPassaggio; the other one
        // does not.
        var passaggio = new AttivitaPianificata { Nome = "Aggiorna", Comando = @"C:\Temp\agg.exe", AllAccensione = true, DaCartellaDiPassaggio = true };
        var comune = new AttivitaPianificata { Nome = "Sincronizza", Comando = @"C:\Program Files\Sync\s.exe", AllAccensione = true };
        // The proxy signal has SiSpegneInAvvio set, yet the result is expected to carry neither
        // avvio:proxy nor SiSpegneInAvvio.
        var proxy = new SegnaleSospetto { Codice = "proxy", Titolo = "Proxy", SiSpegneInAvvio = true };
        DiagnosiAvvioSospetto Con(params AttivitaPianificata[] a) => new DottoreAvvioSospetto(new AvvioSospetto(() =>
            new FattiAvvioSospetto { Segnali = new SegnaliOra { Segnali = { proxy } }, Attivita = a.ToList() })).Rileva();

        var sospetto = Con(passaggio, comune);
        var normale = Con(comune);
        // Facts with nothing filled in read as NonPresente; a throwing reader gives Letta false.
        var nienteRisponde = new DottoreAvvioSospetto(new AvvioSospetto(() => new FattiAvvioSospetto())).Rileva();
        var illeggibile = new DottoreAvvioSospetto(new AvvioSospetto(() => throw new UnauthorizedAccessException())).Rileva();

        Assert.True(sospetto.DaGuardare);
        Assert.True(sospetto.Ha("attivita-passaggio:aggiorna"));
        Assert.False(sospetto.Ha("avvio:proxy"));
        Assert.False(sospetto.SiSpegneInAvvio);
        Assert.True(normale.APosto);
        Assert.True(normale.Ha("attivita-altre"));
        Assert.True(normale.ServeUtilitaDiPianificazione);
        Assert.True(nienteRisponde.NonPresente);
        Assert.False(illeggibile.Letta);
    }

    [Fact]
    public void IlRapportoDellePrestazioniRiesceSeSiApreOSiLeggeQualcosaFallisceSoloSenzaNiente()
    {
        // A readable snapshot with 37% CPU, where the busiest program is at 30%.
        var letta = new IstantaneaPrestazioni { Letta = true, CpuPercento = 37, ProgrammaCpu = "compila.exe", ProgrammaCpuPercento = 30 };

        // Each case has only one source: the snapshot alone, the report opening alone, or neither.
        var soloCifre = new DottoreRapportoPrestazioni(new Prestazioni(() => letta, aperto: false)).CreaRapporto();
        var soloRapporto = new DottoreRapportoPrestazioni(new Prestazioni(() => throw new IOException("wmi"), aperto: true)).CreaRapporto();
        var dottore = new DottoreRapportoPrestazioni(new Prestazioni(() => throw new IOException("wmi"), aperto: false));
        var niente = dottore.CreaRapporto();

        Assert.True(soloCifre.Riuscita);
        // The expected text is built through Loc.T, so the check holds in either language.
        Assert.Contains(Loc.T("processore al {0}%", "processor at {0}%", 37), soloCifre.Testo);
        Assert.Contains("compila.exe", soloCifre.Testo);
        Assert.True(soloRapporto.Riuscita);
        Assert.False(niente.Riuscita);
        // Even a failed report is kept as UltimoRapporto, the same instance CreaRapporto returned.
        Assert.Same(niente, dottore.UltimoRapporto);
    }
}
