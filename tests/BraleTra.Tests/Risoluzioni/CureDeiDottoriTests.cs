/*
 * Tests that each doctor's cure really changes a fake world, and that CuraServizi.Annulla, given
 * the registry entry the cure returned, puts that world back and marks the entry as undone in the
 * registry. Each test wires up the same parts: a fake IMondo world that changes its own fields or
 * a temp folder, a ServiziFinti service table, a fresh registry from ServiziFinti.RegistroNuovo,
 * and a CuraServizi over both, all handed to the doctor. The sequence is Rileva to see the
 * problem, the cure to fix it, Rileva again to see it gone, then Annulla and a check that the
 * first state is back. Several fakes return copies from their reading methods, so a doctor can
 * change their state only through the mutating methods.
 */
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

/// <summary>Le cure dei dottori e il loro annullo, attraverso CuraServizi e RegistroCure.</summary>
public class CureDeiDottoriTests
{
    /// <summary>
    /// Each call gives a folder path under the temp directory, made unique by a 32-hex-digit GUID,
    /// so tests that move files never share a folder; the path is not created here, and the fakes
    /// create it on their first move.
    /// </summary>
    private static string Cartella() => Path.Combine(Path.GetTempPath(), "braletra-cure-" + Guid.NewGuid().ToString("N"));

    /// <summary>Una stampante con la sua coda: i documenti si spostano davvero in una cartella e tornano.</summary>
    private sealed class StampaFinta : IMondoStampa
    {
        /// <summary>
        /// Queue of file names. Stampanti reports its count as both Lavori and LavoriInErrore, so
        /// emptying the queue clears both numbers at once.
        /// </summary>
        public List<string> Coda = new();
        public List<StampanteLetta> Stampanti() => new()
        {
            new StampanteLetta { Nome = "HP", Predefinita = true, Lavori = Coda.Count, LavoriInErrore = Coda.Count },
        };
        public bool Ping(string indirizzo) => true;
        public List<string> FileDellaCoda() => Coda.ToList();
        public bool ImpostaPausa(string stampante, bool inPausa) => true;
        public bool ImpostaOffline(string stampante, bool offline) => true;
        /// <summary>
        /// Writes one empty file per queued name into the folder, then empties the queue and
        /// returns how many names moved, which is 2 in the test.
        /// </summary>
        public int MettiDaParteLaCoda(string cartella)
        {
            Directory.CreateDirectory(cartella);
            foreach (var f in Coda) File.WriteAllText(Path.Combine(cartella, f), "");
            int n = Coda.Count;
            Coda.Clear();
            return n;
        }
        public int RimettiLaCoda(string cartella)
        {
            // Takes back every file name found in the folder. The files stay on disk; only their
            // names are appended to the queue.
            var tornati = Directory.GetFiles(cartella).Select(Path.GetFileName).ToList();
            Coda.AddRange(tornati!);
            return tornati.Count;
        }
        /// <summary>
        /// Returns at once, so doctors that pause between steps run without delay in tests.
        /// </summary>
        public void Aspetta(int millisecondi) { }
    }

    [Fact]
    public void LaCodaBloccataSiMetteDaParteEDaCosaECambiatoTorna()
    {
        // Two queue files; after the repair the queue must be empty, and after the undo both names
        // must be back, giving the expected count of 2.
        var mondo = new StampaFinta { Coda = { "00001.SPL", "00001.SHD" } };
        // The spooler service starts running and automatic; after the repair it is expected to be
        // running again.
        var windows = new ServiziFinti().Con("Spooler", StatoServizio.InEsecuzione, TipoAvvio.Automatico);
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(windows, registro);
        var dottore = new DottoreStampa(windows, mondo, cure, registro, Cartella());
        var d = dottore.Rileva();
        Assert.True(d.InDifficolta);
        Assert.True(d.Ha("coda-bloccata"));

        var esito = dottore.Ripara();

        Assert.True(esito.Riuscita);
        Assert.Empty(mondo.Coda);
        Assert.True(dottore.Rileva().APosto);
        Assert.Equal(StatoServizio.InEsecuzione, windows.Servizi["Spooler"].Stato);

        // Annulla takes the Voce the repair returned; looking up that entry's Id in the registry
        // must then show Annullata.
        Assert.True(cure.Annulla(esito.Voce).Riuscita);
        Assert.Equal(2, mondo.Coda.Count);
        Assert.True(registro.Trova(esito.Voce.Id).Annullata);
    }

