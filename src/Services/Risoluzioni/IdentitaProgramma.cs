using System;
using System.IO;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Chi c'e dietro un nome di programma. Di fronte a un processo in attesa, la spiegazione
/// migliore non e il nome tecnico (<c>testhost</c>) ma di che programma si tratta
/// (per <c>testhost</c>: gli strumenti di sviluppo .NET). Il nome di produzione
/// dell'eseguibile, quando c'e, vince sulla tabella; la tabella copre i processi che
/// non lo dicono.
/// </summary>
public static class IdentitaProgramma
{
    /// <summary>
    /// L'identita del programma. Davanti al percorso dell'eseguibile la legge da li
    /// (nome di produzione e produttore); se l'eseguibile non c'e o non ci mette
    /// un'identita, ripiega sulla tabella dei nomi.
    /// </summary>
    public static Identita Leggi(string nomeExe, string percorso)
    {
        // Starts empty so that a missing path, a missing file or a read failure all reach the
        // table fallback through the Trovata check below.
        Identita risultato = new Identita();
        try
        {
            if (!string.IsNullOrWhiteSpace(percorso) && File.Exists(percorso))
            {
                // Only a file that exists is opened; a blank or vanished path skips straight to
                // the name table.
                System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(percorso);
                risultato.Prodotto = Pulisci(info.ProductName);
                risultato.Produttore = Pulisci(info.CompanyName);
                // The "by" suffix is added only when both fields survive cleaning, the product
                // doesn't already name the maker, and the maker is under 30 characters. For
                // example "Teams" with "Microsoft" becomes "Teams by Microsoft", while "Microsoft
                // Edge" stays as it is.
                if (risultato.Prodotto.Length > 0 && risultato.Produttore.Length > 0
                    && !risultato.Prodotto.Contains(risultato.Produttore, StringComparison.OrdinalIgnoreCase)
                    && risultato.Produttore.Length < 30)
                {
                    // <Prodotto> di <Produttore>: da chi e si vede subito
                    risultato.Prodotto = risultato.Prodotto + " " + Loc("di", "by") + " " + risultato.Produttore;
                }
            }
        }
        catch { /* eseguibile illeggibile: si ripiega sulla tabella */ }
        // A maker alone, without a product, still counts as found, so the file's details win over
        // the table.
        if (risultato.Trovata) return risultato;
        return DalNome(nomeExe);
    }

    /// <summary>
    /// L'identita del programma partendo dal suo nome: nessun identificativo, solo la tabella
    /// dei nomi noti. Funziona anche senza percorso sul disco.
    /// </summary>
    public static Identita DalNome(string nomeExe)
    {
        // The key is trimmed and lower-case to match the lower-case table keys with an ordinal
        // comparison; null becomes empty and returns an empty identity.
        string k = (nomeExe ?? "").Trim().ToLowerInvariant();
        Identita risultato = new Identita();
        if (k.Length == 0) return risultato;
        foreach ((string chiave, string it, string en, string produttore) in Noti)
        {
            // This matches a key at the start of the name or right after a backslash, so full
            // paths work too. The match is on prefix only, so short keys such as "hp", "msi" or
            // "logi" catch any name beginning with them, and the first match in table order wins.
            if (k.StartsWith(chiave, StringComparison.Ordinal) || k.Contains("\\" + chiave, StringComparison.Ordinal))
            {
                // The description comes in the current UI language, and the maker is taken as
                // written in the table.
                risultato.Prodotto = Loc(it, en);
                risultato.Produttore = produttore;
                return risultato;
            }
        }
        return risultato;
    }

    /// <summary>Il nome con la spiegazione accanto: "nvidia (il software NVIDIA ...)".</summary>
    public static string InChiaro(string nomeExe, Identita id)
    {
        // With nothing found the bare name is returned, with no empty brackets.
        if (id == null || !id.Trovata) return nomeExe;
        // The product is preferred; the maker is the fallback when the file gave only a company
        // name.
        string cosa = id.Prodotto.Length > 0 ? id.Prodotto : id.Produttore;
        return nomeExe + " (" + cosa + ")";
    }

