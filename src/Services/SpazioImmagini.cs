namespace BraleTra.Services;

/// <summary>Quanto del disco occupano le immagini di sistema.</summary>
public enum SpazioImmagini
{
    Bene,
    Sufficiente = Bene,
    /// <summary>Ne occupano gran parte.</summary>
    Troppo,
    /// <summary>Lo stanno riempiendo.</summary>
    Riempie,
}
