/*
 * Tests more doctors' cures against test worlds. Each cure must change the world, and
 * CuraServizi.Annulla on the returned Voce must restore it; three further cases cover a cure that
 * must refuse or fail. Servizi builds a ServiziFinti holding the DottoreOra service, stopped and
 * manual, plus a CuraServizi over a fresh registry, and most doctors here get null as their last
 * argument.
 */
using System.IO;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

/// <summary>
/// Le cure dei dottori, su un mondo di prova: la cura cambia il mondo, e quelle che si annullano
/// tornano indietro da «Cosa è cambiato» (l'Annulla di CuraServizi, come fa la pagina).
/// </summary>
public class CureTests
{
    private static (ServiziFinti Windows, CuraServizi Cure) Servizi()
    {
        // The time service starts stopped and manual, so the test can see Ripara leave it running.
        var windows = new ServiziFinti().Con(DottoreOra.Servizio, StatoServizio.Fermo, TipoAvvio.Manuale);
        return (windows, new CuraServizi(windows, ServiziFinti.RegistroNuovo()));
    }

    [Fact]
    public void OraRiaccendeLaSincronizzazioneESiRimetteComEra()
    {
        var (windows, cure) = Servizi();
        var mondo = new OraDiProva { Tipo = "NoSync", Scarto = 300 };
        var dottore = new DottoreOra(windows, mondo, cure, null);

        var e = dottore.Ripara();

        // e.Testo is passed as the assertion message, so a failed cure shows its own text.
        Assert.True(e.Riuscita, e.Testo);
        Assert.Equal("NTP", mondo.Tipo);
        Assert.Equal(StatoServizio.InEsecuzione, windows.Leggi(DottoreOra.Servizio).Stato);
        // Voce is nullable, hence the null-forgiving operator; a successful cure is expected to
        // return one.
        Assert.True(cure.Annulla(e.Voce!).Riuscita);
        Assert.Equal("NoSync", mondo.Tipo);
    }

    [Fact]
    public void SospensioneSpegneITimerESiRimetteComEra()
    {
        var (_, cure) = Servizi();
        var mondo = new SospensioneDiProva { Timer = 1 };
        var e = new DottoreSospensione(mondo, cure, null).Ripara();

        Assert.True(e.Riuscita, e.Testo);
        Assert.Equal(0, mondo.Timer);
        Assert.True(cure.Annulla(e.Voce!).Riuscita);
        Assert.Equal(1, mondo.Timer);
    }

    [Fact]
    public void WifiTogliIlRisparmioESiRimetteComEra()
    {
        var (_, cure) = Servizi();
        var mondo = new WifiDiProva { Risparmio = true };
        var dottore = new DottoreWifi(mondo);
        dottore.CollegaAnnulla(cure);

        var e = dottore.TogliRisparmio();

        Assert.True(e.Riuscita, e.Testo);
        Assert.False(mondo.Risparmio);
        Assert.True(cure.Annulla(e.Voce!).Riuscita);
        Assert.True(mondo.Risparmio);
    }

    [Fact]
    public void StoreMetteDaParteLaCacheLAzzeraELaRimetteTutta()
    {
        var (windows, cure) = Servizi();
        var mondo = new StoreDiProva();
        var cartella = Path.Combine(Path.GetTempPath(), "braletra-store-" + Guid.NewGuid().ToString("N"));
        var e = new DottoreStore(windows, mondo, cure, null, cartella).Ripara();

        Assert.True(e.Riuscita, e.Testo);
        Assert.Equal(1, mondo.Azzeramenti);
        Assert.True(cure.Annulla(e.Voce!).Riuscita);

        // With CartellaBloccata set on the same world and folder, a second cure is expected to
        // produce a Voce whose undo fails.
        mondo.CartellaBloccata = true;
        var bloccata = new DottoreStore(windows, mondo, cure, null, cartella).Ripara();
        Assert.False(cure.Annulla(bloccata.Voce!).Riuscita);
    }

    [Fact]
    public void TemperaturaChiudeIlProgrammaCheScaldaMaNonUnoRiaperto()
    {
        // A local factory gives a fresh world for each case, so the two doctors never share one
        // process list.
        TemperaturaDiProva Caldo() => new() { Cpu = 97, Processi = { new ProcessoCaldo { Pid = 42, Nome = "blender", NomeLeggibile = "Blender", CpuPercento = 90 } } };

        var mondo = Caldo();
        var dottore = new DottoreTemperatura(mondo, null);
        dottore.Rileva();
        Assert.True(dottore.Ripara().Riuscita);
        Assert.Empty(mondo.Processi);

        var riaperto = Caldo();
        // With Riaperto set, the test expects Ripara to fail and the process to stay in the list.
        riaperto.Riaperto = new IdentitaProcesso(true, "notepad", null);
        var altro = new DottoreTemperatura(riaperto, null);
        altro.Rileva();
        Assert.False(altro.Ripara().Riuscita);
        Assert.Single(riaperto.Processi);
    }

    [Fact]
    public void SpazioPulisceLArchivioDeiComponentiMaNonMentreWindowsLoMisura()
    {
        var mondo = new SpazioDiProva { Componenti = (5.2, 1, true) };
        Assert.True(new DottoreSpazioNascosto(mondo).Ripara().Riuscita);
        Assert.Equal(1, mondo.Pulizie);

        // With InAnalisi set, Ripara is expected to be NonAvviata and the Pulizie count to stay at
        // 1.
        mondo.InAnalisi = true;
        Assert.True(new DottoreSpazioNascosto(mondo).Ripara().NonAvviata);
        Assert.Equal(1, mondo.Pulizie);
    }
}
