using System;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

// v4.7.2: le regole del controllo e la cura. La lettura e la scrittura del registro stanno nel mondo,
// qui si interpreta.

/// <summary>
/// I fatti letti, separati dalle regole per poterli provare senza il registro vero.
/// </summary>
public sealed class FattiAccessoRemoto
{
    /// <summary>
    /// This is set to false when the registry read fails. SiPuoChiudere and Voce then reject the
    /// facts.
    /// </summary>
    public bool Letti { get; set; } = true;
    /// <summary>Il momento della lettura.</summary>
    public DateTime Adesso { get; set; } = DateTime.Now;

    /// <summary>Desktop remoto acceso: fDenyTSConnections = 0 su un'edizione che lo permette.</summary>
    public bool? DesktopRemoto { get; set; }
    /// <summary>UserAuthentication sulla sessione RDP-Tcp: 1 = la chiede prima di mostrare la schermata.</summary>
    public bool? ChiedePrimaLaPassword { get; set; }
    /// <summary>fAllowToGetHelp: Assistenza remota.</summary>
    public bool? Assistenza { get; set; }
    /// <summary>Un criterio fissa Desktop remoto o Assistenza remota.</summary>
    public bool DaCriterio { get; set; }
    /// <summary>
    /// Collegamenti degli ultimi 90 giorni, letti dal registro eventi. null se non si può dire.
    /// </summary>
    public int? Collegamenti { get; set; }
    /// <summary>Data dell'ultimo collegamento letto.</summary>
    public DateTime? UltimoCollegamento { get; set; }
    /// <summary>null se non si è potuto valutare.</summary>
    public bool? PcGestito { get; set; }
}

/// <summary>Le regole del controllo «Accesso remoto».</summary>
public static class AccessoRemoto
{
    /// <summary>La soglia che decide se il desktop remoto è usato o no.</summary>
    public const int GiorniUso = 90;

    /// <summary>
    /// Quanti collegamenti si dice, caso per caso (v4.7.3). Si dice quello che si legge, e il null
    /// dice «non so» invece di «uno».
    /// </summary>
    public static int? CollegamentiCerti(int contati, DateTime? eventoPiuVecchioDelRegistro, DateTime adesso, bool sessioneRemotaAperta)
    {
        // Una sessione remota aperta adesso vale almeno un collegamento (v4.7.4).
        if (sessioneRemotaAperta) return Math.Max(contati, 1);
        // Counted connections are reported as they are.
        if (contati > 0) return contati;
        // Nessun collegamento contato: si dice 0 solo se il registro risale a più di 90 giorni fa,
        // altrimenti non si può dire.
        if (eventoPiuVecchioDelRegistro is not { } vecchio) return null;
        // With no connections counted, 0 is reported only when the log reaches back at least 90
        // days. For example, if the oldest event is 100 days old the result is 0, and if it is 30
        // days old the result is null.
        return vecchio <= adesso.AddDays(-GiorniUso) ? (int?)0 : null;
    }

    /// <summary>
    /// Il bottone si offre solo se le letture sono pulite, il computer non è gestito, nessun criterio
    /// ci ha messo mano, Desktop remoto è acceso e nessuno si è collegato (v4.7.2).
    /// </summary>
    public static bool SiPuoChiudere(FattiAccessoRemoto? f)
        => f is { Letti: true, PcGestito: false, DaCriterio: false, DesktopRemoto: true, Collegamenti: 0 };

