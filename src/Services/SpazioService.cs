/*
 * Reads the Windows drive's size and free space, then measures a list of folders to show which
 * ones take the most room. The list is either the default personal folders that sit on the Windows
 * drive's root or the folders the caller passes in. Leggi first fills SpazioOra with the drive
 * figures, then measures the folders in parallel under a shared deadline. Each folder's
 * measurement tries IndiceDeiDischi.Misura first and falls back to DirectorySize.Bytes. Results
 * are sorted, split into measured and missed folders, and summed up in one sentence by Racconta.
 */
using System.IO;
using BraleTra.Helpers;
using BraleTra.Services.Indice;
using System.IO;

namespace BraleTra.Services;

public sealed class VoceSpazio
{
    public string Percorso { get; set; } = "";
    public string Nome { get; set; } = "";
    public long Byte { get; set; }
    /// <summary>
    /// Divides by 2^30, so 1073741824 bytes give 1.0 and 536870912 give 0.5.
    /// </summary>
    public double Gb => Byte / 1073741824.0;
}

/// <summary>
/// Lo stato del disco ORA, calcolato a richiesta: le misure del
/// disco di Windows, le cartelle piu' pesanti e una frase che
/// lo racconta.
/// </summary>
public sealed class SpazioOra
{
    /// <summary>Il disco di Windows: lettera, misure e percentuale.</summary>
    public bool Misurato { get; set; }
    public string Disco { get; set; } = "";
    /// <summary>
    /// The -1 values mean "not read". They stay as they are when LeggiDisco finds no drive, and
    /// Misurato then stays false.
    /// </summary>
    public double TotaleGb { get; set; } = -1;
    public double LiberiGb { get; set; } = -1;
    public double PercentoLibero { get; set; } = -1;
    /// <summary>Sotto il 10% Windows va in affanno.</summary>
    public bool Critico { get; set; }

    /// <summary>Le cartelle da guardare, dalla piu' pesante.</summary>
    public List<VoceSpazio> Sospetti { get; set; } = new();
    /// <summary>Quelle che non si sono potute misurare.</summary>
    public List<string> NonMisurate { get; set; } = new();
    /// <summary>Scattata la scadenza prima di finire le misure.</summary>
    public bool TempoScaduto { get; set; }

    /// <summary>Una frase che riassume la situazione.</summary>
    public string Spiegazione { get; set; } = "";
}

