using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Letture vere di rete: a chi risponde il gateway e a chi risponde un server
/// pubblico, ripetuto nel tempo. Niente test di velocità: si contano solo i
/// byte che arrivano già.
/// </summary>
public sealed class MondoReteLentaVero : IMondoReteLenta
{
    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    /// <summary>Campioni per serie e pausa tra uno e l'altro: venti ping in
    /// rapida successione potrebbero sembrare una piccola colonna.</summary>
    public const int Campioni = 20;
    /// <summary>
    /// Each ping waits at most one second, and pings start 60 ms apart, so 20 samples spread over
    /// about 1.2 s plus the last reply.
    /// </summary>
    public const int AttesaMs = 1000;
    public const int PassoMs = 60;

    /// <summary>Le IP stanno su due servizi diversi — cloudflare e google, per
    /// non lasciare la lettura in mano a un'azienda sola.</summary>
    public static readonly string[] Pubblici = new[] { "1.1.1.1", "8.8.8.8" }.Select(ip => IndirizziDeiServer.Indirizzo(IndirizziDeiServer.Dns, ip)).ToArray();

    public FattiReteLenta Leggi()
    {
        var f = new FattiReteLenta();
        var scheda = SchedaVersoInternet(out bool vpn);
        f.Vpn = vpn;
        // With no route out, only Vpn is set; every other field keeps its default.
        if (scheda == null) return f; // niente via per l'esterno: assenza detta così

        f.Scheda = scheda.Name;
        f.SuWifi = scheda.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
        // Speed is in bits per second, e.g. 1 000 000 000 gives 1000; -1 marks an adapter that
        // reports no speed.
        try { f.CollegamentoMbps = scheda.Speed > 0 ? scheda.Speed / 1_000_000 : -1; } catch { }
        try
        {
            f.Gateway = scheda.GetIPProperties().GatewayAddresses
                .Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(System.Net.IPAddress.Any))
                ?.ToString() ?? "";
        }
        catch { }

        // Le due serie corrono insieme; il traffico in arrivo si conta a
        // cavallo delle serie.
        long prima = Ricevuti(scheda);
        var misura = Stopwatch.StartNew();
        // Without an IPv4 gateway the router series is empty rather than a list of failures.
        var taskGw = f.Gateway.Length > 0 ? Serie(Enumerable.Repeat(f.Gateway, Campioni).ToList())
                                          : Task.FromResult(new List<int?>());
        // Samples alternate between the two public addresses, ten each.
        var taskNet = Serie(Enumerable.Range(0, Campioni).Select(i => Pubblici[i % Pubblici.Length]).ToList());
        // Each ping catches its own errors, so a failed series still returns a list of nulls; this
        // catch only guards the wait.
        try { Task.WaitAll(taskGw, taskNet); } catch { }
        f.Router = taskGw.IsCompletedSuccessfully ? taskGw.Result : new List<int?>();
        f.Internet = taskNet.IsCompletedSuccessfully ? taskNet.Result : new List<int?>();
        long dopo = Ricevuti(scheda);
        double secondi = misura.Elapsed.TotalSeconds;
        // The rate is skipped when a counter read failed (-1), when the counter went backwards, or
        // when the time window is too short to mean anything. Example: 6 250 000 bytes over 2 s
        // gives 25 Mbps.
        if (prima >= 0 && dopo >= prima && secondi > 0.5)
            f.TrafficoArrivoMbps = (dopo - prima) * 8.0 / secondi / 1_000_000;

