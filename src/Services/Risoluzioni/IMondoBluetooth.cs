namespace BraleTra.Services.Risoluzioni;

/// <summary>Il Bluetooth come lo vede Gestione dispositivi, e la modalità aereo.</summary>
public interface IMondoBluetooth
{
    List<DispositivoBluetooth> Dispositivi();
    /// <summary>Se la modalità aereo è attiva; null se non si legge.</summary>
    bool? ModalitaAereo();
    EsitoComando Pnputil(params string[] argomenti);
    void Aspetta(int millisecondi);
}
