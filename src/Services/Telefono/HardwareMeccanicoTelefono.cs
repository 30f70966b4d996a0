using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Nodes;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services.Telefono;

/// <summary>La fotografia del computer e delle diagnosi per il telefono, pronta da mettere nella busta</summary>
public static class HardwareMeccanicoTelefono
{
    /// <summary>La lettura hardware ha un giro lungo: viene tenuta per sei ore</summary>
    private static readonly TimeSpan ValiditaHardware = TimeSpan.FromHours(6);
    private static LetturaHardware? _hwCache;
    private static long _installCache;
    private static readonly object _serratura = new();

    // ----- hardware -----

    /// <summary>Legge il computer (dalla cache se recente), la batteria e i volumi, e ne fa la fotografia per la busta</summary>
    public static JsonObject? LeggiHardware(Func<LetturaHardware?> leggiHw)
    {
        try
        {
            LetturaHardware? hw;
            long install;
            lock (_serratura)
            {
                // The first call, a cleared cache or a reading older than six hours triggers a new
                // read; a null result leaves the cache null, so the next call tries again.
                if (_hwCache == null || DateTime.Now - _hwQuando > ValiditaHardware)
                {
                    _hwCache = leggiHw?.Invoke();
                    // The install date is refreshed with the hardware so both stay the same age.
                    _installCache = DataInstallazioneWindowsUnix();
                    _hwQuando = DateTime.Now;
                }
                hw = _hwCache;
                install = _installCache;
            }
            // The lock is held only while the cache is read; battery and volume lookups run
            // outside it so a slow WMI query does not block other callers.
            if (hw == null || !hw.Letta) return null;
            BatteriaUsura? usura = null;
            // A battery-wear failure is ignored and simply leaves out the wear fields.
            try { usura = new BatteryWearService().Leggi(); } catch { }
            int carica = CaricaBatteriaPercento();
            List<BraleTra.Models.DiskInfo>? volumi = null;
            try { volumi = HardwareMonitorService.UltimaLettura?.Disks; } catch { }
            // An install date of 0 means it was not found and is passed as null so the field is
            // left out.
            return Hardware(hw, install > 0 ? install : null, carica, usura, volumi);
        }
        catch { return null; }
    }
    /// <summary>
    /// MinValue makes the first comparison count as stale.
    /// </summary>
    private static DateTime _hwQuando = DateTime.MinValue;

