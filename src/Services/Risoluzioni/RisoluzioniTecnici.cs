using System;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Quello che il computer dice del suo antivirus.</summary>
public sealed class FattiAntivirus
{
    public ModalitaDefender Defender { get; set; }
    public bool? ProtezioneTempoReale { get; set; }
    /// <summary>
    /// Defaults to true, so a new instance claims the data was read until told otherwise.
    /// </summary>
    public bool Letti { get; set; } = true;
    /// <summary>
    /// -1 means the signature age is unknown, not zero days.
    /// </summary>
    public int GiorniFirme { get; set; } = -1;
    /// <summary>
    /// Empty when no other antivirus is reported.
    /// </summary>
    public string AltroAntivirus { get; set; } = "";
}

/// <summary>L'esito di una scansione rapida.</summary>
public sealed class EsitoScansioneAv
{
    public bool Completata { get; set; }
    /// <summary>
    /// Separate from Completata: false for both can mean it was tried and failed, while
    /// NonFattibile says it couldn't be started.
    /// </summary>
    public bool NonFattibile { get; set; }
    public bool MinacceTrovate { get; set; }
    public bool MandaASicurezza { get; set; }
    public string Messaggio { get; set; } = "";
}

/// <summary>L'esito dell'aggiornamento delle firme.</summary>
public sealed class EsitoAggiornamentoFirme
{
    public bool Fatto { get; set; }
    public bool NonFattibile { get; set; }
    public bool MandaASicurezza { get; set; }
    public string Messaggio { get; set; } = "";
}

/// <summary>
/// Carries the antivirus facts along with the generic diagnosis, so the signals and the data behind
/// them travel together.
/// </summary>
public sealed class DiagnosiAntivirus : DiagnosiGuaio
{
    public FattiAntivirus Fatti { get; set; } = new();
}

public interface IMondoAntivirus
{
    /// <summary>
    /// Should not throw for missing data; Letti false is the way to say nothing was read.
    /// </summary>
    FattiAntivirus Leggi();
    EsitoScansioneAv ScansioneRapida(Action<string>? avanzamento);

    /// <summary>L'aggiornamento delle firme di Defender a mano. Se non è
    /// implementato, l'esito dice che non è fattibile.</summary>
    EsitoAggiornamentoFirme AggiornaDefinizioni(Action<string>? avanzamento) => new() { NonFattibile = true };
}
