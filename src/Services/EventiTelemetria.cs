/*
 * Collects anonymous usage events in an in-memory queue mirrored to a JSON file and posts them in
 * batches to a statistics endpoint. Each public entry point builds a name through NomiTelemetria
 * and goes through Accoda. Accoda drops the event without consent or when NomeValido rejects the
 * name. The queue is loaded from disk on first use under a lock, capped at 500 entries by
 * discarding the oldest, and saved after each change. InviaAsync sends up to 200 of the oldest
 * events, no more than once every five minutes, and removes them only after a success response.
 * Withdrawn consent clears the queue and its file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // Un evento anonimo: una pagina aperta, un'azione, una riparazione tentata,
    // una domanda, una situazione scelta. I nomi vengono da un elenco fisso.
    public sealed class EventoTelemetria
    {
        /// <summary>
        /// Single-letter property names keep the payload short. Esito is left out when it is null.
        /// </summary>
        [JsonPropertyName("e")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Esito { get; set; }

        [JsonPropertyName("t")]
        public string Tipo { get; set; } = "";

        [JsonPropertyName("n")]
        public string Nome { get; set; } = "";

        [JsonPropertyName("q")]
        public string Quando { get; set; } = "";
    }

    // Gli eventi si accodano solo con il consenso, restano su disco e partono
    // a blocchi, non più spesso di una volta ogni pochi minuti.
    public sealed class EventiTelemetria
    {
        private static string Endpoint => IndirizziDeiServer.Base(IndirizziDeiServer.Statistiche, "https://stats.example/") + "eventi.php";
        /// <summary>
        /// Cap on the queue length. Accoda trims the oldest events beyond it.
        /// </summary>
        private const int MassimoInCoda = 500;
        /// <summary>
        /// Largest batch taken from the front of the queue in one post.
        /// </summary>
        private const int MassimoPerInvio = 200;

        private static readonly TimeSpan PausaFraInvii = TimeSpan.FromMinutes(5);
        /// <summary>
        /// One shared client with an 8-second timeout. A timeout surfaces as an exception that
        /// InviaAsync catches and logs.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        private static readonly JsonSerializerOptions Opzioni = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly object _serratura = new object();
        private readonly List<EventoTelemetria> _coda = new List<EventoTelemetria>();
        /// <summary>
        /// Kept only in memory, so after a restart the first send is not held back by the pause.
        /// </summary>
        private DateTime _ultimoInvio = DateTime.MinValue;
        /// <summary>
        /// Makes Carica read the file once. Dimentica sets it too, so a cleared queue is not
        /// refilled from disk.
        /// </summary>
        private bool _caricata;

        private static string FileCoda => Path.Combine(PortablePaths.DataDir, "telemetria-coda.json");

        private static bool Consenso => AppSettings.Current.TelemetryEnabled;

        public void Schermata(string chiaveApp) =>
            Accoda("schermata", NomiTelemetria.Schermata(chiaveApp), null);

        public void Azione(string chiaveSkill, string esito) =>
            Accoda("azione", NomiTelemetria.Azione(chiaveSkill), esito);

        public void Riparazione(string id, string esito) =>
            Accoda("azione", NomiTelemetria.Riparazione(id), esito);

        public void Domanda(string intento) =>
            Accoda("domanda", NomiTelemetria.Domanda(intento), null);

        public void Situazione(string chiaveSituazione) =>
            Accoda("situazione", NomiTelemetria.Situazione(chiaveSituazione), null);

        private void Accoda(string tipo, string nome, string esito)
        {
            if (!Consenso) return;
            if (!NomiTelemetria.NomeValido(nome)) return;

            var evento = new EventoTelemetria
            {
                Tipo = tipo,
                Nome = nome,
                Quando = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Esito = string.IsNullOrEmpty(esito) ? null : esito
            };
            lock (_serratura)
            {
                Carica();
                _coda.Add(evento);
                // Example: with 501 entries, RemoveRange(0, 1) drops the single oldest event.
                if (_coda.Count > MassimoInCoda)
                    _coda.RemoveRange(0, _coda.Count - MassimoInCoda);
                Salva();
            }
        }

        public async Task InviaAsync()
        {
            try
            {
                if (!Consenso)
                {
                    // Without consent, any queued events are discarded instead of sent.
                    Dimentica();
                    return;
                }
                // Sending happens only from a genuine build that is not a development build.
                if (!AppUpdateService.EAppVera) return;
                if (AppUpdateService.CompilazioneDiSviluppo) return;

                List<EventoTelemetria> partenza;
                lock (_serratura)
                {
                    Carica();
                    if (_coda.Count == 0) return;
                    if (DateTime.UtcNow - _ultimoInvio < PausaFraInvii) return;
                    // A copy of the oldest entries is taken under the lock, and the network call
                    // runs outside it so Accoda is not blocked meanwhile.
                    partenza = _coda.GetRange(0, Math.Min(MassimoPerInvio, _coda.Count));
                }

                var corpo = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    { "c", 1 },
                    { "id", CodicePc.PerGliInvii() },
                    { "ver", AppUpdateService.CurrentVersionText },
                    { "os", VersioneWindows() },
                    { "eventi", partenza }
                }, Opzioni);

                using var contenuto = new StringContent(corpo, Encoding.UTF8, "application/json");
                using var risposta = await Http.PostAsync(Endpoint, contenuto);
                // On failure the events stay queued and _ultimoInvio is not updated, so the next
                // call may retry at once.
                if (!risposta.IsSuccessStatusCode)
                {
                    Log.Info("telemetria", "eventi non inviati (" + (int)risposta.StatusCode + "): riprovo dopo");
                    return;
                }
                lock (_serratura)
                {
                    _ultimoInvio = DateTime.UtcNow;
                    // Events appended during the post sit at the end and are kept. Math.Min keeps
                    // the range within the current queue length.
                    _coda.RemoveRange(0, Math.Min(partenza.Count, _coda.Count));
                    Salva();
                }
                Log.Info("telemetria", "inviati " + partenza.Count + " eventi anonimi");
            }
            catch (Exception e)
            {
                // Any exception is logged and the events stay queued.
                Log.Info("telemetria", "invio eventi saltato: " + e.Message);
            }
        }

        public void Dimentica()
        {
            lock (_serratura)
            {
                _coda.Clear();
                _caricata = true;
                try
                {
                    if (File.Exists(FileCoda)) File.Delete(FileCoda);
                }
                catch { }
            }
        }

        public IReadOnlyList<EventoTelemetria> CodaPerMostrarla()
        {
            lock (_serratura)
            {
                Carica();
                // Returns a new list, so the caller cannot change the queue through it.
                return _coda.ToList();
            }
        }

        private void Carica()
        {
            if (_caricata) return;
            // The flag is set before reading, so a failed read is logged and not tried again.
            _caricata = true;
            try
            {
                if (!File.Exists(FileCoda)) return;
                var letti = JsonSerializer.Deserialize<List<EventoTelemetria>>(File.ReadAllText(FileCoda));
                if (letti != null) _coda.AddRange(letti);
            }
            catch (Exception e)
            {
                Log.Info("telemetria", "coda non letta: " + e.Message);
            }
        }

        private void Salva()
        {
            try
            {
                CodaSuDisco.ScriviTesto(FileCoda, JsonSerializer.Serialize(_coda, Opzioni), false);
            }
            catch (Exception e)
            {
                Log.Info("telemetria", "coda non scritta: " + e.Message);
            }
        }

        private static string VersioneWindows()
        {
            // If the Windows generation cannot be read, the payload carries an empty string.
            try { return BraleTra.Services.VersioneWindows.Generazione; }
            catch { return ""; }
        }
    }
}
