namespace BraleTra.Services.Risoluzioni;

/// <summary>Gli stati di un dispositivo audio di Windows (il nibble basso di DeviceState).</summary>
public static class DispositiviAudio
{
    public const int Attivo = 0x1;
    public const int Disattivato = 0x2;
}
