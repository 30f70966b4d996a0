using System.Diagnostics;

using System.Globalization;

using System.IO;

using System.Text.RegularExpressions;

using BraleTra.Helpers;



namespace BraleTra.Services;



/// <summary>

/// La riparazione di un programma installato: riprova l’installazione, senza

/// toccarne i dati né la configurazione.

///

/// 1. Chi si installa con Windows Installer ha un codice di prodotto («{…}»
///    nella chiave di registro, o nel comando di disinstallazione con msiexec)
///    → msiexec /fomus, che ricontrolla file, chiavi e collegamenti e rimette
///    al loro posto quelli che mancano.

/// 2. Chi ha un comando di modifica che non è msiexec → si apre lo strumento
///    del produttore.

/// 3. Niente di tutto questo → si spiega perché e a chi rivolgersi.

/// </summary>

public static class RiparazioneDelProgramma

{

    /// <summary>Il piano scelto per un programma installato.</summary>
    public enum Strada

    {

        /// <summary>
        /// No installed program was found for the file.
        /// </summary>
        NonInstallato,

        /// <summary>
        /// The program is known, but nothing can be started from here to repair it.
        /// </summary>
        SenzaStrumento,

        /// <summary>
        /// Repair through msiexec with the product code, waiting for the exit code.
        /// </summary>
        WindowsInstaller,

        /// <summary>
        /// The vendor's modify tool is opened; its outcome isn't known.
        /// </summary>
        StrumentoDelProgramma,

    }



    /// <summary>

    /// Il codice di prodotto di Windows Installer, fra parentesi graffe.

    /// </summary>

    private static readonly Regex CodiceProdotto = new(

        @"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}",

        RegexOptions.Compiled, TimeSpan.FromSeconds(1));



    /// <summary>

    /// L'avvio di un processo, con o senza attesa della fine; sostituibile nei

    /// test per non lanciare msiexec.

    /// </summary>
    internal static Func<string, string, bool, int?> Avvia { get; set; } = (file, argomenti, aspetta) =>

    {

        // UseShellExecute lets Windows raise the elevation prompt that msiexec may need.
        // Process.Start can return null, and that is passed on as "didn't start".
        using var p = Process.Start(new ProcessStartInfo

        {

            FileName = file,

            Arguments = argomenti,

            UseShellExecute = true

        });

        if (p == null)

        {

            return null;

        }



        // Without waiting, 0 only means "started". The caller must not read it as a Windows
        // Installer success.
        if (!aspetta)

        {

            return 0;

        }



        // Mezz'ora e non un minuto: una riparazione che controlla tutti i file

        // del pacchetto può metterci molto.

        return p.WaitForExit(30 * 60 * 1000) ? p.ExitCode : -1;

    };



    /// <summary>

    /// Il programma installato a cui appartiene un file, per offrirne la

    /// riparazione. Tre tentativi, dal più sicuro al meno sicuro:

    ///

    /// 1. Il percorso del file sta sotto la cartella d’installazione di un
    ///    programma, purché sia una cartella vera e non una radice generica
    ///    come Program Files o AppData: vince la cartella più lunga.

    /// 2. Il nome del prodotto coincide per intero con un solo programma, o con
    ///    più voci della stessa chiave di registro.

    /// 3. Il nome del prodotto o del file contiene il nome di un programma, o ne
    ///    è contenuto: vale solo se il candidato è uno solo.

    /// </summary>

public static InstalledProgram Trova(

    IEnumerable<InstalledProgram> installati,

    string percorsoDelFile,

    string prodotto,

    string nomeDelFile)

