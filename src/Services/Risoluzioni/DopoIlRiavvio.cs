using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Views;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Dopo un riavvio rilegge sul computer l'esito delle cure che ne avevano
/// bisogno: il controllo del disco, la riparazione dei file di Windows, gli
/// aggiornamenti, i lavori fatti dentro BraleTra e le diagnosi dei guai.
/// L'esito si scrive nel registro delle cure e diventa un avviso.
/// </summary>
public static class DopoIlRiavvio
{
    // Quale lettura la cura verifica dopo il riavvio
    public const string ControlloDelDisco = "chkdsk";
    /// <summary>
    /// Both disk-check and file-repair cure keys map to these strings in TipoPerCura; a stored
    /// DopoIlRiavvio that matches none of them nor a prefix is never resolved by
    /// ValutaDopoIlRiavvio.
    /// </summary>
    public const string RiparazioneFile = "integrita";
    public const string Aggiornamenti = "aggiornamenti";

    // Le letture per tipo di guaio si chiamano guaio:<chiave della cura>, e
    // quelle fatte girare dentro il processo di BraleTra lavoro:<id>
    private const string PrefissoGuaio = "guaio:";
    /// <summary>
    /// Prefixes are compared ordinally, so "Lavoro:x" or "guaio:" with other casing falls through
    /// to no reading.
    /// </summary>
    private const string PrefissoLavoro = "lavoro:";

    // Il dato della cura con la voce da segnare come annullata quando l'esito è buono
    public const string DatoAnnullaVoce = "annulla-voce";

    /// <summary>Il tipo di lettura per un lavoro fatto girare dentro il processo.</summary>
    public static string DelLavoro(string id) => PrefissoLavoro + id;
    /// <summary>
    /// With chiave "rete.dns" this gives "guaio:rete.dns", and Valuta hands "rete.dns" back to the
    /// Diagnosi callback.
    /// </summary>
    public static string DelGuaio(string chiave) => PrefissoGuaio + chiave;

    // Per la chiave di una cura, la stringa che la rilegge dopo il riavvio: le
    // cure note hanno la loro lettura, le altre il guaio della loro chiave
    public static string TipoPerCura(string chiave) => chiave switch
    {
        "disco.verifica" => ControlloDelDisco,
        "integrita.ripara" or "integrita.procedura" or "integrita.sfc" => RiparazioneFile,
        "sistema.riavvia" => Aggiornamenti,
        "smb1.spegni" => DelLavoro("smb1"),
        "memoria.test-al-riavvio" => DelLavoro("memoria"),
        _ => DelGuaio(chiave),
    };

    // Oltre questi giorni BraleTra non aspetta più un riavvio per una cura
    // rimasta sospesa
    public const int GiorniMassimi = 30;

    /// <summary>
    /// I giorni oltre il termine per cui un esito già scritto si mostra ancora come avviso.
    /// </summary>
    public const int GiorniPerNotificare = 7;

    /// <summary>L'esito dopo il riavvio di una cura, oppure null se non si può
    /// ancora dire. Passato il termine senza esito, lo dice distinguendo se il
    /// computer è stato riavviato o no.</summary>
    public static EsitoDopoIlRiavvio? Valuta(VoceCura v, LettureDopoIlRiavvio l)
    {
        // A cure with no DopoIlRiavvio never gets a result, not even the one after GiorniMassimi.
        if (v is null || l is null || string.IsNullOrEmpty(v.DopoIlRiavvio)) return null;
        // Le letture valgono solo se il computer si è avviato dopo la cura
        var esito = l.UltimoAvvio > v.Quando ? ValutaDopoIlRiavvio(v, l) : null;
        // A real result wins over the deadline: a late reading after 40 days is still reported as
        // read.
        if (esito is not null) return esito;
        // Senza esito per più giorni del termine: la cura non resta in sospeso per sempre
        return (l.Adesso - v.Quando).TotalDays > GiorniMassimi
            ? new EsitoDopoIlRiavvio
            {
                Riuscita = null,
                // Se il computer ha riavviato e non si è letto niente e se non è mai
                // stato riavviato sono due casi diversi, e il testo li tiene diversi
                Testo = l.UltimoAvvio > v.Quando
                    ? Loc.T("L'esito dopo il riavvio non si è potuto leggere in {0} giorni.", "The result after the restart couldn't be read within {0} days.", GiorniMassimi)
                    : Loc.T("In {0} giorni il computer non è stato riavviato: l'esito non si è potuto leggere.", "The computer wasn't restarted within {0} days: the result couldn't be read.", GiorniMassimi)
            }
            : null;
    }

