using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La diagnosi della protezione del computer: cifratura dell'unità, chiave di ripristino BitLocker,
/// avvio protetto e certificati.
/// </summary>
public sealed class DiagnosiSicurezzaWindows : DiagnosiGuaio
{
    public FattiSicurezzaWindows Fatti { get; set; } = new();
}

public sealed class FattiSicurezzaWindows
{
    public bool Letti { get; set; } = true;
    public StatoCifratura Cifratura { get; set; }
    /// <summary>
    /// Null means not known, kept apart from false (no key).
    /// </summary>
    public bool? HaChiaveDiRipristino { get; set; }
    public string IdChiave { get; set; } = "";
    /// <summary>Tutte le chiavi dell'unità.</summary>
    public List<string> IdChiavi { get; set; } = new();
    public string ChiaveSalvataId { get; set; } = "";
    public string ChiaveSalvataDove { get; set; } = "";
    /// <summary>
    /// The reference "now" is stored with the facts, so evaluation uses this captured value, not
    /// the clock.
    /// </summary>
    public DateTime Adesso { get; set; } = DateTime.Now;
    public DateTime? ChiaveSalvataIl { get; set; }
    /// <summary>
    /// Null when it could not be checked whether the saved key is present.
    /// </summary>
    public bool? ChiaveSalvataCiE { get; set; }
    public bool? UnitaDellaCopiaCollegata { get; set; }
    public bool? AvvioProtettoAcceso { get; set; }
    public string TipoProdotto { get; set; } = "";
    /// <summary>
    /// Defaults to false, not null, so an unread value counts as "not managed".
    /// </summary>
    public bool? PcGestito { get; set; } = false;
    public int ErroreCertificati { get; set; }
    public string StatoCertificati { get; set; } = "";
    public string Prodotto { get; set; } = "";
    public string Versione { get; set; } = "";
    public string Edizione { get; set; } = "";
}

/// <summary>Una chiave di ripristino BitLocker: identificativo e password.</summary>
public sealed class ChiaveBitLocker
{
    public string Id { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Le altre chiavi di ripristino, oltre a questa.</summary>
    public List<ChiaveBitLocker> Altre { get; set; } = new();
}

/// <summary>Il salvataggio del foglio della chiave, col messaggio da far vedere.</summary>
public sealed class EsitoSalvataggioChiave
{
    public bool Riuscito { get; set; }
    public string Testo { get; set; } = "";
    public string File { get; set; } = "";
}
