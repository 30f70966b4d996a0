namespace BraleTra.Services.Risoluzioni;

/// <summary>I dispositivi USB come li vede Gestione dispositivi, e la sospensione selettiva.</summary>
public interface IMondoUsb
{
    List<DispositivoUsb> Dispositivi();
    /// <summary>La sospensione selettiva USB, a corrente e a batteria (1 attiva, 0 spenta); null se non si legge.</summary>
    (int? Corrente, int? Batteria) SospensioneSelettiva();
    bool ImpostaSospensione(int corrente, int batteria);
    EsitoComando Pnputil(params string[] argomenti);
    void Aspetta(int millisecondi);
}
