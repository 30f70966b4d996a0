using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Services;

public class ResiduiTests
{
    // The scan's walk rests on Windows paths (drive roots, '\'): off Windows SafetyGuard doubts every
    // folder and keeps none, so the rule it keeps by is tried on the evidence itself.
    [Fact]
    public void SiTengonoSoloLeCartelleDelProgrammaNonQuelleDiAltriONelleQualiGiraQualcosa()
    {
        var dichiarata = new ProveResiduo { CartellaDichiarataDalProgramma = true, NomeCombaciaEsatto = true };
        var dati = new ProveResiduo { NomeCombaciaEsatto = true };
        var diUnAltro = new ProveResiduo { CartellaDichiarataDalProgramma = true, NomeCombaciaEsatto = true, RivendicataDaAltroProgramma = true };
        var inUso = new ProveResiduo { NomeCombaciaEsatto = true, InUsoAdesso = AffidabilitaResidui.QualcosaGiraDaQui(@"C:\Locale\AcmePlayer", new[] { @"C:\Locale\AcmePlayer\acme.exe" }) };

        Assert.Equal(new[] { true, true, false, false },
            new[] { dichiarata, dati, diUnAltro, inUso }.Select(AffidabilitaResidui.Proponibile));
        // The folder the program declared is the surest of all.
        Assert.Equal(100, AffidabilitaResidui.Punteggio(dichiarata));
    }
}
