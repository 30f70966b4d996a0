using System.Management;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Una periferica che Windows segnala come non funzionante, col codice che Windows
/// le assegna e la sua spiegazione.
/// </summary>
public sealed class VocePeriferica
{
    /// <summary>
    /// Set from the device name; an empty or blank name is replaced with a translated placeholder
    /// when read.
    /// </summary>
    public string Nome      { get; set; } = "";
    public string Id        { get; set; } = "";
    public string Categoria { get; set; } = "";

    /// <summary>La categoria detta nella lingua corrente: le traduzioni stanno nel
    /// servizio. Categoria resta il dato nudo.</summary>
    public string CategoriaVisibile => PerifericheService.CategoriaNellaLingua(Categoria);
    /// <summary>
    /// The ConfigManagerErrorCode Windows reports; 0 devices never become a VocePeriferica.
    /// </summary>
    public int    Codice    { get; set; }
    public string Significato { get; set; } = "";

    /// <summary>True se è un guasto vero: la periferica non è soltanto spenta o non collegata.</summary>
    public bool   Guasto    { get; set; }
}

/// <summary>
/// The result of one read; Spiegazione is filled only by Racconta.
/// </summary>
public sealed class PerifericheOra
{
    /// <summary>True se Windows ha risposto con l'elenco delle periferiche.</summary>
    public bool Misurato { get; set; }

    /// <summary>Quante periferiche Windows ha elencato.</summary>
    public int Totale  { get; set; }

    /// <summary>Periferiche che Windows segnala come realmente malfunzionanti.</summary>
    public List<VocePeriferica> Guaste { get; set; } = new();

    /// <summary>Periferiche spente o non collegate: non sono guasti.</summary>
    public List<VocePeriferica> SpenteOStaccate { get; set; } = new();

    /// <summary>Una riga di sintesi, già pronta da mostrare.</summary>
    public string Spiegazione { get; set; } = "";
}

/// <summary>
/// Le periferiche che Windows segnala come non funzionanti, e i codici che le riguardano.
///
/// Si interroga l'inventario delle periferiche di Windows e si legge il codice d'errore
/// di ciascuna: sono gli stessi codici che Gestione dispositivi riporta.
/// </summary>
public sealed class PerifericheService
{
    /// <summary>Cosa vuol dire ciascun codice, nella lingua corrente: è questo che finisce
    /// nella scheda, e non il codice da solo.</summary>
    internal static string Significato(int codice) => codice switch
    {
        0  => Loc.T("Funziona regolarmente.", "It's working normally."),
        1  => Loc.T("Non è configurata correttamente: mancano le istruzioni per usarla.", "It isn't configured correctly: the instructions to use it are missing."),
        3  => Loc.T("Il driver è danneggiato, oppure al computer manca memoria per caricarlo.", "The driver is damaged, or the computer doesn't have enough memory to load it."),
        10 => Loc.T("Windows non riesce ad avviarla.", "Windows can't start it."),
        12 => Loc.T("Non ci sono abbastanza risorse libere nel computer per farla funzionare.", "There aren't enough free resources in the computer to make it work."),
        14 => Loc.T("Per funzionare ha bisogno che il computer venga riavviato.", "It needs the computer to be restarted before it can work."),
        16 => Loc.T("Windows non riesce a capire tutto quello che le serve per funzionare.", "Windows can't identify everything it needs to work."),
        18 => Loc.T("I driver vanno reinstallati.", "The drivers need to be reinstalled."),
        19 => Loc.T("Le informazioni salvate su questa periferica sono danneggiate o incomplete.", "The information saved about this device is damaged or incomplete."),
        21 => Loc.T("Windows la sta rimuovendo in questo momento.", "Windows is removing it right now."),
        22 => Loc.T("È stata disattivata: qualcuno l'ha spenta di proposito.", "It has been disabled: someone turned it off on purpose."),
        24 => Loc.T("Non è presente, oppure è installata solo a metà.", "It isn't present, or it's only partly installed."),
        28 => Loc.T("I driver non sono installati.", "The drivers aren't installed."),
        29 => Loc.T("La periferica è spenta perché non riceve quello che le serve dal computer.", "The device is off because it isn't getting what it needs from the computer."),
        31 => Loc.T("Windows non riesce a caricare i driver di cui ha bisogno.", "Windows can't load the drivers it needs."),
        43 => Loc.T("Windows l'ha fermata perché la periferica stessa ha segnalato un problema.", "Windows stopped it because the device itself reported a problem."),
        45 => Loc.T("Non è collegata al computer in questo momento.", "It isn't connected to the computer right now."),
        _  => Loc.T("Windows segnala un problema (codice {0}).", "Windows reports a problem (code {0}).", codice),
    };

    /// <summary>La categoria della periferica a partire dalla classe di Windows: la
    /// categoria sta accanto al nome perché a volte il nome non dice cosa sia.</summary>
    internal static string Categoria(string? classeWindows)
    {
        // An empty or missing class falls back to the generic "Periferica", which
        // CategoriaNellaLingua translates.
        var c = (classeWindows ?? "").Trim();
        if (c.Length == 0) return "Periferica";
        // Lowercased before matching, so Windows class names match whatever their case; unlisted
        // classes return the trimmed name in its original case.
        return c.ToLowerInvariant() switch
        {
            "printer"                              => "Stampante",
            "media" or "audioendpoint"
                 or "audioprocessingobject"        => "Audio",
            "image" or "camera"                    => "Webcam o scanner",
            "net"                                  => "Rete",
            "display"                              => "Scheda video",
            "usb" or "usbdevice"                   => "USB",
            "bluetooth"                            => "Bluetooth",
            "mouse"                                => "Mouse",
            "keyboard"                             => "Tastiera",
            "diskdrive"                            => "Disco",
            "monitor"                              => "Schermo",
            "battery"                              => "Batteria",
            "firmware"                             => "Firmware",
            "system"                               => "Componente di sistema",
            _                                      => c,   // classe insolita: si nomina così com'è
        };
    }