    /// <summary>I programmi all'avvio: si mettono da parte e si rimettono; uno può rifiutarsi di tornare.</summary>
    private sealed class AvvioFinto : IMondoAvvioLento
    {
        public List<ProgrammaAllAvvio> Elenco = new();
        public string NonTorna = "";
        /// <summary>
        /// Fixed boot times of 90 and 95 seconds; these are the only boot figures the doctor can
        /// read.
        /// </summary>
        public (double Solito, double UltimaVolta) SecondiDiAccensione() => (90, 95);
        /// <summary>
        /// Returns copies, so the doctor can change Attivo only through Disattiva and Riattiva.
        /// </summary>
        public List<ProgrammaAllAvvio> Programmi() => Elenco.Select(p => new ProgrammaAllAvvio { Nome = p.Nome, Attivo = p.Attivo, Pesante = p.Pesante }).ToList();
        public bool? AvvioRapido() => true;
        public bool DiscoDiSistemaMeccanico() => false;
        /// <summary>
        /// Single throws if the name is missing or appears twice, so the doctor must pass a name
        /// exactly as listed.
        /// </summary>
        public bool Disattiva(string nome, out string messaggio) { messaggio = ""; Elenco.Single(p => p.Nome == nome).Attivo = false; return true; }
        public bool Riattiva(string nome, out string messaggio)
        {
            // A name equal to NonTorna makes Riattiva fail with a message and leave that program
            // disabled; the test uses this to make the undo fail halfway.
            messaggio = nome == NonTorna ? "accesso negato" : "";
            if (nome == NonTorna) return false;
            Elenco.Single(p => p.Nome == nome).Attivo = true;
            return true;
        }
    }

    [Fact]
    public void IProgrammiPesantiSiMettonoDaParteEAnnullareAMetaTieneSoloQuelloCheManca()
    {
        // Two programs, both marked Pesante; after the repair every entry is expected to be
        // inactive.
        var mondo = new AvvioFinto { Elenco = { new() { Nome = "Dropbox", Pesante = true }, new() { Nome = "Steam", Pesante = true } } };
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(new ServiziFinti(), registro);
        var dottore = new DottoreAvvioLento(mondo, cure, registro);
        var d = dottore.Rileva();
        Assert.True(d.Ha("programmi-all-avvio"));
        Assert.True(d.Ha("accensione-lenta"));

        var esito = dottore.Ripara();

        Assert.True(esito.Riuscita);
        Assert.All(mondo.Elenco, p => Assert.False(p.Attivo));
        Assert.False(dottore.Rileva().Ha("programmi-all-avvio"));

        // The second program now refuses to come back. The undo is expected to fail overall, yet
        // the first program is re-enabled, and the entry stays not undone with its voci data
        // reduced to the one name still missing.
        mondo.NonTorna = "Steam";
        var annullo = cure.Annulla(esito.Voce);

        Assert.False(annullo.Riuscita);
        Assert.True(mondo.Elenco.Single(p => p.Nome == "Dropbox").Attivo);
        var resta = registro.Trova(esito.Voce.Id);
        Assert.False(resta.Annullata);
        Assert.Equal("Steam", resta.Dati["voci"]);

        // With NonTorna cleared, a second Annulla on the kept entry restores the rest and marks
        // the entry undone.
        mondo.NonTorna = "";
        Assert.True(cure.Annulla(resta).Riuscita);
        Assert.True(registro.Trova(esito.Voce.Id).Annullata);
        Assert.All(mondo.Elenco, p => Assert.True(p.Attivo));
    }

