using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Threading;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>La lettura degli eventi di Windows condivisa dai dottori.</summary>
    internal static class EventiPerIDottori
    {
        /// <summary>Passa al massimo `tetto` eventi da `registro` col filtro XPath, dal
        /// più recente: si ferma dove cominciano i vecchi, non legge tutto il registro.</summary>
        public static void Leggi(string registro, string xpath, int tetto, System.Action<EventRecord> perOgnuno)
        {
            // Newest first, so the age check below can stop at the first old event.
            var q = new EventLogQuery(registro, PathType.LogName, xpath) { ReverseDirection = true };
            using (var r = new EventLogReader(q))
            {
                int pezzi = 0;
                for (EventRecord e = r.ReadEvent(); e != null; e = r.ReadEvent())
                    using (e)
                    {
                        // This break relies on the reverse order: every event after this one is
                        // older.
                        if (LineaDiBaseErrori.Vecchio(e.TimeCreated)) break;
                        // A callback that throws skips only that event, and the event still counts
                        // toward the cap.
                        try { perOgnuno(e); } catch { }
                        if (++pezzi >= tetto) break;
                    }
            }
        }

        /// <summary>I giorni in millisecondi, per il filtro `TimeCreated[timediff..]` degli eventi.</summary>
        public static string Ms(int giorni) => ((long)giorni * 86_400_000L).ToString();

        public static string Proprieta(EventRecord e, int i)
        {
            // A missing index or a null value gives an empty string, never an exception.
            try { return e.Properties != null && e.Properties.Count > i ? e.Properties[i].Value?.ToString() ?? "" : ""; }
            catch { return ""; }
        }
    }

    /// <summary>La parte vera del video: Win32_VideoController via WMI, pnputil per il
    /// driver, il registro eventi per i ripristini del driver e gli aggiornamenti.</summary>
    public sealed class MondoVideoVero : IMondoVideo
    {
        public List<SchedaVideo> Schede()
        {
            var lista = new List<SchedaVideo>();
            // Con un tempo massimo (vedi WmiATempo): dove WMI non risponde la lettura non
            // ferma il giro del dottore. Senza schede il dottore sta zitto.
            WmiATempo.Leggi(
                "SELECT Name, PNPDeviceID, DriverVersion, DriverDate, AdapterCompatibility, ConfigManagerErrorCode, InfFilename FROM Win32_VideoController",
                o =>
                {
                    var s = new SchedaVideo
                    {
                        Nome = o["Name"]?.ToString() ?? "?",
                        Id = o["PNPDeviceID"]?.ToString() ?? "",
                        VersioneDriver = o["DriverVersion"]?.ToString() ?? "",
                        Produttore = o["AdapterCompatibility"]?.ToString() ?? "",
                    };
                    // A missing error code means 0. A value that fails conversion leaves the
                    // default.
                    try { s.CodiceErrore = o["ConfigManagerErrorCode"] == null ? 0 : System.Convert.ToInt32(o["ConfigManagerErrorCode"]); } catch { }
                    s.DriverDiBase = string.Equals(o["InfFilename"]?.ToString() ?? "", "display.inf", System.StringComparison.OrdinalIgnoreCase);
                    try
                    {
                        var dd = o["DriverDate"]?.ToString() ?? "";
                        // DriverDate is a WMI datetime string. An empty or unparsable one leaves
                        // DataDriver unset.
                        if (dd.Length > 0) s.DataDriver = ManagementDateTimeConverter.ToDateTime(dd);
                    }
                    catch { }
                    lista.Add(s);
                });
            return lista;
        }

        /// <summary>I ripristini che Windows ha fatto da solo: sorgente Display, evento 4101.</summary>
        public (int quanti, System.DateTime? ultimo) RipristiniDriver(int giorni)
        {
            int quanti = 0; System.DateTime? ultimo = null;
            // Ms works in long because 30 days is 2,592,000,000 ms, which is more than
            // int.MaxValue.
            string q = "*[System[Provider[@Name='Display'] and EventID=4101 and TimeCreated[timediff(@SystemTime) <= " + EventiPerIDottori.Ms(giorni) + "]]]";
            // Counting stops at 200. The first event seen is the newest, so ultimo keeps that one.
            EventiPerIDottori.Leggi("System", q, 200, e => { quanti++; if (ultimo == null) ultimo = e.TimeCreated; });
            return (quanti, ultimo);
        }

        /// <summary>L'ultimo aggiornamento di Windows installato.</summary>
        public System.DateTime? UltimoAggiornamentoWindows(int giorni)
        {
            System.DateTime? ultimo = null;
            string q = "*[System[Provider[@Name='Microsoft-Windows-WindowsUpdateClient'] and EventID=19 and TimeCreated[timediff(@SystemTime) <= " + EventiPerIDottori.Ms(giorni) + "]]]";
            // A cap of 1 is enough: newest first means the first match is the last install.
            EventiPerIDottori.Leggi("System", q, 1, e => ultimo = e.TimeCreated);
            return ultimo;
        }

        public EsitoComando Pnputil(params string[] argomenti) => Services.Risoluzioni.Pnputil.Esegui(argomenti);
        public void Aspetta(int millisecondi) => Thread.Sleep(millisecondi);
    }
}
