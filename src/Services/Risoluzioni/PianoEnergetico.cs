namespace BraleTra.Services.Risoluzioni;

/// <summary>Il piano energetico attivo e quanto lascia lavorare il processore a corrente.</summary>
public sealed class PianoEnergetico
{
    /// <summary>Falso se il piano non si è potuto leggere: allora non si cambia niente.</summary>
    public bool Letto { get; set; }
    /// <summary>Il GUID del piano attivo.</summary>
    public string Piano { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>Il piano attivo è Risparmio energia.</summary>
    public bool Risparmio { get; set; }
    /// <summary>Il piano Bilanciato c'è su questo computer.</summary>
    public bool BilanciatoPresente { get; set; }
    /// <summary>Lo stato massimo del processore a corrente, in percentuale; null se non letto.</summary>
    public int? ProcMaxCa { get; set; }
    /// <summary>Il computer va a batteria adesso; null se non si sa.</summary>
    public bool? SuBatteria { get; set; }
    /// <summary>Il piano frena il processore anche a corrente: Risparmio energia, o un tetto sotto il 100%.</summary>
    public bool FrenaACorrente => Letto && (Risparmio || ProcMaxCa is < 100);
}
