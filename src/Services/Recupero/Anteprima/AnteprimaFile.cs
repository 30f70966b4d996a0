namespace BraleTra.Services.Recupero.Anteprima;

public enum TipoAnteprima
{
    Nessuna,
    Immagine,
    Testo,
}

/// <summary>Quello che il pannello mostra di un file trovato: i byte di un'immagine, un pezzo
/// di testo, oppure solo un messaggio.</summary>
public sealed class AnteprimaFile
{
    public TipoAnteprima Tipo { get; set; }
    /// <summary>Il contenuto dell'immagine così com'è nel file; la vista la decodifica.</summary>
    public byte[]? Immagine { get; set; }
    public string Testo { get; set; } = "";
    public string Messaggio { get; set; } = "";
}
