/*
 * Checks the tile levels. A tile keeps its alert level only if one of its areas is in the list of
 * areas with something to do, otherwise it drops to informazione, while ok stays ok. The memory
 * tile turns da-sistemare into informazione.
 */
using BraleTra.ViewModels;
using Xunit;

namespace BraleTra.Tests.Pages;

public class CruscottoTests
{
    [Fact]
    public void UnaTesseraChiedeUnInterventoSoloSeLaSuaAreaHaUnaCosaDaFare()
    {
        var aree = new[] { "pulizia" };
        Assert.Equal("da-sistemare", DashboardViewModel.TesseraSenzaCosa("da-sistemare", aree, "spazio", "pulizia"));
        Assert.Equal("informazione", DashboardViewModel.TesseraSenzaCosa("da-guardare", aree, "avvio"));
        Assert.Equal("ok", DashboardViewModel.TesseraSenzaCosa("ok", System.Array.Empty<string>(), "spazio"));
        Assert.Equal("informazione", DashboardViewModel.TesseraDellaMemoria("da-sistemare"));
    }
}
