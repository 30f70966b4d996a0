using BraleTra.Helpers;

namespace BraleTra.Services;

public sealed class MisuraDiCartella
{
    public string Percorso { get; set; } = "";
    public string Nome { get; set; } = "";
    public long Byte { get; set; }
}

// Le misure delle cartelle prese in un giorno.
public sealed class GiornoDiMisure
{
    public string Data { get; set; } = "";
    public List<MisuraDiCartella> Cartelle { get; set; } = new();
}

// Una cartella che è cresciuta nel periodo osservato.
public sealed record CartellaCheCresce(string Nome, string Percorso, long ByteOggi, long ByteCresciuti, int Giorni)
{
    /// <summary>
    /// ByteOggi is the size on the last day, ByteCresciuti the growth over Giorni days.
    /// </summary>
    public string OggiTesto => CleanupService.FormatBytes(ByteOggi, null);

    /// <summary>
    /// Giorni picks singular or plural; for example Giorni 3 gives "+{growth} in 3 days".
    /// </summary>
    public string CrescitaTesto => Loc.N(Giorni, "+{1} in 1 giorno", "+{1} in {0} giorni", "+{1} in 1 day",
        "+{1} in {0} days", CleanupService.FormatBytes(ByteCresciuti, null));
}
