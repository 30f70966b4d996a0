using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Services;

/// <summary>
/// Il codice del PC: quello con cui ogni PC si identifica davanti al server. Finche' il
/// server non lo ha confermato, al suo posto si usa l'identificativo dell'installazione.
/// </summary>
public static class CodicePc
{
    // 21 simboli, scelti per non confondersi in lettura: niente 0/O, niente 1/I/L.
    public const string Alfabeto = "ABCDEFGHJKMNPQRSTWXYZ";
    /// <summary>
    /// 21 symbols over 10 positions give 21^10, roughly 1.7e13 possible codes.
    /// </summary>
    public const int Lunghezza = 10;
    public static string Indirizzo => IndirizziDeiServer.Base(IndirizziDeiServer.Portale, "https://portale.example/") + "codice.php";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Serialises confirmation and change so two callers cannot register different codes at the
    /// same time or overwrite each other's saved state.
    /// </summary>
    static readonly SemaphoreSlim Uno = new(1, 1);

    sealed class Salvato
    {
        public bool Confermato { get; set; }
        public string Codice { get; set; } = "";
        public string Nuovo { get; set; } = "";
    }

    static string File => System.IO.Path.Combine(Helpers.PortablePaths.DataDir, "codice-pc.json");

    static Salvato Leggi()
    {
        try
        {
            // Pending text queued by CodaSuDisco takes precedence over the file on disk, so a
            // write not yet flushed is still seen.
            string su = Helpers.CodaSuDisco.TestoInAttesa(File);
            if (su == null)
            {
                if (!System.IO.File.Exists(File)) return new Salvato();
                su = System.IO.File.ReadAllText(File);
            }
            // Any missing, empty or unreadable state gives a blank Salvato, which later leads to
            // generating a new code.
            return JsonSerializer.Deserialize<Salvato>(su) ?? new Salvato();
        }
        catch { return new Salvato(); }
    }

