using CommunityToolkit.Mvvm.ComponentModel;

namespace BraleTra.Models;

/// <summary>
/// A hardware sensor reading: group, name, display text, hardware, device and value.
/// </summary>
public sealed class HwSensor
{
    /// <summary>
    /// Plain data with no change notification: bindings do not update when a property is set after
    /// display.
    /// </summary>
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public string Display { get; set; } = "";
    public string Hardware { get; set; } = "";
    public string Dispositivo { get; set; } = "";
    public double Value { get; set; }
}
