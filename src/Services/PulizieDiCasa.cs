using System.IO;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Le pulizie di casa: quelle che si fanno da sole, in silenzio.
///
/// Togliamo:
///  - le copie .evtx messe via in "registri-salvati": ne tiene tre per nome, le altre vanno;
///  - i verdetti guasti, cioe i file che contengono ".guasto-" nel nome, quando non sono stati
///    riscritti da almeno trenta giorni;
///  - le cartelle messe da parte dalle cure, quando la cura ha piu di trenta giorni e non e stata
///    annullata ne gia cancellata.
/// </summary>
public sealed class PulizieDiCasa
{
    public const int CopieEvtxDaTenere = 3;
    public const int GiorniDeiGuasti = 30;
    public const int GiorniDelleCartelle = 30;

    readonly string _cartellaDati;
    readonly string _cartellaCure;
    readonly RegistroCure _registro;

    public sealed class Esito
    {
        public int CopieEvtxTolte;
        public int GuastiTolti;
        public int CartelleTolte;
        public long Byte;
        public bool QualcosaTolto => CopieEvtxTolte + GuastiTolti + CartelleTolte > 0;
        public override string ToString() =>
            $"copie .evtx {CopieEvtxTolte}, file guasti {GuastiTolti}, cartelle dei dottori {CartelleTolte} ({CleanupService.FormatBytes(Byte)})";
    }

    // ------------------------------------------------------------
    // Quel che non dipende dal disco
    // ------------------------------------------------------------

    /// <summary>
    /// Le copie .evtx da togliere: quelle oltre le tre piu recenti di ogni nome. Le copie si chiamano
    /// "NOME-DATA-ORA.evtx": si raggruppano per la parte prima del trattino e si ordinano per nome,
    /// cosi le prime sono le piu vecchie.
    /// </summary>
    public static List<string> CopieEvtxDaTogliere(IEnumerable<string> nomiFile, int daTenere = CopieEvtxDaTenere)
    {
        var daTogliere = new List<string>();
        // Null names and names not ending in .evtx are dropped; a null sequence yields an empty
        // list rather than throwing.
        foreach (var gruppo in (nomiFile ?? Enumerable.Empty<string>())
                     .Where(n => n != null && n.EndsWith(".evtx", StringComparison.OrdinalIgnoreCase))
                     .GroupBy(n =>
                     {
                         var bare = Path.GetFileNameWithoutExtension(n);
                         var trattino = bare.IndexOf('-');
                         // A name with no hyphen, or one that starts with a hyphen, forms its own
                         // group under the whole bare name.
                         return trattino > 0 ? bare.Substring(0, trattino) : bare;
                     }, StringComparer.OrdinalIgnoreCase))
        {
            // Ordering by name equals ordering by age only if the date and time after the hyphen
            // sort lexically, as in "NOME-20240105-0930" before "NOME-20240106-0800".
            var ordinate = gruppo.OrderBy(n => Path.GetFileName(n), StringComparer.OrdinalIgnoreCase).ToList();
            // With daTenere 3 and five copies, the first two in name order are returned; a group
            // of three or fewer loses nothing.
            if (ordinate.Count > daTenere)
                daTogliere.AddRange(ordinate.Take(ordinate.Count - daTenere));
        }
        return daTogliere;
    }

