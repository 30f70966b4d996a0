using System;
using System.Globalization;
using System.Management;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Le due facce della batteria: l'usura (poco che cambia, giorni che si guardano) e cio'
/// che si consuma adesso (in tempo reale), da cui si capisce se il consumo di oggi e' anormale.</summary>
public sealed class BatteriaOra
{
    public bool Presente { get; set; }
    public bool SuBatteria { get; set; }
    public int CaricaPercento { get; set; } = -1;
    public int ScaricoMilliwatt { get; set; } = -1;
    public int MinutiResidui { get; set; } = -1;
    public VoceConsumo Divoratore { get; set; }
    public BatteriaUsura Usura { get; set; } = new();
    public string Spiegazione { get; set; } = "";
}

public sealed class BatteriaService
{
    /// <summary>
    /// Any run time equal to this is treated as unknown and leaves MinutiResidui at -1.
    /// </summary>
    private const int NonApplicabile = 0x0444_4444;   // valore che Windows mette quando non ha una stima.

    private readonly BatteryWearService _usura;
    private readonly ConsumiService _consumi;

    public BatteriaService(BatteryWearService usura, ConsumiService consumi)
    {
        _usura = usura;
        _consumi = consumi;
    }

    public BatteriaOra Leggi()
    {
        var o = new BatteriaOra();
        // A failed wear read still leaves a usable empty BatteriaUsura, so the checks below never
        // see null.
        try { o.Usura = _usura.Leggi() ?? new BatteriaUsura(); } catch { }
        o.Presente = o.Usura.BatteriaPresente;

        // Un gruppo di continuita' non ha "consumi della batteria": ma il record Win32_Battery che
        // mette davanti a tutti noi e' quasi sempre il suo, quindi il "sta scaricando" e l'autonomia
        // qua sotto sarebbero quelli di un gruppo di continuita', raccontati come se fosse un portatile.
        if (!o.Usura.SoloBreveTermine)
        {
            LeggiCarica(o);
            // Discharge rate is only read when a battery was seen, either by the wear read or by
            // LeggiCarica.
            if (o.Presente) LeggiScarico(o);
        }
        Racconta(o);
        return o;
    }

