namespace BraleTra.Services;

/// <summary>
/// Segnali da controllare su programmi all'avvio, notifiche dei siti e impostazioni di rete.
/// </summary>
public sealed class SegnaliSospettiService
{
    /// <summary>
    /// Le cartelle da cui si sbarcano i file.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.List<string>> _cartellePassaggio = new(CartellePassaggio);

    /// <summary>Se il file sta sotto una delle cartelle di passaggio.</summary>
    internal static bool CartellaDiPassaggio(string percorso)
        => CartellaDiPassaggio(percorso, _cartellePassaggio.Value);

    internal static bool CartellaDiPassaggio(string percorso, System.Collections.Generic.IEnumerable<string> cartelle)
    {
        // A blank path never counts as being in a passing-through folder.
        if (string.IsNullOrWhiteSpace(percorso)) return false;
        string pieno;
        // The path is normalised first so that relative parts and short names compare in the same
        // form as the folder roots below. If that fails, the raw text is compared instead.
        try { pieno = BraleTra.Helpers.CancellaDentro.InFormaLunga(System.IO.Path.GetFullPath(percorso)); }
        catch { pieno = percorso; }
        foreach (var cartella in cartelle ?? System.Array.Empty<string>())
        {
            // A blank entry is skipped. Otherwise its root would be a bare "\" and would match
            // every rooted path.
            if (string.IsNullOrWhiteSpace(cartella)) continue;
            // The trailing backslash stops one folder from matching its neighbour. For example,
            // the root "C:\Temp\" matches "C:\Temp\a.exe" but not "C:\TempFiles\a.exe".
            var radice = BraleTra.Helpers.CancellaDentro.InFormaLunga(cartella).TrimEnd('\\') + "\\";
            if (pieno.StartsWith(radice, System.StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <remarks>Senza sessione nemmeno una cartella (servizio da SYSTEM): l'elenco resta di quelle sempre lecite.</remarks>
    private static System.Collections.Generic.List<string> CartellePassaggio()
    {
        // Each folder is added inside its own try, so one that can't be read doesn't drop the
        // others from the list.
        var cartelle = new System.Collections.Generic.List<string>();
        try
        {
            var temp = BraleTra.Helpers.UtenteDellaSessione.Variabile("TEMP");
            // If the session user has no TEMP, the temp folder of this process is used instead.
            cartelle.Add(temp.Length > 0 ? temp : System.IO.Path.GetTempPath());
        }
        catch { }
        try
        {
            var profilo = BraleTra.Helpers.UtenteDellaSessione.CartellaProfilo();
            // The Downloads folder is added only when a profile folder was found. An empty profile
            // would otherwise give a relative "Downloads".
            if (profilo.Length > 0) cartelle.Add(System.IO.Path.Combine(profilo, "Downloads"));
        }
        catch { }
        try { cartelle.Add(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments)); }
        catch { }
        try { cartelle.Add(@"C:\Users\Public"); }
        catch { }
        try { cartelle.Add(System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "Temp")); }
        catch { }
        try
        {
            var profilo = BraleTra.Helpers.UtenteDellaSessione.CartellaProfilo();
            if (profilo.Length > 0) cartelle.Add(System.IO.Path.Combine(profilo, "Downloads"));
            var temp = BraleTra.Helpers.UtenteDellaSessione.Variabile("TEMP");
            if (temp.Length > 0) cartelle.Add(temp);
        }
        catch { }
        return cartelle;
    }

    /// <summary>
    /// Legge programmi all'avvio, avvisi per siti e impostazioni di rete, e li mette in fila da leggere.
    /// Sono <b>segnalazioni</b>, non accuse: BraleTra non è un antivirus e non ne fa le veci.
    /// </summary>
    public SegnaliOra Leggi()
    {
        // The order matters. Segnala needs every reading already in place, and Racconta needs the
        // finished list of signs.
        var ora = new SegnaliOra();

        LeggiAvvio(ora);
        // The other startup places are read in their own try, so a failure there leaves the
        // startup, notification and proxy results intact.
        try { ora.AltriAvvii = new AltriAvviiService().Leggi(); }
        catch { /* un controllo che fallisce non tocca gli altri */ }
        LeggiNotifiche(ora);
        LeggiProxy(ora);

        Segnala(ora);
        Racconta(ora);
        return ora;
    }

    private static void LeggiAvvio(SegnaliOra ora)
    {
        try
        {
            // Each startup entry is described one by one. If reading throws, the entries added so
            // far stay in the list.
            foreach (var voce in new StartupService().GetStartupItems())
                ora.Avvio.Add(Descrivi(voce.NomeVisibile, voce.Command, OrigineDi(voce.Location)));
        }
        catch { /* registro non raggiungibile: lascia l'elenco così com'è */ }
    }

    private static string OrigineDi(StartupLocation loc) => loc switch
    {
        StartupLocation.CurrentUserRun => BraleTra.Helpers.Loc.T("Registro di sistema (solo questo utente)", "Registry (this user only)"),
        StartupLocation.LocalMachineRun => BraleTra.Helpers.Loc.T("Registro di sistema (tutti)", "Registry (all users)"),
        StartupLocation.LocalMachineRunX86 => BraleTra.Helpers.Loc.T("Registro di sistema (tutti, 32 bit)", "Registry (all users, 32-bit)"),
        StartupLocation.CurrentUserStartupFolder => BraleTra.Helpers.Loc.T("Cartella Esecuzione automatica (solo questo utente)", "Startup folder (this user only)"),
        StartupLocation.CommonStartupFolder => BraleTra.Helpers.Loc.T("Cartella Esecuzione automatica (tutti)", "Startup folder (all users)"),
        StartupLocation.CurrentUserPolicyRun => BraleTra.Helpers.Loc.T("Criterio di Windows (solo questo utente)", "Windows policy (this user only)"),
        StartupLocation.LocalMachinePolicyRun => BraleTra.Helpers.Loc.T("Criterio di Windows (tutti)", "Windows policy (all users)"),
        _ => BraleTra.Helpers.Loc.T("App dello Store", "Store app"),
    };

    /// <summary>
    /// Every early return leaves the flags that weren't reached at their defaults (not found, not
    /// signed, no manufacturer). Segnala reads them in that state.
    /// </summary>
    private static VoceAvvioSospetta Descrivi(string nome, string comando, string origine)
    {
        var v = new VoceAvvioSospetta { Nome = nome, Comando = comando, Origine = origine };
        v.Eseguibile = Eseguibile(comando);
        if (string.IsNullOrWhiteSpace(v.Eseguibile)) return v;
        v.PercorsoCerto = EseguibileCerto(comando, v.Eseguibile);
        try { v.EseguibileTrovato = System.IO.File.Exists(v.Eseguibile); }
        catch { /* percorso che il file system non ammette: resta trovato=false */ }
        // A file that isn't there gets no signature, signer or folder check.
        if (!v.EseguibileTrovato) return v;

        // Una scorciatoia firmata non è nulla: quel che parte è quel che porta dentro.
        var cosaSiLegge = v.Eseguibile;
        if (v.Eseguibile.EndsWith(".lnk", System.StringComparison.OrdinalIgnoreCase))
        {
            v.Puntava = SeguiCollegamento(v.Eseguibile);
            // If the shortcut's target can't be resolved, the entry stays without a trusted
            // signature. The shortcut's own signature is never used in place of its target's.
            if (string.IsNullOrWhiteSpace(v.Puntava)) return v;
            cosaSiLegge = v.Puntava;
        }
        v.FirmaAttendibile = BraleTra.Helpers.FirmaDigitale.Attendibile(cosaSiLegge);
        // Microsoft firma anche dal catalogo.
        if (!v.FirmaAttendibile
            && BraleTra.Helpers.FirmaDigitale.AttendibileAncheDaCatalogo(cosaSiLegge))
        {
            v.FirmaAttendibile = true;
            v.FirmaDaCatalogo = true;
        }
        v.Firmatario = BraleTra.Helpers.FirmaDigitale.ChiLhaFirmato(cosaSiLegge);
        // The folder check runs once per file here, and Segnala reuses the stored result instead
        // of checking the path again.
        v.DaCartellaDiPassaggio = CartellaDiPassaggio(cosaSiLegge);
        try
        {
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(cosaSiLegge);
            v.Produttore = (vi.CompanyName ?? "").Trim();
        }
        catch { /* non si legge: vale per quel che si vede */ }
        return v;
    }

    /// <summary>
    /// Dove punta una scorciatoia, se c'è. Vuoto se non si riesce a leggerla.
    /// </summary>
    internal static string SeguiCollegamento(string percorsoLnk)
    {
        var dove = BersaglioDelCollegamento(percorsoLnk);
        // The target counts only if the file exists. A missing target gives the same empty result
        // as an unreadable shortcut.
        return dove.Length > 0 && System.IO.File.Exists(dove) ? dove : "";
    }

    /// <summary>Il campo TargetPath della scorciatoia, senza controllare che il file ci sia.</summary>
    internal static string BersaglioDelCollegamento(string percorsoLnk)
    {
        // Shell.Application avrebbe dato l'icona e la cartella di avvio: solo il percorso serve.
        object? shell = null;
        try
        {
            var tipo = System.Type.GetTypeFromProgID("WScript.Shell");
            if (tipo == null) return "";
            // The COM object is released in the finally block, so it is freed on every early
            // return and on every error.
            shell = System.Activator.CreateInstance(tipo)!;
            var scorciatoia = tipo.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { percorsoLnk });
            if (scorciatoia == null) return "";
            // A null TargetPath becomes an empty string, never null.
            return (System.Convert.ToString(scorciatoia.GetType()
                .InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, scorciatoia, null)) ?? "").Trim();
        }
        catch { return ""; }
        finally
        {
            try { if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); } catch { }
        }
    }

    /// <summary>
    /// Il file vero da un comando che può contenere argomenti e variabili d'ambiente.
    /// Vuoto se non si riesce a dire qual è: meglio un dubbio in meno che sparare su un file sbagliato.
    /// </summary>
    internal static string Eseguibile(string comando)
    {
        if (string.IsNullOrWhiteSpace(comando)) return "";
        var s = comando.Trim();
        try
        {
            string candidato;
            if (s.StartsWith("\""))
            {
                // A quoted command is cut at the closing quote. For example, "\"C:\Program
                // Files\a.exe\" -x" gives C:\Program Files\a.exe. Without a closing quote,
                // everything after the opening quote is taken.
                var fine = s.IndexOf('"', 1);
                s = fine > 0 ? s.Substring(1, fine - 1) : s.Substring(1);
                candidato = BraleTra.Helpers.UtenteDellaSessione.Espandi(s).Trim();
            }
            else
            {
                // The whole expanded command is tried first, because a path with spaces and no
                // arguments is already complete.
                var intero = BraleTra.Helpers.UtenteDellaSessione.Espandi(s).Trim();
                if (Esiste(intero)) return intero;
                // Senza virgolette con degli spazi: si prova ogni pezzo che finisce a uno spazio, anche con ".exe".
                var punto = intero.IndexOf(' ');
                // Each prefix ending at a space is tried as it stands and then with ".exe" added.
                // For example, "C:\Program Files\App\app.exe /min" tries "C:\Program", then
                // "C:\Program.exe", then "C:\Program Files\App\app.exe".
                while (punto > 0)
                {
                    var testa = intero.Substring(0, punto);
                    if (Esiste(testa)) return testa;
                    if (Esiste(testa + ".exe")) return testa + ".exe";
                    punto = intero.IndexOf(' ', punto + 1);
                }
                // If no prefix exists, the first word is returned. It may name a file that isn't
                // there, which is why PercorsoCerto is computed separately.
                var spazio = intero.IndexOf(' ');
                candidato = spazio > 0 ? intero.Substring(0, spazio) : intero;
            }
            return candidato;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Se si sa dove sta, carta canta. Altrimenti solo se si è preso il percorso dritto dalla voce,
    /// con le virgolette al posto dei se: nel dubbio non si indica niente.
    /// </summary>
    internal static bool EseguibileCerto(string comando, string eseguibile)
    {
        if (string.IsNullOrWhiteSpace(eseguibile)) return false;
        if (Esiste(eseguibile)) return true;
        // A file that isn't found is still a certain path only when the entry itself quoted it. An
        // unquoted guess never leads to a "missing file" sign.
        return (comando ?? "").TrimStart().StartsWith("\"");
    }

    private static bool Esiste(string percorso)
    {
        // Invalid path characters make File.Exists throw or return false. Either way the answer is
        // "doesn't exist".
        try { return !string.IsNullOrWhiteSpace(percorso) && System.IO.File.Exists(percorso); }
        catch { return false; }
    }

    /// <summary>
    /// Siti che hanno ottenuto il permesso di mostrare notifiche, da ogni profilo di ogni browser.
    /// È il sospetto più frequente sui pop-up che sembrano venire dal nulla.
    /// </summary>
    private static void LeggiNotifiche(SegnaliOra ora)
    {
        var localAppData = BraleTra.Helpers.UtenteDellaSessione.Cartella(
            "Local AppData", System.Environment.SpecialFolder.LocalApplicationData);
        // Without a Local AppData folder for the session user, no browser is read and the list
        // stays empty.
        if (string.IsNullOrWhiteSpace(localAppData)) return;

        var browser = new[]
        {
            new[] { "Google", "Chrome", "User Data" },
            new[] { "Microsoft", "Edge", "User Data" },
            new[] { "BraveSoftware", "Brave-Browser", "User Data" },
            new[] { "Vivaldi", "User Data" },
        };

        var profili = new System.Collections.Generic.List<string>();
        foreach (var radice in browser)
        {
            // Path.Combine joins the parts of each browser's folder, for example
            // Google\Chrome\User Data.
            var cartella = System.IO.Path.Combine(localAppData, System.IO.Path.Combine(radice));
            try
            {
                if (!System.IO.Directory.Exists(cartella)) continue;
                foreach (var dir in System.IO.Directory.GetDirectories(cartella))
                {
                    var nome = System.IO.Path.GetFileName(dir);
                    // Only the "Default" folder and the numbered "Profile N" folders are read.
                    // Other folders under User Data are not profiles.
                    if (!nome.Equals("Default", System.StringComparison.OrdinalIgnoreCase)
                        && !nome.StartsWith("Profile ", System.StringComparison.OrdinalIgnoreCase)) continue;
                    profili.Add(System.IO.Path.Combine(dir, "Preferences"));
                }
            }
            catch { /* un browser non è installato */ }
        }

        foreach (var file in profili)
        {
            try
            {
                if (!System.IO.File.Exists(file)) continue;
                // The whole Preferences file is parsed. A file that is locked or isn't JSON is
                // skipped by the outer catch.
                using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(file));
                if (!doc.RootElement.TryGetProperty("profile", out var profile)) continue;
                if (!profile.TryGetProperty("content_settings", out var cs)) continue;
                if (!cs.TryGetProperty("exceptions", out var eccezioni)) continue;
                if (!eccezioni.TryGetProperty("notifications", out var notifiche)) continue;

                foreach (var prop in notifiche.EnumerateObject())
                {
                    try
                    {
                        if (!prop.Value.TryGetProperty("setting", out var setting)) continue;
                        // 1 consente: solo quelli contano.
                        if (setting.ValueKind != System.Text.Json.JsonValueKind.Number || setting.GetInt32() != 1) continue;

                        // La chiave è "indirizzo,protocollo": per sapere chi è basta la parte prima della virgola.
                        var sito = prop.Name.Split(',')[0].Trim();
                        // A site that appears in more than one profile or browser is listed once.
                        if (sito.Length > 0 && !ora.SitiConNotifiche.Contains(sito))
                            ora.SitiConNotifiche.Add(sito);
                    }
                    catch { /* una voce storta non rovina le altre */ }
                }
            }
            catch { /* file senza JSON valido: quella copia non è raggiungibile */ }
        }

        // The list is sorted so that the detail text comes out in the same order on every read.
        ora.SitiConNotifiche.Sort(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Se c'è un proxy impostato nelle preferenze di Windows.</summary>
    private static void LeggiProxy(SegnaliOra ora)
    {
        try
        {
            using var k = BraleTra.Helpers.UtenteDellaSessione.RamoUtente().OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            if (k == null) return;

            // A missing ProxyEnable counts as 0, meaning no proxy.
            var abilitato = System.Convert.ToInt32(k.GetValue("ProxyEnable", 0)) == 1;
            var server = (System.Convert.ToString(k.GetValue("ProxyServer")) ?? "").Trim();
            // A proxy counts only if it is enabled and has a server. An address left behind with
            // the switch off is not reported.
            if (abilitato && server.Length > 0)
            {
                ora.ProxyImpostato = true;
                ora.Proxy = server;
            }

            var pac = (System.Convert.ToString(k.GetValue("AutoConfigURL")) ?? "").Trim();
            if (pac.Length > 0)
            {
                ora.ProxyAutomatico = pac;
                // Questa macchina è gestita?
                try { ora.PcGestito = Risoluzioni.RegolaDellAzione.LeggiGestito(); }
                catch { /* non ci sta in questo processo: resta non determinato, e il PAC si dice */ }
            }
        }
        catch { /* rete non leggibile: niente segnali, non è un difetto */ }
    }

    /// <summary>Il PAC si segnala solo se la macchina non risulta gestita.</summary>
    internal static bool SegnalaProxyAutomatico(string pac, bool? pcGestito)
        => !string.IsNullOrWhiteSpace(pac) && !pcGestito.GetValueOrDefault();

    /// <summary>
    /// Quel che si presenta come un programma di Windows senza esserlo.
    /// </summary>
    internal static bool SiPresentaComeWindows(string exe, string produttore, bool firmaDiMicrosoft, string cartellaWindows)
        => SiPresentaComeWindows(exe, produttore, firmaDiMicrosoft, cartellaWindows, CartellaDiPassaggio(exe));

    /// <param name="inCartellaDiPassaggio">
    /// Va letta un volta sola per ogni file, in tutti i controlli: contro i percorsi UNC può impiccarsi per
    /// i secondi, e due procedure d'avvio contro lo stesso condiviso facevano secondi a testa.
    /// </param>
    internal static bool SiPresentaComeWindows(
        string exe, string produttore, bool firmaDiMicrosoft, string cartellaWindows, bool inCartellaDiPassaggio)
    {
        // A Microsoft signature ends the check, whatever the name or the declared manufacturer.
        if (string.IsNullOrWhiteSpace(exe) || firmaDiMicrosoft) return false;

        // Nella cartella di Windows non è un travestimento, a meno che stia anche in una cartella di passaggio.
        if (AltriAvviiService.Sotto(exe, cartellaWindows) && !inCartellaDiPassaggio) return false;

        var nome = System.IO.Path.GetFileName(exe);
        // Either the declared manufacturer or a system file name is enough to count as a disguise.
        return AltriAvviiService.EDiMicrosoft(produttore)
               || System.Array.Exists(NomiDiWindows, n => n.Equals(nome, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>I nomi dei file di sistema di Windows: uno a caso senza firma di Microsoft è un travestimento.</summary>
    internal static readonly string[] NomiDiWindows =
    {
        "svchost.exe", "csrss.exe", "lsass.exe", "services.exe", "smss.exe", "winlogon.exe",
        "wininit.exe", "explorer.exe", "spoolsv.exe", "taskhostw.exe", "dllhost.exe",
        "rundll32.exe", "conhost.exe", "dwm.exe", "sihost.exe", "ctfmon.exe",
    };

    private static SegnaleSospetto SegnaleTravestimento(string nome, string exe) => new()
    {
        Codice = "si-presenta-come-windows",
        Titolo = BraleTra.Helpers.Loc.T("Si presenta come Windows senza esserlo", "Presents itself as Windows without being it"),
        Dettaglio = $"{nome} → {exe}",
        Perche = BraleTra.Helpers.Loc.T("Dice di essere di Microsoft, o ha il nome di un programma di Windows, ma non sta nella cartella di Windows e non ha la firma digitale di Microsoft. Nome e produttore scritti nel file li sceglie chi lo crea, la firma no. Non vuol dire che sia dannoso, ma è il travestimento più usato dai programmi indesiderati: controlla cos'è.",
            "It claims to be from Microsoft, or has the name of a Windows program, but it isn't in the Windows folder and has no Microsoft digital signature. The name and manufacturer written in a file are chosen by whoever creates it, the signature isn't. It doesn't mean it's harmful, but it's the disguise most often used by unwanted programs: check what it is."),
    };

    private static SegnaleSospetto SegnalePassaggio(string nome, string exe) => new()
    {
        Codice = "cartella-di-passaggio",
        Titolo = BraleTra.Helpers.Loc.T("Parte da una cartella di passaggio", "Starts from a temporary folder"),
        Dettaglio = $"{nome} → {exe}",
        Perche = BraleTra.Helpers.Loc.T("Cartelle come temporanei, Download e la cartella pubblica servono a far transitare i file. Un programma che parte da lì a ogni accensione è fuori posto: non vuol dire che sia dannoso, ma controlla cos'è.",
            "Folders such as temporary files, Downloads and the public folder are meant for files passing through. A program that starts from there at every power-on is out of place: it doesn't mean it's harmful, but check what it is."),
    };

    /// <summary>Quando il file esiste sul disco, altrimenti niente: la data d'ingresso si dà a chi l'ha.</summary>
    internal static System.DateTime? SulDiscoDal(string file)
    {
        // Any failure reading the date gives null rather than an error. The sign is still shown,
        // only without its date.
        try { return string.IsNullOrWhiteSpace(file) || !System.IO.File.Exists(file) ? null : System.IO.File.GetCreationTime(file); }
        catch { return null; }
    }

    /// <summary>Da quale voce e da quando il file è sul disco, per i segnali aggiunti da <paramref name="da"/> in poi.</summary>
    private static void Indica(
        System.Collections.Generic.List<SegnaleSospetto> segnali, int da, string voce, string file)
    {
        // A negative start is clamped to 0. Every sign from that index to the end gets the same
        // entry and date.
        for (var i = System.Math.Max(0, da); i < segnali.Count; i++)
        {
            segnali[i].Voce = voce ?? "";
            segnali[i].SulDiscoDal = SulDiscoDal(file);
        }
    }


    /// <summary>Mette in fila quel che è stato letto. Una funzione a parte, perché la regola si collauda senza il registro.</summary>
    internal static void Segnala(SegnaliOra ora)
    {
        var cartellaWindows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
        foreach (var v in ora.Avvio)
        {
            // Si legge la cosa che parte davvero: una scorciatoia firmata non lava gli argomenti che ci stanno dentro.
            var cosaSiLegge = v.Puntava.Length > 0 ? v.Puntava : v.Eseguibile;
            // A signature counts as Microsoft's when it is trusted and comes either from the
            // catalogue or from a signer whose name starts with "Microsoft".
            var fdm = v.FirmaAttendibile
                      && (v.FirmaDaCatalogo
                          || v.Firmatario.StartsWith("Microsoft", System.StringComparison.OrdinalIgnoreCase));

            // Una voce può riuscirne tante: ognuna deve dire di chi è la cosa di sotto.
            var da = ora.Segnali.Count;

            // The three branches exclude each other. A disguise takes precedence over the folder
            // check, and the unsigned or missing signs are raised only when neither of the other
            // two applies.
            if (v.EseguibileTrovato && SiPresentaComeWindows(cosaSiLegge, v.Produttore, fdm, cartellaWindows))
                ora.Segnali.Add(SegnaleTravestimento(v.Nome, cosaSiLegge));
            else if (v.DaCartellaDiPassaggio)
            {
                var s = SegnalePassaggio(v.Nome, v.Eseguibile);
                if (v.EseguibileTrovato && !v.FirmaAttendibile)
                    s.Perche += " " + BraleTra.Helpers.Loc.T("In più non ha una firma digitale valida.", "It also has no valid digital signature.");
                ora.Segnali.Add(s);
            }
            else
            {
                // Mancante o senza firma non bastano da soli: su una macchina normale ci sarebbero sempre queste due,
                // e il semaforo diventerebbe rosso ogni giorno per cose oneste.
                if (v.EseguibileTrovato && !v.FirmaAttendibile)
                    ora.Segnali.Add(new SegnaleSospetto
                    {
                        Codice = "senza-firma",
                        Titolo = BraleTra.Helpers.Loc.T("Programma senza firma valida all'avvio", "Program without a valid signature at startup"),
                        Dettaglio = $"{v.Nome} → {v.Eseguibile}",
                        Perche = BraleTra.Helpers.Loc.T("Non ha una firma digitale valida. Questo non vuol dire che sia dannoso: un certificato costa, e tanti programmi onesti non ce l'hanno. È solo un'informazione in più quando il nome non dice niente.",
                            "It has no valid digital signature. That doesn't mean it's harmful: a certificate costs money, and many honest programs don't have one. It's just one more piece of information when the name means nothing."),
                    });
                // A file is reported missing only when its path is certain. An uncertain guess
                // says nothing.
                if (!v.EseguibileTrovato && v.PercorsoCerto)
                    ora.Segnali.Add(new SegnaleSospetto
                    {
                        Codice = "file-mancante",
                        Titolo = BraleTra.Helpers.Loc.T("Voce d'avvio che punta a un file che non c'è", "Startup entry pointing to a missing file"),
                        Dettaglio = $"{v.Nome} → {v.Eseguibile}",
                        Perche = BraleTra.Helpers.Loc.T("Windows prova ad avviarlo a ogni accensione e non lo trova. Di solito è il residuo di un programma disinstallato male: non fa danni, è solo lavoro sprecato all'avvio.",
                            "Windows tries to start it at every power-on and can't find it. It's usually what is left of a badly uninstalled program: it does no harm, it's just wasted work at startup."),
                    });
            }

            Indica(ora.Segnali, da, v.Nome, cosaSiLegge);
        }

        // Le voci d'avvio lette fin qui si possono spegnere tutte.
        foreach (var s in ora.Segnali) s.SiSpegneInAvvio = true;

        foreach (var a in ora.AltriAvvii)
        {
            // Only entries that are enabled, start on their own, and point to an existing file are
            // checked.
            if (a == null || !a.Acceso || a.SoloARichiesta
                || string.IsNullOrWhiteSpace(a.Programma) || !Esiste(a.Programma)) continue;
            // For a system file name, or a declared manufacturer that claims Microsoft, the real
            // signature decides. For any other entry the value is true, so no disguise is raised.
            var fdm = System.Array.Exists(NomiDiWindows,
                    n => n.Equals(System.IO.Path.GetFileName(a.Programma), System.StringComparison.OrdinalIgnoreCase))
                    || AltriAvviiService.EDiMicrosoft(a.Produttore)
                ? AltriAvviiService.FirmatoDaMicrosoft(a.Programma)
                : true;

            SegnaleSospetto? segnale = null;
            if (SiPresentaComeWindows(a.Programma, a.Produttore, fdm, cartellaWindows))
                segnale = SegnaleTravestimento(a.Nome, a.Programma);
            else if (a.Tipo != TipoAltroAvvio.Attivita
                     && CartellaDiPassaggio(a.Programma))
                segnale = SegnalePassaggio(a.Nome, a.Programma);

            if (segnale != null)
            {
                // A protected entry keeps its sign but can't be switched off from here.
                segnale.SiSpegneInAvvio = string.IsNullOrEmpty(a.PercheProtetto);
                ora.Segnali.Add(segnale);
                // Only the sign just added gets this entry's name and date.
                Indica(ora.Segnali, ora.Segnali.Count - 1, a.Nome, a.Programma);
            }
        }

        if (ora.SitiConNotifiche.Count > 0)
            ora.Segnali.Add(new SegnaleSospetto
            {
                Codice = "notifiche-siti",
                Titolo = BraleTra.Helpers.Loc.T("Siti che possono mandarti notifiche", "Sites that can send you notifications"),
                Dettaglio = string.Join(", ", ora.SitiConNotifiche),
                Perche = BraleTra.Helpers.Loc.T("Hanno il permesso di far comparire avvisi sullo schermo, anche col browser chiuso. È la causa più comune dei popup che sembrano venire dal nulla: il permesso si toglie dalle impostazioni del browser.",
                    "They are allowed to show alerts on the screen, even with the browser closed. This is the most common cause of pop-ups that seem to come from nowhere: the permission is removed in the browser settings."),
            });

        if (ora.ProxyImpostato)
            ora.Segnali.Add(new SegnaleSospetto
            {
                Codice = "proxy",
                Titolo = BraleTra.Helpers.Loc.T("C'è un proxy impostato", "A proxy is set"),
                Dettaglio = ora.Proxy,
                Perche = BraleTra.Helpers.Loc.T("Tutta la navigazione passa da questo indirizzo. In azienda è normale ed è l'informatico ad averlo messo; su un computer di casa, se nessuno in casa l'ha impostato, è il caso di chiedersi chi l'ha fatto.",
                    "All browsing goes through this address. At work this is normal and it was set by the IT staff; on a home computer, if you didn't set it, ask who did."),
            });

        // It shares the code "proxy" with the manual proxy, so both signs can appear with the same
        // code.
        if (SegnalaProxyAutomatico(ora.ProxyAutomatico, ora.PcGestito))
            ora.Segnali.Add(new SegnaleSospetto
            {
                Codice = "proxy",
                Titolo = BraleTra.Helpers.Loc.T("C'è un proxy automatico impostato", "An automatic proxy is set"),
                Dettaglio = ora.ProxyAutomatico,
                Perche = BraleTra.Helpers.Loc.T("Un file di configurazione decide da dove passa la navigazione. In azienda lo imposta l'informatico; su un computer di casa, se nessuno in casa l'ha impostato, è il caso di chiedersi chi l'ha fatto.",
                    "A configuration file decides where browsing goes through. At work it's set by the IT staff; on a home computer, if no one at home set it, ask who did."),
            });
    }

    private static void Racconta(SegnaliOra ora)
    {
        // The count of startup programs is given even when there is nothing to report.
        if (ora.Segnali.Count == 0)
        {
            ora.Spiegazione = BraleTra.Helpers.Loc.T("Programmi che partono da soli ({0}), permessi per le notifiche e impostazioni di rete: niente da segnalare.", "Programs that start on their own ({0}), notification permissions and network settings: nothing to report.", ora.Avvio.Count);
            return;
        }

        var quanti = BraleTra.Helpers.Loc.N(
            ora.Segnali.Count, "1 cosa da controllare", "{0} cose da controllare",
            "1 needs checking", "{0} need checking");
        // The disclaimer is added only when there is at least one sign.
        ora.Spiegazione = BraleTra.Helpers.Loc.T("Programmi che partono da soli ({0}), permessi per le notifiche e impostazioni di rete: {1}.", "Programs that start on their own ({0}), notification permissions and network settings: {1}.", ora.Avvio.Count, quanti)
            + " " + BraleTra.Helpers.Loc.T("Sono segnalazioni, non accuse: BraleTra non è un antivirus e non può dire se un programma è dannoso.", "These are pointers, not accusations: BraleTra isn't an antivirus and can't tell whether a program is harmful.");
    }
}
