/*
 * Checks the daily log that DiarioService keeps in a throwaway temporary folder. Several measures
 * recorded on one day merge into one saved point, and a fresh instance reads that point back.
 * Memory samples are averaged only when they are spaced apart, and the list of known services is
 * saved and read back from the same folder.
 */
using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Backup;

public class DiarioTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own new temp folder, which Dispose deletes recursively, so saved
    /// files never carry over between tests.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("diario").FullName;

    public void Dispose() => Directory.Delete(_cartella, recursive: true);

    [Fact]
    public void LeMisureDelGiornoSiSommanoNelloStessoPunto()
    {
        var diario = new DiarioService(() => _cartella);
        diario.Record(new DiarioPoint { RestorePoints = 3, ServiceCount = 120 });
        diario.Record(new DiarioPoint { PendingUpdates = 2 });
        diario.UpdateTodayHealth(87);
        diario.RegistraMemoriaDelGiorno(40);

        // A second instance reads from disk, which shows the four measures were written to one
        // point for today and not just held in memory.
        var punto = Assert.Single(new DiarioService(() => _cartella).Load());
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), punto.Date);
        Assert.Equal((3, 120, 2, 87), (punto.RestorePoints, punto.ServiceCount, punto.PendingUpdates, punto.HealthScore));
        Assert.Equal(40, diario.MemoriaDiOggi());
    }

    [Fact]
    public void LaMediaDellaMemoriaPrendeUnCampioneOgniTanto()
    {
        var p = new DiarioPoint();
        var alle = new DateTime(2025, 3, 20, 9, 0, 0);
        DiarioService.AggiungiCampione(p, 30, alle);
        DiarioService.AggiungiCampione(p, 90, alle.AddMinutes(1));     // troppo presto: solo "adesso"
        DiarioService.AggiungiCampione(p, 50, alle.AddMinutes(10));
        // Trace: 30 at 9:00 and 50 at 9:10 average to 40 over 2 samples. The 90 one minute after
        // 9:00 only set the current value, which 50 then replaced.
        Assert.Equal((40d, 2, 50d), (p.RamPercentGiorno, p.RamCampioniGiorno, p.RamPercent));
    }

    [Fact]
    public void IServiziNotiTornanoComeSonoStatiSalvati()
    {
        var diario = new DiarioService(() => _cartella);
        Assert.Null(diario.LoadServiziNoti());
        diario.SaveServiziNoti(new List<string> { "Spooler", "WSearch" });
        Assert.Equal(new[] { "Spooler", "WSearch" }, diario.LoadServiziNoti());
    }
}
