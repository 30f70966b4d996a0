using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using BraleTra.Helpers;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il Wi-Fi che si stacca da solo: le disconnessioni registrate da Windows e il risparmio
/// energetico della scheda (Gestione dispositivi e piano energetico), da leggere e da rimettere.
/// </summary>
public static class WifiCheSiStacca
{
    /// <summary>La classe delle schede di rete nel registro.</summary>
    public const string ClasseSchede = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    /// <summary>Il risparmio energia della scheda wireless nel piano: sottogruppo e impostazione.</summary>
    public const string SottogruppoWireless = "19cbb8fa-5279-450e-9fac-8a3d5fedd0c1";
    public const string RisparmioWireless = "12bbebe6-58d6-4636-95bb-3217ef867c1a";

    /// <summary>Le volte che il Wi-Fi si è staccato negli ultimi giorni (evento 8003), tolte quelle chieste da chi usa il computer.</summary>
    public static List<CadutaWifi> LeggiCadute(int giorni)
    {
        var cadute = new List<CadutaWifi>();
        string q = "*[System[EventID=8003 and TimeCreated[timediff(@SystemTime) <= " + EventiPerIDottori.Ms(giorni) + "]]]";
        EventiPerIDottori.Leggi("Microsoft-Windows-WLAN-AutoConfig/Operational", q, 200, e =>
        {
            string motivo = EventiPerIDottori.Proprieta(e, 6);
            if (motivo.Contains("user", StringComparison.OrdinalIgnoreCase) || motivo.Contains("utente", StringComparison.OrdinalIgnoreCase)) return;
            cadute.Add(new CadutaWifi { Quando = e.TimeCreated ?? DateTime.MinValue, Motivo = motivo.Trim() });
        });
        return cadute;
    }

    /// <summary>Il risparmio energia della scheda Wi-Fi: se Windows la può spegnere e se il piano la fa risparmiare.</summary>
    public static EnergiaWifi LeggiEnergia()
    {
        var e = new EnergiaWifi();
        var id = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)?.Id ?? "";
        using (var classe = Registry.LocalMachine.OpenSubKey(ClasseSchede))
            foreach (var nome in classe?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                try
                {
                    using var k = classe!.OpenSubKey(nome);
                    if (!string.Equals(k?.GetValue("NetCfgInstanceId") as string, id, StringComparison.OrdinalIgnoreCase)) continue;
                    e.ChiaveClasse = nome;
                    e.Pnp = k!.GetValue("PnPCapabilities") is int p ? p : null;
                    break;
                }
                catch { /* chiave protetta */ }
            }
        // 0x10 in PnPCapabilities toglie “Consenti al computer di spegnere il dispositivo”.
        e.SpegnimentoConsentito = e.Pnp is not int v || (v & 0x10) == 0;
        var attivo = ProcessRunner.Run("powercfg.exe", new[] { "/getactivescheme" }, 15_000);
        e.Piano = Regex.Match(attivo.StdOut ?? "", @"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}").Value;
        if (e.Piano.Length > 0)
        {
            var q = ProcessRunner.Run("powercfg.exe", new[] { "/query", e.Piano, SottogruppoWireless, RisparmioWireless }, 15_000);
            // Le ultime due cifre esadecimali dell'uscita sono il valore a corrente e quello a batteria.
            var valori = Regex.Matches(q.StdOut ?? "", @"0x([0-9a-fA-F]{8})").Select(m => int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToList();
            if (valori.Count >= 2)
            {
                e.RisparmioCa = valori[^2];
                e.RisparmioCc = valori[^1];
                e.PianoRisparmia = e.RisparmioCa > 0;
                e.Letta = e.ChiaveClasse.Length > 0;
            }
        }
        return e;
    }

    /// <summary>Scrive PnPCapabilities della scheda (null lo toglie) e il risparmio wireless del piano, a corrente e a batteria.</summary>
    public static bool Imposta(string chiaveClasse, int? pnp, string piano, int ca, int cc)
    {
        bool ok = true;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(ClasseSchede + "\\" + chiaveClasse, true);
            if (k == null) ok = false;
            else if (pnp is int p) k.SetValue("PnPCapabilities", p, RegistryValueKind.DWord);
            else k.DeleteValue("PnPCapabilities", false);
        }
        catch (Exception ex) { Log.Warn("wifi", "PnPCapabilities: " + ex.Message); ok = false; }
        if (piano.Length > 0)
        {
            string Valore(int n) => n.ToString(CultureInfo.InvariantCulture);
            ok &= ProcessRunner.Run("powercfg.exe", new[] { "/setacvalueindex", piano, SottogruppoWireless, RisparmioWireless, Valore(ca) }, 15_000).Ok;
            ok &= ProcessRunner.Run("powercfg.exe", new[] { "/setdcvalueindex", piano, SottogruppoWireless, RisparmioWireless, Valore(cc) }, 15_000).Ok;
            ok &= ProcessRunner.Run("powercfg.exe", new[] { "/setactive", piano }, 15_000).Ok;
        }
        return ok;
    }
}
