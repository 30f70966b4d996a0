using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// I sensori letti diventano le righe da far vedere: le temperature per gruppo (processore, scheda
/// video, memoria, scheda madre, dischi) e le ventole con il nome ripulito.
/// </summary>
public static class SensoriDaMostrare
{
    // Le ventole si chiamano spesso "Fan #1", "Fan #2": il numero resta, la parola "Fan" si prende
    // dalla Loc, come ogni altra scritta del programma.
    private static readonly Regex VentolaNumerata = new(@"^Fan\s*#?\s*(?<n>\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture,
        System.TimeSpan.FromSeconds(1));

    /// <summary>
    /// Never throws: a regex timeout or a non-matching name returns the name as read, so "Fan #2"
    /// becomes the localized word plus "2" and "CPU Fan" stays as is.
    /// </summary>
    private static string NomeDellaVentola(string letto)
    {
        try
        {
            Match m = VentolaNumerata.Match(letto);
            return m.Success ? $"{Loc.T("Ventola", "Fan")} {m.Groups["n"].Value}" : letto;
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            // Il nome della ventola non può far fallire la lettura: si mostra com'è.
            return letto;
        }
    }

    /// <summary>Le temperature di questo computer: una riga per il processore, per ogni scheda video, per la memoria, per la scheda madre e per ogni disco.</summary>
    public static IReadOnlyList<HwSensor> Temperature(IEnumerable<HwSensor> sensori, double? processore)
    {
        // Only "temp" readings above zero count, so a sensor reporting 0 or a negative value never
        // produces a row; null input gives an empty list.
        var tutti = (sensori ?? Enumerable.Empty<HwSensor>())
            .Where(s => s != null && string.Equals(s.Group, "temp", System.StringComparison.Ordinal) && s.Value > 0)
            .ToList();
        var righe = new List<HwSensor>();

        // Se il valore del processore non arriva già da fuori, lo si calcola dai sensori della CPU.
        double cpu = processore is > 0 ? processore.Value : GradiDelProcessore(tutti.Where(s => DiTipo(s, "Cpu")).ToList());
        if (cpu > 0) righe.Add(Riga(Loc.T("Processore", "Processor"), cpu));

        // Una riga per scheda; il nome del dispositivo si mostra solo se le schede sono più d'una.
        var schede = tutti.Where(s => DiTipo(s, "Gpu")).GroupBy(Dispositivo, System.StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var scheda in schede)
        {
            var (canale, memoriaScheda, riferimento) = TemperaturaService.TemperatureDellaScheda(scheda);
            // Preference order: the channel reading, then the card's memory, then the reference
            // value; the first above zero is used.
            double gradi = canale > 0 ? canale : memoriaScheda > 0 ? memoriaScheda : riferimento;
            // With a single card the generic label is shown even if a device name exists; an empty
            // key also falls back to the generic label.
            if (gradi > 0) righe.Add(Riga(schede.Count > 1 && scheda.Key.Length > 0 ? scheda.Key : Loc.T("Scheda video", "Graphics card"), gradi));
        }

        // La memoria: il valore più alto fra i suoi sensori.
        double memoria = tutti.Where(s => DiTipo(s, "Memory")).Select(s => s.Value).DefaultIfEmpty(0).Max();
        if (memoria > 0) righe.Add(Riga(Loc.T("Memoria", "Memory"), memoria));

        // La scheda madre: una riga sola, dal primo sensore della scheda di sistema il cui nome parla
        // di sistema o di scheda madre.
        var sistema = tutti.FirstOrDefault(s =>
            (DiTipo(s, "Motherboard") || DiTipo(s, "SuperIO") || DiTipo(s, "EmbeddedController"))
            && (Contiene(s, "system") || Contiene(s, "motherboard")));
        // Only the first match is used, so sensor order decides which board reading is shown.
        if (sistema != null) righe.Add(Riga(Loc.T("Scheda madre", "Motherboard"), sistema.Value));

        // One row per disk, taking the first sensor of each group rather than the highest; unnamed
        // disks share one group and one row.
        foreach (var disco in tutti.Where(s => DiTipo(s, "Storage")).GroupBy(Dispositivo, System.StringComparer.OrdinalIgnoreCase))
            righe.Add(Riga(disco.Key.Length > 0 ? disco.Key : Loc.T("Disco", "Disk"), disco.First().Value));

        return righe;
    }

    /// <summary>Le ventole: il sensore del computer tale e quale, solo col nome ripulito; senza ventole, senza righe.</summary>
    public static IReadOnlyList<HwSensor> Ventole(IEnumerable<HwSensor> sensori)
    {
        var righe = new List<HwSensor>();
        foreach (var s in sensori ?? Enumerable.Empty<HwSensor>())
        {
            // Only the "fan" group is kept; other groups and null entries are skipped.
            if (s == null || !string.Equals(s.Group, "fan", System.StringComparison.Ordinal)) continue;
            string nome = NomeDellaVentola(s.Name ?? "");
            // After renaming, a second fan with the same name, ignoring case, is dropped, so the
            // first reading wins.
            if (righe.Any(r => string.Equals(r.Name, nome, System.StringComparison.OrdinalIgnoreCase))) continue;
            righe.Add(new HwSensor { Group = "fan", Name = nome, Value = s.Value, Display = s.Display, Hardware = s.Hardware });
        }
        return righe;
    }

    // Il processore: il sensore "package" se c'è, altrimenti il valore più alto fra i suoi. I sensori
    // di distanza non sono gradi del processore e restano fuori.
    private static double GradiDelProcessore(List<HwSensor> cpu)
    {
        // "distance" sensors are excluded before the package search, so a package distance sensor
        // can never be picked as the package value.
        var libero = cpu.Where(s => !Contiene(s, "distance")).ToList();
        var pacchetto = libero.FirstOrDefault(s => Contiene(s, "package"));
        // A package sensor is used even if another CPU sensor reads higher; with no sensors left
        // the result is 0.
        return pacchetto?.Value ?? libero.Select(s => s.Value).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// The display rounds to whole degrees in the user's culture, so 57.6 is shown as "58 °C" while
    /// Value keeps 57.6.
    /// </summary>
    private static HwSensor Riga(string nome, double gradi) => new()
    {
        Group = "temp",
        Name = nome,
        Value = gradi,
        Display = gradi.ToString("0", CultureInfo.CurrentCulture) + " °C"
    };

    /// <summary>
    /// Matching is by prefix ignoring case, so "Cpu" also accepts any hardware type starting with
    /// those letters.
    /// </summary>
    private static bool DiTipo(HwSensor s, string tipo) => (s.Hardware ?? "").StartsWith(tipo, System.StringComparison.OrdinalIgnoreCase);
    private static bool Contiene(HwSensor s, string parola) => (s.Name ?? "").Contains(parola, System.StringComparison.OrdinalIgnoreCase);
    private static string Dispositivo(HwSensor s) => (s.Dispositivo ?? "").Trim();
}
