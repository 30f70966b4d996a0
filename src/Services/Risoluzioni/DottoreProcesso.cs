/*
 * Works out whether one process is slowing the computer and offers one of two remedies: stopping a
 * pausable Windows service, or closing an ordinary program. Rileva measures through the injected
 * IMondoProcesso, turns the facts into a DiagnosiProcesso with the static Valuta, and remembers in
 * _mostrato the program the card offers to close. DomandaDiChiusura pins that program's identity
 * into _confermato, and Chiudi acts on the confirmed target while it is still fresh, otherwise on
 * the shown one. Calma stops a service and records an undoable entry in RegistroCure, which
 * Annulla, registered with CuraServizi, later restarts. Calma and Chiudi return every outcome
 * through Finisci, which keeps it in UltimaRiparazione.
 */
using BraleTra.Cervello.Momento;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

// ================== FATICA DI PROCESSO =========================================
//
// "Il computer va lento": un programma che occupa processore o disco è fra le
// cause più reali di lentezza, e la meno visibile. L'unica prova è nel consumo
// di adesso.
//
// Il Medico spiega come ogni altro guaio: una gravità, una frase in chiaro,
// una cura.

public sealed class DottoreProcesso
{
    /// <summary>
    /// Key under which the constructor registers Annulla with CuraServizi and which Calma writes as
    /// the entry's Ripristino; Annulla refuses any entry carrying a different key.
    /// </summary>
    public const string RipristinoServizio = "processo-servizio";

    // Sopra questa cifra un processo è "acceso"; sopra la seconda è in difficoltà.
    // Il disco: una scrittura sostenuta è un programma che fa qualcosa.
    public const double CpuDaGuardare = 35;
    /// <summary>
    /// Only raises the processor signal to InDifficolta when Conta also passes and the process is
    /// not in the foreground: 85% in the background and persistent gives InDifficolta, while 85% in
    /// the foreground stays DaControllare.
    /// </summary>
    public const double CpuInDifficolta = 80;
    /// <summary>
    /// Compared with &gt;= against the minutes in MinutiSopraSoglia, so a process that has been
    /// above threshold for 1.5 minutes still yields Tranquilla.
    /// </summary>
    public const double MinutiPerContare = 2; // almeno due letture di fila sopra soglia
    /// <summary>
    /// Compared with DiscoKbAlSecondo; Valuta divides by 1024 for the title, so 51200 KB/s is shown
    /// as 50 MB/s.
    /// </summary>
    public const double DiscoKbDaGuardare = 50_000; // ~50 MB/s sostenuti
    /// <summary>
    /// Checked only when no single process crosses either the processor or the disk threshold.
    /// </summary>
    public const double CpuTotaleInDifficolta = 90; // molti programmi piccoli, tutti insieme

