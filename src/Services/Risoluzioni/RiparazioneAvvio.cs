/*
 * Reads the Windows boot configuration, judges it, repairs it, and puts the changed choices back
 * on request. Leggi runs bcdedit /enum {current}, bcdedit /enum {bootmgr} and reagentc /info, and
 * checks for Winre.wim. Giudica, which never touches the machine, turns those results into a
 * StatoAvvio with a list of defects. Ripara reads, exports a .bcd copy, suspends BitLocker when
 * protection is on, sends one group of commands per defect, reads again and records what changed
 * as a VoceCura. The constructor registers Annulla so that this record can be undone later. Every
 * process run and file check goes through IMondoAvvio. A cached read shared by the three
 * confirmation-dialog methods is discarded after each repair or undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Un difetto della configurazione di avvio di Windows, detto in parole.</summary>
public enum DifettoAvvio
{
    /// <summary>
    /// Registra stores these member names as comma-joined text, and Elenco parses them back by
    /// name, so renaming a member makes entries that were already recorded lose that defect when
    /// they are undone.
    /// </summary>
    SenzaVocePredefinita,
    FuoriDalMenu,
    SempreProvvisoria,
    RipristinoSpento,
    ErroriIgnorati,
    AmbienteDiRipristinoSpento,
}

/// <summary>Come leggiamo la configurazione di avvio, se ci siamo riusciti.</summary>
public class StatoAvvio
{
    /// <summary>False se neanche bcdedit ha potuto leggerla: in quel caso non giudichiamo niente.</summary>
    public bool Letto { get; set; }

    /// <summary>
    /// Filled by Motivo only when the read fails. It holds the first non-blank line of the failing
    /// command's output, or a fixed localized sentence, and stays "" when Letto is true.
    /// </summary>
    public string PercheNonLetto { get; set; } = "";

    /// <summary>
    /// The order follows the checks in Giudica, and Correggi sends its commands in this same order.
    /// </summary>
    public List<DifettoAvvio> Difetti { get; } = new();

    /// <summary>L'ambiente di ripristino di Windows risulta acceso? null se non si sa.</summary>
    public bool? AmbienteDiRipristinoAcceso { get; set; }

    /// <summary>L'ambiente di ripristino è spento e manca il suo file (Winre.wim): da qui non si riaccende.</summary>
    public bool AmbienteSenzaImmagine { get; set; }

    /// <summary>Con la modalità provvisoria c'è anche safebootalternateshell.</summary>
    public bool ConShellAlternativa { get; set; }

    /// <summary>Il valore di safeboot letto, per rimetterlo.</summary>
    public string ValoreProvvisoria { get; set; } = "";

    /// <summary>Il valore di bootstatuspolicy letto, per rimetterlo.</summary>
    public string ValoreErrori { get; set; } = "";
}

/// <summary>
/// Riparazione cauta della configurazione di avvio di Windows (bcdedit, reagentc): questo
/// Windows ({current}) torna scelta predefinita e voce del menu di avvio, non parte più sempre
/// in modalità provvisoria, la riparazione automatica e l'ambiente di ripristino tornano accesi.
/// Prima una copia della configurazione di avvio (bcdedit /export); se il disco è cifrato con
/// BitLocker la protezione si sospende per un riavvio; poi il ritocco e la rilettura.
/// Le scelte cambiate si rimettono da "Cosa è cambiato".
/// </summary>
public sealed class RiparazioneAvvio
{
    /// <summary>
    /// Used as the key in cure.Annullatori and written into VoceCura.Ripristino. Annulla refuses
    /// any entry whose Ripristino is not exactly this string.
    /// </summary>
    public const string RipristinoAvvio = "windows-avvio-configurazione";

    /// <summary>
    /// The time limit passed to every bcdedit run, for reading, exporting and correcting alike.
    /// </summary>
    private const int TempoBcdedit = 30000;

    /// <summary>
    /// The time limit for every reagentc run: /info when reading, and /enable or /disable when
    /// repairing or undoing.
    /// </summary>
    private const int TempoReagentc = 180000;

    /// <summary>Tempo di ogni lettura fatta per il dialogo di conferma.</summary>
    private const int TempoDellaConferma = 15000;

    /// <summary>
    /// Bounds each regex match against command output in Campi and AmbienteAcceso.
    /// </summary>
    private static readonly TimeSpan TempoRegex = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Every external action goes through this object: running programs, checking that files exist,
    /// file sizes and the BitLocker state.
    /// </summary>
    private readonly IMondoAvvio _mondo;
    /// <summary>
    /// Used only with ?. below. When it is null, Registra yields no entry and Annulla cannot mark
    /// an entry as undone.
    /// </summary>
    private readonly RegistroCure _registro;
    /// <summary>
    /// Folder for the .bcd exports. Copia creates it each time before exporting.
    /// </summary>
    private readonly string _cartellaCopie;
    /// <summary>
    /// The system drive root without its trailing backslash, for example "C:". It is passed both to
    /// ProtezioneBitLocker and to manage-bde.
    /// </summary>
    private readonly string _disco;

    /// <summary>
    /// Derives the drive from the system folder. GetPathRoot of C:\Windows\system32 gives "C:\",
    /// and TrimEnd turns that into "C:". If GetPathRoot returns null, @"C:\" is used instead.
    /// </summary>
    public RiparazioneAvvio(IMondoAvvio mondo, CuraServizi cure, RegistroCure registro)
        : this(mondo, cure, registro, CureDati.Percorso("ripristini"), ((System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\')))
    {
    }

    /// <summary>L'ora usata nel nome delle copie.</summary>
    public Func<DateTime> Adesso { get; set; } = () => DateTime.Now;

    /// <summary>
    /// Assigning Annulla under RipristinoAvvio here is what connects recorded repairs to their
    /// undo, so an instance has to be constructed before any undo can run.
    /// </summary>
    public RiparazioneAvvio(IMondoAvvio mondo, CuraServizi cure, RegistroCure registro, string cartellaCopie, string disco)
    {
        _mondo = mondo;
        _registro = registro;
        _cartellaCopie = cartellaCopie;
        _disco = disco;
        cure.Annullatori[RipristinoAvvio] = Annulla;
    }

    /// <summary>
    /// The last result of Ripara, set in Finisci. Annulla does not change it.
    /// </summary>
    public EsitoRiparazioneGuaio? Ultima { get; private set; }

    /// <summary>Legge la configurazione di avvio con i tempi normali di bcdedit e reagentc.</summary>
    public StatoAvvio Leggi() => Leggi(TempoBcdedit, TempoReagentc);

    /// <summary>
    /// La lettura per il dialogo di conferma: si rifà solo se quella di prima ha più di
    /// venti secondi.
    /// </summary>
    private StatoAvvio? _perLaConferma;
    /// <summary>
    /// Kept in UTC from DateTime.UtcNow, separately from Adesso, so replacing Adesso does not
    /// affect the cache age.
    /// </summary>
    private DateTime _lettoAlle;

    /// <summary>
    /// DomandaPerLaConferma, PulsantePerLaConferma and TestoPerLaConferma all call this, so within
    /// 20 seconds they share one read and the title, button and text agree. For example, a read at
    /// t=0 is reused at t=15 and redone at t=25. A failed read is cached as well. Finisci and
    /// Annulla set the cache to null, which forces a new read.
    /// </summary>
    public StatoAvvio LeggiPerLaConferma()
    {
        var adesso = DateTime.UtcNow;
        if (_perLaConferma is null || (adesso - _lettoAlle).TotalSeconds > 20)
        {
            _perLaConferma = Leggi(TempoDellaConferma, TempoDellaConferma);
            _lettoAlle = adesso;
        }
        return _perLaConferma;
    }

    /// <summary>
    /// The three commands run one after another. The Winre.wim check looks under System32\Recovery,
    /// and its result decides whether a disabled recovery environment counts as a defect or only as
    /// a note.
    /// </summary>
    private StatoAvvio Leggi(int tempoBcdedit, int tempoReagentc)
    {
        var corrente = _mondo.Esegui("bcdedit.exe", new[] { "/enum", "{current}" }, tempoBcdedit);
        var gestore = _mondo.Esegui("bcdedit.exe", new[] { "/enum", "{bootmgr}" }, tempoBcdedit);
        var ripristino = _mondo.Esegui("reagentc.exe", new[] { "/info" }, tempoReagentc);
        var presente = _mondo.FileEsiste(Path.Combine(Environment.SystemDirectory, "Recovery", "Winre.wim"));
        return Giudica(corrente, gestore, ripristino, presente);
    }

    /// <summary>Giudizio puro sugli esiti (testabile senza Windows).</summary>
    /// <param name="corrente">bcdedit /enum {current}</param>
    /// <param name="gestore">bcdedit /enum {bootmgr}</param>
    /// <param name="ripristino">reagentc /info</param>
    /// <param name="immagineDiRipristino">C'è un'immagine di ripristino da accendere? Senza,
    /// un ambiente spento non è un difetto da riparare ma solo una nota.</param>
    public static StatoAvvio Giudica(EsitoComando corrente, EsitoComando gestore, EsitoComando ripristino, bool immagineDiRipristino = true)
    {
        var s = new StatoAvvio();
        var c = Campi(corrente);
        var g = Campi(gestore);

        // {current} is checked first, so when both reads fail, the reason shown is the one for
        // {current}. Output that is Ok but yields no parsable fields also counts as unread, and an
        // unread state carries no defects.
        if (corrente is null || !corrente.Ok || c.Count == 0) { s.PercheNonLetto = Motivo(corrente); return s; }
        if (gestore is null || !gestore.Ok || g.Count == 0) { s.PercheNonLetto = Motivo(gestore); return s; }
        s.Letto = true;

        // The default entry is looked up in the boot manager output, not in the {current} entry.
        if (!g.ContainsKey("default")) s.Difetti.Add(DifettoAvvio.SenzaVocePredefinita);
        // This is a case-insensitive substring search over displayorder, including the
        // continuation lines that Campi joined to it. A missing displayorder field is a defect
        // too.
        if (!g.TryGetValue("displayorder", out var menu)
            || menu.IndexOf("{current}", StringComparison.OrdinalIgnoreCase) < 0)
        {
            s.Difetti.Add(DifettoAvvio.FuoriDalMenu);
        }
        // Any safeboot value counts, whatever it is. The value is kept so that an undo can set it
        // back exactly.
        if (c.ContainsKey("safeboot"))
        {
            s.Difetti.Add(DifettoAvvio.SempreProvvisoria);
            s.ConShellAlternativa = c.ContainsKey("safebootalternateshell");
            s.ValoreProvvisoria = c["safeboot"];
        }
        // Only a value starting with "No" is a defect. A missing recoveryenabled field is not.
        if (c.TryGetValue("recoveryenabled", out var ripristinoAuto)
            && ripristinoAuto.StartsWith("No", StringComparison.OrdinalIgnoreCase))
        {
            s.Difetti.Add(DifettoAvvio.RipristinoSpento);
        }
        // Any value starting with "Ignore" counts, IgnoreAllFailures for example. The full text is
        // saved for the undo.
        if (c.TryGetValue("bootstatuspolicy", out var politica)
            && politica.StartsWith("Ignore", StringComparison.OrdinalIgnoreCase))
        {
            s.Difetti.Add(DifettoAvvio.ErroriIgnorati);
            s.ValoreErrori = politica;
        }
        // A null result (reagentc did not answer or was unclear) adds neither a defect nor a note.
        // Only a definite false is judged.
        s.AmbienteDiRipristinoAcceso = AmbienteAcceso(ripristino);
        if (s.AmbienteDiRipristinoAcceso == false)
        {
            if (immagineDiRipristino) s.Difetti.Add(DifettoAvvio.AmbienteDiRipristinoSpento);
            else s.AmbienteSenzaImmagine = true;
        }
        return s;
    }

    /// <summary>L'ambiente di ripristino di Windows (reagentc /info) risulta acceso?
    /// null se reagentc non ha risposto o non si capisce.</summary>
    internal static bool? AmbienteAcceso(EsitoComando? r)
    {
        // A failed run or empty output gives null rather than false, so a failed reagentc never
        // creates a defect.
        if (r is null || !r.Ok || string.IsNullOrWhiteSpace(r.Uscita)) return null;
        // Searches the whole output for ": Enabled" and for ": Disabled" as whole words, ignoring
        // case.
        var on = Regex.IsMatch(r.Uscita, @":\s*Enabled\b", RegexOptions.IgnoreCase, TempoRegex);
        var off = Regex.IsMatch(r.Uscita, @":\s*Disabled\b", RegexOptions.IgnoreCase, TempoRegex);
        // Both found or neither found means the output is ambiguous, so null. For example, a
        // status line ending ":   Enabled" alone gives on=true, off=false, and the result is true.
        if (on == off) return null;
        return on;
    }

    /// <summary>
    /// I campi di bcdedit /enum: "nomecampo    valore", senza distinguere maiuscole e minuscole.
    /// Le righe rientrate che cominciano con "{" continuano il campo di prima.
    /// </summary>
    internal static Dictionary<string, string> Campi(EsitoComando? r)
    {
        // Keys compare without case. When a name appears twice, the later value overwrites the
        // earlier one.
        var campi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (r is null || string.IsNullOrEmpty(r.Uscita)) return campi;
        var nome = "";
        // Removing \r first means output with CRLF endings and output with LF endings split the
        // same way.
        foreach (var riga in r.Uscita.Replace("\r", "").Split('\n'))
        {
            if (riga.Trim().Length == 0) continue;
            // The name must start in column 0 with a lowercase ASCII letter, and at least two
            // spaces must separate it from the value. For example, "default   {current}" gives
            // default = "{current}". Section titles with capitals and dash rulers do not match.
            var m = Regex.Match(riga, @"^(?<nome>[a-z][a-z0-9]*)\s{2,}(?<valore>\S.*)$", RegexOptions.ExplicitCapture, TempoRegex);
            if (m.Success)
            {
                nome = m.Groups["nome"].Value;
                campi[nome] = m.Groups["valore"].Value.Trim();
            }
            else if (nome.Length > 0 && char.IsWhiteSpace(riga[0]) && riga.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                campi[nome] += " " + riga.Trim();
            }
            else
            {
                // Any other line ends the current field, so later indented lines are not glued to
                // a field from an earlier section.
                nome = "";
            }
        }
        return campi;
    }

    /// <summary>
    /// Builds the reason shown when a read fails. If the program did not start, it returns a fixed
    /// sentence. Otherwise it returns the first non-blank trimmed line of the output, or a fallback
    /// sentence when there is none.
    /// </summary>
    private static string Motivo(EsitoComando? r)
    {
        if (r is null || !r.Avviato) return Loc.T("il programma di Windows che la legge non è partito", "the Windows program that reads it didn't start");
        var prima = (r.Uscita ?? "")
            .Replace("\r", "")
            .Split('\n')
            .Select(x => x.Trim())
            .FirstOrDefault(x => x.Length > 0) ?? "";
        return prima.Length > 0 ? prima : Loc.T("Windows non ha detto il motivo", "Windows didn't say why");
    }

    /// <summary>
    /// Gives the long sentence for a defect. It is used for the dialog list and for PassiFatti and
    /// PassiNonRiusciti.
    /// </summary>
    public static string InParole(DifettoAvvio d) => d switch
    {
        DifettoAvvio.SenzaVocePredefinita => Loc.T("All'accensione Windows non ha una scelta predefinita: può fermarsi su un menu o su un errore. BraleTra rimette questo Windows come scelta predefinita.", "At power-on Windows has no default choice: it may stop on a menu or an error. BraleTra sets this Windows back as the default."),
        DifettoAvvio.FuoriDalMenu => Loc.T("Questo Windows non compare nel menu di avvio. BraleTra lo rimette nel menu.", "This Windows doesn't appear in the boot menu. BraleTra puts it back in the menu."),
        DifettoAvvio.SempreProvvisoria => Loc.T("Windows è impostato per partire sempre in modalità provvisoria (niente driver normali, rete spesso assente). BraleTra lo fa ripartire normale.", "Windows is set to always start in safe mode (no normal drivers, often no network). BraleTra makes it start normally again."),
        DifettoAvvio.RipristinoSpento => Loc.T("Se un avvio non riesce, Windows non prova a ripararsi da solo: la riparazione automatica è spenta. BraleTra la riaccende.", "If a start fails, Windows doesn't try to repair itself: automatic repair is off. BraleTra turns it back on."),
        DifettoAvvio.ErroriIgnorati => Loc.T("Windows ignora gli avvii non riusciti e non propone la riparazione. BraleTra rimette il comportamento normale.", "Windows ignores failed starts and doesn't offer repair. BraleTra restores the normal behavior."),
        DifettoAvvio.AmbienteDiRipristinoSpento => Loc.T("L'ambiente di ripristino di Windows è spento: se un giorno Windows non partisse, non comparirebbero le opzioni per ripararlo. BraleTra lo riaccende.", "The Windows recovery environment is off: if Windows ever failed to start, the options to repair it wouldn't appear. BraleTra turns it back on."),
        _ => "",
    };

    /// <summary>
    /// One bullet line per defect, in the order of the list.
    /// </summary>
    private static string Elenco(IEnumerable<DifettoAvvio> difetti) =>
        string.Join("\n", difetti.Select(d => "• " + InParole(d)));

    /// <summary>
    /// Three cases: unreadable leads to the reread title, defects lead to the repair title, and
    /// none leads to the title for saving a copy only.
    /// </summary>
    public string DomandaPerLaConferma()
    {
        var s = LeggiPerLaConferma();
        if (!s.Letto) return Loc.T("La configurazione di avvio non si legge", "The boot configuration can't be read");
        return s.Difetti.Count > 0
            ? Loc.T("Riparare l'avvio di Windows?", "Repair Windows startup?") : Loc.T("Salvare una copia della configurazione di avvio?", "Save a copy of the boot configuration?");
    }

    public string PulsantePerLaConferma()
    {
        var s = LeggiPerLaConferma();
        if (!s.Letto) return Loc.T("Riprova a leggere", "Try reading again");
        return s.Difetti.Count > 0 ? Loc.T("Ripara l'avvio", "Repair startup") : Loc.T("Salva la copia", "Save the copy");
    }

    /// <summary>
    /// Appended only when the recovery environment is off and Winre.wim is missing.
    /// TestoPerLaConferma adds it only for a successful read.
    /// </summary>
    private static string NotaSenzaImmagine(StatoAvvio s) => s.AmbienteSenzaImmagine
        ? "\n\n" + Loc.T("Da sapere: l'ambiente di ripristino di Windows è spento e il suo file (Winre.wim) non c'è, quindi da qui non si riaccende. Lo rimette un aggiornamento importante di Windows o la chiavetta di installazione di Windows.", "Good to know: the Windows recovery environment is off and its file (Winre.wim) is missing, so it can't be turned on from here. A major Windows update or the Windows installation drive puts it back.") : "";


    public string TestoPerLaConferma()
    {
        var s = LeggiPerLaConferma();
        return TestoDellaConferma(s) + (s.Letto ? NotaSenzaImmagine(s) : "");
    }

    /// <summary>
    /// The same three cases as the title. The no-defect text adds the recovery-environment clause
    /// only when reagentc reported it as definitely on.
    /// </summary>
    private static string TestoDellaConferma(StatoAvvio s)
    {
        if (!s.Letto)
        {
            return Loc.T("Windows non ha lasciato leggere la sua configurazione di avvio ({0}). Senza leggerla BraleTra non giudica e non tocca niente: premendo il pulsante riprova solo a leggerla. Se Windows non riuscisse proprio a partire, la riparazione si fa da fuori, con la chiavetta di installazione di Windows (Ripristina il computer, poi Ripristino all'avvio).", "Windows didn't let its boot configuration be read ({0}). Without reading it BraleTra doesn't judge and touches nothing: pressing the button only tries to read it again. If Windows couldn't start at all, the repair is done from outside, with the Windows installation drive (Repair your computer, then Startup Repair).", s.PercheNonLetto);
        }
        if (s.Difetti.Count == 0)
        {
            return Loc.T("Controllato adesso: l'avvio di Windows è in ordine. Questo Windows è la scelta predefinita e sta nel menu di avvio, non parte in modalità provvisoria, la riparazione automatica è accesa{0}. Non c'è niente da riparare.\n\nSi può salvare una copia della configurazione di avvio: è la rete di sicurezza se un giorno qualcosa la rovinasse. Salvarla non cambia niente.", "Checked just now: Windows startup is in order. This Windows is the default and is in the boot menu, it doesn't start in safe mode, automatic repair is on{0}. There is nothing to repair.\n\nA copy of the boot configuration can be saved: it's the safety net in case something ever damaged it. Saving it changes nothing.", s.AmbienteDiRipristinoAcceso == true ? Loc.T(" e l'ambiente di ripristino di Windows è acceso", " and the Windows recovery environment is on") : "");
        }
        return Loc.T("Controllato adesso, nella configurazione di avvio di Windows:\n{0}\n\nPrima di toccare, BraleTra salva una copia completa della configurazione di avvio: senza quella copia non cambia niente. Poi corregge solo questi punti e rilegge. Le correzioni valgono dal prossimo avvio.\n\nAttenzione: si tocca la parte che fa partire Windows. Non spegnere il computer finché non finisce (pochi secondi). Se il disco è cifrato con BitLocker, la protezione si sospende per un solo riavvio, come fanno gli aggiornamenti di Windows: tieni comunque a portata la chiave di ripristino. Se sul computer ci sono altri sistemi, o la configurazione l'ha impostata chi amministra il computer, conviene chiedere prima.\n\nDa “Cosa è cambiato” si rimettono le scelte cambiate (modalità provvisoria, riparazione automatica, errori ignorati, ambiente di ripristino); un guasto che impediva a Windows di partire, una volta sistemato, non si rimette. La copia salvata resta nel computer.", "Checked just now, in the Windows boot configuration:\n{0}\n\nBefore touching anything, BraleTra saves a full copy of the boot configuration: without that copy nothing changes. Then it fixes only these points and reads again. The fixes apply from the next start.\n\nCaution: this touches the part that starts Windows. Don't turn off the computer until it finishes (a few seconds). If the drive is encrypted with BitLocker, protection is suspended for a single restart, as Windows updates do: keep the recovery key at hand anyway. If there are other systems on the computer, or the configuration was set by whoever administers the computer, it's best to ask first.\n\nFrom “What changed” the changed choices can be put back (safe mode, automatic repair, ignored errors, recovery environment); a fault that kept Windows from starting, once fixed, is not put back. The saved copy stays on the computer.", Elenco(s.Difetti));
    }

    /// <summary>
    /// Every exit of Ripara passes through here. Clearing _perLaConferma makes the next dialog read
    /// again instead of showing the state from before the repair.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        Ultima = e;
        _perLaConferma = null;
        if (!e.Riuscita)
        {
            Log.Warn("avvio-windows", e.Testo);
        }
        else
        {
            Log.Info("avvio-windows", e.Testo);
        }
        return e;
    }

    /// <summary>
    /// Exceptions from the progress callback are swallowed, so a failing display cannot stop Ripara
    /// or Annulla midway between commands.
    /// </summary>
    private static void Di(Action<string>? avanzamento, string testo)
    {
        try { avanzamento?.Invoke(testo); } catch { }
    }

    /// <summary>
    /// The name is the prefix, a dash, the time from Adesso in yyyyMMdd-HHmmss with invariant
    /// culture, and ".bcd". Any failure, including one to create the folder, ends as "", and
    /// callers treat "" as a reason not to touch anything.
    /// </summary>
    private string Copia(string nome)
    {
        try { Directory.CreateDirectory(_cartellaCopie); } catch { }
        var file = Path.Combine(_cartellaCopie, nome + "-" + Adesso().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bcd");
        var r = _mondo.Esegui("bcdedit.exe", new[] { "/export", file }, TempoBcdedit);
        // The copy is accepted only if bcdedit reported success and the file exists with a size
        // above zero.
        return r.Ok && _mondo.FileEsiste(file) && _mondo.GrandezzaFile(file) > 0 ? file : "";
    }

    /// <summary>
    /// Prima del ritocco: il disco di sistema è cifrato con BitLocker? Se sì la sua protezione
    /// si sospende per un riavvio (manage-bde), perché cambiare l'avvio con la protezione accesa
    /// potrebbe far chiedere la chiave di ripristino all'accensione. "" se si può andare avanti,
    /// altrimenti perché non si tocca (e niente è cambiato).
    /// </summary>
    private string BitLockerPronto(Action<string>? avanzamento)
    {
        // null means the state is unknown, and the answer is then to refuse. Only the value 1
        // leads to a suspension, and any other value lets the work proceed without one.
        var protezione = _mondo.ProtezioneBitLocker(_disco);
        if (protezione is null)
        {
            return Loc.T("Non si è potuto leggere se il disco è protetto da BitLocker: senza saperlo l'avvio non si tocca, perché all'accensione Windows potrebbe chiedere la chiave di ripristino. Riprova fra poco.", "It couldn't be read whether the drive is protected by BitLocker: without knowing, the boot configuration is left alone, because at startup Windows could ask for the recovery key. Try again shortly.");
        }
        if (protezione != 1) return "";
        Di(avanzamento, Loc.T("Sospensione di BitLocker per un riavvio…", "Suspending BitLocker for one restart…"));
        // -RebootCount 1 limits the suspension to the next restart. A failure here is returned as
        // the reason to stop, before any correction is sent.
        var g = _mondo.Esegui("manage-bde.exe", new[] { "-protectors", "-disable", _disco, "-RebootCount", "1" }, 60000);
        return g.Ok ? ""
            : Loc.T("Il disco è protetto da BitLocker e la protezione non si è potuta sospendere ({0}): cambiare l'avvio adesso potrebbe far chiedere la chiave di ripristino all'accensione.", "The drive is protected by BitLocker and protection couldn't be suspended ({0}): changing startup now could make the computer ask for the recovery key at power-on.", g.Motivo("avvio-windows", "manage-bde"));
    }

    /// <summary>
    /// I comandi che correggono un difetto. Con la modalità provvisoria si toglie anche
    /// safebootalternateshell, se c'era.
    /// </summary>
    internal static IEnumerable<(string file, string[] args)> Comandi(DifettoAvvio d, StatoAvvio s)
    {
        // Lazily yields the commands for one defect. SenzaVocePredefinita and FuoriDalMenu give
        // one bcdedit command each, and AmbienteDiRipristinoSpento gives reagentc /enable.
        switch (d)
        {
            case DifettoAvvio.SenzaVocePredefinita:
                yield return ("bcdedit.exe", new[] { "/default", "{current}" });
                break;
            case DifettoAvvio.FuoriDalMenu:
                // /addlast puts {current} at the end of the existing displayorder and leaves the
                // other entries in place.
                yield return ("bcdedit.exe", new[] { "/displayorder", "{current}", "/addlast" });
                break;
            case DifettoAvvio.SempreProvvisoria:
                yield return ("bcdedit.exe", new[] { "/deletevalue", "{current}", "safeboot" });
                // safebootalternateshell is removed only when Giudica saw it, and always after
                // safeboot.
                if (s.ConShellAlternativa) yield return ("bcdedit.exe", new[] { "/deletevalue", "{current}", "safebootalternateshell" });
                break;
            case DifettoAvvio.RipristinoSpento:
                // Removes the field instead of setting a value. Giudica only flags a value
                // starting with "No", so a missing field passes the reread.
                yield return ("bcdedit.exe", new[] { "/deletevalue", "{current}", "recoveryenabled" });
                break;
            case DifettoAvvio.ErroriIgnorati:
                yield return ("bcdedit.exe", new[] { "/deletevalue", "{current}", "bootstatuspolicy" });
                break;
            case DifettoAvvio.AmbienteDiRipristinoSpento:
                yield return ("reagentc.exe", new[] { "/enable" });
                break;
        }
    }

    /// <summary>
    /// The order is read, export a copy, check for defects, BitLocker, correct, read again. Every
    /// early exit happens before any correction command, so no path changes the configuration
    /// without a saved copy. With no defects, the copy is still saved and BitLocker is never
    /// checked.
    /// </summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        var e = new EsitoRiparazioneGuaio();
        Di(avanzamento, Loc.T("Lettura della configurazione di avvio…", "Reading the boot configuration…"));
        var prima = Leggi();
        if (!prima.Letto)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("La configurazione di avvio non si è potuta leggere ({0}): BraleTra non l'ha toccata. Se Windows non riuscisse proprio a partire, la riparazione si fa con la chiavetta di installazione di Windows (Ripristina il computer, poi Ripristino all'avvio).", "The boot configuration couldn't be read ({0}): BraleTra didn't touch it. If Windows couldn't start at all, the repair is done with the Windows installation drive (Repair your computer, then Startup Repair).", prima.PercheNonLetto);
            return Finisci(e);
        }
        Di(avanzamento, Loc.T("Copia della configurazione di avvio…", "Saving a copy of the boot configuration…"));
        var copia = Copia("avvio");
        if (copia.Length == 0)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Non avviata: la copia della configurazione di avvio non è riuscita, e senza quella copia l'avvio non si tocca. Niente è cambiato.", "Not started: saving a copy of the boot configuration didn't work, and without that copy startup isn't touched. Nothing changed.");
            return Finisci(e);
        }
        if (prima.Difetti.Count == 0)
        {
            e.Riuscita = true;
            e.Testo = Loc.T("L'avvio di Windows è in ordine: niente da riparare, niente è cambiato. Copia della configurazione di avvio salvata in {0}.", "Windows startup is in order: nothing to repair, nothing changed. Copy of the boot configuration saved in {0}.", copia);
            return Finisci(e);
        }
        var bitlocker = BitLockerPronto(avanzamento);
        if (bitlocker.Length > 0)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Non avviata: {0} L'avvio non è stato toccato. La copia della configurazione è in {1}.", "Not started: {0} Startup wasn't touched. The copy of the configuration is in {1}.", bitlocker, copia);
            return Finisci(e);
        }
        // The result records whether reagentc /enable succeeded. Registra uses it to decide
        // whether an undo may disable the environment again.
        var accesoDalConsenso = Correggi(prima, avanzamento);
        Di(avanzamento, Loc.T("Nuova lettura della configurazione di avvio…", "Reading the boot configuration again…"));
        // The second read uses the normal time limits and does not use the dialog cache.
        Concludi(e, prima, Leggi(), copia, accesoDalConsenso);
        return Finisci(e);
    }

    /// <summary>Manda i comandi per ogni difetto; true se l'ambiente di ripristino l'abbiamo
    /// riacceso noi senza errori.</summary>
    private bool Correggi(StatoAvvio prima, Action<string>? avanzamento)
    {
        var ambienteAcceso = false;
        foreach (var d in prima.Difetti)
        {
            Di(avanzamento, d == DifettoAvvio.AmbienteDiRipristinoSpento
                ? Loc.T("Accensione dell'ambiente di ripristino di Windows…", "Turning on the Windows recovery environment…")
                : Loc.T("Correzione della configurazione di avvio…", "Fixing the boot configuration…"));
            // A defect counts as sent only if every one of its commands returned Ok. A failure is
            // logged and the loop moves on to the next defect instead of stopping.
            var riuscito = true;
            foreach (var (file, args) in Comandi(d, prima))
            {
                var r = _mondo.Esegui(file, args, string.Equals(file, "reagentc.exe", StringComparison.Ordinal) ? TempoReagentc : TempoBcdedit);
                if (!r.Ok)
                {
                    riuscito = false;
                    Log.Warn("avvio-windows", file + " " + string.Join(" ", args) + ": " + r.Motivo("avvio-windows", file));
                }
            }
            if (riuscito && d == DifettoAvvio.AmbienteDiRipristinoSpento) ambienteAcceso = true;
        }
        return ambienteAcceso;
    }

    /// <summary>Confronta prima e dopo, registra ciò che è stato sistemato e scrive l'esito.</summary>
    private void Concludi(EsitoRiparazioneGuaio e, StatoAvvio prima, StatoAvvio dopo, string copia, bool ambienteAccesoDaNoi)
    {
        // A defect is fixed only if the reread worked and no longer reports it. For the recovery
        // environment, reagentc must also answer "on" clearly. For example, if /info fails
        // afterwards, the state is null, so the environment goes into mancati.
        var sistemati = prima.Difetti
            .Where(d => dopo.Letto && !dopo.Difetti.Contains(d)
                && (d != DifettoAvvio.AmbienteDiRipristinoSpento || dopo.AmbienteDiRipristinoAcceso == true))
            .ToList();
        var mancati = prima.Difetti.Except(sistemati).ToList();
        e.PassiFatti.AddRange(sistemati.Select(InParole));
        e.PassiNonRiusciti.AddRange(mancati.Select(InParole));
        // Success needs both a readable reread and every earlier defect gone. If the reread fails,
        // sistemati is empty and Riuscita is false.
        e.Riuscita = dopo.Letto && mancati.Count == 0;
        if (sistemati.Count > 0)
        {
            // An entry is recorded only when something was fixed, so a failure that changed
            // nothing leaves no "What changed" entry.
            e.Voce = Registra(prima, sistemati, copia, ambienteAccesoDaNoi);
        }
        var fatti = string.Join(" ", sistemati.Select(Corto));
        var nonFatti = string.Join(" ", mancati.Select(Corto));
        // The undo sentence is added only when a recorded entry exists and reports itself as
        // undoable.
        var annullabile = e.Voce is not null && e.Voce.Annullabile ? Loc.T(" Da “Cosa è cambiato” si rimette com'era.", " It can be put back from “What changed”.") : "";
        if (e.Riuscita)
        {
            e.Testo = Loc.T("Fatto, riletto: {0} Vale dal prossimo avvio. Copia della configurazione di prima in {1}.", "Done, checked again: {0} It applies from the next start. Copy of the previous configuration in {1}.", fatti, copia) + annullabile;
        }
        else if (!dopo.Letto)
        {
            e.Testo = Loc.T("Correzioni mandate, ma la configurazione di avvio non si è potuta rileggere: non si può dire se sono andate. Copia di prima in {0}.", "Fixes sent, but the boot configuration couldn't be read again: it can't be said whether they worked. Copy from before in {0}.", copia) + annullabile;
        }
        else
        {
            e.Testo = (sistemati.Count > 0
                    ? Loc.T("Riletto. Sistemato: {0} ", "Checked again. Fixed: {0} ", fatti)
                    : Loc.T("Riletto: niente è cambiato. ", "Checked again: nothing changed. "))
                + Loc.T("Non sistemato: {0}{1} Copia della configurazione di prima in {2}.", "Not fixed: {0}{1} Copy of the previous configuration in {2}.",
                    nonFatti,
                    mancati.Contains(DifettoAvvio.AmbienteDiRipristinoSpento)
                        ? Loc.T(" L'ambiente di ripristino di solito non si accende quando manca il suo file (Winre.wim): lo rimette la chiavetta di installazione di Windows o un aggiornamento di Windows.", " The recovery environment usually doesn't turn on when its file (Winre.wim) is missing: the Windows installation drive or a Windows update puts it back.")
                        : "",
                    copia)
                + annullabile;
        }
        // The entry is recorded before the result text exists, so its Esito is filled in here
        // afterwards.
        if (e.Voce is not null)
        {
            e.Voce.Esito = e.Testo;
        }
    }

    /// <summary>
    /// Short sentence for a defect, joined into the final result text and the list of what was
    /// fixed.
    /// </summary>
    public static string Corto(DifettoAvvio d) => d switch
    {
        DifettoAvvio.SenzaVocePredefinita => Loc.T("Questo Windows è di nuovo la scelta predefinita.", "This Windows is the default again."),
        DifettoAvvio.FuoriDalMenu => Loc.T("Questo Windows è di nuovo nel menu di avvio.", "This Windows is back in the boot menu."),
        DifettoAvvio.SempreProvvisoria => Loc.T("Windows non parte più in modalità provvisoria.", "Windows no longer starts in safe mode."),
        DifettoAvvio.RipristinoSpento => Loc.T("La riparazione automatica è accesa.", "Automatic repair is on."),
        DifettoAvvio.ErroriIgnorati => Loc.T("Gli avvii non riusciti non vengono più ignorati.", "Failed starts are no longer ignored."),
        DifettoAvvio.AmbienteDiRipristinoSpento => Loc.T("L'ambiente di ripristino di Windows è acceso.", "The Windows recovery environment is on."),
        _ => "",
    };

    /// <summary>La scelta predefinita e il menu di avvio non si rimettono come prima.</summary>
    internal static bool SiRimette(DifettoAvvio d) =>
        d != DifettoAvvio.SenzaVocePredefinita && d != DifettoAvvio.FuoriDalMenu;

    /// <summary>
    /// Builds Dati. "file" is the copy, "sistemati" lists every fixed defect and "da-rimettere"
    /// lists those that can be undone, all as comma-joined enum names, such as
    /// "SempreProvvisoria,RipristinoSpento". When nothing can be undone, Ripristino is "", and
    /// Annulla then refuses the entry.
    /// </summary>
    private VoceCura? Registra(StatoAvvio prima, List<DifettoAvvio> sistemati, string copia, bool ambienteAccesoDaNoi)
    {
        // Da rimettere indietro quel che si è corretto, tranne ciò che non si rimette (vedi SiRimette)
        // e l'ambiente di ripristino se non l'abbiamo acceso noi.
        var daRimettere = sistemati.Where(SiRimette).Where(d => d != DifettoAvvio.AmbienteDiRipristinoSpento || ambienteAccesoDaNoi).ToList();
        var dati = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["file"] = copia,
            ["sistemati"] = string.Join(",", sistemati),
            ["da-rimettere"] = string.Join(",", daRimettere),
        };
        // The original safeboot value, Minimal for example, is stored so that the undo restores
        // that exact value.
        if (daRimettere.Contains(DifettoAvvio.SempreProvvisoria))
        {
            dati["safeboot"] = prima.ValoreProvvisoria;
            // Only the presence of this key matters: ComandiDellAnnullo checks ContainsKey and
            // always sets "yes".
            if (prima.ConShellAlternativa) dati["safebootalternateshell"] = "yes";
        }
        if (daRimettere.Contains(DifettoAvvio.ErroriIgnorati))
        {
            dati["bootstatuspolicy"] = prima.ValoreErrori;
        }

        // Failures of the registry are logged and turn into null. The repair keeps its result, but
        // it has no entry and so cannot be undone.
        try
        {
            return _registro?.Registra(new VoceCura
            {
                Chiave = "avvio.windows-ripara",
                Cosa = Loc.T("Avvio di Windows riparato (copia della configurazione di prima salvata)", "Windows startup repaired (copy of the previous configuration saved)"),
                Ripristino = daRimettere.Count > 0 ? RipristinoAvvio : "",
                Dati = dati,
                Riuscita = true,
            });
        }
        catch (Exception e)
        {
            Log.Warn("avvio-windows", "registro delle cure: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reverses the corrections defect by defect. SenzaVocePredefinita and FuoriDalMenu yield
    /// nothing here, because Registra never puts them into da-rimettere.
    /// </summary>
    internal static IEnumerable<(string file, string[] args)> ComandiDellAnnullo(DifettoAvvio d, IDictionary<string, string> dati)
    {
        switch (d)
        {
            case DifettoAvvio.SempreProvvisoria:
                // If safeboot was not saved or is blank, Valore falls back to "Minimal".
                yield return ("bcdedit.exe", new[] { "/set", "{current}", "safeboot", Valore(dati, "safeboot", "Minimal") });
                if (dati.ContainsKey("safebootalternateshell")) yield return ("bcdedit.exe", new[] { "/set", "{current}", "safebootalternateshell", "yes" });
                break;
            case DifettoAvvio.RipristinoSpento:
                // Always set to "No", because Registra does not save the original recoveryenabled
                // text.
                yield return ("bcdedit.exe", new[] { "/set", "{current}", "recoveryenabled", "No" });
                break;
            case DifettoAvvio.ErroriIgnorati:
                // Falls back to IgnoreAllFailures when no value was saved.
                yield return ("bcdedit.exe", new[] { "/set", "{current}", "bootstatuspolicy", Valore(dati, "bootstatuspolicy", "IgnoreAllFailures") });
                break;
            case DifettoAvvio.AmbienteDiRipristinoSpento:
                yield return ("reagentc.exe", new[] { "/disable" });
                break;
        }
    }

    /// <summary>
    /// A missing value and a blank value both give the fallback.
    /// </summary>
    private static string Valore(IDictionary<string, string> dati, string nome, string seManca) =>
        dati.TryGetValue(nome, out var v) && !string.IsNullOrWhiteSpace(v) ? v : seManca;

    /// <summary>
    /// La frase che descrive l'annullo: cosa torna com'era e, se servono, la predefinita e il
    /// menu che non si rimettono.
    /// </summary>
    public static string FraseDellAnnulla(VoceCura voce)
    {
        // Lists what goes back from da-rimettere. It adds the sentence about the default and the
        // menu when sistemati contains either of them, even though neither is ever put back.
        var da = Elenco(voce, "da-rimettere");
        var difettoEreditato = Elenco(voce, "sistemati").Any(d => !SiRimette(d));
        var composizione = string.Join("\n", da.Select(d => "• " + ComeTorna(d)));
        return Loc.T("Tornano com'erano prima della riparazione:\n{0}\n\nVale dal prossimo avvio.", "These go back to how they were before the repair:\n{0}\n\nIt applies from the next start.", composizione) + (difettoEreditato ? " " + NonSiRimettono() : "");
    }

    /// <summary>La scelta predefinita e il menu di avvio, che l'annullo non rimette.</summary>
    private static string NonSiRimettono() => Loc.T("La scelta predefinita e il menu di avvio non si rimettono come prima: senza, Windows non parte.", "The default choice and the boot menu are not put back as before: without them, Windows doesn't start.");

    /// <summary>Come torna una scelta rimessa dall'annullo.</summary>
    private static string ComeTorna(DifettoAvvio d) => d switch
    {
        DifettoAvvio.SempreProvvisoria => Loc.T("Windows torna a partire sempre in modalità provvisoria.", "Windows goes back to always starting in safe mode."),
        DifettoAvvio.RipristinoSpento => Loc.T("La riparazione automatica torna spenta.", "Automatic repair goes back off."),
        DifettoAvvio.ErroriIgnorati => Loc.T("Gli avvii non riusciti tornano a essere ignorati.", "Failed starts go back to being ignored."),
        DifettoAvvio.AmbienteDiRipristinoSpento => Loc.T("L'ambiente di ripristino di Windows torna spento.", "The Windows recovery environment goes back off."),
        _ => "",
    };

    /// <summary>
    /// Undo runs in this order: validate the entry, read, check for later changes, export a copy,
    /// BitLocker, commands, read again. A refusal (Rifiutata) is for entries that have nothing to
    /// undo or were overtaken by later changes. Plain failures are for read, copy or BitLocker
    /// problems.
    /// </summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        var da = Elenco(voce, "da-rimettere");
        if (voce is null || !voce.Annullabile || !string.Equals(voce.Ripristino, RipristinoAvvio, StringComparison.Ordinal) || da.Count == 0)
        {
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        }
        var adesso = Leggi();
        if (!adesso.Letto)
        {
            return new EsitoCura { Riuscita = false, Testo = Loc.T("La configurazione di avvio non si legge adesso ({0}): non si rimette niente.", "The boot configuration can't be read now ({0}): nothing is put back.", adesso.PercheNonLetto) };
        }
        // If any defect due to be put back is already present again, someone changed the
        // configuration after the repair. For example, safeboot set again by hand stops the whole
        // undo.
        if (da.Any(d => adesso.Difetti.Contains(d)))
        {
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Annullo non fatto: la configurazione di avvio è stata cambiata dopo la riparazione, e resta com'è.", "Undo not done: the boot configuration was changed after the repair, and stays as it is.") };
        }
        // A separate copy with the prefix "prima-dell-annullo" keeps the state from just before
        // the undo. The copy from the repair stays untouched.
        var copia = Copia("prima-dell-annullo");
        if (copia.Length == 0)
        {
            return new EsitoCura { Riuscita = false, Testo = Loc.T("Annullo non fatto: la copia della configurazione di adesso non è riuscita, e senza quella l'avvio non si tocca.", "Undo not done: saving the current configuration didn't work, and without it startup isn't touched.") };
        }
        var bitlocker = BitLockerPronto(null);
        if (bitlocker.Length > 0)
        {
            return new EsitoCura { Riuscita = false, Testo = Loc.T("Annullo non fatto: {0}", "Undo not done: {0}", bitlocker) };
        }
        foreach (var d in da)
        {
            // A failed command is logged and the loop carries on. The reread decides what actually
            // went back.
            foreach (var (file, args) in ComandiDellAnnullo(d, voce.Dati))
            {
                var r = _mondo.Esegui(file, args, string.Equals(file, "reagentc.exe", StringComparison.Ordinal) ? TempoReagentc : TempoBcdedit);
                if (!r.Ok)
                {
                    Log.Warn("avvio-windows", "annullo " + file + " " + string.Join(" ", args) + ": " + r.Motivo("avvio-windows", file));
                }
            }
        }
        // Clearing the cache makes a dialog opened after the undo read the configuration again.
        _perLaConferma = null;
        var dopo = Leggi();
        // Undoing succeeds when the defect reappears. If the reread fails, restano is empty and
        // the result is partial.
        var restano = da.Where(d => dopo.Letto && dopo.Difetti.Contains(d)).ToList();
        var tutto = restano.Count == da.Count;
        // The entry is marked as undone only when every defect went back. After a partial undo the
        // entry stays open.
        if (tutto) _registro?.SegnaAnnullata(voce.Id);
        var recano = Elenco(voce, "sistemati").Any(d => !SiRimette(d)) ? " " + NonSiRimettono() : "";
        return new EsitoCura
        {
            Riuscita = tutto,
            Testo = (tutto
                ? Loc.T("Rimesso com'era, riletto: {0} Vale dal prossimo avvio.", "Put back as it was, checked again: {0} It applies from the next start.", string.Join(" ", da.Select(ComeTorna)))
                : Loc.T("Rimesso solo in parte, riletto: {0} Il resto non è tornato com'era.", "Only partly put back, checked again: {0} The rest didn't go back.", restano.Count > 0 ? string.Join(" ", restano.Select(ComeTorna)) : Loc.T("niente è tornato com'era.", "nothing went back."))) + recano + " " + Loc.T("Copia della configurazione di subito prima dell'annullo in {0}.", "Copy of the configuration from just before the undo in {0}.", copia),
        };
    }

    /// <summary>
    /// Parses a comma-joined list from Dati, trimming entries and dropping empty ones. Names that
    /// do not parse are skipped. A null entry, null Dati or a missing or blank key gives an empty
    /// list.
    /// </summary>
    internal static List<DifettoAvvio> Elenco(VoceCura voce, string nome)
    {
        var lista = new List<DifettoAvvio>();
        if (voce?.Dati is null || !voce.Dati.TryGetValue(nome, out var t) || string.IsNullOrWhiteSpace(t)) return lista;
        foreach (var p in t.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Enum.TryParse<DifettoAvvio>(p, out var d)) lista.Add(d);
        }
        return lista;
    }
}
