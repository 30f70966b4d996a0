using BraleTra.Helpers;
using BraleTra.Tests.Base;
using BraleTra.ViewModels;
using Xunit;

namespace BraleTra.Tests.Services;

public class ResiduiSottoIProgrammiTests
{
    private static MotivoProtezione Residuo(string cartella)
        => SafetyGuard.Motivo(cartella, true, GuardiaTests.Luoghi, new[] { @"C:\BraleTra" }, residuo: true);

    [Fact]
    public void LaCartellaDelProgrammaToltoSottoProgrammiEUnResiduoLeRadiciNo()
    {
        Assert.Equal(MotivoProtezione.Nessuno, Residuo(@"C:\Program Files\FotoMagica"));
        Assert.Equal(MotivoProtezione.Nessuno, Residuo(@"C:\ProgramData\FotoMagica"));
        Assert.Equal(MotivoProtezione.Programma, Residuo(@"C:\Program Files (x86)"));
        Assert.Equal(MotivoProtezione.Windows, Residuo(@"C:\Windows\FotoMagica"));
    }
}
