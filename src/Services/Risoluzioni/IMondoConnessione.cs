namespace BraleTra.Services.Risoluzioni;

/// <summary>Il computer visto dalla connessione sicura: orologio, siti HTTPS, certificati radice.</summary>
public interface IMondoConnessione
{
    /// <summary>Quanti secondi l'orologio è avanti o indietro; null se non si misura.</summary>
    double? ScartoOrologio();
    EsitoHttps ProvaHttps(string host);
    int ErroriCertificati(int giorni);
    /// <summary>Se un criterio vieta l'aggiornamento dei certificati radice; null se non si legge.</summary>
    bool? AggiornamentoRadiciVietato();
}
