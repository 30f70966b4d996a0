using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// «Come sta il computer»: il riepilogo per la famiglia. In cinque righe — un pallino verde/giallo/rosso,
/// una frase che dice SE c'è da preoccuparsi, i cinque punti che contano (spazio, disco, avvio, errori,
/// copia di sicurezza) e al massimo tre consigli in ordine — e una pagina HTML in cui chi li aiuta a
/// distanza li legge senza dover spiegare nulla: niente numeri al posto delle parole, niente tabelle.
///
/// Componi() riceve i dati già misurati (DatiFamiglia) ed è la parte «nuda», senza letture né scritture.
/// </summary>
public sealed class RiepilogoFamigliaService
{
    private readonly ReportService _report;
    private readonly BackupService _backup;
    private readonly RestorePointService _ripristino;

    public const string Verde = "verde", Giallo = "giallo", Rosso = "rosso", Grigio = "grigio";

    public RiepilogoFamigliaService(ReportService report, BackupService backup, RestorePointService ripristino)
    {
        _report = report;
        _backup = backup;
        _ripristino = ripristino;
    }

    /// <summary>Misura tutto una volta e compone il riepilogo. NON riscansiona il PC (è già stato fatto).</summary>
    public RiepilogoFamiglia Misura(SystemSnapshot snapshot)
    {
        ReportService.MisureReport misure = _report.Misura(snapshot);
        DatiFamiglia dati = new()
        {
            Report = misure.Report, Snapshot = snapshot,
            LiberabiliSubito = misure.LiberabiliSubito,
            ProgrammiAllAvvio = misure.AvvioQuanti,
            CoseDaGuardare = SaluteCorrente.Avvisi,
            QualcosaDaSistemare = SaluteCorrente.Avvisi > 0 && SaluteCorrente.DaSistemare,
            SecondiAvvio = misure.SecondiAvvio,
            ErroriSettimana = misure.ErroriSettimana,
            Adesso = DateTime.Now,
            Pc = Environment.MachineName,
        };
        // I consigli sono le stesse AzioneDaFare del report: stesse soglie, stessa formulazione.
        dati.Consigli = _report.AzioniDaFare(misure.Report, misure.TuttoIlTemporaneo, misure.LiberabiliSubito, out int totali);
        // Ignored actions are removed from the list and also from the total. Otherwise
        // AltriConsigli would report extra advice that the user chose to hide. Math.Max keeps the
        // total at zero or above.
        int ignorati = dati.Consigli.RemoveAll(a => a.Ignorata);
        dati.ConsigliTotali = Math.Max(0, totali - ignorati);
        // Copia di sicurezza: il riepilogo di Backup. Se quello non riesce, i consigli restano senza.
        try
        {
            StatoDelBackup? copie = _backup?.Stato();
            dati.UltimoBackup = copie?.UltimoRiuscito;
            dati.StatoBackup = copie;
            dati.ProtettoDa = copie is { ProtettoAltrove: true } ? copie.ProtettoDa : "";
        }
        catch { /* resta «non risulta nessuna copia di BraleTra» */ }
        // Punti di ripristino di Windows — se quella lettura non riesce, si resta come se non si fosse
        // riusciti a leggere.
        try
        {
            if (_ripristino != null)
            {
                RestorePointService.EsitoPunti esito = _ripristino.LeggiPunti();
                dati.PuntiRipristinoLetti = esito.LetturaRiuscita;
                dati.PuntiRipristino = esito.Punti.Count;
                if (esito.Punti.Count > 0) dati.UltimoPuntoRipristino = esito.Punti.Max(p => p.CreationTime);
            }
        }
        catch { dati.PuntiRipristinoLetti = false; }
        return Componi(dati);
    }

