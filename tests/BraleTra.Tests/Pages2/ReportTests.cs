using System;
using System.IO;
using System.Linq;
using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Pages2;

/// <summary>
/// La pagina dei report mostra la cartella dei report com'è: il più recente in cima, un report
/// in HTML e in PDF come una voce sola, e niente dei file che non sono report. ReportViewModel
/// sceglie i file coi prefissi di <see cref="ReportArchivio.Prefissi"/> e ne fa l'elenco con
/// <see cref="ReportArchivio.Costruisci"/>; il modello stesso ordina con le viste di WPF.
/// </summary>
public class ReportTests
{
    [Fact]
    public void LArchivioMostraIReportDellaCartellaDalPiuRecente()
    {
        var cartella = Path.Combine("C:", "Report");
        var nuovo = Path.Combine(cartella, "Report_2026.html");
        var nuovoPdf = Path.ChangeExtension(nuovo, ".pdf");
        var vecchio = Path.Combine(cartella, "Report_2025.html");
        var riepilogo = Path.Combine(cartella, "Riepilogo_famiglia_2026.html");
        var estraneo = Path.Combine(cartella, "Appunti_2026.html");
        var oggi = DateTime.Now;
        var file = new[] { (nuovo, oggi.AddDays(2)), (vecchio, oggi), (nuovoPdf, oggi.AddDays(2)),
                           (riepilogo, oggi.AddDays(1)), (estraneo, oggi.AddDays(3)) }
            .Where(f => ReportArchivio.Prefissi.Any(p =>
                Path.GetFileName(f.Item1).StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .Select(f => (f.Item1, f.Item2, 10L));

        var archivio = ReportArchivio.Costruisci(file);

        Assert.Equal(nuovoPdf, archivio[0].Path);
        Assert.False(archivio[0].Famiglia);
        Assert.True(archivio[0].IsPiuRecente);
        Assert.Equal(riepilogo, archivio[1].Path);
        Assert.True(archivio[1].Famiglia);
        Assert.Equal(vecchio, archivio[2].Path);
        Assert.Equal(3, archivio.Count);
        Assert.DoesNotContain(archivio, v => v.Path == estraneo || v.Path == nuovo);
    }
}
