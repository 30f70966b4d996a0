using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Esegue una riparazione del catalogo (<c>CatalogoCure</c>) con la stessa regola delle altre skill: conferma, esecuzione
/// e verifica del risultato, così il pannello "Fatto" dice la verità anche quando il problema è ancora lì.
/// </summary>
/// <remarks>
/// La frase arriva come <c>cura:&lt;chiave&gt;</c>. Una riparazione che su questo PC non c'è, o che si fa da una schermata,
/// dà un passo solo che lo spiega.
/// </remarks>
public sealed class SkillCura : ISkill
{
    /// <summary>L'intento col quale arriva la riparazione scelta: <c>cura:&lt;chiave&gt;</c>.</summary>
    public const string Prefisso = "cura:";

    /// <summary>
    /// The context key under which Passi stores the catalogue entry, including when it is null.
    /// </summary>
    private const string ChiaveScheda = "cura.scheda";

    public string Chiave => "cura";
    public string Nome => Loc.T("Riparazione dal catalogo", "Fix from the catalog");
    public string Descrizione => Loc.T("Eseguo una riparazione del catalogo, con la sua conferma e il risultato verificato.",
                                       "I carry out a fix from the repairs catalog, with its confirmation and a verified result.");
    public string Icona => "Wrench24";
    public string Schermata => "riparazioni";
    public string[] IntentiChiamanti => new string[0];

    public string Proposta(StatoPc stato) =>
        Loc.T("Posso fare questa riparazione: prima chiedo conferma, dopo verifico il risultato.",
              "I can do this fix: I ask for confirmation first and check the result afterwards.");

    /// <summary>La chiave della riparazione scelta, o "" se la frase non comincia col prefisso.</summary>
    public static string ChiaveDallaFrase(string? fraseGrezza)
    {
        // The prefix match ignores case and surrounding spaces. Example: " CURA: dns.flush " gives
        // "dns.flush".
        string f = (fraseGrezza ?? "").Trim();
        if (!f.StartsWith(Prefisso, System.StringComparison.OrdinalIgnoreCase))
            return "";

        // The prefix alone gives "", which Passi treats as "no fix named".
        return f.Substring(Prefisso.Length).Trim();
    }

    /// <summary>La frase che sceglie la riparazione data.</summary>
    public static string FrasePer(string chiaveCatalogo) => Prefisso + (chiaveCatalogo ?? "").Trim();

    public List<PassoSkill> Passi(ContestoSkill contesto) => PassiDi(ChiaveDallaFrase(contesto?.FraseGrezza), contesto);

    /// <summary>I passi della riparazione data: gli skill che fanno una cura del catalogo passano di qui.</summary>
    internal static List<PassoSkill> PassiDi(string chiave, ContestoSkill? contesto)
    {
        // With a null context or no key a single explanatory step is built.
        chiave ??= "";

        SchedaCura? scheda = null;
        if (chiave.Length > 0 && contesto?.Attrezzi != null)
        {
            // Any exception while reading the entry is treated the same as the entry not existing.
            try { scheda = contesto.Attrezzi.SchedaDellaCura(chiave); }
            catch { scheda = null; /* una scheda illeggibile non butta giù la pagina */ }
        }

        // The entry, possibly null, is written before the branch so that later readers of the
        // context see the same entry the steps were built from.
        contesto?.Scrivi(ChiaveScheda, scheda);

        // Non c'è, o si fa da una schermata: un passo unico che lo spiega.
        if (scheda == null || scheda.Porta)
            return new List<PassoSkill>
            {
                new PassoSkill
                {
                    // The step list for this case has exactly one step. NonCostruibile tells "no
                    // key" apart from "not available here" and "done from a screen".
                    Chiave       = "cura.leggi",
                    Etichetta    = Loc.T("Leggo la riparazione", "Reading the fix"),
                    Avanzamento  = Loc.T("Guardo nel catalogo…", "Looking in the catalog…"),
                    Livello      = LivelloPasso.Verde,   // niente di brutto da leggere
                    Esegui        = c => NonCostruibile(chiave, scheda)
                }
            };

        // Una scheda di sola apertura: niente conferma.
        if (!scheda.Esegue)
            return new List<PassoSkill>
            {
                new PassoSkill
                {
                    // An open-only entry runs through the same Esegui path, so it still gets a log
                    // entry and a verified result, just without confirmation.
                    Chiave       = "cura.apri",
                    Etichetta    = scheda.Titolo,
                    Avanzamento  = scheda.Titolo + "…",
                    Livello      = LivelloPasso.Verde,
                    Esegui       = c => Esegui(c, scheda)
                }
            };

        // La riparazione cambia qualcosa: chiede conferma.
        return new List<PassoSkill>
        {
            new PassoSkill
            {
                // The duration, when present, is appended to the confirmation text with a single
                // space.
                Chiave       = "cura.esegui",
                Etichetta    = scheda.Titolo,
                Avanzamento  = scheda.Titolo + "…",
                Livello      = LivelloPasso.Giallo,
                Conferma     = Loc.T("{0}: procedere?", "{0}: go ahead?", scheda.Titolo),
                Comando      = scheda.Etichetta.Length > 0 ? scheda.Etichetta : Loc.T("Esegui", "Run"),
                PuntiConferma = new List<string> { scheda.Conferma + (scheda.Durata.Length > 0 ? " " + scheda.Durata : "") },
                Reversibile  = scheda.Reversibile,
                Cancella     = scheda.NonSiAnnulla,
                Esegui       = c => Esegui(c, scheda)
            }
        };
    }

