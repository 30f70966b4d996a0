/*
 * Checks the rules of the disk, certificate, blue-screen, Windows security, memory, battery,
 * connection and display doctors, each against a fake world that is in trouble, clean, or
 * unreadable. Each fake either returns fixed facts or calls a supplied function, so a throwing
 * function stands for a world that cannot be read. A final test builds minidump buffers by hand,
 * byte by byte, and checks what LetturaMinidump extracts from them.
 */
using System.Text;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

/// <summary>Le regole dei dottori su quello che riporta il loro mondo: guaio trovato, niente, mondo illeggibile.</summary>
public class DiagnosiTests
{
    private sealed class Disco(Func<FattiDisco> leggi) : IMondoDisco { public FattiDisco Leggi() => leggi(); }
    private sealed class Memoria(Func<FattiMemoria> leggi) : IMondoMemoria { public FattiMemoria Leggi() => leggi(); }
    private sealed class Batteria(FattiBatteria fatti) : IMondoBatteria
    {
        public FattiBatteria Leggi() => fatti;
        public bool SalvaRapporto(string file, out string messaggio) { messaggio = ""; return false; }
        public void Apri(string file) { }
    }
    private sealed class Connessione(double? scarto, EsitoHttps https) : IMondoConnessione
    {
        public double? ScartoOrologio() => scarto;
        public EsitoHttps ProvaHttps(string host) => https;
        public int ErroriCertificati(int giorni) => 0;
        public bool? AggiornamentoRadiciVietato() => false;
    }
    /// <summary>
    /// inUso screens are in use and the first one is primary; each flag in collegati becomes a
    /// connected monitor whose Attivo is that flag. With zero and no flags, both lists are empty.
    /// </summary>
    private sealed class Schermi(int inUso, params bool[] collegati) : IMondoSchermi
    {
        public List<SchermoInUso> SchermiInUso() => Enumerable.Range(0, inUso).Select(i => new SchermoInUso { Nome = "Schermo " + i, Principale = i == 0 }).ToList();
        public List<MonitorCollegato> MonitorCollegati() => collegati.Select((a, i) => new MonitorCollegato { Nome = "Monitor " + i, Attivo = a }).ToList();
        public (string nome, int codiceErrore, DateTime? data) SchedaVideo() => ("GeForce", 0, null);
        public bool Portatile() => false;
    }
    private sealed class Certificati(Func<FattiCertificati> leggi) : IMondoCertificati { public FattiCertificati Leggi() => leggi(); }

    private sealed class Sicurezza(Func<FattiSicurezzaWindows> leggi) : IMondoSicurezzaWindows
    {
        public FattiSicurezzaWindows Leggi() => leggi();
        public ChiaveBitLocker LeggiChiave() => new();
    }

    /// <summary>
    /// Elenco left null makes Schermate throw, which is how the unreadable case is built; an empty
    /// list means no blue screens at all.
    /// </summary>
    private sealed class SchermataBluFinta : IMondoSchermataBlu
    {
        public List<SchermataBlu>? Elenco;
        public List<SchermataBlu> Schermate(int giorni) => Elenco ?? throw new IOException("diario chiuso");
        public int ErroriHardware(int giorni) => 0;
        public bool? MemoriaConErrori() => null;
    }

    [Fact]
    public void DiscoConSettoriInAttesaChiedeLaCopiaEIlleggibileNonEAPosto()
    {
        // SMART is available and there is a single disk with one pending-sector counter set per
        // case.
        FattiDisco Con(long? inAttesa) => new() { SmartDisponibile = true, Ultimi = { new UltimiContatoriDisco { Disco = "Disk0", Etichetta = "C:", InAttesa = inAttesa } } };

        // Three pending sectors on Disk0 give the finding code fermo:disk0 in lower case and
        // recommend the backup copy cure; zero pending leaves the cure empty.
        var guasto = new DottoreDisco(new Disco(() => Con(3))).Rileva();
        var sano = new DottoreDisco(new Disco(() => Con(0))).Rileva();
        var illeggibile = new DottoreDisco(new Disco(() => throw new IOException("smart"))).Rileva();

        Assert.True(guasto.InDifficolta);
        Assert.True(guasto.Ha("fermo:disk0"));
        Assert.Equal("backup.copia", guasto.CuraConsigliata);
        Assert.True(sano.APosto);
        Assert.Equal("", sano.CuraConsigliata);
        Assert.False(illeggibile.Letta);
        // An unreadable disk must never pass as fine: Letta and APosto are both false.
        Assert.False(illeggibile.APosto);
    }

