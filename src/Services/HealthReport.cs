namespace BraleTra.Services;

/// <summary>Esito della valutazione salute del PC. <see cref="Score"/> è percentuale 0..100.</summary>
public class HealthReport
{
    public int Score { get; set; }
    public string Rating { get; set; } = "";
    /// <summary>
    /// PuntiTenuti is read against PuntiPossibili; Score holds the 0..100 percentage.
    /// </summary>
    public int PuntiPossibili { get; set; }
    public int PuntiTenuti { get; set; }
    /// <summary>
    /// Counts measured criteria only; areas in AreeNonMisurate are not included.
    /// </summary>
    public int AreeTotali { get; set; }          // quantita' di criteri misurati
    public List<HealthTip> Tips { get; set; } = new();
    public List<VoceSalute> Voci { get; set; } = new();
    /// <summary>Aree non rilevabili: abbassano solo la <see cref="Completo">completezza</see> del quadro.</summary>
    public List<string> AreeNonMisurate { get; set; } = new();
    /// <summary>Aree escluse per scelta dalla valutazione.</summary>
    public List<string> AreeEscluse { get; set; } = new();
    /// <summary>Nota sulla completezza della valutazione.</summary>
    public string NotaCompletezza { get; set; } = "";
    /// <summary>La valutazione è completa: nessuna area rimasta non misurata.</summary>
    public bool Completo => AreeNonMisurate.Count == 0;
}
