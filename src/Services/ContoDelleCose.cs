using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using BraleTra.Helpers;
using BraleTra.Views;

namespace BraleTra.Services;

/// <summary>Il conto delle cose da guardare sul computer, le voci che le raccolgono e quello che il badge della barra scrive sopra.</summary>
public static class ContoDelleCose
{
    // Nomi delle voci della barra laterale.
    public const string Stato = "DashboardPage";
    public const string Riparazioni = "RiparazioniHubPage";
    public const string AvvioProcessi = "AvvioEProcessiPage";   // memoria e avvio
    public const string Energia = "TuningPage";                 // temperatura
    public const string Spazio = "SpazioPage";
    public const string Hardware = "HardwareEDischiPage";       // disco
    public const string SaluteNelTempo = "SaluteNelTempoPage";
    public const string Backup = "BackupERipristinoPage";       // copie e punti di ripristino
    public const string Aggiornamenti = "UpdatesPage";

    /// <summary>Chiave di un'area, la stessa per il punteggio e per le schede del meccanico.</summary>
    public static string ChiaveDellArea(string area) => "area:" + area;

    /// <summary>Chiave di una scheda del meccanico, per non mostrare due righe se porta la stessa cosa del punteggio.</summary>
    public static string ChiaveDellaScheda(SchedaDiagnosi s)
    {
        // A card with no area is keyed by the name of its action page, else its title, under
        // "meccanico:". A card with an area shares the "area:" key with the score, so the two
        // deduplicate against each other.
        if (string.IsNullOrEmpty(s?.Area))
            return "meccanico:" + (s?.AzionePage?.Name ?? s?.Titolo ?? "");
        return ChiaveDellArea(s.Area);
    }

    /// <summary>La variante del raccontino del backup per il rapporto: "" quando non c'è niente da dire.</summary>
    public static string VarianteDelBackup(StatoDelBackup s, DateTime adesso)
    {
        if (s == null)
            return "";                                  // dato non ancora letto
        // When data is protected by another program, only a failing BraleTra backup is worth a
        // variant. Every other check below is skipped.
        if (s.ProtettoAltrove)
            return s.BraleTraInDifetto(adesso) ? "altrove-braletra-fermo" : "";
        if (s.MaiFatto)
        {
            // The order of checks matches PezzoDelBackup and BreveDelBackup, so the variant,
            // sentence and heading describe the same case.
            if (s.MaiRiuscitoDaConfigurato(adesso))
                return "mai-riuscito";
            return s.SoloImmagine ? "solo-immagine" : "mai";
        }
        // "fail" is compared by exact ordinal string equality. Any other outcome, including null,
        // falls through to the image and same-disk checks.
        if (s.Esito == "fail")
            return "fallito";
        if (s.ImmagineNonRiuscita)
            return "immagine";
        if (s.CopiaSulloStessoDisco)
            return "stesso-disco";
        if (!s.Vecchio(adesso))
            return "";
        return "vecchio";
    }

    /// <summary>La voce della barra sotto cui sta l'area, o nessuna se l'area non ne ha una.</summary>
    public static string VoceDellArea(string area) => area switch
    {
        "spazio" or "pulizia" => Spazio,
        "disco" => Hardware,
        "memoria" or "avvio" => AvvioProcessi,
        "temperatura" => Energia,
        "errori" => Riparazioni,
        "copie" => VoceDellaPagina(typeof(BackupPage)),
        "sicurezza" or "manutenzione" => VoceDellaPagina(typeof(DiagnosticPage)),
        _ => null,
    };

