using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il Dottore della memoria. Legge il diario, ne fa emergere il segnale, e —
/// quando un programma si prende la memoria e non la lascia più — lo chiude con
/// gentilezza e lo riapre, osservando dopo se la memoria è scesa.
///
/// Niente qui viene chiuso con la forza: dove il programma non accetta gentilmente
/// "chiuditi", il Dottore se ne va e lo scrive.
///
/// Le condizioni per riavviare qualcosa sono in <see cref="ProgrammaCheCresce"/>;
/// di seguito sta soltanto la parte che tocca processi, finestre e diario.
/// </summary>
public sealed class DottoreMemoria
{
    /// <summary>Sopra questa percentuale di memoria impegnata una giornata
    /// conta come "al limite".</summary>
    public const double SogliaAlta = 90;

    /// <summary>Sotto questo numero di giornate non si dice niente: i modi
    /// restano "non so dire".</summary>
    public const int GiorniMinimi = 5;

    /// <summary>Quante giornate al limite servono, almeno, per dirlo.</summary>
    public const int GiorniPerDirlo = 3;

    private readonly IMondoMemoria _mondo;
    private readonly IMondoRiavvio _riavvio;
    public const string CodiceCheCresce = "cresce-nel-tempo";
    public const int SecondiPerChiudersi = 45;
    public const int SecondiPerRiaprirsi = 30;
    public const int SecondiPerAssestarsi = 10;
    private ProgrammaCheCresce _mostrato;
    private (ProgrammaCheCresce Programma, DateTime PrimaDiChiedere)? _confermato;

    public DottoreMemoria(IMondoMemoria mondo) : this(mondo, null) { }
    public DottoreMemoria(IMondoMemoria mondo, IMondoRiavvio? riavvio)
    {
        _mondo = mondo;
        _riavvio = riavvio ?? new MondoRiavvioVero();
    }

    /// <summary>Fotografa la memoria e le dà un parere. Non tocca nulla.</summary>
    public DiagnosiMemoria Rileva()
    {
        FattiMemoria f;
        // A null result from the reader is treated the same as a failed read.
        try { f = _mondo.Leggi() ?? new FattiMemoria { Letti = false }; }
        catch (Exception e) { Log.Warn("dottore-memoria", "lettura non riuscita: " + e.Message); f = new FattiMemoria { Letti = false }; }
        DiagnosiMemoria d = Valuta(f);
        // The program shown is remembered here, because DomandaDiRiavvio and RiavviaChiCresce act
        // on exactly this one and not on a fresh reading.
        _mostrato = d.DaRiavviare;
        return d;
    }