    /// <summary>Puro: componi il riepilogo da dati già misurati, senza letture né scritture.</summary>
    public static RiepilogoFamiglia Componi(DatiFamiglia? d)
    {
        // Null input is allowed and gives a summary built from default data. Every reading below
        // also tolerates a null report, snapshot or list.
        d ??= new DatiFamiglia();
        HealthReport r = d.Report ?? new HealthReport();
        RiepilogoFamiglia riepilogo = new()
        {
            Pc = d.Pc ?? "",
            Quando = d.Adesso.ToString(Loc.T("d MMMM yyyy 'alle' HH:mm", "d MMMM yyyy 'at' HH:mm")),
            Voto = r.Score,
            NotaCompletezza = r.NotaCompletezza ?? "",
        };

        // Worked out once and passed to the light, the disk point and the copy advice, so all
        // three judge the same disk state.
        DiskHealth peggioreDisco = PeggioreSalute(d.Snapshot);

        // Il pallone: lo stato peggiore fra il voto (come ANALISI) e il disco. In più «qualcosa da sistemare»
        // lo porta a rosso, e le «cose da controllare» portano un verde a giallo.
        string livelloVoto = GiudizioDelPunteggio.Livello(r.Score);
        // Any level other than "ok" or "da-guardare" becomes red, including unexpected strings.
        // The colour can then only rise: a critical disk forces red, and a warning lifts only
        // green to yellow.
        riepilogo.Semaforo = livelloVoto == "ok" ? Verde : livelloVoto == "da-guardare" ? Giallo : Rosso;
        if (peggioreDisco == DiskHealth.Critical) riepilogo.Semaforo = Rosso;
        else if (peggioreDisco == DiskHealth.Warning && riepilogo.Semaforo == Verde) riepilogo.Semaforo = Giallo;
        // True only when the report's pending items alone turned green into yellow. The title uses
        // it to name a count instead of the generic "something needs fixing".
        bool haAlzatoSoloControReport = false;
        // "Something to fix" forces red whatever the score said. "Things to look at" only lift
        // green to yellow, and the flag records that case so the title names how many things there
        // are.
        if (d.QualcosaDaSistemare && riepilogo.Semaforo != Rosso) riepilogo.Semaforo = Rosso;
        else if (d.CoseDaGuardare > 0 && riepilogo.Semaforo == Verde)
        {
            riepilogo.Semaforo = Giallo;
            haAlzatoSoloControReport = true;
        }
        riepilogo.Titolo = riepilogo.Semaforo == Verde ? Loc.T("Il computer sta bene", "The computer is fine")
            : riepilogo.Semaforo == Giallo
                ? (haAlzatoSoloControReport
                    ? (d.CoseDaGuardare == 1
                        ? Loc.T("Il computer funziona, con {0}", "The computer works, with {0}", ParoleDegliStati.CoseDaControllare(1))
                        : Loc.T("Il computer funziona, con {0}", "The computer works, with {0}", ParoleDegliStati.CoseDaControllare(d.CoseDaGuardare)))
                    : Loc.T("Il computer funziona, ma qualcosa va sistemato", "The computer works, but something needs fixing"))
                : Loc.T("Il computer ha bisogno di qualche intervento", "The computer needs some attention");

        // A critical disk replaces the score sentence entirely, so the first thing read is to save
        // the files.
        riepilogo.Verdetto = peggioreDisco == DiskHealth.Critical
            ? Loc.T("Il disco segnala problemi: prima di tutto conviene mettere al sicuro i file.", "The disk reports problems: first of all, put the files somewhere safe.")
            : FraseDelVoto(r, d.CoseDaGuardare) + (d.CoseDaGuardare > 0
                ? " " + Loc.T("Oltre al punteggio ci sono cose da controllare (backup, aggiornamenti, punti di ripristino e simili): le elenca lo Stato del computer in BraleTra.", "Beyond the score there are things to look at (backup, updates, restore points and the like): BraleTra lists them in Computer status.") : "");

        // I cinque punti, sempre nello stesso ordine.
        riepilogo.Punti.Add(PuntoSpazio(d, r));
        // The order here is the order shown in the HTML and in the text. Both print the list as it
        // is and never sort it.
        riepilogo.Punti.Add(PuntoDisco(d, peggioreDisco));
        riepilogo.Punti.Add(PuntoAvvio(d, r));
        riepilogo.Punti.Add(PuntoErrori(d, r));
        riepilogo.Punti.Add(PuntoBackup(d));

        // I consigli: quelli del report, poi «metti al sicuro i file» quando una copia di sicurezza
        // non risulta recente o il disco ha segnalato problemi — in testa se il disco è critico, o segnala
        // qualcosa senza una copia recente; dopo gli altri se l'unico dubbio è la copia che manca.
        foreach (ReportService.AzioneDaFare a in d.Consigli ?? new List<ReportService.AzioneDaFare>())
            if (a != null)
                riepilogo.Consigli.Add(new ConsiglioFamiglia { Titolo = Semplice(a.Titolo), Perche = AreaGiaRaccontata(a.Area) ? "" : Semplice(a.Perche), Dove = a.Dove ?? "" });
        bool copiaRecente = CopiaRecente(d);
        // Critical disk: the copy advice goes first even with a recent backup. Warning disk: it
        // goes first only without a recent copy. A healthy disk without a recent copy: it goes
        // last. A recent copy and a healthy or unknown disk add nothing.
        if (peggioreDisco == DiskHealth.Critical || (peggioreDisco == DiskHealth.Warning && !copiaRecente))
            riepilogo.Consigli.Insert(0, ConsiglioCopia(peggioreDisco));
        else if (!copiaRecente) riepilogo.Consigli.Add(ConsiglioCopia(peggioreDisco));
        // Priority words come from the final position, so they must be set after the copy advice
        // is inserted. Only the first two get "First"/"Then"; all the rest share "When possible".
        for (int i = 0; i < riepilogo.Consigli.Count; i++)
            riepilogo.Consigli[i].Priorita = i == 0 ? Loc.T("Prima", "First") : i == 1 ? Loc.T("Poi", "Then") : Loc.T("Quando possibile", "When possible");
        // Compares against the count before the copy advice was added, so that extra advice never
        // hides the "other minor things" line. ConsigliTotali already excludes ignored actions
        // (see Misura).
        riepilogo.AltriConsigli = d.ConsigliTotali > (d.Consigli?.Count ?? 0);

        riepilogo.NotaOnesta = Loc.T("Sono le misure fatte da BraleTra su questo computer, non una diagnosi: dicono come stanno le cose che l'app sa misurare, non tutto. Se il disco è segnato “Da controllare” o “Da sistemare” conviene copiare subito i file importanti e sentire un tecnico.", "These are the measurements BraleTra took on this computer, not a diagnosis: they say how the things the app can measure are doing, not everything. If the drive is marked “Needs checking” or “Needs fixing”, copy the important files right away and ask a technician.");
        return riepilogo;
    }

