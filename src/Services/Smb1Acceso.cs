using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il vecchio SMB 1.0, acceso su molti computer da anni senza che nessuno
/// l'abbia mai chiesto. Windows lo tiene spento di suo, e WannaCry ha
/// dimostrato che è anche un'ottima porta d'ingresso.
///
/// Davanti a un interruttore del genere l'app non spegne e via: guarda chi
/// potrebbe usarlo, e propone di spegnerlo soltanto se l'evidenza dice che
/// non serve a nessuno.
/// </summary>
public static class Smb1Acceso
{
    public const int GiorniUso = 90;
    public const string Funzionalita = "SMB1Protocol";
    public const string Lavoro = "smb1";

    /// <summary>Legge la riga «State» dell'uscita di DISM in inglese.</summary>
    public static StatoSmb1 DaDism(string uscita)
    {
        // Only the first "State" line with a colon decides. An unrecognised value returns NonLetto
        // instead of looking further.
        foreach (var riga in (uscita ?? "").Split('\n'))
        {
            var t = riga.Trim();
            if (!t.StartsWith("State", StringComparison.OrdinalIgnoreCase)) continue;
            int due = t.IndexOf(':');
            if (due < 0) continue;
            var valore = t.Substring(due + 1).Trim().ToLowerInvariant();
            if (valore == "enabled") return StatoSmb1.Acceso;
            if (valore == "disable pending") return StatoSmb1.SpegnimentoAlRiavvio;
            if (valore == "enable pending") return StatoSmb1.AccensioneAlRiavvio;
            // StartsWith also covers longer disabled states that carry extra words.
            if (valore.StartsWith("disabled")) return StatoSmb1.Spento;
            return StatoSmb1.NonLetto;
        }
        return StatoSmb1.NonLetto;
    }

    /// <summary>Si propone lo spegnimento solo su un pc non gestito, con SMB 1.0 acceso e nessun uso visto.</summary>
    public static bool SiPuoSpegnere(FattiSmb1 f) =>
        f is not null
        && f.PcGestito == false
        && f.Stato == StatoSmb1.Acceso
        && !(f.Usi > 0)
        && !(f.CollegamentiInUscita > 0);

    /// <summary>
    /// Il server accetta SMB 1.0 se la funzionalità è accesa e il valore SMB1
    /// non lo spegne. Senza valore vale acceso; null se non si sa leggere.
    /// </summary>
    public static bool? ServerAccesoDavvero(StatoSmb1 stato, bool valoreLetto, int? valoreSmb1)
    {
        // An unread state stays unknown. Any other state that is not Acceso means the server is
        // not accepting SMB 1.0.
        if (stato != StatoSmb1.Acceso)
            return stato == StatoSmb1.NonLetto ? null : false;
        if (!valoreLetto) return null;
        // A missing value (null) counts as on; only an explicit 0 turns the server off.
        return valoreSmb1 != 0;
    }

    /// <summary>Conta i collegamenti il cui dialetto è 1.x.</summary>
    public static int CollegamentiSmb1(IEnumerable<string> dialetti)
    {
        int n = 0;
        // "1.5" counts; "2.0.2" and "3.1.1" do not.
        foreach (var d in dialetti ?? Array.Empty<string>())
            if (!string.IsNullOrEmpty(d) && d.Trim().StartsWith("1.", StringComparison.Ordinal))
                n++;
        return n;
    }

