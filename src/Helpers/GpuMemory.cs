using System;
using Microsoft.Win32;

namespace BraleTra.Helpers;

/// <summary>
/// La memoria di una scheda video letta dal registro del suo driver, che la dà a 64 bit: la
/// AdapterRAM di WMI si ferma a 4 GB.
/// </summary>
public static class GpuMemory
{
    private const string ClasseVideo =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>I byte della scheda con quel nome, o 0 se non si trovano.</summary>
    public static long GetVramBytes(string nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return 0;
        try
        {
            using var classe = Registry.LocalMachine.OpenSubKey(ClasseVideo);
            if (classe == null) return 0;
            foreach (var sotto in classe.GetSubKeyNames())
            {
                try
                {
                    using var k = classe.OpenSubKey(sotto);
                    if (k == null || !string.Equals((k.GetValue("DriverDesc") as string)?.Trim(), nome.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    long byte_ = Byte(k.GetValue("HardwareInformation.qwMemorySize"));
                    if (byte_ <= 0) byte_ = Byte(k.GetValue("HardwareInformation.MemorySize"));
                    if (byte_ > 0) return byte_;
                }
                catch { }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>Il valore com'è scritto: un QWORD, un DWORD o quattro/otto byte.</summary>
    internal static long Byte(object? valore) => valore switch
    {
        long l => l,
        int i => (uint)i,
        byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
        byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
        _ => 0,
    };
}
