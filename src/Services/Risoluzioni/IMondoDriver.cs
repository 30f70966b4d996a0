namespace BraleTra.Services.Risoluzioni;

/// <summary>Dove si leggono i driver dei dispositivi.</summary>
public interface IMondoDriver
{
    FattiDriver Leggi();
}
