namespace BraleTra.Services.Risoluzioni;

/// <summary>Dove si leggono la sicurezza di Windows e la chiave di ripristino di BitLocker.</summary>
public interface IMondoSicurezzaWindows
{
    FattiSicurezzaWindows Leggi();
    ChiaveBitLocker LeggiChiave();
}
