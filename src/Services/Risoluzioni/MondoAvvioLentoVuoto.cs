namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il mondo che non legge: nei test non c'è un computer da leggere e
/// non bisogna cambiarlo.
/// </summary>
public sealed class MondoAvvioLentoVuoto : IMondoAvvioLento
{
    public (double Solito, double UltimaVolta) SecondiDiAccensione()
    {
        // Zero here, where the real world uses -1 for unknown.
        return (0, 0);
    }

    public List<ProgrammaAllAvvio> Programmi()
    {
        return new();
    }

    public bool? AvvioRapido()
    {
        return null;
    }

    public bool DiscoDiSistemaMeccanico()
    {
        return false;
    }

    public bool Disattiva(string nome, out string messaggio)
    {
        // Every change is refused with a fixed message, so tests never alter the machine.
        messaggio = "mondo vuoto";
        return false;
    }

    public bool Riattiva(string nome, out string messaggio)
    {
        messaggio = "mondo vuoto";
        return false;
    }
}
