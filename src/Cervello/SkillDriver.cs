/*
 * Reads the dates of the drivers for the main components and, on request, opens the support page
 * linked to one of them. Passi chooses between two single-step plans by passing the user's
 * sentence to DomandeSuiDriver.ChiedeLaPagina: Apri opens a page, and Leggi reports. Both step
 * actions call LeggiDriver themselves and stop with a no-op outcome when it returns null or is not
 * Misurato. Leggi builds detail lines for each entry that needs checking, then lines for generic
 * Windows drivers, the note about the age threshold and a hint on opening the page. Apri takes the
 * first entry that has a page and asks the tools to open it.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Legge la data vera dei driver dei componenti principali, e per quelli con un produttore
    /// riconosciuto apre la pagina di assistenza che quel produttore usa.
    ///
    /// BraleTra non si installa driver da solo (regola 14), e non sarebbe nemmeno onesto: la data
    /// di WMI è quella del driver sul pezzo, e una versione più nuova può esistere benissimo sul
    /// sito. Quindi qui si legge e si indica; installare è un'azione che BraleTra non fa.
    /// </summary>
    public sealed class SkillDriver : ISkill
    {
        // Quanti dispositivi comprendere per voce, nella risposta in chat. La finestra Hardware
        // li mostra tutti: questa è soltanto una risposta che resti leggibile.
        private const int DispositiviInChat = 4;

        public string Chiave => "driver";
        public string Nome => Loc.T("Stato dei driver", "Driver status");
        public string Descrizione => Loc.T("Leggo la data vera dei driver dei componenti principali e indico dove si scarica quello ufficiale.",
            "I read the real date of the drivers for the main components and point to where the official one is downloaded.");
        public string Icona => "DeveloperBoard24";
        public string Schermata => "hardware";

        /// <summary>
        /// Empty, unlike the other skills in this folder, so this skill lists no intent key of its
        /// own.
        /// </summary>
        public string[] IntentiChiamanti { get; } = System.Array.Empty<string>();

        public string Proposta(StatoPc stato)
        {
            return Loc.T("Posso leggere la data dei driver di questo computer.",
                "I can read the dates of this computer's drivers.");
        }

        public List<PassoSkill> Passi(ContestoSkill contesto)
        {
            // A null context counts as an empty sentence here. Unless ChiedeLaPagina answers true
            // for "", that case gets the reading plan.
            if (DomandeSuiDriver.ChiedeLaPagina(contesto != null ? contesto.Frase : ""))
                return new List<PassoSkill>
                {
                    new PassoSkill
                    {
                        Chiave = "driver.apri",
                        Etichetta = Loc.T("Apro la pagina ufficiale del produttore", "Opening the manufacturer's official page"),
                        Avanzamento = Loc.T("Cerco la pagina ufficiale giusta…", "Looking for the right official page…"),
                        Livello = LivelloPasso.Verde,
                        Esegui = Apri,
                    },
                };
            return new List<PassoSkill>
            {
                new PassoSkill
                {
                    Chiave = "driver.leggi",
                    Etichetta = Loc.T("Leggo la data dei driver", "Reading the driver dates"),
                    Avanzamento = Loc.T("Sto leggendo i driver installati…", "Reading the installed drivers…"),
                    Livello = LivelloPasso.Verde,
                    Esegui = Leggi,
                },
            };
        }

        private static EsitoPasso Leggi(ContestoSkill c)
        {
            var d = c.Attrezzi.LeggiDriver();
            // An unreadable driver list is reported as a successful step with nothing to do that
            // stops the skill, not as a failure. The user is only asked to try again.
            if (d == null || !d.Misurato)
                return new EsitoPasso
                {
                    Riuscita = true,
                    NienteDaFare = true,
                    FermaQui = true,
                    Racconto = Loc.T("Non sono riuscito a farmi dare da Windows l'elenco dei driver di questo computer. Riprova fra un momento.",
                        "I wasn't able to get the list of this computer's drivers out of Windows. Try again in a moment."),
                };

            var dettagli = new List<string>();
            if (d.DaControllare.Count == 0)
            {
                // Niente da controllare non vuol dire che i driver siano tutti recenti:
                // vuol dire che nessuno è più vecchio della soglia.
                dettagli.Add(NotaSulNonSapere(d));
                // Generic-driver warnings appear in this branch too, because an entry can run
                // Windows' own driver without being older than the threshold.
                foreach (var generico in d.SoloDriverDiWindows)
                    dettagli.Add(RigaGenerico(generico));
                // Unlike the failure case, FermaQui is not set on either report built by Leggi.
                return new EsitoPasso
                {
                    Riuscita = true,
                    NienteDaFare = true,
                    Racconto = d.Spiegazione,
                    Fatto = Conteggio(d),
                    Dettagli = dettagli,
                };
            }

            foreach (var v in d.DaControllare)
            {
                dettagli.Add(Riga(v));
                // At most DispositiviInChat device names are listed under each entry. For example,
                // 7 devices show 4 names and then a line saying 3 more devices are in Hardware.
                int mostrati = System.Math.Min(v.Dispositivi.Count, DispositiviInChat);
                for (int i = 0; i < mostrati; i++)
                    dettagli.Add("    " + v.Dispositivi[i]);
                int altri = v.Dispositivi.Count - mostrati;
                if (altri > 0)
                    dettagli.Add("    " + Loc.T("…e altri {0} dello stesso pacchetto: li trovi tutti in Hardware.",
                        "…and {0} more from the same package: you'll find them all in Hardware.",
                        Numeri.Conta(altri, Loc.T("dispositivo", "device"), Loc.T("dispositivi", "devices"))));
                // The page goes in parentheses after DoveCercare only when it is not empty.
                // Otherwise only the text on where to look is shown.
                dettagli.Add("    " + (v.Pagina.Length > 0
                    ? $"{v.DoveCercare} ({v.Pagina})"
                    : v.DoveCercare));
            }
            // The order of the detail lines is fixed: entries to check, then generic drivers, then
            // the threshold note, then the hint on opening the page.
            foreach (var generico in d.SoloDriverDiWindows)
                dettagli.Add(RigaGenerico(generico));
            dettagli.Add(NotaSulNonSapere(d));
            dettagli.Add(ComeSiApre(d));

            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                Racconto = d.Spiegazione,
                Fatto = Conteggio(d),
                Dettagli = dettagli,
            };
        }

        private static string Riga(VoceDriverDaControllare v)
        {
            // A date range is shown only when the entry covers more than one device and its two
            // dates differ. In every other case a single date is used.
            string data = v.Quanti > 1 && v.Data != v.DataPiuRecente
                ? Loc.T("driver dal {0} al {1}", "drivers from {0} to {1}", v.Data, v.DataPiuRecente)
                : Loc.T("driver del {0}", "driver from {0}", v.Data);
            // The device count is added only for more than one device, so a single device gets no
            // " · 1 devices" suffix.
            string dispositivi = v.Quanti > 1 ? " · " + Loc.T("{0} dispositivi", "{0} devices", v.Quanti) : "";
            // Builds one line such as "Category (producers): driver from D, 3 years ago · 2
            // devices.", where the age comes from Eta.
            return $"{v.Categoria} ({v.Produttori}): {data}, {Eta(v.Anni)}{dispositivi}.";
        }

        private static string Eta(int anni)
        {
            // Zero or negative years both read as "less than a year ago", 1 uses the singular
            // wording, and any larger value is inserted into the plural wording.
            if (anni <= 0) return Loc.T("meno di un anno fa", "less than a year ago");
            if (anni == 1) return Loc.T("un anno fa", "a year ago");
            return Loc.T("{0} anni fa", "{0} years ago", anni);
        }

        private static string RigaGenerico(string componente)
        {
            return Loc.T("Su {0} sta girando il driver generico di Windows, non quello del produttore: funziona, ma di solito quello del produttore va meglio. Anche questo si scarica dal sito ufficiale.",
                "On {0} the generic Windows driver is running, not the manufacturer's: it works, but the manufacturer's is usually better. That one is downloaded from the official site too.", componente);
        }

        private static string NotaSulNonSapere(DriverLetti d)
        {
            // La soglia è una scelta di questa skill, e come tale la dice: niente numeri messi lì dentro.
            return Loc.T("\"Da controllare\" vuol dire un driver installato da più di {0} anni: è una soglia mia, non una regola ufficiale. Se esista una versione più nuova non posso saperlo: BraleTra non cerca, non scarica e non installa driver. Lo dice solo il sito del produttore.",
                "\"Needs checking\" means a driver installed more than {0} years ago: that's my own threshold, not an official rule. Whether a newer version exists I can't know: BraleTra doesn't look up, download or install drivers. Only the manufacturer's site can tell.", d.SogliaAnni);
        }

        private static string ComeSiApre(DriverLetti d)
        {
            // Gives the hint only when some entry has a page. This is the same test Apri runs on
            // its own fresh reading to decide whether there is anything to open.
            foreach (var v in d.DaControllare)
                if (v.Pagina.Length > 0)
                    return Loc.T("Per aprire la pagina ufficiale, scrivi \"apri la pagina dei driver\". Si apre solo il sito: scaricare e installare resta a te.",
                        "To open the official page, type \"open the driver page\". Only the site opens: downloading and installing is up to you.");
            return Loc.T("Non ho un indirizzo sicuro da aprire per questo computer: meglio nessun sito che quello sbagliato.",
                "I have no safe address to open for this computer: better no site than the wrong one.");
        }

        private static string Conteggio(DriverLetti d)
        {
            // Controllati is the number of key-component drivers examined and Totale the number
            // installed. Both come from the reading and are not recomputed here.
            string esiti = Loc.T("{0} driver dei componenti chiave, su {1} installati",
                "{0} drivers for the key components, out of {1} installed", d.Controllati, d.Totale);
            if (d.DaControllare.Count == 0)
                return esiti + Loc.T(": nessuno oltre i {0} anni", ": none older than {0} years", d.SogliaAnni);
            // Adds up the device counts of all entries. For example, two components with 3 and 1
            // devices read "2 components (4 devices)".
            int quanti = 0;
            foreach (var v in d.DaControllare) quanti += v.Quanti;
            return esiti + ": " +
                Loc.T("{0} da controllare ({1})", "needs checking: {0} ({1})",
                    Numeri.Conta(d.DaControllare.Count, Loc.T("componente", "component"), Loc.T("componenti", "components")),
                    Numeri.Conta(quanti, Loc.T("dispositivo", "device"), Loc.T("dispositivi", "devices")));
        }

        private static EsitoPasso Apri(ContestoSkill c)
        {
            // Reads the drivers again instead of reusing a result from Leggi, since this plan runs
            // without the reading step.
            var d = c.Attrezzi.LeggiDriver();
            if (d == null || !d.Misurato)
                return new EsitoPasso
                {
                    Riuscita = true,
                    NienteDaFare = true,
                    FermaQui = true,
                    Racconto = Loc.T("Non riesco a leggere i driver di questo computer, quindi non so quale sito sia quello giusto: non apro una pagina a caso.",
                        "I can't read this computer's drivers, so I don't know which site is the right one: I won't open a page at random."),
                };

            // La prima voce con un indirizzo da aprire.
            VoceDriverDaControllare da = null;
            // The first entry in DaControllare order with a non-empty page wins. Any later entries
            // with pages are only mentioned if the first one fails to open.
            foreach (var v in d.DaControllare)
                if (v.Pagina.Length > 0) { da = v; break; }

            // With no page to open, the report depends on whether anything needed checking. When
            // something did, Dettagli lists where to look for every entry, so the user can still
            // search by hand.
            if (da == null)
            {
                var dove = new List<string>();
                foreach (var v in d.DaControllare)
                    dove.Add(v.Categoria + ": " + v.DoveCercare);
                return new EsitoPasso
                {
                    Riuscita = true,
                    NienteDaFare = true,
                    FermaQui = true,
                    Racconto = d.DaControllare.Count == 0
                        ? Loc.T("Nessun driver da controllare su questo computer: non ti apro nessun sito.",
                            "No driver needs checking on this computer: I'm not opening any site.")
                        : Loc.T("Non ho un indirizzo sicuro per il produttore di questo computer: un driver scaricato da una pagina sbagliata può danneggiare il computer.",
                            "I have no safe address for this computer's manufacturer: a driver downloaded from the wrong page can harm the computer."),
                    Dettagli = dove,
                };
            }

            // A failed open is the only real failure in this file. The page address goes into the
            // report so it can be copied by hand.
            if (!c.Attrezzi.ApriPaginaDriver(da.Pagina))
                return new EsitoPasso
                {
                    Riuscita = false,
                    FermaQui = true,
                    Errore = "apertura pagina fallita",
                    Racconto = Loc.T("Non sono riuscito ad aprire il browser. La pagina è questa, se vuoi aprirla a mano: {0}", "I wasn't able to open the browser. This is the page, if you want to open it by hand: {0}", da.Pagina),
                };

            // On success Fatto carries the opened address, and NienteDaFare and FermaQui are left
            // unset, unlike the other outcomes of this step.
            return new EsitoPasso
            {
                Riuscita = true,
                Racconto = Loc.T("Ho aperto la pagina ufficiale per {0}: {1} Da qui in poi decidi tu: io non scarico e non installo niente.",
                    "I opened the official page for {0}: {1} From here on it's your call: I neither download nor install anything.", da.ConArticolo, da.DoveCercare),
                Fatto = da.Pagina,
                Dettagli = new List<string>
                {
                    Loc.T("Il driver installato adesso è del {0}: uno con una data più recente sul sito è più nuovo.",
                        "The driver installed now is from {0}: one with a later date on the site is newer.", da.Data),
                    Loc.T("Scarica solo dal sito che si è appena aperto. I siti che promettono \"tutti i driver in un clic\" sono il modo più comune per prendersi qualcosa che non è un driver.",
                        "Only download from the site that just opened. Sites promising \"all your drivers in one click\" are the most common way to pick up something that isn't a driver."),
                },
            };
        }
    }
}
