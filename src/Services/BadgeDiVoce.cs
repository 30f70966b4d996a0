namespace BraleTra.Services;

/// <summary>
/// Un "badge" rapido per voce di menu: nessuno, un cerchietto con un numero
/// (passi fatti, problemi trovati in una scansione) oppure un pallino «novita'».
/// Record immutabile.
/// </summary>
public sealed record BadgeDiVoce(string Tipo, int Numero, string Frase)
{
    /// <summary>
    /// Shown whenever Tipo is any value other than Niente, including unrecognised strings; Numero
    /// and Frase play no part in visibility.
    /// </summary>
    public bool Acceso => Tipo != Niente;

    /// <summary>Nessun badge: il bottone resta come sempre.</summary>
    public static readonly BadgeDiVoce Nessuno = new(Niente, 0, "");

    /// <summary>
    /// Empty Tipo means no badge; Nessuno relies on this value to stay hidden.
    /// </summary>
    public const string Niente = "";
    public const string Numero_ = "numero";
    public const string Problema = "problema";
    public const string Novita = "novita";
}
