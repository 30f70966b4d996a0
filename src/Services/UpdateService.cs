using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

public sealed class UpdateService
{
    // Quanto winget puo' restare senza rispondere prima di essere fermato.
    private const int WingetTimeoutMs = 300_000;

    /// <summary>Cosa resta di un tentativo interrotto. Una cosa sola conosce
    /// questa frase, in modo che "sembra un fallimento" e "spiega il motivo"
    /// non possano piu' dirsi cose diverse.</summary>
    internal const string FraseInterrotto =
        "winget non ha risposto entro il tempo massimo ed e' stato interrotto.";
    // Quanto puo' durare al massimo un aggiornamento, anche se winget continua
    // a scrivere qualcosa.
    private const int WingetAggiornaMassimoMs = 3_600_000;
    private (int gia, int aChiesti, int inCima) _note;
    private static System.Collections.Generic.List<UpdateItem>? _ultimoElenco;

    public const string ElencoNonLetto = "Elenco non letto:";

    /// <summary>winget lo rende quando un <c>upgrade</c> non trova nulla da fare:
    /// -1978335212 (0x8A15002C), <c>APPINSTALLER_CLI_ERROR_NO_APPLICABLE_UPGRADE</c>.
    /// Letto com'è non dice nulla, ma l'ha detto winget.</summary>
    internal const int CodiceNessunPacchetto = -1978335212;

    /// <summary>Quanto si aspetta, dopo un aggiornamento, che Windows riporti la
    /// versione nuova: di piu' quando winget ha risposto male, di meno quando
    /// ha risposto bene.</summary>
    internal const int AttesaDopoUnErroreMs = 30_000;
    internal const int AttesaDopoUnOkMs = 15_000;
    private const int PassoDellAttesaMs = 5000;

    /// <summary>Se l'esito e' quello di un winget fermato perche' non rispondeva.</summary>
    internal static bool EInterrotto(string esito) =>
        !string.IsNullOrEmpty(esito) && esito.Contains(FraseInterrotto, StringComparison.Ordinal);

    /// <summary>Che winget ci sia.</summary>
    public bool IsWingetAvailable()
    {
        // Dal servizio winget puo' metterci molto a partire: se e' partito ma
        // non ha risposto in tempo, c'e' comunque.
        var r = ProcessRunner.Run("winget", new[] { "--version" }, PassoDellAttesaMs, false, null);
        // If winget started but hit the time limit, it still counts as present.
        return WingetPresente(!r.StartFailed, r.TimedOut, r.Ok);
    }

    /// <summary>Se winget e' li': ha risposto, oppure si e' avviato ma ha
    /// atteso troppo.</summary>
    internal static bool WingetPresente(bool avviato, bool tempoScaduto, bool ok)
        => ok || (avviato && tempoScaduto);

    public async Task<List<UpdateItem>> GetAvailableUpdatesAsync()
    {
        var (lista, grezzo) = await GetAvailableUpdatesConGrezzoAsync();
        if (SembraUnFallimento(grezzo))
            throw new InvalidOperationException(grezzo.Trim());
        return lista;
    }


    /// <summary>L'elenco e il grezzo resi insieme. Il grezzo serve a chi deve
    /// spiegare cosa ha detto winget.</summary>
    public async Task<(List<UpdateItem> Lista, string Grezzo)> GetAvailableUpdatesConGrezzoAsync()
    {
        // --source winget: senza, winget interroga anche lo Store, che senza
        // Internet fallisce.
        var elenco = new[] { "upgrade", "--source", "winget" };
        var (grezzo, codice, comeUtente) = await WingetComeUtenteAsync(elenco, null);
        // When the user run is not available, the list is read with this process's own account,
        // and no package is marked as per-user.
        if (comeUtente == null) (grezzo, codice) = await RunWingetConCodiceAsync(elenco);
        var perUtente = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var utenteDellElenco = comeUtente?.Utente ?? "";

        // Un tentativo fallito o interrotto resta un fallimento in chiaro, e
        // non torna come "nessun aggiornamento".
        if (SembraUnFallimento(grezzo))
        {
            // The per-user set is replaced even on failure, so ids from an earlier list do not
            // stay marked.
            Scambia(perUtente, utenteDellElenco);
            return (new List<UpdateItem>(), grezzo);
        }


        var lista = InterpretaElenco(grezzo, codice);
        // Usciti senza elenco e senza che winget lo dicesse: le colonne non si
        // leggono, e "tutto aggiornato" qui sarebbe mentire. Lo diciamo.
        if (lista is null)
        {
            Log.Warn("aggiornamenti", $"elenco di winget non riconosciuto (codice 0x{codice:X8}): {UltimaRiga(grezzo)}");
            Scambia(perUtente, utenteDellElenco);
            return (new List<UpdateItem>(), ElencoNonLetto + " " + grezzo);
        }

        // E in piu' quali sono installati solo per l'account al computer:
        // letti come l'utente, con la sua sessione.
        if (comeUtente != null && lista.Count > 0)
        {
            // The scope-user list is read only when the list was read as the user and is not
            // empty. If this read fails, no package is marked as per-user.
            var (grezzoIo, codiceIo, esitoIo) =
                await WingetComeUtenteAsync([.. elenco, "--scope", "user"], null);
            var spoi = esitoIo != null && !SembraUnFallimento(grezzoIo) ? InterpretaElenco(grezzoIo, codiceIo) : null;
            foreach (var id in SoloDellUtente(lista, spoi)) perUtente.Add(id);
        }
        Scambia(perUtente, utenteDellElenco);

        // Quel che winget propone puo' essere gia' installato: si toglie se
        // Windows riporta gia' la versione proposta.
        var n = lista.Count;
        // The per-user set is computed from the list before anything is removed, so it can name
        // items that are then filtered out.
        lista = SenzaQuelliGiaAggiornati(lista, LeggiVersioni);
        if (lista.Count < n) Log.Info("aggiornamenti",
            "tolti dall'elenco perche' Windows riporta gia' la versione nuova: " + (n - lista.Count));
        Annota(grezzo, lista);

        Log.Info("aggiornamenti", comeUtente == null
            ? "elenco letto come amministratore (utente al computer non disponibile)"
            : $"elenco letto come {comeUtente.Utente}, solo suoi: {perUtente.Count}");
        return (lista, grezzo);
    }

