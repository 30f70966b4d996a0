/*
 * Provides the readings for the temperature troubleshooter. MondoTemperaturaVero reads CPU, GPU
 * and fan values from TemperaturaService, disk temperatures from SMART, and the busiest processes
 * from ConsumiService. Closing a process goes through ProcessService. ScegliDiscoCaldo ranks disks
 * by how far they are past their kind's threshold, giving a large bonus for a critical warning.
 * MondoTemperaturaPigro builds the real object only on its first use and then forwards calls to
 * it.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>La parte vera: usa i sensori e la lettura processi che ci sono già; la
    /// chiusura di un processo passa per ProcessService.</summary>
    public sealed class MondoTemperaturaVero : IMondoTemperatura
    {
        /// <summary>
        /// All four services are set once in the constructor.
        /// </summary>
        private readonly TemperaturaService _temperature;
        private readonly SmartReadService _smart;
        private readonly ConsumiService _consumi;
        private readonly ProcessService _processi;

        public MondoTemperaturaVero(TemperaturaService temperature, SmartReadService smart,
                               ConsumiService consumi, ProcessService processi)
        {
            _temperature = temperature; _smart = smart; _consumi = consumi; _processi = processi;
        }

        public (double cpu, double gpu, double ventolaGiri) Temperature()
        {
            // One sensor read, returned as CPU degrees, GPU degrees and fan speed.
            var t = _temperature.Leggi();
            return (t.CpuGradi, t.GpuGradi, t.VentolaGiri);
        }

        /// <summary>Il disco che fa più caldo, letto dallo SMART, col suo genere.</summary>
        public DiscoCaldo DiscoPiuCaldoColTipo()
            => ScegliDiscoCaldo(_smart.Read() ?? new List<SmartDisk>());

        /// <summary>Il disco più oltre la soglia di temperatura del suo genere; un avviso
        /// critico del disco pesa più del caldo. A parità vince il più caldo.</summary>
        public static DiscoCaldo ScegliDiscoCaldo(IEnumerable<SmartDisk> dischi)
        {
            // Returned unchanged when no disk has a readable temperature or a warning.
            var piuCaldo = new DiscoCaldo();
            // Starting at MinValue lets the first eligible disk always win.
            double rispettoAlleSoglie = double.MinValue;
            foreach (var d in dischi)
            {
                if (d == null) continue;
                var celsius = d.TemperaturaSmart();
                // -1 stands for unreadable; it is used in the tie-break and stored as Gradi.
                double g = celsius ?? -1;
                // Only bit 0x02 of the NVMe critical warning is checked.
                bool avviso = d.Nvme != null && (d.Nvme.AvvisoCritico & 0x02) != 0;
                if (celsius == null && !avviso) continue;    // illeggibile E senza avviso
                string genere = d.Genere;
                // The score is degrees minus the first threshold SoglieDelDisco returns for the
                // kind, plus 1000 with a warning. An unreadable disk with a warning counts as 0
                // degrees. For example, with thresholds of 70 and 45, an SSD at 60 scores -10 and
                // a disk at 50 scores 5, so the cooler disk wins.
                double lontanoDalleSoglie = (celsius == null ? 0 : g) - DottoreTemperatura.SoglieDelDisco(genere).Item1
                                            + (avviso ? 1000 : 0);   // l'avviso pesa più del caldo
                // On an equal score, the higher temperature wins.
                if (lontanoDalleSoglie > rispettoAlleSoglie
                    || (lontanoDalleSoglie == rispettoAlleSoglie && g > piuCaldo.Gradi))
                {
                    rispettoAlleSoglie = lontanoDalleSoglie;
                    piuCaldo = new DiscoCaldo
                    {
                        Gradi = celsius == null ? -1 : g,
                        Nome = d.Model.Length > 0 ? d.Model : d.Label,
                        Genere = genere,
                        AvvisoDelDisco = avviso,
                    };
                }
            }
            return piuCaldo;
        }

        /// <summary>
        /// The plain hottest readable disk, ignoring kind and warnings. It returns -1 and "" when
        /// no disk is readable.
        /// </summary>
        public (double gradi, string nome) DiscoPiuCaldo()
        {
            double peggiore = -1; string nome = "";
            foreach (var d in _smart.Read() ?? new List<SmartDisk>())
            {
                var c = d.TemperaturaSmart();
                if (c == null) continue;
                var t = c.Value;
                if (t > peggiore) { peggiore = t; nome = d.Model.Length > 0 ? d.Model : d.Label; }
            }
            return (peggiore, nome);
        }

        public List<ProcessoCaldo> ProcessiPerCpu(int quanti)
        {
            var ora = _consumi.LeggiTop(quanti);
            // Without valid rates, which is the case on the first reading, the list is empty.
            if (ora == null || !ora.RitmiValidi) return new List<ProcessoCaldo>();   // primo giro: vuoto
            var lista = new List<ProcessoCaldo>();
            // Keeps the order of PerCpu as returned by LeggiTop.
            foreach (var p in ora.PerCpu)
                lista.Add(new ProcessoCaldo { Pid = p.Pid, Nome = p.Nome, NomeLeggibile = p.NomeLeggibile, CpuPercento = p.CpuPercento });
            return lista;
        }

        // Portatile se il computer ha una batteria.
        public bool Portatile() => BatteryWearService.BatteriaDelComputerPresente();

        public bool Chiudi(int pid, out string messaggio) => _processi.KillProcess(pid, out messaggio);
        public IdentitaProcesso Identita(int pid) => IdentitaProcesso.Leggi(pid);
        public void Aspetta(int millisecondi) => System.Threading.Thread.Sleep(millisecondi);
    }

    /// <summary>Costruisce i sensori veri solo alla prima domanda, così non pesano
    /// quando il dottore non serve.</summary>
    public sealed class MondoTemperaturaPigro : IMondoTemperatura
    {
        /// <summary>
        /// Null until the first call that needs the real object.
        /// </summary>
        private MondoTemperaturaVero _vero;

        /// <summary>
        /// Created on first access with its own new services, including two separate ConsumiService
        /// instances.
        /// </summary>
        private MondoTemperaturaVero Vero => _vero ??= new MondoTemperaturaVero(
            new TemperaturaService(new Services.HardwareMonitorService(), new ConsumiService()),
            new SmartReadService(), new ConsumiService(), new ProcessService());

        public (double cpu, double gpu, double ventolaGiri) Temperature() => Vero.Temperature();
        public (double gradi, string nome) DiscoPiuCaldo() => Vero.DiscoPiuCaldo();
        public DiscoCaldo DiscoPiuCaldoColTipo() => Vero.DiscoPiuCaldoColTipo();
        public List<ProcessoCaldo> ProcessiPerCpu(int quanti) => Vero.ProcessiPerCpu(quanti);
        public bool Portatile() => Vero.Portatile();
        public bool Chiudi(int pid, out string messaggio) => Vero.Chiudi(pid, out messaggio);
        /// <summary>
        /// Identita and Aspetta do not touch Vero, so they never trigger construction.
        /// </summary>
        public IdentitaProcesso Identita(int pid) => IdentitaProcesso.Leggi(pid);
        public void Aspetta(int millisecondi) => System.Threading.Thread.Sleep(millisecondi);
    }
}
