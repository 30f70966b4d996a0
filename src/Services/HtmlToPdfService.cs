namespace BraleTra.Services;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

/// <summary>
/// Converte un file HTML in PDF usando il WebView2 già presente sul Windows
/// -> nessuna dipendenza aggiuntiva (no wkhtmltopdf, no browser da installare).
/// </summary>
public sealed class HtmlToPdfService
{
    /// <summary>
    /// Carica il file e lo stampa in PDF. Restituisce true se ha scritto `pdfPath`.
    ///
    /// Il timeout è sul caricamento: stampare non promette una durata
    /// (un report con tante pagine ci mette il suo), ma aprire la pagina sì.
    /// </summary>
    public async Task<bool> RenderFileToPdfAsync(string htmlFilePath, string pdfPath)
    {
        if (!File.Exists(htmlFilePath)) throw new FileNotFoundException("File HTML del report non trovato.", htmlFilePath);

        // Data folder dedicata a questa stampa, cancellata alla fine.
        string userDataFolder = CartellaDiLavoro();

        // The host window sits far off-screen at zero opacity: WebView2 needs a real shown window
        // to create its controller, but the user must never see it.
        var host = new Window
        {
            Width = 900,
            Height = 1200,
            Left = -32000,
            Top = -32000,
            Opacity = 0,
            ShowInTaskbar = false,
            ShowActivated = false,
            // Niente bordi né barra del titolo.
            WindowStyle = System.Windows.WindowStyle.None,
            ResizeMode = System.Windows.ResizeMode.NoResize,
        };
        var webView = new WebView2();
        host.Content = webView;

        try
        {
            host.Show();

            // Each print gets its own user data folder, so two prints running at once never share
            // a browser profile.
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await webView.EnsureCoreWebView2Async(environment);

            string nostro = Path.GetFullPath(htmlFilePath);
            webView.CoreWebView2.Settings.IsScriptEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Every navigation except to the report file itself is cancelled. This blocks links,
            // redirects and refreshes from swapping in another page before printing.
            webView.CoreWebView2.NavigationStarting += (_, e) => { if (!EIlNostroFile(e.Uri, nostro)) e.Cancel = true; };
            // Nemmeno le aperture in una finestra a parte.
            webView.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;

            var navigated = new TaskCompletionSource<bool>();
            // The handler removes itself after the first completion, so a later navigation cannot
            // complete the task a second time.
            void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                navigated.TrySetResult(e.IsSuccess);
            }
            webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            webView.CoreWebView2.Navigate(new Uri(htmlFilePath).AbsoluteUri);

            // If the page has not loaded after 30 seconds, the wait resolves as false. Printing
            // itself has no limit.
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
            using (cts.Token.Register(() => navigated.TrySetResult(false)))
            {
                // A failed or timed-out load returns false without writing the PDF.
                if (!await navigated.Task) return false;
            }

            var printSettings = environment.CreatePrintSettings();
            printSettings.ShouldPrintBackgrounds = true;        // fondo bianco, non trasparente
            printSettings.Orientation = CoreWebView2PrintOrientation.Portrait;
            printSettings.MarginTop = 0.4;   // pollici
            printSettings.MarginBottom = 0.4;
            printSettings.MarginLeft = 0.4;
            printSettings.MarginRight = 0.4;

            return await webView.CoreWebView2.PrintToPdfAsync(pdfPath, printSettings);
        }
        finally
        {
            // The WebView is disposed before the folder is deleted, because the browser process
            // keeps files in it locked. Each cleanup step has its own try so that one failure does
            // not skip the others.
            try { webView.Dispose(); } catch { }
            try { host.Close(); } catch { }
            try { Directory.Delete(userDataFolder, true); } catch { }
        }
    }

    /// <summary>
    /// Una cartella di dati dedicata a ciascuna stampa.
    ///
    /// <paramref name="radice"/> solo per i test.
    /// </summary>
    internal static string CartellaDiLavoro(string? radice = null)
    {
        string @base = radice ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BraleTra", "WebView2");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(@base);

        // Svecchiamento con un'ETÀ, non con un numero di cartelle da tenere.
        PulisciLeVecchie(@base, TimeSpan.FromHours(1));

        // A new GUID folder for each print, so a print never reuses a folder another print is
        // still writing to.
        string cartella = Path.Combine(@base, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cartella);
        return cartella;
    }

    /// <summary>
    /// Toglie le cartelle create più di <paramref name="eta"/> fa. Quelle nuove restano, chiunque le usi.
    /// </summary>
    internal static int PulisciLeVecchie(string @base, TimeSpan eta)
    {
        int tolte = 0;
        try
        {
            var limite = DateTime.UtcNow - eta;
            foreach (var d in new DirectoryInfo(@base).GetDirectories())
            {
                // Junctions and symlinks are skipped, so the recursive delete never follows them
                // outside the base folder.
                if (d.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                // Age is used instead of a count of folders to keep: a folder younger than the
                // limit may belong to a print still running.
                if (d.CreationTimeUtc >= limite) continue;   // di un'altra stampa ancora accesa: si lascia
                try { d.Delete(recursive: true); tolte++; } catch { /* lo rileggerà la prossima volta */ }
            }
        }
        catch { /* non riusciamo a elencarle: non romperemo la stampa per questo */ }
        return tolte;
    }

    internal static bool EIlNostroFile(string uri, string percorsoPieno)
    {
        try
        {
            var u = new Uri(uri);
            // Comparison is case-insensitive, as Windows paths are. A URI that cannot be parsed
            // counts as foreign and is blocked.
            return u.IsFile && string.Equals(Path.GetFullPath(u.LocalPath), percorsoPieno, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
