using System;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Letture vere del disco: gli attributi SMART che dicono quanto è usurato e
/// se sta cedendo. Quando il disco non espone niente lo si dice così — un
/// parere senza letture non è un parere.
/// </summary>
public sealed class MondoDiscoVero : IMondoDisco
{
    private readonly SmartReadService _smart;
    private readonly SmartHistoryService _storico;

    public MondoDiscoVero(SmartReadService smart, SmartHistoryService storico)
        => (_smart, _storico) = (smart, storico);

    /// <summary>
    /// Each source is read in its own try, so one failing source loses only its own part; only a
    /// failure of the SMART read itself returns Letti = false.
    /// </summary>
    public FattiDisco Leggi()
    {
        var f = new FattiDisco();
        System.Collections.Generic.List<SmartDisk> dischi;
        try { dischi = _smart.Read() ?? new System.Collections.Generic.List<SmartDisk>(); }
        catch (System.Exception ex) { Log.Warn("dottore-disco", "lettura SMART: " + ex.Message); return new FattiDisco { Letti = false }; }

        // A drive counts only if SMART is enabled and it also returned attributes, and null
        // entries are skipped.
        f.SmartDisponibile = dischi.Any(d => d != null && d.SmartDisponibile && d.HasAttributes);
        if (!f.SmartDisponibile)
            f.MotivoAssenza = dischi.Count == 0
                ? Loc.T("Windows non ha risposto alla domanda sui dischi.",
                        "Windows didn't answer the question about the drives.")
                : Loc.N(dischi.Count,
                        "L'unico disco presente non espone i contatori interni.",
                        "Nessuno dei {0} dischi espone i contatori interni.",
                        "This drive doesn't report its internal counters.",
                        "None of the {0} drives exposes its internal counters.");

        var punti = new System.Collections.Generic.List<SmartPoint>();
        // Without history, punti stays empty and the trend and early signals use today's reading
        // alone.
        try { punti = _storico.Load() ?? new System.Collections.Generic.List<SmartPoint>(); }
        catch (System.Exception ex) { Log.Warn("dottore-disco", "storico SMART: " + ex.Message); }

        // L'andamento dallo storico, solo per i dischi ancora presenti.
        try { f.Andamento = SmartTrendService.SoloPresenti(SmartTrendService.Analizza(punti),
            dischi.Where(d => d != null).Select(d => d.InstanceName).ToList()); }
        catch (System.Exception ex) { Log.Warn("dottore-disco", "storico SMART: " + ex.Message); }

        // I segnali precoci in un blocco a parte: un errore qui non deve
        // costare le altre letture.
        try
        {
            // The invariant date format makes the key match stored history whatever the user's
            // locale is.
            string oggi = System.DateTime.Now.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            // Today's points are merged with history only in memory, capped at 180; nothing is
            // saved here.
            var conOggi = SmartHistoryService.Merge(punti,
                SmartHistoryService.PuntiDiOggi(dischi, oggi), 180);
            foreach (var d in dischi.Where(x => x != null))
                foreach (var p in SegnaliPrecociDisco.DelDisco(d, conOggi, oggi))
                    f.Precoci.Add(p);
        }
        catch (System.Exception ex) { Log.Warn("dottore-disco", "segnali precoci: " + ex.Message); }

        // Raw values 5, 197, 187 and 198 are the reallocated, pending, uncorrectable and
        // unreadable sector counters named by the fields.
        foreach (var d in dischi.Where(x => x != null && x.SmartDisponibile && x.HasAttributes))
            f.Ultimi.Add(new UltimiContatoriDisco
            {
                Disco = d.InstanceName,
                Etichetta = d.Label,
                Riallocati = d.Raw(5),
                InAttesa = d.Raw(197),
                NonCorreggibili = d.Raw(187),
                NonLeggibili = d.Raw(198),
            });

        return f;
    }
}
