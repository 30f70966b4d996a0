/*
 * Checks and repairs the computer clock. LeggiFatti reads each piece separately (the time service,
 * sync type and server list, offset from the first server, time zone, domain flag, correction
 * limit, recent clock changes), Valuta turns those facts into signals, a severity and a
 * recommended cure without touching the system, and Rileva joins the two and never throws. Ripara
 * re-reads first, refuses without touching anything when the state is unreadable, the computer is
 * in a domain or the service needs re-enabling, then works step by step and re-reads to judge the
 * result. The constructor registers Annulla with CuraServizi, so undoing the sync entry from the
 * shared register reaches this class.
 */
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore dell'ora: chiede l'ora a un server e misura di quanto sbaglia l'orologio, guarda
/// la sincronizzazione automatica, il servizio Ora di Windows, il fuso e i cambi d'ora fatti
/// all'accensione. La riparazione riaccende la sincronizzazione (il valore di prima si rimette da
/// «Cosa è cambiato»), avvia il servizio e sincronizza; se Windows da solo non corregge uno
/// scarto troppo grande, l'ora la imposta lui. Il fuso e un computer di un dominio non si toccano.
/// </summary>
public sealed class DottoreOra
{
    /// <summary>
    /// Also used inside signal codes, e.g. "servizio-assente:W32Time", which Ripara matches by
    /// prefix.
    /// </summary>
    public const string Servizio = "W32Time";
    /// <summary>Chiave, nel registro, della sincronizzazione riaccesa.</summary>
    public const string RipristinoSincronizzazione = "ora-sincronizzazione";
    /// <summary>Il server dell'ora di Windows, quando il computer non ne ha uno scritto.</summary>
    public const string ServerDiSerie = "time.windows.com";

    /// <summary>Oltre questo scarto l'orologio è da guardare.</summary>
    public const double ScartoDaGuardare = 10;
    /// <summary>Oltre questo scarto i siti sicuri cominciano a non aprirsi: è un guaio.</summary>
    public const double ScartoInDifficolta = 60;
    /// <summary>Quanti giorni di cambi d'ora si leggono.</summary>
    public const int GiorniGuardati = 14;
    /// <summary>Quante accensioni con l'orologio ripartito indietro fanno pensare alla pila.</summary>
    public const int AccensioniIndietro = 2;

    private readonly IServiziDiWindows _windows;
    private readonly IMondoOra _mondo;
    private readonly CuraServizi _cure;
    /// <summary>
    /// May be null: then the sync entry is not recorded, e.Voce stays null and no undo is offered.
    /// </summary>
    private readonly RegistroCure? _registro;

    public DottoreOra(IServiziDiWindows windows, IMondoOra mondo, CuraServizi cure, RegistroCure? registro)
    {
        _windows = windows;
        _mondo = mondo;
        _cure = cure;
        // The register given here wins; otherwise the one of the services, so the undo entry is
        // written where "What changed" reads.
        _registro = registro ?? cure.Registro;
        // The indexer replaces any handler already under this key, so with several instances
        // sharing one CuraServizi the last one built receives the undo calls.
        cure.Annullatori[RipristinoSincronizzazione] = Annulla;
    }

    /// <summary>L'ultima riparazione, con i passi; null se non ce ne sono state.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // — lettura —

    /// <summary>Guarda l'orologio e spiega. Mai lancia: se non si legge, la diagnosi lo dice.</summary>
    public DiagnosiOra Rileva()
    {
        FattiOra f;
        // LeggiFatti already catches each piece; this outer catch still turns any other failure
        // into Letti = false, which Valuta reports instead of throwing.
        try { f = LeggiFatti(); }
        catch (Exception ex)
        {
            Log.Warn("dottore-ora", "lettura non riuscita: " + ex.Message);
            f = new FattiOra { Letti = false };
        }
        var d = Valuta(f);
        StoriaDeiServizi.Arricchisci(d, _windows);
        return d;
    }