    // Le aree del report che i punti 1-5 del riepilogo famiglia rappresentano già con una sola frase
    // semplice: il consiglio del report, parola per parola, ripeterebbe le stesse soglie con un altro
    // nome. Le aree senza un punto del riepilogo restano.
    private static bool AreaGiaRaccontata(string area) =>
        area is "spazio" or "pulizia" or "avvio" or "errori" or "disco";

    /// <summary>Una copia di sicurezza fatta di recente (premessa di ogni consiglio «metti al sicuro i
    /// file») — la soglia è quella di ContoDelleCose: 30 giorni dall'ultima riuscita. Vale anche se è un
    /// altro programma, riconosciuto dal backup di BraleTra, a provvedere.</summary>
    private static bool CopiaRecente(DatiFamiglia d)
    {
        // A copy by another recognised program always counts as recent, before any date is
        // checked. PuntoBackup relies on this so OneDrive or similar turns the point green.
        if (!string.IsNullOrWhiteSpace(d.ProtettoDa)) return true;
        if (d.StatoBackup != null)
        {
            // Only the first two flags are used here. The third item is the sentence PuntoBackup
            // appends when the copy is missing or old.
            var (manca, vecchia, _) = ContoDelleCose.PezzoDelBackup(d.StatoBackup, d.Adesso);
            // Without the last clause, a record with no failed backups but also no successful one
            // and no outside protection would count as recent.
            return !manca && !vecchia && (d.StatoBackup.UltimoRiuscito.HasValue || d.StatoBackup.ProtettoAltrove);
        }
        if (!d.UltimoBackup.HasValue) return false;
        // With only a date and no full status, the date is wrapped in a status so the same day
        // count is used. Example: last success 31 days before Adesso gives 31 > 30, so not recent.
        return new StatoDelBackup { UltimoRiuscito = d.UltimoBackup, Quando = d.UltimoBackup }.GiorniDallUltimoRiuscito(d.Adesso) <= 30;
    }

    private static ConsiglioFamiglia ConsiglioCopia(DiskHealth disco)
        => new()
        {
            Titolo = Loc.T("Metti al sicuro i file importanti", "Put your important files somewhere safe"),
            Perche = disco == DiskHealth.Critical || disco == DiskHealth.Warning
                ? Loc.T("Il disco segnala problemi: foto, documenti e tutto ciò che non si vuole perdere vanno copiati su un altro disco o una chiavetta.", "The disk reports problems: photos, documents and everything you don't want to lose should be copied to another drive or a USB drive.")
                : Loc.T("Non risulta una copia recente: foto e documenti stanno solo su questo computer. Una copia su un altro disco o una chiavetta mette al riparo da un guasto.", "There's no recent copy on record: photos and documents live only on this computer. A copy on another drive or a USB drive protects against a failure."),
            Dove = Loc.T("Backup e ripristino", "Backup and restore"),
        };

    /// <summary>La frase del punteggio, raccontata in parole: quanto sta bene il computer, e se c'è
    /// ancora qualche cosa da controllare sotto.</summary>
    private static string FraseDelVoto(HealthReport r, int conto)
        => GiudizioDelPunteggio.FraseDelVerdetto(r.Score, r.Tips, true, conto);

    /// <summary>Stato (verde/giallo/rosso) di un'area del report, dalle parole — <c>LivelloArea</c>
    /// decide «ok»/«da guardare»/«da sistemare» e nessuna logica duplica le stringhe di GiudizioDelPunteggio.</summary>
    private static string StatoArea(HealthReport r, string area)
    {
        string livello = GiudizioDelPunteggio.LivelloArea(r, area);
        return livello == "ok" ? Verde : livello == "da-guardare" ? Giallo : livello == "da-sistemare" ? Rosso : Grigio;
    }

