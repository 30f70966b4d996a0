namespace BraleTra.Services;

/// <summary>Quanto occupano le immagini di sistema sulla loro destinazione, e quanto resta del disco.</summary>
public sealed class MisuraImmagini
{
    public string Destinazione { get; set; } = "";
    public bool InRete { get; set; }
    /// <summary>La cartella WindowsImageBackup: 0 se non c'è, -1 se non si legge.</summary>
    public long ByteCartella { get; set; }
    /// <summary>Le versioni vecchie tenute da Windows nelle copie shadow del disco.</summary>
    public long ByteVersioniDiPrima { get; set; }
    /// <summary>Il tetto delle copie shadow: -1 se non letto, long.MaxValue se senza limite.</summary>
    public long TettoVersioni { get; set; } = -1;
    public long TotaleDisco { get; set; } = -1;
    public long LiberoDisco { get; set; } = -1;
    public IReadOnlyList<VersioneImmagine>? Versioni { get; set; }

    /// <summary>L'immagine con le sue versioni; -1 se la cartella non si è letta.</summary>
    public long ByteImmagini => ByteCartella < 0 ? -1 : ByteCartella + Math.Max(0, ByteVersioniDiPrima);
}
