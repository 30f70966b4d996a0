using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using static BraleTra.Helpers.Loc;

namespace BraleTra.Services;

/// <summary>
/// DNS lento: la misura, il giudizio e la proposta di un DNS più veloce.
/// Le regole sono pure; la parte che tocca Windows sta in
/// <see cref="MondoDnsVero"/>.
///
/// Un DNS che fallisce più della metà delle prove, o che oscilla molto fra un
/// giro e l'altro, non è giudicato lento.
/// </summary>
public static class DnsLento
{
    /// <summary>Una risposta oltre questi ms è lenta.</summary>
    public const int SogliaLento = 100;

    /// <summary>Quanti ms deve guadagnare almeno un altro DNS per essere proposto.</summary>
    public const int DifferenzaMinima = 50;

    /// <summary>Due giri di prove: la mediana di tutte, e l'oscillazione se le
    /// mediane dei due giri sono molto diverse.</summary>
    public static MisuraDns Misura(IReadOnlyList<int?> giro1, IReadOnlyList<int?> giro2)
    {
        var tutti = (giro1 ?? Array.Empty<int?>()).Concat(giro2 ?? Array.Empty<int?>()).ToList();
        var m = new MisuraDns { Fallite = tutti.Count(t => t == null) };
        var validi = tutti.Where(t => t.HasValue).Select(t => t!.Value).ToList();
        // Se fallisce più della metà delle prove non è un DNS lento, e al cliente
        // non va detto che lo è.
        if (validi.Count == 0 || validi.Count * 2 < tutti.Count) return m;

        m.Mediana = Mediana(validi);
        var p1 = Mediana((giro1 ?? Array.Empty<int?>()).Where(t => t.HasValue).Select(t => t!.Value).ToList());
        var p2 = Mediana((giro2 ?? Array.Empty<int?>()).Where(t => t.HasValue).Select(t => t!.Value).ToList());
        // The oscillation check needs both rounds to have at least one valid probe. If one round
        // failed entirely, Oscilla stays false.
        if (p1 is int a && p2 is int b)
        {
            var lun = Math.Max(a, b); var cor = Math.Min(a, b);
            // With rounds of 80 and 250 ms, 250 > 100 and 250 > 160, so the server oscillates.
            // Max(cor, 1) keeps a 0 ms round from making any slower round count as double.
            m.Oscilla = lun > SogliaLento && lun > 2 * Math.Max(cor, 1);
        }
        return m;
    }

    private static int? Mediana(List<int> v)
    {
        if (v == null || v.Count == 0) return null;
        var o = v.OrderBy(x => x).ToList();
        // For an even count this is the integer mean of the two middle values, so 10 and 15 give
        // 12.
        return o.Count % 2 == 1 ? o[o.Count / 2] : (o[o.Count / 2 - 1] + o[o.Count / 2]) / 2;
    }

