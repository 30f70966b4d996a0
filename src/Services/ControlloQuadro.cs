/*
 * Turns a MisureControllo snapshot into the rows (VoceControllo) of the quick check, and turns
 * those rows into a summary level, a title and a one-line summary. Componi runs the section
 * builders in a fixed order, all appending to one shared list, then sorts it by severity.
 * RigheDeiDottori builds a separate list from the Windows Update result and the doctors'
 * diagnoses. Several sections drop their own row when the doctor covering the same area has
 * already read it, so a fact is not reported twice. The summary overloads that take the unanswered
 * readings wrap the plain ones, and every count leaves out rows marked Informativa.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.ViewModels;
using BraleTra.Services.Risoluzioni;
using BraleTra.Models;
using BraleTra.Services;
using BraleTra.Views;

namespace BraleTra.Services;

/// <summary>
/// Il «controllo rapido» visto bene: prende i pezzi che BraleTra legge per conto suo
/// — spazio, memoria, processore, dischi, driver, servizi, avvio, errori, batteria — e li mette
/// a confronto. Non va a controllarne dei nuovi: schiera quelli di cui già dispone, con l’esito
/// e una frase in croce ciascuno («pieno al 91%», «disco segnalato come “da sistemare”»,
/// «7 componenti hanno il driver installato da più di 3 anni»).
///
/// Le frasi e le gravità si compongono qui, e basta.
/// </summary>
public static class ControlloQuadro
{
    /// <summary>Stati e soglie della singola misura: gli stessi che usa il quadro diciotto
    /// misure, nominati qui una volta sola invece che a ogni verifica.</summary>
    public const string Ok = "ok";
    /// <summary>
    /// The middle severity: Componi sorts it second, and it raises the summary level to
    /// "da-guardare".
    /// </summary>
    public const string Verifica = "verifica";
    /// <summary>
    /// The top severity: Componi sorts it first, and a single non-informative row with it makes the
    /// summary level "da-sistemare".
    /// </summary>
    public const string Attenzione = "attenzione";
    /// <summary>
    /// AggiungiWindows adds the "last restart" row only from this many days of uptime upward, and
    /// always as Verifica. At 6 days there is no row at all.
    /// </summary>
    public const int GiorniSenzaRiavvioDaGuardare = 7;

    /// <summary>Da quanti giorni un punto di ripristino si considera vecchio.</summary>
    public const int GiorniPuntoVecchio = 30;

    /// <summary>Da qui gli eventi del registro non sono più una ventina di errori
    /// sporadici: ne segnalano uno che si ripete.</summary>
    public const int ErroriTanti = 500;

    /// <summary>
    /// Compone il quadro a partire dalle misure già raccolte. Ordinato come il quadro diciotto
    /// misure, così anche a parole tutto resta uguale: chi ha un problema alla volta ritrova a
    /// colpo d’occhio la stessa voce che gli è familiare.
    /// </summary>
    public static List<VoceControllo> Componi(MisureControllo m)
    {
        // The shared list that every section builder below appends to, in the order they are
        // called.
        var voci = new List<VoceControllo>();
        // With no snapshot the result is an empty list, which the summary methods report as "no
        // checks performed" and the level "sconosciuto".
        if (m == null) return voci;

        // The call order decides the order of rows within one severity, because the final sort is
        // stable. Swapping two calls swaps their rows on screen. The Windows Update and doctor
        // rows are not built here: RigheDeiDottori builds them.
        AggiungiDischi(voci, m);
        AggiungiSpazio(voci, m);
        AggiungiMemoriaETemperatura(voci, m);
        AggiungiReteDiSicurezza(voci, m);
        // Despite the name, this section also adds the browser, disk maintenance, memory test and
        // DNS rows, next to antivirus, firewall, network and passwords.
        AggiungiSicurezza(voci, m);
        AggiungiWindows(voci, m);
        AggiungiAvvioEDriver(voci, m);
        AggiungiBatteria(voci, m);

        // Attenzione maps to 0, Verifica to 1, and any other severity string to 2.
        // Enumerable.OrderBy is a stable sort, so rows with the same key keep their insertion
        // order. For example, [Ok disk, Verifica space, Attenzione services] becomes [services,
        // space, disk].
        return voci.OrderBy(x => x.Gravita == Attenzione ? 0 : x.Gravita == Verifica ? 1 : 2).ToList();
    }

    /// <summary>
    /// Come il livello del riepilogo, ma se qualche lettura non ha risposto un quadro
    /// altrimenti pulito non si dice «OK»: diventa «da guardare».
    /// </summary>
    public static string LivelloDelRiepilogo(List<VoceControllo> voci, IReadOnlyCollection<string>? nonLette)
    {
        // The plain level is computed first. The unanswered readings can only change an otherwise
        // reassuring result.
        string livello = LivelloDelRiepilogo(voci);
        // Only "ok" and "informazione" are downgraded. "da-sistemare", "da-guardare" and
        // "sconosciuto" pass through unchanged, as does any result when the list of unanswered
        // readings is null or empty.
        if (nonLette == null || nonLette.Count <= 0
            || (!string.Equals(livello, Ok, StringComparison.Ordinal)
                && !string.Equals(livello, "informazione", StringComparison.Ordinal)))
            return livello;

        // Example: every row is Ok but "smart" did not answer, so the level becomes "da-guardare"
        // instead of "ok", and the side menu does not show green.
        return "da-guardare";
    }

    /// <summary>
    /// Il titolo quando qualche lettura non ha risposto: se nessuna misura chiede di essere
    /// guardata, il controllo è incompleto e lo dice.
    /// </summary>
    public static string Titolo(IReadOnlyCollection<VoceControllo> voci, IReadOnlyCollection<string>? nonLette)
    {
        // With no unanswered readings, the title is exactly the plain one.
        if (nonLette == null || nonLette.Count <= 0)
            return Titolo(voci);

        // A row counts only if it is not informative and its severity is Attenzione or Verifica. A
        // null list therefore counts as nothing to do.
        bool qualcosaDaFare = voci != null && voci.Any(x => !x.Informativa
            && (string.Equals(x.Gravita, Attenzione, StringComparison.Ordinal)
                || string.Equals(x.Gravita, Verifica, StringComparison.Ordinal)));
        // If nothing asks for attention and some reading failed, the check is called incomplete.
        // This holds even for an empty or null row list, where the plain title would say "no
        // checks performed".
        if (!qualcosaDaFare)
            return Loc.T("Controllo incompleto", "Incomplete check");

        // At least one row needs checking or fixing, so the plain title already names that count,
        // and the unanswered readings are left to the summary line.
        return Titolo(voci);
    }

    /// <summary>Il riepilogo con in coda le letture che non hanno risposto.</summary>
    public static string Riepilogo(List<VoceControllo> voci, IReadOnlyCollection<string>? nonLette)
    {
        // With no unanswered readings, the summary is exactly the plain one.
        if (nonLette == null || nonLette.Count <= 0)
            return Riepilogo(voci);

        // Each internal reading key is turned into its readable name before joining. For example,
        // {"smart", "avvio lento"} becomes "salute dei dischi, avvio" in the Italian text.
        string mancanti = Loc.T("Da rileggere, non hanno risposto: {0}.", "To read again, they didn't answer: {0}.",
            string.Join(", ", nonLette.Select(NomeDellaLettura)));
        // When rows exist, the list of unanswered readings is appended after the normal summary
        // with one space between them.
        if (voci != null && voci.Count != 0)
            return Riepilogo(voci) + " " + mancanti;

        // With no rows at all, the sentence about unanswered readings is the whole summary.
        return mancanti;
    }

    /// <summary>Il nome a parole di una lettura, per dire quale non ha risposto.</summary>
    public static string NomeDellaLettura(string nome) => nome switch
    {
        "integrita" => Loc.T("file di Windows", "Windows files"),
        "driver" => Loc.T("driver", "drivers"),
        "smart" => Loc.T("salute dei dischi", "drive health"),
        "snapshot" => Loc.T("memoria e dischi", "memory and disks"),
        "temperatura" or "dottore temperatura" => Loc.T("temperatura", "temperature"),
        "sistema" => Loc.T("sicurezza e aggiornamenti", "security and updates"),
        "ripristino" => Loc.T("punti di ripristino", "restore points"),
        "copie" => Loc.T("copia dei file", "file backup"),
        "rete-casa" => Loc.T("tipo di rete", "network type"),
        "accesso-remoto" => Loc.T("accesso remoto", "remote access"),
        "smb1" => Loc.T("vecchia condivisione file", "old file sharing"),
        "password" => Loc.T("password di accesso", "sign-in password"),
        "disco" or "dischi-manutenzione" => Loc.T("manutenzione dei dischi", "disk maintenance"),
        "test-memoria" => Loc.T("test della memoria", "memory test"),
        "errori" => Loc.T("errori di Windows", "Windows errors"),
        "avvio" or "avvio lento" or "avvio sospetto" => Loc.T("avvio", "startup"),
        "batteria" or "dottore batteria" => Loc.T("batteria", "battery"),
        "stampanti" or "stampa" => Loc.T("stampa", "printing"),
        "schede di rete" or "rete" => Loc.T("rete", "network"),
        "programmi" => Loc.T("programmi", "programs"),
        "schermata blu" => Loc.T("schermata blu", "blue screen"),
        "esplora" => Loc.T("Esplora file", "File Explorer"),
        "ricerca" => Loc.T("ricerca", "search"),
        "ora" => Loc.T("ora del computer", "computer clock"),
        "sospensione" => Loc.T("sospensione", "sleep"),
        "profilo" => Loc.T("profilo utente", "user profile"),
        "spazio nascosto" => Loc.T("spazio nascosto", "hidden space"),
        "microfono/webcam" => Loc.T("microfono e webcam", "microphone and webcam"),
        "connessione" => Loc.T("connessione", "connection"),
        "processo" => Loc.T("programmi che pesano", "heavy programs"),
        "schermi" => Loc.T("schermi", "displays"),
        "lentezza" => Loc.T("lentezza", "slowness"),
        "sicurezza windows" => Loc.T("sicurezza di Windows", "Windows security"),
        "servizi" => Loc.T("servizi di Windows", "Windows services"),
        _ => nome
    };

    /// <summary>
    /// Il livello del riepilogo dal quale cade il colore da dare a «Controllo rapido»
    /// nel menu laterale. «OK» è verde; «da guardare» è ambra come «Nessun riavvio da…», l’avviso
    /// che già c’è più sotto: niente colore nuovo, la stessa ambra che dice le stesse cose.
    ///
    /// Conta le voci col loro livello intero: «verifica» non è più una gravità di una misura da
    /// una voce sola, è il livello del riepilogo, e dal riepilogo dipende solo il colore.
    /// </summary>
    public static string LivelloDelRiepilogo(List<VoceControllo> voci)
    {
        // A null list is treated as empty. Informative rows are set aside so they never raise or
        // lower the level.
        var dellaStoria = (voci ?? new List<VoceControllo>()).Where(x => !x.Informativa).ToList();
        // When no rows are left, "informazione" means there were rows but all of them were
        // informative, and "sconosciuto" means there were no rows at all.
        if (dellaStoria.Count == 0)
            return voci != null && voci.Count > 0 ? "informazione" : "sconosciuto";

        // Attenzione wins over Verifica, and Verifica over Ok. Any severity string other than
        // these two ends up as "ok".
        if (dellaStoria.Any(x => x.Gravita == Attenzione)) return "da-sistemare";
        if (dellaStoria.Any(x => x.Gravita == Verifica)) return "da-guardare";
        return Ok;
    }

    /// <summary>
    /// Il titolo della pagina e quello del menu ripetono quello che c'è sotto, le stesse parole
    /// invece di decorare.
    /// </summary>
    public static string Titolo(IReadOnlyCollection<VoceControllo> voci)
    {
        // Null and empty lists give the same "no checks performed" title.
        if (voci == null || voci.Count == 0)
            return Loc.T("Nessun controllo eseguito", "No checks performed");

        // Only non-informative rows are counted for the title. Informative ones are described only
        // in the summary line.
        var dellaStoria = voci.Where(x => !x.Informativa).ToList();
        // Every row is informative, so there is nothing to grade.
        if (dellaStoria.Count == 0)
            return Loc.T("Nessuna misura da controllare", "No measurements to check");

        // Only the worst severity is named. With 2 Attenzione and 3 Verifica rows, the title is "2
        // misure da sistemare", and the three to check are not mentioned here.
        var attenzione = dellaStoria.Count(x => x.Gravita == Attenzione);
        // Loc.N receives the count with a singular and a plural text in each language. The count
        // fills {0}, so 3 gives "3 misure da sistemare".
        if (attenzione > 0)
            return Loc.N(attenzione, "1 misura da sistemare", "{0} misure da sistemare",
                "1 measurement needs fixing", "{0} measurements need fixing");

        // Reached only when no row is Attenzione, so this is the number of rows to check.
        int daGuardare = dellaStoria.Count(x => x.Gravita == Verifica);
        if (daGuardare > 0)
            return Loc.N(daGuardare, "1 misura da controllare", "{0} misure da controllare",
                "1 measurement needs checking", "{0} measurements need checking");

        // Every non-informative row has a severity other than Attenzione or Verifica.
        return Loc.T("Tutte OK", "All OK");
    }

    /// <summary>Una riga sola, per non ripetere quello che c’è già scritto sotto in ogni voce.</summary>
    public static string Riepilogo(List<VoceControllo> voci)
    {
        // Same wording as the title for no rows, with a closing period because this is a sentence.
        if (voci == null || voci.Count == 0)
            return Loc.T("Nessun controllo eseguito.", "No checks performed.");

        // Informative rows are counted apart and named in a sentence of their own, so they never
        // show up among the OK rows.
        var informativi = voci.Count(x => x.Informativa);

        // Example: 5 rows, 2 of them informative. The first part describes the 3 remaining rows,
        // and "2 sono solo informazioni." is appended. If all 5 are informative, the first part
        // becomes "Nessuna misura da controllare.".
        if (informativi > 0)
            return RiepilogoSenza(voci.Where(x => !x.Informativa).ToList())
                   + " " + Loc.N(informativi, "1 è solo un’informazione.", "{0} sono solo informazioni.",
                       "1 is for information only.", "{0} are for information only.");

        // With no informative rows, the whole list is described as is.
        return RiepilogoSenza(voci);
    }

    /// <summary>
    /// Builds the sentence for rows that are already free of informative ones. {0} is the total,
    /// and the later placeholders are the OK, to-check and to-fix counts in the order they are
    /// passed.
    /// </summary>
    private static string RiepilogoSenza(List<VoceControllo> voci)
    {
        // Only reached when every row was informative. Riepilogo has already handled the null and
        // empty cases.
        if (voci.Count == 0) return Loc.T("Nessuna misura da controllare.", "No measurements to check.");

        int attenzione = voci.Count(x => x.Gravita == Attenzione);
        int daGuardare = voci.Count(x => x.Gravita == Verifica);
        // OK is the remainder, so any severity string other than the two counted ones is reported
        // as OK.
        int ok = voci.Count - attenzione - daGuardare;

        // Niente elenco nella riga di riepilogo: i livelli si dicono a parole.
        if (attenzione == 0 && daGuardare == 0)
            return Loc.N(voci.Count, "1 misura: OK.", "{0} misure: tutte OK.",
                "1 measurement: OK.", "{0} measurements: all OK.");
        // Example: 6 rows, 2 Verifica and none Attenzione give ok = 4 and "6 misure: 4 OK, 2 da
        // controllare, nessuna da sistemare.".
        if (attenzione == 0)
            return Loc.N(voci.Count, "1 misura: {1} OK, {2} da controllare, nessuna da sistemare.",
                "{0} misure: {1} OK, {2} da controllare, nessuna da sistemare.",
                "1 measurement: {1} OK, {2} need checking, none need fixing.",
                "{0} measurements: {1} OK, {2} need checking, none need fixing.", ok, daGuardare);
        // Rows to fix but none to check. The "to check" part is left out instead of being written
        // as zero.
        if (daGuardare == 0)
            return Loc.N(voci.Count, "1 misura: {1} OK, {2} da sistemare.", "{0} misure: {1} OK, {2} da sistemare.",
                "1 measurement: {1} OK, {2} need fixing.", "{0} measurements: {1} OK, {2} need fixing.",
                ok, attenzione);
        // Both kinds are present. For example, 7 rows with 1 Verifica and 2 Attenzione give "7
        // misure: 4 OK, 1 da controllare, 2 da sistemare.".
        return Loc.N(voci.Count, "1 misura: {1} OK, {2} da controllare, {3} da sistemare.",
            "{0} misure: {1} OK, {2} da controllare, {3} da sistemare.",
            "1 measurement: {1} OK, {2} need checking, {3} need fixing.",
            "{0} measurements: {1} OK, {2} need checking, {3} need fixing.", ok, daGuardare, attenzione);
    }

    // ===================================================================== dischi

    private static void AggiungiDischi(List<VoceControllo> v, MisureControllo m)
    {
        // Every branch below adds at most one row under this area and returns, so the drive
        // section never lists more than one row.
        var area = Loc.T("Dischi", "Drives");

        // Due letture diverse: lo stato generale che Windows dà a ogni disco e i contatori
        // SMART. La voce di Windows esce solo quando lo SMART non ha già qualcosa da dire.
        bool smartGravi = m.SmartLetto == true && ((m.DischiInPreguasto ?? 0) > 0
                                                   || (m.SettoriRiallocati ?? 0) > 0
                                                   || (m.SettoriInAttesa ?? 0) > 0
                                                   || (m.SegnalazioniDischi ?? 0) > 0);

        // Windows' own health row is used only when its worst status is Warning or above and SMART
        // has nothing serious. If SMART was never read but Windows warns, this row still appears.
        if (m.SaluteWindowsPeggiore >= DiskHealth.Warning && !smartGravi)
        {
            // Without a drive name the text falls back to a generic "un disco".
            string nome = string.IsNullOrWhiteSpace(m.DiscoWindowsDaGuardare)
                ? Loc.T("un disco", "a drive") : m.DiscoWindowsDaGuardare!;
            // Critical becomes Attenzione and shows the "to fix" wording. Any other status in this
            // branch becomes Verifica with the "to check" wording.
            bool critico = m.SaluteWindowsPeggiore == DiskHealth.Critical;
            // The fix offered is the file backup, the same one the SMART failure rows offer.
            v.Add(new VoceControllo {
                Area = area,
                Titolo = Loc.T("Salute dei dischi", "Disk health"),
                Esito = critico
                    ? Loc.T("Windows segnala {0} come “{1}”.", "Windows reports {0} as “{1}”.", nome, ParoleDegliStati.DaSistemare)
                    : Loc.T("Windows segnala {0} come “{1}”.", "Windows reports {0} as “{1}”.", nome, ParoleDegliStati.DaControllare),
                Perche = Loc.T("È lo stato generale che Windows legge per ogni disco, lo stesso che conta nel punteggio. I contatori di dettaglio (SMART) non aggiungono altro. Una copia dei file è prudente.",
                    "It's the overall status Windows reads for each drive, the same one that counts in the score. The detailed counters (SMART) add nothing more. Backing up your files is a good idea."),
                Gravita = critico ? Attenzione : Verifica,
                // Il dato è di Windows, la cura è la stessa del dato SMART: i due
                // esiti arrivano entrambi da un disco che chiede di essere copiato.
                Risoluzione = "backup.copia"
            });
            // The return keeps the SMART branches below from adding a second row for the same
            // drives.
            return;
        }

        // Without a SMART reading there is no drive row at all, not even an OK one.
        if (m.SmartLetto != true) return;

        // The drive name goes inside parentheses with a leading space, or is an empty string.
        // Either way it can be placed straight before the period of the sentence.
        string dischi = string.IsNullOrWhiteSpace(m.DiscoDaGuardare) ? "" : " (" + m.DiscoDaGuardare + ")";

        // A pre-failure warning from the drive outranks sector counts and counters, so it is
        // checked first and ends the section.
        if ((m.DischiInPreguasto ?? 0) > 0)
        {
            // In the plural case the text shows the number of drives and leaves out the name
            // suffix. For example, 2 gives "2 dischi segnalano il rischio di guasto.".
            v.Add(new VoceControllo {
                Area = area,
                Titolo = Loc.T("Salute dei dischi", "Disk health"),
                Esito = m.DischiInPreguasto == 1
                    ? Loc.T("Un disco segnala il rischio di guasto{0}.", "One drive reports a failure risk{0}.", dischi)
                    : Loc.T("{0} dischi segnalano il rischio di guasto.", "{0} drives report a failure risk.", m.DischiInPreguasto!),
                Perche = Loc.T("Questo avviso lo alza il disco stesso, non il programma. Copiare subito i dati che contano è la cosa più urgente.",
                    "The drive itself raises this warning, not the program. Copying the data that matters is the most urgent step."),
                Gravita = Attenzione,
                Risoluzione = "backup.copia"
            });
            // Any reallocated or pending sectors are already covered by the pre-failure row just
            // added.
            return;
        }

        // Missing counters count as zero, so only sector counts actually read can produce this
        // row.
        int riallocati = m.SettoriRiallocati ?? 0;
        int inAttesa = m.SettoriInAttesa ?? 0;

        // Either count above zero is enough. For example, 0 reallocated and 3 pending gives "0
        // riallocati, 3 in attesa (nome).".
        if (riallocati > 0 || inAttesa > 0)
        {
            // DischiDaSistemare decides everything together. When true, the row is Attenzione, has
            // no link and offers the backup fix. Otherwise it is Verifica, links to the trend page
            // and offers no fix.
            v.Add(new VoceControllo {
                Area = area,
                Titolo = Loc.T("Settori danneggiati", "Damaged sectors"),
                Esito = Loc.T("{0} riallocati, {1} in attesa{2}.", "{0} reallocated, {1} pending{2}.", riallocati, inAttesa, dischi),
                Perche = (m.DischiDaSistemare == true)
                    ? Loc.T("Ci sono settori instabili, o il numero sta salendo: sono dati che il disco fatica a rileggere. Conviene copiare subito i file che contano.",
                        "There are unstable sectors, or the number is rising: the drive is struggling to read some data. Copy the files that matter right away.")
                    : Loc.T("Qualche settore sostituito capita e non è un guasto. Conta se il numero aumenta nel tempo: per questo viene registrato ogni giorno.",
                        "A few replaced sectors are OK and aren't a failure. What matters is whether the number grows over time: that's why it's recorded daily."),
                Gravita = (m.DischiDaSistemare == true) ? Attenzione : Verifica,
                // Se il disco va sistemato la cura è la copia; altrimenti conta
                // l'andamento, e lì la pagina giusta è quella che lo mostra.
                Azione = (m.DischiDaSistemare == true) ? "" : Loc.T("Vedi l’andamento", "See the trend"),
                Destinazione = (m.DischiDaSistemare == true) ? null : typeof(PrevisionePage),
                Risoluzione = (m.DischiDaSistemare == true) ? "backup.copia" : ""
            });
            // Once the sector row is added, the generic counter reports below are not repeated.
            return;
        }

        // Reached only with no pre-failure warning and no damaged sectors. Missing reports count
        // as zero.
        int segnalazioni = m.SegnalazioniDischi ?? 0;
        // Singular and plural differ. With one report the name suffix fills {0}; with more, the
        // count fills {0} and the suffix fills {1}.
        if (segnalazioni > 0)
        {
            // Non «parametri di sicurezza»: lo SMART non misura la sicurezza di nulla.
            v.Add(new VoceControllo {
                Area = area,
                Titolo = Loc.T("Salute dei dischi", "Disk health"),
                Esito = segnalazioni == 1
                    ? Loc.T("1 segnalazione dai contatori del disco{0}.", "1 report from the drive's counters{0}.", dischi)
                    : Loc.T("{0} segnalazioni dai contatori dei dischi{1}.", "{0} reports from the drives' counters{1}.", segnalazioni, dischi),
                Perche = Loc.T("Sono i contatori interni (SMART) che il disco tiene su sé stesso: lo stesso elenco, con il dettaglio e cosa fare, sta in Hardware e dischi.",
                    "These are the internal counters (SMART) the drive keeps about itself. The same list, with details and what to do, is in Hardware and disks."),
                Gravita = (m.DischiDaSistemare == true) ? Attenzione : Verifica,
                Azione = Loc.T("Vedi i dischi", "See the drives"),
                Destinazione = typeof(PrevisionePage)
            });
            // A counter report already says the drives were looked at, so the "all fine" row below
            // must not follow it.
            return;
        }

        // Reached only when SMART was read and every counter is zero or missing.
        v.Add(new VoceControllo {
            Area = area,
            Titolo = Loc.T("Salute dei dischi", "Disk health"),
            Esito = Loc.T("Nessun settore danneggiato, nessun allarme dal disco.", "No damaged sectors, no alerts from the drive."),
            Perche = Loc.T("Letto dai contatori interni del disco (SMART), quelli che il disco tiene su sé stesso.",
                "Read from the drive's own internal counters (SMART)."),
            Gravita = Ok
        });
    }

    // ======================================================================== spazio

    private static void AggiungiSpazio(List<VoceControllo> v, MisureControllo m)
    {
        // Without a reading for the fullest drive, no space row is added.
        if (m.DiscoPiuPienoUsatoPercento == null) return;

        // Only shown, rounded to whole percent. The severity is worked out from free and total
        // space, not from this percentage.
        double usato = m.DiscoPiuPienoUsatoPercento.Value;
        // A missing or blank name is replaced by the generic word "Disco".
        string nome = string.IsNullOrWhiteSpace(m.DiscoPiuPienoNome) ? Loc.T("Disco", "Drive") : m.DiscoPiuPienoNome!;
        // The "free space" sentence is appended only when the free amount is known. Otherwise the
        // text ends at the percentage.
        string liberi = m.DiscoPiuPienoLiberiGb != null
            ? Loc.T(" Restano {0} liberi.", " {0} free.", TestiVitali.Gb(m.DiscoPiuPienoLiberiGb.Value)) : "";

        // The pattern `is > 0` is false for both null and zero, so an unknown or zero total skips
        // the shared disk-level rule and the row becomes Ok. A missing free amount is passed as 0.
        string livello = (m.DiscoPiuPienoTotaleGb is > 0)
            ? HealthScoreService.LivelloDelDisco(m.DiscoPiuPienoLiberiGb ?? 0, m.DiscoPiuPienoTotaleGb.Value)
            : ControlloQuadro.Ok;

        // The disk-level words map onto row severities: "da-sistemare" becomes Attenzione,
        // "da-guardare" becomes Verifica, and anything else becomes Ok.
        string gravita = livello == "da-sistemare" ? Attenzione
                         : livello == "da-guardare" ? Verifica : Ok;

        // Example: drive C: at 91.4% with 12 GB free gives "C: pieno al 91%." followed by the free
        // space text from TestiVitali.Gb.
        var voce = new VoceControllo {
            Area = Loc.T("Spazio", "Disk space"),
            Titolo = Loc.T("Spazio su disco", "Disk space"),
            Esito = Loc.T("{0} pieno al {1}%.", "{0} is {1}% full.", nome, usato.ToString("0")) + liberi,
            Gravita = gravita
        };

        // A drive with room gets only an explanation, with no action and no link.
        if (gravita == Ok)
        {
            voce.Perche = Loc.T("C’è margine: con questo spazio libero Windows lavora senza problemi.", "There's room: with this much free space, Windows runs smoothly.");
        }
        else
        {
            // Attenzione and Verifica share the action and link below but get different
            // explanations.
            voce.Perche = gravita == Attenzione
                ? Loc.T("Con il disco quasi pieno Windows rallenta e gli aggiornamenti possono fallire.", "With the disk nearly full, Windows slows down and updates can fail.")
                : Loc.T("Si sta riempiendo: sotto il {0}% libero Windows rallenta e gli aggiornamenti possono fallire. Conviene liberare spazio prima di arrivarci.", "It's filling up: below {0}% free, Windows slows down and updates can fail. It's best to free up space before then.",
                    10.ToString());
            // This default invitation to free space may be replaced just below if the cleanup was
            // already done.
            voce.Azione = Loc.T("Libera spazio", "Free up space");
            voce.Destinazione = typeof(PuliziaPage);

            // Se la pulizia è già stata fatta, la voce indica il passo successivo
            // invece di ripetere lo stesso invito.
            var letture = new MisureDelleAzioni
            {
                ByteDaPulire = InventarioPulizia.SePronta()?.ByteTemporaneiDiSistema
            };
            // GiaFatta receives the action key for the space area and the bytes still to clean.
            // These bytes are null when the cleanup inventory is not ready. When it returns true,
            // the next step overrides the default action.
            if (AzioniFatte.Correnti.GiaFatta("area:spazio", letture,
                    out var passo, out bool gia))
            {
                // If GiaFatta returns true but gives no next step, the action becomes empty and
                // the link null, and the explanation set above stays.
                voce.Azione = passo?.Azione ?? "";
                voce.Destinazione = passo?.Pagina;
                // The explanation is replaced only when there is a next step to describe.
                if (passo != null) voce.Perche = passo.Frase;
            }
        }

        // The row is added in all three severities. Only the explanation and the action change.
        v.Add(voce);
    }

    // ====================================================== memoria e temperatura

    private static void AggiungiMemoriaETemperatura(List<VoceControllo> v, MisureControllo m)
    {
        // La stessa media che legge il quadro: conta quella di oggi, non lo spicchio del momento.
        if (m.MemoriaUsataPercento != null)
        {
            // The current share of memory in use, shown in brackets as "now" when the day average
            // exists.
            double uso = m.MemoriaUsataPercento.Value;
            // The value -1 means there is no day average. The Esito below checks `reale >= 0` to
            // choose its wording.
            double reale = m.MemoriaDelGiorno ?? -1;
            // The large number shown next to "today's average" comes from the dashboard's rule, so
            // the check and the dashboard show the same figure.
            double numero = DashboardViewModel.NumeroGrandeDellaMemoria(uso, reale);
            // The total is appended as " su X." only when known. Otherwise the row text ends
            // without it.
            var tot = m.MemoriaTotaleGb != null
                ? Loc.T(" su {0}.", " of {0}.", TestiVitali.MemoriaTotale(m.MemoriaTotaleGb.Value))
                : "";
            // The dashboard's level decides, and memory can only be Verifica or Ok, never
            // Attenzione.
            string gravita = DashboardViewModel.LivelloDellaMemoria(uso, reale) == "da-guardare"
                ? Verifica : Ok;

            // SoloDaSapere follows the dashboard's judgement "informazione". Esito shows "Media di
            // oggi A% (adesso B%)" when the day average exists, or just the current value
            // otherwise.
            var voce = new VoceControllo {
                Area = Loc.T("Memoria", "Memory"),
                Titolo = Loc.T("Memoria in uso", "Memory in use"),
                SoloDaSapere = DashboardViewModel.GiudizioDellaMemoria(uso, reale) == "informazione",
                Esito = (reale >= 0
                    ? Loc.T("Media di oggi {0}% (adesso {1}%)", "Today's average {0}% (now {1}%)",
                        numero.ToString("0"), Math.Round(uso).ToString("0"))
                    : Loc.T("In questo momento è al {0}%", "Right now it's at {0}%", uso.ToString("0"))) + tot,
                Gravita = gravita,
                Perche = gravita == Ok
                    ? Loc.T("La memoria libera è quella che tiene il computer reattivo.", "Free memory is what keeps the computer responsive.")
                    : Loc.T("È carica: se sale ancora, Windows si appoggia al disco e tutto rallenta. Chiudere qualche programma aiuta.", "It's busy: if it climbs further, Windows falls back on the disk and everything slows down. Closing a few programs helps.")
            };
            // Ha una sua scheda, coi programmi che la occupano: è il posto a cui mandare.
            if (gravita != Ok)
            {
                // Only a memory row that needs checking links to the running-programs page. An Ok
                // row has no action.
                voce.Azione = Loc.T("Vedi i programmi aperti", "See running programs");
                voce.Destinazione = typeof(ProcessesPage);
            }
            v.Add(voce);
        }

        // This return comes after the memory row on purpose: missing temperature only cuts the
        // temperature part, and the memory row has already been added.
        if (m.CpuGradi == null) return;

        // Se il dottore della Temperatura l'ha già letta, la voce la dà lui: qui non si ripete.
        if (m.Temperatura != null && m.Temperatura.Letta) return;

        // The processor temperature in degrees Celsius, as read for the quick check.
        double gradi = m.CpuGradi.Value;
        // The thresholds are 95 and up for Attenzione, 85 up to below 95 for Verifica, and Ok
        // below that. For example, 90.4 gives Verifica and is shown as "90 °C".
        string livello = gradi >= 95 ? Attenzione : gradi >= 85 ? Verifica : Ok;

        // The explanations quote 85 and 95 as literals, the same values as the thresholds above.
        // Changing a threshold means changing the text too.
        v.Add(new VoceControllo {
            Area = Loc.T("Temperatura", "Temperature"),
            Titolo = Loc.T("Temperatura del processore", "Processor temperature"),
            Esito = Loc.T("{0} °C in questo momento.", "{0} °C right now.", gradi.ToString("0")),
            Perche = livello == Ok
                ? Loc.T("Un processore lavora bene fino a circa {0} °C.", "A processor works fine up to about {0} °C.", 85.ToString("0"))
                : livello == Attenzione
                    ? Loc.T("Da qui in su il processore si rallenta da solo per non scaldare. Spesso la causa è la polvere nelle ventole.", "Above this, the processor slows itself down to avoid overheating. Dust in the fans is often the cause.")
                    : Loc.T("È caldo ma sotto la soglia in cui si rallenta da solo ({0} °C): da controllare, soprattutto se resta così a computer fermo.", "It's warm but below the point where it slows itself down ({0} °C): needs checking, especially if it stays like this when the computer is idle.", 95.ToString("0")),
            Gravita = livello
        });
    }

    // ===================== la rete di sicurezza: copie e ripristino =====================

    private static void AggiungiReteDiSicurezza(List<VoceControllo> v, MisureControllo m)
    {
        // Only the restore point row uses this area. The backup row brings its own.
        var area = Loc.T("Ripristino", "Restore");

        // The backup row is built by CopiaDeiFile from the copy reading and may be null, in which
        // case nothing is added.
        var voceCopia = CopiaDeiFile.Voce(m.Copie);
        if (voceCopia != null) v.Add(voceCopia);

        // A complete restore measurement is preferred. Without it, DaiCampi rebuilds one from the
        // loose snapshot fields.
        var r = m.Ripristino ?? DaiCampi(m);
        // The judgement is made against the current local time, so the age of the last point is
        // measured as of now.
        VerdettoRipristino giudizio = StatoDelRipristino.Giudica(r, DateTime.Now);
        // An unread restore state adds no row. This does not stop the backup row, which was
        // already added above.
        if (giudizio.Stato == "nonletto") return;

        // Title, result and explanation come straight from the verdict. Only the severity is
        // narrowed: any level other than Verifica becomes Ok.
        var voce = new VoceControllo
        {
            Area = area,
            Titolo = giudizio.Titolo,
            Esito = giudizio.Esito,
            Perche = giudizio.Perche,
            Gravita = giudizio.Livello == Verifica ? Verifica : Ok
        };
        // The action and the link to the restore point page appear only when the verdict asks to
        // be reported.
        if (giudizio.DaSegnalare)
        {
            voce.Azione = giudizio.Azione;
            // The action text comes from the verdict, but the destination is always the restore
            // point page.
            voce.Destinazione = typeof(RestorePointPage);
        }

        // The restore row always follows the backup row, so the two stay together when they share
        // a severity.
        v.Add(voce);
    }

    /// <summary>
    /// Ricompone la misura del ripristino dai campi dell'istantanea.
    /// </summary>
    internal static MisuraRipristino DaiCampi(MisureControllo m)
    {
        // RipristinoAttivo is three-valued: true gives Attiva, false gives Spenta plus the "off"
        // criterion, and null gives NonNoto with no criterion. A null point count marks the
        // reading as failed and counts as 0 points. The last point is rebuilt by going back that
        // many days from now, so 12 days gives DateTime.Now.AddDays(-12).
        return new MisuraRipristino
        {
            Disco = StatoDelRipristino.DiscoDiWindows(),
            Criterio = m.RipristinoAttivo == false ? RestorePointService.CriterioSpento() : null,
            Protezione = m.RipristinoAttivo == true
                ? RestorePointService.StatoProtezione.Attiva
                : m.RipristinoAttivo == false
                    ? RestorePointService.StatoProtezione.Spenta
                    : RestorePointService.StatoProtezione.NonNoto,
            LetturaRiuscita = m.PuntiDiRipristino != null,
            Punti = m.PuntiDiRipristino ?? 0,
            Ultimo = m.GiorniDallUltimoPunto != null
                ? DateTime.Now.AddDays(-m.GiorniDallUltimoPunto.Value)
                : null,
            PcGestito = m.PcGestito
        };
    }

    // =========================== sicurezza: antivirus, firewall, rete, password ===========================

    private static void AggiungiSicurezza(List<VoceControllo> v, MisureControllo m)
    {
        // Only the Windows 11 requirements row and the encryption row use this area. The
        // helper-built rows bring their own.
        var area = Loc.T("Sicurezza", "Security");

        // The antivirus row also weighs whether the PC is managed and whether the signatures are
        // old. The helper may return null, and then no row is added.
        var voceAntivirus = ProtezioneDiBase.VoceAntivirus(m.AntivirusAttivo, m.AntivirusNome, m.PcGestito, m.AntivirusFirmeVecchie);
        if (voceAntivirus != null) v.Add(voceAntivirus);

        // Every single-row helper in this section returns a row or null, and only non-null rows
        // are added.
        var voceFirewall = ProtezioneDiBase.VoceFirewall(m.Firewall);
        if (voceFirewall != null) v.Add(voceFirewall);

        // Il tipo di rete conta una volta sola, in una voce sua.
        var voceRete = ReteDiCasa.Voce(m.TipoDiRete);
        // The network type gets exactly one row here, from its own helper.
        if (voceRete != null) v.Add(voceRete);

        // Accesso remoto al computer.
        var voceDesktopRemoto = AccessoRemoto.Voce(m.AccessoRemoto);
        // Remote access to the computer gets a row of its own, from its helper.
        if (voceDesktopRemoto != null) v.Add(voceDesktopRemoto);

        // Vecchia condivisione Windows (SMBv1).
        var voceSmb1 = Smb1Acceso.Voce(m.Smb1);
        // The old file sharing protocol gets a row of its own, from its helper.
        if (voceSmb1 != null) v.Add(voceSmb1);

        // Le password di accesso: quelle della pagina Password.
        v.AddRange(PasswordDiAccesso.Voci(m.Password));

        // The browser row comes from its helper and is added only when the helper returns one.
        var voceBrowser = BrowserImposto.Voce(m.Browser);
        if (voceBrowser != null) v.Add(voceBrowser);

        // La manutenzione dei dischi.
        v.AddRange(DischiManutenzione.Voci(m.Dischi));

        // L'autodiagnosi della memoria di Windows, dalla pagina Test della memoria.
        var voceMemoria = TestDellaMemoria.Voce(m.TestMemoria);
        // The row for Windows' memory self-test comes from its helper and may be null.
        if (voceMemoria != null) v.Add(voceMemoria);

        // DNS lento.
        var voceDns = DnsLento.Voce(m.Dns);
        // The slow DNS row comes from its helper and may be null.
        if (voceDns != null) v.Add(voceDns);

        // Requisiti di Windows 11: TPM e Avvio protetto. Se una delle due letture
        // non risponde, la voce non si fabbrica a metà.
        if (m.TpmAttivo != null && m.AvvioProtettoAttivo != null)
        {
            // Both readings must be true for the "requirements met" wording.
            bool ok = m.TpmAttivo.Value && m.AvvioProtettoAttivo.Value;
            // The result names which of the four combinations applies. The severity is Ok in every
            // case, because these only matter for an upgrade to Windows 11.
            v.Add(new VoceControllo {
                Area = area,
                Titolo = Loc.T("Requisiti di Windows 11", "Windows 11 requirements"),
                Esito = ok
                    ? Loc.T("TPM e Avvio protetto attivi.", "TPM and Secure Boot are on.")
                    : m.TpmAttivo.Value
                        ? Loc.T("TPM attivo, Avvio protetto spento.", "TPM on, Secure Boot off.")
                        : m.AvvioProtettoAttivo.Value
                            ? Loc.T("Avvio protetto attivo, TPM non attivo.", "Secure Boot on, TPM not active.")
                            : Loc.T("TPM e Avvio protetto non attivi.", "TPM and Secure Boot are not active."),
                Perche = ok
                    ? Loc.T("Sono i due requisiti che Windows 11 pretende: questo computer li ha.", "These are the two things Windows 11 requires, and this computer has them.")
                    : Loc.T("Non è un guasto: sono due interruttori del BIOS. Servono solo per passare a Windows 11.", "It's not a fault: they're two BIOS settings. They only matter for upgrading to Windows 11."),
                Gravita = Ok
            });
        }

        // Cifratura (BitLocker): acceso è una riga informativa; spento non si segnala.
        if (m.BitLockerAttivo == true
            && (m.SicurezzaWindows == null || !m.SicurezzaWindows.Letta))
        {
            // Se il dottore Sicurezza di Windows ha letto, la cifratura la dice lui.
            v.Add(new VoceControllo
            {
                Area = area,
                Titolo = Loc.T("Cifratura del disco", "Disk encryption"),
                Esito = Loc.T("BitLocker è attivo sul disco di sistema.", "BitLocker is on for the system drive."),
                Perche = Loc.T("I dati restano illeggibili a chi smonta il disco. La chiave di recupero va conservata in un posto sicuro: senza, i dati non si recuperano.", "The data stays unreadable to anyone who removes the drive. Keep the recovery key somewhere safe: without it, the data can't be recovered."),
                Gravita = Ok
            });
        }
    }

    // =============================================================== la salute delle componenti

    /// <summary>
    /// I verdetti che restano fuori dalle «Misure del controllo rapido»: l’esito del
    /// controllo di Windows Update e i giudizi dei dottori, area per area.
    /// </summary>
    public static List<VoceControllo> RigheDeiDottori(MisureControllo m)
    {
        // Kept apart from Componi, so these rows are neither sorted by severity nor counted in the
        // summaries built from Componi's result.
        var righe = new List<VoceControllo>();
        // With no snapshot there are no doctor rows.
        if (m == null) return righe;
        // Windows Update always comes first, followed by the doctors in the fixed order of
        // AggiungiGuaiDelDottore.
        AggiungiWindowsUpdate(righe, m);
        AggiungiGuaiDelDottore(righe, m);
        return righe;
    }

    /// <summary>
    /// Calls AggiungiGuaio once per doctor, passing the area, the title, the sentence for a clean
    /// result and an optional fallback fix key. The order of the calls is the order of the rows.
    /// </summary>
    private static void AggiungiGuaiDelDottore(List<VoceControllo> v, MisureControllo m)
    {
        // The network doctor is the first of five that pass a fallback fix key. It is used only
        // when the diagnosis offers no fix of its own.
        AggiungiGuaio(v, m.Rete, Loc.T("Rete", "Network"), Loc.T("Rete e internet", "Network and internet"),
            Loc.T("La rete funziona.", "The network is working."), "rete.ripristina");
        AggiungiGuaio(v, m.Audio, Loc.T("Audio", "Audio"), Loc.T("Audio", "Audio"),
            Loc.T("L'audio è OK.", "Audio is OK."), "audio.ripara");
        AggiungiGuaio(v, m.Stampa, Loc.T("Stampa", "Printing"), Loc.T("Stampa", "Printing"),
            Loc.T("La stampa è OK.", "Printing is OK."), "stampa.ripara");
        AggiungiGuaio(v, m.Usb, Loc.T("USB", "USB"), Loc.T("Porte USB", "USB ports"),
            Loc.T("Le porte USB sono OK.", "The USB ports are OK."), "usb.ripara");
        AggiungiGuaio(v, m.Bluetooth, Loc.T("Bluetooth", "Bluetooth"), Loc.T("Bluetooth", "Bluetooth"),
            Loc.T("Il Bluetooth è OK.", "Bluetooth is OK."), "bluetooth.ripara");
        // From the video doctor onward the fallback key is null, so these rows get a fix only from
        // the diagnosis itself.
        AggiungiGuaio(v, m.Video, Loc.T("Video", "Video"), Loc.T("Scheda video", "Graphics card"),
            Loc.T("La scheda video è OK.", "The graphics card is OK."), null);
        AggiungiGuaio(v, m.Temperatura, Loc.T("Temperature", "Temperatures"), Loc.T("Temperature", "Temperatures"),
            Loc.T("Temperature OK.", "Temperatures are OK."), null);
        AggiungiGuaio(v, m.App, Loc.T("Programmi", "Programs"), Loc.T("Programmi che si chiudono da soli", "Programs that crash"),
            Loc.T("Nessun programma si è chiuso da solo.", "No programs crashed."), null);
        AggiungiGuaio(v, m.SchermataBlu, Loc.T("Stabilità", "Stability"), Loc.T("Schermate blu", "Blue screens"),
            Loc.T("Nessuna schermata blu.", "No blue screens."), null);
        AggiungiGuaio(v, m.Esplora, Loc.T("Esplora file", "File Explorer"), Loc.T("Esplora file, Start e barra delle applicazioni", "File Explorer, Start, and taskbar"),
            Loc.T("Esplora file è OK.", "File Explorer is OK."), null);
        AggiungiGuaio(v, m.Ricerca, Loc.T("Ricerca", "Search"), Loc.T("Ricerca di Windows", "Windows Search"),
            Loc.T("La ricerca è OK.", "Search is OK."), null);
        AggiungiGuaio(v, m.Store, Loc.T("Store", "Store"), Loc.T("App dello Store", "Store apps"),
            Loc.T("Lo Store è OK.", "The Store is OK."), null);
        AggiungiGuaio(v, m.Ora, Loc.T("Ora", "Time"), Loc.T("Ora e data", "Time and date"),
            Loc.T("L'ora è OK.", "The time is OK."), null);
        AggiungiGuaio(v, m.AvvioLento, Loc.T("Avvio", "Startup"), Loc.T("Avvio di Windows", "Windows startup"),
            Loc.T("L'avvio è OK.", "Startup is OK."), null);
        AggiungiGuaio(v, m.Sospensione, Loc.T("Energia", "Power"), Loc.T("Sospensione e riattivazioni", "Sleep and wake-ups"),
            Loc.T("La sospensione è OK.", "Sleep is OK."), null);
        AggiungiGuaio(v, m.Profilo, Loc.T("Profilo", "Profile"), Loc.T("Profilo utente", "User profile"),
            Loc.T("Il profilo è OK.", "The profile is OK."), null);
        AggiungiGuaio(v, m.SpazioNascosto, Loc.T("Spazio", "Disk space"), Loc.T("Spazio nascosto", "Hidden space"),
            Loc.T("Niente spazio nascosto da recuperare.", "No hidden space to recover."), null);
        AggiungiGuaio(v, m.MicrofonoWebcam, Loc.T("Periferiche", "Devices"), Loc.T("Microfono e webcam", "Microphone and webcam"),
            Loc.T("Microfono e webcam sono OK.", "Microphone and webcam are OK."), null);
        // The secure connection doctor shares the "Rete" area with the first call but keeps a
        // separate row and title.
        AggiungiGuaio(v, m.Connessione, Loc.T("Rete", "Network"), Loc.T("Connessione sicura", "Secure connection"),
            Loc.T("La connessione sicura è OK.", "The secure connection is OK."), null);
        AggiungiGuaio(v, m.Processo, Loc.T("Processore", "Processor"), Loc.T("Programma che consuma troppo", "Program using too many resources"),
            Loc.T("Nessun programma consuma troppo adesso.", "No program is using too many resources right now."), null);
        AggiungiGuaio(v, m.Batteria, Loc.T("Energia", "Power"), Loc.T("Batteria", "Battery"),
            Loc.T("La batteria è OK.", "The battery is OK."), null);
        AggiungiGuaio(v, m.Schermi, Loc.T("Schermo", "Display"), Loc.T("Schermi", "Screens"),
            Loc.T("Gli schermi sono OK.", "Screens are OK."), null);
        AggiungiGuaio(v, m.Lentezza, Loc.T("Prestazioni", "Performance"), Loc.T("Perché è lento", "Why it's slow"),
            Loc.T("Nessun programma rallenta il computer in modo percepibile.", "No program is noticeably slowing the computer down."), null);
        AggiungiGuaio(v, m.Servizi, Loc.T("Servizi", "Services"), Loc.T("Servizi essenziali", "Essential services"),
            Loc.T("I servizi essenziali di Windows sono al loro posto.", "The essential Windows services are running."), null);
        // The security doctor's title comes from the doctor itself, not from a local text pair.
        AggiungiGuaio(v, m.SicurezzaWindows, Loc.T("Sicurezza", "Security"), DottoreSicurezzaWindows.NomeArea,
            Loc.T("Cifratura e avvio protetto sono OK.", "Encryption and Secure Boot are OK."), null);
    }

    /// <summary>Un servizio che un dottore già guarda non si ripete fra i servizi di sistema.</summary>
    private static bool CopertoDaUnDottore(MisureControllo m, string servizio)
    {
        // Service names are compared ignoring case, and a doctor covers a service only if its
        // diagnosis was actually read. Unread doctors leave the service row in place.
        if (m.Audio != null && m.Audio.Letta
            && Array.Exists(DottoreAudio.ServiziGuardati, x => x.Equals(servizio, StringComparison.OrdinalIgnoreCase)))
            return true;
        if (m.Rete != null && m.Rete.Letta
            && Array.Exists(DottoreRete.ServiziGuardati, x => x.Equals(servizio, StringComparison.OrdinalIgnoreCase)))
            return true;
        // The print doctor covers only the Windows print spooler service.
        if (m.Stampa != null && m.Stampa.Letta && servizio.Equals("Spooler", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.Bluetooth != null && m.Bluetooth.Letta
            && Array.Exists(DottoreBluetooth.ServiziGuardati, x => x.Equals(servizio, StringComparison.OrdinalIgnoreCase)))
            return true;
        // The search doctor covers only the Windows Search service.
        if (m.Ricerca != null && m.Ricerca.Letta && servizio.Equals("WSearch", StringComparison.OrdinalIgnoreCase))
            return true;
        // The time doctor covers only the Windows Time service.
        if (m.Ora != null && m.Ora.Letta && servizio.Equals("W32Time", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.Store != null && m.Store.Letta && Array.Exists(DottoreStore.ServiziGuardati, x => x.Equals(servizio, StringComparison.OrdinalIgnoreCase)))
            return true;
        // No doctor claims the service, so it keeps its own row among the system services.
        return false;
    }

    /// <summary>
    /// Adds one row per doctor that has read, whatever its verdict. An Ok diagnosis still adds an
    /// Ok row with the clean-result sentence.
    /// </summary>
    private static void AggiungiGuaio(List<VoceControllo> v, DiagnosiGuaio? d,
        string area, string titolo, string seAPosto, string? chiaveCura)
    {
        // A missing or unread diagnosis adds nothing.
        if (d == null || !d.Letta) return;

        // Esito depends on the state. If the thing is absent, the explanation is shown, so Esito
        // and Perche match. If all is well, the given sentence is shown. Otherwise the signal
        // titles are joined, each with a period: "A" and "B" become "A. B.". InDifficolta outranks
        // DaGuardare for the severity.
        var voce = new VoceControllo
        {
            Area = area,
            Titolo = titolo,
            Esito = d.NonPresente
                ? d.Spiegazione
                : d.APosto
                    ? seAPosto
                    : string.Join(" ", d.Segnali.Select(s => s.Titolo + ".")),
            Perche = d.Spiegazione,
            Gravita = d.InDifficolta ? Attenzione : d.DaGuardare ? Verifica : Ok
        };

        if (d.InDifficolta)
        {
            // This is true when every InDifficolta signal has one of the listed codes. It is also
            // true when there are no such signals at all, which blocks the fallback key below.
            bool tuttiRiparabiliDaStampa = d.Segnali.Where(s => s.Gravita == GravitaGuaio.InDifficolta)
                .All(s => s.Codice.StartsWith("stampante-non-risponde", StringComparison.Ordinal)
                          || s.Codice == "modalita-aereo"
                          || s.Codice == "dispositivo-senza-driver");
            // The order of choice is: restart the named service, then the diagnosis's own fix,
            // then the area's fallback key. The fallback is used only if some serious signal lies
            // outside the listed codes and a key was given.
            if (d.ServeRiattivare)
                voce.Risoluzione = ChiaviRisoluzione.Servizio("servizio.riattiva", d.ServizioDaRiattivare);
            else if (d.CuraConsigliata.Length > 0)
                voce.Risoluzione = d.CuraConsigliata;   // la Risoluzione che curerebbe davvero, una per area
            else if (!tuttiRiparabiliDaStampa && !string.IsNullOrEmpty(chiaveCura))
                voce.Risoluzione = chiaveCura; // niente cura del Sistema per un guasto che non la offre
        }
        else if (d.DaGuardare && d.CuraConsigliata.Length > 0)
        {
            // La riga del quadro apre la stessa Risoluzione del dottore.
            voce.Risoluzione = d.CuraConsigliata;
        }

        // The row is added whether or not a fix was found.
        v.Add(voce);
    }

    /// <summary>
    /// Builds one row from the Windows Update diagnosis. The fix comes from the same function the
    /// doctor uses.
    /// </summary>
    private static void AggiungiWindowsUpdate(List<VoceControllo> v, MisureControllo m)
    {
        var d = m.WindowsUpdate;
        // A missing or unread diagnosis adds no row.
        if (d == null || !d.Letta) return;

        // When all is well, one fixed sentence is shown. Otherwise the signal titles are joined,
        // each with a period.
        string esito = d.APosto
            ? Loc.T("Windows Update funziona.", "Windows Update is working.")
            : string.Join(" ", d.Segnali.Select(s => s.Titolo + "."));

        // The severity follows the same mapping as the other doctor rows: InDifficolta gives
        // Attenzione, then DaGuardare gives Verifica, then Ok.
        var voce = new VoceControllo
        {
            Area = Loc.T("Windows", "Windows"),
            Titolo = Loc.T("Windows Update", "Windows Update"),
            Esito = esito,
            Perche = d.Spiegazione,
            Gravita = d.InDifficolta ? Attenzione : d.DaGuardare ? Verifica : Ok
        };
        // La cura per questa diagnosi, calcolata in un posto solo: il quadro,
        // le Guide e il pulsante devono indicare la stessa strada.
        voce.Risoluzione = DottoreWindowsUpdate.CuraDellaDiagnosi(d);
        // The fix is set even when the diagnosis is clean, so it is whatever CuraDellaDiagnosi
        // returns for that case.
        v.Add(voce);
    }

    // ====================================================== aggiornamenti, servizi, file di Windows

    private static void AggiungiWindows(List<VoceControllo> v, MisureControllo m)
    {
        // The area label shared by the update, service, integrity, error and restart rows.
        var area = Loc.T("Windows", "Windows");

        // L'istantanea dà un numero intero: quanti aggiornamenti aspettano.
        if (m.AggiornamentiInAttesa is int nAttesa)
        {
            // Zero updates gives Ok, and the explanation depends on whether this Windows is still
            // supported on today's date. Any other count gives Verifica, but only a positive count
            // gets the link to the updates page.
            var voce = new VoceControllo
            {
                Area = area,
                Titolo = Loc.T("Aggiornamenti di Windows da installare", "Windows updates to install"),
                Esito = nAttesa switch
                {
                    1 => Loc.T("Un aggiornamento da installare (non è un errore).", "One update to install (not an error)."),
                    0 => TestiVitali.AggiornamentiWindows(0) + ".",
                    _ => Loc.T("{0} aggiornamenti da installare (non sono errori).", "{0} updates to install (not errors).", nAttesa)
                },
                Perche = nAttesa == 0
                    ? (DottoreSicurezzaWindows.QuestoPcFuoriSupporto(DateTime.Now)
                        ? Loc.T("Questa versione di Windows non riceve più aggiornamenti: lo dice Windows Update in Riparazioni.", "This Windows version no longer gets updates: Windows Update in Repairs says so.")
                        : Loc.T("Windows è allineato con quello che Microsoft ha pubblicato.", "Windows is up to date with what Microsoft has released."))
                    : Loc.T("Windows li ha trovati e non li ha ancora installati. Chiudono falle di sicurezza già note: più restano in attesa, più il computer è esposto.", "Windows has found them but hasn't installed them yet. They fix security holes that are already public: the longer they wait, the more exposed the computer is."),
                Gravita = nAttesa == 0 ? Ok : Verifica
            };
            // The action and the link to the updates page appear only when updates are waiting.
            if (nAttesa > 0)
            {
                voce.Azione = Loc.T("Vai agli aggiornamenti", "Go to updates");
                voce.Destinazione = typeof(UpdatesPage);
            }
            v.Add(voce);
        }

        // Di ogni servizio una riga sola: se un dottore già lo guarda, qui non si ripete.
        // Senza le chiavi interne restano i nomi letti dall'istantanea: una riga sola,
        // senza cura guidata.
        string perche = Loc.T("Sono i servizi che tengono in piedi audio, rete, stampa e operazioni programmate: fermi, quelle cose smettono di funzionare senza spiegazioni. Quelli che Windows ferma da solo quando non servono non vengono contati.", "These are the services behind audio, network, printing, and scheduled tasks: when they're stopped, those things stop working with no explanation. Services Windows stops on its own when they're not needed aren't counted.");
        // Stopped services are preferably read by key, one row each, with a start fix. Names are
        // used only when there are no keys.
        var fermi = m.ServiziFermiChiavi;
        if (fermi != null && fermi.Count > 0)
        {
            // Each key gets its own Attenzione row. Several stopped services therefore give
            // several rows under the same title.
            foreach (var chiave in fermi)
            {
                // A key not found in ServiziCheDevonoGirare is skipped, as is one a doctor already
                // covers.
                var voce = ServiziCheDevonoGirare.Trova(chiave);
                if (voce == null || CopertoDaUnDottore(m, chiave)) continue;
                v.Add(new VoceControllo
                {
                    Area = area,
                    Titolo = Loc.T("Servizi di sistema", "System services"),
                    Esito = Loc.T("Il servizio {0} è fermo: {1}.", "The {0} service is stopped: {1}.", voce.Nome, voce.CosaServe),
                    Perche = perche,
                    Gravita = Attenzione,
                    Risoluzione = ChiaviRisoluzione.Servizio("servizio.avvia", chiave)
                });
            }
        }
        else
        {
            // Reached only when the key list is null or empty. If keys exist but all are skipped
            // above, this fallback is not used.
            var nomi = m.ServiziFermiNomi;
            if (nomi != null && nomi.Count > 0)
            {
                // All names go into a single row with no fix. For example, two names give "2
                // servizi importanti di Windows sono fermi: A, B.".
                v.Add(new VoceControllo
                {
                    Area = area,
                    Titolo = Loc.T("Servizi di sistema", "System services"),
                    Esito = nomi.Count == 1
                        ? Loc.T("Un servizio importante di Windows è fermo: {0}.", "One important Windows service is stopped: {0}.", nomi[0])
                        : Loc.T("{0} servizi importanti di Windows sono fermi: {1}.", "{0} important Windows services are stopped: {1}.", nomi.Count, string.Join(", ", nomi)),
                    Perche = perche,
                    Gravita = Attenzione
                });
            }
        }

        // Disabled services are handled independently of stopped ones. A key present in both lists
        // gets one row from each.
        var disattivati = m.ServiziDisattivatiChiavi;
        if (disattivati != null)
        {
            foreach (var chiave in disattivati)
            {
                var voce = ServiziCheDevonoGirare.Trova(chiave);
                if (voce == null || CopertoDaUnDottore(m, chiave)) continue;
                // A disabled service is Verifica, not Attenzione, and is offered the fix that puts
                // it back to its default start setting.
                v.Add(new VoceControllo
                {
                    Area = area,
                    Titolo = Loc.T("Servizi di sistema", "System services"),
                    Esito = Loc.T("Il servizio {0} è disattivato: spento apposta?", "The {0} service is disabled: turned off on purpose?", voce.Nome),
                    Perche = Loc.T("Con l'impostazione predefinita parte da solo; disattivato non può partire nemmeno quando serve ({0}). Lo spengono certi “ottimizzatori” o una guida trovata online. Il pulsante “Riattiva” lo riporta all'impostazione predefinita; il valore precedente resta in “Cosa è cambiato”, da dove si annulla.", "By default it starts on its own. When disabled, it can't start even when needed ({0}). Some “optimizers” or online guides turn it off. The “Re-enable” button restores the default, and the previous value stays in “What changed”, where you can undo it.", voce.CosaServe),
                    Gravita = Verifica,
                    Risoluzione = ChiaviRisoluzione.Servizio("servizio.riattiva", chiave)
                });
            }
        }

        // L'integrità dei file di sistema: una lettura locale che Windows tiene già pronta.
        // Un danno annotato da Windows vale «Attenzione».
        if (m.Integrita.HasValue && m.Integrita.Value != StatoIntegrita.NonLetto)
        {
            // Only a state that was actually read gets a row. Both null and NonLetto add nothing.
            var voce = new VoceControllo
            {
                Area = area,
                Titolo = Loc.T("File di Windows", "Windows files")
            };
            // Only the two damage states are named here. Every other read state falls to the
            // default and is reported as no recorded damage.
            switch (m.Integrita.Value)
            {
                // Damage Windows can repair: Attenzione with the automatic repair fix.
                case StatoIntegrita.DannoRiparabile:
                    voce.Esito = Loc.T("Windows annota un danno ai suoi componenti, riparabile.", "Windows has recorded damage to its components that can be repaired.");
                    voce.Perche = Loc.T("L'archivio da cui Windows ripara i propri file ha una parte incoerente: aggiornamenti che non si installano ed errori insoliti nascono spesso da qui. La riparazione (DISM, poi SFC) gira in sottofondo e non tocca i file personali.", "The store Windows uses to repair its own files is partly inconsistent: failing updates and odd errors often start here. The repair (DISM, then SFC) runs in the background and doesn't touch personal files.");
                    voce.Gravita = Attenzione;
                    voce.Risoluzione = "integrita.ripara";
                    break;
                // Damage Windows cannot repair by itself: Attenzione, but with no automatic fix,
                // only a link to the deep repairs page.
                case StatoIntegrita.DannoNonRiparabile:
                    voce.Esito = Loc.T("Windows annota un danno ai suoi componenti che da solo non ripara.", "Windows has recorded damage to its components that it cannot repair on its own.");
                    voce.Perche = Loc.T("Serve il supporto di installazione di Windows (o una connessione a Windows Update) come fonte dei file: è un lavoro da fare con calma, dopo una copia dei dati.", "It needs the Windows installation media (or a connection to Windows Update) as the source of the files. Take your time with it, and back up your data first.");
                    voce.Gravita = Attenzione;
                    // Qui non c'è una cura automatica: si va alle riparazioni profonde.
                    voce.Azione = Loc.T("Riparazioni profonde", "Deep repairs");
                    voce.Destinazione = typeof(AdvancedToolsPage);
                    break;
                // The default case is the only one that gives Ok.
                default:
                    voce.Esito = Loc.T("Windows non annota danni ai suoi componenti.", "Windows has recorded no damage to its components.");
                    voce.Perche = Loc.T("Letto dal controllo rapido di Windows (DISM CheckHealth): dice cosa Windows ha già annotato, non è un controllo file per file. Quello lo fanno le Guide, quando serve.", "Read from Windows' quick check (DISM CheckHealth): it reports what Windows has already recorded and isn't a file-by-file check. The Guides do that when needed.");
                    voce.Gravita = Ok;
                    break;
            }
            // Exactly one integrity row is added once the state has been read.
            v.Add(voce);
        }

        // Errori nel registro di Windows negli ultimi 7 giorni.
        if (m.ErroriSettimana is int errori and >= 0)
        {
            // The thresholds are 500 and up for Attenzione, 21 to 499 for Verifica, and 0 to 20
            // for Ok. For example, 37 errors give Verifica. Negative counts never get here because
            // of the `>= 0` pattern.
            string gravita = errori >= ErroriTanti ? Attenzione : errori > 20 ? Verifica : Ok;
            // The count of zero has its own sentence. The Ok explanation quotes 20 as a literal,
            // the same as the threshold above.
            var voce = new VoceControllo
            {
                Area = area,
                Titolo = Loc.T("Errori nel registro di Windows", "Errors in the Windows log"),
                Esito = errori == 0
                    ? Loc.T("Nessun errore negli ultimi 7 giorni.", "No errors in the last 7 days.")
                    : gravita == Ok
                        ? TestiVitali.FraseErroriInSetteGiorni(errori) + Loc.T(": una quantità nella norma.", ": a normal amount.")
                        : TestiVitali.FraseErroriInSetteGiorni(errori) + ".",
                Perche = gravita == Ok
                    ? Loc.T("Qualche errore ogni tanto lo fanno tutti i computer: sotto i {0} alla settimana è normale. Quelli che si ripetono si guardano uno per uno in Errori di Windows.", "Every computer logs a few errors now and then: under {0} a week is OK. The ones that repeat are looked at one by one in Windows errors.", 20)
                    : Loc.T("Quando si ripete sempre lo stesso errore c’è un componente che ci riprova in continuazione: Errori di Windows dice quale.", "When the same error keeps repeating, a component is retrying over and over: Windows errors shows which one."),
                Gravita = gravita
            };
            // Only a count above the normal range links to the error log page.
            if (gravita != Ok)
            {
                voce.Azione = Loc.T("Vedi gli errori", "See the errors");
                voce.Destinazione = typeof(EventLogPage);
            }
            v.Add(voce);
        }

        // Da 7 giorni senza riavvio. Mai «Attenzione»: un riavvio non ripara nulla,
        // e Windows riavvia da solo quando aggiorna.
        if (m.GiorniSenzaRiavvio is int giorni && giorni >= GiorniSenzaRiavvioDaGuardare)
        {
            // Fewer days than the threshold add nothing. From the threshold up the row is always
            // Verifica and offers the restart fix, so 30 days reads the same as 7.
            v.Add(new VoceControllo
            {
                Area = area,
                Titolo = Loc.T("Ultimo riavvio", "Last restart"),
                Esito = Loc.N(giorni, "Nessun riavvio da 1 giorno.", "Nessun riavvio da {0} giorni.",
                    "No restart for 1 day.", "No restart for {0} days."),
                Perche = Loc.T("Gli aggiornamenti già scaricati si applicano solo al riavvio, e un riavvio rimette a posto la memoria da solo.",
                    "Downloaded updates are only applied on restart, and a restart also frees up memory."),
                Gravita = Verifica,
                Risoluzione = "sistema.riavvia"
            });
        }

    }

    // ========================================================= avvio, driver e batteria

    private static void AggiungiAvvioEDriver(List<VoceControllo> v, MisureControllo m)
    {
        // The startup row is built here only if the slow startup doctor has not read. When it has,
        // that doctor speaks for startup.
        if (m.ProgrammiAllAvvio != null
            && (m.AvvioLento == null || !m.AvvioLento.Letta))
        {
            // The total count of startup programs, used for the text.
            int programmi = m.ProgrammiAllAvvio.Value;
            // The severity uses the number of programs to lighten when known, and falls back to
            // the total otherwise.
            int soglia = m.ProgrammiDaAlleggerire ?? programmi;
            // Example: 12 programs, of which 5 could be lightened, gives a threshold count of 5,
            // which is not more than 8, so the row is Ok, yet the text still says "12 programmi
            // partono da soli".
            bool molti = soglia > 8;
            // With more than 8, the row is Verifica and links to the startup page. Otherwise it is
            // Ok with no action.
            var voce = new VoceControllo
            {
                Area = Loc.T("Avvio", "Startup"),
                Titolo = Loc.T("Programmi che partono con Windows", "Programs starting with Windows"),
                Esito = programmi == 1
                    ? Loc.T("Un programma parte da solo.", "One program starts on its own.")
                    : Loc.T("{0} programmi partono da soli.", "{0} programs start on their own.", programmi),
                Perche = molti
                    ? Loc.T("Ognuno aggiunge secondi all’accensione e resta poi in memoria. Toglierli non disinstalla niente.", "Each one adds seconds to startup and then stays in memory. Removing them uninstalls nothing.")
                    : Loc.T("Pochi programmi all’accensione: è la ragione principale per cui un computer parte in fretta.", "Few programs at startup: that's the main reason a computer boots quickly."),
                Gravita = molti ? Verifica : Ok
            };
            if (molti)
            {
                voce.Azione = Loc.T("Gestisci l'avvio", "Manage startup");
                voce.Destinazione = typeof(StartupPage);
            }
            v.Add(voce);
        }

        // A null or zero count adds no row.
        if (m.DriverDaControllare is int driver && driver > 0)
        {
            // Without a configured age the text uses 3 years.
            int anni = m.DriverSogliaAnni ?? 3;
            // Old drivers are always Ok, yet the row still links to the driver list on the updates
            // page.
            v.Add(new VoceControllo
            {
                Area = Loc.T("Driver", "Drivers"),
                Titolo = Loc.T("Età dei driver", "Driver age"),
                Esito = driver == 1
                    ? Loc.T("Un componente ha il driver installato da più di {0} anni.", "One component has had its driver installed for more than {0} years.", anni)
                    : Loc.T("{0} componenti hanno il driver installato da più di {1} anni.", "{0} components have had their drivers installed for more than {1} years.", driver, anni),
                Perche = Loc.T("È la data del driver che c’è, non un aggiornamento che manca: Windows Update può dire “tutto aggiornato” ed essere nel giusto, perché lì arriva solo quello che il produttore ci pubblica. Vecchio non vuol dire rotto: conta solo se quel componente dà problemi.", "This is the date of the installed driver, not a missing update: Windows Update can say “everything is up to date” and be right, because it only gets what the manufacturer publishes there. Old doesn't mean broken: it only matters if that component has problems."),
                Gravita = Ok,
                Azione = Loc.T("Vedi i driver", "See the drivers"),
                Destinazione = typeof(UpdatesPage)
            });
        }
    }

    /// <summary>
    /// Adds a battery row from the health percentage alone, unless the battery doctor has already
    /// read.
    /// </summary>
    private static void AggiungiBatteria(List<VoceControllo> v, MisureControllo m)
    {
        // No battery reading, or no battery, means no row.
        if (m.BatteriaSalutePercento == null) return;
        // A reading from the battery doctor replaces this row entirely.
        if (m.Batteria != null && m.Batteria.Letta) return; // il dottore suo lo copre e dice di più
        // The share of original capacity the battery still holds.
        double salute = m.BatteriaSalutePercento.Value;
        // Below 60 the row is Verifica. The check uses the raw value, while the text is rounded:
        // 59.6 shows "60%" but is still Verifica, and 58.7 shows "59%".
        v.Add(new VoceControllo
        {
            Area = Loc.T("Batteria", "Battery"),
            Titolo = Loc.T("Salute della batteria", "Battery health"),
            Esito = Loc.T("Tiene il {0}% di quando era nuova.", "It holds {0}% of its original capacity.", salute.ToString("0")),
            Perche = salute < 60
                ? Loc.T("Sotto il {0}% la durata staccati dalla presa è ormai poca: è la batteria, non il computer.", "Below {0}%, battery life away from a power outlet is short: it's the battery, not the computer.", 60.ToString("0"))
                : Loc.T("Le batterie calano piano: quello che conta è la discesa nel tempo, non il valore di oggi.", "Batteries fade slowly: what counts is the decline over time, not today's figure."),
            Gravita = salute < 60 ? Verifica : Ok
        });
    }
}
