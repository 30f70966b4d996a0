using System.IO;

namespace BraleTra.Services;

/// <summary>Lo spazio di un disco: quello che chi usa il computer può ancora occupare, quello libero e il totale, in GB.</summary>
public sealed class MisuraSpazio
{
    public bool Misurato { get; init; }
    public string Disco { get; init; } = "";
    /// <summary>Lo spazio che l'utente può ancora usare (tiene conto delle quote).</summary>
    public double UsabiliGb { get; init; } = -1;
    /// <summary>Lo spazio libero del disco.</summary>
    public double LiberiGb { get; init; } = -1;
    public double TotaleGb { get; init; } = -1;
    /// <summary>Lo spazio a disposizione, lo stesso di <see cref="UsabiliGb"/>.</summary>
    public double DisponibiliGb => UsabiliGb;

    private const double Gb = 1024d * 1024 * 1024;

    public static MisuraSpazio Componi(long usabili, long liberi, string disco, long totale = -1)
        => new()
        {
            Misurato = usabili >= 0, Disco = disco ?? "",
            UsabiliGb = usabili >= 0 ? usabili / Gb : -1, LiberiGb = liberi >= 0 ? liberi / Gb : -1,
            TotaleGb = totale > 0 ? totale / Gb : -1,
        };

    /// <summary>Lo spazio del disco su cui sta il percorso (anche di rete); non misurato se non si legge.</summary>
    public static MisuraSpazio Leggi(string? percorso)
    {
        try
        {
            var radice = Path.GetPathRoot(percorso ?? "");
            if (string.IsNullOrEmpty(radice)) return new MisuraSpazio();
            var d = new DriveInfo(radice);
            if (!d.IsReady) return new MisuraSpazio { Disco = radice };
            return Componi(d.AvailableFreeSpace, d.TotalFreeSpace, d.Name, d.TotalSize);
        }
        catch { return new MisuraSpazio(); }
    }
}
