using System.IO;
using System.Runtime.InteropServices;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Se una cura che scrive molto sul disco può partire adesso: non con la batteria quasi
/// scarica e non col disco di Windows quasi pieno, perché fermarsi a metà farebbe più danno.
/// </summary>
public static class CondizioniCureLunghe
{
    /// <summary>Sotto questa carica, a batteria, non si parte.</summary>
    public const int BatteriaMinima = 30;
    /// <summary>Sotto questo spazio libero sul disco di Windows non si parte.</summary>
    public const long ByteLiberiMinimi = 2L * 1024 * 1024 * 1024;

    /// <summary>Le letture, sostituibili nei test: carica a batteria (null se a corrente o non si sa) e byte liberi (null se non si sa).</summary>
    internal static Func<int?> CaricaABatteria = LeggiCaricaABatteria;
    internal static Func<long?> ByteLiberi = LeggiByteLiberi;

    /// <summary>Il motivo per non partire adesso; vuoto se si può.</summary>
    public static string PercheNo()
    {
        if (CaricaABatteria() is int carica && carica < BatteriaMinima)
            return Loc.T("Il computer va a batteria ed è al {0}%: collegalo alla corrente e riprova. Niente è stato toccato.",
                         "The computer is on battery at {0}%: plug it in and try again. Nothing was touched.", carica);
        if (ByteLiberi() is long liberi && liberi < ByteLiberiMinimi)
            return Loc.T("Sul disco di Windows resta troppo poco spazio ({0} GB): libera spazio e riprova. Niente è stato toccato.",
                         "Too little space is left on the Windows drive ({0} GB): free some space and try again. Nothing was touched.", Math.Round(liberi / 1073741824.0, 1));
        return "";
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StatoEnergia { public byte Linea, Bandiere, Percento, Riservato; public int Secondi, SecondiPieni; }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out StatoEnergia stato);

    private static int? LeggiCaricaABatteria()
    {
        try
        {
            // Linea 0 = a batteria; 255 = percentuale sconosciuta.
            return GetSystemPowerStatus(out var s) && s.Linea == 0 && s.Percento <= 100 ? s.Percento : null;
        }
        catch { return null; }
    }

    private static long? LeggiByteLiberi()
    {
        try { return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").AvailableFreeSpace; }
        catch { return null; }
    }
}