    /// <summary>Pezzo per pezzo: un pezzo che non si legge non ferma gli altri.</summary>
    public FattiOra LeggiFatti()
    {
        var f = new FattiOra();
        // ServizioLetto is set only after a read that didn't throw, so Valuta can tell "service
        // not registered" from "service not read".
        try { f.Servizio = _windows.Leggi(Servizio); f.ServizioLetto = true; }
        catch (Exception ex) { Log.Warn("dottore-ora", "servizio: " + ex.Message); }

        // If this throws, both values keep their defaults and the offset below is measured against
        // the fallback server.
        try { (f.TipoSincronizzazione, f.ServerNtp) = _mondo.Sincronizzazione(); }
        catch (Exception ex) { Log.Warn("dottore-ora", "sincronizzazione: " + ex.Message); }

        // A positive offset means the local clock is ahead: Valuta calls it "avanti" and Ripara
        // subtracts it.
        try { f.ScartoSecondi = _mondo.ScartoDalServer(PrimoServer(f.ServerNtp)); }
        catch (Exception ex) { Log.Warn("dottore-ora", "scarto: " + ex.Message); }

        // These pieces are optional: failures are silent and leave the defaults.
        try { (f.FusoOrario, f.FusoAutomatico) = _mondo.Fuso(); } catch { }
        // Null here means "unknown", not "not managed".
        try { f.PcGestito = _mondo.PcGestito(); } catch { f.PcGestito = null; }
        try { f.LimiteCorrezioneSecondi = _mondo.LimiteCorrezione(); } catch { }
        try { f.Cambi = _mondo.CambiDOra(GiorniGuardati) ?? new List<CambioOra>(); }
        catch { f.Cambi = new List<CambioOra>(); }
        // The diagnosis counts as read if at least one of service, sync type or offset came
        // through; time zone, domain flag, limit and changes alone are not enough.
        f.Letti = f.ServizioLetto || !string.IsNullOrEmpty(f.TipoSincronizzazione) || f.ScartoSecondi != null;
        return f;
    }

    /// <summary>
    /// Il primo server della lista di Windows, senza i flag (",0x9"); quello di Microsoft se la
    /// lista è vuota.
    /// </summary>
    public static string PrimoServer(string lista)
    {
        // Splits on spaces and commas and keeps the first token: "time.windows.com,0x9
        // pool.ntp.org" gives "time.windows.com"; null or blank input gives an empty token and so
        // ServerDiSerie.
        var primo = (lista ?? "").Trim().Split(' ', ',')[0].Trim();
        return primo.Length > 0 ? primo : ServerDiSerie;
    }