    private void LeggiCarica(BatteriaOra ora)
    {
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT EstimatedChargeRemaining, EstimatedRunTime, BatteryStatus FROM Win32_Battery");
            foreach (ManagementObject o in s.Get())
            {
                try
                {
                    try
                    {
                        ora.Presente = true;
                        int c = ToInt(o["EstimatedChargeRemaining"]);
                        // Values outside 0..100 keep the -1 default, which later drops the charge
                        // from the sentence.
                        if (c >= 0 && c <= 100) ora.CaricaPercento = c;
                        int m = ToInt(o["EstimatedRunTime"]);
                        if (m > 0 && m != NonApplicabile) ora.MinutiResidui = m;
                        int stato = ToInt(o["BatteryStatus"]);
                        ora.SuBatteria = stato == 1;   // 1 = in scarica.
                    }
                    catch { }
                    // Only the first Win32_Battery record is used; the break also runs when
                    // reading its fields failed.
                    break;
                }
                finally { o.Dispose(); }
            }
        }
        catch { }
    }

    private void LeggiScarico(BatteriaOra ora)
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"\\.\root\WMI",
                "SELECT DischargeRate, Discharging FROM BatteryStatus");
            foreach (ManagementObject o in s.Get())
            {
                try
                {
                    try
                    {
                        bool scarica = ToBool(o["Discharging"]);
                        int mw = ToInt(o["DischargeRate"]);
                        // Va a batteria ma il sistema non ha ancora detto quant'e' il prelievo:
                        // comunque c'e' un consumo reale, e va detto che sta scaricando.
                        if (scarica) ora.SuBatteria = true;
                        // A positive rate is only kept while discharging; a plugged-in rate stays
                        // -1.
                        if (scarica && mw > 0) ora.ScaricoMilliwatt = mw;
                    }
                    catch { }
                    // Only the first BatteryStatus instance is used.
                    break;
                }
                finally { o.Dispose(); }
            }
        }
        catch { }
    }

    private void Racconta(BatteriaOra ora)
    {
        if (!ora.Presente)
        {
            // Missing battery splits into UPS only and desktop, because both leave Presente false.
            ora.Spiegazione = ora.Usura.SoloBreveTermine
                ? Loc.T("Questo computer non ha una batteria sua: quella che Windows vede è un gruppo di continuità, che lo tiene acceso solo per poco se manca la corrente.",
                        "This computer has no battery of its own: the one Windows sees is a UPS, which keeps it on only briefly during a power cut.")
                : Loc.T("Questo computer non ha una batteria: è un fisso.",
                        "This computer has no battery: it is a desktop.");
            return;
        }

        // Health below 80% adds the worn warning; 80 itself counts as fine.
        string usura = ora.Usura.Disponibile
            ? ora.Usura.SalutePercento < 80
                ? Loc.T("La batteria contiene ancora il {0}% di quando era nuova: è consumata, l'autonomia sarà più corta di una volta.",
                        "The battery still holds {0}% of its original capacity: it is worn, so it will not last as long as it used to.",
                        Decimale(ora.Usura.SalutePercento))
                : Loc.T("La batteria contiene ancora il {0}% di quando era nuova.",
                        "The battery still holds {0}% of its original capacity.",
                        Decimale(ora.Usura.SalutePercento))
            : Loc.T("L'usura di questa batteria non è leggibile: il computer non la dichiara.",
                    "This battery's wear cannot be read: the computer does not report it.");

        // Plugged in: stop at wear only, with no rate, charge, run time or culprit.
        if (!ora.SuBatteria)
        {
            ora.Spiegazione = usura + " " + Loc.T("Adesso è attaccata alla corrente, quindi non c'è consumo da misurare.",
                "It is plugged in right now, so there is no power use to measure.");
            return;
        }

        string ritmo = ora.ScaricoMilliwatt > 0
            ? Loc.T("Adesso sta consumando {0} watt", "Right now it is using {0} watts", Decimale(ora.ScaricoMilliwatt / 1000.0))
            : Loc.T("Adesso va a batteria", "Right now it is running on battery");

        string carica = ora.CaricaPercento >= 0
            ? Loc.T(", carica al {0}%", ", charged to {0}%", ora.CaricaPercento)
            : "";
        string autonomia = ora.MinutiResidui > 0
            ? Loc.T(", circa {0} di autonomia", ", about {0} left", DurataInParole.Minuti(ora.MinutiResidui))
            : "";

        string s = usura + " " + ritmo + carica + autonomia + ".";

        VoceConsumo chi = null;
        try
        {
            var top = _consumi.LeggiTop(3);
            // Only the top CPU entry is taken, and only when the sample rates are valid.
            if (top != null && top.RitmiValidi && top.PerCpu.Count > 0) chi = top.PerCpu[0];
        }
        catch { }

        // Si tace quando non c'e' davvero un colpevole: su una macchina ferma il processo che il
        // campione registra come primo ha percento zero, e allora nessuno sta scaricando niente.
        bool colpevole = chi != null && chi.CpuPercento >= 20;
        if (colpevole)
        {
            ora.Divoratore = chi;
            s += " " + Loc.T("{0} sta usando il {1}% del processore: è quasi certamente lui il consumo più grosso.",
                             "{0} is using {1}% of the processor: it is almost certainly the biggest drain.",
                             chi.NomeLeggibile, Decimale(chi.CpuPercento));
        }
        ora.Spiegazione = s;
    }

    private static string Decimale(double v)
        => v.ToString("0.#", Loc.English ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("it-IT"));

    private static int ToInt(object v)
    {
        // Null or unconvertible values become -1, the shared "unknown" marker.
        try { return v == null ? -1 : Convert.ToInt32(v); } catch { return -1; }
    }

    private static bool ToBool(object v)
    {
        try { return v != null && Convert.ToBoolean(v); } catch { return false; }
    }
}
