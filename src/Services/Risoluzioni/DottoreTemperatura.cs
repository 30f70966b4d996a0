/*
 * Reads the processor, graphics card, fan and hottest-drive readings from an IMondoTemperatura,
 * turns them into a diagnosis with graded signals, and can close the process found heating the
 * processor. Rileva reads the facts through LeggiFatti, judges them with the static Valuta, and
 * keeps the culprit as the shown target. DomandaDiChiusura copies that target into a confirmed
 * one, with its start identity and a timestamp. Ripara uses the confirmed target while its
 * confirmation is still valid, otherwise the shown one, and checks the block list and the process
 * identity before asking the world to close it. It then waits, rereads through Rileva and records
 * the result in the optional RegistroCure, and every exit passes through Finisci.
 */
using BraleTra.Cervello.Momento;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore delle temperature: processore, scheda video e disco più caldo, ognuno contro le
/// sue soglie, e il programma che sta scaldando il processore. L'unica cura è chiudere quel
/// programma, sempre dopo conferma e mai se è di Windows o un antivirus: non si annulla.
/// Polvere, pasta termica e poca aria non si riparano da qui: si dicono.
/// </summary>
public sealed class DottoreTemperatura
{
    /// <summary>
    /// A processor reading at or above this raises a DaGuardare signal; from CpuInDifficolta up the
    /// same signal becomes InDifficolta.
    /// </summary>
    public const double CpuDaGuardare = 85;
    /// <summary>Oltre questi gradi il processore rallenta da solo per proteggersi.</summary>
    public const double CpuInDifficolta = 95;
    /// <summary>
    /// The graphics card uses the same two-step grading as the processor, but its signal never
    /// offers a cure.
    /// </summary>
    public const double GpuDaGuardare = 85;
    public const double GpuInDifficolta = 95;
    /// <summary>Sotto questa percentuale di processore un programma non basta a spiegare il caldo.</summary>
    public const double CpuPerColpevole = 20;
    /// <summary>Quanto si aspetta, dopo la chiusura, prima di rileggere le temperature.</summary>
    public const int AttesaDopoLaChiusuraMs = 10_000;

    /// <summary>Le famiglie di programmi che non si chiudono: pezzi di Windows e programmi di sicurezza.</summary>
    private static readonly string[] FamiglieIntoccabili =
    {
        "pezzo-di-windows", "antivirus", "aggiornamento-windows", "manutenzione-windows",
        "compressione-memoria", "indicizzazione", "protezione-giochi",
    };

