using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services;

/// <summary>Una tappa dell'accensione come la conta Windows, con la sua durata.</summary>
public sealed class FaseAccensione
{
    /// <summary>
    /// Keys of the phases. Any key that isn't listed, including "dopo-il-desktop", falls to the
    /// default branch in Nome and Spiegazione.
    /// </summary>
    public const string Nucleo = "nucleo", Sessione = "sessione", Servizi = "servizi",
        Desktop = "desktop", FinoAlDesktop = "fino-al-desktop", DopoIlDesktop = "dopo-il-desktop";
    public string Chiave { get; set; } = "";
    public int Secondi { get; set; }
    public double Percento { get; set; }
    /// <summary>
    /// Clamped at zero so a share above 100 never yields a negative remainder.
    /// </summary>
    public double PercentoResto => Math.Max(0, 100 - Percento);
    public bool LaPiuLunga { get; set; }
    public string Nome => Chiave switch
    {
        Nucleo => Helpers.Loc.T("Windows si carica", "Windows loads"),
        Sessione => Helpers.Loc.T("Windows prepara la sessione", "Windows prepares the session"),
        Servizi => Helpers.Loc.T("Servizi e accesso", "Services and sign-in"),
        Desktop => Helpers.Loc.T("Il desktop compare", "The desktop appears"),
        FinoAlDesktop => Helpers.Loc.T("Fino al desktop", "Up to the desktop"),
        _ => Helpers.Loc.T("Dopo il desktop", "After the desktop"),
    };
    public string Spiegazione => Chiave switch
    {
        Nucleo => Helpers.Loc.T("il nucleo di Windows, i driver e i dispositivi", "the Windows core, drivers and devices"),
        Sessione => Helpers.Loc.T("i file di sistema e i primi processi di Windows, prima della schermata d’accesso", "system files and the first Windows processes, before the sign-in screen"),
        Servizi => Helpers.Loc.T("i servizi di Windows e dei programmi installati, poi l’accesso dell’utente", "the services of Windows and of installed programs, then the user sign-in"),
        Desktop => Helpers.Loc.T("la barra delle applicazioni e le icone", "the taskbar and the icons"),
        FinoAlDesktop => Helpers.Loc.T("da quando Windows parte a quando si vede il desktop", "from when Windows starts to when the desktop shows"),
        _ => Helpers.Loc.T("i programmi d’avvio e le attività partono, finché il computer è pronto", "startup programs and tasks start, until the computer is ready"),
    };
    /// <summary>
    /// Zero or fewer seconds read as "under 1 s" instead of a zero duration.
    /// </summary>
    public string DurataText => Secondi > 0
        ? AvvioStorico.FormattaDurata(Secondi)
        : Helpers.Loc.T("meno di 1 s", "under 1 s");
    /// <summary>Per chi sente la pagina: la fase, quanto dura e cosa spende il tempo.</summary>
    public string NomeAccessibile => Nome + ": " + DurataText + ", " + Spiegazione;
}

/// <summary>Le tappe dell'accensione con la loro durata e il totale.</summary>
public sealed class FasiAccensione
{
    public List<FaseAccensione> Fasi { get; set; } = new();
    public double TotaleSecondi { get; set; }
    /// <summary>
    /// Rounded to the nearest second, so 12.5 and 13.4 both become 13 under the default banker's
    /// rounding of Math.Round.
    /// </summary>
    public int TotaleIntero => (int)Math.Round(TotaleSecondi);
    /// <summary>Quando si e' accesa quella con cui ci si misura, se se ne ha la storia.</summary>
    public DateTime? Quando { get; set; }
    /// <summary>I secondi scritti da Windows; -1 se non noti.</summary>
    public double SecondiPrimaDiWindows { get; set; } = -1;
}

/// <summary>Un'accensione ricordata: quando ci si e' accesi e quanto dura.</summary>
public sealed class AccensioneLetta
{
    public DateTime Quando { get; set; }
    public double Secondi { get; set; }
    /// <summary>Il blocco letto, con la traccia intera di quella accensione.</summary>
    public string Xml { get; set; } = "";
}

