/*
 * Carries audio facts: device present, default device name, service running.
 */
namespace BraleTra.Services;

public class AudioInfo
{
    public bool HasAudioDevice { get; set; }
    public string DefaultDevice { get; set; } = "";
    public bool ServiceRunning { get; set; }
}