    /// <summary>La voce del controllo; null sui pc gestiti o quando non si sa dire nulla.</summary>
    public static VoceControllo? Voce(FattiSmb1 f)
    {
        // Managed or unknown machines, and unreadable states, produce no entry at all.
        if (f is null || f.PcGestito != false || f.Stato == StatoSmb1.NonLetto) return null;

        string area = Loc.T("Sicurezza", "Security");
        string titolo = Loc.T("Condivisione SMB 1.0", "SMB 1.0 sharing");

        // Pending states are answered before any usage check, since those readings are skipped
        // when the feature is not Acceso.
        switch (f.Stato)
        {
            case StatoSmb1.Spento:
                return new VoceControllo
                {
                    Area = area, Titolo = titolo, Gravita = "ok",
                    Esito = Loc.T("Il vecchio SMB 1.0 è spento.", "The old SMB 1.0 is off."),
                    Perche = Loc.T("Le condivisioni di rete usano i modi nuovi e sicuri. Letto da Windows.",
                                   "Network shares use the new, safe methods. Read from Windows.")
                };
            case StatoSmb1.SpegnimentoAlRiavvio:
                return new VoceControllo
                {
                    Area = area, Titolo = titolo, Gravita = "verifica",
                    Esito = Loc.T("Il vecchio SMB 1.0 si spegne al prossimo riavvio.", "The old SMB 1.0 turns off at the next restart."),
                    Perche = Loc.T("Lo spegnimento è già deciso: Windows lo completa quando riavvii il computer.",
                                   "Turning it off is already set: Windows completes it when you restart the computer.")
                };
            case StatoSmb1.AccensioneAlRiavvio:
                return new VoceControllo
                {
                    Area = area, Titolo = titolo, Gravita = "ok",
                    Esito = Loc.T("Il vecchio SMB 1.0 si riaccende al prossimo riavvio.", "The old SMB 1.0 turns back on at the next restart."),
                    Perche = Loc.T("È stato chiesto di riaccenderlo: Windows lo completa quando riavvii il computer.",
                                   "Turning it back on was requested: Windows completes it when you restart the computer.")
                };
        }

        // Live connections are checked before logged usage because they give the stronger
        // evidence.
        if (f.CollegamentiInUscita > 0)
            return new VoceControllo
            {
                Area = area, Titolo = titolo, Gravita = "ok",
                Esito = Loc.T("Il vecchio SMB 1.0 è acceso e in uso adesso.", "The old SMB 1.0 is on and in use right now."),
                Perche = Loc.N(f.CollegamentiInUscita.Value,
                    "Questo computer ha 1 collegamento aperto con SMB 1.0, di solito un disco di rete o una stampante vecchi. Spegnerlo lo staccherebbe.",
                    "Questo computer ha {0} collegamenti aperti con SMB 1.0, di solito dischi di rete o stampanti vecchi. Spegnerlo li staccherebbe.",
                    "This computer has 1 open SMB 1.0 connection, usually an old network drive or printer. Turning it off would disconnect it.",
                    "This computer has {0} open SMB 1.0 connections, usually old network drives or printers. Turning it off would disconnect them.")
            };

        if (f.Usi > 0)
            return new VoceControllo
            {
                Area = area, Titolo = titolo, Gravita = "ok",
                Esito = Loc.T("Il vecchio SMB 1.0 è acceso e qualcosa lo usa.", "The old SMB 1.0 is on and something uses it."),
                Perche = Loc.T("Negli ultimi tre mesi Windows ha registrato collegamenti con SMB 1.0: di solito un disco di rete o una stampante vecchi. Spegnerlo li staccherebbe.",
                               "In the last three months Windows recorded SMB 1.0 connections: usually an old network drive or printer. Turning it off would disconnect them.")
            };

        // An unknown server setting produces no entry rather than a proposal to turn it off.
        if (f.ServerAcceso is null) return null;

        if (f.ServerAcceso == false)
            return new VoceControllo
            {
                Area = area, Titolo = titolo, Gravita = "ok",
                Esito = Loc.T("Il server del vecchio SMB 1.0 è spento.", "The old SMB 1.0 server is off."),
                Perche = Loc.T("La funzionalità è installata, ma nessun altro computer si può collegare a questo con SMB 1.0. Letto da Windows.",
                               "The feature is installed, but no other computer can connect to this one with SMB 1.0. Read from Windows.")
            };

        // This is the only outcome that offers the turn-off action.
        return new VoceControllo
        {
            Area = area, Titolo = titolo, Gravita = "verifica",
            Esito = Loc.T("È acceso il vecchio SMB 1.0 per condividere file.", "The old SMB 1.0 file sharing is on."),
            Perche = Loc.T("È il modo di condividere file usato dal virus WannaCry. Serve solo a dischi di rete o stampanti molto vecchi; Windows lo tiene spento da anni.",
                           "It's the file sharing method used by the WannaCry virus. Only very old network drives or printers need it; Windows has kept it off for years."),
            Risoluzione = "smb1.spegni"
        };
    }

    /// <summary>Come è andato lo spegnimento, letto dopo il riavvio; null se lo stato non dice nulla.</summary>
    public static Risoluzioni.EsitoDopoIlRiavvio? EsitoAlRiavvio(StatoSmb1 stato) => stato switch
    {
        StatoSmb1.Acceso => new Risoluzioni.EsitoDopoIlRiavvio
        {
            Riuscita = false,
            Testo = Loc.T("Dopo il riavvio il vecchio SMB 1.0 risulta ancora acceso: Windows non ha completato lo spegnimento.",
                          "After the restart the old SMB 1.0 is still on: Windows didn't complete turning it off.")
        },
        StatoSmb1.Spento => new Risoluzioni.EsitoDopoIlRiavvio
        {
            Riuscita = true,
            Testo = Loc.T("Dopo il riavvio il vecchio SMB 1.0 risulta spento.", "After the restart the old SMB 1.0 is off.")
        },
        _ => null
    };
}

