/*
 * Judges whether Windows starts slowly from facts read through IMondoAvvioLento, and offers two
 * repairs that can be undone. Rileva calls LeggiFatti to gather boot durations, startup programs,
 * the disk type, the fast startup state and the causes Windows logged. When a cause is a Hyper-V
 * process it also gathers the virtual machines that start with Windows. The static Valuta turns
 * those facts into signals, an overall severity, an optional recommended cure and an explanation.
 * Ripara sets user startup programs aside and RiparaMacchine stops virtual machines from starting
 * with Windows; each records a VoceCura whose Ripristino key routes its undo to Annulla or
 * AnnullaMacchine, which the constructor registers.
 */
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Il Dottore dell'Avvio Lento: dice cosa c'è da misurare Windows stesso, non l'intuito di BraleTra.</summary>
public sealed class DottoreAvvioLento
{
    /// <summary>
    /// Undo routing key stored in the VoceCura that Ripara records; it must equal the key
    /// registered in the constructor, or the cure cannot be undone through Annulla.
    /// </summary>
    public const string RipristinoProgrammi = "avvio-programmi";
    /// <summary>
    /// Undo routing key for the cure that RiparaMacchine records; Annulla and AnnullaMacchine each
    /// refuse a voce whose key is not their own.
    /// </summary>
    public const string RipristinoMacchine  = "avvio-macchine-virtuali";
    /// <summary>
    /// Thresholds in seconds: a logged cause counts only from 3 s, a boot is worth flagging from 60
    /// s, and from 120 s the slow-boot signal becomes urgent.
    /// </summary>
    public const double SecondiCheContano       = 3, SecondiDaGuardare = 60, SecondiInDifficolta = 120;
    /// <summary>
    /// A protected entry (see NonDaDisinstallare) is named as the cause only when it adds at least
    /// this many seconds, so a 5 s antivirus delay is passed over in favour of a 4 s driver.
    /// </summary>
    public const double SecondiDiUnComponenteDiWindows = 10;
    /// <summary>
    /// Number of user startup programs, as counted by ProgrammiDelDottore.Quanti, that makes the
    /// startup list a problem on its own, even when no program is heavy.
    /// </summary>
    public const int ProgrammiTanti = 8;

    /// <summary>
    /// Tag passed to Log and MessaggioDiErrore so every message from this class shares one area.
    /// </summary>
    private const string Area = "dottore-avvio";
    private readonly IMondoAvvioLento _mondo;
    /// <summary>
    /// Every use goes through ?., so when no registry is supplied nothing is recorded, Voce stays
    /// null and the "they come back" note is left out.
    /// </summary>
    private readonly RegistroCure _registro;

    public DottoreAvvioLento(IMondoAvvioLento mondo, CuraServizi cure, RegistroCure registro)
    {
        _mondo = mondo;
        _registro = registro;
        // The delegates are stored by key, so a VoceCura whose Ripristino is one of these keys is
        // undone by the matching method on this instance.
        cure.Annullatori[RipristinoProgrammi] = Annulla;
        cure.Annullatori[RipristinoMacchine] = AnnullaMacchine;
    }

    /// <summary>
    /// Set only by Finisci, so it holds the outcome of the most recent Ripara or RiparaMacchine
    /// call, whether it succeeded or not.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    /// <summary>Misura i fatti (Windows + cardini + programmi all'avvio + causa misurata) e dice la severità.</summary>
    public DiagnosiAvvioLento Rileva()
    {
        FattiAvvioLento fatti;
        // LeggiFatti already guards each source, so this catch only handles failures that escape
        // those guards; the diagnosis then says the startup couldn't be read.
        try { fatti = LeggiFatti(); }
        catch (Exception e) { Log.Warn(Area, "lettura non riuscita: " + e.Message); fatti = new FattiAvvioLento { Letti = false }; }
        return Valuta(fatti);
    }

    /// <summary>Raccoglie i fatti senza giudicarli.</summary>
    public FattiAvvioLento LeggiFatti()
    {
        // Letti is never set here and keeps the value FattiAvvioLento starts with; only Rileva's
        // catch sets it to false.
        var fatti = new FattiAvvioLento();
        // Each source is read in its own try, so a source that fails keeps its default value while
        // the other sources still fill in.
        try
        {
            var (usuale, ultimo) = _mondo.SecondiDiAccensione();
            fatti.BootTipicoSecondi = usuale;
            fatti.UltimoBootSecondi = ultimo;
        }
        catch { }
        try { fatti.Programmi = _mondo.Programmi(); } catch { }
        try { fatti.AvvioRapido = _mondo.AvvioRapido(); } catch { }
        try { fatti.DiscoMeccanico = _mondo.DiscoDiSistemaMeccanico(); } catch { }
        // A null result from the registry read becomes an empty list, so the check that follows
        // can always enumerate it.
        try { fatti.Cause = _mondo.CauseNelRegistro() ?? new(); } catch { }
        // The virtual machine list is queried only when Windows blamed a Hyper-V process;
        // ColpaDelleMacchineVirtuali later needs both facts.
        if (fatti.Cause.Any(c => MacchinaVirtualeDiWindows(c.Nome)))
        {
            try { fatti.MacchineCheSiAvviano = MacchineCheParte().Select(m => m.Nome).ToList(); }
            catch { }
        }
        return fatti;
    }

