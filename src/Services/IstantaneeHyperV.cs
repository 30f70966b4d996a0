using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BraleTra.Services;

/// <summary>Una macchina virtuale con le proprie istantanee, e quanto occupano su disco.</summary>
public sealed record MacchinaConIstantanee(string Nome, string Stato, int Istantanee, long Byte, string Id = "")
{
    public string ByteTesto => CleanupService.FormatBytes(Byte);

    public string IstantaneeTesto => BraleTra.Helpers.Loc.N(Istantanee, "1 istantanea", "{0} istantanee",
                                                            "1 checkpoint", "{0} checkpoints");
}

/// <summary>
/// Un'istantanea di Hyper-V: un punto in cui il disco della macchina virtuale si è
/// fermato e tutto quanto si è scritto dopo è andato in un file a parte, un
/// .avhdx. Quei file non spariscono da soli e su una macchina che vive a lungo
/// possono arrivare a decine di gigabyte.
///
/// Toglierla si chiede a Hyper-V, che unisce i dischi e libera lo spazio:
/// cancellare i file a mano corromperebbe la macchina.
/// </summary>
public sealed class IstantaneaHyperV : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Id { get; init; } = "";
    public string Nome { get; init; } = "";
    public string IdMacchina { get; init; } = "";
    public string NomeMacchina { get; init; } = "";
    public string Padre { get; init; } = "";
    public DateTime Creata { get; init; }
    public long Byte { get; init; }

    /// <summary>Non fa parte della catena che porta allo stato attuale della macchina: toglierla libera davvero il suo file.</summary>
    public bool RamoMorto { get; set; }

    /// <summary>Proposta da togliere: ramo morto, più vecchia di <see cref="IstantaneeHyperV.GiorniPerProporre"/> giorni, con tutte le figlie proposte a loro volta.</summary>
    public bool Proposta { get; set; }

    /// <summary>Ha istantanee figlie: toglierla allora porta via anche loro.</summary>
    public bool HaFiglie { get; set; }

    /// <summary>Da quanti giorni esiste.</summary>
    public int Giorni { get; set; }

    public string ByteTesto => CleanupService.FormatBytes(Byte);
    /// <summary>
    /// A missing date shows as empty text rather than the default date.
    /// </summary>
    public string DataTesto => Creata != default
        ? Creata.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy"), BraleTra.Helpers.Loc.CulturaDelleDate) : "";
    public string Sotto => BraleTra.Helpers.Loc.T("{0} · creata il {1}", "{0} · created on {1}", NomeMacchina, DataTesto);

    public string RamoTesto => RamoMorto
        ? (HaFiglie
            ? BraleTra.Helpers.Loc.T("Non più in uso, con istantanee figlie: si libera tutto solo togliendola insieme alle figlie.",
                                     "No longer in use, with child checkpoints: everything is freed only by removing it together with its children.")
            : BraleTra.Helpers.Loc.T("Non più in uso: non porta allo stato attuale. Toglierla libera tutto il suo file.",
                                     "No longer in use: it does not lead to the current state. Removing it frees its whole file."))
        : BraleTra.Helpers.Loc.T("Fa parte dello stato attuale: Hyper-V la unisce al disco successivo, si libera poco.",
                                 "Part of the current state: Hyper-V merges it into the next disk, little is freed.");

    /// <summary>La spunta, che notifica il proprio cambio a chi la mostra.</summary>
    public bool Scelta
    {
        get => _scelta;
        set => SetProperty(ref _scelta, value);
    }
    private bool _scelta;
}

/// <summary>
/// Quanto è noto di Hyper-V: se è presente, se si può chiedere, e quali macchine hanno istantanee.
///
/// <para>La lettura dice <i>se</i> si sa: senza questo flag l'assenza di istantanee e l'errore si confonderebbero.</para></summary>
public sealed class LetturaIstantanee
{
    public bool Letta { get; set; }
    public bool HyperVAssente { get; set; }
    public bool ServeAmministratore { get; set; }
    public string Errore { get; set; } = "";
    public List<MacchinaConIstantanee> Macchine { get; set; } = new();
    public List<IstantaneaHyperV> Istantanee { get; set; } = new();
    public long ByteTotali => Macchine.Sum(m => m.Byte);
    public int IstantaneeTotali => Macchine.Sum(m => m.Istantanee);
}

/// <summary>
/// Il punto di contatto con Hyper-V: il comando sta dietro a <see cref="IMondoHyperV"/>,
/// qui si legge il suo elenco e si decide.</summary>
public sealed class IstantaneeHyperV
{
    private readonly IMondoHyperV _mondo;

