/*
 * Turns on the Windows performance settings that are not yet active, in two steps. Guarda lists
 * the settings still off and adds the number of startup programs and the current power plan as
 * detail lines. It stops with a nothing-to-do result when no setting is missing. After
 * confirmation, Ottimizza asks the tools to apply the settings, stores the tool's result in the
 * context, and logs which settings were applied, naming the tweaks page as the way to undo.
 */
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Rende il PC più reattivo attivando le impostazioni di Windows che mancano. Non cancella nessun file:
/// tocca solo regolazioni di Windows (effetti visivi, trasparenza, menu), e ognuna ha il suo
/// interruttore in "Regolazioni di Windows" per tornare indietro da sola.
/// </summary>
public sealed class SkillVelocizza : ISkill
{
    /// <summary>
    /// Context key under which Ottimizza stores the full optimization result.
    /// </summary>
    private const string ChiaveEsito = "velocizza.esito";

    public string Chiave => "velocizza";
    public string Nome => Loc.T("Ottimizzazione", "Optimization");
    public string Descrizione => Loc.T("Attivo le impostazioni di Windows che rendono il computer più reattivo. Non cancello nessun file.",
                                      "I turn on the Windows settings that make the computer more responsive. I delete no files.");
    public string Icona => "TopSpeed24";
    public string Schermata => "prest";
    public string[] IntentiChiamanti => ["velocizza"];

    public string Proposta(StatoPc stato) => Loc.T(
        "Faccio un giro di ottimizzazione? Prima si vede cosa cambierebbe.",
        "Should I run an optimization pass? First you see what would change.");

    /// <summary>
    /// The first step is green and only reads; the second is yellow and needs confirmation, and
    /// unlike the leftovers removal it is not flagged Cancella.
    /// </summary>
    public List<PassoSkill> Passi(ContestoSkill contesto) =>
    [
        new PassoSkill
        {
            Chiave = "velocizza.guarda",
            Etichetta = Loc.T("Guardo lo stato attuale", "Checking the current state"),
            Avanzamento = Loc.T("Sto guardando memoria, avvio e piano energetico…", "Looking at memory, startup and power plan…"),
            Livello = LivelloPasso.Verde,
            Esegui = Guarda
        },
        new PassoSkill
        {
            Chiave = "velocizza.ottimizza",
            Etichetta = Loc.T("Ottimizzo", "Optimizing"),
            Avanzamento = Loc.T("Sto ottimizzando…", "Optimizing…"),
            Livello = LivelloPasso.Giallo,
            Conferma = Loc.T("Attivare le ottimizzazioni che mancano?", "Turn on the optimizations that are missing?"),
            Comando = Loc.T("Attiva le ottimizzazioni", "Turn on the optimizations"),
            PuntiConferma =
            [
                Loc.T("Cambio impostazioni di Windows (effetti visivi, trasparenza, menu), non cancello nessun file. Il piano energetico non lo tocco: si sceglie in Energia.",
                      "I change Windows settings (visual effects, transparency, menus), I delete no files. I don't touch the power plan: it's chosen in Power."),
                Loc.T("Si torna indietro quando vuoi: la pagina Regolazioni di Windows rimette ogni voce com'era.",
                      "You can go back whenever you want: the Windows tweaks page puts every item back as it was.")
            ],
            Esegui = Ottimizza
        }
    ];

    // ------------------------------------------------------------------ 1. guarda

    private static EsitoPasso Guarda(ContestoSkill c)
    {
        c.Dico(Loc.T("Sto guardando lo stato attuale…", "Checking the current state…"));

        var righe = new List<string>();
        var daFare = new List<string>();

        // A null list from the tools counts as empty, which leaves daFare empty and leads to the
        // nothing-to-do result below.
        var ottim = c.Attrezzi.LeggiOttimizzazioni();
        if (ottim is not null)
            foreach (var v in ottim)
                if (!v.GiaAttiva)
                {
                    // Only settings with GiaAttiva false become work to do and detail lines;
                    // settings already active are not listed.
                    daFare.Add(v.Nome);
                    righe.Add("- " + Loc.T($"da attivare: {v.Nome}", $"to turn on: {v.Nome}"));
                }

        // ContoAvvio returns the total and the enabled count, where a negative value means
        // unknown. When the total is unknown, the code falls back to counting the entries from
        // LeggiAvvio; if that also yields nothing, no startup line is added.
        var (avvio, avvioAbilitati) = c.Attrezzi.ContoAvvio();
        var avvioVoci = avvio < 0 ? c.Attrezzi.LeggiAvvio() : null;
        if (avvio < 0 && avvioVoci is not null) avvio = avvioVoci.Count;
        // The hint to lighten startup appears when the enabled count exceeds
        // HealthScoreService.AvvioTanti, or the total does when the enabled count is negative; for
        // example, 14 total with enabled -1 compares 14.
        if (avvio >= 0)
            righe.Add("- " + Loc.T($"programmi che partono con Windows: {avvio}{((avvioAbilitati >= 0 ? avvioAbilitati : avvio) > Services.HealthScoreService.AvvioTanti ? "  (si può alleggerire: scrivi \"alleggerisci l'avvio\")" : "")}",
                              $"programs that start with Windows: {avvio}{((avvioAbilitati >= 0 ? avvioAbilitati : avvio) > Services.HealthScoreService.AvvioTanti ? "  (this can be lightened: type \"lighten startup\")" : "")}"));

        // The power plan is only reported as a detail line; a null profile adds none.
        var energia = c.Attrezzi.LeggiProfiloEnergia();
        if (energia is not null)
            righe.Add("- " + Loc.T($"piano energetico: {energia.Nome}", $"power plan: {energia.Nome}"));

        // Only the missing settings decide this branch: a long startup list or any power plan
        // still gives a nothing-to-do result, and the detail lines are kept for display.
        if (daFare.Count == 0)
            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                FermaQui = true,
                Racconto = Loc.T("Le ottimizzazioni che so fare sono già tutte attive su questo computer. Se è lento lo stesso, il motivo è un altro: chiedi dell'avvio o dello spazio libero.",
                                 "The optimizations I can make are all already on for this computer. If it's slow anyway, the reason is something else: ask about startup or free space."),
                Fatto = Loc.T("nessuna ottimizzazione da attivare", "no optimization to turn on"),
                Dettagli = righe
            };