    /// <summary>Dalla lettura al dizionario per la busta</summary>
    public static JsonObject? Hardware(
        LetturaHardware l, long? installUnix, int caricaPercento, BatteriaUsura? usura,
        List<BraleTra.Models.DiskInfo>? volumi = null)
    {
        if (l == null) return null;
        var o = new JsonObject();

        // La riga "Windows": il nome più la versione letta
        var win = (l.WindowsNome?.Trim() ?? "");
        if (!string.IsNullOrWhiteSpace(l.WindowsVersione))
            win = (win + " · " + l.WindowsVersione.Trim()).Trim(' ', '·');
        if (win.Length > 0) o["windows"] = win;
        if (installUnix is > 0) o["windows_installato"] = installUnix.Value;

        // La riga della scheda madre
        var sm = (l.SchedaMadreProduttore + " " + l.SchedaMadreModello).Trim();
        if (sm.Length > 0) o["scheda_madre"] = sm;

        // Il BIOS nella sua riga
        var bios = StringaBios(l);
        if (bios.Length > 0) o["bios"] = bios;

        // Il nome del computer, se c'è
        var computer = SchedaTecnica.NomeDelComputer(l);
        if (!string.IsNullOrWhiteSpace(computer)) o["computer"] = computer;

        if (l.Processore is { } cpu && !string.IsNullOrWhiteSpace(cpu.Nome))
        {
            var c = new JsonObject { ["nome"] = cpu.Nome.Trim() };
            if (cpu.Core > 0) c["core"] = cpu.Core;
            if (cpu.Thread > 0) c["thread"] = cpu.Thread;
            // MHz becomes GHz with one decimal, e.g. 3600 gives 3.6.
            if (cpu.MhzMassimi > 0) c["ghz"] = Math.Round(cpu.MhzMassimi / 1000.0, 1);
            o["cpu"] = c;
        }

        if (l.Banchi is { Count: > 0 })
        {
            // Total RAM is rounded to whole gigabytes, e.g. 15.9 gives 16.
            double tutto = l.Banchi.Sum(b => b.Gb);
            var ram = new JsonObject();
            if (tutto > 0) ram["totale_gb"] = (int)Math.Round(tutto);
            // il tipo da tutti i banchi
            var tipo = TestiVitali.TipoMemoriaBanchi(l.Banchi);
            if (!string.IsNullOrWhiteSpace(tipo) && tipo != "-") ram["tipo"] = tipo;
            // DefaultIfEmpty keeps Max from throwing when no bank reports a speed.
            var mhz = l.Banchi.Where(b => b.Mhz > 0).Select(b => b.Mhz).DefaultIfEmpty(0).Max();
            if (mhz > 0) ram["mhz"] = (int)Math.Round(mhz);
            // Slot usati/totali: il banco con gigabyte è uno occupato
            int usati = l.Banchi.Count(b => b.Gb > 0);
            if (usati > 0) ram["slot_usati"] = usati;
            if (l.SlotTotali > 0) ram["slot_totali"] = l.SlotTotali;
            if (ram.Count > 0) o["ram"] = ram;
        }

        if (l.Video is { Count: > 0 })
        {
            var v = new JsonArray();
            foreach (var g in l.Video)
            {
                if (string.IsNullOrWhiteSpace(g.Nome)) continue;
                var r = new JsonObject { ["nome"] = g.Nome.Trim() };
                // La memoria della scheda in gigabyte, con un decimale
                if (g.MemoriaByte > 0)
                    r["memoria_gb"] = Math.Round(g.MemoriaByte / 1024.0 / 1024 / 1024, 1);
                v.Add(r);
            }
            if (v.Count > 0) o["video"] = v;
        }

        if (l.Dischi is { Count: > 0 })
        {
            var arr = new JsonArray();
            foreach (var d in l.Dischi)
            {
                if (d == null || string.IsNullOrWhiteSpace(d.Modello)) continue;
                var r = new JsonObject { ["nome"] = d.Modello.Trim() };
                if (!string.IsNullOrWhiteSpace(d.Tipo)) r["tipo"] = d.Tipo.Trim();
                if (!string.IsNullOrWhiteSpace(d.Interfaccia)) r["interfaccia"] = d.Interfaccia.Trim();
                // Disk capacity uses decimal units as disks are labelled, e.g. 512110190592 bytes
                // give 512; the exact byte count is sent as well.
                if (d.Byte > 0) r["capacita_gb"] = (int)Math.Round(d.Byte / 1000.0 / 1000 / 1000);
                if (d.Byte > 0) r["capacita_byte"] = d.Byte;   // la cifra intera, senza l'arrotondamento a gigabyte
                if (!string.IsNullOrWhiteSpace(d.Lettere)) r["lettere"] = d.Lettere.Trim();
                // La salute e la temperatura vengono dal volume scelto per il giudizio del disco
                var vol = volumi == null ? null : SchedaTecnica.VolumeDelGiudizio(d, volumi);
                // An Unknown health leaves out both health fields, while temperature is still sent
                // when above zero.
                if (vol != null && vol.Health != DiskHealth.Unknown)
                {
                    r["salute"] = ComponiStatoTelefono.StatoDaLivello(SchedaTecnica.LivelloDellaSalute(vol.Health));
                    if (!string.IsNullOrWhiteSpace(vol.HealthStatus))
                        r["salute_frase"] = vol.HealthStatus.Trim();
                }
                if (vol?.TemperatureCelsius is { } t and > 0)
                    r["temperatura"] = (int)Math.Round(t);
                arr.Add(r);
            }
            if (arr.Count > 0) o["dischi"] = arr;
        }

        if (l.Rete is { Count: > 0 })
        {
            var arr = new JsonArray();
            foreach (var r0 in l.Rete)
            {
                if (r0 == null || string.IsNullOrWhiteSpace(r0.Nome)) continue;
                var r = new JsonObject { ["nome"] = SchedaTecnica.NomePulito(r0.Nome) };
                if (r0.Collegata is { } col) r["collegata"] = col;
                if (r0.SenzaFili is { } wl) r["senza_fili"] = wl;
                var (numero, unita) = SchedaTecnica.Velocita(r0.BitAlSecondo);
                if (numero.Length > 0) r["velocita"] = numero + unita;
                arr.Add(r);
            }
            if (arr.Count > 0) o["rete"] = arr;
        }

        var batt = Batteria(caricaPercento, usura);
        if (batt != null) o["batteria"] = batt;

        // When nothing could be read, null is returned instead of an empty object.
        return o.Count > 0 ? o : null;
    }