    [Fact]
    public void CertificatoDIdentitaInScadenzaSiSegnalaQuelloAutoFirmatoNo()
    {
        CertificatoPersonale Cert(int giorni, bool autoFirmato) =>
            new() { Intestatario = "Mario Rossi", Emittente = "Ente", A = DateTime.Now.AddDays(giorni), GiorniAllaScadenza = giorni, AutoFirmato = autoFirmato };

        // A non-self-signed certificate ten days from expiry is worth a look and asks for the
        // certificate manager. The same certificate self-signed counts as not present, and one 200
        // days out is fine.
        var scade = new DottoreCertificati(new Certificati(() => new FattiCertificati { Personali = { Cert(10, false) } })).Rileva();
        var soloDiProgrammi = new DottoreCertificati(new Certificati(() => new FattiCertificati { Personali = { Cert(10, true) } })).Rileva();
        var lontano = new DottoreCertificati(new Certificati(() => new FattiCertificati { Personali = { Cert(200, false) } })).Rileva();
        var illeggibile = new DottoreCertificati(new Certificati(() => new FattiCertificati { Letti = false })).Rileva();

        Assert.True(scade.DaGuardare);
        Assert.True(scade.Ha("in-scadenza"));
        Assert.True(scade.ServeGestioneCertificati);
        Assert.True(soloDiProgrammi.NonPresente);
        Assert.True(lontano.APosto);
        Assert.False(illeggibile.Letta);
    }

    [Fact]
    public void SchermateBluRecentiIndicanoIlDriverDelMinidump()
    {
        var mondo = new SchermataBluFinta { Elenco = new()
        {
            new SchermataBlu { Quando = DateTime.Now.AddDays(-1), Codice = "0x000000D1", Driver = "nvlddmkm.sys" },
            new SchermataBlu { Quando = DateTime.Now.AddDays(-3), Codice = "0x000000D1", Driver = "nvlddmkm.sys" },
        } };

        // Two crashes in the last three days with the same code and driver give both the
        // blue-screen and the culprit-driver findings.
        var d = new DottoreSchermataBlu(mondo).Rileva();
        var nessuna = new DottoreSchermataBlu(new SchermataBluFinta { Elenco = new() }).Rileva();
        var illeggibile = new DottoreSchermataBlu(new SchermataBluFinta()).Rileva();

        Assert.True(d.InDifficolta);
        Assert.True(d.Ha("schermate-blu"));
        Assert.True(d.Ha("driver-colpevole"));
        Assert.True(nessuna.APosto);
        Assert.False(illeggibile.Letta);
        Assert.False(illeggibile.APosto);
    }

    [Fact]
    public void AvvioProtettoConICertificatiVecchiSiGuardaAggiornatoEAPosto()
    {
        // The disk is unencrypted in every case, so the certificate update state alone decides
        // between a look and all clear.
        DiagnosiSicurezzaWindows Con(string stato) => new DottoreSicurezzaWindows(new Sicurezza(() => new FattiSicurezzaWindows
            { Cifratura = StatoCifratura.NonCifrato, AvvioProtettoAcceso = true, StatoCertificati = stato })).Rileva();

        var daFare = Con("NotStarted");
        var aggiornato = Con("Updated");
        var illeggibile = new DottoreSicurezzaWindows(new Sicurezza(() => throw new UnauthorizedAccessException())).Rileva();

        Assert.True(daFare.DaGuardare);
        Assert.True(daFare.Ha("avvio-protetto-da-fare"));
        Assert.True(aggiornato.APosto);
        Assert.False(illeggibile.Letta);
    }

