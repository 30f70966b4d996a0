namespace BraleTra.Modules;

/// <summary>
/// Lo strumento di Windows che una guida avvia dalla pagina delle guide.
/// </summary>
public enum AzioneGuida
{
    /// <summary>La guida non avvia niente: spiega e porta a una pagina.</summary>
    Nessuna,
    ControlloFileWindows,
    RipristinoComponenti,
    VerificaDisco,
    SicurezzaWindows,
}
