using System;

namespace BraleTra.Services;

/// <summary>La richiesta di aprire la guida di una schermata.</summary>
public sealed class GuidaChiesta : EventArgs
{
    /// <summary>
    /// The screen name is never null: a null argument becomes an empty string.
    /// </summary>
    public GuidaChiesta(string schermata)
    {
        Schermata = schermata ?? "";
    }

    public string Schermata { get; }
}
