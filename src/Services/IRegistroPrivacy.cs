namespace BraleTra.Services;

/// <summary>Dove stanno i valori della privacy: il registro di Windows.</summary>
public interface IRegistroPrivacy
{
    /// <summary>Il valore come testo, o null se non c'è.</summary>
    string? Leggi(ValorePrivacy v);

    /// <summary>Scrive il valore; null lo toglie.</summary>
    void Scrivi(ValorePrivacy v, string? valore);
}