    /// <summary>Le note dell'ultimo elenco letto.</summary>
    public (int gia, int aChiesti, int inCima) UltimeNote { get { lock (_porta) return _note; } }

    /// <summary>Annunciato ogni volta che un elenco e' stato letto.</summary>
    public event Action<List<UpdateItem>>? ElencoLetto;

    /// <summary>L'elenco dell'ultimo giro, per la sessione.</summary>
    public static void RicordaElenco(IEnumerable<UpdateItem>? lista, DateTime quando)
    {
        lock (_ultimoLock)
        {
            _ultimoElenco = lista is null ? null : [.. lista];
            _ultimoQuando = quando;
        }
    }

    /// <summary>L'elenco di oggi, se lo sappiamo. Mai uno interrogato ieri —
    /// quei pacchetti possono esser stati aggiornati stamattina, mandare ad
    /// aggiornarli di nuovo li ripeterebbe. Nessuna rilettura se manca.</summary>
    public static IReadOnlyList<UpdateItem>? ElencoDiOggi(DateTime adesso)
    {
        lock (_ultimoLock)
            return _ultimoElenco is not null && _ultimoQuando.Date == adesso.Date
                ? [.. _ultimoElenco] : null;
    }

    /// <summary>Quello di oggi se c'è, altrimenti lo si legge qui.</summary>
    public static IReadOnlyList<UpdateItem>? ElencoDiOggiOLeggi()
    {
        var oggi = ElencoDiOggi(DateTime.Now);
        if (oggi is not null) return oggi;
        var s = new UpdateService();
        if (!s.IsWingetAvailable()) return null;
        // This blocks the calling thread until the list has been read.
        var (lista, grezzo) = s.GetAvailableUpdatesConGrezzoAsync().GetAwaiter().GetResult();
        return SembraUnFallimento(grezzo) ? null : lista;
    }

    private void Annota(string grezzo, List<UpdateItem> lista)
    {
        RicordaElenco(lista, DateTime.Now);
        var (g, chiesti) = NoteDellElenco(grezzo);
        var altre = ContaDelleAltreTabelle(grezzo);
        lock (_porta) _note = (g, chiesti, altre);
        // A subscriber's exception is logged, not rethrown, so reading the list still succeeds.
        try { ElencoLetto?.Invoke(lista); }
        catch (Exception e) { Log.Warn("aggiornamenti", "elenco annunciato: " + e.Message); }
    }

    /// <summary>Le due note che winget premette all'elenco — "aggiornamenti
    /// inclusi da provenienza sconosciuta" e "aggiornamenti bloccati" — come
    /// numeri. Stanno in righe di cui l'elenco non sa nulla (non sono una
    /// tabella), e senza questa letta si perdono.</summary>
    internal static (int gia, int aChiesti) NoteDellElenco(string grezzo)
    {
        int gia = 0, chiesti = 0;
        foreach (var l in Righe(grezzo ?? ""))
        {
            var m = Regex.Match(l, @"\d+");
            if (!m.Success) continue;
            // Each line takes its first number. The line about --include-unknown fills the first
            // count, and the line about pins fills the second. If several lines match, the last
            // one wins.
            if (l.Contains("--include-unknown", StringComparison.OrdinalIgnoreCase)) gia = int.Parse(m.Value);
            else if (l.Contains("winget pin", StringComparison.OrdinalIgnoreCase)
                  || l.Contains("--include-pinned", StringComparison.OrdinalIgnoreCase)) chiesti = int.Parse(m.Value);
        }
        return (gia, chiesti);
    }

    /// <summary>Quanti pacchetti ci sono nelle tabelle che winget disegna dopo
    /// la prima.</summary>
    internal static int ContaDelleAltreTabelle(string grezzo)
    {
        InterpretaElenco(grezzo, 0, out var resto);
        int altre = 0;
        // Each round must shrink the rest. If a pass gives an empty list or leaves the text no
        // shorter, the loop stops, so repeated junk cannot spin it forever.
        while (resto.Length > 0)
        {
            var pezzo = InterpretaElenco(resto, 0, out var dopo);
            if (pezzo is null || pezzo.Count == 0 || dopo.Length >= resto.Length) break;
            altre += pezzo.Count;
            resto = dopo;
        }
        return altre;
    }

    private void Scambia(HashSet<string> perUtente, string utente)
    {
        lock (_porta)
        {
            _perUtente.Clear();
            _perUtente.UnionWith(perUtente);
            _utenteDellElenco = utente;
        }
    }

    /// <summary>Perche' un pacchetto non si aggiorna da qui; vuoto se non c'e' motivo.</summary>
    public string MotivoNonAggiornato(string id)
    {
        lock (_porta) return _motivi.TryGetValue(id ?? "", out var m) ? m : "";
    }

    public static string FraseSoloDiUnAltro(string utente) =>
        Loc.T("è installato solo per {0} e si aggiorna quando è quell'account a usare il computer.",
            "it's installed only for {0} and is updated when that account is using the computer.", utente);

    /// <summary>Se gli argomenti sono quelli di un aggiornamento di un pacchetto.</summary>
    internal static bool EUnAggiornamento(string[]? args) =>
        args != null && args.Length != 0 && string.Equals(args[0], "upgrade", StringComparison.Ordinal)
        && Array.IndexOf(args, "--id") > 0;

    private readonly System.Collections.Generic.Dictionary<string, string> _motivi =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _porta = new();
    private readonly HashSet<string> _perUtente = new(StringComparer.OrdinalIgnoreCase);
    private string _utenteDellElenco = "";
    private readonly Dictionary<string, string> _confermati = new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.Threading.Lock _ultimoLock = new();
    private static DateTime _ultimoQuando = DateTime.MinValue;