    /// <summary>Le schede video: pnputil le accende e le spegne davvero, e il codice d'errore lo dice.</summary>
    private sealed class VideoFinto : IMondoVideo
    {
        public List<SchedaVideo> Elenco = new();
        /// <summary>
        /// Returns copies, so error codes change only through Pnputil.
        /// </summary>
        public List<SchedaVideo> Schede() => Elenco.Select(v => new SchedaVideo { Nome = v.Nome, Id = v.Id, CodiceErrore = v.CodiceErrore }).ToList();
        public (int quanti, DateTime? ultimo) RipristiniDriver(int giorni) => (0, null);
        public DateTime? UltimoAggiornamentoWindows(int giorni) => null;
        /// <summary>
        /// argomenti[0] is the switch and argomenti[1] the device Id. Enable writes error code 0,
        /// disable writes 22, any other switch changes nothing, and the result is always a default
        /// EsitoComando.
        /// </summary>
        public EsitoComando Pnputil(params string[] argomenti)
        {
            var v = Elenco.Single(x => x.Id == argomenti[1]);
            if (argomenti[0] == "/enable-device") v.CodiceErrore = 0;
            if (argomenti[0] == "/disable-device") v.CodiceErrore = 22;
            return new EsitoComando();
        }
        public void Aspetta(int millisecondi) { }
    }

    [Fact]
    public void LaSchedaVideoSpentaSiRiaccendeESiRispegneDaCosaECambiato()
    {
        // Starts at code 22, the same value the fake writes on disable, so the undo can be checked
        // by comparing back to 22.
        var mondo = new VideoFinto { Elenco = { new SchedaVideo { Nome = "GeForce", Id = "PCI\\VEN_10DE", CodiceErrore = 22 } } };
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(new ServiziFinti(), registro);
        var dottore = new DottoreVideo(mondo, cure, registro);
        Assert.True(dottore.Rileva().Ha("scheda-disattivata"));

        var esito = dottore.Ripara();

        Assert.True(esito.Riuscita);
        Assert.Equal(0, mondo.Elenco[0].CodiceErrore);
        Assert.False(dottore.Rileva().Ha("scheda-disattivata"));
        Assert.True(cure.Annulla(esito.Voce).Riuscita);
        Assert.Equal(22, mondo.Elenco[0].CodiceErrore);
        Assert.True(registro.Trova(esito.Voce.Id).Annullata);
    }

    /// <summary>Le uscite audio: lo stato si imposta e si rilegge.</summary>
    private sealed class AudioFinto : IMondoAudio
    {
        /// <summary>
        /// The field is readonly, but the dictionary is mutable; the object initializer in the test
        /// adds its entries.
        /// </summary>
        public readonly Dictionary<string, int> Stati = new();
        public List<SchedaAudio> Schede() => new() { new SchedaAudio { Nome = "Realtek", Id = "HDAUDIO\\X" } };
        /// <summary>
        /// Reports each endpoint with its current state; ImpostaStatoUscita writes the state back,
        /// so a repair and its undo can be read back here.
        /// </summary>
        public List<UscitaAudio> Uscite() => Stati.Select(kv => new UscitaAudio { Nome = "Altoparlanti", Id = kv.Key, Stato = kv.Value }).ToList();
        public EsitoComando AbilitaDispositivo(string id, bool abilita) => new();
        public bool ImpostaStatoUscita(string id, int stato) { Stati[id] = stato; return true; }
        public void Aspetta(int millisecondi) { }
    }

