namespace BraleTra.Services.Risoluzioni;

/// <summary>Dove si leggono i certificati del computer.</summary>
public interface IMondoCertificati
{
    FattiCertificati Leggi();
}
