using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// La causa di un errore che si ripete: il driver o l’aggiornamento cambiato
    /// subito prima della prima volta, e la cosa da fare. Legge soltanto, non tocca
    /// nulla.
    /// </summary>
    public static class CausaRadice
    {
        /// <summary>Quanti giorni prima del cambiamento la storia dev’essere già letta, per dire che l’errore prima non c’era.</summary>
        public const int SilenzioPrima = 3;
        /// <summary>Quanti giorni indietro si leggono.</summary>
        public const int GiorniLetti = 30;

        /// <summary>Quanto dopo il cambiamento può comparire la prima volta l’errore.</summary>
        public static readonly TimeSpan DopoAlMassimo = TimeSpan.FromDays(2);

        /// <summary>La chiave del rimedio per il cambiamento: tornare al driver di prima o la cronologia degli aggiornamenti.</summary>
        public static string ChiaveDelRimedio(Cambiamento? c) =>
            c != null && string.Equals(c.Tipo, "driver", StringComparison.Ordinal)
                ? "errori.torna-driver:" + c.Dispositivo
                : "aggiornamenti.cronologia";

        /// <summary>
        /// Se l’evento è un arresto del sistema: la schermata blu (1001 di BugCheck o
        /// di WER-SystemErrorReporting) o il blocco del driver video (4101 di Display).
        /// </summary>
        public static bool EArrestoDelSistema(string sorgente, int eventId)
        {
            string s = (sorgente ?? "").Trim();
            // Only these exact pairs of source and event id count; the same id from another source
            // is ignored.
            return (eventId == 1001 && (s.Equals("BugCheck", StringComparison.OrdinalIgnoreCase)
                                        || s.Equals("Microsoft-Windows-WER-SystemErrorReporting", StringComparison.OrdinalIgnoreCase)))
                   || (eventId == 4101 && s.Equals("Display", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Se l’errore nomina davvero il driver cambiato: come sorgente, come servizio
        /// nel testo, o col nome.
        /// </summary>
        public static bool NominaIlDriver(Cambiamento c, string sorgente, string messaggio)
        {
            if (!string.Equals(c.Tipo, "driver", StringComparison.Ordinal)) return false;
            string s = (sorgente ?? "").Trim();
            string t = messaggio ?? "";

            // Without a known service, only the name is left to check.
            if (c.Servizio.Length > 0)
            {
                if (s.Equals(c.Servizio, StringComparison.OrdinalIgnoreCase)) return true;
                try
                {
                    // The lookarounds require the service name as a whole word (optionally with
                    // .sys): a service "nv" does not match inside "nvlddmkm".
                    if (Regex.IsMatch(t, @"(?<![\w])" + Regex.Escape(c.Servizio) + @"(\.sys)?(?![\w])",
                            RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)))
                        return true;
                }
                catch (RegexMatchTimeoutException) { return false; }
            }
            // Il nome da solo conta solo se non è troppo corto: un nome corto si
            // trova anche negli errori di altri driver.
            return c.Nome.Length >= 6 && t.Contains(c.Nome, StringComparison.OrdinalIgnoreCase);
        }

        public static CausaTrovata? Trova(string sorgente, int eventId, string messaggio,
            IEnumerable<DateTime> volte, DateTime inizioStoria,
            IEnumerable<Cambiamento> cambiamenti, Func<Cambiamento, string> rimedioPer,
            DateTime adesso)
        {
            var prove = (volte ?? Enumerable.Empty<DateTime>()).OrderBy(x => x).ToList();
            // A single occurrence is not an error that repeats.
            if (prove.Count < 2) return null;
            var primo = prove[0];
            bool arrestoDelSistema = EArrestoDelSistema(sorgente, eventId);

            var vicini = (cambiamenti ?? Enumerable.Empty<Cambiamento>())
                .Where(c => c != null && c.Quando < primo && primo - c.Quando <= DopoAlMassimo)
                .Where(c => inizioStoria <= c.Quando.AddDays(-SilenzioPrima))  // la storia prima del cambiamento è stata letta
                .ToList();
            if (vicini.Count == 0) return null;

            // Among the named drivers, the most recent one is chosen, the closest to the first
            // time.
            var nominati = vicini.Where(c => NominaIlDriver(c, sorgente, messaggio)).OrderByDescending(c => c.Quando).ToList();
            bool legata = nominati.Count > 0;
            Cambiamento scelto;
            if (legata)
                scelto = nominati[0];
            else if (arrestoDelSistema && vicini.Count == 1)
                scelto = vicini[0];          // un solo cambiamento e poi il sistema è caduto
            else
                return null;                       // altrimenti la causa non è certa

            string rimedio = rimedioPer?.Invoke(scelto) ?? "";
            if (rimedio.Length == 0) return null;   // senza la cosa da fare non ha senso proporsi

            return new CausaTrovata(scelto, Causa(scelto, primo, prove.Count, legata, adesso),
                                    CosaFare(scelto), rimedio, legata);
        }

        /// <summary>La frase sulla causa, con i fatti da cui è stata trovata.</summary>
        public static string Causa(Cambiamento c, DateTime primo, int volte, bool legata, DateTime adesso)
        {
            string quando = QuandoCorto(c.Quando, adesso);
            // Time from the change to the first time, always positive because of the filter in
            // Trova.
            string giorni = DurataCorta(primo - c.Quando);
            string cosa = string.Equals(c.Tipo, "driver", StringComparison.Ordinal)
                ? Loc.T("il driver di {0}, cambiato {1}", "the driver of {0}, changed {1}", c.Nome, quando)
                : Loc.T("l'aggiornamento {0}, installato {1}", "the update {0}, installed {1}",
                        c.Kb.Length > 0 ? c.Kb : c.Nome, quando);
            return (legata ? Loc.T("Causa: {0}. L'errore nomina proprio quel driver.", "Cause: {0}. The error names that very driver.", cosa)
                           : Loc.T("Causa probabile: {0}, l'unico cambiamento prima delle schermate blu o dei blocchi.", "Likely cause: {0}, the only change before the crashes.", cosa))
                   + " " + Loc.N(CausaRadice.SilenzioPrima,
                         "Il giorno prima non era mai capitato; la prima volta {1} dopo, poi {2}.",
                         "Nei {0} giorni prima non era mai capitato; la prima volta {1} dopo, poi {2}.",
                         "The day before it had never happened; the first time {1} later, then {2}.",
                         "In the {0} days before it had never happened; the first time {1} later, then {2}.",
                         giorni, Loc.N(volte, "1 volta in tutto", "{0} volte in tutto", "1 time in all", "{0} times in all"));
        }

        public static string CosaFare(Cambiamento c)
        {
            if (!string.Equals(c.Tipo, "driver", StringComparison.Ordinal))
                return Loc.T("Togliere {0} dalla cronologia di Windows Update (Disinstalla aggiornamenti); Windows lo ripropone più avanti, di solito già corretto.",
                             "Remove {0} from the Windows Update history (Uninstall updates); Windows offers it again later, usually already fixed.", c.Kb.Length > 0 ? c.Kb : c.Nome);
            return Loc.T("Tornare al driver di prima di {0}, che è ancora nel computer (con un punto di ripristino prima; si torna indietro da “Cosa è cambiato”).",
                         "Go back to the previous driver of {0}, which is still on the computer (with a restore point first; it can be undone from “What changed”).", c.Nome);
        }

        /// <summary>Quando, detto in breve: oggi, ieri o il giorno, con l’ora.</summary>
        public static string QuandoCorto(DateTime t, DateTime adesso)
        {
            // Date and time take the format and culture of the interface language, not those of
            // the system.
            string ora = t.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
            if (t.Date == adesso.Date) return Loc.T("oggi alle {0}", "today at {0}", ora);
            if (t.Date == adesso.Date.AddDays(-1)) return Loc.T("ieri alle {0}", "yesterday at {0}", ora);
            return Loc.T("il {0} alle {1}", "on {0} at {1}", t.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate), ora);
        }

        /// <summary>Una differenza di tempo tenuta breve: „3 giorni”, „2 ore”, „40 minuti”.</summary>
        public static string DurataCorta(TimeSpan d)
        {
            // At least "1 minute", so a gap under one minute never shows zero.
            if (d.TotalMinutes < 60) return Loc.N((int)Math.Max(1, d.TotalMinutes), "1 minuto", "{0} minuti", "1 minute", "{0} minutes");
            // Truncated: 23 hours and 59 minutes become "23 hours", 36 hours become "1 day".
            if (d.TotalHours < 24) return Loc.N((int)d.TotalHours, "1 ora", "{0} ore", "1 hour", "{0} hours");
            return Loc.N((int)d.TotalDays, "1 giorno", "{0} giorni", "1 day", "{0} days");
        }

        /// <summary>
        /// Un aggiornamento, solo quando il titolo ha un KB: non le app dello Store
        /// né le definizioni e le piattaforme antimalware.
        /// </summary>
        public static Cambiamento? DaAggiornamento(DateTime quando, string? titolo)
        {
            string t = (titolo ?? "").Trim();
            if (t.Length == 0) return null;
            try
            {
                // Twelve word characters followed by a hyphen: the title is taken as a Store
                // package name and dropped.
                if (Regex.IsMatch(t, @"^\w{12}-", RegexOptions.None, TimeSpan.FromSeconds(1))) return null;   // PFN dello sviluppatore
                if (Regex.IsMatch(t, @"intelligence|definizion|definition|Antimalware|Malicious Software Removal|rimozione malware",
                        RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1))) return null;
                // KB followed by 6 to 8 digits, as a whole word; the KB is saved in upper case
                // even if the title has it in lower case.
                var m = Regex.Match(t, @"\bKB\d{6,8}\b", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
                if (!m.Success) return null;
                return new Cambiamento(quando, "aggiornamento", t, "", "", m.Value.ToUpperInvariant());
            }
            catch (RegexMatchTimeoutException) { return null; }
        }

        /// <summary>
        /// Se il testo dice vero: „true” o „1”.
        /// </summary>
        public static bool Vero(string? s) =>
            string.Equals((s ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals((s ?? "").Trim(), "1", StringComparison.Ordinal);

        public static string KbDi(string titolo)
        {
            try
            {
                var m = Regex.Match(titolo ?? "", @"\bKB\d{6,8}\b", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
                return m.Success ? m.Value.ToUpperInvariant() : "";
            }
            catch (RegexMatchTimeoutException) { return ""; }
        }
        public static Cambiamento? DaDriver(DateTime quando, string dispositivo, bool diWindows, bool aggiornato,
            string nome, string servizio)
        {
            if (string.IsNullOrWhiteSpace(dispositivo)) return null;
            // A Windows driver that was only installed and not updated is skipped; an updated one
            // or one from a third party stays.
            if (!aggiornato && diWindows) return null;   // quello non ha rimedio indicabile
            // If there is no name, the device takes its place, so the sentences always have
            // something to show.
            return new Cambiamento(quando, "driver",
                string.IsNullOrWhiteSpace(nome) ? dispositivo.Trim() : nome.Trim(), dispositivo.Trim(), (servizio ?? "").Trim(), "");
        }

    }
}