    /// <summary>La parte pura: da dei fatti al parere. A parte per poterla provare.</summary>
    public static DiagnosiMemoria Valuta(FattiMemoria f)
    {
        // A null set of facts becomes an empty one marked as not read, so everything below can
        // rely on d.Fatti being non-null.
        var d = new DiagnosiMemoria { Fatti = f ?? new FattiMemoria(), Letta = f != null && f.Letti };
        f = d.Fatti;

        if (!d.Letta)
        {
            d.Spiegazione = Loc.T("Il diario della memoria non si è potuto leggere.", "The memory history couldn't be read.");
            return d;
        }

        // Null days and days with a negative percentage are unreadable, so they are dropped before
        // any counting.
        List<GiornoDiMemoria> giorni = f.Giorni.Where(g => g != null && g.Percento >= 0).ToList();
        var segnali = d.Segnali;

        // La memoria di riserva su disco (paging file) impostata a mano: lo diciamo qui,
        // così "Regolazioni di Windows" non lo ripete.
        if (f.PagingAutomatico == false)
        {
            // If the paging file is 0 or fixed while the peak reached SogliaAlta, Scelta stays
            // empty. A negative FilePaging (not read) also leaves it empty. Only the other cases
            // get the "holds the measured use" wording.
            bool cosi = f.FilePaging == 0 || (f.PagingFisso && f.PiccoImpegnoPercento >= SogliaAlta);
            d.RimandaAPrestazioni = true;
            segnali.Add(new SegnaleGuaio
            {
                Codice = "paging-a-mano",
                Gravita = GravitaGuaio.DaGuardare,
                RisoltoDa = "propria",
                Scelta = cosi || f.FilePaging < 0 ? ""
                    : Loc.T("è impostato a mano e regge l'uso misurato (picco della memoria impegnata: {0}%)", "it's set manually and holds the measured use (committed memory peak: {0}%)",
                            f.PiccoImpegnoPercento >= 0 ? ((int)Math.Round(f.PiccoImpegnoPercento)).ToString() : "?"),
                Titolo = Loc.T("La memoria di riserva sul disco (file di paging) è impostata a mano", "The backup memory on disk (paging file) is set manually"),
                Dettaglio = Loc.T("Impostata male causa blocchi e disco al 100%. Non si tocca da qui: la descrizione e il pulsante “Rimetti automatica” stanno in “Regolazioni di Windows”, linguetta Velocizza.", "Set wrong, it can cause freezes and 100% disk usage. It isn't touched from here: the description and the “Set back to automatic” button are on the “Windows tweaks” page, Speed up tab."),
            });
        }

        // Growing programs are added before the day count is checked, so a leak is reported even
        // with fewer than GiorniMinimi days in the history.
        AggiungiChiCresce(d, f);

        if (giorni.Count < GiorniMinimi)
        {
            // Severity is taken before returning early, so the paging and leak signals still count
            // when the days are too few.
            d.Gravita = DiagnosiGuaio.Peggiore(segnali);
            // Una perdita cresciuta da sola basta anche senza un diario di giorni.
            if (d.DaRiavviare != null) { d.Spiegazione = SpiegaChiCresce(d.DaRiavviare); return d; }
            d.Spiegazione = Loc.T(
                "Servono almeno {0} giornate per dire se la memoria basta: finora ne sono state registrate {1}. Il diario ne registra una al giorno.",
                "At least {0} days are needed to say whether memory is enough: so far {1} have been recorded. The history records one a day.",
                GiorniMinimi, giorni.Count);
            return d;
        }

        int alLimite = giorni.Count(g => g.Percento >= SogliaAlta);
        // Both conditions must hold: at least three days at the limit, and those days must be at
        // least half of the readable ones. With 10 days, 5 at the limit gives 5*2=10 ≥ 10 and
        // raises the signal; 4 at the limit does not.
        if (alLimite >= GiorniPerDirlo && alLimite * 2 >= giorni.Count)
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "spesso-al-limite",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("La memoria è al limite in {0} giornate su {1}", "Memory is at its limit on {0} days out of {1}", alLimite, giorni.Count),
                Dettaglio = (f.TotaleGb > 0 ? Loc.T("Questo computer ha {0}. ", "This computer has {0}. ", TestiVitali.MemoriaTotale(f.TotaleGb)) : "")
                    + Loc.T("Un picco ogni tanto è normale e non vuol dire niente; tante giornate di fila sono il modo in cui il computer viene usato, e allora il rallentamento non è un guasto da riparare. Le soluzioni efficaci sono due: tenere aperti meno programmi insieme, oppure aggiungere memoria. BraleTra non “libera la memoria” a comando: eliminerebbe le cache che Windows ha riempito apposta, e il computer rallenterebbe.",
                            "An occasional peak is OK and means nothing; many days in a row are the way the computer is used, and then the slowdown isn't a fault to repair. There are two effective fixes: keeping fewer programs open at once, or adding memory. BraleTra doesn't “free memory” on demand: it would delete the caches Windows filled on purpose, and the computer would slow down."),
            });
        }

        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        d.Spiegazione = Spiega(d, giorni.Count, alLimite);
        return d;
    }

    /// <summary>
    /// I programmi che si prendono la memoria e non la restituiscono
    /// (<see cref="FattiMemoria.CheCrescono"/>), uno per nome normalizzato.
    /// A parte per poterla provare.
    /// </summary>
    internal static void AggiungiChiCresce(DiagnosiMemoria d, FattiMemoria f)
    {
        // Più processi con lo stesso nome normalizzato sono UN programma, non più tessere.
        var raggruppati = (f.CheCrescono ?? new List<ProgrammaCheCresce>()).Where(p => p != null && p.SiPuoRiavviare)
            .GroupBy(p => ChiusuraDiUnProgramma.Normale(p.Nome), StringComparer.Ordinal).ToList();
        // Only the first process of each name group is kept, and it is the one shown on the card.
        // The grouping keeps the input order, so DaRiavviare is the first growing program the
        // facts list.
        List<ProgrammaCheCresce> programmi = raggruppati.Select(g => g.First()).ToList();

        foreach (var g in raggruppati)
        {
            ProgrammaCheCresce p = g.First();
            int doppioni = g.Count();
            string dettaglio = DettaglioChiCresce(p);
            // Only one copy is restarted per repair. The count tells the user that further copies
            // will show up again after the re-check.
            if (doppioni > 1) dettaglio += " " + Loc.T(
                "Crescono {0} finestre di questo programma: la riparazione riavvia la più pesante, poi la scheda si rilegge e dice se ne resta un'altra.",
                "{0} windows of this program are growing: the fix restarts the heaviest, then the card is read again and says whether another one is left.", doppioni);
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = CodiceCheCresce + ":" + g.Key,
                Gravita = GravitaGuaio.DaGuardare,
                RisoltoDa = "memoria.riavvia-chi-cresce",
                Titolo = TitoloChiCresce(p),
                Dettaglio = dettaglio,
                Quando = Loc.T("Seguito per {0} ore, {1} misure", "Followed for {0} hours, {1} measurements",
                    ((int)Math.Floor(p.Ore)).ToString(System.Globalization.CultureInfo.CurrentCulture), p.Misure),
            });
        }
        // With no restartable growing program, DaRiavviare and the suggested cure stay unset.
        ProgrammaCheCresce? n = programmi.FirstOrDefault();
        if (n == null) return;

        d.DaRiavviare = n;
        d.CuraConsigliata = "memoria.riavvia-chi-cresce";
        d.EtichettaCura = Loc.T("Riavvia {0}", "Restart {0}", n.NomeInChiaro);
    }

    internal static string TitoloChiCresce(ProgrammaCheCresce p)
    {
        if (p.Cosa.HasFlag(CosaCresce.Memoria))
            return Loc.T("{0} si prende sempre più memoria e non la restituisce", "{0} keeps taking memory and never gives it back", p.NomeInChiaro);
        return Loc.T("{0} accumula risorse di Windows (handle) e non le restituisce", "{0} keeps piling up Windows resources (handles) and never gives them back", p.NomeInChiaro);
    }

    internal static string DettaglioChiCresce(ProgrammaCheCresce p)
    {
        var parti = new List<string>();
        int oreIntere = (int)Math.Floor(p.Ore);
        if (p.Cosa.HasFlag(CosaCresce.Memoria))
            parti.Add(Loc.T("In {0} ore è passato da {1} a {2} (circa {3} in più ogni ora), senza mai scendere.",
                "In {0} hours it went from {1} to {2} (about {3} more every hour), without ever going down.",
                oreIntere, Mb(p.InizioMb), Mb(p.AdessoMb), Mb(p.MbAllOra)));
        if (p.Cosa.HasFlag(CosaCresce.Handle))
            parti.Add(Loc.T("Gli handle (le maniglie che Windows presta per file, finestre e chiavi) sono passati da {0} a {1} in {2} ore.",
                "Its handles (the grips Windows lends for files, windows and keys) went from {0} to {1} in {2} hours.",
                p.InizioHandle.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), p.AdessoHandle.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), oreIntere));
        parti.Add(Loc.T(
            "È il segno di un difetto del programma (una “perdita di memoria”): più resta aperto, più rallenta il computer. Riavviarlo restituisce tutto a Windows. Se succede ogni volta, va aggiornato.",
            "It's the sign of a fault in the program (a “memory leak”): the longer it stays open, the more it slows the computer. Restarting it gives everything back to Windows. If it happens every time, it needs updating."));
        return string.Join(" ", parti);
    }

    internal static string SpiegaChiCresce(ProgrammaCheCresce p) => Loc.T(
        "{0} perde memoria da ore: la riparazione lo chiude con gentilezza (ti chiede di salvare, se serve) e lo riapre. Niente si chiude a forza.",
        "{0} has been leaking memory for hours: the fix closes it gently (it asks you to save, if needed) and reopens it. Nothing is closed by force.",
        p.NomeInChiaro);

    /// <summary>
    /// A negative value, such as -1 for unreadable, is shown as zero bytes rather than as a
    /// negative size.
    /// </summary>
    private static string Mb(double mb) => CleanupService.FormatBytes((long)Math.Max(0, mb * 1024 * 1024), null);

    private static string Spiega(DiagnosiMemoria d, int giorni, int alLimite)
    {
        // A leaking program takes precedence over every other explanation, even when the history
        // also shows many days at the limit.
        if (d.DaRiavviare != null) return SpiegaChiCresce(d.DaRiavviare);
        if (d.DaGuardare && d.Ha("spesso-al-limite"))
            return Loc.T("La memoria è spesso al limite: non è un guasto, è quanta ne serve per come si usa questo computer. Qui non si ripara niente, di proposito.",
                         "Memory is often at its limit: it isn't a fault, it's how much is needed for the way this computer is used. Nothing is repaired here, on purpose.");
        if (d.DaGuardare)
            return Loc.T("La memoria regge bene nelle giornate osservate. Resta una cosa da controllare sulla memoria di riserva sul disco (file di paging), e si sistema in “Regolazioni di Windows”, linguetta Velocizza.",
                         "Memory holds up well over the days observed. There is one thing to check on the backup memory on disk (paging file), and it's fixed on the “Windows tweaks” page, Speed up tab.");
        return Loc.T("La memoria ha retto in {0} su {1} giornate osservate: nessun segno di sovraccarico.",
            "Memory held up on {0} of {1} days observed: no sign of overload.", giorni - alLimite, giorni);
    }

    /// <summary>Come è andata l'ultima volta che il Dottore ha toccato qualcosa.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    /// <summary>Per il riquadro di conferma: “Riavviare …?”.</summary>
    public string DomandaDiRiavvio()
    {
        ProgrammaCheCresce? p = _mostrato;
        // With nothing shown, any earlier confirmation is cleared, so a later restart can't pick
        // up an old program.
        if (p == null) { _confermato = null; return ""; }
        // The moment of asking is stored so the restart can refuse a confirmation that has grown
        // stale.
        _confermato = (p, DateTime.Now);
        return Loc.T("Riavviare {0}?", "Restart {0}?", p.NomeInChiaro);
    }

    /// <summary>
    /// Il programma della scheda è ancora lo stesso che era sotto i numeri? Fra una
    /// misura e l'altra può essere stato chiuso o riaperto: se non è più vivo, se il
    /// nome normalizzato non coincide o se il tempo di avvio differisce di più di
    /// un'unità, non si tocca nulla.
    /// </summary>
    public static bool EAncoraLui(ProgrammaCheCresce p, IdentitaProcesso ora, long avvioOra)
    {
        if (p == null || !ora.Vivo) return false;
        // Il nome dev'essere davvero quello di prima.
        if (ora.Nome.Length > 0 && !string.Equals(ChiusuraDiUnProgramma.Normale(ora.Nome), ChiusuraDiUnProgramma.Normale(p.Nome), StringComparison.Ordinal))
            return false;
        // Senza tempo di avvio (0) il confronto sull'orologio si salta.
        if (p.Avvio != 0 && avvioOra != 0 && Math.Abs(p.Avvio - avvioOra) > 1) return false;
        return true;
    }

    /// <summary>
    /// Chiude il programma che cresceva — con gentilezza, lasciando che abbia lui il
    /// tempo di chiedere "salvi prima?" — e lo riapre. Niente si chiude a forza.
    /// </summary>
    public EsitoRiparazioneGuaio RiavviaChiCresce(Action<string>? avanzamento = null)
    {
        // A confirmation counts only while it is younger than
        // ChiusuraDiUnProgramma.ValiditaDellaConferma. After that the restart falls back to the
        // program the card last showed. It is also consumed here, so one confirmation never serves
        // two restarts.
        ProgrammaCheCresce? p = _confermato != null && DateTime.Now - _confermato.Value.PrimaDiChiedere <= ChiusuraDiUnProgramma.ValiditaDellaConferma
            ? _confermato.Value.Programma : _mostrato;
        _confermato = null;

        // Prima si guarda, poi si tocca: se qualcosa non torna, niente si chiude e si dice perché.
        EsitoRiparazioneGuaio? fermo = PrimaDiToccare(p);
        if (fermo != null) return Finisci(fermo);
        var esito = new EsitoRiparazioneGuaio();

        // Quanto pesava, prima di tutto: per poter dire dopo "prima X, adesso Y".
        double primaMb = MbDi(p!.Pid);

        // 1) chiusura gentile: il programma ha l'occasione di chiedere cosa fare "salvi prima?".
        if (!ChiudiConGentilezza(p, esito, Avanzamento(avanzamento))) return Finisci(esito);

        // 2) riapertura dal file di prima ("riapri le schede" dipende dal programma, e lo diciamo).
        RiapriERileggi(p, primaMb, esito, Avanzamento(avanzamento));
        return Finisci(esito);
    }

    private static Action<string> Avanzamento(Action<string>? avanzamento) => t =>
    {
        // Exceptions thrown by the progress callback are swallowed, so a failing display never
        // interrupts a close or reopen halfway through.
        try { avanzamento?.Invoke(t); } catch { }
    };

    /// <summary>
    /// La parte del riavvio che non tocca niente: controlla che ci sia davvero un
    /// programma da riavviare e che, a rileggerlo adesso, sia ancora quello che era
    /// sotto i numeri. Se qualcosa non torna ferma tutto e lo dice.
    /// </summary>
    private EsitoRiparazioneGuaio? PrimaDiToccare(ProgrammaCheCresce? p)
    {
        if (p == null)
            return Ferma(false, Loc.T("Niente da riavviare: la scheda non mostra nessun programma che perde memoria. “Ricontrolla” la rilegge.",
                                      "Nothing to restart: the card shows no program leaking memory. “Re-check” reads it again."));

        string nomeInChiaro = p.NomeInChiaro;
        // Only pid and names are copied into the blacklist check, so the check depends on those
        // fields alone.
        var ora = new ProcessoIngordo { Pid = p.Pid, Nome = p.Nome, NomeLeggibile = p.NomeLeggibile };
        if (DottoreProcesso.InListaNera(ora))
            return Ferma(false, Loc.T("{0} è fra i programmi che BraleTra non chiude. Niente è stato toccato.",
                                      "{0} is on the list of programs BraleTra doesn't close. Nothing was touched.", nomeInChiaro));

        IdentitaProcesso identita = Identita(p.Pid);
        // Se non c'è più, la memoria di prima è già tornata a Windows: non chiudiamo nulla.
        if (!identita.Vivo)
        {
            // A program that has already gone counts as a success, and NonAvviata is not set here,
            // unlike the refusals built by Ferma.
            return new EsitoRiparazioneGuaio
            {
                Riuscita = true,
                Testo = Loc.T("{0} non è più aperto: la memoria che aveva preso è già tornata a Windows. Niente da riavviare.",
                              "{0} is no longer open: the memory it had taken is already back with Windows. Nothing to restart.", nomeInChiaro),
            };
        }

        // Il tempo di avvio si rilegge adesso, così il confronto dice davvero "era questo".
        if (!EAncoraLui(p, identita, AvvioDi(p.Pid)))
            return Ferma(false, Loc.T("Niente è stato toccato: {0} è stato chiuso o riaperto dopo la misura, quindi non è più il programma che cresceva. La scheda adesso è aggiornata.",
                                      "Nothing was touched: {0} was closed or reopened after the measurement, so it's no longer the program that was growing. The card is now up to date.", nomeInChiaro));

        // Senza percorso non si sa cosa riaprire.
        if (string.IsNullOrEmpty(p.Percorso))
            return Ferma(false, Loc.T("Niente è stato toccato: non si sa da quale file riaprire {0}. Chiudilo e riaprilo tu quando ti va bene.",
                                      "Nothing was touched: it isn't known which file to reopen {0} from. Close and reopen it yourself when it suits you.", nomeInChiaro));
        return null;
    }

    private static EsitoRiparazioneGuaio Ferma(bool riuscita, string testo) =>
        new EsitoRiparazioneGuaio { Riuscita = riuscita, NonAvviata = true, Testo = testo };

    /// <summary>Chiede la chiusura gentile e aspetta a lungo "salvi prima?". Niente
    /// si chiude a forza.</summary>
    private bool ChiudiConGentilezza(ProgrammaCheCresce p, EsitoRiparazioneGuaio esito, Action<string> passo)
    {
        string nomeInChiaro = p.NomeInChiaro;
        passo(Loc.T("Richiesta di chiusura a {0}…", "Asking {0} to close…", nomeInChiaro));
        bool chiesta = false;
        string motivo = "";
        try { chiesta = _riavvio.ChiediDiChiudere(p.Pid, out motivo); }
        catch (Exception e) { motivo = e.Message; }

        if (!chiesta)
        {
            esito.Riuscita = false;
            esito.Testo = Loc.T("{0} non ha accettato la richiesta di chiusura ({1}). BraleTra non lo chiude a forza: chiudilo tu, salvando il lavoro, e riaprilo.",
                                "{0} didn't accept the request to close ({1}). BraleTra doesn't force it closed: close it yourself, saving your work, and reopen it.",
                                nomeInChiaro, motivo);
            return false;
        }

        // Aspetta a lungo: "salvi prima?" può stare sullo schermo per tutto il tempo che vuole.
        bool chiuso = ChiusuraDiUnProgramma.Uscito(
            new BersaglioChiusura { Pid = p.Pid, Nome = p.Nome, NomeInChiaro = nomeInChiaro },
            pid => Identita(pid), ms => Aspetta(ms), 90, 500);
        if (!chiuso)
        {
            esito.Riuscita = false;
            esito.Testo = Loc.T("{0} è ancora aperto: probabilmente ti sta chiedendo qualcosa (per esempio se salvare). Rispondi tu: BraleTra non lo chiude a forza, così non perdi niente. Quando si è chiuso, riaprilo.",
                                "{0} is still open: it's probably asking you something (for example whether to save). Answer it yourself: BraleTra doesn't force it closed, so you lose nothing. Once it has closed, reopen it.", nomeInChiaro);
            return false;
        }
        esito.PassiFatti.Add(Loc.T("{0} chiuso", "{0} closed", nomeInChiaro));
        return true;
    }

    private void RiapriERileggi(ProgrammaCheCresce p, double primaMb, EsitoRiparazioneGuaio esito, Action<string> passo)
    {
        string nomeInChiaro = p.NomeInChiaro;
        string primaTxt = primaMb >= 0 ? Mb(primaMb) : "?";
        // Tutto ciò che il programma apre a quel giro di avvio sarà successivo a questo istante:
        // è così che si distingue la riapertura dalle esecuzioni che l'avevano preceduto.
        DateTime dopoDi = DateTime.UtcNow.AddSeconds(-2);

        passo(Loc.T("Riapertura di {0}…", "Reopening {0}…", nomeInChiaro));
        bool aperta = false;
        string motivoApertura = "";
        try { aperta = _riavvio.Apri(p.Percorso, out motivoApertura); }
        catch (Exception e) { motivoApertura = e.Message; }
        if (!aperta)
        {
            // Comunque il programma si è chiuso e la sua memoria è tornata a Windows.
            Log.Warn("dottore-memoria", "riapertura di " + p.Nome + ": " + motivoApertura);
            esito.Riuscita = false;
            esito.Testo = Loc.T("{0} si è chiuso e la memoria che aveva preso è tornata a Windows ({1}), ma non si è riaperto: aprilo tu dalla sua icona.",
                                "{0} closed and the memory it had taken is back with Windows ({1}), but it didn't reopen: open it yourself from its icon.", nomeInChiaro, primaTxt);
            return;
        }

        // Confermato solo dopo averlo visto, contando solo ciò che è partito dopo la riapertura.
        int pid = 0;
        // Up to 60 tries with 500 ms between them, so about 30 seconds of waiting. A pid of 0
        // means "not seen yet", so the loop also stops on the first nonzero answer.
        for (int i = 0; i < 60 && pid == 0; i++)
        {
            try { pid = _riavvio.NuovaAvviata(p.Percorso, dopoDi); } catch { }
            if (pid == 0) Aspetta(500);
        }
        if (pid == 0)
        {
            esito.Riuscita = false;
            esito.Testo = Loc.T("{0} si è chiuso e la memoria che aveva preso ({1}) è tornata a Windows. La riapertura è stata chiesta, ma non risulta ripartito: se non compare, aprilo tu dalla sua icona.",
                                "{0} closed and the memory it had taken ({1}) is back with Windows. Reopening was requested, but it doesn't show as running again: if it doesn't appear, open it yourself from its icon.", nomeInChiaro, primaTxt);
            return;
        }
        esito.PassiFatti.Add(Loc.T("{0} riaperto", "{0} reopened", nomeInChiaro));

        passo(Loc.T("Nuova lettura della memoria di {0}…", "Reading {0}'s memory again…", nomeInChiaro));
        // The new process is given SecondiPerAssestarsi seconds (10) to load before its memory is
        // read, so the "after" figure isn't taken mid-startup.
        Aspetta(SecondiPerAssestarsi * 1000);
        double dopoMb = MbDi(pid);

        esito.Riuscita = true;
        var riga = new List<string> { Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(esito.PassiFatti)) };
        // Either figure may be -1 when unreadable, and then no before/after comparison is written.
        riga.Add(primaMb >= 0 && dopoMb >= 0
            ? Loc.T("Memoria di {0}: prima {1}, adesso {2}.", "{0}'s memory: before {1}, now {2}.", nomeInChiaro, primaTxt, Mb(dopoMb))
            : Loc.T("La memoria di {0} non si è potuta rileggere.", "{0}'s memory couldn't be read again.", nomeInChiaro));
        riga.Add(Loc.T(
            "Le schede o i documenti che erano aperti non sempre tornano da soli: dipende dal programma. Se la memoria ricomincia a salire nei prossimi giorni, BraleTra lo dirà di nuovo: allora conviene aggiornarlo.",
            "Tabs or documents that were open don't always come back on their own: it depends on the program. If memory starts climbing again over the next days, BraleTra will say so again: then the program should be updated."));
        esito.Testo = string.Join(" ", riga);
        Log.Info("dottore-memoria", "riavviato " + p.Nome + ": prima " + primaMb.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                 + " MB, adesso " + dopoMb.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB");
    }

    /// <summary>La memoria di un processo in MB, o -1 se non si legge.</summary>
    private double MbDi(int pid)
    {
        try { return _riavvio.MbDi(pid); }
        catch { return -1; }
    }

    private IdentitaProcesso Identita(int pid)
    {
        try { return _riavvio.Identita(pid); }
        catch { return new IdentitaProcesso(true, "", null); }
    }

    /// <summary>Il tempo di avvio di un processo, o 0 se non si legge.</summary>
    private long AvvioDi(int pid)
    {
        try { return _riavvio.AvvioDi(pid); }
        catch { return 0; }
    }

    private void Aspetta(int ms)
    {
        try { _riavvio.Aspetta(ms); } catch { }
    }

    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        // Every outcome is recorded, including refusals made before anything was touched.
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-memoria", e.Testo);
        return e;
    }
}