    /// <summary>Indirizzo IPv4 privato, condiviso (100.64/10) o di loopback.</summary>
    public static bool Privato(string ip)
    {
        // Only IPv4 addresses can be private here. An IPv6 address or an unparsable string gives
        // false.
        if (!IPAddress.TryParse(ip ?? "", out var a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
               (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
               b[0] == 127;
    }

    /// <summary>
    /// Il DNS più veloce da proporre, o null. Niente se il DNS non si può
    /// toccare (<see cref="Motivo"/>) o se quello in uso non è lento; un
    /// candidato deve rispondere sempre, non oscillare, stare sotto la soglia,
    /// metterci al massimo la metà e guadagnare almeno <see cref="DifferenzaMinima"/> ms.
    /// </summary>
    public static (CandidatoDns Candidato, MisuraDns Misura)? Proposta(FattiDns f)
    {
        // The current server must be slower than the threshold. The same checks on Motivo and on
        // SogliaLento are repeated by Cambia through a fresh read.
        if (Motivo(f).Length > 0 || f.Attuale?.Mediana is not int ora || ora <= SogliaLento) return null;
        // An example: ora = 240 and a candidate at 30 ms. 30 ≤ 100, 60 ≤ 240 and 210 ≥ 50, so it
        // is accepted. Any failed probe on a candidate rules it out.
        var best = f.Alternative.Where(x => x.Item2 is MisuraDns m && m.Mediana is int a && m.Fallite == 0
            && !m.Oscilla && a <= SogliaLento && a * 2 <= ora && ora - a >= DifferenzaMinima
            && !Uguali(x.Item1.Indirizzi, f.Attuali)).ToList();
        // Among the accepted candidates, the one with the lowest median wins.
        return best.Count == 0 ? null : best.OrderBy(x => x.Item2.Mediana).First();
    }

    /// <summary>
    /// Only the first address is compared, because the measurement and the change both use the
    /// first address.
    /// </summary>
    private static bool Uguali(List<string> a, List<string> b)
        => a.Count > 0 && b.Count > 0 && a[0] == b[0];

    /// <summary>Perché il DNS non si tocca. Vuoto = liberi di toccarlo.</summary>
    public static string Motivo(FattiDns f)
    {
        // A null or unknown fact counts as "not free": managed status, policy or VPN must be known
        // to be false before anything is touched.
        if (f is null || f.PcGestito != false || f.Imposto == true)
            return T("Su questo computer i DNS li decide la tua organizzazione: BraleTra non li cambia.",
                "On this computer your organization decides the DNS: BraleTra does not change it.");
        if (f.Vpn != false)
            return T("È collegata una VPN, che può usare i suoi DNS: BraleTra non li cambia.",
                "A VPN is connected, which may use its own DNS: BraleTra does not change it.");
        // Manually chosen public servers can be replaced. Manual servers on a private network (for
        // example a filter) cannot, and neither can servers whose manual state is unknown.
        if (f.Manuali != false && (f.Manuali is null || f.Attuali.Any(DnsLento.Privato)))
            return T("È un DNS della tua rete scelto a mano (per esempio un filtro): BraleTra non lo cambia.",
                "It is a DNS on your network chosen by hand (a filter, for example): BraleTra does not change it.");
        return "";
    }

    /// <summary>La voce del controllo sulla velocità del DNS; null senza una
    /// misura stabile del DNS in uso.</summary>
    public static VoceControllo Voce(FattiDns f)
    {
        // An oscillating or unmeasured current server produces no check item at all, rather than a
        // possibly wrong "slow".
        if (f is null || f.Attuali.Count == 0 || f.Attuale?.Mediana is not int ms || f.Attuale.Oscilla) return null;
        var area = T("Rete", "Network");
        var cosa = T("Velocità del DNS", "DNS speed");
        if (ms <= SogliaLento)
            return new VoceControllo { Area = area, Titolo = cosa, Gravita = "ok",
                Esito = T("Il computer trova la strada verso i siti in {0} ms.",
                    "The computer finds the way to websites in {0} ms.", ms),
                Perche = T("È il tempo del DNS, chiesto prima di aprire ogni sito: sotto i {0} ms va bene. Misurato adesso.",
                    "It's the DNS lookup time, before each site opens: under {0} ms is fine. Measured now.", SogliaLento) };
        var esito = T("Il computer ci mette {0} ms a trovare la strada verso i siti.",
            "The computer takes {0} ms to find the way to websites.", ms);
        var motivo = DnsLento.Motivo(f);
        var proposta = DnsLento.Proposta(f);
        if (proposta is not null)
            return new VoceControllo { Area = area, Titolo = cosa, Gravita = "verifica", Esito = esito,
                Perche = T("Ogni sito parte in ritardo. Con {0} ci metterebbe {1} ms (misurato adesso).",
                    "Every site starts late. With {0} it would take {1} ms (measured now).",
                    NomeDi(proposta.Value.Candidato), proposta.Value.Misura.Mediana),
                Risoluzione = "dns.piu-veloce" };
        // DNS lento ma nessuna proposta: si spiega il perché.
        return new VoceControllo { Area = area, Titolo = cosa, Gravita = "verifica", Esito = esito,
            Perche = motivo.Length > 0
                ? T("Ogni sito parte in ritardo.", "Every site starts late.") + " " + motivo
                : T("Ogni sito parte in ritardo, ma nessuno dei DNS provati adesso è molto più veloce.",
                    "Every site starts late, but none of the DNS tried now is much faster.") };
    }

    public static string NomeDi(CandidatoDns? c)
        => c is null ? "" : c.Automatico ? T("il DNS del router", "the router's DNS") : c.Nome;

    /// <summary>
    /// Both rounds query these same names, so the two round medians compare like with like.
    /// </summary>
    public static readonly string[] Nomi = { "www.wikipedia.org", "www.microsoft.com", "www.amazon.com", "www.youtube.com", "www.bbc.co.uk", "www.apple.com" };

    public static readonly CandidatoDns[] Pubblici =
    {
        new() { Nome = "Cloudflare", Indirizzi = new() { "1.1.1.1", "1.0.0.1" } },
        new() { Nome = "Google", Indirizzi = new() { "8.8.8.8", "8.8.4.4" } },
        new() { Nome = "Quad9", Indirizzi = new() { "9.9.9.9", "149.112.112.112" } },
    };
}

public sealed class MondoDnsVero : IMondoDns
{
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    public FattiDns Leggi()
    {
        var f = new FattiDns();
        try { LeggiScheda(f); } catch (Exception ex) { Log.Warn("dns", "scheda: " + ex.Message); }

        // Una politica di gruppo che impone i DNS, e se il PC è gestito da
        // un'organizzazione.
        try
        {
            using var stato = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient");
            // Any non-blank NameServer under the policy key counts as an imposed DNS.
            f.Imposto = stato is not null && (stato.GetValue("NameServer") as string ?? "").Trim().Length > 0;
        }
        catch { f.Imposto = null; }
        // If the read fails, the value is left null, and Motivo then refuses the change.
        try { f.PcGestito = PcGestito.Valuta(PcGestito.Leggi()); } catch { f.PcGestito = null; }

        // Without an IPv4 DNS on the routed adapter nothing is measured, and Attuale stays null.
        if (f.Attuali.Count == 0) return f;

        // Si misurano in parallelo il DNS in uso, quello del router (se i DNS
        // sono scelti a mano) e i pubblici.
        var daMisurare = new List<(CandidatoDns? Candidato, string Server)> { (null, f.Attuali[0]) };
        // The router's DNS is offered only when the servers were set by hand. Otherwise it is
        // already what is in use.
        if (f.Manuali == true && f.DelRouter.Count > 0)
            daMisurare.Add((new CandidatoDns { Nome = "router" }, f.DelRouter[0]));
        foreach (var c in DnsLento.Pubblici) daMisurare.Add((c, IndirizziDeiServer.Indirizzo(IndirizziDeiServer.Dns, c.Indirizzi[0])));

        var misure = new MisuraDns[daMisurare.Count];
        // Each task writes only its own slot, so the array needs no lock.
        System.Threading.Tasks.Parallel.For(0, daMisurare.Count,
            i => misure[i] = MisuraDi(daMisurare[i].Server));

        f.Attuale = misure[0];
        for (int i = 1; i < daMisurare.Count; i++)
            f.Alternative.Add((daMisurare[i].Candidato, misure[i]));
        return f;
    }

    /// <summary>La scheda di rete che porta il traffico verso internet, col nome
    /// di netsh: da lì si legge il DNS (tutto in sola lettura).</summary>
    private void LeggiScheda(FattiDns f)
    {
        // GetBestInterface risponde con l'indice dell'interfaccia che
        // instraderebbe il traffico verso quell'indirizzo (non modifica nulla).
        uint migliore = 0;
        // The address bytes are kept in network order in the uint, as GetBestInterface expects. A
        // non-zero return leaves scelta null.
        bool okRotta = GetBestInterface(BitConverter.ToUInt32(IPAddress.Parse("1.1.1.1").GetAddressBytes(), 0),
            out migliore) == 0;

        NetworkInterface? scelta = null; bool vpn = false;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var nome = (ni.Description + " " + ni.Name).ToLowerInvariant();
            // Any active VPN-like adapter sets Vpn, even if it is not the one routing traffic.
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Ppp
                || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                || new[] { "vpn", "wireguard", "openvpn", "tap-windows", "zerotier", "tailscale", "fortinet", "anyconnect", "globalprotect" }.Any(nome.Contains))
            { vpn = true; continue; }
            IPv4InterfaceProperties? propr = null;
            try { propr = ni.GetIPProperties().GetIPv4Properties(); } catch { }
            if (okRotta && propr is not null && propr.Index == (int)migliore) scelta = ni;
        }
        f.Vpn = vpn;
        if (scelta is null) return;

        f.Scheda = scelta.Name;
        f.Attuali = scelta.GetIPProperties().DnsAddresses
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
        using var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + scelta.Id);
        if (reg is null) return;
        // A non-blank per-adapter NameServer means the DNS was set by hand. Otherwise the adapter
        // uses the DHCP ones.
        f.Manuali = (reg.GetValue("NameServer") as string ?? "").Trim().Length > 0;
        f.DelRouter = (reg.GetValue("DhcpNameServer") as string ?? "")
            .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>Due giri sugli stessi siti, uno dopo l'altro, e la loro misura.</summary>
    private static MisuraDns MisuraDi(string server)
    {
        var g1 = DnsLento.Nomi.Select(n => Tempo(server, n)).ToList();
        var g2 = DnsLento.Nomi.Select(n => Tempo(server, n)).ToList();
        return DnsLento.Misura(g1, g2);
    }

    /// <summary>Il tempo di risposta del server a una domanda per il nome, chiesta
    /// direttamente alla porta 53 SENZA usare il DNS di sistema (nessun effetto
    /// sullo stato della macchina). Null se non risponde o risponde con un errore.</summary>
    internal static int? Tempo(string server, string nome)
    {
        try
        {
            var pacchetto = new List<byte>();
            ushort id = (ushort)Random.Shared.Next(1, 65535);
            // This is a DNS header: the random id, flags 0x0100 (recursion desired) and exactly
            // one question. The id has to be echoed in the reply for it to be accepted below.
            pacchetto.AddRange(new byte[] { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 });
            // Each label is written as its length followed by its ASCII bytes. This assumes every
            // label is at most 63 bytes, as the fixed names in Nomi are.
            foreach (var etichetta in nome.Split('.')) { pacchetto.Add((byte)etichetta.Length); pacchetto.AddRange(System.Text.Encoding.ASCII.GetBytes(etichetta)); }
            // The zero byte ends the name, then QTYPE 1 (A) and QCLASS 1 (IN) follow.
            pacchetto.AddRange(new byte[] { 0, 0, 0x01, 0x00, 0x01 });

            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // The reply timeout is SogliaLento × 15, so 100 × 15 = 1500 ms. The same limit also
            // ends the loop below. A slow server still gets a number above the threshold instead
            // of being counted as failed.
            udp.Client.ReceiveTimeout = DnsLento.SogliaLento * 15;
            var punto = new IPEndPoint(IPAddress.Parse(server), 53);
            var t0 = System.Diagnostics.Stopwatch.StartNew();
            udp.Send(pacchetto.ToArray(), pacchetto.Count, punto);
            IPEndPoint? da = null;
            while (t0.ElapsedMilliseconds < DnsLento.SogliaLento * 15)
            {
                // Replies with a different id or without the response bit are skipped and the wait
                // goes on. Only a matching answer stops the clock.
                var r = udp.Receive(ref da);
                // Rcode 0 and rcode 3 (name does not exist) both mean the server answered, so they
                // are timed. Any other rcode counts as a failed probe.
                if (r.Length >= 4 && r[0] == (byte)(id >> 8) && r[1] == (byte)id && (r[2] & 0x80) != 0)
                    return (r[3] & 0x0F) is 0 or 3 ? (int?)t0.ElapsedMilliseconds : null;
            }
            return null;
        }
        catch { return null; }
    }

    public bool Imposta(string scheda, List<string> dns)
    {
        try
        {
            var netsh = ProcessRunner.ResolveSystemExe("netsh.exe");
            bool ok;
            // An empty list means going back to the servers DHCP provides.
            if (dns is null || dns.Count == 0)
            {
                // Cancellare tutto e tornare all'automatico di questa scheda.
                ok = ProcessRunner.Run(netsh, new[] { "interface", "ipv4", "set", "dnsservers",
                    "name=" + scheda, "source=dhcp" }, 20000).Ok;
            }
            else
            {
                ok = ProcessRunner.Run(netsh, new[] { "interface", "ipv4", "set", "dnsservers",
                    "name=" + scheda, "source=static", "address=" + dns[0], "register=primary",
                    "validate=no" }, 20000).Ok;
                // The first server is set as primary, and the others are added at positions 2, 3
                // and so on. The first failure stops the rest.
                for (int i = 1; i < dns.Count && ok; i++)
                    ok = ProcessRunner.Run(netsh, new[] { "interface", "ipv4", "add", "dnsservers",
                        "name=" + scheda, "address=" + dns[i], "index=" + (i + 1), "validate=no" }, 20000).Ok;
            }
            // La cache DNS puntava ai server di prima: senza svuotarla i siti
            // terrebbero il ritardo per un po' anche col DNS buono.
            ProcessRunner.Run(ProcessRunner.ResolveSystemExe("ipconfig.exe"), new[] { "/flushdns" }, 15000);
            return ok;
        }
        catch (Exception ex) { Log.Warn("dns", "netsh: " + ex.Message); return false; }
    }
}

/// <summary>Cambia i DNS con quello proposto, registra la cura e sa rimettere
/// i DNS di prima.</summary>
public sealed class CuraDns
{
    public const string Ripristino = "dns-veloce";