    public IstantaneeHyperV(IMondoHyperV mondo) => _mondo = mondo;

    /// <summary>Dopo quanti giorni un'istantanea di un ramo morto si propone da togliere.
    /// Senza data letta non si propone mai.</summary>
    public const int GiorniPerProporre = 30;

    public LetturaIstantanee Leggi() => Leggi(DateTime.Now);

    public LetturaIstantanee Leggi(DateTime ora)
    {
        var r = new LetturaIstantanee();
        if (!_mondo.HyperVPresente())
        {
            r.HyperVAssente = true;
            return r;
        }

        string json = _mondo.Elenca(out string errore, out _);
        if (json == null)
        {
            // errore can be null when it comes from another IMondoHyperV.
            r.Errore = errore ?? "";
            if (ModuloAssente(errore))
                // Il modulo Hyper-V non si carica: vale come assenza.
                r.HyperVAssente = true;
            else r.ServeAmministratore = !_mondo.Amministratore();
            return r;
        }

        r.Macchine = LeggiJson(json, ora, out var istantanee);
        r.Istantanee = istantanee;
        r.Letta = true;
        return r;
    }

    /// <summary>Il modulo mancante, riconosciuto dal messaggio di PowerShell.</summary>
    internal static bool ModuloAssente(string errore)
        => !string.IsNullOrEmpty(errore)
           && (errore.Contains("Import-Module", StringComparison.OrdinalIgnoreCase)
               || (errore.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) && errore.Contains("modul", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Solo le macchine, senza le istantanee.</summary>
    internal static List<MacchinaConIstantanee> LeggiJson(string json)
        => LeggiJson(json, DateTime.Now, out _);

    /// <summary>Legge l'elenco e ne ricava le macchine con istantanee e, con "Elenco", anche le istantanee, classificate e con quanto occupano.</summary>
    internal static List<MacchinaConIstantanee> LeggiJson(string json, DateTime ora, out List<IstantaneaHyperV> istantanee)
    {
        var lista = new List<MacchinaConIstantanee>();
        istantanee = new List<IstantaneaHyperV>();
        if (string.IsNullOrWhiteSpace(json)) return lista;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A single object is accepted as well as an array, so one machine alone still reads.
            foreach (var el in doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : new List<JsonElement> { doc.RootElement })
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                string nome = el.TryGetProperty("Nome", out var n) ? n.GetString() ?? "" : "";
                string stato = el.TryGetProperty("Stato", out var s) ? s.GetString() ?? "" : "";
                string id = el.TryGetProperty("Id", out var i) && i.ValueKind == JsonValueKind.String
                    ? i.GetString() ?? "" : "";
                int num = el.TryGetProperty("Istantanee", out var q) && q.TryGetInt32(out var v) ? v : 0;
                long byt = el.TryGetProperty("Byte", out var b) && b.TryGetInt64(out var bv) ? bv : 0;

                if (el.TryGetProperty("Elenco", out var lista2))
                {
                    var trovate = LeggiElenco(lista2, id, nome);
                    long attuale = el.TryGetProperty("ByteAttuale", out var ba) && ba.TryGetInt64(out var bAtt) ? bAtt : 0;
                    string padreAttuale = el.TryGetProperty("Attuale", out var pr) && pr.ValueKind == JsonValueKind.String ? pr.GetString() ?? "" : "";
                    Classifica(trovate, padreAttuale, ora);
                    // The count comes from the checkpoints actually read, not from the reported
                    // total. Entries without a valid Id were dropped, so the figure matches what
                    // can be removed.
                    num = trovate.Count;
                    // Space is the machine's current .avhdx disks plus each checkpoint's own
                    // files. The script counts each path only once. Example: 2 GB current plus
                    // checkpoints of 5 GB and 3 GB gives 10 GB.
                    byt = attuale + trovate.Sum(x => x.Byte);
                    // Checkpoints of a machine with no name are not listed, matching the machine
                    // itself being left out below.
                    if (!string.IsNullOrWhiteSpace(nome)) istantanee.AddRange(trovate);
                }

                // Machines with no name or no checkpoints never enter the list.
                if (!string.IsNullOrWhiteSpace(nome) && num > 0)
                    lista.Add(new MacchinaConIstantanee(nome, stato, num, byt, id));
            }
        }
        catch (Exception ex) { Log.Warn("hyperv", "JSON non letto: " + ex.Message); }
        // Machines are ordered from the most space used to the least.
        lista.Sort((a, b) => b.Byte.CompareTo(a.Byte));
        // Il ramo morto in cima, a parità: e poi il più grande.
        istantanee.Sort((a, b) => a.RamoMorto == b.RamoMorto ? b.Byte.CompareTo(a.Byte) : (a.RamoMorto ? -1 : 1));
        return lista;
    }

