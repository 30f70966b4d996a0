using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace BraleTra.Services;

/// <summary>
/// Il segnale che conta le installazioni: ciascuna col suo codice, senza dati personali nel file di impostazioni [506-02 ter].
///
/// Nello stesso colpo manda anche le ipotesi sul PC (lingua, Windows, rilascio, memoria a fasce e tipo di disco)
/// e, se le statistiche sono accese, i conti dei giorni da mandare.
/// </summary>
public static class SegnaleInstallazione
{
    public static string Indirizzo => IndirizziDeiServer.Base(IndirizziDeiServer.Contatore, "https://contatore.example/") + "installazione.php";

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

    /// Manda il segnale se serve; gli errori non escono mai [502-01].
    public static async Task MandaAsync()
    {
        try
        {
            // Solo l'app vera conta le installazioni [502-01].
            if (!AppUpdateService.EAppVera) return;

            // Le compilazioni di sviluppo non gonfiano il numero ufficiale delle installazioni [507-005].
            if (AppUpdateService.CompilazioneDiSviluppo) return;

            // Con le protezioni delicate sospese non si manda niente [535-034].
            if (BraleTra.Services.Protezione.StatoProtezione.DelicateSospese()) return;

            // The day key is the UTC date, while the daily counts use local time.
            await MandaSeServeAsync(DateTime.UtcNow.ToString("yyyy-MM-dd"), AppUpdateService.CurrentVersionText ?? "", Helpers.AppSettings.Current.TelemetryEnabled, LeggiDati(), DateTime.Now).ConfigureAwait(false);
        }
        catch { }
    }

    /// Va mandato? Al giorno una volta per computer (e per versione) [506-02].
    internal static async Task<bool> MandaSeServeAsync(string oggi, string versione, bool statisticheAccese, DatiDelComputer dati, DateTime oggiSulPc)
    {
        var promemoria = "";
        try
        {
            // An unreadable reminder file counts as empty, so the signal is sent again.
            if (File.Exists(FilePromemoria)) promemoria = File.ReadAllText(FilePromemoria);
        }
        catch { }

        if (!VaMandato(promemoria, oggi, versione)) return false;

        var codice = Codice();
        // If the code can be neither read nor written, nothing is sent, and the reminder stays
        // unwritten.
        if (!CodiceValido(codice)) return false;

        // I conti si segnano come mandati solo se l'invio riesce.
        string conti;
        string ultimoGiorno;
        // With statistics off, no counts are taken, so none are marked as sent.
        if (statisticheAccese)
        {
            (conti, ultimoGiorno) = ContiDelGiorno.DaMandare(oggiSulPc);
        }
        else
        {
            conti = "";
            ultimoGiorno = "";
        }

        bool riuscito;
        try { riuscito = await Invia(Componi(codice, versione, statisticheAccese, dati, ImprontaPerIDoppioni(), conti)).ConfigureAwait(false); }
        catch { riuscito = false; }

        // The reminder and the counts are updated only after a successful send, so a failure
        // retries on the next call.
        if (riuscito)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Format is "date<TAB>version"; it is compared through
                // TelemetryService.GiaBattutoOggi.
                File.WriteAllText(FilePromemoria, oggi + "\t" + versione);
            }
            catch { }

