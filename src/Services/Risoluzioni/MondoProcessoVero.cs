using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>La parte vera del dottore del processo: mi dice cosa c'è adesso, rilegge
    /// quando c'è un carico (rilancio), ferma e riavvia i servizi.</summary>
    public sealed class MondoProcessoVero : IMondoProcesso
    {
        private readonly Services.ConsumiService _consumi;
        private readonly Services.ProcessService _processi;
        private readonly IServiziDiWindows _windows;

        public MondoProcessoVero(Services.ConsumiService consumi, Services.ProcessService processi, IServiziDiWindows windows)
        {
            _consumi = consumi; _processi = processi; _windows = windows;
            // By default the process readings are the top 8 per list, each measured over a 1500 ms
            // window. Both properties can be set, so the readings can be replaced without touching
            // WMI or the sensors.
            Lettura = () => _consumi.LeggiRitmo(8, MillisecondiDiMisura);
            LetturaTotale = CpuTotale;   // il dato giusto, non la somma dei processi
        }

        /// <summary>Il totale del processore (0–100) letto da WMI; -1 se non leggibile.</summary>
        public System.Func<double> LetturaTotale { get; set; }

        /// <summary>Il tempo di uno "scatto" della lettura, in millisecondi.</summary>
        public const int MillisecondiDiMisura = 1500;

        /// <summary>Come leggo il momento: i consumi dei processi dai sensori.</summary>
        public System.Func<ConsumiOra> Lettura { get; set; }

        /// <summary>Guardo adesso.</summary>
        public FattiProcesso Misura()
        {
            var fatti = new FattiProcesso();
            var ora = Lettura();
            fatti.MisuraValida = ora != null && ora.RitmiValidi;     // il primo giro non sa il ritmo
            // With no reading there is nothing to collect. Letti goes false and the service query
            // and the total CPU read are skipped.
            if (ora == null) { fatti.Letti = false; return fatti; }

            // The service map is read once and shared by both collections, so a second reading
            // never repeats the WMI query.
            var comandi = ServiziPerProcesso();
            var nuova = Raccogli(ora, comandi);

            // La prova è del computer, non della somma dei processi; la nostra parte non si conta.
            double cpu = System.Math.Max(0, LetturaTotale() - CpuDiBraleTra(ora));

            // Un picco di un solo giro non è un consumo vero: con un processo pesante o col
            // computer carico rileggo e tengo il valore minore. Chi sparisce alla seconda
            // lettura va a zero.
            if (System.Linq.Enumerable.Any(
                    nuova.Values,
                    p => p.CpuPercento >= 35d || p.DiscoKbAlSecondo >= 50000d)
                || cpu >= 90d)
            {
                ConsumiOra ora2 = null;
                // Each extra Lettura waits another measuring window, so it only runs when a
                // process or the whole machine crosses the thresholds.
                try { ora2 = Lettura(); } catch { /* la seconda lettura non riuscita: vale la prima */ }
                if (ora2 != null && ora2.RitmiValidi)
                {
                    var nuova2 = Raccogli(ora2, comandi);
                    foreach (var p in nuova.Values)
                    {
                        // The lower value is kept per PID. Example: 80% then 12% keeps 12%.
                        if (nuova2.TryGetValue(p.Pid, out var p2))
                        { p.CpuPercento = System.Math.Min(p.CpuPercento, p2.CpuPercento);
                          p.DiscoKbAlSecondo = System.Math.Min(p.DiscoKbAlSecondo, p2.DiscoKbAlSecondo); }
                        else
                        { p.CpuPercento = 0; p.DiscoKbAlSecondo = 0; }   // non c'è più: era un picco
                    }
                    // The BraleTra share comes from the second reading, to match the second total.
                    // If WMI fails (-1), the clamp gives 0 and the minimum stays 0.
                    cpu = System.Math.Min(cpu, System.Math.Max(0, LetturaTotale() - CpuDiBraleTra(ora2)));
                }
            }

            fatti.Processi = new List<ProcessoIngordo>(nuova.Values);

            // Per i processi pesanti guardo se hanno una finestra in primo piano.
            foreach (var p in fatti.Processi)
                if (p.CpuPercento >= 35d || p.DiscoKbAlSecondo >= 50000d)
                    try
                    {
                        // The process may have exited since the reading. The exception is
                        // swallowed and InPrimoPiano keeps its default.
                        using var qui = System.Diagnostics.Process.GetProcessById(p.Pid);
                        p.InPrimoPiano = qui.MainWindowHandle != System.IntPtr.Zero;
                    }
                    catch { }

            // Example: WMI total 40, BraleTra 5 in the top CPU list, so 35 is kept.
            fatti.CpuTotale = cpu;              // quello vero
            // Persistenza reads these facts, so it has to run after Processi and CpuTotale are
            // set.
            fatti.MinutiSopraSoglia = DottoreProcesso.Persistenza(fatti, System.DateTime.UtcNow);
            return fatti;
        }

        /// <summary>Quanto del computer sta toccando BraleTra da sé in quel giro.</summary>
        private static double CpuDiBraleTra(ConsumiOra c)
        {
            // Only the CPU list counts. If BraleTra is not among the top entries, its share is 0.
            var v = System.Linq.Enumerable.FirstOrDefault(c.PerCpu, voce => voce.Pid == System.Environment.ProcessId);
            return v == null ? 0 : System.Math.Max(0, v.CpuPercento);
        }

        private static Dictionary<int, ProcessoIngordo> Raccogli(ConsumiOra c, Dictionary<int, List<string>> comandi)
        {
            var dict = new Dictionary<int, ProcessoIngordo>();
            // Lists are merged CPU first, then disk, then RAM. The name fields come from the first
            // list where a PID appears.
            foreach (var voce in System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(c.PerCpu, c.PerDisco), c.PerRam))
            {
                // La voce di BraleTra stesso non è un processo di chi usa il computer: la salto.
                if (voce.Pid == System.Environment.ProcessId) continue;
                if (!dict.TryGetValue(voce.Pid, out var p))
                {
                    p = new ProcessoIngordo { Pid = voce.Pid, Nome = voce.Nome, NomeLeggibile = voce.NomeLeggibile };
                    // Services are attached only when the entry is created. Processes that host no
                    // running service keep the default Servizi.
                    if (comandi.TryGetValue(voce.Pid, out var lis)) p.Servizi = lis;
                    dict[voce.Pid] = p;
                }
                // Massimo, non somma: la stessa voce sulla CPU, sul disco e sulla RAM è UN processo.
                p.CpuPercento = System.Math.Max(p.CpuPercento, voce.CpuPercento);
                p.DiscoKbAlSecondo = System.Math.Max(p.DiscoKbAlSecondo, voce.DiscoKbAlSecondo);
                p.RamMb = System.Math.Max(p.RamMb, voce.RamMb);
            }
            return dict;
        }

        /// <summary>Il totale del processore (0–100), via WMI. `-1` se non leggibile.</summary>
        private static double CpuTotale()
        {
            try
            {
                using var cerca = new System.Management.ManagementObjectSearcher(
                    "SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
                // Only the first row is used. With no rows or on an error the result is -1.
                foreach (var o in cerca.Get())
                    return System.Convert.ToDouble(o["PercentProcessorTime"]);
            }
            catch { }
            return -1;
        }

        /// <summary>I servizi in esecuzione raggruppati per processo che li ospita.</summary>
        private static Dictionary<int, List<string>> ServiziPerProcesso()
        {
            var dict = new Dictionary<int, List<string>>();
            try
            {
                using var cerca = new System.Management.ManagementObjectSearcher(
                    "SELECT Name, ProcessId FROM Win32_Service WHERE State='Running' AND ProcessId > 0");
                foreach (var o in cerca.Get())
                {
                    int pid = System.Convert.ToInt32(o["ProcessId"]);
                    string nome = o["Name"]?.ToString() ?? "";
                    if (nome.Length == 0) continue;
                    if (!dict.TryGetValue(pid, out var lis))
                    {
                        lis = new List<string>();
                        dict[pid] = lis;
                    }
                    lis.Add(nome);
                }
            }
            catch (System.Exception ex) { Log.Warn("dottore-processo", "servizi per processo: " + ex.Message); }
            // After a WMI error the map holds whatever was read before it, possibly nothing.
            return dict;
        }

        public bool FermaServizio(string nome, out string messaggio)
        {
            messaggio = "";
            // Only names that are keys of ServiziCalmabili can be stopped or started.
            if (!DottoreProcesso.ServiziCalmabili.ContainsKey(nome))
            {
                messaggio = Loc.T("non è fra i servizi che si possono mettere in pausa", "not among the services that can be paused");
                return false;
            }
            // Only stopping consults the blacklist. Starting accepts any name that passes the
            // check above.
            if (CuraServizi.InListaNera(_windows.Leggi(nome)))
            {
                messaggio = Loc.T("è fra i servizi che BraleTra non tocca", "it's among the services BraleTra doesn't touch");
                return false;
            }
            // Zero from Ferma means success. Any other code goes into the message text.
            int codice = _windows.Ferma(nome, 30);
            if (codice != 0) messaggio = Loc.T("codice {0}", "code {0}", codice);
            return codice == 0;
        }

        public bool AvviaServizio(string nome, out string messaggio)
        {
            messaggio = "";
            if (!DottoreProcesso.ServiziCalmabili.ContainsKey(nome))
            {
                messaggio = Loc.T("non è fra i servizi che si possono mettere in pausa", "not among the services that can be paused");
                return false;
            }
            int codice = _windows.Avvia(nome, 30);
            if (codice != 0) messaggio = Loc.T("codice {0}", "code {0}", codice);
            return codice == 0;
        }

        public bool ChiudiProcesso(int pid, out string messaggio) => _processi.KillProcess(pid, out messaggio);

        public IdentitaProcesso Identita(int pid) => IdentitaProcesso.Leggi(pid);

        public StatoServizio StatoDelServizio(string nome)
        {
            try
            {
                var info = _windows.Leggi(nome);
                // A missing service gives the default state, while a read that throws gives
                // NonLetto, so the two stay distinct.
                return info.Esiste ? info.Stato : default(StatoServizio);
            }
            catch { return StatoServizio.NonLetto; }
        }

        public void Aspetta(int millisecondi) => System.Threading.Thread.Sleep(millisecondi);
    }
}
