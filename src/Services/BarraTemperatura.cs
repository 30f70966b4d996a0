namespace BraleTra.Services;

/// <summary>Una barra del grafico delle temperature di un disco: il giorno, i gradi e l'altezza da disegnare.</summary>
public sealed class BarraTemperatura
{
    public string Date { get; set; } = "";
    public int Gradi { get; set; }
    public double Height { get; set; }
}
