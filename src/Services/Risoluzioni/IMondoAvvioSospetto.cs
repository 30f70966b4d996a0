namespace BraleTra.Services.Risoluzioni;

/// <summary>Dove si legge ciò che parte da solo all'accensione.</summary>
public interface IMondoAvvioSospetto
{
    FattiAvvioSospetto Leggi();
}
