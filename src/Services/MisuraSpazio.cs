using System.IO;
using System.Runtime.InteropServices;

namespace BraleTra.Services;

/// <summary>
/// Lo spazio libero di un volume (anche una cartella di rete): quanto ne può usare chi è collegato
/// (le quote lo riducono) e quanto ne resta sul disco. -1 dove non si è misurato.
/// </summary>
public sealed class MisuraSpazio
{
    /// <summary>Il volume o la cartella misurata.</summary>
    public string Volume { get; init; } = "";
    /// <summary>I GB liberi che l'utente può usare davvero.</summary>
    public double UsabiliGb { get; init; } = -1;
    /// <summary>I GB liberi sul disco, quote a parte.</summary>
    public double DisponibiliGb { get; init; } = -1;
    public double TotaleGb { get; init; } = -1;
    public bool Misurato => UsabiliGb >= 0 && DisponibiliGb >= 0;

    private const double Giga = 1024d * 1024 * 1024;

    /// <summary>La misura dai byte già letti (per esempio da <see cref="DriveInfo"/>).</summary>
    public static MisuraSpazio Componi(long usabili, long liberi, string volume)
        => new() { Volume = volume ?? "", UsabiliGb = usabili < 0 ? -1 : usabili / Giga, DisponibiliGb = liberi < 0 ? -1 : liberi / Giga };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceEx(string cartella, out ulong usabili, out ulong totale, out ulong liberi);

    /// <summary>Lo spazio del volume che contiene la cartella; non misurato se la cartella non si raggiunge.</summary>
    public static MisuraSpazio Leggi(string cartella)
    {
        try
        {
            // Fuori da Windows kernel32 non c'è: lo spazio del volume lo dice DriveInfo.
            if (!OperatingSystem.IsWindows() && Directory.Exists(cartella))
            {
                var d = new DriveInfo(cartella);
                return new() { Volume = cartella, UsabiliGb = d.AvailableFreeSpace / Giga, DisponibiliGb = d.TotalFreeSpace / Giga, TotaleGb = d.TotalSize / Giga };
            }
            if (!string.IsNullOrWhiteSpace(cartella) && GetDiskFreeSpaceEx(cartella, out var usabili, out var totale, out var liberi))
                return new() { Volume = cartella, UsabiliGb = usabili / Giga, DisponibiliGb = liberi / Giga, TotaleGb = totale / Giga };
        }
        catch { }
        return new() { Volume = cartella ?? "" };
    }
}
