/*
 * Checks that FattoDaMostrare returns an empty string when a fact repeats what the first text
 * already says (24 GB free), and returns the fact unchanged otherwise.
 */
using BraleTra.Cervello;
using Xunit;

namespace BraleTra.Tests.Cervello;

public class NienteDueVolteTests
{
    [Fact]
    public void UnFattoGiaDettoNonSiRipete()
    {
        Assert.Equal("", NienteDueVolte.FattoDaMostrare("Il disco C: ha 24 GB liberi.", "24 GB liberi su 256"));
        Assert.Equal("3 programmi all'avvio", NienteDueVolte.FattoDaMostrare("Il disco C: ha 24 GB liberi.", "3 programmi all'avvio"));
    }
}
