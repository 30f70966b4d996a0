using System;
using System.IO;
using System.Linq;
using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Pages;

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

/// <summary>
/// Il capitolo «Cosa fare» del report, da uno stato dato: solo le aree che tolgono punti, la
/// peggiore prima, una sola volta per pagina, al più cinque.
/// </summary>
public class CosaFareNelReportTests
{
    private static VoceSalute Voce(string area, int tolti, string nome = "") =>
        new() { Area = area, Nome = nome, PuntiTolti = tolti, PuntiMax = 40, Dettaglio = "Letto." };

    [Fact]
    public void LeCoseDaFareVengonoDalleAreeCheTolgonoPuntiLaPeggiorePrima()
    {
        var report = new HealthReport
        {
            Voci =
            {
                Voce("pulizia", 10), Voce("avvio", 30), Voce("disco", 0), Voce("memoria", 5),
                Voce("rete", 25, "Rete lenta"), Voce("audio", 22, "Audio muto"),
                Voce("spazio", 20), Voce("errori", 15),
            }
        };
        var servizio = new ReportService(new HealthScoreService(), new CleanupService(),
            new StartupService(), new SystemInfoService());

        var azioni = servizio.AzioniDaFare(report, 1000L << 20, 500L << 20, out int tutte);

        // «audio» porta alla stessa pagina di «rete»: una volta sola; «memoria» resta fuori dai cinque.
        Assert.Equal(new[] { "avvio", "rete", "spazio", "errori", "pulizia" }, azioni.Select(a => a.Area));
        Assert.Equal(7, tutte);
        Assert.Equal("Rete lenta", azioni[1].Titolo);
        // Le scelte di serie liberano meno di tutto: la pulizia dice quanto.
        Assert.Contains(CleanupService.FormatBytes(500L << 20), azioni[4].Perche);
    }
}
