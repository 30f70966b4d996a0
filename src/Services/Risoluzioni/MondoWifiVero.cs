using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    public sealed class MondoWifiVero : IMondoWifi
    {
        /// <summary>
        /// Fixed folder where netsh writes its wireless report; SalvaRapporto looks for the new
        /// HTML file only here.
        /// </summary>
        public const string CartellaRapporto = @"C:\ProgramData\Microsoft\Windows\WlanReport";

        public FattiWifi Leggi()
        {
            var r = ProcessRunner.Run("netsh.exe", new[] { "wlan", "show", "interfaces" }, 20_000);
            // Both netsh streams are parsed together, so the "service not running" and "no
            // interface" messages are seen wherever netsh prints them.
            return ConLaScheda(Interpreta(r.StdOut + "\n" + r.StdErr, r.Ok), SchedaWifiDiWindows());
        }

        /// <summary>Se netsh non ha visto la scheda ma Windows sì, la dà per presente con lo stato di Windows.</summary>
        internal static FattiWifi ConLaScheda(FattiWifi f, (bool HaScheda, bool Connessa)? daWindows)
        {
            // Windows can only add an adapter. If it sees none, or cannot be asked, netsh's
            // reading stands unchanged.
            if (f == null || daWindows == null || !daWindows.Value.HaScheda) return f;
            // A reading in which netsh already found the adapter keeps its own Connesso value,
            // even if Windows disagrees.
            if (f.Letti && f.SchedaPresente) return f;
            f.Letti = true; f.SchedaPresente = true; f.Connesso = daWindows.Value.Connessa;
            return f;
        }

        /// <summary>
        /// Returns null when the adapter list cannot be read. Connessa is true when any wireless
        /// adapter is Up.
        /// </summary>
        private static (bool HaScheda, bool Connessa)? SchedaWifiDiWindows()
        {
            try
            {
                var wifi = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211).ToList();
                return (wifi.Count > 0, wifi.Any(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up));
            }
            catch { return null; }
        }

        // Legge l'uscita di "netsh wlan show interfaces" per etichetta, non per posizione,
        // con le intestazioni in italiano o in inglese.
        internal static FattiWifi Interpreta(string testo, bool ok)
        {
            var f = new FattiWifi();
            var t = testo.ToLowerInvariant();
            // These messages mean there is no adapter. The reading is returned as it is, and
            // ConLaScheda may still mark the adapter present.
            if (t.Contains("non è in esecuzione") || t.Contains("is not running")
                || t.Contains("nessuna interfaccia") || t.Contains("there is no wireless interface")) return f;
            // A failed run with no output at all counts as not read, which is different from a
            // reading that found no adapter.
            if (!ok && testo.Trim().Length == 0) return new FattiWifi { Letti = false };

            // Una scheda senza Nome né Stato non c'è.
            f.SchedaPresente = Righe(testo).Any(x => Etichetta(x, "Nome", "Name").Length > 0)
                || Etichetta(testo, "Stato", "State").Length > 0;
            // With no adapter, Connesso and every detail stay at their defaults.
            if (!f.SchedaPresente) return f;

            // Per "è collegata" conta lo Stato dell'interfaccia; se lo stato non è uno di
            // quelli noti, decide lo SSID.
            f.Connesso = Collegata(Etichetta(testo, "Stato", "State"), Etichetta(testo, "SSID", "SSID"));
            // When not connected, the network, signal, channel and speed are not filled in, so
            // they never hold stale values.
            if (!f.Connesso) return f;

            f.Rete = Etichetta(testo, "SSID", "SSID");
            f.Standard = Etichetta(testo, "Tipo di radio", "Radio type");
            // The percent sign is removed first, so "87%" gives 87. Values outside 0 to 100 are
            // ignored.
            if (int.TryParse(Etichetta(testo, "Segnale", "Signal").Replace("%", "").Trim(), out var pc) && pc is >= 0 and <= 100)
                f.SegnalePercento = pc;
            if (int.TryParse(Etichetta(testo, "Canale", "Channel"), out var ch) && ch > 0) f.Canale = ch;
            // Velocità ricezione se c'è, se no trasmissione; "144.4 Mbps" → 144.
            var v = Etichetta(testo, "Velocità ricezione (Mbps)", "Receive rate (Mbps)");
            if (v.Length == 0) v = Etichetta(testo, "Velocità trasmissione (Mbps)", "Transmit rate (Mbps)");
            // Only the first run of digits is kept, so "144.4" gives 144 and "0.5" gives 0, which
            // is then dropped because it is not above zero.
            var m = Regex.Match(v, @"\d+");
            if (m.Success && int.TryParse(m.Value, out var mb) && mb > 0) f.VelocitaMbps = mb;
            return f;
        }

        /// <summary>Stati di netsh che valgono come "collegata".</summary>
        private static readonly HashSet<string> StatiCollegati = new(StringComparer.Ordinal) { "connected", "connessa", "connesso" };
        /// <summary>
        /// States that mean not connected, in English and in Italian. Any state in neither set
        /// leaves the decision to the SSID.
        /// </summary>
        private static readonly HashSet<string> StatiNonCollegati = new(StringComparer.Ordinal)
        {
            "disconnected", "disconnecting", "authenticating", "associating", "discovering", "not ready", "ad hoc network formed",
            "disconnessa", "disconnesso", "disconnessione in corso", "autenticazione in corso", "associazione in corso", "non pronta",
        };

        internal static bool Collegata(string stato, string ssid)
        {
            // The sets use ordinal comparison, so the state is trimmed and lowercased before the
            // lookup.
            var s = (stato ?? "").Trim().ToLowerInvariant();
            if (StatiCollegati.Contains(s)) return true;
            if (StatiNonCollegati.Contains(s)) return false;
            return !string.IsNullOrWhiteSpace(ssid);    // stato in un'altra lingua: lo SSID decide
        }

        /// <summary>
        /// Lines are split on '\n' only and trimmed, which also removes the '\r' of Windows line
        /// endings.
        /// </summary>
        private static IEnumerable<string> Righe(string testo) => (testo ?? "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0);

        /// <summary>Cerca "Etichetta: valore" per l'intestazione in italiano e in quella in inglese.</summary>
        internal static string Etichetta(string testo, string italiano, string inglese)
        {
            foreach (var riga in Righe(testo))
            {
                // Only the first colon splits label from value, so a value that contains colons,
                // such as a MAC address, stays whole.
                var i = riga.IndexOf(':');
                // A colon at position 0 means there is no label, so the line is skipped.
                if (i <= 0) continue;
                var nome = riga.Substring(0, i).Trim();
                if (nome.Equals(italiano, StringComparison.OrdinalIgnoreCase) || nome.Equals(inglese, StringComparison.OrdinalIgnoreCase))
                    return riga.Substring(i + 1).Trim();
            }
            // A missing label gives an empty string, never null, so callers can check Length
            // directly.
            return "";
        }

        public List<CadutaWifi> Cadute(int giorni) => WifiCheSiStacca.LeggiCadute(giorni);

        public EnergiaWifi LeggiEnergia() => WifiCheSiStacca.LeggiEnergia();

        public bool ImpostaEnergia(string chiaveClasse, int? pnp, string piano, int ca, int cc)
            => WifiCheSiStacca.Imposta(chiaveClasse, pnp, piano, ca, cc);

        /// <summary>
        /// Fa generare a netsh il rapporto wifi di Windows e lascia in <paramref name="file"/> il
        /// percorso dell'HTML appena scritto in <see cref="CartellaRapporto"/>.
        /// </summary>
        public bool SalvaRapporto(out string file, out string messaggio)
        {
            file = ""; messaggio = "";
            // One minute of slack before the run, so a report written just before the clock is
            // read still counts as new.
            var adesso = DateTime.Now.AddMinutes(-1);
            // Generating the report can be slow, so it gets a two-minute limit instead of the 20
            // seconds used for reading.
            var r = ProcessRunner.Run("netsh.exe", new[] { "wlan", "show", "wlanreport" }, 120_000);
            if (!r.Ok)
            {
                // stderr is preferred, then stdout. A timeout gets its own fixed word.
                messaggio = r.TimedOut ? "timeout" : (r.StdErr.Length > 0 ? r.StdErr.Trim() : r.StdOut.Trim());
                if (messaggio.Length == 0) messaggio = Loc.T("netsh non ha risposto", "netsh didn't answer");
                return false;
            }
            try
            {
                var cartella = new DirectoryInfo(CartellaRapporto);
                if (!cartella.Exists) { messaggio = Loc.T("Windows non ha scritto il rapporto.", "Windows didn't write the report."); return false; }
                // Il più recente, e solo se è di adesso: uno più vecchio è rimasto da prima.
                var trovato = cartella.GetFiles("*.html").OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
                // Any HTML file older than the start of this run is treated as left over from an
                // earlier report.
                if (trovato == null || trovato.LastWriteTime < adesso)
                { messaggio = Loc.T("Windows non ha scritto un rapporto nuovo.", "Windows didn't write a new report."); return false; }
                file = trovato.FullName;
                return true;
            }
            catch (Exception ex) { messaggio = ex.Message; return false; }
        }

        public void Apri(string file)
        {
            var perche = ApriConWindows(file);
            // An empty reason means the file opened; only a failure is logged.
            if (perche.Length > 0) Log.Warn("dottore-wifi", "apri rapporto: " + perche);
        }

        /// <summary>Apre il rapporto con Windows; restituisce il motivo se non ci riesce.</summary>
        private static string ApriConWindows(string file) => BraleTra.Helpers.Apri.SchermataDiWindows(file);

    }
}