    /// <summary>
    /// Called only when the last boot is later than the cure; every branch returns null when its
    /// reading is missing, so the cure waits for a later check.
    /// </summary>
    private static EsitoDopoIlRiavvio? ValutaDopoIlRiavvio(VoceCura v, LettureDopoIlRiavvio l)
    {
        // Used only for the text of the "check not run" case; the other texts use their own date.
        var quando = l.UltimoAvvio.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate);
        switch (v.DopoIlRiavvio)
        {
            // The event's own time must also be after the cure, otherwise the report belongs to an
            // earlier check.
            case ControlloDelDisco:
                // Il resoconto di chkdsk al riavvio dice se ci sono settori danneggiati
                if (l.ControlloDelDiscoFattoIl is { } fattoIl && fattoIl > v.Quando)
                {
                    // -1 means the report exists but the table wasn't found; 0 and positive are
                    // real counts.
                    var kb = KbInSettoriDanneggiati(l.ControlloDelDiscoResoconto);
                    string fatto = fattoIl.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate) + Loc.T(" alle ", " at ") +
                        fattoIl.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
                    // For kb -1 the detail stays empty, which is only reached when Windows still
                    // marks the drive dirty.
                    string dettaglio = kb == 0 ? Loc.T(": nessun settore danneggiato", ": no bad sectors")
                                     : kb > 0 ? Loc.T(": {0} KB in settori danneggiati, che Windows ha messo da parte", ": {0} KB in bad sectors, which Windows set aside", kb)
                                              : "";                                      // c'è, ma non si legge
                    // Come Windows segna il disco adesso
                    string segna = l.DiscoDaControllare == false ? " " + Loc.T("Windows segna il disco come in ordine.", "Windows marks the drive as clean.")
                                 : l.DiscoDaControllare == true ? " " + Loc.T("Windows segna ancora il disco come da controllare.", "Windows still marks the drive as needing a check.")
                                 : "";
                    // Unreadable report with a drive not marked dirty: unknown rather than failed.
                    // If the drive is still dirty the case falls to the failure below.
                    if (kb < 0 && l.DiscoDaControllare != true)
                        return new EsitoDopoIlRiavvio
                        {
                            Riuscita = null,       // non letto
                            Testo = Loc.T("Il controllo del disco è stato fatto al riavvio del {0}, ma il suo resoconto non si è potuto leggere: non si sa se ci sono settori danneggiati.", "The drive check ran at the restart on {0}, but its report couldn't be read: it isn't known whether there are bad sectors.", fatto) + segna
                        };
                    // Success needs both zero bad sectors and a dirty bit not set; a dirty bit of
                    // null does not block success.
                    bool riuscita = kb == 0 && l.DiscoDaControllare != true;
                    return new EsitoDopoIlRiavvio
                    {
                        Riuscita = riuscita,
                        Testo = Loc.T("Il controllo del disco è stato fatto al riavvio del {0}", "The drive check ran at the restart on {0}", fatto) + dettaglio + "." + segna +
                                (kb > 0 ? " " + Loc.T("Conviene una copia dei file importanti: un disco con settori danneggiati può peggiorare.", "A copy of the important files is advisable: a drive with bad sectors can get worse.") : "")
                    };
                }
                // Programmato e non ha girato: al riavvio non è più in attesa
                if (l.ControlloDelDiscoInAttesa == false)
                    return new EsitoDopoIlRiavvio
                    {
                        Riuscita = false,
                        Testo = Loc.T("Al riavvio del {0} il controllo del disco non risulta fatto: nella sua finestra forse non è stato confermato. Si può rilanciare dalla scheda del disco.", "At the restart on {0} the drive check doesn't appear to have run: it was probably not confirmed in its window. It can be started again from the drive card.", quando)
                    };
                // Either BootExecute couldn't be read or autochk is still scheduled: no verdict
                // yet.
                return null;

