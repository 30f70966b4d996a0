using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Le letture quotidiane dei controlli in profondità: batteria, volumi, memoria, punti di ripristino,
/// servizi e aggiornamenti finiscono nel diario, e dal diario si leggono gli andamenti.</summary>
public sealed class ControlliProfonditaService(
    DiarioService diario,
    BatteryWearService batteria,
    SmartReadService smart,
    SmartHistoryService storicoSmart,
    SystemInfoService sistema,
    RestorePointService ripristino,
    ServiziWindowsService servizi)
{
    /// <summary>La fotografia del giorno, una sola volta al giorno: si ferma se il giorno è già quello nel segno.
    /// Il segno vive con gli altri file di stato portabili.</summary>
    public bool RegistraOggiSeServe(Action? ancheIlDiario = null) =>
        FotografiaDelGiorno.SeServe(
            leggi: () => File.Exists(SegnoDelGiorno()) ? File.ReadAllText(SegnoDelGiorno()) : "",
            scatta: () => { RegistraOggi(); try { ancheIlDiario?.Invoke(); } catch { } },
            scrivi: giorno => File.WriteAllText(SegnoDelGiorno(), giorno),
            oggi: DateTime.Now);

    /// <summary>
    /// The path is rebuilt on every call, so it follows the current value of DataDir.
    /// </summary>
    private static string SegnoDelGiorno() =>
        Path.Combine(PortablePaths.DataDir, "profondita-ultimo-giorno.txt");

    public void RegistraOggi()
    {
        // SMART is recorded into its own history even when none of the readings below succeeds.
        RegistraSmartOggi();
        var p = new DiarioPoint();
        // The diary point is recorded only if at least one reading below succeeds; each reading
        // fails on its own without stopping the others.
        bool qualcosa = false;
        try
        {
            var b = batteria.Leggi();
            if (b is { Disponibile: true })
            {
                p.BatteryHealthPercent = b.SalutePercento;
                p.BatteryDesignMwh = b.DesignMwh;
                p.BatteryFullMwh = b.PienaMwh;
                p.BatteryCycles = b.Cicli;
                qualcosa = true;
            }
        }
        catch { }
        try
        {
            var volumi = LeggiVolumi();
            if (volumi.Count > 0)
            {
                p.Volumi = volumi;
                qualcosa = true;
            }
        }
        catch { }
        try
        {
            var (liberi, tot) = DiarioService.ReadRamGb();
            // Negative free memory or zero total is treated as a failed reading and leaves the
            // fields unset.
            if (liberi >= 0 && tot > 0)
            {
                p.RamFreeGb = liberi;
                p.RamTotalGb = tot;
                qualcosa = true;
            }
        }
        catch { }
        try
        {
            var e = ripristino.LeggiPunti();
            // A failed read leaves the count unset, which is different from a successful read of
            // zero points.
            var punti = e.LetturaRiuscita ? e.Punti : null;
            if (punti is not null)
            {
                p.RestorePoints = punti.Count;
                if (punti.Count > 0)
                {
                    var ultimo = punti.Max(z => z.CreationTime);
                    // A date equal to DateTime.MinValue is treated as unknown and leaves the
                    // last-point field unset.
                    if (ultimo > DateTime.MinValue) p.RestorePointLast = ultimo.ToString("yyyy-MM-dd");
                }
                qualcosa = true;
            }
        }
        catch { }
        try
        {
            // Il confronto con l'elenco del giro precedente dice al diario quali servizi sono apparsi.
            var dict = servizi.LeggiServizi();
            if (dict is not null && dict.Count > 0)
            {
                p.ServiceCount = dict.Count;
                var noti = diario.LoadServiziNoti();
                // On the first run there is no saved list, so no service is reported as new; the
                // current list is saved anyway for next time.
                if (noti is not null) p.NewServices = ServiziNuovi(noti, dict);
                diario.SaveServiziNoti(dict.Keys.ToList());
                qualcosa = true;
            }
        }
        catch { }
        try
        {
            int agg = sistema.CountPendingUpdates();
            if (agg >= 0) { p.PendingUpdates = agg; qualcosa = true; }
        }
        catch { }
        if (qualcosa) diario.Record(p);
    }

    private static List<VolumeSpazio> LeggiVolumi()
    {
        var lista = new List<VolumeSpazio>();
        foreach (var l in SpazioDisco.Tutti())
            lista.Add(new VolumeSpazio { Lettera = l.Lettera, FreeGb = l.LiberiGb, TotalGb = l.TotaleGb });
        return lista;
    }

    /// <summary>I servizi di <paramref name="correnti"/> che nel giro precedente non c'erano — il confronto fra
    /// due letture su cui DiarioPoint è costruito fin dal primo giorno.</summary>
    public static List<string> ServiziNuovi(List<string> noti, Dictionary<string, string> correnti)
    {
        // Returns an empty list for a null or empty current reading, and a null known list counts
        // as empty.
        if (correnti is null || correnti.Count == 0) return [];
        // Service names are matched case-insensitively.
        var prima = new HashSet<string>(noti ?? [], StringComparer.OrdinalIgnoreCase);
        var nuovi = new List<string>();
        foreach (var kv in correnti)
        {
            if (prima.Contains(kv.Key)) continue;
            // The display name is preferred, with the key when it is blank; the list stops after
            // 10 entries.
            nuovi.Add(string.IsNullOrWhiteSpace(kv.Value) ? kv.Key : kv.Value);
            if (nuovi.Count >= 10) break;
        }
        return nuovi;
    }

    // ── Lettura di quel che la profondità guarda ───────────────────────────────────

    public void RegistraSmartOggi()
    {
        try { storicoSmart.Record(smart.Read()); } catch { }
    }

    public AndamentoSmartReport LeggiAndamentoSmart()
    {
        try { return SmartTrendService.Analizza(storicoSmart.Load()); }
        catch { return new AndamentoSmartReport(); }
    }

    public BatteryWearService.Andamento LeggiAndamentoBatteria()
    {
        try { return BatteryWearService.Analizza(diario.Load()); }
        catch { return new BatteryWearService.Andamento(); }
    }

    public ProfonditaReport Leggi()
    {
        try { return ProfonditaAnalisi.Valuta(diario.Load(), LeggiAndamentoSmart(), DateTime.Now); }
        catch { return new ProfonditaReport(); }
    }
}
