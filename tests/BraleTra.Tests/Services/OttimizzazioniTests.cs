using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Services;

public class OttimizzazioniTests
{
    private static (OptimizationService Servizio, Dictionary<string, string> Registro) Servizio()
    {
        var cartella = Path.Combine(Path.GetTempPath(), "ottimizzazioni-" + Guid.NewGuid().ToString("N"));
        var registro = new Dictionary<string, string> { [@"Control Panel\Desktop\MenuShowDelay"] = "400" };
        var servizio = new OptimizationService
        {
            Prima = new VelocizzaPrima(Path.Combine(cartella, "prima.json")),
            Scelte = () => new Eccezioni(Path.Combine(cartella, "eccezioni.json")),
            LeggiValore = (chiave, nome) => registro.TryGetValue(chiave + "\\" + nome, out var v) ? v : "",
            ScriviValore = (chiave, nome, valore, _) => { if (valore.Length == 0) registro.Remove(chiave + "\\" + nome); else registro[chiave + "\\" + nome] = valore; },
        };
        return (servizio, registro);
    }

    [Fact]
    public void UnaRegolazioneApplicataSiAnnullaColValoreDiPrima()
    {
        var (servizio, registro) = Servizio();
        var menu = servizio.GetOptimizations().Single(o => o.Id == "menu-pronti");
        Assert.False(menu.IsApplied);

        Assert.True(servizio.Toggle(menu, out _));
        Assert.True(menu.IsApplied);
        Assert.Equal("50", registro[@"Control Panel\Desktop\MenuShowDelay"]);
        Assert.True(servizio.GetOptimizations().Single(o => o.Id == "menu-pronti").IsApplied);

        Assert.True(servizio.Toggle(menu, out _));
        Assert.False(menu.IsApplied);
        Assert.Equal("400", registro[@"Control Panel\Desktop\MenuShowDelay"]);
        Assert.False(servizio.TenutoComeLaPersona);
    }

    [Fact]
    public void UnValoreCambiatoAManoDopoResta()
    {
        var (servizio, registro) = Servizio();
        var menu = servizio.GetOptimizations().Single(o => o.Id == "menu-pronti");
        servizio.Toggle(menu, out _);
        registro[@"Control Panel\Desktop\MenuShowDelay"] = "200";

        Assert.True(servizio.Toggle(menu, out _));
        Assert.Equal("200", registro[@"Control Panel\Desktop\MenuShowDelay"]);
        Assert.True(servizio.TenutoComeLaPersona);
    }
}
