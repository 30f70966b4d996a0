using BraleTra.Services.Traguardi;
using Xunit;

namespace BraleTra.Tests.Guasti;

/// <summary>La riga del prossimo livello dice il livello dopo quello ottenuto.</summary>
public class ProssimoLivelloTests
{
    [Fact]
    public void DopoIlBronzoVieneLArgento()
    {
        var d = new DatiTraguardi { Ottenute = { ["backup"] = new() { ["bronzo"] = "2025-01-01" } } };
        var medaglia = Assert.Single(RegoleTraguardi.Medaglie(d), m => m.Id == "backup");
        Assert.Matches("^0 .*(argento|silver)$", medaglia.ProssimaTesto);
    }
}