    [Fact]
    public void MemoriaAlLimiteInPiuDiMetaDeiGiorniSiGuardaQualchePiccoNo()
    {
        // Each value becomes one day's peak memory percentage, in order.
        FattiMemoria Giorni(params double[] percento) => new()
            { PagingAutomatico = true, Giorni = percento.Select((p, i) => new GiornoDiMemoria { Giorno = "2025-03-0" + i, Percento = p }).ToList() };

        // Four of six days are at 91% or above, more than half, so the memory doctor flags it; in
        // the next case only two of six are, which passes.
        var alLimite = new DottoreMemoria(new Memoria(() => Giorni(95, 92, 40, 97, 91, 50))).Rileva();
        var qualchePicco = new DottoreMemoria(new Memoria(() => Giorni(95, 40, 40, 97, 50, 50))).Rileva();
        var illeggibile = new DottoreMemoria(new Memoria(() => throw new IOException("diario"))).Rileva();

        Assert.True(alLimite.DaGuardare);
        Assert.True(alLimite.Ha("spesso-al-limite"));
        Assert.True(qualchePicco.APosto);
        Assert.False(illeggibile.Letta);
    }

    [Fact]
    public void LaBatteriaSottoIlSessantaPerCentoEConsumata()
    {
        // Each case reports a battery that is present with the given health percentage.
        DiagnosiBatteria Salute(double percento) => new DottoreBatteria(new Batteria(new FattiBatteria { Presente = true, SalutePercento = percento })).Rileva();

        // 55% is worn out and its explanation starts with the localized worn-out sentence, 72% is
        // worth a look, and 80% is fine.
        var consumata = Salute(55);
        var daGuardare = Salute(72);
        var buona = Salute(80);
        var fisso = new DottoreBatteria(new Batteria(new FattiBatteria { Presente = false })).Rileva();

        Assert.True(consumata.InDifficolta);
        Assert.StartsWith(Loc.T("La batteria è consumata.", "The battery is worn out."), consumata.Spiegazione);
        Assert.True(daGuardare.DaGuardare);
        Assert.True(buona.APosto);
        Assert.True(fisso.NonPresente);
    }

    [Fact]
    public void LOrologioSbagliatoSpiegaLaConnessioneCheNonSiApre()
    {
        // A clock off by 7200 seconds explains the failed HTTPS handshake: the clock finding is
        // trouble and the https-stretta signal is kept but downgraded to no severity.
        var orologio = new DottoreConnessione(new Connessione(2 * 3600, new EsitoHttps { Errore = "stretta" })).Rileva();
        var buona = new DottoreConnessione(new Connessione(1, new EsitoHttps { Aperta = true })).Rileva();
        // No clock reading and a network error give a senza-rete finding without trouble, since
        // offline is not treated as a fault.
        var senzaRete = new DottoreConnessione(new Connessione(null, new EsitoHttps { Errore = "rete" })).Rileva();

        Assert.True(orologio.InDifficolta);
        Assert.True(orologio.Ha("orologio"));
        Assert.Equal(GravitaGuaio.Nessuna, orologio.Segnali.Single(x => x.Codice == "https-stretta").Gravita);
        Assert.True(buona.APosto);
        Assert.False(senzaRete.InDifficolta);
        Assert.True(senzaRete.Ha("senza-rete"));
    }

