using System;
using System.Windows;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// ACCESSIBILITÀ: "Testo grande" e "Alto contrasto".
/// - Testo grande/normale: scambia il dizionario del testo, scalato anche secondo la taglia del testo di Windows.
/// - Alto contrasto: usa il dizionario del contrasto Dark o Light secondo il tema in uso, oppure i colori
///   del contrasto elevato di Windows quando è acceso.
/// </summary>
public sealed class AccessibilitaService
{
    /// <summary>
    /// The slots in MergedDictionaries are found by this substring in the Source path, so theme
    /// file paths must keep containing it.
    /// </summary>
    private const string SegmentoTesto = "Themes/Testo.";
    private const string SegmentoContrasto = "Themes/Contrasto.";

    internal const double LarghezzaMinimaNormale = 1040; // v3.3.11

    /// <summary>Taglia del testo Grande: 20% in più del Normale.</summary>
    internal const double FattoreTestoGrande = 1.2;

    /// <summary>Il testo non supera mai questa taglia.</summary>
    internal const double MassimoDelTesto = 1.5;

    /// <summary>Valore di prova che sostituisce quello letto dal registro.</summary>
    internal static double? FattoreDiWindowsDiProva;

    private static ResourceDictionary? _testoScalato;
    private static ResourceDictionary? _dizionarioDiWindows;