    private readonly IMondoDns _mondo;
    private readonly BraleTra.Services.Risoluzioni.RegistroCure? _registro;
    private (CandidatoDns Candidato, MisuraDns Misura)? _ultimaProposta;

    public CuraDns(IMondoDns mondo, Risoluzioni.CuraServizi? cure, Risoluzioni.RegistroCure? registro)
    {
        _mondo = mondo;
        _registro = registro;
        // Registering Annulla under this key lets a recorded change be undone later by its
        // Ripristino name.
        if (cure is not null) cure.Annullatori[Ripristino] = Annulla;
    }

    /// <summary>L'esito dell'ultima riparazione dei DNS.</summary>
    public BraleTra.Services.Risoluzioni.EsitoRiparazioneGuaio UltimaRiparazione { get; private set; }

    /// <summary>Come si chiama il DNS da proporre, per chiederne il permesso
    /// («cambio i DNS su Cloudflare?»). Vuoto se non c'è proposta.</summary>
    public string NomeDaChiedere()
    {
        try
        {
            var est = LettureNuove.SeGiaLette(DateTime.Now);
            var ms = est?.Dns is { } f ? DnsLento.Proposta(f) : null;
            return ms is null ? "" : DnsLento.NomeDi(ms.Value.Candidato);
        }
        catch { return ""; }
    }

