/*
 * Finds leftovers of uninstalled programs, keeps only those rated at least ConfidenzaMinima, backs
 * up the registry, then removes the kept ones after confirmation. Three steps are listed in that
 * order. Cerca filters the tool's findings and writes the chosen paths and their total size into
 * the step context under ChiaveScelti and ChiaveByte. SalvaIlRegistro exports the registry, and
 * Rimuovi reads the path list back and hands it to the removal tool. When nothing is safe to
 * remove, Cerca writes nothing, so Rimuovi finds no list and returns a nothing-to-do result.
 */
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Residui che un programma disinstallato lascia indietro: cartelle e chiavi di registro.
/// Prima di cancellare salva una copia del registro: si rimette com'era.
/// </summary>
public sealed class SkillResidui : ISkill
{
    /// <summary>
    /// Sotto questa affidabilità un residuo non viene nemmeno proposto: meglio non pulire che cancellare
    /// qualcosa di incerto. Gli altri restano visibili in Disinstallazione, linguetta Residui.
    /// </summary>
    public const int ConfidenzaMinima = 80;

    /// <summary>
    /// Context keys shared by the steps: Cerca writes both, and Rimuovi reads the path list under
    /// this key, so the strings must match on both sides.
    /// </summary>
    private const string ChiaveScelti = "residui.scelti";
    private const string ChiaveByte = "residui.byte";

    public string Chiave => "residui";
    public string Nome => Loc.T("Avanzi dei programmi disinstallati", "Leftovers from uninstalled programs");
    public string Descrizione => Loc.T(
        "Cerco cartelle e chiavi lasciate indietro dai programmi che hai tolto, e le rimuovo.",
        "I look for folders and keys left behind by programs you removed, and I remove them.");
    public string Icona => "FolderProhibited24";
    public string Schermata => "residui";
    public string[] IntentiChiamanti => ["residui"];

    public string Proposta(StatoPc stato) => Loc.T(
        "Posso cercarli e contarli, prima di toccare niente.",
        "I can look for them and count them, before touching anything.");

    /// <summary>
    /// Only the third step is yellow, asks for confirmation and is flagged Cancella. Its
    /// confirmation points say that deleted folders skip the Recycle Bin, while registry keys are
    /// covered by the copy made in the step before.
    /// </summary>
    public List<PassoSkill> Passi(ContestoSkill contesto) =>
    [
        new PassoSkill
        {
            Chiave = "residui.cerca",
            Etichetta = Loc.T("Cerco cosa è rimasto indietro", "Looking for what was left behind"),
            Avanzamento = Loc.T("Sto cercando gli avanzi dei programmi disinstallati…", "Looking for leftovers from uninstalled programs…"),
            Livello = LivelloPasso.Verde,
            Esegui = Cerca
        },
        new PassoSkill
        {
            Chiave = "residui.registro",
            Etichetta = Loc.T("Salvo una copia del registro", "Saving a copy of the registry"),
            Avanzamento = Loc.T("Sto salvando una copia del registro, per sicurezza…", "Saving a copy of the registry, just in case…"),
            Livello = LivelloPasso.Verde,
            Esegui = SalvaIlRegistro
        },
        new PassoSkill
        {
            Chiave = "residui.rimuovi",
            Etichetta = Loc.T("Rimuovo gli avanzi", "Removing the leftovers"),
            Avanzamento = Loc.T("Sto rimuovendo gli avanzi…", "Removing the leftovers…"),
            Livello = LivelloPasso.Giallo,
            Conferma = Loc.T("Rimuovere queste cartelle e chiavi di registro?", "Remove these folders and registry keys?"),
            Comando = Loc.T("Rimuovi gli avanzi", "Remove the leftovers"),
            Cancella = true,
            PuntiConferma =
            [
                Loc.T("Le cartelle cancellate non tornano indietro: non finiscono nel Cestino.",
                      "Deleted folders don't come back: they don't go to the Recycle Bin."),
                Loc.T("Le chiavi di registro sì: ho appena salvato una copia del registro, e si riapre da Windows.",
                      "Registry keys do: I have just saved a copy of the registry, and it reopens from Windows."),
                Loc.T("Tocco solo gli avanzi di cui sono sicuro: gli incerti li trovi in Disinstallazione, linguetta Residui.",
                      "I only touch the leftovers I'm sure about: you'll find the uncertain ones in Uninstall programs, Leftovers tab.")
            ],
            Esegui = Rimuovi
        }
    ];

    // ------------------------------------------------------------------ 1. cerca