        try { LeggiSchede(f, scheda.Description); }
        catch (Exception ex) { Log.Warn("rete-lenta", "schede: " + ex.Message); }
        return f;
    }

    // ------------------------------------------------------------------
    // La scheda per cui esce il traffico vero: la via preferita verso un
    // indirizzo esterno la decide Windows; se quella scheda è un tunnel VPN
    // lo si segnala, perché allora i percorsi sono sovrapposti.
    // ------------------------------------------------------------------
    private static NetworkInterface SchedaVersoInternet(out bool vpn)
    {
        vpn = false;
        uint indice = 0;
        // The address bytes are kept in memory order, which is the network order GetBestInterface
        // expects; a non-zero return leaves ok false and no adapter is chosen.
        bool ok = GetBestInterface(BitConverter.ToUInt32(System.Net.IPAddress.Parse(Pubblici[0]).GetAddressBytes(), 0), out indice) == 0;
        NetworkInterface migliore = null;
        foreach (var s in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Adapters that are down and loopback adapters can never be the chosen route.
            if (s.OperationalStatus != OperationalStatus.Up || s.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            string desc = (s.Description + " " + s.Name).ToLowerInvariant();
            // A tunnel is recognised by its interface type or by a product word in its name or
            // description.
            bool tunnel = s.NetworkInterfaceType == NetworkInterfaceType.Ppp || s.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                          || new[] { "vpn", "wireguard", "openvpn", "tap-windows", "zerotier", "tailscale", "fortinet", "anyconnect", "globalprotect" }.Any(desc.Contains);
            IPv4InterfaceProperties ip = null;
            try { ip = s.GetIPProperties().GetIPv4Properties(); } catch { }
            // The IPv4 index is compared with the route's index; when neither matches, null is
            // returned.
            bool scelta = ok && ip != null && ip.Index == (int)indice;
            if (tunnel && scelta) vpn = true;
            if (scelta) migliore = s;
        }
        return migliore;
    }

    private static long Ricevuti(NetworkInterface n)
    {
        // -1 marks an unreadable counter, which disables the rate calculation.
        try { return n.GetIPStatistics().BytesReceived; } catch { return -1; }
    }

    private static async Task<List<int?>> Serie(List<string> indirizzi)
    {
        var prove = new List<Task<int?>>();
        for (int i = 0; i < indirizzi.Count; i++)
        {
            int ritardo = i * PassoMs;
            string ind = indirizzi[i];
            prove.Add(Task.Run(async () =>
            {
                await Task.Delay(ritardo).ConfigureAwait(false);
                using var ping = new System.Net.NetworkInformation.Ping();
                try
                {
                    var r = await ping.SendPingAsync(ind, AttesaMs).ConfigureAwait(false);
                    // A lost or timed-out reply becomes null, so the list always has one slot per
                    // sample in send order.
                    return r.Status == System.Net.NetworkInformation.IPStatus.Success ? (int?)Math.Max(0, (int)r.RoundtripTime) : (int?)null;
                }
                catch { return null; }
            }));
        }
        return (await Task.WhenAll(prove).ConfigureAwait(false)).ToList();
    }

    // ------------------------------------------------------------------
    // Le schede fisiche con un codice d'errore e il driver della scheda per
    // cui esce il traffico vero.
    // ------------------------------------------------------------------
    private static void LeggiSchede(FattiReteLenta f, string descrizione)
    {
        WmiATempo.Leggi(
            "SELECT Name, ConfigManagerErrorCode FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE",
            o =>
            {
                // A missing code counts as 0, meaning no problem reported.
                int cod = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0, System.Globalization.CultureInfo.InvariantCulture);
                if (cod != 0) f.SchedeConProblemi.Add(new SchedaConProblema { Nome = o["Name"] as string ?? "", Codice = cod });
            });
        if (string.IsNullOrEmpty(descrizione)) return;
        WmiATempo.Leggi(
            "SELECT DeviceName, DriverVersion, DriverDate FROM Win32_PnPSignedDriver WHERE DeviceClass = 'NET'",
            o =>
            {
                // The driver is matched to the route adapter by description; with no match, the
                // driver fields keep their defaults.
                if (!string.Equals(o["DeviceName"] as string, descrizione, StringComparison.OrdinalIgnoreCase)) return;
                f.DriverVersione = o["DriverVersion"] as string ?? "";
                try
                {
                    string data = o["DriverDate"] as string;
                    if (!string.IsNullOrEmpty(data))
                        f.DriverData = System.Management.ManagementDateTimeConverter.ToDateTime(data);
                }
                catch { }
            });
    }
}
