using System.Collections.Generic;
using System.Globalization;

namespace BraleTra.Services;

/// <summary>
/// Una scheda di rete vista dal PC, in forma che il sito sappia leggere [502-01].
///
/// Di ogni scheda si tiene anche la velocità del collegamento, così fra più schede si può scegliere la più veloce.
/// </summary>
public sealed class SchedaDiRete
{
    public string Nome { get; set; } = "";
    public string Descrizione { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string Dns { get; set; } = "";
    public string Velocita { get; set; } = "";
    public bool Virtuale { get; set; }

    /// Ha il gateway (dietro c'è rete vera, quindi un modem).
    public bool HaGateway => !string.IsNullOrEmpty(Gateway) && Gateway != "0.0.0.0";
}

/// <summary>La scheda principale (quella che porta verso il modem e su internet), le altre da mandare accanto, e se una scheda è virtuale.</summary>
public static class SchedeDiRete
{
    private static readonly string[] SegniDiVirtuale =
    {
        "hyper-v", "vethernet", "virtual", "vmware", "virtualbox", "vbox", "wsl",
        "sottosistema windows per linux", "windows subsystem for linux", "zerotier", "tailscale", "wireguard",
        "openvpn", "tap-windows", "tap adapter", "anyconnect", "fortinet", "pangp", "checkpoint", "sonicwall",
        "netextender", "loopback", "pseudo-interface", "teredo", "docker", "npcap", "packet scheduler",
    };

    /// Scheda virtuale: macchina virtuale, VPN, scheda finta per il sistema. Si riconosce da nome e descrizione [502-01].
    public static bool EVirtuale(string nome, string descrizione)
    {
        var linea = (nome + " " + descrizione).ToLowerInvariant();
        foreach (var segno in SegniDiVirtuale)
        {
            if (linea.Contains(segno)) return true;
        }
        return false;
    }

    /// Quella che porta davvero su internet: la più veloce fra le non virtuali con gateway e indirizzo; altrimenti fra le non virtuali con indirizzo; altrimenti fra quelle con gateway e indirizzo; altrimenti la prima.
    public static SchedaDiRete? Principale(List<SchedaDiRete> schede)
    {
        // Null or empty list gives null; any other list always yields an adapter, even if none has
        // an address.
        if (schede == null || schede.Count == 0) return null;
        SchedaDiRete? migliore = null;
        foreach (var s in schede)
        {
            // First pass: real adapters with a gateway and an address. Each later pass runs only
            // if the one before found nothing.
            if (s.Virtuale || !s.HaGateway || string.IsNullOrEmpty(s.Ip)) continue;
            migliore = Piu(migliore, s);
        }

        if (migliore != null) return migliore;
        foreach (var s in schede)
        {
            if (s.Virtuale || string.IsNullOrEmpty(s.Ip)) continue;
            migliore = Piu(migliore, s);
        }

        if (migliore != null) return migliore;
        foreach (var s in schede)
        {
            // Third pass lets a virtual adapter win, but only one with a gateway and an address,
            // before falling back to the first entry.
            if (!s.HaGateway || string.IsNullOrEmpty(s.Ip)) continue;
            migliore = Piu(migliore, s);
        }

        if (migliore != null) return migliore;
        return schede[0];
    }

    private static SchedaDiRete Piu(SchedaDiRete? a, SchedaDiRete b)
    {
        if (a == null) return b;
        // Strictly greater, so on equal speed (including both unreadable, both 0) the earlier
        // adapter in the list keeps its place.
        return MegabitAlSecondo(b.Velocita) > MegabitAlSecondo(a.Velocita) ? b : a;
    }

    /// "1 Gbps" -> 1000, "650 Mbps" -> 650; quello che non si capisce è 0 [502-01].
    internal static double MegabitAlSecondo(string velocita)
    {
        var v = (velocita ?? "").Trim().ToLowerInvariant();
        if (v.Length == 0) return 0;

        // Anything without "gbps" counts as megabits, so "100 Kbps" would read as 100.
        double moltiplica = v.Contains("gbps") ? 1000 : 1;
        var numero = "";
        foreach (var c in v)
        {
            // Takes only the first run of digits, turning a comma into a dot: "2,5 Gbps" gives 2.5
            // * 1000 = 2500. A second separator makes the parse fail, giving 0.
            if (char.IsDigit(c) || c == ',' || c == '.') numero += c == ',' ? '.' : c;
            else if (numero.Length > 0) break;
        }

        return double.TryParse(numero, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n * moltiplica : 0;
    }

    /// Le altre schede del PC, in un ordine semplice (prima le non virtuali, fra queste prima quelle con gateway, poi per nome — [502-01]).
    public static List<SchedaDiRete> Altre(List<SchedaDiRete> schede, SchedaDiRete? principale)
    {
        var altre = new List<SchedaDiRete>();
        if (schede == null) return altre;

        foreach (var s in schede)
        {
            // Compared by reference, so only that exact object is dropped; an equal-looking copy
            // stays.
            if (!ReferenceEquals(s, principale)) altre.Add(s);
        }

        altre.Sort((a, b) =>
        {
            // Real adapters first, then those with a gateway, then by name ignoring case.
            if (a.Virtuale != b.Virtuale) return a.Virtuale ? 1 : -1;
            if (a.HaGateway != b.HaGateway) return a.HaGateway ? -1 : 1;
            return string.Compare(a.Nome, b.Nome, System.StringComparison.OrdinalIgnoreCase);
        });
        return altre;
    }

    public static string Etichetta(SchedaDiRete scheda)
    {
        if (scheda == null) return "";
        return scheda.Virtuale ? Helpers.Loc.T("scheda virtuale (macchina virtuale o VPN)", "virtual adapter (virtual machine or VPN)") : Helpers.Loc.T("scheda di rete", "network adapter");
    }
}
