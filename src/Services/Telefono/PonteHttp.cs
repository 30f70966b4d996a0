using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services.Telefono
{
    /// <summary>
    /// Quel che il ponte risponde:
    /// "senza rete" è Http == 0, "risponde" è qualsiasi altra cosa.
    /// </summary>
    public sealed class RispostaPonte
    {
        public int Http { get; set; }
        public JsonObject? J { get; set; }
        /// <summary>Fra quanti secondi riprovare, da Retry-After o da riprova_tra.</summary>
        public int RiprovaTraS { get; set; }
        public string Etag { get; set; } = "";

        public bool SenzaRete => Http == 0;
        /// <summary>
        /// Ok needs both HTTP 200 and a JSON body with ok set to true; a 200 without that counts as
        /// a failure.
        /// </summary>
        public bool Ok => Http == 200 && J?["ok"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        public string Errore => J?["errore"] is JsonValue v && v.TryGetValue<string>(out var s) ? s! : "";
        public string Messaggio => J?["msg"] is JsonValue v && v.TryGetValue<string>(out var s) ? s! : "";
    }

    /// <summary>Le chiamate HTTP al ponte.</summary>
    public sealed class PonteHttpVero : IPonteHttp
    {
        private readonly Func<string> _base;

        /// <summary>Con l'indirizzo di serie, IndirizzoPonte.Base.</summary>
        public PonteHttpVero() : this(() => IndirizzoPonte.Base) { }
        /// <summary>Con l'indirizzo dato da fuori.</summary>
        public PonteHttpVero(Func<string> baseUrl) { _base = baseUrl; }

        /// <summary>
        /// Uno solo per tutta la vita del processo; le intestazioni della singola
        /// richiesta vanno sulla richiesta, non sul cliente.
        /// </summary>
        private static readonly HttpClient Http = Crea();

        private static HttpClient Crea()
        {
            // Niente redirezioni: una risposta 3xx resta com'è.
            var c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(20) };
            // If the version text cannot be parsed the header is skipped and the client is still
            // created.
            try { c.DefaultRequestHeaders.UserAgent.ParseAdd("BraleTra/" + AppUpdateService.CurrentVersionText + " (telefono)"); }
            catch { }
            return c;
        }

        public async Task<RispostaPonte> Chiama(string metodo, string percorso, JsonObject? corpo, string gettone, string? seNonCambiato = null)
        {
            var r = new RispostaPonte();
            try
            {
                using var req = new HttpRequestMessage(metodo == "POST" ? HttpMethod.Post : HttpMethod.Get, _base() + percorso);
                // Headers are added to each request because the HttpClient is shared between all
                // calls.
                if (!string.IsNullOrEmpty(gettone)) req.Headers.TryAddWithoutValidation("X-Gettone", gettone);
                if (!string.IsNullOrEmpty(seNonCambiato)) req.Headers.TryAddWithoutValidation("If-None-Match", seNonCambiato);
                // No-cache is sent so proxies do not return a stale reply.
                req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                if (corpo != null) req.Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json");

                // Closing the app cancels the request, and that cancellation is reported as Http
                // 0.
                using var risp = await Http.SendAsync(req, SpegnimentoApp.Token).ConfigureAwait(false);
                r.Http = (int)risp.StatusCode;
                r.Etag = risp.Headers.ETag?.ToString() ?? "";
                // Retry-After is only read when given as a delay; a date value is ignored.
                if (risp.Headers.RetryAfter?.Delta is { } d) r.RiprovaTraS = (int)d.TotalSeconds;
                // A 304 has no body, so J stays null and the caller keeps the data it already has.
                if (risp.StatusCode != HttpStatusCode.NotModified)
                {
                    var testo = await risp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Bodies of 200,000 characters or more are not parsed and J stays null.
                    // Non-object JSON is also dropped.
                    if (testo.Length > 0 && testo.Length < 200_000)
                    {
                        try { r.J = JsonNode.Parse(testo) as JsonObject; }
                        catch { r.J = null; }
                    }
                    // A Retry-After header takes priority over riprova_tra in the body.
                    if (r.RiprovaTraS <= 0 && r.J?["riprova_tra"] is JsonValue rv
                        && rv.TryGetValue<int>(out var s) && s > 0)
                        r.RiprovaTraS = s;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or InvalidOperationException)
            {
                // InvalidOperationException arriva con un indirizzo che non è assoluto:
                // conta come senza rete, non scappa fuori.
                r.Http = 0;
            }
            return r;
        }
    }
}
