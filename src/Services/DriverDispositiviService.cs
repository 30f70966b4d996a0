/*
 * Reads the signed drivers from WMI and tags each with one of six components: graphics, network,
 * audio, bluetooth, disk controllers, or Intel/AMD chipset. It then judges them against an age
 * threshold in years. Leggi runs the WMI query, reads the computer's maker and model, and hands
 * everything to Giudica. Giudica and the two component mappers use no WMI, so they work on any
 * list of VoceDriver built elsewhere. A component is flagged only when even its newest
 * non-Microsoft driver is at least the threshold old; it is then linked to a manufacturer page.
 */
using System.Linq;
using System.Management;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// I driver dei componenti che contano (scheda video, scheda di rete, chipset, audio, bluetooth,
/// dischi): di quando sono, di chi, e quali sono vecchi o solo quelli di base di Windows. Legge
/// Windows (WMI) e non installa niente.
/// </summary>
public sealed class DriverDispositiviService
{
    /// <summary>Il driver di base che Windows mette a tutti porta questa data.</summary>
    private static readonly DateTime DataDiBaseDiWindows = new(2006, 6, 21);

    /// <summary>
    /// Matched against the lowercased device name, and only for SYSTEM-class devices whose
    /// manufacturer contains Intel or AMD.
    /// </summary>
    private static readonly string[] ParoleDelChipset = { "chipset", "smbus", "pci express root", "management engine", "lpc", "host bridge", "serial io", "gpio", "psp", "gna" };
    /// <summary>
    /// NET devices whose lowercased name contains any of these get no component. For example, "WAN
    /// Miniport (IP)" contains "wan miniport", so it is left out.
    /// </summary>
    private static readonly string[] ReteVirtuale = { "virtual", "wan miniport", "hyper-v", "vpn", "tap-", "loopback", "personal area", "kernel debug" };

    /// <summary>Lo stato dei driver adesso; <see cref="DriverOra.Misurato"/> falso se Windows non risponde.</summary>
    public DriverOra Leggi(DateTime adesso, int sogliaAnni)
    {
        List<VoceDriver> voci;
        try { voci = LeggiDaWindows(); }
        catch (Exception ex)
        {
            Log.Warn("driver", "lettura dei driver: " + ex.Message);
            // On failure the result carries only the threshold. Misurato is not set here, unlike
            // Giudica's result, which sets it to true.
            return new DriverOra { SogliaAnni = sogliaAnni };
        }
        // Maker and model are read only after the driver query succeeded; a failure there yields
        // empty strings rather than an exception.
        var (produttore, modello) = LeggiComputer();
        return Giudica(voci, adesso, sogliaAnni, produttore, modello);
    }