    private static List<IstantaneaHyperV> LeggiElenco(JsonElement el, string idMacchina, string nomeMacchina)
    {
        var fuori = new List<IstantaneaHyperV>();
        var elementi = el.ValueKind == JsonValueKind.Array ? el.EnumerateArray().ToList()
                     : el.ValueKind == JsonValueKind.Object ? new List<JsonElement> { el } : new List<JsonElement>();
        foreach (var x in elementi)
        {
            if (x.ValueKind != JsonValueKind.Object) continue;
            string id2 = x.TryGetProperty("Id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : "";
            // Senza Id non si riesce a toglierla: elencarla sarebbe promettere un taglio che poi non seguirebbe.
            if (!Guid.TryParse(id2, out var g) || g == Guid.Empty) continue;
            var creata = default(DateTime);
            if (x.TryGetProperty("Data", out var d) && d.ValueKind == JsonValueKind.String
                && DateTime.TryParse(d.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                // La data arriva in UTC: si mostra in ora locale.
                creata = dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
            string padre = x.TryGetProperty("Padre", out var pa) && pa.ValueKind == JsonValueKind.String
                && Guid.TryParse(pa.GetString(), out var pg) && pg != Guid.Empty ? pg.ToString("D") : "";
            fuori.Add(new IstantaneaHyperV
            {
                Id = g.ToString("D"),
                Nome = x.TryGetProperty("Nome", out var nn) && nn.ValueKind == JsonValueKind.String ? nn.GetString() ?? "" : "",
                IdMacchina = idMacchina,
                NomeMacchina = nomeMacchina,
                Padre = padre,
                Creata = creata,
                Byte = x.TryGetProperty("Byte", out var bv) && bv.TryGetInt64(out var b) ? Math.Max(0, b) : 0,
            });
        }
        return fuori;
    }

    /// <summary>Segna, per ogni istantanea, se è un ramo morto, se ne ha di figlie, da quanti giorni c'è e se va proposta.
    ///
    /// <para>Ramo morto = non fa parte della catena di padri che parte dallo stato attuale della macchina.
    /// Se lo stato attuale non è noto, nessuna istantanea si segna ramo morto.</para></summary>
    internal static void Classifica(List<IstantaneaHyperV> istantanee, string padreAttuale, DateTime ora)
    {
        var byId = new Dictionary<string, IstantaneaHyperV>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in istantanee) byId[x.Id] = x;

        // Risalire la catena del padre dal punto attuale della macchina.
        var vive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The root counts as known only if the machine's current parent is a valid, non-empty Guid
        // that also appears in the list. Otherwise no checkpoint can be told apart as dead.
        bool notaLaRadice = Guid.TryParse(padreAttuale, out var pg) && pg != Guid.Empty && byId.ContainsKey(pg.ToString("D"));
        if (notaLaRadice)
        {
            var p = pg.ToString("D");
            while (!string.IsNullOrEmpty(p) && byId.TryGetValue(p, out var x) && vive.Add(p)) p = x.Padre;
        }

        foreach (var x in istantanee)
        {
            // When the root is unknown, every checkpoint stays live. That means none is proposed,
            // because Proposta requires RamoMorto.
            x.RamoMorto = notaLaRadice && !vive.Contains(x.Id);
            // Days are whole days, truncated. Created 45.7 days before ora gives 45. A creation
            // date in the future gives 0 rather than a negative number. Without a date, Giorni is
            // 0 and the checkpoint is never proposed.
            x.Giorni = x.Creata == default ? 0 : Math.Max(0, (int)(ora - x.Creata).TotalDays);
            // This scans the whole list for each checkpoint, which is quadratic in the number of
            // checkpoints of one machine.
            x.HaFiglie = istantanee.Any(f => string.Equals(f.Padre, x.Id, StringComparison.OrdinalIgnoreCase));
            // The tick is cleared on every classification, so a fresh read never keeps choices
            // from a previous list.
            x.Scelta = false;
        }

        // The depth limit of 512 bounds the recursion through children, so a very deep or cyclic
        // parent chain cannot overflow the stack. A checkpoint past that depth is simply not
        // proposed.
        bool dentro(IstantaneaHyperV x, int profondita) => profondita < 512 && x.RamoMorto
            && x.Creata != default && x.Giorni > GiorniPerProporre
            // Tutte le figlie, non solo una: un ramo con un'istantanea fresca sotto non si propone.
            && istantanee.Where(f => string.Equals(f.Padre, x.Id, StringComparison.OrdinalIgnoreCase)).All(f => dentro(f, profondita + 1));
        foreach (var x in istantanee) x.Proposta = dentro(x, 0);
    }

    /// <summary>Toglie quelle indicate, una a una e mai tutte insieme.
    ///
    /// <para>Ogni rifiuto si annota e si riporta nel messaggio; riesce solo se tutte sono state tolte.</para></summary>
    public bool TogliScelte(IEnumerable<IstantaneaHyperV> scelte, out int tolte, out string messaggio)
    {
        tolte = 0;
        var rifiuti = new List<string>();
        foreach (var x in scelte ?? Enumerable.Empty<IstantaneaHyperV>())
        {
            // Senza un Id valido di macchina e di istantanea non si chiede nulla a Hyper-V.
            if (x == null || !Guid.TryParse(x.IdMacchina, out var m) || m == Guid.Empty
                || !Guid.TryParse(x.Id, out var g) || g == Guid.Empty) { rifiuti.Add("istantanea senza Id"); continue; }
            // Each checkpoint is a separate PowerShell run. A failure is recorded and the loop
            // goes on with the next one.
            bool ok = _mondo.TogliUna(m, g, out string msg);
            Log.Info("hyperv", "istantanea " + g + " della macchina " + m + (ok ? " tolta" : " NON tolta: " + msg));
            if (ok) tolte++;
            else rifiuti.Add(string.IsNullOrWhiteSpace(msg) ? "?" : msg);
        }
        messaggio = BraleTra.Helpers.ElencoDiFrasi.Unisci(rifiuti);
        // An empty or null selection returns false, because at least one checkpoint must have been
        // removed.
        return rifiuti.Count == 0 && tolte > 0;
    }

    /// <summary>Toglie tutte le istantanee di UNA macchina.</summary>
    public bool Togli(string idMacchina, out string messaggio)
    {
        // An empty Guid is refused here, so no command is ever built for it.
        if (!Guid.TryParse(idMacchina, out var g) || g == Guid.Empty) { messaggio = BraleTra.Helpers.Loc.T("Macchina non indicata.", "No machine given."); return false; }
        bool ok = _mondo.Togli(g, out messaggio);
        Log.Info("hyperv", "istantanee della macchina " + g + (ok ? " tolte" : " NON tolte: " + messaggio));
        return ok;
    }
}

/// <summary>
/// Il Hyper-V vero: un PowerShell che elenca e toglie le istantanee.</summary>
public sealed class MondoHyperVVero : IMondoHyperV
{
    /// <summary>
    /// The path points to Windows PowerShell under System32, where the Hyper-V module is looked for
    /// by HyperVPresente.
    /// </summary>
    private static string PowerShell() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe");

    public bool HyperVPresente()
    {
        try
        {
            // Either the Hyper-V data folder or the module folder counts as presence. An error
            // while reading the paths counts as absence.
            return Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                       "Microsoft", "Windows", "Hyper-V"))
                   || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                       "System32", "WindowsPowerShell", "v1.0", "Modules", "Hyper-V"));
        }
        catch { return false; }
    }

    public bool Amministratore() => Helpers.Elevazione.Attiva();

    /// <summary>
    /// $f collects every .avhdx path already counted. A disk shared between checkpoints, or between
    /// a checkpoint and the current state, is therefore counted once. Files that no longer exist
    /// add nothing. Depth 4 is enough to reach the checkpoint entries inside each machine.
    /// </summary>
    internal const string ComandoElenco = "$ErrorActionPreference='Stop'; Import-Module Hyper-V -ErrorAction Stop; " +
        "$out = @(Get-VM | ForEach-Object { $vm = $_; $s = @(Get-VMSnapshot -VM $vm -ErrorAction SilentlyContinue); " +
        "$f = @{}; $el = @(foreach ($x in $s) { $b = [long]0; foreach ($h in $x.HardDrives) { $p = $h.Path; if ($p -and $p -like '*.avhdx' -and -not $f.ContainsKey($p)) { $f[$p] = 1; if (Test-Path -LiteralPath $p) { $b += (Get-Item -LiteralPath $p).Length } } }; [pscustomobject]@{ Id = [string]$x.Id; Nome = $x.Name; Padre = [string]$x.ParentSnapshotId; Data = $x.CreationTime.ToUniversalTime().ToString('o'); Byte = $b } }); " +
        // I dischi .avhdx attuali della macchina, contati a parte e senza quelli già contati nelle istantanee.
        "$ba = [long]0; foreach ($h in $vm.HardDrives) { $p = $h.Path; if ($p -and $p -like '*.avhdx' -and -not $f.ContainsKey($p)) { $f[$p] = 1; if (Test-Path -LiteralPath $p) { $ba += (Get-Item -LiteralPath $p).Length } } }; " +
        "[pscustomobject]@{ Id = [string]$vm.Id; Nome = $vm.Name; Stato = [string]$vm.State; Istantanee = $s.Count; Attuale = [string]$vm.ParentSnapshotId; ByteAttuale = $ba; Elenco = $el } }); ConvertTo-Json -InputObject $out -Compress -Depth 4";

    public string Elenca(out string errore, out int codice)
    {
        errore = ""; codice = -1;
        try
        {
            var r = ProcessRunner.Run(PowerShell(),
                new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", ComandoElenco }, 60000);
            codice = r.ExitCode;
            // After 60 seconds the listing gives up and returns null with a message, never partial
            // output.
            if (r.TimedOut) { errore = "tempo scaduto"; return null; }
            // Empty output counts as a failure even with exit code 0, so "no data" is never read
            // as "no checkpoints".
            if (r.ExitCode != 0 || string.IsNullOrWhiteSpace(r.StdOut))
            {
                errore = (r.StdErr ?? "").Trim();
                // When stderr is empty, the exit code is the only message available.
                if (errore.Length == 0) errore = "codice " + r.ExitCode;
                return null;
            }
            return r.StdOut.Trim();
        }
        catch (Exception ex) { errore = ex.Message; return null; }
    }

    // Senza istantanee esce con 0 e "NESSUNA"; altrimenti le toglie tutte.
    internal static string ComandoTogli(Guid macchina) =>
        "$ErrorActionPreference='Stop'; Import-Module Hyper-V -ErrorAction Stop; " +
        "$vm = Get-VM -Id '" + macchina.ToString("D") + "'; $s = @(Get-VMSnapshot -VM $vm); " +
        "if ($s.Count -eq 0) { 'NESSUNA'; exit 0 }; " +
        "$s | Remove-VMSnapshot -Confirm:$false; 'TOLTE ' + $s.Count";

    /// <summary>Toglie l'istantanea con quell'Id; se non la trova esce con codice 2.</summary>
    internal static string ComandoTogliUna(Guid macchina, Guid istantanea) =>
        "$ErrorActionPreference='Stop'; Import-Module Hyper-V -ErrorAction Stop; " +
        "$vm = Get-VM -Id '" + macchina.ToString("D") + "'; $s = @(Get-VMSnapshot -VM $vm | Where-Object { [string]$_.Id -eq '" + istantanea.ToString("D") + "' }); " +
        "if ($s.Count -ne 1) { 'NESSUNA'; exit 2 }; " +
        "$s | Remove-VMSnapshot -Confirm:$false; 'TOLTA'";

    public bool TogliUna(Guid macchina, Guid istantanea, out string messaggio)
        => Esegui(ComandoTogliUna(macchina, istantanea), out messaggio);

    public bool Togli(Guid macchina, out string messaggio) => Esegui(ComandoTogli(macchina), out messaggio);

    private static bool Esegui(string comando, out string messaggio)
    {
        try
        {
            var r = ProcessRunner.Run(PowerShell(),
                new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", comando }, 120000);
            // Removal gets 120 seconds, twice the listing, because Hyper-V merges disks while
            // removing.
            if (r.TimedOut)
            {
                messaggio = BraleTra.Helpers.Loc.T(
                    "Hyper-V non ha risposto in tempo: le istantanee potrebbero essere ancora in corso di unione.",
                    "Hyper-V did not answer in time: the checkpoints may still be merging.");
                return false; // non "true": sarebbe indistinguibile da "il comando è andato"
            }
            // A non-zero exit is returned with stderr as the message. Exit code 2 from
            // ComandoTogliUna, when the checkpoint is not found, also ends here.
            if (r.ExitCode != 0) { messaggio = (r.StdErr ?? "").Trim(); return false; }
            // On success, the message is the script's own output, "TOLTA", "TOLTE n" or "NESSUNA".
            messaggio = (r.StdOut ?? "").Trim();
            return true;
        }
        catch (Exception ex) { messaggio = ex.Message; return false; }
    }
}