    /// <summary>La spiegazione di una riparazione non costruibile: il motivo o, se la scheda porta a una schermata, quale.</summary>
    private static EsitoPasso NonCostruibile(string chiave, SchedaCura? scheda)
    {
        // Porta takes priority: a screen-only fix is explained by its title, not by its key.
        if (scheda != null && scheda.Porta)
        {
            return new EsitoPasso
            {
                Riuscita = true, FermaQui = true, NienteDaFare = true,
                Racconto = Loc.T("Questa riparazione si fa da una schermata di BraleTra ({0}): ci si arriva dal pulsante qui sotto.",
                                 "This fix is done from a BraleTra screen ({0}): the button below takes you there.", scheda.Titolo)
            };
        }

        // Both branches are FermaQui with nothing to do, so the panel never reports a change here.
        return new EsitoPasso
        {
            Riuscita = true, FermaQui = true, NienteDaFare = true,
            Racconto = chiave.Length == 0
                ? Loc.T("Non so quale riparazione eseguire: la richiesta non ne indicava nessuna.",
                        "I don't know which fix to run: the request didn't name one.")
                : Loc.T("Questa riparazione ({0}) non è disponibile su questo computer, di solito perché il servizio non c'è o è protetto. Da qui non si può fare altro.",
                        "This fix ({0}) isn't available on this computer, usually because the service is missing or protected. There's nothing more to do from here.", chiave)
        };
    }

    /// <summary>
    /// Esegue la riparazione e prepara l'esito, con la voce del registro e il modo di annullarla.
    /// </summary>
    private static EsitoPasso Esegui(ContestoSkill c, SchedaCura scheda)
    {
        c.Dico(scheda.Titolo + "…");

        // Success depends only on the returned bool. UltimoEsitoRiparazione is read right after
        // the call because it describes this run.
        bool spara = c.Attrezzi.EseguiRisoluzione(scheda.Chiave);
        string esito = c.Attrezzi.UltimoEsitoRiparazione ?? "";

        if (!spara)
        {
            return EsitoPasso.Fallito("riparazione " + scheda.Chiave + " non riuscita",
                esito.Length > 0
                    ? Loc.T("Non è andata: {0}", "It didn't work: {0}", esito)
                    : Loc.T("Non ha funzionato, e il controllo successivo non indica il motivo. Il problema non risulta risolto.",
                            "It didn't work, and the follow-up check doesn't say why. The problem isn't marked as fixed."));
        }

        // Se la riparazione ha cambiato qualcosa, la sua voce serve per annullarla.
        string vocecura = c.Attrezzi.UltimaVoceCuraId ?? "";
        // An undo entry id is what makes the fix reversible. Without one, the log explains why
        // there is nothing to undo.
        bool conVoce = vocecura.Length > 0;
        string spiegazione = esito.Length == 0
            ? Loc.T("Fatto: riparazione eseguita e verificata ({0}).", "Done: fix carried out and verified ({0}).", scheda.Titolo)
            // Un esito che comincia già con "Fatto"/"Done" si mostra com'è.
            : esito.StartsWith("Fatto", System.StringComparison.OrdinalIgnoreCase)
                || esito.StartsWith("Done", System.StringComparison.OrdinalIgnoreCase)
                ? esito
                : Loc.T("Fatto: {0}", "Done: {0}", esito);
        // Fatto keeps the raw outcome text, while Racconto carries the "Done:" framing.
        var risultato = new EsitoPasso
        {
            Riuscita = true,
            Racconto = spiegazione,
            Fatto = esito,
            Registro = new VoceRegistro
            {
                Skill = "cura",
                Cosa  = Loc.T("Riparazione: {0}", "Fix: {0}", scheda.Titolo),
                Fatto = esito,
                ComeAnnullo = conVoce
                    ? Loc.T("Si può annullare: rimetto quello che la riparazione ha cambiato (è la stessa voce di “Cosa è cambiato”).",
                            "This can be undone: I put back what the fix changed (it's the same entry as in “What changed”).")
                    : scheda.Esegue
                        ? Loc.T("Non c'è niente da annullare: la riparazione ha solo riavviato un servizio e controllato il risultato, senza cambiare impostazioni.",
                                "There's nothing to undo: the fix only restarted a service and checked the result, without changing settings.")
                        : Loc.T("Non c'è niente da annullare: ho solo aperto una schermata di Windows.",
                                "There's nothing to undo: I only opened a Windows screen."),
                ChiaveAnnullo   = conVoce ? "cura.annulla" : "",
                DatiAnnullo     = conVoce ? vocecura : ""
            }
        };

        // Se serve un riavvio, lo propongo.
        if (c.Attrezzi.UltimoEsitoServeRiavvio)
            risultato.CuraProposta = "sistema.riavvia";

        // Il riavvio programmato si annulla fermandolo.
        if (scheda.Chiave == "sistema.riavvia")
        {
            // A scheduled restart overrides the generic undo. It is undone by running the
            // catalogue entry that cancels it, not by cura.annulla.
            risultato.Registro.ComeAnnullo = Loc.T(
                "Si annulla: fermo il riavvio programmato (in “Cosa è cambiato” c'è lo stesso pulsante).",
                "It can be undone: I stop the scheduled restart (“What changed” has the same button).");
            // The ChiaveAnnullo and DatiAnnullo pair must stay in step: the data is the catalogue
            // key that cura.esegui will run.
            risultato.Registro.ChiaveAnnullo = "cura.esegui";
            risultato.Registro.DatiAnnullo   = "sistema.riavvio-annulla";
        }

        return risultato;
    }
}
