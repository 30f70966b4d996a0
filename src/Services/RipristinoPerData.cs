using System.Globalization;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il ripristino per data dai backup di BraleTra. Ogni backup con le versioni lascia in
/// <c>_giorni\&lt;stampo&gt;.txt</c> l'elenco dei file della copia com'erano (cartella, percorso,
/// dimensione, data); un file che un backup dopo ha sovrascritto o tolto sta in
/// <c>_versioni\&lt;stampo di quel backup&gt;</c>. Il file di un giorno è quindi la prima versione
/// messa da parte dopo quel giorno, oppure quello della copia se da allora non è cambiato.
/// </summary>
public static class RipristinoPerData
{
    /// <summary>Un giorno di backup: quando, il suo stampo, quanti file e quanto pesano.</summary>
    public sealed class Giorno
    {
        public DateTime Quando { get; init; }
        public string Stampo { get; init; } = "";
        public int File { get; init; }
        public long Byte { get; init; }
    }

    /// <summary>Un file di un giorno: la cartella nella copia, il percorso dentro, com'era.</summary>
    public sealed class Voce
    {
        public string Cartella { get; init; } = "";
        public string Relativo { get; init; } = "";
        public long Byte { get; init; }
        public long Ticks { get; init; }
    }

    public sealed class Esito
    {
        public string Dove { get; set; } = "";
        public int Rimessi { get; set; }
        /// <summary>File che nella copia non ci sono più com'erano quel giorno.</summary>
        public int NonDisponibili { get; set; }
    }

    public sealed class PianoAlPosto
    {
        /// <summary>File che al loro posto non ci sono più.</summary>
        public int Mancanti { get; set; }
        /// <summary>File che al loro posto ci sono, ma diversi da com'erano.</summary>
        public int Diversi { get; set; }
        public int Uguali { get; set; }
    }

    public sealed class EsitoAlPosto
    {
        public int Rimessi { get; set; }
        public int Sostituiti { get; set; }
        public int NonDisponibili { get; set; }
        /// <summary>Dove sono finiti i file sostituiti; vuoto se nessuno.</summary>
        public string Spostati { get; set; } = "";
    }

    private const string FormatoStampo = "yyyy-MM-dd_HHmmss";

    /// <summary>La riga di un file nell'elenco di un giorno.</summary>
    public static string RigaDelGiorno(string cartella, string relativo, long byteFile, long ticks)
        => string.Join("\t", cartella, relativo, byteFile.ToString(CultureInfo.InvariantCulture), ticks.ToString(CultureInfo.InvariantCulture));

    private static string Giorni(string radice, string stampo) => Path.Combine(radice, BackupService.CartellaGiorni, stampo + ".txt");

    /// <summary>Gli stampi dei giorni annotati, dal più vecchio.</summary>
    public static List<string> Stampi(string radice)
    {
        var cartella = Path.Combine(radice ?? "", BackupService.CartellaGiorni);
        if (!Directory.Exists(cartella)) return new List<string>();
        return Directory.GetFiles(cartella, "*.txt").Select(Path.GetFileNameWithoutExtension)
            .Where(s => s != null && Data(s).HasValue).Select(s => s!).OrderBy(s => s, StringComparer.Ordinal).ToList();
    }

