using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// I fatti sull'avvio lento, condivisi con la pagina dell'avvio di Windows.
/// </summary>
public sealed class FattiAvvioLento
{
    /// <summary>
    /// Se l'avvio rapido è acceso; null se non si sa.
    /// </summary>
    public bool? AvvioRapido { get; set; }
    public bool DiscoMeccanico { get; set; }

    /// <summary>
    /// Starts true; false means the facts could not be gathered.
    /// </summary>
    public bool Letti { get; set; } = true;

    /// <summary>
    /// Includes system, protected and already stopped entries; only DaAlleggerire filters them.
    /// </summary>
    public List<ProgrammaAllAvvio> Programmi { get; set; } = new();
    public List<VoceRitardoAvvio> Cause { get; set; } = new();
    public List<string> MacchineCheSiAvviano { get; set; } = new();

    /// <summary>
    /// I secondi d'accensione tipici di questo PC; -1 finché non si sanno.
    /// </summary>
    public double BootTipicoSecondi { get; set; } = -1;
    /// <summary>
    /// Same unit and -1 convention as the typical boot time.
    /// </summary>
    public double UltimoBootSecondi { get; set; } = -1;

    /// <summary>
    /// I programmi che si possono togliere dall'avvio: non quelli di Windows,
    /// che non si devono toccare, e non quelli già fermi, che sono già fatti.
    /// </summary>
    public IEnumerable<ProgrammaAllAvvio> DaAlleggerire =>
        Programmi.Where(p => p.Attivo && !p.DiSistema && !p.Protetto);

    /// <summary>Quanti programmi diversi ci sono da alleggerire.</summary>
    public int QuantiDaAlleggerire => ProgrammiDelDottore.Quanti(DaAlleggerire);
}

/// <summary>
/// La diagnosi d'un PC che si avvia piano.
/// </summary>
public sealed class DiagnosiAvvioLento : DiagnosiGuaio
{
    /// <summary>
    /// Se dipende dai programmi che si avviano.
    /// </summary>
    public bool DipendeDaiProgrammi { get; set; }

    public FattiAvvioLento Fatti { get; set; } = new();

    /// <summary>
    /// The startup page is worth offering only when programs are the cause and at least one
    /// enabled, non-system, non-protected entry exists.
    /// </summary>
    public override bool VediAvvioHaSenso =>
        DipendeDaiProgrammi && Fatti.DaAlleggerire.Any();
}

/// <summary>
/// Una macchina virtuale e quel che fa all'accensione del computer.
/// </summary>
public sealed class MacchinaVirtualeAllAvvio
{
    /// <summary>L'azione di una macchina che non parte da sé.</summary>
    public const string Nessuna = "Nothing";

    public string Nome { get; set; } = "";
    /// <summary>
    /// An empty Guid never counts as starting with Windows, whatever the action says.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// L'azione all'avvio; Nessuna se non parte.
    /// </summary>
    public string Azione { get; set; } = Nessuna;

    /// <summary>Se la macchina parte con Windows.</summary>
    public bool ParteConWindows => Id != Guid.Empty && Azione != Nessuna;
}