    /// <summary>Il verdetto guasto si riconosce dal nome: ".guasto-" dentro.</summary>
    public static bool EUnGuasto(string nomeFile) =>
        !string.IsNullOrEmpty(nomeFile) &&
        Path.GetFileName(nomeFile).Contains(".guasto-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Quali file guasti sono abbastanza vecchi da togliere: il loro nome dice che e un verdetto guasto
    /// e l'ultima scrittura risale ad almeno <paramref name="giorni"/> giorni fa.
    /// </summary>
    public static List<string> GuastiDaTogliere(IEnumerable<(string Nome, DateTime UltimaScrittura)>? file,
        DateTime adesso, int giorni = GiorniDeiGuasti) =>
        (file ?? Enumerable.Empty<(string, DateTime)>())
            .Where(f => EUnGuasto(f.Nome) && (adesso - f.UltimaScrittura).TotalDays >= giorni)
            .Select(f => f.Nome)
            .ToList();

    /// <summary>Le voci di cura che hanno ancora cartelle messe da parte e che sono piu vecchie del limite.</summary>
    public static List<VoceCura> VociConCartelleScadute(IEnumerable<VoceCura>? voci, DateTime adesso,
        int giorni = GiorniDelleCartelle) =>
        (voci ?? Enumerable.Empty<VoceCura>())
            .Where(v => v != null && !v.Annullata && !v.Cancellata && v.Cartelle != null && v.Cartelle.Count > 0 &&
                        (adesso - v.Quando).TotalDays >= giorni)
            .ToList();

    // ------------------------------------------------------------
    // La passata vera
    // ------------------------------------------------------------

    public PulizieDiCasa(string cartellaDati, string cartellaCure, RegistroCure registro)
    {
        _cartellaDati = cartellaDati;
        _cartellaCure = cartellaCure;
        _registro = registro;
    }

    public static PulizieDiCasa DiSerie(RegistroCure registro) =>
        new(BraleTra.Helpers.PortablePaths.DataDir, CureDati.Cartella, registro);

    public Esito Esegui(DateTime adesso)
    {
        var esito = new Esito();

        // 1) le copie .evtx messe via in "registri-salvati"
        try
        {
            var cartella = Path.Combine(_cartellaDati, "registri-salvati");
            if (Directory.Exists(cartella))
            {
                foreach (var quel in CopieEvtxDaTogliere(Directory.GetFiles(cartella, "*.evtx")))
                {
                    long peso = 0;
                    // The size is only for the tally; if it cannot be read the file is still
                    // deleted and counted as zero bytes.
                    try { peso = new FileInfo(quel).Length; } catch { }
                    // A delete that throws ends the whole .evtx step, so copies after it in the
                    // list wait for the next pass.
                    File.Delete(quel);
                    esito.CopieEvtxTolte++;
                    esito.Byte += peso;
                }
            }
        }
        catch (Exception ex) { Log.Warn("pulizie-di-casa", $"copie .evtx: {ex.Message}"); }

        // 2) i verdetti guasti, nella cartella dei dati e in quella delle cure
        foreach (var cartella in new[] { _cartellaDati, _cartellaCure }
                     .Where(c => !string.IsNullOrEmpty(c))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each folder has its own try, so a failure in the data folder does not stop the cure
            // folder.
            try
            {
                if (!Directory.Exists(cartella)) continue;
                // The top level only: damaged files inside subfolders are not looked at.
                var file = Directory.GetFiles(cartella)
                    .Select(f => (Nome: f, UltimaScrittura: File.GetLastWriteTime(f)))
                    .ToList();
                foreach (var quel in GuastiDaTogliere(file, adesso))
                {
                    long peso = 0;
                    try { peso = new FileInfo(quel).Length; } catch { }
                    File.Delete(quel);
                    esito.GuastiTolti++;
                    esito.Byte += peso;
                }
            }
            catch (Exception ex) { Log.Warn("pulizie-di-casa", $"file guasti in {cartella}: {ex.Message}"); }
        }

        // 3) le cartelle messe da parte dalle cure scadute
        try
        {
            if (_registro != null)
            {
                // Cures that are cancelled, already deleted, without folders or younger than
                // thirty days never reach this loop.
                foreach (var cura in VociConCartelleScadute(_registro.Elenco(), adesso))
                {
                    // si toglie soltanto quello che sta sotto la cartella delle cure
                    var tutta = true;
                    foreach (var pezzo in cura.Cartelle)
                    {
                        try
                        {
                            // A missing or empty path is skipped without clearing tutta, so a
                            // folder already gone does not stop the entry from being marked
                            // deleted.
                            if (string.IsNullOrEmpty(pezzo.Copia) || !Directory.Exists(pezzo.Copia)) continue;
                            // A folder outside the cure folder is never deleted, and its entry
                            // stays unmarked so it comes back on each pass.
                            if (!CureDati.StaDentro(pezzo.Copia)) { tutta = false; continue; }
                            long peso = 0;
                            try { peso = BraleTra.Helpers.DirectorySize.Bytes(pezzo.Copia); } catch { }
                            Directory.Delete(pezzo.Copia, true);
                            esito.CartelleTolte++;
                            esito.Byte += peso;
                        }
                        catch (Exception ex)
                        {
                            tutta = false;
                            Log.Warn("pulizie-di-casa", $"cartella {pezzo.Copia}: {ex.Message}");
                        }
                    }
                    // The entry is marked only when every folder was removed or already gone; one
                    // failure leaves it to be retried next pass.
                    if (tutta) _registro.SegnaCancellata(cura.Id);
                }
            }
        }
        catch (Exception ex) { Log.Warn("pulizie-di-casa", $"cartelle dei dottori: {ex.Message}"); }

        // An empty pass writes nothing to the log.
        if (esito.QualcosaTolto) Log.Info("pulizie-di-casa", esito.ToString());
        return esito;
    }
}