/// <summary>Un processo registrato all'accensione: cosa pesava e quanto c'e' voluto.</summary>
public sealed class ProcessoAllAccensione
{
    public string Percorso { get; set; } = "";
    public double SecondiProcessore { get; set; }
    public double MbLetti { get; set; }
    public List<string> Servizi { get; set; } = new();
}

/// <summary>La foto dell'ultima accensione: quali processi pesavano.</summary>
public sealed class FotoAccensione
{
    public DateTime Accesa { get; set; }
    public double FinestraSecondi { get; set; }
    public List<ProcessoAllAccensione> Processi { get; set; } = new();
}

/// <summary>Il peso di una cosa all'accensione e il rimedio che le si puo' dare.</summary>
public sealed class PesoAccensione
{
    public string Nome { get; set; } = "";
    public TipoPeso Tipo { get; set; }
    /// <summary>Il ritardo misurato da Windows nelle accensioni in cui se n'è parlato.</summary>
    public double RitardoWindows { get; set; } = -1;
    public int AccensioniWindows { get; set; }
    /// <summary>
    /// Left at -1 when not measured. Secondi clamps it to zero, and MisuraText adds it only from 1
    /// s upward.
    /// </summary>
    public double SecondiProcessore { get; set; } = -1;
    public double MbLetti { get; set; }
    /// <summary>Vero quando la misura e' quella di Windows.</summary>
    public bool DaWindows => RitardoWindows > 0;
    /// <summary>
    /// The Windows delay wins over processor time whenever both are known. For example, with a
    /// delay of 4.2 and a processor time of 9, the value is 4.2.
    /// </summary>
    public double Secondi => DaWindows ? RitardoWindows : Math.Max(0, SecondiProcessore);
    public RimedioAvvio Rimedio { get; set; }
    /// <summary>
    /// Compares with the enum's default value, so the zero member of RimedioAvvio means no remedy
    /// and gets no button text.
    /// </summary>
    public bool HaRimedio => Rimedio != default;
    public ProgrammaDiAvvio? Programma { get; set; }
    public AltroAvvio? Altro { get; set; }
    /// <summary>
    /// Ordinal comparison, so names differing only in case are kept apart.
    /// </summary>
    internal HashSet<string> NomiTecnici { get; } = new(StringComparer.Ordinal);
    public string PercheNo { get; set; } = "";
    public double Percento { get; set; }
    public double PercentoResto => Math.Max(0, 100 - Percento);
    public string TipoText => Tipo switch
    {
        TipoPeso.Programma => Helpers.Loc.T("Programma d’avvio", "Startup program"),
        TipoPeso.Servizio => Helpers.Loc.T("Servizio", "Service"),
        TipoPeso.Attivita => Helpers.Loc.T("Attività pianificata", "Scheduled task"),
        TipoPeso.Driver => Helpers.Loc.T("Driver", "Driver"),
        TipoPeso.Sistema => Helpers.Loc.T("Componente di sistema", "System component"),
        _ => Helpers.Loc.T("Dispositivo", "Device"),
    };
    public string PesoText => ContoAccensione.Secondi(Secondi) + " s";
    /// <summary>Da dove viene la misura: il ritardo di Windows, oppure il processore e il disco all'accensione.</summary>
    public string MisuraText
    {
        get
        {
            if (DaWindows)
            {
                // One recorded startup, or none, reads as a single measurement. Two or more read
                // as an average over that count.
                string testo = AccensioniWindows <= 1 ? Helpers.Loc.T("di ritardo, misurato da Windows in 1 accensione", "of delay, measured by Windows in 1 startup")
                    : Helpers.Loc.T("di ritardo, media di Windows su {0} accensioni", "of delay, Windows’ average over {0} startups", AccensioniWindows);
                return SecondiProcessore >= 1 ? testo + Helpers.Loc.T("; {0} s di processore", "; {0} s of processor", ContoAccensione.Secondi(SecondiProcessore)) : testo;
            }
            string processo = Helpers.Loc.T("di processore all’accensione", "of processor at startup");
            // Disk reads are shown only from 50 MB, rounded with the app's number culture. For
            // example, 73.6 reads as "74 MB".
            return MbLetti >= 50 ? processo + Helpers.Loc.T(", {0} MB letti dal disco", ", {0} MB read from disk", Math.Round(MbLetti).ToString(Helpers.Loc.CulturaDeiNumeri)) : processo;
        }
    }
    /// <summary>La riga da leggere: il tipo e la misura.</summary>
    public string Dettaglio => TipoText + " · " + MisuraText;
    public string TestoPulsante => Rimedio switch
    {
        RimedioAvvio.TogliDallAvvio => Helpers.Loc.T("Togli dall’avvio", "Remove from startup"),
        RimedioAvvio.RitardaServizio => Helpers.Loc.T("Fai partire dopo", "Start it later"),
        RimedioAvvio.SpegniAttivita => Helpers.Loc.T("Spegni", "Turn off"),
        _ => "",
    };
    /// <summary>Il nome del pulsante, per chi sente: il bottone da solo non basta.</summary>
    public string NomePulsante => TestoPulsante + ": " + Nome;
    /// <summary>La riga da sentire: che cosa è, quanto pesa e da quale misura viene quel numero.</summary>
    public string NomeAccessibile => Nome + ", " + PesoText + " " + MisuraText;
}

