using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Security.Principal;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Rapporti d'errore anonimi: il testo dell'eccezione, ripulito di nomi e percorsi, si mette in coda su disco e si spedisce
/// al server; quel che non parte resta in coda e si rispedisce al prossimo avvio.
/// </summary>
public static class CrashReportService
{
    internal static string Endpoint => IndirizziDeiServer.Base(IndirizziDeiServer.Rapporti, "https://crash-reports.example/") + "crash.php";

    // Il dettaglio spedito si tronca a questa lunghezza.
    private const int MaxDetail = 6000;
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(6)
    };

    // Si spedisce solo dall'app vera, non da una compilazione di sviluppo; nelle prove lo si può consentire.
    internal static bool ConsentiInvioNelleProve;
    private static bool InvioPermesso =>
        ConsentiInvioNelleProve || (AppUpdateService.EAppVera && !AppUpdateService.CompilazioneDiSviluppo);

    // Quanti rapporti sono arrivati al server.
    internal static int Inviati;

    /// <summary>
    /// Spedisce il rapporto in sottofondo, se l'utente ha consentito i rapporti d'errore.
    /// </summary>
    public static void ReportIfEnabled(string channel, Exception ex)
    {
        try
        {
            if (ex == null) return;
            if (!AppSettings.Current.CrashReportsEnabled) return;
            SendAsync(channel ?? "", ex);
        }
        catch { /* niente */ }
    }

    // Quanto si aspetta l'invio di un rapporto prima di chiudere per un crash fatale.
    internal const int SecondiDAttesaSuCrashFatale = 4;

    /// <summary>Come <see cref="ReportIfEnabled"/>, ma aspetta l'invio per al massimo <see cref="SecondiDAttesaSuCrashFatale"/> secondi.</summary>
    public static void ReportFatalAndWait(string channel, Exception ex)
    {
        try
        {
            if (ex == null) return;
            if (!AppSettings.Current.CrashReportsEnabled) return;
            LavoroLasciato.Entro(SendAsync(channel ?? "", ex), TimeSpan.FromSeconds(SecondiDAttesaSuCrashFatale), "rapporto di un crash fatale");
        }
        catch { /* si chiude lo stesso */ }
    }

    private static async Task SendAsync(string channel, Exception ex)
    {
        // Kept outside the try so the finally can release the reservation for the queued file.
        var inCoda = "";   // Il file in coda: si toglie quando il rapporto arriva, altrimenti resta per il prossimo avvio
        try
        {
            if (!InvioPermesso) return;
            var dettaglio = Anonymize(ex.ToString());
            var primo = BricioleAvvio.Racconto();    // Come si è avviata l'app, in testa al dettaglio
            if (primo.Length > 0) dettaglio = primo + "\n" + dettaglio;
            try                                      // Com'è messa adesso la memoria, una riga prima di tutto
            {
                var memoria = MemoriaDelMomento.Riga();
                // The memory line goes in front of the startup story, giving the order: memory,
                // startup, exception.
                if (memoria.Length > 0) dettaglio = memoria + Environment.NewLine + dettaglio;
            }
            catch { /* no */ }
            // Truncation keeps the head, so with a very long startup story the exception text can
            // be cut off; at most 6000 characters go out.
            if (dettaglio.Length > MaxDetail) dettaglio = dettaglio.Substring(0, MaxDetail);

            var versione = AppUpdateService.CurrentVersionText ?? "";
            var when = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Il rapporto va prima in coda su disco: se adesso non parte, si rispedisce al prossimo avvio.
            var rapporto = new RapportoInCoda { Canale = channel ?? "", Versione = versione, Quando = when, Dettaglio = dettaglio };
            // Queued to disk before sending, so a crash or timeout mid-send leaves the report for
            // RispedisciArretratiAsync.
            inCoda = CodaRapporti.Metti(rapporto);
            // An empty path is always let through by Prenota, so a report that could not be queued
            // is still sent once.
            if (!Prenota(inCoda)) return;   // un altro invio lo sta già spedendo: niente partenza doppia
            // The queued file is removed only on a 2xx reply; on failure it stays for the next
            // start.
            try { if (await SpedisciAsync(rapporto).ConfigureAwait(false)) CodaRapporti.Togli(inCoda); }
            finally { Libera(inCoda); }
        }
        catch { /* niente */ }
    }

    // --- Non si spedisce due volte lo stesso rapporto ---

    /// <summary>I rapporti che stanno partendo adesso.</summary>
    private static readonly ConcurrentDictionary<string, byte> _inPartenza = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Prenota un rapporto per l'invio; ritorna false se un altro invio lo ha già prenotato.</summary>
    internal static bool Prenota(string file)
        => string.IsNullOrEmpty(file) || _inPartenza.TryAdd(file, 0);

    /// <summary>Libera un rapporto dopo il tentativo d'invio.</summary>
    internal static void Libera(string file)
    {
        if (!string.IsNullOrEmpty(file)) _inPartenza.TryRemove(file, out _);
    }

    /// <summary>Spedisce un rapporto; true se il server risponde &lt;c>2xx&lt;/c>.</summary>
    private static async Task<bool> SpedisciAsync(RapportoInCoda r)
    {
        if (r == null || !InvioPermesso) return false;
        try
        {
            var fields = new Dictionary<string, string>
            {
                ["id"]     = ReadAnonId(),
                ["ver"]    = r.Versione ?? "",
                ["ch"]     = r.Canale ?? "",
                // Il momento del guasto in testa al dettaglio, non quello dell'invio.
                ["detail"] = (r.Quando.Length > 0 ? "[" + r.Quando + "] " : "") + r.Dettaglio,
                ["fp"] = ImprontaRapporto.Calcola(r.Dettaglio ?? ""),
            };
            using var content = new FormUrlEncodedContent(fields);
            // The shared client's 6 second timeout surfaces as an exception and counts as not
            // sent.
            using var resp = await Http.PostAsync(Endpoint, content).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            Interlocked.Increment(ref Inviati);
            return true;
        }
        catch { return false; }
    }

    /// <summary>All'avvio rispedisce i rapporti rimasti in coda; al primo che non parte si ferma.</summary>
    public static async Task RispedisciArretratiAsync()
    {
        try
        {
            if (!InvioPermesso) return;
            if (!AppSettings.Current.CrashReportsEnabled) return;
            var arrivati = CodaRapporti.InAttesa();
            if (arrivati.Count == 0) return;
            Log.Info("rapporti", "in attesa di partire: " + arrivati.Count);
            foreach (var r in arrivati)
            {
                if (!Prenota(r.File)) continue;   // qualcosa lo sta già spedendo
                // The first failure stops the whole pass, assuming the network or server is down;
                // the rest wait for the next start.
                try { if (await SpedisciAsync(r).ConfigureAwait(false)) CodaRapporti.Togli(r.File); else return; }
                finally { Libera(r.File); }
            }
        }
        catch { /* la rete non c'è: un'altra volta */ }
    }

    // --- Quel che va tolto prima di mandarlo fuori ---
    internal static string Anonymize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        try
        {
            // The profile path is replaced first, before the user name, so it becomes one
            // %USERPROFILE% token instead of a path with %USER% inside it.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);   // La cartella del profilo

            if (!string.IsNullOrWhiteSpace(home))
                text = text.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);

            var u = Environment.UserName;                                                   // Il nome dell'utente e del computer
            // Names shorter than 3 characters are skipped because replacing them would mangle
            // ordinary words all over the text.
            if (!string.IsNullOrWhiteSpace(u) && u.Length >= 3)
                text = text.Replace(u, "%USER%", StringComparison.OrdinalIgnoreCase);
            var m = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(m) && m.Length >= 3)
                text = text.Replace(m, "%PC%", StringComparison.OrdinalIgnoreCase);

            // I percorsi sotto «C:\Users\» di qualunque utente.
            text = Regex.Replace(text, @"([A-Za-z]:\\Users\\)[^\\/\""'\r\n]+", "$1%USER%", RegexOptions.IgnoreCase);
            // Gli indirizzi email (anche nei nomi dei file di posta) e il nome dell'organizzazione nelle cartelle di OneDrive.
            text = Regex.Replace(text, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*?\.[A-Za-z]{2,}(?=\.(pst|ost|nst)\b)", "%EMAIL%", RegexOptions.IgnoreCase);
            // The mail-file pass runs first so an address followed by .pst, .ost or .nst is
            // replaced without swallowing the extension, which the general pattern could take as
            // part of the domain.
            text = Regex.Replace(text, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", "%EMAIL%", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"(OneDrive - )[^\\/\""'\r\n]+", "$1%ORG%", RegexOptions.IgnoreCase);
        }
        catch { /* niente */ }

        return text;
    }
    internal static string ReadAnonId()
    {
        // Il codice anonimo del computer per gli invii.
        var c = CodicePc.PerGliInvii();
        if (!string.IsNullOrEmpty(c)) return c;

        return "anon";
    }
}
