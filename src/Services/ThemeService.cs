using System;
using BraleTra.Helpers;

namespace BraleTra.Services;

// Il TESTO che COMANDA il tema dell'app. Tre valori: "light", "dark" e "system"
// (segue Windows). Il cambio si applica, si salva, e va da solo.
public sealed class ThemeService
{
    private bool? _scuroApplicato;
    private bool _inAscolto;

    public static string Scelta => Normalize(AppSettings.Current.Theme);

    /// <summary>
    /// Se il colore di FONDO dell'app e' scuro, adesso. Col contrasto di Windows
    /// acceso conta il fondo della sua tavolozza; altrimenti la scelta, e con
    /// "system" il tema di Windows.
    /// </summary>
    public static bool ScuroInUso => ContrastoDiWindows.Acceso
        ? ContrastoDiWindows.Tavolozza.DiWindows().FondoScuro
        : Risolvi(Scelta, WindowsUsaLoScuro());

    /// <summary>Scuro o no, data la scelta e quello che dice Windows.</summary>
    internal static bool Risolvi(string scelta, bool windowsScuro)
        => scelta switch
        {
            "system" => windowsScuro,
            _ => scelta == "dark"
        };

    /// <summary>Il registro di Windows e' la fonte di verita'. False se non
    /// c'e' o non si legge.</summary>
    internal static bool WindowsUsaLoScuro()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an integer 0 means dark; a missing key, another type or any other value reads
            // as light.
            return k?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    public bool IsDark => ScuroInUso;

    public void ApplyFromSettings()
    {
        ApplyResources(ScuroInUso ? "dark" : "light");
        AscoltaWindows();
    }

    public void Change(string theme)
    {
        theme = Normalize(theme);
        // Normalizing first means unknown names compare as "light", so an invalid choice that
        // equals the current one does nothing.
        if (theme == Scelta) return; // niente da fare: non ricarico le pagine per nulla
        AppSettings.Current.Theme = theme;
        // A failed save is ignored: the theme still applies for this session.
        try { AppSettings.Current.Save(); } catch { } // CA1031: NON LANCIA MAI
        AscoltaWindows();
        ApplicaSeCambiato();
    }

    /// <summary>
    /// Quando il tema APPARENTE cambia, si ricaricano le risorse, lo sfondo della
    /// finestra e le pagine gia' create. Se non e' cambiato non si fa nulla.
    /// </summary>
    private void ApplicaSeCambiato()
    {
        var scuro = ScuroInUso;
        // The null start value never equals a bool, so the first call always applies.
        if (_scuroApplicato == scuro) return;
        ApplyResources(scuro ? "dark" : "light");
        try
        {
            if (SfondoMica.Acceso && System.Windows.Application.Current.MainWindow is not null)
                SfondoMica.Applica(System.Windows.Application.Current.MainWindow, scuro);
        }
        catch { }
        // Le pagine ricordano il tema con cui sono state fatte: si rifanno.
        (System.Windows.Application.Current.MainWindow as MainWindow)?.ReloadPagesForTheme();
    }

