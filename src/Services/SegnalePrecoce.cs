namespace BraleTra.Services;

/// <summary>
/// Un segnale di possibile fallimento del disco, da mandare al sito [506-01].
/// Non cura niente e non tocca niente: è solo informazione.
/// </summary>
public sealed class SegnalePrecoce
{
    /// Attributo SMART a cui si riferisce il segnale [506-01].
    public int Attributo { get; set; }

    /// Confidenza del segnale.
    public int Confidenza { get; set; }

    /// Tipo del disco ("ssd" o "meccanico") [508-004 bis].
    public string Disco { get; set; } = "";

    /// Identificativo del segnale.
    public string Codice { get; set; } = "";

    /// Gravità, di base "warning".
    public string Severita { get; set; } = "warning";

    /// Titolo in breve, stesso testo del risultato.
    public string Titolo { get; set; } = "";

    /// Il fatto osservato.
    public string Evidenza { get; set; } = "";

    /// Cosa fare.
    public string Azione { get; set; } = "";
}
