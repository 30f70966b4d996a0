using System.IO;
using System.Xml.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Quello che parte da solo, letto davvero: i segnali sui programmi dell'avvio (dal servizio che
/// li legge già per la pagina) e le attività pianificate, dai loro file XML nella cartella Tasks
/// di Windows. Si legge soltanto: niente si tocca.
/// </summary>
public sealed class MondoAvvioSospettoVero : IMondoAvvioSospetto
{
    private readonly SegnaliSospettiService _segnali;

    public MondoAvvioSospettoVero(SegnaliSospettiService segnali) => _segnali = segnali;

    public static string CartellaAttivita => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");

    /// <summary>Le due letture vanno ognuna per conto suo: null dice che quella non ha risposto.</summary>
    public FattiAvvioSospetto Leggi()
    {
        var f = new FattiAvvioSospetto();
        try { f.Segnali = _segnali.Leggi(); }
        catch (Exception ex) { Log.Warn("mondo-avvio-sospetto", "segnali: " + ex.Message); }
        try { f.Attivita = Attivita(); }
        catch (Exception ex) { Log.Warn("mondo-avvio-sospetto", "attività: " + ex.Message); }
        f.Letti = f.Segnali != null || f.Attivita != null;
        return f;
    }

    /// <summary>Ogni file della cartella Tasks è un'attività; quelle che non si leggono si saltano.</summary>
    public static List<AttivitaPianificata> Attivita()
    {
        var lista = new List<AttivitaPianificata>();
        foreach (var file in Directory.EnumerateFiles(CartellaAttivita, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            try
            {
                var a = DaXml(XDocument.Load(file), "\\" + Path.GetRelativePath(CartellaAttivita, file));
                if (a != null) lista.Add(a);
            }
            catch { /* un file che non è un'attività, o non si legge */ }
        }
        return lista;
    }

    /// <summary>Un'attività dal suo XML: chi l'ha messa, cosa lancia, se scatta all'accensione.</summary>
    internal static AttivitaPianificata? DaXml(XDocument xml, string nome)
    {
        var radice = xml.Root;
        if (radice is null) return null;
        XNamespace ns = radice.Name.Namespace;
        var exec = radice.Element(ns + "Actions")?.Element(ns + "Exec");
        var comando = Environment.ExpandEnvironmentVariables((exec?.Element(ns + "Command")?.Value ?? "").Trim().Trim('"'));
        var argomenti = (exec?.Element(ns + "Arguments")?.Value ?? "").Trim();
        var inneschi = radice.Element(ns + "Triggers");
        bool abilitata = !string.Equals(radice.Element(ns + "Settings")?.Element(ns + "Enabled")?.Value, "false", StringComparison.OrdinalIgnoreCase);
        return new AttivitaPianificata
        {
            Nome = nome,
            Autore = radice.Element(ns + "RegistrationInfo")?.Element(ns + "Author")?.Value ?? "",
            Comando = argomenti.Length > 0 ? comando + " " + argomenti : comando,
            AllAccensione = abilitata && inneschi?.Element(ns + "BootTrigger") != null,
            DiWindows = nome.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase),
            DaCartellaDiPassaggio = comando.Length > 0 && SegnaliSospettiService.CartellaDiPassaggio(comando),
        };
    }
}
