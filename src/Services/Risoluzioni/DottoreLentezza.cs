/*
 * Data model for diagnosing a slow PC: daily diary records, suspected culprits, the gathered
 * facts, and a diagnosis that picks a main culprit and condenses itself into a VerdettoLentezza.
 * IMondoLentezza is the source of those facts. Its default members return null, false or -1, so an
 * implementation can supply only the core readings.
 */
namespace BraleTra.Services.Risoluzioni;

/// <summary>Un giorno del diario di lentezza.</summary>
public sealed class GiornoDiLentezza
{
    public string Data { get; set; } = "";

    /// <summary>
    /// Numeric readings here and in FattiLentezza default to -1, so an unset value stays
    /// distinguishable from a real zero.
    /// </summary>
    public double BootSecondi { get; set; } = -1;

    /// <summary>RAM occupata, in percentuale.</summary>
    public double RamPercento { get; set; } = -1;

    public List<string> ProgrammiNuovi { get; set; } = new();

    public List<string> ServiziNuovi { get; set; } = new();
}

public sealed class ColpevoleLentezza
{
    public double SecondiMedi { get; set; }
    public int Episodi { get; set; }
    public int GiorniDaPrima { get; set; }
    public bool SiPuoMettereDaParte { get; set; }
    public bool NonSiTocca { get; set; }
    public bool Certo { get; set; }
    public bool SempreAllAvvio { get; set; }
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = "programma";
    public string Fase { get; set; } = "avvio";
    public string PrimaVolta { get; set; } = "";
    public string UltimaVolta { get; set; } = "";
    public string EntratoIl { get; set; } = "";
}

public sealed class FattiLentezza
{
    public bool RegistroLetto { get; set; }
    public bool DiscoMeccanico { get; set; }
    public PianoEnergetico? Piano { get; set; }
    public List<string>? Antivirus { get; set; }
    public bool? PagingAutomatico { get; set; }
    public List<VistoAdesso>? Visti { get; set; }
    public DateTime? RiparatoAlle { get; set; }
    public DateTime? UltimaAccensione { get; set; }
    public bool? MacchineVirtualiAccese { get; set; }
    public bool Letti { get; set; } = true;
    public List<VoceRitardoAvvio> Ritardi { get; set; } = new();
    public List<GiornoDiLentezza> Diario { get; set; } = new();
    public List<ProgrammaAllAvvio> ProgrammiAvvio { get; set; } = new();
    public double BootTipicoSecondi { get; set; } = -1;
    public double UltimoBootSecondi { get; set; } = -1;
    public double RamPercento { get; set; } = -1;
    public double RamTotaleGb { get; set; } = -1;
    public double SpazioPercentoLibero { get; set; } = -1;
    public string Oggi { get; set; } = "";
    public string SceltaPiano { get; set; } = "";
    public double ImpegnataPercento { get; set; } = -1;
    /// <summary>
    /// Holds the time the object was constructed, not the time of any reading.
    /// </summary>
    public DateTime Adesso { get; set; } = DateTime.Now;
}

public sealed class DiagnosiLentezza : DiagnosiGuaio
{
    /// <summary>Il primo colpevole risolvibile, altrimenti il primo in elenco.</summary>
    public ColpevoleLentezza? Principale =>
        Colpevoli.FirstOrDefault(DottoreLentezza.SiPuoRisolvere) ?? Colpevoli.FirstOrDefault();

    /// <summary>
    /// True unless there is a certain culprit that can't be set aside; for example, a certain
    /// culprit with SiPuoMettereDaParte false makes this false.
    /// </summary>
    public override bool VediAvvioHaSenso =>
        Principale == null || !Principale.Certo || Principale.SiPuoMettereDaParte;

    /// <summary>
    /// Also requires InDifficolta or DaGuardare, so a certain culprit on a healthy diagnosis isn't
    /// reported as certain.
    /// </summary>
    public bool ColpevoleCerto =>
        Principale != null && Principale.Certo && DottoreLentezza.SiPuoRisolvere(Principale)
        && (InDifficolta || DaGuardare);

    public VerdettoLentezza Verdetto()
    {
        // Severity maps to 2 for InDifficolta, 1 for DaGuardare and 0 otherwise.
        var v = new VerdettoLentezza
        {
            Gravita = InDifficolta ? 2 : DaGuardare ? 1 : 0,
            Riassunto = Riassunto ?? "",
            Cura = CuraConsigliata ?? "",
            EtichettaCura = EtichettaCura ?? ""
        };
        // Principale is computed on every access, so it is read once here.
        var c = Principale;
        if (c != null)
        {
            v.Colpevole = c.Nome;
            v.Tipo = c.Tipo;
            v.Secondi = c.SecondiMedi;
            v.Episodi = c.Episodi;
            v.Giorni = c.GiorniDaPrima;
            // Unlike ColpevoleCerto, this ignores the severity.
            v.Certo = c.Certo && DottoreLentezza.SiPuoRisolvere(c);
        }
        return v;
    }

    public FattiLentezza Fatti { get; set; } = new();
    public List<ColpevoleLentezza> Colpevoli { get; set; } = new();
    public string PeggioratoDal { get; set; } = "";
    public double BootPrimaSecondi { get; set; } = -1;
    public double BootDopoSecondi { get; set; } = -1;
    public string Riassunto { get; set; } = "";
}

public interface IMondoLentezza
{
    List<VoceRitardoAvvio> Ritardi(int giorni);
    List<GiornoDiLentezza> Diario();
    List<ProgrammaAllAvvio> ProgrammiAllAvvio();
    (double, double) SecondiDiAccensione();
    (double, double) Memoria();
    bool DiscoDiSistemaMeccanico();
    double SpazioPercentoLibero();
    string Oggi();
    bool Disattiva(string nome, out string messaggio);
    bool Riattiva(string nome, out string messaggio);

    /// <summary>
    /// Default members let an implementation leave out the optional readings; callers then get
    /// null, false or -1, and ImpostaPiano reports false.
    /// </summary>
    public DateTime? UltimaAccensione() => null;
    public bool? MacchineVirtualiAccese() => null;
    public PianoEnergetico? Piano() => null;
    public int? ProcMaxCaDi(string piano) => null;
    public bool ImpostaPiano(string pianoDaAttivare, string pianoDelValore, int? procMaxCa) => false;
    public List<string>? Antivirus() => null;
    public double Impegnata() => -1;
    public bool? PagingAutomatico() => null;
}