    public sealed class Identita
    {
        /// <summary>
        /// Found means at least one field is non-empty; both fields start as "" and so are never
        /// null.
        /// </summary>
        public bool Trovata => Prodotto.Length > 0 || Produttore.Length > 0;
        public string Prodotto { get; set; } = "";
        public string Produttore { get; set; } = "";
    }

    // Pulisce i dati dell'eseguibile: ha spesso una coda noiosa ("Microsoft Corporation",
    // "Inc.")
    // inutile in chiaro e che allungherebbe ogni riga
    private static string Pulisci(string? s)
    {
        // Null and blank both become "", which Trovata treats as "not found".
        string t = (s ?? "").Trim();
        if (t.Length == 0) return "";
        // Each ending is tried once, in list order. Because " Corp." comes before " Inc.", a value
        // like "X Corp. Inc." loses only " Inc.". " Co., Ltd." never matches as a whole, since "
        // Ltd." is removed first and leaves "X Co.,".
        foreach (string coda in new[]
                 {
                     " Corporation", " Corp.", " Inc.", " Inc", " Ltd.", " Ltd", " LLC",
                     " S.p.A.", " S.r.l.", " GmbH", " Co., Ltd."
                 })
        {
            // The comparison ignores case, so "ACME INC." is trimmed as well; the Trim also
            // removes a trailing comma's space but not the comma itself.
            if (t.EndsWith(coda, StringComparison.OrdinalIgnoreCase))
                t = t[..^coda.Length].Trim();
        }
        // The result is capped at 60 characters so one long product name can't stretch a line; for
        // example a 75-character name keeps its first 60.
        return t.Length <= 60 ? t : t[..60].Trim();
    }

    /// <summary>
    /// Every visible string goes through the shared localizer, so the table keeps both Italian and
    /// English text.
    /// </summary>
    private static string Loc(string it, string en) => Helpers.Loc.T(it, en);

