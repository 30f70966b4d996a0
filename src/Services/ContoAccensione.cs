using System;
using System.Collections.Generic;
using BraleTra.Cervello;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>Una voce di ritardo letta dal registro eventi: chi ha rallentato una fase.</summary>
    public sealed class VoceRitardoAvvio
    {
        /// <summary>«programma» (101/201/301), «driver» (102/202/302), «servizio» (103/203/303), «dispositivo» (109).</summary>
        public const string Programma = "programma", Driver = "driver", Servizio = "servizio", Dispositivo = "dispositivo";

        /// <summary>Il momento dell'evento letto dal registro.</summary>
        public DateTime Quando { get; set; } = DateTime.MinValue;

        /// <summary>«avvio», «spegnimento», «ripresa» — la finestra in cui il ritardo si è fatto sentire.</summary>
        public string Fase { get; set; } = "avvio";

        /// <summary>Il tipo «virtualizzazione».</summary>
        public const string Virtualizzazione = "virtualizzazione";

        /// <summary>«avvio», «spegnimento», «ripresa» — la finestra in cui il ritardo si è fatto sentire.</summary>
        public const string FaseAvvio = "avvio", FaseSpegnimento = "spegnimento", FaseRipresa = "ripresa";

        /// <summary>Il nome pulito, dal primo campo dell'evento che ne dà uno.</summary>
        public string Nome { get; set; } = "";
        /// <summary>«programma» (101), «driver» (102), «servizio» (103), «dispositivo» (109).</summary>
        public string Tipo { get; set; } = Programma;
        /// <summary>Il percorso scritto nell'evento, vuoto dove non c'è.</summary>
        public string Percorso { get; set; } = "";
        /// <summary>Il nome amichevole, dove c'è.</summary>
        public string NomeAmichevole { get; set; } = "";
        /// <summary>Il ritardo in secondi (la media, dopo il riassunto).</summary>
        public double Secondi { get; set; }
        /// <summary>Quante volte la voce compare nel registro.</summary>
        public int Episodi { get; set; } = 1;
        /// <summary>Protetta dalle regole di avvio — mostrata e non toccata.</summary>
        public bool NonSiTocca { get; set; }
    }

    /// <summary>
    /// Legge i ritardi di avvio, spegnimento e ripresa dal registro eventi — un evento per
    /// programma, driver, servizio o dispositivo —, li raggruppa per nome con la media e
    /// calcola i secondi su cui si può agire. Ritardi sotto un secondo o sopra dieci minuti
    /// si scartano.
    /// </summary>
    public static class ContoAccensione
    {
        public const int EventoProgramma = 101;
        public const int EventoDriver = 102;
        public const int EventoServizio = 103;

        public const double SecondiMinimi = 1d;
        public const double SecondiMassimi = 600d;

        /// <summary>Ritardo di un dispositivo (ID 109): si mostra, ma non si conta tra i secondi su cui si può agire.</summary>
        public const int EventoDispositivo = 109;

        /// <summary>Gli stessi tre tipi allo spegnimento.</summary>
        public const int EventoSpegnimentoProgramma = 201;
        public const int EventoSpegnimentoDriver = 202;
        public const int EventoSpegnimentoServizio = 203;

        /// <summary>Gli stessi tre tipi alla ripresa.</summary>
        public const int EventoRipresaProgramma = 301;
        public const int EventoRipresaDriver = 302;
        public const int EventoRipresaServizio = 303;

        /// <summary>Tutti gli id di evento delle tre fasi: avvio, spegnimento e ripresa.</summary>
        public static int[] EventiDiTutteLeFasi()
        {
            // The order is start, shutdown, resume, each in the order of its own array.
            var tutti = new List<int>(EventiDiAvvio);
            tutti.AddRange(EventiDiSpegnimento);
            tutti.AddRange(EventiDiRipresa);
            return tutti.ToArray();
        }

        /// <summary>Il tipo di una voce, dall'id del suo evento.</summary>
        public static string TipoDaEvento(int id)
        {
            switch (id)
            {
                // 101, 201, 301 and any unknown id fall through to programma.
                case 102: case 202: case 302: return VoceRitardoAvvio.Driver;
                case 103: case 203: case 303: return VoceRitardoAvvio.Servizio;
                case 109: return VoceRitardoAvvio.Dispositivo;
                default: return VoceRitardoAvvio.Programma;
            }
        }

        /// <summary>La finestra da cui viene un evento, dalle centinaia del suo numero.</summary>
        public static string FaseDaEvento(int id)
        {
            // The hundreds select the phase; 1xx, 109 and ids outside 200–399 count as startup.
            if (id >= 200 && id < 300) return VoceRitardoAvvio.FaseSpegnimento;
            if (id >= 300 && id < 400) return VoceRitardoAvvio.FaseRipresa;
            return VoceRitardoAvvio.FaseAvvio;
        }

        /// <summary>
        /// Una voce dall'XML dell'evento, con il suo momento; <c>null</c> se l'evento
        /// non la dà.
        /// </summary>
        /// <param name="quando">Il momento dell'evento letto dal registro.</param>
        public static VoceRitardoAvvio DaXml(int id, string xml, DateTime quando)
        {
            // A null result passes through without a timestamp.
            var voce = DaXml(id, xml);
            if (voce != null) voce.Quando = quando;
            return voce;
        }

        /// <summary>
        /// Una voce dall'XML dell'evento; <c>null</c> se mancano il ritardo o il nome,
        /// o se il ritardo è fuori dalle soglie.
        /// </summary>
        public static VoceRitardoAvvio DaXml(int id, string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            double millisec = -1;
            // The first field with a positive value wins. A zero or missing field moves on to the
            // next name in the list.
            foreach (var campo in CampiDelRitardo)
            {
                millisec = EventLogService.EstraiValore(xml, campo);
                if (millisec > 0) break;
            }
            if (millisec <= 0) return null;

            // Rounding comes before the thresholds. For example, 950 ms becomes 1.0 and is kept,
            // while 940 ms becomes 0.9 and is rejected.
            double secondi = Math.Round(millisec / 1000d, 1);
            if (secondi < SecondiMinimi || secondi > SecondiMassimi) return null;

            string nome = "";
            foreach (var campo in CampiDelNome)
            {
                // Each candidate is cleaned before testing, so a field that cleans down to empty
                // falls through to the next one.
                nome = Pulisci(EstraiTesto(xml, campo));
                if (nome.Length > 0) break;
            }
            if (nome.Length == 0) return null;

            return new VoceRitardoAvvio
            {
                Nome = nome,
                Tipo = TipoDaEvento(id),
                Fase = FaseDaEvento(id),
                Secondi = secondi,
                Episodi = 1,
                Percorso = EstraiTesto(xml, "Path"),
                NomeAmichevole = EstraiTesto(xml, "FriendlyName"),
                NonSiTocca = ProgrammiDaNonToccare.Vale(nome)
            };
        }

        /// <summary>
        /// Più voci con lo stesso nome (senza badare alle maiuscole) diventano <b>una riga
        /// con la media</b> e il numero di episodi; le voci fuori soglia si scartano.
        /// L'elenco va dal più lento; con <paramref name="massimo"/> sopra zero si tengono
        /// solo le prime righe.
        /// </summary>
        public static List<VoceRitardoAvvio> Riassumi(IEnumerable<VoceRitardoAvvio> grezze, int massimo = 5)
        {
            // Names are grouped ignoring case. The first occurrence supplies type, phase, path and
            // friendly name for the whole row.
            var per = new Dictionary<string, VoceRitardoAvvio>(StringComparer.OrdinalIgnoreCase);
            var somme = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (grezze != null)
                foreach (var v in grezze)
                {
                    // Entries with no name are dropped rather than grouped under an empty key.
                    if (v == null || string.IsNullOrWhiteSpace(v.Nome)) continue;
                    // Le stesse soglie della lettura: fuori da queste la media ne uscirebbe falsata.
                    if (v.Secondi < SecondiMinimi || v.Secondi > SecondiMassimi) continue;
                    VoceRitardoAvvio v2;
                    if (!per.TryGetValue(v.Nome, out v2))
                    {
                        per[v.Nome] = new VoceRitardoAvvio
                        {
                            Nome = v.Nome,
                            Tipo = v.Tipo,
                            Episodi = 1,
                            NonSiTocca = v.NonSiTocca,
                            Fase = v.Fase,
                            Percorso = v.Percorso,
                            NomeAmichevole = v.NomeAmichevole
                        };
                        // Raw sums are kept apart from the rows, so the average is rounded only
                        // once at the end.
                        somme[v.Nome] = v.Secondi;
                    }
                    else
                    {
                        v2.Episodi++;
                        somme[v.Nome] += v.Secondi;
                    }
                }

            var elenco = new List<VoceRitardoAvvio>();
            foreach (var kv in per)
            {
                // La media con lo stesso arrotondamento a un decimale della lettura.
                kv.Value.Secondi = Math.Round(somme[kv.Key] / kv.Value.Episodi, 1);
                elenco.Add(kv.Value);
            }
            // Slowest first. Rows with equal seconds have no guaranteed order.
            elenco.Sort((a, b) => b.Secondi.CompareTo(a.Secondi));
            // A limit of zero or less keeps every row.
            if (massimo > 0 && elenco.Count > massimo) elenco = elenco.GetRange(0, massimo);
            return elenco;
        }

        /// <summary>
        /// I secondi su cui ci si può agire: la media dei programmi del registro che sono
        /// <b>ancora nell'elenco di avvio</b> e non sono protetti dalle regole. Driver,
        /// servizi e dispositivi non contano. <c>-1</c> se mancano i dati.
        /// </summary>
        public static double SecondiSuCuiSiPuoAgire(List<VoceRitardoAvvio> grezze,
                                                    List<StartupItem> elencoAdesso)
        {
            // -1 means "no data", so callers can tell it apart from a genuine total of zero.
            if (grezze == null || grezze.Count == 0) return -1;
            if (elencoAdesso == null) return -1;
            // Solo le voci ancora nell'avvio, riassunte senza limite di righe.
            var confrontabili = AvvioStorico.SoloQuelliDavveroNellAvvio(grezze, elencoAdesso);
            // Zero keeps every row, so no program is left out of the total.
            var normalizzati = Riassumi(confrontabili, 0);

            double totale = 0;
            foreach (var v in normalizzati)
            {
                if (v == null) continue;
                // Only programs count; drivers, services and devices are shown but never added.
                if (v.Tipo != VoceRitardoAvvio.Programma) continue;   // driver/servizio non li tiro via io
                if (v.NonSiTocca) continue;
                totale += v.Secondi;
            }
            // The sum is rounded to one decimal, the same as the averages.
            return Math.Round(totale, 1);
        }

        /// <summary>
        /// A null list gives 0. Unlike SecondiSuCuiSiPuoAgire, this applies no filtering by type,
        /// protection or thresholds.
        /// </summary>
        public static double TotaleSecondi(List<VoceRitardoAvvio> voci)
        {
            double t = 0;
            if (voci != null)
                foreach (var v in voci) t += v.Secondi;
            return Math.Round(t, 1);
        }

        /// <summary>I secondi come testo: un decimale sotto i dieci, interi da dieci in su.</summary>
        public static string Secondi(double v)
        {
            // For example, 9.94 gives "9.9" and 12.6 gives "13". 9.96 rounds to 10 but still goes
            // through the one-decimal branch.
            return Math.Round(v, v < 10 ? 1 : 0).ToString(Loc.CulturaDeiNumeri);
        }

        /// <summary>Il testo del primo elemento <c>&lt;Data Name='chiave'&gt;</c> dell'XML; vuoto se manca.</summary>
        public static string EstraiTesto(string xml, string chiave)
        {
            if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(chiave)) return "";
            // Una sola ricerca, quella che importa: dove si apre il marchietto e dove
            // si chiude, non la lista di tutti i marchietti del manuale.
            string apertura = "Name='" + chiave + "'>";
            // The single-quoted attribute form is tried first, then the double-quoted one.
            int i = xml.IndexOf(apertura, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                apertura = "Name=\"" + chiave + "\">";
                i = xml.IndexOf(apertura, StringComparison.OrdinalIgnoreCase);
            }
            if (i < 0) return "";

            int inizio = i + apertura.Length;
            // The text runs up to the next '<'. An empty element, or no closing tag, gives an
            // empty string.
            int fine = xml.IndexOf('<', inizio);
            if (fine <= inizio) return "";
            return xml.Substring(inizio, fine - inizio).Trim();
        }

        /// <summary>
        /// Via le virgolette, la strada delle cartelle e l'estensione .exe, .dll o .sys:
        /// resta il nome vero e proprio; vuoto se è più corto di due o più lungo di
        /// sessanta caratteri.
        /// </summary>
        public static string Pulisci(string grezzo)
        {
            if (string.IsNullOrWhiteSpace(grezzo)) return "";
            // Outer spaces are trimmed before the quotes, so a quoted path padded with spaces is
            // still unquoted.
            string s = grezzo.Trim().Trim('"');

            // Solo il nome del file, niente strada prima dell'ultima barra.
            int barra = s.LastIndexOfAny(new[] { '\\', '/' });
            // A trailing slash leaves the string unchanged, because nothing follows the last
            // separator.
            if (barra >= 0 && barra + 1 < s.Length) s = s.Substring(barra + 1);

            // Via l'estensione .exe, .dll o .sys.
            if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || s.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || s.EndsWith(".sys", StringComparison.OrdinalIgnoreCase))
            {
                // The four characters removed are the dot and the three-letter extension.
                s = s.Substring(0, s.Length - 4);
            }
            s = s.Trim();
            // For example, "C:\App\x.exe" cleans to "x", which is too short, so no name comes from
            // that field.
            if (s.Length < 2 || s.Length > 60) return "";
            return s;
        }

        /// <summary>I campi del tempo, in ordine di preferenza.</summary>
        private static readonly string[] CampiDelRitardo = { "DegradationTime", "TotalTime", "Time" };

        /// <summary>I campi che possono dare il nome, in ordine di preferenza.</summary>
        private static readonly string[] CampiDelNome = { "Name", "FriendlyName", "FileName", "ServiceName", "Path" };

        /// <summary>Gli id di evento dell'avvio.</summary>
        public static readonly int[] EventiDiAvvio = { EventoProgramma, EventoDriver, EventoServizio, EventoDispositivo };

        /// <summary>Gli id di evento dello spegnimento, nello stesso ordine dei tipi.</summary>
        public static readonly int[] EventiDiSpegnimento = { 201, 202, 203 };

        /// <summary>Gli id di evento della ripresa, nello stesso ordine dei tipi.</summary>
        public static readonly int[] EventiDiRipresa = { 301, 302, 303 };
    }
}