    // Sospendere un servizio si può annullare, e il servizio riparte da solo al
    // prossimo avvio. Quelli che BraleTra può fermare stanno qui: chiave → nome
    // leggibile.
    public static readonly IReadOnlyDictionary<string, string> ServiziCalmabili =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SysMain"] = "SysMain (prelettura dei programmi, la vecchia Superfetch)",
            ["WSearch"] = "Windows Search (indicizzazione dei file)",
        };

    /// <summary>
    /// Every measurement, identity read, service stop and start, process close and wait goes
    /// through this; most calls to it here sit in try/catch, so a throwing implementation turns
    /// into a "not read" or failed outcome instead of an exception.
    /// </summary>
    private readonly IMondoProcesso _mondo;
    /// <summary>
    /// Used with ?. in Calma and Annulla, so a null registry only skips recording and marking
    /// entries.
    /// </summary>
    private readonly RegistroCure _registro;

    // Da quando ogni nome è sopra soglia.
    private static readonly Dictionary<string, DateTime> _primaVoltaAlto =
        new(StringComparer.OrdinalIgnoreCase);

    // L'ultima riparazione, come ogni modulo.
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // Il programma che "Chiudi" ha in mano: null finché la diagnosi non ne
    // consiglia la chiusura.
    private BersaglioChiusura? _mostrato;       // il programma della scheda adesso
    /// <summary>
    /// Written by DomandaDiChiusura and cleared by every Chiudi call, so a confirmation can be used
    /// at most once.
    /// </summary>
    private BersaglioChiusura? _confermato;     // quello che la frase di conferma ha nominato
    /// <summary>
    /// The indexer assignment replaces any undo handler already stored under RipristinoServizio, so
    /// the instance constructed last handles undo for that key.
    /// </summary>
    public DottoreProcesso(IMondoProcesso mondo, CuraServizi cure, RegistroCure registro)
    {
        _mondo = mondo;
        _registro = registro;
        cure.Annullatori[RipristinoServizio] = Annulla;
    }

    // ---------------- diagnosi ---------------------------------------------

    public DiagnosiProcesso Rileva()
    {
        FattiProcesso fatti;
        try
        {
            // A null measurement is treated the same as a failed one, so Valuta answers "couldn't
            // be measured".
            fatti = _mondo.Misura() ?? new FattiProcesso { Letti = false };
        }
        catch (Exception ex)
        {
            // Only the message is logged; the diagnosis then reports the read as failed instead of
            // propagating the exception.
            Log.Warn("dottore-processo", "misura non riuscita: " + ex.Message);
            fatti = new FattiProcesso { Letti = false };
        }

        var diagnosi = Valuta(fatti);
        // Replaced on every Rileva, including the rereads inside Calma and Chiudi, so the Close
        // target always follows the latest diagnosis; it stays null unless closing is the
        // recommended cure and a culprit exists, even when severity is still Tranquilla.
        _mostrato = diagnosi.CuraConsigliata == "processo.chiudi" && diagnosi.Colpevole != null
            ? new BersaglioChiusura
            {
                Pid = diagnosi.Colpevole.Pid,
                Nome = diagnosi.Colpevole.Nome,
                NomeInChiaro = NomeInChiaro(diagnosi.Colpevole),
            }
            : null;
        return diagnosi;
    }

    // L'identità TOLLERANTE per le misure della chiusura: un processo che non si
    // riesce a leggere si considera ancora vivo, senza avvio noto.
    private IdentitaProcesso IdentitaDi(int pid)
    {
        try
        {
            // Read failures return Vivo true with an empty name and no start time, so an
            // unreadable process is never reported as already gone and Chiudi does not take the
            // "no longer open" branch on a read error.
            return _mondo.Identita(pid);
        }
        catch
        {
            return new IdentitaProcesso(true, "", null);
        }
    }

    // Da quanto un processo sta sopra soglia, letture di fila incluse — e la
    // prima lettura diventa il suo inizio. Un processo che scende sotto soglia
    // riparte da zero.
    internal static Dictionary<string, double> Persistenza(FattiProcesso f, DateTime adesso)
    {
        // Names above either threshold; a null name collapses into "", and matching ignores case,
        // so every process sharing a name shares one timer.
        var alti = new HashSet<string>(
            f.Processi.Where(p => p.CpuPercento >= CpuDaGuardare || p.DiscoKbAlSecondo >= DiscoKbDaGuardare)
                .Select(p => p.Nome ?? ""),
            StringComparer.OrdinalIgnoreCase);

        var dauno = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // The map is static and shared by all instances, hence the lock around both the pruning
        // and the updates.
        lock (_primaVoltaAlto)
        {
            // ToList takes a copy first because the dictionary cannot be changed while its Keys
            // are enumerated; dropping names no longer high makes their next rise start again at
            // zero.
            foreach (var nome in _primaVoltaAlto.Keys.Where(k => !alti.Contains(k)).ToList())
                _primaVoltaAlto.Remove(nome);
            foreach (var nome in alti)
            {
                // First seen high at 10:00 gives 0 minutes; still high at 10:02 gives 2, which
                // meets MinutiPerContare; if it drops at 10:01 and rises again at 10:03 it is back
                // to 0.
                if (!_primaVoltaAlto.TryGetValue(nome, out var da))
                {
                    _primaVoltaAlto[nome] = adesso;
                    da = adesso;
                }
                dauno[nome] = (adesso - da).TotalMinutes;
            }
        }
        return dauno;
    }

    // Quello che il Medico è pronto a citare: acceso davvero, su più di una lettura,
    // e di un tipo che BraleTra sa sistemare. Un programma acceso da un minuto è un
    // avvio, non un colpevole.
    public static bool Conta(ProcessoIngordo p, FattiProcesso f)
    {
        // Anything that cannot be sorted out here never counts, so a blacklisted or
        // service-hosting process keeps its signal at Tranquilla however heavy the load.
        if (!SiPuoSistemare(p)) return false;
        // With no persistence data at all the process counts at once; with a map that lacks the
        // name it does not count.
        if (f.MinutiSopraSoglia == null) return true;

        return f.MinutiSopraSoglia.TryGetValue(p.Nome ?? "", out var min)
               && min >= MinutiPerContare;
    }

    public static bool InListaNera(ProcessoIngordo p)
    {
        // Only pid, names and processor share are copied into the ProcessoCaldo, so the same
        // blacklist rule as DottoreTemperatura applies, without disk use or services.
        var caldo = new ProcessoCaldo { Pid = p.Pid, Nome = p.Nome, NomeLeggibile = p.NomeLeggibile, CpuPercento = p.CpuPercento };
        return DottoreTemperatura.InListaNera(caldo);
    }

    // Si può sistemare: un servizio che sa calmare, o un programma senza servizi
    // e fuori dalla lista di quelli da non toccare.
    public static bool SiPuoSistemare(ProcessoIngordo p)
        => ServizioCalmabile(p).Length > 0 || (!InListaNera(p) && p.Servizi.Count == 0);

    // Il servizio da calmare fra quelli di un processo, "" se nessuno.
    public static string ServizioCalmabile(ProcessoIngordo p)
    {
        // The first of the process's services found in ServiziCalmabili wins, in Servizi order,
        // and the dictionary's own key spelling is returned rather than the service's casing.
        foreach (var s in p.Servizi)
            if (ServiziCalmabili.ContainsKey(s)) return ServiziCalmabili.Keys.First(k => k.Equals(s, StringComparison.OrdinalIgnoreCase));

        // L'indicizzazione lavora anche in processi suoi, fuori dal servizio.
        var nome = (p.Nome ?? "").ToLowerInvariant().Replace(".exe", "");
        return nome is "searchindexer" or "searchprotocolhost" or "searchfilterhost"
            ? "WSearch" : "";
    }

    // Si usa davvero: è un programma aperto con la sua finestra, in primo piano.
    internal static string SceltaDelProgrammaInUso(ProcessoIngordo p)
        => p != null && p.InPrimoPiano
            ? "è un programma aperto con la sua finestra, che si sta usando".T("it's a program open in its own window, in use")
            : "";

    public static DiagnosiProcesso Valuta(FattiProcesso f)
    {
        // Static and driven only by its argument, so callers can diagnose any set of facts without
        // touching instance state.
        var d = new DiagnosiProcesso { Fatti = f, Letta = f.Letti };

        // Order matters: an unread measurement is reported before an invalid one, and both return
        // with no signals, no culprit and no cure.
        if (!f.Letti)
        {
            d.Spiegazione = "I consumi di adesso non si sono potuti misurare.".T("Current consumption couldn't be measured.");
            return d;
        }
        if (!f.MisuraValida)
        {
            d.Spiegazione = "Serve una seconda lettura: il consumo di processore e disco si calcola confrontando due momenti. Premi Ricontrolla."
                .T("A second reading is needed: processor and drive usage are measured by comparing two moments. Press “Re-check”.");
            return d;
        }

        // Due colpevoli distinti, o uno solo per entrambe le cause.
        var segnali = d.Segnali;
        // Highest processor user at or above CpuDaGuardare; OrderByDescending is stable, so among
        // equal shares the one listed first wins.
        var sulCpu = f.Processi.Where(p => p.CpuPercento >= CpuDaGuardare).OrderByDescending(p => p.CpuPercento).FirstOrDefault();
        var sulDisco = f.Processi.Where(p => p.DiscoKbAlSecondo >= DiscoKbDaGuardare).OrderByDescending(p => p.DiscoKbAlSecondo).FirstOrDefault();
        // The processor culprit is preferred; the disk leader is blamed only when nobody crosses
        // the processor threshold.
        var colpevole = sulCpu ?? sulDisco;

        // Severity ladder: not counting gives Tranquilla; counting at 80% or more in the
        // background gives InDifficolta; any other counting case gives DaControllare.
        if (sulCpu != null)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "processore",
                Gravita = !Conta(sulCpu, f) ? GravitaGuaio.Tranquilla
                        : sulCpu.CpuPercento >= CpuInDifficolta && !sulCpu.InPrimoPiano ? GravitaGuaio.InDifficolta : GravitaGuaio.DaControllare,
                Titolo = "{0} usa il {1}% del processore".T("{0} uses {1}% of the processor",
                                       NomeInChiaro(sulCpu), (int)Math.Round(sulCpu.CpuPercento)),
                Dettaglio = Descrivi(sulCpu),
                Scelta = SceltaDelProgrammaInUso(sulCpu),
            });

        // Reference comparison: when the same process leads both lists only the processor signal
        // is added; a disk signal never goes above DaControllare.
        if (sulDisco != null && sulDisco != sulCpu)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "disco",
                Gravita = Conta(sulDisco, f) ? GravitaGuaio.DaControllare : GravitaGuaio.Tranquilla,
                Titolo = "{0} legge e scrive sul disco a {1} MB/s".T("{0} reads and writes the drive at {1} MB/s",
                                       NomeInChiaro(sulDisco), Loc.Numero(sulDisco.DiscoKbAlSecondo / 1024.0, 1)),
                Dettaglio = Descrivi(sulDisco),
                Scelta = SceltaDelProgrammaInUso(sulDisco),
            });

        // Nessun colpevole ma il processore è lì: molti programmi piccoli insieme, o
        // un momento di Windows (aggiornamenti, antivirus). Non si dà la colpa a uno solo.
        if (colpevole == null && f.CpuTotale >= CpuTotaleInDifficolta)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "tanti-piccoli",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = "Il processore è al {0}%, ma nessun programma da solo lo spiega"
                    .T("The processor is at {0}%, but no single program explains it",
                       (int)Math.Round(f.CpuTotale)),
                Dettaglio = "Tanti programmi piccoli insieme, o un momento di lavoro di Windows (aggiornamenti, antivirus). Di solito passa in pochi minuti; se resta, la schermata Avvio e processi mostra tutti i programmi con i loro consumi.".T("Many small programs together, or a moment of Windows work (updates, antivirus). It usually passes in a few minutes; if it stays, the Startup and processes screen shows every program with its consumption."),

            });

        d.Gravita = DiagnosiGuaio.Peggiore(segnali);

        // Set even when severity stays Tranquilla, which Spiega uses to say the process is merely
        // working hard.
        d.Colpevole = colpevole;
        if (colpevole != null)
        {
            // A pausable service takes priority over closing; a process hosting only other
            // services, or a blacklisted one, gets no cure at all.
            var servizio = ServizioCalmabile(colpevole);
            if (servizio.Length > 0)
            {
                d.ServizioDaCalmare = servizio;
                d.CuraConsigliata = "processo.calma";
                // Only two keys exist, so anything other than WSearch gets the prefetcher label.
                d.EtichettaCura = servizio.Equals("WSearch", StringComparison.OrdinalIgnoreCase)
                    ? "Sospendi l'indicizzazione".T("Pause indexing")
                    : "Sospendi la prelettura".T("Pause the prefetcher");
            }
            else if (!InListaNera(colpevole) && colpevole.Servizi.Count == 0)
            {
                // Same condition as the program half of SiPuoSistemare, so a recommended close
                // always names a program that passes that rule.
                d.CuraConsigliata = "processo.chiudi";
                d.EtichettaCura = "Chiudi {0}".T("Close {0}", NomeInChiaro(colpevole));
            }
        }

        d.Spiegazione = Spiega(d);
        return d;
    }

    // Il nome in chiaro: quello leggibile, altrimenti il nome del processo.
    // Un svchost che ospita servizi si nomina per i servizi.
    public static string NomeInChiaro(ProcessoIngordo p)
    {
        // Both NomeLeggibile and Nome are dereferenced here, so they must be non-null; an empty
        // readable name falls back to the process name.
        var visibile = p.NomeLeggibile.Length > 0 ? p.NomeLeggibile : p.Nome;
        // An svchost hosting five services is named by its first three plus an ellipsis.
        return p.Servizi.Count > 0 && p.Nome.Equals("svchost", StringComparison.OrdinalIgnoreCase)
            ? "Un processo di Windows ({0})".T("A Windows process ({0})",
                string.Join(", ", p.Servizi.Take(3).Select(NomeDelServizio)) + (p.Servizi.Count > 3 ? "…" : ""))
            : visibile;
    }

    // Il nome leggibile del servizio dal medesimo posto della schermata Servizi.
    private static string NomeDelServizio(string n)
    {
        var visibile = NomiNoti.Visibile(n);
        // When Visibile gives back only the normalized key, no friendlier name is known and the
        // raw service name is shown.
        return string.Equals(visibile, NomiNoti.Normalizza(n), StringComparison.OrdinalIgnoreCase) ? n : visibile;
    }

    /// <summary>
    /// The checks run in order: a pausable service first, then other hosted services, then the
    /// blacklist, so a blacklisted process that hosts services gets the services text.
    /// </summary>
    private static string Descrivi(ProcessoIngordo p)
    {
        var servizio = ServizioCalmabile(p);
        if (servizio.Equals("WSearch", StringComparison.OrdinalIgnoreCase))
            return "È l'indicizzazione dei file di Windows: legge i documenti per rendere veloce la ricerca, e dopo un'installazione o una copia grande lavora per ore. Sospenderla ferma il servizio finché non riparte da solo al prossimo avvio (o con Annulla): la ricerca nel frattempo cerca senza indice, più lenta.".T("It's the Windows file indexing: it reads documents to make search fast, and after an install or a large copy it works for hours. Pausing it stops the service until it restarts on its own at the next boot (or with Undo): search meanwhile works without the index, slower.");
        if (servizio.Equals("SysMain", StringComparison.OrdinalIgnoreCase))
            return "È la prelettura di Windows (SysMain, un tempo Superfetch): carica in memoria i programmi usati spesso. Su un disco meccanico può tenerlo occupato al 100% per diversi minuti. Sospenderla ferma il servizio finché non riparte da solo al prossimo avvio (o con Annulla): nessun file viene toccato.".T("It's the Windows prefetcher (SysMain, once Superfetch): it loads often-used programs into memory. On a hard disk drive it can keep the drive at 100% for several minutes. Pausing it stops the service until it restarts on its own at the next boot (or with Undo): no file is touched.");
        if (p.Servizi.Count > 0)
            return "Ospita servizi di Windows: {0}. Un servizio non si chiude come un programma; di solito è un lavoro che passa da solo (aggiornamenti, manutenzione, antivirus). Se dura ore, la schermata Servizi lo mostra per nome.".T("It hosts Windows services: {0}. A service isn't closed like a program; it's usually a job that passes on its own (updates, maintenance, antivirus). If it lasts hours, the Services screen shows it by name.", string.Join(", ", p.Servizi));
        if (InListaNera(p))
            return "Fa parte di Windows o del programma di sicurezza (antivirus): non si chiude da qui, e di solito è un lavoro che passa (scansione, aggiornamento). Se resta così per ore, di solito un riavvio risolve.".T("It's part of Windows or of the security software (antivirus): it isn't closed from here, and it's usually a job that passes (scan, update). If it stays like this for hours, a restart usually fixes it.");
        return "È un programma: se non sta facendo un lavoro che serve (esportazione, rendering, scansione), si può chiudere. Il lavoro non salvato in quel programma si perde e la chiusura non si annulla: per questo chiede conferma.".T("It's a program: if it isn't doing needed work (export, render, scan), it can be closed. Unsaved work in that program is lost and closing can't be undone: that's why it asks for confirmation.");
    }

    private static string Spiega(DiagnosiProcesso d)
    {
        var f = d.Fatti;
        // Busiest single process by processor share, 0 when the list is empty.
        var piuCarico = f.Processi.Count > 0 ? f.Processi.Max(p => p.CpuPercento) : 0;

        // A culprit that does not count yet gets a reassuring sentence, worded by whether it could
        // later be sorted out here.
        if (d.Gravita == GravitaGuaio.Tranquilla && d.Colpevole != null)
        {
            return SiPuoSistemare(d.Colpevole)
                ? "{0} lavora parecchio in questo momento: se resta così per qualche minuto diventa una cosa da controllare.".T("{0} is working hard right now: if it stays like this for a few minutes it becomes something to check.", NomeInChiaro(d.Colpevole))
                : "{0} sta lavorando: fa parte di Windows o dell'antivirus e di solito passa da solo, quindi non è una cosa da controllare. Qui non si chiude niente in automatico.".T("{0} is working: it's part of Windows or of the antivirus and it usually passes by itself, so it isn't something to check. Nothing is closed automatically here.", NomeInChiaro(d.Colpevole));
        }

        // The detailed sentence with numbers appears only when the total is non-negative and at
        // least the busiest process's share; otherwise the short one is used.
        if (d.Gravita == GravitaGuaio.Tranquilla)
            return f.CpuTotale >= 0 && f.CpuTotale >= piuCarico
                ? "Nessun programma consuma troppo adesso: processore al {0}%, nessuno sopra il {1}% o con il disco al massimo.".T("No program is using too much right now: processor at {0}%, none above {1}% or with the drive at full.", (int)Math.Round(f.CpuTotale), (int)CpuDaGuardare)
                : "Nessun programma consuma troppo adesso.".T("No program is using too much right now.");

        // The opening sentence follows d.InDifficolta, the second the recommended cure, the last
        // the timing of the measurement.
        var frasi = new List<string>
        {
            d.InDifficolta
                ? "C'è un programma che sta occupando il computer.".T("A program is hogging the computer.")
                : "Un programma sta lavorando parecchio: da controllare.".T("A program is working hard: needs checking.")
        };
        if (d.CuraConsigliata == "processo.calma")
            frasi.Add("La riparazione ferma il servizio (riparte da solo al prossimo avvio, o con Annulla): non disinstalla e non disabilita niente.".T("The fix stops the service (it restarts on its own at the next boot, or with Undo): it uninstalls and disables nothing."));
        else if (d.CuraConsigliata == "processo.chiudi")
            frasi.Add("La riparazione lo chiude, dopo conferma: il lavoro non salvato lì dentro si perde.".T("The fix closes it, after confirmation: unsaved work in it is lost."));
        else
            frasi.Add("Qui non si chiude niente in automatico: fa parte di Windows o dell'antivirus, e di solito si risolve da solo.".T("Nothing is closed automatically here: it's part of Windows or of the antivirus, and it usually resolves on its own."));
        frasi.Add("Misurato adesso, in un secondo e mezzo: un altro momento può dare un altro programma.".T("Measured now, over a second and a half: another moment may show another program."));
        return string.Join(" ", frasi);
    }

    // ---------------- calmare un servizio ----------------------------------

    // Il servizio è rimasto fermo? null se lo stato non si è letto.
    public static bool? ServizioRimastoFermo(StatoServizio stato) => stato switch
    {
        StatoServizio.Fermo => true,
        StatoServizio.InEsecuzione or StatoServizio.InTransizione => false,
        _ => null,
    };

    public EsitoRiparazioneGuaio Calma(Action<string>? avanzamento = null)
    {
        // Progress callback errors are swallowed so a failing display cannot interrupt the stop.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }

        var esito = new EsitoRiparazioneGuaio();
        // Decides from a fresh diagnosis rather than from the card, which also refreshes
        // _mostrato.
        var servizio = Rileva().ServizioDaCalmare;

        // Having nothing to pause counts as success.
        if (servizio.Length == 0)
        {
            esito.Riuscita = true;
            esito.Testo = "Niente da sospendere: adesso nessun servizio da sospendere sta occupando il computer.".T("Nothing to pause: right now no service that can be paused is hogging the computer.");
            return Finisci(esito);
        }
        // Only keys listed in ServiziCalmabili are ever handed to FermaServizio.
        if (!ServiziCalmabili.ContainsKey(servizio))
        {
            esito.Riuscita = false;
            esito.Testo = "{0} non è fra i servizi che si possono sospendere: niente è stato toccato.".T("{0} isn't among the services that can be paused: nothing was touched.", servizio);
            return Finisci(esito);
        }

        Passo("Arresto di {0}…".T("Stopping {0}…", servizio));
        bool ok = false; string det = "";
        try { ok = _mondo.FermaServizio(servizio, out det); }
        catch (Exception ex) { det = ex.Message; }

        // On failure nothing is recorded, so no undo entry exists for a service that never
        // stopped.
        if (!ok)
        {
            esito.Riuscita = false;
            esito.Testo = "{0} non si è fermato ({1}): niente è cambiato.".T("{0} didn't stop ({1}): nothing changed.", servizio, det);
            return Finisci(esito);
        }
        esito.PassiFatti.Add("{0} fermato".T("{0} stopped", servizio));

        try
        {
            // Recorded right after the stop, before the state is checked, with Ripristino and the
            // service name that Annulla needs; a registry error is only logged and leaves
            // esito.Voce null.
            esito.Voce = _registro?.Registra(new VoceCura
            {
                Chiave = "processo.calma",
                Cosa = "Servizio {0} fermato (riparte al prossimo avvio di Windows)".T("Service {0} stopped (it restarts at the next Windows boot)", servizio),
                Ripristino = RipristinoServizio,
                Dati = new() { ["servizio"] = servizio },
                Riuscita = true,
            });
        }
        catch (Exception ex) { Log.Warn("dottore-processo", "registro: " + ex.Message); }

        Passo("Nuova lettura dei consumi…".T("Reading consumption again…"));
        // Pause before rereading, so the new consumption reflects the stopped service.
        try { _mondo.Aspetta(3000); } catch { }

        var d = Rileva();
        // Stays NonLetto when the state read throws, which keeps Riuscita false.
        var stato = StatoServizio.NonLetto;
        try { stato = _mondo.StatoDelServizio(servizio); }
        catch (Exception ex) { Log.Warn("dottore-processo", ex.Message); }
        // Riuscita solo se il servizio risulta fermo: ripartito o stato non letto
        // non confermano niente.
        esito.Riuscita = ServizioRimastoFermo(stato) == true;

        // A restarted service is a failure; the final text is also copied into the registry
        // entry's Esito.
        if (stato == StatoServizio.InEsecuzione || stato == StatoServizio.InTransizione)
        {
            esito.Testo = "{0} si è fermato, ma è ripartito da solo subito dopo (lo fa ripartire Windows o un altro programma): adesso è di nuovo in funzione.".T("{0} stopped, but it restarted on its own right after (Windows or another program restarts it): it's running again now.", servizio);
            if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
            return Finisci(esito);
        }

        var frasi = new List<string> { "Fatto: {0}.".T("Done: {0}.", ElencoDiFrasi.Unisci(esito.PassiFatti)) };
        // Reached with Riuscita false when the state was unread; the caveat sentence says the
        // outcome is unconfirmed.
        if (stato == StatoServizio.NonLetto)
            frasi.Add("Lo stato del servizio non si è potuto rileggere: l'esito non si può confermare.".T("The service state couldn't be read again: the result can't be confirmed."));
        // The reread sentence appears only when the new measurement is both read and valid.
        if (d.Letta && d.Fatti.MisuraValida)
            frasi.Add(d.Colpevole == null
                ? "Riletto: nessun programma consuma troppo adesso.".T("Checked again: no program is using too much now.")
                : "Riletto: adesso in cima c'è {0} ({1}% di processore).".T("Checked again: now {0} is on top ({1}% processor).", NomeInChiaro(d.Colpevole), (int)Math.Round(d.Colpevole.CpuPercento)));
        frasi.Add("Il servizio riparte da solo al prossimo avvio di Windows. Per farlo ripartire prima, usa “Cosa è cambiato”.".T("The service restarts on its own at the next Windows boot. To restart it sooner, use “What changed”."));
        esito.Testo = string.Join(" ", frasi);
        // The entry's Esito mirrors the message shown, so the history tells the same story.
        if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
        return Finisci(esito);
    }

    // ---------------- chiudere un programma ---------------------------------
    //
    // Due mosse: la domanda di conferma nomina il programma e ne fissa l'identità,
    // "Chiudi" esegue. I dettagli comuni (l'attesa breve, il confronto
    // dell'identità) sono di ChiusuraDiUnProgramma.

    // La domanda per il programma da chiudere, "" se non c'è niente da chiudere.
    public string DomandaDiChiusura()
    {
        // Snapshot of the card's target, taken before IdentitaDi can run.
        var b = _mostrato;
        // With nothing shown any earlier confirmation is discarded too, so Chiudi cannot act on
        // it.
        if (b == null) { _confermato = null; return ""; }
        // The start time is kept only when this read still matches the shown target; otherwise
        // Avvio stays null.
        var p = IdentitaDi(b.Pid);
        // Inizio e pid sono quelli di questo stesso momento: la chiusura non può più
        // chiamare "questo programma" un altro se si riapre nel mezzo.
        _confermato = new BersaglioChiusura
        {
            Pid = b.Pid,
            Nome = b.Nome,
            NomeInChiaro = b.NomeInChiaro,
            Avvio = ChiusuraDiUnProgramma.EAncoraLui(b, p) ? p.Avvio : null,
            FissatoAlle = DateTime.Now,
        };
        return "Chiudere {0}?".T("Close {0}?", b.NomeInChiaro);
    }

    // Chiude il programma confermato, se la conferma è ancora valida, altrimenti
    // quello mostrato dalla scheda.
    public EsitoRiparazioneGuaio Chiudi(Action<string>? avanzamento = null)
    {
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }

        var esito = new EsitoRiparazioneGuaio();

        // A confirmation is honoured only within ValiditaDellaConferma of FissatoAlle; a stale one
        // falls back to _mostrato, which carries no pinned start time.
        var mostrato = _confermato is { } nominato
                       && DateTime.Now - nominato.FissatoAlle <= ChiusuraDiUnProgramma.ValiditaDellaConferma
            ? nominato
            : _mostrato;
        // Cleared before any check, so each confirmation is spent whatever the outcome.
        _confermato = null;

        if (mostrato == null)
        {
            // With no target the diagnosis is rerun: nothing hogging or nothing closable is a
            // success, while a newly closable culprit sets NonAvviata, and the reread has just put
            // it on the card for the user to decide.
            var diagnosi = Rileva();
            var adesso = diagnosi.Colpevole;
            esito.Riuscita = adesso == null || diagnosi.CuraConsigliata != "processo.chiudi";
            esito.NonAvviata = !esito.Riuscita;
            esito.Testo = adesso == null
                ? "Niente da chiudere: adesso nessun programma sta occupando il computer.".T("Nothing to close: right now no program is hogging the computer.")
                : diagnosi.CuraConsigliata != "processo.chiudi"
                    ? "{0} non si chiude da qui: fa parte di Windows o dell'antivirus. Niente è stato toccato.".T("{0} isn't closed from here: it's part of Windows or of the antivirus. Nothing was touched.", NomeInChiaro(adesso))
                    : "Niente è stato chiuso: adesso in cima c'è {0}, ma BraleTra chiude solo il programma mostrato dalla scheda. La scheda adesso è aggiornata: si decide da lì.".T("Nothing was closed: {0} is on top now, but BraleTra only closes the program shown on the card. The card is now up to date: decide from there.", NomeInChiaro(adesso));
            return Finisci(esito);
        }

        // La regola unica dei programmi da non toccare, la medesima della diagnosi.
        if (InListaNera(new ProcessoIngordo { Pid = mostrato.Pid, Nome = mostrato.Nome, NomeLeggibile = mostrato.NomeInChiaro }))
        {
            // The blacklist is checked again on the stored names alone, through a fresh
            // ProcessoIngordo with no processor share or services.
            esito.Riuscita = false;
            esito.Testo = "{0} è fra i programmi che BraleTra non chiude. Niente è stato toccato.".T("{0} is on the list of programs BraleTra doesn't close. Nothing was touched.", mostrato.NomeInChiaro);
            return Finisci(esito);
        }
        var attesa = IdentitaDi(mostrato.Pid);
        // Since IdentitaDi reports unreadable processes as alive, this branch is reached only when
        // the read succeeds and says the process has exited; that counts as success.
        if (!attesa.Vivo)
        {
            esito.Riuscita = true;
            esito.Testo = "{0} non è più aperto: niente da chiudere.".T("{0} is no longer open: nothing to close.", mostrato.NomeInChiaro);
            return Finisci(esito);
        }
        // Il processo dietro il PID deve essere ancora quello nominato dalla scheda,
        // letto subito prima della chiusura: se non coincide, non si chiude niente.
        if (!ChiusuraDiUnProgramma.EAncoraLui(mostrato, attesa))
        {
            // NonAvviata marks that no close was attempted because the pid now belongs to
            // something else.
            esito.Riuscita = false;
            esito.NonAvviata = true;
            esito.Testo = "Niente è stato chiuso: {0} non è più il programma mostrato dalla scheda (si è chiuso o è stato riaperto). La scheda adesso è aggiornata.".T("Nothing was closed: {0} is no longer the program shown on the card (it closed or was reopened). The card is now up to date.", mostrato.NomeInChiaro);
            return Finisci(esito);
        }

        Passo("Chiusura di {0}…".T("Closing {0}…", mostrato.NomeInChiaro));
        bool ok = false; string det = "";
        // Any exception text becomes the detail shown in the failure message.
        try { ok = _mondo.ChiudiProcesso(mostrato.Pid, out det); }
        catch (Exception ex) { det = ex.Message; }

        if (!ok)
        {
            esito.Riuscita = false;
            esito.Testo = "{0} non si è chiuso ({1}).".T("{0} didn't close ({1}).", mostrato.NomeInChiaro, det);
            return Finisci(esito);
        }

        // Passes IdentitaDi and a wait through _mondo to ChiusuraDiUnProgramma.Uscito; if it
        // reports the process still there, the close is reported as failed even though Windows
        // accepted it.
        if (!ChiusuraDiUnProgramma.Uscito(mostrato, IdentitaDi, ms => _mondo.Aspetta(ms), 10, 300))
        {
            esito.Riuscita = false;
            esito.Testo = "Windows ha accettato la chiusura, ma {0} risulta ancora aperto.".T("Windows accepted the close, but {0} still shows as open.", mostrato.NomeInChiaro);
            return Finisci(esito);
        }
        esito.PassiFatti.Add("{0} chiuso".T("{0} closed", mostrato.NomeInChiaro));

        try { _mondo.Aspetta(3000); } catch { }
        var d = Rileva();
        // Success here means the reread came back; it does not require the load to have dropped.
        esito.Riuscita = d.Letta; // letta = Windows ha risposto; che il colpevole resti è altro
        var frasi = new List<string>
        {
            "Fatto: {0}.".T("Done: {0}.", ElencoDiFrasi.Unisci(esito.PassiFatti))
        };
        if (d.Letta && d.Fatti.MisuraValida)
            frasi.Add(d.Colpevole == null
                ? "Riletto: nessun programma consuma troppo adesso.".T("Checked again: no program is using too much now.")
                : "Riletto: adesso in cima c'è {0} ({1}% di processore).".T("Checked again: now {0} is on top ({1}% processor).", NomeInChiaro(d.Colpevole), (int)Math.Round(d.Colpevole.CpuPercento)));
        // Closing writes no registry entry, so there is nothing Annulla could restore.
        frasi.Add("Niente da annullare: un programma chiuso si riapre a mano.".T("Nothing to undo: a closed program is reopened by hand."));
        esito.Testo = string.Join(" ", frasi);
        return Finisci(esito);
    }

    public EsitoCura Annulla(VoceCura voce)
    {
        // Refuses a null entry, one marked not undoable, or one belonging to another undo key.
        if (voce == null || !voce.Annullabile || voce.Ripristino != RipristinoServizio)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = "Niente da annullare.".T("Nothing to undo.") };

        // A missing "servizio" value becomes "", which is not a listed key and is refused below.
        var servizio = voce.Dati.TryGetValue("servizio", out var s) ? s : "";
        // Si riavvia solo un servizio che BraleTra può fermare.
        if (!ServiziCalmabili.ContainsKey(servizio))
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = "Niente da annullare.".T("Nothing to undo.") };

        bool ok = false; string det = "";
        try { ok = _mondo.AvviaServizio(servizio, out det); }
        catch (Exception ex) { det = ex.Message; }
        // The entry is marked undone only when the restart succeeded, so a failed attempt leaves
        // it available to try again.
        if (ok) _registro?.SegnaAnnullata(voce.Id);
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok ? "{0} è ripartito, com'era prima.".T("{0} is running again, as before.", servizio) : "{0} non è ripartito ({1}): riparte comunque al prossimo avvio di Windows.".T("{0} didn't restart ({1}): it restarts anyway at the next Windows boot.", servizio, det),
        };
    }

    /// <summary>
    /// Every outcome of Calma and Chiudi passes here: it becomes UltimaRiparazione, and failures
    /// are also logged as warnings with their text.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-processo", e.Testo);
        return e;
    }
}
