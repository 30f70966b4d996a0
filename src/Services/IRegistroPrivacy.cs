namespace BraleTra.Services;

/// <summary>Dove stanno i valori della privacy: il registro di Windows, o uno finto nelle prove.</summary>
public interface IRegistroPrivacy
{
    /// <summary>Il valore com'è scritto; null se non c'è.</summary>
    string? Leggi(ValorePrivacy v);
    /// <summary>Scrive il valore; null lo cancella.</summary>
    void Scrivi(ValorePrivacy v, string? valore);
}
