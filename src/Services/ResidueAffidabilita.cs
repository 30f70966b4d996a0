using System.Diagnostics;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Le prove raccolte su un residuo, una alla volta, prima di decidere se fidarsi.
/// Tenerle come dati invece che come codice è quello che permette di provarle.
/// </summary>
public sealed class ProveResiduo
{
    /// <summary>
    /// The folder or key the evidence refers to.
    /// </summary>
    public string Percorso { get; set; } = "";

    // Quanto il nome somiglia a quello del programma.
    public bool NomeCombaciaEsatto { get; set; }
    /// <summary>
    /// The name is close to the program's without being identical. It only counts when
    /// NomeCombaciaEsatto is false.
    /// </summary>
    public bool CoperturaAlta { get; set; }
    public int ParoleCombacianti { get; set; }

    /// <summary>
    /// Solo il nome del produttore coincide, non il nome del programma: è una
    /// traccia debole, e da sola non basta a decidere di togliere qualcosa.
    /// </summary>
    public bool SoloParolaProduttore { get; set; }

    /// <summary>
    /// Il programma stesso dichiarava questa cartella come propria.
    /// </summary>
    public bool CartellaDichiarataDalProgramma { get; set; }

    /// <summary>
    /// I file eseguibili dentro portano la firma del produttore atteso.
    /// </summary>
    public bool ProduttoreConfermatoDaiFile { get; set; }

    /// <summary>
    /// I file eseguibili dentro sono in buona parte di un produttore che non è
    /// quello del programma: è probabile che sia il contenuto di altri.
    /// </summary>
    public bool AltroProduttoreDominante { get; set; }

    /// <summary>
    /// Documenti o file di dati dentro la cartella: togliere una cartella di
    /// questo tipo sarebbe togliere la roba dell'utente.
    /// </summary>
    public bool ContieneDatiUtente { get; set; }

    /// <summary>
    /// Un altro programma ancora installato usa questa cartella: non è un
    /// residuo di quello disinstallato.
    /// </summary>
    public bool RivendicataDaAltroProgramma { get; set; }

    /// <summary>
    /// Un programma che gira adesso ha un eseguibile dentro.
    /// </summary>
    public bool InUsoAdesso { get; set; }
}

/// <summary>
/// Decide se un residuo è abbastanza sicuro da fidarsi. Il problema non è
/// vedere una cartella sospetta, è che la ricerca prende anche la roba di un
/// altro programma con un nome simile. Le prove si raccolgono come dati e il
/// punteggio si calcola qui.
/// </summary>
public static class AffidabilitaResidui
{
    /// <summary>Punteggio minimo per proporre un residuo.</summary>
    public const int Soglia = 60;

    /// <summary>
    /// Returns 0 to 100. Declared folder, exact name and publisher confirmed: 90+30+15 = 135,
    /// capped to 100. Undeclared with exact name: 40+30 = 70, proposable. Undeclared with a close
    /// name only: 40+15 = 55, below the 60 threshold.
    /// </summary>
    public static int Punteggio(ProveResiduo? p)
    {
        if (p == null) return 0;
        // Una cartella di un altro programma conta sempre zero, anche se il
        // programma stesso la dichiarava.
        if (p.RivendicataDaAltroProgramma) return 0;
        // Una cartella con un programma in funzione non è un residuo.
        if (p.InUsoAdesso) return 0;

        // La base la dà il fatto che il programma stesso dichiari la cartella
        // come propria.
        int v = p.CartellaDichiarataDalProgramma ? 90 : 40;
        if (p.NomeCombaciaEsatto) v += 30;
        else if (p.CoperturaAlta) v += 15;
        if (p.ParoleCombacianti >= 2) v += 20;
        if (p.ProduttoreConfermatoDaiFile) v += 15;
        // A publisher-only match cancels an exact name bonus: 40+30−30 = 40, not proposable.
        if (p.SoloParolaProduttore) v -= 30;
        if (p.ContieneDatiUtente) v -= 30;
        if (p.AltroProduttoreDominante) v -= 40;

        // The clamp keeps the score in range. Several penalties together can push the raw value
        // well below zero.
        return Math.Max(0, Math.Min(100, v));
    }

    public static bool Proponibile(ProveResiduo? p) => Punteggio(p) >= Soglia;