/// <summary>Il riavvio vero: processi e finestre di questo computer.</summary>
public sealed class MondoRiavvioVero : IMondoRiavvio
{
    public IdentitaProcesso Identita(int pid) => IdentitaProcesso.Leggi(pid);
    public long AvvioDi(int pid) => FotografiaDeiProcessi.AvvioDi(pid);
    public double MbDi(int pid) => FotografiaDeiProcessi.MbDi(pid);

    public void Aspetta(int millisecondi) => System.Threading.Thread.Sleep(Math.Max(0, millisecondi));

    public bool ChiediDiChiudere(int pid, out string messaggio)
    {
        messaggio = "";
        try
        {
            using var p = Process.GetProcessById(pid);
            // CloseMainWindow returns false when the process has no main window. True only means
            // the close message was sent, so whether it actually exits is checked afterwards by
            // polling.
            if (p.CloseMainWindow()) return true;
            messaggio = Loc.T("non ha una finestra a cui chiederlo", "it has no window to ask");
            return false;
        }
        catch (Exception e) { messaggio = e.Message; return false; }
    }

    public bool Apri(string percorso, out string messaggio)
    {
        messaggio = "";
        // A missing file is reported before launching, so the message names the cause and not a
        // generic launch failure.
        if (string.IsNullOrWhiteSpace(percorso) || !File.Exists(percorso))
        {
            messaggio = Loc.T("il file del programma non c'è più", "the program's file is no longer there");
            return false;
        }
        // Si riapre come l'utente, non con i diritti di BraleTra.
        if (BraleTra.Helpers.ComeUtente.Avvia(percorso, "", Path.GetDirectoryName(percorso) ?? "", "open")) return true;
        messaggio = Loc.T("Esplora risorse non ha accettato la richiesta", "File Explorer didn't accept the request");
        return false;
    }

