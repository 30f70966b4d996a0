/*
 * Diagnoses why a Windows machine has no working network and applies small, reversible repairs.
 * LeggiFatti gathers raw facts: adapters, services, ping, name resolution, proxies, hosts lines,
 * the Winsock catalog and manual DNS. It runs the independent probes in parallel and the
 * conditional ones afterwards. Valuta turns those facts into signals, prunes the ones a
 * lower-layer problem already explains, and picks one recommended cure. The Ripara* methods and
 * RipristinoProfondo re-read state before and after acting, and record what they changed. Annulla
 * undoes each record by its restore key. Finisci stores every outcome in UltimaRiparazione and
 * logs the ones that did not succeed.
 */
using System.IO;
using System.Net;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Perché internet non va e come si ripara: i servizi della rete, il Wi-Fi,
/// la scheda spenta, l'indirizzo sbagliato, un proxy acceso a caso, un DNS
/// impostato a mano che non risponde, un router che non si vede.
///
/// La riparazione è leggera e reversibile: svuota la memoria dei nomi,
/// spegne e riaccende (con tentativi) le schede, chiede l'indirizzo al
/// router, riavvia i servizi scelti. Winsock e TCP/IP alle impostazioni
/// predefinite è un passo a parte, distruttivo, con le impostazioni di
/// prima salvate.
/// </summary>
public sealed class DottoreRete
{
    /// <summary>
    /// Timeout in seconds passed to both the stop and the start of each service that Ripara
    /// restarts, so one restart can wait up to twice this value.
    /// </summary>
    public const int SecondiDiAttesa = 20;
    /// <summary>
    /// Restore key stored in VoceCura.Ripristino by the deep reset. Annulla compares against it
    /// with ==, so the record and the branch that undoes it must use this exact string.
    /// </summary>
    public const string NomeRipristinoProfondo = "rete-profondo";
    /// <summary>Scheda disattivata che la riparazione ha riacceso: annullare la rispegne.</summary>
    public const string RipristinoScheda = "rete-scheda";
    /// <summary>Scheda rimasta spenta dopo la riparazione: il rimedio è accenderla da qui, non ripetere la diagnosi.</summary>
    public const string RipristinoRiaccendi = "rete-scheda-riaccendi";

    /// <summary>
    /// Each name is read into FattiRete.Servizi by LeggiFatti and then judged by Valuta. NlaSvc is
    /// flagged only when disabled, never when merely stopped. WlanSvc is skipped when the machine
    /// has no Wi-Fi adapter.
    /// </summary>
    public static readonly string[] ServiziGuardati = { "Dhcp", "Dnscache", "NlaSvc", "WlanSvc" };
    /// <summary>Solo DHCP e Wi-Fi vengono riavviati dalla riparazione dei servizi: il resto lo guarda ma non lo tocca.</summary>
    public static readonly string[] ServiziDaRiavviare = { "Dhcp", "WlanSvc" };
    /// <summary>
    /// Exported one per file by RipristinoProfondo, in this order, as 1.reg to 6.reg. If any single
    /// export fails, the reset stops before touching anything. Adding a key here adds a file to the
    /// backup and to the undo import.
    /// </summary>
    public static readonly string[] ChiaviDelProfondo =
    {
        @"HKLM\SYSTEM\CurrentControlSet\Services\WinSock2\Parameters",
        @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
        @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters",
        @"HKLM\SYSTEM\CurrentControlSet\Services\Dhcp\Parameters",
        @"HKLM\SYSTEM\CurrentControlSet\Services\NetBT\Parameters",
        @"HKLM\SYSTEM\CurrentControlSet\Control\Nsi",
    };

    /// <summary>
    /// Restore keys for the targeted repairs. Each one is written into the record by its Ripara*
    /// method and matched again in Annulla, and CollegaAnnulla maps all of them to that same
    /// method.
    /// </summary>
    public const string RipristinoProxy = "rete-proxy";
    public const string RipristinoHosts = "rete-hosts";
    public const string RipristinoDns = "rete-dns";
    public const string RipristinoIndirizzo = "rete-indirizzo";
    /// <summary>Le impostazioni di connessione di Windows (Impostazioni Internet).</summary>
    public const string ChiaveImpostazioniInternet = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>La chiave dove sta il proxy di sistema (WinHTTP).</summary>
    public const string ChiaveWinHttp = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";

    /// <summary>Nomi di servizi, negozi di software e sicurezza: una riga del file hosts che li nomina è da guardare.</summary>
    public static readonly string[] NomiCheNonSiToccano =
    {
        "microsoft.com", "windowsupdate.com", "windows.com", "live.com", "office.com",
        "msftconnecttest.com", "google.com", "gstatic.com", "youtube.com", "facebook.com",
        "instagram.com", "apple.com", "icloud.com", "amazon.", "paypal.com", "ebay.",
        "mozilla.org", "github.com", "avast.com", "avg.com", "kaspersky.com",
        "bitdefender.com", "malwarebytes.com", "eset.com", "norton.com", "mcafee.com",
        "sophos.com", "trendmicro.com", "virustotal.com", "poste.it", "intesasanpaolo.com",
        "unicredit.it", "bancoposta.it", "fineco.it", "bnl.it",
    };
    /// <summary>Nomi che servono a Windows e agli antivirus: una riga che li blocca o li dirotta si toglie sempre.</summary>
    public static readonly string[] NomiCheServonoAWindows =
    {
        "windowsupdate.com", "windowsupdate.microsoft.com", "update.microsoft.com",
        "msftconnecttest.com", "msftncsi.com", "avast.com", "avg.com", "kaspersky.com",
        "bitdefender.com", "malwarebytes.com", "eset.com", "norton.com", "mcafee.com",
        "sophos.com", "trendmicro.com", "virustotal.com",
    };

    // Problemi più in basso del DNS: se ce n'è uno, i segnali di DNS e
    // internet non raggiunto non si mostrano.
    public static readonly HashSet<string> CodiciSottoIlDns = new(StringComparer.Ordinal)
    {
        "nessuna-scheda", "scheda-disattivata", "nessuna-connessione", "cavo-staccato",
        "indirizzo-automatico", "senza-router", "router-non-risponde",
        "internet-oltre-il-router",
    };

    /// <summary>
    /// Host name that LeggiFatti and RiparaDns try to resolve. Its answer is the only evidence
    /// behind FattiRete.DnsRisolve and behind the success check of the DNS repair.
    /// </summary>
    private const string HostDns = "www.msftconnecttest.com";

    /// <summary>
    /// Used for reading, stopping and starting Windows services, both for diagnosis and for the
    /// restart step of Ripara.
    /// </summary>
    private readonly IServiziDiWindows _windows;
    /// <summary>
    /// Every command, probe, wait and file access on the live system goes through this interface,
    /// so diagnosis and repairs can run against a substitute world.
    /// </summary>
    private readonly IMondoRete _mondo;
    /// <summary>
    /// May be null: every Registra and SegnaAnnullata call goes through ?. , and a null registry
    /// simply means no undo records are created.
    /// </summary>
    private readonly RegistroCure _registro;
    /// <summary>
    /// Root folder for deep-reset backups. Annulla refuses to import .reg files that lie outside
    /// it. CopiaDiHostsNostra also accepts a hosts copy found here.
    /// </summary>
    private readonly string _cartellaRipristini;

    /// <summary>
    /// Uses the default backups location from CureDati.Percorso, so deep-reset backups land in the
    /// folder that Annulla later checks against.
    /// </summary>
    public DottoreRete(IServiziDiWindows windows, IMondoRete mondo, RegistroCure registro)
        : this(windows, mondo, registro, CureDati.Percorso("ripristini"))
    {
    }

    /// <summary>
    /// Lets callers choose the backups root. Changing it between a reset and its undo makes Annulla
    /// refuse the saved files, because they are no longer inside _cartellaRipristini.
    /// </summary>
    public DottoreRete(IServiziDiWindows windows, IMondoRete mondo, RegistroCure registro,
        string cartellaRipristini)
    {
        _windows = windows;
        _mondo = mondo;
        _registro = registro;
        // The same folder both receives the backups and limits what may be imported on undo.
        _cartellaRipristini = cartellaRipristini;
    }

    /// <summary>Dove si mette la copia delle chiavi del registro prima di toccarle.</summary>
    public CassaforteCure Cassaforte { get; set; } = new CassaforteCure();

    /// <summary>
    /// Three-state answer to "is this machine managed by an organization?". RipristinoProfondo runs
    /// only when it returns exactly false. Both null and an exception count as "unknown" and stop
    /// the reset.
    /// </summary>
    public Func<bool?> Gestito { get; set; } = () => RegolaDellAzione.LeggiGestito();

    /// <summary>
    /// All seven restore keys lead to the same Annulla, which then chooses its branch from
    /// voce.Ripristino. A null CuraServizi is ignored, and an existing handler under the same key
    /// is replaced.
    /// </summary>
    public void CollegaAnnulla(CuraServizi cure)
    {
        if (cure == null)
            return;
        cure.Annullatori[NomeRipristinoProfondo] = Annulla;
        cure.Annullatori[RipristinoScheda] = Annulla;
        cure.Annullatori[RipristinoRiaccendi] = Annulla;
        cure.Annullatori[RipristinoProxy] = Annulla;
        cure.Annullatori[RipristinoHosts] = Annulla;
        cure.Annullatori[RipristinoDns] = Annulla;
        cure.Annullatori[RipristinoIndirizzo] = Annulla;
    }

    // ------------------------------------------------------------------
    // Aggiusta: le quattro casistiche che a casa accadono davvero.
    // Tutte si possono tornare indietro; prima di ognuna c'è una copia.
    // ------------------------------------------------------------------

    public EsitoRiparazioneGuaio RiparaProxy(Action<string>? avanzamento = null)
    {
        // The flow reads fresh facts, refuses through ProxyDaNonSpegnere, backs up the Internet
        // Settings key, sets ProxyEnable to 0, and re-reads the proxy state. The undo record is
        // created only when the reg.exe command itself succeeded.
        var esito = new EsitoRiparazioneGuaio();
        var f = LeggiFatti();
        // An empty string means the proxy may be switched off. Any other text is the reason for
        // refusing, and it becomes the outcome text unchanged.
        var motivo = ProxyDaNonSpegnere(f);
        if (motivo.Length > 0)
        {
            esito.NonAvviata = true;
            esito.Testo = motivo;
            return Finisci(esito);
        }

        var indirizzo = f.ProxyIndirizzo;
        avanzamento?.Invoke(Loc.T(@"Copia di sicurezza delle Impostazioni Internet…", @"Backing up the Internet Settings…"));
        string cassaforte = "";
        try
        {
            // Any exception from Salva leaves cassaforte empty. From here on, the empty string is
            // the single "no backup" signal.
            cassaforte = Cassaforte.Salva(RipristinoProxy, new[] { ChiaveImpostazioniInternet });
        }
        catch
        {
        }

        // Without a backup the registry is never written, so there is never a change that cannot
        // be undone.
        if (cassaforte.Length == 0)
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(@"Riparazione non avviata: la copia di sicurezza delle Impostazioni Internet non è riuscita, e senza copia il registro di sistema non si tocca.",
                @"Fix not started: the backup copy of the Internet Settings didn't succeed, and without a copy the registry isn't touched.");
            return Finisci(esito);
        }

        avanzamento?.Invoke(Loc.T(@"Spegnimento del proxy…", @"Turning off the proxy…"));
        // Only the ProxyEnable value is overwritten. The proxy address value is left in place. The
        // 15000 is the timeout given to Esegui.
        var e = _mondo.Esegui("reg.exe", new[]
        {
            "add", ChiaveImpostazioniInternet, "/v", "ProxyEnable", "/t", "REG_DWORD", "/d", "0", "/f"
        }, 15000);
        // The result is judged by re-reading, not by the exit code. A re-read of null (unreadable)
        // or true counts as failure, even when reg.exe reported success.
        var rilettura = _mondo.Proxy().Item1;
        esito.Riuscita = e.Ok && rilettura == false;
        esito.Testo = esito.Riuscita
            ? Loc.T(@"Proxy {0} spento nelle Impostazioni Internet: riletto, adesso è disattivato. Il valore resta nella copia di sicurezza e si può ripristinare da “Cosa è cambiato”.",
                @"Proxy {0} turned off in the Internet Settings: checked again, it's now disabled. The value stays in the backup copy and can be restored from “What changed”.", indirizzo)
            : Loc.T(@"Il proxy non risulta spento dopo il comando ({0}).",
                @"The proxy doesn't show as off after the command ({0}).", e.Motivo("dottore-rete", @"Il proxy non risulta spento dopo il comando"));

