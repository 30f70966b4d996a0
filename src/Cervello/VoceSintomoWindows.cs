using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>Un sintomo di Windows e la risposta utile per quel sintomo.</summary>
public sealed class VoceSintomoWindows
{
    /// <summary>Chiave stabile della voce.</summary>
    public string Chiave = "";

    /// <summary>Frasi normalizzate che fanno scattare la voce (già senza accenti e in minuscolo).</summary>
    public string[] Parole = [];

    /// <summary>Cosa di solito vuol dire quel sintomo.</summary>
    public string CosaE = "";

    /// <summary>I passi, in italiano semplice: prima le prove, poi le azioni reversibili.</summary>
    public string[] CosaFare = [];

    /// <summary>
    /// The constructor replaces null arrays and null text with empty values. An entry built here
    /// therefore never has null fields, but the fields are public and writable, so later code can
    /// still set them to null.
    /// </summary>
    public VoceSintomoWindows(string chiave, string[] parole, string cosaE, string[] cosaFare)
    {
        Chiave = chiave;
        // A null list of phrases becomes empty, and that entry can then never be triggered.
        Parole = parole ?? [];
        CosaE = cosaE ?? "";
        CosaFare = cosaFare ?? [];
    }
}
