// Stand-in for LibreHardwareMonitorLib's Computer: reading sensors needs a device driver, which this
// stand-in does not have, so the computer it opens reports no hardware.
namespace LibreHardwareMonitor.Hardware;

public interface IHardware
{
    string Name { get; }
}

public class Computer
{
    public IList<IHardware> Hardware { get; } = new List<IHardware>();
    public void Open() { }
    public void Close() { }
}