    /// <summary>Il disco di Windows nella lista (in mancanza, il primo): quello da cui dipendono spazio e prestazioni.</summary>
    private static DiskInfo? DiscoDiWindows(SystemSnapshot s)
    {
        if (s?.Disks == null || s.Disks.Count == 0) return null;
        string radice = "";
        try { radice = System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? ""; } catch { }
        // Matches disks by drive letter only: the first character of the system root, e.g. "C"
        // from "C:\". If the root can't be read, or no disk name starts with that letter, the
        // first disk is used.
        return s.Disks.FirstOrDefault(x => x != null && radice.Length > 0 && x.Name.StartsWith(radice.Substring(0, 1), StringComparison.OrdinalIgnoreCase))
               ?? s.Disks[0];
    }

    /// <summary>
    /// Il peggiore fra i dischi: a un segnale di rischio si guarda quello almeno, qualunque disco sia —
    /// una seconda memoria con settori dubbi non va nascosta dietro un'unità sana. Sconosciuto resta
    /// «non si sa» se nessuno dà segni di rischio.
    /// </summary>
    private static DiskHealth PeggioreSalute(SystemSnapshot s)
    {
        // Critical ends the scan at once. Warning beats Good, and Good beats Unknown. Example:
        // disks Good, Unknown, Warning give Warning. A list of only Unknown or null disks stays
        // Unknown.
        if (s?.Disks == null) return DiskHealth.Unknown;
        DiskHealth peggiore = DiskHealth.Unknown;
        foreach (DiskInfo d in s.Disks)
        {
            if (d == null) continue;
            if (d.Health == DiskHealth.Critical) return DiskHealth.Critical;
            if (d.Health == DiskHealth.Warning) peggiore = DiskHealth.Warning;
            else if (d.Health == DiskHealth.Good && peggiore == DiskHealth.Unknown) peggiore = DiskHealth.Good;
        }
        return peggiore;
    }

    // ---------- i cinque punti ----------

    private static PuntoFamiglia PuntoSpazio(DatiFamiglia d, HealthReport r)
    {
        PuntoFamiglia p = new() { Nome = Loc.T("Spazio sul disco", "Disk space") };
        DiskInfo? disco = DiscoDiWindows(d.Snapshot);
        // A size of zero or less is treated as unreadable, so the free-to-total thresholds are
        // never computed on a zero total.
        if (disco == null || disco.TotalGb <= 0)
        {
            p.Stato = Grigio;
            p.Testo = Loc.T("Lo spazio sul disco non si è potuto leggere.", "The disk space couldn't be read.");
            return p;
        }
        p.Stato = Soglie.LivelloDisco(disco.FreeGb, disco.TotalGb) == "da-sistemare" ? Rosso
            : Soglie.LivelloDisco(disco.FreeGb, disco.TotalGb) == "da-guardare" ? Giallo : Verde;
        StringBuilder sb = new();
        sb.Append(Loc.T("Sul disco di Windows ci sono {0} liberi su {1}.", "The Windows drive has {0} free out of {1}.", TestiVitali.Gb(disco.FreeGb), TestiVitali.NumeroGb(disco.TotalGb)));
        if (p.Stato == Verde) sb.Append(" ").Append(Loc.T("Va bene così.", "That's fine."));
        else if (p.Stato == Giallo) sb.Append(" ").Append(Loc.T("Cominciano a essere pochi.", "It's starting to run low."));
        else sb.Append(" ").Append(Loc.T("Sono pochi: il computer rallenta e gli aggiornamenti di Windows possono fallire.", "That's too little: the computer slows down and Windows updates can fail."));
        // The cleanup estimate is added only when positive, so a zero or unknown value adds no
        // sentence.
        if (d.LiberabiliSubito > 0) sb.Append(" ").Append(Loc.T("Con una pulizia se ne liberano subito circa {0}.", "A cleanup frees about {0} right away.", CleanupService.FormatBytes(d.LiberabiliSubito)));
        p.Testo = sb.ToString();
        return p;
    }

    // L'origine del dato di salute di un disco: quella del disco colpevole, o in mancanza «da Windows»
    // come la decide SaluteDischi.Origine.
    private static string Origine(DiskInfo? colpevole) => colpevole == null
        ? SaluteDischi.Origine("windows") // «da Windows»
        : colpevole.OrigineSalute;