    public Risoluzioni.EsitoRiparazioneGuaio Cambia()
    {
        var esito = new BraleTra.Services.Risoluzioni.EsitoRiparazioneGuaio();
        FattiDns? antes = null;
        // The choice is measured again here rather than using what was shown to the user, so a
        // stale proposal is never applied.
        try { antes = _mondo.Leggi(); } catch { }
        var ms = antes is null ? null : DnsLento.Proposta(antes);
        if (ms is null)
        {
            // Misurato di nuovo: se adesso non c'è proposta non si tocca nulla e
            // la riparazione risulta non avviata.
            esito.NonAvviata = true;
            esito.Testo = T("Riparazione non avviata: misurato di nuovo, adesso nessun DNS è molto più veloce di quello in uso, oppure non è certo che si possa toccare.",
                "Repair not started: measured again, right now no DNS is much faster than the one in use, or it is not certain it can be touched.");
            UltimaRiparazione = esito;
            return esito;
        }

        _ultimaProposta = ms;
        // «Automatico» (e il router) = toglierli: si torna a quelli che la rete passa.
        var lista = ms.Value.Candidato.Automatico || ms.Value.Candidato.Nome == "router"
            ? new List<string>() : ms.Value.Candidato.Indirizzi;
        bool ok = _mondo.Imposta(antes.Scheda, lista);
        FattiDns? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        // Success is judged by rereading: back to DHCP means Manuali is false, otherwise the first
        // server must match the one set.
        bool riuscita = ok && dopo is not null && dopo.Attuali.Count > 0
            && (lista.Count == 0 ? dopo.Manuali == false : dopo.Attuali[0] == lista[0]);
        // The change can be applied but still not count as a successful repair if the new server
        // gives no median on reread.
        esito.Riuscita = riuscita && dopo!.Attuale?.Mediana != null;

        string nome = DnsLento.NomeDi(ms.Value.Candidato);
        if (riuscita && dopo!.Attuale?.Mediana is int nuovo)
            esito.Testo = T("Riletto: ora il computer usa {0} e trova la strada verso i siti in {1} ms (prima {2} ms).",
                "Checked again: the computer now uses {0} and finds the way to websites in {1} ms (before {2} ms).", nome, nuovo, antes.Attuale!.Mediana);
        else if (riuscita)
            esito.Testo = T("Il computer ora usa {0}, ma alla rilettura non risponde: conviene rimettere com'era da “Cosa è cambiato”.",
                "The computer now uses {0}, but when checked again it doesn't answer: it's better to put it back from “What changed”.", nome);
        else
            esito.Testo = T("I DNS non sono cambiati: Windows non ha accettato la modifica.",
                "The DNS did not change: Windows did not accept the change.");

        if (riuscita)
        {
            try
            {
                esito.Voce = _registro?.Registra(new Risoluzioni.VoceCura
                {
                    Chiave = "dns.piu-veloce",
                    Cosa = T("Rete: su {1} ora risponde {0}", "Network: on {1} {0} now answers", nome, antes.Scheda),
                    Ripristino = Ripristino,
                    Dati = new() { ["scheda"] = antes.Scheda,
                        ["dns"] = antes.Manuali == true ? string.Join(",", antes.Attuali) : "" },
                    Riuscita = esito.Riuscita,
                });
            }
            catch (Exception ex) { Log.Warn("dns", "registro: " + ex.Message); }
            // The "put back" hint is added only when a record exists to undo from.
            if (esito.Voce is not null)
            {
                esito.Testo += " " + T("Da “Cosa è cambiato” si rimettono i DNS di prima.",
                    "The previous DNS can be put back from “What changed”.");
                esito.Voce.Esito = esito.Testo;
            }
        }
        UltimaRiparazione = esito;
        return esito;
    }