    /// <summary>Il giudizio: 60 secondi è la soglia oltre cui un'accensione è lenta.</summary>
    public static DiagnosiAvvioLento Valuta(FattiAvvioLento f)
    {
        // Static and pure: the facts in are the whole input, so tests or callers can judge facts
        // they built without touching the machine.
        var d = new DiagnosiAvvioLento { Fatti = f, Letta = f.Letti };
        if (!f.Letti) { d.Spiegazione = Loc.T("L'avvio di Windows non si è potuto leggere.", "The Windows startup couldn't be read."); return d; }

        var segnali = d.Segnali;
        // The typical boot is preferred and the last boot is the fallback: typical 0 and last 75
        // judge 75, while typical 50 and last 90 judge 50.
        double boot = f.BootTipicoSecondi > 0 ? f.BootTipicoSecondi : f.UltimoBootSecondi;
        var programmiUtente  = f.DaAlleggerire.ToList();
        var programmiPesanti = programmiUtente.Where(p => p.Pesante).ToList();
        int quantiProgrammi  = ProgrammiDelDottore.Quanti(programmiUtente);
        int quantiPesanti    = ProgrammiDelDottore.Quanti(programmiPesanti);
        // Programs count as a cause with 8 or more user entries or with at least one heavy entry;
        // for example, 3 entries with 1 heavy is enough.
        bool programmi = quantiProgrammi >= ProgrammiTanti || quantiPesanti > 0;
        d.DipendeDaiProgrammi = programmi;

        // A slow boot that programs don't explain gets a signal that names the logged cause or the
        // disk; otherwise it gets a generic slow signal, urgent from 120 s.
        if (boot >= SecondiDaGuardare && !programmi)
            segnali.Add(SegnaleSenzaProgrammi(f, boot));
        else if (boot >= SecondiDaGuardare)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "accensione-lenta",
                Gravita = boot >= SecondiInDifficolta ? GravitaGuaio.Urgente : GravitaGuaio.DaGuardare,
                Titolo = TitoloAccensione(f),
                Dettaglio =
                    NotaDelSolito(f) + Loc.T("Misurato da Windows (dal registro degli avvii), fino al desktop pronto. Sotto i {0} secondi l'accensione è OK; oltre, qualcosa la rallenta: programmi all'avvio, disco meccanico, avvio rapido disattivato.", "Measured by Windows (from the boot log), up to the desktop being ready. Under {0} seconds the boot is OK; beyond that, something slows it down: startup programs, a mechanical drive, fast startup turned off.", (int)SecondiDaGuardare),
            });

        // Same condition as the programmi flag, so this signal exists exactly when programs are
        // judged to matter.
        if (quantiProgrammi >= ProgrammiTanti || quantiPesanti > 0)
        {
            // Heavy programs are listed first when any exist; at most five names appear in the
            // title.
            var nomi = string.Join(", ", ProgrammiDelDottore.Nomi(quantiPesanti > 0 ? programmiPesanti : programmiUtente).Take(5));
            // Lieve needs a measured boot: 10 programs with a 45 s boot give Nessuna, and an
            // unmeasured boot (0) gives DaGuardare; urgency needs a heavy program and a boot of at
            // least 120 s.
            bool lieve = boot > 0 && boot < SecondiDaGuardare;
            segnali.Add(new SegnaleGuaio
            {
                Codice = "programmi-all-avvio",
                Gravita = lieve ? GravitaGuaio.Nessuna
                        : programmiPesanti.Count > 0 && boot >= SecondiInDifficolta ? GravitaGuaio.Urgente
                        : GravitaGuaio.DaGuardare,
                Titolo = programmiPesanti.Count > 0
                    ? Loc.N(quantiPesanti, "1 programma pesante parte con Windows: {1}", "{0} programmi pesanti partono con Windows: {1}", "1 heavy program starts with Windows: {1}", "{0} heavy programs start with Windows: {1}", nomi)
                    : Loc.N(quantiProgrammi, "1 programma parte con Windows", "{0} programmi partono con Windows", "1 program starts with Windows", "{0} programs start with Windows"),
                Dettaglio = Loc.T("Ognuno si apre prima che il computer sia pronto, e quanto rallentano l'avvio lo misura Windows programma per programma. Metterli da parte non li disinstalla: si riaprono a mano quando servono, e da “Cosa è cambiato” tornano a partire da soli. Quelli di sistema (antivirus, audio, cloud, driver) non si toccano.", "Each one opens before the computer is ready, and Windows measures the cost program by program. Setting them aside doesn't uninstall them: you can open them yourself when needed, and from “What changed” they start on their own again. System ones (antivirus, audio, cloud, drivers) aren't touched."),
            });
        }

        // The mechanical disk is always reported, but it only adds severity once the boot reaches
        // 60 s; RisoltoDa "nessuna" marks it as something no cure here fixes.
        if (f.DiscoMeccanico)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "disco-meccanico",
                Gravita = boot >= SecondiDaGuardare ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
                Titolo = Loc.T("Windows sta su un disco meccanico", "Windows is on a mechanical drive"),
                Dettaglio = Loc.T("È una delle cause più comuni di un avvio lento, e nessun programma la ripara: sostituire il disco meccanico con un SSD (disco a stato solido) è l'intervento che migliora di più la velocità.", "It's one of the most common causes of a slow boot, and no program repairs it: replacing the mechanical drive with an SSD (solid-state drive) is the change that improves speed the most."),
                RisoltoDa = "nessuna",
            });

        // The signal appears only when fast startup reads as off, and its gravity is Nessuna, so
        // it informs without raising the severity.
        if (f.AvvioRapido == false)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "avvio-rapido-spento",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("L'avvio rapido di Windows è disattivato", "Windows fast startup is off"),
                Dettaglio = Loc.T("Con l'avvio rapido Windows si accende da uno stato salvato e impiega meno tempo; alcuni lo disattivano di proposito (doppio sistema, dischi condivisi). Si attiva dalle Opzioni risparmio energia di Windows: BraleTra non lo cambia.", "With fast startup Windows boots from a saved state and takes less time; some people turn it off on purpose (dual boot, shared disks). It's turned on from the Windows Power Options: BraleTra doesn't change it."),
            });

        // Overall severity is computed by DiagnosiGuaio.Peggiore over every signal added above.
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // The program cure is offered only when there are user programs to set aside and something
        // is actually wrong.
        if (programmiUtente.Count > 0 && d.Gravita != GravitaGuaio.Nessuna)
        {
            if (d.Ha("programmi-all-avvio") || (d.Ha("accensione-lenta") && programmi))
            {
                d.CuraConsigliata = "avvio.alleggerisci";
                d.EtichettaCura = Loc.T("Alleggerisci l'avvio", "Lighten the startup");
            }
        }

        // The virtual machine cure is a fallback: it is chosen only when no program cure was set,
        // and only when a VM process is the top named cause and some machine starts with Windows.
        if (d.Gravita != GravitaGuaio.Nessuna && d.CuraConsigliata.Length == 0 && ColpaDelleMacchineVirtuali(f))
        {
            d.CuraConsigliata = "avvio.macchine-virtuali";
            d.EtichettaCura = Loc.T("Non avviare le macchine virtuali con Windows", "Don't start the virtual machines with Windows");
        }

        // The explanation is built last because it reads the final severity and the chosen cure.
        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>Le voci della tabella dell'avvio che non vanno mai disinstallate, neanche per schiacciare un rallentamento.</summary>
    public static bool NonDaDisinstallare(VoceRitardoAvvio c)
    {
        // Null means nothing to protect; otherwise an entry is protected by its own NonSiTocca
        // flag, by being a Hyper-V process, or by belonging to one of the listed NomiNoti
        // families.
        if (c == null) return false;
        if (c.NonSiTocca) return true;
        if (MacchinaVirtualeDiWindows(c.Nome)) return true;
        string famiglia = Cervello.Momento.NomiNoti.Famiglia(c.Nome);
        return famiglia is "pezzo-di-windows" or "antivirus" or "aggiornamento-windows"
            or "manutenzione-windows" or "indicizzazione" or "manutenzione-disco" or "compressione-memoria";
    }

    /// <summary>
    /// Builds a readable name by trying, in order: Hyper-V/WSL, antivirus, a distinct description,
    /// a Windows component, a known family name, and finally the raw name without ".exe", so
    /// "Foo.exe" with no family becomes "Foo".
    /// </summary>
    public static string NomeComprensibile(VoceRitardoAvvio c)
    {
        // Among VM processes, a normalized name containing "wsl" is shown as WSL; every other one
        // is shown as a Hyper-V virtual machine.
        if (MacchinaVirtualeDiWindows(c.Nome))
            return Cervello.Momento.NomiNoti.Normalizza(c.Nome).Contains("wsl", StringComparison.Ordinal)
                ? Loc.T("Sottosistema Windows per Linux (WSL)", "Windows Subsystem for Linux (WSL)")
                : Loc.T("Macchina virtuale di Hyper-V", "Hyper-V virtual machine");

        string famiglia = Cervello.Momento.NomiNoti.Famiglia(c.Nome);
        string visibile = Cervello.Momento.NomiNoti.Visibile(c.Nome);
        string cosaFa = Cervello.Momento.NomiNoti.CosaFa(c.Nome);

        if (famiglia == "antivirus") return Loc.T("{0}, l'antivirus", "{0}, the antivirus", visibile);
        // The description is appended only when it adds something, compared case-insensitively
        // with the visible name.
        if (cosaFa.Length > 0 && !string.Equals(cosaFa, visibile, StringComparison.OrdinalIgnoreCase))
            return Loc.T("{0} ({1})", "{0} ({1})", visibile, cosaFa);
        if (NonDaDisinstallare(c) && famiglia.Length > 0) return Loc.T("{0}, un componente di Windows", "{0}, a Windows component", visibile);
        if (famiglia.Length > 0) return visibile;

        string nome = (c.Nome ?? "").Trim();
        return nome.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? nome[..^4] : nome;
    }

    public static bool MacchinaVirtualeDiWindows(string? nome)
    {
        // A null name becomes empty and matches none of the patterns, so callers can pass a
        // missing cause name.
        string n = Cervello.Momento.NomiNoti.Normalizza(nome ?? "");
        return n.StartsWith("vmmem", StringComparison.Ordinal) || n is "vmcompute" or "vmwp" or "vmms";
    }

    /// <summary>
    /// Picks the slowest logged cause of at least 3 s that has a name; protected entries must reach
    /// 10 s, so antivirus 8 s and driver 4 s yield the driver, while antivirus 12 s yields the
    /// antivirus.
    /// </summary>
    public static VoceRitardoAvvio? CausaDaNominare(FattiAvvioLento f) =>
        (f.Cause ?? new List<VoceRitardoAvvio>()).Where(c => c.Secondi >= SecondiCheContano && !string.IsNullOrWhiteSpace(c.Nome))
            .Where(c => !NonDaDisinstallare(c) || c.Secondi >= SecondiDiUnComponenteDiWindows).OrderByDescending(c => c.Secondi).FirstOrDefault();

    /// <summary>
    /// True only when some machine starts with Windows and the cause chosen by CausaDaNominare is a
    /// VM process; no cause gives a null name, hence false.
    /// </summary>
    public static bool ColpaDelleMacchineVirtuali(FattiAvvioLento f) =>
        f.MacchineCheSiAvviano.Count > 0 && MacchinaVirtualeDiWindows(CausaDaNominare(f)?.Nome);

    /// <summary>
    /// Used when the boot is slow but programs are not the reason; it tries a named cause, then the
    /// mechanical disk, then fast startup being off, and finally a generic text, each with code
    /// "accensione-lenta".
    /// </summary>
    public static SegnaleGuaio SegnaleSenzaProgrammi(FattiAvvioLento f, double boot)
    {
        var causa = CausaDaNominare(f);

        // A named cause always gives DaGuardare, even above 120 s, unlike the disk branch below.
        if (causa != null)
        {
            string nome = NomeComprensibile(causa);
            string famiglia = Cervello.Momento.NomiNoti.Famiglia(causa.Nome);

            string dove;
            // For Hyper-V the advice depends on whether machines start with Windows: if they do,
            // it lists them with a singular or plural text chosen by their count.
            if (MacchinaVirtualeDiWindows(causa.Nome))
                dove = f.MacchineCheSiAvviano.Count > 0
                    ? Loc.N(f.MacchineCheSiAvviano.Count, "È Hyper-V, un componente di Windows, e la macchina virtuale {1} parte con Windows. Se non serve subito, conviene non avviarla con Windows: si accende a mano da Gestione di Hyper-V quando serve.", "È Hyper-V, un componente di Windows, e {0} macchine virtuali partono con Windows ({1}). Se non servono subito, conviene non avviarle con Windows: si accendono a mano da Gestione di Hyper-V quando servono.", "It's Hyper-V, a Windows component, and the virtual machine {1} starts with Windows. If it isn't needed right away, it can be set not to start with Windows: it's turned on by hand from Hyper-V Manager when needed.", "It's Hyper-V, a Windows component, and {0} virtual machines start with Windows ({1}). If they aren't needed right away, they can be set not to start with Windows: they are turned on by hand from Hyper-V Manager when needed.", string.Join(", ", f.MacchineCheSiAvviano))
                    : Loc.T("È Hyper-V, un componente di Windows: non va tolto, e nessuna macchina virtuale parte con Windows. Non c'è niente da cambiare.", "It's Hyper-V, a Windows component: it must not be removed, and no virtual machine starts with Windows. There is nothing to change.");
            else if (NonDaDisinstallare(causa))
                dove = famiglia == "antivirus"
                    ? Loc.T("L'antivirus controlla i file mentre Windows si accende: non va tolto. Se il ritardo cresce, aggiornare Windows o l'antivirus spesso basta.", "The antivirus checks files while Windows starts: it must not be removed. If the delay grows, updating Windows or the antivirus is often enough.")
                    : Loc.T("È una parte di Windows o un programma che BraleTra non tocca: non va tolto. Se il ritardo cresce, gli aggiornamenti di Windows spesso bastano.", "It's part of Windows or a program BraleTra doesn't touch: it must not be removed. If the delay grows, Windows updates are often enough.");
            else
                dove = causa.Tipo switch
                {
                    "driver" or "dispositivo" => Loc.T("Si aggiorna o si reinstalla il driver dal sito del produttore o da Gestione dispositivi.", "Update or reinstall the driver from the manufacturer's website or from Device Manager."),
                    "servizio" => Loc.T("È un servizio: se è di un programma che non usi, sparisce disinstallando il programma; altrimenti spesso basta aggiornarlo.", "It's a service: if it belongs to a program you don't use, uninstalling that program removes it; otherwise updating the program is often enough."),
                    _ => Loc.T("Se il programma non serve si disinstalla; altrimenti aggiornarlo spesso basta.", "If the program isn't needed, uninstall it; otherwise updating it is often enough."),
                };

            // RisoltoDa points to the virtual machine cure only when that cure applies; in every
            // other case it is "nessuna".
            return new SegnaleGuaio
            {
                Codice = "accensione-lenta",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("L'accensione è lenta: Windows indica {0}", "Boot is slow: Windows points to {0}", nome),
                RisoltoDa = ColpaDelleMacchineVirtuali(f) ? "avvio.macchine-virtuali" : "nessuna",
                Dettaglio = NotaDelSolito(f) + Loc.N((int)Math.Round(causa.Secondi), "{1}. Secondo il registro delle prestazioni di Windows, {2} aggiunge in media 1 secondo a ogni accensione. Non dipende dai programmi all'avvio. ", "{1}. Secondo il registro delle prestazioni di Windows, {2} aggiunge in media {0} secondi a ogni accensione. Non dipende dai programmi all'avvio. ", "{1}. According to the Windows performance log, {2} adds 1 second on average to each boot. It doesn't depend on startup programs. ", "{1}. According to the Windows performance log, {2} adds {0} seconds on average to each boot. It doesn't depend on startup programs. ", TitoloAccensione(f), nome) + dove,
            };
        }

        if (f.DiscoMeccanico)
            return new SegnaleGuaio
            {
                Codice = "accensione-lenta",
                Gravita = boot >= SecondiInDifficolta ? GravitaGuaio.Urgente : GravitaGuaio.DaGuardare,
                Titolo = TitoloAccensione(f),
                Dettaglio = NotaDelSolito(f) + Loc.T("Non dipende dai programmi all'avvio: Windows sta su un disco meccanico, la causa più comune di un'accensione lenta.", "It doesn't depend on startup programs: Windows is on a mechanical drive, the most common cause of a slow boot."),
                RisoltoDa = "nessuna",
            };

        if (f.AvvioRapido == false)
            return new SegnaleGuaio
            {
                Codice = "accensione-lenta",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = TitoloAccensione(f),
                Dettaglio = NotaDelSolito(f) + Loc.T("Non dipende dai programmi all'avvio. L'avvio rapido di Windows è spento: può contribuire. Si attiva dalle Opzioni risparmio energia di Windows.", "It doesn't depend on startup programs. Windows fast startup is off: it can contribute. It's turned on from the Windows Power Options."),
                RisoltoDa = "nessuna",
            };

        return new SegnaleGuaio
        {
            Codice = "accensione-lenta",
            Gravita = GravitaGuaio.DaGuardare,
            Titolo = TitoloAccensione(f),
            RisoltoDa = "nessuna",
            Dettaglio = NotaDelSolito(f) + Loc.T("L'avvio è più lento del solito, ma non dipende dai programmi all'avvio: Windows non nomina nessun programma, driver o servizio che lo rallenti, e dall'avvio non parte niente di pesante. Non c'è niente da togliere da qui.", "Startup is slower than usual, but it doesn't depend on startup programs: Windows names no program, driver or service slowing it, and nothing heavy starts with Windows. There is nothing to remove from here."),
        };
    }

    public static string TitoloAccensione(FattiAvvioLento f)
    {
        // The title shows the last boot and uses the typical one only as a fallback, the opposite
        // of the judgment: last 0 and typical 72.4 show 72 s.
        int quanto = (int)Math.Round(f.UltimoBootSecondi > 0 ? f.UltimoBootSecondi : f.BootTipicoSecondi);
        return Loc.T("L'ultima accensione ha richiesto {0}", "The last boot took {0}", AvvioStorico.FormattaDurata(quanto));
    }

    /// <summary>La nota sotto al segnale quando l'ultima accensione si scosta dal solito
    /// (niente se le due durate coincidono, o se una delle due non è stata misurata).</summary>
    public static string NotaDelSolito(FattiAvvioLento? f)
    {
        // Empty when either duration is unmeasured, so the note only appears when both durations
        // can be compared.
        if (f == null || f.BootTipicoSecondi <= 0 || f.UltimoBootSecondi <= 0) return "";
        // Both durations are rounded before comparing, so 71.6 and 72.4 both become 72 and no note
        // is added.
        int ultimo = (int)Math.Round(f.UltimoBootSecondi), usuale = (int)Math.Round(f.BootTipicoSecondi);
        return usuale == ultimo
            ? ""
            : Loc.T("Di solito ci mette {0} (il valore di mezzo delle ultime accensioni): l'avvio si giudica su questo. ", "It usually takes {0} (the median of the last boots): startup is judged on this. ", AvvioStorico.FormattaDurata(usuale));
    }

    private static string Spiega(DiagnosiAvvioLento d)
    {
        var f = d.Fatti;
        // Uses the same preference as Valuta, so the explanation talks about the duration that was
        // judged.
        double boot = f.BootTipicoSecondi > 0 ? f.BootTipicoSecondi : f.UltimoBootSecondi;
        int quanti = f.QuantiDaAlleggerire;

        // With nothing wrong there are three cases: boot unmeasured, only one duration or equal
        // rounded durations, or both differing, which shows both.
        if (d.Gravita == GravitaGuaio.Nessuna)
        {
            if (boot <= 0) return Loc.T("L'accensione non è ancora stata misurata (serve qualche avvio); {0}.", "Boot hasn't been measured yet (a few boots are needed); {0}.", ProgrammiDellUtente(quanti));
            if (f.UltimoBootSecondi <= 0 || f.BootTipicoSecondi <= 0 || (int)Math.Round(f.UltimoBootSecondi) == (int)Math.Round(f.BootTipicoSecondi))
                return Loc.T("L'avvio è OK: l'ultima accensione ha richiesto {0}, con {1}.", "Startup is OK: the last boot took {0}, with {1}.", AvvioStorico.FormattaDurata(f.UltimoBootSecondi > 0 ? f.UltimoBootSecondi : boot), ProgrammiDellUtente(quanti));
            return Loc.T("L'avvio è OK: l'ultima accensione ha richiesto {0} (di solito {1}), con {2}.", "Startup is OK: the last boot took {0} (usually {1}), with {2}.", AvvioStorico.FormattaDurata(f.UltimoBootSecondi), AvvioStorico.FormattaDurata(f.BootTipicoSecondi), ProgrammiDellUtente(quanti));
        }

        // The opening depends on DiagnosiAvvioLento.InDifficolta; the next sentence either
        // describes the chosen cure or, with no user programs and a slow boot, says nothing can be
        // done from here.
        var parti = new List<string> { d.InDifficolta ? Loc.T("L'avvio è lento.", "Startup is slow.") : Loc.T("L'avvio funziona, ma c'è qualcosa da controllare.", "Startup works, but there is something to check.") };
        if (d.CuraConsigliata.Length > 0)
            parti.Add(Loc.N(quanti, "La riparazione mette da parte l'unico programma dell'utente che parte con Windows (non lo disinstalla, non tocca quelli di sistema): da “Cosa è cambiato” torna con un clic.", "La riparazione mette da parte i {0} programmi dell'utente che partono con Windows (non li disinstalla, non tocca quelli di sistema): da “Cosa è cambiato” tornano tutti con un clic.", "The fix sets aside the only user program that starts with Windows (it doesn't uninstall it, it doesn't touch system ones): from “What changed” it comes back with one click.", "The fix sets aside the {0} user programs that start with Windows (it doesn't uninstall them, it doesn't touch system ones): from “What changed” they all come back with one click."));
        else if (quanti == 0 && boot >= SecondiDaGuardare)
            parti.Add(Loc.T("Nessun programma dell'utente da mettere da parte: il rallentamento dipende dal disco o da Windows, e da qui BraleTra non può intervenire.", "No user program to set aside: the slowdown depends on the drive or on Windows, and BraleTra can't act on it from here."));
        return string.Join(" ", parti);
    }

    private static string ProgrammiDellUtente(int n) => Loc.N(n,
        "1 programma dell'utente che parte con Windows", "{0} programmi dell'utente che partono con Windows",
        "1 user program starting with Windows", "{0} user programs starting with Windows");

    private static string MessiDaParte(int n) => Loc.N(n,
        "1 programma messo da parte", "{0} programmi messi da parte",
        "1 program set aside", "{0} programs set aside");

    /// <summary>METTE DA PARTE i programmi che partono con Windows (non li disinstalla): poi rimisura.</summary>
    public EsitoRiparazioneGuaio Ripara(Action<string?>? avanzamento = null)
    {
        // Progress callback errors are swallowed so a failing caller display cannot interrupt the
        // repair halfway.
        void pm(string? t) { try { avanzamento?.Invoke(t); } catch { } }
        var esito = new EsitoRiparazioneGuaio();
        // The list is taken from a fresh reading, not from an earlier diagnosis, so the programs
        // set aside are the ones starting now.
        var programmi = Rileva().Fatti.DaAlleggerire.ToList();
        // No user program counts as success, and the early return still goes through Finisci so
        // UltimaRiparazione is updated.
        if (programmi.Count == 0)
        {
            esito.Riuscita = true;
            esito.Testo = Loc.T("Nessun programma dell'utente parte con Windows: niente da mettere da parte.", "No user program starts with Windows: nothing to set aside.");
            return Finisci(esito);
        }

        var messi = new List<string>();
        var messiP = new List<ProgrammaAllAvvio>();
        foreach (var programma in programmi)
        {
            pm(Loc.T("Messa da parte di {0}…", "Setting {0} aside…", programma.Nome));
            bool ok = false; string motivo = "";
            // Each program is handled on its own; a false result or an exception is recorded as a
            // failed step and the loop goes on with the rest.
            try { ok = _mondo.Disattiva(programma.Chi, out motivo); }
            catch (Exception e) { motivo = MessaggioDiErrore.Motivo(Area, "voce di avvio messa da parte", e); }
            if (ok) { messi.Add(programma.Nome); messiP.Add(programma); }
            else esito.PassiNonRiusciti.Add(Loc.T("{0} non messo da parte ({1})", "{0} not set aside ({1})", programma.Nome, motivo));
        }

        // A cure is recorded only when at least one program was set aside; VociMesseDaParte.Dati
        // stores what Annulla later reads back.
        if (messi.Count > 0)
        {
            esito.PassiFatti.Add(Loc.T("{0}: {1}", "{0}: {1}", MessiDaParte(ProgrammiDelDottore.Quanti(messiP)), string.Join(", ", ProgrammiDelDottore.Nomi(messiP))));
            try
            {
                esito.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "avvio.alleggerisci",
                    Cosa = Loc.T("Avvio: {0} (non disinstallati): {1}", "Startup: {0} (not uninstalled): {1}", MessiDaParte(ProgrammiDelDottore.Quanti(messiP)), string.Join(", ", ProgrammiDelDottore.Nomi(messiP))),
                    Ripristino = RipristinoProgrammi,
                    Dati = VociMesseDaParte.Dati(messiP),
                    Riuscita = true,
                });
            }
            catch (Exception e) { Log.Warn(Area, "registro: " + e.Message); }
        }

        pm(Loc.T("Nuova lettura dell'avvio…", "Reading the startup again…"));
        var dopo = Rileva();
        // Checks whether any program set aside shows up again, matching by Chi case-insensitively;
        // programs that failed to be set aside are not part of this check.
        bool ancoraLa = dopo.Letta && dopo.Fatti.DaAlleggerire.Any(x => messiP.Any(m => string.Equals(m.Chi, x.Chi, StringComparison.OrdinalIgnoreCase)));
        if (ancoraLa) esito.PassiNonRiusciti.Add(Loc.T("qualche programma risulta ancora all'avvio dopo la rilettura: si è rimesso da solo", "some program still shows at startup after re-checking: it put itself back"));

        // Success needs at least one program set aside, a successful re-read, and none of them
        // back; failures on other programs don't block it.
        esito.Riuscita = messi.Count > 0 && dopo.Letta && !ancoraLa;

        var note = new List<string>();
        if (esito.PassiFatti.Count > 0) note.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(esito.PassiFatti)));
        if (esito.PassiNonRiusciti.Count > 0) note.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(esito.PassiNonRiusciti)));
        note.Add(dopo.Letta
            ? Loc.N(dopo.Fatti.QuantiDaAlleggerire,
                "Riletto: 1 programma dell'utente parte ancora con Windows. Il tempo di accensione si vedrà dal prossimo avvio.",
                "Riletto: {0} programmi dell'utente partono ancora con Windows. Il tempo di accensione si vedrà dal prossimo avvio.",
                "Checked again: 1 user program still starts with Windows. The boot time will show from the next start.",
                "Checked again: {0} user programs still start with Windows. The boot time will show from the next start.")
            : Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));
        if (esito.Voce != null) note.Add(Loc.T("Da “Cosa è cambiato” tornano tutti.", "From “What changed” they all come back."));
        esito.Testo = string.Join(" ", note);
        // The final text is copied to the recorded cure after it is built, so the registry entry
        // keeps the same summary the caller gets.
        if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
        return Finisci(esito);
    }

    /// <summary>DISFA la messa da parte: rimette all'avvio le voci registrate nella cura.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // Refuses voces that can't be undone or that belong to another cure, so a macchine voce
        // routed here is not misread.
        if (voce is not { Annullabile: true } || voce.Ripristino != RipristinoProgrammi)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        // VociMesseDaParte.Leggi gives names and ids by index; the index is kept for every failure
        // so only those entries are returned.
        var (nomi, ids) = VociMesseDaParte.Leggi(voce);
        int rimessi = 0;
        var nonRimessi = new List<string>();
        var rimastiIdx = new List<int>();
        for (int i = 0; i < ids.Length; i++)
        {
            bool ok = false; string motivo = "";
            try { ok = _mondo.Riattiva(ids[i], out motivo); }
            catch (Exception e) { motivo = MessaggioDiErrore.Motivo(Area, "voce di avvio rimessa", e); }
            if (ok) rimessi++; else { nonRimessi.Add(nomi[i] + (motivo.Length > 0 ? " (" + motivo + ")" : "")); rimastiIdx.Add(i); }
        }

        // Full success needs every id put back and at least one id; an empty voce gives false, no
        // remaining data, and the text "0 of 0".
        bool tutti = rimessi == ids.Length && ids.Length > 0;
        // The voce is marked undone only when every entry came back; after a partial undo it stays
        // open.
        if (tutti) _registro?.SegnaAnnullata(voce.Id);
        return new EsitoCura
        {
            Riuscita = tutti,
            DatiRimasti = tutti || rimastiIdx.Count == 0 ? null : VociMesseDaParte.Restano(voce, nomi, ids, rimastiIdx),
            Testo = tutti ? Loc.N(rimessi, "1 programma torna a partire con Windows, com'era prima.", "{0} programmi tornano a partire con Windows, com'era prima.", "1 program starts with Windows again, as before.", "{0} programs start with Windows again, as before.")
                : Loc.T("Programmi rimessi: {0} su {1}; non rimessi: {2}.", "Programs put back: {0} of {1}; not put back: {2}.", rimessi, nomi.Length, string.Join(", ", nonRimessi)),
        };
    }

    /// <summary>METTE DA PARTE le macchine virtuali che partono con Windows: niente si cancella.</summary>
    public EsitoRiparazioneGuaio RiparaMacchine(Action<string?>? avanzamento = null)
    {
        // As in Ripara, a failing progress callback cannot stop the work.
        void pm(string? t) { try { avanzamento?.Invoke(t); } catch { } }
        var esito = new EsitoRiparazioneGuaio();
        List<MacchinaVirtualeAllAvvio> macchine;
        // If listing the machines fails, the list is treated as empty and the repair reports
        // nothing to change, with success.
        try { macchine = MacchineCheParte(); } catch { macchine = new(); }
        if (macchine.Count == 0)
        {
            esito.Riuscita = true;
            esito.Testo = Loc.T("Nessuna macchina virtuale parte con Windows: niente da cambiare.", "No virtual machine starts with Windows: nothing to change.");
            return Finisci(esito);
        }

        var nomi = new List<string>();
        var voci = new List<string>();
        var nomiVoce = new List<string>();
        foreach (var m in macchine)
        {
            pm(Loc.T("{0}: niente avvio con Windows…", "{0}: turning off start with Windows…", m.Nome));
            bool ok = false; string motivo = "";
            try { ok = _mondo.NonAvviareLaMacchina(m.Id, out motivo); }
            catch (Exception e) { motivo = MessaggioDiErrore.Motivo(Area, "avvio della macchina virtuale", e); }
            if (ok)
            {
                nomi.Add(m.Nome);
                // Each stored entry is "guid=previous action"; AnnullaMacchine splits on the last
                // '=' to restore exactly that action.
                voci.Add(m.Id.ToString("D") + "=" + m.Azione);
                // '|' separates entries in the stored string, so it is replaced in names; the name
                // is keyed by the same guid so the undo can show it.
                nomiVoce.Add(m.Id.ToString("D") + "=" + m.Nome.Replace("|", " "));
            }
            else esito.PassiNonRiusciti.Add(Loc.T("{0} non cambiata ({1})", "{0} not changed ({1})", m.Nome, motivo));
        }

        if (nomi.Count > 0)
        {
            esito.PassiFatti.Add(Loc.T("non partono più con Windows: {0}", "no longer start with Windows: {0}", string.Join(", ", nomi)));
            try
            {
                esito.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "avvio.macchine-virtuali",
                    Cosa = Loc.T("Avvio: macchine virtuali che non partono più con Windows: {0}", "Startup: virtual machines that no longer start with Windows: {0}", string.Join(", ", nomi)),
                    Ripristino = RipristinoMacchine,
                    Dati = new()
                    {
                        ["macchine"] = string.Join("|", voci),
                        ["nomi"] = string.Join("|", nomiVoce),
                    },
                    Riuscita = true,
                });
            }
            catch (Exception e) { Log.Warn(Area, "registro: " + e.Message); }
        }

        List<string> ancora;
        // If the re-read fails, every machine is assumed to still start with Windows, so the
        // repair cannot count as a success.
        try { ancora = MacchineCheParte().Select(x => x.Nome).ToList(); }
        catch { ancora = macchine.Select(x => x.Nome).ToList(); }

        // Success needs at least one machine changed and no machine left starting with Windows on
        // re-read.
        esito.Riuscita = nomi.Count > 0 && ancora.Count == 0;
        var note = new List<string>();
        if (esito.PassiFatti.Count > 0) note.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(esito.PassiFatti)));
        if (esito.PassiNonRiusciti.Count > 0) note.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(esito.PassiNonRiusciti)));
        note.Add(ancora.Count == 0
            ? Loc.T("Riletto: nessuna macchina virtuale parte più con Windows. Il tempo di accensione si vedrà dal prossimo avvio.", "Checked again: no virtual machine starts with Windows any more. The boot time will show from the next start.")
            : Loc.T("Riletto: partono ancora con Windows: {0}.", "Checked again: still starting with Windows: {0}.", string.Join(", ", ancora)));
        if (esito.Voce != null) note.Add(Loc.T("Da “Cosa è cambiato” tornano com'erano.", "From “What changed” they go back as they were."));
        esito.Testo = string.Join(" ", note);
        if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
        return Finisci(esito);
    }

    /// <summary>DISFA la messa da parte delle macchine: ciascuna torna all'azione con cui è stata scritta.</summary>
    public EsitoCura AnnullaMacchine(VoceCura voce)
    {
        if (voce is not { Annullabile: true } || voce.Ripristino != RipristinoMacchine)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        // Missing keys become empty strings and empty pieces are dropped, so a voce with no
        // "macchine" data gives zero entries and cannot count as a full undo.
        string[] id = (voce.Dati.TryGetValue("macchine", out var v) ? v : "").Split('|', StringSplitOptions.RemoveEmptyEntries);
        // Builds a guid-to-name lookup, ignoring case; pieces without '=' are skipped and repeated
        // ids keep the first name.
        var nomi = (voce.Dati.TryGetValue("nomi", out var n) ? n : "").Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2))
            .Where(x => x.Length == 2)
            .GroupBy(x => x[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
        // Filled at most once, and only if some entry needs a lookup by name, so the machine list
        // is read at most once per undo.
        List<MacchinaVirtualeAllAvvio>? ora = null;

        int rimesse = 0;
        var noRimesse = new List<string>();
        var restano = new List<string>();
        foreach (var entry in id)
        {
            // Splitting on the last '=' separates id and action; an entry without '=' (or starting
            // with it) is taken whole as the id, with an empty action.
            int split = entry.LastIndexOf('=');
            string chi = split > 0 ? entry[..split] : entry;
            string azione = split > 0 ? entry[(split + 1)..] : "";
            string nome = nomi.TryGetValue(chi, out var x) ? x : chi;

            bool ok = false; string motivo = "";
            Guid vmId = Guid.TryParse(chi, out var g) ? g : Guid.Empty;
            // An id that is not a Guid is treated as a machine name; it is resolved only when
            // exactly one current machine has that exact name.
            if (vmId == Guid.Empty)
            {
                try { ora ??= _mondo.MacchineVirtuali() ?? new(); }
                catch { ora = new(); }
                var trovate = ora.Where(m => m.Id != Guid.Empty && string.Equals(m.Nome, chi, StringComparison.Ordinal)).ToList();
                if (trovate.Count == 1) vmId = trovate[0].Id;
                else motivo = trovate.Count == 0 ? Loc.T("non c'è più una macchina con questo nome", "no machine with this name any more") : Loc.T("più macchine con questo nome: si cambia da Hyper-V", "several machines with this name: change it from Hyper-V");
            }
            // Only the actions "Start" and "StartIfRunning" are restored; for example "…=Nothing"
            // or an empty action is refused with "how it was isn't recorded".
            if (vmId != Guid.Empty && azione != "Start" && azione != "StartIfRunning")
            {
                vmId = Guid.Empty;
                motivo = Loc.T("com'era prima non è registrato", "how it was isn't recorded");
            }
            if (vmId != Guid.Empty)
            {
                try { ok = _mondo.RimettiAvvioMacchina(vmId, azione, out motivo); }
                catch (Exception e) { motivo = MessaggioDiErrore.Motivo(Area, "avvio della macchina virtuale rimesso", e); }
            }
            // Each failed entry is kept verbatim so the data handed back still has the "id=action"
            // form.
            if (ok) rimesse++;
            else { noRimesse.Add(nome + (motivo.Length > 0 ? " (" + motivo + ")" : "")); restano.Add(entry); }
        }

        // As in Annulla: every entry must come back, and there must be at least one, before the
        // voce is marked undone.
        bool tutte = rimesse == id.Length && id.Length > 0;
        if (tutte) _registro?.SegnaAnnullata(voce.Id);
        return new EsitoCura
        {
            Riuscita = tutte,
            DatiRimasti = tutte || restano.Count == 0 ? null : new Dictionary<string, string>(voce.Dati) { ["macchine"] = string.Join("|", restano) },
            Testo = tutte ? Loc.T("Le macchine virtuali partono di nuovo con Windows, com'era prima.", "The virtual machines start with Windows again, as before.")
                : Loc.T("Macchine rimesse: {0} su {1}; non rimesse: {2}.", "Machines put back: {0} of {1}; not put back: {2}.", rimesse, id.Length, string.Join(", ", noRimesse)),
        };
    }

    /// <summary>
    /// A null list counts as empty; only machines marked as starting with Windows are kept, and a
    /// repeated Id keeps its first entry.
    /// </summary>
    private List<MacchinaVirtualeAllAvvio> MacchineCheParte()
        => (_mondo.MacchineVirtuali() ?? new()).Where(m => m is { ParteConWindows: true })
            .GroupBy(m => m.Id).Select(g => g.First()).ToList();

    /// <summary>
    /// Every repair result passes through here: it becomes UltimaRiparazione, and any result that
    /// isn't a success is logged with its text.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn(Area, e.Testo);
        return e;
    }
}