    private void AscoltaWindows()
    {
        // Handlers are attached once per instance; repeated calls would otherwise stack duplicate
        // subscriptions.
        if (_inAscolto) return;
        _inAscolto = true;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Accessibilita', colori e impostazioni generali possono toccare il
            // contrasto di Windows: se ne ricontrolla la firma.
            if (e.Category is Microsoft.Win32.UserPreferenceCategory.Accessibility
                or Microsoft.Win32.UserPreferenceCategory.Color
                or Microsoft.Win32.UserPreferenceCategory.General)
            {
                // SystemEvents fires on its own thread; the work is marshalled to the UI
                // dispatcher.
                try { System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    (Action)QuandoCambiaIlContrastoDiWindows); } // CA1031: NON LANCIA MAI
                catch (Exception ex) { Log.Warn("tema", $"contrasto di Windows: {ex.Message}"); }
            }
            try
            {
                if (App.Services?.GetService(typeof(AccessibilitaService)) is AccessibilitaService accessibilita)
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                        (Action)accessibilita.SeWindowsHaCambiatoIlTesto);
            }
            catch (Exception ex) { Log.Warn("tema", $"testo di Windows: {ex.Message}"); }
            // Only a General change while following Windows can alter the light or dark result
            // here.
            if (e.Category != Microsoft.Win32.UserPreferenceCategory.General || Scelta != "system") return;
            try { System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                (Action)ApplicaSeCambiato); } // CA1031: NON LANCIA MAI
            catch (Exception ex) { Log.Warn("tema", $"Windows ha cambiato tema: {ex.Message}"); }
        };
        System.Windows.SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName != "HighContrast") return;
            try { System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                (Action)QuandoCambiaIlContrastoDiWindows); } // CA1031: NON LANCIA MAI
            catch (Exception ex) { Log.Warn("tema", $"contrasto di Windows: {ex.Message}"); }
        };
        // The baseline is taken after subscribing, so the first event compares against the state
        // at that moment.
        _firmaDelContrasto = FirmaDelContrasto(); // lo stato com'e' ORA
    }

    /// <summary>La firma del contrasto di Windows: i suoi colori, o "spento".
    /// Un tema con lo stesso nome ma colori diversi deve comunque rifare tutto.</summary>
    internal static string FirmaDelContrasto()
    {
        if (!ContrastoDiWindows.Acceso) return "spento";
        var t = ContrastoDiWindows.Tavolozza.DiWindows();
        return string.Join(",", t.Fondo,
                           t.Testo,
                           t.TestoSpento,
                           t.Evidenza,
                           t.SuEvidenza,
                           t.Collegamento,
                           t.Suggerimento,
                           t.TestoSuggerimento);
    }

    /// <summary>L'ultima firma del contrasto vista: se i colori di Windows
    /// cambiano, la tavolozza si rifa' e le tessere con essa.</summary>
    private string _firmaDelContrasto = "";

    private void QuandoCambiaIlContrastoDiWindows()
    {
        var firma = FirmaDelContrasto();
        // Several events can report one change; the signature comparison makes the repeats do
        // nothing.
        if (firma == _firmaDelContrasto) return;
        _firmaDelContrasto = firma;
        {
            var scuro = ScuroInUso;
            ApplyResources(scuro ? "dark" : "light");
            try
            {
                if (System.Windows.Application.Current.MainWindow is not null)
                {
                    // With high contrast on, only the overlays are refreshed and the backdrop is
                    // not reapplied.
                    if (ContrastoDiWindows.Acceso)
                        SfondoMica.AggiornaVeli(scuro);
                    else
                        SfondoMica.Applica(System.Windows.Application.Current.MainWindow, scuro);
                }
            }
            catch { }
        }
        // Le pagine ricordano il tema con cui sono state fatte: si rifanno.
        (System.Windows.Application.Current.MainWindow as MainWindow)?.ReloadPagesForTheme();
    }

    public void ApplicaSenzaSalvare(string theme)
    {
        // "system" resolves to light here; it does not consult Windows and does not save.
        ApplyResources(Normalize(theme) == "dark" ? "dark" : "light");
    }

    internal static string Normalize(string theme) => theme switch
    {
        "dark" or "system" => theme,
        _ => "light"
    };

    private void ApplyResources(string theme)
    {
        // This is recorded before loading, so a failed load still counts as applied and is not
        // retried for the same theme.
        _scuroApplicato = theme == "dark";
        var code = System.Windows.Application.Current.Resources.MergedDictionaries;
        var uri = new Uri("Themes/Tokens." + (theme == "dark" ? "Dark" : "Light") + ".xaml", UriKind.Relative);
        for (var i = 0; i < code.Count; i++)
        {
            var origine = code[i].Source is null ? "" : code[i].Source!.OriginalString;
            // Only the first dictionary whose source contains "Tokens." is replaced; if none
            // matches, nothing is swapped.
            if (origine.IndexOf("Tokens.", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    code[i] = new System.Windows.ResourceDictionary { Source = uri };
                }
                catch (Exception ex)
                {
                    // PERCHE' TRY: se il file manca, si resta col tema gia' caricato,
                    // e il registro dice PERCHE'.
                    Log.Warn("tema", $"non riesco a caricare {uri.OriginalString}: {ex.Message}. Resto col tema gia' caricato.");
                }
                break;
            }
        }

        // I colori del contrasto si rimettono SEMPRE, non solo al cambio di tema:
        // la tavolozza si ricarica ogni volta che cambia il tema.
        try { (App.Services?.GetService(typeof(AccessibilitaService))
            as AccessibilitaService)?.RiapplicaContrasto(); } catch { }

        // Anche i controlli di Wpf.Ui seguono il tema, senza sfondo proprio.
        try
        {
            // WPF UI is given no backdrop, because the window backdrop is handled elsewhere in the
            // app.
            Wpf.Ui.Appearance.ApplicationThemeManager.Apply(
                theme == "dark" ? Wpf.Ui.Appearance.ApplicationTheme.Dark : Wpf.Ui.Appearance.ApplicationTheme.Light,
                Wpf.Ui.Controls.WindowBackdropType.None,
                false);
        }
        catch
        {
        }
    }
}