/// <summary>Il quadro di tutti i pesi dell'accensione, non solo di chi ha un rimedio.</summary>
public sealed class QuadroPesi
{
    public List<PesoAccensione> Righe { get; set; } = new();
    public int QuantiConRimedio => Righe.Count(r => r.HaRimedio);
    public bool HaFoto { get; set; }
    public double FinestraSecondi { get; set; }
    /// <summary>
    /// -1 means not known, as in FasiAccensione.
    /// </summary>
    public double SecondiDiWindows { get; set; } = -1;
    public double SecondiDelResto { get; set; } = -1;
    public bool HaRitardiDiWindows { get; set; }
    public DateTime? QuandoLaFoto { get; set; }
}

/// <summary>Un rimedio ricordato: quando, su cosa e quale.</summary>
public sealed class RimedioFatto
{
    public DateTime Quando { get; set; }
    public string Nome { get; set; } = "";
    public string Rimedio { get; set; } = "";
    public string Chiave { get; set; } = "";
}

/// <summary>La prova dei rimedi: le misure dell'accensione prima e dopo averli applicati.</summary>
public sealed class ProvaDeiRimedi
{
    public DateTime Dal { get; set; }
    public DateTime Al { get; set; }

    /// <summary>Le cose disattivate.</summary>
    public List<string> Nomi { get; set; } = new();
    /// <summary>
    /// -1 means no measure yet. Differenza doesn't check for this, so it is meaningful only when
    /// both are set.
    /// </summary>
    public double Prima { get; set; } = -1;
    public double Dopo { get; set; } = -1;

    /// <summary>Il peso di processore delle cose disattivate, sommato, prima e dopo; -1 se non noto.</summary>
    public double LavoroPrima { get; set; } = -1;
    public double LavoroDopo { get; set; } = -1;

    /// <summary>Quante misure ci sono prima e dopo.</summary>
    public int MisurePrima { get; set; }
    public int MisureDopo { get; set; }

    /// <summary>
    /// No measurement after the remedies yet means the result is still pending, whatever the value
    /// of Dopo.
    /// </summary>
    public bool InAttesa => MisureDopo == 0;
    /// <summary>
    /// Negative means the startup got shorter. For example, 40 before and 34 after gives -6.
    /// </summary>
    public double Differenza => Dopo - Prima;
    public bool HaLavoro => LavoroPrima >= 0 && LavoroDopo >= 0;
    /// <summary>
    /// Both a drop of at least 3 s and a cut of at least 20% are required. For example, 12 to 9
    /// qualifies (9 ≤ 9.6), but 30 to 27 doesn't (27 &gt; 24), and neither does 4 to 2 (a drop of
    /// only 2).
    /// </summary>
    public bool LavoroCalato => HaLavoro && LavoroPrima - LavoroDopo >= 3 && LavoroDopo <= LavoroPrima * 0.8;
}
