using BraleTra.Helpers;
using BraleTra.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BraleTra.Tests.Pages2;

/// <summary>
/// Le impostazioni come le tiene la pagina: il modello viene dai servizi dell'app, scrive in
/// settings.json e un modello nuovo, dopo la rilettura del file, ritrova i valori.
/// </summary>
public class ImpostazioniTests
{
    private static SettingsViewModel Impostazioni() =>
        ServiceConfig.Build().GetRequiredService<SettingsViewModel>();

    [Fact]
    public void LeImpostazioniSiSalvanoESiRileggono()
    {
        var vm = Impostazioni();
        bool faccia = vm.FacciaAssistente;
        int soglia = vm.SogliaSpazioPercento;
        try
        {
            vm.FacciaAssistente = !faccia;
            vm.SogliaSpazioPercento = soglia == 12 ? 13 : 12;
            int scelta = vm.SogliaSpazioPercento;

            AppSettings.Ricarica();
            var riletto = Impostazioni();
            Assert.Equal(!faccia, riletto.FacciaAssistente);
            Assert.Equal(scelta, riletto.SogliaSpazioPercento);

            // Fuori dai limiti si tiene il più vicino: 3-30 per cento.
            riletto.SogliaSpazioPercento = 90;
            AppSettings.Ricarica();
            Assert.Equal(30, Impostazioni().SogliaSpazioPercento);
        }
        finally
        {
            vm.FacciaAssistente = faccia;
            vm.SogliaSpazioPercento = soglia;
        }
    }
}