    /// <summary>
    /// Chiave minuscola del nome dell'eseguibile (senza .exe), cosa e nel mondo, chi lo
    /// fa. L'ordine conta: vince la prima chiave che corrisponde.
    /// </summary>
    private static readonly (string chiave, string it, string en, string produttore)[] Noti =
    {
        ("testhost", "gli strumenti di sviluppo .NET (esecuzione delle prove, Visual Studio)", ".NET developer tools (test runner, Visual Studio)", "Microsoft"),
        ("vstest", "gli strumenti di sviluppo .NET (esecuzione delle prove, Visual Studio)", ".NET developer tools (test runner, Visual Studio)", "Microsoft"),
        ("dotnet", "la piattaforma .NET (strumenti di sviluppo)", "the .NET platform (developer tools)", "Microsoft"),
        ("msbuild", "gli strumenti di sviluppo .NET (compilazione, Visual Studio)", ".NET developer tools (build, Visual Studio)", "Microsoft"),
        ("vbcscompiler", "il compilatore .NET (Visual Studio)", "the .NET compiler (Visual Studio)", "Microsoft"),
        ("devenv", "Visual Studio", "Visual Studio", "Microsoft"),
        ("servicehub", "un componente di Visual Studio", "a Visual Studio component", "Microsoft"),
        ("nvdisplay", "il software NVIDIA della scheda video", "NVIDIA graphics software", "NVIDIA"),
        ("nvcontainer", "il software NVIDIA della scheda video", "NVIDIA graphics software", "NVIDIA"),
        ("nvidia", "il software NVIDIA della scheda video", "NVIDIA graphics software", "NVIDIA"),
        ("nvsphelper", "il software NVIDIA della scheda video", "NVIDIA graphics software", "NVIDIA"),
        ("geforce", "GeForce Experience", "GeForce Experience", "NVIDIA"),
        ("radeon", "il software AMD Radeon", "AMD Radeon software", "AMD"),
        ("amdrs", "il software AMD Radeon", "AMD Radeon software", "AMD"),
        ("atieclxx", "il software AMD della scheda video", "AMD graphics software", "AMD"),
        ("igfx", "il software Intel della scheda video", "Intel graphics software", "Intel"),
        ("intelcphe", "il software Intel della scheda video", "Intel graphics software", "Intel"),
        ("rtkaud", "il driver audio Realtek", "the Realtek audio driver", "Realtek"),
        ("ravbg64", "il driver audio Realtek", "the Realtek audio driver", "Realtek"),
        ("realtek", "il software Realtek", "Realtek software", "Realtek"),
        ("onedrive", "OneDrive", "OneDrive", "Microsoft"),
        ("teams", "Microsoft Teams", "Microsoft Teams", "Microsoft"),
        ("msedge", "Microsoft Edge", "Microsoft Edge", "Microsoft"),
        ("outlook", "Outlook", "Outlook", "Microsoft"),
        ("winword", "Word", "Word", "Microsoft"),
        ("excel", "Excel", "Excel", "Microsoft"),
        ("powerpnt", "PowerPoint", "PowerPoint", "Microsoft"),
        ("chrome", "Google Chrome", "Google Chrome", "Google"),
        ("firefox", "Firefox", "Firefox", "Mozilla"),
        ("thunderbird", "Thunderbird", "Thunderbird", "Mozilla"),
        ("spotify", "Spotify", "Spotify", "Spotify"),
        ("discord", "Discord", "Discord", "Discord"),
        ("steam", "Steam", "Steam", "Valve"),
        ("epicgames", "Epic Games Launcher", "Epic Games Launcher", "Epic Games"),
        ("acrobat", "Adobe Acrobat", "Adobe Acrobat", "Adobe"),
        ("acrord32", "Adobe Acrobat Reader", "Adobe Acrobat Reader", "Adobe"),
        ("creative cloud", "Adobe Creative Cloud", "Adobe Creative Cloud", "Adobe"),
        ("dropbox", "Dropbox", "Dropbox", "Dropbox"),
        ("zoom", "Zoom", "Zoom", "Zoom"),
        ("skype", "Skype", "Skype", "Microsoft"),
        ("whatsapp", "WhatsApp", "WhatsApp", "WhatsApp"),
        ("telegram", "Telegram", "Telegram", "Telegram"),
        ("vlc", "VLC", "VLC", "VideoLAN"),
        ("logi", "il software Logitech", "Logitech software", "Logitech"),
        ("lghub", "Logitech G HUB", "Logitech G HUB", "Logitech"),
        ("razer", "il software Razer", "Razer software", "Razer"),
        ("corsair", "iCUE", "iCUE", "Corsair"),
        ("icue", "iCUE", "iCUE", "Corsair"),
        ("armoury", "Armoury Crate", "Armoury Crate", "ASUS"),
        ("asus", "il software ASUS", "ASUS software", "ASUS"),
        ("msi", "il software MSI", "MSI software", "MSI"),
        ("hp", "il software HP", "HP software", "HP"),
        ("dell", "il software Dell", "Dell software", "Dell"),
        ("lenovo", "il software Lenovo", "Lenovo software", "Lenovo"),
        ("searchhost", "la ricerca di Windows", "Windows Search", "Microsoft"),
        ("searchindexer", "l'indice di ricerca di Windows", "the Windows Search index", "Microsoft"),
        ("shellexperiencehost", "il menu Start di Windows", "the Windows Start menu", "Microsoft"),
        ("startmenuexperiencehost", "il menu Start di Windows", "the Windows Start menu", "Microsoft"),
        ("textinputhost", "la tastiera su schermo di Windows", "the Windows touch keyboard", "Microsoft"),
        ("widgets", "i widget di Windows", "Windows widgets", "Microsoft"),
        ("phoneexperiencehost", "Collegamento al telefono", "Phone Link", "Microsoft"),
        ("yourphone", "Collegamento al telefono", "Phone Link", "Microsoft"),
        ("wwahost", "un'app dello Store", "a Microsoft Store app", "Microsoft"),
        ("runtimebroker", "un'app dello Store (Runtime Broker)", "a Microsoft Store app (Runtime Broker)", "Microsoft"),
        ("dllhost", "un componente di Windows (dllhost)", "a Windows component (dllhost)", "Microsoft"),
        ("svchost", "un servizio di Windows", "a Windows service", "Microsoft"),
        ("wmiprvse", "un componente di Windows (WMI)", "a Windows component (WMI)", "Microsoft"),
        ("sihost", "un componente di Windows (sihost)", "a Windows component (sihost)", "Microsoft"),
        ("ctfmon", "un componente di Windows (tastiera e lingue)", "a Windows component (keyboard and languages)", "Microsoft"),
    };
}
