using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// One row of the leftovers list; Type decides which of the E* flags is true, and those flags drive
/// title, icon and description, so Type must hold one of the six words listed below.
/// </summary>
public class UninstallLeftover : INotifyPropertyChanged
{
    public string Path { get; set; } = "";
    public string Type { get; set; } = ""; // Cartella | Avvio | Attivita | Servizio | Collegamento | Registro
    public long SizeBytes { get; set; }
    public string Motivo { get; set; } = "";
    public string NomeValore { get; set; } = ""; // avvio, attività, servizio: il nome nel registro/PC

    private bool _isSelected;
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early on an unchanged value keeps SelezioneCambiata from firing when a
            // binding writes back the same state.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
            // The hook runs after PropertyChanged, so a handler that reads IsSelected on the row
            // already sees the new value.
            SelezioneCambiata?.Invoke();
        }
    }

    /// <summary>Gancio che scatta a ogni cambio della spunta.</summary>
    public Action? SelezioneCambiata { get; set; }
    public DateTime? LastAccess { get; set; }

    public int Affidabilita { get; set; }

    public bool ECartella => string.Equals(Type, "Cartella", StringComparison.OrdinalIgnoreCase);
    public bool PrimoLivello { get; set; }
    public bool EAvvio => string.Equals(Type, "Avvio", StringComparison.OrdinalIgnoreCase);
    public bool EAttivita => string.Equals(Type, "Attivita", StringComparison.OrdinalIgnoreCase);
    public bool EServizio => string.Equals(Type, "Servizio", StringComparison.OrdinalIgnoreCase);
    public bool ECollegamento => string.Equals(Type, "Collegamento", StringComparison.OrdinalIgnoreCase);
    public bool ERegistro => string.Equals(Type, "Registro", StringComparison.OrdinalIgnoreCase);
    // Il nome del tipo, ridotto per la colonna stretta della lista.
    public string NomeDelTipo => ECartella ? Helpers.Loc.T("cartella", "folder") : EAttivita ? Helpers.Loc.T("attività pianificata", "scheduled task") : EServizio ? Helpers.Loc.T("servizio", "service") : ECollegamento ? Helpers.Loc.T("collegamento", "shortcut") : EAvvio ? Helpers.Loc.T("avvio automatico", "startup entry") : Helpers.Loc.T("chiave di registro", "registry key");

    /// <summary>Il collegamento sta sul desktop e non nel menu Start.</summary>
    public bool SulDesktop { get; set; }

    /// <summary>L'icona della riga, secondo il tipo.</summary>
    public string Simbolo => EAttivita ? "CalendarClock24" : EServizio ? "Settings24" : ECollegamento ? "Link24" : EAvvio ? "Rocket24" : "Key24";

    /// <summary>Il posto da mostrare sotto il nome: il percorso, con il nome del
    /// valore per le voci di avvio quando ne abbiamo uno.</summary>
    public string Dove => EAvvio && NomeValore.Length > 0 ? Path + " → " + NomeValore : Path;

    /// <summary>La data dell'ultimo uso, oppure "-" se non è nota.</summary>
    public string LastAccessReadable => LastAccess is { } d ? d.ToString(Helpers.Loc.FormatoData("dd/MM/yyyy"), Helpers.Loc.CulturaDelleDate) : "-";

    /// <summary>
    /// Zero or negative sizes show "-" rather than "0 B", since rows other than folders never get a
    /// size.
    /// </summary>
    public string SizeReadable => SizeBytes > 0 ? CleanupService.FormatBytes(SizeBytes) : "-";

    /// <summary>
    /// Folders and registry keys fall through to NomeDelResiduo; every other type is titled by
    /// NomeValore, so an empty NomeValore gives an empty name inside the quotes.
    /// </summary>
    public string Titolo => EAvvio ? Helpers.Loc.T("Avvio automatico rimasto: {0}", "Leftover startup entry: {0}", NomeValore) : EAttivita ? Helpers.Loc.T("Attività pianificata “{0}”", "“{0}” scheduled task", NomeValore) : EServizio ? Helpers.Loc.T("Servizio “{0}”", "“{0}” service", NomeValore) : ECollegamento ? SulDesktop ? Helpers.Loc.T("Collegamento “{0}” sul desktop", "“{0}” shortcut on the desktop", NomeValore) : Helpers.Loc.T("Collegamento “{0}” nel menu Start", "“{0}” shortcut in the Start menu", NomeValore) : NomeDelResiduo.Titolo(Path, ECartella);
}

