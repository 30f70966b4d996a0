using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Trova e avvia la disinstallazione di BraleTra già installato su questo PC.
///
/// Per capire se su questo PC c'è una versione da togliere non si controlla una
/// cartella fissa, ma si chiede a Windows quale prodotto è installato col nostro
/// codice di upgrade, che resta identico su tutte le versioni.
/// </summary>
public static class DisinstallazioneApp
{
    /// <summary>
    /// Il codice di Upgrade che il nostro setup registra in Windows.
    /// </summary>
    public const string UpgradeCode = "{7B2C1E90-3F4A-4C55-9E21-2A7D6B8F1C34}";

    private const int ERROR_SUCCESS = 0;
    private const int ERROR_MORE_DATA = 234;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiEnumRelatedProducts(
        string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiGetProductInfo(
        string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

    /// <summary>La disinstallazione è partita e il programma sta per chiudersi.</summary>
    public static bool InCorso { get; private set; }

    /// <summary>Il ProductCode installato col nostro codice di upgrade, vuoto se non c'è.</summary>
    public static string TrovaProductCode()
    {
        // 39 characters: a 38-character GUID in braces plus the null.
        var codice = new StringBuilder(39);
        int esito;
        // Only the first related product (index 0) is read.
        try { esito = MsiEnumRelatedProducts(UpgradeCode, 0, 0, codice); }
        catch (DllNotFoundException) { return ""; }
        if (esito != ERROR_SUCCESS) return "";
        return codice.ToString();
    }

    public static bool Disponibile() => !string.IsNullOrEmpty(TrovaProductCode());

    /// <summary>La versione installata, vuota se non si trova.</summary>
    public static string VersioneInstallata()
    {
        var productCode = TrovaProductCode();
        if (string.IsNullOrEmpty(productCode)) return "";
        try
        {
            var lunghezza = 64;
            var valore = new StringBuilder(lunghezza);
            var esito = MsiGetProductInfo(productCode, "VersionString", valore, ref lunghezza);
            if (esito == ERROR_MORE_DATA)
            {
                // On ERROR_MORE_DATA the length comes back without the final null, so one
                // character is added before retrying.
                lunghezza++;
                valore = new StringBuilder(lunghezza);
                esito = MsiGetProductInfo(productCode, "VersionString", valore, ref lunghezza);
            }
            return esito == ERROR_SUCCESS ? valore.ToString() : "";
        }
        catch (DllNotFoundException) { return ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>Manda al server la conferma di disinstallazione, ma non aspetta
    /// oltre <paramref name="limite"/>: se la rete non risponde si procede comunque.</summary>
    public static async Task AvvisaIlServerAsync(Func<Task>? segnalaDisinstallazione, TimeSpan limite)
    {
        var manda = Task.Run(async () =>
        {
            try
            {
                if (segnalaDisinstallazione != null) await segnalaDisinstallazione().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn("disinstalla", "segnale di disinstallazione non inviato: " + ex.Message);
            }
        });

        // Waits at most limite; after that the send goes on in the background and uninstall
        // proceeds.
        var ok = await LavoroLasciato.EntroAsync(manda, limite, "saluto al server prima di disinstallare").ConfigureAwait(false);
        if (!ok)
            Log.Warn("disinstalla", $"il server non ha risposto entro {limite.TotalSeconds:0} s: si procede comunque.");
    }

    /// <summary>Avvia la rimozione del prodotto installato, e se richiesto cancella
    /// prima i dati personali. Falso se non c'è niente da rimuovere o l'avvio fallisce.</summary>
    public static bool Avvia(bool cancellaDati)
    {
        var productCode = TrovaProductCode();
        if (string.IsNullOrEmpty(productCode))
        {
            Log.Warn("disinstalla", "nessun BraleTra installato da rimuovere (ProductCode non trovato).");
            return false;
        }
        if (cancellaDati)
        {
            // Data is deleted before removal starts; a failure is logged and removal still goes
            // ahead.
            try { CancellaDatiPersonali(); }
            catch (Exception ex) { Log.Warn("disinstalla", "cancellazione dati non completata: " + ex.Message); }
        }
        try
        {
            var setupBundle = RegistrazioneSetup.SondaSetupInCache();
            var comando = ComponiComando(productCode, setupBundle);
            ProcessStartInfo avvio;
            if (comando.Length > 0)
            {
                avvio = new ProcessStartInfo("cmd.exe", "/c " + comando) { UseShellExecute = false, CreateNoWindow = true };
            }
            else
            {
                avvio = new ProcessStartInfo("msiexec.exe") { UseShellExecute = false, CreateNoWindow = false };
                avvio.ArgumentList.Add("/x");
                avvio.ArgumentList.Add(productCode);
                avvio.ArgumentList.Add("/passive");
            }
            // Set before the start, so it stays true even if Process.Start throws.
            InCorso = true;
            Process.Start(avvio);
            Log.Info("disinstalla", "avviata rimozione di BraleTra (" + productCode + "), dati "
                + (cancellaDati ? "cancellati" : "mantenuti")
                + (comando.Length > 0 ? ", con rimozione della voce del Setup" : "") + ".");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("disinstalla", "avvio di msiexec non riuscito: " + ex.Message);
            return false;
        }
    }

    /// <summary>Il comando per cmd.exe che toglie il prodotto e poi la voce del Setup,
    /// vuoto se manca qualcosa o se un pezzo contiene caratteri che la shell interpreta.</summary>
    internal static string ComponiComando(string productCode, string? setupBundle)
    {
        if (string.IsNullOrEmpty(productCode)) return "";
        if (string.IsNullOrWhiteSpace(setupBundle)) return "";
        // Every part goes unquoted or in quotes into a cmd.exe line, so any character cmd
        // interprets makes the method return empty and the caller fall back to plain msiexec.
        if (!PercorsoSicuroPerShell(setupBundle)) return "";
        if (!PercorsoSicuroPerShell(productCode)) return "";
        // "&&" runs the Setup removal only if msiexec ends successfully.
        return "msiexec.exe /x " + productCode + " /passive && \"" + setupBundle + "\" /uninstall /quiet";
    }

    private static bool PercorsoSicuroPerShell(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return false;
        foreach (var c in p)
        {
            if (c is '"' or '&' or '|' or '<' or '>' or '^' or '%' or '\r' or '\n' or '\0') return false;
        }
        return true;
    }

    /// <summary>Toglie la cartella "modelli" dalla cartella dei dati, se c'è.</summary>
    public static bool RimuoviIlVecchioModelloIa()
    {
        try
        {
            var dati = PortablePaths.DataDir ?? "";
            if (dati.Length == 0) return false;
            var modelli = Path.Combine(dati, "modelli");
            // The separator is added so a sibling such as "dati2" cannot pass the prefix check.
            var radice = Path.GetFullPath(dati).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var completo = Path.GetFullPath(modelli);
            // If "modelli" resolves outside the data folder, nothing is deleted.
            if (!completo.StartsWith(radice, StringComparison.OrdinalIgnoreCase)) return false;
            if (!Directory.Exists(completo)) return false;
            Directory.Delete(completo, true);
            Log.Info("avvio", "vecchio modello IA rimosso dalla cartella modelli");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("avvio", "vecchio modello IA non rimosso: " + ex.Message);
            return false;
        }
    }

    private static void CancellaDatiPersonali()
    {
        RimuoviIlVecchioModelloIa();
        SvuotaSenzaSeguireCollegamenti(PortablePaths.DataDir);
        // The old folder is emptied only when it differs from the current one, so it is not
        // processed twice.
        if (!string.Equals(PortablePaths.CartellaDatiVecchia, PortablePaths.DataDir, StringComparison.OrdinalIgnoreCase))
            SvuotaSenzaSeguireCollegamenti(PortablePaths.CartellaDatiVecchia);
        var dellUtente = "";
        try { dellUtente = CartellaSicura.DellUtente(""); }
        catch { }
        if (dellUtente.Length > 0) SvuotaSenzaSeguireCollegamenti(dellUtente);
    }

    /// <summary>Svuota una cartella di dati senza entrare nei collegamenti (reparse point).</summary>
    internal static void SvuotaSenzaSeguireCollegamenti(string? dati)
    {
        if (string.IsNullOrEmpty(dati) || !Directory.Exists(dati)) return;
        var radice = CancellaDentro.RadiceVerificata(dati);
        // An empty root means the folder could not be verified, and nothing in it is touched.
        if (radice.Length == 0)
        {
            Log.Warn("disinstallazione", "cartella dati saltata (non verificabile o porta altrove): " + dati);
            return;
        }
        // I file: tutti, anche quelli dentro le sottocartelle.
        foreach (var f in DirectorySize.EnumerateFilesSafe(dati))
        {
            try { CancellaDentro.File(f, radice); }
            catch { /* un file in uso o non leggibile non è un errore della disinstallazione */ }
        }
        // Le cartelle: dalla più interna alla più esterna, e solo se risultano vuote.
        var cartelle = new List<string>();
        void Raccogli(string d)
        {
            IEnumerable<string> sotto;
            try { sotto = Directory.EnumerateDirectories(d).ToList(); }
            catch { return; }
            foreach (var c in sotto)
            {
                cartelle.Add(c);
                var collegata = false;
                try { collegata = (File.GetAttributes(c) & FileAttributes.ReparsePoint) != 0; } catch { }
                // Links are recorded but not entered, so nothing outside the folder is listed.
                if (!collegata) Raccogli(c);
            }
        }
        Raccogli(dati);
        // Longer paths come first, so children are deleted before their parents.
        foreach (var c in cartelle.OrderByDescending(c => c.Length))
        {
            try
            {
                var collegata = (File.GetAttributes(c) & FileAttributes.ReparsePoint) != 0;
                // A link is removed as an entry without touching its target; a normal folder only
                // if empty.
                if (collegata || !Directory.EnumerateFileSystemEntries(c).Any()) Directory.Delete(c);
            }
            catch { /* una cartella non vuota o in uso resta */ }
        }
        try { if (!Directory.EnumerateFileSystemEntries(dati).Any()) Directory.Delete(dati); } catch { }
    }
}
