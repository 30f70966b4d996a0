// Stand-in for LibreHardwareMonitorLib's Computer: reading sensors needs a device driver, which this
// stand-in does not have, so the computer it opens reports no hardware.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Storage, Motherboard }

public enum SensorType { Temperature, Fan, Load, Clock }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();
    public void Open() { }
    public void Close() { }
}