        // The record is created whenever reg.exe succeeded, even if the re-read disagrees. This
        // way a change that may have happened always has an undo entry.
        if (e.Ok)
        {
            try
            {
                // The "cassaforte" value is what Annulla hands to Cassaforte.Rimetti. The "proxy"
                // address is kept only for display.
                esito.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "rete.proxy-togli",
                    Cosa = Loc.T(@"Rete: proxy {0} spento nelle Impostazioni Internet", @"Network: proxy {0} turned off in the Internet Settings", indirizzo),
                    Ripristino = RipristinoProxy,
                    Dati = new Dictionary<string, string> { ["cassaforte"] = cassaforte, ["proxy"] = indirizzo },
                    Riuscita = esito.Riuscita,
                    Esito = esito.Testo,
                });
            }
            catch (Exception reg)
            {
                // A failure to register is only logged. The repair outcome is still returned, but
                // esito.Voce stays null, so there is no undo entry for it.
                Log.Warn("dottore-rete", "registro: " + reg.Message);
            }
        }
        return Finisci(esito);
    }

    /// <summary>
    /// Accepts a hosts copy path only if it lies inside the backups folder, or sits in the same
    /// directory as the live hosts file with the name "hosts.tfx-" plus a stamp, which is how
    /// RiparaHosts names its copies. Annulla uses this check before reading a path taken from a
    /// record.
    /// </summary>
    private bool CopiaDiHostsNostra(string copia)
    {
        if (CureDati.StaDentro(copia, _cartellaRipristini))
            return true;
        try
        {
            // o come le scriviamo noi: accanto all'originale, col suo nome
            var hosts = _mondo.PercorsoHosts();
            // An empty hosts path leaves no directory to compare against, so only the
            // backups-folder case can succeed.
            if (hosts.Length == 0)
                return false;
            // Example: for live file ...\etc\hosts, the copy ...\etc\hosts.tfx-<stamp> matches on
            // both directory and prefix. A file named ...\etc\other.tfx-<stamp> fails the prefix
            // test. The comparison ignores case.
            return string.Equals(
                       Path.GetDirectoryName(Path.GetFullPath(copia)),
                       Path.GetDirectoryName(Path.GetFullPath(hosts)),
                       StringComparison.OrdinalIgnoreCase)
                   && Path.GetFileName(copia).StartsWith(Path.GetFileName(hosts) + ".tfx-",
                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception from path handling, such as an invalid path, rejects the copy instead
            // of letting Annulla read it.
            return false;
        }
    }

    /// <summary>
    /// The flow reads hosts, selects the lines to remove, saves a timestamped copy beside the
    /// original, writes the file without those lines, and re-reads it to count what is left. Each
    /// step that fails returns early with nothing changed.
    /// </summary>
    public EsitoRiparazioneGuaio RiparaHosts(Action<string>? avanzamento = null)
    {
        var esito = new EsitoRiparazioneGuaio();
        string? scritto = null;
        try
        {
            scritto = _mondo.LeggiHosts();
        }
        catch
        {
        }

        // A null read, whether from an exception or a null return, is "not started". No copy is
        // made and nothing is written.
        if (scritto == null)
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(@"Il file hosts non si è potuto leggere: niente è stato toccato.",
                @"The hosts file couldn't be read: nothing was touched.");
            return Finisci(esito);
        }

        // Normalizing CRLF to LF first makes the split give the same lines whatever line endings
        // the file had. The raw lines, including comments and blanks, are kept for rebuilding the
        // file.
        var righe = scritto.Replace("\r\n", "\n").Split('\n');
        // The raw lines are tested directly: RigaHostsDaTogliere parses each one itself, and it
        // ignores anything after '#'.
        var daTogliere = righe.Where(RigaHostsDaTogliere).ToList();
        // When no line qualifies, the file is left untouched and the outcome is "not started", not
        // a failure.
        if (daTogliere.Count == 0)
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(@"Nel file hosts non c'è nessuna voce dirottata: niente da togliere.",
                @"There is no redirected entry in the hosts file: nothing to remove.");
            return Finisci(esito);
        }

        avanzamento?.Invoke(Loc.T(@"Copia del file hosts…", @"Setting aside a copy of the hosts file…"));
        string percorso = "";
        string copia = "";
        try
        {
            // If the path cannot be obtained, percorso stays empty. The copy-file step below is
            // then skipped and the write proceeds; undo then depends on the "contenuto" kept in
            // the record.
            percorso = _mondo.PercorsoHosts();
        }
        catch
        {
        }
        if (percorso.Length > 0)
        {
            // The copy name is the live path plus ".tfx-" and a stamp to the minute. That pattern
            // is exactly what CopiaDiHostsNostra recognizes.
            copia = percorso + ".tfx-" + DateTime.Now.ToString("yyyyMMdd-HHmm");
            try
            {
                // The original text is written exactly as read, with its original line endings, so
                // restoring from this file gives back the same bytes of text.
                File.WriteAllText(copia, scritto);
            }
            catch (Exception e)
            {
                Log.Warn("dottore-rete", "copia hosts: " + e.Message);
                copia = "";
            }
            // A failed copy aborts before the write. The exception message is logged and the user
            // sees a "not started" outcome.
            if (copia.Length == 0)
            {
                esito.NonAvviata = true;
                esito.Testo = Loc.T(@"La copia del file hosts non è riuscita: senza copia non si tocca.",
                    @"The copy of the hosts file didn't succeed: without a copy it isn't touched.");
                return Finisci(esito);
            }
        }

        avanzamento?.Invoke(Loc.T(@"Rimozione delle voci dirottate…", @"Removing the redirected entries…"));
        // Only the matching lines are dropped. Comments, blank lines and all other entries stay in
        // their order, joined with CRLF.
        var pulito = string.Join("\r\n", righe.Where(r => !RigaHostsDaTogliere(r)));
        bool ok = false;
        try
        {
            // An exception here leaves ok false. That is reported as "could not be written", and
            // no record is created.
            ok = _mondo.ScriviHosts(pulito);
        }
        catch
        {
        }

        // riletto: non ci si fida del comando
        string? riletto = null;
        try
        {
            riletto = _mondo.LeggiHosts();
        }
        catch
        {
        }
        // The re-read is filtered through RigheHosts, which drops comments and blanks, before
        // counting matches. If the re-read fails, rimasti is -1, which can never equal 0, so the
        // repair cannot be reported as successful.
        var rimasti = riletto == null ? -1 : RigheHosts(riletto).Count(RigaHostsDaTogliere);
        esito.Riuscita = ok && rimasti == 0;
        // Three outcomes: success, which lists up to three removed lines; written but still
        // showing suspicious lines, with their count; and not written at all.
        esito.Testo = esito.Riuscita
            ? Loc.N(daTogliere.Count,
                @"Tolta 1 voce dirottata dal file hosts ({1}). Riletto: nessuna voce sospetta rimasta. La copia del file sta accanto all'originale e si può ripristinare da “Cosa è cambiato”.",
                @"Tolte {0} voci dirottate dal file hosts ({1}). Riletto: nessuna voce sospetta rimasta. La copia del file sta accanto all'originale e si può ripristinare da “Cosa è cambiato”.",
                @"Removed 1 redirected entry from the hosts file ({1}). Checked again: no suspicious entry left. The copy of the file sits next to the original and can be restored from “What changed”.",
                @"Removed {0} redirected entries from the hosts file ({1}). Checked again: no suspicious entry left. The copy of the file sits next to the original and can be restored from “What changed”.",
                ElencoDiFrasi.Unisci(daTogliere.Take(3)))
            : ok
                ? Loc.N(rimasti, @"Il file è stato scritto ma alla rilettura resta 1 voce sospetta.",
                    @"Il file è stato scritto ma alla rilettura restano {0} voci sospette.",
                    @"The file was written but 1 suspicious entry remains when checked again.",
                    @"The file was written but {0} suspicious entries remain when checked again.")
                : Loc.T(@"Il file hosts non si è potuto scrivere (di solito lo protegge l'antivirus): niente è cambiato, la copia c'è.",
                    @"The hosts file couldn't be written (usually the antivirus protects it): nothing changed, the copy is there.");
        // A record is made only when the write reported success. Its Dati keeps the copy path, the
        // removed lines, and the full original content, which Annulla prefers over reading the
        // copy file.
        if (ok)
        {
            try
            {
                esito.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "rete.hosts-pulisci",
                    Cosa = Loc.N(daTogliere.Count,
                        @"Rete: 1 voce dirottata tolta dal file hosts",
                        @"Rete: {0} voci dirottate tolte dal file hosts",
                        "Network: 1 redirected entry removed from the hosts file",
                        "Network: {0} redirected entries removed from the hosts file"),
                    Ripristino = RipristinoHosts,
                    Dati = new Dictionary<string, string>
                    {
                        ["copia"] = copia,
                        ["tolte"] = string.Join("\n", daTogliere),
                        ["contenuto"] = scritto,
                    },
                    Riuscita = esito.Riuscita,
                    Esito = esito.Testo,
                });
            }
            catch (Exception reg)
            {
                Log.Warn("dottore-rete", "registro: " + reg.Message);
            }
        }
        return Finisci(esito);
    }

    /// <summary>
    /// Switches a connected adapter's manually set DNS, when it does not answer, either back to
    /// DHCP or to the router's address. It acts only on proof that names fail, and it re-checks
    /// resolution afterwards.
    /// </summary>
    public EsitoRiparazioneGuaio RiparaDns(Action<string>? avanzamento = null)
    {
        var esito = new EsitoRiparazioneGuaio();
        var f = LeggiFatti();
        // Picks the first connected adapter that has an entry in DnsManuali. The dictionary built
        // by DnsManualiDa compares keys without regard to case.
        var scheda = f.DnsManuali == null
            ? null
            : f.Connesse.FirstOrDefault(x => f.DnsManuali.ContainsKey(x.Nome));
        if (scheda == null)
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(@"Nessuna scheda collegata ha il DNS impostato manualmente: niente da cambiare.",
                @"No connected adapter has a manually set DNS: nothing to change.");
            return Finisci(esito);
        }

        // The ! is safe because scheda can only be non-null when DnsManuali was non-null.
        var vecchi = f.DnsManuali![scheda.Nome];
        // The repair proceeds only when DnsRisolve is exactly false. True means nothing is broken;
        // null means the probe failed, and the code refuses to act without evidence.
        if (f.DnsRisolve != false)
        {
            esito.NonAvviata = true;
            esito.Testo = f.DnsRisolve == true
                ? Loc.T(
                    @"Il DNS impostato a mano su {0} ({1}) adesso risponde: non c'è niente da riparare. Niente è stato toccato.",
                    @"The DNS set manually on {0} ({1}) answers now: there is nothing to fix. Nothing was touched.",
                    scheda.Nome, string.Join(", ", vecchi))
                : Loc.T(
                    @"Non si è potuto controllare se il DNS di {0} risponde: senza la prova non si cambia. Niente è stato toccato.",
                    @"It couldn't be checked whether the DNS of {0} answers: without proof it isn't changed. Nothing was touched.",
                    scheda.Nome);
            return Finisci(esito);
        }

        // An adapter with a fixed address has no DHCP DNS to fall back to, so the router's address
        // is the only replacement. It is used only when a gateway exists and DnsDelRouterRisponde
        // is exactly true. LeggiFatti fills that value only when names fail on the adapter it
        // probed.
        var indirizzoFisso = !scheda.Dhcp;
        if (indirizzoFisso && (scheda.Gateway.Length == 0 || f.DnsDelRouterRisponde != true))
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(
                @"Su {0} l'indirizzo è fisso e il router non risponde ai nomi: non c'è un DNS da mettere al posto di {1}. Niente è stato toccato; il DNS giusto va scritto nelle impostazioni della scheda.",
                @"On {0} the address is fixed and the router doesn't answer for names: there is no DNS to put in place of {1}. Nothing was touched; the right DNS has to be entered in the adapter settings.",
                scheda.Nome, string.Join(", ", vecchi));
            return Finisci(esito);
        }

        avanzamento?.Invoke(indirizzoFisso
            ? Loc.T(@"DNS del router su {0}…", @"Router's DNS on {0}…", scheda.Nome)
            : Loc.T(@"Ripristino del DNS automatico su {0}…", @"Putting the automatic DNS back on {0}…", scheda.Nome));

        // The static form sets the gateway as the only DNS server. The dhcp form returns DNS to
        // automatic. Both use a 20 s timeout.
        var e = indirizzoFisso
            ? _mondo.Esegui("netsh.exe", new[]
                { "interface", "ip", "set", "dns", "name=" + scheda.Nome, "source=static", "addr=" + scheda.Gateway }, 20000)
            : _mondo.Esegui("netsh.exe", new[]
                { "interface", "ip", "set", "dns", "name=" + scheda.Nome, "source=dhcp" }, 20000);
        // The cache is flushed whatever netsh returned, and the flush result is not checked.
        _mondo.Esegui("ipconfig.exe", new[] { "/flushdns" }, 15000);
        try
        {
            // The pause gives the new DNS setting time to apply before the probe. An exception
            // from the wait is ignored.
            _mondo.Aspetta(1500);
        }
        catch
        {
        }

        bool? risolve = null;
        try
        {
            // An exception leaves risolve null, which counts as "not resolved" in the success test
            // below.
            risolve = _mondo.RisolveNome(HostDns);
        }
        catch
        {
        }

        var cosa = indirizzoFisso
            ? Loc.T(@"DNS del router ({0}) messo su {1}", @"Router's DNS ({0}) set on {1}", scheda.Gateway, scheda.Nome)
            : Loc.T(@"DNS automatico ripristinato su {0}", @"Automatic DNS put back on {0}", scheda.Nome);
        // Success needs both a successful netsh command and a confirmed resolution.
        esito.Riuscita = e.Ok && risolve == true;
        // If netsh succeeded but names still fail, DoveSiFermaAdesso runs a full new diagnosis to
        // tell where the network now stops.
        esito.Testo = e.Ok
            ? risolve == true
                ? Loc.T(@"{0} (prima: {1}). Riletto: i nomi si risolvono di nuovo. Il vecchio DNS resta in “Cosa è cambiato”.",
                    @"{0} (before: {1}). Checked again: names resolve again. The old DNS stays in “What changed”.", cosa, string.Join(", ", vecchi))
                : Loc.T(@"{0} (prima: {1}), ma alla rilettura i nomi non si risolvono ancora. {2}",
                    @"{0} (before: {1}), but when checked again names still don't resolve. {2}", cosa, string.Join(", ", vecchi), DoveSiFermaAdesso())
            : Loc.T(@"Il DNS di {0} non si è potuto cambiare ({1}): niente è cambiato.",
                @"The DNS of {0} couldn't be changed ({1}): nothing changed.", scheda.Nome, e.Motivo("dottore-rete", @"Il DNS di non si è potuto cambiare : niente è cambiato"));
        // The record is made whenever netsh succeeded, even if resolution is still failing,
        // because the DNS setting did change. The old servers are joined with commas; Annulla
        // splits them again and checks each one as an IP address.
        if (e.Ok)
        {
            try
            {
                esito.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "rete.dns-automatico",
                    Cosa = indirizzoFisso
                        ? Loc.T(@"Rete: DNS del router su {0} (prima: {1})", @"Network: router's DNS on {0} (before: {1})", scheda.Nome, string.Join(", ", vecchi))
                        : Loc.T(@"Rete: DNS automatico su {0} (prima: {1})", @"Network: automatic DNS on {0} (before: {1})", scheda.Nome, string.Join(", ", vecchi)),
                    Ripristino = RipristinoDns,
                    Dati = new Dictionary<string, string> { ["scheda"] = scheda.Nome, ["dns"] = string.Join(",", vecchi) },
                    Riuscita = esito.Riuscita,
                    Esito = esito.Testo,
                });
            }
            catch (Exception reg)
            {
                Log.Warn("dottore-rete", "registro: " + reg.Message);
            }
        }
        return Finisci(esito);
    }

    /// <summary>Dopo la riparazione: se i nomi ancora non si risolvono, dove si ferma adesso la rete.</summary>
    private string DoveSiFermaAdesso()
    {
        DiagnosiRete dopo;
        try
        {
            dopo = Rileva();
        }
        catch
        {
            return "";
        }
        // An empty layer means the new diagnosis reports no specific broken layer, and a neutral
        // sentence is returned instead.
        var punto = StratoCheSiRompe(dopo);
        return punto.Length > 0
            ? Loc.T(@"Adesso la rete si ferma qui: {0}.", @"Now the network stops here: {0}.", punto)
            : Loc.T(@"Riletta, la rete adesso non segnala un punto preciso.", @"Checked again, the network now shows no specific point.");
    }

    /// <summary>
    /// Replaces a fixed address that does not reach the router with DHCP. If no usable DHCP address
    /// arrives, it puts the saved fixed configuration back straight away.
    /// </summary>
    public EsitoRiparazioneGuaio RiparaIndirizzo(Action<string>? avanzamento = null)
    {
        var esito = new EsitoRiparazioneGuaio();
        // This runs a full live diagnosis. The repair acts only if some active signal points to
        // "rete.indirizzo-automatico", then takes the first connected adapter that is not on DHCP,
        // not on a fallback address, and has an IP.
        var diagnosi = Rileva();
        var scheda = diagnosi.Segnali.Any(x => x.RisoltoDa == "rete.indirizzo-automatico" && x.Gravita != GravitaGuaio.Nessuna)
            ? diagnosi.Fatti.Connesse.FirstOrDefault(x => !x.Dhcp && !x.IndirizzoAutomatico && x.Ip.Length > 0)
            : null;
        if (scheda == null)
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(@"Nessuna scheda ha un indirizzo fisso che non porta al router: niente da cambiare.",
                @"No adapter has a fixed address that doesn't lead to the router: nothing to change.");
            return Finisci(esito);
        }

        // A remote session stops the repair before any change, because dropping the address would
        // cut the session's own link.
        if (_mondo.SessioneRemota())
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(@"Riparazione non avviata: BraleTra è usato da una sessione remota, e cambiare l'indirizzo staccherebbe il collegamento.",
                @"Repair not started: BraleTra is used from a remote session, and changing the address would drop the connection.");
            return Finisci(esito);
        }

        // Prima di toccare qualcosa: se il router poi non risponde, l'indirizzo di prima torna subito.
        var ip = scheda.Ip;
        var mask = scheda.Maschera;
        var gw = scheda.Gateway;
        var dns = scheda.Dns.ToList();
        avanzamento?.Invoke(Loc.T(@"Indirizzo automatico su {0}…", @"Automatic address on {0}…", scheda.Nome));
        // The DNS is moved to DHCP only after the address change succeeded, and its result is not
        // checked.
        var presa = _mondo.Esegui("netsh.exe", new[]
            { "interface", "ip", "set", "address", "name=" + scheda.Nome, "source=dhcp" }, 20000);
        // Anche i DNS scritti a mano, se ci sono, tornano alla sorgente del router.
        if (presa.Ok)
            _mondo.Esegui("netsh.exe", new[]
            { "interface", "ip", "set", "dns", "name=" + scheda.Nome, "source=dhcp" }, 20000);
        // When the address command fails, nothing changed. No record is written and Riuscita stays
        // false.
        if (!presa.Ok)
        {
            esito.Testo = Loc.T(
                @"L'indirizzo di {0} non si è potuto cambiare ({1}): niente è cambiato.",
                @"The address of {0} couldn't be changed ({1}): nothing changed.", scheda.Nome,
                presa.Motivo("dottore-rete", "indirizzo automatico"));
            return Finisci(esito);
        }

        avanzamento?.Invoke(Loc.T(@"Attesa dell'indirizzo dal router…", @"Waiting for the address from the router…"));
        // Asks the named adapter to renew, then AspettaLaRete polls for up to 15 rounds of 3 s,
        // stopping at the first fully configured adapter.
        _mondo.Esegui("ipconfig.exe", new[] { "/renew", scheda.Nome }, 20000);
        AspettaLaRete();

        SchedaReteLetta? dopo = null;
        try
        {
            // The adapter is found again by name, ignoring case. An exception leaves dopo null,
            // which is treated as "no address arrived".
            dopo = _mondo.Schede().FirstOrDefault(x =>
                string.Equals(x.Nome, scheda.Nome, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
        }
        // A missing adapter, an empty IP, a fallback address, or no gateway each count as the
        // router not answering, and each triggers the rollback.
        if (dopo == null || dopo.Ip.Length == 0 || dopo.IndirizzoAutomatico || dopo.Gateway.Length == 0)
        {
            avanzamento?.Invoke(Loc.T(@"Il router non ha dato l'indirizzo: si rimette quello di prima…",
                @"The router gave no address: putting the previous one back…"));
            // The rollback is tried once. Its result decides both the text and whether an undo
            // record is needed.
            var rimesso = RimettiIndirizzoFisso(scheda.Nome, ip, mask, gw, dns);
            esito.Testo = rimesso
                ? Loc.T(@"Il router di questa rete non dà un indirizzo automatico a {0}: rimesso subito quello di prima ({1}). L'indirizzo fisso giusto per questa rete va chiesto a chi la gestisce e scritto nelle impostazioni della scheda.",
                    @"This network's router doesn't give an automatic address to {0}: the previous one ({1}) was put back right away. The right fixed address for this network has to be asked of whoever manages it and entered in the adapter settings.", scheda.Nome, ip)
                : Loc.T(@"Il router di questa rete non dà un indirizzo automatico a {0}, e l'indirizzo di prima ({1}) non si è potuto rimettere: si rimette da “Cosa è cambiato” o dalle impostazioni della scheda.",
                    @"This network's router doesn't give an automatic address to {0}, and the previous address ({1}) couldn't be put back: put it back from “What changed” or from the adapter settings.", scheda.Nome, ip);
            // A record is kept only when the rollback failed, so the saved values can still be
            // reapplied from the undo list. After a successful rollback nothing has changed and
            // nothing is recorded.
            if (!rimesso)
                // così il “Cosa è cambiato” ha di cosa annullare
                RegistraIndirizzo(scheda.Nome, ip, mask, gw, dns, false, esito.Testo, esito);
            return Finisci(esito);
        }

        // "rilettura" holds the state after the change. It decides success and the
        // "stops here" text.
        var rilettura = Rileva();
        // Success is judged on the whole network, not on this adapter alone. Getting a DHCP
        // address while another signal stays InDifficolta is reported as a failure.
        esito.Riuscita = !rilettura.InDifficolta;
        // Minuscola lowercases the first letter of Spiegazione so it reads correctly in the middle
        // of the sentence.
        esito.Testo = esito.Riuscita
            ? Loc.T(@"Su {0} adesso l'indirizzo lo dà il router ({1}, router {2}). Riletto: {3} L'indirizzo fisso di prima ({4}) resta in “Cosa è cambiato”.",
                @"On {0} the router now gives the address ({1}, router {2}). Checked again: {3} The previous fixed address ({4}) stays in “What changed”.",
                scheda.Nome, dopo.Ip, dopo.Gateway, Minuscola(rilettura.Spiegazione), ip)
            : Loc.T(@"Su {0} adesso l'indirizzo lo dà il router ({1}), ma la rete non va ancora. {2} L'indirizzo fisso di prima ({3}) resta in “Cosa è cambiato”.",
                @"On {0} the router now gives the address ({1}), but the network still doesn't work. {2} The previous fixed address ({3}) stays in “What changed”.",
                scheda.Nome, dopo.Ip,
                StratoCheSiRompe(rilettura) is { Length: > 0 } storto ? Loc.T(@"Adesso si ferma qui: {0}.", @"Now it stops here: {0}.", storto) : "",
                ip);
        // A record is always written on this path, successful or not, because the adapter really
        // moved to DHCP.
        RegistraIndirizzo(scheda.Nome, ip, mask, gw, dns, esito.Riuscita, esito.Testo, esito);
        return Finisci(esito);
    }

    /// <summary>
    /// Stores exactly the keys that Annulla's RipristinoIndirizzo branch reads back: scheda, ip,
    /// maschera, gateway, and dns joined with commas. A registry failure is only logged, and e.Voce
    /// stays unset.
    /// </summary>
    private void RegistraIndirizzo(string scheda, string ip, string maschera, string gateway,
        List<string> dns, bool riuscita, string esito, EsitoRiparazioneGuaio e)
    {
        try
        {
            e.Voce = _registro?.Registra(new VoceCura
            {
                Chiave = "rete.indirizzo-automatico",
                Cosa = Loc.T(@"Rete: indirizzo automatico su {0} (prima: {1})", @"Network: automatic address on {0} (before: {1})", scheda, ip),
                Ripristino = RipristinoIndirizzo,
                Dati = new Dictionary<string, string>
                {
                    ["scheda"] = scheda,
                    ["ip"] = ip,
                    ["maschera"] = maschera,
                    ["gateway"] = gateway,
                    ["dns"] = string.Join(",", dns),
                },
                Riuscita = riuscita,
                Esito = esito,
            });
        }
        catch (Exception reg)
        {
            Log.Warn("dottore-rete", "registro: " + reg.Message);
        }
    }

    /// <summary>Rimette l'indirizzo fisso di prima con maschera, gateway e DNS; niente se l'indirizzo o la maschera non sono validi.</summary>
    private bool RimettiIndirizzoFisso(string scheda, string ip, string maschera, string gateway, IEnumerable<string> dns)
    {
        // The local validator requires each value to parse as an IPAddress. It is reused for the
        // mask, the gateway and every DNS entry.
        bool Ip(string x) => IPAddress.TryParse(x, out _);
        // Without an adapter name, a valid IP and a valid mask, nothing is run and the result is
        // false.
        if (scheda.Length == 0 || !Ip(ip) || !Ip(maschera))
            return false;
        var pezzi = new List<string>
        {
            "interface", "ip", "set", "address", "name=" + scheda, "source=static", "addr=" + ip, "mask=" + maschera,
        };
        // An empty or invalid gateway is written as "none", so the address can still be set
        // without one.
        pezzi.Add("gateway=" + (Ip(gateway) ? gateway : "none"));
        var ok = _mondo.Esegui("netsh.exe", pezzi.ToArray(), 20000).Ok;
        // DNS entries are trimmed, and any that do not parse as IP addresses are dropped without
        // notice.
        var servers = dns.Select(x => x.Trim()).Where(Ip).ToArray();
        // The first server replaces the list. Each further one is added with index i+1. Example:
        // [a, b, c] gives set a, then add b index=2, then add c index=3. The loop stops at the
        // first failure.
        if (ok && servers.Length > 0)
        {
            ok = _mondo.Esegui("netsh.exe", new[]
                { "interface", "ip", "set", "dns", "name=" + scheda, "source=static", "addr=" + servers[0] }, 20000).Ok;
            for (int i = 1; i < servers.Length && ok; i++)
                ok = _mondo.Esegui("netsh.exe", new[] { "interface", "ip", "add", "dns", "name=" + scheda, "addr=" + servers[i], "index=" + (i + 1) }, 20000).Ok;
        }

        // The result is true only if the address and every DNS command up to that point succeeded.
        // With no valid DNS entries it reflects the address command alone.
        return ok;
    }

    /// <summary>
    /// Set by Finisci on every exit path of every repair, including the ones that never started.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // ------------------------------------------------------------------
    // Diagnosi
    // ------------------------------------------------------------------

    public DiagnosiRete Rileva()
    {
        // A thrown read becomes a FattiRete with Letti false. Valuta then returns a diagnosis that
        // only says the state could not be read.
        FattiRete f;
        try
        {
            f = LeggiFatti();
        }
        catch (Exception e)
        {
            Log.Warn("dottore-rete", "lettura non riuscita: " + e.Message);
            f = new FattiRete { Letti = false };
        }
        var d = Valuta(f);
        // The service history is added after Valuta. Valuta alone does not depend on _windows.
        StoriaDeiServizi.Arricchisci(d, _windows);
        return d;
    }

    /// <summary>
    /// Collects every fact Valuta needs. The probes that do not depend on each other run as
    /// parallel tasks. The second-round probes run only after those tasks end, because they test
    /// the first-round results.
    /// </summary>
    public FattiRete LeggiFatti()
    {
        var f = new FattiRete();
        try
        {
            // If this throws, f.Schede keeps its default value, and the other probes still run.
            f.Schede = _mondo.Schede();
        }
        catch (Exception e)
        {
            Log.Warn("dottore-rete", "schede: " + e.Message);
        }

        // Services are read one after another. A read that throws is stored as a non-existent
        // service, and Valuta then skips it.
        foreach (var nome in ServiziGuardati)
        {
            try
            {
                f.Servizi[nome] = _windows.Leggi(nome);
            }
            catch
            {
                f.Servizi[nome] = new InfoServizio { Nome = nome, Esiste = false };
            }
        }

        // quello giusto di cui chiedere le cose: quello con un indirizzo vero, sennò uno qualsiasi
        var conRouter = f.Connesse.FirstOrDefault(s => !s.IndirizzoAutomatico && s.Ip.Length > 0)
                        ?? f.Connesse.FirstOrDefault();
        // Each task writes a different field of f. Task.WaitAll below is the point after which
        // those fields are read.
        var prove = new List<Task>();
        // With no connected adapter, the ping, DNS and internet probes are not started, so their
        // fields keep their defaults.
        if (conRouter != null)
        {
            // Ping runs only when the chosen adapter has a gateway. Without one, RouterRisponde is
            // not set by any probe.
            if (conRouter.Gateway.Length > 0)
                prove.Add(Task.Run(() =>
                {
                    try { f.RouterRisponde = _mondo.Ping(conRouter.Gateway); } catch { }
                }));
            prove.Add(Task.Run(() =>
            {
                try { f.DnsRisolve = _mondo.RisolveNome(HostDns); } catch { }
            }));
            prove.Add(Task.Run(() =>
            {
                try { f.InternetRaggiunto = _mondo.Internet(); } catch { }
            }));
        }

        // il proxy di sistema (WinHTTP): dal registro, altrimenti da netsh
        prove.Add(Task.Run(() =>
        {
            try
            {
                // The registry value is tried first. netsh runs only when that parser returns
                // null, meaning missing or malformed. An empty string, meaning proxy disabled, is
                // kept and stops the fallback.
                f.ProxyWinHttp = ProxyWinHttpDalRegistro(_mondo.ImpostazioniWinHttp())
                                 ?? ProxyWinHttpDa(_mondo.Esegui("netsh.exe", new[] { "winhttp", "show", "proxy" }, 15000));
            }
            catch
            {
                f.ProxyWinHttp = null;
            }
        }));
        // filtri di terze parti nel catalogo Winsock
        prove.Add(Task.Run(() =>
        {
            try
            {
                // A null result means the catalog could not be read. An empty list means no
                // third-party provider was found.
                f.WinsockTerzi = WinsockTerziDa(_mondo.Esegui("netsh.exe", new[] { "winsock", "show", "catalog" }, 20000));
            }
            catch
            {
                f.WinsockTerzi = null;
            }
        }));
        // DNS scritti a mano sulle schede
        prove.Add(Task.Run(() =>
        {
            try
            {
                // netsh output is parsed into per-adapter manual DNS lists. A failure gives null,
                // which later checks read as "unknown".
                f.DnsManuali = DnsManualiDa(_mondo.Esegui("netsh.exe", new[] { "interface", "ip", "show", "dns" }, 15000));
            }
            catch
            {
                f.DnsManuali = null;
            }
        }));

        // The proxy state is read on the calling thread while the tasks run. An exception leaves
        // both fields at their defaults.
        try
        {
            (f.ProxyAttivo, f.ProxyIndirizzo) = _mondo.Proxy();
        }
        catch
        {
        }
        // Null here means "policy source unknown". ProxyDaNonSpegnere refuses to switch off a
        // proxy in that case.
        try { f.ProxyDaCriterio = _mondo.ProxyDaCriterio(); } catch { f.ProxyDaCriterio = null; }
        // A null or failed read is stored as an empty string, so later code can test Length
        // without a null check.
        try { f.ProxyAutomatico = _mondo.ProxyAutomatico() ?? ""; } catch { f.ProxyAutomatico = ""; }
        // ProxyLocale is computed only for an enabled proxy. A disabled proxy that points to the
        // loopback address leaves it false.
        f.ProxyLocale = f.ProxyAttivo == true && ProxyELocale(f.ProxyIndirizzo);
        // proxy verso questo stesso computer: si guarda se qualche programma è in ascolto sulla sua porta
        if (f.ProxyLocale)
        {
            var porta = PortaDelProxy(f.ProxyIndirizzo);
            // Port 0 (none or invalid) skips the listening check and leaves ProxyLocaleVivo null,
            // meaning unknown.
            try { f.ProxyLocaleVivo = porta <= 0 ? null : _mondo.AscoltaInLocale(porta); } catch { f.ProxyLocaleVivo = null; }
        }
        try
        {
            var hosts = _mondo.LeggiHosts();
            // A null read is kept as null (unknown), and Valuta then treats the hosts file as
            // having no lines.
            f.HostsRighe = hosts == null ? null : RigheHosts(hosts);
        }
        catch
        {
            f.HostsRighe = null;
        }

        try
        {
            // Every task already catches its own errors, so an exception here is not expected to
            // carry information, and it is ignored.
            Task.WaitAll(prove.ToArray());
        }
        catch
        {
        }

        // internet non passa con un proxy acceso: si prova senza il proxy
        if (f.InternetRaggiunto == false || f.DnsRisolve == false)
        {
            if (f.ProxyAttivo == true)
            {
                try
                {
                    f.InternetDiretto = _mondo.InternetDiretto();
                }
                catch
                {
                }
            }
        }

        // i nomi non si risolvono e la scheda ha un DNS scritto a mano: si prova quel DNS e quello del router
        if (f.DnsRisolve == false && f.DnsManuali != null && conRouter != null
            && f.DnsManuali.TryGetValue(conRouter.Nome, out var scritti) && scritti.Count > 0)
        {
            try
            {
                // The result is true if any server answers. It is null if every server gives null,
                // and false otherwise. Example: [a=null, b=false] gives false; [a=null, b=null]
                // gives null.
                f.DnsManualeRisponde = scritti.Any(x => _mondo.DnsRisponde(x) == true)
                    ? true
                    : scritti.All(x => _mondo.DnsRisponde(x) == null) ? null : false;
            }
            catch
            {
            }
            try
            {
                // The router's DNS answer is what RiparaDns needs before it can point a
                // fixed-address adapter at the gateway.
                if (conRouter.Gateway.Length > 0)
                    f.DnsDelRouterRisponde = _mondo.DnsRisponde(conRouter.Gateway);
            }
            catch
            {
            }
        }

        // internet non passa e non c'è proxy: si prova un indirizzo pubblico, senza nomi
        if (conRouter != null && (f.DnsRisolve == false || f.InternetRaggiunto == false)
            && f.ProxyAttivo != true && string.IsNullOrEmpty(f.ProxyAutomatico))
        {
            try
            {
                f.IpPubblicoRisponde = _mondo.IpPubblico();
            }
            catch
            {
            }
        }

        return f;
    }

    // ------------------------------------------------------------------
    // Diagnosi (solo lettura, nessuna chiamata di rete)
    // ------------------------------------------------------------------

    /// <summary>
    /// Perché il proxy acceso non si spegne da qui, in parole; vuoto se si può spegnere.
    /// </summary>
    public static string ProxyDaNonSpegnere(FattiRete f)
    {
        if (f.ProxyAttivo != true)
            return Loc.T(@"Non c'è nessun proxy acceso nelle Impostazioni Internet: niente da spegnere.",
                @"No proxy is on in the Internet Settings: nothing to turn off.");
        // senza sapere se viene da un criterio non si spegne nulla
        if (f.ProxyDaCriterio == null)
            return Loc.T(@"Non si è potuto leggere se il proxy {0} viene da un criterio dell'amministratore: senza la prova non si spegne. Niente è stato toccato.",
                @"It couldn't be read whether the proxy {0} comes from an administrator policy: without proof it isn't turned off. Nothing was touched.", f.ProxyIndirizzo);
        if (f.ProxyDaCriterio == true)
            return Loc.T(@"Il proxy {0} viene da un criterio dell'amministratore: non si tocca da qui. Niente è stato toccato.",
                @"The proxy {0} comes from an administrator policy: it isn't touched from here. Nothing was touched.", f.ProxyIndirizzo);
        // un proxy su questo computer con un programma in ascolto è di quel programma, e si sistema da lui
        if (f.ProxyLocale)
        {
            if (f.ProxyLocaleVivo == true)
                return Loc.T(@"Il proxy {0} è di un programma di questo computer che sta rispondendo (antivirus, VPN, filtro): si sistema da quel programma. Niente è stato toccato.",
                    @"The proxy {0} belongs to a program on this computer that is answering (antivirus, VPN, filter): fix it from that program. Nothing was touched.", f.ProxyIndirizzo);
            // Only a local proxy whose port is known to be silent (false) falls through. A null
            // listening result refuses, for lack of proof.
            if (f.ProxyLocaleVivo != false)
                return Loc.T(@"Il proxy {0} è di un programma di questo computer e non si è potuto vedere se è acceso: senza la prova non si spegne. Niente è stato toccato.",
                    @"The proxy {0} belongs to a program on this computer and it couldn't be seen whether it's running: without proof it isn't turned off. Nothing was touched.", f.ProxyIndirizzo);
        }
        // Refuses when neither check has reported a failure, which includes the case where both
        // probes came back null.
        if (f.InternetRaggiunto != false && f.DnsRisolve != false)
            return Loc.T(@"Adesso internet passa: il proxy {0} non sta bloccando niente e resta com'è. Niente è stato toccato.",
                @"The internet gets through now: the proxy {0} isn't blocking anything and stays as it is. Nothing was touched.", f.ProxyIndirizzo);
        return "";
    }

    /// <summary>Se il proxy punta a questo stesso computer (127.x, localhost, ::1) o a 0.0.0.0.</summary>
    public static bool ProxyELocale(string? indirizzo)
    {
        // An empty or blank string is never local.
        if (string.IsNullOrWhiteSpace(indirizzo))
            return false;
        var v = indirizzo!.Trim();
        // con più protocolli (http=…;https=…) conta il primo
        if (v.Contains('='))
            v = v.Split(';')[0].Split('=').Last();
        v = v.Replace("http://", "", StringComparison.OrdinalIgnoreCase)
             .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
             .Trim();
        // A bracketed IPv6 host loses its brackets and port. Example: "[::1]:8080" becomes "::1".
        // Otherwise everything after the first ':' is cut off.
        if (v.StartsWith("["))
        {
            var fine = v.IndexOf(']');
            if (fine > 0) v = v.Substring(1, fine - 1);
        }
        else if (v.Contains(':')) v = v.Split(':')[0];
        v = v.Trim();
        return v.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               v == "::1" || v == "0.0.0.0" || v.StartsWith("127.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Porta del proxy dalla stringa che c'è nel registro ("http://127.0.0.1:7890", "127.0.0.1:1081",
    /// "http=127.0.0.1:1081;https=127.0.0.1:1081" o solo l'indirizzo senza porta). 0 se non c'è un numero di porta
    /// valido, così il controllo "c'è un programma in ascolto?" non parte se non c'è dove cercare.
    /// </summary>
    public static int PortaDelProxy(string? indirizzo)
    {
        if (string.IsNullOrWhiteSpace(indirizzo))
            return 0;
        var v = indirizzo!.Trim();
        // With several protocols only the first entry's value is used, the same rule as in
        // ProxyELocale.
        if (v.Contains('='))
            v = v.Split(';')[0].Split('=').Last();
        v = v.Trim();
        var due = v.LastIndexOf(':');
        if (due < 0 || due == v.Length - 1)
            return 0;
        return !int.TryParse(v.Substring(due + 1).Trim(new[] { '/', ' ' }), out var porta) || porta <= 0 || porta > 65535 ? 0 : porta;
    }

    /// <summary>Il valore binario "WinHttpSettings" del proxy WinHTTP in <see cref="ChiaveWinHttp"/>; null se manca o non si legge.</summary>
    public static byte[]? LeggiImpostazioniWinHttp()
    {
        try
        {
            // Reads the 64-bit or 32-bit view that the process defaults to. Any exception or a
            // non-binary value gives null.
            using var chiave = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ChiaveWinHttp);
            return chiave?.GetValue("WinHttpSettings") as byte[];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// L'indirizzo del proxy dal valore di <see cref="LeggiImpostazioniWinHttp"/>. `null` se i dati non sono
    /// quelli attesi (troppo corti, lunghezza del testo impossibile); `""` se il proxy è disattivato.
    /// </summary>
    public static string? ProxyWinHttpDalRegistro(byte[]? dati)
    {
        // 16 bytes is the smallest size that holds the two 32-bit fields read below and the start
        // of the text.
        if (dati == null || dati.Length < 16)
            return null;
        // Reads a flag word at offset 8 and a text length at offset 12, in machine byte order.
        var flags = BitConverter.ToInt32(dati, 8);
        var lunghezza = BitConverter.ToInt32(dati, 12);
        // The length must fit in the array. Example: a 20-byte array with length 4 is accepted,
        // while length 5 needs 21 bytes and gives null.
        if (lunghezza < 0 || 16 + lunghezza > dati.Length)
            return null;
        // With bit 0x2 clear the result is "" (disabled). Otherwise the text is ASCII, trimmed of
        // NUL characters and spaces.
        return (flags & 0x2) == 0
            ? ""
            : System.Text.Encoding.ASCII.GetString(dati, 16, lunghezza).Trim('\0', ' ');
    }

    /// <summary>
    /// Il proxy dall'output di `netsh winhttp show proxy`. `null` se il comando non è partito o è finito male.
    /// </summary>
    public static string? ProxyWinHttpDa(EsitoComando? r)
    {
        // A command that did not start or exited non-zero gives null. That tells the caller
        // "unknown", unlike "" for a proxy that is off.
        if (r == null || !r.Avviato || r.Codice != 0)
            return null;
        return ProxyWinHttpDaTesto(r.Uscita ?? "");
    }

    /// <summary>
    /// Il testo di <see cref="ProxyWinHttpDa"/>: la prima riga con "proxy" nell'etichetta, che non sia una lista di
    /// eccezioni, e il cui valore sembra un host con la porta. `null` se non c'è.
    /// </summary>
    public static string? ProxyWinHttpDaTesto(string uscita)
    {
        // Lines are split on '\n' and trimmed, so CRLF output works too. The label is everything
        // before the first ':' on the line.
        foreach (var riga in (uscita ?? "").Split('\n'))
        {
            var riga1 = riga.Trim();
            var due = riga1.IndexOf(':');
            if (due <= 0)
                continue;
            var chiave = riga1.Substring(0, due);
            var valore = riga1.Substring(due + 1).Trim();
            if (!chiave.Contains("proxy", StringComparison.OrdinalIgnoreCase) || valore.Length == 0)
                continue;
            // Labels that mention exceptions or bypass lists are skipped, because their values are
            // host lists, not the proxy.
            if (chiave.Contains("bypass", StringComparison.OrdinalIgnoreCase)
                || chiave.Contains("esclusion", StringComparison.OrdinalIgnoreCase))
                continue;
            // Only the first word of the value is kept. Example: "Proxy Server(s) : host:3128
            // extra" gives "host:3128", which passes the port check.
            var candidato = valore.Split(' ', '\t')[0].Trim();
            if (HaIndirizzoEPorta(candidato))
                return candidato;
        }
        return null;
    }

    /// <summary>Host e porta in una stringa ("host:porta", "http=host:porta;…").</summary>
    public static bool HaIndirizzoEPorta(string valore)
        => !string.IsNullOrWhiteSpace(valore) && Regex.IsMatch(valore, @"[^\s:;=]+:\d{1,5}(;|$)");

    /// <summary>Le righe vere del file hosts: niente commenti e niente righe vuote.</summary>
    public static List<string> RigheHosts(string contenuto)
    {
        // Returns the trimmed lines that Valuta and the hosts re-check count. Inline comments stay
        // on the line, and PezziHosts removes them later.
        var righe = new List<string>();
        foreach (var r in (contenuto ?? "").Split('\n'))
        {
            var pulita = r.Trim();
            if (pulita.Length == 0 || pulita.StartsWith("#", StringComparison.Ordinal))
                continue;
            righe.Add(pulita);
        }
        return righe;
    }

    /// <summary>Il nome della riga combacia con <paramref name="noto"/> solo sui punti: "microsoft.com.evil.io" non è microsoft.com.</summary>
    public static bool NomeCombacia(string? nome, string noto)
    {
        // The name is trimmed, stripped of trailing dots and lowercased. The known names in the
        // lists are already lowercase, so the comparison is exact.
        var n = (nome ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (n.Length == 0 || string.IsNullOrEmpty(noto))
            return false;
        // A known entry ending in '.' matches any top-level ending, but only as the label just
        // before the last one.
        if (noto.EndsWith(".", StringComparison.Ordinal))
        {
            // marchio generico ("paypal."): il nome ne viene dopo, magari attraverso un sottodominio
            var parte = noto.TrimEnd('.');
            var pezzi = n.Split('.');
            return pezzi.Length >= 2 && pezzi[^2] == parte;
        }
        // Otherwise the name must equal the entry or end with "." plus the entry. Example:
        // "a.example.com" matches "example.com", but "badexample.com" does not.
        return n == noto || n.EndsWith("." + noto, StringComparison.Ordinal);
    }

    private static (string indirizzo, List<string> nomi) PezziHosts(string riga)
    {
        // Anything after '#' is removed first, so a commented-out part never counts as a name.
        var t = (riga ?? "").Trim();
        var commento = t.IndexOf('#');
        if (commento >= 0)
            t = t[..commento].Trim();
        var pezzi = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // A line with fewer than two fields has no name, and it yields an empty address and an
        // empty list.
        if (pezzi.Length < 2)
            return ("", new List<string>());
        // Names are lowercased, and localhost-style names are dropped, so standard loopback lines
        // never look suspicious.
        var nomi = pezzi.Skip(1).Select(x => x.ToLowerInvariant())
            .Where(n => n != "localhost" && n != "localhost.localdomain" && !n.StartsWith("ip6-", StringComparison.Ordinal))
            .ToList();
        return (pezzi[0], nomi);
    }

    /// <summary>Indirizzo che non porta da nessuna parte: loopback o tutte le interfacce ("0.0.0.0" o "::").</summary>
    public static bool IndirizzoDiBlocco(string? indirizzo)
    {
        // The all-zero and loopback literals are checked by text first. Any other address is
        // parsed, and it counts as blocking if it is loopback, such as any 127.x address.
        var a = (indirizzo ?? "").Trim();
        if (a == "0.0.0.0" || a == "::" || a == "::1" || a == "0:0:0:0:0:0:0:0" || a == "0:0:0:0:0:0:0:1")
            return true;
        return IPAddress.TryParse(a, out var ip) && IPAddress.IsLoopback(ip);
    }

    /// <summary>Una riga da guardare: nomina un nome noto.</summary>
    public static bool RigaHostsSospetta(string? riga)
        => PezziHosts(riga).nomi.Any(n =>
            NomiCheNonSiToccano.Any(noto => NomeCombacia(n, noto)) ||
            NomiCheServonoAWindows.Any(noto => NomeCombacia(n, noto)));

    /// <summary>Una voce da togliere: di un nome noto, e o dirotta verso un altro indirizzo, o blocca un nome che serve a Windows (aggiornamenti e antivirus).</summary>
    public static bool RigaHostsDaTogliere(string? riga)
    {
        if (!RigaHostsSospetta(riga))
            return false;
        var (indirizzo, nomi) = PezziHosts(riga);
        if (!IndirizzoDiBlocco(indirizzo))
            return true;
        return nomi.Any(n => NomiCheServonoAWindows.Any(noto => NomeCombacia(n, noto)));
    }

    /// <summary>`netsh winsock show catalog`: i provider con un file fuori dalle cartelle di Windows, come "nome | percorso". `null` se non si può leggere, vuota se il catalogo è pulito.</summary>
    public static List<string>? WinsockTerziDa(EsitoComando? r)
    {
        // Reads the catalog line by line. Each "label: value" line that looks like a .dll or .exe
        // path outside the Windows system folders is collected once.
        if (r == null || !r.Avviato || r.Codice != 0)
            return null;
        var trovati = new List<string>();
        var provider = "";
        var percorso = "";
        foreach (var riga in (r.Uscita ?? "").Split('\n'))
        {
            var pulita = riga.Trim();
            // A line of dashes ends an entry, so a provider name from one entry cannot leak into
            // the next.
            if (pulita.StartsWith("---", StringComparison.Ordinal))
            {
                // fine di un blocco di voci
                provider = ""; percorso = "";
                continue;
            }
            var due = pulita.IndexOf(':');
            if (due <= 0)
                continue;
            var valore = pulita.Substring(due + 1).Trim();
            // A value that is a bare GUID promotes the previous value to the provider name. The
            // file path that follows in the same entry is then labelled with it.
            if (Regex.IsMatch(valore, @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$"))
            {
                // il valore prima del GUID è il nome del provider
                provider = percorso;
                continue;
            }
            // Every value line that is not a GUID becomes the latest value, whether or not it is a
            // file path.
            percorso = valore;
            if (!EUnFileDiProvider(valore))
                continue;
            // i file di Windows non contano
            if (!(valore.Contains(@"\Windows\System32\", StringComparison.OrdinalIgnoreCase)
                  || valore.Contains("%SYSTEMROOT%", StringComparison.OrdinalIgnoreCase)
                  || valore.Contains(@"\Windows\SysWOW64\", StringComparison.OrdinalIgnoreCase)))
            {
                // Without a known provider name, the file name stands in. The " | " separator is
                // what Valuta splits on to show names only.
                var voce = (string.IsNullOrEmpty(provider) ? Path.GetFileName(valore) : provider) + " | " + valore;
                if (!trovati.Contains(voce))
                    trovati.Add(voce);
            }
            // The provider name is cleared after a path, so it labels only that one file.
            provider = "";
        }
        return trovati;
    }

    /// <summary>Un percorso di file .dll o .exe.</summary>
    private static bool EUnFileDiProvider(string valore)
        => valore.IndexOf('\\') >= 0 && (valore.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            || valore.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// I DNS scritti a mano per scheda, da `netsh interface ip show dns`; le righe configurate dal DHCP sono escluse.
    /// `null` se il comando non è riuscito.
    /// </summary>
    public static Dictionary<string, List<string>>? DnsManualiDa(EsitoComando? r)
    {
        // Builds adapter name → list of manual IPv4 DNS servers. Lines under a header that
        // contains DHCP do not count, and neither do the lines that continue it.
        if (r == null || !r.Avviato || r.Codice != 0)
            return null;
        var risultato = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var scheda = "";
        var prossimeRighe = false;
        foreach (var riga in (r.Uscita ?? "").Split('\n'))
        {
            var pulita = riga.Trim();
            if (pulita.Length == 0)
                continue;
            // "Configurazione per l'interfaccia "Nome Scheda""
            var m = Regex.Match(pulita, @"^[^:""]*""([^""]+)""\s*$");
            if (m.Success)
            {
                scheda = m.Groups[1].Value;
                prossimeRighe = false;
                continue;
            }
            var due = pulita.IndexOf(':');
            if (due > 0)
            {
                var chiave = pulita.Substring(0, due);
                var valore = pulita.Substring(due + 1);
                var dhcp = chiave.IndexOf("DHCP", StringComparison.OrdinalIgnoreCase) >= 0;
                // A labelled line opens a manual DNS block only if its label mentions DNS and not
                // DHCP. Any other labelled line closes the block.
                prossimeRighe = chiave.IndexOf("DNS", StringComparison.OrdinalIgnoreCase) >= 0 && !dhcp;
                if (prossimeRighe && scheda.Length > 0)
                    foreach (Match ip in Regex.Matches(valore, @"\d+\.\d+\.\d+\.\d+"))
                        Aggiungi(risultato, scheda, ip.Value);
                continue;
            }
            // Lines that are just an IPv4 address continue the open block. This is how the second
            // and later servers are collected.
            if (prossimeRighe && scheda.Length > 0 && Regex.IsMatch(pulita, @"^\d+\.\d+\.\d+\.\d+$"))
                Aggiungi(risultato, scheda, pulita);
        }
        return risultato;
    }

    private static void Aggiungi(Dictionary<string, List<string>> d, string scheda, string ip)
    {
        // The list is created on first use, and repeated addresses are added only once.
        if (!d.TryGetValue(scheda, out var lista))
        {
            lista = new List<string>();
            d[scheda] = lista;
        }
        if (!lista.Contains(ip))
            lista.Add(ip);
    }

    /// <summary>La decisione, come funzione pura: stesso risultato su stesso stato.</summary>
    public static DiagnosiRete Valuta(FattiRete f)
    {
        // Depends only on f, so the same facts always give the same signals, gravity, recommended
        // cure and explanation.
        var d = new DiagnosiRete { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T(@"Lo stato della rete non si è potuto leggere.", @"The network state couldn't be read.");
            return d;
        }

        var s = d.Segnali;

        foreach (var nome in ServiziGuardati)
        {
            // A service that is missing, or whose read failed, is never reported.
            if (!f.Servizi.TryGetValue(nome, out var info) || !info.Esiste)
                continue;
            // il Wi-Fi senza scheda Wi-Fi non è un problema
            if (nome == "WlanSvc" && !f.WifiPresente)
                continue;
            // A disabled service is reported and then skipped for the "stopped" check, since a
            // disabled service is always also stopped.
            if (info.Avvio == TipoAvvio.Disabilitato)
            {
                s.Add(new SegnaleGuaio
                {
                    Codice = "servizio-disattivato:" + nome,
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T(@"{0} è disattivato", @"{0} is disabled", NomeUmano(nome)),
                    Dettaglio = CosaFa(nome) + " " + Loc.T(@"Se è disattivato, non può partire nemmeno quando serve: prima va riattivato, poi si ripara.",
                        @"While it's disabled, it can't start even when needed: first it must be re-enabled, then repaired."),
                    RisoltoDa = "riattiva",
                    Scelta = nome == "WlanSvc" && f.InternetRaggiunto == true
                        && f.Connesse.Any(x => !x.Wifi)
                        ? Loc.T(@"la rete funziona dal cavo", @"the network works through the cable") : "",
                });
                // Only the first disabled service, in ServiziGuardati order, is kept as the one to
                // re-enable. Ripara names it when it refuses to run.
                if (!d.ServeRiattivare)
                {
                    d.ServeRiattivare = true;
                    d.ServizioDaRiattivare = nome;
                }
                continue;
            }
            // NlaSvc stopped is not reported. The other watched services are, and Ripara restarts
            // only Dhcp and WlanSvc.
            if (info.Stato == StatoServizio.Fermo && nome != "NlaSvc")
            {
                s.Add(new SegnaleGuaio
                {
                    Codice = "servizio-fermo:" + nome,
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T(@"{0} è fermo", @"{0} is stopped", NomeUmano(nome)),
                    Dettaglio = CosaFa(nome) + " " + Loc.T(@"La riparazione lo fa ripartire.", @"The repair starts it again."),
                    RisoltoDa = "ripara",
                });
            }
        }

        if (f.ProxyAttivo == true)
        {
            // Un proxy acceso è solo un avviso di configurazione: se blocca, lo dice "proxy-forzato".
            var internetPassa = f.InternetRaggiunto != false && f.DnsRisolve != false;
            s.Add(new SegnaleGuaio
            {
                Codice = "proxy-attivo",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = f.ProxyDaCriterio == true
                    ? Loc.T(@"È impostato un proxy dell'amministratore ({0})",
                        @"An administrator's proxy is set ({0})",
                        f.ProxyIndirizzo.Length > 0 ? f.ProxyIndirizzo : "?")
                    : f.ProxyLocale
                        ? Loc.T(@"Un programma di questo computer fa da proxy ({0})",
                            @"A program on this computer acts as a proxy ({0})",
                            f.ProxyIndirizzo.Length > 0 ? f.ProxyIndirizzo : "?")
                        : Loc.T(@"È impostato un proxy ({0})",
                            @"A proxy is set ({0})",
                            f.ProxyIndirizzo.Length > 0 ? f.ProxyIndirizzo : "?"),
                Dettaglio = f.ProxyDaCriterio == true
                    ? Loc.T(@"Viene da un criterio di gruppo: lo ha messo chi gestisce la rete (ufficio, scuola). È legittimo e non si tocca da qui.",
                        @"It comes from a group policy: whoever manages the network set it (office, school). It's legitimate and isn't touched from here.")
                    : f.ProxyLocale && f.ProxyLocaleVivo != false
                        ? Loc.T(@"L'indirizzo è questo stesso computer: non è un proxy di rete, è un programma installato qui che guarda il traffico (antivirus con controllo del web, VPN, filtro per i minori). Su quella porta risponde qualcuno, quindi il programma c'è e sta lavorando: si spegne dal programma, non da qui.",
                            @"The address is this very computer: it isn't a network proxy, it's a program installed here that inspects traffic (antivirus with web protection, VPN, parental filter). Something answers on that port, so the program is there and working: turn it off from the program, not from here.")
                        : internetPassa
                            ? Loc.T(@"Tutto il traffico passa da lì e internet funziona: è una configurazione, non un problema. In ufficio è normale; a casa, se nessuno l'ha impostato apposta, conviene scoprire chi l'ha messo.",
                                @"All traffic goes through it and the internet works: it's a configuration, not a problem. In an office it's normal; at home, if nobody set it on purpose, find out who did.")
                            : Loc.T(@"Tutto il traffico passa da lì: se quel proxy non risponde, internet sembra rotto anche con la rete funzionante.",
                                @"All traffic goes through it: if that proxy doesn't answer, the internet looks broken even with the network fine."),
            });
        }

        // An automatic proxy configuration is always informational, and it never leads to a cure.
        if (f.ProxyAutomatico.Length > 0)
        {
            // uffici e scuole spesso indicano al computer un file che spiega quale proxy usare: non è un proxy acceso
            // e non c'è nulla da riparare
            s.Add(new SegnaleGuaio
            {
                Codice = "proxy-automatico",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T(@"La rete usa una configurazione automatica del proxy",
                    @"The network uses an automatic proxy configuration"),
                Dettaglio = Loc.T(
                    @"Windows chiede a un indirizzo ({0}) quale proxy usare, di volta in volta. È la forma tipica delle reti di ufficio e scuola: non è un problema e non si tocca da qui.",
                    @"Windows asks a server ({0}) which proxy to use for each connection. It's the typical form of office and school networks: it isn't a problem and isn't touched from here.",
                    f.ProxyAutomatico),
            });
        }

        // The adapter checks form one ladder: no adapters, then none connected (disabled, cable,
        // or generic), then connected adapters are checked for address and router. Only one branch
        // runs.
        if (f.Schede.Count == 0)
        {
            s.Add(new SegnaleGuaio
            {
                Codice = "nessuna-scheda",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T(@"Nessuna scheda di rete letta", @"No network adapter read"),
                Dettaglio = Loc.T(@"Windows non mostra schede di rete: o non ci sono, o il driver non è caricato. Controlla in Gestione dispositivi.",
                    @"Windows shows no network adapters: either there are none, or the driver isn't loaded. Check it in Device Manager."),
                RisoltoDa = "nessuna",
            });
        }
        else if (!f.Connesse.Any())
        {
            var spenta = f.Schede.FirstOrDefault(x => x.Abilitata == false);
            var altreAttive = f.Schede.Any(x => x.Fisica && x.Abilitata != false);
            // Adapter disabled is chosen only when no enabled physical adapter remains. An enabled
            // adapter points to the link instead.
            if (spenta != null && !altreAttive)
            {
                s.Add(new SegnaleGuaio
                {
                    Codice = "scheda-disattivata",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T(@"La scheda {0} è disattivata", @"The adapter {0} is disabled", spenta.Nome),
                    Dettaglio = Loc.T(@"È spenta in Windows, non dal cavo o dal Wi-Fi. La riparazione la riaccende; da “Cosa è cambiato” si può rispegnere.",
                        @"It's turned off in Windows, not by the cable or the Wi-Fi. The repair turns it back on; it can be turned off again from “What changed”."),
                    RisoltoDa = "ripara",
                });
            }
            else
            {
                // CavoStaccato returns null whenever any enabled Wi-Fi adapter exists, so those
                // machines get the generic no-connection signal instead.
                var cavo = CavoStaccato(f);
                if (cavo != null)
                {
                    s.Add(new SegnaleGuaio
                    {
                        Codice = "cavo-staccato",
                        Gravita = GravitaGuaio.InDifficolta,
                        Titolo = Loc.T(@"Il cavo di rete non è collegato", @"The network cable isn't connected"),
                        Dettaglio = Loc.T(
                            @"La scheda {0} è accesa ma non sente il collegamento: il cavo è staccato o rovinato, oppure dall'altra parte (router, presa a muro) è spento. Si sistema ricollegando il cavo: dal computer non c'è niente da riparare.",
                            @"The adapter {0} is on but doesn't sense a link: the cable is unplugged or damaged, or the other end (router, wall socket) is off. It's fixed by plugging the cable back in: there is nothing to repair on the computer.",
                            cavo.Nome),
                        RisoltoDa = "nessuna",
                        FuoriDalComputer = Loc.T(@"il cavo di rete non è collegato", @"the network cable isn't connected"),
                    });
                }
                else
                {
                    s.Add(new SegnaleGuaio
                    {
                        Codice = "nessuna-connessione",
                        Gravita = GravitaGuaio.InDifficolta,
                        Titolo = Loc.T(@"Nessuna scheda è collegata", @"No adapter is connected"),
                        Dettaglio = f.WifiPresente
                            ? Loc.T(@"Il Wi-Fi non è connesso a nessuna rete e nessun cavo è collegato. Se il Wi-Fi era collegato fino a poco fa, la riparazione spegne e riaccende la scheda e lo fa riconnettere.",
                                @"The Wi-Fi isn't connected to any network and no cable is plugged in. If the Wi-Fi was connected until recently, the repair turns the adapter off and on and lets it reconnect.")
                            : Loc.T(@"Nessun cavo collegato risulta attivo. Controlla il cavo e la spia sulla presa; la riparazione spegne e riaccende la scheda.",
                                @"No plugged cable shows as active. Check the cable and the light on the socket; the repair turns the adapter off and on."),
                        RisoltoDa = "ripara",
                    });
                }
            }
        }
        else
        {
            var automatica = f.Connesse.FirstOrDefault(x => x.IndirizzoAutomatico);
            // The first connected adapter with a real address is the one that later router and
            // gateway checks describe.
            var scritta = f.Connesse.FirstOrDefault(x => !x.IndirizzoAutomatico && x.Ip.Length > 0);
            // indirizzo fisso, router che non risponde e internet che non passa: di solito il computer è in un'altra rete
            bool nonLoRaggiungi = scritta != null && !scritta.Dhcp && scritta.Gateway.Length > 0
                                  && f.RouterRisponde == false && f.InternetRaggiunto == false;

            // A fallback address is reported only when no connected adapter has a real address.
            if (scritta == null && automatica != null)
            {
                s.Add(new SegnaleGuaio
                {
                    Codice = "indirizzo-automatico",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T(@"Il router non ha dato un indirizzo a {0}", @"The router gave no address to {0}", automatica.Nome),
                    Dettaglio = Loc.T(@"La scheda è collegata ma ha un indirizzo di ripiego (169.254…): il router non ha risposto alla richiesta. La riparazione richiede l'indirizzo; se non arriva, controlla il router (o il cavo che lo collega).",
                        @"The adapter is connected but has a fallback address (169.254…): the router didn't answer the request. The repair asks for the address again; if it doesn't come, check the router (or the cable to it)."),
                    RisoltoDa = "ripara",
                });
            }
            else if (scritta != null && scritta.Gateway.Length == 0 && f.InternetRaggiunto != true)
            {
                s.Add(new SegnaleGuaio
                {
                    Codice = "senza-router",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T(@"{0} non ha un router", @"{0} has no router", scritta.Nome),
                    Dettaglio = scritta.Dhcp
                        ? Loc.T(@"La scheda ha un indirizzo ma nessun gateway: il traffico non sa dove uscire. La riparazione richiede la configurazione al router.",
                            @"The adapter has an address but no gateway: traffic doesn't know where to go out. The repair asks the router for the configuration again.")
                        : Loc.T(@"L'indirizzo della scheda è scritto a mano ({0}) e manca il gateway, cioè la strada verso il router: il traffico non sa dove uscire. “Indirizzo automatico” fa dare l'indirizzo dal router; se il router non lo dà, rimette quello di prima.",
                            @"The adapter's address is set by hand ({0}) and the gateway, the way to the router, is missing: traffic doesn't know where to go out. “Automatic address” gets the address from the router; if the router doesn't give one, it puts the previous one back.", scritta.Ip),
                    RisoltoDa = scritta.Dhcp ? "ripara" : "rete.indirizzo-automatico",
                });
            }
            else if (f.RouterRisponde == false)
            {
                s.Add(new SegnaleGuaio
                {
                    Codice = "router-non-risponde",
                    // se internet passa lo stesso, il router è solo configurato per non rispondere al ping
                    Gravita = f.InternetRaggiunto == true
                        ? GravitaGuaio.Nessuna
                        : f.InternetRaggiunto == false ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                    Titolo = Loc.T(@"Il router ({0}) non risponde", @"The router ({0}) doesn't answer", scritta?.Gateway ?? ""),
                    Dettaglio = nonLoRaggiungi
                        ? Loc.T(@"L'indirizzo della scheda è scritto a mano ({0}) e il router che indica ({1}) non risponde: di solito il computer è in una rete diversa da quella per cui è stato impostato. “Indirizzo automatico” fa dare l'indirizzo dal router di questa rete; se non arriva, rimette quello di prima.",
                            @"The adapter's address is set by hand ({0}) and the router it points to ({1}) doesn't answer: usually the computer is on a different network from the one it was set up for. “Automatic address” gets the address from this network's router; if none comes, it puts the previous one back.", scritta!.Ip, scritta.Gateway)
                        : Loc.T(@"La scheda è OK ma il router non risponde al ping: potrebbe essere spento, in fase di riavvio, oppure configurato per non rispondere al ping. Se internet funziona lo stesso, è quest'ultimo caso.",
                            @"The adapter is OK but the router doesn't answer the ping: it may be off, restarting, or set not to answer pings. If the internet works anyway, it's the last case."),
                    RisoltoDa = nonLoRaggiungi ? "rete.indirizzo-automatico" : "ripara",
                });
            }

            // nemmeno un indirizzo pubblico risponde: internet si ferma dopo il router
            if (!s.Any(x => x.Gravita == GravitaGuaio.InDifficolta && CodiciSottoIlDns.Contains(x.Codice)))
            {
                // It needs the public address to fail, the router to be not known to fail, and
                // names or internet to fail.
                if (f.IpPubblicoRisponde == false && f.RouterRisponde != false
                    && (f.DnsRisolve == false || f.InternetRaggiunto == false))
                {
                    s.Add(new SegnaleGuaio
                    {
                        Codice = "internet-oltre-il-router",
                        Gravita = GravitaGuaio.InDifficolta,
                        Titolo = Loc.T(@"Internet si ferma dopo il router", @"The internet stops after the router"),
                        Dettaglio = f.RouterRisponde == true
                            ? Loc.T(@"Il router ({0}) risponde, ma oltre il router non passa niente: nemmeno un indirizzo noto di internet risponde. Di solito è la linea del gestore ferma, o il router che ha perso il collegamento (si vede dalle sue spie). Spegnere il router per 30 secondi e riaccenderlo risolve spesso; se non torna, è un guasto della linea. Nel computer non c'è niente da riparare.",
                                @"The router ({0}) answers, but nothing gets past it: not even a known internet address answers. Usually the provider's line is down, or the router lost its connection (its lights show it). Turning the router off for 30 seconds and back on often fixes it; if it doesn't come back, the line is faulty. There is nothing to repair on the computer.", scritta?.Gateway ?? "")
                            : Loc.T(@"Oltre la rete di casa non passa niente: nemmeno un indirizzo noto di internet risponde. Di solito è la linea del gestore ferma, o il router che ha perso il collegamento (si vede dalle sue spie). Spegnere il router per 30 secondi e riaccenderlo risolve spesso. Nel computer non c'è niente da riparare.",
                                @"Nothing gets past the home network: not even a known internet address answers. Usually the provider's line is down, or the router lost its connection (its lights show it). Turning the router off for 30 seconds and back on often fixes it. There is nothing to repair on the computer."),
                        RisoltoDa = "nessuna",
                        FuoriDalComputer = Loc.T(@"internet si ferma dopo il router, sulla linea del gestore",
                            @"the internet stops after the router, on the provider's line"),
                    });
                }
            }

            // The DNS and internet signals are added here without conditions. The pruning near the
            // end removes them when a lower layer or a more specific cause explains them.
            if (f.DnsRisolve == false)
            {
                s.Add(new SegnaleGuaio
                {
                    Codice = "dns-non-risponde",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T(@"I nomi dei siti non si risolvono (DNS)", @"Site names don't resolve (DNS)"),
                    Dettaglio = Loc.T(@"La rete c'è ma il servizio che traduce i nomi in indirizzi non risponde: le pagine dicono “sito non trovato”. La riparazione svuota la memoria dei nomi e richiede i DNS al router.",
                        @"The network is there but the service that turns names into addresses doesn't answer: pages say “site not found”. The repair flushes the name cache and asks the router for the DNS again."),
                    RisoltoDa = "ripara",
                });
            }
            else if (f.InternetRaggiunto == false)
            {
                // Internet unreachable is reported only when the router is not known to be down. A
                // known public-address answer marks the cause as outside the computer.
                if (f.RouterRisponde != false)
                    s.Add(new SegnaleGuaio
                    {
                        Codice = "internet-non-raggiunto",
                        Gravita = GravitaGuaio.InDifficolta,
                        Titolo = Loc.T(@"Internet non risponde", @"The internet doesn't answer"),
                        Dettaglio = f.IpPubblicoRisponde == true
                            ? Loc.T(@"Rete, nomi e indirizzi di internet rispondono, ma le pagine no: su un Wi-Fi pubblico (albergo, treno, bar) è la pagina d'accesso da accettare nel browser; altrove è un filtro della rete. Nel computer non c'è niente da riparare.",
                                @"Network, names and internet addresses answer, but web pages don't: on a public Wi-Fi (hotel, train, café) it's the sign-in page to accept in the browser; elsewhere it's a network filter. There is nothing to repair on the computer.")
                            : Loc.T(@"Rete e nomi nella norma, ma la pagina di prova di Microsoft non risponde come dovrebbe. Su un Wi-Fi pubblico può essere la pagina di accesso da accettare; a casa è la linea del provider o il router da riavviare.",
                                @"Network and names normal, but Microsoft's test page doesn't answer as it should. On a public Wi-Fi it may be the sign-in page to accept; at home it's the provider's line, or the router needs a restart."),
                        RisoltoDa = f.IpPubblicoRisponde == true ? "nessuna" : "ripara",
                        FuoriDalComputer = f.IpPubblicoRisponde == true
                            ? Loc.T(@"la rete lascia passare gli indirizzi ma non le pagine (accesso del Wi-Fi pubblico o filtro)",
                                @"the network lets addresses through but not pages (public Wi-Fi sign-in or a filter)")
                            : "",
                    });
            }
        }

        var internetFermo = f.InternetRaggiunto == false || f.DnsRisolve == false;
        // A null hosts read is treated as an empty file, so an unreadable hosts file never raises
        // a signal.
        var addetti = (f.HostsRighe ?? new List<string>()).ToList();
        var daTogliere = addetti.Where(RigaHostsDaTogliere).ToList();
        // A line counts as suspicious-only if it names a known name and would not be removed.
        // These lines appear only when there is nothing to remove.
        var sospette = addetti.Where(r => RigaHostsSospetta(r) && !RigaHostsDaTogliere(r)).ToList();
        if (daTogliere.Count == 0 && sospette.Count > 0)
        {
            s.Add(new SegnaleGuaio
            {
                Codice = "hosts-blocchi",
                Gravita = GravitaGuaio.DaGuardare,
                RisoltoDa = "nessuna",
                Scelta = Loc.T(@"i blocchi nel file hosts di solito li mette chi usa il computer",
                    @"hosts file blocks are usually set by whoever uses the computer"),
                Titolo = sospette.Count == 1
                    ? Loc.T(@"Il file hosts blocca un nome noto", @"The hosts file blocks a known name")
                    : Loc.T(@"Il file hosts blocca {0} nomi noti", @"The hosts file blocks {0} known names", sospette.Count),
                Dettaglio = Loc.T(
                    @"Il file hosts di Windows impedisce di raggiungere questi nomi ({0}). Di solito è una scelta: la fa chi usa un programma per la privacy o contro la pubblicità. Se non è una scelta voluta, o un sito di quei nomi non si apre, le voci si tolgono dal file hosts (Blocco note da amministratore): BraleTra non le tocca da solo.",
                    @"The Windows hosts file stops these names from being reached ({0}). It's usually a choice: made by whoever uses a privacy or ad-blocking program. If it wasn't chosen on purpose, or a site with those names doesn't open, the entries are removed from the hosts file (Notepad as administrator): BraleTra doesn't touch them on its own.",
                    ElencoDiFrasi.Unisci(sospette.Take(3))),
            });
        }
        // Redirected entries always lead to the hosts-cleaning cure. Valuta picks that cure first
        // when it is present.
        if (daTogliere.Count > 0)
        {
            s.Add(new SegnaleGuaio
            {
                Codice = "hosts-dirottato",
                Gravita = GravitaGuaio.InDifficolta,
                RisoltoDa = "rete.hosts-pulisci",
                Titolo = daTogliere.Count == 1
                    ? Loc.T(@"Il file hosts dirotta un nome noto", @"The hosts file redirects a known name")
                    : Loc.T(@"Il file hosts dirotta {0} nomi noti", @"The hosts file redirects {0} known names", daTogliere.Count),
                Dettaglio = Loc.T(
                    @"Il file hosts di Windows fissa in anticipo dove portano certi nomi, prima del DNS: qui ci sono voci su nomi che non dovrebbero starci ({0}). Di solito è il residuo di un programma o di un malware: i siti “non si aprono” o aprono un'altra cosa. La riparazione salva una copia del file e poi toglie quelle voci.",
                    @"The Windows hosts file sets in advance where certain names lead, before DNS: here there are entries on names that shouldn't be there ({0}). It's usually the leftover of a program or malware: sites “don't open” or open something else. The fix saves a copy of the file and then removes those entries.",
                    ElencoDiFrasi.Unisci(daTogliere.Take(3))),
            });
        }

        var proxyAcceso = f.ProxyAttivo == true;
        // A WinHTTP proxy is only ever informational here. An empty string (disabled) and null
        // (unknown) both skip it.
        if (!string.IsNullOrEmpty(f.ProxyWinHttp))
        {
            // Il proxy di sistema lo usano Windows Update e alcuni servizi, non il browser: è solo un avviso.
            s.Add(new SegnaleGuaio
            {
                Codice = "proxy-di-sistema",
                Gravita = GravitaGuaio.Nessuna,
                RisoltoDa = "nessuna",
                Titolo = Loc.T(@"È impostato il proxy di sistema (WinHTTP: {0})",
                    @"The system proxy is set (WinHTTP: {0})", f.ProxyWinHttp),
                Dettaglio = Loc.T(@"Lo usano Windows Update e alcuni servizi di sistema, non il browser né la prova di internet di questa scheda. In ufficio di solito è voluto. Se Windows Update non scarica e il computer non è di un ufficio, il “Ripristino profondo” della scheda Windows Update lo riporta al valore predefinito, dopo averlo annotato.",
                    @"Windows Update and some system services use it, not the browser nor this card's internet check. In an office it's usually intended. If Windows Update doesn't download and the computer isn't an office one, the “Deep reset” on the Windows Update card puts it back to default, saving the value first."),
            });
        }
        // The direct probe being null still counts. Only a direct probe that also failed clears
        // the proxy of blame.
        if (proxyAcceso && internetFermo && f.InternetDiretto != false)
        {
            // Proxy acceso, internet fermo e, senza proxy, internet non risulta fermo: il proxy blocca.
            var indirizzoProxy = f.ProxyIndirizzo;
            s.Add(new SegnaleGuaio
            {
                Codice = "proxy-forzato",
                Gravita = GravitaGuaio.InDifficolta,
                RisoltoDa = "rete.proxy-togli",
                Titolo = Loc.T(@"Il proxy {0} blocca la connessione", @"The proxy {0} blocks the connection", indirizzoProxy.Length > 0 ? indirizzoProxy : "?"),
                Dettaglio = f.ProxyLocale && f.ProxyLocaleVivo == true
                    ? Loc.T(@"Il proxy è un programma di questo computer ({0}) e su quella porta risponde: il programma c'è. Internet non passa: o quel programma sta bloccando, o è mal configurato. Si sistema dal programma (antivirus, VPN, filtro): spegnere il proxy da qui disattiverebbe la protezione di quel programma senza che lui lo sappia.",
                        @"The proxy is a program on this computer ({0}) and something answers on that port: the program is there. The internet doesn't get through: either that program is blocking, or it is misconfigured. Fix it from the program (antivirus, VPN, filter): turning the proxy off from here would disable that program's protection without it knowing.", indirizzoProxy)
                    : f.ProxyLocale && f.ProxyLocaleVivo == false
                        ? Loc.T(@"Il proxy punta a un programma di questo computer ({0}), ma su quella porta non risponde nessuno: quel programma non c'è più (disinstallato) e ha lasciato il proxy acceso. Di solito basta spegnerlo per far tornare internet.",
                            @"The proxy points to a program on this computer ({0}), but nothing answers on that port: that program is gone (uninstalled) and left the proxy on. Turning it off usually brings the internet back.", indirizzoProxy)
                    : f.ProxyDaCriterio == null
                        ? Loc.T(@"Nelle Impostazioni Internet c'è un proxy acceso e internet non risponde, ma non si è potuto leggere se lo ha messo l'amministratore (criterio di gruppo): per sicurezza non si spegne da qui. Se il computer non è di un ufficio o di una scuola, si spegne da Impostazioni → Rete e Internet → Proxy.",
                            @"In the Internet Settings a proxy is on and the internet doesn't answer, but it couldn't be read whether the administrator set it (group policy): to be safe it isn't turned off from here. If the computer doesn't belong to an office or a school, turn it off from Settings → Network & Internet → Proxy.")
                    : f.ProxyDaCriterio == true
                        ? Loc.T(@"Il proxy viene da un criterio dell'amministratore e internet non risponde: probabilmente il proxy dell'ufficio non è raggiungibile da qui (fuori sede, VPN spenta). Non si tocca da qui: rivolgiti a chi gestisce la rete.",
                            @"The proxy comes from an administrator's policy and the internet doesn't answer: probably the office proxy isn't reachable from here (off site, VPN off). It isn't touched from here: ask whoever manages the network.")
                        : Loc.T(@"Nelle Impostazioni Internet c'è un proxy acceso, e internet non risponde: tutto il traffico va da lì e lì si ferma. A casa un proxy di solito è il residuo di un programma o di un malware. La riparazione lo spegne; il valore resta nella copia di sicurezza e si può ripristinare da “Cosa è cambiato”.",
                            @"In the Internet Settings a proxy is on, and the internet doesn't answer: all traffic goes there and stops there. At home a proxy is usually the leftover of a program or malware. The fix turns it off; the value stays in the backup copy and can be restored from “What changed”."),
            });
        }
        // DNS scritto a mano sulla scheda, e i nomi non si risolvono: quel DNS non risponde
        if (f.DnsRisolve == false && f.DnsManuali != null && f.DnsManuali.Count > 0
            && f.DnsManualeRisponde != true && f.DnsDelRouterRisponde != false)
        {
            var schedaConDns = f.Connesse.FirstOrDefault(x => f.DnsManuali!.ContainsKey(x.Nome));
            if (schedaConDns != null)
            {
                var scritti = f.DnsManuali[schedaConDns.Nome];
                s.Add(new SegnaleGuaio
                {
                    Codice = "dns-manuale-morto",
                    Gravita = GravitaGuaio.InDifficolta,
                    RisoltoDa = schedaConDns.Dhcp || f.DnsDelRouterRisponde == true
                        ? "rete.dns-automatico" : "nessuna",
                    Titolo = Loc.T(@"Su {0} il DNS è impostato manualmente ({1}) e non risponde",
                        @"On {0} the DNS is set manually ({1}) and doesn't answer",
                        schedaConDns.Nome, string.Join(", ", scritti)),
                    Dettaglio = !schedaConDns.Dhcp && f.DnsDelRouterRisponde == true
                        ? Loc.T(@"L'indirizzo del DNS (il servizio che traduce i nomi dei siti) è stato impostato a mano, e oggi quell'indirizzo non risponde: le pagine dicono “sito non trovato” anche con la rete funzionante. Il router invece risponde ai nomi: la riparazione mette come DNS il router ({0}); il vecchio resta in “Cosa è cambiato”.",
                            @"The DNS address (the service that turns site names into addresses) was set manually, and today that address doesn't answer: pages say “site not found” even with the network working. The router does answer for names: the fix sets the router ({0}) as DNS; the old one stays in “What changed”.", schedaConDns.Gateway)
                        : schedaConDns.Dhcp
                            ? Loc.T(@"L'indirizzo del DNS (il servizio che traduce i nomi dei siti) è stato impostato a mano, e oggi quell'indirizzo non risponde: le pagine dicono “sito non trovato” anche con la rete funzionante. La riparazione ripristina il DNS automatico (dal router); il vecchio resta in “Cosa è cambiato”.",
                                @"The DNS address (the service that turns site names into addresses) was set manually, and today that address doesn't answer: pages say “site not found” even with the network working. The fix restores the automatic DNS (from the router); the old one stays in “What changed”.")
                            : Loc.T(@"L'indirizzo del DNS (il servizio che traduce i nomi dei siti) è stato impostato a mano insieme all'indirizzo fisso, e oggi non risponde. Il DNS giusto va scritto nelle impostazioni della scheda (Impostazioni → Rete e Internet → Ethernet o Wi-Fi → Assegnazione server DNS): con l'indirizzo fisso non c'è un DNS automatico da rimettere.",
                                @"The DNS address (the service that turns site names into addresses) was set manually together with the fixed address, and today it doesn't answer. The right DNS has to be entered in the adapter settings (Settings → Network & Internet → Ethernet or Wi-Fi → DNS server assignment): with a fixed address there is no automatic DNS to put back."),
                });
            }
        }

        // filtri di terze parti nel catalogo Winsock
        if (f.WinsockTerzi != null && f.WinsockTerzi.Count > 0)
        {
            // Shows up to three provider names, dropping the path after '|'.
            var quali = ElencoDiFrasi.Unisci(f.WinsockTerzi.Take(3).Select(x => x.Split('|')[0].Trim()));
            s.Add(new SegnaleGuaio
            {
                Codice = "winsock-terzi",
                Gravita = internetFermo ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
                RisoltoDa = "ripara",
                Titolo = Loc.T(@"Nel catalogo Winsock c'è un filtro di terze parti: {0}",
                    @"There is a third-party filter in the Winsock catalog: {0}", quali),
                Dettaglio = internetFermo
                    ? Loc.T(@"Un programma (VPN, antivirus, filtro) si è messo in mezzo al traffico di rete di Windows, e internet non risponde: è il primo sospettato. Se quel programma non c'è più o non serve, il ripristino profondo della rete lo toglie (winsock reset); le impostazioni vengono salvate prima.",
                        @"A program (VPN, antivirus, filter) put itself in the middle of Windows network traffic, and the internet doesn't answer: it's the first suspect. If that program is gone or not needed, the deep network reset removes it (winsock reset); the settings are saved first.")
                    : Loc.T(@"Un programma (VPN, antivirus, filtro) sta in mezzo al traffico di rete di Windows. Oggi non fa danni; se un giorno internet smette, è il primo posto dove guardare.",
                        @"A program (VPN, antivirus, filter) sits in the middle of Windows network traffic. Today it does no harm; if one day the internet stops, it's the first place to look."),
            });
        }

        // un problema più in basso del DNS spiega già DNS e internet fermi
        var piuInBasso = s.Any(x => x.Gravita == GravitaGuaio.InDifficolta && CodiciSottoIlDns.Contains(x.Codice));
        s.RemoveAll(x => x.Codice == "dns-manuale-morto" && piuInBasso);
        s.RemoveAll(x => x.Codice == "dns-non-risponde" && (piuInBasso || s.Any(y => y.Codice == "dns-manuale-morto")));
        // Internet unreachable is also hidden when a blocking proxy or a dead manual DNS already
        // explains it.
        s.RemoveAll(x => x.Codice == "internet-non-raggiunto"
                         && (piuInBasso || s.Any(y => y.Codice == "proxy-forzato" || y.Codice == "dns-manuale-morto")));
        // con un proxy che blocca, l'avviso di configurazione "proxy-attivo" non serve
        s.RemoveAll(x => x.Codice == "proxy-attivo" && s.Any(y => y.Codice == "proxy-forzato"));

        // The gravity is computed after pruning, so removed signals no longer count.
        d.Gravita = DiagnosiGuaio.Peggiore(s);

        // Cure priority: hosts cleaning first, then switching off the proxy, but only when
        // ProxyDaNonSpegnere allows it, then router or automatic DNS, then automatic address.
        if (d.Ha("hosts-dirottato"))
        {
            d.CuraConsigliata = "rete.hosts-pulisci";
            d.EtichettaCura = Loc.T(@"Pulisci il file hosts", @"Clean the hosts file");
        }
        else if (d.Ha("proxy-forzato") && ProxyDaNonSpegnere(f).Length == 0)
        {
            d.CuraConsigliata = "rete.proxy-togli";
            d.EtichettaCura = Loc.T(@"Spegni il proxy", @"Turn off the proxy");
        }
        else
        {
            // il DNS scritto a mano ha il suo rimedio preciso, prima dell'indirizzo automatico
            var manuale = s.FirstOrDefault(x => x.Codice == "dns-manuale-morto");
            // The DNS cure is recommended only when the signal names it. A fixed-address adapter
            // whose router does not answer names falls through to the next check.
            if (manuale != null && manuale.RisoltoDa == "rete.dns-automatico")
            {
                d.CuraConsigliata = "rete.dns-automatico";
                d.EtichettaCura = Loc.T(@"DNS del router", @"Router's DNS");
            }
            else if (s.Any(x => x.RisoltoDa == "rete.indirizzo-automatico" && x.Gravita != GravitaGuaio.Nessuna))
            {
                d.CuraConsigliata = "rete.indirizzo-automatico";
                d.EtichettaCura = Loc.T(@"Indirizzo automatico", @"Automatic address");
            }
        }

        // The deep reset is suggested only when the network is in trouble, no targeted cure was
        // picked, and one of four signals is present.
        d.ConsigliaProfondo = d.InDifficolta && d.CuraConsigliata.Length == 0
                                             && (d.Ha("dns-non-risponde") || d.Ha("senza-router") || d.Ha("indirizzo-automatico") || d.Ha("winsock-terzi"));
        d.Spiegazione = Spiega(d);
        return d;
    }

    private static string Minuscola(string frase)
    {
        // Lowercases only a sentence that starts Upper-lower. Example: "La rete funziona" becomes
        // "la rete funziona", while "DNS ..." keeps its case.
        if (frase.Length <= 1 || !char.IsUpper(frase[0]) || !char.IsLower(frase[1]))
            return frase;
        return char.ToLower(frase[0], Loc.CulturaDeiNumeri) + frase[1..];
    }

    /// <summary>La scheda fisica accesa ma che non sente il collegamento: cavo staccato o spento dall'altra parte.</summary>
    public static SchedaReteLetta? CavoStaccato(FattiRete f)
    {
        // With any enabled Wi-Fi adapter the cable cannot be blamed, so the result is null.
        if (f.Schede.Any(x => x.Wifi && x.Abilitata != false))
            return null;
        // Only an enabled physical wired adapter that is reported not up qualifies. If Su is null,
        // meaning unknown, it does not.
        return f.Schede.FirstOrDefault(x => x.Fisica && !x.Wifi && x.Abilitata == true && x.Su == false);
    }

    /// <summary>La scheda collegata con il DNS scritto a mano, se c'è.</summary>
    public static SchedaReteLetta? SchedaDelDnsManuale(FattiRete f)
        => f.DnsManuali == null ? null : f.Connesse.FirstOrDefault(x => f.DnsManuali.ContainsKey(x.Nome));

    /// <summary>Lo strato della rete dove il controllo si ferma, in parole, dal più basso. Vuoto se la rete non dice nulla di preciso.</summary>
    public static string StratoCheSiRompe(DiagnosiRete? d)
    {
        // Checks run from the lowest layer up, and the first match wins. Example: with both
        // "router-non-risponde" and "dns-non-risponde" present, the answer is the router.
        if (d == null)
            return "";
        if (d.Ha("nessuna-scheda") || d.Ha("scheda-disattivata"))
            return Loc.T(@"la scheda", @"the adapter");
        if (d.Ha("cavo-staccato"))
            return Loc.T(@"il cavo", @"the cable");
        if (d.Ha("nessuna-connessione"))
            return Loc.T(@"il collegamento (cavo o Wi-Fi)", @"the connection (cable or Wi-Fi)");
        if (d.Ha("indirizzo-automatico") || d.Ha("senza-router") || d.Ha("router-non-risponde"))
            return Loc.T(@"il router", @"the router");
        if (d.Ha("internet-oltre-il-router"))
            return Loc.T(@"oltre il router, sulla linea", @"beyond the router, on the line");
        if (d.Ha("hosts-dirottato"))
            return Loc.T(@"il file hosts", @"the hosts file");
        if (d.Ha("dns-manuale-morto") || d.Ha("dns-non-risponde"))
            return Loc.T(@"i nomi (DNS)", @"the names (DNS)");
        if (d.Ha("proxy-forzato"))
            return Loc.T(@"il proxy", @"the proxy");
        // The third-party filter is blamed only when the diagnosis is in trouble.
        if (d.Ha("winsock-terzi") && d.InDifficolta)
            return Loc.T(@"un filtro di terze parti", @"a third-party filter");
        if (d.Ha("internet-non-raggiunto"))
            return Loc.T(@"internet, oltre il router", @"the internet, beyond the router");
        return "";
    }

    /// <summary>
    /// The layer prefix is added only for a diagnosis in trouble, so a working network with
    /// warnings has no "problem is here" sentence.
    /// </summary>
    private static string Spiega(DiagnosiRete d)
    {
        var normale = SpiegaSenzaStrato(d);
        var strato = d.InDifficolta ? StratoCheSiRompe(d) : "";
        return strato.Length == 0
            ? normale
            : Loc.T(@"Il problema è qui: {0}. ", @"The problem is here: {0}. ", strato) + normale;
    }

    private static string SpiegaSenzaStrato(DiagnosiRete d)
    {
        var f = d.Fatti;
        // With nothing wrong, the sentence lists only the checks that returned true. Unknown
        // probes are left out rather than reported as passing.
        if (d.Gravita == GravitaGuaio.Nessuna)
        {
            var frasi = new List<string>();
            var nSchede = f.Connesse.Count();
            frasi.Add(nSchede == 1
                ? Loc.T(@"La rete funziona: una scheda collegata", @"The network works: one adapter connected")
                : Loc.T(@"La rete funziona: {0} schede collegate", @"The network works: {0} adapters connected", nSchede));
            if (f.RouterRisponde == true) frasi.Add(Loc.T(@"il router risponde", @"the router answers"));
            if (f.DnsRisolve == true) frasi.Add(Loc.T(@"i nomi si risolvono", @"names resolve"));
            if (f.InternetRaggiunto == true) frasi.Add(Loc.T(@"internet raggiunto", @"internet reached"));
            return string.Join(", ", frasi) + ".";
        }
        var parti = new List<string>();
        parti.Add(d.InDifficolta
            ? Loc.T(@"La rete è da sistemare.", @"The network needs fixing.")
            : Loc.T(@"La rete funziona, ma c'è qualcosa da controllare.", @"The network works, but there is something to check."));
        // A disabled service is mentioned first, and it replaces the cure advice, since no repair
        // helps until it can start.
        if (d.ServeRiattivare)
            parti.Add(Loc.T(@"Prima di tutto va riattivato il servizio disattivato: finché non può partire, nessuna riparazione serve.",
                @"First of all the disabled service must be re-enabled: as long as it can't start, no repair helps."));
        else if (d.InDifficolta && d.CuraConsigliata.Length > 0)
            parti.Add(Loc.T(@"La soluzione è “{0}”: tocca solo quello che non va, e si annulla da “Cosa è cambiato”.",
                @"The fix is “{0}”: it touches only what's wrong, and it can be undone from “What changed”.", d.EtichettaCura));
        else if (d.InDifficolta)
            parti.Add(Loc.T(@"La riparazione esegue alcuni passi semplici: svuota la memoria dei nomi, spegne e riaccende la scheda, richiede l'indirizzo al router, riavvia i servizi della rete. Nessuna impostazione cambia. Se non basta, c'è il ripristino profondo (Winsock e TCP/IP alle impostazioni predefinite), con le impostazioni di prima salvate e un riavvio.",
                @"The repair runs a few simple steps: flushes the name cache, turns the adapter off and on, asks the router for the address again, restarts the network services. No setting changes. If that isn't enough, there is the deep reset (Winsock and TCP/IP back to default), with the previous settings saved and a restart."));
        else
            parti.Add(Loc.T(@"Non serve riparare adesso.", @"No need to repair now."));
        return string.Join(@" ", parti);
    }

    public static string NomeUmano(string servizio)
        => servizio.ToLowerInvariant() switch
        {
            "dhcp" => Loc.T(@"Client DHCP", @"DHCP Client"),
            "dnscache" => Loc.T(@"Client DNS", @"DNS Client"),
            "nlasvc" => Loc.T(@"Riconoscimento della rete", @"Network Location Awareness"),
            "wlansvc" => Loc.T(@"Servizio Wi-Fi", @"Wi-Fi service"),
            _ => servizio,
        };

    private static string CosaFa(string servizio)
        => servizio.ToLowerInvariant() switch
        {
            "dhcp" => Loc.T(@"È il servizio che chiede l'indirizzo al router.", @"It's the service that asks the router for the address."),
            "dnscache" => Loc.T(@"È il servizio che traduce i nomi dei siti in indirizzi.", @"It's the service that turns site names into addresses."),
            "nlasvc" => Loc.T(@"È il servizio che riconosce a quale rete è collegato il computer.", @"It's the service that recognizes which network the computer is on."),
            "wlansvc" => Loc.T(@"È il servizio che gestisce il Wi-Fi: senza, non si vede nessuna rete Wi-Fi.",
                @"It's the service that runs the Wi-Fi: without it, no Wi-Fi network is visible."),
            _ => "",
        };

    // ------------------------------------------------------------------
    // Riparazione
    // ------------------------------------------------------------------

    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // The light repair: refuse on blacklisted or disabled services, flush DNS, re-enable a
        // disabled adapter, cycle the connected physical adapters, release and renew DHCP, restart
        // Dhcp and WlanSvc, then diagnose again.
        var esito = new EsitoRiparazioneGuaio();
        var prima = Rileva();

        // Leggi is called directly here. Any service on CuraServizi's blacklist stops the whole
        // repair before any command runs.
        foreach (var nome in ServiziDaRiavviare)
        {
            var info = _windows.Leggi(nome);
            if (info.Esiste && CuraServizi.InListaNera(info))
            {
                esito.NonAvviata = true;
                esito.Testo = Loc.T(@"Riparazione non avviata: {0} è fra i servizi che BraleTra non tocca.",
                    @"Repair not started: {0} is among the services BraleTra doesn't touch.", NomeUmano(nome));
                return Finisci(esito);
            }
        }

        // Uses the diagnosis taken at the start. A disabled watched service would not restart, so
        // nothing else is tried.
        if (prima.ServeRiattivare)
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(@"Riparazione non avviata: {0} è disattivato e non ripartirebbe. Prima va riattivato (pulsante “Riattiva”).",
                @"Repair not started: {0} is disabled and wouldn't start again. It must be re-enabled first (“Re-enable” button).", NomeUmano(prima.ServizioDaRiattivare));
            return Finisci(esito);
        }

        // Exceptions thrown by the progress callback are swallowed, so a failing UI update cannot
        // stop a repair midway.
        void Passo(string t)
        {
            try { avanzamento?.Invoke(t); } catch { }
        }

        Passo(Loc.T(@"Svuotamento della memoria dei nomi (DNS)…", @"Flushing the name cache (DNS)…"));
        Segna(esito, _mondo.Esegui("ipconfig.exe", new[] { "/flushdns" }, 5000).Ok,
            Loc.T(@"memoria dei nomi svuotata", @"name cache flushed"));

        VoceCura? registrazione = null;

        // schede spente
        var spenta = prima.Ha("scheda-disattivata")
            ? prima.Fatti.Schede.FirstOrDefault(x => x.Abilitata == false)
            : null;
        if (spenta != null)
        {
            Passo(Loc.T(@"Riaccensione della scheda {0}…", @"Turning the adapter {0} back on…", spenta.Nome));
            var ok = AbilitaScheda(spenta.Nome, true);
            Segna(esito, ok, Loc.T(@"scheda {0} riaccesa", @"adapter {0} turned back on", spenta.Nome));
            // The record is made only after re-enabling worked. Annulla then disables the adapter
            // again.
            if (ok)
            {
                try
                {
                    registrazione = _registro?.Registra(new VoceCura
                    {
                        Chiave = "rete.ripristina",
                        Cosa = Loc.T(@"Rete: scheda {0} riaccesa (era disattivata in Windows)",
                            @"Network: adapter {0} turned back on (it was disabled in Windows)", spenta.Nome),
                        Ripristino = RipristinoScheda,
                        Dati = new Dictionary<string, string> { ["scheda"] = spenta.Nome },
                        Riuscita = true,
                    });
                }
                catch (Exception reg)
                {
                    Log.Warn("dottore-rete", "registro: " + reg.Message);
                }
                // The wait after re-enabling gives the adapter time to come up before the other
                // steps.
                _mondo.Aspetta(4000);
            }
        }

        // Connected physical adapters are cycled. If none are connected, every enabled physical
        // adapter except the one just re-enabled is cycled.
        var connessa = prima.Fatti.Connesse.Where(x => x.Fisica).ToList();
        if (connessa.Count == 0)
            connessa = prima.Fatti.Schede.Where(x => x.Fisica && x.Abilitata != false && x.Nome != spenta?.Nome).ToList();

        // Da una sessione remota spegnere la scheda staccherebbe il collegamento: le schede non si toccano.
        var daSpegnere = connessa;
        var sessioneRemota = false;
        try
        {
            sessioneRemota = _mondo.SessioneRemota();
        }
        catch
        {
        }
        // In a remote session no adapter is turned off. This is reported as a failed step, so
        // Riuscita cannot be true.
        if (sessioneRemota && daSpegnere.Count > 0)
        {
            esito.PassiNonRiusciti.Add(Loc.T(@"le schede non sono state spente e riaccese: BraleTra è usato da una sessione remota, e si staccherebbe il collegamento",
                @"the adapters weren't turned off and on: BraleTra is used from a remote session, and the connection would drop"));
            daSpegnere = new List<SchedaReteLetta>();
        }

        foreach (var scheda in daSpegnere)
        {
            Passo(Loc.T(@"Spegnimento e riaccensione della scheda {0}…", @"Turning the adapter {0} off and on…", scheda.Nome));
            var spenta_ok = AbilitaScheda(scheda.Nome, false);
            _mondo.Aspetta(2000);
            // If turning the adapter off failed, it was never off, so there is nothing to
            // re-enable and it counts as back on. Re-enabling gets three tries.
            var riacceso = spenta_ok ? RiaccendiConTentativi(scheda.Nome) : true;
            // An adapter left off is recorded with the "turn back on" key, whose undo re-enables
            // it instead of disabling it.
            if (!riacceso)
            {
                // La scheda spenta dalla riparazione non si è riaccesa: si registra, così si riaccende da “Cosa è cambiato”.
                esito.PassiNonRiusciti.Add(Loc.T(@"la scheda {0} è rimasta spenta: si riaccende da “Cosa è cambiato” o dalle Impostazioni di rete",
                    @"the adapter {0} stayed off: turn it back on from “What changed” or from the network Settings", scheda.Nome));
                try
                {
                    var voceScheda = _registro?.Registra(new VoceCura
                    {
                        Chiave = "rete.ripristina",
                        Cosa = Loc.T(@"Rete: la scheda {0} è stata spenta per la riparazione e non si è riaccesa",
                            @"Network: the adapter {0} was turned off for the repair and didn't come back on", scheda.Nome),
                        Ripristino = RipristinoRiaccendi,
                        Dati = new Dictionary<string, string> { ["scheda"] = scheda.Nome },
                        Riuscita = false,
                    });
                    // The first record of the run becomes the one returned in esito.Voce. Later
                    // records exist in the registry but are not returned here.
                    registrazione ??= voceScheda;
                }
                catch (Exception reg)
                {
                    Log.Warn("dottore-rete", "registro: " + reg.Message);
                }
                continue;
            }
            // Reaching this line means the adapter is back on, so success depends only on whether
            // turning it off worked.
            Segna(esito, spenta_ok, Loc.T(@"scheda {0} spenta e riaccesa", @"adapter {0} turned off and on", scheda.Nome));
        }

        // Waiting for the network happens only after adapters were actually cycled.
        if (daSpegnere.Count > 0)
            AspettaLaRete();

        // indirizzo e DNS dal router, di nuovo
        Passo(Loc.T(@"Richiesta dell'indirizzo al router…", @"Asking the router for the address…"));
        // Release and renew run only on the cycled adapters that use DHCP. A single failed renew
        // marks the step failed, and release results are not checked.
        var automatiche = daSpegnere.Where(x => x.Dhcp).ToList();
        if (automatiche.Count > 0)
        {
            var rinnovo = true;
            foreach (var scheda in automatiche)
            {
                _mondo.Esegui("ipconfig.exe", new[] { "/release", scheda.Nome }, 8000);
                rinnovo &= _mondo.Esegui("ipconfig.exe", new[] { "/renew", scheda.Nome }, 20000).Ok;
            }
            Segna(esito, rinnovo, Loc.T(@"indirizzo richiesto al router", @"address requested from the router"));
            AspettaLaRete();
        }
        else if (daSpegnere.Count == 0 && !sessioneRemota)
            // nessuna scheda da spegnere: un solo rinnovo generico
            Segna(esito, _mondo.Esegui("ipconfig.exe", new[] { "/renew" }, 20000).Ok,
                Loc.T(@"indirizzo richiesto al router", @"address requested from the router"));

        // servizi
        Passo(Loc.T(@"Riavvio dei servizi della rete…", @"Restarting the network services…"));
        // Services are read again before each restart. Missing services, and WlanSvc without
        // Wi-Fi, are skipped.
        foreach (var nome in ServiziDaRiavviare)
        {
            var info = _windows.Leggi(nome);
            if (!info.Esiste)
                continue;
            if (nome == "WlanSvc" && !prima.Fatti.WifiPresente)
                continue;
            // Only a running service is stopped first. A stopped one is simply started.
            if (info.Stato == StatoServizio.InEsecuzione)
                _windows.Ferma(nome, SecondiDiAttesa);
            var codice = _windows.Avvia(nome, SecondiDiAttesa);
            // A start is accepted on code 0 or when a fresh read shows it running. Otherwise the
            // code is shown in words.
            var ora = codice == 0 || _windows.Leggi(nome).Stato == StatoServizio.InEsecuzione;
            Segna(esito, ora, ora
                ? Loc.T(@"{0} riavviato", @"{0} restarted", NomeUmano(nome))
                : Loc.T(@"{0} non è ripartito ({1})", @"{0} didn't start again ({1})", NomeUmano(nome), CodiciWindows.InParole(codice)));
        }

        // quanto basta alla scheda per prendere il suo indirizzo, prima del controllo
        _mondo.Aspetta(3000);

        Passo(Loc.T(@"Nuova lettura della rete…", @"Reading the network again…"));
        var dopo = Rileva();
        // Success needs both a diagnosis that is no longer in trouble and no failed step, so the
        // remote-session note alone makes it unsuccessful.
        esito.Riuscita = !dopo.InDifficolta && esito.PassiNonRiusciti.Count == 0;
        esito.Voce = registrazione;
        esito.Testo = Racconta(esito, prima, dopo);
        // The stored record gets the final story text after the re-check. Only the first record of
        // the run gets it.
        if (registrazione != null)
            registrazione.Esito = esito.Testo;
        return Finisci(esito);
    }

    /// <summary>
    /// Every step ends up in exactly one of the two lists, and Racconta reads both to tell the
    /// story.
    /// </summary>
    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        if (ok)
            e.PassiFatti.Add(cosa);
        else
            e.PassiNonRiusciti.Add(cosa);
    }

    /// <summary>
    /// Polls up to 15 times, 3 s apart, so at most about 45 s. It stops at the first adapter that
    /// is up, marked as leading to the internet, and has a real IP and a gateway. An error from
    /// Schede ends the wait early.
    /// </summary>
    private void AspettaLaRete()
    {
        for (int i = 0; i < 15; i++)
        {
            _mondo.Aspetta(3000);
            try
            {
                if (_mondo.Schede().Any(x => x.Su && x.VersoInternet && x.Ip.Length > 0 && !x.IndirizzoAutomatico && x.Gateway.Length > 0))
                    break;
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Each failed attempt is followed by a 3 s pause, including the last one, so three failures
    /// take about 9 s of waiting.
    /// </summary>
    private bool RiaccendiConTentativi(string nome, int tentativi = 3)
    {
        for (int i = 0; i < tentativi; i++)
        {
            if (AbilitaScheda(nome, true))
                return true;
            _mondo.Aspetta(3000);
        }
        return false;
    }

    /// <summary>
    /// One netsh call that sets the adapter's admin state. The return value is the command's Ok,
    /// not a re-read of the adapter.
    /// </summary>
    private bool AbilitaScheda(string nome, bool abilita)
        => _mondo.Esegui("netsh.exe",
            new[] { "interface", "set", "interface", "name=" + nome, "admin=" + (abilita ? "enabled" : "disabled") }, 15000).Ok;

    /// <summary>Il racconto dell'esito, come funzione pura: stessa riparazione e stessa lettura, stesso testo.</summary>
    public static string Racconta(EsitoRiparazioneGuaio e, DiagnosiRete prima, DiagnosiRete dopo)
    {
        var frasi = new List<string>();
        if (e.PassiFatti.Count > 0)
            frasi.Add(Loc.T(@"Fatto: {0}.", @"Done: {0}.", string.Join(", ", e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0)
            frasi.Add(Loc.T(@"Non riuscito: {0}.", @"Failed: {0}.", string.Join(", ", e.PassiNonRiusciti)));
        // A healthy result quotes the new explanation. Any other readable result lists the
        // remaining trouble titles, where the network stops, and the next step.
        if (dopo.APosto)
        {
            frasi.Add(Loc.T(@"Riletto: {0}", @"Checked again: {0}", Minuscola(dopo.Spiegazione)));
        }
        else if (dopo.Letta)
        {
            var residuo = ElencoDiFrasi.Unisci(dopo.Segnali.Where(s => s.Gravita == GravitaGuaio.InDifficolta).Select(s => s.Titolo));
            var strato = StratoCheSiRompe(dopo);
            var causaEsterna = dopo.Segnali.Any(s => s.Gravita == GravitaGuaio.InDifficolta && (s.FuoriDalComputer ?? "").Length > 0);
            // Next step: a cause outside the computer takes priority, then the deep reset, then
            // the recommended cure, and otherwise nothing is said.
            var passo = causaEsterna ? Loc.T(@"La causa è fuori dal computer.", @"The cause is outside the computer.")
                : dopo.ConsigliaProfondo ? Loc.T(@"I passi leggeri non sono bastati: il passo dopo è il ripristino profondo della rete.",
                    @"The light steps weren't enough: the next step is the deep network reset.")
                : dopo.CuraConsigliata.Length > 0
                    ? Loc.T(@"Il passo dopo è “{0}”.", @"The next step is “{0}”.", dopo.EtichettaCura)
                    : "";
            frasi.Add(residuo.Length > 0
                ? Loc.T(@"Riletto: resta {0}.", @"Checked again: {0} remains.", residuo)
                  + (strato.Length > 0 ? " " + Loc.T(@"La rete si ferma qui: {0}.", @"The network stops here: {0}.", strato) : "")
                  + (passo.Length > 0 ? " " + passo : "")
                : Loc.T(@"Riletto: c'è ancora qualcosa da controllare.", @"Checked again: there is still something to check."));
        }
        else
        {
            frasi.Add(Loc.T(@"La rilettura non è riuscita: l'esito non si può confermare.",
                @"Re-checking failed: the result can't be confirmed."));
        }
        if (e.Voce != null)
            frasi.Add(Loc.T(@"Da “Cosa è cambiato” si può annullare.", @"It can be undone from “What changed”."));
        return string.Join(" ", frasi);
    }

    /// <summary>
    /// Winsock e TCP/IP alle impostazioni predefinite del sistema, dopo averle salvate in file .reg reimportabili.
    /// Non parte su un computer gestito da un'organizzazione, né se non si sa se lo è; serve un riavvio perché abbia effetto.
    /// </summary>
    public EsitoRiparazioneGuaio RipristinoProfondo(Action<string>? avanzamento = null)
    {
        // Progress callback errors are swallowed here as well, so the reset cannot stop between
        // its steps because of the UI.
        void Passo(string t)
        {
            try { avanzamento?.Invoke(t); } catch { }
        }

        // ServeRiavvio is true from the start, on every outcome including refusal.
        var esito = new EsitoRiparazioneGuaio { ServeRiavvio = true };

        // su un computer gestito le impostazioni di rete le decide chi lo gestisce
        bool? gestito = null;
        try { gestito = Gestito(); } catch { }
        // Anything other than a definite "not managed" stops the reset before any file or registry
        // access.
        if (gestito != false)
        {
            esito.NonAvviata = true;
            esito.Testo = gestito == true
                ? Loc.T(@"Ripristino non avviato: questo computer lo gestisce un'organizzazione, e le impostazioni di rete (VPN, indirizzi, filtri) le decide chi lo gestisce. Niente è stato toccato.",
                    @"Reset not started: this computer is managed by an organization, and the network settings (VPN, addresses, filters) are decided by whoever manages it. Nothing was touched.")
                : Loc.T(@"Ripristino non avviato: non si è potuto leggere se questo computer lo gestisce un'organizzazione, e senza saperlo le impostazioni di rete non si toccano. Niente è stato toccato.",
                    @"Reset not started: it couldn't be read whether this computer is managed by an organization, and without knowing it the network settings aren't touched. Nothing was touched.");
            return Finisci(esito);
        }

        // A separate folder per run, inside the backups folder, which Annulla later requires.
        var cartella = Path.Combine(_cartellaRipristini, "rete-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Passo(Loc.T(@"Salvataggio delle impostazioni di rete attuali…", @"Saving the current network settings…"));
        try
        {
            // The folder name adds seconds and part of a GUID, so two runs never share a backup
            // folder.
            Directory.CreateDirectory(cartella);
        }
        catch (Exception e)
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(@"Ripristino non avviato: non si è potuta creare la cartella della copia ({0}). Niente è stato toccato.",
                @"Reset not started: the backup folder couldn't be created ({0}). Nothing was touched.", MessaggioDiErrore.Motivo("rete", @"cartella della copia prima del ripristino", e));
            return Finisci(esito);
        }

        var copie = new List<string>();
        for (int i = 0; i < ChiaviDelProfondo.Length; i++)
        {
            // Files are named 1.reg to 6.reg, matching the order of ChiaviDelProfondo. /y
            // overwrites without prompting.
            var file = Path.Combine(cartella, (i + 1) + ".reg");
            var e = _mondo.Esegui("reg.exe", new[] { "export", ChiaviDelProfondo[i], file, "/y" }, 30000);
            // The first failed export returns straight away. Files already written stay in the
            // folder, but no record points to them.
            if (!e.Ok)
            {
                esito.NonAvviata = true;
                esito.Testo = Loc.T(@"Ripristino non avviato: l'impostazione {0} non si è potuta salvare ({1}). Senza la copia non si tocca niente.",
                    @"Reset not started: the setting {0} couldn't be saved ({1}). Without the backup nothing is touched.", ChiaviDelProfondo[i], e.Motivo("dottore-rete", @"Ripristino non avviato: l'impostazione non si è potuta salvare . Senza la copia non si tocca niente"));
                return Finisci(esito);
            }
            copie.Add(file);
        }

        esito.PassiFatti.Add(Loc.T(@"impostazioni salvate in {0}", @"settings saved in {0}", cartella));

        // La voce si registra prima dei comandi: se si interrompono a metà, l'annullamento c'è già.
        VoceCura? voce = null;
        // The record is written before the reset commands with Riuscita false. If the process
        // stops midway, the undo data already exists.
        try
        {
            voce = _registro?.Registra(new VoceCura
            {
                Chiave = "rete.profondo",
                Cosa = Loc.T(@"Rete: Winsock e TCP/IP riportati alle impostazioni predefinite (impostazioni di prima salvate)",
                    @"Network: Winsock and TCP/IP reset to default (previous settings saved)"),
                Ripristino = NomeRipristinoProfondo,
                Dati = new Dictionary<string, string> { ["cartella"] = cartella, ["file"] = string.Join("|", copie) },
                Riuscita = false,
            });
        }
        catch (Exception e)
        {
            Log.Warn("dottore-rete", "registro: " + e.Message);
        }

        Passo(Loc.T(@"Ripristino di Winsock alle impostazioni predefinite…", @"Resetting Winsock to default…"));
        Segna(esito, _mondo.Esegui("netsh.exe", new[] { "winsock", "reset" }, 30000).Ok,
            Loc.T(@"Winsock riportato alle impostazioni predefinite", @"Winsock reset to default"));

        Passo(Loc.T(@"Ripristino di TCP/IP alle impostazioni predefinite…", @"Resetting TCP/IP to default…"));
        // netsh writes its reset log into the same backup folder as the .reg files.
        var log = Path.Combine(cartella, "tcpip-reset.log");
        Segna(esito, _mondo.Esegui("netsh.exe", new[] { "int", "ip", "reset", log }, 30000).Ok,
            Loc.T(@"TCP/IP riportato alle impostazioni predefinite", @"TCP/IP reset to default"));

        // Success means both netsh commands returned Ok. The effect itself can only appear after a
        // restart.
        esito.Riuscita = esito.PassiNonRiusciti.Count == 0;
        esito.Voce = voce;

        var parti = new List<string>();
        parti.Add(Loc.T(@"Fatto: {0}.", @"Done: {0}.", string.Join(", ", esito.PassiFatti)));
        if (esito.PassiNonRiusciti.Count > 0)
            parti.Add(Loc.T(@"Non riuscito: {0}.", @"Failed: {0}.", string.Join(", ", esito.PassiNonRiusciti)));
        parti.Add(Loc.T(@"Serve un riavvio del computer perché abbia effetto: BraleTra non lo fa da solo. Le impostazioni di prima sono salvate: rimetterle da “Cosa è cambiato” è un tentativo, non sempre uguale a prima (anche in quel caso serve un riavvio).",
            @"The computer needs a restart for it to take effect: BraleTra doesn't do it on its own. The previous settings are saved: putting them back from “What changed” is an attempt, not always identical to before (that also needs a restart)."));
        esito.Testo = string.Join(" ", parti);
        // The record is updated in memory with the final text and result after the commands.
        if (voce != null)
        {
            voce.Esito = esito.Testo;
            voce.Riuscita = esito.Riuscita;
        }
        return Finisci(esito);
    }

    // ------------------------------------------------------------------
    // Annulla
    // ------------------------------------------------------------------

    public EsitoCura Annulla(VoceCura voce)
    {
        // A null record, or one not marked undoable, is refused without running anything.
        if (voce == null || !voce.Annullabile)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T(@"Niente da annullare.", @"Nothing to undo.") };

        if (voce.Ripristino == RipristinoRiaccendi)
        {
            var nome = voce.Dati.TryGetValue("scheda", out var x) ? x : "";
            // Re-enabling gets three tries. The record is marked undone only if one of them works.
            var ok = nome.Length > 0 && RiaccendiConTentativi(nome, 3);
            if (ok)
                _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok
                    ? Loc.T(@"Scheda {0} riaccesa.", @"Adapter {0} turned back on.", nome)
                    : Loc.T(@"La scheda {0} non si è riaccesa: riaccendila dalle Impostazioni di rete di Windows.",
                        @"The adapter {0} didn't come back on: turn it on from the Windows network Settings.", nome),
            };
        }

        if (voce.Ripristino == RipristinoScheda)
        {
            var nome = voce.Dati.TryGetValue("scheda", out var x) ? x : "";
            // Undoing a re-enabled adapter means disabling it once. There is no retry.
            var ok = nome.Length > 0 && AbilitaScheda(nome, false);
            if (ok)
                _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok ? Loc.T(@"Scheda {0} rispenta, com'era prima.", @"Adapter {0} turned off again, as it was before.", nome)
                           : Loc.T(@"La scheda {0} non si è potuta rispegnere.", @"The adapter {0} couldn't be turned off again.", nome),
            };
        }

        if (voce.Ripristino == NomeRipristinoProfondo)
        {
            var grezzo = voce.Dati.TryGetValue("file", out var f) ? f : "";
            // The files come from the '|'-joined list. The folder check runs first. An empty list
            // passes it but then fails the existence check below.
            var copie = grezzo.Split('|', StringSplitOptions.RemoveEmptyEntries);
            // Si importano solo file dalla cartella dei ripristini, mai percorsi presi da fuori.
            if (copie.Any(x => !CureDati.StaDentro(x, _cartellaRipristini)))
                return new EsitoCura { Riuscita = false, Testo = Loc.T(@"Le impostazioni salvate non si trovano nella cartella di BraleTra: per sicurezza non vengono ripristinate.",
                    @"The saved settings aren't in BraleTra's folder: for safety they aren't restored.") };
            if (copie.Length == 0 || copie.Any(x => !File.Exists(x)))
                return new EsitoCura { Riuscita = false, Testo = Loc.T(@"Le impostazioni salvate non si trovano più: non si può ripristinare niente.",
                    @"The saved settings are no longer there: nothing can be restored.") };

            var falliti = new List<string>();
            // Each file is imported even if an earlier one failed, so as much as possible is
            // restored. The names of the failures are listed.
            foreach (var file in copie)
            {
                var e = _mondo.Esegui("reg.exe", new[] { "import", file }, 30000);
                if (!e.Ok)
                    falliti.Add(Path.GetFileName(file));
            }
            var tutto = falliti.Count == 0;
            // The record is marked undone only when every import succeeded. A partial import
            // leaves it undoable.
            if (tutto)
                _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = tutto,
                Testo = tutto
                    ? Loc.N(copie.Length, @"Impostazioni di rete di prima riscritte (1 impostazione). È un tentativo: le voci create dal ripristino restano, e il risultato non è sempre uguale a prima. Serve un riavvio del computer; dopo, la scheda Rete dice se la connessione va.",
                        @"Impostazioni di rete di prima riscritte ({0} impostazioni). È un tentativo: le voci create dal ripristino restano, e il risultato non è sempre uguale a prima. Serve un riavvio del computer; dopo, la scheda Rete dice se la connessione va.",
                        @"Previous network settings written back (1 setting). It's an attempt: entries created by the reset stay, and the result isn't always identical to before. The computer needs a restart; after that, the Network card tells whether the connection works.",
                        @"Previous network settings written back ({0} settings). It's an attempt: entries created by the reset stay, and the result isn't always identical to before. The computer needs a restart; after that, the Network card tells whether the connection works.")
                    : Loc.T(@"Non tutte le impostazioni sono state ripristinate: {0}. Le altre sì. Serve un riavvio.",
                        @"Not all settings were restored: {0}. The others were. A restart is needed.", string.Join(", ", falliti)),
            };
        }

        if (voce.Ripristino == RipristinoProxy)
        {
            var cassaforte = voce.Dati.TryGetValue("cassaforte", out var x) ? x : "";
            // The undo counts as done only when Rimetti succeeded and a re-read shows the proxy
            // enabled again. Otherwise Rimetti's own text is shown.
            var e = Cassaforte.Rimetti(cassaforte);
            var letto = _mondo.Proxy().Item1;
            var ok = e.Riuscita && letto == true;
            if (ok)
                _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok
                    ? Loc.T(@"Proxy riacceso com'era, dalla copia di sicurezza.", @"Proxy turned back on as it was, from the backup copy.")
                    : e.Testo,
            };
        }

        if (voce.Ripristino == RipristinoHosts)
        {
            var contenuto = voce.Dati.TryGetValue("contenuto", out var x) ? x : "";
            var copia = voce.Dati.TryGetValue("copia", out var y) ? y : "";
            // senza il contenuto annotato, si legge la copia accanto all'hosts
            if (contenuto.Length == 0 && copia.Length > 0 && CopiaDiHostsNostra(copia))
            {
                try
                {
                    contenuto = File.ReadAllText(copia);
                }
                catch
                {
                }
            }
            // Empty content is never written, so an empty hosts file cannot come from a failed
            // lookup.
            if (contenuto.Length == 0)
                return new EsitoCura { Riuscita = false, Testo = Loc.T(@"La copia del file hosts non si trova più: niente da ripristinare.",
                    @"The copy of the hosts file can't be found any more: nothing to restore.") };
            bool ok = false;
            try
            {
                ok = _mondo.ScriviHosts(contenuto);
            }
            catch
            {
            }
            if (ok)
                _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok ? Loc.T(@"File hosts ripristinato com'era.", @"Hosts file restored as it was.")
                           : Loc.T(@"Il file hosts non si è potuto riscrivere.", @"The hosts file couldn't be written back."),
            };
        }

        if (voce.Ripristino == RipristinoDns)
        {
            var scheda = voce.Dati.TryGetValue("scheda", out var x) ? x : "";
            // Stored servers are split on commas and trimmed, and any that are not valid IP
            // addresses are dropped.
            var vecchi = (voce.Dati.TryGetValue("dns", out var y) ? y : "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim()).Where(v => IPAddress.TryParse(v, out _)).ToArray();
            if (scheda.Length == 0 || vecchi.Length == 0)
                return new EsitoCura { Riuscita = false, Testo = Loc.T(@"Il DNS di prima non è annotato: niente da ripristinare.",
                    @"The previous DNS wasn't recorded: nothing to restore.") };
            // The first server replaces the list and the rest are added with index 2, 3 and so on,
            // stopping at the first failure, as in RimettiIndirizzoFisso.
            var ok = _mondo.Esegui("netsh.exe", new[]
                { "interface", "ip", "set", "dns", "name=" + scheda, "source=static", "addr=" + vecchi[0] }, 20000).Ok;
            for (int i = 1; i < vecchi.Length && ok; i++)
                ok = _mondo.Esegui("netsh.exe", new[]
                    { "interface", "ip", "add", "dns", "name=" + scheda, "addr=" + vecchi[i], "index=" + (i + 1) }, 20000).Ok;
            if (ok)
                _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok ? Loc.T(@"DNS di prima ripristinato su {0}: {1}.", @"Previous DNS restored on {0}: {1}.", scheda, string.Join(", ", vecchi))
                           : Loc.T(@"Il DNS di prima non si è potuto ripristinare su {0}.", @"The previous DNS couldn't be restored on {0}.", scheda),
            };
        }

        if (voce.Ripristino == RipristinoIndirizzo)
        {
            // A missing key gives "". RimettiIndirizzoFisso then rejects the empty adapter name,
            // IP or mask without running anything.
            string Dato(string k) => voce.Dati.TryGetValue(k, out var v) ? v : "";
            var scheda = Dato("scheda");
            var ip = Dato("ip");
            var ok = RimettiIndirizzoFisso(scheda, ip, Dato("maschera"), Dato("gateway"),
                Dato("dns").Split(',', StringSplitOptions.RemoveEmptyEntries));
            if (ok)
            {
                _registro?.SegnaAnnullata(voce.Id);
                // After restoring the fixed address the name cache is flushed. That result is not
                // checked.
                _mondo.Esegui("ipconfig.exe", new[] { "/flushdns" }, 15000);
            }
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok ? Loc.T(@"Indirizzo fisso di prima rimesso su {0}: {1}.", @"Previous fixed address put back on {0}: {1}.", scheda, ip)
                           : Loc.T(@"L'indirizzo fisso di prima non si è potuto rimettere su {0}.", @"The previous fixed address couldn't be put back on {0}.", scheda),
            };
        }

        // An unknown restore key is refused rather than guessed at.
        return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T(@"Niente da annullare.", @"Nothing to undo.") };
    }

    /// <summary>
    /// Every Ripara* and deep-reset path returns through here. This keeps UltimaRiparazione current
    /// and logs each unsuccessful outcome, including refusals.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita)
            Log.Warn("dottore-rete", e.Testo);
        return e;
    }
}
