/*
 * Checks how ContaIlQuadro counts repair cards by state. A card the user hid counts nowhere, and a
 * card that was not read is kept apart from both problems and fine cards. Only the cards that need
 * action make up the shown count and set the overall level.
 */
using BraleTra.Services.Risoluzioni;
using BraleTra.ViewModels;
using Xunit;

namespace BraleTra.Tests.Pages;

public class QuadroDelleRiparazioniTests
{
    private static GuaioVista Tessera(GravitaGuaio gravita, bool letta = true, bool nonPresente = false)
    {
        // A grave card with no cure and no grave signal turns informative (RegolaDellAzione.Applica): these have one.
        var v = new GuaioVista();
        // All cards share the same recommended cure, so they differ only in read state, severity,
        // absence and hiding.
        v.Imposta(new DiagnosiGuaio { Letta = letta, Gravita = gravita, NonPresente = nonPresente, CuraConsigliata = "rete.ripristina" });
        return v;
    }

    [Fact]
    public void SoloLeTessereNelContoSonoDaSistemareODaControllare()
    {
        var messaDaParte = Tessera(GravitaGuaio.DaGuardare);
        messaDaParte.Nascosta = true;
        var conto = DiagnosticViewModel.ContaIlQuadro(new[]
        {
            Tessera(GravitaGuaio.InDifficolta), messaDaParte, Tessera(GravitaGuaio.Nessuna),
            Tessera(GravitaGuaio.Nessuna, nonPresente: true), Tessera(GravitaGuaio.InDifficolta, letta: false),
        });

        // Of five cards, the hidden one is in no count. Conto shows only the single card to fix,
        // and that card makes Livello da-sistemare.
        Assert.Equal((1, 0, 1, 1, 1), (conto.DaSistemare, conto.DaGuardare, conto.DaSapere, conto.APosto, conto.NonRiguardano));
        Assert.Equal("da-sistemare", conto.Livello);
        Assert.Equal("1", conto.Conto);
    }
}
