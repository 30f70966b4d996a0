namespace BraleTra.Services.Risoluzioni;

/// <summary>Dove si misura quanto è lenta la rete.</summary>
public interface IMondoReteLenta
{
    FattiReteLenta Leggi();
}
