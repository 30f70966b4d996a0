namespace BraleTra.Services;

/// <summary>
/// Il centro dei lavori lunghi in corso, per tutta l'app: chi lavora li apre, li fa avanzare e li
/// chiude; pagine e telefono li seguono con <see cref="Cambiato"/> e <see cref="Finito"/>.
/// </summary>
public static class LavoriInCorso
{
    private static readonly object _chiave = new();
    private static readonly List<LavoroInCorso> _lavori = new();

    /// <summary>Qualcosa è cambiato nell'elenco o nell'avanzamento.</summary>
    public static event Action? Cambiato;
    /// <summary>Un lavoro è finito.</summary>
    public static event Action<FineLavoro?>? Finito;

    /// <summary>Da dove parte quel che si avvia in questo flusso; vuoto vuol dire dall'app.</summary>
    public static readonly AsyncLocal<string?> DaDove = new();

    public static string OrigineCorrente => string.IsNullOrEmpty(DaDove.Value) ? "app" : DaDove.Value!;

    /// <summary>Una copia dell'elenco, nell'ordine di partenza.</summary>
    public static IReadOnlyList<LavoroInCorso> Elenco { get { lock (_chiave) return _lavori.ToList(); } }

    /// <summary>I riferimenti dei lavori che si possono ancora fermare.</summary>
    public static IReadOnlyList<string> RifAnnullabili { get { lock (_chiave) return _lavori.Where(l => l.Annullabile).Select(l => l.Rif).ToList(); } }

    public static LavoroInCorso? Trova(string id) { lock (_chiave) return _lavori.FirstOrDefault(l => l.Id == id); }

    /// <summary>Apre un lavoro; uno dello stesso tipo ancora aperto lascia il posto al nuovo.</summary>
    public static LavoroInCorso Inizia(string id, string titolo, string pagina, string origine, Action? fermata = null)
    {
        var l = new LavoroInCorso
        {
            Id = id, Rif = Guid.NewGuid().ToString("N"), Titolo = titolo ?? "", Pagina = pagina ?? "",
            Origine = string.IsNullOrEmpty(origine) ? "app" : origine, Iniziato = DateTime.Now, Fermata = fermata,
        };
        lock (_chiave) { _lavori.RemoveAll(x => x.Id == id); _lavori.Add(l); }
        Avvisa();
        return l;
    }

    /// <summary>Il punto a cui è il lavoro; senza percentuale resta quella di prima.</summary>
    public static void Avanza(string id, int? percento, string? frase)
    {
        lock (_chiave)
        {
            var l = _lavori.FirstOrDefault(x => x.Id == id);
            if (l == null) return;
            if (percento is { } p) l.Percento = Math.Clamp(p, 0, 100);
            if (!string.IsNullOrEmpty(frase)) l.Frase = frase;
        }
        Avvisa();
    }

    public static void Finisci(string id, bool riuscito, string? frase)
    {
        LavoroInCorso? l;
        lock (_chiave)
        {
            l = _lavori.FirstOrDefault(x => x.Id == id);
            if (l == null) return;
            _lavori.Remove(l);
        }
        try { Finito?.Invoke(new FineLavoro { Lavoro = l, Riuscito = riuscito, Frase = frase ?? "" }); } catch { }
        Avvisa();
    }

    /// <summary>Chiede di fermare il lavoro di quel tipo; falso se non c'è o non si può fermare.</summary>
    public static bool Annulla(string id) => Ferma(l => l.Id == id);

    /// <summary>Come <see cref="Annulla"/>, dal riferimento della corsa.</summary>
    public static bool AnnullaDaRif(string rif) => Ferma(l => l.Rif == rif);

    private static bool Ferma(Func<LavoroInCorso, bool> quale)
    {
        LavoroInCorso? l;
        lock (_chiave)
        {
            l = _lavori.FirstOrDefault(x => quale(x) && x.Annullabile);
            if (l == null) return false;
            l.Annullato = true;
        }
        try { l.Fermata!(); } catch { }
        Avvisa();
        return true;
    }

    private static void Avvisa()
    {
        try { Cambiato?.Invoke(); } catch { }
    }
}