    /// <summary>Sincronizzazione spenta: Windows non chiede più l'ora a nessuno.</summary>
    public static bool SincronizzazioneSpenta(FattiOra f)
        => string.Equals(f.TipoSincronizzazione, "NoSync", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lo scarto è un numero intero di ore (con un minuto di tolleranza): il fuso è sbagliato.</summary>
    public static bool OreEsatte(double scarto)
    {
        // Offsets under 59 minutes never count as a time-zone error, including zero.
        var a = Math.Abs(scarto);
        if (a < 3600 - 60) return false;
        // The remainder within 60 s of either end of the hour counts: 3590 s leaves 3590 (true),
        // 7230 s leaves 30 (true), 5400 s leaves 1800 (false). Whole days, e.g. 86400 s, also
        // count.
        var resto = a % 3600;
        return resto <= 60 || resto >= 3600 - 60;
    }

    /// <summary>Le accensioni dopo cui l'orologio è stato corretto in avanti di più di un'ora: la pila.</summary>
    public static int AccensioniConOrologioIndietro(FattiOra f)
        => (f.Cambi ?? new List<CambioOra>()).Count(c => c.DopoUnAccensione && (c.Dopo - c.Prima).TotalHours >= 1);

    /// <summary>Sola funzione sui fatti: segnali, gravità, cura.</summary>
    public static DiagnosiOra Valuta(FattiOra f)
    {
        // Letta mirrors Letti; with nothing read only the explanation is filled and no signal is
        // added.
        var d = new DiagnosiOra { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo stato dell'orologio non si è potuto leggere.", "The clock state couldn't be read.");
            return d;
        }
        // In a domain the repairable signals get RisoltoDa "nessuna" and the fuori text, so no
        // cure is proposed for them.
        bool dominio = d.InDominio;
        string fuori = dominio
            ? Loc.T("l'ora di questo computer la decide il server dell'organizzazione: se sbaglia, va detto a chi gestisce i computer", "this computer's time is set by the organization's server: if it's wrong, tell whoever manages the computers")
            : "";

        // — il servizio —
        if (f.ServizioLetto && !f.Servizio.Esiste)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "servizio-assente:" + Servizio,
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T("Il servizio Ora di Windows non è registrato", "The Windows Time service isn't registered"),
                Dettaglio = Loc.T("Senza il servizio l'orologio non si sincronizza mai. La riparazione lo registra di nuovo con lo strumento di Windows.", "Without the service the clock never synchronizes. The repair registers it again with the Windows tool."),
                RisoltoDa = dominio ? "nessuna" : "ripara",
                FuoriDalComputer = fuori,
            });
        else if (f.Servizio.Esiste && f.Servizio.Avvio == TipoAvvio.Disabilitato)
        {
            // Checked only for a service that exists, so "missing" and "disabled" never appear
            // together.
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "servizio-disattivato:" + Servizio,
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T("Il servizio Ora di Windows è disattivato", "The Windows Time service is disabled"),
                Dettaglio = Loc.T("È il servizio che tiene giusto l'orologio. Disattivato non parte nemmeno quando serve: prima va riattivato, poi si sincronizza.", "It's the service that keeps the clock right. Disabled, it can't start even when needed: first re-enable it, then synchronize."),
                RisoltoDa = "riattiva",
            });
            // This blocks the sync cure below and makes Ripara refuse: re-enabling goes through
            // the separate "riattiva" action.
            d.ServeRiattivare = true;
            d.ServizioDaRiattivare = Servizio;
        }

        // — la sincronizzazione automatica —
        if (SincronizzazioneSpenta(f))
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "sincronizzazione-spenta",
                Gravita = f.ScartoSecondi is { } s0 && Math.Abs(s0) >= ScartoInDifficolta ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = Loc.T("La sincronizzazione automatica dell'ora è spenta", "Automatic time synchronization is off"),
                Dettaglio = Loc.T("Windows non chiede più l'ora a nessun server: l'orologio va per conto suo e si sposta un po' ogni giorno. La riparazione la riaccende; da “Cosa è cambiato” si rimette com'era.", "Windows no longer asks any server for the time: the clock runs on its own and drifts a little every day. The repair turns it back on; from “What changed” it can be put back."),
                RisoltoDa = dominio ? "nessuna" : "ripara",
                FuoriDalComputer = fuori,
            });

        // — lo scarto —
        if (f.ScartoSecondi is { } scarto)
        {
            var a = Math.Abs(scarto);
            // Whole hours are tested first, so a 3600 s offset gives only "fuso" and never
            // "scarto", and Ripara does not set the clock for it.
            if (OreEsatte(scarto))
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "fuso",
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("L'orologio sbaglia di {0} ore esatte", "The clock is off by exactly {0} hours", (int)Math.Round(a / 3600)),
                    Dettaglio = Loc.T("Uno scarto di ore tonde è quasi sempre il fuso orario sbagliato, non l'orologio: il fuso impostato è «{0}». Si cambia nelle Impostazioni di Windows (Data e ora); BraleTra non lo tocca.", "An offset of whole hours is almost always the wrong time zone, not the clock: the zone set is “{0}”. It's changed in Windows Settings (Date & time); BraleTra doesn't touch it.", f.FusoOrario),
                    RisoltoDa = "nessuna",
                });
            else if (a >= ScartoDaGuardare)
            {
                // False when the limit wasn't read; it only changes the wording, since Ripara
                // measures again anyway.
                bool oltreIlLimite = f.LimiteCorrezioneSecondi is { } lim && a > lim;
                // Below 10 s there is no signal; 10 to 59 s is DaGuardare, 60 s and more is
                // InDifficolta. Example: 45 s ahead gives DaGuardare "avanti di 45 secondi".
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "scarto",
                    Gravita = a >= ScartoInDifficolta ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                    Titolo = scarto > 0
                        ? Loc.T("L'orologio è avanti di {0}", "The clock is {0} ahead", Durata(a))
                        : Loc.T("L'orologio è indietro di {0}", "The clock is {0} behind", Durata(a)),
                    Dettaglio = (a >= ScartoInDifficolta
                            ? Loc.T("Con l'ora sbagliata i siti sicuri dicono “connessione non privata”, e accessi e programmi a tempo possono non funzionare. ", "With the wrong time secure sites say “connection not private”, and sign-ins and timed programs may fail. ")
                            : Loc.T("Non è ancora un guaio, ma l'orologio si sta spostando. ", "Not a problem yet, but the clock is drifting. "))
                        + (oltreIlLimite
                            ? Loc.T("Lo scarto supera il limite che Windows si concede per correggersi da solo: la riparazione imposta l'ora direttamente.", "The offset is beyond the limit Windows allows itself to correct alone: the repair sets the time directly.")
                            : Loc.T("La riparazione sincronizza l'orologio con il server dell'ora.", "The repair synchronizes the clock with the time server.")),
                    RisoltoDa = dominio ? "nessuna" : "ripara",
                    FuoriDalComputer = fuori,
                });
            }
        }
        else
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "server-muto",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Il server dell'ora non ha risposto", "The time server didn't answer"),
                Dettaglio = Loc.T("Lo scarto dell'orologio non si è potuto misurare ({0}): senza internet, o con la porta dell'ora chiusa da un firewall, succede.", "The clock offset couldn't be measured ({0}): it happens without internet, or with the time port closed by a firewall.", PrimoServer(f.ServerNtp)),
                RisoltoDa = "nessuna",
            });

        // — la pila della scheda madre —
        int indietro = AccensioniConOrologioIndietro(f);
        // Two or more forward corrections of at least an hour after power-on in the last 14 days
        // raise this signal.
        if (indietro >= AccensioniIndietro)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "pila",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("L'orologio riparte indietro all'accensione ({0} volte in {1} giorni)", "The clock starts from the past at power-on ({0} times in {1} days)", indietro, GiorniGuardati),
                Dettaglio = Loc.T("A computer spento l'ora la tiene una piccola pila sulla scheda madre: quando si scarica, a ogni accensione l'orologio riparte da una data vecchia e Windows lo rimette a posto dopo. Va cambiata la pila (di solito una CR2032).", "With the computer off, the time is kept by a small battery on the motherboard: when it runs down, at every power-on the clock starts from an old date and Windows fixes it afterwards. The battery needs replacing (usually a CR2032)."),
                RisoltoDa = "nessuna",
                FuoriDalComputer = Loc.T("va cambiata la pila della scheda madre", "the motherboard battery needs replacing"),
            });

        // The overall severity comes from the signals; "server-muto" carries Nessuna.
        d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
        // "fuso" and "pila" are never "ripara", so alone they recommend no cure; a disabled
        // service also suppresses it.
        if (!dominio && !d.ServeRiattivare
            && d.Segnali.Any(s => s.Gravita != GravitaGuaio.Nessuna && s.RisoltoDa == "ripara"))
        {
            d.CuraConsigliata = "ora.sincronizza";
            d.EtichettaCura = Loc.T("Sincronizza l'ora", "Synchronize the time");
        }
        // Spiega runs last because it reads CuraConsigliata and Gravita.
        d.Spiegazione = Spiega(d);
        return d;
    }

    private static string Spiega(DiagnosiOra d)
    {
        var f = d.Fatti;
        // With only the "server-muto" signal there is no offset, so the second sentence is used.
        if (d.Gravita == GravitaGuaio.Nessuna)
            return f.ScartoSecondi is { } s
                ? Loc.T("L'ora è OK: scarto di {0} dal server {1}, sincronizzazione {2}.", "The time is OK: {0} off from server {1}, synchronization {2}.",
                    Durata(Math.Abs(s)), PrimoServer(f.ServerNtp), SincronizzazioneSpenta(f) ? Loc.T("spenta", "off") : Loc.T("accesa", "on"))
                : Loc.T("L'orologio non risulta da sistemare, ma lo scarto non si è potuto misurare.", "The clock doesn't look like it needs fixing, but the offset couldn't be measured.");
        // The first sentence depends on severity; at most one of the following sentences is added,
        // domain first.
        var p = new List<string> { d.InDifficolta ? Loc.T("L'ora è da sistemare.", "The time needs fixing.") : Loc.T("L'ora va, ma c'è qualcosa da controllare.", "The time works, but there's something to check.") };
        if (d.InDominio)
            p.Add(Loc.T("Il computer è di un'organizzazione: l'ora la decide il suo server e BraleTra non la tocca.", "The computer belongs to an organization: its server decides the time and BraleTra doesn't touch it."));
        else if (d.ServeRiattivare)
            p.Add(Loc.T("Prima va riattivato il servizio Ora di Windows: finché è disattivato nessuna sincronizzazione parte.", "First the Windows Time service must be re-enabled: while it's disabled no synchronization starts."));
        else if (d.CuraConsigliata.Length > 0)
            p.Add(Loc.T("La riparazione sincronizza l'orologio con il server dell'ora; il fuso orario non si tocca.", "The repair synchronizes the clock with the time server; the time zone isn't touched."));
        return string.Join(" ", p);
    }

    /// <summary>Una durata in parole: secondi, minuti, ore o giorni.</summary>
    public static string Durata(double secondi)
    {
        // Boundaries round with Math.Round: 89 s gives "89 secondi", 90 s gives "2 minuti", 5400 s
        // gives "2 ore", 172800 s gives "2 giorni".
        if (secondi < 90) return Loc.T("{0} secondi", "{0} seconds", (int)Math.Round(secondi));
        if (secondi < 90 * 60) return Loc.T("{0} minuti", "{0} minutes", (int)Math.Round(secondi / 60));
        if (secondi < 48 * 3600) return Loc.T("{0} ore", "{0} hours", (int)Math.Round(secondi / 3600));
        return Loc.T("{0} giorni", "{0} days", (int)Math.Round(secondi / 86400));
    }

    // — riparazione —

    /// <summary>
    /// Riaccende la sincronizzazione se spenta (annullabile), avvia il servizio, sincronizza; se
    /// lo scarto resta, imposta l'ora letta dal server. Poi rilegge.
    /// </summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // A throwing progress callback is ignored so it can't stop the repair half way.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        // Decisions use a fresh reading, not a diagnosis the caller may hold.
        var prima = Rileva();
        if (!prima.Letta)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: lo stato dell'orologio non si è potuto leggere.", "Repair not started: the clock state couldn't be read.");
            // Each refusal below returns before anything is changed or registered.
            return Finisci(e);
        }
        if (prima.InDominio)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: il computer è di un'organizzazione e l'ora la decide il suo server. Niente è stato toccato.", "Repair not started: the computer belongs to an organization and its server decides the time. Nothing was touched.");
            return Finisci(e);
        }
        if (prima.ServeRiattivare)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: il servizio Ora di Windows è disattivato. Prima va riattivato (tasto “Riattiva”).", "Repair not started: the Windows Time service is disabled. It must be re-enabled first (“Re-enable” button).");
            return Finisci(e);
        }
        if (prima.Fatti.Servizio.Esiste && CuraServizi.InListaNera(prima.Fatti.Servizio))
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: il servizio Ora di Windows è fra quelli che BraleTra non tocca.", "Repair not started: the Windows Time service is among those BraleTra doesn't touch.");
            return Finisci(e);
        }

        // — il servizio, se non è registrato —
        if (prima.Fatti.ServizioLetto && !prima.Fatti.Servizio.Esiste)
        {
            Passo(Loc.T("Registrazione del servizio Ora di Windows…", "Registering the Windows Time service…"));
            // Only when the service was read and reported absent; an unread service is not
            // re-registered.
            var reg = _mondo.Registra();
            Segna(e, reg.Ok, reg.Ok ? Loc.T("servizio Ora di Windows registrato", "Windows Time service registered")
                : Loc.T("servizio non registrato ({0})", "service not registered ({0})", reg.Motivo("dottore-ora", "registrazione di W32Time")));
        }

        // — la sincronizzazione, se spenta —
        if (SincronizzazioneSpenta(prima.Fatti))
        {
            Passo(Loc.T("Riaccensione della sincronizzazione automatica…", "Turning automatic synchronization back on…"));
            // If this fails the step is listed as failed and no register entry is written.
            bool ok = _mondo.ImpostaTipo("NTP");
            Segna(e, ok, ok ? Loc.T("sincronizzazione automatica riaccesa", "automatic synchronization turned back on")
                : Loc.T("sincronizzazione non riaccesa", "synchronization not turned back on"));
            if (ok)
            {
                try
                {
                    // The previous type goes under "tipo" for Annulla; if writing fails it is only
                    // logged, e.Voce stays null and the repair goes on.
                    e.Voce = _registro?.Registra(new VoceCura
                    {
                        Chiave = "ora.sincronizza",
                        Cosa = Loc.T("Ora: sincronizzazione automatica riaccesa (era spenta)", "Time: automatic synchronization turned back on (it was off)"),
                        Ripristino = RipristinoSincronizzazione,
                        Dati = new Dictionary<string, string> { ["tipo"] = prima.Fatti.TipoSincronizzazione },
                        Riuscita = true,
                    });
                }
                catch (Exception ex) { Log.Warn("dottore-ora", "registro: " + ex.Message); }
            }
        }
        // Run every time, failures ignored, so the time service picks up any change just made.
        try { _mondo.AggiornaConfigurazione(); } catch { }

        // — il servizio, se fermo —
        var servizio = _windows.Leggi(Servizio);
        if (servizio.Esiste && servizio.Stato != StatoServizio.InEsecuzione)
        {
            Passo(Loc.T("Avvio del servizio Ora di Windows…", "Starting the Windows Time service…"));
            // Going through CuraServizi applies its blacklist and disabled checks and writes its
            // own register entry.
            var avvio = _cure.Avvia(Servizio);
            Segna(e, avvio.Riuscita, avvio.Testo.TrimEnd('.'));
        }

        // — la sincronizzazione —
        Passo(Loc.T("Sincronizzazione con il server dell'ora…", "Synchronizing with the time server…"));
        var sync = _mondo.Risincronizza();
        Segna(e, sync.Ok, sync.Ok ? Loc.T("orologio sincronizzato", "clock synchronized")
            : Loc.T("sincronizzazione non riuscita ({0})", "synchronization failed ({0})", sync.Motivo("dottore-ora", "w32tm /resync")));
        // Pauses before measuring again so the resync can take effect.
        _mondo.Aspetta(2000);

        // Windows non corregge da solo oltre il suo limite: l'ora la si imposta dal server.
        var server = PrimoServer(prima.Fatti.ServerNtp);
        // Measured against the same first server as at the start.
        double? scarto = null;
        try { scarto = _mondo.ScartoDalServer(server); } catch { }
        if (scarto is { } s && Math.Abs(s) >= ScartoDaGuardare && !OreEsatte(s))
        {
            Passo(Loc.T("Correzione dell'ora…", "Setting the time…"));
            // Example: s = +300 (clock five minutes ahead) sets UTC to now minus 300 s; a resync
            // follows on success.
            bool ok = _mondo.ImpostaOraUtc(DateTime.UtcNow.AddSeconds(-s));
            Segna(e, ok, ok ? Loc.T("ora corretta di {0}", "time corrected by {0}", Durata(Math.Abs(s)))
                : Loc.T("ora non corretta (servono i permessi di amministratore)", "time not corrected (administrator rights needed)"));
            if (ok) { try { _mondo.Risincronizza(); } catch { } }
        }

        Passo(Loc.T("Nuova lettura dell'orologio…", "Reading the clock again…"));
        var dopo = Rileva();
        // Only serious signals of the kinds this repair addresses count; a leftover 30 s drift,
        // "fuso" or "pila" do not fail it.
        bool resta = dopo.Segnali.Any(x => x.Gravita == GravitaGuaio.InDifficolta
            && (x.Codice == "scarto" || x.Codice.StartsWith("servizio-assente", StringComparison.Ordinal) || x.Codice == "sincronizzazione-spenta"));
        // Any failed step also makes the repair fail, even if the re-read looks fine.
        e.Riuscita = dopo.Letta && !resta && e.PassiNonRiusciti.Count == 0;
        e.Testo = Racconta(e, dopo);
        // The final text is set on the entry object returned by Registra.
        if (e.Voce != null) e.Voce.Esito = e.Testo;
        return Finisci(e);
    }

    public static string Racconta(EsitoRiparazioneGuaio e, DiagnosiOra dopo)
    {
        var p = new List<string>();
        // Steps are told in their order; the re-read offset follows, or why it can't be confirmed.
        if (e.PassiFatti.Count > 0) p.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) p.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));
        if (!dopo.Letta) p.Add(Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));
        else if (dopo.Fatti.ScartoSecondi is { } s)
            p.Add(Loc.T("Riletto: scarto di {0} dal server.", "Checked again: {0} off from the server.", Durata(Math.Abs(s))));
        else p.Add(Loc.T("Riletto: il server dell'ora non ha risposto, lo scarto non si può confermare.", "Checked again: the time server didn't answer, the offset can't be confirmed."));
        if (dopo.Ha("pila")) p.Add(Loc.T("Se l'orologio riparte indietro alla prossima accensione, è la pila della scheda madre.", "If the clock starts from the past at the next power-on, it's the motherboard battery."));
        // Told only when an undoable entry exists; undoing restores the setting, not the old time.
        if (e.Voce != null) p.Add(Loc.T("L'ora giusta resta; da “Cosa è cambiato” si rimette solo l'impostazione di prima.", "The correct time stays; from “What changed” only the previous setting is put back."));
        return string.Join(" ", p);
    }

    // — annullo —

    /// <summary>Rimette il tipo di sincronizzazione di prima. L'ora giusta resta.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // Entries with another Ripristino key are refused, so a wrong routing changes nothing.
        if (voce == null || !voce.Annullabile || voce.Ripristino != RipristinoSincronizzazione)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        // A missing or empty "tipo" falls back to "NoSync", the state the entry is written from.
        var tipo = voce.Dati.TryGetValue("tipo", out var t) && t.Length > 0 ? t : "NoSync";
        bool ok = false;
        // The configuration is refreshed only after the type was set.
        try { ok = _mondo.ImpostaTipo(tipo); if (ok) _mondo.AggiornaConfigurazione(); }
        catch (Exception ex) { Log.Warn("dottore-ora", "annulla: " + ex.Message); }
        // Marked in this class's register, which the constructor may take from an argument
        // different from the services' one.
        if (ok) _registro?.SegnaAnnullata(voce.Id);
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok ? Loc.T("La sincronizzazione è di nuovo «{0}», com'era prima. L'ora non è stata toccata.", "Synchronization is “{0}” again, as before. The time wasn't touched.", tipo)
                       : Loc.T("La sincronizzazione non è tornata com'era: servono i permessi di amministratore.", "Synchronization didn't go back: administrator rights are needed."),
        };
    }

    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        // Every step lands in exactly one of the two lists that Racconta and the success test
        // read.
        if (ok) e.PassiFatti.Add(cosa); else e.PassiNonRiusciti.Add(cosa);
    }

    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        // Every exit path, refusals included, passes here, so UltimaRiparazione always holds the
        // latest result.
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-ora", e.Testo);
        return e;
    }
}