        // The proposal counts the missing settings and passes along all detail lines, including
        // startup and power plan.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = Loc.T($"Posso attivare {Numeri.Conta(daFare.Count, "ottimizzazione", "ottimizzazioni")}: sono impostazioni di Windows, non cancello nessun file. Si torna indietro quando vuoi dalla pagina Regolazioni di Windows.",
                             $"I can turn on {Numeri.Conta(daFare.Count, "optimization", "optimizations")}: they're Windows settings, I delete no files. You can go back whenever you want from the Windows tweaks page."),
            Fatto = Numeri.Conta(daFare.Count, Loc.T("ottimizzazione da attivare", "optimization to turn on"), Loc.T("ottimizzazioni da attivare", "optimizations to turn on")),
            Dettagli = righe
        };
    }

    // -------------------------------------------------------------- 2. ottimizza

    private static EsitoPasso Ottimizza(ContestoSkill c)
    {
        // The callback forwards the tool's progress messages to c.Dico, so this step prints no
        // opening line of its own.
        var esito = c.Attrezzi.EseguiOttimizzazione(testo => c.Dico(testo));

        // The failure reason is a fixed text when the result is null and the tool's error
        // otherwise; the user sees the same message in both cases.
        if (esito is null || !esito.Riuscita)
            return EsitoPasso.Fallito(esito is null ? "ottimizzazione nulla" : esito.Errore,
                Loc.T("L'ottimizzazione non è riuscita, quindi non è cambiato niente. Puoi provare dalla schermata Regolazioni di Windows, che mostra l'errore per esteso.",
                      "The optimization didn't succeed, so nothing changed. You can try from the Windows tweaks screen, which shows the error in full."));

        // Stored before Applicate is checked, so the result is in the context even when nothing
        // was applied.
        c.Scrivi(ChiaveEsito, esito);

        // Zero applied settings is reported as success with NienteDaFare, but unlike the other
        // no-op results it does not set FermaQui.
        if (esito.Applicate == 0)
            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                Racconto = Loc.T("Non ho attivato niente: Windows non ha accettato le modifiche. Dalla pagina Regolazioni di Windows si vede voce per voce cosa succede, con l'errore per esteso.",
                                 "I turned nothing on: Windows didn't accept the changes. From the Windows tweaks page you can see item by item what happens, with the error in full."),
                Fatto = Loc.T("nessuna ottimizzazione attivata", "no optimization turned on")
            };

        // The applied names become the detail lines and, joined by commas, the log entry's Fatto
        // text; Loc.N picks the singular or plural title from Applicate.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = Loc.T($"Fatto: ho attivato {Numeri.Conta(esito.Applicate, "ottimizzazione", "ottimizzazioni")}. Non ho cancellato nessun file.",
                             $"Done: I turned on {Numeri.Conta(esito.Applicate, "optimization", "optimizations")}. I deleted no files."),
            Fatto = Numeri.Conta(esito.Applicate, Loc.T("ottimizzazione attivata", "optimization turned on"), Loc.T("ottimizzazioni attivate", "optimizations turned on")),
            Dettagli = [.. esito.Nomi],
            Registro = new VoceRegistro
            {
                Skill = "velocizza",
                Cosa = Loc.N(esito.Applicate,
                    "Ottimizzazione: attivata 1 impostazione di Windows",
                    "Ottimizzazione: attivate {0} impostazioni di Windows",
                    "Optimization: turned on 1 Windows setting",
                    "Optimization: turned on {0} Windows settings"),
                Fatto = string.Join(", ", esito.Nomi),
                ComeAnnullo = Loc.T("Si può annullare tutto: nella pagina Regolazioni di Windows ogni voce ha il suo interruttore, e riportandolo com'era Windows torna come prima. Nessun file è stato cancellato, quindi non c'è niente da recuperare.",
                                    "Everything can be undone: on the Windows tweaks page each item has its own switch, and switching it back restores Windows as it was. No file was deleted, so there's nothing to recover.")
            }
        };
    }
}
