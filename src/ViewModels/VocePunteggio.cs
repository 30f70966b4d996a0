using System.Windows.Media;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>Una voce del punteggio della salute come riga di una pagina.</summary>
public sealed class VocePunteggio
{
    /// <summary>
    /// Builds the row from a score item. Three outcomes: excluded rows and unmeasured rows return
    /// early with the neutral brush and zero percent, and only measured, counted items get a level,
    /// a colour and a recovery line.
    /// </summary>
    public VocePunteggio(VoceSalute v, Brush ok, Brush attenzione, Brush allarme, Brush neutro,
        MisureDelleAzioni? misure = null, int guadagnoDelVoto = -1)
    {
        Nome = v.Nome;
        Area = v.Area ?? "";
        Misurata = v.Misurata;
        // Set here for every item; the excluded and information branches below overwrite it
        // afterwards.
        Impatto = v.Misurata ? TestiVitali.ImpattoDellaVoce(v.PuntiTolti, v.PuntiMax, v.Area)
            : Helpers.Loc.T("non misurato su questo computer", "not measured on this computer");
        Esclusa = v.Esclusa;

        // Exclusion is checked before measurement, so an excluded item that was never measured
        // still reads "excluded" rather than "-".
        if (v.Esclusa)
        {
            Dettaglio = v.Misurata ? v.Dettaglio : Helpers.Loc.T("Non misurato su questo computer.", "Not measured on this computer.");
            Impatto = Helpers.Loc.T("esclusa dal punteggio", "excluded from the score");
            PuntiText = Helpers.Loc.T("esclusa", "excluded");
            Percentuale = 0;
            Colore = neutro;
            return;
        }
        if (!v.Misurata)
        {
            Dettaglio = Helpers.Loc.T("Non misurato su questo computer.", "Not measured on this computer.");
            PuntiText = "-";
            Percentuale = 0;
            Colore = neutro;
            return;
        }

        Dettaglio = v.Dettaglio;
        Percentuale = v.Percentuale;
        // Se si sistema, quanti punti riprenderebbe: anche un punto conta, non solo quando la voce va al giallo.
        // Se e' noto il guadagno effettivo della voce nel punteggio si usa quello, altrimenti i punti tolti.
        Recupero = TestoDelRecupero(v.Area, guadagnoDelVoto >= 0 ? guadagnoDelVoto : v.PuntiTolti, misure);
        // The button page is set only when the step past cleanup applies, which is the "spazio"
        // area; every other area leaves it null even when it loses points.
        PaginaDelRecupero = v.PuntiTolti > 0 ? PassoDelRecupero(v.Area, misure)?.Pagina : null;
        // With nothing lost, the text shows full marks, for example "10 of 10". With 3 points lost
        // out of 10 it shows "−3 of 10", using a real minus sign rather than a hyphen.
        PuntiText = v.PuntiTolti > 0
            ? "−" + v.PuntiTolti + " " + Helpers.Loc.T("di", "of") + " " + v.PuntiMax
            : v.PuntiMax + " " + Helpers.Loc.T("di", "of") + " " + v.PuntiMax;
        Livello = LivelloDellaVoce(v.Gravita, v.Percentuale);
        Colore = Livello == "da-sistemare" ? allarme : Livello == "da-guardare" ? attenzione : ok;
        Informazione = v.Informazione;
        // The information check comes last so that it overrides the level, colour, impact and
        // recovery line already computed. The percentage and detail are kept.
        if (v.Informazione)
        {
            Livello = "sconosciuto";
            Colore = neutro;
            Impatto = Helpers.Loc.T("un'informazione: non toglie punti", "information: it doesn't take points off");
            Recupero = "";
            PaginaDelRecupero = null;
        }
    }

    public string Recupero { get; } = "";
    public string Livello { get; } = "sconosciuto";
    public string Impatto { get; } = "";

    public bool Informazione { get; }

    /// <summary>Il livello della voce: dalla gravita', altrimenti verde/giallo/rosso dalla percentuale.</summary>
    internal static string LivelloDellaVoce(string gravita, double percentuale) =>
        gravita == "critical" ? "da-sistemare" : gravita == "warning" ? "da-guardare" :
        gravita == "ok" ? "ok" :
        percentuale >= 95 ? "ok" : percentuale >= 60 ? "da-guardare" : "da-sistemare";

    /// <summary>La riga "al recupero": i punti che la voce riprenderebbe e lo strumento di BraleTra che la sistema.
    /// Vuota se non si toglie nulla. Un'area che non si aggiusta con uno strumento di BraleTra lo dice invece:
    /// non puo' promettere un gesto che non esiste.</summary>
    internal static string TestoDelRecupero(string area, int puntiTolti, MisureDelleAzioni? misure = null)
    {
        // Zero or negative points give an empty line, so even a single lost point produces a
        // recovery text.
        if (puntiTolti <= 0) return "";
        string punti = BraleTra.Services.PercorsoDaFare.PuntiInParole(puntiTolti);
        // Areas without a tool and page only promise the points back when the area returns to
        // normal; they never name a tool.
        if (!AreaConStrumento(area)) return Helpers.Loc.T("{0} quando l'area torna nella norma", "{0} when the area is back to normal", punti);
        // When a step past cleanup exists, its action is named instead of the area's tool, because
        // cleanup alone doesn't recover this area.
        if (PassoDelRecupero(area, misure) is { } passo)
            return Helpers.Loc.T("{0} liberando spazio: la pulizia qui non basta, “{1}”", "{0} by freeing space: cleanup isn't enough here, “{1}”", punti, passo.Azione);
        string strumento = StrumentiDelPunteggio.SulPc(area, null).Item1;
        // The "disco" area also asks for a backup of the files alongside the tool.
        if (area == "disco") return Helpers.Loc.T("{0} con “{1}” e un backup dei tuoi file", "{0} with “{1}” and a backup of your files", punti, strumento);
        return Helpers.Loc.T("{0} con “{1}”", "{0} with “{1}”", punti, strumento);
    }

    /// <summary>Il passo che fa davvero recuperare un'area quando uno strumento da solo non basta: adesso solo lo spazio.</summary>
    internal static BraleTra.Services.PassoSuccessivo? PassoDelRecupero(string area, MisureDelleAzioni? misure) =>
        area == "spazio" ? AzioniFatte.PassoSenzaPulizia("area:" + area, misure) : null;

    public System.Type? PaginaDelRecupero { get; }

    /// <summary>Vero quando l'area toglie punti e c'e' uno strumento con una pagina che la sistema.</summary>
    internal static bool AreaConStrumento(string area) =>
        StrumentiDelPunteggio.TogliePunti(area) && StrumentiDelPunteggio.SulPc(area, null).Item2 is not null;

    public string Nome { get; }
    public string Area { get; }
    /// <summary>Come la legge il lettore vocale: il nome, il voto e il dettaglio.</summary>
    public string NomeParlato => Nome + ", " + PuntiText + ". " + Dettaglio;
    public bool Esclusa { get; }
    public string Dettaglio { get; }
    public string PuntiText { get; }
    public double Percentuale { get; }
    public Brush Colore { get; }
    public bool Misurata { get; }
}
