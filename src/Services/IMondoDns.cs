namespace BraleTra.Services;

/// <summary>I server DNS delle schede di rete.</summary>
public interface IMondoDns
{
    FattiDns Leggi();

    /// <summary>Scrive i DNS della scheda; un elenco vuoto li rimette automatici.</summary>
    bool Imposta(string scheda, List<string> dns);
}