    public static string Motivo(ProveResiduo? p)
    {
        if (p == null) return "";
        var parti = new List<string>();
        if (p.CartellaDichiarataDalProgramma) parti.Add(Loc.T("il programma la dichiarava come propria", "the program declared it as its own"));
        if (p.NomeCombaciaEsatto) parti.Add(Loc.T("si chiama esattamente come il programma", "it has exactly the program's name"));
        else if (p.ParoleCombacianti >= 2) parti.Add(Loc.T("il nome contiene diverse parole del nome del programma", "the name contains several words from the program's name"));
        else if (p.CoperturaAlta) parti.Add(Loc.T("il nome somiglia a quello del programma", "the name looks like the program's"));
        if (p.ProduttoreConfermatoDaiFile) parti.Add(Loc.T("i file dentro sono del produttore giusto", "the files inside are from the right publisher"));
        // When there is no positive evidence, the reason still reads as a name similarity, because
        // that is how the search found it.
        var motivo = parti.Count == 0 ? Loc.T("il nome somiglia a quello del programma", "the name looks like the program's") : ElencoDiFrasi.Unisci(parti);
        if (p.ContieneDatiUtente) motivo += Loc.T(". Attenzione: dentro ci sono documenti o file personali", ". Careful: there are documents or personal files inside");
        return motivo;
    }

    /// <summary>
    /// Sorgente dei percorsi dei processi accesi; sostituibile per il collaudo.
    /// </summary>
    internal static Func<IEnumerable<string>> SondaProcessiAccesi = LeggiProcessiAccesi;

    /// <summary>
    /// Percorsi eseguibili dei processi che stanno girando adesso, letti il meglio
    /// possibile: quelli che non si riesce ad aprire si saltano.
    /// </summary>
    private static IEnumerable<string> LeggiProcessiAccesi()
    {
        var l = new List<string>();
        try
        {
            foreach (var pr in Process.GetProcesses())
            {
                // MainModule throws on elevated or 64/32-bit mismatched processes. Those are
                // skipped, so "in use" only covers processes this one can read.
                try { var f = pr.MainModule?.FileName; if (!string.IsNullOrEmpty(f)) l.Add(f); }
                catch { /* di sistema o non nostro: chi ha i permessi lo legge */ }
                finally { try { pr.Dispose(); } catch { } }
            }
        }
        catch { /* lista vuota */ }
        return l;
    }

