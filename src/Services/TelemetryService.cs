using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace BraleTra.Services
{
    /// <summary>
    /// Le statistiche d'uso, solo con il consenso: un ping al giorno, e a ogni cambio di
    /// versione, con il codice d'installazione e la versione dell'app. Alla disinstallazione
    /// si manda un ultimo avviso.
    /// </summary>
    public sealed class TelemetryService : ITelemetryService, IDisposable
    {
        /// <summary>
        /// Only the installation code, the version, or the uninstall event are appended to this
        /// address as query fields; nothing else is sent.
        /// </summary>
        private static string Endpoint => IndirizziDeiServer.Base(IndirizziDeiServer.Statistiche, "https://stats.example/") + "ping.php";

        private System.Threading.Timer? _timer;
        /// <summary>
        /// One shared client for every instance; the 6-second timeout keeps a stalled server from
        /// holding a ping or the uninstall notice open.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

        private static string Dir => Helpers.PortablePaths.DataDir;
        private static string LastPingFile => Path.Combine(Dir, "telemetria-ultimo.txt");

        /// <summary>Il consenso alle statistiche, salvato nelle impostazioni.</summary>
        public bool IsEnabled
        {
            get => Helpers.AppSettings.Current.TelemetryEnabled;
            set
            {
                Helpers.AppSettings.Current.TelemetryEnabled = value;
                Helpers.AppSettings.Current.Save();
                // Tolto il consenso, si dimenticano gli eventi ancora da mandare.
                if (!value)
                {
                    try { new EventiTelemetria().Dimentica(); } catch { }
                }
                // Dato il consenso, si manda subito un ping.
                if (value) PingAsync(force: true);
            }
        }

        public void Start()
        {
            PingAsync();
            // The first ping runs at start, then every 6 hours; the day-and-version reminder file
            // keeps this to one real send per day unless the version changes.
            try { _timer = new System.Threading.Timer(_ => PingAsync(), null, TimeSpan.FromHours(6), TimeSpan.FromHours(6)); }
            catch { }
        }

        public async Task PingAsync(bool force = false)
        {
            try
            {
                // Every check sits inside the outer catch, so a ping never throws, even when
                // started fire-and-forget from the timer or the setter.
                if (!IsEnabled) return;
                // Statistiche solo dalla copia vera, mai da una compilazione di sviluppo.
                if (!AppUpdateService.EAppVera) return;
                if (AppUpdateService.CompilazioneDiSviluppo) return;
                // Mentre le operazioni delicate sono sospese non si manda nulla.
                if (Services.Protezione.StatoProtezione.DelicateSospese()) return;
                string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                string versione = AppUpdateService.CurrentVersionText ?? "";
                // A forced ping, as right after consent is given, skips the reminder and always
                // sends.
                if (!force)
                {
                    try
                    {
                        if (File.Exists(LastPingFile)
                            && GiaBattutoOggi(File.ReadAllText(LastPingFile), today, versione)) return;
                    }
                    catch { }
                }

                // Il codice del PC, solo per l'invio.
                string code = await CodicePc.PerGliInviiAsync().ConfigureAwait(false);
                // An empty code means nothing identifies the send, so no request is made.
                if (code.Length == 0) return;

                // La versione va in un campo proprio, mai dentro il codice.
                string ver = Uri.EscapeDataString(versione);
                using var resp = await Http.GetAsync($"{Endpoint}?id={code}&ver={ver}").ConfigureAwait(false);
                System.IO.Directory.CreateDirectory(Dir);
                // The reminder is written only after the request returns, so a failed send is
                // retried on the next timer tick.
                File.WriteAllText(LastPingFile, today + "\t" + versione);
            }
            catch { }
        }

        /// <summary>
        /// Decide se il promemoria di oggi copre già la versione corrente. Il promemoria è
        /// "data<TAB>versione": il ping è quotidiano, in più è atteso ogni volta che
        /// la versione cambia — così l'aggiornamento compare subito, non a fine giornata.
        /// </summary>
        internal static bool GiaBattutoOggi(string? promemoria, string oggi, string versione)
        {
            if (promemoria == null) return false;
            // A reminder with no tab has only a date, so its version reads as empty and matches
            // only an empty current version.
            string[] t = promemoria.Trim().Split('\t');
            string data = t.Length > 0 ? t[0].Trim() : "";
            string ver = t.Length > 1 ? t[1].Trim() : "";
            // Example: "2024-05-01\t2.1" matches only today 2024-05-01 with version 2.1; a change
            // to 2.2 the same day triggers a new ping.
            return data == oggi && ver == (versione ?? "");
        }

        /// <summary>
        /// Avvisa della disinstallazione, se le statistiche sono accese.
        /// </summary>
        public Task SendUninstallAsync()
            => MandaDisinstallazione(IsEnabled, CodicePc.PerGliInvii,
                async url =>
                {
                    using var resp = await Http.GetAsync(url).ConfigureAwait(false);
                });

        /// Nucleo testabile dell'avviso di disinstallazione: niente invio senza consenso
        /// o senza codice del PC.
        internal static async Task MandaDisinstallazione(
            bool statisticheAccese, Func<string> codice, Func<string, Task> invia)
        {
            try
            {
                // Consent is read once by the caller, so this stays testable with a fake code
                // source and sender.
                if (!statisticheAccese) return;
                string code = codice();
                // Codice assente: l'avviso non si manda.
                if (code.Length == 0) return;
                await invia($"{Endpoint}?id={code}&ev=uninstall").ConfigureAwait(false);
            }
            catch { }
        }

        public void Dispose()
        {
            try { _timer?.Dispose(); } catch { }
            _timer = null;
        }
    }
}