            // pending.xml present means still pending; absent cannot tell finished from undone,
            // hence Riuscita null.
            case RiparazioneFile:
                // Il pending.xml che resta dice che la riparazione è ancora in sospeso
                if (l.RiparazioneFileInSospeso == null) return null;
                return !l.RiparazioneFileInSospeso.Value
                    ? new EsitoDopoIlRiavvio { Riuscita = null, Testo = Loc.T("Dopo il riavvio la riparazione dei file di Windows non è più in sospeso: Windows l'ha finita oppure l'ha annullata, e da qui non si distingue. La verifica dei file di Windows lo dice.", "After the restart the Windows file repair is no longer pending: Windows finished it or undid it, and from here the two can't be told apart. The Windows file check can tell.") }
                    : new EsitoDopoIlRiavvio { Riuscita = false, Testo = Loc.T("Anche dopo il riavvio c'è ancora una riparazione dei file di Windows in sospeso: Windows non è riuscito a completarla. Conviene rifare la riparazione completa dei file di Windows.", "Even after the restart a Windows file repair is still pending: Windows couldn't complete it. Run the full Windows file repair again.") };

            // The pending-restart flag is checked first; only when it's false does the history
            // matter.
            case Aggiornamenti:
                // Il dato è se Windows aspetta ancora il riavvio, poi lo storico di Windows Update
                if (l.AggiornamentiAspettanoRiavvio == null) return null;
                if (l.AggiornamentiAspettanoRiavvio == true)
                    return new EsitoDopoIlRiavvio
                        { Riuscita = false, Testo = Loc.T("Windows aspetta ancora un riavvio per gli aggiornamenti: a volte ne servono due. Se dopo un altro riavvio resta, c'è la riparazione di Windows Update.", "Windows is still waiting for a restart for the updates: sometimes two are needed. If it's still there after another restart, use the Windows Update repair.") };
                // History unreadable gives an explicit unknown rather than waiting, since the
                // pending flag already says the restart was consumed.
                if (l.StoricoAggiornamenti == null)
                    return new EsitoDopoIlRiavvio
                        { Riuscita = null, Testo = Loc.T("Windows non aspetta più il riavvio per gli aggiornamenti, ma lo storico di Windows Update non si è potuto leggere: se si sono installati non è verificato.", "Windows no longer waits for a restart for the updates, but the Windows Update history couldn't be read: whether they installed isn't verified.") };
                // Only failures newer than the cure count, and the most recent one is named; older
                // failures in the history are ignored.
                var fallitoDopo = l.StoricoAggiornamenti
                    .Where(x => x.Esito == 4 && x.Quando > v.Quando)          // Esito 4 = fallito
                    .OrderByDescending(x => x.Quando)
                    .FirstOrDefault();
                // HResult is shown as 8 hex digits, e.g. -2145124329 becomes 0x80240017.
                if (fallitoDopo is not null)
                    return new EsitoDopoIlRiavvio
                    {
                        Riuscita = false,
                        Testo = Loc.T("Al riavvio Windows non ha installato {0}{1} e ha annullato le modifiche. C'è la riparazione di Windows Update.", "At the restart Windows didn't install {0}{1} and undid the changes. The Windows Update repair can help.",
                            fallitoDopo.Titolo.Length > 0 ? fallitoDopo.Titolo : Loc.T("un aggiornamento", "an update"),
                            fallitoDopo.HResult != 0 ? " (" + Loc.T("codice {0}", "code {0}", "0x" + fallitoDopo.HResult.ToString("X8")) + ")" : "")
                    };
                return new EsitoDopoIlRiavvio
                    { Riuscita = true, Testo = Loc.T("Gli aggiornamenti che aspettavano il riavvio si sono completati: Windows non aspetta più e lo storico non ha fallimenti dopo il riavvio.", "The updates that were waiting for the restart have completed: Windows no longer waits and the history has no failures after the restart.") };

            // Reached for lavoro: and guaio: strings and for any unknown text, which yields null.
            default:
                // The callback gets the id without prefix; an exception it throws counts as no
                // reading rather than a failure.
                if (v.DopoIlRiavvio.StartsWith(PrefissoLavoro, StringComparison.Ordinal))
                {
                    // Un lavoro fatto dentro a BraleTra: senza la sua lettura non c'è nulla da dire
                    try { return l.Lavoro?.Invoke(v.DopoIlRiavvio[PrefissoLavoro.Length..]); }
                    catch { return null; }
                }