    /// <summary>
    /// La voce del controllo, sempre col perché (v4.7.0): «Desktop remoto è spento», «è acceso ma nessuno
    /// si collega da 3 mesi» oppure «è acceso, ultimo collegamento il tot».
    /// </summary>
    public static VoceControllo? Voce(FattiAccessoRemoto? f)
    {
        // Any unreadable or uncertain fact hides the item instead of guessing.
        if (f is not { Letti: true, PcGestito: false, DaCriterio: false, DesktopRemoto: { } }) return null;

        string area = Loc.T("Sicurezza", "Security"), titolo = Loc.T("Accesso remoto", "Remote access");
        if (f.DesktopRemoto == false)
        {
            // With Remote Desktop off, unknown Assistance state hides the item.
            if (f.Assistenza is not { } aiuto) return null;
            return new VoceControllo
            {
                Area = area, Titolo = titolo, Gravita = "ok",
                Esito = aiuto ? Loc.T("Desktop remoto è spento. L'Assistenza remota è accesa.", "Remote Desktop is off. Remote Assistance is on.")
                    : Loc.T("Desktop remoto e Assistenza remota sono spenti.", "Remote Desktop and Remote Assistance are off."),
                Perche = aiuto ? Loc.T("Nessuno si collega a questo computer senza un invito mandato da qui. Letto da Windows.", "No one connects to this computer without an invitation sent from here. Read from Windows.")
                    : Loc.T("Nessuno si può collegare a questo computer da un altro. Letto da Windows.", "No one can connect to this computer from another computer. Read from Windows.")
            };
        }
        // Unknown connection count hides the item.
        if (f.Collegamenti is not { } piu) return null;
        if (piu > 0)
            return new VoceControllo
            {
                Area = area, Titolo = titolo, Gravita = "ok",
                Esito = f.UltimoCollegamento is { } ultima ? Loc.T("Desktop remoto è acceso e usato: ultimo collegamento il {0}.", "Remote Desktop is on and in use: last connection on {0}.", ultima.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate)) : Loc.T("Desktop remoto è acceso e usato.", "Remote Desktop is on and in use."),
                Perche = Loc.T("Qualcuno si è collegato negli ultimi tre mesi: va bene se sei tu o il tuo tecnico.", "Someone connected in the last three months: that's fine if it's you or your technician.")
            };

        // The extra sentence appears only when the value was read as 0, and not when it is
        // missing.
        var chiede = f.ChiedePrimaLaPassword is false
            ? " " + Loc.T("In più non chiede la password prima di mostrare la schermata di accesso.", "Also, it does not ask for the password before showing the sign-in screen.") : "";
        return new VoceControllo
        {
            Area = area, Titolo = titolo, Gravita = "verifica",
            Esito = Loc.T("Il computer accetta collegamenti a distanza, ma nessuno li usa.", "The computer accepts remote connections, but no one uses them."),
            Perche = Loc.T("Desktop remoto è acceso e negli ultimi tre mesi nessuno si è collegato. Se non serve a te o al tuo tecnico, conviene chiuderlo.", "Remote Desktop is on and no one connected in the last three months. If you or your technician don't need it, it's better to close it.") + chiede,
            Risoluzione = "remoto.chiudi"
        };
    }
}

/// <summary>La lettura e la scrittura vere, sul registro di Windows.</summary>
public sealed class MondoAccessoRemotoVero : IMondoAccessoRemoto
{
    private const string Ts = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    private const string Ra = @"SYSTEM\CurrentControlSet\Control\Remote Assistance";
    private const string Criteri = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";

