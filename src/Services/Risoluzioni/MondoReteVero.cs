/*
 * Implements the real network environment behind IMondoRete: it reads adapters, proxy settings,
 * the hosts file and Windows connectivity, and it runs reachability probes. Most probes pass
 * through DueVolte, which retries once and returns a three-state answer: true, false, or null for
 * "could not tell". Internet picks its probe from the proxy setup. ProxyPerLaSonda turns the
 * registry values from Proxy and ProxyAutomatico into a proxy string for Sonda. The registry
 * readers share ChiaveDelProxy, so machine policy can redirect them from the per-user key to the
 * machine key.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Il mondo vero di DottoreRete.</summary>
public sealed class MondoReteVero : IMondoRete
{
    /// <summary>
    /// COM class id that WindowsDiceInternet instantiates to call GetConnectivity.
    /// </summary>
    private static readonly Guid Nlm = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int indice);

    private static int SchedaVersoInternet()
    {
        try
        {
            return GetBestInterface(BitConverter.ToUInt32(IPAddress.Parse("1.1.1.1").GetAddressBytes(), 0), out var indice) == 0
                ? (int)indice
                : -1;
        }
        catch { return -1; }
    }

    public List<SchedaReteLetta> Schede()
    {
        var lista = new List<SchedaReteLetta>();
        // The WMI map is read once per call; an empty map means the physical/virtual split is
        // unknown.
        var abilitate = LeggiAbilitate();
        var indiceInternet = SchedaVersoInternet();
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Loopback and tunnel interfaces are never listed.
            if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            var s = new SchedaReteLetta
            {
                Nome = n.Name,
                Descrizione = n.Description,
                Wifi = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                Su = n.OperationalStatus == OperationalStatus.Up
            };
            // Only adapters found in the WMI physical list get Fisica and a real Abilitata value.
            if (abilitate.TryGetValue(n.Name, out var attiva))
            {
                s.Abilitata = attiva;
                s.Fisica = true;
            }
            // Se l'elenco delle schede fisiche e' riuscito, una scheda che non vi compare e' virtuale.
            s.Virtuale = !s.Fisica && abilitate.Count > 0;
            // A failure while reading IP properties keeps the adapter in the list with whatever
            // fields were already set.
            try
            {
                var p = n.GetIPProperties();
                // Only the first IPv4 unicast address is reported; IPv6-only adapters keep an
                // empty Ip.
                var ip = p.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (ip != null)
                {
                    s.Ip = ip.Address.ToString();
                    try { s.Maschera = ip.IPv4Mask?.ToString() ?? ""; } catch { }
                }
                var gw = p.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (gw != null) s.Gateway = gw.Address.ToString();
                try { s.Dhcp = p.GetIPv4Properties()?.IsDhcpEnabled == true; } catch { }
                // Marks the adapter whose IPv4 index matches the best interface toward the
                // internet; with -1 no adapter is marked.
                try { s.RottaPredefinita = indiceInternet >= 0 && p.GetIPv4Properties()?.Index == indiceInternet; } catch { }
                s.Dns = [.. p.DnsAddresses.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.ToString())];
            }
            catch { }
            lista.Add(s);
        }
        // Le schede disattivate non sono piu in AllNetworkInterfaces ma vanno comunque elencate.
        foreach (var kv in abilitate)
        {
            // Adds only disabled WMI adapters that have no entry yet, matched case-insensitively;
            // an enabled one missing from the .NET list is not added.
            if (!kv.Value && !lista.Any(x => x.Nome.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))
                lista.Add(new SchedaReteLetta { Nome = kv.Key, Abilitata = false, Su = false, Fisica = true });
        }
        return lista;
    }

    /// <summary>nome -> la scheda e' abilitata.</summary>
    private static Dictionary<string, bool> LeggiAbilitate()
    {
        // Keys are connection names, compared case-insensitively, so a repeated name keeps the
        // last adapter's value.
        var risultato = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT NetConnectionID, NetEnabled, ConfigManagerErrorCode, PhysicalAdapter FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");
            foreach (System.Management.ManagementObject o in s.Get())
            {
                var nome = o["NetConnectionID"]?.ToString() ?? "";
                if (nome.Length == 0) continue;   // le schede senza nome di connessione si saltano
                risultato[nome] = !SchedaDisattivata(o["ConfigManagerErrorCode"], o["NetEnabled"]);
            }
        }
        catch (Exception ex) { Log.Warn("dottore-rete", "WMI schede: " + ex.Message); }
        return risultato;
    }

    /// <summary>Disattivata davvero e il codice di errore 22, non il valore di NetEnabled.</summary>
    public static bool SchedaDisattivata(object? codiceErrore, object? netEnabled)
    {
        // The error code wins when it converts to an int: (22, true) gives true and (0, false)
        // gives false. If conversion fails, NetEnabled decides: (null, false) gives true. With
        // neither value the adapter counts as enabled.
        if (codiceErrore != null)
        {
            try { return Convert.ToInt32(codiceErrore) == 22; } catch { }
        }
        if (netEnabled is bool b) return !b;
        return false;
    }

    /// <summary>DottoreRete rifa la prova e lo conferma.</summary>
    private static bool? DueVolte(Func<bool?> prova)
    {
        // A first true skips the second attempt and the one-second wait.
        var prima = prova();
        if (prima == true) return true;
        Thread.Sleep(1000);
        var dopo = prova();
        if (dopo == true) return true;
        // Due prove che non passano sono una risposta. Una prova che non ha potuto
        // restare nel tempo concesso resta un'incognita e non un "no".
        return prima == null && dopo == null ? null : false;
    }

    /// <summary>Il traffico ICMP verso un host.</summary>
    public bool? Ping(string host)
    {
        // A 1500 ms echo: a non-success status is false, and an exception is null.
        return DueVolte(() =>
        {
            try
            {
                using var p = new Ping();
                return p.Send(host, 1500).Status == IPStatus.Success;
            }
            catch { return null; }
        });
    }

    /// <summary>Il nome si risolve, con la cache prima della rete.</summary>
    public bool? RisolveNome(string host)
    {
        // The lambda never returns null because exceptions become false, so this method returns
        // only true or false.
        return DueVolte(() =>
        {
            try
            {
                var task = Task.Run(() => Dns.GetHostAddresses(host));
                // True only when LavoroLasciato.Entro reports the lookup finished within 4000 ms
                // and at least one address came back.
                return LavoroLasciato.Entro(task, 4000, "risoluzione del nome " + host,
                                out var indirizzi)
                    && indirizzi.Length > 0;
            }
            catch { return false; }
        });
    }

    /// <summary>Il DNS interrogato a mano sulla porta 53, saltando ogni cache.</summary>
    public bool? DnsRisponde(string server)
    {
        // Anything that is not an IP literal, including host names, is answered null without any
        // query.
        if (string.IsNullOrWhiteSpace(server) || !IPAddress.TryParse(server, out _)) return null;
        return DueVolte(() => MondoDnsVero.Tempo(server, "www.microsoft.com") != null);
    }

    /// <summary>Il NLM, quello che Windows usa per dire se la rete esce fuori.</summary>
    private static bool? WindowsDiceInternet()
    {
        try
        {
            // Late-bound COM call; any failure to create the object or call it gives null.
            dynamic nlm = Activator.CreateInstance(Type.GetTypeFromCLSID(Nlm)!)!;
            int dove = (int)nlm.GetConnectivity();
            const int IPv4 = 0x40, IPv6 = 0x400;
            // True when either connectivity bit (0x40 or 0x400) is set; otherwise null, never
            // false, so a negative does not count as an answer.
            return (dove & (IPv4 | IPv6)) != 0 ? true : (bool?)null;
        }
        catch { return null; }
    }

    /// <summary>Internet cosi com'e, senza proxy.</summary>
    public bool? InternetDiretto() => DueVolte(() => Sonda(""));

    /// <summary>C'e una sessione Desktop remoto, dentro o fuori macchina virtuale.</summary>
    public bool SessioneRemota()
    {
        // A nonzero value for system metric 4096 is reported as true; a failed call gives false.
        try { return GetSystemMetrics(4096) != 0; }
        catch { return false; }
    }

    /// <summary>Il proxy con cui sondare Internet.</summary>
    public static string? ProxyPerLaSonda(bool? attivo, string? server, string? configurazioneAutomatica)
    {
        // Returns an explicit proxy URI when a manual proxy is enabled, null when only an
        // auto-config URL exists, and "" when neither is set.
        if (attivo == true && !string.IsNullOrWhiteSpace(server))
        {
            var dichiarazione = server.Trim();
            // Per-protocol lists prefer the http= entry: "http=p:8080;https=p:8443" gives
            // "p:8080". Without one, the value after '=' in the first entry is used: "https=a:1"
            // gives "a:1".
            if (dichiarazione.Contains('=') || dichiarazione.Contains(';'))
                dichiarazione = dichiarazione.Split(';').Select(x => x.Trim())
                    .FirstOrDefault(x => x.StartsWith("http=", StringComparison.OrdinalIgnoreCase))?[5..]
                    ?? dichiarazione.Split(';')[0].Split('=').Last();
            return dichiarazione.Contains("://", StringComparison.Ordinal) ? dichiarazione : "http://" + dichiarazione;
        }
        if (!string.IsNullOrWhiteSpace(configurazioneAutomatica)) return null;
        return "";
    }

    /// <summary>Se l'icona Dice Internet e una verita di questa macchina.</summary>
    public static bool CiSiFidaDellIcona(string? proxyPerLaSonda) => proxyPerLaSonda?.Length == 0;

    /// <summary>DottoreRete sa dirlo se non si propria dal nostro lato.</summary>
    public bool? Internet()
    {
        string? proxy;
        try
        {
            // A registry failure leaves proxy null, so Sonda falls back to the handler's default
            // proxy.
            var (attivo, server) = Proxy();
            proxy = ProxyPerLaSonda(attivo, server, ProxyAutomatico());
        }
        catch { proxy = null; }

        // Behind a proxy or an auto-config script, the Windows indicator is skipped and the HTTP
        // probe decides.
        if (!CiSiFidaDellIcona(proxy))
            return DueVolte(() => Sonda(proxy));

        // A positive indicator is accepted at once; its null still leads to a direct probe.
        if (WindowsDiceInternet() == true) return true;
        return DueVolte(() => Sonda(proxy));
    }

    /// <summary>L'indirizzo su cui il traffico esce davvero.</summary>
    public bool? IpPubblico()
    {
        return DueVolte(() =>
        {
            // Distinct removes duplicates if IndirizziDeiServer maps two addresses to the same
            // value.
            var da = new[] { "1.1.1.1", "8.8.8.8", "9.9.9.9" }.Select(ip => IndirizziDeiServer.Indirizzo(IndirizziDeiServer.Dns, ip)).Distinct();
            try
            {
                var prove = da.Select(ip => Task.Run(() =>
                {
                    try
                    {
                        using var c = new System.Net.Sockets.TcpClient();
                        // The three connection attempts run in parallel, and each one traps its
                        // own exceptions as false.
                        return MondoConnessioneVero.Connetti(c, ip, 443, 3);
                    }
                    catch { return false; }
                })).ToArray();
                // Waits for all attempts, so the slowest one bounds the time.
                Task.WaitAll(prove);
                // Basta una connessione riuscita.
                return prove.Any(t => t.IsCompletedSuccessfully && t.Result);
            }
            catch { return null; }
        });
    }

    /// <summary>Internet raggiungibile con questo proxy, se c'e.</summary>
    private static bool? Sonda(string? proxy)
    {
        try
        {
            var h = new System.Net.Http.HttpClientHandler
            {
                DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials
            };
            // null keeps the handler's default proxy behaviour; "" disables the proxy; any other
            // value must parse as a Uri.
            if (proxy != null)
            {
                h.UseProxy = proxy.Length > 0;
                if (proxy.Length > 0)
                    h.Proxy = new WebProxy(new Uri(proxy)) { UseDefaultCredentials = true };
            }
            using var client = new System.Net.Http.HttpClient(h) { Timeout = TimeSpan.FromSeconds(6) };
            var risposta = client.GetStringAsync("http://www.msftconnecttest.com/connecttest.txt").GetAwaiter().GetResult();
            // The probe also fails when the body lacks the expected text; every exception,
            // timeouts included, is false.
            return risposta.Contains("Microsoft Connect Test", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>Una porta in ascolto sul computer.</summary>
    public bool? AscoltaInLocale(int porta)
    {
        // Zero or negative ports get null rather than false.
        if (porta <= 0) return null;
        try { return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x => x.Port == porta); }
        catch { return null; }
    }

    public byte[]? ImpostazioniWinHttp() => DottoreRete.LeggiImpostazioniWinHttp();

    public string ProxyAutomatico()
    {
        // The caller receives "" when the key or the value is absent.
        try { using var k = ChiaveDelProxy(); return k?.GetValue("AutoConfigURL")?.ToString() ?? ""; }
        catch { return ""; }
    }

    private static Microsoft.Win32.RegistryKey? ChiaveDelProxy()
    {
        try
        {
            // A machine policy ProxySettingsPerUser of 0 redirects to the machine-wide key. If
            // that key is missing, null is returned with no fallback to the current user.
            using var regola = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings");
            var punto = regola?.GetValue("ProxySettingsPerUser");
            if (punto != null && Convert.ToInt32(punto) == 0)
                return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings");
        }
        catch { }
        // The caller owns and disposes the returned key.
        return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
    }

    public (bool? Attivo, string Server) Proxy()
    {
        try
        {
            using var k = ChiaveDelProxy();
            // Returns (null, "") when no key exists or reading fails; Server is filled only while
            // ProxyEnable is nonzero.
            if (k is null) return (null, "");
            var attivo = Convert.ToInt32(k.GetValue("ProxyEnable", 0)) != 0;
            return (attivo, attivo ? k.GetValue("ProxyServer")?.ToString() ?? "" : "");
        }
        catch { return (null, ""); }
    }

    public bool ProxyDaCriterio()
    {
        // True when machine policy forces per-machine settings, or when machine or user policy
        // enables a proxy or names a server. These reads have no exception handling here.
        using (var m = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                   @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings"))
        {
            if (m != null)
            {
                var punto = m.GetValue("ProxySettingsPerUser");
                if (punto != null && Convert.ToInt32(punto) == 0) return true;
                if (Convert.ToInt32(m.GetValue("ProxyEnable", 0)) != 0 ||
                    !string.IsNullOrEmpty(m.GetValue("ProxyServer")?.ToString())) return true;
            }
        }
        using var u = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings");
        return u != null && (Convert.ToInt32(u.GetValue("ProxyEnable", 0)) != 0 ||
                             !string.IsNullOrEmpty(u.GetValue("ProxyServer")?.ToString()));
    }

    public EsitoComando Esegui(string exe, string[] argomenti, int millisecondi)
    {
        try
        {
            var r = ProcessRunner.Run(exe, argomenti, millisecondi);
            return new EsitoComando
            {
                Codice = r.TimedOut ? -1 : r.ExitCode,
                Uscita = (r.StdOut + " " + r.StdErr).Trim(),
                Avviato = !r.StartFailed
            };
        }
        catch (Exception ex) { return new EsitoComando { Codice = -1, Uscita = ex.Message, Avviato = false }; }
    }

    public void Aspetta(int millisecondi) => Thread.Sleep(millisecondi);

    public string PercorsoHosts() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "drivers", "etc", "hosts");

    public string? LeggiHosts()
    {
        // Gives "" when the file is absent and null when it exists but cannot be read.
        try { return File.Exists(PercorsoHosts()) ? File.ReadAllText(PercorsoHosts()) : ""; }
        catch { return null; }   // il file c'era e non si legge
    }

    public bool ScriviHosts(string contenuto)
    {
        // A null content writes an empty file; a failure is logged and returns false.
        try { File.WriteAllText(PercorsoHosts(), contenuto ?? ""); return true; }
        catch (Exception ex) { Log.Warn("rete", "hosts non scritto: " + ex.Message); return false; }
    }
}
