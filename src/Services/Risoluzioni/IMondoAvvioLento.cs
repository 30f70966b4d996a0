using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il mondo del Pc attorno all'avvio lento.
/// </summary>
public interface IMondoAvvioLento
{
    /// <summary>Quanto ha messo l'ultima accensione e quella tipica; -1 se non li sa.</summary>
    (double Solito, double UltimaVolta) SecondiDiAccensione();
    /// <summary>
    /// Every entry, enabled or not; callers filter.
    /// </summary>
    System.Collections.Generic.List<ProgrammaAllAvvio> Programmi();

    /// <summary>Se l'avvio rapido è acceso; null se non si sa.</summary>
    bool? AvvioRapido();

    /// <summary>Vero se la partizione del sistema sta su disco a piatti.</summary>
    bool DiscoDiSistemaMeccanico();

    /// <summary>
    /// Le cause di ritardo registrate; vuota se non ce ne sono.
    /// </summary>
    System.Collections.Generic.List<VoceRitardoAvvio> CauseNelRegistro()
        => new();

    /// <summary>
    /// Disattiva una voce dell'avvio.
    /// </summary>
    bool Disattiva(string nome, out string messaggio);
    /// <summary>
    /// Takes the same identity passed to Disattiva, that is the Chi of the entry.
    /// </summary>
    bool Riattiva(string nome, out string messaggio);

    /// <summary>
    /// Le macchine virtuali e cosa fanno all'accensione.
    /// </summary>
    System.Collections.Generic.List<MacchinaVirtualeAllAvvio> MacchineVirtuali() => new();

    /// <summary>Fa sì che una macchina non parta con Windows.</summary>
    bool NonAvviareLaMacchina(System.Guid id, out string messaggio)
    {
        // Default for worlds without virtual machines: always fails with a localized message.
        messaggio = Loc.T("non disponibile", "not available");
        return false;
    }

    /// <summary>
    /// Rimette com'era l'avvio di una macchina.
    /// </summary>
    bool RimettiAvvioMacchina(System.Guid id, string azione, out string messaggio)
    {
        // Takes back the saved action string; the default always fails.
        messaggio = Loc.T("non disponibile", "not available");
        return false;
    }
}
