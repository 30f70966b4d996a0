using System.Linq;

namespace BraleTra.Services;

/// <summary>
/// Un'unica lettura dello stato del semaforo, la stessa per il tray, la fascia e il numero dell'icona.
/// </summary>
public static class SemaforoStato
{
    /// <summary>Lo stato non si sa: il punteggio non c'è o non è stato letto.</summary>
    public const string Sconosciuto = "sconosciuto";
    /// <summary>Nessun promemoria aperto: il punteggio è quel che si è guadagnato.</summary>
    public const string APosto = "ok";
    /// <summary>Qualcosa da guardare, niente di rosso.</summary>
    public const string DaGuardare = "da-guardare";
    /// <summary>C'è qualcosa da sistemare davvero, magari in poche voci.</summary>
    public const string DaSistemare = "da-sistemare";
    /// <summary>Solo un'informazione, niente da sistemare.</summary>
    public const string Informazione = "informazione";



    /// <summary>Dove comincia il verde. Un solo numero, usato da tutti: e' questo colore che torna nel menu e nella fascia, e non deve cambiare di posto a seconda di chi lo guarda.</summary>
    public const int PunteggioBene = 75;

    /// <summary>
    /// Dove comincia il giallo: sotto qui e' rosso.
    ///
    /// In mezzo ci sta il "da guardare": punteggio al di sotto del verde ma niente da sistemare.
    /// </summary>
    public const int PunteggioMedio = 50;

    /// <summary>Dove comincia il verde pieno.</summary>
    public const int PunteggioOttimo = 90;

    /// <summary>
    /// Il punteggio limitato dalle cose aperte.
    ///
    /// <c>qualcosaDaSistemare</c>: c'e' qualcosa di rosso, e il punteggio non supera 74.
    /// <c>daControllare</c>: le schede gialle non ignorate; se ce n'e' almeno una il punteggio non supera 89.
    /// </summary>
    public static int PunteggioConLeCose(int punteggio, bool qualcosaDaSistemare, int daControllare)
    {
        // A negative score means "unknown" and is returned unchanged, never capped.
        if (punteggio < 0) return punteggio;
        // 74 is one below PunteggioBene, so anything to fix keeps the score out of the green. For
        // example, 95 becomes 74.
        if (qualcosaDaSistemare) return System.Math.Min(punteggio, 74);
        // 89 is one below PunteggioOttimo. For example, 95 with one open yellow card becomes 89,
        // which is green but not full green.
        if (daControllare > 0) return System.Math.Min(punteggio, 89);
        return punteggio;
    }

    /// <summary>Senza cose da controllare.</summary>
    public static int PunteggioConLeCose(int punteggio, bool qualcosaDaSistemare)
        => PunteggioConLeCose(punteggio, qualcosaDaSistemare, 0);

    /// <summary>
    /// Lo stato da dire fuori, a partire da quel che c'è oltre al numero del punteggio.
    /// </summary>
    /// <param name="punteggio">-1 quando non lo si sa.</param>
    /// <param name="daGuardare">Le schede gialle non ignorate; negativo quando non lo si sa.</param>
    /// <param name="qualcosaDaSistemare">Un promemoria marcato come intervento da fare.</param>
    public static string Livello(int punteggio, int daGuardare, bool qualcosaDaSistemare)
    {
        // Something marked to fix wins over everything else, including an unknown count.
        if (qualcosaDaSistemare) return DaSistemare;
        // Un punteggio sotto alla fascia da guardare e' rosso: se non bastano le cose gia' contate a dirlo, lo
        // dice il numero.
        if (punteggio >= 0 && punteggio < PunteggioMedio) return DaSistemare;
        // A negative count means "unknown", and that wins over a score of 50 or more.
        if (daGuardare < 0) return Sconosciuto;
        if (daGuardare > 0) return DaGuardare;
        // With nothing to check, 80 gives "ok" and 60 gives "to check". An unknown score with
        // nothing to check counts as "ok".
        return punteggio < 0 || punteggio >= PunteggioBene ? APosto : DaGuardare;
    }

    /// <summary>
    /// La fascia di punteggio da dire a parole, quando non ci sta il numero.
    ///
    /// Sono le stesse soglie usate altrove: niente soglie nuove.
    /// </summary>
    public static string Fascia(int punteggio) => punteggio switch
    {
        < 0 => Sconosciuto,
        < 50 => DaSistemare,
        < PunteggioBene => DaGuardare,
        _ => APosto,
    };

    /// <summary>
    /// La chiave del pennello da usare per colorare la scritta del punteggio nel menu del tray.
    /// Un nome per livello.
    /// </summary>
    public static string ChiaveColoreMenu(string livello) => livello switch
    {
        DaSistemare => "MenuStatoAllarme",
        DaGuardare => "MenuStatoAttenzione",
        APosto => "MenuStatoOk",
        _ => "MenuStatoNeutro",
    };

    /// <summary>
    /// Il livello che il punteggio da solo meriterebbe, senza le cose da controllare del resto.
    /// </summary>
    public static string LivelloDelPunteggio(int punteggio)
        => punteggio < 0 ? Sconosciuto
           : punteggio >= PunteggioBene ? APosto
           : punteggio < PunteggioMedio ? DaSistemare
           : DaGuardare;

    /// <summary>
    /// Le schede da segnalare che non sono già contate come avviso.
    ///
    /// Una scheda che traccia un avviso già visibile andava contata due volte; una scheda di sola informazione non va contata affatto.
    /// </summary>
    public static int SchedeNonGiaContate(
        System.Collections.Generic.IEnumerable<HealthTip> avvisi,
        System.Collections.Generic.IEnumerable<SchedaDiagnosi> schede)
    {
        // Areas already shown by an alert are collected here, so their cards aren't counted a
        // second time.
        var coperte = new System.Collections.Generic.HashSet<string>();
        foreach (var t in avvisi ?? System.Linq.Enumerable.Empty<HealthTip>())
            if (t != null && t.IsAlert && !string.IsNullOrEmpty(t.Area))
                coperte.Add(t.Area);

        var conta = 0;
        foreach (var s in schede ?? System.Linq.Enumerable.Empty<SchedaDiagnosi>())
        {
            // Good news and cards already "ok" are never counted.
            if (s == null || s.EBuonaNotizia || s.Severita == APosto) continue;
            // A card with no area can't be covered by an alert, so it is always counted unless it
            // falls under the next rule.
            if (!string.IsNullOrEmpty(s.Area) && coperte.Contains(s.Area)) continue;
            if (ContoDelleCose.SoloInformazione(s.Area)) continue;
            conta++;
        }
        return conta;
    }

    /// <summary>
    /// Se nelle due liste c'è almeno una voce da sistemare: un avviso critico o una scheda in attenzione.
    /// </summary>
    public static bool QualcosaDiRosso(
        System.Collections.Generic.IEnumerable<HealthTip> avvisi,
        System.Collections.Generic.IEnumerable<SchedaDiagnosi> schede)
        => (avvisi != null && avvisi.Any(t => t != null && t.Severity == "critical"))
           || (schede != null && schede.Any(s => s != null && s.Severita == "attenzione"));
}
