/*
 * Two sources of driver facts: one returns facts marked as not read, the other combines peripheral
 * and driver readings from two services.
 */
namespace BraleTra.Services.Risoluzioni;

/// <summary>Mondo dei driver che non legge nulla.</summary>
public sealed class MondoDriverVuoto : IMondoDriver
{
    public FattiDriver Leggi() => new FattiDriver { Letti = false };
}

public sealed class MondoDriverVero : IMondoDriver
{
    private readonly PerifericheService _periferiche;
    private readonly DriverDispositiviService _driver;

    public MondoDriverVero(PerifericheService periferiche, DriverDispositiviService driver)
    {
        _periferiche = periferiche;
        _driver = driver;
    }

    public FattiDriver Leggi()
    {
        var f = new FattiDriver();
        // Each read has its own try, so a failure in one is logged and the other's result is still
        // returned.
        try { f.Periferiche = _periferiche.Leggi(); }
        catch (Exception ex) { Log.Warn("dottore-driver", "periferiche: " + ex.Message); }
        try { f.Driver = _driver.Leggi(DateTime.Now, 3); }
        catch (Exception ex) { Log.Warn("dottore-driver", "driver: " + ex.Message); }
        return f;
    }
}
