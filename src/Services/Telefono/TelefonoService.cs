using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraleTra.Services.Telefono;

public sealed class TelefonoAbbinato
{
    public string Tel { get; set; } = "";
    public string KpProtetta { get; set; } = "";
    public string Etichetta { get; set; } = "";
    public string Piattaforma { get; set; } = "";
    public DateTime Abbinato { get; set; }
}

public sealed class VoceRegistroTelefono
{
    public DateTime Quando { get; set; }
    public string Telefono { get; set; } = "";
    public string Azione { get; set; } = "";
    public string Esito { get; set; } = "";
    /// <summary>True se l'azione è stata rifiutata e non è partita.</summary>
    public bool Rifiutato { get; set; }
}

/// <summary>Le impostazioni e lo stato dell'abbinamento con il telefono.</summary>
public sealed class DatiTelefono
{
    public bool Acceso { get; set; }
    public DateTime? ConsensoIl { get; set; }
    /// <summary>
    /// Computer id on the server; with GettoneProtetto it decides Registrato.
    /// </summary>
    public string Pc { get; set; } = "";

    public bool DimenticatoDalServer { get; set; }

    public string DProtetta { get; set; } = "";

    /// <summary>Il gettone che il server autentica, protetto su questo computer.</summary>
    public string GettoneProtetto { get; set; } = "";

    /// <summary>Registrato quando il computer ha sia l'identificativo sia il gettone.</summary>
    public bool Registrato => Pc.Length > 0 && GettoneProtetto.Length > 0;

    /// <summary>
    /// Phones paired with this computer.
    /// </summary>
    public List<TelefonoAbbinato> Telefoni { get; set; } = new();

    /// <summary>L'ultimo identificativo visto di ogni telefono.</summary>
    public Dictionary<string, long> CidVisti { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Le azioni ricevute dal telefono e cosa ne è uscito.</summary>
    public List<VoceRegistroTelefono> Registro { get; set; } = new();

    /// <summary>
    /// Ordinal keys, so lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, string> CurePerComando { get; set; } = new(StringComparer.Ordinal);

    public int G { get; set; }
    public long Seq { get; set; }
    public long ApertoFino { get; set; }
    public DateTime UltimoBattito { get; set; }
    public DateTime UltimoStato { get; set; }

    public long RevCampanello { get; set; }
    public string NomePc { get; set; } = "";
    public string Campanello { get; set; } = "";
    public string EtagCampanello { get; set; } = "";
    /// <summary>
    /// Backup, Pulizia, Ripristino, Aggiornamenti and Ricontrolla start enabled; Riparazioni,
    /// Cestino and Riavvio start disabled.
    /// </summary>
    public bool Backup { get; set; } = true;
    public bool Pulizia { get; set; } = true;
    public bool Ripristino { get; set; } = true;
    public bool Aggiornamenti { get; set; } = true;
    public bool Ricontrolla { get; set; } = true;
    public bool Riparazioni { get; set; }
    public bool Cestino { get; set; }
    public bool Riavvio { get; set; }

    /// <summary>L'impronta dell'ultimo stato mandato.</summary>
    public string ImprontaStato { get; set; } = "";

    public string CodiceSulServer { get; set; } = "";

    // Le cadenze in secondi: il giro normale, quello svelto e il battito.
    public int GiroBaseS { get; set; } = 600;
    public int GiroSveltoS { get; set; } = 20;
    public int BattitoS { get; set; } = 3600;
}