    private static DateTime? Data(string stampo)
        => DateTime.TryParseExact(stampo, FormatoStampo, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>I giorni che si possono rimettere, dal più recente.</summary>
    public static List<Giorno> Giorni(string radice)
    {
        var fuori = new List<Giorno>();
        foreach (var stampo in Stampi(radice))
        {
            var voci = ElencoDel(radice, stampo);
            fuori.Add(new Giorno { Stampo = stampo, Quando = Data(stampo)!.Value, File = voci.Count, Byte = voci.Sum(v => v.Byte) });
        }
        fuori.Reverse();
        return fuori;
    }

    /// <summary>I file di quel giorno.</summary>
    public static List<Voce> ElencoDel(string radice, string stampo)
    {
        var path = Giorni(radice, stampo);
        if (!File.Exists(path)) return new List<Voce>();
        var voci = new List<Voce>();
        foreach (var riga in File.ReadLines(path))
        {
            var p = riga.Split('\t');
            if (p.Length < 4 || !long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long b)
                || !long.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long t)) continue;
            voci.Add(new Voce { Cartella = p[0], Relativo = p[1], Byte = b, Ticks = t });
        }
        return voci;
    }

    /// <summary>Dov'è, nella copia, il file com'era quel giorno; null se non c'è più.</summary>
    internal static string? Contenuto(string radice, string stampo, Voce v, IReadOnlyList<string> stampi)
    {
        var candidati = stampi.Where(s => string.CompareOrdinal(s, stampo) > 0)
            .Select(s => Path.Combine(radice, BackupService.CartellaVersioni, s, v.Cartella, v.Relativo))
            .Append(Path.Combine(radice, v.Cartella, v.Relativo));
        foreach (var c in candidati)
        {
            try
            {
                var fi = new FileInfo(c);
                if (fi.Exists && Uguale(fi, v)) return c;
            }
            catch { }
        }
        return null;
    }

    private static bool Uguale(FileInfo fi, Voce v)
        => fi.Length == v.Byte && Math.Abs(fi.LastWriteTimeUtc.Ticks - v.Ticks) <= TimeSpan.TicksPerSecond * 2;

    /// <summary>Tutte le versioni messe da parte, anche di backup i cui giorni non sono annotati.</summary>
    private static List<string> StampiDelleVersioni(string radice)
    {
        var cartella = Path.Combine(radice, BackupService.CartellaVersioni);
        return Directory.Exists(cartella)
            ? Directory.GetDirectories(cartella).Select(Path.GetFileName).Where(s => s != null).Select(s => s!).OrderBy(s => s, StringComparer.Ordinal).ToList()
            : new List<string>();
    }

    /// <summary>Il giorno detto a parole, come "lunedì 3 marzo 2025, 14:30".</summary>
    public static string InParole(DateTime quando)
        => quando.ToString(Loc.FormatoData("dddd d MMMM yyyy, HH:mm"), Loc.CulturaDelleDate);

    /// <summary>Una cartella nuova nella cartella dell'utente per i file rimessi di quel giorno.</summary>
    public static string CartellaDiArrivo(string casa, DateTime quando, Func<string, bool> esiste)
        => Libera(Path.Combine(casa, Loc.T("Ripristino BraleTra del {0}", "BraleTra restore of {0}", quando.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture))), esiste);

    /// <summary>Una cartella nuova per i file che il ripristino al loro posto sostituisce.</summary>
    public static string CartellaDeiSostituiti(string casa, DateTime adesso, Func<string, bool> esiste)
        => Libera(Path.Combine(casa, Loc.T("File sostituiti da BraleTra il {0}", "Files replaced by BraleTra on {0}", adesso.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture))), esiste);

    private static string Libera(string percorso, Func<string, bool> esiste)
    {
        var p = percorso;
        for (int n = 2; esiste(p); n++) p = percorso + " (" + n + ")";
        return p;
    }

    /// <summary>Rimette i file scelti com'erano quel giorno in una cartella nuova, cartella per cartella.</summary>
    public static Esito Rimetti(string radice, string stampo, List<Voce> voci, string arrivo, IProgress<int>? avanzamento)
    {
        var e = new Esito { Dove = arrivo };
        var stampi = StampiDelleVersioni(radice);
        int fatti = 0;
        foreach (var v in voci ?? new List<Voce>())
        {
            var da = Contenuto(radice, stampo, v, stampi);
            if (da == null) e.NonDisponibili++;
            else
            {
                var a = Path.Combine(arrivo, v.Cartella, v.Relativo);
                Directory.CreateDirectory(Path.GetDirectoryName(a)!);
                File.Copy(da, a, true);
                e.Rimessi++;
            }
            avanzamento?.Report(++fatti * 100 / Math.Max(1, voci!.Count));
        }
        return e;
    }

    private static string? AlPosto(Voce v, IReadOnlyDictionary<string, string> origini)
        => origini != null && origini.TryGetValue(v.Cartella, out var o) && !string.IsNullOrWhiteSpace(o) ? Path.Combine(o, v.Relativo) : null;

    /// <summary>Come stanno adesso, al loro posto, i file scelti rispetto a quel giorno.</summary>
    public static PianoAlPosto Anteprima(List<Voce> voci, IReadOnlyDictionary<string, string> origini)
    {
        var p = new PianoAlPosto();
        foreach (var v in voci ?? new List<Voce>())
        {
            var dove = AlPosto(v, origini);
            if (dove == null) continue;
            var fi = new FileInfo(dove);
            if (!fi.Exists) p.Mancanti++;
            else if (Uguale(fi, v)) p.Uguali++;
            else p.Diversi++;
        }
        return p;
    }

    public static string FraseAnteprimaAlPosto(PianoAlPosto p)
    {
        if (p.Mancanti + p.Diversi == 0)
            return Loc.T("I file scelti sono già al loro posto, uguali a quel giorno: non c'è niente da rimettere.",
                         "The chosen files are already in place, the same as that day: there is nothing to restore.");
        var parti = new List<string>();
        if (p.Mancanti > 0) parti.Add(Loc.N(p.Mancanti, "1 file non c'è più e torna al suo posto.", "{0} file non ci sono più e tornano al loro posto.",
            "1 file is gone and goes back in place.", "{0} files are gone and go back in place."));
        if (p.Diversi > 0) parti.Add(Loc.N(p.Diversi, "1 file è cambiato da allora.", "{0} file sono cambiati da allora.",
            "1 file has changed since then.", "{0} files have changed since then."));
        if (p.Uguali > 0) parti.Add(Loc.N(p.Uguali, "1 file è già com'era.", "{0} file sono già com'erano.",
            "1 file is already as it was.", "{0} files are already as they were."));
        return string.Join(" ", parti);
    }

    public static string FraseSostituire(PianoAlPosto p, string sostituiti)
        => Loc.N(p.Diversi,
            "Il file cambiato torna com'era quel giorno; quello di adesso non si perde: va in {1}.",
            "I {0} file cambiati tornano com'erano quel giorno; quelli di adesso non si perdono: vanno in {1}.",
            "The changed file goes back to how it was that day; the current one isn't lost: it goes to {1}.",
            "The {0} changed files go back to how they were that day; the current ones aren't lost: they go to {1}.",
            sostituiti);

    /// <summary>
    /// Rimette i file al loro posto: quelli che mancano sempre, quelli cambiati solo se
    /// <paramref name="sostituisci"/>, e allora quelli di adesso vanno prima in <paramref name="sostituiti"/>.
    /// </summary>
    public static EsitoAlPosto RimettiAlPosto(string radice, string stampo, List<Voce> voci, IReadOnlyDictionary<string, string> origini,
        bool sostituisci, string sostituiti, IProgress<int>? avanzamento)
    {
        var e = new EsitoAlPosto();
        var stampi = StampiDelleVersioni(radice);
        int fatti = 0;
        foreach (var v in voci ?? new List<Voce>())
        {
            avanzamento?.Report(++fatti * 100 / Math.Max(1, voci!.Count));
            var dove = AlPosto(v, origini);
            if (dove == null) continue;
            var fi = new FileInfo(dove);
            if (fi.Exists && (Uguale(fi, v) || !sostituisci)) continue;
            var da = Contenuto(radice, stampo, v, stampi);
            if (da == null) { e.NonDisponibili++; continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(dove)!);
            if (fi.Exists)
            {
                var via = Path.Combine(sostituiti, v.Cartella, v.Relativo);
                Directory.CreateDirectory(Path.GetDirectoryName(via)!);
                File.Move(dove, via, true);
                e.Spostati = sostituiti;
                e.Sostituiti++;
            }
            File.Copy(da, dove, true);
            e.Rimessi++;
        }
        return e;
    }

    public static string FraseEsitoAlPosto(EsitoAlPosto e)
    {
        var frase = Loc.N(e.Rimessi, "Rimesso al suo posto 1 file.", "Rimessi al loro posto {0} file.",
            "1 file put back in place.", "{0} files put back in place.");
        if (e.Sostituiti > 0)
            frase += " " + Loc.N(e.Sostituiti, "Quello che c'era è in {1}.", "I {0} che c'erano sono in {1}.",
                "The one that was there is in {1}.", "The {0} that were there are in {1}.", e.Spostati);
        if (e.NonDisponibili > 0)
            frase += " " + Loc.N(e.NonDisponibili, "1 file non c'era più nella copia com'era quel giorno.", "{0} file non c'erano più nella copia com'erano quel giorno.",
                "1 file was no longer in the copy as it was that day.", "{0} files were no longer in the copy as they were that day.");
        return frase;
    }
}