            // Counts are marked only when some were taken, up to the last day they covered.
            if (conti.Length > 0) ContiDelGiorno.Mandati(ultimoGiorno);
        }

        return riuscito;
    }

    private static async Task<bool> InviaVero(string url)
    {
        using var resp = await Http.GetAsync(url).ConfigureAwait(false);
        // Any response, even an HTTP error status, counts as success; only an exception from
        // GetAsync makes it fail.
        return true;
    }

    /// Già battuto oggi per questa versione? Allora niente [503-01].
    internal static bool VaMandato(string promemoria, string oggi, string versione)
    {
        return !TelemetryService.GiaBattutoOggi(promemoria, oggi, versione);
    }

    private static string FileCodice => Path.Combine(Dir, "installazione-codice.txt");
    private static string FilePromemoria => Path.Combine(Dir, "installazione-ultimo.txt");
    // Di prova: così il collaudo può usare una cartella nuova per ogni batteria.
    internal static string? CartellaPerProve;
    /// <summary>
    /// CartellaPerProve, when set, replaces the data folder for both files.
    /// </summary>
    private static string Dir => CartellaPerProve ?? Helpers.PortablePaths.DataDir;

    /// Chi spedisce l'indirizzo: di solito InviaVero, sostituibile nelle prove [510-03 ter].
    internal static Func<string, Task<bool>> Invia = InviaVero;

    /// Il codice di questa installazione: quello che il computer custodisce, o uno nuovo al primo avvio.
    public static string Codice()
    {
        try
        {
            if (File.Exists(FileCodice))
            {
                // Trimmed and lowercased before the check, so a hand-edited or uppercase code is
                // still kept.
                var gia = File.ReadAllText(FileCodice).Trim().ToLowerInvariant();
                if (CodiceValido(gia)) return gia;
            }

            // 16 random bytes give 32 lowercase hex characters, the only form CodiceValido
            // accepts. An invalid saved code is overwritten.
            var nuovo = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FileCodice, nuovo);
            return nuovo;
        }
        catch
        {
            return "";
        }
    }

    internal static bool CodiceValido(string? c)
    {
        if (c == null || c.Length != 32) return false;
        foreach (var ch in c)
        {
            // Lowercase hex only; callers lowercase before checking.
            if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
        }
        return true;
    }

    /// La forma in cui il codice finisce negli export dei log: meno sequenze di caratteri che somiglino a un segreto, ma ancora
    /// abbastanza da collegare un log a chi lo manda [507-002].
    public static string CodiceBreve()
    {
        return Breve(Codice());
    }

    internal static string Breve(string codice)
    {
        if (!CodiceValido(codice)) return "";
        // First 8 hex characters in two uppercase groups, e.g. "3f9a0c12..." becomes "3F9A-0C12".
        return codice.Substring(0, 4).ToUpperInvariant() + "-" + codice.Substring(4, 4).ToUpperInvariant();
    }

    /// Le fasce per il conteggio: fanno vedere la mappa senza mappare il singolo PC [506-02].
    internal static string FasciaMemoria(double gb)
    {
        if (gb <= 0) return "";
        // Boundaries sit between nominal sizes: 7.8 GB reported gives m8, 15.9 gives m16, and
        // anything from 48 up gives m64.
        if (gb < 6) return "m4";
        if (gb < 12) return "m8";
        if (gb < 24) return "m16";
        if (gb < 48) return "m32";
        return "m64";
    }

    /// Un rilascio Windows nella forma "AAH1" o "AAH2" [504-03].
    private static bool Rilascio(string r)
    {
        return r != null && r.Length == 4 && char.IsAsciiDigit(r[0]) && char.IsAsciiDigit(r[1]) && r[2] == 'H' && (r[3] == '1' || r[3] == '2');
    }

    /// I conti nella forma attesa: fino a sette giorni, ciascuno AAAAMMGG.n.n.n [508-002].
    private static bool Conti(string c)
    {
        if (string.IsNullOrEmpty(c)) return false;
        var parti = c.Split(',');
        // At most seven comma-separated days.
        if (parti.Length > 7) return false; // Una settimana al massimo.
        foreach (var p in parti)
        {
            var cifre = p.Split('.');
            // Each day has exactly four dot-separated fields; the first must be 8 digits.
            if (cifre.Length != 4 || cifre[0].Length != 8) return false; // AAAAMMGG.
            foreach (var c2 in cifre)
            {
                // Every field is 1 to 8 ASCII digits, so the string needs no escaping in the URL.
                if (c2.Length == 0 || c2.Length > 8 || !System.Linq.Enumerable.All(c2, char.IsAsciiDigit)) return false;
            }
        }
        return true;
    }

    /// L'indirizzo con cui si manda il segnale [506-02].
    internal static string Componi(string codice, string versione, bool statisticheAccese, DatiDelComputer dati, string impronta = "", string conti = "")
    {
        // Only the code and the version are escaped; every other value is appended raw and is
        // therefore checked against a fixed whitelist first.
        var url = Indirizzo + "?i=" + Uri.EscapeDataString(codice) + "&v=" + Uri.EscapeDataString(versione ?? "");
        if (CodiceValido(impronta)) url += "&d=" + impronta;
        if (dati is { Lingua: "it" or "en" }) url += "&l=" + dati.Lingua;
        if (dati is { Windows: "10" or "11" }) url += "&w=" + dati.Windows;
        // Rilascio refuses null, so the null-forgiving access is reached only when dati is not
        // null.
        if (Rilascio(dati?.Rilascio)) url += "&r=" + dati!.Rilascio;
        if (dati is { Memoria: "m4" or "m8" or "m16" or "m32" or "m64" }) url += "&h=" + dati.Memoria;
        if (dati is { Disco: "ssd" or "hdd" }) url += "&s=" + dati.Disco;
        url += statisticheAccese ? "&a=1" : "&a=0";
        // Counts go only with statistics on, and only in valid form; otherwise they are dropped
        // silently.
        if (statisticheAccese && Conti(conti)) url += "&c=" + conti;
        return url;
    }

    /// L'impronta del computer: sola, per i doppioni dal lato del conteggio [505-01].
    internal static string ImprontaPerIDoppioni(string deviceId = null)
    {
        try
        {
            // Trimmed and lowercased so the same device always gives the same fingerprint.
            var grezzo = (deviceId ?? DeviceId.Corrente() ?? "").Trim().ToLowerInvariant();
            if (grezzo.Length == 0) return "";
            // Un prefisso fisso: l'impronta vale solo qui, come chiave del conto.
            var h = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("tfx-conteggio|" + grezzo));
            // Keeps 32 of the 64 hex characters, which passes CodiceValido in Componi.
            return Convert.ToHexString(h).ToLowerInvariant().Substring(0, 32);
        }
        catch
        {
            return "";
        }
    }

    /// Le ipotesi di lingua, Windows, rilascio, memoria e disco [526-01].
    internal static DatiDelComputer LeggiDati()
    {
        // Each guess fails on its own to an empty string, which Componi then leaves out.
        string Prova(Func<string> f)
        {
            try { return f() ?? ""; } catch { return ""; }
        }

        return new DatiDelComputer(
            Prova(() => Helpers.Loc.Lang),
            Prova(() => VersioneWindows.Generazione),
            Prova(() => VersioneWindows.VersioneCommerciale?.Trim().ToUpperInvariant()),
            Prova(() => FasciaMemoria(DiarioService.ReadRamGb().Item2)),
            Prova(() => TipoDisco.DelDiscoDiSistema() switch { "ssd" => "ssd", "meccanico" => "hdd", _ => "" }));
    }

    /// I dati del computer mandati con il segnale (tutti ipotesi [506-02]).
    public sealed record DatiDelComputer(string Lingua, string Windows, string Rilascio, string Memoria, string Disco);
}