    [Fact]
    public void LUscitaAudioDisattivataSiRiattivaESiRimetteComEra()
    {
        // The endpoint starts at 0x10000002. The test expects the repair to set 0x10000001 and the
        // undo to restore 0x10000002; the values are only compared.
        var mondo = new AudioFinto { Stati = { ["{0.0.0}"] = 0x10000002 } };
        // Both audio services start running and automatic, so only the endpoint state is out of
        // place.
        var windows = new ServiziFinti()
            .Con("Audiosrv", StatoServizio.InEsecuzione, TipoAvvio.Automatico)
            .Con("AudioEndpointBuilder", StatoServizio.InEsecuzione, TipoAvvio.Automatico);
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(windows, registro);
        var dottore = new DottoreAudio(windows, mondo, cure, registro);
        Assert.True(dottore.Rileva().Ha("uscita-disattivata"));

        var esito = dottore.Ripara();

        Assert.True(esito.Riuscita);
        Assert.Equal(0x10000001, mondo.Stati["{0.0.0}"]);
        Assert.True(cure.Annulla(esito.Voce).Riuscita);
        Assert.Equal(0x10000002, mondo.Stati["{0.0.0}"]);
        Assert.True(registro.Trova(esito.Voce.Id).Annullata);
    }

    /// <summary>Esplora file con la sua cache: i file si spostano davvero nella cartella data e tornano.</summary>
    private sealed class EsploraFinto : IMondoEsplora
    {
        /// <summary>
        /// The count drives the reported size: 1200 files × 512 KiB = 629,145,600 bytes, which is
        /// 600 MiB.
        /// </summary>
        public int FileInCache = 1200;
        public bool Acceso = true;
        public bool InEsecuzione() => Acceso;
        public long MemoriaMb() => 90;
        public (int, int, DateTime?) Guai(int giorni) => (0, 0, null);
        /// <summary>
        /// The 512L literal keeps the multiplication in long arithmetic.
        /// </summary>
        public (long, int) Cache() => (FileInCache * 512L * 1024, FileInCache);
        public EsitoComando Riavvia() => new();
        /// <summary>
        /// Ferma and Avvia only toggle Acceso; after the undo the test expects it back to true.
        /// </summary>
        public bool Ferma() { Acceso = false; return true; }
        public bool Avvia() { Acceso = true; return true; }
        /// <summary>
        /// Writes FileInCache empty files into the folder, then sets the count to zero so the next
        /// Rileva sees an empty cache.
        /// </summary>
        public int MettiDaParteLaCache(string cartella)
        {
            Directory.CreateDirectory(cartella);
            for (int i = 0; i < FileInCache; i++) File.WriteAllText(Path.Combine(cartella, "thumbcache_" + i + ".db"), "");
            int n = FileInCache;
            FileInCache = 0;
            return n;
        }
        public int RimettiLaCache(string cartella)
        {
            // Deletes each file it finds and adds their number back, so after the undo FileInCache
            // returns to 1200.
            var file = Directory.GetFiles(cartella);
            foreach (var f in file) File.Delete(f);
            FileInCache += file.Length;
            return file.Length;
        }
        public void Aspetta(int millisecondi) { }
    }

    [Fact]
    public void LaCacheGrandeDiEsploraSiMetteDaParteESiRimette()
    {
        var mondo = new EsploraFinto();
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(new ServiziFinti(), registro);
        var dottore = new DottoreEsplora(mondo, cure, registro, Cartella());
        Assert.True(dottore.Rileva().Ha("cache-grande"));

        // The cache cure is RicostruisciCache, not Ripara.
        var esito = dottore.RicostruisciCache();

        Assert.True(esito.Riuscita);
        Assert.False(dottore.Rileva().Ha("cache-grande"));
        Assert.True(cure.Annulla(esito.Voce).Riuscita);
        Assert.Equal(1200, mondo.FileInCache);
        Assert.True(mondo.Acceso);
        Assert.True(registro.Trova(esito.Voce.Id).Annullata);
    }

