using BraleTra.Models;

namespace BraleTra.Services.Recupero;

/// <summary>Esito del ripristino di un singolo file: una riga del riepilogo.</summary>
public sealed class RigaEsitoRipristino
{
    public string Nome { get; set; } = "";
    public string PercorsoOriginale { get; set; } = "";
    /// <summary>
    /// Defaults to VoceCancellata until the source is set.
    /// </summary>
    public OrigineRitrovamento Origine { get; set; } = OrigineRitrovamento.VoceCancellata;
    public string Destinazione { get; set; } = "";
    public long ByteScritti { get; set; }
    public long ByteAttesi { get; set; }
    public EsitoFile Esito { get; set; }
    public IntegritaFile? Integrita { get; set; }
    public string Motivo { get; set; } = "";
}

/// <summary>Il recupero è stato fermato: porta con sé l'esito della parte già fatta.</summary>
public sealed class RecuperoInterrottoException : OperationCanceledException
{
    /// <summary>
    /// Derives from OperationCanceledException, so handlers that treat cancellation in general also
    /// catch it, while the work already done stays available through Esito.
    /// </summary>
    public RecuperoInterrottoException(EsitoRipristino esito) : base("recupero interrotto") => Esito = esito;
    public EsitoRipristino Esito { get; }
}