    /// <summary>
    /// C'è un eseguibile in funzione dentro questa cartella? Una cartella in uso
    /// non è un residuo. Confronto senza distinguere maiuscole, sul percorso della
    /// cartella seguito dal separatore. Pura, per il collaudo.
    /// </summary>
    public static bool QualcosaGiraDaQui(string? cartella, IEnumerable<string>? eseguibiliAccesi)
    {
        if (string.IsNullOrWhiteSpace(cartella) || eseguibiliAccesi == null) return false;
        string radice;
        // A path that cannot be resolved counts as not in use.
        try { radice = Path.GetFullPath(cartella).TrimEnd('\\'); } catch { return false; }
        // Radici troppo corte (C:\, D:\) sbarrerebbero ogni eliminazione.
        if (radice.Length < 4) return false;
        foreach (var f in eseguibiliAccesi)
        {
            if (string.IsNullOrEmpty(f)) continue;
            string p;
            try { p = Path.GetFullPath(f); } catch { continue; }
            // The trailing separator stops "C:\App" from matching an executable in "C:\App2".
            if (p.StartsWith(radice + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Prova del produttore e segnale di altro produttore, entrambi da una lettura
    /// sola, trattata senza distinzioni di maiuscole.
    /// </summary>
    public static (bool firmaGiusta, bool altroProduttore) ChiHaFattoIFileDentro(
        string? cartella, string produttoreAtteso, string nomeProgramma)
    {
        var firmaGiusta = false;
        var altri = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var produttore = Normalizza(produttoreAtteso);
        var nomeProgramma_n = Normalizza(nomeProgramma);
        try
        {
            var eseguibili = new List<string>();
            // At most 12 executables are read: top level first, then up to 6 subfolders with 4
            // each. This keeps the cost bounded on large folders.
            try { eseguibili.AddRange(Directory.EnumerateFiles(cartella!, "*.exe", SearchOption.TopDirectoryOnly).Take(12)); } catch { }
            if (eseguibili.Count < 12)
            {
                try
                {
                    foreach (var sotto in Directory.EnumerateDirectories(cartella!).Take(6))
                    {
                        try { eseguibili.AddRange(Directory.EnumerateFiles(sotto, "*.exe", SearchOption.TopDirectoryOnly).Take(4)); } catch { }
                        if (eseguibili.Count >= 12) break;
                    }
                }
                catch { }
            }
            foreach (var f in eseguibili.Take(12))
            {
                string azienda, prodotto;
                try
                {
                    var vi = FileVersionInfo.GetVersionInfo(f);
                    azienda = Normalizza(vi.CompanyName);
                    prodotto = Normalizza(vi.ProductName);
                }
                catch { continue; }
                if (azienda.Length == 0 && prodotto.Length == 0) continue;
                // Matching works in both directions, but only on normalized strings of at least 4
                // characters, so short names such as "hp" never match everything.
                bool coincidenza = (produttore.Length >= 4 && (azienda.Contains(produttore) || (azienda.Length >= 4 && produttore.Contains(azienda))))
                    || (nomeProgramma_n.Length >= 4 && (prodotto.Contains(nomeProgramma_n) || (prodotto.Length >= 4 && nomeProgramma_n.Contains(prodotto))));
                // One matching signature is enough. Other publishers are then ignored by the final
                // check.
                if (coincidenza) firmaGiusta = true;
                else if (azienda.Length != 0)
                {
                    // Le firme di sistema e di runtime servono a chiunque: non sono
                    // prova di altro produttore.
                    bool firmaDiRuntime = false;
                    foreach (var r in FornitoriDiRuntime)
                        if (azienda.Contains(Normalizza(r))) { firmaDiRuntime = true; break; }
                    if (!firmaDiRuntime)
                    {
                        // Counts are per normalized company name, so the same publisher written
                        // differently is counted once.
                        altri.TryGetValue(azienda, out var n);
                        altri[azienda] = n + 1;
                    }
                }
            }
        }
        catch { /* niente prova */ }
        // Un altro produttore conta solo se non c'è la firma giusta e firma
        // almeno due eseguibili.
        bool dominante = !firmaGiusta && altri.Values.Any(n => n >= 2);
        // Another publisher must sign at least two executables, so one bundled tool does not flag
        // the folder.
        return (firmaGiusta, dominante);
    }

    /// <summary>
    /// Estensioni che fanno da "dati utente" (documenti, PST Outlook, progetti
    /// CAD…). Se trovate dentro una cartella, non si tocca in automatico: è
    /// probabile che sia roba dell'utente, non più del programma.
    /// </summary>
    private static readonly HashSet<string> EstensioniDiDatiUtente = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".odt", ".rtf", ".xls", ".xlsx", ".ods", ".ppt", ".pptx", ".odp",
        ".pdf", ".psd", ".ai", ".cdr", ".indd", ".dwg", ".dxf", ".step", ".stp", ".iges",
        ".mp3", ".flac", ".wav", ".m4a", ".mp4", ".mkv", ".avi", ".mov", ".wmv",
        ".pst", ".ost", ".kdbx", ".lic", ".license"
    };

    /// <summary>
    /// Ci sono dati dell'utente in questa cartella? Guarda al massimo 2000
    /// file e si ferma alla prima estensione da dato utente trovata: il
    /// controllo serve solo a segnalare, non a fare una scansione completa.
    /// </summary>
    public static bool ContieneDatiUtente(string cartella)
    {
        try
        {
            int letti = 0;
            var opzioni = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            foreach (var f in Directory.EnumerateFiles(cartella, "*", opzioni))
            {
                // Past 2000 files the answer is false, even if user data lies further down.
                if (++letti > 2000) break;
                if (EstensioniDiDatiUtente.Contains(Path.GetExtension(f))) return true;
            }
        }
        catch { /* meglio non gridare se la cartella non si legge */ }
        return false;
    }

    /// <summary>
    /// Tiene solo lettere e cifre, in minuscolo: "Razer Cortex" e
    /// "RazerCortex" diventano la stessa cosa, "razercortex".
    /// </summary>
    public static string Normalizza(string? nome)
    {
        if (string.IsNullOrEmpty(nome)) return "";
        // char.IsLetterOrDigit keeps accented and non-Latin letters, which are lowercased with
        // invariant rules.
        return new string(nome.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Due nomi identici, oppure uno contiene l'altro e la parte in comune è
    /// abbastanza lunga rispetto al nome più lungo.
    /// </summary>
    public static bool StessoNome(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        if (a == b) return true;
        var corto = a.Length <= b.Length ? a : b;
        var lungo = a.Length <= b.Length ? b : a;
        // Names under 5 characters only match when identical. "razercortex" (11) against
        // "razercortexpro" (14): 11/14 ≈ 0.79, a match. Against "razercortexlauncher" (19): 11/19
        // ≈ 0.58, no match.
        if (corto.Length < 5 || !lungo.Contains(corto)) return false;
        return (double)corto.Length / lungo.Length >= 0.6;
    }

    /// <summary>
    /// Produttori di runtime e installer che firmano file dentro le cartelle di
    /// moltissimi programmi: la loro firma non prova un altro produttore.
    /// </summary>
    private static readonly string[] FornitoriDiRuntime = new[]
    {
        "microsoft", "the qt company", "qt company", "digia", "oracle",
        "python software foundation", "openssl", "nullsoft", "jrsoftware",
        "jordan russell", "install", "electron", "node.js", "google llc",
        "chromium", "libreoffice", "apache", "gnu", "free software foundation"
    };
}
