namespace BraleTra.Services.Recupero;

/// <summary>A che punto è una ricerca: la fase in parole, quanti file finora, la percentuale
/// (-1 se non nota) e, per la ricerca a fondo, i byte letti.</summary>
public sealed class AvanzamentoScansione
{
    public string Fase { get; set; } = "";
    public int Trovati { get; set; }
    public double Percentuale { get; set; } = -1;
    public long ByteLetti { get; set; }
    public long ByteTotali { get; set; }
}