    public int NuovaAvviata(string percorso, DateTime dopoUtc)
    {
        string nome = Path.GetFileNameWithoutExtension(percorso ?? "");
        if (nome.Length == 0) return 0;
        // Conta solo chi è partito dopo l'istante dato e, se se ne legge il percorso,
        // porta quello del programma; fra più candidati vince il primo partito.
        long limite = new DateTimeOffset(DateTime.SpecifyKind(dopoUtc, DateTimeKind.Utc)).ToUnixTimeSeconds();
        int best = 0;
        long bestSec = 0;
        foreach (Process p in Process.GetProcessesByName(nome))
        {
            using (p)
            {
                var riletto = new ProcessoFotografato { Pid = p.Id };
                FotografiaDeiProcessi.LeggiAvvioEPercorso(riletto);
                // Processes that started before the limit are earlier runs and never count as the
                // reopening.
                if (riletto.Avvio < limite) continue;
                // An empty path means it couldn't be read. Such a process is still accepted on its
                // name and start time alone.
                if (riletto.Percorso.Length > 0 && !string.Equals(riletto.Percorso, percorso, StringComparison.OrdinalIgnoreCase)) continue;
                // Among several candidates, the earliest start wins. On equal start times the
                // first one enumerated stays.
                if (best == 0 || riletto.Avvio < bestSec) { best = p.Id; bestSec = riletto.Avvio; }
            }
        }
        return best;
    }
}

/// <summary>
/// Un diario che non si legge mai: il parere resta "non so dire".
/// </summary>
public sealed class MondoMemoriaVuoto : IMondoMemoria
{
    /// <summary>
    /// Letti is false, so Valuta always answers "couldn't read" for this world.
    /// </summary>
    public FattiMemoria Leggi() => new FattiMemoria { Letti = false };
}
