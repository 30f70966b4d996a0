/*
 * Gathers the facts a troubleshooter needs about programs. It reads pending updates through
 * UpdateService and Windows integrity state, cached for 10 minutes. It also collects crashes,
 * hangs and .NET failures from the Application event log. Crash builds an XPath filter with a time
 * window and hands it to EventiPerIDottori.Leggi. Its callback turns each event into a
 * CrashDiProgramma according to its provider, and uses PercorsoDellExe to find the executable path
 * among the event's properties. Integrita keeps its cache in two instance fields that it reads and
 * rewrites on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>La parte vera: gli aggiornamenti da `UpdateService`, l'integrità di
    /// Windows dall'ultima verifica, i crash dei programmi dal registro eventi.</summary>
    public sealed class MondoAppVero : IMondoApp
    {
        /// <summary>
        /// Passed to LettureRecenti.IntegritaRecente each time the integrity cache has expired.
        /// </summary>
        private readonly IntegritaWindows _integrita;
        public MondoAppVero(IntegritaWindows integrita) { _integrita = integrita; }

        // Una cache piccola: per 10 minuti l'integrità non si rilegge.
        private StatoIntegrita? _ultimaIntegrita;
        /// <summary>
        /// Starting at MinValue makes the elapsed time huge, so the first call to Integrita always
        /// reads.
        /// </summary>
        private DateTime _quandoIntegrita = DateTime.MinValue;

        public IReadOnlyList<UpdateItem> Aggiornamenti() => UpdateService.ElencoDiOggiOLeggi();

        public List<CrashDiProgramma> Crash(int giorni)
        {
            var lista = new List<CrashDiProgramma>();
            // The window is the age in milliseconds: for example 7 days gives 604800000, so only
            // events at most a week old match.
            string f = "TimeCreated[timediff(@SystemTime) <= " + EventiPerIDottori.Ms(giorni) + "]";

            // Tre fonti: crash (Application Error 1000), blocchi (Application Hang 1002)
            // e crash .NET (.NET Runtime 1026).
            string q = "*[System[((Provider[@Name='Application Error'] and EventID=1000) or (Provider[@Name='Application Hang'] and EventID=1002) or (Provider[@Name='.NET Runtime'] and EventID=1026)) and " + f + "]]";
            // Leggi walks newest first, stops at 300 events or at the first event it judges old,
            // and swallows any exception thrown by this callback.
            EventiPerIDottori.Leggi("Application", q, 300, e =>
            {
                string fonte = e.ProviderName ?? "";
                // An event without a creation time gets DateTime.MinValue.
                var c = new CrashDiProgramma { Quando = e.TimeCreated ?? DateTime.MinValue };
                if (fonte == "Application Error")
                {
                    // Le proprietà dell'evento: 0 = programma, 3 = modulo, 6 = codice.
                    c.Programma = EventiPerIDottori.Proprieta(e, 0);
                    c.Modulo = EventiPerIDottori.Proprieta(e, 3);
                    c.Codice = EventiPerIDottori.Proprieta(e, 6);
                    c.Percorso = PercorsoDellExe(e, c.Programma);
                    c.Tipo = "crash";
                    // With fewer than 4 properties, the module at index 3 and the code at index 6
                    // cannot be read, so program and module are overwritten from the description
                    // text.
                    if (e.Properties == null || e.Properties.Count < 4)
                    {
                        // Senza proprietà leggo il testo formattato, in inglese o in italiano.
                        string t = ""; try { t = e.FormatDescription() ?? ""; } catch { }
                        // The capture stops at the first whitespace or comma after the label.
                        var ma = Regex.Match(t, @"(?:application name|applicazione che ha generato l'errore):\s*([^\s,]+)", RegexOptions.IgnoreCase);
                        var mb = Regex.Match(t, @"(?:module name|modulo che ha generato l'errore):\s*([^\s,]+)", RegexOptions.IgnoreCase);
                        c.Programma = ma.Success ? ma.Groups[1].Value : "";
                        c.Modulo = mb.Success ? mb.Groups[1].Value : "";
                    }
                }
                else if (fonte == "Application Hang")
                {
                    c.Programma = EventiPerIDottori.Proprieta(e, 0);
                    c.Percorso = PercorsoDellExe(e, c.Programma);
                    c.Tipo = "blocco";
                }
                else
                {
                    // For .NET Runtime events only the description text is parsed, so Percorso is
                    // not filled.
                    c.Tipo = "net";
                    string t = ""; try { t = e.FormatDescription() ?? ""; } catch { }
                    var ma = Regex.Match(t, @"Application:\s*(\S+)", RegexOptions.IgnoreCase);
                    if (ma.Success) c.Programma = ma.Groups[1].Value;
                    var mb = Regex.Match(t, @"Faulting module:\s*(\S+)", RegexOptions.IgnoreCase);
                    if (mb.Success) c.Modulo = mb.Groups[1].Value;
                }
                // Events where no program name was found are dropped.
                if (c.Programma.Length > 0) lista.Add(c);
            });
            return lista;
        }

        /// <summary>
        /// Returns the first property that looks like a full drive path to an .exe, longer than 4
        /// and shorter than 400 characters, and ending with nomeExe when one is given. For example,
        /// with "app.exe" a property "C:\Tools\app.exe" matches. A bare "app.exe" fails because
        /// ":\" is not at index 1. Any exception gives "".
        /// </summary>
        internal static string PercorsoDellExe(EventRecord e, string nomeExe)
        {
            try
            {
                if (e.Properties == null) return "";
                for (int i = 0; i < e.Properties.Count; i++)
                {
                    string v = e.Properties[i].Value?.ToString() ?? "";
                    if (v.Length > 4 && v.Length < 400 && v.IndexOf(":\\", StringComparison.Ordinal) == 1
                        && v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        && (nomeExe.Length == 0 || v.EndsWith(nomeExe, StringComparison.OrdinalIgnoreCase)))
                        return v;
                }
            }
            catch { }
            return "";
        }

        public StatoIntegrita? Integrita()
        {
            // Within 10 minutes the cached value is returned even when it is null. For example,
            // after a read at 10:00, a call at 10:09 uses the cache and a call at 10:10 reads
            // again.
            if ((DateTime.Now - _quandoIntegrita).TotalMinutes < 10) return _ultimaIntegrita;
            // A failed read stores null; the timestamp below is still updated, so the failure is
            // also kept for 10 minutes.
            try { _ultimaIntegrita = LettureRecenti.IntegritaRecente(_integrita).Stato; }
            catch { _ultimaIntegrita = null; }
            _quandoIntegrita = DateTime.Now;
            return _ultimaIntegrita;
        }
    }
}
