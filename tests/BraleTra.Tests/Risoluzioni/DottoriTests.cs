using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

public class DottoriTests
{
    private sealed class UsbFinto : IMondoUsb
    {
        /// <summary>
        /// Null Elenco makes Dispositivi throw, which simulates an unreadable device list; Pnputil_
        /// counts how many pnputil calls were made.
        /// </summary>
        public List<DispositivoUsb>? Elenco;
        public int Pnputil_;
        public List<DispositivoUsb> Dispositivi() => Elenco ?? throw new InvalidOperationException("non letto");
        public (int? Corrente, int? Batteria) SospensioneSelettiva() => (1, 1);
        public bool ImpostaSospensione(int corrente, int batteria) => true;
        public EsitoComando Pnputil(params string[] argomenti) { Pnputil_++; return new EsitoComando(); }
        public void Aspetta(int millisecondi) { }
    }

    /// <summary>
    /// Each call builds a new cure helper and a new register for the doctor, so no case sees
    /// another case's cure history.
    /// </summary>
    private static DottoreUsb Usb(UsbFinto mondo) =>
        new(mondo, new CuraServizi(new ServiziFinti(), ServiziFinti.RegistroNuovo()), ServiziFinti.RegistroNuovo());

    [Fact]
    public void UsbTrovaIlDispositivoNonRiconosciutoELoRiavvia()
    {
        // A root hub controller plus a device with error code 43; only the second one is expected
        // to produce the unrecognised-device finding.
        var mondo = new UsbFinto { Elenco = new()
        {
            new DispositivoUsb { Nome = "Hub", Id = "USB\\ROOT", Controller = true },
            new DispositivoUsb { Nome = "Chiavetta", Id = "USB\\X", CodiceErrore = 43 },
        } };
        var dottore = Usb(mondo);

        var d = dottore.Rileva();

        Assert.True(d.InDifficolta);
        Assert.True(d.Ha("dispositivo-non-riconosciuto"));
        // The repair is checked only by counting pnputil calls on the fake: at least one must
        // happen.
        dottore.Ripara();
        Assert.True(mondo.Pnputil_ > 0);
    }

    [Fact]
    public void UsbSenzaGuaiOIlleggibileNonDiceAPosto()
    {
        var sano = Usb(new UsbFinto { Elenco = new() { new DispositivoUsb { Nome = "Hub", Id = "USB\\ROOT", Controller = true } } }).Rileva();
        var illeggibile = Usb(new UsbFinto()).Rileva();

        Assert.True(sano.APosto);
        Assert.False(illeggibile.Letta);
        Assert.False(illeggibile.APosto);
    }

    [Fact]
    public void LaCacheDeiCaratteriSiMetteDaParteESiRimette()
    {
        // A folder with a unique name under the system temp path, so parallel or repeated runs do
        // not collide.
        var radice = Path.Combine(Path.GetTempPath(), "braletra-caratteri-" + Guid.NewGuid().ToString("N"));
        var cache = Path.Combine(radice, "FontCache");
        Directory.CreateDirectory(cache);
        File.WriteAllText(Path.Combine(cache, "a.dat"), "x");
        File.WriteAllText(Path.Combine(cache, "b.dat"), "y");
        var windows = new ServiziFinti().Con(DottoreCaratteri.ServizioDellaCache, StatoServizio.InEsecuzione, TipoAvvio.Automatico);
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(windows, registro);
        var dottore = new DottoreCaratteri(new MondoCaratteriSuCartella(cache), cure, registro, Path.Combine(radice, "ripristini"));

        // Rebuilding with the font cache service running must empty the cache folder and leave the
        // service running afterwards.
        var esito = dottore.RicostruisciCache();

        Assert.True(esito.Riuscita);
        Assert.Empty(Directory.GetFiles(cache));
        Assert.Equal(StatoServizio.InEsecuzione, windows.Servizi[DottoreCaratteri.ServizioDellaCache].Stato);

        // Undoing the register entry from the rebuild brings both files back and marks that entry
        // as undone in the register.
        var annullo = cure.Annulla(esito.Voce);

        Assert.True(annullo.Riuscita);
        Assert.Equal(2, Directory.GetFiles(cache).Length);
        Assert.True(registro.Trova(esito.Voce.Id).Annullata);
    }

