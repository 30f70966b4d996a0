/*
 * Checks for program updates through winget and then upgrades them all, as a two-step skill.
 * Guarda reads the available updates and stops early when winget is missing, the read fails or the
 * list is empty. Otherwise it stores the list in the step context under ChiaveElenco and announces
 * it. Aggiorna reads that stored list back to know how many programs were pending, runs the
 * all-in-one upgrade, and then reads the available updates again: whatever has disappeared from
 * the list counts as done. For programs still listed, MotivoDi pulls each program's reason out of
 * the raw upgrade output.
 */
using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Services;
using static BraleTra.Helpers.Loc;
namespace BraleTra.Cervello;
/// <summary>
/// Aggiornamento dei programmi via winget. Propone "Guardo se ci sono aggiornamenti?",
/// legge gli aggiornamenti disponibili e annuncia l'elenco. Il primo passo è di sola
/// lettura (Verde); il secondo aggiorna tutto ed è approvabile (Giallo, con conferma).
/// </summary>
public sealed class SkillAggiorna : ISkill
{
    /// <summary>
    /// Context key shared by both steps: Guarda writes the list here, and Aggiorna reads it back to
    /// get the count from before the upgrade.
    /// </summary>
    private const string ChiaveElenco = "aggiorna.elenco";

    public string Chiave => "aggiorna";
    public string Nome => T("Aggiornamento programmi", "Program updates");
    public string Descrizione => T("Guardo quali programmi hanno una versione nuova e li aggiorno.", "I look at which programs have a new version and update them.");
    public string Icona => "ArrowSync24";
    public string Schermata => "updates";
    public string[] IntentiChiamanti => new[] { "aggiornamenti" };

    public string Proposta(StatoPc stato)
        => T("Guardo se ci sono programmi da aggiornare?", "Should I look for programs that need updating?");

    /// <summary>
    /// The Verde step only reads; the Giallo step runs the upgrade and carries a confirmation
    /// question and a button label.
    /// </summary>
    public List<PassoSkill> Passi(ContestoSkill contesto) => new()
    {
        new PassoSkill { Chiave = "aggiorna.guarda", Etichetta = T("Guardo cosa c'è da aggiornare", "Looking at what needs updating"), Avanzamento = T("Controllo degli aggiornamenti dei programmi…", "Checking program updates…"), Livello = LivelloPasso.Verde, Esegui = Guarda },
        new PassoSkill
        {
            Chiave = "aggiorna.aggiorna", Etichetta = T("Aggiorno tutto", "Updating everything"),
            Avanzamento = T("Aggiornamento dei programmi…", "Updating the programs…"),
            // winget upgrade tocca programmi veri: passo approvabile, con conferma esplicita
            // e Comando sul pulsante.
            Livello = LivelloPasso.Giallo,
            Conferma = T("Aggiornare questi programmi?", "Update these programs?"),
            Comando = T("Aggiorna tutto", "Update everything"),
            Esegui = Aggiorna,
        },
    };

    /// <summary>Una riga per programma: "Firefox: 139.0 → 140.0".</summary>
    internal static string Riga(VoceAggiornamento u) => u.Nome + ": " + u.VersioneAttuale + " → " + u.VersioneNuova;

    /// <summary>La voce dell'elenco che parla: al plurale, o al singolare se è uno solo.</summary>
    internal static string RaccontoDellElenco(IReadOnlyList<VoceAggiornamento> elenco)
        => elenco.Count == 1
            ? T("1 programma da aggiornare: {0}.", "1 program to update: {0}.", Riga(elenco[0]).Replace(": ", " "))
            : T("{0} programmi da aggiornare:", "{0} programs to update:", elenco.Count);

    // ---- i passi ----

    private static EsitoPasso Guarda(ContestoSkill c)
    {
        // Without winget nothing can be read, so the step ends as successful with nothing to do,
        // not as a failure, and points to Windows Update for system updates.
        if (!c.Attrezzi.WingetDisponibile())
            return new EsitoPasso
            {
                Riuscita = true, NienteDaFare = true, FermaQui = true,
                Racconto = T("Su questo computer manca winget, lo strumento di Windows per gli aggiornamenti dei programmi: senza, non si controllano. Gli aggiornamenti di Windows si controllano da Windows Update.", "This computer is missing winget, the Windows tool for program updates: without it they can't be checked. Windows updates are checked from Windows Update."),
            };

        c.Dico(T("Controllo degli aggiornamenti dei programmi…", "Checking program updates…"));
        var elenco = c.Attrezzi.AggiornamentiDisponibili();
        // A null list means the read failed; an empty list means there are no updates.
        if (elenco == null)
            return EsitoPasso.Fallito("lettura aggiornamenti fallita",
                T("L'elenco degli aggiornamenti non si è potuto leggere. Si riprova dalla pagina Aggiornamenti.", "The list of updates couldn't be read. It can be retried from the Updates page."));

        if (elenco.Count == 0)
            return new EsitoPasso
            {
                Riuscita = true, NienteDaFare = true, FermaQui = true,
                Racconto = T("Nessun programma da aggiornare.", "No program to update."),
            };

        // L'elenco va al passo "aggiorna".
        c.Scrivi(ChiaveElenco, elenco);

        // With exactly one update the story already names it, so detail lines are added only for
        // two or more.
        var esito = new EsitoPasso { Riuscita = true, Racconto = RaccontoDellElenco(elenco) };
        if (elenco.Count > 1)
        {
            var messi = 0;
            foreach (var u in elenco)
            {
                esito.Dettagli.Add("- " + Riga(u));
                // At most eight detail lines are shown; past that, one line counts the rest. For
                // example, 11 updates give eight lines plus "…and 3 more."
                if (++messi >= 8) { if (elenco.Count > 8) esito.Dettagli.Add(N(elenco.Count - 8, "…e un altro.", "…e altri {0}.", "…and 1 more.", "…and {0} more.")); break; }
            }
        }
        return esito;
    }

