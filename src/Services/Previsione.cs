using BraleTra.Helpers;

namespace BraleTra.Services;

public sealed class Previsione
{
    public string Componente { get; set; } = ""; // "Disco" | "SSD" | "Sistema"
    public string Titolo { get; set; } = "";
    public string Evidenza { get; set; } = "";   // cifre in chiaro
    /// <summary>
    /// Zero marks a prediction not based on a SMART attribute.
    /// </summary>
    public int Attributo { get; set; }           // codice SMART, 0 se non e' SMART
    public string Severita { get; set; } = "warning"; // "warning" | "danger"
    /// <summary>
    /// Expected range 0 to 100; values outside it are shown as they are and labelled by the same
    /// thresholds.
    /// </summary>
    public int Confidenza { get; set; }          // 0-100
    public string ConfidenzaText => $"{Confidenza}%";
    /// <summary>
    /// Example: 49 is weak, 50 to 74 medium, 75 and above strong.
    /// </summary>
    public string ConfidenzaEtichetta =>
        Confidenza < 50 ? Loc.T("indizio debole", "weak signal")
      : Confidenza < 75 ? Loc.T("indizio medio", "medium signal")
      : Loc.T("indizio forte", "strong signal");
    public string Azione { get; set; } = "";     // solo testo: nulla viene eseguito
}

// Una riga della tabella dello stato: un volume con, a fianco, a che punto e'
// la lettura del suo SMART. "ok" verde, "avviso" arancio, "assente" secondario.
public sealed class RigaDisco
{
    public string Nome { get; set; } = "";           // "C: — SSD" o "Disco 1 — ..."
    public string Collegamento { get; set; } = "";   // dove passa il SMART
    public string StatoText { get; set; } = "";      // il paragrafo che racconta lo stato
    public string Stato { get; set; } = "ok";        // ok | avviso | assente
    public bool SmartDisponibile { get; set; }       // false se non si legge nulla
}

public sealed class PrevisioneReport
{
    public List<RigaDisco> Dischi { get; set; } = new();
    public List<Previsione> Previsioni { get; set; } = new();
    /// <summary>
    /// Counts disks where SMART could be read, out of DischiTotali.
    /// </summary>
    public int DischiConSmart { get; set; }
    public int DischiTotali { get; set; }
    public int GiorniStorico { get; set; }
    public string StatoDati { get; set; } = ""; // testo compatto sotto le tessere
    /// <summary>
    /// True as soon as one prediction exists, whatever its severity.
    /// </summary>
    public bool HaPrevisioni => Previsioni.Count > 0;
}