    {

        // Null entries and nameless entries are dropped up front, so the later steps can use
        // p.Name without checks.
        var tabella = (installati ?? Enumerable.Empty<InstalledProgram>())

            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))

            .ToList();

        if (tabella.Count == 0)

        {

            return null;

        }



        var percorso = Normale(percorsoDelFile);

        if (percorso.Length > 0)

        {

            // The path must start with the folder plus "\\". Otherwise C:\App would also match
            // C:\Apple\x.exe. The longest folder wins, so a nested install beats its parent.
            var sotto = tabella

                .Select(p => (p, radice: Normale(p.InstallLocation)))

                .Where(x => CartellaVera(x.radice)

                            && percorso.StartsWith(x.radice + "\\",

                                                   StringComparison.OrdinalIgnoreCase))

                .OrderByDescending(x => x.radice.Length)

                .Select(x => x.p)

                .FirstOrDefault();

            if (sotto != null)

            {

                return sotto;

            }

        }



        var prod = (prodotto ?? "").Trim();

        // Names shorter than 3 characters are too generic to match exactly.
        if (prod.Length >= 3)

        {

            var uguali = tabella

                .Where(p => string.Equals(p.Name.Trim(), prod,

                                          StringComparison.OrdinalIgnoreCase))

                .ToList();

            if (uguali.Count == 1)

            {

                return uguali[0];

            }



            if (uguali.Count > 1)

            {

                // Several entries with the same name are accepted only if they all come from one
                // registry key. Otherwise the result is null rather than a guess.
                return SeSonoLoStesso(uguali);

            }

        }



        var candidati = new List<InstalledProgram>();

        // The product name is tried before the file name. The first text that yields any candidate
        // stops the loop, so the file name is used only when the product gives nothing. Texts
        // under 4 characters are skipped.
        foreach (var testo in new[] { prod, SenzaExe(nomeDelFile) })

        {

            var t = testo.ToLowerInvariant();

            if (t.Length < 4)

            {

                continue;

            }



            // The match works both ways: the program name may contain the text, or the text may
            // contain the program name.
            candidati.AddRange(tabella.Where(p =>

                AggiornamentoDelProgramma.ContieneLaParola(p.Name.ToLowerInvariant(), t)

                || AggiornamentoDelProgramma.ContieneLaParola(t,

                       p.Name.Trim().ToLowerInvariant())));



            if (candidati.Count > 0)

            {

                break;

            }

        }



        var distinti = candidati.Distinct().ToList();

        // A program matched by both conditions appears twice, so duplicates are removed before
        // counting. More than one distinct candidate means no answer.
        return distinti.Count == 1 ? distinti[0] : null;

    }



    /// <summary>

    /// Se più programmi della tabella hanno lo stesso nome ma sono la stessa

    /// voce di registro, se ne prende il primo; altrimenti nessuno.

    /// </summary>

    private static InstalledProgram SeSonoLoStesso(List<InstalledProgram> uguali)

    {

        // Keys are compared without case after lowercasing. A null key counts as "", so two
        // programs without a key count as the same.
        var chiavi = uguali

            .Select(p => (p.RegistryKey ?? "").ToLowerInvariant())

            .Distinct(StringComparer.Ordinal)

            .ToList();

        return chiavi.Count == 1 ? uguali[0] : null;

    }



    private static string SenzaExe(string nome)

    {

        var t = (nome ?? "").Trim();

        // Example: "Setup.EXE" becomes "Setup", while "setup.exe.bak" stays as it is.
        return t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)

            ? t.Substring(0, t.Length - 4)

            : t;

    }



    private static string Normale(string percorso)

    {

        // Quotes, forward slashes and trailing backslashes are normalized, so "C:/App/" and
        // "\"C:\\App\"" both become C:\App.
        return (percorso ?? "").Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');

    }



    /// <summary>

    /// Crede alla cartella d’installazione solo se è una cartella vera: almeno

    /// due livelli, e non una radice generica come Program Files, ProgramData,

    /// Windows o AppData.

    /// </summary>

    private static bool CartellaVera(string cartella)

    {

        // At least two backslashes are required. This rules out "C:\" and "C:\Tools", and a short
        // root such as "D:\a\b" is also refused by the length limit.
        if (cartella.Length < 6

            || cartella.Count(c => c == '\\') < 2)

        {

            return false;

        }



        // Only the last folder name is checked. C:\Program Files\Vendor passes, while
        // C:\Users\x\AppData\Local does not.
        var ultima = cartella.Substring(cartella.LastIndexOf('\\') + 1);

        foreach (var nomeVietato in new[]

        {

            "Program Files", "Program Files (x86)", "ProgramData", "Windows",

            "System32", "SysWOW64", "Common Files", "AppData", "Local",

            "Roaming", "Programs"

        })

        {

            if (string.Equals(ultima, nomeVietato, StringComparison.OrdinalIgnoreCase))

            {

                return false;

            }

        }



        return true;

    }

    /// <summary>

    /// Il piano di riparazione di un programma: quale strada si può offrire e

    /// con quale comando.

    /// </summary>

    public static Piano Pianifica(InstalledProgram programma, Func<string, bool> ilFileEsiste = null)

    {

        // Returns a Piano with a null Programma. Esegui refuses it, and FraseSenzaStrada explains
        // it.
        if (programma == null)

        {

            return new Piano { Strada = Strada.NonInstallato };

        }



        var niente = new Piano { Strada = Strada.SenzaStrumento, Programma = programma };

        // Store apps, web apps and per-user installs are never offered a repair from here.
        if (programma.EAppStore || programma.EWebApp || programma.FromCurrentUser)

        {

            return niente;

        }



        // Strada 1: il codice del suo pacchetto, e /fomus — riparazione vera.

        var codice = CodiceDiWindowsInstaller(programma);

        if (codice.Length > 0)

        {

            return new Piano

            {

                Strada = Strada.WindowsInstaller,

                Programma = programma,

                Codice = codice,

                File = MsiexecDiSistema(),

                Argomenti = "/fomus " + codice + " /passive /norestart"
                // Le opzioni di riparazione vanno attaccate: /fomus.

            };

        }



        // Strada 2: lo strumento di modifica del produttore, se c’è, non è
        // msiexec e il suo file esiste.

        var (strumento, argomenti) = UninstallerService.ParseUninstallCommand(

            programma.ModifyCommand);

        // Default for real runs. Tests pass their own check so they don't depend on the disk.
        ilFileEsiste ??= File.Exists;

        // msiexec is excluded, because a modify command with msiexec and no product code has
        // nothing this code can repair.
        if (strumento.Length > 0

            && !string.Equals(Path.GetFileName(strumento), "msiexec.exe",

                               StringComparison.OrdinalIgnoreCase)

            && ilFileEsiste(strumento))

        {

            return new Piano

            {

                Strada = Strada.StrumentoDelProgramma,

                Programma = programma,

                File = strumento,

                Argomenti = argomenti

            };

        }



        return niente;

    }



    /// <summary>

    /// Il codice di prodotto di Windows Installer: dalla chiave di registro, o

    /// dal comando di disinstallazione con msiexec.

    /// </summary>

    internal static string CodiceDiWindowsInstaller(InstalledProgram programma)

    {

        try

        {

            // The regex has a one-second limit. A timeout counts as "no code", which moves on to
            // the next route instead of failing the plan.
            return CodiceDiWindowsInstallerSenzaTempo(programma);

        }

        catch (RegexMatchTimeoutException)

        {

            return "";

        }

    }



    private static string CodiceDiWindowsInstallerSenzaTempo(InstalledProgram programma)

    {

        var chiave = programma.RegistryKey ?? "";

        // Only the last part of the registry key is used, because that part is the product code in
        // braces for Windows Installer entries.
        var dalRegistro = chiave.Contains('\\')

            ? chiave.Substring(chiave.LastIndexOf('\\') + 1)

            : chiave;

        var m = CodiceProdotto.Match(dalRegistro);

        // The whole key name must be the code, not just contain it, and the entry must be flagged
        // WindowsInstaller.
        if (programma.WindowsInstaller && m.Success && m.Length == dalRegistro.Trim().Length)

        {

            return m.Value;

        }



        var (file, argomenti) = UninstallerService.ParseUninstallCommand(

            programma.UninstallCommand);

        // Path.GetFileName accepts both a bare name and a full path. Any other uninstaller means
        // no code.
        if (!string.Equals(Path.GetFileName(file), "msiexec.exe",

                           StringComparison.OrdinalIgnoreCase))

        {

            return "";

        }



        var nelComando = CodiceProdotto.Match(argomenti ?? "");

        return nelComando.Success ? nelComando.Value : "";

    }



    /// <summary>

    /// Il msiexec della cartella di sistema di Windows.

    /// </summary>

    private static string MsiexecDiSistema()

    {

        // The full system path is used, so that an msiexec.exe elsewhere in the PATH or in the
        // working folder isn't started.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),

                            "msiexec.exe");

    }



    /// <summary>

    /// L’esito di una riparazione: riuscita, non riuscita, o non nota (null)

    /// quando lavora lo strumento del produttore.

    /// </summary>

    public sealed class Esito

    {

        /// <summary>
        /// null means the outcome is in the hands of the vendor's tool.
        /// </summary>
        public bool? Riuscita { get; set; }



        /// <summary>
        /// 0 also when no Windows Installer code exists; -1 when the wait ran out.
        /// </summary>
        public int Codice { get; set; }



        public string Testo { get; set; } = "";

    }



    /// <summary>

    /// Il piano pronto da eseguire.

    /// </summary>
    public sealed class Piano

    {

        public Strada Strada { get; set; }



        public InstalledProgram Programma { get; set; }



        /// <summary>
        /// "" when there is no program, so the messages can still be built.
        /// </summary>
        public string Nome => Programma?.Name ?? "";



        /// <summary>
        /// The product code in braces; empty outside the WindowsInstaller route.
        /// </summary>
        public string Codice { get; set; } = "";



        /// <summary>
        /// File and Argomenti are what Avvia receives. An empty File makes Esegui refuse the plan.
        /// </summary>
        public string File { get; set; } = "";



        public string Argomenti { get; set; } = "";

    }



    /// <summary>
    /// Turns an msiexec exit code into a plain sentence. Only 0, 1641 and 3010 count as success.
    /// </summary>
    public static Esito EsitoDiWindowsInstaller(int codice, string nome, string produttore)

    {

        // The name of whoever to contact; without a vendor name, a generic wording is used.
        var chi = string.IsNullOrWhiteSpace(produttore)

            ? Loc.T("chi lo fa", "its developer")

            : produttore.Trim();

        switch (codice)

        {

            case 0:

                return new Esito

                {

                    Riuscita = true,

                    Codice = codice,

                    Testo = Loc.T(

                        "Riparazione di {0} completata: Windows ha ricontrollato i suoi file, le sue impostazioni e i suoi collegamenti, e ha rimesso quelli che mancavano.",
                        "Repair of {0} completed: Windows checked its files, settings and shortcuts again, and put back the missing ones.", nome)

                };

            // 1641 and 3010 are successes that need a restart. Because /norestart was passed, the
            // restart is left to the user.
            case 1641:

            case 3010:

                return new Esito

                {

                    Riuscita = true,

                    Codice = codice,

                    Testo = Loc.T(

                        "Riparazione di {0} completata. Per finire serve riavviare il computer.",
                        "Repair of {0} completed. A restart is needed to finish.", nome)

                };

            // 1602 means the user cancelled, so the message says nothing was changed.
            case 1602:

                return new Esito

                {

                    Riuscita = false,

                    Codice = codice,

                    Testo = Loc.T(

                        "Riparazione di {0} annullata: non è stato cambiato niente.",
                        "Repair of {0} canceled: nothing was changed.", nome)

                };

            // These codes mean the product is no longer registered, so the only way left is to
            // reinstall it.
            case 1605:
            case 1614:
                return new Esito
                {
                    Riuscita = false,
                    Codice = codice,
                    Testo = Loc.T(
                        "Windows non trova più {0} fra i programmi installati: non c’è niente da riparare. Va installato di nuovo dal sito di {1}.",
                        "Windows no longer finds {0} among the installed programs: there is nothing to repair. It has to be installed again from {1}'s site.", nome, chi)
                };

            // These codes all mean the original source package is missing, so the message is the
            // same for all of them.
            case 1612:
            case 1619:
            case 1620:
            case 1706:
                return new Esito
                {
                    Riuscita = false,
                    Codice = codice,
                    Testo = Loc.T(
                        "{0} non si è potuto riparare: Windows ha bisogno del suo pacchetto di installazione originale, che sul computer non c’è più. Va installato di nuovo dal sito di {1}.",
                        "{0} couldn't be repaired: Windows needs its original installation package, which is no longer on the computer. It has to be installed again from {1}'s site.", nome, chi)
                };

            // Another installation is running: the user is asked to try again later, not to
            // reinstall.
            case 1618:
                return new Esito
                {
                    Riuscita = false,
                    Codice = codice,
                    Testo = Loc.T(
                        "{0} non si è potuto riparare adesso: un’altra installazione è in corso. Riprova quando ha finito.",
                        "{0} couldn't be repaired right now: another installation is in progress. Try again when it has finished.", nome)
                };

            // Any other code is shown as a number, so it can be looked up.
            default:
                return new Esito
                {
                    Riuscita = false,
                    Codice = codice,
                    Testo = Loc.T(
                        "La riparazione di {0} non è riuscita (codice {1} di Windows Installer).",
                        "The repair of {0} didn't succeed (Windows Installer code {1}).", nome, codice)
                };
        }
    }



    /// <summary>

    /// La spiegazione per un programma che non ha una strada di riparazione: «perché» e «chi».

    /// </summary>

    public static string FraseSenzaStrada(Piano piano, string nomeDelFile, string produttore)

    {

        // Expects a Piano from Pianifica. The NonInstallato check must come first, because in that
        // case Programma is null.
        var chi = string.IsNullOrWhiteSpace(produttore)
            ? Loc.T("chi lo fa", "its developer")
            : produttore.Trim();
        if (piano.Strada == Strada.NonInstallato)
        {
            return Loc.T(
                "{0} non è fra i programmi installati di Windows: di solito arriva insieme a un driver o a un altro programma. Qui non c’è niente da riparare o reinstallare: si aggiorna con Windows Update o dal sito di {1}.",
                "{0} isn't among the programs installed in Windows: it usually comes with a driver or with another program. There is nothing to repair or reinstall here: it's updated through Windows Update or from {1}'s site.", nomeDelFile, chi);
        }

        // From here on Programma is assumed not null.
        var p = piano.Programma;
        // Store apps get the Settings path. All other programs get the reinstall advice.
        if (p.EAppStore)
        {
            return Loc.T(
                "{0} è un’app dello Store: si ripara da Impostazioni → App → App installate → {0} → Opzioni avanzate → Ripristina.",
                "{0} is a Store app: it's repaired from Settings → Apps → Installed apps → {0} → Advanced options → Reset.", p.Name);
        }

        // Web apps, per-user installs and programs without a usable tool all end up here.
        return Loc.T(
            "{0} non ha uno strumento di riparazione che si possa avviare da qui. Per rimetterlo a posto va tolto e installato di nuovo dal sito di {1}: “Apri in Disinstallazione” lo mostra già cercato.",
            "{0} has no repair tool that can be started from here. To put it right it has to be removed and installed again from {1}'s site: “Open in Uninstall programs” shows it already searched.", p.Name, chi);
    }



    /// <summary>

    /// Esegue il piano: con Windows Installer aspetta la fine e ne traduce il

    /// codice; con lo strumento del produttore lo apre e basta.

    /// </summary>

    public static Esito Esegui(Piano piano, string produttore)

    {

        // An empty File means there is nothing to launch. An empty Testo tells the caller there is
        // no message to show.
        if (piano == null || piano.Programma == null || piano.File.Length == 0)

        {

            return new Esito { Riuscita = false, Testo = "" };

        }



        // Process.Start throws for a missing file or a refused elevation prompt. That becomes a
        // "didn't start" message, not a crash.
        try

        {

            if (piano.Strada == Strada.WindowsInstaller)

            {

                // Waits up to half an hour on the calling thread.
                int? esito = Avvia(piano.File, piano.Argomenti, true);

                // The result is logged before it is translated, so the raw code is kept even if
                // the message changes.
                Log.Info("riparazioni", "riparazione di Windows Installer per '"

                                        + piano.Nome + "' " + piano.Codice

                                        + ": codice " + (esito?.ToString(CultureInfo.InvariantCulture)

                                                         ?? "non partita"));

                // null means the process was never created.
                if (esito == null)

                {

                    return new Esito

                    {

                        Riuscita = false,

                        Testo = Loc.T(

                            "La riparazione di {0} non è partita.",
                            "The repair of {0} didn't start.", piano.Nome)

                    };

                }



                // -1 non è un codice di Windows Installer: l’attesa di mezz’ora

                // è scaduta e il processo può essere ancora al lavoro.

                if (esito == -1)
                {
                    return new Esito
                    {
                        Riuscita = false,
                        Codice = -1,
                        Testo = Loc.T(
                            "La riparazione di {0} non ha finito in mezz’ora: può essere ancora al lavoro. Non la si aspetta oltre.",
                            "The repair of {0} didn't finish in half an hour: it may still be working. It isn't waited for any longer.", piano.Nome)
                    };
                }



                // esito is neither null nor -1 here, so Value is safe to read.
                return EsitoDiWindowsInstaller(esito.Value, piano.Nome, produttore);

            }
            if (piano.Strada == Strada.StrumentoDelProgramma)
            {
                // No waiting: the vendor's tool keeps running on its own, so the result can only
                // be "opened" or "not started".
                int? esito = Avvia(piano.File, piano.Argomenti, false);
                Log.Info("riparazioni", "strumento di modifica di '" + piano.Nome + "': "
                         + (esito == null ? "non partito" : "aperto"));
                return esito == null
                    ? new Esito { Riuscita = false, Testo = Loc.T(
    "Lo strumento di riparazione di {0} non è partito.",
    "The repair tool of {0} didn't start.", piano.Nome)
                }
                    : new Esito
                    {
                        Riuscita = null,
                        Testo = Loc.T(
                            "Si è aperto lo strumento di {0}, quello del suo produttore: lì scegli “Ripara” (o “Modifica”). Da lì in poi lavora lui, e l’esito lo dice la sua finestra.",
                            "The tool of {0} has opened, the one from its developer: choose “Repair” (or “Modify”) there. From there on it does the work, and its window tells the outcome.", piano.Nome)
                    };
            }
        }
        catch (Exception e)
        {
            return new Esito
            {
                Riuscita = false,
                Testo = Loc.T(
                    "La riparazione di {0} non è partita: {1}.",
                    "The repair of {0} didn't start: {1}.", piano.Nome,
                    MessaggioDiErrore.Motivo("riparazioni", "riparazione di " + piano.Nome, e))
            };
        }

        // Reached when Strada is NonInstallato or SenzaStrumento but a File was set; nothing is
        // launched.
        return new Esito { Riuscita = false, Testo = "" };

    }

}