/// <summary>
/// Legge da Windows lo stato di SMB 1.0 e chi lo usa, e lo accende o lo
/// spegne con DISM.
/// </summary>
public sealed class MondoSmb1Vero : IMondoSmb1
{
    public FattiSmb1 Leggi()
    {
        var f = new FattiSmb1();

        // La funzionalità: SMB 1.0/CIFS. DISM risponde in inglese, così la
        // riga dello stato si legge sempre allo stesso modo.
        try
        {
            var r = ProcessRunner.Run("dism.exe", new[]
            {
                "/Online", "/Get-FeatureInfo", "/FeatureName:" + Smb1Acceso.Funzionalita, "/English"
            }, 60_000);
            // If DISM fails, Stato keeps its default and the reads below are skipped.
            if (r.Ok)
                f.Stato = Smb1Acceso.DaDism(r.StdOut);
        }
        catch (Exception ex) { Log.Warn(Smb1Acceso.Lavoro, "dism: " + ex.Message); }

        // Usage, server and connections are read only when the feature is on. Otherwise they stay
        // null.
        if (f.Stato == StatoSmb1.Acceso)
        {
            f.Usi = LeggiUsi();

            bool abbiamoLetto = false;
            int? valore = null;
            try
            {
                // A missing key gives an unknown result. A key present without an int SMB1 value
                // counts as on.
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters");
                abbiamoLetto = k is not null;
                if (k?.GetValue("SMB1") is int v) valore = v;
            }
            catch (Exception ex) { Log.Warn(Smb1Acceso.Lavoro, "LanmanServer: " + ex.Message); }
            f.ServerAcceso = Smb1Acceso.ServerAccesoDavvero(f.Stato, abbiamoLetto, valore);

            // Quello che questo pc ha aperto adesso: lo spegnimento li stacca.
            // Lo SMB Client lo dichiara per ogni connessione.
            f.CollegamentiInUscita = LeggiCollegamentiInUscita();
        }

        // Any failure becomes null, which Voce and SiPuoSpegnere both treat as "do not propose".
        try { f.PcGestito = PcGestito.Valuta(PcGestito.Leggi()); } catch { f.PcGestito = null; }
        return f;
    }

    /// <summary>SMB 1.0 aperto adesso da questo pc; null se non si sa leggere.</summary>
    static int? LeggiCollegamentiInUscita()
    {
        try
        {
            var dialetti = new List<string>();
            using (var cerca = new System.Management.ManagementObjectSearcher(
                       @"root\Microsoft\Windows\SMB", "SELECT Dialect FROM MSFT_SmbConnection"))
            using (var uscita = cerca.Get())
                foreach (System.Management.ManagementObject x in uscita)
                    using (x) dialetti.Add(Convert.ToString(x["Dialect"]) ?? "");
            return Smb1Acceso.CollegamentiSmb1(dialetti);
        }
        catch (Exception ex)
        {
            Log.Warn(Smb1Acceso.Lavoro, "MSFT_SmbConnection: " + ex.Message);
            return null;
        }
    }

    /// <summary>Collegamenti registrati negli ultimi 90 giorni; null se il registro non c'è o è vuoto.</summary>
    static int? LeggiUsi()
    {
        try
        {
            // Il registro non ha finestre di tempo: la finestra entra nella query.
            long ms = (long)TimeSpan.FromDays(Smb1Acceso.GiorniUso).TotalMilliseconds;
            var q = new System.Diagnostics.Eventing.Reader.EventLogQuery(
                "Microsoft-Windows-SMBServer/Audit",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System[(EventID=3000) and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]");

            int n = 0;
            using var r = new System.Diagnostics.Eventing.Reader.EventLogReader(q);
            for (var e = r.ReadEvent(); e is not null; e = r.ReadEvent())
            {
                using (e) n++;
            }
            // Zero events is reported as unknown, not as 0, so it cannot prove the protocol is
            // unused.
            return n <= 0 ? null : n;
        }
        catch { return null; } // registro assente o cieco: non lo so, non 0
    }

    /// <summary>Accende o spegne SMB 1.0 con DISM, senza riavviare.</summary>
    public bool Imposta(bool acceso)
    {
        try
        {
            var args = acceso
                ? new[] { "/Online", "/Enable-Feature", "/FeatureName:" + Smb1Acceso.Funzionalita, "/All", "/NoRestart" }
                : new[] { "/Online", "/Disable-Feature", "/FeatureName:" + Smb1Acceso.Funzionalita, "/NoRestart" };
            var r = ProcessRunner.Run("dism.exe", args, 600_000);
            // 3010: serve il riavvio. In quel caso lo stato «da riavvio» lo dice da sé.
            return r is { TimedOut: false, StartFailed: false, ExitCode: 0 or 3010 };
        }
        catch (Exception ex) { Log.Warn(Smb1Acceso.Lavoro, "dism imposta: " + ex.Message); return false; }
    }
}
