using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>
/// Dà alla casella il nome del suo contenuto.
///
/// Le righe dei cataloghi sono un bordo, un'icona e una colonna di testi: il lettore vocale
/// annuncerebbe ogni TextBlock per conto suo. Attivata sulla casella, questa proprietà ne
/// raccoglie i testi, ne fa il nome per l'automazione e lo riscrive quando un testo cambia
/// o si mostra e si nasconde.
/// </summary>
public static class NomeDaiTesti
{
    public static readonly DependencyProperty AttivoProperty = DependencyProperty.RegisterAttached(
        "Attivo", typeof(bool), typeof(NomeDaiTesti), new PropertyMetadata(false, AttivoCambiato));

    // Le caselle agganciate con i loro testi, tenute solo finché la casella esiste ancora.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, List<TextBlock>> _seguiti = new();
    private static readonly System.ComponentModel.DependencyPropertyDescriptor _testo =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    private static readonly System.ComponentModel.DependencyPropertyDescriptor _visibile =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(TextBlock));
    private static readonly DependencyProperty CambioProperty = DependencyProperty.RegisterAttached(
        "Cambio", typeof(EventHandler), typeof(NomeDaiTesti), new PropertyMetadata(null));

    public static bool GetAttivo(DependencyObject o) => (bool)o.GetValue(AttivoProperty);
    public static void SetAttivo(DependencyObject o, bool v) => o.SetValue(AttivoProperty, v);

    private static void AttivoCambiato(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;
        // Unsubscribing first means setting the property to true twice never doubles the handlers.
        el.Loaded -= Caricato; el.Unloaded -= Scaricato;
        if (e.NewValue is not true) return;

        el.Loaded += Caricato; el.Unloaded += Scaricato;
        // When already loaded, Loaded will not fire again, so it hooks immediately.
        if (el.IsLoaded) Aggancia(el); // già caricata: l'albero visivo c'è già
    }

    private static void Caricato(object sender, RoutedEventArgs e) => Aggancia((FrameworkElement)sender);
    private static void Scaricato(object sender, RoutedEventArgs e) => Stacca((FrameworkElement)sender);

    private static void Aggancia(FrameworkElement el)
    {
        // Loaded can fire more than once for the same element; re-hooking starts from a clean
        // state and picks up text blocks added since.
        Stacca(el); // mai due agganci sulla stessa casella
        var testi = new List<TextBlock>();
        Raccogli(el, testi);
        // Lo stesso gestore si tiene sulla casella, così lo si può staccare da tutti i testi.
        var riscrivi = new EventHandler((_, _) => Riscrivi(el));
        // Visibility is watched as well as text, since the name comes from the texts as shown.
        foreach (var t in testi) { _testo.AddValueChanged(t, riscrivi); _visibile.AddValueChanged(t, riscrivi); }
        // The same delegate instance is stored because RemoveValueChanged needs the exact handler
        // that was added.
        el.SetValue(CambioProperty, riscrivi);
        // The weak table keeps no element alive, but the descriptor subscriptions still reference
        // it until Unloaded detaches them.
        _seguiti.Add(el, testi);
        Riscrivi(el); // il nome di partenza
    }

    private static void Stacca(FrameworkElement el)
    {
        if (!_seguiti.TryGetValue(el, out var testi)) return;
        // Missing from the table means never hooked or already detached, so unhooking twice is
        // harmless.
        if (el.GetValue(CambioProperty) is EventHandler rendicontoboth)
            foreach (var t in testi) { _testo.RemoveValueChanged(t, rendicontoboth); _visibile.RemoveValueChanged(t, rendicontoboth); }
        _seguiti.Remove(el);
    }

    /// <summary>La riga, pezzo a pezzo, come sta messa insieme per chi la guarda.</summary>
    private static void Riscrivi(FrameworkElement el)
        => AutomationProperties.SetName(el, RigaPremibile.TestiDentro(el));

    /// <summary>
    /// I TextBlock di dentro, lasciando fuori le icone e ciò che contengono.
    /// </summary>
    private static void Raccogli(DependencyObject d, List<TextBlock> testi)
    {
        // Icons are skipped along with everything under them so their glyph text never enters the
        // name.
        if (d is Wpf.Ui.Controls.IconElement) return;
        // Collection stops at a text block; nested texts under it are not walked.
        if (d is TextBlock t) { testi.Add(t); return; }
        var n = d is Visual ? VisualTreeHelper.GetChildrenCount(d) : 0;
        for (int i = 0; i < n; i++) Raccogli(VisualTreeHelper.GetChild(d, i), testi);
    }
}

