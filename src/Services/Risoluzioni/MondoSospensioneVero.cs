using System.Management;
using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La sospensione vera: powercfg per i timer armati, le richieste e i dispositivi che svegliano,
/// le funzioni dei piani di Windows per «Consenti timer di riattivazione», il registro eventi
/// (Power-Troubleshooter, evento 1) per le riattivazioni, WMI per le schede di rete.
/// </summary>
public sealed class MondoSospensioneVero : IMondoSospensione
{
    /// <summary>
    /// Le righe di <c>powercfg /waketimers</c> che nominano chi ha messo il timer: hanno il tipo fra
    /// parentesi quadre ([PROCESS], [SERVICE]); di ognuna resta quello che segue.
    /// </summary>
    public List<string> TimerArmati() => RigheConTipo(Powercfg.Uscita("/waketimers"))
        .Select(r => Regex.Replace(r, @"\s+(expires|scade)\b.*$", "", RegexOptions.IgnoreCase).Trim())
        .ToList();

    public (int? Corrente, int? Batteria) TimerConsentiti()
    {
        var piano = PianoDiWindows.Attivo();
        if (piano is null) return (null, null);
        var (ca, cc) = PianoDiWindows.Leggi(piano.Value, PianoDiWindows.GruppoSospensione, PianoDiWindows.TimerDiRiattivazione);
        return ((int?)ca, (int?)cc);
    }

    public bool ImpostaTimerConsentiti(int corrente, int batteria)
    {
        var piano = PianoDiWindows.Attivo();
        return piano is { } p && PianoDiWindows.Scrivi(p, PianoDiWindows.GruppoSospensione, PianoDiWindows.TimerDiRiattivazione,
            (uint)Math.Max(0, corrente), (uint)Math.Max(0, batteria));
    }

    /// <summary>
    /// <c>powercfg /requests</c> (serve l'amministratore): ogni richiesta comincia con il tipo fra
    /// parentesi quadre; di un percorso resta il nome del file.
    /// </summary>
    public List<string> RichiesteAttive() => RigheConTipo(Powercfg.Uscita("/requests"))
        .Select(DottoreSospensione.NomeBreve)
        .Where(x => x.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Le righe che cominciano con un tipo fra parentesi quadre, senza il tipo.</summary>
    internal static List<string> RigheConTipo(string uscita)
    {
        var righe = new List<string>();
        foreach (var r in (uscita ?? "").Split('\n').Select(x => x.Trim()))
        {
            var m = Regex.Match(r, @"\[[A-Z]+\]\s*(.+)$");
            if (m.Success) righe.Add(m.Groups[1].Value.Trim());
        }
        return righe;
    }

    /// <summary>
    /// Le uscite dalla sospensione (Power-Troubleshooter, evento 1), dalla più recente; la causa è
    /// il campo WakeSourceText dell'evento.
    /// </summary>
    public List<Risveglio> Risvegli(int giorni)
    {
        var lista = new List<Risveglio>();
        var q = "*[System[Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and EventID=1 and TimeCreated[timediff(@SystemTime) <= "
                + EventiPerIDottori.Ms(giorni) + "]]]";
        EventiPerIDottori.Leggi("System", q, 100, e =>
        {
            var m = Regex.Match(e.ToXml(), @"<Data Name=['""]WakeSourceText['""]>([^<]*)</Data>");
            lista.Add(new Risveglio
            {
                Quando = e.TimeCreated ?? DateTime.MinValue,
                Sorgente = m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "",
            });
        });
        return lista;
    }

    /// <summary><c>powercfg /devicequery wake_armed</c>: un dispositivo per riga ("NONE" se nessuno).</summary>
    public List<string> DispositiviCheSvegliano()
    {
        var r = Powercfg.Esegui("/devicequery", "wake_armed");
        if (!r.Ok) throw new InvalidOperationException("powercfg /devicequery: " + ProcessRunner.Describe(r));
        return r.StdOut.Split('\n').Select(x => x.Trim())
            .Where(x => x.Length > 0 && !x.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !x.Equals("NESSUNO", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>Le schede di rete fisiche, col nome che Gestione dispositivi dà loro.</summary>
    public List<string> SchedeDiRete()
    {
        var nomi = new List<string>();
        using var cerca = new ManagementObjectSearcher("SELECT Name FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");
        foreach (ManagementObject o in cerca.Get())
            using (o)
                if (o["Name"]?.ToString() is { Length: > 0 } n) nomi.Add(n);
        return nomi;
    }

    public bool ImpostaSveglia(string dispositivo, bool consentita)
    {
        var r = Powercfg.Esegui(consentita ? "/deviceenablewake" : "/devicedisablewake", dispositivo);
        if (!r.Ok) Log.Warn("mondo-sospensione", dispositivo + ": " + ProcessRunner.Describe(r));
        return r.Ok;
    }
}