    /// <summary>Dove porta un'apertura: la fonte della cosa indica di già dov'è, e prima di tutto viene lei; altrimenti l'area.</summary>
    public static System.Type PaginaDellaCosa(CosaDaGuardare c)
    {
        if (c == null) return null;
        // An explicit source wins over the area: backup, restore points, updates and declared
        // problems open fixed pages. Antivirus opens no page at all.
        switch (c.Fonte)
        {
            // La fonte indica già la pagina, e prima di tutto vengono loro.
            case "backup": return typeof(BackupPage);
            case "punti": return typeof(RestorePointPage);
            case "aggiornamenti": return typeof(UpdatesPage);
            case "guai": return typeof(RiparazioniPage);
            case "protezione": return null;
        }
        // Altrimenti l'area della cosa, o quella scritta nella fonte dopo i due punti.
        var area = ModelloDelVoto.AreaDellaCosa(c);
        // When the area cannot be read from the item, it is taken from the source after the first
        // colon. For example "meccanico:disco" gives "disco".
        if (area == null && (c.Fonte ?? "").IndexOf(':') is int i && i >= 0) area = c.Fonte[(i + 1)..];
        if (!string.IsNullOrEmpty(area))
            return DaFare.DellArea(area).Item3;
        return null;
    }

    /// <summary>Il nome sulla barra della stanza a cui somiglia una pagina; il nome della pagina stessa se nessuna stanza ci somiglia.</summary>
    public static string VoceDellaPagina(System.Type pagina)
    {
        if (pagina == null) return null;
        return (MappaDelleSchede.Dove(pagina).Item1 ?? pagina).Name;
    }

    /// <summary>Il nome corto di una cosa: la frase di un guaio dichiarato, il nome dell'area per il punteggio e il meccanico, altrimenti il nome della voce dove porta.</summary>
    public static string NomeBreve(CosaDaGuardare c)
    {
        if (c == null) return "";
        var fonte = c.Fonte ?? "";
        var pos = fonte.IndexOf(':');
        // The source splits at the first colon into a type and an area. For example
        // "punteggio:spazio" gives type "punteggio" and area "spazio". A source with no colon has
        // an empty area.
        var tipo = pos >= 0 ? fonte[..pos] : fonte;
        var usa = pos >= 0 ? fonte[(pos + 1)..] : "";
        switch (tipo)
        {
            case "guai":
                // La dichiarazione ha la frase da sé.
                if (!string.IsNullOrWhiteSpace(c.Frase)) return c.Frase.Trim();
                break;
            case "aggiornamenti":
                return "Windows Update";
            case "backup":
                return Loc.T("Backup", "Backup");
            case "punti":
                return Loc.T("Punti di ripristino", "Restore points");
            case "protezione":
                return Loc.T("Antivirus", "Antivirus");
            case "punteggio":
            case "meccanico":
                // Only areas listed in AreeSalute.Tutte get an area name. Any other area falls
                // back to the sidebar entry name.
                if (Array.IndexOf(AreeSalute.Tutte, usa) >= 0)
                    return AreeSalute.Nome(usa);
                break;
        }
        return NomeDellaVoce(c.Voce);
    }

    /// <summary>Il nome scritto in barra per una voce.</summary>
    public static string NomeDellaVoce(string voce) => voce switch
    {
        Stato => Loc.T("Stato del computer", "Computer status"),
        Riparazioni => Loc.T("Riparazioni", "Repairs"),
        AvvioProcessi => Loc.T("Avvio e processi", "Startup and processes"),
        Energia => Loc.T("Energia", "Power"),
        Spazio => Loc.T("Spazio su disco", "Disk space"),
        Hardware => Loc.T("Hardware e dischi", "Hardware and disks"),
        SaluteNelTempo => Loc.T("Salute nel tempo", "Health over time"),
        Backup => Loc.T("Backup e ripristino", "Backup and restore"),
        Aggiornamenti => Loc.T("Aggiornamenti", "Updates"),
        _ => voce ?? ""
    };