/// <summary>
/// I nomi tradotti dei pulsanti della barra di scorrimento e dell'avanzamento, per il lettore vocale.
/// </summary>
public static class NomiDellaBarra
{
    public static string PaginaGiu => Loc.T("Pagina giù", "Page down");
    public static string PaginaSu => Loc.T("Pagina su", "Page up");
    public static string PaginaADestra => Loc.T("Pagina a destra", "Page right");
    public static string PaginaASinistra => Loc.T("Pagina a sinistra", "Page left");
    public static string Avanzamento => Loc.T("Avanzamento", "Progress");
}

/// <summary>
/// Il nome del pulsante che apre o chiude le altre riparazioni, tradotto, con il testo
/// ricevuto in coda se ce n'è uno.
/// </summary>
public sealed class NomeDelCassetto : IValueConverter
{
    private readonly bool _aperto;
    private NomeDelCassetto(bool aperto) => _aperto = aperto;

    public static readonly NomeDelCassetto Altre = new(aperto: false);
    public static readonly NomeDelCassetto Meno = new(aperto: true);

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-string value gives just the bare label, with no trailing colon.
        var resto = value as string ?? "";
        var gia = _aperto ? Loc.T("Meno riparazioni", "Fewer repairs") : Loc.T("Altre riparazioni", "More repairs");
        return resto.Length == 0 ? gia : gia + ": " + resto;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Il nome da mostrare per una cartella: tradotto per le cartelle note dell'utente,
/// altrimenti l'ultimo pezzo del percorso. Con il parametro "togli" diventa il testo
/// per toglierla dal backup.
/// </summary>
public sealed class NomeDellaCartella : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Trailing separators are trimmed so "C:\Users\x\" and "C:\Users\x" give the same name.
        var percorso = (value as string ?? "").TrimEnd('\\', '/');
        if (percorso.Length == 0) return "";

        // Le cartelle note hanno il nome tradotto; le altre, l'ultimo pezzo del percorso.
        try
        {
            var nome = NomeNoto(percorso) ?? System.IO.Path.GetFileName(percorso);
            // A drive root such as "C:" has no file-name part, so the whole path is shown.
            if (nome.Length == 0) nome = percorso;
            return parameter as string == "togli" ? Loc.T("Togli dal backup: {0}", "Remove from the backup: {0}", nome) : nome;
        }
        catch { return percorso; }
    }

    /// <summary>
    /// Il nome tradotto se il percorso è una delle cartelle note dell'utente
    /// (Documenti, Immagini, Musica, Video, Desktop), altrimenti null.
    /// </summary>
    internal static string? NomeNoto(string percorso)
    {
        var norm = (percorso ?? "").TrimEnd('\\', '/');
        foreach (var (spec, ita, eng) in new[]
        {
            (Environment.SpecialFolder.MyDocuments, "Documenti", "Documents"),
            (Environment.SpecialFolder.MyPictures, "Immagini", "Pictures"),
            (Environment.SpecialFolder.MyMusic, "Musica", "Music"),
            (Environment.SpecialFolder.MyVideos, "Video", "Videos"),
            (Environment.SpecialFolder.DesktopDirectory, "Desktop", "Desktop"),
        })
        {
            string stesso = "";
            // A folder path that cannot be read, or is empty, never matches.
            try { stesso = Environment.GetFolderPath(spec).TrimEnd('\\', '/'); } catch { }
            if (stesso.Length > 0 && string.Equals(stesso, norm, StringComparison.OrdinalIgnoreCase))
                return Loc.T(ita, eng);
        }
        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    { return System.Windows.Data.Binding.DoNothing; }
}

public class NomeDiscoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var disco = value as string ?? "";
        var lettera = disco.TrimEnd('\\', '/');
        // A null or separator-only value is returned unchanged rather than labeled.
        if (lettera.Length == 0) return disco;

        return string.Equals(lettera, DiscoDiWindows.Lettera, StringComparison.OrdinalIgnoreCase)
            ? Loc.T("Disco di Windows ({0})", "Windows drive ({0})", lettera)
            : Loc.T("Disco ({0})", "Drive ({0})", lettera);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    { throw new NotSupportedException(); }
}
