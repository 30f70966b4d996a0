using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>
/// Il colore delle aree di BraleTra. I pennelli si leggono dalle tre risorse d'area
/// (tinta, vivo, velo) dell'applicazione; se mancano si ripiega sull'accento
/// (<see cref="Neutro"/>) e poi sul grigio.
/// <para>
/// La mappa pagina → area (<see cref="Madri"/>) dà il token d'area di una pagina per nome.
/// </para>
/// </summary>
public static class ColoriDelleAree
{
    /// <summary>La chiave di ripiego: per le pagine senza area e per i pennelli che mancano.</summary>
    public const string Neutro = "AppAccent";

    /// <summary>Le tre chiavi dei pennelli d'area.</summary>
    public const string ChiaveTinta = "AreaTinta";
    public const string ChiaveVivo = "AreaVivo";
    public const string ChiaveVelo = "AreaVelo";

    /// <summary>
    /// Il token d'area di una pagina PER NOME: dalla mappa delle madri, poi da quella
    /// delle figlie, altrimenti <see cref="Neutro"/>.
    /// </summary>
    public static string TokenDi(string? nomePagina)
    {
        // Null and empty names both fall back to the accent token.
        if (string.IsNullOrEmpty(nomePagina))
        {
            return Neutro;
        }

        // Madri is checked first, so a name listed in both maps keeps its Madri token.
        if (Madri.TryGetValue(nomePagina, out string? madre))
        {
            return madre;
        }

        if (Figlie.TryGetValue(nomePagina, out string? figlia))
        {
            return figlia;
        }

        return Neutro;
    }

    /// <summary>Versione col tipo: usa il nome del tipo della pagina.</summary>
    public static string TokenDi(Type? pagina) => pagina is null ? Neutro : TokenDi(pagina.Name);

    /// <summary>Il Brush tinta: sfondo morbido della tessera e dell'etichetta.</summary>
    public static Brush Tinta(string? nomePagina) => Pennello(ChiaveTinta);

    /// <summary>Il Brush saturo: testo, icona, freccia.</summary>
    public static Brush Vivo(string? nomePagina) => Pennello(ChiaveVivo);

    /// <summary>Il Brush velo: segnalibro e banda condivisa.</summary>
    public static Brush Velo(string? nomePagina) => Pennello(ChiaveVelo);

    /// <summary>Il pennello della risorsa <paramref name="token"/>, con ripiego su <see cref="Neutro"/> e poi sul grigio.</summary>
    public static Brush Pennello(string token)
    {
        // The page name is ignored in Tinta, Vivo and Velo; the colour comes from whichever area
        // resource is in scope at application level.
        object? trovato = null;
        try
        {
            // Application.Current is null outside a running WPF app; in that case trovato stays
            // null and the fallback is used.
            trovato = Application.Current?.TryFindResource(token);
        }
        catch
        {
            // Application.Current non è ancora pronto: resta il ripiego qui sotto.
        }

        if (trovato is Brush stemma)
        {
            return stemma;
        }

        try
        {
            // The second lookup reuses trovato, so a non-brush value from the first lookup cannot
            // leak through to the return.
            trovato = Application.Current?.TryFindResource(Neutro);
        }
        catch
        {
        }

        // Gray is the last resort, so callers never receive null.
        return trovato as Brush ?? Brushes.Gray;
    }

    /// <summary>
    /// La mappa pagina → area.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> TutteLeMadri() => Madri;

    /// <summary>Le aree senza una voce di menu: oggi nessuna.</summary>
    public static IEnumerable<KeyValuePair<string, string>> AreeSenzaVoceDiMenu()
    {
        // An empty sequence, not null, so callers can always enumerate it.
        yield break;
    }

    /// <summary>
    /// Copia i tre pennelli d'area fra le risorse della pagina.
    /// </summary>
    public static void ApplicaA(FrameworkElement? pagina)
    {
        if (pagina is null)
        {
            return;
        }

        // The lookup happens once, here. Later changes to the application resources reach this
        // page only if ApplicaA is called again.
        pagina.Resources[ChiaveTinta] = Pennello(ChiaveTinta);
        pagina.Resources[ChiaveVivo] = Pennello(ChiaveVivo);
        pagina.Resources[ChiaveVelo] = Pennello(ChiaveVelo);
    }

    /// <summary>
    /// Keys are compared Ordinal, so they must match the page type name exactly, case included;
    /// several pages can share one area.
    /// </summary>
    private static readonly Dictionary<string, string> Madri = new(StringComparer.Ordinal)
    {
        ["AssistentePage"] = "AreaAssistente",
        ["DashboardPage"] = "AreaStato",
        ["GuidePage"] = "AreaGuide",
        ["PuliziaPage"] = "AreaSpazio",
        ["SpeedUpPage"] = "AreaVelocita",
        ["StartupPage"] = "AreaAvvio",
        ["ProcessesPage"] = "AreaAvvio",
        ["TuningPage"] = "AreaVelocita",
        ["DiagnosticPage"] = "AreaSalute",
        ["RiparazioniPage"] = "AreaSalute",
        ["RiparazioniHubPage"] = "AreaSalute",
        ["CosaECambiatoPage"] = "AreaSalute",
        ["HardwareInfoPage"] = "AreaHardware",
        ["EventLogPage"] = "AreaSalute",
        ["PrevisionePage"] = "AreaHardware",
        ["HealthTrendPage"] = "AreaSalute",
        ["SpaceAnalyzerPage"] = "AreaSpazio",
        ["SpazioPage"] = "AreaSpazio",
        ["HardwareEDischiPage"] = "AreaHardware",
        ["SaluteNelTempoPage"] = "AreaSalute",
        ["BackupERipristinoPage"] = "AreaBackup",
        ["AvvioEProcessiPage"] = "AreaAvvio",
        ["TutteLeFunzioniPage"] = "AreaStato",
        ["BackupPage"] = "AreaBackup",
        ["RestorePointPage"] = "AreaBackup",
        ["RecuperoFilePage"] = "AreaBackup",
        ["UninstallerPage"] = "AreaProgrammi",
        ["AdvancedToolsPage"] = "AreaSalute",
        ["UpdatesPage"] = "AreaAggiorna",
        ["ReportPage"] = "AreaReport",
        ["SettingsPage"] = "AreaImpostazioni"
    };
    
    /// <summary>
    /// Pagine che prendono il token di un'altra: oggi vuota.
    /// </summary>
    private static readonly Dictionary<string, string> Figlie = new(StringComparer.Ordinal);
}
