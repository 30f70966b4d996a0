namespace BraleTra.Cervello;

/// <summary>
/// Ciò che i passi di uno skill condividono mentre si eseguono.
/// </summary>
public sealed class ContestoSkill
{
    public IAttrezzi? Attrezzi { get; set; }
    public StatoPc? Stato { get; set; }
    public ProfiloUtente? Profilo { get; set; }
    public IProgress<AvanzamentoSkill>? Avanzamento { get; set; }

    public string Frase { get; set; } = "";
    public string FraseGrezza { get; set; } = "";

    /// <summary>I valori che un passo lascia ai passi successivi.</summary>
    public Dictionary<string, object> Lavagna { get; } = new(StringComparer.Ordinal);

    public CancellationToken Annulla { get; set; } = CancellationToken.None;

    /// <summary>
    /// Does nothing when no progress receiver is set.
    /// </summary>
    public void Dico(string testo, double percento = -1d)
        => Avanzamento?.Report(new AvanzamentoSkill(testo, percento));

    public T Leggi<T>(string chiave, T seManca = default!)
    {
        // A value of another type counts as missing. For example, an int stored under a key read
        // as a string returns seManca.
        if (Lavagna.TryGetValue(chiave, out object? valore) && valore is T trovato) return trovato;
        return seManca;
    }

    /// <summary>
    /// Overwrites any earlier value under the same key, using an ordinal key match.
    /// </summary>
    public void Scrivi(string chiave, object valore) => Lavagna[chiave] = valore;
}
