/*
 * Frees disk space by removing only the default categories of temporary files and caches, in three
 * steps. First a measurement stores its findings and the free space on the context. Next a
 * confirmed deletion step reads those findings back and passes the chosen category names to the
 * tools. Finally a verification step compares the outcome with the estimate and the free space
 * before. The steps share state only through the context keys, so the deletion and the
 * verification depend on what the earlier steps wrote. The Recycle Bin, cookies and history are
 * only reported and never included.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Più spazio su disco: tolgo solo le categorie predefinite di temporanei e cache.
/// Documenti, foto, preferiti, password e Cestino non si toccano mai.
/// </summary>
public sealed class SkillPulizia : ISkill
{
    // Sotto questa quantità non vale la pena di pulire.
    public const long SogliaMinima = 50 * 1024 * 1024;

    /// <summary>
    /// Context keys shared between the three steps: the measurement, the free gigabytes before
    /// cleaning, and the cleanup result.
    /// </summary>
    private const string RilevazioneTrovata = "pulizia.rilevazione";
    private const string LiberiPrima = "pulizia.liberi-prima";
    private const string EsitoVero = "pulizia.esito";

    public string Chiave => "pulizia";

    public string Nome => Helpers.Loc.T("Pulizia", "Cleanup");

    public string Descrizione => Helpers.Loc.T("Tolgo file temporanei, cache dei browser e avanzi degli aggiornamenti.",
        "I remove temporary files, browser caches and update leftovers.");

    public string Icona => "Broom24";

    public string Schermata => "spazio-pulizia";

    public string[] IntentiChiamanti => new[] { "pulizia", "spazio" };

    /// <summary>
    /// The stronger advice is shown only when LivelloDelloSpazio judges that the drive is filling
    /// up.
    /// </summary>
    public string Proposta(StatoPc stato)
    {
        if (LivelloDelloSpazio.SiRiempie(stato))
        {
            return Helpers.Loc.T("Lo spazio sul disco è poco: ti consiglio una pulizia. Controllo cosa si può liberare?",
                "There's little space left on the drive: I recommend a cleanup. Should I check what can be freed up?");
        }

        return Helpers.Loc.T("Controllo cosa si può liberare? Non cancello niente finché non me lo dici tu.",
            "Should I check what can be freed up? I delete nothing until you tell me to.");
    }

    /// <summary>
    /// Measure (green), delete (yellow, with confirmation and a delete warning), then verify
    /// (green); deletion relies on the measurement already being on the context.
    /// </summary>
    public List<PassoSkill> Passi(ContestoSkill contesto) =>
        new()
        {
            new PassoSkill
            {
                Chiave = "pulizia.guarda",
                Etichetta = Helpers.Loc.T("Guardo cosa c'è da liberare", "Looking at what can be freed up"),
                Avanzamento = Helpers.Loc.T("Sto guardando cosa si può liberare…", "Looking at what can be freed up…"),
                Livello = LivelloPasso.Verde,
                Esegui = Guarda,
            },
            new PassoSkill
            {
                Chiave = "pulizia.pulisci",
                Etichetta = Helpers.Loc.T("Pulisco", "Cleaning up"),
                Avanzamento = Helpers.Loc.T("Sto facendo la pulizia…", "Cleaning up…"),
                Livello = LivelloPasso.Giallo,
                Conferma = Helpers.Loc.T("Cancellare questi file?", "Delete these files?"),
                Comando = Helpers.Loc.T("Cancella i file", "Delete the files"),
                Cancella = true,
                AvvisoCancella = Helpers.Loc.T("Una parte non si recupera", "Some of it can't be recovered"),
                PuntiConferma = new List<string>
                {
                    Helpers.Loc.N(3,
                        "Non finiscono nel Cestino. Quando si può restano per 1 giorno nella zona di sicurezza e da “Cosa è cambiato” si rimettono; gli altri si cancellano subito.",
                        "Non finiscono nel Cestino. Quando si può restano per {0} giorni nella zona di sicurezza e da “Cosa è cambiato” si rimettono; gli altri si cancellano subito.",
                        "They don't go to the Recycle Bin. When possible they stay 1 day in the safety zone and can be put back from “What changed”; the others are deleted right away.",
                        "They don't go to the Recycle Bin. When possible they stay {0} days in the safety zone and can be put back from “What changed”; the others are deleted right away."),
                    Helpers.Loc.T("Documenti, foto, password e preferiti non li tocco.", "I don't touch documents, photos, passwords or bookmarks."),
                },
                Esegui = Pulisci,
            },
            new PassoSkill
            {
                Chiave = "pulizia.verifica",
                Etichetta = Helpers.Loc.T("Ricontrollo il disco", "Checking the drive again"),
                Avanzamento = Helpers.Loc.T("Rileggo lo spazio libero…", "Reading the free space again…"),
                Livello = LivelloPasso.Verde,
                Esegui = Verifica,
            },
        };

    // ---- Guardo -----------------------------------------------------------

    private static EsitoPasso Guarda(ContestoSkill c)
    {
        c.Dico(Helpers.Loc.T("Sto guardando cosa si può liberare…", "Looking at what can be freed up…"));

        // The cancellation token lets the user stop a long scan.
        RilevazionePulizia? r = c.Attrezzi.MisuraPulizia(c.Annulla);

        // A null scan and a failed one are told apart only in the technical reason; the user sees
        // the same message pointing to the Free up space tab.
        if (r is null || !r.Riuscita)
        {
            return EsitoPasso.Fallito(r is null ? "scansione nulla" : r.Errore,
                Helpers.Loc.T("Non sono riuscito a misurare cosa c'è da pulire. Puoi provare dalla scheda “Libera spazio” di Spazio su disco, che mostra l'errore per esteso.",
                    "I wasn't able to measure what there is to clean. You can try from the “Free up space” tab of Disk space, which shows the error in full."));
        }

        // Stored before the threshold check so that the later steps can find it even when little
        // was found.
        c.Scrivi(RilevazioneTrovata, r);

        // Saved now so that verification can compare the free space before and after; a missing
        // value is later read as -1.
        double prima = c.Attrezzi.GbLiberiDiSistema();
        c.Scrivi(LiberiPrima, prima);

        // Sotto la soglia non c'è neanche da chiedere.
        if (r.BytePredefiniti < SkillPulizia.SogliaMinima)
        {
            // Below 50 MiB (52,428,800 bytes) the skill sets FermaQui and NienteDaFare, so no
            // deletion is asked for. Any large Recycle Bin is still reported.
            var poco = new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                FermaQui = true,
                Racconto = Helpers.Loc.T("Non c'è quasi niente da pulire: file temporanei e cache sono già quasi vuoti.",
                    "There's almost nothing to clean: temporary files and caches are already nearly empty."),
                Fatto = Helpers.Loc.T("{0} di file di scarto: troppo pochi per una pulizia", "{0} of junk files: too little for a cleanup", Numeri.Byte(r.BytePredefiniti)),
            };

            AggiungiNotaCestino(poco, r);

            return poco;
        }

        var esito = new EsitoPasso
        {
            Riuscita = true,
            Racconto = Helpers.Loc.T("Si possono liberare {0}: sono file che il computer ricrea da solo quando gli servono.",
                "{0} can be freed up: these are files the computer recreates by itself when it needs them.",
                Numeri.Byte(r.BytePredefiniti)),
            Fatto = Helpers.Loc.T("{0} liberabili adesso", "{0} that can be freed up now", Numeri.Byte(r.BytePredefiniti)),
        };

        // One line per default category, largest first, the same list and order that Pulisci later
        // sends for deletion.
        foreach (var v in Predefinite(r))
        {
            var riga = "- " + v.Nome + ": " + Numeri.Byte(v.Byte);
            // The file count is shown only when the category reports at least one file.
            if (v.File > 0)
            {
                riga += " (" + Numeri.Intero(v.File) + (v.File == 1 ? " file" : " file") + ")";
            }

            esito.Dettagli.Add(riga);
        }

        AggiungiNotaCestino(esito, r);

        // Cookie e cronologia li dico, ma non li aggiungo alle categorie.
        AggiungiNotaLasciato(esito, r);

        return esito;
    }

    private static void AggiungiNotaLasciato(EsitoPasso esito, RilevazionePulizia r)
    {
        // Whatever the Free up space tab counts beyond the default categories and the Recycle Bin
        // is treated here as cookies and history. For example, 900 MiB total, 400 MiB default and
        // 250 MiB bin leaves 250 MiB, which gets a note.
        long cookie = r.ByteTotaleComeSchermata - r.BytePredefiniti - r.ByteCestino;
        // Under 200 MiB (209,715,200 bytes) the leftover is not worth mentioning.
        if (cookie < 200L * 1024 * 1024)
        {
            return;
        }

        esito.Dettagli.Add(Helpers.Loc.T("Nella scheda “Libera spazio” ne risultano altri {0} fra cookie e cronologia dei browser: questi non li includo, perché cancellandoli esci da tutti i siti a cui sei collegato. Se vuoi cancellarli, puoi farlo da lì.",
            "The “Free up space” tab shows another {0} in cookies and browser history: I leave those out, because deleting them signs you out of every site you're logged into. If you want them gone, you can do it from there.",
            Numeri.Byte(cookie)));
    }

    private static void AggiungiNotaCestino(EsitoPasso esito, RilevazionePulizia r)
    {
        // Same 200 MiB threshold as the cookie note; the bin is only reported, never emptied.
        if (r.ByteCestino < 200L * 1024 * 1024)
        {
            return;
        }

        esito.Dettagli.Add(Helpers.Loc.T("Nel Cestino ci sono altri {0}, ma non lo tocco: una volta svuotato non si torna indietro, e svuotarlo è una decisione tua.", "There's another {0} in the Recycle Bin, but I don't touch it: once it's emptied there's no going back, and emptying it is your decision.", Numeri.Byte(r.ByteCestino)));
    }

    // ---- Pulisco ----------------------------------------------------------

    private static EsitoPasso Pulisci(ContestoSkill c)
    {
        // Deletes only what its own measurement found, read back from the context.
        RilevazionePulizia? r = c.Leggi<RilevazionePulizia>(SkillPulizia.RilevazioneTrovata);

        // Senza la propria rilevazione non si sa cosa c'è sul disco: meglio rifare l'analisi.
        if (r is null)
        {
            return EsitoPasso.Fallito("nessuna rilevazione in lavagna",
                Helpers.Loc.T("Ho perso il conto di cosa avevo trovato. Rifacciamo l'analisi, così il numero è quello giusto.",
                    "I lost track of what I had found. Let's run the analysis again, so the number is the right one."));
        }

        // The categories are recomputed with Predefinite from the stored measurement, so they
        // match the lines the user saw before confirming.
        var da = new List<string>();
        foreach (var v in Predefinite(r)) da.Add(v.Nome);

        // Can happen when every category became empty, in use or irreversible; nothing is passed
        // to the tools.
        if (da.Count == 0)
        {
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, FermaQui = true, Racconto = Helpers.Loc.T("Non c'è nessuna categoria da toccare.", "There's no category to touch.") };
        }

        // Progress starts at 0 here and is set to 100 when cleaning succeeds.
        c.Dico(Helpers.Loc.T("Sto facendo la pulizia…", "Cleaning up…"), 0d);

        EsitoPulizia? fatto = c.Attrezzi.EseguiPulizia(da, c.Annulla);

        // On failure nothing is written under the result key, so verification then reports that
        // there was nothing to do.
        if (fatto is null || !fatto.Riuscita)
        {
            return EsitoPasso.Fallito(fatto is null ? "pulizia nulla" : fatto.Errore,
                Helpers.Loc.T("La pulizia non è partita, quindi sul disco non è cambiato niente: lo spazio libero è quello di prima. Puoi riprovare dalla scheda “Libera spazio” di Spazio su disco, che mostra l'errore per esteso.",
                    "The cleanup didn't start, so nothing changed on the drive: the free space is what it was. You can try again from the “Free up space” tab of Disk space, which shows the error in full."));
        }

        // Verification reads this result; the story is left empty here because verification writes
        // the full report.
        c.Scrivi(SkillPulizia.EsitoVero, fatto);
        c.Dico(Helpers.Loc.T("Pulizia finita", "Cleanup finished"), 100);

        return new EsitoPasso { Riuscita = true, Racconto = "" };
    }

    // ---- Verifica ---------------------------------------------------------

    private static EsitoPasso Verifica(ContestoSkill c)
    {
        // The measurement may be missing; it is used only for the estimate comparison, where a
        // missing one counts as 0.
        EsitoPulizia? g = c.Leggi<EsitoPulizia>(SkillPulizia.EsitoVero);
        RilevazionePulizia? r = c.Leggi<RilevazionePulizia>(SkillPulizia.RilevazioneTrovata);

        // No stored result means cleaning did not succeed or did not run, so there is nothing to
        // verify.
        if (g is null)
        {
            return new EsitoPasso { Riuscita = true, NienteDaFare = true };
        }

        // -1 stands for "not measured" and suppresses the "instead of" part of the report.
        double prima = c.Leggi(SkillPulizia.LiberiPrima, -1d);
        double adesso = c.Attrezzi.GbLiberiDiSistema();

        var esito = new EsitoPasso { Riuscita = true };

        string liberato = Numeri.Byte(g.ByteLiberati);

        // File tolti senza che lo spazio libero sia salito.
        bool tolto = g.ByteLiberati <= 0 && g.ByteTolti > 0;

        // With nothing freed and nothing removed, the step returns early and writes no registry
        // entry.
        if (g.ByteLiberati <= 0 && g.ByteTolti <= 0)
        {
            esito.Racconto = Helpers.Loc.T(
                "Pulizia fatta, ma non si è liberato niente: il disco era già in ordine.",
                "Cleanup done, but nothing was freed up: the drive was already clean.");
            esito.Fatto = Helpers.Loc.T("niente da liberare", "nothing to free up");
            return esito;
        }

        // The registry entry describes removed bytes when free space did not grow, otherwise freed
        // bytes. The undo text depends on whether anything was set aside in the safety zone.
        esito.Registro = new VoceRegistro
        {
            Skill = "pulizia",
            Cosa = tolto
                ? Helpers.Loc.T("Pulizia: tolti {0}", "Cleanup: {0} removed", Numeri.Byte(g.ByteTolti))
                : Helpers.Loc.T("Pulizia: liberati {0}", "Cleanup: {0} freed up", Numeri.Byte(g.ByteLiberati)),
            Fatto = Helpers.Loc.T("{0}, {1}", "{0}, {1}",
                Numeri.Conta(g.FileCancellati, Helpers.Loc.T("file cancellato", "file deleted"), Helpers.Loc.T("file cancellati", "files deleted")),
                Numeri.Conta(g.FileSaltati, Helpers.Loc.T("saltato", "skipped"), Helpers.Loc.T("saltati", "skipped"))),
            ComeAnnullo = g.Intero is { BytesMessiDaParte: > 0 }
                ? Helpers.Loc.N(3,
                    "Quello che è nella zona di sicurezza torna da “Cosa è cambiato” per 1 giorno; il resto non si annulla, ma il computer lo ricrea. Documenti, foto e Cestino non li ho toccati.",
                    "Quello che è nella zona di sicurezza torna da “Cosa è cambiato” per {0} giorni; il resto non si annulla, ma il computer lo ricrea. Documenti, foto e Cestino non li ho toccati.",
                    "What is in the safety zone comes back from “What changed” for 1 day; the rest can't be undone, but the computer recreates it. I didn't touch documents, photos or the Recycle Bin.",
                    "What is in the safety zone comes back from “What changed” for {0} days; the rest can't be undone, but the computer recreates it. I didn't touch documents, photos or the Recycle Bin.")
                : Helpers.Loc.T("Non si annulla: i file temporanei non tornano, ma il computer li ricrea. Documenti, foto e Cestino non li ho toccati.",
                    "It can't be undone: the temporary files don't come back, but the computer recreates them. I didn't touch documents, photos or the Recycle Bin."),
        };

        // For example, with an estimate of 1,000 MB the threshold is 800 MB, so freeing 700 MB
        // reports "less than expected". With no measurement the estimate is 0 and the comparison
        // is skipped.
        long trovato = r?.BytePredefiniti ?? 0;
        bool previsto = trovato > 0 && Math.Max(g.ByteLiberati, g.ByteTolti) < (long)(trovato * 0.80);

        // The removed-but-not-freed case takes priority; the estimate comparison only applies
        // otherwise.
        esito.Racconto = tolto
            ? Helpers.Loc.T("Fatto, tolti {0} di file inutili",
                "Done, {0} of useless files removed",
                Numeri.Byte(g.ByteTolti))
            : previsto
                ? Helpers.Loc.T("Fatto, ma meno del previsto: liberati {0} dei {1} che avevo stimato",
                    "Done, but less than expected: {0} freed of the {1} I had estimated",
                    liberato, Numeri.Byte(trovato))
                : Helpers.Loc.T("Fatto, liberati {0}",
                    "Done, {0} freed up",
                    liberato);

        // A negative reading means free space could not be read again. The free-space sentence is
        // then left out, and the failure is recorded in NonRiuscito.
        if (adesso >= 0)
        {
            esito.Racconto += Helpers.Loc.T(", ora hai {0} liberi",
                ", you now have {0} free",
                Numeri.Gb(adesso));
            // Compared as formatted text, so a change too small to alter the displayed gigabytes
            // adds no "instead of" part.
            if (prima >= 0 && Numeri.Gb(prima) != Numeri.Gb(adesso))
            {
                esito.Racconto += Helpers.Loc.T(" invece di {0}", " instead of {0}", Numeri.Gb(prima));
            }
        }
        esito.Racconto += ".";

        // The full cleanup result, when present, lets the cleanup service add its own sentence
        // about the rest.
        if (g.Intero is not null)
        {
            esito.Racconto += Services.CleanupService.FraseDelResto(g.Intero, false);
        }

        if (g.FileSaltati > 0)
        {
            esito.Racconto += " " + (g.FileSaltati == 1
                ? Helpers.Loc.T("1 file era in uso e non l'ho toccato.", "1 file was in use and I left it alone.")
                : Helpers.Loc.T("{0} file erano in uso e non li ho toccati.", "{0} files were in use and I left them alone.", Numeri.Intero(g.FileSaltati)));
        }

        // The open programs are joined with commas into the {1} placeholder, and the singular or
        // plural form is picked by their count.
        if (g.ProgrammiAperti.Count > 0)
        {
            esito.Racconto += " " + Helpers.Loc.N(g.ProgrammiAperti.Count,
                "{1} era aperto: le sue cache le ho lasciate.",
                "{1} erano aperti: le loro cache le ho lasciate.",
                "{1} was open: I left its caches alone.",
                "{1} were open: I left their caches alone.",
                string.Join(", ", g.ProgrammiAperti));
        }

        string fattoStato = tolto
            ? Helpers.Loc.T("{0} tolti", "{0} removed", Numeri.Byte(g.ByteTolti))
            : Helpers.Loc.T("{0} liberati", "{0} freed up", liberato);
        // The short status matches the story: removed or freed bytes, plus the free space when it
        // could be read.
        esito.Fatto = adesso >= 0
            ? Helpers.Loc.T("{0}, ora hai {1} liberi", "{0}, you now have {1} free", fattoStato, Numeri.Gb(adesso))
            : fattoStato;

        if (adesso < 0)
        {
            esito.NonRiuscito.Add(Helpers.Loc.T("Non sono riuscito a rileggere lo spazio libero dopo la pulizia.", "I wasn't able to read the free space again after the cleanup."));
        }

        return esito;
    }

    /// <summary>
    /// Le categorie predefinite, reversibili, non in uso e non vuote, in ordine decrescente
    /// di dimensione.
    /// </summary>
    internal static List<VoceCategoria> Predefinite(RilevazionePulizia r)
    {
        // A null measurement or category list yields an empty list, which Pulisci treats as
        // nothing to do.
        var scelte = new List<VoceCategoria>();
        if (r is null || r.Categorie is null)
        {
            return scelte;
        }

        foreach (var v in r.Categorie)
        {
            // A category qualifies only if it is in the default choices, reversible, not in use
            // and non-empty.
            if (v is { NelleSceltePredefinite: true, Irreversibile: false, InUso: false, Byte: > 0 })
            {
                scelte.Add(v);
            }
        }

        // Sorted by size, largest first; ties may come out in any order, because List.Sort is not
        // stable.
        scelte.Sort((a, b) => b.Byte.CompareTo(a.Byte));
        return scelte;
    }
}