    private static EsitoPasso Cerca(ContestoSkill c)
    {
        c.Dico(Loc.T("Sto cercando gli avanzi dei programmi disinstallati…", "Looking for leftovers from uninstalled programs…"));
        // The search receives c.Annulla. A null or unsuccessful result ends the step as failed,
        // and the tool's error text is appended only when it is non-empty.
        var ril = c.Attrezzi.CercaResidui(c.Annulla);

        if (ril is null || !ril.Riuscita)
            return EsitoPasso.Fallito("ricerca residui fallita",
                Loc.T($"Non sono riuscito a cercare gli avanzi{(ril is { Errore.Length: > 0 } ? ": " + ril.Errore : "")}.",
                      $"I wasn't able to look for the leftovers{(ril is { Errore.Length: > 0 } ? ": " + ril.Errore : "")}."));

        // Solo quelli abbastanza affidabili da cancellare.
        var sicuri = new List<string>();
        // Display lines for the safe items, parallel to sicuri but with program name, size and
        // path.
        var mostrati = new List<string>();
        long byteTotali = 0;
        // Counts the items below the threshold; they are neither stored nor shown, only mentioned
        // in the story.
        var altriIncerti = 0;

        foreach (var v in ril.Voci)
        {
            // The threshold is inclusive: with ConfidenzaMinima at 80, an item rated 80 is kept
            // and one rated 79 only increments altriIncerti.
            if (v.Confidenza < ConfidenzaMinima) { altriIncerti++; continue; }

            sicuri.Add(v.Percorso);
            byteTotali += v.Byte;
            // Each line gives the type plus the program, falling back to a generic removed-program
            // phrase when the program name is empty. The size follows only when it is above zero,
            // then the path, all joined by middle dots.
            mostrati.Add(Loc.T($"{v.Tipo} di {(v.Programma.Length > 0 ? v.Programma : "un programma tolto")}",
                               $"{v.Tipo} from {(v.Programma.Length > 0 ? v.Programma : "a removed program")}")
                         + (v.Byte > 0 ? " · " + Numeri.Byte(v.Byte) : "") + " · " + v.Percorso);
        }

        // With no safe item the step succeeds but sets NienteDaFare and FermaQui. The wording
        // depends on whether uncertain items exist: three uncertain leftovers are reported as
        // present, but none as sure enough to delete.
        if (sicuri.Count == 0)
            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                FermaQui = true,
                Racconto = altriIncerti == 0
                    ? Loc.T("Non è rimasto indietro niente dai programmi che hai disinstallato.", "Nothing was left behind by the programs you uninstalled.")
                    : Loc.T($"Ci sono {Numeri.Conta(altriIncerti, "avanzo possibile", "avanzi possibili")}, ma nessuno abbastanza sicuro da cancellarlo io. Li trovi in Disinstallazione, linguetta Residui, ognuno col motivo della segnalazione.",
                            $"There are {Numeri.Conta(altriIncerti, "possible leftover", "possible leftovers")}, but none I'm sure enough about to delete myself. You'll find them in Uninstall programs, Leftovers tab, each with the reason it was flagged."),
                Fatto = Loc.T("0 da rimuovere", "0 to remove")
            };

        // Written only after at least one safe item was found; Rimuovi relies on this list holding
        // just the paths that passed the threshold.
        c.Scrivi(ChiaveScelti, sicuri);
        c.Scrivi(ChiaveByte, byteTotali);

        // The message is built in parts: the count and threshold, then the total size if above
        // zero, then a singular or plural note on uncertain items, and last the promise of the
        // registry copy.
        var riga = Loc.T($"Ho trovato {Numeri.Conta(sicuri.Count, "avanzo", "avanzi")} di cui sono sicuro (affidabilità di almeno {ConfidenzaMinima} su 100): cartelle e chiavi rimaste indietro da programmi che non hai più.",
                         $"I found {Numeri.Conta(sicuri.Count, "leftover", "leftovers")} I'm sure about (confidence of at least {ConfidenzaMinima} out of 100): folders and keys left behind by programs you no longer have.");
        if (byteTotali > 0)
            riga += Loc.T(" Occupano " + Numeri.Byte(byteTotali) + ".", " They take up " + Numeri.Byte(byteTotali) + ".");
        // Loc.N picks the wording by count: altriIncerti of 1 gives the singular sentence, while 4
        // gives the plural one with {0} replaced by 4.
        if (altriIncerti > 0)
            riga += Loc.N(altriIncerti,
                " Ce n'è un altro più incerto: quello non lo tocco, lo trovi in Disinstallazione, linguetta Residui, con la sua spiegazione.",
                " Ce ne sono altri {0} più incerti: quelli non li tocco, li trovi in Disinstallazione, linguetta Residui, con la loro spiegazione.",
                " There's one more that's less certain: I don't touch it, you'll find it in Uninstall programs, Leftovers tab, with its explanation.",
                " There are another {0} that are less certain: I don't touch those, you'll find them in Uninstall programs, Leftovers tab, with their explanation.");
        riga += Loc.T(" Prima di rimuoverli salvo una copia del registro, così si può tornare indietro.",
                      " Before removing them I save a copy of the registry, so there's a way back.");

