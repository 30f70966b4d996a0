namespace BraleTra.Services;

/// <summary>Andamento raccolto su una macchina.</summary>
public sealed class AndamentoSmartReport
{
    /// <summary>Quante fotografie ci sono nello storico.</summary>
    public int Fotografie { get; set; }
    /// <summary>Giorni fra la più vecchia e la più recente: su quanto tempo si ragiona.</summary>
    public int GiorniStorico { get; set; }
    /// <summary>
    /// Analizza sets the order: failure warnings first, then critical counters, then number of
    /// counters.
    /// </summary>
    public List<AndamentoDisco> Dischi { get; set; } = new();
    /// <summary>I contatori che aumentano, per gravità.</summary>
    public List<ContatoreInAumento> Peggioramenti { get; set; } = new();
    /// <summary>La frase da mettere davanti, con la sua onestà.</summary>
    public string StatoDati { get; set; } = "";

    /// <summary>Almeno un contatore è aumentato nel periodo osservato.</summary>
    public bool QualcosaPeggiora => Peggioramenti.Count > 0;

    /// <summary>
    /// C'è abbastanza storico per dire più di «stabile»: parecchi giorni,
    /// almeno tre fotografie e almeno un disco misurato tre volte. Sotto
    /// questa soglia la frase è prudente, non conclusiva.
    /// </summary>
    public bool StoricoUtile =>
        GiorniStorico >= 14 &&
        Fotografie >= 3 &&
        Dischi.Count(d => d.Misure >= 3) > 0;
}

/// <summary>Come sta andando un disco nel periodo osservato.</summary>
public sealed class AndamentoDisco
{
    public string Disco { get; set; } = "";
    public string Etichetta { get; set; } = "";
    /// <summary>Quante fotografie riguardano questo disco.</summary>
    public int Misure { get; set; }
    public string PrimaMisura { get; set; } = "";
    public string UltimaMisura { get; set; } = "";
    /// <summary>Giorni fra la prima e l'ultima volta che il disco è stato letto.</summary>
    public int GiorniOsservati { get; set; }
    /// <summary>Il disco è stato osservato su questo computer per meno di una settimana.</summary>
    public bool StoricoCorto { get; set; }
    public int? OreAccensione { get; set; }
    public int? UsuraSsd { get; set; }
    /// <summary>Punti di usura persi nel periodo osservato. Positivo vuol dire che è sceso.</summary>
    public int? UsuraPersaPunti { get; set; }
    public int? TemperaturaMediaC { get; set; }
    public int? TemperaturaMassimaC { get; set; }
    /// <summary>L'ultima fotografia annuncia un guasto.</summary>
    public bool PreGuasto { get; set; }
    /// <summary>Da quando l'annuncio compare senza interruzioni fino all'ultima fotografia.</summary>
    public string PreGuastoDal { get; set; } = "";
    public List<ContatoreInAumento> Peggiorati { get; set; } = new();
    /// <summary>Almeno un contatore è salito nel periodo osservato.</summary>
    public bool Peggiorato => Peggiorati.Count > 0;

    /// <summary>Un disco da copiare subito.</summary>
    public bool DaCopiareSubito => PreGuasto || Peggiorati.Any(c => c.Gravita == "critical");
}

/// <summary>Un contatore imparentato con la sicurezza dei dati, cresciuto nel periodo osservato.</summary>
public sealed class ContatoreInAumento
{
    public int Attributo { get; set; }
    public string Nome { get; set; } = "";
    public long Prima { get; set; }
    public long Adesso { get; set; }
    /// <summary>La gravità del contatore; «critical» chiede di copiare subito i dati.</summary>
    public string Gravita { get; set; } = "";
    /// <summary>In quanti giorni è avvenuto l'aumento.</summary>
    public int Giorni { get; set; }
    /// <summary>Di quanto è aumentato.</summary>
    public long Aumento => Adesso - Prima;
    public string Testo { get; set; } = "";
    public string Azione { get; set; } = "";
}