    /// <summary>Esegue winget come l'utente al computer: un aggiornamento ha
    /// piu' tempo di un elenco.</summary>
    internal static System.Func<string[], Action<string>?, ComeUtenteAlComputer.Esito?>? ComeUtente { get; set; } =
        (args, riga) => !EUnAggiornamento(args)
            ? ComeUtenteAlComputer.Esegui(WingetPerLUtente(), args, 300_000, riga)
            : ComeUtenteAlComputer.Esegui(WingetPerLUtente(), args, WingetAggiornaMassimoMs, riga, null, default, null, WingetTimeoutMs);

    internal static System.Func<string>? UtenteDiBraleTra { get; set; } = () => {
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().Name; }
        catch { return ""; }
    };

    /// <summary>Da dove si aggiorna un pacchetto: come l'utente al computer,
    /// come amministratore, o non da qui.</summary>
    public enum StradaAggiornamento { ComeUtente, ComeAmministratore, NonDaQui }

    /// <summary>Il winget da lanciare per l'utente al computer.</summary>
    private static string WingetPerLUtente() => ProcessRunner.RisolviWinget();

    private static async Task<(string Grezzo, int Codice, ComeUtenteAlComputer.Esito? Esito)> WingetComeUtenteAsync(
        string[] args, Action<string>? riga)
    {
        ComeUtenteAlComputer.Esito? r;
        try { r = await Task.Run(() => ComeUtente!.Invoke(args, riga)); } catch (Exception e) {
            Log.Warn("aggiornamenti", "winget come utente: " + e.Message); return ("", -1, null); }
        if (r == null || r.NonDisponibile || !r.Avviato) {
            Log.Info("aggiornamenti", "winget come utente non disponibile: " + (r?.Motivo));
            return ("", -1, null); }
        // Da qui in poi l'esito E' definitivo, e qualunque sia, l'elenco lo legge il
        // metodo chiamante con InterpretaElenco: su un codice diverso da zero esce
        // null e l'elenco segna «non letto».
        if (r.TempoScaduto) return (FraseInterrotto, -1, r);
        return (r.Uscita ?? "", r.Codice, r);
    }

    /// <summary>Fra i da fare quelli che compaiono anche nell'elenco letto
    /// come l'utente con "--scope user": installati solo per il suo account.</summary>
    internal static List<string> SoloDellUtente(IEnumerable<UpdateItem> tutti, IEnumerable<UpdateItem>? suoi)
    {
        if (suoi == null) return new List<string>();
        var ids = new HashSet<string>(suoi.Where(u => u is not null && !string.IsNullOrEmpty(u.Id)).Select(u => u.Id),
            StringComparer.OrdinalIgnoreCase);
        return (tutti ?? Enumerable.Empty<UpdateItem>()).Where(u => u is not null && ids.Contains(u.Id)).Select(u => u.Id).ToList();
    }

    public static StradaAggiornamento Strada(bool soloDellUtente, bool utenteDisponibile,
        string utenteDellElenco, string utenteDiBraleTra)
    {
        // Packages not installed only for the user are always updated as administrator. A per-user
        // package with no session goes through here only when the list belongs to this account, or
        // to no known one.
        if (!soloDellUtente) return StradaAggiornamento.ComeAmministratore;
        if (utenteDisponibile) return StradaAggiornamento.ComeUtente;
        // Si fa da qui solo del proprio account. Se l'elenco viene di uno
        // diverso, eseguire qui lo installerebbe a chi non l'ha richiesto:
        // si dice dove ritrovarlo.
        var proprio = string.IsNullOrEmpty(utenteDellElenco)
            || string.Equals(utenteDellElenco, utenteDiBraleTra, StringComparison.OrdinalIgnoreCase);
        return proprio ? StradaAggiornamento.ComeAmministratore : StradaAggiornamento.NonDaQui;
    }

    internal static List<UpdateItem>? InterpretaElenco(string grezzo, int codice)
        => InterpretaElenco(grezzo, codice, out _);

    /// <summary>Dall'elenco di winget gli aggiornamenti da proporre, oppure null
    /// se quel che abbiamo letto non conta nulla come elenco: il codice di
    /// errore e basta, o testo senza nemmeno una riga che dica dov'e' la
    /// colonna dell'id e dove quella della versione corrente.</summary>
    /// <summary><paramref name="resto"/> e' quel che viene dopo le righe buone
    /// di questa tabella: winget ne disegna altre, una dietro l'altra.</summary>
    internal static List<UpdateItem>? InterpretaElenco(string grezzo, int codice, out string resto)
    {
        resto = "";
        // Empty output is an empty list only when the exit code is 0 or CodiceNessunPacchetto. Any
        // other code returns null, so a silent failure is never read as "all up to date".
        if (string.IsNullOrWhiteSpace(grezzo))
            return codice == 0 || codice == CodiceNessunPacchetto
                ? new List<UpdateItem>() : null;
        var righe = Righe(grezzo);
        // winget disegna la riga dei trattini SOTTO i nomi delle colonne.
        var linea = Array.FindIndex(righe, l => IsDashLine(l.Trim()));
        // Zero means the header would be the very first line, and minus one means no dashes at
        // all. Either way there is no header above the dashes, so the header-by-name parse is
        // tried instead.
        if (linea <= 0)
        {
            var provati = ParseUpgradeOutput(grezzo);
            if (provati.Count > 0) return provati;
            return codice == 0 || codice == CodiceNessunPacchetto
                ? new List<UpdateItem>() : null;
        }
        var restensione = righe[linea - 1];
        // Con quattro o cinque parole nell'intestazione, le colonne sono dove
        // cominciano le parole, in qualunque lingua.
        var probe = InizioDelleParole(restensione);
        List<UpdateItem> lista;
        int resoDatatore;
        if (probe.Length == 4 || probe.Length == 5)
            lista = Righe(righe, linea + 1, probe[1], probe[2], probe[3],
                probe.Length == 5 ? probe[4] : -1, out resoDatatore);
        else
        {
            // Il cammino storico: le colonne cercate per nome.
            var idCol = FindWordStart(restensione, "Id", "ID");
            var versionCol = FindWordStart(restensione, "Versione", "Version");
            var availableCol = FindWordStart(restensione, "Disponibile", "Available");
            if (idCol < 0 || versionCol < 0 || availableCol < 0) return null;
            lista = Righe(righe, linea + 1, idCol, versionCol, availableCol,
                FindWordStart(restensione, "Origine", "Source"), out resoDatatore);
        }
        // The rest starts at the first line this table could not read. ContaDelleAltreTabelle uses
        // it to walk the tables drawn after the first one.
        resto = resoDatatore < righe.Length ? string.Join("\n", righe, resoDatatore, righe.Length - resoDatatore) : "";
        return lista;
    }

    /// <summary>Dove comincia ogni parola della riga: il posto delle colonne di
    /// winget.</summary>
    internal static int[] InizioDelleParole(string? riga)
    {
        var inizi = new List<int>();
        for (var i = 0; i < (riga ?? "").Length; i++)
            if (riga![i] != ' ' && (i == 0 || riga[i - 1] == ' ')) inizi.Add(i);
        return inizi.ToArray();
    }

    /// <summary>Le righe del testo, senza i disegni della rotellina che winget
    /// riscrive con un ritorno a capo.</summary>
    private static string[] Righe(string output) =>
        Regex.Replace(output, @"[\\\|\/\-]+\r(?!\n)", "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

    private static System.Collections.Generic.List<UpdateItem> Righe(string[] righe, int da,
        int idCol, int versionCol, int availableCol, int sourceCol, out int fine)
    {
        var lista = new List<UpdateItem>();
        fine = righe.Length;
        for (var j = da; j < righe.Length; j++)
        {
            if (IsDashLine(righe[j].Trim())) continue;
            var riga = RigaDellaTabella(j);
            // Una riga che non si legge, seguita da una che si legge, e' un
            // nome che winget ha tirato a capo: si salta.
            if (riga is null && lista.Count > 0 && !string.IsNullOrWhiteSpace(righe[j])
                && j + 1 < righe.Length && !IsDashLine(righe[j + 1].Trim())
                && RigaDellaTabella(j + 1) is not null)
            { Log.Warn("aggiornamenti", "riga di winget non letta (colonne spostate), saltata: " + righe[j].Trim()); continue; }
            // Blank lines before the first row are skipped. A blank line after rows have been read
            // ends the table, and that line becomes the start of the rest.
            if (lista.Count == 0 && string.IsNullOrWhiteSpace(righe[j])) continue;
            if (riga is null) { fine = j; break; }
            lista.Add(riga);
        }
        return lista;

        UpdateItem? RigaDellaTabella(int k)
        {
            var linea = righe[k];
            // A line shorter than the available-version column gives all fields empty, so it is
            // rejected as a row rather than sliced out of range.
            var corta = linea.Length < availableCol;
            var name = corta ? "" : SliceAndTrim(linea, 0, idCol);
            var id = corta ? "" : SliceAndTrim(linea, idCol, versionCol);
            var currentVersion = corta ? "" : SliceAndTrim(linea, versionCol, availableCol);
            var end = sourceCol > availableCol ? sourceCol : linea.Length;
            var availableVersion = corta ? "" : SliceAndTrim(linea, availableCol, Math.Min(end, linea.Length));
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id)
                || string.IsNullOrWhiteSpace(availableVersion) || id.Contains(' ')) return null;
            // Una riga seguita da trattini e' l'intestazione della tabella dopo.
            if (k + 1 < righe.Length && IsDashLine(righe[k + 1].Trim())) return null;
            return new UpdateItem { Name = name, Id = id, CurrentVersion = currentVersion, AvailableVersion = availableVersion };
        }
    }

    public static bool SembraUnFallimento(string? grezzo)
    {
        if (string.IsNullOrWhiteSpace(grezzo)) return false;
        var t = grezzo.TrimStart();
        return t.StartsWith("Impossibile avviare", StringComparison.OrdinalIgnoreCase) ||
               t.StartsWith("winget non ha risposto", StringComparison.OrdinalIgnoreCase) ||
               t.StartsWith("Errore:", StringComparison.OrdinalIgnoreCase) ||
               t.StartsWith(ElencoNonLetto, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string> AggiornaConWingetAsync(string? id, Action<string>? riga = null)
    {
        var argomenti = new[]
        {
            "upgrade", "--id", id ?? "", "--exact", "--source", "winget",
            "--accept-source-agreements", "--accept-package-agreements"
        };
        riga ??= _ => { };
        try {
            // Le righe si raccolgono mentre arrivano, perche' una che non arriva
            // mai non si raccoglie.
            var raccolte = new System.Text.StringBuilder();
            // Chi e' solo dell'utente lo dice l'elenco: si aggiorna come lui,
            // con la sua sessione, se c'e'.
            bool perUtente; string? utenteDellElenco;
            // The per-user flag and the list's user are copied under the lock. After that, the
            // update runs on these copies even if Scambia replaces them.
            lock (_porta) { perUtente = _perUtente.Contains(id ?? ""); utenteDellElenco = _utenteDellElenco; }
            if (perUtente)
            {
                Action<string> lavoro = linea =>
                {
                    // The copy is capped at about 20_000 characters, and drawing lines are left
                    // out. Every line still goes to riga.
                    if (!EDisegnoDiAvanzamento(linea) && raccolte.Length < 20_000) raccolte.AppendLine(linea);
                    riga!(linea);
                };
                var (grezzoUtente, codiceUtente, esito) = await WingetComeUtenteAsync(argomenti, lavoro);
                switch (Strada(soloDellUtente: true, utenteDisponibile: esito != null,
                        utenteDellElenco ?? "", UtenteDiBraleTra?.Invoke() ?? ""))
                {
                    case StradaAggiornamento.ComeUtente:
                        // esito cannot be null here, because Strada returns ComeUtente only when
                        // utenteDisponibile is true.
                        if (esito!.TempoScaduto) return FraseInterrotto;
                        return codiceUtente == 0 ? raccolte.ToString()
                            : "Errore: winget ha risposto con il codice 0x" + codiceUtente.ToString("X8") + ". " + UltimaRiga(raccolte.ToString());
                    case StradaAggiornamento.NonDaQui:
                        var motivo = FraseSoloDiUnAltro(utenteDellElenco!);
                        lock (_porta) _motivi[id ?? ""] = motivo;
                        return "Errore: " + motivo;
                    // The fallback clears the lines already collected, so the administrator run
                    // does not mix in the user attempt's output.
                    default: raccolte.Clear(); break; // si aggiorna da qui, come sempre
                }
            }
            var r = await Task.Run(() => ProcessRunner.RunReadingLinesFinoAlSilenzio("winget", argomenti, linea =>
            {
                if (!EDisegnoDiAvanzamento(linea) && raccolte.Length < 20_000) raccolte.AppendLine(linea);
                riga(linea);
            }, WingetTimeoutMs, WingetAggiornaMassimoMs, System.Text.Encoding.UTF8));
            if (r.StartFailed) return "Impossibile avviare winget.";
            if (r.TimedOut) return FraseInterrotto;
            var grezzo = raccolte + (string.IsNullOrWhiteSpace(r.StdErr) ? "" : "\n" + r.StdErr);
            return r.ExitCode == 0 ? grezzo
                : "Errore: winget ha risposto con il codice 0x" + r.ExitCode.ToString("X8") + ". " + UltimaRiga(grezzo);
        } catch (Exception e) { return "Errore: " + e.Message; }
    }

    /// <summary>Il "perche'" di un esito, detto in parole. Un codice esadecimale
    /// letto cosi' com'e' non dice a nessuno dove guardare.</summary>
    public static string MotivoLeggibile(string? esito)
    {
        var t = (esito ?? "").Trim();
        if (t.StartsWith("winget non ha risposto", StringComparison.OrdinalIgnoreCase))
            return Loc.T("winget non ha risposto entro cinque minuti ed è stato fermato", "winget didn't answer within five minutes and was stopped");
        if (t.StartsWith("Impossibile avviare", StringComparison.OrdinalIgnoreCase))
            return Loc.T("winget non è partito", "winget didn't start");
        // This removes the 7 characters of "Errore:" before matching the code format.
        if (t.StartsWith("Errore:", StringComparison.OrdinalIgnoreCase)) t = t[7..].Trim();

        var m = Regex.Match(t, @"^winget ha risposto con il codice (0x[0-9A-Fa-f]{8})\.\s*(.*)$", RegexOptions.Singleline);
        if (m.Success)
        {
            // L'ultima riga di winget, tradotta se e' un codice che conosciamo.
            var tradotto = TraduciIlCodice(m.Groups[2].Value.Trim());
            return tradotto.Length > 0 ? tradotto : Loc.T("winget si è fermato con il codice {0}", "winget stopped with code {0}", m.Groups[1].Value);
        }
        return t.Length > 0 ? TraduciIlCodice(t) : Loc.T("winget non ha detto il motivo", "winget didn't say why");
    }

    /// <summary>Un codice di errore, da solo, non dice nulla a nessuno. Se e' un
    /// codice che conosciamo gli diamo davvero il suo nome proprio.</summary>
    internal static string TraduciIlCodice(string riga)
    {
        var m = Regex.Match(riga ?? "", @"^\s*(0x[0-9A-Fa-f]{8})\s*(:.*)?$");
        if (!m.Success) return riga ?? "";
        var codice = "0x" + m.Groups[1].Value[2..].ToUpperInvariant();
        var significato = BraleTra.Services.Risoluzioni.DottoreWindowsUpdate.SignificatoDelCodice(codice);
        // The meaning is capitalised, then shown together with the code in upper case.
        return significato.Length > 0 ? Loc.T("{0} (codice {1})", "{0} (code {1})", char.ToUpper(significato[0]) + significato[1..], codice) : riga;
    }

    /// <summary>Righe di disegno: una barra che avanza o una rotellina.</summary>
    internal static bool EDisegnoDiAvanzamento(string linea)
    {
        if (string.IsNullOrWhiteSpace(linea)) return true;
        int punti = 0;
        foreach (var c in linea)
            if (c is '█' or '░' or '▒' or '▓' or '-' or '\\' or '|' or '/') punti++;
        // A line counts as drawing when bar or spinner characters make up at least half of its
        // trimmed length. For example "███░░ 50%" has 5 such characters out of 9, and 10 is at
        // least 9, so it counts.
        return punti * 2 >= linea.Trim().Length;
    }

    internal static string UltimaRiga(string testo)
    {
        if (string.IsNullOrWhiteSpace(testo)) return "";
        var righe = testo.Replace("\r", "").Split('\n');
        for (var i = righe.Length - 1; i >= 0; i--)
        {
            var r = righe[i].Trim();
            // Lines of three characters or fewer, and drawing lines, are skipped, so the last line
            // that says something is returned.
            if (r.Length > 3 && !EDisegnoDiAvanzamento(r)) return r;
        }
        return "";
    }

    /// <summary>Se il pacchetto e' il motore .NET su cui gira questo programma,
    /// quando il motore non sta dentro la cartella dell'app.</summary>
    internal static bool EIlMotoreDiBraleTra(string? id)
        => !MotoreDentroLApp(AppContext.BaseDirectory) && EIlMotoreDiBraleTra(id, Environment.Version.Major);

    /// <summary>Se la cartella contiene il proprio motore .NET, riconosciuto da
    /// <c>hostfxr.dll</c>.</summary>
    internal static bool MotoreDentroLApp(string? cartella)
        => !string.IsNullOrEmpty(cartella) && File.Exists(Path.Combine(cartella, "hostfxr.dll"));

    /// <summary>Se l'id di pacchetto e' il runtime .NET di quella versione principale.</summary>
    internal static bool EIlMotoreDiBraleTra(string? id, int major)
    {
        if (string.IsNullOrEmpty(id)) return false;
        return id.Equals("Microsoft.DotNet.DesktopRuntime." + major, StringComparison.OrdinalIgnoreCase)
            || id.Equals("Microsoft.DotNet.Runtime." + major, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tutto quel che l'elenco propone, uno dopo l'altro, il motore .NET
    /// ultimo.</summary>
    public async Task<string> UpdateAllAsync()
    {
        var (lista, grezzo) = await GetAvailableUpdatesConGrezzoAsync();
        // Un elenco fallito non e' "nessun aggiornamento".
        if (SembraUnFallimento(grezzo))
            return grezzo;
        var esiti = new System.Text.StringBuilder();
        // OrderBy is stable, so the runtime this program uses moves to the end and the others keep
        // their order.
        foreach (var u in OrdineDiAggiornamento(lista))
        {
            var esito = await UpdateOneAsync(u.Id);
            esiti.AppendLine(u.Id + ": " + (SembraUnFallimento(esito) ? UltimaRiga(esito) : "ok"));
        }
        return esiti.Length > 0 ? esiti.ToString() : "nessun aggiornamento";
    }

    /// <summary>L'ordine per il giro intero: il motore di questo programma per ultimo.</summary>
    public static List<UpdateItem> OrdineDiAggiornamento(IEnumerable<UpdateItem>? elenco)
        => (elenco ?? Enumerable.Empty<UpdateItem>()).Where(u => u is not null)
            .OrderBy(u => EIlMotoreDiBraleTra(u!.Id)).ToList();

    /// <summary>Come ProcessRunner.Run, con il codice di uscita oltre che la
    /// voce: a zero un elenco vuoto e' «niente da fare», altrimenti e' un errore.</summary>
    private async Task<(string Uscita, int Codice)> RunWingetConCodiceAsync(string[] arguments)
    {
        try {
            var r = await Task.Run(() =>
                ProcessRunner.Run("winget", arguments, WingetTimeoutMs, false, System.Text.Encoding.UTF8));
            if (r.StartFailed) return ("Impossibile avviare winget.", -1);
            if (r.TimedOut) return (FraseInterrotto, -1);
            return (string.IsNullOrWhiteSpace(r.StdErr) ? r.StdOut : r.StdOut + "\n" + r.StdErr, r.ExitCode);
        } catch (Exception e) { return ("Errore: " + e.Message, -1); }
    }

    private static List<UpdateItem> ParseUpgradeOutput(string output)
    {
        // Senza riga di trattini: le colonne si cercano per nome nell'intestazione.
        var items = new List<UpdateItem>();
        if (string.IsNullOrWhiteSpace(output)) return items;

        var lines = Righe(output);
        int headerLineIdx = -1;
        int nameCol = -1, idCol = -1, versionCol = -1, availableCol = -1, sourceCol = -1;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Lines shorter than 20 characters cannot be the header here.
            if (line.Length < 20) continue;
            var hasName = ContainsWord(line, "Id");
            var hasVersion = ContainsWord(line, "Versione") || ContainsWord(line, "Version");
            if (hasName && hasVersion) { headerLineIdx = i; break; }
        }

        if (headerLineIdx < 0) return items;

        var header = lines[headerLineIdx];
        nameCol = FindWordStart(header, "Id");
        idCol = nameCol;
        versionCol = FindWordStart(header, "Versione", "Version");
        availableCol = FindWordStart(header, "Disponibile", "Available");
        sourceCol = FindWordStart(header, "Origine", "Source");
        if (idCol < 0 || versionCol < 0 || availableCol < 0) return items;

        for (var i = headerLineIdx + 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line) || IsDashLine(line)) continue;
            // A row shorter than the available-version column is skipped without being sliced.
            if (line.Length < availableCol) continue;
            try
            {
                var name = SliceAndTrim(line, 0, idCol);
                var id = SliceAndTrim(line, idCol, versionCol);
                var currentVersion = SliceAndTrim(line, versionCol, availableCol);
                var end = sourceCol > availableCol ? sourceCol : line.Length;
                var availableVersion = SliceAndTrim(line, availableCol, Math.Min(end, line.Length));

                if (!string.IsNullOrWhiteSpace(name) &&
                    !string.IsNullOrWhiteSpace(id) &&
                    !string.IsNullOrWhiteSpace(availableVersion) &&
                    !id.Contains(' '))
                {
                    items.Add(new UpdateItem { Name = name, Id = id, CurrentVersion = currentVersion, AvailableVersion = availableVersion });
                }
            }
            catch { }
        }
        return items;
    }

    private static bool ContainsWord(string s, string word)
    {
        var idx = 0;
        while ((idx = s.IndexOf(word, idx, StringComparison.Ordinal)) >= 0)
        {
            var boundaryStart = idx == 0 || s[idx - 1] == ' ';
            var end = idx + word.Length;
            var boundaryEnd = end == s.Length || s[end] == ' ';
            if (boundaryStart && boundaryEnd) return true;
            idx = end;
        }
        return false;
    }

    private static int FindWordStart(string s, params string[] words)
    {
        foreach (var word in words)
        {
            var idx = 0;
            while ((idx = s.IndexOf(word, idx, StringComparison.Ordinal)) >= 0)
            {
                var boundaryStart = idx == 0 || s[idx - 1] == ' ';
                var end = idx + word.Length;
                var boundaryEnd = end == s.Length || s[end] == ' ';
                if (boundaryStart && boundaryEnd) return idx;
                idx = end;
            }
        }
        return -1;
    }

    private static bool IsDashLine(string s)
    {
        if (s.Length < 5) return false;
        var dashCount = s.Count(c => c == '-');
        var spaceCount = s.Count(c => c == ' ');
        // A line is a rule when it has at least five dashes and at most one character that is
        // neither a dash nor a space.
        return dashCount >= 5 && (dashCount + spaceCount) >= s.Length - 1;
    }

    private static string SliceAndTrim(string s, int start, int end)
    {
        if (start < 0) start = 0;
        if (end > s.Length) end = s.Length;
        if (end <= start) return "";
        return s.Substring(start, end - start).Trim();
    }

    internal Func<string, Action<string>?, Task<string>>? AggiornaPerProva { get; set; }

    /// <summary>La versione che il PC porta addosso davvero, dopo un
    /// aggiornamento (<see cref="UpdateOneAsync"/>).
    /// Vuoto se non ne abbiamo alcuna confermata.</summary>
    public string ConfermatoDaWindows(string id)
    {
        lock (_porta) return _confermati.TryGetValue(id ?? "", out var v) ? v : "";
    }

    public async Task<string> UpdateOneAsync(string id, Action<string>? riga = null)
    {
        // An earlier confirmation for this id is removed first, so a stale one cannot outlive this
        // attempt.
        lock (_porta) _confermati.Remove(id ?? "");
        // Della versione di questo pacchetto conosciamo quella di prima *solo* se la
        // vede l'elenco di oggi: mai quella di ieri o piu' vecchia.
        var cercato = ElencoDiOggi(DateTime.Now)
            ?.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        var nome = cercato?.Name ?? "";
        var prima = nome.Length > 0 ? LeggiSenzaCadere(nome) : [];
        var esito = AggiornaPerProva != null
            ? await AggiornaPerProva(id ?? "", riga ?? (_ => { })).ConfigureAwait(false)
            : await AggiornaConWingetAsync(id, riga).ConfigureAwait(false);
        if (cercato == null || prima.Count == 0) return esito;
        // Interrotto, non partito o non da qui: non c'e' nulla da confermare.
        if (EInterrotto(esito) || NonEPartito(esito) || MotivoNonAggiornato(id ?? "").Length > 0) return esito;
        var fallito = SembraUnFallimento(esito);
        // Anche quando winget dice di aver fallito, Windows puo' riportare la
        // versione nuova poco dopo: la si aspetta.
        var attesa = fallito ? AttesaDopoUnErroreMs : AttesaDopoUnOkMs;
        var confermato = await AspettaLaVersioneAsync(nome, prima, cercato.AvailableVersion, attesa).ConfigureAwait(false);
        // When the wait finds nothing, winget's own result is returned unchanged, whether it was
        // success or failure.
        if (confermato.Length == 0) return esito;
        lock (_porta) _confermati[id ?? ""] = confermato;
        // A success stays as it is. Only a failure is rewritten, into "Updated", when Windows
        // shows the newer version.
        if (!fallito) return esito;
        Log.Info("aggiornamenti", "esito corretto dalla versione installata: "
            + id + " e' alla " + confermato + " (winget: " + UltimaRiga(esito) + ")");
        return Loc.T("Aggiornato: Windows riporta la versione {0}.", "Updated: Windows reports version {0}.", confermato);
    }

    private static bool NonEPartito(string esito)
        => (esito ?? "").TrimStart().StartsWith("Impossibile avviare", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyList<string> LeggiSenzaCadere(string nome)
    {
        try { return LeggiVersioni(nome) ?? Array.Empty<string>(); }
        catch (Exception e)
        {
            Log.Warn("aggiornamenti", "versione installata non letta: " + e.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>Le versioni del pacchetto come Windows le ha, dal registro dei
    /// programmi installati. Vuoto se non ne ha nessuna.</summary>
    internal Func<string, IReadOnlyList<string>> LeggiVersioni { get; set; } = nome =>
        VersioniPerNome(ProgrammiNelRegistro(), nome);

    /// <summary>Quanto si aspetta tra un controllo e l'altro.</summary>
    internal Func<int, Task> Pausa { get; set; } = ms => Task.Delay(ms);

    /// <summary>Aspetta, al massimo <paramref name="massimoMs"/>, che la versione
    /// installata di <paramref name="nome"/> salga rispetto a <paramref name="prima"/>
    /// o raggiunga <paramref name="attesa"/>. Vuoto se non succede.</summary>
    internal async Task<string> AspettaLaVersioneAsync(string nome, IReadOnlyList<string> prima, string? attesa, int massimoMs)
    {
        var aspettato = 0;
        while (true)
        {
            var ora = VersioneSalita(prima, LeggiSenzaCadere(nome), attesa);
            // The read comes before the check against the time limit, so there is always at least
            // one read. The waiting is counted in steps of PassoDellAttesaMs, so 30_000 gives up
            // to 7 reads.
            if (ora.Length > 0 || aspettato >= massimoMs) return ora;
            await Pausa(PassoDellAttesaMs).ConfigureAwait(false);
            aspettato += PassoDellAttesaMs;
        }
    }

    /// <summary>-1 se <paramref name="a"/> e' piu' vecchia di <paramref name="b"/>,
    /// 0 se uguali, 1 se piu' nuova; <see langword="null"/> se una delle due non
    /// ha numeri.</summary>
    public static int? ConfrontaVersioni(string? a, string? b)
    {
        var ca = Pezzi(a); var cb = Pezzi(b);
        if (ca is null || cb is null) return null;
        // Missing parts count as zero, so "1.2" and "1.2.0" compare equal and "1.10" is newer than
        // "1.9".
        for (var i = 0; i < Math.Max(ca.Count, cb.Count); i++)
        {
            long x = i < ca.Count ? ca[i] : 0, y = i < cb.Count ? cb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    private static List<long>? Pezzi(string? versione)
    {
        var pezzi = new List<long>();
        long cifra = -1;
        foreach (var c in versione ?? "")
        {
            if (c is >= '0' and <= '9')
            {
                cifra = (cifra < 0 ? 0 : cifra) * 10 + (c - '0');
                // A run of digits above 10^12 makes the whole version unreadable (null). This
                // keeps the value within a long.
                if (cifra > 1_000_000_000_000L) return null;
            }
            else if (cifra >= 0)
            {
                pezzi.Add(cifra);
                cifra = -1;
            }
        }
        if (cifra >= 0) pezzi.Add(cifra);
        // A string with no digits gives null, so ConfrontaVersioni returns null and each "is >= 0"
        // test against it is false.
        return pezzi.Count > 0 ? pezzi : null;
    }

    /// <summary>La versione piu' alta fra quelle <paramref name="adesso"/> installate,
    /// se tutte raggiungono <paramref name="attesa"/> o se e' salita rispetto a
    /// <paramref name="prima"/>; altrimenti vuoto.</summary>
    internal static string VersioneSalita(IReadOnlyList<string>? prima, IReadOnlyList<string>? adesso, string? attesa)
    {
        if (adesso is null || adesso.Count == 0) return "";
        var alta = PiuAlta(adesso); if (alta.Length == 0) return "";
        // If every installed copy has reached the proposed version, the highest one is confirmed.
        // Otherwise the update counts only if the highest version now is above the highest seen
        // before. For example, before 1.2, now 1.3 and 1.2, proposed 1.4: the result is "1.3".
        if (adesso.All(v => ConfrontaVersioni(v, attesa) is >= 0)) return alta;
        var altaPrima = PiuAlta(prima);
        return altaPrima.Length > 0 && ConfrontaVersioni(alta, altaPrima) is > 0 ? alta : "";
    }

    private static string PiuAlta(IReadOnlyList<string>? versioni)
    {
        string miglior = "";
        foreach (var v in versioni ?? Array.Empty<string>())
            if (Pezzi(v) != null && (miglior.Length == 0 || ConfrontaVersioni(v, miglior) is > 0)) miglior = v;
        return miglior;
    }

    /// <summary>Dall'elenco del giro toglie chi sul PC c'e' gia', di quella
    /// versione o piu' avanti.</summary>
    internal static List<UpdateItem> SenzaQuelliGiaAggiornati(
        IEnumerable<UpdateItem> elenco, Func<string, IReadOnlyList<string>> leggi)
    {
        var tenuti = new List<UpdateItem>();
        foreach (var u in elenco ?? Enumerable.Empty<UpdateItem>())
        {
            if (u is null) continue;
            IReadOnlyList<string> installate;
            try { installate = leggi(u.Name ?? "") ?? Array.Empty<string>(); } catch { installate = Array.Empty<string>(); }
            // An item is dropped only when Windows reports at least one version and every reported
            // copy is at or past the proposed one. A failed read or an unreadable version keeps
            // the item.
            if (installate.Count > 0 && installate.All(v => ConfrontaVersioni(v, u.AvailableVersion) is >= 0)) continue;
            tenuti.Add(u);
        }
        return tenuti;
    }

    /// <summary>Le versioni dei programmi che Windows chiama <paramref name="nome"/>.
    /// Un nome che winget ha troncato con i puntini vale solo se abbastanza
    /// lungo e se conduce a un solo programma.</summary>
    internal static IReadOnlyList<string> VersioniPerNome(IEnumerable<(string Nome, string Versione)> programmi, string? nome)
    {
        var essa = (nome ?? "").Trim();
        if (essa.Length == 0 || programmi is null) return Array.Empty<string>();
        var tutti = programmi.Where(p => !string.IsNullOrWhiteSpace(p.Nome)).ToList();
        var del = tutti.Where(p => string.Equals(p.Nome.Trim(), essa, StringComparison.OrdinalIgnoreCase)).ToList();
        // An exact name match wins and returns every version found under that name, one for each
        // registry root that lists it.
        if (del.Count > 0) return del.Select(p => p.Versione ?? "").ToList();
        if (!essa.EndsWith('…') && !essa.EndsWith("...", StringComparison.Ordinal))
            return Array.Empty<string>();
        var inizio = essa.TrimEnd('…', '.').TrimEnd();
        // A truncated name must keep at least 8 characters after the dots are removed. It must
        // also lead to exactly one distinct program name, otherwise nothing is returned, so a
        // short prefix cannot pick the wrong program.
        if (inizio.Length < 8) return Array.Empty<string>();
        var dietro = tutti.Where(p => p.Nome.Trim().StartsWith(inizio, StringComparison.OrdinalIgnoreCase)).ToList();
        if (dietro.Select(p => p.Nome.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            return Array.Empty<string>();
        return dietro.Select(p => p.Versione ?? "").ToList();
    }

    /// <summary>I programmi installati come li elenca il registro: nome e versione.</summary>
    internal static List<(string Nome, string Versione)> ProgrammiNelRegistro()
    {
        var lista = new List<(string Nome, string Versione)>();
        (RegistryHive Hive, RegistryView Vista)[] radici = {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser,  RegistryView.Default) };
        foreach (var (hive, vista) in radici)
        {
            try
            {
                using var rad = RegistryKey.OpenBaseKey(hive, vista);
                using var ele = rad.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (ele is null) continue;
                foreach (var sotto in ele.GetSubKeyNames())
                    try
                    {
                        using var programma = ele.OpenSubKey(sotto);
                        var nome = programma?.GetValue("DisplayName") as string ?? "";
                        var versione = programma?.GetValue("DisplayVersion") as string ?? "";
                        // Entries without a name or without a version are left out.
                        if (nome.Length > 0 && versione.Length > 0) lista.Add((nome, versione));
                    }
                    catch { }
            }
            catch (Exception e) { Log.Warn("aggiornamenti", "registro dei programmi non letto: " + e.Message); }
        }
        return lista;
    }
}
