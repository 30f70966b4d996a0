namespace BraleTra.Services;

/// <summary>
/// Il piano con cui si compone un lotto: quante cose BraleTra eliminerà per sempre e
/// quante mette nel Cestino, e quanto pesano. Tenerlo in un servizio senza finestre
/// lo rende verificabile.
/// </summary>
public sealed class PianoDelLotto
{
    /// <summary>Ciò che finisce nel Cestino: ripristinabile da Esplora.</summary>
    public IList<VoceDelLotto> NelCestino { get; } = new List<VoceDelLotto>();

    /// <summary>Ciò che viene eliminato per sempre: serve la parola del passante.</summary>
    public IList<VoceDelLotto> PerSempre  { get; } = new List<VoceDelLotto>();

    /// <summary>Ciò che il passante ha tolto dal piano: non si tocca.</summary>
    public IList<VoceDelLotto> Escluse    { get; } = new List<VoceDelLotto>();

    /// <summary>Quante cose toccherà, contate insieme: Cestino e definitivo.</summary>
    public int DaEliminare => NelCestino.Count + PerSempre.Count;

    /// <summary>Il peso di ciò che finisce nel Cestino, sommato; un peso negativo conta zero.</summary>
    public long PesoNelCestino => NelCestino.Sum(v => Math.Max(0L, v.Peso));
    /// <summary>
    /// Negative weights count as zero here too, so neither total can drop below 0.
    /// </summary>
    public long PesoPerSempre  => PerSempre.Sum(v => Math.Max(0L, v.Peso));
    /// <summary>
    /// The sum of both totals; like them, it can overflow only past the range of long.
    /// </summary>
    public long PesoTotale     => PesoNelCestino + PesoPerSempre;

    /// <summary>True se la correzione chiede la parola del passante: solo il
    /// definitivo la porta, e il Cestino non le è mai mescolato.</summary>
    public bool ChiedeLaParola => PerSempre.Count > 0;
}