    /// <summary>Produttore e versione del BIOS su una riga sola, con l'anno tra parentesi se c'è la data</summary>
    internal static string StringaBios(LetturaHardware l)
    {
        var prod = (l.BiosProduttore ?? "").Trim();
        var ver  = (l.BiosVersione ?? "").Trim();
        var s = (prod + " " + ver).Trim();
        if (l.BiosData is { } bd)
            s = (s + " (" + bd.Year.ToString(CultureInfo.InvariantCulture) + ")").Trim();
        return s;
    }

    /// <summary>La batteria per la busta: la carica attuale e la salute</summary>
    internal static JsonObject? Batteria(int caricaPercento, BatteriaUsura? usura)
    {
        // The battery section is dropped only when there is neither a charge reading nor a
        // detected battery.
        if (caricaPercento < 0 && (usura == null || !usura.BatteriaPresente)) return null;
        var b = new JsonObject();
        if (caricaPercento >= 0) b["percento"] = caricaPercento;
        if (usura != null && usura.Disponibile && usura.SalutePercento >= 0)
        {
            b["capacita_percento"] = (int)Math.Round(usura.SalutePercento);
            b["salute"] = SaluteBatteria(usura.SalutePercento);
        }
        // A cycle count of zero is sent; a negative count means unknown and is left out.
        if (usura is { Cicli: >= 0 }) b["cicli"] = usura.Cicli;
        return b.Count > 0 ? b : null;
    }

    /// <summary>Quanto regge ancora la batteria, in parole, dalla capacità rimasta</summary>
    internal static string SaluteBatteria(double capacitaPercento) =>
        capacitaPercento >= 80 ? Loc.T("Buona", "Good")
        : capacitaPercento >= 60 ? ParoleDegliStati.DaControllare
        : Loc.T("Da sostituire", "Needs replacing");