    /// <summary>Gli adattatori Bluetooth: pnputil li accende e li spegne davvero.</summary>
    private sealed class BluetoothFinto : IMondoBluetooth
    {
        /// <summary>
        /// A null Elenco stands for an unreadable device manager: Dispositivi then throws
        /// InvalidOperationException.
        /// </summary>
        public List<DispositivoBluetooth>? Elenco;
        public List<DispositivoBluetooth> Dispositivi() =>
            Elenco?.Select(d => new DispositivoBluetooth { Nome = d.Nome, Id = d.Id, CodiceErrore = d.CodiceErrore, Adattatore = d.Adattatore }).ToList()
            ?? throw new InvalidOperationException("Gestione dispositivi non risponde");
        public bool? ModalitaAereo() => false;
        public EsitoComando Pnputil(params string[] argomenti)
        {
            // Pnputil assumes Elenco was set; the unreadable case only calls Rileva.
            var d = Elenco!.Single(x => x.Id == argomenti[1]);
            if (argomenti[0] == "/enable-device") d.CodiceErrore = 0;
            if (argomenti[0] == "/disable-device") d.CodiceErrore = 22;
            return new EsitoComando();
        }
        public void Aspetta(int millisecondi) { }
    }

    [Fact]
    public void LAdattatoreBluetoothSpentoSiRiaccendeESiRispegneIlleggibileNonEAPosto()
    {
        // One adapter starting at code 22, the value the fake writes on disable.
        var mondo = new BluetoothFinto { Elenco = new() { new DispositivoBluetooth { Nome = "Intel Wireless Bluetooth", Id = "USB\\VID_8087", Adattatore = true, CodiceErrore = 22 } } };
        var windows = new ServiziFinti().Con("bthserv", StatoServizio.InEsecuzione, TipoAvvio.Manuale).Con("BTAGService", StatoServizio.InEsecuzione, TipoAvvio.Manuale);
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(windows, registro);
        var dottore = new DottoreBluetooth(windows, mondo, cure, registro);
        Assert.True(dottore.Rileva().Ha("adattatore-disattivato"));

        var esito = dottore.Ripara();

        Assert.True(esito.Riuscita);
        Assert.True(dottore.Rileva().APosto);
        Assert.True(cure.Annulla(esito.Voce).Riuscita);
        Assert.Equal(22, mondo.Elenco[0].CodiceErrore);
        // A fresh BluetoothFinto has a null Elenco, so reading throws; the doctor must report
        // Letta false and must not count this as APosto.
        var illeggibile = new DottoreBluetooth(windows, new BluetoothFinto(), cure, registro).Rileva();
        Assert.False(illeggibile.Letta);
        Assert.False(illeggibile.APosto);
    }

    /// <summary>OneDrive col criterio che lo blocca: il criterio si scrive e si rilegge.</summary>
    private sealed class OneDriveFinto : IMondoOneDrive
    {
        /// <summary>
        /// Criterio 1 is what Leggi reports as blocked; the cure is expected to clear it to null,
        /// and the undo to write 1 back.
        /// </summary>
        public int? Criterio = 1;
        public bool? InDominio = false;
        public bool Acceso;
        public FattiOneDrive Leggi() => new() { Installato = true, Account = true, BloccatoDaCriterio = Criterio == 1, InDominio = InDominio, InEsecuzione = Acceso };
        /// <summary>
        /// Avvia succeeds only while Criterio is not 1.
        /// </summary>
        public bool Avvia() { Acceso = Criterio != 1; return Acceso; }
        public bool InEsecuzione() => Acceso;
        public int? LeggiCriterio() => Criterio;
        public bool ScriviCriterio(int? valore) { Criterio = valore; return true; }
        public void Aspetta(int millisecondi) { }
    }

