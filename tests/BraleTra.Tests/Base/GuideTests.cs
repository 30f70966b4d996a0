/*
 * Checks the guide catalogue and its search. Lookup by key is exact, so a different casing or an
 * empty key returns null. The used groups come out sorted and without duplicates, and related
 * guides leave out the guide itself and stay within a cap. A tool that a guide launches becomes an
 * "e:" theme. Filtra ignores accents and case.
 */
using BraleTra.Modules;
using BraleTra.ViewModels;
using Xunit;

namespace BraleTra.Tests.Base;

public class GuideTests
{
    [Fact]
    public void OgniGuidaSiTrovaPerLaSuaChiaveEStaInUnGruppoMostrato()
    {
        foreach (var g in CatalogoGuide.Tutte)
            Assert.Same(g, CatalogoGuide.Trova(g.Chiave));
        Assert.Null(CatalogoGuide.Trova("PC-Lento"));
        Assert.Null(CatalogoGuide.Trova(""));

        var gruppi = CatalogoGuide.GruppiUsati().ToList();
        // Comparing the list with its own distinct, ordered copy checks both the order and the
        // absence of duplicates at once.
        Assert.Equal(gruppi.Distinct().OrderBy(g => g), gruppi);
        Assert.All(CatalogoGuide.Tutte, g => Assert.Contains(g.Gruppo, gruppi));
    }

    [Fact]
    public void LeGuideViciniSonoAltreEAlPiuTre()
    {
        var lento = CatalogoGuide.Trova("pc-lento");
        var vicine = GuideVicine.Di(lento);
        Assert.NotEmpty(vicine);
        Assert.True(vicine.Count <= GuideVicine.Massimo);
        Assert.DoesNotContain(vicine, v => v.Chiave == "pc-lento");
        Assert.Empty(GuideVicine.Di(null));
    }

    [Fact]
    public void LoStrumentoCheUnaGuidaAvviaNeFaUnTema()
    {
        Assert.Contains("e:" + AzioneGuida.VerificaDisco, GuideVicine.Temi(CatalogoGuide.Trova("disco-rotto")!));
        Assert.DoesNotContain(GuideVicine.Temi(CatalogoGuide.Trova("pc-lento")!), t => t.StartsWith("e:"));
    }

    [Fact]
    public void LaRicercaDelleGuideIgnoraAccentiEMaiuscoleENonFiltraSenzaParole()
    {
        var trovate = GuideViewModel.Filtra("COMPUTER E LENTO").ToList();
        Assert.Contains(trovate, g => g.Chiave == "pc-lento");
        Assert.Equal(trovate, GuideViewModel.Filtra("computer è lentò"));
        // A query of only blanks and punctuation has no words, so it returns the whole catalogue
        // instead of nothing.
        Assert.Equal(CatalogoGuide.Tutte.Count(), GuideViewModel.Filtra(" ?! ").Count());
        Assert.Empty(GuideViewModel.Filtra("zzqqxx"));
    }
}