    static void Scrivi(Salvato s)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Helpers.PortablePaths.DataDir);
            Helpers.CodaSuDisco.ScriviTesto(File, JsonSerializer.Serialize(s), false);
        }
        catch (Exception ex) { Log.Warn("codice", "non salvato: " + ex.Message); }
    }

    /// <summary>Un codice nuovo a caso nell'alfabeto tollerante agli errori di lettura.</summary>
    public static string NuovoCasuale()
    {
        var sb = new StringBuilder(Lunghezza);
        for (int i = 0; i < Lunghezza; i++)
        {
            // RandomNumberGenerator gives uniform, unpredictable symbols, so codes cannot be
            // guessed from earlier ones.
            sb.Append(Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)]);
        }
        return sb.ToString();
    }

    public static bool BenFormato(string c)
    {
        if (c == null || c.Length != Lunghezza) return false;
        foreach (char ch in c)
        {
            // Only the uppercase symbols of Alfabeto are accepted; lowercase or a confusable
            // letter makes the code invalid.
            if (Alfabeto.IndexOf(ch) < 0) return false;
        }
        return true;
    }

    /// <summary>Il codice confermato dal server, o vuoto se non ce n'e' ancora uno.</summary>
    public static string Confermato
    {
        get
        {
            var s = Leggi();
            // A saved code counts only when it is both confirmed and well formed; otherwise the
            // caller sees an empty string.
            return s.Confermato && BenFormato(s.Codice) ? s.Codice : "";
        }
    }

    /// <summary>
    /// Il codice da mandare: quello confermato, se c'e', altrimenti l'identificativo
    /// dell'installazione. Non tocca la rete: si legge soltanto quello gia' salvato.
    /// </summary>
    public static string PerGliInvii()
    {
        string c = Confermato;
        // Falls back to the installation identifier whenever no confirmed code exists, so reports
        // always carry some identifier.
        return c.Length > 0 ? c : Helpers.InstallId.Get();
    }

    /// <summary>
    /// Come <see cref="PerGliInvii"/>, ma prova prima a confermare il codice.
    /// </summary>
    public static async Task<string> PerGliInviiAsync()
    {
        // Errors are swallowed so that sending reports never fails because of the code portal.
        try { await AssicuraAsync().ConfigureAwait(false); } catch { }
        return PerGliInvii();
    }

    // Quando un tentativo non riesce, per dieci minuti non si riprova.
    static DateTime _ultimoTentativoFallito = DateTime.MinValue;

    // Attesa fra il primo tentativo e il secondo: una caduta di rete sta pochi secondi.
    internal static TimeSpan AttesaSecondoTentativo = TimeSpan.FromSeconds(5);

    // Il tratto di rete vive in una delega sostituibile, cosi' AssicuraAsync e CambiaAsync
    // si possono provare senza rete vera.
    internal static Func<Dictionary<string, string>, Task<(int Http, JsonObject Corpo)>> Invia = InviaVero;

    static async Task<(int Http, JsonObject Corpo)> InviaVero(Dictionary<string, string> campi)
    {
        // Nessuna rete da una copia non ufficiale o di sviluppo.
        if (!AppUpdateService.EAppVera || AppUpdateService.CompilazioneDiSviluppo)
            return (0, null);
        using var corpo = new FormUrlEncodedContent(campi);
        using var r = await Http.PostAsync(Indirizzo, corpo).ConfigureAwait(false);
        string testo = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonObject j = null;
        // A body that is not a JSON object leaves j null; the callers' null checks then see it as
        // a failure.
        try { j = JsonNode.Parse(testo) as JsonObject; } catch { }
        return ((int)r.StatusCode, j);
    }

    /// <summary>
    /// Il codice confermato dal server, tentando la conferma se ancora non c'e'; se c'e' gia'
    /// non tocca la rete. Restituisce il codice, o vuoto col server giu': si riprova piu'
    /// tardi, e intanto i rapporti partono con l'identificativo dell'installazione.
    /// </summary>
    public static async Task<string> AssicuraAsync()
    {
        string gia = Confermato;
        if (gia.Length > 0) return gia;
        // Within ten minutes of a failure it returns empty without waiting for the lock or
        // touching the network.
        if (DateTime.UtcNow - _ultimoTentativoFallito < TimeSpan.FromMinutes(10)) return "";
        await Uno.WaitAsync().ConfigureAwait(false);
        try
        {
            var s = Leggi();
            // Checked again after acquiring the lock because another caller may have confirmed the
            // code while this one waited.
            if (s.Confermato && BenFormato(s.Codice)) return s.Codice;

            // Al massimo cinque giri: uno con il codice di prima, gli altri con uno
            // nuovo a caso se quello risulta gia' in un altro PC.
            bool riprovato = false;
            for (int prova = 0; prova < 5; prova++)
            {
                // The new code is saved before sending, so a crash mid-request retries the same
                // code rather than inventing another.
                if (!BenFormato(s.Codice)) { s.Codice = NuovoCasuale(); s.Confermato = false; Scrivi(s); }
                var campi = new Dictionary<string, string>
                {
                    ["azione"] = "registra",
                    ["codice"] = s.Codice,
                    ["vecchio"] = Helpers.InstallId.Get(),
                    ["dispositivo"] = DeviceId.Corrente() ?? ""
                };
                int http; JsonObject j;
                try
                {
                    (http, j) = await Invia(campi).ConfigureAwait(false);
                }
                catch (Exception ex) when (!riprovato)
                {
                    // Cade la rete o il portale non risponde: si riprova una volta sola,
                    // dopo una breve attesa.
                    riprovato = true;
                    Log.Info("codice", "primo invio non riuscito (" + ex.GetType().Name +
                             "): secondo tentativo fra poco.");
                    await Task.Delay(AttesaSecondoTentativo).ConfigureAwait(false);
                    (http, j) = await Invia(campi).ConfigureAwait(false);
                }
                // Success needs both HTTP 200 and ok=true; the server's returned code replaces the
                // local one, possibly a previously registered one.
                if (http == 200 && ((bool?)j?["ok"] ?? false))
                {
                    string ok = (string)j["codice"] ?? "";
                    // A malformed code from the server ends the attempts and starts the ten-minute
                    // pause.
                    if (!BenFormato(ok)) break;
                    s.Codice = ok; s.Confermato = true; s.Nuovo = "";
                    Scrivi(s);
                        Log.Info("codice", "codice del PC confermato" +
                                 ((bool?)j["recuperato"] ?? false ? " (ritrovato)." : "."));
                    return s.Codice;
                }
                // 409 means the code belongs to another PC; clearing it makes the next round
                // generate a fresh one, up to five rounds.
                if (http == 409) { s.Codice = ""; continue; }   // preso: si rigenera
                Log.Info("codice", "il server non ha dato il codice (risposta " + http +
                                   "): si riprova piu' tardi.");
                break;
            }
            _ultimoTentativoFallito = DateTime.UtcNow;
            return "";
        }
        catch (Exception ex)
        {
            Log.Warn("codice", "conferma non riuscita: " + ex.Message);
            _ultimoTentativoFallito = DateTime.UtcNow;
            return "";
        }
        finally { Uno.Release(); }
    }

    /// <returns>Il nuovo codice confermato, o una stringa vuota se non va bene.</returns>
    public static async Task<string> CambiaAsync()
    {
        // A change requires an already confirmed code, which may itself trigger registration
        // first.
        string vecchio = await AssicuraAsync().ConfigureAwait(false);
        if (vecchio.Length == 0) return "";
        await Uno.WaitAsync().ConfigureAwait(false);
        try
        {
            var s = Leggi();
            for (int prova = 0; prova < 5; prova++)
            {
                // A pending new code survives failures and restarts and is reused, unless it
                // equals the current code.
                if (!BenFormato(s.Nuovo) || s.Nuovo == vecchio)
                {
                    s.Nuovo = NuovoCasuale();
                    Scrivi(s);
                }
                var (http, j) = await Invia(new Dictionary<string, string>
                {
                    ["azione"] = "cambia",
                    ["codice"] = vecchio,
                    ["nuovo"] = s.Nuovo,
                    ["dispositivo"] = DeviceId.Corrente() ?? ""
                }).ConfigureAwait(false);
                if (http == 200 && ((bool?)j?["ok"] ?? false))
                {
                    s.Codice = s.Nuovo; s.Confermato = true; s.Nuovo = "";
                    Scrivi(s);
                    Log.Info("codice", "codice del PC cambiato.");
                    return s.Codice;
                }
                // Only a 409 with errore "occupato" triggers a new candidate; any other failure
                // keeps the old code and the pending new one.
                if (http == 409 && (string)j?["errore"] == "occupato") { s.Nuovo = ""; continue; }
                break;   // altro errore: resta il codice di prima
            }
            return "";
        }
        catch (Exception ex)
        {
            Log.Warn("codice", "cambio non riuscito: " + ex.Message);
            return "";
        }
        finally { Uno.Release(); }
    }

    /// <summary>
    /// Ripristina lo stato iniziale dei campi statici. Serve solo ai test
    /// automatici, che girano tutti nello stesso processo; in esercizio non va chiamato.
    /// </summary>
    internal static void AzzeraAttesa()
    {
        // Restores both fields to their startup values so one test's failure pause or shortened
        // wait does not leak into the next.
        _ultimoTentativoFallito = DateTime.MinValue;
        AttesaSecondoTentativo = TimeSpan.FromSeconds(5);
    }
}