    private static PuntoFamiglia PuntoDisco(DatiFamiglia d, DiskHealth peggiore)
    {
        PuntoFamiglia p = new() { Nome = Loc.T("Salute del disco", "Disk health") };
        // Il disco colpevole, col suo modello: il nome dice quale disco guardare.
        DiskInfo? colpevole = (d.Snapshot?.Disks != null) ? d.Snapshot!.Disks.FirstOrDefault(x => x != null && x.Health == peggiore) : null;
        // A missing model or the placeholder "Sconosciuto" adds nothing, so the sentence reads "Il
        // disco segnala…" with no empty brackets.
        string nome = colpevole != null && !string.IsNullOrWhiteSpace(colpevole.Model) && colpevole.Model != "Sconosciuto"
            ? " (" + colpevole.Model.Trim() + ")" : "";
        switch (peggiore)
        {
            case DiskHealth.Critical:
                p.Stato = Rosso;
                p.Testo = Loc.T("Il disco{0} segnala problemi: stato {1} “{2}”. Conviene copiare subito i file importanti e farlo vedere a un tecnico.", "The drive{0} reports problems: status {1} “{2}”. Copy the important files right away and have a technician look at it.", nome, Origine(colpevole), ParoleDegliStati.DaSistemare);
                break;
            case DiskHealth.Warning:
                p.Stato = Giallo;
                p.Testo = Loc.T("Il disco{0} segnala qualcosa da controllare: stato {1} “{2}”. Non è un guasto certo, ma una copia dei file è prudente.", "The drive{0} reports something to check: status {1} “{2}”. Not a certain failure, but a copy of the files is prudent.", nome, Origine(colpevole), ParoleDegliStati.DaControllare);
                break;
            case DiskHealth.Good:
                p.Stato = Verde;
                p.Testo = Loc.T("Il disco non segnala problemi: stato letto da Windows “{0}”.", "The drive reports no problems: status read by Windows “{0}”.", ParoleDegliStati.NellaNorma);
                break;
            default:
                p.Stato = Grigio;
                p.Testo = Loc.T("Il disco non dice come sta: questo computer non lascia leggere il suo stato a Windows.", "The disk doesn't say how it is: this computer doesn't let Windows read its status.");
                break;
        }
        return p;
    }

    private static PuntoFamiglia PuntoAvvio(DatiFamiglia d, HealthReport r)
    {
        PuntoFamiglia p = new() { Nome = Loc.T("Accensione", "Startup") };
        // A negative count means the reading failed, and the point turns grey. Zero is a valid
        // count and goes on to the report's level.
        if (d.ProgrammiAllAvvio < 0)
        {
            p.Stato = Grigio;
            p.Testo = Loc.T("I programmi che partono con Windows non si sono potuti leggere.", "The programs that start with Windows couldn't be read.");
            return p;
        }
        p.Stato = StatoArea(r, "avvio");
        StringBuilder sb = new();
        sb.Append(d.ProgrammiAllAvvio == 1 ? Loc.T("Un programma parte da solo con Windows", "One program starts by itself with Windows") : Loc.T("{0} programmi partono da soli con Windows", "{0} programs start by themselves with Windows", d.ProgrammiAllAvvio));
        // Seconds appear only when positive, rounded to whole seconds. Example: 12.6 becomes "13".
        if (d.SecondiAvvio > 0) sb.Append(Loc.T(", e costano circa {0} secondi all'accensione.", ", and cost about {0} seconds at startup.", Math.Round(d.SecondiAvvio).ToString("0")));
        else sb.Append(".");
        if (p.Stato == Verde) sb.Append(" ").Append(Loc.T("È un numero normale.", "That's a normal number."));
        else if (p.Stato != Grigio) sb.Append(" ").Append(Loc.T("Sono tanti: l'accensione è più lenta di quanto dovrebbe.", "That's a lot: startup is slower than it should be."));
        p.Testo = sb.ToString();
        return p;
    }

    private static PuntoFamiglia PuntoErrori(DatiFamiglia d, HealthReport r)
    {
        PuntoFamiglia p = new() { Nome = Loc.T("Errori di Windows", "Windows errors") };
        // Negative means the log couldn't be read. Zero skips the report's level and is always
        // green.
        if (d.ErroriSettimana < 0)
        {
            p.Stato = Grigio;
            p.Testo = Loc.T("Il registro degli errori di Windows non si è potuto leggere.", "The Windows error log couldn't be read.");
            return p;
        }
        if (d.ErroriSettimana == 0)
        {
            p.Stato = Verde;
            p.Testo = Loc.T("Nessun errore di Windows negli ultimi sette giorni.", "No Windows errors in the last seven days.");
            return p;
        }
        p.Stato = StatoArea(r, "errori");
        p.Testo = TestiVitali.FraseErroriInSetteGiorni(d.ErroriSettimana, false) + "."
                  + (p.Stato == Grigio ? "" : " " + (p.Stato == Verde ? Loc.T("Qualche errore è normale.", "A few errors are OK.") : Loc.T("Sono più del normale: guarda quali si ripetono.", "More than normal: check which ones keep repeating.")));
        return p;
    }

