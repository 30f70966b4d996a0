namespace BraleTra.Cervello;

/// <summary>
/// Una riparazione del catalogo vista dall'assistente: cosa la chiama, come si conferma e se
/// si fa da una schermata invece che da qui.
/// </summary>
public sealed class SchedaCura
{
    public string Chiave { get; set; } = "";
    public string Titolo { get; set; } = "";
    /// <summary>Il testo del pulsante che la esegue.</summary>
    public string Etichetta { get; set; } = "";
    /// <summary>Che cosa cambia, detto prima di chiedere il sì.</summary>
    public string Conferma { get; set; } = "";
    public string Durata { get; set; } = "";
    /// <summary>Vero se la riparazione si fa da una schermata di BraleTra.</summary>
    public bool Porta { get; set; }
    /// <summary>Vero se cambia qualcosa; falso se apre soltanto una schermata di Windows.</summary>
    public bool Esegue { get; set; }
    public bool Reversibile { get; set; }
    public bool NonSiAnnulla { get; set; }
}

/// <summary>Una riparazione fatta dalle schermate, come la legge il registro delle azioni.</summary>
public sealed class CuraFatta
{
    public string Id { get; set; } = "";
    /// <summary>Data e ora in forma ordinabile ("s").</summary>
    public string Quando { get; set; } = "";
    public string Cosa { get; set; } = "";
    public bool Riuscita { get; set; }
    public bool Annullabile { get; set; }
}
