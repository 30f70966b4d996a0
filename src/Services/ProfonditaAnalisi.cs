/*
 * Builds a read-only report of long-term wear signs from the daily diary snapshots, a SMART trend
 * report and today's date. Valuta cleans and sorts the diary, computes battery wear from it, then
 * runs a fixed sequence of rules. Each rule returns one observation or null, except the space
 * rule, which may return several. Aggiungi drops the nulls. Rules about the current state read the
 * last diary point, the space rule reads the last point that has volumes, and the RAM rule scans
 * every point. The result is reordered by severity at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Si confrontano i giorni del diario, e si cerca il primo segno di
/// consumo: i dischi che peggiorano, la batteria che cala mese dopo mese, lo
/// spazio libero che si assottiglia.
///
/// Resta informativo: non aggiusta nulla, dice a che punto è.
/// </summary>
public static class ProfonditaAnalisi
{
    // Soglie tenute basse di proposito: meglio un avviso anticipato e un po'
    // allarmista che uno arrivato quando il disco è già pieno. Sono tutte
    // visibili e modificabili, non numeri nascosti nel codice.
    public const double SpazioAttenzionePercento = 10;   // sotto questa soglia conviene intervenire
    /// <summary>
    /// Free space from 10% up to just under 15% gives "osserva", below 10% gives "attenzione", and
    /// 15% or more gives no space observation at all.
    /// </summary>
    public const double SpazioOsservaPercento = 15;      // sotto questa soglia vale la pena dire qualcosa
    /// <summary>
    /// Below this health value a battery is "attenzione". This holds whether or not the health is
    /// dropping.
    /// </summary>
    public const double BatteriaAttenzionePercento = 50; // capacità ancora tenuta dalla batteria
    /// <summary>
    /// A battery that is not dropping is "osserva" from 50 up to just under 80, and "ok" at 80 or
    /// more.
    /// </summary>
    public const double BatteriaOsservaPercento = 80;
    /// <summary>
    /// Age in days at or above which the newest restore point is reported as old.
    /// </summary>
    public const int RipristinoVecchioGiorni = 90;
    /// <summary>
    /// If the lowest recorded free RAM falls under this many GB, an observation is raised.
    /// </summary>
    public const double RamLiberaBassaGb = 1;

    public static ProfonditaReport Valuta(List<DiarioPoint> diario, AndamentoSmartReport smart, DateTime oggi)
    {
        // A null diary becomes empty, and points that are null or have no date are dropped. The
        // ordinal sort on the date string is chronological only if every Date uses the same
        // zero-padded, year-first form. The first-versus-last comparisons further down rely on
        // that order.
        diario = (diario ?? new List<DiarioPoint>())
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date))
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .ToList();

        // A null SMART report is replaced with an empty one, so the report never carries null
        // there. Battery wear is computed from the cleaned, sorted diary.
        var r = new ProfonditaReport
        {
            GiorniDiario = diario.Count,
            Smart = smart ?? new AndamentoSmartReport(),
            Batteria = BatteryWearService.Analizza(diario)
        };

        // This is null when the diary is empty, and the single-snapshot rules then return null.
        var ultimo = diario.Count > 0 ? diario[diario.Count - 1] : null;

        // The order of these calls fixes the order of observations within each severity level,
        // because the sort below is stable.
        Aggiungi(r, RegolaSmart(r.Smart));
        Aggiungi(r, RegolaBatteria(r.Batteria));
        foreach (var o in RegoleSpazio(diario))
            Aggiungi(r, o);
        Aggiungi(r, RegolaAggiornamenti(ultimo));
        Aggiungi(r, RegolaRipristino(ultimo, oggi));
        Aggiungi(r, RegolaServiziNuovi(ultimo));
        Aggiungi(r, RegolaRamLibera(diario));

        // Rank 0 is "attenzione", rank 1 is "osserva", and "ok" or any other value is rank 2. For
        // example, rules producing ok smart, osserva batteria and attenzione spazio end up as
        // spazio, batteria, smart.
        r.Osservazioni = r.Osservazioni
            .OrderBy(o => o.Severita == "attenzione" ? 0 : o.Severita == "osserva" ? 1 : 2)
            .ToList();
        return r;
    }

    /// <summary>
    /// Priority is: the first disk with its pre-failure flag set, then the first worsening entry,
    /// otherwise an "ok" observation. A report with no disks gives nothing.
    /// </summary>
    private static OsservazioneProfonda RegolaSmart(AndamentoSmartReport s)
    {
        if (s == null || s.Dischi.Count == 0) return null;

        var guasto = s.Dischi.FirstOrDefault(d => d.PreGuasto);
        if (guasto != null)
        {
            return new OsservazioneProfonda
            {
                Area = "smart",
                Severita = "attenzione",
                Titolo = Loc.T("Il disco segnala un possibile guasto", "The drive reports a possible failure"),
                Fatto = string.IsNullOrWhiteSpace(guasto.PreGuastoDal)
                    ? Loc.T("{0}: il disco ha acceso da solo l'allarme di pre-guasto.", "{0}: the drive itself raised its pre-failure alarm.", guasto.Etichetta)
                    : Loc.T("{0}: il disco ha acceso da solo l'allarme di pre-guasto, ed è acceso dal {1}.", "{0}: the drive itself raised its pre-failure alarm, and it has been on since {1}.", guasto.Etichetta, guasto.PreGuastoDal),
                Azione = Loc.T("Conviene copiare subito i dati importanti su un altro supporto, e programmare la sostituzione del disco.", "Copy your important data to another device right away, and plan to replace the drive.")
            };
        }

        var peggiore = s.Peggioramenti.FirstOrDefault();
        if (peggiore != null)
        {
            // First throws if no disk lists this entry in its Peggiorati, so every Peggioramenti
            // entry must belong to some disk.
            var disco = s.Dischi.First(d => d.Peggiorati.Contains(peggiore));
            return new OsservazioneProfonda
            {
                Area = "smart",
                Severita = peggiore.Gravita == "critical" ? "attenzione" : "osserva",
                Titolo = peggiore.Gravita == "critical"
                    ? Loc.T("Un contatore del disco sta salendo", "A drive counter is rising")
                    : Loc.T("Errori sul cavo dati del disco", "Errors on the drive data cable"),
                Fatto = disco.Etichetta + ": " + peggiore.Testo,
                Azione = peggiore.Azione
            };
        }

        // With no alarm and no worsening, the title depends on whether the history is long enough
        // to be useful. No action is given.
        return new OsservazioneProfonda
        {
            Area = "smart",
            Severita = "ok",
            Titolo = s.StoricoUtile ? Loc.T("I dischi sono stabili", "The drives are stable") : Loc.T("Dischi ancora in osservazione", "Drives still under observation"),
            Fatto = s.StatoDati
        };
    }

    private static OsservazioneProfonda RegolaBatteria(BatteryWearService.Andamento a)
    {
        // A negative health reading is treated like unavailable data, so no battery observation is
        // produced.
        if (a == null || !a.Disponibile || a.SaluteOggi < 0) return null;

        // Health is shown with at most one decimal, for example 83.46 becomes "83.5" and 83.0
        // becomes "83".
        string resta = Loc.T("La batteria tiene il {0}% della carica che teneva da nuova (misura di Windows).", "The battery holds {0}% of the charge it held when new (measured by Windows).", a.SaluteOggi.ToString("0.#"));

        // A falling trend takes precedence over the absolute level. It is "attenzione" under 50%
        // and "osserva" otherwise, even at high health.
        if (a.InCalo)
        {
            // The loss uses the singular "1 punto" when it rounds to 1.0 at one decimal. For
            // example, 0.96 and 1.04 both read "1 punto", while 2.35 reads as the plural form.
            return new OsservazioneProfonda
            {
                Area = "batteria",
                Severita = a.SaluteOggi < BatteriaAttenzionePercento ? "attenzione" : "osserva",
                Titolo = Loc.T("La batteria si sta consumando", "The battery is wearing down"),
                Fatto = resta + " " + Loc.N(a.GiorniOsservati,
                    "Ha perso {1} in 1 giorno di osservazione.",
                    "Ha perso {1} in {0} giorni di osservazione.",
                    "It has lost {1} over 1 day of observation.",
                    "It has lost {1} over {0} days of observation.",
                    Math.Round(a.CaloPunti, 1) == 1 ? Loc.T("1 punto", "1 point") : Loc.T("{0} punti", "{0} points", a.CaloPunti.ToString("0.#"))),
                Azione = Loc.T("È l'usura normale di una batteria: serve a sapere quando conviene sostituirla, non c'è niente da riparare.", "This is OK battery wear: it tells you when replacing it is worth it, there's nothing to repair.")
            };
        }

        // The battery is not dropping, but it is already below half capacity.
        if (a.SaluteOggi < BatteriaAttenzionePercento)
        {
            return new OsservazioneProfonda
            {
                Area = "batteria",
                Severita = "attenzione",
                Titolo = Loc.T("Batteria molto consumata", "Battery heavily worn"),
                Fatto = resta,
                Azione = Loc.T("Sotto metà della capacità originale l'autonomia si riduce molto: se il portatile serve scollegato, conviene sostituirla.", "Below half the original capacity battery life drops sharply: if you use the laptop unplugged, replacing it is worth it.")
            };
        }

        // For example, 65 gives "osserva" with the fair title and 85 gives "ok" with the good
        // title. With a short history the text says a trend cannot be judged yet.
        return new OsservazioneProfonda
        {
            Area = "batteria",
            Severita = a.SaluteOggi < BatteriaOsservaPercento ? "osserva" : "ok",
            Titolo = a.SaluteOggi < BatteriaOsservaPercento ? Loc.T("Batteria in condizioni discrete", "Battery in fair condition") : Loc.T("Batteria in buone condizioni", "Battery in good condition"),
            Fatto = a.StoricoCorto
                ? resta + " " + Loc.T("In osservazione da poco: fra qualche settimana si potrà dire anche se sta calando.", "Observed for a short while: in a few weeks it will also be possible to tell whether it's dropping.")
                : resta + " " + Loc.N(a.GiorniOsservati,
                    "In 1 giorno di osservazione non è calata in modo apprezzabile.",
                    "In {0} giorni di osservazione non è calata in modo apprezzabile.",
                    "Over 1 day of observation it hasn't dropped appreciably.",
                    "Over {0} days of observation it hasn't dropped appreciably.")
        };
    }

    private static List<OsservazioneProfonda> RegoleSpazio(List<DiarioPoint> diario)
    {
        var res = new List<OsservazioneProfonda>();
        // This takes the newest snapshot that has volumes, which may be older than the last diary
        // point.
        var ultimo = diario.LastOrDefault(p => p.Volumi != null && p.Volumi.Count > 0);
        if (ultimo == null) return res;

        foreach (var v in ultimo.Volumi)
        {
            // Null and zero-size volumes are skipped, because their percentage would mean nothing.
            if (v == null || v.TotalGb <= 0) continue;
            double pct = v.PercentFree;
            if (pct >= SpazioOsservaPercento) continue;

            // The trend sentence, which may be empty, is appended to the fact text. It measures
            // from the oldest reading of this drive letter to the snapshot used here.
            string andamento = AndamentoVolume(diario, v.Lettera, ultimo.Date);

            // Each low volume gets its own observation. For example, 8% free gives "attenzione"
            // and 12% gives "osserva".
            res.Add(new OsservazioneProfonda
            {
                Area = "spazio",
                Severita = pct < SpazioAttenzionePercento ? "attenzione" : "osserva",
                Titolo = Loc.T("Poco spazio sul disco {0}", "Low space on drive {0}", v.Lettera),
                Fatto = Loc.T("{0} liberi su {1} ({2}% libero).", "{0} free out of {1} ({2}% free).", TestiVitali.Gb(v.FreeGb), TestiVitali.Gb(v.TotalGb), pct) + andamento,
                Azione = Loc.T("Sotto il 10% libero Windows fatica: aggiornamenti, file temporanei e ibernazione hanno bisogno di spazio.", "Below 10% free Windows struggles: updates, temporary files and hibernation all need room.")
            });
        }

        return res;
    }

    private static string AndamentoVolume(List<DiarioPoint> diario, string lettera, string dataUltima)
    {
        // The drive letter is matched case-insensitively in every snapshot. Snapshots without that
        // volume, or with a negative FreeGb, are left out.
        var punti = diario
            .Select(p => new { Data = p.Date, V = (p.Volumi ?? new List<VolumeSpazio>()).FirstOrDefault(x => x != null && string.Equals(x.Lettera, lettera, StringComparison.OrdinalIgnoreCase)) })
            .Where(x => x.V != null && x.V.FreeGb >= 0)
            .ToList();

        // A trend needs at least two readings.
        if (punti.Count < 2) return "";

        // Only the oldest and newest readings are compared, and intermediate ones are ignored. For
        // example, 40 GB then 25.3 GB gives 14.7 GB lost.
        double persi = Math.Round(punti[0].V.FreeGb - punti[punti.Count - 1].V.FreeGb, 1);
        // Space that grew or stayed the same produces no sentence.
        if (persi <= 0) return "";

        int giorni = Giorni(punti[0].Data, dataUltima);
        // Giorni returns 0 for unparsable or same-day dates, so no sentence is produced in those
        // cases.
        if (giorni <= 0) return "";

        return " " + Loc.T("Erano {0} liberi {1} giorni fa: ne sono stati persi {2}.", "There were {0} free {1} days ago: you have lost {2}.", TestiVitali.Gb(punti[0].V.FreeGb), giorni, TestiVitali.Gb(persi));
    }

    private static OsservazioneProfonda RegolaAggiornamenti(DiarioPoint ultimo)
    {
        // A negative count is treated as unknown. Zero updates gives nothing to report.
        if (ultimo == null || ultimo.PendingUpdates < 0) return null;
        if (ultimo.PendingUpdates == 0) return null;

        return new OsservazioneProfonda
        {
            Area = "aggiornamenti",
            Severita = "osserva",
            Titolo = Loc.T("Aggiornamenti di Windows da installare", "Windows updates to install"),
            Fatto = Loc.N(ultimo.PendingUpdates,
                "Windows ha 1 aggiornamento da installare.",
                "Windows ha {0} aggiornamenti da installare.",
                "Windows has 1 update waiting to be installed.",
                "Windows has {0} updates waiting to be installed."),
            Azione = Loc.T("Da installare appena possibile: le correzioni di sicurezza arrivano da lì.", "Install them when you can: security fixes arrive through them.")
        };
    }

    private static OsservazioneProfonda RegolaRipristino(DiarioPoint ultimo, DateTime oggi)
    {
        // A negative count is treated as unknown. Zero restore points is reported below as
        // "osserva".
        if (ultimo == null || ultimo.RestorePoints < 0) return null;

        if (ultimo.RestorePoints == 0)
        {
            return new OsservazioneProfonda
            {
                Area = "ripristino",
                Severita = "osserva",
                Titolo = Loc.T("Nessun punto di ripristino", "No restore points"),
                Fatto = Loc.T("Su questo computer non c'è nessun punto di ripristino salvato.", "There's no saved restore point on this computer."),
                Azione = Loc.T("Un punto di ripristino è il modo più rapido di tornare indietro se un programma o un driver causa problemi.", "A restore point is the quickest way back if a program or driver causes trouble.")
            };
        }

        // The age stays -1 when RestorePointLast does not parse. DateTime.TryParse reads the date
        // in the current culture.
        int giorni = -1;
        if (DateTime.TryParse(ultimo.RestorePointLast, out var quando))
            giorni = Math.Max(0, (int)(oggi.Date - quando.Date).TotalDays);

        // An unknown age (-1) never reaches the threshold, so it falls to "ok". For example, 120
        // days is old, and 89 days is not.
        if (giorni >= RipristinoVecchioGiorni)
        {
            return new OsservazioneProfonda
            {
                Area = "ripristino",
                Severita = "osserva",
                Titolo = Loc.T("L'ultimo punto di ripristino è vecchio", "The last restore point is old"),
                Fatto = Loc.T("L'ultimo punto di ripristino risale a {0} giorni fa ({1}).", "The last restore point is {0} days old ({1}).", giorni, ultimo.RestorePointLast),
                Azione = Loc.T("Crearne uno nuovo richiede pochi secondi e riporta a com'è il computer oggi, non a com'era mesi fa.", "Creating a new one takes seconds and brings you back to how the computer is today, not months ago.")
            };
        }

        // When the age is known, 0 days reads "di oggi", 1 reads "di ieri", and anything else
        // reads "di N giorni fa".
        return new OsservazioneProfonda
        {
            Area = "ripristino",
            Severita = "ok",
            Titolo = Loc.T("Punti di ripristino presenti", "Restore points available"),
            Fatto = giorni < 0
                ? Loc.N(ultimo.RestorePoints, "1 punto di ripristino salvato.", "{0} punti di ripristino salvati.", "1 saved restore point.", "{0} saved restore points.")
                : Loc.N(ultimo.RestorePoints,
                    "1 punto di ripristino, {1}.",
                    "{0} punti di ripristino, l'ultimo {1}.",
                    "1 restore point, {1}.",
                    "{0} restore points, the most recent {1}.",
                    giorni == 0 ? Loc.T("di oggi", "from today") : giorni == 1 ? Loc.T("di ieri", "from yesterday") : Loc.T("di {0} giorni fa", "{0} days old", giorni))
        };
    }

    private static OsservazioneProfonda RegolaServiziNuovi(DiarioPoint ultimo)
    {
        // All new service names are listed in the text, joined by commas.
        if (ultimo == null || ultimo.NewServices == null || ultimo.NewServices.Count == 0) return null;

        return new OsservazioneProfonda
        {
            Area = "servizi",
            Severita = "osserva",
            Titolo = Loc.T("Sono comparsi servizi nuovi", "New services have appeared"),
            Fatto = Loc.N(ultimo.NewServices.Count,
                "Dall'ultima fotografia è comparso 1 servizio di Windows: {1}.",
                "Dall'ultima fotografia sono comparsi {0} servizi di Windows: {1}.",
                "Since the last snapshot 1 Windows service has appeared: {1}.",
                "Since the last snapshot {0} Windows services have appeared: {1}.",
                string.Join(", ", ultimo.NewServices)),
            Azione = Loc.T("Non è di per sé un problema (un driver o un programma appena installato ne aggiunge), ma se non riconosci il nome, controlla cos'è.", "This isn't a problem by itself (a newly installed driver or program adds them), but if you don't recognize a name, check what it is.")
        };
    }

    private static OsservazioneProfonda RegolaRamLibera(List<DiarioPoint> diario)
    {
        // Only points with a known free value and a positive total are used.
        var conRam = diario.Where(p => p.RamFreeGb >= 0 && p.RamTotalGb > 0).ToList();
        if (conRam.Count == 0) return null;

        // The single lowest reading across the whole diary is used. The sort is stable, so ties
        // keep the earliest date. For example, readings 3.2, 0.7 and 1.5 pick 0.7, which is under
        // 1 GB.
        var peggiore = conRam.OrderBy(p => p.RamFreeGb).First();
        if (peggiore.RamFreeGb >= RamLiberaBassaGb) return null;

        return new OsservazioneProfonda
        {
            Area = "ram",
            Severita = "osserva",
            Titolo = Loc.T("Memoria quasi esaurita", "Memory nearly exhausted"),
            Fatto = Loc.T("La lettura più bassa fra quelle registrate (una al giorno) è di {0} liberi su {1}, il {2}.", "The lowest of the recorded readings (one per day) is {0} free out of {1}, on {2}.", TestiVitali.Gb(peggiore.RamFreeGb), TestiVitali.Gb(peggiore.RamTotalGb), peggiore.Date),
            Azione = Loc.T("Con così poca memoria libera Windows inizia a usare il disco al posto della RAM e tutto rallenta.", "With so little free memory Windows starts using the disk instead of RAM and everything slows down.")
        };
    }

    private static void Aggiungi(ProfonditaReport r, OsservazioneProfonda o)
    {
        // A null means the rule had nothing to say.
        if (o != null) r.Osservazioni.Add(o);
    }

    /// <summary>
    /// Returns whole days from da to a, clamped at 0. It returns 0 if either string fails to parse,
    /// and callers treat 0 as no usable span.
    /// </summary>
    private static int Giorni(string da, string a)
    {
        if (DateTime.TryParse(da, out var d1) && DateTime.TryParse(a, out var d2))
            return Math.Max(0, (int)(d2.Date - d1.Date).TotalDays);
        return 0;
    }
}
