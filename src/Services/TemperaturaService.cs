using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services
{
    /// <summary>
    /// Una rilevazione del calore del PC: la temperatura del processore e della scheda video,
    /// le ventole e, quando fa caldo, il programma a cui quel calore è attribuito.
    /// </summary>
    public sealed class TemperaturaOra
    {
        /// <summary>La temperatura del processore in gradi, -1 se non la si legge.</summary>
        public double CpuGradi { get; set; } = -1;
        /// <summary>
        /// Any reading at or below zero counts as unread, not only -1.
        /// </summary>
        public bool CpuMisurata => CpuGradi > 0;

        /// <summary>La temperatura della scheda video in gradi, -1 se non la si legge.</summary>
        public double GpuGradi { get; set; } = -1;
        public bool GpuMisurata => GpuGradi > 0;

        /// <summary>
        /// Il calore delle altre parti della scheda video: il punto caldo e la memoria.
        /// La scheda scalda su più punti, e quello del cuore non è sempre il più alto.
        /// </summary>
        public double GpuAltriGradi { get; set; } = -1;

        /// <summary>I giri della ventola più veloce, -1 se non ne risulta nemmeno una.</summary>
        public double VentolaGiri { get; set; } = -1;

        /// <summary>Il programma che lavora e a cui quel calore è attribuito, se ce n'è uno.</summary>
        public VoceConsumo? Colpevole { get; set; }

        /// <summary>
        /// Una sola frase da mostrare: che calore fa e, se si vede, quale programma lo provoca.
        /// </summary>
        public string Spiegazione { get; set; } = "";

        /// <summary>Il calore merita l'attenzione di chi legge.</summary>
        public bool Calda => CpuMisurata && CpuGradi >= 85;
    }

    /// <summary>
    /// Guarda quanto scotta il PC e, quando scotta, prova a dire chi è il colpevole. Per
    /// farlo incrocia la temperatura con i consumi, che dicono chi sta lavorando davvero.
    /// Non comanda niente sul sistema.
    /// </summary>
    public sealed class TemperaturaService
    {
        private readonly HardwareMonitorService _sensori;
        private readonly ConsumiService _consumi;

        public TemperaturaService(HardwareMonitorService sensori, ConsumiService consumi)
        {
            _sensori = sensori;
            _consumi = consumi;
        }

        /// <summary>Una rilevazione con tutto quello che si è riuscito a leggere.</summary>
        public TemperaturaOra Leggi()
        {
            var ora = new TemperaturaOra();
            // A failed read becomes -1, which downstream means unread.
            try { ora.CpuGradi = _sensori.ReadCpuTemperature(); } catch { ora.CpuGradi = -1; }
            try
            {
                var sensori = _sensori.ReadSensors() ?? new List<HwSensor>();
                (ora.GpuGradi, ora.GpuAltriGradi) = TemperaturaGpu(sensori);
                // Only fans with a positive reading count, and the highest speed is kept.
                foreach (var s in sensori)
                    if (s != null && s.Value > 0 && s.Group == "fan" && s.Value > ora.VentolaGiri)
                        ora.VentolaGiri = Math.Round(s.Value);
            }
            catch { /* sensori: la scheda non li dà sempre */ }
            // Rounded only when measured, so -1 stays -1.
            if (ora.CpuGradi > 0) ora.CpuGradi = Math.Round(ora.CpuGradi);

            Attribuisci(ora);
            return ora;
        }

        /// <summary>
        /// La temperatura della scheda video da una lettura di sensori: il cuore e, a parte,
        /// il più alto tra punto caldo e memoria.
        /// </summary>
        public static (double gpu, double altri) TemperaturaGpu(IEnumerable<HwSensor> sensori)
        {
            var t = TemperatureDellaScheda(sensori);
            return (t.cuore, Math.Max(t.puntoCaldo, t.memoria));
        }

        /// <summary>
        /// Le temperature della scheda, tenute distinte: il cuore, il suo punto caldo e la
        /// memoria. -1 dove non c'è un sensore.
        /// </summary>
        public static (double cuore, double puntoCaldo, double memoria) TemperatureDellaScheda(IEnumerable<HwSensor> sensori)
        {
            double cuore = -1, puntoCaldo = -1, memoria = -1;
            foreach (var s in sensori ?? new List<HwSensor>())
            {
                // Only positive temperature sensors with a name are considered.
                if (s == null || s.Group != "temp" || s.Value <= 0 || string.IsNullOrEmpty(s.Name)) continue;
                // Il dispositivo lo dice il campo Hardware; se manca, si guarda il nome.
                bool GPU = !string.IsNullOrEmpty(s.Hardware)
                    ? s.Hardware.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase)
                    : s.Name.IndexOf("gpu", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!GPU) continue;
                double v = Math.Round(s.Value);
                // Si distingue dal nome del sensore.
                if (s.Name.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0) { if (v > cuore) cuore = v; }
                else if (s.Name.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0) { if (v > memoria) memoria = v; }
                // Il resto è punto caldo: Hot Spot, Junction.
                else { if (v > puntoCaldo) puntoCaldo = v; }
            }
            return (cuore, puntoCaldo, memoria);
        }

        /// <summary>
        /// Scrive la spiegazione: se la temperatura è normale, e quando è alta quale
        /// programma, tra i più attivi sul processore, la sta facendo salire.
        /// </summary>
        private void Attribuisci(TemperaturaOra ora)
        {
            if (!ora.CpuMisurata)
            {
                ora.Spiegazione = Loc.T(
                    "La temperatura del processore non è leggibile su questo computer.",
                    "The processor temperature can't be read on this computer.");
                return;
            }

            ConsumiOra? consumi;
            // Top three processes; only the busiest one is used, and only if the rates are valid.
            try { consumi = _consumi.LeggiTop(3); }
            catch { consumi = null; }
            VoceConsumo? colpevole = consumi != null && consumi.RitmiValidi && consumi.PerCpu.Count > 0
                ? consumi.PerCpu[0] : null;

            if (!ora.Calda)
            {
                ora.Spiegazione = Loc.T(
                    "Il processore è a {0} gradi: è una temperatura normale.",
                    "The processor is at {0} degrees: that is a normal temperature.",
                    Decimale(ora.CpuGradi));
                return;
            }

            if (colpevole == null)
            {
                ora.Spiegazione = Loc.T(
                    "Il processore è a {0} gradi, ma in questo momento non si vede quale programma lo stia facendo salire.",
                    "The processor is at {0} degrees, but right now it isn't clear which program is pushing it up.",
                    Decimale(ora.CpuGradi));
                return;
            }

            // Below 20% the busiest program is named but not blamed, and Colpevole stays null.
            if (colpevole.CpuPercento < 20)
            {
                ora.Spiegazione = Loc.T(
                    "Il processore è a {0} gradi, ma nessun programma sta lavorando abbastanza da spiegarlo: il più attivo è {1} al {2}%. Può essere polvere, pasta termica vecchia o poca aria.",
                    "The processor is at {0} degrees, but no program is working hard enough to explain it: the busiest is {1} at {2}%. It may be dust, old thermal paste or poor airflow.",
                    Decimale(ora.CpuGradi), colpevole.NomeLeggibile, Decimale(colpevole.CpuPercento));
                return;
            }

            ora.Colpevole = colpevole;
            string t = Loc.T(
                "Il processore è a {0} gradi e {1} ne sta usando il {2}%: è quasi certamente lui a farlo salire.",
                "The processor is at {0} degrees and {1} is using {2}% of it: it's almost certainly what is pushing it up.",
                Decimale(ora.CpuGradi), colpevole.NomeLeggibile, Decimale(colpevole.CpuPercento));
            // Threshold 95 is written through the same format, so the number always matches the
            // comparison.
            if (ora.CpuGradi >= 95)
                t += " " + Loc.T(
                    "Oltre {0} gradi il processore rallenta da solo per proteggersi.",
                    "Above {0} degrees the processor slows itself down to protect itself.",
                    95d.ToString("0"));
            ora.Spiegazione = t;
        }

        private static string Decimale(double v)
            => v.ToString("0.#", Loc.English ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("it-IT"));
    }
}