    public FattiAccessoRemoto Leggi()
    {
        var f = new FattiAccessoRemoto();
        try
        {
            // Editions whose ID starts with "Core" are treated as unable to host Remote Desktop,
            // so it counts as off even when fDenyTSConnections is 0. A missing EditionID gives ""
            // and counts as a full edition.
            bool pieno = !(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", "") as string ?? "").StartsWith("Core", StringComparison.OrdinalIgnoreCase);
            using (var k = Registry.LocalMachine.OpenSubKey(Ts))
                if (k?.GetValue("fDenyTSConnections") is int acceso) f.DesktopRemoto = pieno && acceso == 0;
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))
                if (k?.GetValue("UserAuthentication") is int l) f.ChiedePrimaLaPassword = l != 0;
            using (var k = Registry.LocalMachine.OpenSubKey(Ra))
                f.Assistenza = k?.GetValue("fAllowToGetHelp") is int ra && ra != 0;
            using (var k = Registry.LocalMachine.OpenSubKey(Criteri))
                f.DaCriterio = k?.GetValue("fDenyTSConnections") != null || k?.GetValue("fAllowToGetHelp") != null;
        }
        catch (Exception ex) { Log.Warn("accesso-remoto", "lettura non riuscita: " + ex.Message); f.Letti = false; }
        // I collegamenti si contano solo se Desktop remoto è acceso.
        if (f.DesktopRemoto == true) LeggiCollegamenti(f);
        // If evaluation fails, PcGestito is null, which blocks the repair.
        try { f.PcGestito = PcGestito.Valuta(PcGestito.Leggi()); } catch { f.PcGestito = null; }
        return f;
    }

    /// <summary>
    /// Conta gli eventi 1149 «Autenticazione riuscita» degli ultimi 90 giorni nel registro eventi di
    /// RemoteConnectionManager; il più recente dà l'ultimo collegamento.
    /// </summary>
    private static void LeggiCollegamenti(FattiAccessoRemoto f)
    {
        try
        {
            // timediff works in milliseconds: 90 days is 7,776,000,000 ms, which is why a long is
            // needed.
            long finestra90giorni = (long)TimeSpan.FromDays(90).TotalMilliseconds;
            var query = new EventLogQuery("Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational", PathType.LogName,
                "*[System[(EventID=1149) and TimeCreated[timediff(@SystemTime) <= " + finestra90giorni + "]]]")
            { ReverseDirection = true };
            int conti = 0;
            using (var lettore = new EventLogReader(query))
            {
                for (var ev = lettore.ReadEvent(); ev != null; ev = lettore.ReadEvent())
                    using (ev) { if (conti == 0) f.UltimoCollegamento = ev.TimeCreated; conti++; }
            }
            // L'evento più vecchio di tutti, se non c'è niente nei 90 giorni: dice se il registro copre tre mesi.
            DateTime? vecchiaData = null;
            // The log is read in its default order, oldest first, so one read gives the oldest
            // event. An empty log gives null, and the result is then "unknown".
            if (conti == 0)
                using (var lettore = new EventLogReader(new EventLogQuery("Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational", PathType.LogName, "*")))
                    using (var ev = lettore.ReadEvent()) vecchiaData = ev?.TimeCreated;
            // v4.7.4: una sessione remota aperta adesso conta come collegamento.
            bool sessioneAperta = false;
            // A failed session query counts as no open session.
            try { sessioneAperta = SessioneRemotaAperta(); } catch { }
            f.Collegamenti = AccessoRemoto.CollegamentiCerti(conti, vecchiaData, f.Adesso, sessioneAperta);
        }
        catch (Exception ex) { Log.Warn("accesso-remoto", "collegamenti non letti: " + ex.Message); f.Collegamenti = null; }
    }

    /// <summary>Una voce di WTS_SESSION_INFO.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoSessione { public int Id; public IntPtr NomeStazione; public int Stato; }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int riservato, int versione, out IntPtr sessioni, out int quante);
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessione, int classe, out IntPtr dati, out int @byte);
    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(IntPtr memoria);

    /// <summary>True se c'è una sessione attiva collegata con il protocollo RDP.</summary>
    private static bool SessioneRemotaAperta()
    {
        // A level of 1 is required for the enumeration. Failure or a zero list counts as no remote
        // session.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var elenco, out var quanti) || elenco == 0)
            return false;
        try
        {
            int passo = Marshal.SizeOf<InfoSessione>();
            for (int i = 0; i < quanti; i++)
            {
                var s = Marshal.PtrToStructure<InfoSessione>(elenco + i * passo);
                // Only active sessions are checked.
                if (s.Stato != 0) continue; // 0 = WTSActive
                const int WTSClientProtocolType = 16;
                // A failed query skips that session instead of ending the search.
                if (!WTSQuerySessionInformation(IntPtr.Zero, s.Id, WTSClientProtocolType, out var nome, out var byteLetti))
                    continue;
                if (nome == 0) continue;
                try
                {
                    // The buffer is checked to hold at least a short before it is read.
                    if (byteLetti >= sizeof(short) && Marshal.ReadInt16(nome) == 2) // 2 = RDP
                        return true;
                }
                finally { WTSFreeMemory(nome); }
            }
            return false;
        }
        finally { WTSFreeMemory(elenco); }
    }

    public bool Imposta(bool? desktopRemoto, bool? assistenza)
    {
        try
        {
            if (desktopRemoto is { } d)
                using (var k = Registry.LocalMachine.OpenSubKey(Ts, writable: true))
                    k.SetValue("fDenyTSConnections", d ? 0 : 1, RegistryValueKind.DWord);
            if (assistenza is { } a)
                using (var k = Registry.LocalMachine.CreateSubKey(Ra, writable: true))
                    k.SetValue("fAllowToGetHelp", a ? 1 : 0, RegistryValueKind.DWord);
            // Returning true means only that the writes did not throw. Callers read the values
            // again to confirm.
            return true;
        }
        catch (Exception ex) { Log.Warn("accesso-remoto", "scrittura non riuscita: " + ex.Message); return false; }
    }
}

