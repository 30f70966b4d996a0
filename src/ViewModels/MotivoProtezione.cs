namespace BraleTra.ViewModels;

/// <summary>Perché un file o una cartella non si elimina (vedi SafetyGuard); Nessuno se si può.</summary>
public enum MotivoProtezione
{
    Nessuno,
    Windows,
    Programma,
    AltroUtente,
    BraleTra,
    /// <summary>Non si è potuto capire: nel dubbio non si tocca.</summary>
    NelDubbio,
}