    private static List<VoceDriver> LeggiDaWindows()
    {
        var voci = new List<VoceDriver>();
        using var cerca = new ManagementObjectSearcher(
            "SELECT DeviceName, DeviceClass, Manufacturer, DriverProviderName, DriverVersion, DriverDate FROM Win32_PnPSignedDriver");
        foreach (ManagementObject o in cerca.Get())
        {
            using (o)
            {
                var nome = o["DeviceName"]?.ToString() ?? "";
                if (nome.Length == 0) continue;
                DateTime? data = null;
                var grezza = o["DriverDate"]?.ToString();
                // A date that does not parse stays null; .Date drops the time of day.
                if (!string.IsNullOrEmpty(grezza))
                    try { data = ManagementDateTimeConverter.ToDateTime(grezza).Date; } catch { }
                // Uppercased so the class switch in Componente matches.
                var classe = (o["DeviceClass"]?.ToString() ?? "").ToUpperInvariant();
                var produttore = o["Manufacturer"]?.ToString() ?? "";
                var fornitore = o["DriverProviderName"]?.ToString() ?? "";
                var componente = Componente(classe, nome, produttore);
                // Produttore prefers the driver provider over the device manufacturer.
                // GenericoDiWindows looks at the provider prefix, while DiMicrosoft looks at the
                // device manufacturer.
                voci.Add(new VoceDriver
                {
                    Dispositivo = nome,
                    Produttore = fornitore.Length > 0 ? fornitore : produttore,
                    Versione = o["DriverVersion"]?.ToString() ?? "",
                    Classe = classe,
                    Componente = componente,
                    Categoria = NomeDelComponente(componente),
                    Data = data,
                    GenericoDiWindows = fornitore.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase),
                    DiMicrosoft = produttore.Contains("Microsoft", StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        return voci;
    }

    private static (string Produttore, string Modello) LeggiComputer()
    {
        try
        {
            using var cerca = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            // Only the first Win32_ComputerSystem instance is used.
            foreach (ManagementObject o in cerca.Get())
                using (o) return ((o["Manufacturer"]?.ToString() ?? "").Trim(), (o["Model"]?.ToString() ?? "").Trim());
        }
        catch { }
        return ("", "");
    }

    /// <summary>Il componente di un dispositivo dalla sua classe e dal nome; vuoto se non è di quelli che contano.</summary>
    internal static string Componente(string classe, string nome, string produttore)
    {
        var n = (nome ?? "").ToLowerInvariant();
        // Worked example: class "SYSTEM", name "Intel(R) SMBus", manufacturer "INTEL" gives
        // "chipset" because "smbus" matches and Intel is present. The same name with another
        // manufacturer gives "".
        return (classe ?? "").ToUpperInvariant() switch
        {
            "DISPLAY" => "video",
            "NET" => ReteVirtuale.Any(n.Contains) ? "" : "rete",
            "MEDIA" => "audio",
            "BLUETOOTH" => "bluetooth",
            "SCSIADAPTER" or "HDC" => "archiviazione",
            "SYSTEM" => ParoleDelChipset.Any(n.Contains)
                        && ((produttore ?? "").Contains("Intel", StringComparison.OrdinalIgnoreCase) || (produttore ?? "").Contains("AMD", StringComparison.OrdinalIgnoreCase))
                ? "chipset" : "",
            _ => "",
        };
    }

    /// <summary>
    /// Any unknown or empty component maps to "", matching the empty component of devices that
    /// don't count.
    /// </summary>
    internal static string NomeDelComponente(string componente) => componente switch
    {
        "video" => Loc.T("Scheda video", "Graphics card"),
        "rete" => Loc.T("Scheda di rete", "Network card"),
        "chipset" => Loc.T("Chipset", "Chipset"),
        "audio" => Loc.T("Audio", "Audio"),
        "bluetooth" => Loc.T("Bluetooth", "Bluetooth"),
        "archiviazione" => Loc.T("Controller dei dischi", "Disk controller"),
        _ => "",
    };

    /// <summary>
    /// Il giudizio sui driver letti: quelli dei componenti che contano, quali hanno solo il driver
    /// di base di Windows, e i gruppi del produttore più vecchi della soglia.
    /// </summary>
    internal static DriverOra Giudica(IEnumerable<VoceDriver> lette, DateTime adesso, int sogliaAnni, string produttorePc, string modelloPc)
    {
        // Null input becomes empty and null entries are dropped, so Totale counts only real
        // entries.
        var voci = (lette ?? Enumerable.Empty<VoceDriver>()).Where(v => v != null).ToList();
        // Anni is -1 when the date is missing or later than adesso; such drivers are kept out of
        // the age groups below.
        foreach (var v in voci)
            v.Anni = v.Data is DateTime d && d <= adesso ? Anni(d, adesso) : -1;
        // Only drivers with a component feed Chiave, Controllati and DateCorrette.
        var chiave = voci.Where(v => v.Componente.Length > 0).ToList();
        var r = new DriverOra
        {
            Misurato = true,
            Totale = voci.Count,
            SogliaAnni = sogliaAnni,
            Chiave = chiave,
            Controllati = chiave.Count(v => v.Data != null),
            // A date is judged right when it is neither the placeholder of Windows' base drivers
            // nor in the future.
            DateCorrette = chiave.Count(v => v.Data is DateTime d && d != DataDiBaseDiWindows && d <= adesso),
            ProduttoreDelPc = produttorePc ?? "",
            ModelloDelPc = modelloPc ?? "",
        };
        // A component is listed only if every one of its drivers comes from a Microsoft provider.
        // One Microsoft network driver plus one from another vendor keeps "rete" off the list.
        // Ordinal sorting keeps the order stable.
        r.ComponentiSenzaDriverDelProduttore = chiave.GroupBy(v => v.Componente)
            .Where(g => g.All(v => v.GenericoDiWindows))
            .Select(g => g.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
        // The filter Anni >= 0 guarantees Data is set, which the `!` in the Max and Min calls
        // relies on.
        foreach (var g in chiave.Where(v => !v.GenericoDiWindows && v.Anni >= 0).GroupBy(v => v.Componente))
        {
            var piuRecente = g.Max(v => v.Data!.Value);
            // Age is recomputed from the newest date. Example with a threshold of 3: newest
            // 2021-05-10 and adesso 2024-05-09 gives 2, so the group is skipped.
            int anni = Anni(piuRecente, adesso);
            // A component counts as old only when even its newest driver is past the threshold.
            if (anni < sogliaAnni) continue;
            var primo = g.First();
            // The page is chosen from the group's first driver together with the computer's maker
            // and model.
            var pagina = PagineProduttori.Per(g.Key, primo.Dispositivo, primo.Produttore, produttorePc, modelloPc);
            // Data is the oldest date in the group and DataPiuRecente the newest; Produttori drops
            // empty names and duplicates differing only in case.
            r.DaControllare.Add(new GruppoDriver
            {
                Componente = g.Key,
                Categoria = primo.Categoria,
                Data = g.Min(v => v.Data!.Value),
                DataPiuRecente = piuRecente,
                Anni = anni,
                Produttori = g.Select(v => v.Produttore).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Voci = g.ToList(),
                Pagina = pagina.Url,
                DoveCercare = pagina.DoveCercare,
            });
        }
        // With nothing flagged the text reports Controllati; otherwise Loc.N picks the singular or
        // plural form from the count.
        r.Spiegazione = r.DaControllare.Count == 0
            ? Loc.T("Controllati {0} driver dei componenti principali: nessuno del produttore è più vecchio di {1} anni.", "Checked {0} drivers of the main components: none from the manufacturer is older than {1} years.", r.Controllati, sogliaAnni)
            : Loc.N(r.DaControllare.Count, "Un componente ha il driver del produttore più vecchio di {1} anni.", "{0} componenti hanno il driver del produttore più vecchio di {1} anni.",
                    "One component has a manufacturer driver older than {1} years.", "{0} components have a manufacturer driver older than {1} years.", sogliaAnni);
        return r;
    }

    private static int Anni(DateTime data, DateTime adesso)
    {
        int anni = adesso.Year - data.Year;
        // Whole years: one is taken off when this year's anniversary hasn't come yet. Example:
        // 2020-09-15 to 2024-03-01 gives 4, then 3.
        if (adesso.Date < data.Date.AddYears(anni)) anni--;
        // The clamp returns 0 for a date after adesso instead of a negative age.
        return Math.Max(0, anni);
    }
}
