/*
 * Turns Windows traces of blue screens, unexpected shutdowns, hardware error reports and memory
 * test results into a diagnosis with signals, a probable cause and at most one recommended repair.
 * Rileva gathers the facts through IMondoSchermataBlu and the optional RegistroCure, and each read
 * except the list of screens is guarded on its own. It then hands a FattiSchermataBlu to Valuta.
 * Valuta and the other static helpers never touch the system, so they can be fed hand-built facts.
 * Valuta builds the signals in a fixed order, because later steps overwrite CausaProbabile and the
 * severity of earlier signals, and it finishes with Spiega for the summary text.
 */
using System.Text.RegularExpressions;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Le schermate blu e gli spegnimenti improvvisi. Sono il tipo di problema che turba di più —
/// il computer muore senza preavviso e riparte come niente fosse — e in Windows lasciano tracce:
/// il visore eventi (eventvwr.msc &gt; Registri di Windows &gt; Sistema), la cartella
/// C:\Windows\Minidump coi file d'arresto e l'analisi fatta da Windows.
/// Non ripara niente: spiega che cosa è successo e dove guardare, e collega fra loro ciò che chi
/// non sa di informatica vedrebbe come cose slegate — uno spegnimento da solo, un driver, un
/// aggiornamento di Windows: ogni tanto sono la stessa storia.
/// La logica di giudizio vive in Valuta, che lavora sui dati e non tocca Windows: è lei a farsi
/// leggere dalle prove, il resto di questa classe è solo la mano che li raccoglie.
/// </summary>
public sealed class DottoreSchermataBlu
{
    /// <summary>
    /// Every read from the environment uses this as its window in days, and it also appears in the
    /// titles and summaries shown to the user.
    /// </summary>
    public const int Giorni = 30; // la finestra in cui le schermate blu «contano»
    /// <summary>
    /// This is the only way to reach Windows data. It is set once in the constructor and used only
    /// by Rileva.
    /// </summary>
    private readonly IMondoSchermataBlu _mondo;
    /// <summary>
    /// This field may stay null. When it is null, Rileva leaves RitornoFattoIl null, so no rollback
    /// is ever seen as done and the rollback offer stays open.
    /// </summary>
    private RegistroCure _registro;

    /// <summary>
    /// The constructor stores the environment as given. Without a RegistroCure, rollbacks are
    /// recognised only from facts supplied directly to Valuta.
    /// </summary>
    public DottoreSchermataBlu(IMondoSchermataBlu mondo) { _mondo = mondo; }

    /// <summary>
    /// Il registro della stanza: serve a ricordarsi se il ritorno al driver precedente è già stato
    /// fatto, così «Dopo il ritorno la diagnosi si rifà» vale anche dopo un riavvio del computer.
    /// Senza registro si ricorda solo nella sessione.
    /// </summary>
    public void CollegaRegistro(RegistroCure registro) { if (_registro == null) _registro = registro; }