    [Fact]
    public void LaCuraCheChiedeIlRiavvioSiRiverificaDopoConLaDiagnosiDelDottore()
    {
        var registro = ServiziFinti.RegistroNuovo();
        var r = new Risoluzione
        {
            Chiave = ChiaviRisoluzione.UsbRipara, Titolo = "USB", Esegui = () => true,
            Rilettura = ok => new EsitoRisoluzione { Stato = StatoEsito.Riuscita, ServeRiavvio = true },
        };
        // ChiudeAlRiavvio wraps the resolution so that running it and rereading with ServeRiavvio
        // records one register entry tagged for a check after restart.
        CatalogoRisoluzioni.ChiudeAlRiavvio(r, () => registro);
        Assert.True(r.Esegui!());
        r.Rilettura!(true);
        var voce = registro.Elenco().Single();
        Assert.Equal(DopoIlRiavvio.DelGuaio(ChiaviRisoluzione.UsbRipara), voce.DopoIlRiavvio);

        var mondo = new UsbFinto { Elenco = new() { new DispositivoUsb { Nome = "Hub", Id = "USB\\ROOT", Controller = true } } };
        LettureDopoIlRiavvio Letture(DateTime avvio) => new()
        {
            UltimoAvvio = avvio,
            Diagnosi = chiave => chiave == ChiaviRisoluzione.UsbRipara ? Usb(mondo).Rileva() : null!,
        };

        // A last boot one hour before the cure means no restart has happened since, so the pass
        // returns no notices.
        Assert.Empty(DopoIlRiavvio.Giro(registro, () => Letture(voce.Quando.AddHours(-1))));
        // A boot one second from now counts as after the cure. The USB world is clean, so the
        // single notice has level 0 and the entry is marked as succeeded after restart.
        var avvisi = DopoIlRiavvio.Giro(registro, () => Letture(DateTime.Now.AddSeconds(1)));

        var (id, avviso) = Assert.Single(avvisi);
        Assert.Equal(voce.Id, id);
        Assert.Equal(0, avviso.Livello);
        Assert.True(registro.Trova(voce.Id).RiuscitaDopoIlRiavvio);
        registro.SegnaNotificatoDopoIlRiavvio(voce.Id);
        // Once the entry is marked as notified, the pass returns nothing even though the readings
        // factory throws.
        Assert.Empty(DopoIlRiavvio.Giro(registro, () => throw new InvalidOperationException("niente da rileggere")));
    }

    private sealed class RicercaFinta : IMondoRicerca
    {
        /// <summary>
        /// Fixed readings: the index is present and was written now, there are no errors, and the
        /// setup value is 1, so the service state and uptime are what the cases change.
        /// </summary>
        public (bool Presente, long Mb, DateTime? Scritto) Indice() => (true, 300L * 1024 * 1024, DateTime.Now);
        public (int Errori, DateTime? Ultimo) Errori(int giorni) => (0, null);
        public int? SetupCompletato() => 1;
        public bool ImpostaSetupCompletato(int valore) => true;
        public int MettiDaParteLIndice(string cartella) => 0;
        public int RimettiLIndice(string cartella) => 0;
        public void Aspetta(int millisecondi) { }
    }

    [Fact]
    public void LaRicercaFermaDaBraleTraOAppenaAccesoNonEUnGuasto()
    {
        // The search service is stopped although set to automatic; Acceso supplies the uptime that
        // each case checks against.
        var windows = new ServiziFinti().Con(DottoreRicerca.Servizio, StatoServizio.Fermo, TipoAvvio.Automatico);
        DiagnosiRicerca Rileva(RegistroCure registro, double ore) =>
            new DottoreRicerca(windows, new RicercaFinta(), new CuraServizi(windows, registro), registro) { Acceso = () => TimeSpan.FromHours(ore) }.Rileva();
        var fermataDaNoi = ServiziFinti.RegistroNuovo();
        // A successful process-calming cure that records the search service as the service it
        // stopped, which the doctor should recognise as its own pause.
        fermataDaNoi.Registra(new VoceCura { Chiave = ChiaviRisoluzione.ProcessoCalma, Ripristino = DottoreProcesso.RipristinoServizio, Riuscita = true, Dati = new() { ["servizio"] = DottoreRicerca.Servizio } });

        // After three hours of uptime, a stopped search service is trouble unless the register
        // shows the app stopped it; at 0.05 hours, which is three minutes, it is not trouble yet.
        var ferma = Rileva(ServiziFinti.RegistroNuovo(), 3);
        var messaInPausa = Rileva(fermataDaNoi, 3);
        var appenaAcceso = Rileva(ServiziFinti.RegistroNuovo(), 0.05);

        Assert.True(ferma.InDifficolta);
        Assert.True(ferma.Ha("servizio-fermo:" + DottoreRicerca.Servizio));
        Assert.True(messaInPausa.Ha("servizio-fermato-da-braletra"));
        Assert.False(messaInPausa.InDifficolta);
        Assert.False(appenaAcceso.InDifficolta);
    }
}