    public Risoluzioni.EsitoCura Annulla(Risoluzioni.VoceCura voce)
    {
        if (voce is null || voce.Ripristino != Ripristino || voce.Dati is null
            || !voce.Dati.TryGetValue("scheda", out var scheda) || string.IsNullOrEmpty(scheda))
            return new Risoluzioni.EsitoCura { Rifiutata = true, Riuscita = false,
                Testo = T("Niente da annullare.", "Nothing to undo.") };

        // Entries that are not IP addresses are dropped. If nothing is left, the adapter goes back
        // to DHCP.
        var indirizzi = (voce.Dati.TryGetValue("dns", out var d) ? d : "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())
            .Where(x => System.Net.IPAddress.TryParse(x, out _)).ToList();
        bool ok = _mondo.Imposta(scheda, indirizzi);
        FattiDns? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        // Success is judged the same way as in Cambia, by rereading the adapter's DNS.
        bool riuscita = ok && dopo is not null && (indirizzi.Count == 0
            ? dopo.Manuali == false : dopo.Attuali.Count > 0 && dopo.Attuali[0] == indirizzi[0]);
        return new Risoluzioni.EsitoCura
        {
            Riuscita = riuscita,
            Testo = !riuscita
                ? T("I DNS di prima non si sono potuti rimettere: Windows non ha accettato la modifica.",
                    "The previous DNS could not be put back: Windows did not accept the change.")
                : indirizzi.Count == 0
                    ? T("Riletto: su {0} i DNS tornano automatici, com'erano prima.",
                        "Checked again: on {0} the DNS is automatic again, as before.", scheda)
                    : T("Riletto: su {0} i DNS sono di nuovo {1}, com'erano prima.",
                        "Checked again: on {0} the DNS is {1} again, as before.", scheda, string.Join(", ", indirizzi)),
        };
    }
}
