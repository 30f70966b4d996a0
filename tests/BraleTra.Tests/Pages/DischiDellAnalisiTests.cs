/*
 * Checks three helpers of the space analysis page. One builds a row per real disk, with used bytes
 * never below zero. One builds the ring entries, the four largest plus one slice for the rest. The
 * third compares values so that infinite and mixed numeric types still sort.
 */
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;
using Xunit;

namespace BraleTra.Tests.Pages;

public class DischiDellAnalisiTests
{
    [Fact]
    public void UnaRigaPerDiscoConLoSpazioUsatoMaiSottoZero()
    {
        var righe = SpaceAnalyzerViewModel.RigheDeiDischi(new[]
        {
            new SceltaDisco { Chiave = @"C:\", Nome = "Windows", Lettura = new LetturaDisco { Radice = @"C:\", TotaleByte = 100, LiberiByte = 40 } },
            new SceltaDisco { Chiave = @"D:\", Nome = "Dati", Lettura = new LetturaDisco { Radice = @"D:\", TotaleByte = 50, LiberiByte = 60 } },
            new SceltaDisco { Chiave = DiscoScelto.Tutti, Nome = "Tutti", Lettura = new LetturaDisco { TotaleByte = 150, LiberiByte = 100 } },
        });

        Assert.Equal(new[] { @"C:\", @"D:\" }, righe.Select(r => r.FullPath));
        // The Tutti aggregate gets no row. C: gives 100 − 40 = 60, while D: reports more free than
        // total (50 − 60), so its used bytes go from −10 up to 0.
        Assert.Equal(new long?[] { 60, 0 }, righe.Select(r => r.Byte));
    }

    [Fact]
    public void LAnelloTieneLeQuattroPiuPesantiEMetteIlRestoInUnaPorzione()
    {
        var voci = SpaceAnalyzerViewModel.VociDellAnello(new (string, long?)[]
        {
            ("a", 10), ("b", 50), ("c", null), ("d", 30), ("e", 0), ("f", 20), ("g", 5), ("h", 40),
        });

        Assert.Equal(new[] { "b", "h", "d", "f" }, voci.Take(4).Select(v => v.Testo));
        // Null and zero entries are dropped. By size the top four are b 50, h 40, d 30 and f 20,
        // and the rest, a 10 + g 5, becomes a fifth slice of 15.
        Assert.Equal(15, voci[4].Byte);
        Assert.Equal(5, voci.Count);
        // With only a zero entry nothing is drawn, not even a rest slice.
        Assert.Empty(SpaceAnalyzerViewModel.VociDellAnello(new (string, long?)[] { ("x", 0) }));
    }

    [Fact]
    public void UnaColonnaConUnNumeroInfinitoSiOrdinaComeGliAltri()
    {
        Assert.True(OrdineElenco.ConfrontaValori(double.PositiveInfinity, 5) > 0);
        Assert.True(OrdineElenco.ConfrontaValori(1e30, 2.5m) > 0);
    }
}