                // Una cura di un guaio: si rifà la diagnosi del guaio
                if (!v.DopoIlRiavvio.StartsWith(PrefissoGuaio, StringComparison.Ordinal)) return null;
                // A diagnosis that throws, is missing or isn't Letta leaves the cure waiting.
                DiagnosiGuaio? d;
                try { d = l.Diagnosi?.Invoke(v.DopoIlRiavvio[PrefissoGuaio.Length..]); }
                catch { d = null; }
                // Only a diagnosis that actually read the system can confirm or deny the repair.
                if (d is null || !d.Letta) return null;
                if (d.InDifficolta)
                {
                    // Il problema c'è ancora
                    var primo = d.Segnali.Where(s => s.Gravita == GravitaGuaio.InDifficolta).Select(s => s.Titolo).FirstOrDefault() ?? "";
                    // Names the first InDifficolta signal; its trailing dots are trimmed so the
                    // sentence ends with one.
                    return new EsitoDopoIlRiavvio
                    {
                        Riuscita = false,
                        Testo = Loc.T("Dopo il riavvio resta un problema", "After the restart a problem remains") + (primo.Length > 0 ? ": " + primo.TrimEnd('.') + "." : ".")
                    };
                }
                // Il problema non c'è più, ma resta qualcosa da guardare
                var migliore = d.Segnali.Where(s => s.Gravita == GravitaGuaio.DaGuardare).Select(s => s.Titolo).FirstOrDefault() ?? "";
                // The problem is gone even with a DaGuardare signal left, so this still counts as
                // success.
                if (migliore.Length > 0)
                    return new EsitoDopoIlRiavvio
                    {
                        Riuscita = true,
                        Testo = Loc.T("Dopo il riavvio il problema che si voleva riparare non c'è più; resta da controllare: {0}.", "After the restart the problem to repair is gone; still to check: {0}.", migliore.TrimEnd('.'))
                    };
                // No signals of either severity: full success.
                return new EsitoDopoIlRiavvio { Riuscita = true, Testo = Loc.T("Dopo il riavvio la verifica è andata bene: il problema non c'è più.", "After the restart the check went well: the problem is gone.") };
        }
    }

    // Una riga della tabellina di chkdsk: il numero e l'unità che lo segue
    private static readonly Regex RigaKb = new(@"^[ \t]*(\d[\d.,' \u00A0\u202F]*?)[ \t\u00A0\u202F]*(\p{L}{1,3})\b", RegexOptions.Compiled);

    /// <summary>
    /// I kilobyte che chkdsk indica come «in settori danneggiati». Il numero si
    /// legge in posizione: è il quarto dato della tabellina.
    /// -1 = resoconto che non si legge.
    /// </summary>
    public static long KbInSettoriDanneggiati(string? resoconto)
    {
        // CRLF becomes LF first, so a lone CR stays part of a line and the regex must tolerate it.
        var righe = (resoconto ?? "").Replace("\r\n", "\n").Split('\n');
        // Chkdsk parla nella lingua di Windows: la tabellina si riconosce dalle
        // righe in fila che iniziano con un numero seguito dalla stessa unità,
        // almeno sette, non dalle parole
        List<string>? trovata = null;
        // Rows are grouped into runs of consecutive lines with the same unit; any other line ends
        // the run.
        var blocco = new List<string>();
        string ultimoTipo = "";
        foreach (var riga in righe)
        {
            // Group 1 is the number including thousands separators of any locale (dot, comma,
            // apostrophe, thin spaces); group 2 the unit word of 1-3 letters.
            var mr = RigaKb.Match(riga);
            // Solo righe della stessa unità, perché accanto alla tabella ci sono
            // altre righe che iniziano con un numero
            var tipo = mr.Success ? mr.Groups[2].Value : "";
            // The unit compare ignores case; a run's first row sets its unit.
            if (mr.Success && blocco.Count > 0 && string.Equals(tipo, ultimoTipo, StringComparison.OrdinalIgnoreCase)) blocco.Add(mr.Groups[1].Value);
            else { if (blocco.Count >= 7) trovata = blocco; blocco = mr.Success ? new List<string> { mr.Groups[1].Value } : new List<string>(); ultimoTipo = tipo; }
        }
        // Checked again after the loop because a table at the very end has no line to close it.
        // With several qualifying runs the last one wins.
        if (blocco.Count >= 7) trovata = blocco;
        if (trovata is null)
            return -1;
        // Only digits are kept, so "1.024 KB" or "1 024 KB" gives 1024; the fourth row is taken by
        // position, and an empty row or one over long range gives -1.
        if (!long.TryParse(new string(trovata[3].Where(char.IsDigit).ToArray()), out var kb))
            return -1;
        return kb;
    }

    /// <summary>
    /// Confronta le cure rimaste in attesa con le letture di adesso: se l'esito si
    /// vede si scrive sulla scheda, se no resta da leggere a un altro avvio.
    /// </summary>
    public static List<VoceCura> Controlla(RegistroCure registro, LettureDopoIlRiavvio l)
    {
        // Returns the cures that got a result in this pass, each both saved and updated in memory.
        var notificate = new List<VoceCura>();
        if (registro is null || l is null) return notificate;
        // Only cures still waiting: one with a result already written is never evaluated again.
        foreach (var v in registro.Elenco().Where(x => !string.IsNullOrEmpty(x.DopoIlRiavvio) && string.IsNullOrEmpty(x.EsitoDopoIlRiavvio)))
        {
            var esito = Valuta(v, l);
            // Null means "not yet": nothing is written and the cure is reconsidered at the next
            // start.
            if (esito is null) continue;
            // Saved before the linked entry is cancelled, so a failure there still leaves the
            // result on record.
            registro.ScriviEsitoDopoIlRiavvio(v.Id, esito.Testo, esito.Riuscita);
            v.EsitoDopoIlRiavvio = esito.Testo;
            v.RiuscitaDopoIlRiavvio = esito.Riuscita;
            // Un esito andato bene chiude anche la voce indicata nei dati della cura
            if (esito.Riuscita == true && v.Dati != null && v.Dati.TryGetValue(DatoAnnullaVoce, out var diProfilo) && !string.IsNullOrEmpty(diProfilo))
                registro.SegnaAnnullata(diProfilo);
            Log.Info("dopo-il-riavvio", $"{v.Chiave}: {(esito.Riuscita == true ? "ha funzionato" : esito.Riuscita == false ? "resta qualcosa" : "non letto")}");
            notificate.Add(v);
        }
        return notificate;
    }

    /// <summary>Il giro intero: le letture si fanno solo se c'è una cura in
    /// attesa, e ne escono gli avvisi da mostrare.</summary>
    public static List<(string Chiave, AvvisoDaMostrare Avviso)> Giro(
        RegistroCure registro, Func<LettureDopoIlRiavvio> leggi)
    {
        // leggi is called only when some cure waits, because the readings touch registry, event
        // log and WMI.
        if (registro is null) return new();
        if (registro.Elenco().Any(x => !string.IsNullOrEmpty(x.DopoIlRiavvio) && string.IsNullOrEmpty(x.EsitoDopoIlRiavvio)))
            Controlla(registro, leggi());
        // Notices are collected even when nothing was read, so results from earlier passes still
        // not notified show up.
        return DaNotificare(registro, DateTime.Now);
    }

    /// <summary>
    /// Gli avvisi per le cure il cui esito dopo il riavvio c'è, non è stato
    /// ancora notificato, e la cura non è più vecchia del termine più i giorni
    /// per notificare.
    /// </summary>
    public static List<(string Chiave, AvvisoDaMostrare Avviso)> DaNotificare(RegistroCure registro, DateTime adesso)
    {
        var risultato = new List<(string Chiave, AvvisoDaMostrare Avviso)>();
        if (registro is null) return risultato;
        foreach (var v in registro.Elenco().Where(x =>
            !string.IsNullOrEmpty(x.EsitoDopoIlRiavvio) && !x.NotificatoDopoIlRiavvio &&
            (adesso - x.Quando).TotalDays <= GiorniMassimi + GiorniPerNotificare))
            risultato.Add((v.Id, Notifica(v)));
        return risultato;
    }

    /// <summary>L'avviso per l'esito di una cura: livello più alto solo se non
    /// è riuscita. L'impronta è l'identificativo della cura.</summary>
    public static AvvisoDaMostrare Notifica(VoceCura v) => new()
    {
        Tipo = TipoAvviso.EsitoDiUnaCura,
        Titolo = v.RiuscitaDopoIlRiavvio == true
            ? Loc.T("Dopo il riavvio: ha funzionato", "After the restart: it worked")
            : v.RiuscitaDopoIlRiavvio == false
                ? Loc.T("Dopo il riavvio: resta qualcosa da fare", "After the restart: something is left to do")
                : Loc.T("Dopo il riavvio: esito non letto", "After the restart: result not read"),
        Testo = v.EsitoDopoIlRiavvio,
        Pagina = nameof(CosaECambiatoPage),
        Livello = v.RiuscitaDopoIlRiavvio == false ? 1 : 0,
        Impronta = v.Id
    };

    /// <summary>Le letture vere: l'ultimo avvio, se c'è ancora un chkdsk
    /// programmato, se Windows aspetta il riavvio per gli aggiornamenti, lo
    /// storico di Windows Update, la riparazione dei file in sospeso, l'ultimo
    /// resoconto di chkdsk e il dirty bit dell'unità di Windows.</summary>
    public static LettureDopoIlRiavvio LeggiDavvero(
        Func<string, DiagnosiGuaio?>? diagnosi = null,
        Func<string, EsitoDopoIlRiavvio?>? lavoro = null)
    {
        // Adesso and UltimoAvvio share one clock read moment closely enough for the day
        // comparisons.
        var l = new LettureDopoIlRiavvio { Adesso = DateTime.Now, Diagnosi = diagnosi, Lavoro = lavoro };
        // Ultimo avvio della macchina
        l.UltimoAvvio = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Un chkdsk programmato al riavvio compare in BootExecute come autochk con un'unità
        try
        {
            // The 64-bit view is forced so a 32-bit process doesn't read a redirected key.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var session = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            // A missing key or value gives null, which Valuta treats as not known.
            l.ControlloDelDiscoInAttesa = ControlloProgrammato(session?.GetValue("BootExecute") as string[]);
        }
        catch (Exception e)
        { Log.Warn("dopo-il-riavvio", "registro: " + e.Message); }
        // Item1 of a null result becomes null, leaving the update check without a verdict.
        l.AggiornamentiAspettanoRiavvio = RiavvioInAttesa.Leggi()?.Item1;
        try { l.StoricoAggiornamenti = DottoreWindowsUpdate.LeggiVociStorico(); }
        catch (Exception e) { Log.Warn("dopo-il-riavvio", "storico: " + e.Message); }
        try
        {
            // Any error leaves the property null, i.e. not read, never false.
            l.RiparazioneFileInSospeso = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS", "pending.xml"));
        }
        catch { }
        try
        {
            // L'ultimo resoconto di chkdsk scritto da Wininit nel registro eventi
            var query = new EventLogQuery("Application", PathType.LogName,
                "*[System[Provider[@Name='Microsoft-Windows-Wininit'] and (EventID=1001)]]") { ReverseDirection = true };
            using var letto = new EventLogReader(query);
            using var ultimo = letto.ReadEvent();
            if (ultimo is not null)
            {
                l.ControlloDelDiscoFattoIl = ultimo.TimeCreated;
                // The first property holds the report text; a non-string or missing one becomes an
                // empty string, read as -1 by KbInSettoriDanneggiati.
                l.ControlloDelDiscoResoconto = ultimo.Properties.Count > 0 ? ultimo.Properties[0].Value as string ?? "" : "";
            }
        }
        catch (Exception e) { Log.Warn("dopo-il-riavvio", "eventi: " + e.Message); }
        try
        {
            // Il dirty bit dell'unità di Windows, letto da WMI
            var unita = (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\").TrimEnd('\\');
            // WQL string literals need backslashes and quotes escaped; the letter comes without
            // its trailing backslash, e.g. "C:".
            var unitaWql = unita.Replace("\\", "\\\\").Replace("'", "\\'");
            using var cerca = new ManagementObjectSearcher("SELECT DirtyBitSet FROM Win32_Volume WHERE DriveLetter='" + unitaWql + "'");
            // If several volumes match, the last one read decides.
            foreach (ManagementObject o in cerca.Get())
                using (o)
                    if (o["DirtyBitSet"] is bool sporco) l.DiscoDaControllare = sporco;
        }
        catch (Exception e) { Log.Warn("dopo-il-riavvio", "disco: " + e.Message); }
        return l;
    }

    /// <summary>
    /// Il valore BootExecute dice se il controllo del disco del prossimo riavvio
    /// c'è: una voce autochk con un'unità indicata.
    /// </summary>
    internal static bool? ControlloProgrammato(string[]? bootExecute)
    {
        // Null means BootExecute unreadable, distinct from false meaning no scheduled check.
        if (bootExecute is null) return null;
        // The \??\ marks a specific volume, so the plain default "autocheck autochk *" entry does
        // not count as scheduled.
        return bootExecute.Any(r => (r ?? "").IndexOf("autochk", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                    (r ?? "").Contains(@"\??\", StringComparison.Ordinal));
    }
}
