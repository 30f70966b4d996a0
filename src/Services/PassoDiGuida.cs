using System;
using BraleTra.Models;
using Loc = BraleTra.Helpers.Loc;

namespace BraleTra.Services;

/// <summary>Un passo della guida: come si sa se è fatto, e il suo messaggio.</summary>
public sealed class PassoDiGuida
{
    /// <summary>
    /// Chiave becomes "" when null, but both delegates are required and throw if missing.
    /// </summary>
    public PassoDiGuida(string chiave, Func<bool> fatto, Func<MessaggioDelCoach> messaggio, bool finale = false)
    {
        Chiave = chiave ?? "";
        Fatto = fatto ?? throw new ArgumentNullException(nameof(fatto));
        Messaggio = messaggio ?? throw new ArgumentNullException(nameof(messaggio));
        Traguardo = finale;
    }

    /// <summary>
    /// The same step as written by the guides that ask for the final highlight by this name: the
    /// step is the guide's milestone.
    /// </summary>
    public PassoDiGuida(string chiave, Func<bool> fatto, Func<MessaggioDelCoach> messaggio, bool? evidenziataRichiestaFinale)
        : this(chiave, fatto, messaggio, evidenziataRichiestaFinale == true)
    {
    }

    /// <summary>Se il passo è un traguardo.</summary>
    public bool Traguardo { get; }
    public string Chiave { get; }
    public Func<bool> Fatto { get; }
    public Func<MessaggioDelCoach> Messaggio { get; }
}