    /// <summary>Nomi che nessuna famiglia copre: il sistema stesso, e BraleTra.</summary>
    private static readonly HashSet<string> NomiIntoccabili = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "idle", "system idle process", "secure system", "registry", "interrupts", "braletra",
    };

    /// <summary>
    /// Every reading, identity check, close and wait goes through this object.
    /// </summary>
    private readonly IMondoTemperatura _mondo;
    /// <summary>
    /// It may be null; then repairs are not recorded and the result's Voce stays null.
    /// </summary>
    private readonly RegistroCure? _registro;

    /// <summary>
    /// The culprit from the latest Rileva, or null; every Rileva overwrites it, including the
    /// reread inside Ripara.
    /// </summary>
    private BersaglioChiusura? _mostrato;
    /// <summary>
    /// It is set only by DomandaDiChiusura and cleared at the start of each Ripara, so one
    /// confirmation serves at most one repair.
    /// </summary>
    private BersaglioChiusura? _confermato;

    public DottoreTemperatura(IMondoTemperatura mondo, RegistroCure? registro)
    {
        _mondo = mondo;
        _registro = registro;
    }

    /// <summary>
    /// The result of the last repair attempt, set by Finisci on every exit path of Ripara.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    /// <summary>
    /// Le soglie del disco per genere: da guardare e in difficoltà. Un disco a piatti soffre il
    /// caldo prima di un SSD, un NVMe regge di più.
    /// </summary>
    public static (double, double) SoglieDelDisco(string genere) => (genere ?? "").ToLowerInvariant() switch
    {
        SmartDisk.GenereMeccanico => (50, 60),
        SmartDisk.GenereSsd => (60, 70),
        SmartDisk.GenereNvme => (70, 80),
        _ => (55, 65),
    };

    /// <summary>Un programma che BraleTra non chiude: un pezzo di Windows, un programma di sicurezza, BraleTra stesso.</summary>
    public static bool InListaNera(ProcessoCaldo p)
    {
        // A null process counts as untouchable, so the close path refuses it.
        if (p is null) return true;
        var nome = NomiNoti.Normalizza(p.Nome);
        // An empty normalized name is refused as well; the set ignores case, so "System" and
        // "system" both match.
        if (nome.Length == 0 || NomiIntoccabili.Contains(nome)) return true;
        // Otherwise the family that NomiNoti gives the name decides: a family listed in
        // FamiglieIntoccabili is never closed.
        return Array.IndexOf(FamiglieIntoccabili, NomiNoti.Famiglia(nome)) >= 0;
    }

    /// <summary>
    /// It falls back to the raw process name when no readable name is available.
    /// </summary>
    public static string NomeInChiaro(ProcessoCaldo p) => p.NomeLeggibile.Length > 0 ? p.NomeLeggibile : p.Nome;

    // — lettura —

    public DiagnosiTemperatura Rileva()
    {
        FattiTemperatura f;
        // Any exception while reading becomes Letti = false, so Valuta answers "couldn't be read"
        // and the error does not escape.
        try { f = LeggiFatti(); }
        catch (Exception ex)
        {
            Log.Warn("dottore-temperatura", "lettura non riuscita: " + ex.Message);
            f = new FattiTemperatura { Letti = false };
        }
        var d = Valuta(f);
        _mostrato = d.Colpevole is { } c
            ? new BersaglioChiusura { Pid = c.Pid, Nome = c.Nome, NomeInChiaro = NomeInChiaro(c), CpuPercento = c.CpuPercento }
            : null;
        return d;
    }

    public FattiTemperatura LeggiFatti()
    {
        var f = new FattiTemperatura();
        (f.CpuGradi, f.GpuGradi, f.VentolaGiri) = _mondo.Temperature();
        // The drive, the process list and the laptop flag are optional: a failure leaves the field
        // as the new FattiTemperatura had it, and a null answer becomes an empty object.
        try { f.Disco = _mondo.DiscoPiuCaldoColTipo() ?? new DiscoCaldo(); } catch { }
        // It asks for the three busiest processes, but Valuta only looks at the busiest one.
        try { f.Processi = _mondo.ProcessiPerCpu(3) ?? new List<ProcessoCaldo>(); } catch { }
        try { f.Portatile = _mondo.Portatile(); } catch { }
        return f;
    }

    public static DiagnosiTemperatura Valuta(FattiTemperatura f)
    {
        // Static: it works only on the facts passed in, so it can judge facts built by hand as
        // well as read ones.
        var d = new DiagnosiTemperatura { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Le temperature non si sono potute leggere.", "The temperatures couldn't be read.");
            return d;
        }
        // The drive counts as read if it has a positive temperature or if the drive itself reports
        // overheating with no degrees given.
        bool disco = f.Disco.Gradi > 0 || f.Disco.AvvisoDelDisco;
        // Zero or negative readings mean the sensor wasn't read. With no processor, graphics card
        // or drive value, the result is "not present" rather than "OK".
        if (f.CpuGradi <= 0 && f.GpuGradi <= 0 && !disco)
        {
            d.NonPresente = true;
            d.Spiegazione = Loc.T("Su questo computer i sensori di temperatura non si leggono: niente da controllare.", "On this computer the temperature sensors can't be read: nothing to check.");
            return d;
        }

        // The airflow advice depends on laptop versus desktop and is reused in every signal that
        // no program explains.
        string aria = f.Portatile
            ? Loc.T("Su un portatile conta dove appoggia: su una superficie morbida le prese d'aria si chiudono. Se succede anche sul tavolo, le griglie sono piene di polvere.", "On a laptop it matters where it sits: on a soft surface the air vents get blocked. If it happens on a desk too, the vents are full of dust.")
            : Loc.T("Di solito è polvere sulle ventole e sui dissipatori, o pasta termica vecchia: si pulisce a computer spento.", "Usually it's dust on the fans and heatsinks, or old thermal paste: it's cleaned with the computer off.");

        // — il processore, e chi lo scalda —
        if (f.CpuGradi >= CpuDaGuardare)
        {
            // This takes the process with the highest CPU share; an empty list gives null, and so
            // no culprit.
            var primo = f.Processi.OrderByDescending(p => p.CpuPercento).FirstOrDefault();
            // A culprit needs at least 20% of the CPU and must not be untouchable. At 92 °C, a
            // browser at 35% becomes the culprit. A browser at 15%, or an antivirus at 60%, names
            // no culprit, and the antivirus gets the "part of Windows" text instead.
            var colpevole = primo is { CpuPercento: >= CpuPerColpevole } && !InListaNera(primo) ? primo : null;
            d.Colpevole = colpevole;
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "processore",
                Gravita = f.CpuGradi >= CpuInDifficolta ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Il processore è a {0} gradi", "The processor is at {0} degrees", Math.Round(f.CpuGradi)),
                Dettaglio = (f.CpuGradi >= CpuInDifficolta
                        ? Loc.T("Oltre {0} gradi il processore rallenta da solo per proteggersi. ", "Above {0} degrees the processor slows itself down to protect itself. ", CpuInDifficolta)
                        : "")
                    + (colpevole is not null
                        ? Loc.T("{0} ne sta usando il {1}%: è quasi certamente lui a farlo salire. Chiuderlo lo fa scendere; il lavoro non salvato lì dentro si perde.", "{0} is using {1}% of it: it's almost certainly what is pushing it up. Closing it brings it down; unsaved work in it is lost.", NomeInChiaro(colpevole), Math.Round(colpevole.CpuPercento))
                        : primo is { CpuPercento: >= CpuPerColpevole }
                            ? Loc.T("Lo sta facendo lavorare {0}, che fa parte di Windows o dell'antivirus e non si chiude da qui: di solito passa. ", "It's being worked by {0}, which is part of Windows or of the antivirus and isn't closed from here: it usually passes. ", NomeInChiaro(primo)) + aria
                            : Loc.T("Nessun programma lavora abbastanza da spiegarlo. ", "No program is working hard enough to explain it. ") + aria),
                RisoltoDa = colpevole is not null ? "temperatura.chiudi" : "nessuna",
                FuoriDalComputer = colpevole is null ? aria : "",
            });
        }

        // — la scheda video —
        if (f.GpuGradi >= GpuDaGuardare)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "scheda-video",
                Gravita = f.GpuGradi >= GpuInDifficolta ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = Loc.T("La scheda video è a {0} gradi", "The graphics card is at {0} degrees", Math.Round(f.GpuGradi)),
                Dettaglio = Loc.T("Con un gioco o un video pesante sale, ma non dovrebbe restare lassù. Se resta alta anche senza niente aperto: ", "With a game or a heavy video it rises, but it shouldn't stay up there. If it stays high with nothing open: ") + aria,
                RisoltoDa = "nessuna",
                FuoriDalComputer = aria,
            });

        // — il disco —
        if (disco)
        {
            // The thresholds depend on the drive type. An SSD at 65 °C passes its watch level of
            // 60 but not its trouble level of 70, so it gets DaGuardare. An unknown type uses 55
            // and 65.
            var (guardare, difficolta) = SoglieDelDisco(f.Disco.Genere);
            // A warning from the drive itself raises the signal even with no degrees read, and
            // that signal is always InDifficolta.
            if (f.Disco.AvvisoDelDisco || f.Disco.Gradi >= guardare)
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "disco",
                    Gravita = f.Disco.AvvisoDelDisco || f.Disco.Gradi >= difficolta ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                    Titolo = f.Disco.Gradi > 0
                        ? Loc.T("Il disco {0} è a {1} gradi", "The drive {0} is at {1} degrees", f.Disco.Nome, Math.Round(f.Disco.Gradi))
                        : Loc.T("Il disco {0} avvisa che è troppo caldo", "The drive {0} warns it's too hot", f.Disco.Nome),
                    Dettaglio = Loc.T("Un disco caldo invecchia prima e, oltre la sua soglia, rallenta o perde dati. Serve più aria intorno al disco: ventole pulite, cavi in ordine, un dissipatore sugli NVMe. Intanto conviene una copia dei file importanti.", "A hot drive ages faster and, beyond its threshold, slows down or loses data. It needs more air around it: clean fans, tidy cables, a heatsink on NVMe drives. Meanwhile a copy of the important files is advisable."),
                    RisoltoDa = "nessuna",
                    FuoriDalComputer = Loc.T("serve più aria intorno al disco", "the drive needs more air around it"),
                });
        }

        // The overall gravity is the worst among the signals; the summary below says "OK" only
        // when that is Nessuna.
        d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
        // The close cure is offered only when the processor branch named a culprit, the only place
        // Colpevole is set.
        if (d.Colpevole is { } daChiudere)
        {
            d.CuraConsigliata = "temperatura.chiudi";
            d.EtichettaCura = Loc.T("Chiudi {0}", "Close {0}", NomeInChiaro(daChiudere));
        }
        d.Spiegazione = d.Gravita == GravitaGuaio.Nessuna
            ? Loc.T("Temperature OK: {0}.", "Temperatures are OK: {0}.", Misure(f))
            : d.Colpevole is not null
                ? Loc.T("Il computer scalda: {0}. La riparazione chiude il programma che lo fa scaldare, dopo conferma.", "The computer is running hot: {0}. The repair closes the program heating it up, after confirmation.", Misure(f))
                : Loc.T("Il computer scalda: {0}. Non è un programma: va guardato fuori, nell'aria che gira.", "The computer is running hot: {0}. It isn't a program: look outside, at the airflow.", Misure(f));
        return d;
    }

    /// <summary>
    /// This lists only the positive readings. For example, a processor at 88.4 and a fan at 1200
    /// with nothing else gives "processor at 88°, fan at 1200 RPM".
    /// </summary>
    private static string Misure(FattiTemperatura f)
    {
        var p = new List<string>();
        if (f.CpuGradi > 0) p.Add(Loc.T("processore a {0}°", "processor at {0}°", Math.Round(f.CpuGradi)));
        if (f.GpuGradi > 0) p.Add(Loc.T("scheda video a {0}°", "graphics card at {0}°", Math.Round(f.GpuGradi)));
        if (f.Disco.Gradi > 0) p.Add(Loc.T("disco a {0}°", "drive at {0}°", Math.Round(f.Disco.Gradi)));
        if (f.VentolaGiri > 0) p.Add(Loc.T("ventola a {0} giri", "fan at {0} RPM", Math.Round(f.VentolaGiri)));
        return string.Join(", ", p);
    }

    // — chiudere il programma che scalda —

    /// <summary>La domanda che nomina il programma e ne fissa l'identità; "" se non c'è niente da chiudere.</summary>
    public string DomandaDiChiusura()
    {
        // The question comes from the last shown target; with none, any earlier confirmation is
        // dropped and "" is returned.
        var b = _mostrato;
        if (b == null) { _confermato = null; return ""; }
        IdentitaProcesso p;
        try { p = _mondo.Identita(b.Pid); } catch { p = new IdentitaProcesso(true, "", null); }
        // The start time is pinned only when EAncoraLui still matches the shown target to the
        // current identity. FissatoAlle starts the validity window that Ripara checks against
        // ChiusuraDiUnProgramma.ValiditaDellaConferma.
        _confermato = new BersaglioChiusura
        {
            Pid = b.Pid, Nome = b.Nome, NomeInChiaro = b.NomeInChiaro, CpuPercento = b.CpuPercento,
            Avvio = ChiusuraDiUnProgramma.EAncoraLui(b, p) ? p.Avvio : null,
            FissatoAlle = DateTime.Now,
        };
        return Loc.T("Chiudere {0}, che sta scaldando il computer?", "Close {0}, which is heating up the computer?", b.NomeInChiaro);
    }

    /// <summary>
    /// An identity read that fails becomes the same fallback value used in DomandaDiChiusura, so
    /// the polling in Uscito never throws from here.
    /// </summary>
    private IdentitaProcesso IdentitaDi(int pid)
    {
        try { return _mondo.Identita(pid); }
        catch { return new IdentitaProcesso(true, "", null); }
    }

    /// <summary>Chiude il programma confermato (o quello della scheda), aspetta dieci secondi e rilegge.</summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Progress callbacks are wrapped so that a failing listener cannot interrupt the repair.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        // A confirmation older than ValiditaDellaConferma is ignored; the shown target is used
        // instead, and it has no pinned start time.
        var bersaglio = _confermato is { } c && DateTime.Now - c.FissatoAlle <= ChiusuraDiUnProgramma.ValiditaDellaConferma
            ? c : _mostrato;
        // This is cleared before any check, so a confirmation is used once whatever the outcome.
        _confermato = null;

        // With no target, it rereads instead of closing. It succeeds only if nothing is heating
        // now; a new culprit is reported as not started, and the reread has already updated
        // _mostrato for the card.
        if (bersaglio == null)
        {
            var adesso = Rileva();
            e.Riuscita = adesso.Colpevole == null;
            e.NonAvviata = !e.Riuscita;
            e.Testo = adesso.Colpevole == null
                ? Loc.T("Niente da chiudere: adesso nessun programma sta scaldando il computer.", "Nothing to close: right now no program is heating up the computer.")
                : Loc.T("Niente è stato chiuso: adesso a scaldare è {0}. La scheda è aggiornata: si decide da lì.", "Nothing was closed: now {0} is the one heating up. The card is up to date: decide from there.", NomeInChiaro(adesso.Colpevole));
            return Finisci(e);
        }
        // The block list is checked again, right before closing, on the names stored in the
        // target; Riuscita stays false.
        if (InListaNera(new ProcessoCaldo { Pid = bersaglio.Pid, Nome = bersaglio.Nome, NomeLeggibile = bersaglio.NomeInChiaro }))
        {
            e.Testo = Loc.T("{0} è fra i programmi che BraleTra non chiude. Niente è stato toccato.", "{0} is on the list of programs BraleTra doesn't close. Nothing was touched.", bersaglio.NomeInChiaro);
            return Finisci(e);
        }
        var prima = IdentitaDi(bersaglio.Pid);
        // A process that is already gone counts as success: there is nothing left to close.
        if (!prima.Vivo)
        {
            e.Riuscita = true;
            e.Testo = Loc.T("{0} non è più aperto: niente da chiudere.", "{0} is no longer open: nothing to close.", bersaglio.NomeInChiaro);
            return Finisci(e);
        }
        // If EAncoraLui finds that the live process under this pid no longer matches the target,
        // nothing is closed, so a reopened program is not hit.
        if (!ChiusuraDiUnProgramma.EAncoraLui(bersaglio, prima))
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Niente è stato chiuso: {0} non è più il programma mostrato dalla scheda (si è chiuso o è stato riaperto).", "Nothing was closed: {0} is no longer the program shown on the card (it closed or was reopened).", bersaglio.NomeInChiaro);
            return Finisci(e);
        }

        Passo(Loc.T("Chiusura di {0}…", "Closing {0}…", bersaglio.NomeInChiaro));
        bool ok = false; string det = "";
        // An exception from Chiudi is treated like a refused close, with its message as the
        // detail.
        try { ok = _mondo.Chiudi(bersaglio.Pid, out det); }
        catch (Exception ex) { det = ex.Message; }
        if (!ok)
        {
            e.Testo = Loc.T("{0} non si è chiuso ({1}).", "{0} didn't close ({1}).", bersaglio.NomeInChiaro, det);
            return Finisci(e);
        }
        // A true from Chiudi is not enough on its own: Uscito rechecks through IdentitaDi, waiting
        // via _mondo.Aspetta, and if the process still shows up the repair fails.
        if (!ChiusuraDiUnProgramma.Uscito(bersaglio, IdentitaDi, ms => _mondo.Aspetta(ms), 10, 300))
        {
            e.Testo = Loc.T("Windows ha accettato la chiusura, ma {0} risulta ancora aperto.", "Windows accepted the close, but {0} still shows as open.", bersaglio.NomeInChiaro);
            return Finisci(e);
        }
        e.PassiFatti.Add(Loc.T("{0} chiuso", "{0} closed", bersaglio.NomeInChiaro));

        Passo(Loc.T("Attesa che il processore si raffreddi…", "Waiting for the processor to cool down…"));
        // It waits AttesaDopoLaChiusuraMs, ten seconds, before rereading so the processor has time
        // to cool; a failed wait is ignored.
        try { _mondo.Aspetta(AttesaDopoLaChiusuraMs); } catch { }
        var dopo = Rileva();
        // Success here means only that the reread worked, not that the temperature went down.
        e.Riuscita = dopo.Letta;
        var frasi = new List<string> { Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)) };
        if (dopo.Letta && dopo.Fatti.CpuGradi > 0)
            frasi.Add(Loc.T("Riletto dopo dieci secondi: processore a {0} gradi.", "Checked again after ten seconds: processor at {0} degrees.", Math.Round(dopo.Fatti.CpuGradi)));
        frasi.Add(Loc.T("Niente da annullare: un programma chiuso si riapre a mano.", "Nothing to undo: a closed program is reopened by hand."));
        e.Testo = string.Join(" ", frasi);
        try
        {
            // Recording is best effort: a registry error is logged and the result is still
            // returned. The entry has no Ripristino, so there is nothing to undo.
            e.Voce = _registro?.Registra(new VoceCura
            {
                Chiave = "temperatura.chiudi",
                Cosa = Loc.T("Temperature: chiuso {0}, che scaldava il processore", "Temperatures: closed {0}, which was heating the processor", bersaglio.NomeInChiaro),
                Esito = e.Testo,
                Riuscita = e.Riuscita,
            });
        }
        catch (Exception ex) { Log.Warn("dottore-temperatura", "registro: " + ex.Message); }
        return Finisci(e);
    }

    /// <summary>
    /// The shared exit point: it stores the result and logs the text of every failed outcome.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-temperatura", e.Testo);
        return e;
    }
}
