namespace BraleTra.Services;

/// <summary>
/// Una cosa che l'utente ha chiesto di lasciare stare: di che tipo ("pulizia", "avvio", "scelta"),
/// la sua chiave, il nome da mostrare e da quando vale.
/// </summary>
public sealed class Eccezione
{
    public string Tipo { get; set; } = "";
    public string Chiave { get; set; } = "";
    public string Nome { get; set; } = "";
    public DateTime Quando { get; set; }
}
