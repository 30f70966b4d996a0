/*
 * Plain data holders with no behaviour. One record describes an entry with string fields and
 * boolean flags, and another describes a signal. The third groups lists of both with proxy strings
 * and an optional flag. Every string starts empty and every list starts as an empty list, so a new
 * instance has no nulls there unless a caller assigns one.
 */
using System.Collections.Generic;

namespace BraleTra.Services;

public sealed class VoceAvvioSospetta
{
    public string Nome { get; set; } = "";
    public string Comando { get; set; } = "";
    public string Eseguibile { get; set; } = "";
    public string Origine { get; set; } = "";
    public string Firmatario { get; set; } = "";
    public bool EseguibileTrovato { get; set; }
    public bool FirmaAttendibile { get; set; }
    public bool FirmaDaCatalogo { get; set; }
    public bool DaCartellaDiPassaggio { get; set; }
    public bool PercorsoCerto { get; set; }
    public string Produttore { get; set; } = "";
    public string Puntava { get; set; } = "";
}

public sealed class SegnaleSospetto
{
    public string Codice { get; set; } = "";
    public string Titolo { get; set; } = "";
    public string Dettaglio { get; set; } = "";
    public string Perche { get; set; } = "";
    public string Voce { get; set; } = "";
    /// <summary>
    /// Nullable, so a missing date stays distinct from any real date.
    /// </summary>
    public System.DateTime? SulDiscoDal { get; set; }
    public bool SiSpegneInAvvio { get; set; }
}

public sealed class SegnaliOra
{
    public List<VoceAvvioSospetta> Avvio { get; set; } = new();
    public List<AltroAvvio> AltriAvvii { get; set; } = new();
    public bool ProxyImpostato { get; set; }
    public string Proxy { get; set; } = "";
    public string ProxyAutomatico { get; set; } = "";
    /// <summary>
    /// Three states: true, false, or null when not determined.
    /// </summary>
    public bool? PcGestito { get; set; }
    public List<SegnaleSospetto> Segnali { get; set; } = new();
    public List<string> SitiConNotifiche { get; set; } = new();
    public string Spiegazione { get; set; } = "";
}