    private static PuntoFamiglia PuntoBackup(DatiFamiglia d)
    {
        PuntoFamiglia p = new() { Nome = Loc.T("Copie di sicurezza", "Backups") };
        StringBuilder sb = new();
        // Una copia fatta da un altro programma (un software di backup, o OneDrive), se BraleTra la
        // riconosce, basta a mettere a posto la roba dell'utente: non è «non risulta nessuna copia».
        bool copiaRecente = CopiaRecente(d);
        if (!string.IsNullOrWhiteSpace(d.ProtettoDa))
        {
            sb.Append(StatoDelBackup.FraseProtettoDa(d.ProtettoDa));
        }
        else if (d.UltimoBackup.HasValue)
        {
            sb.Append(Loc.T("Ultima copia dei file fatta con BraleTra: {0}.", "Last copy of the files made with BraleTra: {0}.", d.UltimoBackup.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate)));
            string resto = d.StatoBackup != null ? ContoDelleCose.PezzoDelBackup(d.StatoBackup, d.Adesso).Item3 : "";
            // Uses the backup status's own sentence, with its first letter capitalised, when there
            // is one. Otherwise it falls back to a generic "it's old" line.
            if (!copiaRecente) sb.Append(" ").Append(resto.Length > 0 ? char.ToUpperInvariant(resto[0]) + resto.Substring(1) + "." : Loc.T("È vecchia: tutto quello fatto da allora non è al sicuro.", "It's old: everything done since then isn't safe."));
        }
        else sb.Append(Loc.T("Non risulta una copia dei file: né col backup di BraleTra né con un altro programma che BraleTra riconosce.", "No copy of the files shows up: neither with the BraleTra backup nor with another program BraleTra recognizes."));
        // Unread restore points are reported apart from zero points, so a failed reading is never
        // shown as "none".
        if (!d.PuntiRipristinoLetti) sb.Append(" ").Append(Loc.T("I punti di ripristino di Windows non si sono potuti leggere.", "The Windows restore points couldn't be read."));
        else if (d.PuntiRipristino <= 0) sb.Append(" ").Append(Loc.T("Punti di ripristino di Windows: nessuno.", "Windows restore points: none."));
        else sb.Append(" ").Append(Loc.T("Punti di ripristino di Windows: {0}, l'ultimo del {1}.", "Windows restore points: {0}, the latest from {1}.", d.PuntiRipristino, d.UltimoPuntoRipristino?.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate) ?? "?"));
        // Una copia di sicurezza recente (di BraleTra o di un programma che BraleTra riconosce) è verde;
        // senza, giallo.
        p.Stato = copiaRecente ? Verde : Giallo;
        if (!copiaRecente) sb.Append(" ").Append(Loc.T("Senza una copia, se il disco si rompe i file si perdono.", "Without a copy, if the disk breaks the files are lost."));
        p.Testo = sb.ToString();
        return p;
    }

    /// <summary>Togli la tecnica alle frasi dei consigli: lineette semplici, e via la parentesi «(vale …)» in coda.</summary>
    private static string Semplice(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Replace('—', '-').Replace('–', '-').Trim();
        // Cuts only the first " (vale …)" or " (worth …)" aside, up to its closing bracket. A
        // match at index 0 or with no closing bracket leaves the text unchanged.
        int indice = s.IndexOf(" (vale ", StringComparison.Ordinal);
        if (indice < 0) indice = s.IndexOf(" (worth ", StringComparison.Ordinal);
        if (indice > 0)
        {
            int fine = s.IndexOf(')', indice);
            if (fine > indice) s = (s.Substring(0, indice) + s.Substring(fine + 1)).Trim();
        }
        return s;
    }

    // ---------- i file scaricabili ----------

    /// <summary>Salva la pagina del riepilogo — si apre col browser, sta anche fuori dalla rete e un
    /// tecnico la riceve per posta.</summary>
    public static string SalvaHtml(RiepilogoFamiglia r) => ReportService.Salva(Loc.T("Riepilogo_famiglia", "Family_summary"), Html(r));

    /// <summary>
    /// Anything not green, yellow or red, including grey, gets the neutral grey colour.
    /// ParolaDelColore treats it as "not read" in the same way.
    /// </summary>
    private static string Colore(string stato) => stato switch
    {
        Verde => "#107C10", Giallo => "#9D5D00", Rosso => "#C42B1C", _ => "#6A7585",
    };

    private static string ParolaDelColore(string stato) => stato switch
    {
        Verde => Loc.T("Verde", "Green"), Giallo => Loc.T("Giallo", "Yellow"), Rosso => Loc.T("Rosso", "Red"), _ => ParoleDegliStati.NonLetto,
    };

    public static string Html(RiepilogoFamiglia r)
    {
        StringBuilder sb = new();
        sb.Append("<!DOCTYPE html><html lang='").Append(Loc.T("it", "en")).Append("'><head><meta charset='utf-8'><title>").Append(E(Loc.T("Come sta il computer", "How the computer is doing"))).Append("</title><style>\n")
          .Append("* { margin:0; padding:0; box-sizing:border-box; }\n")
          .Append("body { font-family:'Segoe UI',system-ui,Arial,sans-serif; color:#151C2B; background:#EEF1F7; padding:32px 20px; -webkit-print-color-adjust:exact; print-color-adjust:exact; }\n")
          .Append(".foglio { max-width:760px; margin:0 auto; background:#fff; border-radius:14px; overflow:hidden; box-shadow:0 1px 3px rgba(10,20,40,.08), 0 12px 32px rgba(10,20,40,.07); }\n")
          .Append(".testa { background:#070A11; color:#fff; padding:22px 32px; }\n")
          .Append(".testa .marca { font-size:12px; letter-spacing:.6px; color:#9AA5B8; }\n")
          .Append(".testa h1 { font-size:22px; font-weight:600; margin-top:6px; }\n")
          .Append(".testa .quando { font-size:13px; color:#B8C0CE; margin-top:6px; }\n")
          .Append(".semaforo { display:flex; align-items:center; gap:18px; padding:24px 32px; border-bottom:1px solid #E6EAF1; }\n")
          .Append(".pallone { width:64px; height:64px; border-radius:50%; flex:0 0 auto; }\n")
          .Append(".semaforo .parola { font-size:13px; font-weight:700; letter-spacing:.6px; }\n")
          .Append(".semaforo .titolo { font-size:22px; font-weight:600; margin-top:2px; }\n")
          .Append(".semaforo .frase { font-size:15px; color:#3C465A; margin-top:6px; line-height:1.45; }\n")
          .Append(".semaforo .onesta { font-size:12px; color:#6A7585; margin-top:8px; }\n")
          .Append("h2 { font-size:13px; letter-spacing:.6px; color:#6A7585; padding:22px 32px 10px; }\n")
          .Append(".punto { display:flex; gap:14px; padding:10px 32px; align-items:flex-start; }\n")
          .Append(".punto .pallino { width:14px; height:14px; border-radius:50%; margin-top:4px; flex:0 0 auto; }\n")
          .Append(".punto b { font-size:15px; display:block; }\n")
          .Append(".punto div { font-size:14px; line-height:1.5; color:#3C465A; }\n")
          .Append(".consiglio { display:flex; gap:14px; padding:10px 32px; align-items:flex-start; }\n")
          .Append(".prio { flex:0 0 108px; font-size:12px; font-weight:700; letter-spacing:.4px; color:#0F5FD6; padding-top:3px; }\n")
          .Append(".consiglio b { font-size:15px; display:block; }\n")
          .Append(".consiglio div { font-size:14px; line-height:1.5; color:#3C465A; }\n")
          .Append(".consiglio .dove { font-size:12px; color:#6A7585; margin-top:2px; }\n")
          .Append(".niente { padding:4px 32px 10px; font-size:14px; color:#3C465A; }\n")
          .Append(".nota { margin:22px 32px 26px; padding:14px 16px; background:#F4F6FA; border-radius:10px; font-size:12px; line-height:1.5; color:#4A5568; }\n")
          .Append("@media print { body { background:#fff; padding:0; } .foglio { box-shadow:none; border-radius:0; } }\n")
          .Append("</style></head><body><div class='foglio'>");

        sb.Append("<div class='testa'><div class='marca'>").Append(E(Loc.T("BraleTra, riepilogo per la famiglia", "BraleTra, family summary"))).Append("</div>")
          .Append("<h1>").Append(E(Loc.T("Come sta il computer “{0}”", "How the computer “{0}” is doing", r.Pc))).Append("</h1>")
          .Append("<div class='quando'>").Append(E(Loc.T("Misurato il {0}", "Measured on {0}", r.Quando))).Append("</div></div>");

        sb.Append("<div class='semaforo'><div class='pallone' style='background:").Append(Colore(r.Semaforo)).Append(";'></div><div>")
          .Append("<div class='parola' style='color:").Append(Colore(r.Semaforo)).Append(";'>").Append(E(ParolaDelColore(r.Semaforo))).Append("</div>")
          .Append("<div class='titolo'>").Append(E(r.Titolo)).Append("</div>")
          .Append("<div class='frase'>").Append(E(r.Verdetto)).Append("</div>");
        if (!string.IsNullOrEmpty(r.NotaCompletezza))
            sb.Append("<div class='onesta'>").Append(E(r.NotaCompletezza)).Append("</div>");
        sb.Append("</div></div>");

        sb.Append("<h2>").Append(E(Loc.T("I punti principali", "Main points"))).Append("</h2>");
        foreach (PuntoFamiglia p in r.Punti)
            sb.Append("<div class='punto'><div class='pallino' style='background:").Append(Colore(p.Stato)).Append(";'></div><div><b>").Append(E(p.Nome)).Append("</b>").Append(E(p.Testo)).Append("</div></div>");

        sb.Append("<h2>").Append(E(Loc.T("Cosa conviene fare", "What is worth doing"))).Append("</h2>");
        if (r.Consigli.Count == 0)
            sb.Append("<div class='niente'>").Append(E(Loc.T("Niente da fare: fra le cose misurate nessuna chiede un intervento.", "Nothing to do: none of the things measured needs action.")) ).Append("</div>");
        foreach (ConsiglioFamiglia c in r.Consigli)
        {
            sb.Append("<div class='consiglio'><div class='prio'>").Append(E(c.Priorita)).Append("</div><div><b>").Append(E(c.Titolo)).Append("</b>").Append(E(c.Perche));
            if (!string.IsNullOrEmpty(c.Dove)) sb.Append("<div class='dove'>").Append(E(Loc.T("Nell'app: {0}", "In the app: {0}", c.Dove))).Append("</div>");
            sb.Append("</div></div>");
        }
        if (r.AltriConsigli) sb.Append("<div class='niente'>").Append(E(Loc.T("Ci sono altre cose minori: si vedono nell'app, sotto Stato del computer.", "There are other minor things: they are in the app, under Computer status."))).Append("</div>");

        sb.Append("<div class='nota'>").Append(E(r.NotaOnesta)).Append("</div>");
        sb.Append("</div></body></html>");

        return sb.ToString();
    }

    /// <summary>Lo stesso riepilogo come testo, per la posta a mano: «mailto:» porta via il testo, non il file.</summary>
    public static string Testo(RiepilogoFamiglia r)
    {
        StringBuilder sb = new();
        sb.Append(Loc.T("Come sta il computer “{0}”", "How the computer “{0}” is doing", r.Pc)).Append('\n');
        sb.Append(Loc.T("Misurato con BraleTra il {0}", "Measured with BraleTra on {0}", r.Quando)).Append("\n\n");
        sb.Append(ParolaDelColore(r.Semaforo)).Append(": ").Append(r.Titolo).Append('\n');
        sb.Append(r.Verdetto).Append('\n');
        if (!string.IsNullOrEmpty(r.NotaCompletezza)) sb.Append(r.NotaCompletezza).Append('\n');
        sb.Append('\n').Append(Loc.T("I punti principali", "Main points")).Append('\n');
        foreach (PuntoFamiglia p in r.Punti) sb.Append("- ").Append(p.Nome).Append(" [").Append(ParolaDelColore(p.Stato).ToLowerInvariant()).Append("]: ").Append(p.Testo).Append('\n');
        sb.Append('\n').Append(Loc.T("Cosa conviene fare", "What is worth doing")).Append('\n');
        if (r.Consigli.Count == 0) sb.Append(Loc.T("Niente da fare: fra le cose misurate nessuna chiede un intervento.", "Nothing to do: none of the things measured needs action.")).Append('\n');
        foreach (ConsiglioFamiglia c in r.Consigli)
        {
            sb.Append(c.Priorita).Append(": ").Append(c.Titolo).Append('.');
            if (!string.IsNullOrEmpty(c.Perche)) sb.Append(' ').Append(c.Perche);
            if (!string.IsNullOrEmpty(c.Dove)) sb.Append(' ').Append(Loc.T("(nell'app: {0})", "(in the app: {0})", c.Dove));
            sb.Append('\n');
        }
        if (r.AltriConsigli) sb.Append(Loc.T("Ci sono altre cose minori: si vedono nell'app, sotto Stato del computer.", "There are other minor things: they are in the app, under Computer status.")).Append('\n');
        sb.Append('\n').Append(r.NotaOnesta).Append('\n');
        return sb.ToString();
    }

    public static string Oggetto(RiepilogoFamiglia r) => Loc.T("Come sta il computer “{0}” (riepilogo BraleTra)", "How the computer “{0}” is doing (BraleTra summary)", r.Pc);

    /// <summary>
    /// The body is sent as CRLF lines and fully percent-encoded. Only the text goes, not the saved
    /// HTML file, so the mail carries no attachment.
    /// </summary>
    public static string Mailto(RiepilogoFamiglia r)
        => "mailto:?subject=" + Uri.EscapeDataString(Oggetto(r)) + "&body=" + Uri.EscapeDataString(Testo(r).Replace("\n", "\r\n"));

    /// <summary>
    /// Every piece of text put into the page goes through this, including the PC name and the
    /// advice text, so none of them can add markup. Null becomes an empty string.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s ?? "");
}
