using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Guasti;

/// <summary>Una scansione in cui niente si misura non dice che il computer è a posto.</summary>
public class ScansioneSenzaMisuraTests
{
    [Fact]
    public void NienteMisuratoNonETuttoAPosto()
    {
        // Without services every step fails, the measure first.
        var esito = new ScansioneRapidaService(null!, null!, null!, null!, null!, null!).Analizza();
        Assert.False(esito.TuttoAPosto);
    }
}