    /// <summary>La categoria nella lingua corrente, per chi presenta la voce. Una
    /// categoria senza traduzione resta com'è.</summary>
    public static string CategoriaNellaLingua(string categoria) => (categoria ?? "") switch
    {
        "Periferica"             => Loc.T("Periferica", "Device"),
        "Stampante"              => Loc.T("Stampante", "Printer"),
        "Webcam o scanner"       => Loc.T("Webcam o scanner", "Webcam or scanner"),
        "Rete"                   => Loc.T("Rete", "Network"),
        "Scheda video"           => Loc.T("Scheda video", "Graphics card"),
        "Tastiera"               => Loc.T("Tastiera", "Keyboard"),
        "Disco"                  => Loc.T("Disco", "Drive"),
        "Schermo"                => Loc.T("Schermo", "Display"),
        "Batteria"               => Loc.T("Batteria", "Battery"),
        "Componente di sistema"  => Loc.T("Componente di sistema", "System component"),
        _                        => categoria ?? "",
    };

    /// <summary>
    /// Interroga Win32_PnPEntity e legge l'errore assegnato a ciascuna periferica. Non
    /// lancia: se la lettura salta restituisce un elenco vuoto e la scheda lo dice.
    /// </summary>
    public PerifericheOra Leggi()
    {
        var ora = new PerifericheOra();
        try
        {
            using var r = new ManagementObjectSearcher(
                "SELECT Name, PNPClass, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity");
            // Each device is disposed in finally even when reading it fails, so one bad entry
            // neither stops the loop nor leaves the object open.
            foreach (ManagementObject dev in r.Get())
            {
                try
                {
                    try
                    {
                        // Set on the first device returned: an empty enumeration leaves Misurato
                        // false, and Racconta then reports that no list arrived.
                        ora.Misurato = true;
                        ora.Totale++;
                        int codice = ToInt(dev["ConfigManagerErrorCode"]);
                        // A working device still counts in Totale but is not listed.
                        if (codice == 0) continue;

                        var nome = (Convert.ToString(dev["Name"]) ?? "").Trim();
                        if (nome.Length == 0) nome = Helpers.Loc.T("Periferica senza nome", "Unnamed device");

                        var v = new VocePeriferica
                        {
                            Nome      = nome,
                            Id        = Convert.ToString(dev["PNPDeviceID"]) ?? "",
                            Categoria = Categoria(Convert.ToString(dev["PNPClass"])),
                            Codice    = codice,
                            Significato = Significato(codice),
                            Guasto    = Guasto(codice),
                        };
                        if (v.Guasto) ora.Guaste.Add(v);
                        else          ora.SpenteOStaccate.Add(v);
                    }
                    catch { }
                }
                finally
                {
                    // A failing Dispose is swallowed so it cannot end the loop over the remaining
                    // devices.
                    try { dev.Dispose(); } catch { }
                }
            }
        }
        catch { }

        // Runs even after a failed query, so Spiegazione is always filled.
        Racconta(ora);
        return ora;
    }

    /// <summary>
    /// Spenta o non collegata non è un guasto: è così che si trovano il monitor spento,
    /// la webcam chiusa o il dock non inserito. Tutto il resto è una rottura vera.
    /// </summary>
    internal static bool Guasto(int codice)
        => codice != 0 && !DispositiviAssenti.Spento(codice)
                       && !DispositiviAssenti.Assente(codice);

    /// <summary>
    /// Only the first broken device is named; with more than one, the message gives the count plus
    /// the first name and meaning.
    /// </summary>
    private static void Racconta(PerifericheOra ora)
    {
        if (!ora.Misurato)
        {
            ora.Spiegazione = Loc.T("Windows non ha fornito l'elenco delle periferiche.", "Windows didn't provide the list of devices.");
            return;
        }
        if (ora.Guaste.Count == 0)
        {
            // Loc.N picks singular or plural by Totale; the second sentence appears only when some
            // devices are off or unplugged.
            ora.Spiegazione = Loc.N(ora.Totale, "La periferica del computer funziona.", "Le {0} periferiche del computer funzionano tutte.", "The computer's device is working.", "All {0} devices on the computer are working.")
                              + (ora.SpenteOStaccate.Count > 0
                                 ? " " + Loc.N(ora.SpenteOStaccate.Count, "(1 risulta spenta o non collegata: è normale.)", "({0} risultano spente o non collegate: è normale.)", "(1 is off or not connected, and that's normal.)", "({0} are off or not connected, and that's normal.)")
                                 : "");
            return;
        }

        var primo = ora.Guaste[0];
        ora.Spiegazione = ora.Guaste.Count == 1
            ? Loc.T("Una periferica non funziona: {0} ({1}). {2}", "A device isn't working: {0} ({1}). {2}", primo.Nome, primo.CategoriaVisibile.ToLowerInvariant(), primo.Significato)
            : Loc.T("{0} periferiche non funzionano, fra cui {1}. {2}", "{0} devices aren't working, including {1}. {2}", ora.Guaste.Count, primo.Nome, primo.Significato);
    }

    private static int ToInt(object? v)
    {
        // Null or an unconvertible value reads as 0, so such a device is treated as working.
        try { return v is null ? 0 : Convert.ToInt32(v); } catch { return 0; }
    }
}
