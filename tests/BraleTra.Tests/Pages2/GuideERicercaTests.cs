using System.Linq;
using BraleTra.Modules;
using BraleTra.Services;
using BraleTra.ViewModels;
using BraleTra.Views;
using Xunit;

namespace BraleTra.Tests.Pages2;

/// <summary>
/// La ricerca delle guide (GuideViewModel) e quella di «Tutte le funzioni» (AppIndex), come le
/// usano le loro pagine.
/// </summary>
public class GuideERicercaTests
{
    private static GuideViewModel Guide() => new(new NavigationService(), null!);

    [Fact]
    public void LaRicercaDelleGuideIgnoraAccentiEMaiuscole()
    {
        var vm = Guide();
        vm.Filtro = "LENTO";
        var trovate = vm.Blocchi.SelectMany(b => b.Voci).Select(v => v.Chiave).ToList();
        Assert.Contains("pc-lento", trovate);
        Assert.DoesNotContain("disco-pieno", trovate);
        Assert.False(vm.NessunRisultato);

        vm.Filtro = "piu spazio";   // «Non c'è più spazio sul disco», scritto senza accento
        Assert.Contains("disco-pieno", vm.Blocchi.SelectMany(b => b.Voci).Select(v => v.Chiave));
    }

    [Fact]
    public void UnaRicercaSenzaRisultatiLoDiceEMostraTuttePoiRiportaTutto()
    {
        var vm = Guide();
        int tutte = vm.Blocchi.Sum(b => b.Voci.Count);
        vm.Filtro = "zzzqqq";
        Assert.Empty(vm.Blocchi);
        Assert.True(vm.NessunRisultato);
        vm.MostraTutteCommand.Execute(null);
        Assert.Equal(tutte, vm.Blocchi.Sum(b => b.Voci.Count));
        Assert.False(vm.NessunRisultato);
    }

    [Fact]
    public void AprireUnaGuidaTogliePrimaIlFiltroCheLaNasconde()
    {
        var vm = Guide();
        vm.Filtro = "lento";
        var aperta = vm.ApriGuida("disco-pieno");
        Assert.NotNull(aperta);
        Assert.Equal("", vm.Filtro);
        Assert.Same(aperta, vm.Selezionata);
        Assert.Null(vm.ApriGuida("non-esiste"));
    }

    [Fact]
    public void LIndiceTrovaLeSchermatePerLeLoroParoleESoloNelModoGiusto()
    {
        // «memoria virtual» è una parola della schermata delle regolazioni, che è da esperto.
        var esperto = AppIndex.Cerca("memoria virtuale", true, 50).ToList();
        Assert.Contains(esperto, e => e.PageType == typeof(SpeedUpPage));
        Assert.DoesNotContain(AppIndex.Cerca("memoria virtuale", false, 50), e => e.PageType == typeof(SpeedUpPage));

        // Le guide stanno nell'indice con la loro chiave, e portano alla pagina delle guide.
        var guida = AppIndex.Cerca("lento", false, 50).First(e => e.ChiaveGuida == "pc-lento");
        Assert.Equal(typeof(GuidePage), guida.PageType);

        // Il nome che contiene la parola viene prima di chi la ha solo fra le sue parole.
        var backup = AppIndex.Cerca("backup", true, 50).ToList();
        Assert.Contains("backup", backup[0].Titolo, System.StringComparison.OrdinalIgnoreCase);
    }
}
