using BraleTra.Helpers;
using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Pages;

/// <summary>
/// Le impostazioni come le tiene la pagina: SettingsViewModel scrive ogni scelta in
/// AppSettings.Current e la salva in settings.json; un modello nuovo, dopo la rilettura del file,
/// parte da AppSettings.Current e dalle soglie che <see cref="SoglieSentinella.Da"/> ne ricava.
/// (Il modello stesso non si costruisce qui: il suo tema legge i colori di WPF.)
/// </summary>
public class ImpostazioniTests
{
    [Fact]
    public void LeImpostazioniSiSalvanoESiRileggono()
    {
        bool faccia = AppSettings.Current.FacciaAssistente;
        int soglia = AppSettings.Current.SentinellaSpazioPercento;
        try
        {
            AppSettings.Current.FacciaAssistente = !faccia;
            AppSettings.Current.SentinellaSpazioPercento = soglia == 12 ? 13 : 12;
            int scelta = AppSettings.Current.SentinellaSpazioPercento;
            AppSettings.Current.Save();

            AppSettings.Ricarica();
            Assert.Equal(!faccia, AppSettings.Current.FacciaAssistente);
            Assert.Equal(scelta, SoglieSentinella.Da(AppSettings.Current).SpazioPercentoLibero);

            // Fuori dai limiti si tiene il più vicino: 3-30 per cento.
            AppSettings.Current.SentinellaSpazioPercento = 90;
            AppSettings.Current.Save();
            AppSettings.Ricarica();
            Assert.Equal(30, SoglieSentinella.Da(AppSettings.Current).SpazioPercentoLibero);
        }
        finally
        {
            AppSettings.Current.FacciaAssistente = faccia;
            AppSettings.Current.SentinellaSpazioPercento = soglia;
            AppSettings.Current.Save();
        }
    }
}
