using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Start;

/// <summary>
/// Il giro della Sentinella su uno stato dato: i servizi fermi letti da AvvisiService (con la lista
/// finta al posto di Windows), il giudizio e la memoria di MotoreAvvisi, come fa GiroDegliAvvisi.
/// </summary>
public class GiroDellaSentinellaTests
{
    private static readonly DateTime Inizio = new(2025, 3, 3, 8, 0, 0, DateTimeKind.Utc);

    private static AvvisiService Servizio(params string[] fermi) =>
        new(null!, null!, null!, null!, null!, null!)
        {
            LettoreServiziFermi = () => fermi.ToList(),
            LettoreStoria = _ => "",
        };

    /// <summary>Un giro: legge, decide e, se c'è un avviso, lo ricorda come mostrato.</summary>
    private static AvvisoDaMostrare? Giro(AvvisiService avvisi, StatoAvvisi stato, DateTime adesso)
    {
        var letture = new LettureAvvisi { ServiziFermi = avvisi.LeggiServiziFermi(stato, adesso) };
        var avviso = MotoreAvvisi.Decidi(letture, new ImpostazioniAvvisi(), stato, adesso);
        if (avviso != null) MotoreAvvisi.Registra(stato, avviso, adesso);
        return avviso;
    }

    /// <summary>Il notificatore al posto della notifica di Windows: tiene quello che gli si mostra.</summary>
    private sealed class NotificaFinta : INotificatoreAvvisi
    {
        public List<AvvisoDaMostrare> Mostrati { get; } = new();
        public bool Mostra(AvvisoDaMostrare avviso, Action? quandoCliccato) { Mostrati.Add(avviso); return true; }
    }

    /// <summary>
    /// Il giro come lo fa «--sentinella» (GiroUnico): legge, mostra, ricorda in avvisi.json; il giro
    /// dopo non ripete. Il tempo passato si finge spostando indietro le date salvate.
    /// </summary>
    [Fact]
    public void IlGiroUnicoMostraERicordaQuelloCheHaDetto()
    {
        var prima = AvvisiService.CaricaStato();
        try
        {
            var stato = new StatoAvvisi();
            stato.ServiziVistiFermiUtc["Audiosrv"] = DateTime.UtcNow.AddHours(-7);
            AvvisiService.SalvaStato(stato);
            var notifica = new NotificaFinta();
            var avvisi = Servizio("Audiosrv");

            Assert.True(avvisi.GiroUnico(notifica, _ => { }, _ => { }));
            var detto = Assert.Single(notifica.Mostrati);
            Assert.Equal(TipoAvviso.Servizio, detto.Tipo);
            Assert.True(AvvisiService.CaricaStato().Ottieni(TipoAvviso.Servizio).DettoAlmenoUnaVolta);

            Assert.False(avvisi.GiroUnico(notifica, _ => { }, _ => { }));
            Assert.Single(notifica.Mostrati);
        }
        finally { AvvisiService.SalvaStato(prima); }
    }

    [Fact]
    public void UnServizioFermoAvvisaUnaVoltaEPoiTaceFinoAlSilenzio()
    {
        var stato = new StatoAvvisi();
        var avvisi = Servizio("Audiosrv");

        Assert.Null(Giro(avvisi, stato, Inizio));                          // appena visto fermo
        var primo = Giro(avvisi, stato, Inizio.AddHours(7));               // fermo da 7 ore
        Assert.NotNull(primo);
        Assert.Equal(TipoAvviso.Servizio, primo!.Tipo);
        Assert.Null(Giro(avvisi, stato, Inizio.AddDays(3)));               // stessa cosa: tace
        Assert.NotNull(Giro(avvisi, stato, Inizio.AddHours(7).AddDays(MotoreAvvisi.GiorniDiSilenzio)));
    }

    [Fact]
    public void SePeggioraAvvisaPrimaDelSilenzio()
    {
        var stato = new StatoAvvisi();
        Giro(Servizio("Audiosrv"), stato, Inizio);
        Assert.NotNull(Giro(Servizio("Audiosrv"), stato, Inizio.AddHours(7)));

        // Un secondo servizio si ferma: il livello sale e bastano i giorni di chi peggiora.
        var peggio = Servizio("Audiosrv", "EventLog");
        var quando = Inizio.AddHours(7).AddDays(MotoreAvvisi.GiorniSePeggiora);
        Giro(peggio, stato, quando.AddHours(-7));
        var secondo = Giro(peggio, stato, quando);
        Assert.NotNull(secondo);
        Assert.True(secondo!.Livello > 1);
    }
}
