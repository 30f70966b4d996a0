using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Un prodotto che BraleTra ha installato sulla macchina per usarselo da solo.</summary>
public sealed class ComponenteInstallato
{
    public string Prodotto { get; set; } = "";
    public string Produttore { get; set; } = "";
    public string File { get; set; } = "";
}

/// <summary>
/// Riconosce i programmi che l'installatore di BraleTra ha messo sul PC perche' gli servono, cosi'
/// che non vengano proposti per la rimozione. L'elenco sta nel manifesto incorporato
/// `componenti-installatore.json`.
/// </summary>
public static class ComponentiDiBraleTra
{
    /// <summary>La dicitura nel riquadro.</summary>
    public static string Etichetta => Loc.T("Usato da BraleTra", "Used by BraleTra");

    /// <summary>E insieme a quella, il perché.</summary>
    public static string Perche => Loc.T("L’ha installato BraleTra perché gli serve: non toglierlo, o una parte di BraleTra smette di funzionare.", "BraleTra installed it because it needs it: do not remove it, or part of BraleTra stops working.");

    private static List<ComponenteInstallato>? _componenti;
    public static List<ComponenteInstallato> Componenti
    {
        get
        {
            lock (_serratura)
            {
                // The manifest is read once and cached; a read that fails is cached as an empty
                // list until Dimentica.
                if (_componenti == null)
                    try { _componenti = LeggiManifesto() ?? new(); }
                    catch (Exception ex) { Log.Warn("componenti", "manifesto non letto: " + ex.Message); _componenti = new(); }
                return _componenti;
            }
        }
    }

    internal static Func<List<ComponenteInstallato>?> LeggiManifesto = DalManifesto;

    private static List<ComponenteInstallato>? DalManifesto()
    {
        using var s = typeof(ComponentiDiBraleTra).Assembly.GetManifestResourceStream("componenti-installatore.json");
        if (s == null) return new();
        return JsonSerializer.Deserialize<List<ComponenteInstallato>>(s) ?? new();
    }

    /// <summary>
    /// Se un programma è uno che BraleTra ha installato per usarselo da solo: il nome deve
    /// coincidere con un prodotto del manifesto, e l'editore pure, se tutti e due sono noti.
    /// </summary>
    public static bool EUnComponente(string? nome, string? produttore)
    {
        var n = (nome ?? "").Trim();
        if (n.Length == 0) return false;
        var p = (produttore ?? "").Trim();
        // Un editore mancante, da una parte o dall'altra, non esclude la corrispondenza.
        return Componenti.Any(c => string.Equals(c.Prodotto.Trim(), n, StringComparison.OrdinalIgnoreCase)
            && (p.Length == 0 || c.Produttore.Trim().Length == 0 || string.Equals(c.Produttore.Trim(), p, StringComparison.OrdinalIgnoreCase)));
    }

    public static bool EUnComponente(InstalledProgram? p) => p != null && EUnComponente(p.Name, p.Publisher);

    /// <summary>
    /// Se un percorso coincide con la cartella di un componente installato, ci sta dentro, o la
    /// contiene.
    /// </summary>
    public static bool NellaCartellaDiUnComponente(string? percorso)
    {
        var p = Normalizza(percorso);
        if (p.Length == 0) return false;
        foreach (var c in CartelleDeiComponenti())
            if (string.Equals(p, c, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(c + "\\", StringComparison.OrdinalIgnoreCase)
                || c.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// L'elenco dei programmi installati; sostituibile nei test.
    /// </summary>
    internal static Func<List<InstalledProgram>?> LeggiInstallati = () => new UninstallerService().GetInstalledPrograms();

    /// <summary>Quanto regge una lettura, abbastanza da costare poco e da non far vedere programmi installati da ieri.</summary>
    internal static TimeSpan Durata = TimeSpan.FromMinutes(10);
    private static readonly object _serratura = new();
    private static List<string> _cartelle = new();
    private static DateTime _cartelleLette = DateTime.MinValue;

    /// <summary>Le cartelle dei componenti installati: quella d'installazione, o quella del comando di disinstallazione.</summary>
    public static List<string> CartelleDeiComponenti()
    {
        // The cached list is returned as is, so callers must not change it.
        lock (_serratura) if (DateTime.UtcNow - _cartelleLette < Durata) return _cartelle;
        // The list is built outside the lock, so two threads may both read the installed programs;
        // the last one to finish wins.
        var cartelle = new List<string>();
        try
        {
            foreach (var p in (LeggiInstallati() ?? new()).Where(EUnComponente))
            {
                var c = Normalizza(p.InstallLocation);
                if (c.Length == 0) c = Normalizza(CartellaDelComando(p.UninstallCommand));
                // Una cartella di sistema presa per "installata da BraleTra" escluderebbe da ogni
                // controllo ogni cosa del PC, quindi non la si prende nemmeno dal comando.
                if (c.Length > 3 && !ECartellaDiSistema(c) && !cartelle.Contains(c, StringComparer.OrdinalIgnoreCase)) cartelle.Add(c);
            }
        }
        catch (Exception ex) { Log.Warn("componenti", "cartelle non lette: " + ex.Message); }
        lock (_serratura) { _cartelle = cartelle; _cartelleLette = DateTime.UtcNow; }
        return cartelle;
    }

    public static void Dimentica()
    {
        lock (_serratura) { _componenti = null; _cartelle = new(); _cartelleLette = DateTime.MinValue; }
    }

    /// <summary>Una delle cartelle in cui Windows mette il necessario a funzionare: nessun programma di BraleTra ci abita.</summary>
    private static bool ECartellaDiSistema(string cartella)
    {
        foreach (var speciale in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                                         Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.System,
                                         Environment.SpecialFolder.CommonApplicationData })
        {
            var radice = Normalizza(Environment.GetFolderPath(speciale));
            // Only an exact match with a special folder is rejected; subfolders such as Program
            // Files\X are accepted.
            if (radice.Length > 0 && string.Equals(radice, cartella, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static string CartellaDelComando(string? comando)
    {
        var eseguibile = StartupItem.PercorsoDelProgramma(comando ?? "");
        // A command with no folder, only a bare name, gives no folder.
        if (eseguibile.Length == 0 || eseguibile.IndexOf('\\') < 0) return "";
        try { return Path.GetDirectoryName(eseguibile) ?? ""; } catch { return ""; }
    }

    /// <summary>Il percorso assoluto, senza virgolette né barra finale; vuoto se non si risolve.</summary>
    private static string Normalizza(string? percorso)
    {
        // Environment variables are expanded with BraleTra's own environment, not the user's.
        var s = Environment.ExpandEnvironmentVariables((percorso ?? "").Trim().Trim('"'));
        if (s.Length == 0) return "";
        try { return Path.GetFullPath(s).TrimEnd('\\'); }
        catch { return ""; }
    }
}
