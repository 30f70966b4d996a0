/*
 * Tests CuraServizi, which changes services through IServiziDiWindows and records each change in a
 * registry so it can be undone. It runs against ServiziFinti, a fake that counts changes and
 * stops. The cases cover refused security services and no new restart for a service that stopped
 * right after being started. They also cover undo handlers with partial undo, and the path from
 * DottoreServizi finding a disabled service to re-enabling it and undoing that. The last case has
 * MotoreRisoluzioni run a cure only after confirmation and read the result back.
 */
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

public class CuraServiziTests
{
    [Fact]
    public void IServiziDiSicurezzaNonSiToccano()
    {
        var windows = new ServiziFinti().Con("WinDefend", StatoServizio.Fermo, TipoAvvio.Disabilitato);
        var cure = new CuraServizi(windows, ServiziFinti.RegistroNuovo());

        // Both the re-enable path and the stop-work-restart path refuse WinDefend, and the zero
        // counters show that no call reached the fake.
        Assert.True(cure.Riattiva("WinDefend").Rifiutata);
        Assert.True(cure.FermaLavoraRiavvia("WinDefend", () => true).Rifiutata);
        Assert.Equal(0, windows.Cambi);
        Assert.Equal(0, windows.Fermate);
    }

    [Fact]
    public void ChiSiRifermaSubitoDopoEssereStatoAvviatoNonSiRiavviaAncora()
    {
        var windows = new ServiziFinti().Con("Spooler", StatoServizio.Fermo, TipoAvvio.Automatico);
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(windows, registro);
        Assert.True(cure.Avvia("Spooler").Riuscita);
        // The test stops the service by hand right after a successful start, as if it had stopped
        // again on its own. Riavvia then refuses and leaves it stopped.
        windows.Servizi["Spooler"].Stato = StatoServizio.Fermo;

        var esito = cure.Riavvia("Spooler");

        Assert.True(esito.Rifiutata);
        Assert.Equal(StatoServizio.Fermo, windows.Servizi["Spooler"].Stato);
    }

    [Fact]
    public void LAnnulloPassaAChiHaScrittoLaVoceETieneQuelloCheResta()
    {
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(new ServiziFinti(), registro);
        var resta = new Dictionary<string, string> { ["id"] = "2" };
        // The handler registered for "prova" acts out a partial undo: it fails and reports that id
        // 2 still needs undoing.
        cure.Annullatori["prova"] = _ => new EsitoCura { Riuscita = false, DatiRimasti = resta, Testo = "a metà" };
        var voce = registro.Registra(new VoceCura { Chiave = "prova.cura", Ripristino = "prova", Riuscita = true, Dati = new() { ["id"] = "1|2" } });

        Assert.Equal("a metà", cure.Annulla(voce).Testo);
        // After the partial undo the entry keeps only the remaining id and stays not undone, so a
        // later undo can retry. An entry whose Ripristino has no handler is refused.
        Assert.Equal("2", registro.Trova(voce.Id).Dati["id"]);
        Assert.False(registro.Trova(voce.Id).Annullata);
        Assert.True(cure.Annulla(new VoceCura { Ripristino = "sconosciuto" }).Rifiutata);
    }

    /// <summary>
    /// Adapts the fake services to the doctor's read interface, exposing only Spooler.
    /// </summary>
    private sealed class ServiziLetti(IServiziDiWindows w) : IMondoServizi
    {
        public FattiServizi Leggi() => new() { Servizi = { w.Leggi("Spooler") } };
    }

    [Fact]
    public void IlServizioCheIlDottoreTrovaDisattivatoSiRiattivaESiAnnulla()
    {
        var windows = new ServiziFinti().Con("Spooler", StatoServizio.Fermo, TipoAvvio.Disabilitato);
        var registro = ServiziFinti.RegistroNuovo();
        var cure = new CuraServizi(windows, registro);
        var dottore = new DottoreServizi(new ServiziLetti(windows));
        var d = dottore.Rileva();
        Assert.True(d.InDifficolta);
        // The doctor flags the disabled Spooler under a lowercase key and names it as the service
        // to re-enable.
        Assert.True(d.Ha("servizio-disattivato:spooler"));

        Assert.True(cure.Riattiva(d.ServizioDaRiattivare).Riuscita);

        Assert.Equal(TipoAvvio.Automatico, windows.Servizi["Spooler"].Avvio);
        Assert.True(dottore.Rileva().APosto);
        // Exactly one entry is undoable. It stores the startup type before the change,
        // Disabilitato, which Annulla puts back, so the doctor sees the problem again.
        var voce = registro.Elenco().Single(v => v.Annullabile);
        Assert.Equal(TipoAvvio.Disabilitato, voce.AvvioPrima);
        Assert.True(cure.Annulla(voce).Riuscita);
        Assert.True(registro.Trova(voce.Id).Annullata);
        Assert.True(dottore.Rileva().InDifficolta);
    }

    [Fact]
    public async Task IlMotoreApplicaLaCuraSoloDopoLaConfermaELaRilegge()
    {
        var windows = new ServiziFinti().Con("Spooler", StatoServizio.Fermo, TipoAvvio.Automatico);
        var cure = new CuraServizi(windows, ServiziFinti.RegistroNuovo());
        EsitoCura? ultimo = null;
        // Esegui starts the service and keeps the result in ultimo. Rilettura then checks that the
        // service really runs before reporting success.
        var r = new Risoluzione
        {
            Chiave = ChiaviRisoluzione.Servizio(ChiaviRisoluzione.ServizioAvvia, "Spooler"), Titolo = "Avvio", MinutiMassimi = 1,
            Esegui = () => (ultimo = cure.Avvia("Spooler")).Riuscita,
            Rilettura = ok => new EsitoRisoluzione { Stato = ok && windows.Leggi("Spooler").Stato == StatoServizio.InEsecuzione ? StatoEsito.Riuscita : StatoEsito.NonRiuscita, Testo = ultimo?.Testo ?? "" },
        };
        bool risposta = false;
        // Conferma reads risposta at call time, so the same engine is refused first and allowed
        // later. The restore-point hook always reports success.
        var motore = new MotoreRisoluzioni { Conferma = (_, _, _) => risposta, PuntoDiRipristino = _ => true };

        var rifiutata = await motore.Applica(r);

        Assert.Equal(StatoEsito.Annullata, rifiutata.Stato);
        // A refusal gives Annullata, and Esegui never ran, since ultimo stays null and the service
        // stays stopped.
        Assert.Null(ultimo);
        Assert.Equal(StatoServizio.Fermo, windows.Servizi["Spooler"].Stato);

        risposta = true;
        var fatta = await motore.Applica(r);

        Assert.Equal(StatoEsito.Riuscita, fatta.Stato);
        Assert.Equal(StatoServizio.InEsecuzione, windows.Servizi["Spooler"].Stato);
    }
}