/// <summary>
/// Lo spazio sul disco di Windows: quanto ne resta e quali
/// cartelle personali lo occupano di piu'.
/// </summary>
public sealed class SpazioService
{
    /// <summary>Cartelle personali dove l'ingombro puo' accumularsi in silenzio.</summary>
    private static List<(string Percorso, string Nome)> CartelleDaGuardare()
    {
        var lista = new List<(string Percorso, string Nome)>();
        void Metti(string? p, string nome)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            foreach (var i in lista)
                if (string.Equals(i.Percorso.TrimEnd('\\', '/'), p.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
            lista.Add((p, nome));
        }
        // The order of these calls decides which name survives when two special folders resolve to
        // the same path.
        Metti(Percorso(Environment.SpecialFolder.UserProfile, "Downloads"), Loc.T("Download", "Downloads"));
        Metti(Percorso(Environment.SpecialFolder.MyVideos, null), Loc.T("Video", "Videos"));
        Metti(Percorso(Environment.SpecialFolder.MyPictures, null), Loc.T("Immagini", "Pictures"));
        Metti(Percorso(Environment.SpecialFolder.MyDocuments, null), Loc.T("Documenti", "Documents"));
        Metti(Percorso(Environment.SpecialFolder.MyMusic, null), Loc.T("Musica", "Music"));
        Metti(Percorso(Environment.SpecialFolder.DesktopDirectory, null), "Desktop");
        // GetTempPath can throw. A failure only drops the temporary folder from the list.
        try { Metti(Path.GetTempPath(), Loc.T("File temporanei", "Temporary files")); } catch { }
        var localApp = Percorso(Environment.SpecialFolder.LocalApplicationData, null);
        if (!string.IsNullOrWhiteSpace(localApp))
        {
            try
            {
                // Each direct subfolder of LocalApplicationData becomes a separate entry named
                // after that subfolder. If listing the subfolders throws, none of them are added.
                foreach (var d in Directory.GetDirectories(localApp))
                    Metti(d, Loc.T("Dati di {0}", "{0} data", new DirectoryInfo(d).Name));
            }
            catch { }
        }
        return lista;
    }

    /// <summary>
    /// Returns "" when the special folder is empty or the lookup throws. Metti then drops that
    /// entry.
    /// </summary>
    private static string Percorso(Environment.SpecialFolder cartella, string? sotto)
    {
        try
        {
            var p = Environment.GetFolderPath(cartella);
            if (string.IsNullOrWhiteSpace(p)) return "";
            return sotto is null ? p : Path.Combine(p, sotto);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Legge prima il disco, poi misura le cartelle in parallelo
    /// entro il tempo massimo: quelle non misurate in tempo
    /// restano fuori dalla classifica.
    /// </summary>
    public SpazioOra Leggi(IEnumerable<string>? cartelle = null, int secondiMassimi = 20)
    {
        var risultato = new SpazioOra();
        // The drive is read before any folder, so Racconta has the drive figures even when every
        // folder measurement times out.
        LeggiDisco(risultato);
        var lista = new List<(string Percorso, string Nome)>();
        if (cartelle is null)
        {
            // Le cartelle che non stanno sul disco di Windows non
            // c'entrano con il suo spazio: non si misurano.
            var radice = DiscoDiWindows.Radice;
            foreach (var voce in CartelleDaGuardare())
            {
                if (StaSulDisco(voce.Percorso, radice))
                    lista.Add(voce);
                else
                    Log.Info("spazio", "non misurata, non sta sul disco di Windows: " + voce.Percorso);
            }
        }
        else
        {
            // Folders supplied by the caller are neither filtered by drive nor deduplicated.
            foreach (var p in cartelle)
                lista.Add((p, NomeLeggibile(p)));
        }
        using var stop = new CancellationTokenSource();
        // A limit of zero or less cancels at once. Every existing folder then goes into
        // NonMisurate and TempoScaduto becomes true.
        if (secondiMassimi <= 0)
            stop.Cancel();
        else
            stop.CancelAfter(TimeSpan.FromSeconds(secondiMassimi));
        // The body runs on several threads, so the results go into concurrent bags. Their order is
        // arbitrary, which is why both lists are sorted afterwards.
        var fatte = new System.Collections.Concurrent.ConcurrentBag<VoceSpazio>();
        var mancate = new System.Collections.Concurrent.ConcurrentBag<string>();
        // Used as a flag that only ever moves from 0 to 1, set through Interlocked from any
        // thread.
        var scaduto = 0;
        var opzioni = new ParallelOptions { MaxDegreeOfParallelism = 8 };
        try
        {
            Parallel.ForEach(lista, opzioni, voce =>
            {
                // Blank or non-existent folders are dropped silently. They count neither as
                // measured nor as missed, so they are left out of the "X out of Y" total.
                if (string.IsNullOrWhiteSpace(voce.Percorso)) return;
                try { if (!Directory.Exists(voce.Percorso)) return; } catch { return; }
                if (stop.IsCancellationRequested)
                {
                    // gia' allo scadere: registrazione diretta, niente tentativi
                    mancate.Add(voce.Percorso);
                    Interlocked.Exchange(ref scaduto, 1);
                    return;
                }
                try
                {
                    // Item1 of the index result is used when Misura returns something. Otherwise
                    // the directory itself is measured. Both calls receive the token, so the
                    // deadline can stop a measurement halfway.
                    var misurati = IndiceDeiDischi.Misura(voce.Percorso, stop.Token)?.Item1
                                   ?? DirectorySize.Bytes(voce.Percorso, stop.Token);
                    fatte.Add(new VoceSpazio { Percorso = voce.Percorso, Nome = voce.Nome, Byte = misurati });
                }
                catch (OperationCanceledException)
                {
                    mancate.Add(voce.Percorso);
                    Interlocked.Exchange(ref scaduto, 1);
                }
                catch { mancate.Add(voce.Percorso); }
            });
        }
        catch { }
        risultato.Sospetti = new List<VoceSpazio>(fatte);
        risultato.NonMisurate = new List<string>(mancate);
        risultato.TempoScaduto = scaduto == 1;
        // The sort is descending by size, so Sospetti[0] is the largest folder, which Racconta
        // relies on.
        risultato.Sospetti.Sort((a, b) => b.Byte.CompareTo(a.Byte));
        // le non misurate in ordine di percorso, cosi' l'elenco
        // non dipende dall'ordine casuale dei task
        risultato.NonMisurate.Sort(StringComparer.OrdinalIgnoreCase);
        Racconta(risultato);
        return risultato;
    }

    /// <summary>Il percorso sta sul disco i cui byte si sono misurati (la stessa radice).</summary>
    public static bool StaSulDisco(string percorso, string radiceDelDisco)
    {
        if (string.IsNullOrWhiteSpace(percorso) || string.IsNullOrWhiteSpace(radiceDelDisco)) return false;
        try
        {
            // Network paths starting with \\ or // are rejected before GetFullPath is called.
            if (percorso.StartsWith(@"\\", StringComparison.Ordinal) || percorso.StartsWith("//", StringComparison.Ordinal))
                return false; // percorso di rete: non sta sul disco di Windows
            // GetFullPath resolves relative paths against the current directory. The root is
            // compared with trailing separators trimmed and case ignored, so "C:\" matches "c:".
            var r = Path.GetPathRoot(Path.GetFullPath(percorso));
            return !string.IsNullOrEmpty(r)
                   && string.Equals(r.TrimEnd('\\', '/'), radiceDelDisco.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void LeggiDisco(SpazioOra ora)
    {
        var d = SpazioDisco.DiWindows();
        if (d is null) return;
        ora.Misurato = true;
        ora.Disco = d.Lettera;
        ora.TotaleGb = d.TotaleGb;
        ora.LiberiGb = d.LiberiGb;
        ora.PercentoLibero = d.PercentoLibero;
        // The comparison is strict: exactly 10% free is not critical, while 9.9% is.
        ora.Critico = ora.PercentoLibero < 10;
    }

    private static string NomeLeggibile(string percorso)
    {
        try
        {
            var nome = new DirectoryInfo(percorso).Name;
            // Falls back to the full path when the folder name is blank or DirectoryInfo throws.
            return string.IsNullOrWhiteSpace(nome) ? percorso : nome;
        }
        catch { return percorso; }
    }

    private static void Racconta(SpazioOra ora)
    {
        if (!ora.Misurato)
        {
            ora.Spiegazione = Loc.T("Lo spazio del disco di Windows non si è potuto leggere.", "The space on the Windows drive couldn't be read.");
            return;
        }
        var parti = Loc.T("Sul disco {0} restano {1} liberi su {2} ({3}%)", "Drive {0} has {1} free out of {2} ({3}%)",
            ora.Disco, TestiVitali.Gb(ora.LiberiGb), TestiVitali.Gb(ora.TotaleGb), ora.PercentoLibero.ToString("0"))
            + (ora.Critico ? Loc.T(": è poco, sotto il {0}% Windows fa fatica.", ": that is low; below {0}% Windows struggles.", 10.0.ToString("0"))
                           : Loc.T(": è una situazione tranquilla.", ": that is fine."));
        // The largest folder is named only when it reaches 1 GB. With 0.8 GB as the largest, the
        // sentence instead blames Windows or the installed programs. With no measured folders,
        // nothing is added.
        var prima = ora.Sospetti.Count > 0 ? ora.Sospetti[0] : null;
        if (prima is not null && prima.Gb >= 1)
            parti += " " + Loc.T("Fra le cartelle personali la più pesante è {0} con {1}.", "Among the personal folders the largest is {0}, with {1}.", prima.Nome, TestiVitali.Gb(prima.Gb));
        else if (ora.Sospetti.Count > 0)
            parti += " " + Loc.T("Nessuna delle cartelle personali pesa più di {0}: lo spazio lo occupano Windows o i programmi installati.", "None of the personal folders is larger than {0}: the space is taken by Windows or the installed programs.", TestiVitali.Gb(1));
        // The total is measured plus missed. For example, 5 measured and 2 missed give "5 folders
        // out of 7". When timeouts and other failures are mixed, the timeout wording is used.
        if (ora.NonMisurate.Count > 0)
            parti += " " + Loc.N(ora.Sospetti.Count, "Misurata 1 cartella su {1}", "Misurate {0} cartelle su {1}", "1 folder out of {1} was measured", "{0} folders out of {1} were measured", ora.Sospetti.Count + ora.NonMisurate.Count) + (ora.TempoScaduto
                ? Loc.T(": le altre non sono state misurate in tempo e restano fuori dalla classifica.", ": the others weren't measured in time and are left out of the ranking.")
                : Loc.T(": le altre non si sono potute misurare e restano fuori dalla classifica.", ": the others couldn't be measured and are left out of the ranking."));
        ora.Spiegazione = parti;
    }
}