    [Fact]
    public void IlMonitorCollegatoCheWindowsNonUsaSiGuarda()
    {
        // One screen in use while two monitors are connected, one of them inactive, gives the
        // unused-monitor finding.
        var nonUsato = new DottoreSchermi(new Schermi(1, true, false)).Rileva();
        var tutti = new DottoreSchermi(new Schermi(2, true, true)).Rileva();
        // No screens in use and no monitors is treated as unreadable.
        var illeggibile = new DottoreSchermi(new Schermi(0)).Rileva();

        Assert.True(nonUsato.DaGuardare);
        Assert.True(nonUsato.Ha("monitor-non-usato"));
        Assert.True(tutti.APosto);
        Assert.False(illeggibile.Letta);
    }

    /// <summary>
    /// Copies the first byte_ bytes of the value's BitConverter form into b at dove. On a
    /// little-endian machine these are the low-order bytes, so a count of 4 writes the low 32 bits.
    /// </summary>
    private static void Intero(byte[] b, int dove, long valore, int byte_) =>
        Array.Copy(BitConverter.GetBytes(valore), 0, b, dove, byte_);

    /// <summary>
    /// Writes the character count as a 4-byte integer, followed by the name in UTF-16
    /// little-endian. For ntoskrnl.exe that is 12 and 24 bytes, ending at 0x231C, before the next
    /// name at 0x2340.
    /// </summary>
    private static void Nome(byte[] b, int dove, string nome)
    {
        Intero(b, dove, nome.Length, 4);
        Encoding.Unicode.GetBytes(nome).CopyTo(b, dove + 4);
    }

    [Fact]
    public void IlMinidumpDaIlCodiceEIlDriverInCuiECaduto()
    {
        // 0x2400 bytes is large enough for every offset written below, the highest being the
        // second name at 0x2340.
        var b = new byte[0x2400];
        Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(b, 0);
        Intero(b, 0x38, 0xD1, 4);
        Intero(b, 0x40, unchecked((long)0xFFFFF80000123456), 8);   // nel nucleo
        // This address lies between 0xFFFFF80312300000 and that base plus 0x100000, which is the
        // range set for nvlddmkm.sys below, so the test expects that driver as the culprit.
        Intero(b, 0x58, unchecked((long)0xFFFFF80312345678), 8);   // nel driver video
        // The value 2 written next to this pointer matches the two driver entries, written at
        // 0x2100 and 0x2190, that the test expects to be read back.
        Intero(b, 0x2030, 0x2100, 4);
        Intero(b, 0x2034, 2, 4);
        Intero(b, 0x2100, 0x2300, 4);
        Intero(b, 0x2100 + 0x38, unchecked((long)0xFFFFF80000000000), 8);
        Intero(b, 0x2100 + 0x48, 0x1000000, 4);
        Nome(b, 0x2300, "ntoskrnl.exe");
        Intero(b, 0x2190, 0x2340, 4);
        Intero(b, 0x2190 + 0x38, unchecked((long)0xFFFFF80312300000), 8);
        Intero(b, 0x2190 + 0x48, 0x100000, 4);
        Nome(b, 0x2340, "nvlddmkm.sys");

        var d = LetturaMinidump.Leggi(b)!;

        Assert.Equal(0xD1u, d.Codice);
        Assert.Equal(2, d.Driver.Count);
        Assert.Equal("nvlddmkm.sys", LetturaMinidump.Colpevole(d));

        // A smaller buffer with the other signature checks that a different layout is also read:
        // the 4-byte value at 0x28 comes back as the code and the one at 0x2C as the first
        // parameter.
        var b32 = new byte[0x100];
        Encoding.ASCII.GetBytes("PAGEDUMP").CopyTo(b32, 0);
        Intero(b32, 0x28, 0x50, 4);
        Intero(b32, 0x2C, 0x1234, 4);
        var d32 = LetturaMinidump.Leggi(b32)!;
        Assert.Equal(0x50u, d32.Codice);
        Assert.Equal(0x1234ul, d32.Parametri[0]);
        // A buffer that starts with neither signature yields null.
        Assert.Null(LetturaMinidump.Leggi(Encoding.ASCII.GetBytes(new string('x', 0x100))));
    }
}