        // The summary shows size and item count when the total size is above zero, otherwise only
        // the count; the display lines become the details.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = riga,
            Fatto = byteTotali > 0
                ? Loc.T($"{Numeri.Byte(byteTotali)} in {Numeri.Conta(sicuri.Count, "elemento", "elementi")}",
                        $"{Numeri.Byte(byteTotali)} in {Numeri.Conta(sicuri.Count, "item", "items")}")
                : Numeri.Conta(sicuri.Count, Loc.T("elemento", "item"), Loc.T("elementi", "items")),
            Dettagli = mostrati
        };
    }

    // -------------------------------------------------- 2. copia di sicurezza del registro

    private static EsitoPasso SalvaIlRegistro(ContestoSkill c)
    {
        c.Dico(Loc.T("Sto salvando una copia del registro, per sicurezza…", "Saving a copy of the registry, just in case…"));
        // Calls the same export tool as SkillRegistro. On failure the message tells the user
        // nothing will be removed; on success it reports the file size and path.
        var esito = c.Attrezzi.BackupDelRegistro();

        if (esito is null || !esito.Riuscita)
            return EsitoPasso.Fallito("backup registro fallito",
                Loc.T($"Non sono riuscito a salvare la copia del registro{(esito is { Errore.Length: > 0 } ? ": " + esito.Errore : "")}: mi fermo qui senza rimuovere niente.",
                      $"I wasn't able to save the registry copy{(esito is { Errore.Length: > 0 } ? ": " + esito.Errore : "")}: I'm stopping here without removing anything."));

        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = Loc.T("Copia del registro salvata: se qualcosa non dovesse tornare, si riapre quel file e le chiavi tornano com'erano.",
                             "Registry copy saved: if something doesn't add up, you reopen that file and the keys go back as they were."),
            Fatto = Numeri.Byte(esito.Byte),
            Dettagli = [esito.Percorso]
        };
    }

    // ----------------------------------------------------- 3. rimozione in quarantena

    private static EsitoPasso Rimuovi(ContestoSkill c)
    {
        // Reads back the list stored by Cerca, defaulting to null when the key was never written.
        var tolte = c.Leggi<List<string>?>(ChiaveScelti, null);
        c.Leggi(ChiaveByte, 0L);

        // An absent or empty list returns a success flagged NienteDaFare and FermaQui, without
        // calling the removal tool.
        if (tolte is null || tolte.Count == 0)
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, FermaQui = true };

        c.Dico(Loc.T("Sto rimuovendo gli avanzi…", "Removing the leftovers…"));
        // The removal result reports the counts of removed and failed items and the bytes freed. A
        // null or unsuccessful result fails the step and notes that the registry copy is kept.
        var ese = c.Attrezzi.RimuoviResidui(tolte);

        if (ese is null || !ese.Riuscita)
            return EsitoPasso.Fallito("rimozione residui fallita",
                Loc.T($"Non sono riuscito a rimuoverli{(ese is { Errore.Length: > 0 } ? ": " + ese.Errore : "")}. La copia del registro resta dov'è.",
                      $"I wasn't able to remove them{(ese is { Errore.Length: > 0 } ? ": " + ese.Errore : "")}. The registry copy stays where it is."));

        // The shared sentence from QuarantenaResidui receives the attempted count, the removed
        // count and the freed bytes, where attempted is removed plus failed: 5 removed and 2
        // failed passes 7 and 5. Only the prefix differs between the two languages.
        var racconto = Loc.T("Fatto. " + Services.Risoluzioni.QuarantenaResidui.FraseDeiResidui(ese.Rimossi + ese.Falliti, ese.Rimossi, ese.ByteLiberati),
                             "Done. " + Services.Risoluzioni.QuarantenaResidui.FraseDeiResidui(ese.Rimossi + ese.Falliti, ese.Rimossi, ese.ByteLiberati));

        // The log entry stores the removed count as its Fatto text and appends the freed size only
        // when it is above zero. Loc.N chooses its undo note using the literal count 30.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = racconto,
            Fatto = Numeri.Conta(ese.Rimossi, Loc.T("elemento in quarantena", "item in quarantine"), Loc.T("elementi in quarantena", "items in quarantine")),
            Registro = new VoceRegistro
            {
                Skill = "residui",
                Cosa = Loc.T($"Avanzi dei programmi disinstallati: {Numeri.Conta(ese.Rimossi, "elemento in quarantena", "elementi in quarantena")}" +
                             (ese.ByteLiberati > 0 ? ", " + Numeri.Byte(ese.ByteLiberati) : ""),
                             $"Leftovers from uninstalled programs: {Numeri.Conta(ese.Rimossi, "item in quarantine", "items in quarantine")}" +
                             (ese.ByteLiberati > 0 ? ", " + Numeri.Byte(ese.ByteLiberati) : "")),
                Fatto = ese.Rimossi.ToString(),
                ComeAnnullo = Helpers.Loc.N(30,
                    "Ogni residuo resta in quarantena 1 giorno: da “Cosa è cambiato” si rimette com'era.",
                    "Ogni residuo resta in quarantena {0} giorni: da “Cosa è cambiato” si rimette com'era.",
                    "Each leftover stays in quarantine for 1 day: from “What changed” it can be put back as it was.",
                    "Each leftover stays in quarantine for {0} days: from “What changed” it can be put back as it was."),
            }
        };
    }
}