    /// <summary>
    /// Reads everything and returns Valuta's result, so this is the method that needs the real
    /// environment. If the list of screens itself cannot be read, the result is a diagnosis marked
    /// as unread.
    /// </summary>
    public DiagnosiSchermataBlu Rileva()
    {
        FattiSchermataBlu f;
        try
        {
            // The list of screens is the only read without its own try. If it throws, or returns
            // null so that the Where below throws, the outer catch discards all facts.
            f = new FattiSchermataBlu { Schermate = _mondo.Schermate(Giorni) };
            // A failure here leaves ErroriHardware at whatever FattiSchermataBlu starts with, so
            // the diagnosis still runs on the screens alone.
            try { f.ErroriHardware = _mondo.ErroriHardware(Giorni); } catch { }
            try { f.MemoriaConErrori = _mondo.MemoriaConErrori(); } catch { }
            // Each distinct driver name is looked up once, compared without case, and screens with
            // no driver name are skipped. With screens naming "nvlddmkm.sys" and "NVLDDMKM.SYS",
            // only one lookup is made.
            foreach (var driver in f.Schermate.Where(x => x.Driver.Length > 0).Select(x => x.Driver).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Prima il marchio: se il driver è di Windows non serve cercare i dispositivi
                // che lo usano.
                try { if (_mondo.DiMicrosoft(driver) == true) f.DriverDiMicrosoft.Add(driver); } catch { }
                try
                {
                    // Microsoft drivers skip the device search. Later, in Valuta, they get the
                    // "victim, not culprit" text and are never offered a rollback.
                    if (!f.DriverDiMicrosoft.Contains(driver))
                        f.Dispositivi.AddRange(_mondo.Dispositivi(driver) ?? new List<DispositivoDelDriver>());
                }
                catch { }
            }
            // Il ritorno al driver precedente è stato fatto, e da quando: lo dice il registro delle
            // cure, per uno dei dispositivi trovati.
            try
            {
                // These are the ids of the devices found for the drivers above. A rollback in the
                // registry counts only if it was done on one of them.
                var ids = new HashSet<string>(f.Dispositivi.Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
                // The newest successful, not undone "driver.torna-precedente" entry whose "id"
                // matches a found device wins. If the registry is missing or has no match, the
                // result is null.
                f.RitornoFattoIl = _registro?.Elenco()
                    .Where(v => v.Chiave == "driver.torna-precedente" && v.Riuscita && !v.Annullata
                                && v.Dati.TryGetValue("id", out var id) && id != null && ids.Contains(id))
                    .Select(v => (DateTime?)v.Quando)
                    .OrderByDescending(x => x).FirstOrDefault();
            }
            catch { }
        }
        catch (Exception ex)
        {
            // The warning goes to the log, and the facts are replaced with an empty set marked
            // Letti = false. Valuta then returns only the "couldn't be read" explanation.
            Log.Warn("dottore-bsod", "lettura non riuscita: " + ex.Message);
            f = new FattiSchermataBlu { Letti = false };
        }
        // Rileva adds nothing after gathering: every judgement happens in Valuta.
        return Valuta(f);
    }

    // --- le leggi del dottore: tutte pubbliche, nessuna sa di Windows -------------------------

    /// <summary>
    /// Perché si è fermato, letto dal codice d'arresto di Windows (0x...): i codici che contano qui
    /// segnalano dove cercare — il driver video, la memoria, il disco, un file di Windows,
    /// l'hardware, l'alimentazione, un driver. La schermata blu voluta apposta è «manuale».
    /// </summary>
    public static string CausaDalCodice(string codice)
    {
        // The first "0x" followed by up to eight hex digits is taken. The rest of the text, such
        // as parameters after the code, is ignored. Text without such a match gives an empty
        // cause.
        var m = Regex.Match(codice ?? "", @"0x([0-9A-Fa-f]{1,8})");
        if (!m.Success) return "";
        // Parsing into Int64 keeps large codes positive. So "0xC000021A" becomes 3221225994 and
        // matches its case label, which it could not do as a negative Int32.
        var n = Convert.ToInt64(m.Groups[1].Value, 16);
        // For example, "0x00000116" → 0x116 → "video", and "0x000000E2" → "manuale". A recognised
        // code not listed here, such as 0x119 written differently, still maps by its number, and
        // unknown numbers give "".
        switch (n)
        {
            case 0x116: case 0x117: case 0x119: case 0x141: return "video";
            case 0x1A: case 0x1E: case 0x4E: case 0x50: case 0x12B: return "memoria";
            case 0x24: case 0x77: case 0x7A: case 0x7B: case 0xED: case 0xF4: return "disco";
            case 0xEF: case 0xC000021A: return "file-di-windows";
            case 0x9C: case 0x124: return "hardware";
            case 0x9F: case 0xA0: return "alimentazione";
            case 0xE2: return "manuale";
            case 0xA: case 0x35: case 0x3B: case 0x3D: case 0x7E: case 0x8E:
            case 0xBE: case 0xC2: case 0xC4: case 0xC5: case 0xCE: case 0xD1: case 0xD5:
            case 0xFC: case 0xFE: case 0x10E: case 0x133: case 0x139: case 0x1000007E:
                return "driver";
            default: return "";
        }
    }

    /// <summary>
    /// Il codice per nome, che è quello che si legge in rete quando si cerca. E '0x00000116' da
    /// solo non dice nulla; '0x00000116 VIDEO_TDR_FAILURE' sì.
    /// Solo i codici che capitano davvero qui: gli altri passano com'erano (solo il numero).
    /// </summary>
    public static string NomeDelCodice(string codice)
    {
        // This uses the same hex extraction as CausaDalCodice. When nothing matches, the input
        // comes back unchanged, with null turned into "".
        var m = Regex.Match(codice ?? "", @"0x([0-9A-Fa-f]{1,8})");
        if (!m.Success) return codice ?? "";
        // The number is used both to look up the name and to rebuild the code text. The output is
        // always normalised to eight digits, whatever padding the input had.
        var n = Convert.ToInt64(m.Groups[1].Value, 16);
        var nome = n switch
        {
            0x116 => "VIDEO_TDR_FAILURE",
            0x117 => "VIDEO_TDR_TIMEOUT",
            0x141 => "VIDEO_ENGINE_TIMEOUT",
            0x1A => "MEMORY_MANAGEMENT",
            0x50 => "PAGE_FAULT_IN_NONPAGED_AREA",
            0x12B => "FAULTY_HARDWARE_CORRUPTED_PAGE",
            0x1E => "KMODE_EXCEPTION_NOT_HANDLED",
            0x7A => "KERNEL_DATA_INPAGE_ERROR",
            0xF4 => "CRITICAL_OBJECT_TERMINATION",
            0x7B => "INACCESSIBLE_BOOT_DEVICE",
            0xEF => "CRITICAL_PROCESS_DIED",
            0x3B => "SYSTEM_SERVICE_EXCEPTION",
            0xC000021A => "STATUS_SYSTEM_PROCESS_TERMINATED",
            0x124 => "WHEA_UNCORRECTABLE_ERROR",
            0x9C => "MACHINE_CHECK_EXCEPTION",
            0x9F => "DRIVER_POWER_STATE_FAILURE",
            0xA0 => "INTERNAL_POWER_ERROR",
            0xE2 => "MANUALLY_INITIATED_CRASH",
            0xD1 => "DRIVER_IRQL_NOT_LESS_OR_EQUAL",
            0xA => "IRQL_NOT_LESS_OR_EQUAL",
            0x7E => "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED",
            0xC2 => "BAD_POOL_CALLER",
            0xC4 => "DRIVER_VERIFIER_DETECTED_VIOLATION",
            0x133 => "DPC_WATCHDOG_VIOLATION",
            0x139 => "KERNEL_SECURITY_CHECK_FAILURE",
            0xFC => "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY",
            0xBE => "ATTEMPTED_WRITE_TO_READONLY_MEMORY",
            _ => "",
        };
        // Example: "0x116" → "0x00000116 VIDEO_TDR_FAILURE". A code with no name here, such as
        // 0x119, comes back as "0x00000119" only.
        return nome.Length > 0 ? "0x" + n.ToString("X8") + " " + nome : "0x" + n.ToString("X8");
    }

    /// <summary>La stessa causa, detta a parole.</summary>
    public static string CausaInParole(string causa) => causa switch
    {
        "video"            => BraleTra.Helpers.Loc.T("il driver video (la scheda video ha smesso di rispondere)", "the graphics driver (the graphics card stopped answering)"),
        "memoria"          => BraleTra.Helpers.Loc.T("la memoria RAM o un driver che la usa male", "the RAM or a driver misusing it"),
        "disco"            => BraleTra.Helpers.Loc.T("il disco o il suo cavo (Windows non è riuscito a leggere dal disco)", "the drive or its cable (Windows couldn't read from the drive)"),
        "file-di-windows"  => BraleTra.Helpers.Loc.T("un file di Windows danneggiato", "a damaged Windows file"),
        "hardware"         => BraleTra.Helpers.Loc.T("l'hardware (processore, scheda madre o alimentazione: un errore che Windows non ha potuto correggere)", "the hardware (processor, motherboard or power supply: an error Windows couldn't correct)"),
        "alimentazione"    => BraleTra.Helpers.Loc.T("l'alimentazione o un driver che non risponde allo spegnimento/sospensione", "the power supply or a driver not answering shutdown/sleep"),
        "driver"           => BraleTra.Helpers.Loc.T("un driver", "a driver"),
        _                  => BraleTra.Helpers.Loc.T("non si legge dal codice", "can't be read from the code"),
    };

    /// <summary>
    /// This method is pure: it reads only the facts and returns a new diagnosis. The order of the
    /// blocks matters, because the hardware, memory and culprit steps each overwrite
    /// CausaProbabile, and the culprit step can lower the severity of the blue-screen signal. Tests
    /// can call it directly with hand-built facts.
    /// </summary>
    public static DiagnosiSchermataBlu Valuta(FattiSchermataBlu f)
    {
        // Letta copies Letti, so callers can tell "nothing found" apart from "nothing could be
        // read".
        var d = new DiagnosiSchermataBlu { Fatti = f, Letta = f.Letti };
        if (!f.Letti) { d.Spiegazione = BraleTra.Helpers.Loc.T("Le tracce delle schermate blu non si sono potute leggere.", "The traces of blue screens couldn't be read."); return d; }
        // Le schermate blu chieste a mano (0x000000E2) non contano come guasti: si dicono, non si
        // contano fra i problemi. Gli spegnimenti senza arresto regolare non sono schermate blu:
        // hanno la loro lettura, più sotto.
        var schiacciati = f.Schermate.Where(x => x.Fonte != "spegnimento" && CausaDalCodice(x.Codice) == "manuale").OrderByDescending(x => x.Quando).ToList();
        // Real screens are sorted newest first, and the code below relies on this. vere[0] is the
        // latest screen, and ties in cause or driver counts go to whichever appears first, that
        // is, the more recent.
        var vere = f.Schermate.Where(x => x.Fonte != "spegnimento" && CausaDalCodice(x.Codice) != "manuale").OrderByDescending(x => x.Quando).ToList();
        // Shutdowns keep the order they had in the input. The single-shutdown title uses
        // spegnimenti[0], which is simply the first in that order.
        var spegnimenti = f.Schermate.Where(x => x.Fonte == "spegnimento").ToList();
        // The manual-crash signal always has severity Nessuna, so on its own it never raises the
        // overall severity or selects a cure.
        if (schiacciati.Count > 0)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "chiesta-a-mano",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = BraleTra.Helpers.Loc.N(schiacciati.Count, "Una schermata blu chiesta apposta, il {1}: non è un guasto", "{0} schermate blu chieste apposta, l'ultima il {1}: non sono un guasto", "One blue screen triggered on purpose, on {1}: not a fault", "{0} blue screens triggered on purpose, the last on {1}: not a fault", schiacciati[0].Quando.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate)),
                Dettaglio = BraleTra.Helpers.Loc.T("Codice 0x000000E2: qualcuno l'ha provocata dalla tastiera o da uno strumento per tecnici, di solito per una prova. Non si conta fra i problemi.", "Code 0x000000E2: someone triggered it from the keyboard or from a technician's tool, usually for a test. It isn't counted among the problems."),
            });
        if (vere.Count > 0)
        {
            // Codes with no known cause are dropped before grouping. For example, codes 0x116,
            // 0x1A and 0x116 give video×2 and memoria×1, so the probable cause is "video". With
            // video×1 and memoria×1, the newer screen's cause wins, because GroupBy keeps
            // first-seen order and the sort is stable.
            var cause = vere.Select(x => CausaDalCodice(x.Codice)).Where(c => c.Length > 0)
                .GroupBy(c => c).OrderByDescending(g => g.Count()).ToList();
            // This is only the first guess. Hardware errors, memory errors and a third-party
            // culprit driver can each replace it further down.
            d.CausaProbabile = cause.FirstOrDefault()?.Key ?? "";
            var ultima = vere[0];
            // "Recent" means seven days or less before f.Oggi. A screen from eight days ago counts
            // as old.
            var recente = (f.Oggi - ultima.Quando).TotalDays <= 7;
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "schermate-blu",
                Gravita = vere.Count == 1 && !recente ? GravitaGuaio.Nessuna : GravitaGuaio.InDifficolta,
                Titolo = vere.Count == 1 && !recente
                    ? BraleTra.Helpers.Loc.T("Una schermata blu il {0}, nessuna da allora", "One blue screen on {0}, none since", ultima.Quando.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate))
                    : vere.Count == 1
                        ? BraleTra.Helpers.Loc.T("Una schermata blu il {0}", "One blue screen on {0}", ultima.Quando.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate))
                        : BraleTra.Helpers.Loc.T("{0} schermate blu negli ultimi {1} giorni, l'ultima il {2}", "{0} blue screens in the last {1} days, the last on {2}", vere.Count, Giorni, ultima.Quando.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate)),
                Dettaglio = (ultima.Codice.Length > 0
                    ? BraleTra.Helpers.Loc.T("Codice di arresto {0}. Causa probabile: {1}.", "Stop code {0}. Probable cause: {1}.", NomeDelCodice(ultima.Codice), CausaInParole(CausaDalCodice(ultima.Codice)))
                    : BraleTra.Helpers.Loc.T("Il codice di arresto non si è letto dall'evento.", "The stop code couldn't be read from the event."))
                  + (cause.Count > 1 ? " " + BraleTra.Helpers.Loc.T("Non tutte hanno lo stesso codice: quando le cause cambiano, spesso è la memoria o l'alimentazione.", "Not all have the same code: when causes vary, it's often the memory or the power supply.") : ""),
            });
        }
        // Shutdowns without a regular stop never raise the severity above Sospetto. They are
        // reported separately from blue screens.
        if (spegnimenti.Count > 0)
        {
            // Contano i giorni in cui il computer si è spento da solo, senza il tasto di accensione:
            // due giorni diversi, o quattro spegnimenti con errori hardware, sono da controllare.
            int giorniDiversi = spegnimenti.Where(x => x.TastoPremuto == false).Select(x => x.Quando.Date).Distinct().Count();
            // This reads as (four or more shutdowns and at least one hardware error) or (two or
            // more days without the button). For example, three shutdowns on two separate days are
            // suspicious, while two on the same day with no hardware errors are not.
            var ricorrenti = spegnimenti.Count >= 4 && f.ErroriHardware > 0 || giorniDiversi >= 2;
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "spegnimenti-improvvisi",
                Gravita = ricorrenti ? GravitaGuaio.Sospetto : GravitaGuaio.Nessuna,
                Titolo = spegnimenti.Count == 1
                    ? BraleTra.Helpers.Loc.T("Uno spegnimento senza arresto regolare il {0}: non è una schermata blu", "One shutdown without a regular stop on {0}: not a blue screen", spegnimenti[0].Quando.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate))
                    : BraleTra.Helpers.Loc.T("{0} spegnimenti senza arresto regolare negli ultimi {1} giorni: non sono schermate blu", "{0} shutdowns without a regular stop in the last {1} days: not blue screens", spegnimenti.Count, Giorni),
                Dettaglio = giorniDiversi > 0
                    ? BraleTra.Helpers.Loc.N(giorniDiversi, "In 1 giorno Windows non ha registrato né il tasto di accensione né una sospensione: il computer si è spento da solo. Di solito è il caldo o l'alimentatore: conviene controllare le temperature, e se si ripete far guardare l'alimentatore.", "In {0} giorni Windows non ha registrato né il tasto di accensione né una sospensione: il computer si è spento da solo. Di solito è il caldo o l'alimentatore: conviene controllare le temperature, e se si ripete far guardare l'alimentatore.", "On 1 day Windows recorded neither the power button nor a sleep: the computer turned off by itself. It's usually heat or the power supply: check the temperatures, and if it repeats have the power supply looked at.", "On {0} days Windows recorded neither the power button nor a sleep: the computer turned off by itself. It's usually heat or the power supply: check the temperatures, and if it repeats have the power supply looked at.")
                    : BraleTra.Helpers.Loc.T("Il computer si è spento senza un arresto regolare e senza nessun codice di errore: di solito è il tasto di accensione tenuto premuto o la corrente che manca. Se lo spegnimento era voluto, è normale. Se si spegne da solo, conviene controllare le temperature e l'alimentatore.", "The computer turned off without a regular shutdown and without any error code: usually the power button held down or power lost. If it was turned off on purpose, this is OK. If it turns off by itself, check the temperatures and the power supply."),
            });
        }
        // Gli «errori hardware» annotati da Windows (WHEA): pochi sono un sospetto, da tre in su
        // il computer è in difficoltà.
        if (f.ErroriHardware > 0)
        {
            // With one or two errors the signal is Sospetto, and with three or more it is
            // InDifficolta.
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "errori-hardware",
                Gravita = f.ErroriHardware >= 3 ? GravitaGuaio.InDifficolta : GravitaGuaio.Sospetto,
                Titolo = BraleTra.Helpers.Loc.N(f.ErroriHardware, "1 errore hardware annotato da Windows", "{0} errori hardware annotati da Windows", "1 hardware error noted by Windows", "{0} hardware errors noted by Windows"),
                Dettaglio = BraleTra.Helpers.Loc.T("Sono gli errori che il processore o la scheda madre segnalano a Windows (WHEA). Non sono software: processore, memoria, alimentatore o surriscaldamento. Se continuano, fai controllare il computer da un tecnico.", "They are the errors the processor or the motherboard report to Windows (WHEA). They aren't software: processor, memory, power supply or overheating. If they continue, have a technician check the computer."),
            });
            // Hardware replaces only an empty cause or a generic "driver" cause. A cause read from
            // a specific code, such as video or disk, is kept.
            if (d.CausaProbabile.Length == 0 || d.CausaProbabile == "driver") d.CausaProbabile = "hardware";
        }
        // La diagnostica memoria di Windows ha trovato errori: la memoria non si ripara, si sostituisce.
        if (f.MemoriaConErrori == true)
        {
            // A memory failure is always InDifficolta, whatever else was found.
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "memoria-con-errori",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = BraleTra.Helpers.Loc.T("La diagnostica memoria di Windows ha trovato errori", "The Windows memory diagnostic found errors"),
                Dettaglio = BraleTra.Helpers.Loc.T("Un banco di RAM difettoso spiega schermate blu con codici sempre diversi. Va sostituito: si prova a togliere un banco per volta.", "A faulty memory module explains blue screens with ever-changing codes. It must be replaced: to find it, try removing one module at a time."),
            });
            // Memory overrides any earlier cause. However, a third-party culprit driver found
            // below still turns CausaProbabile into "driver", because that step comes later.
            d.CausaProbabile = "memoria";
        }
        // Il driver nominato più spesso dai minidump. Non accusa nessuno: il minidump indica la
        // vittima più spesso del colpevole, e va detto.
        var colpevole = vere
            .Where(x => x.Driver.Length > 0)
            .GroupBy(x => x.Driver, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).FirstOrDefault();
        // Only real blue screens that name a driver take part. The most frequent driver wins,
        // names are compared without case, and ties go to the driver of the most recent screen.
        if (colpevole != null)
        {
            // The spelling shown is the one from the newest screen in the group.
            var drv = colpevole.First().Driver;
            var volte = colpevole.Count();
            var diMicrosoft = f.DriverDiMicrosoft.Contains(drv);
            // These are the devices found for this driver. Microsoft drivers never have any,
            // because Rileva skipped their lookup.
            var deiNostri = f.Dispositivi
                .Where(x => string.Equals(x.Driver, drv, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A device that still has a previous version is preferred, because that is the one a
            // rollback could use.
            var quello = deiNostri.FirstOrDefault(x => x.Precedente != null) ?? deiNostri.FirstOrDefault();
            // Se dal ritorno al driver precedente non ci sono state altre schermate blu, il loro
            // segnale si spegne.
            var dopoIlRitorno = f.RitornoFattoIl;
            // RitornoFattoIl may come from any device found for any driver, and this check looks
            // at real screens of any driver after that moment. The date has to be strictly later,
            // so a screen at the exact rollback time does not count as "after".
            var vecchieDopo = dopoIlRitorno != null && !vere.Any(x => x.Quando > dopoIlRitorno.Value);
            if (vecchieDopo)
            {
                var sch = d.Segnali.FirstOrDefault(x => x.Codice == "schermate-blu");
                if (sch != null) sch.Gravita = GravitaGuaio.Nessuna;
            }
            // The culprit signal inherits the blue-screen signal's severity after any lowering
            // above. So a successful rollback silences both signals together.
            var gravitaSchermate = d.Segnali.FirstOrDefault(x => x.Codice == "schermate-blu")?.Gravita ?? GravitaGuaio.Nessuna;
            var cosa = new List<string>();
            if (diMicrosoft)
                cosa.Add(BraleTra.Helpers.Loc.T("È un pezzo di Windows: spesso è la vittima, non il colpevole (un altro driver o la memoria gli hanno passato dati sbagliati). Qui non si cambia niente: se continua, la prova della memoria e i driver aggiornati di recente sono i primi sospetti.", "It's a part of Windows: it's often the victim, not the culprit (another driver or the memory passed it bad data). Nothing is changed here: if it goes on, the memory test and recently updated drivers are the first suspects."));
            else if (quello != null)
            {
                // Version and date are added only when the current driver version is known.
                // Otherwise the sentence names just the device.
                cosa.Add(BraleTra.Helpers.Loc.T("È il driver di {0}", "It's the driver of {0}", quello.Nome) + (quello.Attuale != null ? BraleTra.Helpers.Loc.T(", versione {0} del {1}", ", version {0} from {1}", quello.Attuale.Versione, quello.Attuale.Data.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy"), BraleTra.Helpers.Loc.CulturaDelleDate)) : "") + ".");
                // With more than one device on the same driver file, the rollback path is never
                // offered, both here and at the RitornoDriver step below, because all the devices
                // share the file.
                cosa.Add(deiNostri.Count > 1
                    ? BraleTra.Helpers.Loc.T("Lo usano {0} dispositivi uguali: tornare al driver precedente su uno solo non basta, perché il file è lo stesso. Conviene il driver aggiornato dal sito del produttore del computer o della scheda.", "{0} identical devices use it: going back to the previous driver on just one isn't enough, because the file is the same. The fix is the updated driver from the computer or card manufacturer's site.", deiNostri.Count)
                    : quello.Precedente != null
                        ? BraleTra.Helpers.Loc.T("Nel computer c'è ancora la versione {0} del {1}: la riparazione la rimette, con un punto di ripristino prima, e da “Cosa è cambiato” si torna a quella di adesso.", "The computer still has version {0} from {1}: the repair puts it back, with a restore point first, and you can return to the current one from “What changed”.", quello.Precedente.Versione, quello.Precedente.Data.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy"), BraleTra.Helpers.Loc.CulturaDelleDate))
                        : BraleTra.Helpers.Loc.T("Nel computer non c'è una versione precedente dello stesso driver: conviene quella aggiornata dal sito del produttore del computer o della scheda.", "The computer has no previous version of the same driver: the fix is the updated one from the computer or card manufacturer's site."));
            }
            else cosa.Add(BraleTra.Helpers.Loc.T("Non si è trovato un dispositivo che lo usa adesso: può essere di un programma (antivirus, VPN, strumenti di sistema). Aggiornare o togliere quel programma è il primo passo.", "No device using it now was found: it may belong to a program (antivirus, VPN, system tools). Updating or removing that program is the first step."));
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "driver-colpevole",
                Gravita = gravitaSchermate,
                Titolo = volte == vere.Count
                    ? BraleTra.Helpers.Loc.N(volte, "La schermata blu indica il driver {1}", "Le schermate blu indicano il driver {1} (tutte e {0})", "The blue screen points to the driver {1}", "The blue screens point to the driver {1} (all {0})", drv)
                    : BraleTra.Helpers.Loc.N(volte, "Una schermata blu su {2} indica il driver {1}", "{0} schermate blu su {2} indicano il driver {1}", "One blue screen out of {2} points to the driver {1}", "{0} blue screens out of {2} point to the driver {1}", drv, vere.Count),
                Dettaglio = BraleTra.Helpers.Loc.T("Letto dal file che Windows scrive a ogni schermata blu (minidump). ", "Read from the file Windows writes at every blue screen (minidump). ") + string.Join(" ", cosa),
            });
            // The culprit is recorded even when it is a Microsoft driver. Spiega uses it in its
            // text only when the cause ends up as "driver".
            d.DriverColpevole = drv;
            if (!diMicrosoft)
            {
                // A third-party culprit overrides every cause except video, including memory and
                // hardware set just above.
                if (d.CausaProbabile != "video") d.CausaProbabile = "driver";
                // A rollback is offered only when a single device uses the driver, both its
                // current and previous versions are known, and no rollback has been recorded yet.
                // Once a rollback is recorded, the offer disappears and the "dopo-il-ritorno"
                // signal reports the outcome instead.
                if (quello?.Precedente != null && quello.Attuale != null && dopoIlRitorno == null && deiNostri.Count == 1)
                    d.Ritorno = new RitornoDriver { Id = quello.Id, Nome = quello.Nome, Attuale = quello.Attuale, Precedente = quello.Precedente };
            }
            if (dopoIlRitorno != null)
            {
                // Unlike the check at the top, this counts only later screens that name this same
                // driver. So a new screen from a different driver after the rollback lowers
                // nothing, yet still shows zero here.
                var dopo = vere.Count(x => x.Quando > dopoIlRitorno.Value
                                           && string.Equals(x.Driver, drv, StringComparison.OrdinalIgnoreCase));
                // The follow-up signal is always Nessuna. A failed rollback is reported in words,
                // and any severity comes from the blue-screen and culprit signals.
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "dopo-il-ritorno",
                    Gravita = GravitaGuaio.Nessuna,
                    Titolo = dopo == 0
                        ? BraleTra.Helpers.Loc.T("Nessuna schermata blu da {0} dal ritorno al driver precedente del {1}", "No blue screen from {0} since going back to the previous driver on {1}", drv, dopoIlRitorno.Value.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM"), BraleTra.Helpers.Loc.CulturaDelleDate))
                        : BraleTra.Helpers.Loc.N(dopo, "Una schermata blu da {1} dopo il ritorno al driver precedente", "{0} schermate blu da {1} dopo il ritorno al driver precedente", "One blue screen from {1} after going back to the previous driver", "{0} blue screens from {1} after going back to the previous driver", drv),
                    Dettaglio = dopo == 0
                        ? BraleTra.Helpers.Loc.T("Si contano da quando il driver è stato rimesso: è la prova che la riparazione serve.", "They are counted from when the driver was put back: it's the proof the repair helps.")
                        : BraleTra.Helpers.Loc.T("Il ritorno al driver precedente non è bastato: conviene il driver aggiornato dal sito del produttore del computer o della scheda. Da “Cosa è cambiato” si torna a quello di prima.", "Going back to the previous driver wasn't enough: the fix is the updated driver from the computer or card manufacturer's site. You can return to the other driver from “What changed”."),
                });
            }
        }
        // The overall severity is derived only from the signals added above. Informative signals
        // alone leave it at Nessuna, which suppresses every cure below.
        d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
        // Una sola cura, per la causa più probabile, e solo se c'è un problema.
        var causaCura = d.Gravita == GravitaGuaio.Nessuna ? "" : d.CausaProbabile;
        // Hardware, power and unknown causes have no case here, so CuraConsigliata and
        // EtichettaCura keep whatever the new diagnosis started with.
        switch (causaCura)
        {
            case "video": d.CuraConsigliata = "video.ripara"; d.EtichettaCura = BraleTra.Helpers.Loc.T("Riavvia il driver video", "Restart the graphics driver"); break;
            case "memoria": d.CuraConsigliata = "memoria.diagnosi"; d.EtichettaCura = BraleTra.Helpers.Loc.T("Prova la memoria", "Test the memory"); break;
            case "disco": d.CuraConsigliata = "disco.verifica"; d.EtichettaCura = BraleTra.Helpers.Loc.T("Verifica il disco", "Check the drive"); break;
            case "file-di-windows": d.CuraConsigliata = "integrita.ripara"; d.EtichettaCura = BraleTra.Helpers.Loc.T("Ripara i file di Windows", "Repair the Windows files"); break;
            case "driver": d.CuraConsigliata = "dispositivi.apri"; d.EtichettaCura = BraleTra.Helpers.Loc.T("Apri Gestione dispositivi", "Open Device Manager"); break;
        }
        // Col colpevole si sa anche cosa fare: il ritorno al driver precedente prende il posto
        // della cura generica letta dal codice.
        if (d.Gravita != GravitaGuaio.Nessuna && d.Ritorno != null)
        {
            // The specific rollback always wins over the generic cure chosen from the cause, as
            // long as the severity is not Nessuna.
            d.CuraConsigliata = "schermata-blu.torna-driver";
            d.EtichettaCura = BraleTra.Helpers.Loc.T("Torna al driver precedente", "Go back to the previous driver");
        }
        // The summary is built last because it reads the final severity, cause, culprit and
        // rollback offer.
        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>
    /// Builds the one-paragraph summary from the finished diagnosis. It does not change the
    /// diagnosis, and it reads only the fields Valuta has already settled.
    /// </summary>
    private static string Spiega(DiagnosiSchermataBlu d)
    {
        // This is the same filter Valuta uses for "vere": it keeps entries that are neither
        // shutdowns nor manual crashes. The count shown here therefore matches the blue-screen
        // signal.
        bool Vera(SchermataBlu x) => x.Fonte != "spegnimento" && CausaDalCodice(x.Codice) != "manuale";
        // Severity can be Nessuna with real blue screens present, for a single old one or after a
        // rollback that worked. Schermate is not sorted here, so the real ones are sorted newest
        // first and the date shown is that of the latest.
        if (d.Gravita == GravitaGuaio.Nessuna && d.Fatti.Schermate.Any(Vera))
        {
            var tutte = d.Fatti.Schermate.Where(Vera).OrderByDescending(x => x.Quando).ToList();
            var s = tutte[0];
            return BraleTra.Helpers.Loc.N(tutte.Count, "Una schermata blu il {1} e nessuna da allora: un episodio passato, non un problema in corso. Se ne ricapita una, BraleTra lo segnala qui.", "{0} schermate blu, l'ultima il {1}, e nessuna da allora: un episodio passato, non un problema in corso. Se ne ricapita una, BraleTra lo segnala qui.", "One blue screen on {1} and none since: a past episode, not an ongoing problem. If another happens, BraleTra will show it here.", "{0} blue screens, the last on {1}, and none since: a past episode, not an ongoing problem. If another happens, BraleTra will show it here.", s.Quando.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM"), BraleTra.Helpers.Loc.CulturaDelleDate))
                 + (d.CausaProbabile.Length > 0 ? " " + BraleTra.Helpers.Loc.T("Causa probabile di allora: {0}.", "Probable cause back then: {0}.", CausaInParole(d.CausaProbabile)) : "");
        }
        // At this point there are no real blue screens, so only the mention of shutdowns changes
        // the wording.
        if (d.Gravita == GravitaGuaio.Nessuna)
            return d.Fatti.Schermate.Any(x => x.Fonte == "spegnimento")
                ? BraleTra.Helpers.Loc.T("Nessuna schermata blu negli ultimi {0} giorni. Ci sono spegnimenti senza arresto regolare (tasto premuto o corrente tolta): non sono un guasto.", "No blue screen in the last {0} days. There are shutdowns without a regular stop (button held or power lost): not a fault.", Giorni)
                : BraleTra.Helpers.Loc.T("Nessuna schermata blu e nessuno spegnimento improvviso negli ultimi {0} giorni.", "No blue screen and no sudden shutdown in the last {0} days.", Giorni);
        var cosa = new List<string>();
        // The opening sentence is chosen by d.InDifficolta. The second sentence depends only on
        // the probable cause.
        cosa.Add(d.InDifficolta
            ? BraleTra.Helpers.Loc.T("Il computer ha avuto schermate blu o spegnimenti improvvisi.", "The computer has had blue screens or sudden shutdowns.")
            : BraleTra.Helpers.Loc.T("Da controllare: spegnimenti improvvisi o errori hardware annotati da Windows.", "Needs checking: sudden shutdowns or hardware errors noted by Windows."));
        // With cause "driver", the wording depends on whether a culprit is named and whether a
        // rollback is on offer. An empty or unrecognised cause falls through to the text pointing
        // to the Minidump folder.
        cosa.Add(d.CausaProbabile switch
        {
            "video" => BraleTra.Helpers.Loc.T("La causa probabile è il driver video: la soluzione vera è il driver del produttore; BraleTra intanto lo riavvia.", "The probable cause is the graphics driver: the real fix is the manufacturer's driver; meanwhile BraleTra restarts it."),
            "memoria" => BraleTra.Helpers.Loc.T("La causa probabile è la memoria: la Diagnostica memoria Windows (al riavvio, 10-20 minuti) può confermarlo. BraleTra qui non può riparare: un banco di RAM difettoso va sostituito.", "The probable cause is the memory: Windows Memory Diagnostic (at restart, 10-20 minutes) can confirm it. BraleTra can't repair this: a faulty memory module must be replaced."),
            "disco" => BraleTra.Helpers.Loc.T("La causa probabile è il disco: la verifica del disco e i suoi contatori (Hardware e dischi) dicono se sta cedendo. Copia dei file importanti prima di tutto.", "The probable cause is the drive: the drive check and its counters (Hardware and drives) tell if it's failing. Copy the important files first of all."),
            "file-di-windows" => BraleTra.Helpers.Loc.T("La causa probabile è un file di Windows danneggiato: la soluzione indicata è la riparazione dei file di Windows (con punto di ripristino).", "The probable cause is a damaged Windows file: the recommended fix is the Windows file repair (with a restore point)."),
            "hardware" => BraleTra.Helpers.Loc.T("La causa è nell'hardware: il software non può ripararla. Controlla le temperature, l'alimentatore, i banchi di memoria; se continua, rivolgiti a un tecnico.", "The cause is in the hardware: software can't fix it. Check the temperatures, the power supply, the memory modules; if it goes on, contact a technician."),
            "alimentazione" => BraleTra.Helpers.Loc.T("La causa probabile è l'alimentazione (o un driver che non risponde allo spegnimento). Se il computer si spegne di colpo sotto sforzo, è l'alimentatore o il caldo; se capita in sospensione, un driver: aggiorna i driver del chipset e della scheda video.", "The probable cause is the power supply (or a driver not answering shutdown). If the computer turns off suddenly under load, it's the power supply or the heat; if it happens in sleep, a driver: update the chipset and graphics drivers."),
            "driver" => d.DriverColpevole.Length > 0
                ? (d.Ritorno != null
                    ? BraleTra.Helpers.Loc.T("La causa è il driver {0} ({1}): la riparazione rimette la versione precedente, già nel computer.", "The cause is the driver {0} ({1}): the repair puts back the previous version, already on the computer.", d.DriverColpevole, d.Ritorno.Nome)
                    : BraleTra.Helpers.Loc.T("La causa è il driver {0}: aggiornalo dal sito del produttore; da Gestione dispositivi si vede quale dispositivo lo usa.", "The cause is the driver {0}: update it from the manufacturer's site; Device Manager shows which device uses it.", d.DriverColpevole))
                : BraleTra.Helpers.Loc.T("La causa probabile è un driver, ma il file di dump non dice quale con certezza. Aggiornare i driver installati di recente (Gestione dispositivi) è il primo passo; il punto di ripristino precedente il secondo.", "The probable cause is a driver, but the dump file doesn't say which one for certain. Updating recently installed drivers (Device Manager) is the first step; the previous restore point the second."),
            _ => BraleTra.Helpers.Loc.T("Il codice non dice una causa precisa, e il file di dump non nomina un driver con certezza: un tecnico può analizzarlo più a fondo (C:\\Windows\\Minidump).", "The code doesn't say a precise cause, and the dump file doesn't name a driver for certain: a technician can analyze it further (C:\\Windows\\Minidump)."),
        });
        // The two sentences are joined with a single space into the final explanation.
        return string.Join(" ", cosa);
    }
}
