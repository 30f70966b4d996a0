/*
 * Builds SMART history from synthetic disk snapshots and checks two things. Merging keeps one
 * point per disk per day inside a bounded window of days, and SmartQuadro turns a history into
 * per-disk rows with a value, a trend and a state. Disco fakes one disk, with raw attribute 5 as
 * the reallocated counter and raw attribute 194 as the temperature; the assertions read these back
 * as Reallocated and TemperatureC.
 */
using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Backup;

/// <summary>Lo storico SMART: una fotografia per disco e per giorno, e il confronto fra due fotografie.</summary>
public class StoricoSmartTests
{
    private static SmartDisk Disco(long riallocati, int gradi)
    {
        var d = new SmartDisk { InstanceName = "IDE\\DISK1", Model = "Disco di prova", Drives = "C:" };
        d.Attributes[5] = new SmartAttribute { Id = 5, Raw = riallocati, Current = 100 };
        d.Attributes[194] = new SmartAttribute { Id = 194, Raw = gradi, Current = 60 };
        return d;
    }

    [Fact]
    public void LoStessoGiornoSiSostituisceEIGiorniPiuVecchiEsconoDallaFinestra()
    {
        // Merge accepts null as an empty history. The last argument, 180 here and 2 below, bounds
        // how many days are kept.
        var storico = SmartHistoryService.Merge(null, SmartHistoryService.PuntiDiOggi(new[] { Disco(0, 35) }, "2025-01-01"), 180);
        storico = SmartHistoryService.Merge(storico, SmartHistoryService.PuntiDiOggi(new[] { Disco(2, 36) }, "2025-01-02"), 180);
        storico = SmartHistoryService.Merge(storico, SmartHistoryService.PuntiDiOggi(new[] { Disco(4, 37) }, "2025-01-02"), 180);
        // The second 2025-01-02 snapshot replaced the first one of that day, so only 0 and 4
        // remain and the last temperature is 37, not 36.
        Assert.Equal(new long?[] { 0, 4 }, storico.Select(p => p.Reallocated));
        Assert.Equal(37, storico[^1].TemperatureC);

        var corto = SmartHistoryService.Merge(storico, SmartHistoryService.PuntiDiOggi(new[] { Disco(5, 38) }, "2025-01-03"), 2);
        // With a window of 2, adding 2025-01-03 pushes out 2025-01-01.
        Assert.Equal(new[] { "2025-01-02", "2025-01-03" }, corto.Select(p => p.Date));
    }

    [Fact]
    public void IlConfrontoDiDueFotografieDiceDiQuantoESalitoUnContatore()
    {
        var storico = SmartHistoryService.Merge(
            SmartHistoryService.PuntiDiOggi(new[] { Disco(0, 35) }, "2025-01-01"),
            SmartHistoryService.PuntiDiOggi(new[] { Disco(3, 36) }, "2025-01-11"), 180);
        var quadro = Assert.Single(SmartQuadro.PerDisco(storico));
        var riallocati = quadro.Righe.Single(r => r.Codice == SmartQuadro.Codice(5));
        Assert.Equal("3", riallocati.ValoreText);
        // Between the two snapshots the counter went from 0 to 3, so the trend starts with +3 and
        // the state is no longer ok. Each of the two points gives one temperature bar.
        Assert.StartsWith("+3", riallocati.AndamentoText);
        Assert.NotEqual("ok", riallocati.Stato);
        Assert.Equal(2, quadro.TemperaturaBarre.Count);
    }
}
