namespace BraleTra.ViewModels;

/// <summary>
/// Una riga della tendina: chiave interna, nome nella lingua usata, icona e quanti file ha.
/// </summary>
public sealed class SceltaCassetto(string chiave, string nome, string icona, int quanti)
{
    /// <summary>La chiave interna della voce.</summary>
    public string Chiave { get; } = chiave;

    /// <summary>
    /// Fixed when the item is built, so a language change needs new items.
    /// </summary>
    public string Nome { get; } = nome;

    public string Icona { get; } = icona;

    /// <summary>Quanti file hanno questa voce.</summary>
    public int Quanti { get; } = quanti;

    /// <summary>Quanti file, come testo.</summary>
    public string Conteggio => Quanti.ToString();

    /// <summary>Nome e numero dei file, in una frase sola.</summary>
    public override string ToString() => Nome + ", " + Quanti;
}
