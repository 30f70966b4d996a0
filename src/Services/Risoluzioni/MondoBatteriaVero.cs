/*
 * Turns a single BatteriaService reading into FattiBatteria. It also saves a battery report with
 * powercfg and opens the saved file through Helpers.Apri.
 */
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>La parte vera del dottore: legge tutto da <see cref="BatteriaService"/>
    /// e lo traduce nei miei FattiBatteria.</summary>
    public sealed class MondoBatteriaVero : IMondoBatteria
    {
        private readonly BatteriaService _batteria;
        public MondoBatteriaVero(BatteriaService batteria) { _batteria = batteria; }

        public FattiBatteria Leggi()
        {
            var f = new FattiBatteria();
            // One reading per call; its fields are copied one by one.
            var b = _batteria.Leggi();
            f.Presente = b.Presente;
            f.SuBatteria = b.SuBatteria;
            f.CaricaPercento = b.CaricaPercento;
            f.MinutiResidui = b.MinutiResidui;
            f.ScaricoMilliwatt = b.ScaricoMilliwatt;

            if (b.Usura != null)
            {
                // -1 = "non disponibile": evita il falso 0%.
                f.SalutePercento = b.Usura.Disponibile ? b.Usura.SalutePercento : -1;
                f.Cicli = b.Usura.Cicli;
                f.DesignMwh = b.Usura.DesignMwh;
                f.PienaMwh = b.Usura.PienaMwh;
                // A reason is kept only when wear data is unavailable.
                f.MotivoAssenza = b.Usura.Disponibile ? "" : (b.Usura.MotivoAssenza ?? "");
            }
            if (b.Divoratore != null)
            {
                // The readable name wins unless it is empty.
                f.Divoratore = b.Divoratore.NomeLeggibile.Length > 0 ? b.Divoratore.NomeLeggibile : b.Divoratore.Nome;
                f.DivoratoreCpu = b.Divoratore.CpuPercento;
            }
            return f;
        }

        public bool SalvaRapporto(string file, out string messaggio)
        {
            messaggio = "";
            // Runs powercfg with /batteryreport /output and waits at most 60 seconds.
            var r = ProcessRunner.Run("powercfg.exe", new[] { "/batteryreport", "/output", file }, 60_000);
            // The message reports a timeout first, otherwise stderr, and falls back to stdout when
            // stderr is empty.
            if (!r.Ok) messaggio = r.TimedOut ? "timeout"
                : (r.StdErr.Length > 0 ? r.StdErr.Trim() : r.StdOut.Trim());
            // Success needs both a good run and the report file on disk.
            return r.Ok && System.IO.File.Exists(file);
        }

        public void Apri(string file)
        {
            var fallimento = Helpers.Apri.SchermataDiWindows(file);
            // A failure to open is only logged; the caller is not told.
            if (fallimento.Length > 0) Log.Warn("dottore-batteria", "apri rapporto: " + fallimento);
        }
    }
}
