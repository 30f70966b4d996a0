/*
 * Recognises a process by its name and answers questions about it from one fixed table of known
 * programs: family label, text to show, an optional description of what it does, and an antivirus
 * brand. Every public query passes the raw name to one private lookup. That lookup normalizes the
 * name, scans the whole table and keeps the entry whose longest fragment found in the name is
 * longest. The table is filled once when the type initializes and this class only reads it, so
 * queries need no call order. Unknown, null or blank names give empty strings rather than errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Cervello.Momento;

/// <summary>
/// Riconosce un processo dal nome e lo mette nella sua famiglia, come "aggiornatore-di-terzi" o "antivirus".
/// Se più voci vanno bene, vince quella con il frammento più lungo contenuto nel nome.
/// </summary>
internal static class NomiNoti
{
    /// <summary>
    /// Turns a raw process name into the key that table fragments are searched for, and into the
    /// fallback text Visibile shows for names with no usable entry. The steps run in a fixed order:
    /// blank check, trim, lowercase, then removal of one trailing ".exe". For example "  Chrome.EXE
    /// " trims to "Chrome.EXE", lowercases to "chrome.exe" and loses the suffix, giving "chrome".
    /// Any other extension stays, so "setup.msi" keeps its ".msi" and can only match fragments that
    /// occur somewhere in that whole string.
    /// </summary>
    public static string Normalizza(string nome)
    {
        // Null, empty and whitespace-only names all collapse to the empty string before Trim could
        // be called on a null reference. Everything built on this method inherits that tolerance:
        // Cerca only has to test the length to know there is nothing to look up, Visibile shows
        // the empty string for a missing name, and no later step ever receives null. Whitespace
        // inside a name, as in "memory compression", is not touched here and is kept for matching.
        if (string.IsNullOrWhiteSpace(nome)) return "";
        // Trimming comes before the suffix test so that a name such as "app.exe  " still counts as
        // ending in ".exe". Lowercasing uses the invariant culture, so the key does not depend on
        // the machine's language settings, for instance the Turkish rules for dotted and dotless
        // I. Cerca compares ordinally and only ever sees this lowercase form, so a table fragment
        // containing an uppercase letter could never match anything; fragments have to be written
        // in lowercase for the lookup to find them.
        string n = nome.Trim().ToLowerInvariant();
        // The ordinal test also catches ".EXE" and ".Exe", because the string is already lowercase
        // at this point. The range n[..^4] drops exactly the last four characters, and the string
        // has at least four whenever the suffix test passes, so the slice stays in range. Only one
        // suffix is removed: "tool.exe.exe" becomes "tool.exe", and a name that is only ".exe"
        // becomes empty. Spaces before the suffix survive, because trimming already happened: "my
        // app .exe" becomes "my app " with a trailing space.
        if (n.EndsWith(".exe", StringComparison.Ordinal)) n = n[..^4];
        // The result can be empty even for a non-blank input, as with ".exe", so a caller that
        // needs a real key must check the length, as Cerca does. Running the method twice is not
        // always the same as running it once: "tool.exe.exe" gives "tool.exe" and then "tool".
        // Visibile also returns this string directly, so the text shown for an unknown process is
        // lowercase and without the suffix, never the spelling the process itself reported.
        return n;
    }

    // Programmi conosciuti, divisi per famiglia.
    public static readonly VoceNome[] Voci =
    {
        // Pezzi di Windows
        new VoceNome(new[] { "wuauclt", "usoclient", "mousocoreworker", "musnotification", "waasmedicagent", "sedsvc", "windowsupdatebox", "setuphost", "sedlauncher" }, "aggiornamento-windows", () => Loc.T("Aggiornamenti di Windows", "Windows Update"), "", false),
        new VoceNome(new[] { "tiworker", "trustedinstaller", "dismhost", "cbs" }, "manutenzione-windows", () => Loc.T("Manutenzione dei componenti di Windows", "Windows component maintenance"), "", false),
        new VoceNome(new[] { "searchindexer", "searchprotocolhost", "searchfilterhost" }, "indicizzazione", () => Loc.T("Ricerca di Windows", "Windows Search"), "", false),
        new VoceNome(new[] { "defrag", "dfrgui" }, "manutenzione-disco", () => Loc.T("Ottimizzazione unità di Windows", "Windows Optimize Drives"), "", false),
        new VoceNome(new[] { "memory compression", "memcompression" }, "compressione-memoria", () => Loc.T("Compressione della memoria", "Memory compression"), "", false),
        new VoceNome(new[] { "csrss", "wininit", "winlogon", "services", "lsass", "smss", "dwm", "explorer", "sihost", "ctfmon", "fontdrvhost", "audiodg",
              "spoolsv", "taskhostw", "runtimebroker", "shellexperiencehost", "startmenuexperiencehost", "systemsettings", "registry",
              "wudfhost", "conhost", "dllhost", "svchost", "wmiprvse", "ntoskrnl", "lsaiso", "sppsvc", "wsappx", "searchapp", "searchhost",
              "searchui", "textinputhost", "msiexec", "applicationframehost", "backgroundtaskhost", "smartscreen", "werfault", "wermgr",
              "sysmain", "spoolss", "usocoreworker" }, "pezzo-di-windows", "", "", false),

        // Antivirus
        new VoceNome(new[] { "msmpeng", "nissrv", "mpdefendercoreservice", "mpcmdrun", "securityhealthservice", "defender", "antimalware service executable" }, "antivirus", "Microsoft Defender", "Microsoft Defender", false),
        new VoceNome(new[] { "avastsvc", "avastui", "aswidsagent", "avastbrowser" }, "antivirus", "Avast", "Avast", false),
        new VoceNome(new[] { "avgsvc", "avgui", "avgnt", "avgidsagent" }, "antivirus", "AVG", "AVG", false),
        new VoceNome(new[] { "mcshield", "mfemms", "mfevtps", "mcafee" }, "antivirus", "McAfee", "McAfee", false),
        new VoceNome(new[] { "nortonsecurity", "nsservice", "nswscsvc", "navw32" }, "antivirus", "Norton", "Norton", false),
        new VoceNome(new[] { "avp", "avpui", "kavfs", "kaspersky" }, "antivirus", "Kaspersky", "Kaspersky", false),
        new VoceNome(new[] { "bdservicehost", "bdagent", "bdredline", "vsserv" }, "antivirus", "Bitdefender", "Bitdefender", false),
        new VoceNome(new[] { "ekrn", "egui", "eset" }, "antivirus", "ESET", "ESET", false),
        new VoceNome(new[] { "mbamservice", "mbamtray", "malwarebytes" }, "antivirus", "Malwarebytes", "Malwarebytes", false),
        new VoceNome(new[] { "avguard", "avira", "avshadow" }, "antivirus", "Avira", "Avira", false),
        new VoceNome(new[] { "savservice", "sophosfs", "sophosfilescanner", "sophoshealth" }, "antivirus", "Sophos", "Sophos", false),
        new VoceNome(new[] { "csfalconservice", "csfalconcontainer" }, "antivirus", "CrowdStrike", "CrowdStrike", false),
        new VoceNome(new[] { "sentinelagent", "sentinelservicehost" }, "antivirus", "SentinelOne", "SentinelOne", false),
        new VoceNome(new[] { "deepinstinct", "dicontrolservice" }, "antivirus", "Deep Instinct", "Deep Instinct", false),
        new VoceNome(new[] { "wrsa", "webroot" }, "antivirus", "Webroot", "Webroot", false),
        new VoceNome(new[] { "dwengine", "drweb" }, "antivirus", "Dr.Web", "Dr.Web", false),
        new VoceNome(new[] { "fshoster", "f-secure" }, "antivirus", "F-Secure", "F-Secure", false),
        new VoceNome(new[] { "psanhost", "pandasecurity" }, "antivirus", "Panda", "Panda", false),
        new VoceNome(new[] { "cmdagent", "cistray" }, "antivirus", "Comodo", "Comodo", false),
        new VoceNome(new[] { "coreserviceshell", "ntrtscan", "tmlisten" }, "antivirus", "Trend Micro", "Trend Micro", false),

        // Browser
        new VoceNome(new[] { "chrome" }, "browser", "Google Chrome", "", false),
        new VoceNome(new[] { "msedge", "edge" }, "browser", "Microsoft Edge", "", false),
        new VoceNome(new[] { "firefox" }, "browser", "Firefox", "", false),
        new VoceNome(new[] { "opera" }, "browser", "Opera", "", false),
        new VoceNome(new[] { "brave" }, "browser", "Brave", "", false),
        new VoceNome(new[] { "vivaldi" }, "browser", "Vivaldi", "", false),

        // Condivisione e backup in cloud
        new VoceNome(new[] { "onedrive" }, "sincronizzazione-cloud", "OneDrive", "", false),
        new VoceNome(new[] { "dropbox" }, "sincronizzazione-cloud", "Dropbox", "", false),
        new VoceNome(new[] { "googledrivefs", "googledrivesync", "drivefs" }, "sincronizzazione-cloud", "Google Drive", "", false),
        new VoceNome(new[] { "megasync" }, "sincronizzazione-cloud", "MEGA", "", false),
        new VoceNome(new[] { "pcloud" }, "sincronizzazione-cloud", "pCloud", "", false),
        new VoceNome(new[] { "nextcloud" }, "sincronizzazione-cloud", "Nextcloud", "", false),
        new VoceNome(new[] { "icloud" }, "sincronizzazione-cloud", "iCloud", "", false),

        // Negozi di giochi
        new VoceNome(new[] { "steam", "steamwebhelper" }, "negozio-giochi", "Steam", "", false),
        new VoceNome(new[] { "epicgameslauncher", "epicwebhelper" }, "negozio-giochi", "Epic Games", "", false),
        new VoceNome(new[] { "battle", "blizzard", "battlenet" }, "negozio-giochi", "Battle.net", "", false),
        new VoceNome(new[] { "riotclient" }, "negozio-giochi", "Riot Client", "", false),
        new VoceNome(new[] { "ubisoftconnect", "uplay" }, "negozio-giochi", "Ubisoft Connect", "", false),
        new VoceNome(new[] { "eadesktop", "origin" }, "negozio-giochi", "EA", "", false),
        new VoceNome(new[] { "galaxyclient" }, "negozio-giochi", "GOG Galaxy", "", false),
        new VoceNome(new[] { "winstore.app", "appinstaller" }, "negozio-giochi", "Microsoft Store", "", false),

        // Aggiornatori di terzi
        new VoceNome(new[] { "googleupdate", "googlecrashhandler" }, "aggiornatore-di-terzi", () => Loc.T("Aggiornamento Google", "Google Update"), "", false),
        new VoceNome(new[] { "microsoftedgeupdate" }, "aggiornatore-di-terzi", () => Loc.T("Aggiornamento Edge", "Edge Update"), "", false),
        new VoceNome(new[] { "adobearmsvc", "adobeupdateservice", "acrotray" }, "aggiornatore-di-terzi", () => Loc.T("Aggiornamento Adobe", "Adobe Updater"), "", false),
        new VoceNome(new[] { "jusched", "javaupdate" }, "aggiornatore-di-terzi", () => Loc.T("Aggiornamento Java", "Java Update"), "", false),
        new VoceNome(new[] { "radeonsoftware", "amdow", "cncmd" }, "aggiornatore-di-terzi", "AMD", "", false),
        new VoceNome(new[] { "lenovovantage", "vantage" }, "aggiornatore-di-terzi", "Lenovo Vantage", "", false),
        new VoceNome(new[] { "supportassist", "dellupdate" }, "aggiornatore-di-terzi", "Dell SupportAssist", "", false),
        new VoceNome(new[] { "hpsupport", "hpwmi", "hpsysinfo" }, "aggiornatore-di-terzi", "HP Support", "", false),

        // Backup e clonazione
        new VoceNome(new[] { "wbengine", "sdclt" }, "backup", () => Loc.T("Backup di Windows", "Windows Backup"), "", false),
        new VoceNome(new[] { "veeam" }, "backup", "Veeam", "", false),
        new VoceNome(new[] { "acronis", "truimage" }, "backup", "Acronis", "", false),
        new VoceNome(new[] { "reflect", "macrium" }, "backup", "Macrium Reflect", "", false),
        new VoceNome(new[] { "robocopy" }, "backup", () => Loc.T("Copia file di Windows", "Windows file copy"), "", false),

        // Lavoro pesante
        new VoceNome(new[] { "msbuild", "devenv", "csc", "gcc", "clang", "rustc", "cargo", "cmake" }, "lavoro-pesante", () => Loc.T("compilazione di programmi", "code compilation"), "", true),
        new VoceNome(new[] { "vmmem", "vmwp", "vmware", "virtualbox", "vboxheadless", "qemu", "docker", "wslservice" }, "lavoro-pesante", () => Loc.T("macchina virtuale", "virtual machine"), "", true),
        new VoceNome(new[] { "ffmpeg" }, "lavoro-pesante", () => Loc.T("conversione di video", "video conversion"), "", true),
        new VoceNome(new[] { "handbrake" }, "lavoro-pesante", "HandBrake", "", false),
        new VoceNome(new[] { "premiere" }, "lavoro-pesante", "Adobe Premiere", "", false),
        new VoceNome(new[] { "afterfx" }, "lavoro-pesante", "Adobe After Effects", "", false),
        new VoceNome(new[] { "resolve", "davinci" }, "lavoro-pesante", "DaVinci Resolve", "", false),
        new VoceNome(new[] { "vegas" }, "lavoro-pesante", "VEGAS Pro", "", false),
        new VoceNome(new[] { "blender" }, "lavoro-pesante", "Blender", "", false),
        new VoceNome(new[] { "cinema4d" }, "lavoro-pesante", "Cinema 4D", "", false),
        new VoceNome(new[] { "3dsmax" }, "lavoro-pesante", "3ds Max", "", false),
        new VoceNome(new[] { "obs64", "obs32", "streamlabs" }, "lavoro-pesante", () => Loc.T("registrazione dello schermo", "screen recording"), "", true),
        new VoceNome(new[] { "photoshop" }, "lavoro-pesante", "Adobe Photoshop", "", false),
        new VoceNome(new[] { "illustrator" }, "lavoro-pesante", "Adobe Illustrator", "", false),
        new VoceNome(new[] { "lightroom" }, "lavoro-pesante", "Adobe Lightroom", "", false),
        new VoceNome(new[] { "indesign" }, "lavoro-pesante", "Adobe InDesign", "", false),
        new VoceNome(new[] { "7zg", "7zfm", "7zip" }, "lavoro-pesante", "7-Zip", "", false),
        new VoceNome(new[] { "winrar", "unrar" }, "lavoro-pesante", "WinRAR", "", false),
        new VoceNome(new[] { "peazip" }, "lavoro-pesante", "PeaZip", "", false),
        new VoceNome(new[] { "bandizip" }, "lavoro-pesante", "Bandizip", "", false),

        // Comunicazione
        new VoceNome(new[] { "teams", "ms-teams", "msteams" }, "comunicazione", "Microsoft Teams", "", false),
        new VoceNome(new[] { "zoom" }, "comunicazione", "Zoom", "", false),
        new VoceNome(new[] { "slack" }, "comunicazione", "Slack", "", false),
        new VoceNome(new[] { "discord" }, "comunicazione", "Discord", "", false),
        new VoceNome(new[] { "skype" }, "comunicazione", "Skype", "", false),
        new VoceNome(new[] { "webex" }, "comunicazione", "Webex", "", false),

        // Assistenza remota, controllo da un tecnico
        new VoceNome(new[] { "teamviewer", "anydesk", "screenconnect", "connectwise", "logmein", "kaseya", "ateraagent", "ninjarmm", "vncserver", "intunemanagement",
          "supremo", "iperius remote", "dwservice", "rustdesk", "splashtop", "gotoassist", "bomgar", "beyondtrust", "labtech", "syncro" }, "gestione-remota", () => Loc.T("assistenza remota", "remote assistance"), "", true),

        // Più browser
        new VoceNome(new[] { "yandex" }, "browser", "Yandex Browser", "", false),
        new VoceNome(new[] { "torbrowser" }, "browser", "Tor Browser", "", false),
        new VoceNome(new[] { "librewolf", "waterfox", "palemoon" }, "browser", () => Loc.T("Firefox (variante)", "Firefox (variant)"), "", false),

        // Più comunicazione
        new VoceNome(new[] { "whatsapp" }, "comunicazione", "WhatsApp", "", false),
        new VoceNome(new[] { "telegram" }, "comunicazione", "Telegram", "", false),
        new VoceNome(new[] { "signal" }, "comunicazione", "Signal", "", false),
        new VoceNome(new[] { "googlemeet" }, "comunicazione", "Google Meet", "", false),
        new VoceNome(new[] { "gotomeeting" }, "comunicazione", "GoToMeeting", "", false),
        new VoceNome(new[] { "lync", "communicator" }, "comunicazione", "Skype for Business", "", false),

        // Ufficio
        new VoceNome(new[] { "outlook", "hxoutlook", "hxtsr" }, "ufficio", "Microsoft Outlook", "", false),
        new VoceNome(new[] { "winword", "excel", "powerpnt", "onenote", "msaccess", "mspub" }, "ufficio", "Microsoft Office", "", false),
        new VoceNome(new[] { "soffice", "libreoffice", "openoffice" }, "ufficio", "LibreOffice", "", false),
        new VoceNome(new[] { "thunderbird" }, "ufficio", "Thunderbird", "", false),
        new VoceNome(new[] { "acrobat", "acrord32", "acrocef" }, "ufficio", "Adobe Acrobat", "", false),

        // Stampanti e driver di terzi in background
        new VoceNome(new[] { "hpstatusbl", "hpwuschd", "hpqtra", "hpsmartdevice", "hpprintscan" }, "aggiornatore-di-terzi", () => Loc.T("HP Stampanti", "HP printers"), "", false),
        new VoceNome(new[] { "epsonstatus", "eeventmanager", "escndv", "epson customer" }, "aggiornatore-di-terzi", () => Loc.T("Epson Stampanti", "Epson printers"), "", false),
        new VoceNome(new[] { "brother status", "brmfcmon", "brccmctl", "brother utilities" }, "aggiornatore-di-terzi", () => Loc.T("Brother Stampanti", "Brother printers"), "", false),
        new VoceNome(new[] { "canon", "cnmnsut", "ij network" }, "aggiornatore-di-terzi", () => Loc.T("Canon Stampanti", "Canon printers"), "", false),
        new VoceNome(new[] { "kyocera", "samsung printer", "xerox", "ricoh", "lexmark", "oki data" }, "aggiornatore-di-terzi", () => Loc.T("driver di stampa", "printer driver"), "", false),
        new VoceNome(new[] { "asus", "armourycrate", "myasus", "aisuite" }, "aggiornatore-di-terzi", "ASUS", "", false),
        new VoceNome(new[] { "acer", "carejumpstart", "acersoftware" }, "aggiornatore-di-terzi", "Acer", "", false),
        new VoceNome(new[] { "msi center", "dragoncenter", "msiafterburner" }, "aggiornatore-di-terzi", "MSI", "", false),
        new VoceNome(new[] { "gigabyteupdate", "aorus", "rgbfusion", "gbtuservice" }, "aggiornatore-di-terzi", "Gigabyte", "", false),
        new VoceNome(new[] { "razer", "synapse" }, "aggiornatore-di-terzi", "Razer", "", false),
        new VoceNome(new[] { "logi", "lghub", "logitech" }, "aggiornatore-di-terzi", "Logitech", "", false),
        new VoceNome(new[] { "corsair", "icue" }, "aggiornatore-di-terzi", "Corsair", "", false),
        new VoceNome(new[] { "killernetwork", "killerservice", "intelcphs", "killeranalytics" }, "aggiornatore-di-terzi", () => Loc.T("rete Killer", "Killer networking"), "", false),

        // Cloud e sincronizzazione in più
        new VoceNome(new[] { "syncthing" }, "sincronizzazione-cloud", "Syncthing", "", false),
        new VoceNome(new[] { "boxsync" }, "sincronizzazione-cloud", "Box", "", false),
        new VoceNome(new[] { "resilio", "btsync" }, "sincronizzazione-cloud", "Resilio Sync", "", false),
        new VoceNome(new[] { "aomei" }, "backup", "AOMEI Backupper", "", false),
        new VoceNome(new[] { "easeus todo" }, "backup", "EaseUS Todo Backup", "", false),
        new VoceNome(new[] { "paragon backup" }, "backup", "Paragon Backup", "", false),
        new VoceNome(new[] { "duplicati" }, "backup", "Duplicati", "", false),
        new VoceNome(new[] { "restic" }, "backup", "restic", "", false),
        new VoceNome(new[] { "kopia" }, "backup", "Kopia", "", false),

        // Lavoro pesante in più
        new VoceNome(new[] { "autocad", "acad" }, "lavoro-pesante", "AutoCAD", "", false),
        new VoceNome(new[] { "solidworks" }, "lavoro-pesante", "SOLIDWORKS", "", false),
        new VoceNome(new[] { "inventor" }, "lavoro-pesante", "Autodesk Inventor", "", false),
        new VoceNome(new[] { "fusion360" }, "lavoro-pesante", "Fusion 360", "", false),
        new VoceNome(new[] { "catia" }, "lavoro-pesante", "CATIA", "", false),
        new VoceNome(new[] { "creo" }, "lavoro-pesante", "Creo", "", false),
        new VoceNome(new[] { "revit" }, "lavoro-pesante", "Revit", "", false),
        new VoceNome(new[] { "captureone" }, "lavoro-pesante", "Capture One", "", false),
        new VoceNome(new[] { "affinity" }, "lavoro-pesante", "Affinity", "", false),
        new VoceNome(new[] { "gimp" }, "lavoro-pesante", "GIMP", "", false),
        new VoceNome(new[] { "inkscape" }, "lavoro-pesante", "Inkscape", "", false),
        new VoceNome(new[] { "krita" }, "lavoro-pesante", "Krita", "", false),
        new VoceNome(new[] { "darktable" }, "lavoro-pesante", "darktable", "", false),
        new VoceNome(new[] { "audacity" }, "lavoro-pesante", "Audacity", "", false),
        new VoceNome(new[] { "reaper" }, "lavoro-pesante", "REAPER", "", false),
        new VoceNome(new[] { "ableton" }, "lavoro-pesante", "Ableton Live", "", false),
        new VoceNome(new[] { "cubase" }, "lavoro-pesante", "Cubase", "", false),
        new VoceNome(new[] { "flstudio" }, "lavoro-pesante", "FL Studio", "", false),
        new VoceNome(new[] { "rider64" }, "lavoro-pesante", "JetBrains Rider", "", false),
        new VoceNome(new[] { "idea64" }, "lavoro-pesante", "IntelliJ IDEA", "", false),
        new VoceNome(new[] { "pycharm" }, "lavoro-pesante", "PyCharm", "", false),
        new VoceNome(new[] { "webstorm" }, "lavoro-pesante", "WebStorm", "", false),
        new VoceNome(new[] { "sublime", "sublime_text" }, "lavoro-pesante", "Sublime Text", "", false),
        new VoceNome(new[] { "notepad++" }, "lavoro-pesante", "Notepad++", "", false),
        new VoceNome(new[] { "nodejs", "python", "javaw", "dotnet", "ruby", "perl" }, "lavoro-pesante", () => Loc.T("un programma che gira dentro un motore", "a program running inside an engine"), "", true),
        new VoceNome(new[] { "qbittorrent" }, "lavoro-pesante", "qBittorrent", "", false),
        new VoceNome(new[] { "utorrent" }, "lavoro-pesante", "uTorrent", "", false),
        new VoceNome(new[] { "transmission" }, "lavoro-pesante", "Transmission", "", false),
        new VoceNome(new[] { "deluge" }, "lavoro-pesante", "Deluge", "", false),
        new VoceNome(new[] { "jdownloader" }, "lavoro-pesante", "JDownloader", "", false),

        // Pezzi di Windows in più
        new VoceNome(new[] { "widgets", "widgetservice" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "phoneexperiencehost", "yourphone" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "gamebar", "gamingservices", "gamebarpresencewriter" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "lockapp", "logonui", "useroobebroker", "credentialuibroker" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "sgrmbroker", "secureassessmentbrowser", "wscript", "cscript" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "printisolationhost", "printfilterpipelinesvc", "spoolsv" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "onedrivestandaloneupdater", "officeclicktorun", "msoia", "sdxhelper" }, "aggiornatore-di-terzi", () => Loc.T("Aggiornamento Office", "Office Update"), "", false),
        new VoceNome(new[] { "vmmemwsl", "vmcompute", "hvix64", "hvax64" }, "lavoro-pesante", () => Loc.T("macchina virtuale", "virtual machine"), "", true),
        new VoceNome(new[] { "unityeditor" }, "lavoro-pesante", "Unity", "", false),
        new VoceNome(new[] { "unrealeditor" }, "lavoro-pesante", "Unreal Engine", "", false),
        new VoceNome(new[] { "godot" }, "lavoro-pesante", "Godot", "", false),
        new VoceNome(new[] { "taskmgr" }, "pezzo-di-windows", () => Loc.T("Gestione attività", "Task Manager"), "", false),
        new VoceNome(new[] { "regedit" }, "pezzo-di-windows", () => Loc.T("Editor del Registro di sistema", "Registry Editor"), "", false),
        new VoceNome(new[] { "msconfig" }, "pezzo-di-windows", () => Loc.T("Configurazione di sistema", "System Configuration"), "", false),
        new VoceNome(new[] { "mmc" }, "pezzo-di-windows", () => Loc.T("Console di gestione di Windows", "Windows Management Console"), "", false),
        new VoceNome(new[] { "cmd" }, "pezzo-di-windows", () => Loc.T("Prompt dei comandi", "Command Prompt"), "", false),
        new VoceNome(new[] { "powershell", "pwsh" }, "pezzo-di-windows", "PowerShell", "", false),
        new VoceNome(new[] { "windowsterminal" }, "pezzo-di-windows", () => Loc.T("Terminale di Windows", "Windows Terminal"), "", false),
        new VoceNome(new[] { "notepad" }, "pezzo-di-windows", () => Loc.T("Blocco note", "Notepad"), "", false),
        new VoceNome(new[] { "mspaint" }, "pezzo-di-windows", "Paint", "", false),
        new VoceNome(new[] { "calculatorapp" }, "pezzo-di-windows", () => Loc.T("Calcolatrice", "Calculator"), "", false),
        new VoceNome(new[] { "snippingtool", "screensketch" }, "pezzo-di-windows", () => Loc.T("Strumento di cattura", "Snipping Tool"), "", false),
        new VoceNome(new[] { "rundll32" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "dashost" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "unsecapp" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "wmiapsrv" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "mscorsvw", "ngen" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "presentationfontcache" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "msdtc" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "perfmon", "resmon", "typeperf" }, "pezzo-di-windows", () => Loc.T("Monitoraggio risorse", "Resource Monitor"), "", false),
        new VoceNome(new[] { "eventvwr" }, "pezzo-di-windows", () => Loc.T("Visualizzatore eventi", "Event Viewer"), "", false),
        new VoceNome(new[] { "chkdsk" }, "manutenzione-disco", () => Loc.T("Controllo disco di Windows", "Windows Check Disk"), "", false),
        new VoceNome(new[] { "cleanmgr" }, "pezzo-di-windows", () => Loc.T("Pulizia disco di Windows", "Windows Disk Cleanup"), "", false),
        new VoceNome(new[] { "diskpart" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "vdsldr" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "sihclient" }, "aggiornamento-windows", "", "", false),
        new VoceNome(new[] { "sppextcomobj", "clipup" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "tabtip" }, "pezzo-di-windows", () => Loc.T("Tastiera su schermo", "On-Screen Keyboard"), "", false),
        new VoceNome(new[] { "narrator", "magnify" }, "pezzo-di-windows", () => Loc.T("Accessibilità di Windows", "Windows Accessibility"), "", false),
        new VoceNome(new[] { "settingsynchost" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "wwahost" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "wpnuserservice" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "sensordataservice" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "cortana" }, "pezzo-di-windows", "Cortana", "", false),
        new VoceNome(new[] { "backgroundtransferhost" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "interrupts" }, "pezzo-di-windows", () => Loc.T("Interruzioni di sistema", "System interrupts"), "", false),
        new VoceNome(new[] { "idle", "system idle process" }, "pezzo-di-windows", () => Loc.T("Processo di inattività", "System Idle Process"), "", false),
        new VoceNome(new[] { "userinit" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "consent" }, "pezzo-di-windows", () => Loc.T("Richiesta di conferma di Windows", "Windows User Account Control prompt"), "", false),
        new VoceNome(new[] { "wusa" }, "aggiornamento-windows", () => Loc.T("Installazione aggiornamenti", "Update installer"), "", false),
        new VoceNome(new[] { "prevhost" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "aggregatorhost" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "wlanext" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "scardsvr" }, "pezzo-di-windows", () => Loc.T("Lettore smart card", "Smart card reader"), "", false),
        new VoceNome(new[] { "wsreset" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "winsat" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "gpupdate" }, "pezzo-di-windows", () => Loc.T("Criteri di gruppo", "Group Policy"), "", false),
        new VoceNome(new[] { "schtasks" }, "pezzo-di-windows", () => Loc.T("Operazioni pianificate", "Task Scheduler"), "", false),
        new VoceNome(new[] { "dxdiag" }, "pezzo-di-windows", () => Loc.T("Diagnostica DirectX", "DirectX Diagnostic Tool"), "", false),
        new VoceNome(new[] { "msinfo32" }, "pezzo-di-windows", () => Loc.T("Informazioni di sistema", "System Information"), "", false),
        new VoceNome(new[] { "mrt" }, "antivirus", () => Loc.T("Strumento di rimozione malware di Windows", "Windows Malicious Software Removal Tool"), "Microsoft Defender", false),

        // Driver di periferica, che stanno in background
        new VoceNome(new[] { "realtek", "rtkaudu", "ravcpl", "rtkngui" }, "driver-di-periferica", () => Loc.T("audio Realtek", "Realtek audio"), "", false),
        new VoceNome(new[] { "synaptics", "syntpenh", "elan", "etdservice" }, "driver-di-periferica", "touchpad", "", false),
        new VoceNome(new[] { "nvdisplay", "nvcontainer" }, "driver-di-periferica", () => Loc.T("driver video NVIDIA", "NVIDIA graphics driver"), "", false),
        new VoceNome(new[] { "atieclxx", "atiesrxx" }, "driver-di-periferica", () => Loc.T("driver video AMD", "AMD graphics driver"), "", false),
        new VoceNome(new[] { "igfx", "igfxem", "igfxhk", "igfxtray", "igfxext" }, "driver-di-periferica", () => Loc.T("grafica Intel", "Intel graphics"), "", false),
        new VoceNome(new[] { "intelcphecisvc" }, "driver-di-periferica", () => Loc.T("servizio Intel", "Intel service"), "", false),
        new VoceNome(new[] { "iastor", "iastordatamgrsvc", "iastoricon" }, "driver-di-periferica", "Intel Rapid Storage", "", false),
        new VoceNome(new[] { "nahimic" }, "driver-di-periferica", () => Loc.T("audio Nahimic", "Nahimic audio"), "", false),
        new VoceNome(new[] { "wavessvc", "maxxaudio" }, "driver-di-periferica", () => Loc.T("audio Waves MaxxAudio", "Waves MaxxAudio"), "", false),
        new VoceNome(new[] { "dolby" }, "driver-di-periferica", () => Loc.T("audio Dolby", "Dolby audio"), "", false),
        new VoceNome(new[] { "wacom" }, "driver-di-periferica", () => Loc.T("tavoletta grafica Wacom", "Wacom tablet"), "", false),
        new VoceNome(new[] { "wbiosrvc" }, "driver-di-periferica", () => Loc.T("lettore di impronte", "fingerprint reader"), "", false),
        new VoceNome(new[] { "btwdins" }, "driver-di-periferica", "Bluetooth", "", false),

        // Database
        new VoceNome(new[] { "sqlservr" }, "database", "Microsoft SQL Server", "", false),
        new VoceNome(new[] { "sqlagent" }, "database", () => Loc.T("SQL Server, operazioni pianificate", "SQL Server, scheduled jobs"), "", false),
        new VoceNome(new[] { "sqlbrowser" }, "database", () => Loc.T("SQL Server, servizio di ricerca", "SQL Server, browser service"), "", false),
        new VoceNome(new[] { "sqlwriter" }, "database", () => Loc.T("SQL Server, servizio per i backup", "SQL Server, backup writer"), "", false),
        new VoceNome(new[] { "mysqld" }, "database", "MySQL", "", false),
        new VoceNome(new[] { "mariadbd" }, "database", "MariaDB", "", false),
        new VoceNome(new[] { "postgres" }, "database", "PostgreSQL", "", false),
        new VoceNome(new[] { "mongod" }, "database", "MongoDB", "", false),
        new VoceNome(new[] { "oracle" }, "database", "Oracle", "", false),
        new VoceNome(new[] { "redis" }, "database", "Redis", "", false),
        new VoceNome(new[] { "fbserver", "firebird" }, "database", "Firebird", "", false),
        new VoceNome(new[] { "elasticsearch" }, "database", "Elasticsearch", "", false),

        // VPN
        new VoceNome(new[] { "openvpn" }, "vpn", "OpenVPN", "", false),
        new VoceNome(new[] { "nordvpn" }, "vpn", "NordVPN", "", false),
        new VoceNome(new[] { "expressvpn" }, "vpn", "ExpressVPN", "", false),
        new VoceNome(new[] { "protonvpn" }, "vpn", "Proton VPN", "", false),
        new VoceNome(new[] { "wireguard" }, "vpn", "WireGuard", "", false),
        new VoceNome(new[] { "surfshark" }, "vpn", "Surfshark", "", false),
        new VoceNome(new[] { "cyberghost" }, "vpn", "CyberGhost", "", false),
        new VoceNome(new[] { "mullvad" }, "vpn", "Mullvad", "", false),
        new VoceNome(new[] { "hotspotshield" }, "vpn", "Hotspot Shield", "", false),
        new VoceNome(new[] { "tunnelbear" }, "vpn", "TunnelBear", "", false),
        new VoceNome(new[] { "windscribe" }, "vpn", "Windscribe", "", false),
        new VoceNome(new[] { "softether" }, "vpn", "SoftEther", "", false),
        new VoceNome(new[] { "zerotier" }, "vpn", "ZeroTier", "", false),
        new VoceNome(new[] { "tailscale" }, "vpn", "Tailscale", "", false),
        new VoceNome(new[] { "hamachi" }, "vpn", "Hamachi", "", false),
        new VoceNome(new[] { "globalprotect" }, "vpn", "GlobalProtect", "", false),
        new VoceNome(new[] { "anyconnect", "vpnagent", "vpnui" }, "vpn", "Cisco AnyConnect", "", false),
        new VoceNome(new[] { "forticlient", "fortitray" }, "vpn", "FortiClient", "", false),
        new VoceNome(new[] { "pulsesecure" }, "vpn", "Pulse Secure", "", false),
        new VoceNome(new[] { "netextender", "sonicwall" }, "vpn", "SonicWall NetExtender", "", false),
        new VoceNome(new[] { "zscaler" }, "vpn", "Zscaler", "", false),

        // Assistenza remota in più
        new VoceNome(new[] { "mstsc", "rdpclip" }, "gestione-remota", () => Loc.T("Desktop remoto di Windows", "Windows Remote Desktop"), "", false),
        new VoceNome(new[] { "quickassist" }, "gestione-remota", () => Loc.T("Assistenza rapida di Windows", "Windows Quick Assist"), "", false),
        new VoceNome(new[] { "citrix", "wfica" }, "gestione-remota", "Citrix Workspace", "", false),
        new VoceNome(new[] { "vnc", "tightvnc", "ultravnc", "realvnc" }, "gestione-remota", "VNC", "", false),
        new VoceNome(new[] { "remoting_host" }, "gestione-remota", () => Loc.T("Desktop remoto di Chrome", "Chrome Remote Desktop"), "", false),
        new VoceNome(new[] { "parsec" }, "gestione-remota", "Parsec", "", false),
        new VoceNome(new[] { "dwagent" }, "gestione-remota", "DWAgent", "", false),
        new VoceNome(new[] { "ccmexec" }, "gestione-remota", () => Loc.T("gestione aziendale dei computer", "company device management"), "", false),
        new VoceNome(new[] { "taniumclient" }, "gestione-remota", "Tanium", "", false),
        new VoceNome(new[] { "qualysagent" }, "gestione-remota", "Qualys", "", false),

        // Antivirus
        new VoceNome(new[] { "mssense", "senseir", "sensecncproxy", "sensendr" }, "antivirus", "Microsoft Defender for Endpoint", "Microsoft Defender", false),
        new VoceNome(new[] { "ccsvchst" }, "antivirus", "Symantec", "Symantec", false),
        new VoceNome(new[] { "trellix" }, "antivirus", "Trellix", "Trellix", false),
        new VoceNome(new[] { "cylancesvc", "cylanceui" }, "antivirus", "Cylance", "Cylance", false),
        new VoceNome(new[] { "hmpalert", "hitmanpro" }, "antivirus", "HitmanPro", "HitmanPro", false),
        new VoceNome(new[] { "a2service", "a2start", "emsisoft" }, "antivirus", "Emsisoft", "Emsisoft", false),
        new VoceNome(new[] { "spybot", "sdfssvc" }, "antivirus", "Spybot", "Spybot", false),
        new VoceNome(new[] { "adaware" }, "antivirus", "Adaware", "Adaware", false),
        new VoceNome(new[] { "superantispyware" }, "antivirus", "SUPERAntiSpyware", "SUPERAntiSpyware", false),
        new VoceNome(new[] { "sbamsvc", "vipre" }, "antivirus", "VIPRE", "VIPRE", false),
        new VoceNome(new[] { "gdata", "gdscan" }, "antivirus", "G DATA", "G DATA", false),
        new VoceNome(new[] { "zonealarm", "vsmon" }, "antivirus", "ZoneAlarm", "ZoneAlarm", false),
        new VoceNome(new[] { "adwcleaner" }, "antivirus", "AdwCleaner", "Malwarebytes", false),

        // Browser in più
        new VoceNome(new[] { "chromium" }, "browser", "Chromium", "", false),
        new VoceNome(new[] { "msedgewebview2", "webview2" }, "browser", () => Loc.T("motore web dentro un'app", "web engine inside an app"), "", false),
        new VoceNome(new[] { "iexplore" }, "browser", "Internet Explorer", "", false),
        new VoceNome(new[] { "seamonkey" }, "browser", "SeaMonkey", "", false),
        new VoceNome(new[] { "duckduckgo" }, "browser", "DuckDuckGo", "", false),

        // Comunicazione in più
        new VoceNome(new[] { "viber" }, "comunicazione", "Viber", "", false),
        new VoceNome(new[] { "wechat" }, "comunicazione", "WeChat", "", false),
        new VoceNome(new[] { "messenger" }, "comunicazione", "Messenger", "", false),
        new VoceNome(new[] { "mattermost" }, "comunicazione", "Mattermost", "", false),
        new VoceNome(new[] { "jitsi" }, "comunicazione", "Jitsi", "", false),
        new VoceNome(new[] { "ringcentral" }, "comunicazione", "RingCentral", "", false),
        new VoceNome(new[] { "3cx" }, "comunicazione", () => Loc.T("3CX, il telefono dell'ufficio", "3CX, the office phone system"), "", false),
        new VoceNome(new[] { "teamspeak" }, "comunicazione", "TeamSpeak", "", false),
        new VoceNome(new[] { "mumble" }, "comunicazione", "Mumble", "", false),
        new VoceNome(new[] { "pidgin" }, "comunicazione", "Pidgin", "", false),

        // Cloud in più
        new VoceNome(new[] { "yandexdisk" }, "sincronizzazione-cloud", "Yandex Disk", "", false),
        new VoceNome(new[] { "tresorit" }, "sincronizzazione-cloud", "Tresorit", "", false),
        new VoceNome(new[] { "seafile" }, "sincronizzazione-cloud", "Seafile", "", false),
        new VoceNome(new[] { "owncloud" }, "sincronizzazione-cloud", "ownCloud", "", false),
        new VoceNome(new[] { "sugarsync" }, "sincronizzazione-cloud", "SugarSync", "", false),
        new VoceNome(new[] { "msosync" }, "sincronizzazione-cloud", () => Loc.T("sincronizzazione di Office", "Office sync"), "", false),

        // Backup
        new VoceNome(new[] { "backblaze", "bztransmit", "bzbui" }, "backup", "Backblaze", "", false),
        new VoceNome(new[] { "carbonite" }, "backup", "Carbonite", "", false),
        new VoceNome(new[] { "idrive" }, "backup", "IDrive", "", false),
        new VoceNome(new[] { "syncback" }, "backup", "SyncBack", "", false),
        new VoceNome(new[] { "backupexec" }, "backup", "Backup Exec", "", false),
        new VoceNome(new[] { "filehistory" }, "backup", () => Loc.T("Cronologia file di Windows", "Windows File History"), "", false),

        // Negozi di giochi in più
        new VoceNome(new[] { "rockstar" }, "negozio-giochi", "Rockstar Games", "", false),
        new VoceNome(new[] { "amazongames" }, "negozio-giochi", "Amazon Games", "", false),
        new VoceNome(new[] { "roblox" }, "negozio-giochi", "Roblox", "", false),
        new VoceNome(new[] { "minecraft" }, "negozio-giochi", "Minecraft", "", false),
        new VoceNome(new[] { "xbox" }, "negozio-giochi", "Xbox", "", false),
        new VoceNome(new[] { "easyanticheat" }, "protezione-giochi", "EasyAntiCheat", "", false),
        new VoceNome(new[] { "battleye" }, "protezione-giochi", "BattlEye", "", false),
        new VoceNome(new[] { "vgc", "vanguard" }, "protezione-giochi", "Riot Vanguard", "", false),
        new VoceNome(new[] { "pnkbstr", "punkbuster" }, "protezione-giochi", "PunkBuster", "", false),

        // Aggiornatori di terzi in più
        new VoceNome(new[] { "ccxprocess", "coresync", "adobeipcbroker", "creative cloud" }, "aggiornatore-di-terzi", "Adobe Creative Cloud", "", false),
        new VoceNome(new[] { "dsatray", "dsaservice" }, "aggiornatore-di-terzi", "Intel Driver & Support Assistant", "", false),
        new VoceNome(new[] { "nvbackend", "geforce", "nvidia web helper", "nvsphelper", "nvidia share" }, "aggiornatore-di-terzi", "NVIDIA GeForce Experience", "", false),
        new VoceNome(new[] { "steelseries" }, "aggiornatore-di-terzi", "SteelSeries", "", false),
        new VoceNome(new[] { "elgato" }, "aggiornatore-di-terzi", "Elgato", "", false),
        new VoceNome(new[] { "lenovo" }, "aggiornatore-di-terzi", "Lenovo", "", false),
        new VoceNome(new[] { "toshiba" }, "aggiornatore-di-terzi", "Toshiba", "", false),
        new VoceNome(new[] { "magician" }, "aggiornatore-di-terzi", "Samsung Magician", "", false),
        new VoceNome(new[] { "iobit", "driverbooster" }, "aggiornatore-di-terzi", "IObit Driver Booster", "", false),
        new VoceNome(new[] { "mozillamaintenance" }, "aggiornatore-di-terzi", () => Loc.T("Aggiornamento Firefox", "Firefox Update"), "", false),
        new VoceNome(new[] { "squirrel" }, "aggiornatore-di-terzi", () => Loc.T("aggiornatore di un'app", "an app's updater"), "", false),

        // Telemetria e raccolta dati
        new VoceNome(new[] { "compattelrunner" }, "telemetria", () => Loc.T("Compatibilità di Windows", "Windows compatibility"), "", false),
        new VoceNome(new[] { "devicecensus" }, "telemetria", () => Loc.T("Censimento del dispositivo", "Device Census"), "", false),
        new VoceNome(new[] { "wsqmcons" }, "telemetria", () => Loc.T("Esperienze del cliente", "Customer Experience"), "", false),
        new VoceNome(new[] { "diagtrack" }, "telemetria", () => Loc.T("Diagnostica di Windows", "Windows diagnostics"), "", false),
        new VoceNome(new[] { "nvtelemetry" }, "telemetria", () => Loc.T("Diagnostica NVIDIA", "NVIDIA diagnostics"), "", false),

        // Ufficio in più
        new VoceNome(new[] { "visio" }, "ufficio", "Microsoft Visio", "", false),
        new VoceNome(new[] { "winproj" }, "ufficio", "Microsoft Project", "", false),
        new VoceNome(new[] { "onlyoffice" }, "ufficio", "ONLYOFFICE", "", false),
        new VoceNome(new[] { "wpsoffice" }, "ufficio", "WPS Office", "", false),
        new VoceNome(new[] { "foxit" }, "ufficio", "Foxit Reader", "", false),
        new VoceNome(new[] { "sumatrapdf" }, "ufficio", "Sumatra PDF", "", false),
        new VoceNome(new[] { "nitropdf" }, "ufficio", "Nitro PDF", "", false),
        new VoceNome(new[] { "pdfcreator" }, "ufficio", "PDFCreator", "", false),
        new VoceNome(new[] { "evernote" }, "ufficio", "Evernote", "", false),
        new VoceNome(new[] { "notion" }, "ufficio", "Notion", "", false),
        new VoceNome(new[] { "obsidian" }, "ufficio", "Obsidian", "", false),
        new VoceNome(new[] { "joplin" }, "ufficio", "Joplin", "", false),
        new VoceNome(new[] { "calibre" }, "ufficio", "Calibre", "", false),
        new VoceNome(new[] { "arubasign" }, "ufficio", () => Loc.T("Aruba Sign, la firma digitale", "Aruba Sign, the digital signature"), "", false),
        new VoceNome(new[] { "dike" }, "ufficio", () => Loc.T("DiKe, la firma digitale", "DiKe, the digital signature"), "", false),
        new VoceNome(new[] { "saplogon" }, "ufficio", "SAP", "", false),

        // Gestori di password
        new VoceNome(new[] { "keepass" }, "gestore-password", "KeePass", "", false),
        new VoceNome(new[] { "1password" }, "gestore-password", "1Password", "", false),
        new VoceNome(new[] { "bitwarden" }, "gestore-password", "Bitwarden", "", false),
        new VoceNome(new[] { "lastpass" }, "gestore-password", "LastPass", "", false),
        new VoceNome(new[] { "dashlane" }, "gestore-password", "Dashlane", "", false),
        new VoceNome(new[] { "nordpass" }, "gestore-password", "NordPass", "", false),

        // Strumenti di sistema
        new VoceNome(new[] { "ccleaner" }, "strumento-di-sistema", "CCleaner", "", false),
        new VoceNome(new[] { "bleachbit" }, "strumento-di-sistema", "BleachBit", "", false),
        new VoceNome(new[] { "revouninstaller" }, "strumento-di-sistema", "Revo Uninstaller", "", false),
        new VoceNome(new[] { "defraggler" }, "strumento-di-sistema", "Defraggler", "", false),
        new VoceNome(new[] { "windirstat" }, "strumento-di-sistema", "WinDirStat", "", false),
        new VoceNome(new[] { "treesize" }, "strumento-di-sistema", "TreeSize", "", false),
        new VoceNome(new[] { "everything" }, "strumento-di-sistema", "Everything", "", false),
        new VoceNome(new[] { "hwinfo" }, "strumento-di-sistema", "HWiNFO", "", false),
        new VoceNome(new[] { "hwmonitor" }, "strumento-di-sistema", "HWMonitor", "", false),
        new VoceNome(new[] { "cpuz" }, "strumento-di-sistema", "CPU-Z", "", false),
        new VoceNome(new[] { "gpuz", "gpu-z" }, "strumento-di-sistema", "GPU-Z", "", false),
        new VoceNome(new[] { "crystaldiskinfo", "crystaldiskmark" }, "strumento-di-sistema", "CrystalDiskInfo", "", false),
        new VoceNome(new[] { "speccy" }, "strumento-di-sistema", "Speccy", "", false),
        new VoceNome(new[] { "aida64" }, "strumento-di-sistema", "AIDA64", "", false),
        new VoceNome(new[] { "coretemp" }, "strumento-di-sistema", "Core Temp", "", false),
        new VoceNome(new[] { "throttlestop" }, "strumento-di-sistema", "ThrottleStop", "", false),
        new VoceNome(new[] { "rivatuner", "rtss" }, "strumento-di-sistema", "RivaTuner", "", false),
        new VoceNome(new[] { "hdtune" }, "strumento-di-sistema", "HD Tune", "", false),
        new VoceNome(new[] { "procexp" }, "strumento-di-sistema", "Process Explorer", "", false),
        new VoceNome(new[] { "procmon" }, "strumento-di-sistema", "Process Monitor", "", false),
        new VoceNome(new[] { "autoruns" }, "strumento-di-sistema", "Autoruns", "", false),
        new VoceNome(new[] { "tcpview" }, "strumento-di-sistema", "TCPView", "", false),
        new VoceNome(new[] { "wireshark" }, "strumento-di-sistema", "Wireshark", "", false),
        new VoceNome(new[] { "putty" }, "strumento-di-sistema", "PuTTY", "", false),
        new VoceNome(new[] { "furmark" }, "strumento-di-sistema", "FurMark", "", false),
        new VoceNome(new[] { "prime95" }, "strumento-di-sistema", "Prime95", "", false),
        new VoceNome(new[] { "cinebench" }, "strumento-di-sistema", "Cinebench", "", false),
        new VoceNome(new[] { "3dmark" }, "strumento-di-sistema", "3DMark", "", false),

        // Intrattenimento
        new VoceNome(new[] { "spotify" }, "intrattenimento", "Spotify", "", false),
        new VoceNome(new[] { "vlc" }, "intrattenimento", "VLC", "", false),
        new VoceNome(new[] { "itunes" }, "intrattenimento", "iTunes", "", false),
        new VoceNome(new[] { "netflix" }, "intrattenimento", "Netflix", "", false),
        new VoceNome(new[] { "plex" }, "intrattenimento", "Plex", "", false),
        new VoceNome(new[] { "kodi" }, "intrattenimento", "Kodi", "", false),
        new VoceNome(new[] { "foobar2000" }, "intrattenimento", "foobar2000", "", false),
        new VoceNome(new[] { "winamp" }, "intrattenimento", "Winamp", "", false),
        new VoceNome(new[] { "potplayer" }, "intrattenimento", "PotPlayer", "", false),
        new VoceNome(new[] { "aimp" }, "intrattenimento", "AIMP", "", false),
        new VoceNome(new[] { "deezer" }, "intrattenimento", "Deezer", "", false),
        new VoceNome(new[] { "tidal" }, "intrattenimento", "TIDAL", "", false),
        new VoceNome(new[] { "twitch" }, "intrattenimento", "Twitch", "", false),
        new VoceNome(new[] { "musicbee" }, "intrattenimento", "MusicBee", "", false),
        new VoceNome(new[] { "mediamonkey" }, "intrattenimento", "MediaMonkey", "", false),

        // Più lavoro pesante
        new VoceNome(new[] { "rhino" }, "lavoro-pesante", "Rhino", "", false),
        new VoceNome(new[] { "sketchup" }, "lavoro-pesante", "SketchUp", "", false),
        new VoceNome(new[] { "mastercam" }, "lavoro-pesante", "Mastercam", "", false),
        new VoceNome(new[] { "powermill" }, "lavoro-pesante", "PowerMill", "", false),
        new VoceNome(new[] { "solidedge" }, "lavoro-pesante", "Solid Edge", "", false),
        new VoceNome(new[] { "freecad" }, "lavoro-pesante", "FreeCAD", "", false),
        new VoceNome(new[] { "archicad" }, "lavoro-pesante", "ARCHICAD", "", false),
        new VoceNome(new[] { "vectorworks" }, "lavoro-pesante", "Vectorworks", "", false),
        new VoceNome(new[] { "keyshot" }, "lavoro-pesante", "KeyShot", "", false),
        new VoceNome(new[] { "zbrush" }, "lavoro-pesante", "ZBrush", "", false),
        new VoceNome(new[] { "maya" }, "lavoro-pesante", "Maya", "", false),
        new VoceNome(new[] { "houdini" }, "lavoro-pesante", "Houdini", "", false),
        new VoceNome(new[] { "camtasia" }, "lavoro-pesante", "Camtasia", "", false),
        new VoceNome(new[] { "shotcut" }, "lavoro-pesante", "Shotcut", "", false),
        new VoceNome(new[] { "kdenlive" }, "lavoro-pesante", "Kdenlive", "", false),
        new VoceNome(new[] { "filmora" }, "lavoro-pesante", "Filmora", "", false),
        new VoceNome(new[] { "protools" }, "lavoro-pesante", "Pro Tools", "", false),
        new VoceNome(new[] { "musescore" }, "lavoro-pesante", "MuseScore", "", false),
        new VoceNome(new[] { "coreldraw" }, "lavoro-pesante", "CorelDRAW", "", false),
        new VoceNome(new[] { "paintdotnet" }, "lavoro-pesante", "Paint.NET", "", false),
        new VoceNome(new[] { "irfanview" }, "lavoro-pesante", "IrfanView", "", false),
        new VoceNome(new[] { "matlab" }, "lavoro-pesante", "MATLAB", "", false),
        new VoceNome(new[] { "ansys" }, "lavoro-pesante", "ANSYS", "", false),
        new VoceNome(new[] { "labview" }, "lavoro-pesante", "LabVIEW", "", false),
        new VoceNome(new[] { "clion" }, "lavoro-pesante", "CLion", "", false),
        new VoceNome(new[] { "goland" }, "lavoro-pesante", "GoLand", "", false),
        new VoceNome(new[] { "datagrip" }, "lavoro-pesante", "DataGrip", "", false),
        new VoceNome(new[] { "phpstorm" }, "lavoro-pesante", "PhpStorm", "", false),
        new VoceNome(new[] { "rubymine" }, "lavoro-pesante", "RubyMine", "", false),
        new VoceNome(new[] { "intellij" }, "lavoro-pesante", "IntelliJ IDEA", "", false),
        new VoceNome(new[] { "studio64" }, "lavoro-pesante", "Android Studio", "", false),
        new VoceNome(new[] { "eclipse" }, "lavoro-pesante", "Eclipse", "", false),
        new VoceNome(new[] { "netbeans" }, "lavoro-pesante", "NetBeans", "", false),
        new VoceNome(new[] { "gradle" }, "lavoro-pesante", "Gradle", "", false),
        new VoceNome(new[] { "node" }, "lavoro-pesante", "Node.js", "", false),
        new VoceNome(new[] { "postman" }, "lavoro-pesante", "Postman", "", false),
        new VoceNome(new[] { "dbeaver" }, "lavoro-pesante", "DBeaver", "", false),
        new VoceNome(new[] { "ssms" }, "lavoro-pesante", "SQL Server Management Studio", "", false),
        new VoceNome(new[] { "unityhub" }, "lavoro-pesante", "Unity Hub", "", false),
        new VoceNome(new[] { "vboxsvc" }, "lavoro-pesante", "VirtualBox", "", false),
        new VoceNome(new[] { "vmms" }, "lavoro-pesante", "Hyper-V", "", false),
        new VoceNome(new[] { "winzip" }, "lavoro-pesante", "WinZip", "", false),
        new VoceNome(new[] { "filezilla", "winscp" }, "lavoro-pesante", () => Loc.T("trasferimento di file", "file transfer"), "", true),

        // Backup in più
        new VoceNome(new[] { "vssvc" }, "backup", () => Loc.T("Copie shadow di Windows", "Windows Volume Shadow Copy"), "", false),

        // Pezzi di Windows in più
        new VoceNome(new[] { "sdiagnhost" }, "pezzo-di-windows", () => Loc.T("Risoluzione problemi di Windows", "Windows troubleshooter"), "", false),
        new VoceNome(new[] { "wsmprovhost" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "systemsettingsbroker" }, "pezzo-di-windows", "", "", false),
        new VoceNome(new[] { "wisptis" }, "pezzo-di-windows", () => Loc.T("Penna e tocco", "Pen and touch"), "", false),
        new VoceNome(new[] { "fsquirt" }, "pezzo-di-windows", () => Loc.T("Trasferimento file Bluetooth", "Bluetooth file transfer"), "", false),
        new VoceNome(new[] { "wmplayer" }, "intrattenimento", "Windows Media Player", "", false),
        new VoceNome(new[] { "msra" }, "gestione-remota", () => Loc.T("Assistenza remota di Windows", "Windows Remote Assistance"), "", false),

        // Driver di periferica in più
        new VoceNome(new[] { "displaylink" }, "driver-di-periferica", "DisplayLink", "", false),

        // Strumenti di sistema in più
        new VoceNome(new[] { "rufus" }, "strumento-di-sistema", "Rufus", "", false),
        new VoceNome(new[] { "balenaetcher" }, "strumento-di-sistema", "balenaEtcher", "", false),

        // Lavoro pesante in più
        new VoceNome(new[] { "figma" }, "lavoro-pesante", "Figma", "", false),
        new VoceNome(new[] { "canva" }, "lavoro-pesante", "Canva", "", false),
        new VoceNome(new[] { "vscode" }, "lavoro-pesante", "Visual Studio Code", "", false),
        new VoceNome(new[] { "prusaslicer" }, "lavoro-pesante", "PrusaSlicer", "", false),

        // Ufficio in più
        new VoceNome(new[] { "protonmail" }, "ufficio", "Proton Mail", "", false),

        // Servizi di Windows
        new VoceNome(new[] { "wuauserv" }, "aggiornamento-windows", () => Loc.T("Servizio Windows Update", "Windows Update service"), "", false),
        new VoceNome(new[] { "dosvc" }, "aggiornamento-windows", () => Loc.T("Ottimizzazione recapito", "Delivery Optimization"), "", false),
        new VoceNome(new[] { "bitsadmin" }, "aggiornamento-windows", () => Loc.T("Trasferimento intelligente in background", "Background Intelligent Transfer Service"), "", false),
        new VoceNome(new[] { "wscsvc" }, "pezzo-di-windows", () => Loc.T("Centro sicurezza di Windows", "Windows Security Center"), "", false),
        new VoceNome(new[] { "winmgmt" }, "pezzo-di-windows", () => Loc.T("Strumentazione di gestione Windows", "Windows Management Instrumentation"), "", false),
        new VoceNome(new[] { "audiosrv", "audioendpointbuilder" }, "pezzo-di-windows", () => Loc.T("Audio di Windows", "Windows Audio"), "", false),
        new VoceNome(new[] { "dnscache" }, "pezzo-di-windows", () => Loc.T("Cache DNS", "DNS cache"), "", false),
        new VoceNome(new[] { "netlogon" }, "pezzo-di-windows", () => Loc.T("Accesso di rete", "Network access"), "", false),
        new VoceNome(new[] { "wsearch" }, "indicizzazione", () => Loc.T("Servizio Windows Search", "Windows Search service"), "", false),
        new VoceNome(new[] { "superfetch" }, "pezzo-di-windows", () => Loc.T("SysMain, il vecchio Superfetch", "SysMain, formerly Superfetch"), "", false),
        new VoceNome(new[] { "appxsvc" }, "pezzo-di-windows", () => Loc.T("Distribuzione app", "App deployment"), "", false),
        new VoceNome(new[] { "staterepository" }, "pezzo-di-windows", () => Loc.T("Archivio stato delle app", "App state repository"), "", false),
        new VoceNome(new[] { "tokenbroker" }, "pezzo-di-windows", () => Loc.T("Intermediario degli accessi", "Sign-in broker"), "", false),
        new VoceNome(new[] { "wlidsvc" }, "pezzo-di-windows", () => Loc.T("Account Microsoft", "Microsoft account"), "", false),
        new VoceNome(new[] { "onesync" }, "pezzo-di-windows", () => Loc.T("Sincronizzazione di posta e calendario", "Mail and Calendar sync"), "", false),
        new VoceNome(new[] { "securityhealthsystray" }, "antivirus", () => Loc.T("Sicurezza di Windows", "Windows Security"), "Microsoft Defender", false),
        new VoceNome(new[] { "osppsvc" }, "ufficio", () => Loc.T("Attivazione di Office", "Office activation"), "", false),
        new VoceNome(new[] { "officec2rclient" }, "aggiornatore-di-terzi", () => Loc.T("Aggiornamento Office", "Office Update"), "", false),

        // Gestione remota in più
        new VoceNome(new[] { "winrm" }, "gestione-remota", () => Loc.T("Gestione remota di Windows", "Windows Remote Management"), "", false),
        new VoceNome(new[] { "termservice" }, "gestione-remota", () => Loc.T("Servizi Desktop remoto", "Remote Desktop Services"), "", false),
        new VoceNome(new[] { "sshd" }, "gestione-remota", () => Loc.T("Server SSH", "SSH server"), "", false),
        new VoceNome(new[] { "elasticagent", "elastic-agent" }, "gestione-remota", "Elastic Agent", "", false),
        new VoceNome(new[] { "wazuh" }, "gestione-remota", "Wazuh", "", false),

        // Antivirus in più
        new VoceNome(new[] { "360safe", "360tray" }, "antivirus", "Qihoo 360", "Qihoo 360", false),
        new VoceNome(new[] { "clamwin", "clamd" }, "antivirus", "ClamAV", "ClamAV", false),

        // Driver di periferica e programmi di terzi in più
        new VoceNome(new[] { "nvsvc" }, "driver-di-periferica", () => Loc.T("driver video NVIDIA", "NVIDIA graphics driver"), "", false),
        new VoceNome(new[] { "ngenuity" }, "aggiornatore-di-terzi", "HyperX NGENUITY", "", false),
        new VoceNome(new[] { "adobecollabsync" }, "aggiornatore-di-terzi", () => Loc.T("Adobe Acrobat (sincronizzazione)", "Adobe Acrobat (sync)"), "", false),
        new VoceNome(new[] { "agsservice", "agmservice" }, "aggiornatore-di-terzi", "Adobe Genuine Service", "", false),
        new VoceNome(new[] { "gameoverlayui" }, "negozio-giochi", () => Loc.T("Steam, la sovrimpressione di gioco", "Steam, the in-game overlay"), "", false),
        new VoceNome(new[] { "geforcenow" }, "negozio-giochi", "GeForce NOW", "", false),
        new VoceNome(new[] { "oculus" }, "negozio-giochi", "Meta Quest (Oculus)", "", false),
        new VoceNome(new[] { "greenshot" }, "strumento-di-sistema", "Greenshot", "", false),
        new VoceNome(new[] { "sharex" }, "strumento-di-sistema", "ShareX", "", false),
        new VoceNome(new[] { "lightshot" }, "strumento-di-sistema", "Lightshot", "", false),
        new VoceNome(new[] { "autohotkey" }, "strumento-di-sistema", "AutoHotkey", "", false),
        new VoceNome(new[] { "powertoys" }, "strumento-di-sistema", "PowerToys", "", false),
        new VoceNome(new[] { "teracopy" }, "strumento-di-sistema", "TeraCopy", "", false),
        new VoceNome(new[] { "winmerge" }, "strumento-di-sistema", "WinMerge", "", false),
        new VoceNome(new[] { "bcompare" }, "strumento-di-sistema", "Beyond Compare", "", false),
        new VoceNome(new[] { "displayfusion" }, "strumento-di-sistema", "DisplayFusion", "", false),
        new VoceNome(new[] { "mobaxterm" }, "strumento-di-sistema", "MobaXterm", "", false),
        new VoceNome(new[] { "openrgb" }, "strumento-di-sistema", "OpenRGB", "", false),
        new VoceNome(new[] { "fancontrol" }, "strumento-di-sistema", "FanControl", "", false),
        new VoceNome(new[] { "speedfan" }, "strumento-di-sistema", "SpeedFan", "", false),
        new VoceNome(new[] { "hdsentinel" }, "strumento-di-sistema", "Hard Disk Sentinel", "", false),
        new VoceNome(new[] { "diskgenius" }, "strumento-di-sistema", "DiskGenius", "", false),
        new VoceNome(new[] { "partitionwizard" }, "strumento-di-sistema", "MiniTool Partition Wizard", "", false),
        new VoceNome(new[] { "ventoy" }, "strumento-di-sistema", "Ventoy", "", false),
        new VoceNome(new[] { "imgburn" }, "strumento-di-sistema", "ImgBurn", "", false),
        new VoceNome(new[] { "dtlite" }, "strumento-di-sistema", "DAEMON Tools Lite", "", false),
        new VoceNome(new[] { "mysqlworkbench" }, "lavoro-pesante", "MySQL Workbench", "", false),
        new VoceNome(new[] { "pgadmin" }, "lavoro-pesante", "pgAdmin", "", false),
        new VoceNome(new[] { "heidisql" }, "lavoro-pesante", "HeidiSQL", "", false),
        new VoceNome(new[] { "openshot" }, "lavoro-pesante", "OpenShot", "", false),
        new VoceNome(new[] { "idman" }, "lavoro-pesante", "Internet Download Manager", "", false),
        new VoceNome(new[] { "rclone" }, "sincronizzazione-cloud", "rclone", "", false),
        new VoceNome(new[] { "naps2" }, "ufficio", () => Loc.T("NAPS2, la scansione documenti", "NAPS2, document scanning"), "", false),
        new VoceNome(new[] { "vuescan" }, "ufficio", "VueScan", "", false),
        new VoceNome(new[] { "zotero" }, "ufficio", "Zotero", "", false),
        new VoceNome(new[] { "mendeley" }, "ufficio", "Mendeley", "", false),
        new VoceNome(new[] { "anki" }, "ufficio", "Anki", "", false),
        new VoceNome(new[] { "kindle" }, "intrattenimento", "Kindle", "", false),
        new VoceNome(new[] { "roboform" }, "gestore-password", "RoboForm", "", false),
        new VoceNome(new[] { "enpass" }, "gestore-password", "Enpass", "", false),
        new VoceNome(new[] { "authy" }, "gestore-password", "Authy", "", false),
    };

    /// <summary>
    /// Returns the family label of the best-matching entry, or the empty string when no fragment of
    /// any entry occurs in the name. The longest contained fragment decides, so a more specific
    /// entry beats a broader one. "notepad++.exe" normalizes to "notepad++", which contains both
    /// "notepad" (7 characters, in a pezzo-di-windows entry) and "notepad++" (9 characters, in a
    /// lavoro-pesante entry), so the result is "lavoro-pesante". Likewise "lenovovantage" contains
    /// "lenovovantage" (13), "vantage" (7) and "lenovo" (6), and the 13-character fragment wins.
    /// Each call repeats the full scan, with nothing cached between calls.
    /// </summary>
    public static string Famiglia(string nome)
    {
        // The raw name goes straight to Cerca, which normalizes it itself. Normalizing here as
        // well would change some answers rather than just repeat work, since the step is not
        // idempotent: "tool.exe.exe" would reach the table as "tool" instead of "tool.exe". The
        // same holds for every other public query in this class, all of which pass the caller's
        // string through unchanged.
        VoceNome? v = Cerca(nome);
        // Every entry in the table has a non-empty family label, so the empty string here means
        // only that nothing matched, which includes null, blank and ".exe"-only names. Callers can
        // therefore treat an empty result as unknown without a separate check. E relies on this
        // for its empty-label case.
        return v == null ? "" : v.Famiglia;
    }

    /// <summary>
    /// Compares the looked-up family with the given label using ordinal, case-sensitive string
    /// equality, so the label must be spelled exactly as in the table: "antivirus" matches,
    /// "Antivirus" never does. Passing the empty string turns this into a test for unknown names:
    /// it is true for "myapp.exe", for null and for blank input, and false for any name that
    /// matches an entry. Each call runs a complete lookup, so testing one name against several
    /// families repeats the table scan once per family.
    /// </summary>
    public static bool E(string nome, string famiglia) => Famiglia(nome) == famiglia;

    /// <summary>
    /// Returns the text to show for a process. The entry's own text is used only when a match
    /// exists, that text is non-empty and the entry is not flagged as descriptive; in every other
    /// case the normalized name is shown. So "chrome.exe" shows the text of the Chrome entry, and
    /// the entry listing "svchost", which has empty text, shows "svchost". A descriptive entry also
    /// shows the normalized name, while its text is left to CosaFa. Showing a name plus an
    /// explanation therefore takes both methods, and each runs its own lookup.
    /// </summary>
    public static string Visibile(string nome)
    {
        // A single lookup feeds all three tests below; its result is null when nothing matched.
        // Famiglia, Visibile and CosaFa each perform their own full scan, so showing family, name
        // and description for one process scans the table three times.
        VoceNome? v = Cerca(nome);
        // Each test has a job. The null test guards member access. The length test stops an entry
        // with empty text from producing a blank label. The Descrive test keeps descriptive text
        // out of this result, because CosaFa hands it out instead. For a given name at most one of
        // Visibile and CosaFa returns the entry's non-empty text, because the Descrive flag sends
        // that text to exactly one of them.
        if (v != null && v.Visibile.Length > 0 && !v.Descrive) return v.Visibile;
        // Fallback for no match, empty entry text or a descriptive entry. Normalizza runs again on
        // the raw name instead of reusing Cerca's key; both start from the same input, so the
        // string is the same. The result is lowercase and lacks ".exe": "WINWORD.EXE" finds the
        // "winword" fragment and shows that entry's text, while an unknown "MyTool.EXE" shows as
        // "mytool". A null or blank name shows as the empty string.
        return Normalizza(nome);
    }

    /// <summary>
    /// Returns the entry's text only when the matched entry is flagged as descriptive, and the
    /// empty string otherwise. It is the counterpart of Visibile. For a descriptive match Visibile
    /// yields the normalized process name and this method yields the entry's text, so together they
    /// give a name plus an explanation of what that process is doing. For a non-descriptive or
    /// unknown name the result is empty, which lets a caller add the explanation only when there is
    /// one.
    /// </summary>
    public static string CosaFa(string nome)
    {
        // The lookup repeats the table scan that an earlier Visibile call for the same name
        // already made. Both run the same deterministic search over the same table, so the two
        // methods always agree on which entry the name belongs to.
        VoceNome? v = Cerca(nome);
        // Two different situations give the same empty result: no entry matched, or the matched
        // entry is not descriptive. This value alone cannot tell them apart; an empty string from
        // Famiglia is what shows the name is unknown. The null test comes first so that Descrive
        // is never read on a missing entry.
        if (v == null || !v.Descrive) return "";
        // This can still be empty when a descriptive entry carries empty text, so an empty result
        // does not prove that the entry is non-descriptive. In that case Visibile also falls back
        // to the normalized name, and the process ends up with no explanation at all.
        return v.Visibile;
    }

    /// <summary>Marca del programma, se è un antivirus riconosciuto. Altrimenti empty.</summary>
    public static string MarcaAntivirus(string nome)
    {
        // Whether a brand comes back depends first on which entry wins the longest-fragment
        // contest and only then on that entry's family. A name containing an antivirus fragment
        // can therefore still lose to a longer fragment from another family. For example
        // "msedge.exe" matches only "msedge" and "edge", both browser fragments, and gives the
        // empty string. A name such as "mcafeewebadvisor" contains "mcafee" and no longer
        // fragment, so it resolves to the McAfee entry.
        VoceNome? v = Cerca(nome);
        // The family is compared ordinally with the exact label "antivirus", so an entry from any
        // other family yields the empty string even if it has a brand set. The null test comes
        // first so that neither Famiglia nor Marca is read on a missing entry; unknown, null and
        // blank names all stop here.
        if (v == null || v.Famiglia != "antivirus") return "";
        // The brand is returned as stored on the entry and may itself be empty.
        // MarcheAntivirusPresenti filters such values out; any other caller receives the empty
        // string and has to treat it the same as no antivirus.
        return v.Marca;
    }

    /// <summary>Marche distinte degli antivirus tra i processi attivi.</summary>
    public static List<string> MarcheAntivirusPresenti(IEnumerable<CampioneProcesso>? processi)
    {
        // A new list is built on every call, so the caller owns it and may change it freely.
        // Brands appear in the order in which their first process was met in the sequence, and
        // each brand string appears at most once.
        var marche = new List<string>();
        // A null sequence is treated like an empty one: the caller always gets a list to iterate,
        // never null, and no lookup is made.
        if (processi == null) return marche;
        // Every process is looked up on its own, so the work grows with the number of processes
        // times the size of the table. The sequence is enumerated exactly once, which matters for
        // lazy sources that would recompute on a second pass. Elements must not be null, since
        // p.Nome is read without a check. A null or blank Nome is fine, though: Normalizza turns
        // it into the empty string and that process contributes nothing.
        foreach (CampioneProcesso p in processi)
        {
            // Empty for processes outside the antivirus family, for unknown names and for
            // antivirus entries without a brand. When several processes map to the same brand
            // string, each one produces that same value here and the next line keeps only the
            // first occurrence.
            string m = MarcaAntivirus(p.Nome);
            // Empty brands are skipped, and duplicates are found by ordinal comparison, so two
            // brands differing only in letter case would both be kept. Contains is a linear search
            // over the distinct brands found so far. Trace: processes whose brands are A, A and B
            // give [A] after the first, still [A] after the second and [A, B] after the third; a
            // fourth process with no brand leaves the list unchanged.
            if (m.Length > 0 && !marche.Contains(m, StringComparer.Ordinal)) marche.Add(m);
        }

        // The list is empty when processi was null or empty, or when no process mapped to a
        // non-empty antivirus brand. A Count above one means several distinct brands were seen
        // among the processes.
        return marche;
    }

    // Trova la voce con il frammento più lungo contenuto nel nome.
    private static VoceNome? Cerca(string nome)
    {
        // The key is computed once and reused for every fragment test below. Because ".exe" is
        // already gone, fragments are written without it. Matching is by substring, so the key
        // need not equal a fragment: "steamwebhelper" contains both "steam" (5) and
        // "steamwebhelper" (14). Names with spaces, such as "system idle process", match fragments
        // written with the same spaces. When the same fragment is listed in two entries, as
        // "spoolsv" is, the earlier entry in Voci always wins, so entry position matters whenever
        // fragments repeat.
        string n = Normalizza(nome);
        // Early exit for null, blank and ".exe"-only names, which all normalize to the empty
        // string. With an empty key no non-empty fragment could be contained anyway, so this only
        // saves a full scan. It also makes null the single answer when there is nothing to look
        // up, and every public caller turns that null into an empty string.
        if (n.Length == 0) return null;
        // Where keeps entries with at least one fragment inside the key. OrderByDescending ranks
        // them by the length of their longest contained fragment, not by how many fragments match.
        // FirstOrDefault takes the top one, or null when nothing matched. Max cannot throw,
        // because Where already guarantees a match. OrderByDescending is stable, so on equal
        // lengths the entry listed earlier wins. Example: "msedgewebview2" contains "msedge" (6)
        // and "edge" (4) from the Edge entry but also "msedgewebview2" (14), so the WebView2 entry
        // wins.
        return Voci.Where(v => v.Frammenti.Any(f => n.Contains(f, StringComparison.Ordinal)))
                   .OrderByDescending(v => v.Frammenti.Where(f => n.Contains(f, StringComparison.Ordinal)).Max(f => f.Length))
                   .FirstOrDefault();
    }
}
