using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BraleTra.Helpers;
using BraleTra.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BraleTra.Tests.Pages2;

/// <summary>
/// La pagina dei report mostra la cartella dei report com'è: il più recente in cima, un report
/// in HTML e in PDF come una voce sola, e niente dei file che non sono report.
/// </summary>
public class ReportTests
{
    [Fact]
    public async Task LArchivioMostraIReportDellaCartellaDalPiuRecente()
    {
        var cartella = PortablePaths.GetReportsFolder();
        var segno = Guid.NewGuid().ToString("N");
        var nuovo = Path.Combine(cartella, "Report_" + segno + ".html");
        var nuovoPdf = Path.ChangeExtension(nuovo, ".pdf");
        var riepilogo = Path.Combine(cartella, "Riepilogo_famiglia_" + segno + ".html");
        var estraneo = Path.Combine(cartella, "Appunti_" + segno + ".html");
        var file = new[] { nuovo, nuovoPdf, riepilogo, estraneo };
        try
        {
            foreach (var f in file) File.WriteAllText(f, "<html></html>");
            // Nel futuro, così stanno davanti a qualunque report vero della cartella.
            File.SetLastWriteTime(riepilogo, DateTime.Now.AddDays(1));
            File.SetLastWriteTime(nuovo, DateTime.Now.AddDays(2));
            File.SetLastWriteTime(nuovoPdf, DateTime.Now.AddDays(2));
            File.SetLastWriteTime(estraneo, DateTime.Now.AddDays(3));

            var vm = ServiceConfig.Build().GetRequiredService<ReportViewModel>();
            for (int i = 0; i < 200 && !vm.HasArchivio; i++) await Task.Delay(50);

            Assert.True(vm.HasArchivio);
            Assert.Equal(nuovoPdf, vm.Archivio[0].Path);
            Assert.False(vm.Archivio[0].Famiglia);
            Assert.Equal(riepilogo, vm.Archivio[1].Path);
            Assert.True(vm.Archivio[1].Famiglia);
            Assert.DoesNotContain(vm.Archivio, v => v.Path == estraneo || v.Path == nuovo);
            Assert.True(vm.HasReport);
            Assert.Equal(nuovoPdf, vm.LastPath);
        }
        finally
        {
            foreach (var f in file) File.Delete(f);
        }
    }
}