    /// <summary>
    /// Il pezzo del backup: se c'è qualcosa da guardare, se è fallito e la frase;
    /// la frase è vuota, mai null, se non c'è niente da dire.
    /// </summary>
    public static (bool Presente, bool InDifetto, string Frase) PezzoDelBackup(StatoDelBackup s, DateTime adesso)
    {
        if (s == null)
            return (false, false, "");
        if (s.ProtettoAltrove)
        {
            // Protected elsewhere with BraleTra working means nothing to say, even when the copies
            // are old.
            if (!s.BraleTraInDifetto(adesso)) return (false, false, "");
            return (true, false, Loc.T("il backup di BraleTra non riesce (i dati risultano protetti da {0})",
                "the BraleTra backup is not succeeding (data shows as protected by {0})", s.ProtettoDa));
        }
        // This check comes before the general never-done case: with no configuration date but a
        // stated reason, the sentence names the indicated program instead.
        if (s.MaiFatto && !s.ConfiguratoDa.HasValue && !string.IsNullOrWhiteSpace(s.MotivoIndicato))
            return (true, false, Loc.T("il programma di backup indicato ({0}) non risulta attivo",
                "the backup program set ({0}) does not show as active", s.ProgrammaIndicatoFermo));
        if (s.MaiFatto)
            return (true, false, s.MaiRiuscitoDaConfigurato(adesso) ? FraseMaiRiuscito(s, adesso)
                : s.SoloImmagine && !s.ConfiguratoDa.HasValue ? s.FraseSoloImmagine()
                : s.ConfiguratoDa.HasValue ? Loc.T("il backup è impostato ma non ha ancora fatto una copia", "the backup is set up but has not made a copy yet")
                : Loc.T("backup mai fatto", "backup never done"));
        if (s.Esito == "fail")
            return (false, true, Loc.T("l'ultimo backup non è riuscito ({0})", "the last backup failed ({0})", s.Quando!.Value.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate)));
        if (s.ImmagineNonRiuscita)
            return (true, false, Loc.T("l'ultima immagine di sistema non è riuscita", "the last system image failed"));
        if (s.CopiaSulloStessoDisco)
            return (true, false, Loc.T("la copia è sullo stesso disco dei file", "the copy is on the same drive as the files"));
        // This runs only after MaiFatto was ruled out, for a backup that has copies yet still
        // reads as never succeeded since it was set up.
        if (s.MaiRiuscitoDaConfigurato(adesso))
            return (true, false, FraseMaiRiuscito(s, adesso));
        var giorni = s.GiorniDallUltimoRiuscito(adesso);
        if (s.Vecchio(adesso))
        {
            if (s.AutomaticoAcceso && s.AutomaticoMaiPartito)
                return (true, false, Loc.T("il backup automatico è acceso ma non è mai partito", "the automatic backup is on but has never started"));
            // The 5-minute margin keeps a run that started just before the last good copy from
            // counting as a failed start. For example, a start at 10:03 with a success at 10:00 is
            // within the margin, so it is not reported.
            if (s.AutomaticoAcceso && s.AutomaticoUltimaPartenza.HasValue && s.UltimoRiuscito.HasValue &&
                s.AutomaticoUltimaPartenza.Value > s.UltimoRiuscito.Value.AddMinutes(5))
                return (true, false, Loc.T("il backup automatico è partito il {0} ma non è riuscito: l'ultima copia è di {1} giorni fa",
                    "the automatic backup started on {0} but did not succeed: the last copy is {1} days old",
                    s.AutomaticoUltimaPartenza.Value.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate), giorni));
            if (s.AutomaticoAcceso)
                return (true, false, Loc.T("il backup automatico non fa una copia da {0} giorni", "the automatic backup has not made a copy for {0} days", giorni));
            return (true, false, Loc.T("l'ultimo backup è di {0} giorni fa", "the last backup was {0} days ago", giorni));
        }
        return (false, false, "");
    }

    /// <summary>La frase di un backup mai riuscito, con da quanti giorni è impostato se si sa.</summary>
    public static string FraseMaiRiuscito(StatoDelBackup s, DateTime adesso)
    {
        // Days since setup are counted by calendar date and clamped at 0, so a setup date in the
        // future reads as 0. For example, set up on the 3rd and checked on the 10th gives 7.
        var giorni = s.ConfiguratoDa.HasValue ? Math.Max(0, (int)(adesso.Date - s.ConfiguratoDa.Value.Date).TotalDays) : 0;
        if (s.AutomaticoAcceso && s.AutomaticoMaiPartito)
            return Loc.T("il backup automatico è acceso da {0} giorni ma non è mai partito", "the automatic backup has been on for {0} days but has never started", giorni);
        if (s.AutomaticoAcceso && s.AutomaticoUltimaPartenza.HasValue)
            return Loc.T("il backup automatico è partito il {0} ma non ha mai fatto una copia",
                "the automatic backup started on {0} but has never made a copy",
                s.AutomaticoUltimaPartenza.Value.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate));
        if (s.AutomaticoAcceso)
            return Loc.T("il backup automatico è acceso da {0} giorni ma non ha mai fatto una copia", "the automatic backup has been on for {0} days but has never made a copy", giorni);
        return Loc.T("il backup è impostato da {0} giorni ma non ha mai fatto una copia", "the backup has been set up for {0} days but has never made a copy", giorni);
    }

    /// <summary>L'intestazione breve del pezzo del backup, null se non c'è niente da dire.</summary>
    public static string BreveDelBackup(StatoDelBackup s, DateTime adesso)
    {
        if (s == null)
            return null;
        if (s.ProtettoAltrove)
            return s.BraleTraInDifetto(adesso) ? Loc.T("Backup di BraleTra fermo", "BraleTra backup not running") : null;
        // Unlike PezzoDelBackup, this check comes before MaiFatto. A never-succeeded backup gets
        // this heading even when no copy was ever made.
        if (s.MaiRiuscitoDaConfigurato(adesso))
            return Loc.T("Backup mai riuscito", "Backup never succeeded");
        if (s.MaiFatto && s.ConfiguratoDa.HasValue)
            return Loc.T("Backup senza copie", "Backup with no copies");
        if (s.MaiFatto && !string.IsNullOrWhiteSpace(s.MotivoIndicato))
            return Loc.T("Programma di backup fermo", "Backup program not running");
        // SoloImmagine is checked even when MaiFatto is false, so an image-only setup gets this
        // heading ahead of failure, age and same-disk headings.
        if (s.SoloImmagine)
            return Loc.T("Nessun backup dei file", "No file backup");
        if (s.MaiFatto)
            return Loc.T("Backup mai fatto", "Backup never done");
        if (s.Esito == "fail")
            return Loc.T("Backup non riuscito", "Backup failed");
        if (s.ImmagineNonRiuscita)
            return Loc.T("Immagine di sistema non riuscita", "System image failed");
        if (s.CopiaSulloStessoDisco)
            return Loc.T("Copia sullo stesso disco", "Copy on the same drive");
        var giorni = s.GiorniDallUltimoRiuscito(adesso);
        // Fresh backups return null even though the day count was already computed.
        if (!s.Vecchio(adesso))
            return null;
        if (s.AutomaticoAcceso && s.AutomaticoMaiPartito)
            return Loc.T("Backup automatico mai partito", "Automatic backup never started");
        return Loc.T("Backup di {0} giorni fa", "Backup {0} days ago", giorni);
    }

    // La cima del conto: le cose da guardare, senza la loro fonte.
    public static List<CosaDaGuardare> Componi(
        IEnumerable<HealthTip> avvisi, IEnumerable<SchedaDiagnosi> schede, Pannello pannello,
        IEnumerable<(string frase, bool grave)> guai) => ComponiConOrigine(avvisi, schede, pannello, guai).Select(v => v.cosa).ToList();

    /// <summary>La cima del conto, con la fonte di ciascuna cosa.</summary>
    public static List<(CosaDaGuardare cosa, object fonte)> ComponiConOrigine(
        IEnumerable<HealthTip> avvisi, IEnumerable<SchedaDiagnosi> schede, Pannello pannello,
        IEnumerable<(string frase, bool grave)> guai)
        => ComponiConLeChiavi(avvisi, schede, pannello, (guai ?? []).Select(g => (g.frase, g.grave, (string)null)));

    /// <summary>Le schede dell'area memoria sono solo informazione e restano fuori dal conto.</summary>
    public static bool SoloInformazione(string area) => area == "memoria";

    /// <summary>Gli avvisi del punteggio che finiscono sul conto delle cose: quelli che avvertono e quelli curati dopo un'azione.</summary>
    public static IEnumerable<HealthTip> AvvisiDelConto(IEnumerable<HealthTip> avvisi)
        => (avvisi ?? []).Where(t => t != null && (t.IsAlert || t.DopoUnAzione)).ToList();

    public static List<(CosaDaGuardare cosa, object fonte)> ComponiConLeChiavi(
        IEnumerable<HealthTip> avvisi, IEnumerable<SchedaDiagnosi> schede, Pannello pannello,
        IEnumerable<(string frase, bool grave, string chiave)> guai)
    {
        // Rows are built in a fixed order: score warnings, then mechanic cards, then panel pieces,
        // then declared problems. The final pass keeps the first row for each key, so this order
        // decides which duplicate survives.
        var parziale = new List<(CosaDaGuardare cosa, object fonte)>();
        var aree = new HashSet<string>();
        // Maps an area to the index of its row in parziale. A later row for the same area can then
        // replace it in place, keeping its position in the list.
        var posta = new Dictionary<string, int>();
        foreach (var t in avvisi ?? [])
        {
            if (t == null)
                continue;
            // Contano gli avvisi che avvertono e quelli curati dopo un'azione; per questi la gravità è quella di prima dell'azione.
            if (!t.IsAlert && !t.DopoUnAzione)
                continue;
            // When the panel already brings a backup row, the score warning for the "copie" area
            // is dropped. Otherwise the backup would show twice under different keys ("area:copie"
            // and a null panel key).
            if (t.Area == "copie" && pannello != null && (pannello.BackupDaGuardare || pannello.BackupFallito)) continue;
            // A warning cured after an action keeps the severity it had before the action, so a
            // fixed critical item still counts as needing a fix. Warnings with no area go under
            // Stato and get a null key.
            var cosa = new CosaDaGuardare(VoceDellArea(t.Area) ?? Stato, (t.DopoUnAzione ? t.GravitaPrima : t.Severity) == "critical", t.Text,
                "punteggio:" + t.Area, null, string.IsNullOrEmpty(t.Area) ? null : ChiaveDellArea(t.Area), null);
            // Una riga sola per area: se l'area torna, resta quella da sistemare.
            if (!string.IsNullOrEmpty(t.Area) && !aree.Add(t.Area))
            {
                // A repeated area replaces the earlier row only when the new one needs fixing and
                // the old one does not. Two rows that both need fixing, or neither, keep the
                // first.
                if (posta.TryGetValue(t.Area, out int p) && cosa.DaSistemare && !parziale[p].cosa.DaSistemare)
                    parziale[p] = (cosa, t);
                continue;
            }
            if (!string.IsNullOrEmpty(t.Area))
                posta[t.Area] = parziale.Count;
            parziale.Add((cosa, t));
        }
        foreach (var s in schede ?? [])
        {
            // Good news, "ok" severity, memory cards (information only) and cards with no action
            // are skipped, so the home page never links to a place with nothing to do.
            if (s == null || s.EBuonaNotizia || s.Severita == "ok" || SoloInformazione(s.Area) || s.SenzaAzione)
                continue;                                    // la home non porta dove non c'è niente da fare
            // La voce viene dall'area, o dalla pagina dell'azione, o resta Stato.
            var voce = VoceDellArea(s.Area) ?? VoceDellaPagina(s.AzionePage) ?? Stato;
            // For cards, only severity "attenzione" counts as needing a fix. Any other non-"ok"
            // value still enters the list, but as something to look at.
            var cosa = new CosaDaGuardare(voce, s.Severita == "attenzione", s.Titolo, "meccanico:" + s.Area, null, ChiaveDellaScheda(s), null);
            // Il punteggio l'area se l'è già presa: la scheda prende il suo posto solo se è da sistemare e l'altra no.
            if (!string.IsNullOrEmpty(s.Area) && aree.Contains(s.Area))
            {
                if (posta.TryGetValue(s.Area, out int p) && cosa.DaSistemare && !parziale[p].cosa.DaSistemare)
                    parziale[p] = (cosa, s);
                continue;
            }
            if (!string.IsNullOrEmpty(s.Area))
                posta[s.Area] = parziale.Count;
            parziale.Add((cosa, s));
            // The area is registered only after the card is added, so two cards for one area
            // follow the same replacement rule as card versus score.
            if (!string.IsNullOrEmpty(s.Area))
                aree.Add(s.Area);
        }
        // A null panel becomes an empty one, so all panel flags read false and only score, cards
        // and problems remain.
        pannello ??= new Pannello();
        if (pannello.AggiornamentiInAttesa)
            parziale.Add((new CosaDaGuardare(Aggiornamenti, false, pannello.FraseAggiornamenti, "aggiornamenti", pannello.BreveAggiornamenti, null, null), "aggiornamenti"));
        if (pannello.BackupDaGuardare || pannello.BackupFallito)
            parziale.Add((new CosaDaGuardare(Backup, pannello.BackupFallito, pannello.FraseBackup, "backup", pannello.BreveBackup, null, pannello.VarianteBackup), "backup"));
        if (pannello.PuntiDiRipristinoAZero)
            parziale.Add((new CosaDaGuardare(Backup, false, string.IsNullOrEmpty(pannello.FrasePunti) ? Loc.T("nessun punto di ripristino", "no restore point") : pannello.FrasePunti, "punti", null, null, null), "punti"));
        if (pannello.ProtezioneSpenta)
            parziale.Add((new CosaDaGuardare(Stato, true, Loc.T("l'antivirus è spento", "antivirus is off"), "protezione", null, null, null), "protezione"));
        // Declared problems are keyed "guai:" plus their key, or their sentence when the key is
        // null. Two problems with the same sentence and no key therefore collapse into one row.
        foreach (var (frase, grave, chiave) in guai ?? [])
            parziale.Add((new CosaDaGuardare(Riparazioni, grave, frase, "guai", null, "guai:" + (chiave ?? frase), null), frase));
        // Le cose con la stessa chiave escono una volta sola: la prima, con la sua fonte.
        var chiavi = new HashSet<string>();
        var senzaDoppioni = new List<(CosaDaGuardare, object)>();
        // Panel rows for updates, backup, restore points and antivirus carry no Id: their key is
        // their source (CosaDaGuardare.Chiave), so each of them keeps its place.
        foreach (var voce in parziale)
            if (chiavi.Add(voce.cosa.Chiave))
                senzaDoppioni.Add(voce);
        return senzaDoppioni;
    }

    /// <summary>
    /// Il badge di una voce della barra: niente quando la voce è a posto, un numero quando qualcosa la riguarda.
    /// Per «Stato» il numero è quello di tutte le cose.
    /// </summary>
    public static BadgeDiVoce Badge(string voce, IReadOnlyList<CosaDaGuardare> cose, bool statoRosso = false, string novita = null)
    {
        var nome = NomeDellaVoce(voce);
        // La novità si aggiunge in coda alla scritta.
        var novitaAperta = string.IsNullOrEmpty(novita) ? "" : "; " + Loc.T("novità", "what's new") + ": " + novita;
        // A null list means the count is not known yet. Only news is shown, with count 0.
        if (cose == null)
            return string.IsNullOrEmpty(novita) ? BadgeDiVoce.Nessuno : new BadgeDiVoce("novita", 0, nome + ", " + Loc.T("novità", "what's new") + ": " + novita);
        // Per Stato il conto è quello di tutte le cose; le altre voci contano solo quello che cade dentro di loro.
        if (voce == Stato)
        {
            int nStato = cose.Count;
            // Stato counts every item. It stays silent only when there are none and statoRosso is
            // off. With statoRosso on and zero items, the badge still reads "problem".
            if (nStato == 0 && !statoRosso)
                return BadgeDiVoce.Nessuno;
            // Items filed under Stato are listed by their sentence, while other entries are
            // summarised. For example two items in Spazio give "2 in Disk space".
            var cosaStato = string.Join(", ", cose.GroupBy(c => c.Voce).Select(g => g.Key == Stato ? string.Join(", ", g.Select(c => c.Frase)) : Loc.T("{0} in {1}", "{0} in {1}", g.Count(), NomeDellaVoce(g.Key))));
            if (statoRosso)
                return new BadgeDiVoce("problema", nStato, nome + ", " + Loc.T("problema", "problem") + (nStato > 0 ? ", " + ContoACose(nStato) + ": " + cosaStato : ""));
            return new BadgeDiVoce("numero", nStato, nome + ", " + ContoACose(nStato) + ": " + cosaStato);
        }
        var qui = cose.Where(c => c.Voce == voce).ToList();
        bool problemaQui = qui.Any(c => c.DaSistemare);
        string cosaQui = ElencoDiFrasi.Unisci(qui.Select(c => c.Frase).Where(f => !string.IsNullOrWhiteSpace(f)));
        if (problemaQui)   // da sistemare: la scritta dice quel che chiede una mano.
        {
            string daSist = ElencoDiFrasi.Unisci(qui.Where(c => c.DaSistemare).Select(c => c.Frase));
            // When every item needing a fix has a blank sentence, the joined text is empty and the
            // badge falls back to all of the entry's sentences.
            return new BadgeDiVoce("problema", qui.Count, nome + ", " + Loc.T("problema", "problem") + ": " + (daSist.Length > 0 ? daSist : cosaQui) + novitaAperta);
        }
        if (qui.Count > 0)   // niente da sistemare: il numero delle cose della voce.
            return new BadgeDiVoce("numero", qui.Count, nome + ", " + ContoACose(qui.Count) + ": " + cosaQui + novitaAperta);
        // A posto del tutto: il badge tace, ma la novità non si butta via.
        if (!string.IsNullOrEmpty(novita))
            return new BadgeDiVoce("novita", 0, nome + ", " + Loc.T("novità", "what's new") + ": " + novita);
        return BadgeDiVoce.Nessuno;
    }

    /// <summary>Il pallino della cima del conto: «ok», «da-guardare», «da-sistemare», o «sconosciuto» quando il conto non c'è.</summary>
    public static string LivelloDelConto(IReadOnlyList<CosaDaGuardare> cose)
    {
        if (cose == null) return "sconosciuto";
        if (cose.Count == 0) return "ok";
        return cose.Any(c => c.DaSistemare) ? "da-sistemare" : "da-guardare";
    }

    /// <summary>
    /// Quante cose ci sono in una voce della barra: il numero, quante chiedono una mano, i guai dichiarati, le messe da parte e le già curate.
    /// Null se il conto non c'è ancora.
    /// </summary>
    public static ContoDellaVoce ContaLaVoce(string voce, IReadOnlyList<CosaDaGuardare> cose,
        IReadOnlyList<CosaDaGuardare> nascoste = null, IReadOnlyList<CosaDaGuardare> informazioni = null)
    {
        if (cose == null) return null;
        // Entries are matched by ordinal comparison, and null items are ignored in all three
        // lists.
        var cosePerVoce = cose.Where(c => c != null && string.Equals(c.Voce, voce, StringComparison.Ordinal)).ToList();
        return new ContoDellaVoce(
            cosePerVoce.Count,
            cosePerVoce.Count(c => c.DaSistemare),
            cosePerVoce.Count(c => string.Equals(c.Fonte, "guai", StringComparison.Ordinal)),
            (nascoste ?? Array.Empty<CosaDaGuardare>()).Count(c => c != null && string.Equals(c.Voce, voce, StringComparison.Ordinal)),
            (informazioni ?? Array.Empty<CosaDaGuardare>()).Count(c => c != null && string.Equals(c.Voce, voce, StringComparison.Ordinal)));
    }

    /// <summary>Il titolo del conto: quante cose o aree ci sono e quante sono da sistemare.</summary>
    public static string TitoloDelConto(int numero, int daSistemare, bool tutteAree)
    {
        if (daSistemare <= 0)
            return tutteAree ? ParoleDegliStati.AreeDaControllare(numero) : ParoleDegliStati.CoseDaControllare(numero);
        // When daSistemare is at least numero, the title uses only numero. For example 3 items
        // with 5 to fix reads "3 items need fixing".
        if (daSistemare >= numero)
            return tutteAree
                ? Loc.N(numero, "1 area da sistemare", "{0} aree da sistemare", "1 area needs fixing", "{0} areas need fixing")
                : Loc.N(numero, "1 cosa da sistemare", "{0} cose da sistemare", "1 item needs fixing", "{0} items need fixing");
        return tutteAree
            ? Loc.T("{0} aree, {1} da sistemare", "{0} areas, {1} need fixing", numero, daSistemare)
            : Loc.T("{0} cose, {1} da sistemare", "{0} items, {1} need fixing", numero, daSistemare);
    }

    /// <summary>La frase di quel che resta: il titolo del conto e le riparazioni da avviare a mano.</summary>
    public static string FraseDelResto(ContoDellaVoce conto, int riparazioniAMano)
    {
        var parti = new List<string>();
        if (conto != null && conto.Numero > 0)
            parti.Add(Loc.N(conto.Numero, "Resta: {1}.", "Restano: {1}.", "Still open: {1}.", "Still open: {1}.",
                TitoloDelConto(conto.Numero, conto.DaSistemare, tutteAree: conto.Altre == 0)));
        if (riparazioniAMano > 0)
            parti.Add(Loc.N(riparazioniAMano, "1 riparazione da avviare a mano, qui sotto.", "{0} riparazioni da avviare a mano, qui sotto.",
                "1 repair to start by hand, below.", "{0} repairs to start by hand, below."));
        return string.Join(" ", parti);
    }

    /// <summary>Le fonti del conto per le aree date, dal punteggio e dal meccanico.</summary>
    public static string[] FontiDellArea(params string[] aree) =>
        aree.SelectMany(a => new[] { "punteggio:" + a, "meccanico:" + a }).ToArray();

    /// <summary>Il pallino di una pagina, contando solo le cose delle fonti date: "", "da-guardare" o "da-sistemare".</summary>
    public static string LivelloDelleFonti(IReadOnlyList<CosaDaGuardare> cose, params string[] fonti)
    {
        if (cose == null || fonti == null || fonti.Length == 0) return "";
        // Sources must match exactly: "punteggio:disco" does not match a plain "punteggio" filter.
        var tagliate = cose.Where(c => fonti.Contains(c.Fonte)).ToList();
        if (tagliate.Count == 0) return "";
        return tagliate.Any(c => c.DaSistemare) ? "da-sistemare" : "da-guardare";
    }

    private static string ContoACose(int n) => ParoleDegliStati.CoseDaControllare(n);

    /// <summary>Il conto di una voce della barra.</summary>
    public sealed record ContoDellaVoce(int Numero, int DaSistemare, int Aree, int MesseDaParte, int GiaCurate)
    {
        /// <summary>
        /// Numero minus the declared problems counted in Aree.
        /// </summary>
        public int Altre => Numero - Aree;
    }

    /// <summary>I pezzi che il pannello aggiunge al conto: aggiornamenti, punti di ripristino, backup e protezione.</summary>
    public sealed class Pannello
    {
        public bool AggiornamentiInAttesa;
        public string FraseAggiornamenti = "";
        public string BreveAggiornamenti;
        public bool PuntiDiRipristinoAZero;
        public string FrasePunti = "";
        public bool BackupDaGuardare;
        public bool BackupFallito;
        public string FraseBackup = "";
        public string BreveBackup;
        public string VarianteBackup;   // la variante del raccontino del backup
        public bool ProtezioneSpenta;
    }
}