    /// <summary>
    /// Quante volte più grandi sono i caratteri per come li ha impostati Windows (v4.6.0). 1,0 se non li
    /// ha toccati o se l'app non riesce a leggere il registro: meglio tenere la grandezza di prima che
    /// buttarla giù perché Windows non ha risposto.
    /// </summary>
    public static double FattoreDiWindows()
    {
        // A test value, when set, always wins over the registry.
        if (FattoreDiWindowsDiProva.HasValue) return FattoreDiWindowsDiProva.Value;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
            // The registry holds a percentage, and only 100 to 225 is accepted. For example, 150
            // gives 1.5. A missing value, a value of another type or a value out of range gives
            // 1.0, and so does any exception.
            if (k?.GetValue("TextScaleFactor") is int p && p >= 100 && p <= 225) return p / 100.0;
        }
        catch { }
        return 1.0;
    }

    /// <summary>
    /// I due fattori e il testo che ne risulta (v3.2.8). A Grande + 150% il testo salirebbe a 1,8: lo
    /// si ferma a 1,5. Il testo conta le due cose insieme: quanto più grande è il carattere.
    /// </summary>
    internal static (double Mio, double Testo) Fattori(bool testoGrande, double fattoreDiWindows)
    {
        // Grande multiplies by 1.2, and Normale leaves the size at 1.
        double mio = testoGrande ? FattoreTestoGrande : 1;
        // NaN counts as 1, and values below 1 are raised to 1.
        double diWindows = double.IsNaN(fattoreDiWindows) ? 1 : Math.Max(1, fattoreDiWindows);
        // Il fattore di Windows non scende mai sotto 1: il testo non diventa più piccolo del Normale.
        double diWindowsUsato = Math.Max(1, Math.Min(diWindows, MassimoDelTesto / mio));
        // The first element is the Windows factor actually used, not 1.2. Callers compare it with
        // _fattoreApplicato.
        return (diWindowsUsato, mio * diWindowsUsato);
    }

    public static double FattoreDelTesto => Fattori(AppSettings.Current.TestoGrande, FattoreDiWindows()).Testo;

    /// <summary>Il dizionario del testo che sta in MergedDictionaries: il proprio, o quello alzato su misura.</summary>
    internal static ResourceDictionary? DizionarioDelTestoAttivo()
    {
        var merged = System.Windows.Application.Current?.Resources?.MergedDictionaries;
        if (merged == null) return null;
        foreach (var d in merged)
        {
            // The scaled dictionary is built in memory and has no Source, so it can only be
            // recognised by reference.
            if (ReferenceEquals(d, _testoScalato)) return d;
            // Paths that contain "Compatto" also sit under the text segment, but they are not the
            // active text dictionary.
            if (d.Source != null
                && d.Source.OriginalString.IndexOf(SegmentoTesto, StringComparison.OrdinalIgnoreCase) >= 0
                && d.Source.OriginalString.IndexOf("Compatto", StringComparison.OrdinalIgnoreCase) < 0)
                return d;
        }
        return null;
    }

    /// <summary>Le taglie di <paramref name="minimi"/>, alzate a quelle del dizionario attivo dove sono più grandi.</summary>
    internal static ResourceDictionary AlzaAlMinimo(ResourceDictionary minimi, ResourceDictionary? attivo)
    {
        var alzato = new ResourceDictionary();
        foreach (var chiave in minimi.Keys)
        {
            var valore = minimi[chiave];
            // Only double values are raised. Keys missing from the active dictionary, or holding a
            // non-double there, keep the minimum value.
            if (valore is double minimo && attivo != null && attivo.Contains(chiave) && attivo[chiave] is double corrente)
                valore = Math.Max(minimo, corrente);
            alzato[chiave] = valore;
        }
        return alzato;
    }

    /// <summary>Le taglie moltiplicate per il fattore, arrotondate al mezzo punto.</summary>
    internal static ResourceDictionary Moltiplica(ResourceDictionary taglie, double fattore)
    {
        var scalato = new ResourceDictionary();
        foreach (var chiave in taglie.Keys)
        {
            var valore = taglie[chiave];
            // Each size is rounded to the nearest half point, with halves rounded away from zero.
            // For example, 13 × 1.25 = 16.25, and 32.5 rounds to 33, which gives 16.5. Values that
            // are not doubles are copied unchanged.
            scalato[chiave] = valore is double taglia
                ? Math.Round(taglia * fattore * 2, MidpointRounding.AwayFromZero) / 2
                : valore;
        }
        return scalato;
    }

    public void SeWindowsHaCambiatoIlTesto()
    {
        // Nothing is done when the applied Windows factor differs by less than 0.001, which avoids
        // rebuilding the pages for no change.
        if (Math.Abs(Fattori(TestoGrande, FattoreDiWindows()).Mio - _fattoreApplicato) < 0.001) return;
        ApplicaTesto(TestoGrande);
        // La vista del menu va rifatta prima di allargare la finestra: la larghezza minima la segue.
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.RifaiIlTestoCompatto();
        // This runs after RifaiIlTestoCompatto for the same reason as in CambiaTesto.
        AdeguaFinestra();
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.AggiornaLaFormaDelMenu();
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.ReloadPagesForTheme();
    }

    /// <summary>
    /// v3.3.11 — La larghezza minima ragionata con i valori ATTUALI. Le motivazioni stanno in PosizioneIniziale.Minimo.
    /// </summary>
    internal static double LarghezzaMinima(bool testoGrande, double larghezzaSchermo)
    {
        // A width of zero or less is treated as an unlimited screen.
        if (larghezzaSchermo <= 0) larghezzaSchermo = double.MaxValue;
        // The height is unlimited, so only the width constrains the result.
        return PosizioneIniziale.MinimeDentro(new Rect(0, 0, larghezzaSchermo, double.MaxValue), testoGrande).Width;
    }

    public bool TestoGrande => AppSettings.Current.TestoGrande;
    public bool AltoContrasto => AppSettings.Current.AltoContrasto;

    /// <summary>All'avvio, prima che la finestra si dimensioni.</summary>
    public void ApplicaDaImpostazioni()
    {
        // Text is applied before contrast, and both run before the window takes its size.
        ApplicaTesto(TestoGrande);
        ApplicaContrasto(AltoContrasto);
    }

    public void CambiaTesto(bool grande)
    {
        // Choosing the current value again does nothing, so nothing is saved and no pages are
        // reloaded.
        if (grande == TestoGrande) return;
        AppSettings.Current.TestoGrande = grande;
        // A failed save is ignored: the change is still applied for this session.
        try { AppSettings.Current.Save(); } catch { }
        ApplicaTesto(grande);
        // La vista del menu va rifatta prima di allargare la finestra: la larghezza minima la segue.
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.RifaiIlTestoCompatto();
        AdeguaFinestra();
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.AggiornaLaFormaDelMenu();
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.ReloadPagesForTheme();
    }

    public void CambiaContrasto(bool alto)
    {
        if (alto == AltoContrasto) return;
        AppSettings.Current.AltoContrasto = alto;
        // A failed save is ignored here too, and the contrast still changes.
        try { AppSettings.Current.Save(); } catch { }
        ApplicaContrasto(alto);
    }

    /// <summary>
    /// Ricalcola il contrasto elevato quando cambia il tema (chiamato dalla finestra su PropertyChanged).
    /// Gira SOLO se il contrasto elevato è in gioco: altrimenti toccherebbe in continuo i pennelli di tema.
    /// </summary>
    internal void RiapplicaContrasto()
    {
        // The check on _dizionarioDiWindows still runs after Windows contrast turns off, so the
        // built dictionary gets replaced.
        if (AltoContrasto || ContrastoDiWindows.Acceso || _dizionarioDiWindows != null) ApplicaContrasto(AltoContrasto);
    }

    /// <summary>
    /// Il file del contrasto: Dark o Light secondo il tema se il contrasto alto è acceso, altrimenti No.
    /// </summary>
    internal static string FileContrasto(bool alto, bool scuro)
        => alto ? (scuro ? "Dark" : "Light") : "No";

    private static void ApplicaTesto(bool grande)
    {
        var percorso = SegmentoTesto + (grande ? "Grande" : "Normale") + ".xaml";
        double fattore = Fattori(grande, FattoreDiWindows()).Mio;
        // At factor 1, with no scaled dictionary in place, a plain path swap is enough.
        if (fattore <= 1.001 && _testoScalato == null)
        {
            Scambia(SegmentoTesto, percorso);
            _fattoreApplicato = 1;
            return;
        }

        var proprio = new ResourceDictionary { Source = new Uri(percorso, UriKind.Relative) };
        // At factor 1, while a scaled dictionary is still in place, the unscaled file goes back
        // in. It has to happen here because Scambia only finds slots by path.
        var nuovo = fattore <= 1.001 ? proprio : Moltiplica(proprio, fattore);
        var merged = System.Windows.Application.Current?.Resources?.MergedDictionaries;
        if (merged == null) return;
        for (int i = 0; i < merged.Count; i++)
        {
            var src = merged[i].Source != null ? merged[i].Source.OriginalString : "";
            if (ReferenceEquals(merged[i], _testoScalato)
                || src.IndexOf(SegmentoTesto, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The slot is held either by a dictionary loaded from a path or by the earlier
                // scaled one.
                merged[i] = nuovo;
                // The reference is kept only for a scaled dictionary, so the next call can find
                // it.
                _testoScalato = ReferenceEquals(nuovo, proprio) ? null : nuovo;
                _fattoreApplicato = fattore;
                return;
            }
        }
    }

    // v3.3.41 — Slot DEDICATO (v4): il contrasto elevato vive tutto sotto Resources/Themes/Contrasto/.
    private static void ApplicaContrasto(bool alto)
    {
        // Con il contrasto elevato di Windows acceso si usano i colori di Windows, costruiti sul
        // dizionario del tema.
        if (ContrastoDiWindows.Acceso)
        {
            var tema = DizionarioDelTema();
            if (tema != null)
            {
                // The Windows palette is built on top of the theme tokens.
                var pronto = ContrastoDiWindows.Costruisci(tema, ContrastoDiWindows.Tavolozza.DiWindows());
                // The reference is stored only if a slot actually took the dictionary.
                if (MettiAlPostoDelContrasto(pronto)) _dizionarioDiWindows = pronto;
                // The call returns even when no slot was found, so the app's contrast file is not
                // loaded while Windows contrast is on.
                return;
            }
        }

        // If the theme cannot be read, the Light file is chosen.
        bool scuro = false; try { scuro = ThemeService.ScuroInUso; } catch { }
        var nuovoPercorso = SegmentoContrasto + FileContrasto(alto, scuro) + ".xaml";

        // Usciti dal contrasto di Windows: il file dell'app torna al posto del dizionario costruito.
        if (_dizionarioDiWindows != null)
        {
            // The built dictionary has no path, so it is replaced through its reference. Scambia
            // would not find it.
            if (MettiAlPostoDelContrasto(new ResourceDictionary { Source = new Uri(nuovoPercorso, UriKind.Relative) }))
                _dizionarioDiWindows = null;
            return;
        }

        Scambia(SegmentoContrasto, nuovoPercorso);
    }

    /// <summary>
    /// Il dizionario dei token del tema, su cui si costruisce il contrasto di Windows.
    /// </summary>
    private static ResourceDictionary? DizionarioDelTema()
    {
        var merged = System.Windows.Application.Current?.Resources?.MergedDictionaries;
        if (merged == null) return null;
        foreach (var d in merged)
        {
            // The first dictionary whose path contains "Tokens." is taken as the theme.
            if (d.Source != null && d.Source.OriginalString.IndexOf("Tokens.", StringComparison.OrdinalIgnoreCase) >= 0)
                return d;
        }
        return null;
    }

    /// <summary>
    /// Mette il dizionario del contrasto nello slot, dove sta ora quello di Windows o dove stava il
    /// proprio. A false, nello slot non c'è nulla: chi chiama non deve azzerare il riferimento.
    /// </summary>
    private static bool MettiAlPostoDelContrasto(ResourceDictionary nuovo)
    {
        var merged = System.Windows.Application.Current?.Resources?.MergedDictionaries;
        if (merged == null) return false;
        for (int i = 0; i < merged.Count; i++)
        {
            var src = merged[i].Source != null ? merged[i].Source.OriginalString : "";
            // The Windows-built dictionary is matched by reference, and the app's own file is
            // matched by path.
            if (ReferenceEquals(merged[i], _dizionarioDiWindows)
                || src.IndexOf(SegmentoContrasto, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                merged[i] = nuovo;
                return true;
            }
        }
        return false;
    }

    // Dopo un cambio dimensioni del testo, regola le minime della finestra e la allarga se serve.
    public void AdeguaFinestra()
    {
        try
        {
            if (System.Windows.Application.Current?.MainWindow is not MainWindow w) return;
            // The minimums must be recalculated first, because the width check on the next line
            // reads MinWidth.
            w.AdattaLeMinime();                       // prima, perché MinWidth serve a non schiacciare il testo
            // The window only ever grows here, and it is never shrunk.
            if (w.Width < w.MinWidth) w.Width = w.MinWidth;
        }
        catch { }
    }

    /// <summary>Scambia il dizionario nello slot (segmento del percorso) col nuovo.</summary>
    private static void Scambia(string segmento, string percorsoNuovo)
    {
        var merged = System.Windows.Application.Current?.Resources?.MergedDictionaries;
        if (merged == null) return;
        for (int i = 0; i < merged.Count; i++)
        {
            var src = merged[i].Source != null ? merged[i].Source.OriginalString : "";
            if (src.IndexOf(segmento, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The same file is already loaded, so it is not reloaded.
                if (string.Equals(src, percorsoNuovo, StringComparison.OrdinalIgnoreCase)) return; // già quello
                merged[i] = new ResourceDictionary { Source = new Uri(percorsoNuovo, UriKind.Relative) };
                return;
            }
        }
    }

    /// <summary>
    /// This holds the Windows factor last applied, and 1 means unscaled.
    /// </summary>
    private static double _fattoreApplicato = 1;
}
