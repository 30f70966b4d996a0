/*
 * Reads the backup status through the context's tools and turns it into a short fact, a story and
 * detail lines, in one green step that moves and deletes nothing. Passi always returns that one
 * step, with Controlla as its action. Controlla checks the cases in a fixed order and returns at
 * the first one that applies: a backup set up but never run, data covered by another program, a
 * chosen program not seen active, then no copy at all. Otherwise it describes the age of the last
 * copy, then the destination and the automatic switch. NienteDaFare is set only for covered or
 * recent copies, and the destination check can clear it again.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Il controllo del backup, come pezzo di una risposta.
///
/// Legge lo stato del backup e racconta se i file hanno una copia, da quanto tempo e dove va: non sposta né elimina nulla.
/// </summary>
public sealed class SkillBackup : ISkill
{
    public string Chiave => "backup";
    public string Nome => "Backup";
    public string Descrizione => Helpers.Loc.T(
        "Controllo se i tuoi file hanno una copia, e quanto è vecchia.",
        "I check whether your files have a copy, and how old it is.");

    public string Icona => "CloudArrowUp24";

    public string Schermata => "backup";
    public string[] IntentiChiamanti => ["backup"];

    /// <summary>
    /// The offer ignores stato, so it reads the same on every machine.
    /// </summary>
    public string Proposta(StatoPc stato) => Helpers.Loc.T("Controllo lo stato del backup su questo computer?", "Should I check the backup status on this computer?");

    /// <summary>
    /// contesto is not read here; the list always holds the single check step.
    /// </summary>
    public List<PassoSkill> Passi(ContestoSkill contesto)
    {
        return
        [
            new PassoSkill
            {
                Chiave = "backup.controlla",
                Etichetta = Helpers.Loc.T("Controllo lo stato del backup", "Checking the backup status"),
                Avanzamento = Helpers.Loc.T("Sto controllando il backup…", "Checking the backup…"),
                Livello = LivelloPasso.Verde,
                Esegui = Controlla
            }
        ];
    }

    static EsitoPasso Controlla(ContestoSkill c)
    {
        // The progress line goes out before the status is read.
        c.Dico(Helpers.Loc.T("Sto controllando il backup…", "Checking the backup…"), -1);
        var b = c.Attrezzi.LeggiStatoBackup();
        // Without a status the step fails with an internal reason and a message for the user; no
        // other branch runs.
        if (b == null)
        {
            return EsitoPasso.Fallito("stato backup nullo", Helpers.Loc.T("Non sono riuscito a leggere lo stato del backup.", "I wasn't able to read the backup status."));
        }

        // Riuscita stays true in every branch below, including the ones that report no copy,
        // because reading the status worked even when the news is bad.
        var e = new EsitoPasso { Riuscita = true };
        // AncheAltro goes first in Dettagli, ahead of the lines each branch adds.
        if (!string.IsNullOrWhiteSpace(b.AncheAltro))
        {
            e.Dettagli.Add(b.AncheAltro);
        }

        // A negative GiorniDallUltimo means no copy is recorded. This case is tested before
        // ProtettoDa, so a BraleTra backup that never ran is reported even when another program
        // covers the data.
        if (b.Configurato && b.GiorniDallUltimo < 0)
        {
            // Il backup impostato in BraleTra esiste ma non ha mai fatto una copia.
            e.Fatto = Helpers.Loc.T("nessun backup risulta mai eseguito su questo computer", "no backup shows as ever having run on this computer");
            // Causa may be null; after trimming, an empty reason picks the "first copy not made
            // yet" wording instead of quoting the cause.
            var perche = (b.Causa ?? "").Trim();
            if (perche.Length > 0)
            {
                e.Racconto = Helpers.Loc.T("Il backup è impostato ma non ha mai fatto una copia: {0}. Finché non riesce, i tuoi file non hanno una copia.", "The backup is set up but has never made a copy: {0}. Until it succeeds, your files have no copy.", perche);
                e.Dettagli.Add(Helpers.Loc.T("Dalla pagina Backup lo fai partire adesso e vedi subito se riesce.", "From the Backup page you can start it now and see right away whether it succeeds."));
            }
            else
            {
                e.Racconto = Helpers.Loc.T("Il backup è impostato, ma non ha ancora fatto la prima copia.", "The backup is set up, but it hasn't made its first copy yet.");
                e.Dettagli.Add(Helpers.Loc.T("Se vuoi una copia subito, dalla pagina Backup lo fai partire adesso.", "If you want a copy right away, you can start it now from the Backup page."));
            }
            return e;
        }

        // Reached whatever the age of the last copy, as long as the never-run case above did not
        // apply.
        if (!string.IsNullOrWhiteSpace(b.ProtettoDa))
        {
            // L'utente ha già una copia con un programma che usa: si dice soltanto se il backup di BraleTra sta invece fallendo.
            e.Fatto = Helpers.Loc.T("i dati risultano protetti da {0}", "the data shows as protected by {0}", b.ProtettoDa);
            // The status's own sentence wins; FraseProtettoDa builds one from the program name
            // only when that sentence is empty.
            e.Racconto = !string.IsNullOrWhiteSpace(b.FraseProtezione)
                ? b.FraseProtezione
                : BraleTra.Services.StatoDelBackup.FraseProtettoDa(b.ProtettoDa);
            // NienteDaFare is set only when the other program covers the data and the BraleTra
            // backup is not failing.
            if (b.BraleTraInDifetto)
            {
                e.Dettagli.Add(Helpers.Loc.T("Il backup impostato in BraleTra invece non riesce: se usi solo {0}, puoi toglierlo dalla pagina Backup.", "The backup set up in BraleTra isn't succeeding: if you only use {0}, you can remove it from the Backup page.", b.ProtettoDa));
            }
            else
            {
                e.NienteDaFare = true;
            }
            return e;
        }

        // A reason for the chosen program counts only when there is no copy; with a recorded copy
        // the code falls through to the age checks.
        if (!string.IsNullOrWhiteSpace(b.MotivoIndicato) && b.GiorniDallUltimo < 0)
        {
            // Un programma che non siamo riusciti a leggere è una cosa diversa da «non c'è nessun backup».
            e.Fatto = Helpers.Loc.T("il programma di backup indicato non risulta attivo", "the backup program you chose doesn't show as active");
            e.Racconto = b.MotivoIndicato;
            e.Dettagli.Add(Helpers.Loc.T("Dalla pagina Backup si controlla il programma, se ne indica un altro, o si imposta il backup di BraleTra.", "On the Backup page you can check that program, choose a different one, or set up the BraleTra backup."));
            return e;
        }

        // The plain case: nothing set up, no other program, no reason given, and no copy.
        if (b.GiorniDallUltimo < 0)
        {
            e.Fatto = Helpers.Loc.T("nessun backup risulta mai eseguito su questo computer", "no backup shows as ever having run on this computer");
            e.Racconto = Helpers.Loc.T("Non risulta una copia dei tuoi file: se il disco si guasta, solo il backup ti restituisce foto e documenti.", "Your files have no copy: if the drive fails, only a backup gives you back your photos and documents.");
            e.Dettagli.Add(Helpers.Loc.T("Basta un disco esterno o una cartella di rete: si imposta una volta dalla pagina Backup e poi va da solo.", "An external drive or a network folder is enough: you set it up once on the Backup page and then it runs on its own."));
            return e;
        }

        // Zero days reads "today"; any other count goes through Numeri.Giorni, for example 12
        // gives the text for twelve days.
        e.Fatto = b.GiorniDallUltimo == 0
            ? Helpers.Loc.T("ultimo backup: oggi", "last backup: today")
            : Helpers.Loc.T("ultimo backup {0} fa", "last backup {0} ago", Numeri.Giorni(b.GiorniDallUltimo));

        // Trouble reported by the account outranks the age, so even a copy from yesterday gets a
        // warning, and NienteDaFare stays false.
        if (b.DalConto && (b.FallitoNelConto || b.DaGuardareNelConto))
        {
            // Il backup c'è, ma dall'ultima copia qualcosa è successo: la copia non si è fatta, oppure c'è stata
            // un'attività che la copia non ha ancora presa.
            var frase = b.FraseDelConto.Length > 0 ? char.ToUpperInvariant(b.FraseDelConto[0]) + b.FraseDelConto[1..] : "";
            // FraseDelConto has its first letter uppercased so it can open the sentence.
            // FallitoNelConto picks the "not safe" wording over the "no copy yet" one.
            e.Racconto = b.FallitoNelConto
                ? Helpers.Loc.T("{0}: quello che hai fatto dopo l'ultima copia riuscita non è al sicuro.", "{0}: what you have done since the last successful copy isn't safe.", frase)
                : Helpers.Loc.T("{0}: quello che hai fatto dopo non ha ancora una copia.", "{0}: what you have done since then has no copy yet.", frase);
        }
        else if (b.DalConto || b.GiorniDallUltimo <= 7)
        {
            // Reached when the account is present without trouble, or when the copy is 0 to 7 days
            // old. For example, 5 days gives "up to date", with " and it runs on its own" added
            // only if Automatico is set.
            e.NienteDaFare = true;
            e.Racconto = Helpers.Loc.T("Il backup è aggiornato{0}.", "The backup is up to date{0}.", b.Automatico ? Helpers.Loc.T(" e va da solo", " and it runs on its own") : "");
        }
        else if (b.GiorniDallUltimo <= 30)
        {
            // 8 to 30 days: for example, 20 days gets this warning, and NienteDaFare stays false.
            e.Racconto = Helpers.Loc.T("Il backup c'è, ma risale a {0} fa: quello che hai fatto dopo non ha ancora una copia.", "The backup is there, but it's from {0} ago: what you have done since then has no copy yet.", Numeri.Giorni(b.GiorniDallUltimo));
        }
        else
        {
            // More than 30 days: for example, 45 days is called old.
            e.Racconto = Helpers.Loc.T("Il backup è vecchio (l'ultimo è di {0} fa): tutto quello che hai fatto dopo non è coperto.", "The backup is old (the last one is from {0} ago): everything you have done since then isn't covered.", Numeri.Giorni(b.GiorniDallUltimo));
        }

        // Runs after any of the age branches and replaces their story. For example, a copy 2 days
        // old on the same disk as the files loses "up to date" and NienteDaFare goes back to
        // false.
        if (b.DoveVaLaCopia == BraleTra.Services.GiudizioDestinazione.SulDiscoCheCede || b.DoveVaLaCopia == BraleTra.Services.GiudizioDestinazione.SulloStessoDiscoDeiFile)
        {
            // La copia va su un disco che cede o sullo stesso disco dei file: non salva dalla rottura, e questo vince
            // sul «tutto aggiornato» qui sopra.
            e.NienteDaFare = false;
            e.Racconto = BraleTra.Services.CopiaDiSalvataggio.Frase(b.DoveVaLaCopia, b.Destinazione);
        }

        // The destination line is added whichever story was chosen.
        if (!string.IsNullOrWhiteSpace(b.Destinazione))
        {
            e.Dettagli.Add(Helpers.Loc.T("Destinazione: {0}", "Destination: {0}", b.Destinazione));
        }

        // The hint about the switch appears even when NienteDaFare is true.
        if (!b.Automatico)
        {
            e.Dettagli.Add(Helpers.Loc.T("Il backup automatico è spento: puoi attivarlo con un interruttore nella pagina Backup.", "The automatic backup is off: you can turn it on with a switch on the Backup page."));
        }

        return e;
    }
}