/// <summary>Il titolo con cui una riga dei residui si presenta nella pagina
/// delle cose da cancellare, al posto del percorso o della chiave di registro
/// nudi e crudi.
///
/// Per le chiavi di registro si usa l'ultimo pezzo della chiave; se è un nome
/// crudo si prova il DisplayName scritto nella chiave, infine la descrizione
/// generica.</summary>
public static class NomeDelResiduo
{
    /// <summary>
    /// Filled on the first call to CartelleDiWindows and reused afterwards, so the complements keep
    /// the language in force on that first call.
    /// </summary>
    private static (string cartella, string nome)[]? _cartelle;

    /// <summary>Il titolo per una riga. Le note sono coppie cartella, complemento;
    /// senza note si usano le cartelle conosciute di Windows.</summary>
    public static string Titolo(string percorso, bool cartella,
                                (string cartella, string nome)[]? note = null)
    {
        // Anything that is not a folder is treated as a registry key, whatever its Type.
        if (!cartella)
            return TitoloDelRegistro(percorso);

        string ultimo;
        // GetFileName can throw on illegal path characters; the raw path is then used as the name.
        try { ultimo = System.IO.Path.GetFileName(percorso.TrimEnd('\\')); }
        catch { ultimo = percorso; }
        // A drive root such as "C:\" trims to "C:", whose file name is empty, so the whole path is
        // shown instead.
        if (string.IsNullOrWhiteSpace(ultimo)) ultimo = percorso;

        string complemento = "";
        int piuLungo = -1;
        // vince la cartella conosciuta più lunga che contiene il percorso
        foreach (var (cart, nome) in note ?? CartelleDiWindows())
        {
            // The trailing backslash makes the match whole-folder only: "C:\Program Files" does
            // not match "C:\Program FilesX\App".
            string pre = cart.TrimEnd('\\') + "\\";
            // Known folders that could not be resolved come back as "", and the length check keeps
            // them from matching every path.
            if (cart.Length > 0 && percorso.StartsWith(pre, StringComparison.OrdinalIgnoreCase)
                && pre.Length > piuLungo)
            {
                // The longest prefix wins, so a path under LocalAppData\Programs gets "in your
                // user's Programs" rather than "in Local data".
                complemento = nome;
                piuLungo = pre.Length;
            }
        }
        if (complemento.Length <= 0)
            return Helpers.Loc.T("Cartella “{0}”", "“{0}” folder", ultimo);
        return Helpers.Loc.T("Cartella “{0}” {1}", "“{0}” folder {1}", ultimo, complemento);
    }

    /// <summary>Il nome di una chiave di registro, dal suo ultimo pezzo.</summary>
    public static string TitoloDelRegistro(string chiave, Func<string, string>? nomeScritto = null)
    {
        // A null key becomes "" and ends up as the generic registry entry title.
        string intero = (chiave ?? "").TrimEnd('\\');
        string ultimo = intero.Contains('\\')
            ? intero.Substring(intero.LastIndexOf('\\') + 1)
            : intero;

        if (NomiLeggibili.EUnNomeCrudo(ultimo))
        {
            string bello = "";
            // The reader may throw on a key that can't be opened; that case is handled like a
            // missing DisplayName.
            try { bello = (nomeScritto ?? NomeScrittoNelRegistro)(intero) ?? ""; }
            catch { /* un programma disinstallato di recente può lasciare il registro senza valori */ }
            // A DisplayName that is itself a raw name gives no help, so the parent key is named
            // instead.
            if (bello.Trim().Length > 0 && !NomiLeggibili.EUnNomeCrudo(bello))
                ultimo = bello.Trim();
            else
            {
                // Example: "HKLM\Software\Acme\{GUID}" gives family "Acme"; a key with no
                // backslash has no family.
                string famiglia = intero.Contains('\\')
                    ? intero.Substring(0, intero.LastIndexOf('\\'))
                    : "";
                famiglia = famiglia.Contains('\\')
                    ? famiglia.Substring(famiglia.LastIndexOf('\\') + 1)
                    : famiglia;
                string maiuscola = intero.ToUpperInvariant();
                string chi = maiuscola.StartsWith("HKEY_CURRENT_USER") || maiuscola.StartsWith("HKCU")
                    ? Helpers.Loc.T("impostazioni dell'utente", "user settings")
                    : Helpers.Loc.T("impostazioni del computer", "computer settings");
                if (famiglia.Length <= 0)
                    return Helpers.Loc.T("Una voce nel registro di Windows", "An entry in the Windows registry");
                return Helpers.Loc.T("Voce del registro di un programma, sotto “{0}” ({1})", "A program's registry entry, under “{0}” ({1})", famiglia, chi);
            }
        }

        // la chiave di registro aggiunge l'annotazione del HKCU/HKLM e del 32bit
        // del resto, che il percorso della cartella non può distinguere, perché
        // non ha né l'una né l'altra
        string maiuscolaChiave = intero.ToUpperInvariant();
        // WOW6432Node only means something under the machine hive, so it is tested only when the
        // key isn't HKCU.
        string chi2 = maiuscolaChiave.StartsWith("HKEY_CURRENT_USER") || maiuscolaChiave.StartsWith("HKCU")
            ? Helpers.Loc.T("impostazioni dell'utente", "user settings")
            : maiuscolaChiave.Contains("\\WOW6432NODE\\") ? Helpers.Loc.T("impostazioni del computer, 32 bit", "computer settings, 32-bit") : Helpers.Loc.T("impostazioni del computer", "computer settings");
        if (ultimo.Length <= 0)
            return Helpers.Loc.T("Una voce nel registro di Windows", "An entry in the Windows registry");
        return Helpers.Loc.T("Voce del registro “{0}” ({1})", "“{0}” registry entry ({1})", ultimo, chi2);
    }

