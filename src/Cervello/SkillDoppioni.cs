/*
 * Reports files with identical contents in the user's folders and how much space keeping one copy
 * per group would free, and never deletes anything. Passi always returns one green step whose
 * action, Cerca, asks the context's tools for the duplicate search. It passes the number of groups
 * to describe and the context's Annulla value. Cerca then turns the result into one of three
 * outcomes: a failure when the search is missing or unsuccessful, a short "none found" report when
 * there are no groups, or a report of the total wasted bytes with one line per returned group.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Cerca i file dal contenuto identico nelle cartelle dell'utente, e dice quanto si libererebbe
    /// tenendone una copia per gruppo. Servizi puro: cancellare un doppione è una decisione
    /// dell'utente, e si fa passo per passo nella ricerca che Spazio su disco già fa, con la
    /// conferma e il cestino.
    /// </summary>
    public sealed class SkillDoppioni : ISkill
    {
        /// <summary>
        /// Passed to CercaDoppioni as the number of groups to describe. GruppiTotali can still be
        /// larger than the returned Gruppi list, and the last step of Cerca covers the groups that
        /// were not described.
        /// </summary>
        private const int GruppiRaccontati = 6;

        public string Chiave => "doppioni";
        public string Nome => Loc.T("Copie doppie", "Duplicate copies");
        public string Descrizione => Loc.T("Trovo i file dal contenuto identico e mostro quanto si libererebbe. Non ne cancello nessuno.",
            "I find files with identical contents and show how much would be freed. I delete none of them.");
        public string Icona => "DocumentCopy24";
        public string Schermata => "spazio-disco";

        public string[] IntentiChiamanti { get; } = { "doppioni" };

        public string Proposta(StatoPc stato)
        {
            return Loc.T("Cerco le copie identiche nelle tue cartelle? Misuro quanto si libererebbe, senza cancellare niente.",
                "Should I look for identical copies in your folders? I measure how much would be freed, without deleting anything.");
        }

        public List<PassoSkill> Passi(ContestoSkill contesto)
        {
            return new List<PassoSkill>
            {
                new PassoSkill
                {
                    Chiave = "doppioni.cerca",
                    Etichetta = Loc.T("Cerco le copie identiche", "Looking for identical copies"),
                    Avanzamento = Loc.T("Confronto dei file…", "Comparing the files…"),
                    Livello = LivelloPasso.Verde,
                    Esegui = Cerca,
                },
            };
        }

        private static EsitoPasso Cerca(ContestoSkill c)
        {
            // Sent before the search call, so the user sees this message while the search runs
            // rather than only after it returns.
            c.Dico(Loc.T("Sto cercando le copie identiche nelle tue cartelle…",
                "Looking for identical copies in your folders…"), -1);
            var ril = c.Attrezzi.CercaDoppioni(SkillDoppioni.GruppiRaccontati, c.Annulla);

            // A null result and an unsuccessful one both fail the step. With null there is no
            // Errore to read, so a fixed internal text takes its place, while the user gets the
            // same suggestion in both cases.
            if (ril == null || !ril.Riuscita)
                return EsitoPasso.Fallito(ril == null ? "ricerca doppioni nulla" : ril.Errore,
                    Loc.T("Non sono riuscito a completare la ricerca delle copie doppie. Puoi provare dalla scheda Esplora il disco di Spazio su disco, che mostra l'avanzamento mentre lavora.",
                        "I wasn't able to finish the search for duplicate copies. You can try from the Explore the disk tab of Disk space, which shows the progress while it works."));

            // Zero groups is a success that stops the skill. The report still says where the
            // search looked and how many files it examined. "N0" formats that count with group
            // separators and no decimals in the current culture, for example 12345 becomes
            // "12,345" in en-US.
            if (ril.GruppiTotali == 0)
                return new EsitoPasso
                {
                    Riuscita = true,
                    NienteDaFare = true,
                    FermaQui = true,
                    Racconto = Loc.T("Nessuna copia doppia sopra il megabyte in {0}: ho guardato {1} file e confrontato il contenuto di quelli che potevano esserlo.",
                        "No duplicate copies above a megabyte in {0}: I looked at {1} files and compared the contents of the ones that could be.", ril.Dove, ril.FileGuardati.ToString("N0")),
                    Fatto = Loc.T("0 copie doppie su {0} file guardati",
                        "0 duplicate copies out of {0} files looked at", ril.FileGuardati.ToString("N0")),
                };

            // NienteDaFare and FermaQui stay true even when duplicates exist, because this step
            // only measures. Choosing which copy to remove is left to the Disk space screen.
            var e = new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                FermaQui = true,
                Racconto = Loc.T("Ho trovato {0}: tenendone una per gruppo si liberano {1}. Identiche vuol dire stesso contenuto, verificato leggendo i file. Non ne cancello nessuna: quale copia tenere lo decidi in Spazio su disco, scheda “Esplora il disco”, dove si spuntano una per una.",
                    "I found {0}: keeping one per group would free {1}. Identical means the same contents, verified by reading the files. I delete none of them: you decide which copy to keep in Disk space, the “Explore the disk” tab, where you select them one by one.",
                    Numeri.Conta(ril.GruppiTotali, Loc.T("gruppo di copie identiche", "group of identical copies"), Loc.T("gruppi di copie identiche", "groups of identical copies")),
                    Numeri.Byte(ril.ByteSprecatiTotali)),
                Fatto = Loc.T("{0} in copie doppie", "{0} in duplicate copies", Numeri.Byte(ril.ByteSprecatiTotali))
                    + "  ·  " + Numeri.Conta(ril.GruppiTotali, Loc.T("gruppo", "group"), Loc.T("gruppi", "groups")),
            };

            // The copy count is g.Altre.Count + 1, which counts the group's own file plus the
            // others. For example, two entries in Altre give "3 copies". The freed amount shown is
            // the group's ByteSprecati, not Byte times the count.
            foreach (var g in ril.Gruppi)
                e.Dettagli.Add("- " + Loc.T("{0}: {1} copie da {2} l'una (tenendone una liberi {3})",
                    "{0}: {1} copies of {2} each (keeping one frees {3})",
                    g.Nome, g.Altre.Count + 1, Numeri.Byte(g.Byte), Numeri.Byte(g.ByteSprecati)));
            // Only runs when more groups exist than were returned. Loc.N receives the difference
            // and picks the one-group or many-groups wording. For example, 9 groups in total with
            // 6 listed gives "…and 3 more groups".
            if (ril.GruppiTotali > ril.Gruppi.Count)
                e.Dettagli.Add(Loc.N(ril.GruppiTotali - ril.Gruppi.Count,
                    "…e un altro gruppo: li vedi tutti in Spazio su disco, scheda “Esplora il disco”.",
                    "…e altri {0} gruppi: li vedi tutti in Spazio su disco, scheda “Esplora il disco”.",
                    "…and 1 more group: you can see them all in Disk space, the “Explore the disk” tab.",
                    "…and {0} more groups: you can see them all in Disk space, the “Explore the disk” tab."));

            return e;
        }
    }
}