    /// <summary>Il motivo dell'esito di UN programma nell'esito grezzo di winget
    /// ("id: ok" / "id: Errore: ciò che scrive winget"). "" se la riga non c'è o l'esito è ok.</summary>
    internal static string MotivoDi(string esitoGrezzo, string id)
    {
        // Null raw output is treated as empty, and carriage returns are dropped so Windows line
        // endings split cleanly on '\n'.
        var righe = (esitoGrezzo ?? "").Replace("\r", "").Split('\n');
        foreach (var riga in righe)
        {
            var due = riga.IndexOf(':');
            if (due <= 0) continue;
            // The id is everything before the first colon, trimmed and compared ignoring case.
            // Lines with no colon, or starting with one, are skipped, and the first matching line
            // wins.
            if (!string.Equals(riga[..due].Trim(), id, System.StringComparison.OrdinalIgnoreCase)) continue;
            var resto = riga[(due + 1)..].Trim();
            // The exact text "ok" gives an empty reason; anything else is prefixed with "Errore: "
            // and turned into readable text by UpdateService.MotivoLeggibile.
            return resto == "ok" ? "" : UpdateService.MotivoLeggibile("Errore: " + resto);
        }
        return "";
    }

    private static EsitoPasso Aggiorna(ContestoSkill c)
    {
        // This is the list stored by Guarda; if it is missing, prima is 0.
        var elenco = c.Leggi<List<VoceAggiornamento>>(ChiaveElenco, null);
        var prima = elenco?.Count ?? 0;

        c.Dico(T("Aggiornamento dei programmi…", "Updating the programs…"));
        var esitoGrezzo = c.Attrezzi.AggiornaTutto();
        // Null or empty raw output is taken to mean the upgrade never started.
        if (string.IsNullOrEmpty(esitoGrezzo))
            return EsitoPasso.Fallito("aggiorna tutto fallito",
                T("L'aggiornamento non è partito. Si riprova dalla pagina Aggiornamenti, con l'esito programma per programma.", "The update didn't start. It can be retried from the Updates page, with the outcome program by program."));

        // A comando finito si rilegge l'elenco: spariti dall'elenco = fatti.
        var dopo = c.Attrezzi.AggiornamentiDisponibili();
        // -1 marks a failed re-read, kept apart from 0 (everything updated) and positive counts
        // (some programs left).
        var rimasti = dopo?.Count ?? -1;

        var esito = new EsitoPasso { Riuscita = true };
        if (rimasti == 0)
            esito.Racconto = N(prima, "Aggiornato 1 programma: l'elenco riletto è vuoto.", "Aggiornati {0} programmi: l'elenco riletto è vuoto.", "Updated 1 program: the list read again is empty.", "Updated {0} programs: the list read again is empty.");
        else if (rimasti > 0)
        {
            // For example, with prima 5 and rimasti 2, the story is "Still to update: 2 programs."
            // and Fatto becomes "left to update: 2 of 5".
            esito.Racconto = N(rimasti, "Ancora da aggiornare: 1 programma.", "Ancora da aggiornare: {0} programmi.", "Still to update: 1 program.", "Still to update: {0} programs.");
            // I motivi vengono dall'esito grezzo dell'"aggiorna tutto" qui sopra.
            foreach (var u in dopo)
            {
                // Each program still listed gets its reason from the raw output, shown in
                // parentheses without its trailing period.
                var motivo = MotivoDi(esitoGrezzo, u.Id);
                esito.Dettagli.Add("- " + Riga(u) + (motivo.Length > 0 ? " (" + motivo.TrimEnd('.') + ")" : ""));
            }
            esito.Fatto = T("rimasti da aggiornare: {0} su {1}", "left to update: {0} of {1}", rimasti, prima);
        }
        else
        {
            // The re-read failed, so the outcome is reported as unverified rather than as success
            // or failure.
            esito.Racconto = T("Aggiornamenti avviati, ma l'elenco dopo non si è potuto rileggere: l'esito non è verificato.", "Updates started, but the list couldn't be read again afterwards: the outcome isn't verified.");
            esito.Fatto = T("esito non verificabile", "outcome not verifiable");
        }
        // Fatto for the all-done case is set here because the rimasti == 0 branch above sets only
        // the story.
        if (rimasti == 0) esito.Fatto = T("{0}, 0 rimasti", "{0}, 0 left", Numeri.Conta(prima, T("programma aggiornato", "program updated"), T("programmi aggiornati", "programs updated")));

        // Only rimasti == 0 is logged as "riuscita"; both leftover programs and an unverifiable
        // re-read are logged as "parziale".
        esito.Registro = new VoceRegistro
        {
            Skill = "aggiorna",
            Cosa = T("Aggiornamento programmi{0}", "Program updates{0}", prima > 0 ? T(" ({0} in elenco)", " ({0} in the list)", prima) : ""),
            Fatto = esito.Fatto,
            Esito = rimasti == 0 ? "riuscita" : "parziale",
            ComeAnnullo = T("Gli aggiornamenti non si annullano da qui: se una versione nuova ti dà problemi, si disinstalla quel programma e si reinstalla la versione vecchia.", "Updates can't be undone from here: if a new version gives you trouble, you uninstall that program and reinstall the old version."),
        };
        return esito;
    }
}
