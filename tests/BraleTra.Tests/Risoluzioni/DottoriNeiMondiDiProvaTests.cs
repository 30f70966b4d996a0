/*
 * Runs the time, Store, sleep, temperature, hidden-space and Wi-Fi doctors against the ready-made
 * "DiProva" worlds. Each test first sets the world to show a fault and checks the recommended
 * cure, then changes the same world object and calls Rileva again on the same doctor, which must
 * now report all clear. A single static service fake with W32Time and InstallService, both stopped
 * and manual, is shared by every test in the class.
 */
using System.IO;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

/// <summary>Ogni dottore, con un mondo di prova: un guaio trovato con la sua cura, e niente trovato.</summary>
public class DottoriNeiMondiDiProvaTests
{
    private static readonly ServiziFinti Windows = new ServiziFinti()
        .Con("W32Time", StatoServizio.Fermo, TipoAvvio.Manuale)
        .Con("InstallService", StatoServizio.Fermo, TipoAvvio.Manuale);

    /// <summary>
    /// Each test gets its own CuraServizi, built over the shared Windows service fake.
    /// </summary>
    private static CuraServizi Cure() => new(Windows);

    [Fact]
    public void OraFuoriSincroniaSiSincronizza()
    {
        var mondo = new OraDiProva { Tipo = "NoSync", Scarto = 300 };
        var dottore = new DottoreOra(Windows, mondo, Cure(), null);
        var d = dottore.Rileva();
        Assert.True(d.InDifficolta);
        Assert.Equal("ora.sincronizza", d.CuraConsigliata);

        // Changing the world after the first Rileva shows that the doctor reads the world again on
        // every call instead of keeping the first result.
        mondo.Tipo = "NTP"; mondo.Scarto = 0.4;
        Assert.True(dottore.Rileva().APosto);
    }

    [Fact]
    public void StoreConInstallazioniFalliteAzzeraLaCache()
    {
        // Two failed installs, yesterday and today, are worth a look and lead to the Store repair
        // cure.
        var mondo = new StoreDiProva { Fallite = { DateTime.Now.AddDays(-1), DateTime.Now } };
        var dottore = new DottoreStore(Windows, mondo, Cure(), null, Path.GetTempPath());
        var d = dottore.Rileva();
        Assert.True(d.DaGuardare);
        Assert.Equal("store.ripara", d.CuraConsigliata);

        mondo.Fallite.Clear();
        Assert.True(dottore.Rileva().APosto);
    }

    [Fact]
    public void TimerCheSveglianoSiSpengono()
    {
        // One wake timer and one wake-up eight hours ago lead to the cure that turns the timers
        // off.
        var mondo = new SospensioneDiProva
        {
            Timer = 1,
            Sveglie = { new Risveglio { Quando = DateTime.Now.AddHours(-8), Sorgente = @"\Device\HarddiskVolume3\Windows\System32\svchost.exe (SystemEventsBroker)" } },
        };
        var dottore = new DottoreSospensione(mondo, Cure(), null);
        Assert.Equal("sospensione.timer", dottore.Rileva().CuraConsigliata);

        mondo.Timer = 0; mondo.Sveglie.Clear();
        Assert.True(dottore.Rileva().APosto);
    }

    [Fact]
    public void ProcessoreCaldoSiChiudeIlProgramma()
    {
        // At 97 degrees, with one process using 90% CPU, the doctor blames process 42 and suggests
        // closing it.
        var mondo = new TemperaturaDiProva { Cpu = 97, Processi = { new ProcessoCaldo { Pid = 42, Nome = "blender", NomeLeggibile = "Blender", CpuPercento = 90 } } };
        var dottore = new DottoreTemperatura(mondo, null);
        var d = dottore.Rileva();
        Assert.True(d.InDifficolta);
        Assert.Equal("temperatura.chiudi", d.CuraConsigliata);
        Assert.Equal(42, d.Colpevole?.Pid);

        // The hot process stays in the list, so a CPU temperature of 55 by itself is enough for
        // all clear.
        mondo.Cpu = 55;
        Assert.True(dottore.Rileva().APosto);
    }

    [Fact]
    public void ArchivioDeiComponentiSiPulisce()
    {
        var mondo = new SpazioDiProva { Componenti = (5.2, 1, true) };
        var dottore = new DottoreSpazioNascosto(mondo);
        var d = dottore.Rileva();
        Assert.True(d.DaGuardare);
        Assert.Equal("spazio.componenti", d.CuraConsigliata);

        mondo.Componenti = (0.2, 0, false);
        Assert.True(dottore.Rileva().APosto);
    }

    [Fact]
    public void WifiCheSiStaccaPerIlRisparmioSiRipara()
    {
        var mondo = new WifiDiProva { Risparmio = true, Staccato = { new CadutaWifi { Quando = DateTime.Now.AddHours(-2), Motivo = "disconnessa dal driver" } } };
        var dottore = new DottoreWifi(mondo);
        Assert.Equal("wifi.risparmio", dottore.Rileva().CuraConsigliata);

        mondo.Risparmio = false; mondo.Staccato.Clear();
        Assert.True(dottore.Rileva().APosto);
    }
}
