using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// Le icone delle app dello Store: il logo che il manifesto del pacchetto indica, trovato dalla
/// cartella del pacchetto o dal suo nome di famiglia. Ogni icona si cerca una volta sola.
/// </summary>
public static class IconeDelleApp
{
    private const string Pacchetti = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    private static readonly ConcurrentDictionary<string, ImageSource?> Gia = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Il logo dal manifesto della cartella del pacchetto; null se non c'è.</summary>
    public static ImageSource? DalManifesto(string? cartella)
    {
        if (string.IsNullOrWhiteSpace(cartella)) return null;
        return Gia.GetOrAdd("cartella:" + cartella, _ =>
        {
            try
            {
                var manifesto = Path.Combine(cartella, "AppxManifest.xml");
                if (!File.Exists(manifesto)) return null;
                var logo = XDocument.Load(manifesto).Descendants().FirstOrDefault(e => e.Name.LocalName == "Logo")?.Value;
                if (string.IsNullOrWhiteSpace(logo)) return null;
                var file = TrovaIlLogo(Path.Combine(cartella, logo.Replace('/', '\\')));
                if (file == null) return null;
                var b = new BitmapImage();
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.UriSource = new Uri(file);
                b.DecodePixelWidth = 32;
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch { return null; }
        });
    }

    /// <summary>
    /// Il file del logo: quello indicato, oppure una delle sue varianti di scala
    /// ("StoreLogo.scale-100.png"), la più piccola che c'è.
    /// </summary>
    private static string? TrovaIlLogo(string indicato)
    {
        if (File.Exists(indicato)) return indicato;
        var cartella = Path.GetDirectoryName(indicato);
        if (cartella == null || !Directory.Exists(cartella)) return null;
        var nome = Path.GetFileNameWithoutExtension(indicato);
        return Directory.EnumerateFiles(cartella, nome + ".*" + Path.GetExtension(indicato))
            .OrderBy(f => f.Length).FirstOrDefault();
    }

    /// <summary>Il logo di un'app dal nome di famiglia del pacchetto (nome_editore).</summary>
    public static ImageSource? PerFamiglia(string? famiglia)
    {
        var f = (famiglia ?? "").Trim();
        int trattino = f.LastIndexOf('_');
        if (trattino <= 0) return null;
        string nome = f[..trattino], editore = f[(trattino + 1)..];
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Pacchetti);
            var pacchetto = k?.GetSubKeyNames().FirstOrDefault(p =>
                p.StartsWith(nome + "_", StringComparison.OrdinalIgnoreCase) && p.EndsWith("__" + editore, StringComparison.OrdinalIgnoreCase));
            if (pacchetto == null) return null;
            using var p = k!.OpenSubKey(pacchetto);
            return DalManifesto(p?.GetValue("PackageRootFolder") as string);
        }
        catch { return null; }
    }

    /// <summary>L'icona di un aggiornamento dello Store, quando il suo codice è un nome di famiglia.</summary>
    public static ImageSource? PerLAggiornamento(string? id) => PerFamiglia(id);
}
