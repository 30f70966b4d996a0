using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// In quali cartelle di programmi sta un programma che parte con l'avvio: la
/// cartella di installazione tiene insieme le voci dello stesso programma.
/// </summary>
public static class ProgrammiDellAvvio
{
    internal static string CartellaWindows =
        Cartella(Environment.SpecialFolder.Windows);

    // Radici in cui stanno i programmi del pc — programmi, strumenti comuni e
    // dati comuni; il più lungo prima, quindi «...\Common Files» prevale su
    // «Program Files».
    internal static IReadOnlyList<string> Radici = RadiciDelPc();
    private static readonly string[] RadiciDelProfilo =
        { @"\AppData\Local\Temp\", @"\AppData\Local\Programs\",
          @"\AppData\Local\", @"\AppData\Roaming\" };

    private static string Cartella(Environment.SpecialFolder f)
    {
        try { return Environment.GetFolderPath(f) ?? ""; }
        catch { return ""; }
    }
    private static IReadOnlyList<string> RadiciDelPc()
    {
        var ras = new List<string>
        {
            Cartella(Environment.SpecialFolder.CommonProgramFiles),
            Cartella(Environment.SpecialFolder.CommonProgramFilesX86),
            Cartella(Environment.SpecialFolder.ProgramFiles),
            Cartella(Environment.SpecialFolder.ProgramFilesX86),
            Cartella(Environment.SpecialFolder.CommonApplicationData),
        };
        try
        {
            // The 64-bit folders are added from environment variables too, since the SpecialFolder
            // values can point to the x86 folders in a 32-bit process. Duplicates are removed
            // below.
            var a = Environment.GetEnvironmentVariable("ProgramW6432") ?? "";
            ras.Add(a);
        }
        catch { }
        try
        {
            var c = Environment.GetEnvironmentVariable("CommonProgramW6432") ?? "";
            ras.Add(c);
        }
        catch { }
        return ras.Where(s => !string.IsNullOrWhiteSpace(s))
                  .Select(s => s.TrimEnd('\\'))
                  .Distinct(StringComparer.OrdinalIgnoreCase)
                  .OrderByDescending(s => s.Length)
                  .ToList();
    }

    /// <summary>
    /// Una cartella vale come cartella di un programma solo se contiene almeno
    /// un .exe; la risposta resta buona per un minuto.
    /// </summary>
    private static bool HaProgrammiDentro(string cartella)
    {
        // Cached results expire after a minute, so one pass over many entries checks the disk once
        // per folder, while later installs are still seen.
        lock (_cartelleViste)
            if (_cartelleViste.TryGetValue(cartella, out var noto)
                && DateTime.UtcNow - noto.quando < TimeSpan.FromMinutes(1))
                return noto.ce;
        // The disk is read outside the lock, so two threads may both check the same folder; the
        // last writer's answer stays.
        bool e;
        try { e = Directory.Exists(cartella) && Directory.EnumerateFiles(cartella, "*.exe").Any(); }
        catch { e = false; }
        lock (_cartelleViste) _cartelleViste[cartella] = (e, DateTime.UtcNow);
        return e;
    }
    /// <summary>
    /// Settable so the .exe check can be replaced without touching the disk.
    /// </summary>
    internal static Func<string, bool> CartellaDiUnProgramma = HaProgrammiDentro;
    private static readonly Dictionary<string, (bool ce, DateTime quando)> _cartelleViste =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Le cartelle che non sono di nessun programma singolo: dove Windows mette
    /// tutti i pacchetti, i componenti condivisi, i programmi usa e getta o di
    /// installazione.
    /// </summary>
    private static readonly HashSet<string> CartelleDiTutti = new(StringComparer.OrdinalIgnoreCase)
    {
        "windowsapps", "package cache", "packages", "temp", "installer",
    };

    /// <summary>
    /// La cartella in cui sta il programma, come <c>"radice|produttore"</c>, o
    /// come <c>"=cartella"</c> fuori dalle radici note.
    /// </summary>
    internal static string CartellaDelProgramma(string file, string cartellaWindows,
        IReadOnlyList<string> radici, Func<string, bool>? cartellaDiUnProgramma = null)
    {
        var f = (file ?? "").Trim().Trim('"');
        if (f.Length == 0) return "";
        string dir;
        try
        {
            if (!Path.IsPathRooted(f)) return ""; // un comando senza percorso non ha cartella
            dir = Path.GetDirectoryName(f);
        }
        catch { return ""; }
        if (string.IsNullOrEmpty(dir)) return "";
        dir = dir.TrimEnd('\\');
        // Anything under the Windows folder gets no key, so each such entry stays in its own
        // group.
        if (!string.IsNullOrEmpty(cartellaWindows)
            && Sotto(dir, cartellaWindows.TrimEnd('\\')))
            return ""; // un pezzo di Windows: non è «roba messa in avvio dal programma»

        var radice = "";
        foreach (var r in radici ?? Array.Empty<string>())
            if (Sotto(dir, r)) { radice = r; break; }
        // Nella cartella dell'utente non c'è una radice del pc: valgono le
        // cartelle del profilo.
        if (radice.Length == 0)
        {
            // Le cartelle più precise vanno provate prima: un programma in
            // «AppData\Local\Temp\<autore>\...» è del Temp, non di «AppData\Local».
            foreach (var rp in RadiciDelProfilo)
            {
                // A backslash is appended so that a folder that is itself a profile root, like
                // "...\AppData\Local", still matches "\AppData\Local\".
                var i = (dir + "\\").IndexOf(rp, StringComparison.OrdinalIgnoreCase);
                // Index must be above 0: a profile folder matched at the very start of the path
                // has no user folder before it. Taking i + rp.Length - 1 keeps everything up to
                // the folder's name without its trailing backslash, so
                // "C:\Users\x\AppData\Roaming\Vendor" gives "C:\Users\x\AppData\Roaming".
                if (i > 0) { radice = dir.Substring(0, i + rp.Length - 1); break; } // senza la «\» finale
            }
        }
        if (radice.Length == 0)
        {
            try
            {
                // La radice di un disco («C:\») non è la cartella di nessun programma.
                if (Path.GetPathRoot(dir)?.TrimEnd('\\').Equals(dir,
                    StringComparison.OrdinalIgnoreCase) == true) return "";
            }
            catch { return ""; }
            // The "=" prefix marks a folder outside every known root. NomeDellaCartella reads it
            // back to show just the last folder name.
            return "=" + dir.ToLowerInvariant(); // è la cartella del programma, e basta
        }
        // Only the part below the root is kept. A folder equal to the root itself yields ""
        // because it belongs to no single program.
        var resto = dir.Length > radice.Length ? dir.Substring(radice.Length).Trim('\\') : "";
        if (resto.Length == 0) return "";
        var pezzi = resto.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Roba di Windows: non di nessun produttore.
        if (string.Join("\\", pezzi.Take(2)).StartsWith(@"microsoft\windows",
            StringComparison.OrdinalIgnoreCase)) return "";
        // Una cartella sola, il Temp, o una prima cartella che ha già i suoi .exe:
        // quella basta; altrimenti produttore e programma.
        var cartella = pezzi.Length == 1
            || radice.EndsWith(@"\Temp", StringComparison.OrdinalIgnoreCase)
            || (cartellaDiUnProgramma ?? CartellaDiUnProgramma)(radice + "\\" + pezzi[0])
            ? pezzi[0]
            : pezzi[0] + "\\" + pezzi[1];
        // Keys are lowercased so the same folder spelled with different case gives one group.
        // Display names are taken from the original paths instead.
        return (radice + "|" + cartella).ToLowerInvariant();
    }

    /// <summary>
    /// Il nome da mostrare per la cartella di una chiave, preso con le sue
    /// maiuscole dal percorso di una delle voci.
    /// </summary>
    internal static string NomeDellaCartella(string chiave, IEnumerable<StartupItem> voci)
    {
        if (string.IsNullOrEmpty(chiave) || chiave.StartsWith("store:", StringComparison.Ordinal)
            || chiave.StartsWith("voce:", StringComparison.Ordinal)) return "";
        var percorso = chiave[0] == '=' ? chiave.Substring(1) : chiave.Replace('|', '\\');
        foreach (var v in voci ?? Enumerable.Empty<StartupItem>())
        {
            var file = FileDellaVoce(v);
            if (!file.StartsWith(percorso, StringComparison.OrdinalIgnoreCase)) continue;
            // The prefix is cut from the entry's own path to keep its original capitals. The key
            // only fixes its length.
            var originale = file.Substring(0, percorso.Length);
            if (chiave[0] == '=') return Path.GetFileName(originale);
            var pezzi = originale.Substring(chiave.IndexOf('|') + 1)
                .Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (pezzi.Length == 1) return pezzi[0];
            var produttore = pezzi[0];
            var programma = pezzi[1];
            var primaParola = produttore.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? produttore;
            // If the program name already holds the publisher's first word ("Contoso" / "Contoso
            // Sync"), it is shown alone. Otherwise both are joined.
            return programma.IndexOf(primaParola, StringComparison.OrdinalIgnoreCase) >= 0
                ? programma
                : produttore + " " + programma;
        }
        return "";
    }

    private static bool Sotto(string dir, string radice)
        => radice.Length > 0
           && (dir.Equals(radice, StringComparison.OrdinalIgnoreCase)
               || dir.StartsWith(radice + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// La cartella di un'attività: il primo pezzo del suo percorso, se ne ha più di uno.
    /// </summary>
    internal static string CartellaDellAttivita(AltroAvvio? a)
    {
        if (a is null || a.Tipo != TipoAltroAvvio.Attivita) return "";
        var pezzi = (a.Id ?? "").Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Only a task inside a subfolder gets a folder; a task at the root gives "" and no link.
        return pezzi.Length > 1 ? pezzi[0].ToLowerInvariant() : "";
    }

    /// <summary>
    /// La parola-produttore di una chiave di cartella (<c>CartellaDelProgramma</c>):
    /// il primo pezzo dopo la radice, tranne le cartelle di tutti.
    /// </summary>
    internal static string CartellaDelProduttore(string chiave)
    {
        var i = (chiave ?? "").IndexOf('|');
        if (i < 0) return "";
        var p = chiave.Substring(i + 1).Split('\\')[0].Trim();
        return p.Length == 0 || CartelleDiTutti.Contains(p) ? "" : p;
    }

    /// <summary>
    /// La prima parola di un testo, solo lettere e cifre, in minuscolo; meno di
    /// tre caratteri non valgono.
    /// </summary>
    internal static string Parola(string testo)
    {
        var r = new string(((testo ?? "").Trim().Split(new[] { ' ', '-', '_', '.' },
            StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
            .Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        // Words under three characters are dropped, so fragments like "pc" or "x" never link
        // groups.
        return r.Length < 3 ? "" : r;
    }

    /// <summary>
    /// Raggruppa le voci per chiave; una voce senza chiave resta da sola.
    /// </summary>
    public static List<(string Chiave, List<T> Voci)> Raggruppa<T>(
        IEnumerable<T> voci, Func<T, string> chiaveDi)
    {
        var l = new List<(string Chiave, List<T> Voci)>();
        var pos = new Dictionary<string, int>(StringComparer.Ordinal);
        int n = 0;
        foreach (var v in (voci ?? Enumerable.Empty<T>()).Where(v => v is not null))
        {
            // A throwing key function counts as no key, so one bad entry cannot stop the grouping.
            string k; try { k = chiaveDi(v) ?? ""; } catch { k = ""; }
            // Entries without a key get a placeholder key built from their position. ChiaveStabile
            // swaps it later for a key that does not depend on order.
            if (k.Length == 0) l.Add(("voce:" + n, new List<T> { v }));
            else if (pos.TryGetValue(k, out var i)) l[i].Voci.Add(v);
            else { pos[k] = l.Count; l.Add((k, new List<T> { v })); }
            n++;
        }
        return l;
    }

    /// <summary>
    /// I programmi di avvio: uno per ogni gruppo di voci.
    /// </summary>
    public static List<ProgrammaDiAvvio> Programmi(IEnumerable<StartupItem> voci)
        => Programmi(voci, Chiave);

    internal static List<ProgrammaDiAvvio> Programmi(IEnumerable<StartupItem> voci,
        Func<StartupItem, string> chiaveDi)
        => Raggruppa(voci, chiaveDi)
            .Select(g => new ProgrammaDiAvvio(ChiaveStabile(g.Chiave, g.Voci), g.Voci))
            .ToList();

    /// <summary>
    /// Per una voce senza chiave la chiave non deve dipendere dal suo posto
    /// nella lista: valgono la sede e il nome della voce.
    /// </summary>
    private static string ChiaveStabile(string chiave, List<StartupItem> voci)
        => chiave.StartsWith("voce:", StringComparison.Ordinal) && voci.Count == 1
            ? "voce:" + voci[0].Location + ":" + (voci[0].Name ?? "").ToLowerInvariant()
            : chiave;

    /// <summary>Quanti programmi partono con l'avvio.</summary>
    public static int QuantiPartono(IEnumerable<StartupItem> voci)
        => Programmi(voci).Count(p => p.Parte);

    /// <summary>Quanti programmi sono da alleggerire.</summary>
    public static int QuantiDaAlleggerire(IEnumerable<StartupItem> voci)
        => Programmi(voci).Count(p => p.DaAlleggerire);

    /// <summary>
    /// La voce che rappresenta il gruppo.
    /// </summary>
    internal static StartupItem? LaVocePrincipale(IReadOnlyList<StartupItem> voci)
    {
        if (voci is null || voci.Count == 0) return null;
        if (voci.Count == 1) return voci[0];
        // il percorso meno profondo, poi il nome in ordine alfabetico — non
        // l'ordine della lista, che cambia ad ogni lettura.
        return voci.OrderBy(v => Profondita(FileDellaVoce(v)))
                   .ThenBy(v => v.NomeVisibile, StringComparer.CurrentCultureIgnoreCase)
                   .First();
    }
    private static int Profondita(string file)
        => string.IsNullOrEmpty(file) ? int.MaxValue : file.Count(c => c == '\\');

    internal static string FileDellaVoce(StartupItem? v)
        => v is null ? "" : (v.Location is StartupLocation.CurrentUserStartupFolder or StartupLocation.CommonStartupFolder
            ? (v.Command ?? "").Trim().Trim('"')
            : StartupService.ProgrammaDelComando(v.Command));

    /// <summary>
    /// La chiave del programma di una voce: il pacchetto per le attività dello
    /// Store, altrimenti la cartella di installazione del suo file.
    /// </summary>
    internal static string Chiave(StartupItem v, string cartellaWindows,
        IReadOnlyList<string> radici, Func<string, bool>? cartellaDiUnProgramma = null)
    {
        if (v is null) return "";
        if (v.Location == StartupLocation.StoreStartupTask)
        {
            // La voce ha già il pacchetto del programma.
            var id = (v.Command ?? "").Trim();
            return id.Length == 0 ? "" : "store:" + id.ToLowerInvariant();
        }
        return CartellaDelProgramma(FileDellaVoce(v), cartellaWindows, radici, cartellaDiUnProgramma);
    }
    /// <summary>La chiave con le sedi del pc.</summary>
    public static string Chiave(StartupItem v)
        => Chiave(v, CartellaWindows, Radici);

    /// <summary>La chiave di un altro avvio, dalla cartella del suo programma.</summary>
    public static string Chiave(AltroAvvio? a)
        => a is null ? "" : CartellaDelProgramma(a.Programma, CartellaWindows, Radici);

    /// <summary>
    /// Raggruppa gli altri avvii con le sedi del pc.
    /// </summary>
    public static List<(string Chiave, List<AltroAvvio> Voci)> RaggruppaAltri(IEnumerable<AltroAvvio> voci)
        => RaggruppaAltri(voci, Chiave);

    /// <summary>
    /// Le voci dello stesso programma nello stesso gruppo: stessa chiave di
    /// cartella, stesso marchio del produttore o stessa cartella di attività; le
    /// voci senza nulla di questo si uniscono per la prima parola del nome.
    /// </summary>
    internal static List<(string Chiave, List<AltroAvvio> Voci)> RaggruppaAltri(
        IEnumerable<AltroAvvio> voci, Func<AltroAvvio, string> chiaveDi)
    {
        var l = (voci ?? Enumerable.Empty<AltroAvvio>()).Where(v => v is not null).ToList();
        int n = l.Count;
        var padre = Enumerable.Range(0, n).ToArray();
        var primoCon = new Dictionary<string, int>(StringComparer.Ordinal);
        string[] marchi = new string[n];
        var chiavi = new string[n];
        var cartelle = new List<int>();
        static int Cerca(int[] p, int x)
        {
            // Path halving: each step points a node at its grandparent, keeping the trees shallow
            // across repeated lookups.
            while (p[x] != x) { p[x] = p[p[x]]; x = p[x]; }
            return x;
        }
        void Unisci(int a, int b)
        {
            var ra = Cerca(padre, a); var rb = Cerca(padre, b);
            // The smaller index always becomes the root, so each group's root is its earliest
            // entry and groups come out in input order.
            if (ra != rb) padre[Math.Max(ra, rb)] = Math.Min(ra, rb);   // sempre il più basso
        }
        void Riferisci(int i, string chiave)
        { if (primoCon.TryGetValue(chiave, out var prima)) Unisci(i, prima); else primoCon[chiave] = i; }
        for (int i = 0; i < n; i++)
        {
            var v = l[i];
            string k; try { k = chiaveDi(v) ?? ""; } catch { k = ""; }
            chiavi[i] = k;
            // Il marchio del produttore, se il programma non è di Windows; se no
            // la parola della cartella del produttore.
            var mChiave = v.LanciaUnProgrammaDiWindows ? "" : NomiLeggibili.ChiaveDelMarchio(v.Produttore);
            // A folder publisher word is used even when a brand exists, so two entries meet if one
            // has the brand and the other only has the folder.
            var mCartella = Parola(CartellaDelProduttore(k));
            marchi[i] = mChiave.Length > 0 ? mChiave : mCartella;
            if (k.Length > 0) Riferisci(i, "k:" + k);
            if (mChiave.Length > 0) Riferisci(i, "m:" + mChiave);
            if (mCartella.Length > 0) Riferisci(i, "m:" + mCartella);
            // Senza chiave di cartella vale la cartella dell'attività.
            var aChiave = k.Length == 0 ? CartellaDellAttivita(v) : "";
            if (aChiave.Length > 0) Riferisci(i, "t:" + aChiave);
            // Entries with no folder key, no publisher brand and no task folder are set aside.
            // They can join a group only through their name, after all brands are known.
            if (k.Length == 0 && mChiave.Length == 0 && aChiave.Length == 0) cartelle.Add(i);
        }
        // Le voci senza riferimenti si uniscono a un marchio uguale alla prima
        // parola del loro nome.
        foreach (int i in cartelle)
        {
            var p = Parola(l[i].Nome);
            // Only words of four or more characters may attach an entry to a brand, so short
            // common words do not merge unrelated programs.
            if (p.Length >= 4 && primoCon.TryGetValue("m:" + p, out var parente)) Unisci(i, parente);
        }
        var gruppi = new List<List<int>>();
        var dove = new Dictionary<int, int>();
        for (int i = 0; i < n; i++)
        {
            int r = Cerca(padre, i);
            if (dove.TryGetValue(r, out var g)) gruppi[g].Add(i);
            else { dove[r] = gruppi.Count; gruppi.Add([i]); }
        }
        var risultato = new List<(string Chiave, List<AltroAvvio> Voci)>();
        foreach (var g in gruppi)
        {
            // il marchio per primo, poi la chiave di cartella, poi l'attività.
            var marchio = g.Select(i => marchi[i]).FirstOrDefault(m => !string.IsNullOrEmpty(m)) ?? "";
            int primo = g[0];
            string chiave;
            if (marchio != "") chiave = "m:" + marchio;
            else if (chiavi[primo].Length > 0) chiave = "k:" + chiavi[primo];
            else { var a = CartellaDellAttivita(l[primo]); chiave = a.Length > 0 ? "t:" + a : $"voce:{l[primo].Tipo}:{(l[primo].Id ?? "").ToLowerInvariant()}"; }
            risultato.Add((chiave, g.Select(i => l[i]).ToList()));
        }
        return risultato;
    }
}