/// <summary>
/// La cura «Chiudi Desktop remoto» (v4.7.2): si avvia solo se le regole lo permettono, e l'esito si
/// rilegge dal registro.
/// </summary>
public sealed class CuraAccessoRemoto
{
    public const string Ripristino = "accesso-remoto";

    private readonly IMondoAccessoRemoto _mondo;
    private readonly RegistroCure? _registro;

    public CuraAccessoRemoto(IMondoAccessoRemoto mondo, CuraServizi? cure, RegistroCure? registro)
    {
        _mondo = mondo;
        _registro = registro;
        // The undo is registered under the same key that VoceCura.Ripristino stores, so "What
        // changed" can find it.
        if (cure != null) cure.Annullatori[Ripristino] = Annulla;
    }

    /// <summary>L'esito dell'ultima chiusura.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    public EsitoRiparazioneGuaio Chiudi()
    {
        var e = new EsitoRiparazioneGuaio();
        FattiAccessoRemoto? letti = null;
        // A failed read leaves null, which SiPuoChiudere rejects.
        try { letti = _mondo.Leggi(); } catch { }
        if (!AccessoRemoto.SiPuoChiudere(letti))
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: Desktop remoto è spento, è usato, oppure non è certo che si possa toccare.", "Repair not started: Remote Desktop is off, in use, or it is not certain it can be touched.");
            UltimaRiparazione = e;
            return e;
        }

        // Remote Assistance is closed only if it was on, and the Dati entry remembers this so
        // Annulla turns it back on only in that case.
        bool eraAssistenza = letti!.Assistenza == true;
        bool fatto = _mondo.Imposta(false, eraAssistenza ? (bool?)false : null);
        FattiAccessoRemoto? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        // Success is decided by reading the registry again, not by Imposta's return value.
        e.Riuscita = fatto && dopo != null && dopo.DesktopRemoto == false && (!eraAssistenza || dopo.Assistenza == false);
        if (e.Riuscita)
            try
            {
                // A failure in the log keeps the repair successful, but without an undo entry.
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "remoto.chiudi",
                    Cosa = eraAssistenza ? Loc.T("Desktop remoto e Assistenza remota chiusi", "Remote Desktop and Remote Assistance closed") : Loc.T("Desktop remoto chiuso", "Remote Desktop closed"),
                    Ripristino = Ripristino,
                    Dati = new System.Collections.Generic.Dictionary<string, string> { ["assistenza"] = eraAssistenza ? "1" : "0" },
                    Riuscita = true
                });
            }
            catch (Exception ex) { Log.Warn(Ripristino, "registro: " + ex.Message); }
        e.Testo = e.Riuscita
            ? Loc.T("Riletto: il computer non accetta più collegamenti a distanza.", "Checked again: the computer no longer accepts remote connections.")
            : Loc.T("Desktop remoto risulta ancora acceso: Windows non ha accettato la modifica.", "Remote Desktop is still on: Windows did not accept the change.");
        // The undo hint appears only when an entry exists, and the entry gets the final text.
        if (e.Voce != null) { e.Testo += " " + Loc.T("Da “Cosa è cambiato” si può rimettere com'era.", "It can be put back from “What changed”."); e.Voce.Esito = e.Testo; }
        UltimaRiparazione = e;
        return e;
    }

    public EsitoCura Annulla(VoceCura voce)
    {
        // Only entries written by this repair are accepted.
        if (voce == null || voce.Ripristino != Ripristino)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        // A missing "assistenza" entry means Remote Assistance stays as it is.
        bool eraAssistenza = voce.Dati.TryGetValue("assistenza", out var a) && a == "1";
        bool fatto = _mondo.Imposta(true, eraAssistenza ? (bool?)true : null);
        FattiAccessoRemoto? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        // The undo counts as done only when reading again shows the earlier state.
        bool riuscito = fatto && dopo != null && dopo.DesktopRemoto == true && (!eraAssistenza || dopo.Assistenza == true);
        return new EsitoCura { Riuscita = riuscito, Testo = riuscito ? Loc.T("Riletto: Desktop remoto è di nuovo acceso, com'era prima.", "Checked again: Remote Desktop is on again, as before.") : Loc.T("Desktop remoto non è tornato acceso.", "Remote Desktop did not come back on.") };
    }
}
