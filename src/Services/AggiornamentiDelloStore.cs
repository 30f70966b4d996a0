/*
 * Asks the Microsoft Store, as the computer's user, to search for updates to every installed app,
 * and turns the outcome into a sentence. Aggiorna first reads the Store policy values through
 * Criterio and stops with Bloccato's sentence if one blocks the Store. Otherwise it starts Windows
 * PowerShell through ComeUtente, which feeds the Copione script on standard input, and passes the
 * runner's result to Interpreta. Criterio and ComeUtente are replaceable delegates, so the
 * registry read and the process launch can be swapped without touching the logic.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using BraleTra.Helpers;
using System.IO;

namespace BraleTra.Services;

/// <summary>
/// Aggiorna le app dello Store che non aggiornano da sole.
/// </summary>
public static class AggiornamentiDelloStore
{
    /// <summary>
    /// An empty string means nothing blocks the Store, and callers test only its length. The
    /// Store-off checks come first, so RemoveWindowsStore or DisableStoreApps equal to 1 win over
    /// AutoDownload equal to 2. A null value means the policy is absent and blocks nothing.
    /// </summary>
    public static string Bloccato(int? rimuoviStore, int? appSpente, int? scaricamento)
    {
        if (rimuoviStore == 1 || appSpente == 1)
            return Loc.T("Lo Store è disattivato da chi gestisce il computer.", "The Store is turned off by whoever manages the computer.");
        if (scaricamento == 2)
            return Loc.T("Gli aggiornamenti dello Store sono spenti da chi gestisce il computer.", "Store updates are turned off by whoever manages the computer.");
        return "";
    }

    /// <summary>
    /// Runs the blocking call, which can wait minutes for PowerShell, on the thread pool.
    /// </summary>
    public static async Task<Esito> AggiornaAsync() => await Task.Run(Aggiorna);

    public static Esito Aggiorna()
    {
        var blocco = Bloccato(Criterio("RemoveWindowsStore"), Criterio("DisableStoreApps"), Criterio("AutoDownload"));
        if (blocco.Length > 0) return new Esito { Frase = blocco };

        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        ComeUtenteAlComputer.Esito r;
        try
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
            // The command only reads the script from standard input, so Copione never appears on
            // the command line.
            var codice = Convert.ToBase64String(Encoding.Unicode.GetBytes(Avvio));
            r = ComeUtente(powershell, new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", codice });
        }
        catch (Exception ex)
        {
            r = new ComeUtenteAlComputer.Esito { Motivo = ex.Message };
        }

        var esito = Interpreta(r);
        Log.Info("aggiornamenti", $"Store come {r?.Utente ?? "?"}: {esito.Frase}{(r?.Motivo is { Length: > 0 } m ? " (" + m + ")" : "")}");
        return esito;
    }

    /// <summary>
    /// Compiles all text read from standard input into a script block and runs it, so Copione
    /// reaches PowerShell as input.
    /// </summary>
    internal const string Avvio = "& ([scriptblock]::Create([Console]::In.ReadToEnd()))";

    /// <summary>
    /// Its output lines are the protocol Interpreta reads: 'store-assente' with exit 0, 'tempo'
    /// with exit 3 after three minutes, 'errore …' with exit 2, or 'trovati N' followed by one
    /// 'app' line per update. AsTask is found by reflection to turn the WinRT operation into a Task
    /// the script can poll.
    /// </summary>
    internal const string Copione = @"$ErrorActionPreference = 'Stop'
try {
  if (-not (Get-AppxPackage -Name Microsoft.WindowsStore)) { 'store-assente'; exit 0 }
  Add-Type -AssemblyName System.Runtime.WindowsRuntime
  $null = [Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallManager,Windows.ApplicationModel.Store.Preview,ContentType=WindowsRuntime]
  $m = New-Object Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallManager
  $asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]
  $tipo = [System.Collections.Generic.IReadOnlyList[Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallItem]]
  $t = $asTask.MakeGenericMethod($tipo).Invoke($null, @($m.SearchForAllUpdatesAsync()))
  $fine = (Get-Date).AddMinutes(3); while (-not $t.IsCompleted -and (Get-Date) -lt $fine) { Start-Sleep -Milliseconds 500 }
  if (-not $t.IsCompleted) { 'tempo'; exit 3 }
  $l = @($t.Result)
  'trovati ' + $l.Count
  foreach ($i in $l) { 'app ' + $i.PackageFamilyName }
} catch { 'errore ' + $_.Exception.Message; exit 2 }";

    internal static Func<string, int?> Criterio { get; set; } = nome =>
    {
        try
        {
            // Only a value stored as a 32-bit DWORD comes back as int. A missing key, a missing
            // value, another type or any exception yields null.
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\WindowsStore")?.GetValue(nome) is int n ? n : null;
        }
        catch
        {
            return null;
        }
    };

    internal static Func<string, string[], ComeUtenteAlComputer.Esito> ComeUtente { get; set; } =
        (exe, args) => ComeUtenteAlComputer.Esegui(exe, args, 240000, ingresso: Copione);

    internal static Esito Interpreta(ComeUtenteAlComputer.Esito? e)
    {
        if (e == null || e.NonDisponibile || !e.Avviato)
            return new Esito { Frase = Loc.T("Lo Store non è stato contattato: BraleTra non riesce ad agire come l'utente del computer.", "The Store wasn't contacted: BraleTra can't act as the user of this computer.") };
        if (e.TempoScaduto)
            return new Esito { Frase = Loc.T("Lo Store non ha risposto in tempo: si può riprovare più tardi, o aprire lo Store.", "The Store didn't answer in time: try again later, or open the Store.") };

        var righe = (e.Uscita ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        if (righe.Any(x => x == "store-assente"))
            return new Esito { Frase = Loc.T("Microsoft Store non è installato per questo utente.", "Microsoft Store isn't installed for this user.") };

        var trovati = righe.FirstOrDefault(x => x.StartsWith("trovati ", StringComparison.Ordinal));
        // trovati[8..] skips the eight characters of 'trovati '. A missing or unparsable count, or
        // a non-zero exit code, gives the same 'didn't answer' sentence; for example, output
        // 'tempo' with code 3 ends here.
        if (trovati == null || !int.TryParse(trovati[8..].Trim(), out int totale) || e.Codice != 0)
            return new Esito { Frase = Loc.T("Lo Store non ha risposto alla richiesta: si può riprovare più tardi, o aprire lo Store.", "The Store didn't answer the request: try again later, or open the Store.") };

        // For example, lines 'trovati 2', 'app A' and 'app B' with code 0 give Fatto true, Trovati
        // 2 and App [A, B]. An 'app ' line with nothing after it is dropped.
        var app = righe.Where(x => x.StartsWith("app ", StringComparison.Ordinal)).Select(x => x[4..].Trim()).Where(x => x.Length > 0).ToList();
        var frase = totale == 0
            ? Loc.T("Lo Store non ha trovato aggiornamenti per le tue app.", "The Store found no updates for your apps.")
            : Loc.N(totale,
                "Lo Store sta scaricando 1 aggiornamento: finisce da solo, anche dopo aver chiuso questa pagina.",
                "Lo Store sta scaricando {0} aggiornamenti: finiscono da soli, anche dopo aver chiuso questa pagina.",
                "The Store is downloading 1 update: it finishes on its own, even after closing this page.",
                "The Store is downloading {0} updates: they finish on their own, even after closing this page.");
        return new Esito { Fatto = true, Trovati = totale, App = app, Frase = frase };
    }

    public sealed class Esito
    {
        public bool Fatto;
        public int Trovati;
        public List<string> App = new();
        public string Frase = "";
    }
}