    /// <summary>
    /// Only the current user and local machine hives are opened; any other root gives an empty
    /// name.
    /// </summary>
    private static string NomeScrittoNelRegistro(string chiave)
    {
        string testo = chiave ?? "";
        int sep = testo.IndexOf('\\');
        if (sep < 0) return "";
        string radice = testo.Substring(0, sep).ToUpperInvariant();
        string percorso = testo.Substring(sep + 1);
        RegistryKey? aperta;
        bool utente;
        if (radice == "HKEY_CURRENT_USER" || radice == "HKCU") utente = true;
        else utente = false;
        RegistryKey? alveare;
        if (utente) alveare = Registry.CurrentUser;
        else
        {
            bool macchina;
            if (radice == "HKEY_LOCAL_MACHINE" || radice == "HKLM") macchina = true;
            else macchina = false;
            alveare = macchina ? Registry.LocalMachine : null;
        }
        // OpenSubKey returns null when the key no longer exists, and that ends as "".
        aperta = alveare?.OpenSubKey(percorso);
        // The finally disposes the opened key even when GetValue throws, and the exception still
        // reaches the caller.
        try { return aperta?.GetValue("DisplayName") as string ?? ""; }
        finally { aperta?.Dispose(); }
    }

    /// <summary>Le cartelle conosciute di Windows con il complemento da mettere
    /// dopo “cartella”.</summary>
    public static (string cartella, string nome)[] CartelleDiWindows()
    {           

        if (_cartelle is not null) return _cartelle;
        // Not locked: two threads arriving at the same moment may both build the array, and the
        // last one is kept.
        _cartelle = new[]
        {
            (CAs(Environment.SpecialFolder.ApplicationData), Helpers.Loc.T("in Dati delle app", "in App data")),
            (CAs(Environment.SpecialFolder.LocalApplicationData), Helpers.Loc.T("in Dati locali", "in Local data")),
            (System.IO.Path.Combine(CAs(Environment.SpecialFolder.LocalApplicationData), "Programs"), Helpers.Loc.T("nei Programmi del tuo utente", "in your user's Programs")),
            (CAs(Environment.SpecialFolder.CommonApplicationData), Helpers.Loc.T("in Dati comuni dei programmi", "in Data shared by programs")),
            (CAs(Environment.SpecialFolder.ProgramFiles), Helpers.Loc.T("in Programmi", "in Programs")),
            (CAs(Environment.SpecialFolder.CommonProgramFiles), Helpers.Loc.T("nei File comuni dei programmi", "in Common program files")),
            (CAs(Environment.SpecialFolder.CommonProgramFilesX86), Helpers.Loc.T("nei File comuni dei programmi a 32 bit", "in 32-bit Common program files")),
            (CAs(Environment.SpecialFolder.ProgramFilesX86), Helpers.Loc.T("in Programmi a 32 bit", "in 32-bit programs")),
            (CAs(Environment.SpecialFolder.MyDocuments), Helpers.Loc.T("in Documenti", "in Documents")),
            (CAs(Environment.SpecialFolder.UserProfile), Helpers.Loc.T("nel tuo profilo", "in your profile")),
        };
        return _cartelle;
        static string CAs(Environment.SpecialFolder f)
        {
            // A folder that cannot be resolved becomes "", which Titolo skips.
            try { return Environment.GetFolderPath(f); } catch { return ""; }
        }
    }
}