    [Fact]
    public void IlBloccoDiOneDriveSiToglieSuUnPcDiCasaESiRimetteNonSuQuelloDellUfficio()
    {
        var mondo = new OneDriveFinto();
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(new ServiziFinti(), registro);
        // The constructor gets null! as its second argument, and the undo service is attached
        // afterwards with CollegaAnnulla.
        var dottore = new DottoreOneDrive(mondo, null!);
        dottore.CollegaAnnulla(cure);
        Assert.True(dottore.Rileva().Ha("bloccato"));

        var esito = dottore.TogliBlocco();

        Assert.True(esito.Riuscita);
        Assert.Null(mondo.Criterio);
        Assert.False(dottore.Rileva().Ha("bloccato"));
        Assert.True(cure.Annulla(esito.Voce).Riuscita);
        Assert.Equal(1, mondo.Criterio);
        Assert.True(registro.Trova(esito.Voce.Id).Annullata);

        // On a domain machine, TogliBlocco is expected to be NonAvviata and leave Criterio at 1.
        mondo.InDominio = true;
        Assert.True(dottore.TogliBlocco().NonAvviata);
        Assert.Equal(1, mondo.Criterio);
    }

    /// <summary>L'indicizzazione che occupa il processore finché il suo servizio gira.</summary>
    private sealed class ProcessoFinto : IMondoProcesso
    {
        /// <summary>
        /// Gira drives both whether the indexer process appears and what StatoDelServizio reports.
        /// </summary>
        public bool Gira = true;
        public double Minuti = 5;
        /// <summary>
        /// While Gira is true, there is one process at 90% CPU that belongs to WSearch; Minuti is
        /// reported whether it runs or not.
        /// </summary>
        public FattiProcesso Misura() => new()
        {
            Processi = Gira ? new() { new ProcessoIngordo { Pid = 10, Nome = "SearchIndexer", CpuPercento = 90, Servizi = { "WSearch" } } } : new(),
            MinutiSopraSoglia = new() { ["SearchIndexer"] = Minuti },
        };
        public bool FermaServizio(string nome, out string messaggio) { messaggio = ""; Gira = false; return true; }
        public bool AvviaServizio(string nome, out string messaggio) { messaggio = ""; Gira = true; return true; }
        /// <summary>
        /// Closing a process always fails, so the only way to calm it is stopping its service.
        /// </summary>
        public bool ChiudiProcesso(int pid, out string messaggio) { messaggio = ""; return false; }
        public IdentitaProcesso Identita(int pid) => new();
        public void Aspetta(int millisecondi) { }
        public StatoServizio StatoDelServizio(string nome) => Gira ? StatoServizio.InEsecuzione : StatoServizio.Fermo;
    }

    [Fact]
    public void LIndicizzazioneCheOccupaIlProcessoreSiSospendeESiRiavviaUnPiccoNoConta()
    {
        var mondo = new ProcessoFinto();
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(new ServiziFinti(), registro);
        var dottore = new DottoreProcesso(mondo, cure, registro);
        var d = dottore.Rileva();
        Assert.True(d.InDifficolta);
        Assert.Equal(ChiaviRisoluzione.ProcessoCalma, d.CuraConsigliata);

        var esito = dottore.Calma();

        Assert.True(esito.Riuscita);
        Assert.False(mondo.Gira);
        // FermatoDaBraleTra looks for a stop of WSearch recorded since one minute ago: there is
        // one after Calma and none after the undo.
        Assert.NotNull(registro.FermatoDaBraleTra("WSearch", DateTime.Now.AddMinutes(-1)));
        Assert.True(cure.Annulla(esito.Voce).Riuscita);
        Assert.True(mondo.Gira);
        Assert.Null(registro.FermatoDaBraleTra("WSearch", DateTime.Now.AddMinutes(-1)));

        // The service is running again after the undo, but with only 1 minute above the threshold
        // the doctor must not report difficulty.
        mondo.Minuti = 1;
        Assert.False(dottore.Rileva().InDifficolta);
    }
}