    /// <summary>La percentuale di carica attuale della batteria — 0 a 100, -1 se non c'è</summary>
    internal static int CaricaBatteriaPercento()
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher("SELECT EstimatedChargeRemaining FROM Win32_Battery");
            foreach (System.Management.ManagementObject b in s.Get())
            {
                if (b["EstimatedChargeRemaining"] != null)
                {
                    int p = Convert.ToInt32(b["EstimatedChargeRemaining"]);
                    // Values outside 0–100 are skipped and the next battery is tried.
                    if (p is >= 0 and <= 100) return p;
                }
            }
        }
        catch { }
        return -1;
    }

    /// <summary>La data d'installazione di Windows letta da WMI — in epoch, 0 se non c'è</summary>
    internal static long DataInstallazioneWindowsUnix()
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher("SELECT InstallDate FROM Win32_OperatingSystem");
            foreach (System.Management.ManagementObject q in s.Get())
            {
                var raw = q["InstallDate"]?.ToString();
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var d = System.Management.ManagementDateTimeConverter.ToDateTime(raw);
                // Dates not after the year 2000 are treated as invalid and skipped.
                if (d.Year > 2000)
                    return (long)(d.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
            }
        }
        catch { }
        return 0;
    }

    // ----- diagnosi -----

    /// <summary>Le diagnosi attuali, nella forma che arriva al telefono</summary>
    public static JsonObject? LeggiMeccanico(Func<List<SchedaDiagnosi>?> analizza)
    {
        try { return Meccanico(analizza?.Invoke()); }
        catch { return null; }
    }

    /// <summary>Dalle schede di Sistema alla sezione diagnosi della busta — il titolo e lo stato uguali al Meccanico del PC</summary>
    public static JsonObject? Meccanico(List<SchedaDiagnosi>? schede)
    {
        if (schede == null || schede.Count == 0) return null;
        var arr = new JsonArray();
        int daGuardare = 0, daSistemare = 0;
        foreach (var s in schede)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.Titolo)) continue;
            var stato = StatoDiagnosi(s);
            // "info" and "ok" cards are listed but count toward neither total.
            if (stato == "guarda") daGuardare++;
            else if (stato == "sistema") daSistemare++;
            var e = new JsonObject { ["titolo"] = s.Titolo.Trim(), ["stato"] = stato };
            if (!string.IsNullOrWhiteSpace(s.Testo)) e["spiega"] = s.Testo.Trim();
            if (!string.IsNullOrWhiteSpace(s.Fatto)) e["cosa_fare"] = s.Fatto.Trim();
            arr.Add(e);
        }
        if (arr.Count == 0) return null;
        // The summary prefers the system count; the card counts are used only when that count is
        // negative or has no label.
        var (pastiglia, _, quanteNL) = SaluteCorrente.PastigliaDelConto();
        return new JsonObject
        {
            ["riassunto"] = RiassuntoDalConto(quanteNL, pastiglia, daGuardare, daSistemare),
            ["diagnosi"] = arr
        };
    }

    /// <summary>Una scheda in uno stato solo: l'informativa a parte, poi attenzione e osserva</summary>
    internal static string StatoDiagnosi(SchedaDiagnosi s)
    {
        if (s.EBuonaNotizia) return "info";
        // Any severity other than the two known ones maps to "ok".
        return s.Severita switch
        {
            "attenzione" => "sistema",
            "osserva" => "guarda",
            _ => "ok"
        };
    }

    // ----- il conto del Sistema (SaluteCorrente) -----

    /// <summary>La frase del riassunto: dal conto del Sistema se c'è, altrimenti dalle conte delle diagnosi</summary>
    internal static string RiassuntoDalConto(int quante, string pastiglia, int daGuardare, int daSistemare)
    {
        if (quante < 0 || string.IsNullOrEmpty(pastiglia)) return Riassunto(daGuardare, daSistemare);
        if (quante == 0) return Loc.T("Il computer va bene: niente da sistemare.", "The computer is doing well: nothing to fix.");
        return pastiglia + ".";
    }

    /// <summary>Le due conte in una frase — problemi o, se non ci sono, le cose da tenere d'occhio</summary>
    internal static string Riassunto(int daGuardare, int daSistemare)
    {
        // Items to fix take priority: when both counts are non-zero only the fix count is
        // mentioned.
        if (daSistemare > 0)
            return Loc.N(daSistemare, "C'è 1 cosa da sistemare.", "Ci sono {0} cose da sistemare.", "There is 1 thing to fix.", "There are {0} things to fix.");
        if (daGuardare > 0)
            return Loc.N(daGuardare, "C'è 1 cosa da controllare.", "Ci sono {0} cose da controllare.", "There is 1 thing to check.", "There are {0} things to check.");
        return Loc.T("Il computer va bene: niente da sistemare.", "The computer is doing well: nothing to fix.");
    }

    /// <summary>Svuota la cache: la prossima lettura rilegge davvero</summary>
    internal static void DimenticaCache()
    {
        lock (_serratura) { _hwCache = null; _installCache = 0; _hwQuando = DateTime.MinValue; }
    }
}
