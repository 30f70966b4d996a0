using System.ServiceProcess;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// L'esito di una cura, misurato dopo averla fatta: non si suppone.
/// </summary>
public sealed class EsitoRisoluzione
{
    public StatoEsito Stato { get; set; }
    public string Testo { get; set; } = "";
    public bool ServeRiavvio { get; set; }

    /// <summary>
    /// Aperta counts as success without being verified; only Riuscita is Verificata.
    /// </summary>
    public bool Riuscita => Stato is StatoEsito.Riuscita or StatoEsito.Aperta;
    public bool Verificata => Stato == StatoEsito.Riuscita;

    public static EsitoRisoluzione Annullata() => new() { Stato = StatoEsito.Annullata };
}

/// <summary>
/// Una risoluzione del catalogo: la chiave identifica, il modo dice cosa si
/// trova nell'hub. Il resto sono le due cure possibili e la rilettura.
/// </summary>
public sealed class Risoluzione
{
    public string Chiave { get; set; } = "";
    public string Etichetta { get; set; } = "";
    public string Titolo { get; set; } = "";
    public string Conferma { get; set; } = "";
    public string Domanda { get; set; } = "";
    public string Pulsante { get; set; } = "";
    /// <summary>Quello che il programma cerca da solo, se c'e' ancora la domanda.</summary>
    public System.Func<string>? DomandaAdesso { get; set; }
    /// <summary>La frase che chiede il permesso calcolata al momento; se e' vuota vale Conferma.</summary>
    public System.Func<string>? ConfermaAdesso { get; set; }

    /// <summary>La frase che chiede il permesso, aggiustata a quello che il programma sa nel momento.</summary>
    public string TestoDellaConferma()
    {
        string testo = Conferma;
        try
        {
            // A throwing or empty ConfermaAdesso falls back to the fixed Conferma text rather than
            // breaking the dialog.
            string adesso = ConfermaAdesso?.Invoke() ?? "";
            if (adesso.Length > 0) testo = adesso;
        }
        catch (Exception ex) { Log.Warn("risoluzioni", "conferma: " + ex.Message); }
        // Durata is appended after a blank line to either text.
        if (Durata.Length > 0) testo = testo + "\n\n" + Durata;
        return testo;
    }

    /// <summary>Il testo del pulsante calcolato al momento.</summary>
    public System.Func<string>? PulsanteAdesso { get; set; }
    public string Ancora { get; set; } = "";
    public string Durata { get; set; } = "";
    public ModoRisoluzione Modo { get; set; }
    public bool InvitoDopo { get; set; } = true;

    /// <summary>La chiave separata al primo due punti: prima la parte principale,
    /// dopo il resto, vuoto se i due punti non ci sono.</summary>
    public static (string Figlio, string Voce) Spezza(string chiave)
    {
        if (string.IsNullOrWhiteSpace(chiave)) return ("", "");
        int i = chiave.IndexOf(':');
        // Only the first colon splits: "a:b:c" gives ("a", "b:c"); both parts are trimmed.
        return i >= 0 ? (chiave[..i].Trim(), chiave[(i + 1)..].Trim())
                      : (chiave.Trim(), "");
    }

    public bool PuntoDiRipristino { get; set; }
    public bool ScriveMoltoSulDisco { get; set; }
    public bool SicuraInAutomatico { get; set; }

    /// <summary>Le cure che entrano in Ripara tutto: quelle sicure in automatico, oppure
    /// quelle che eseguono una cura reversibile, entro un quarto d'ora, e che non
    /// decidono al posto della persona.</summary>
    public bool EntraInRiparaTutto => SicuraInAutomatico
        || (Modo == ModoRisoluzione.Esegue && HaUnaCura && Reversibile
            && !NonSiAnnulla && MinutiMassimi <= 15
            && !LeDecideLaPersona(Chiave));

    /// <summary>
    /// Le cure che non si fanno da sole: riattivano qualcosa che era stato spento,
    /// toccano avvio, processi, driver, rete e simili, o scelgono al posto della persona.
    /// </summary>
    public static bool LeDecideLaPersona(string chiave)
    {
        // A missing key is always left to the person, never run in bulk.
        if (string.IsNullOrEmpty(chiave)) return true;
        string bare = Spezza(chiave).Figlio;
        // The suffix is checked on the part before the colon, so any "x.riattiva:..." key is
        // excluded too.
        if (bare == "servizio.riattiva" || bare.EndsWith(".riattiva", StringComparison.Ordinal)) return true;
        // The family is the text before the first dot, e.g. "rete" in "rete.proxy-togli:eth0"; the
        // whole family is excluded.
        switch (bare.Split('.')[0])
        {
            case "avvio": case "processo": case "temperatura": case "sistema": case "memoria":
            case "driver": case "backup": case "schermata-blu": case "rete": case "wifi": return true;
        }
        // These single keys are compared whole, colon part included, so "stampa.svuota-coda:x"
        // does not match here.
        return chiave == "lentezza.metti-da-parte" || chiave == "stampa.svuota-coda" || chiave == "remoto.chiudi"
            || chiave == "smb1.spegni" || chiave == "dns.piu-veloce" || chiave == "windows-update.efi" || chiave == "rete.profondo"
            || chiave == "rete.proxy-togli" || chiave == "rete.indirizzo-automatico"
            || chiave == "outlook.componente-spento" || chiave == "outlook.cache-rifatta" || chiave == "browser.togli-imposte"
            || chiave == "stampa.riprendi" || string.Equals(chiave, "windows-update.sblocca", StringComparison.Ordinal)
            || string.Equals(chiave, "ricerca.ricostruisci", StringComparison.Ordinal) || string.Equals(chiave, "profilo.ripara", StringComparison.Ordinal)
            || chiave == "rete.rendi-privata" || string.Equals(chiave, "sospensione.rete-non-sveglia", StringComparison.Ordinal)
            || string.Equals(chiave, "caratteri.cache", StringComparison.Ordinal)
            || string.Equals(chiave, "spazio.ibernazione", StringComparison.Ordinal)
            || string.Equals(chiave, "firewall.predefinito", StringComparison.Ordinal);
    }

    public bool DaRemotoConConferma { get; set; }

    /// <summary>La pagina legata a questa voce, se c'e'.</summary>
    public Type? Destinazione { get; set; }

    /// <summary>La cura.</summary>
    public Func<bool>? Esegui { get; set; }

    /// <summary>La cura lunga, che riferisce i passaggi a chi la segue.</summary>
    public Func<Action<string>, bool>? EseguiLungo { get; set; }

    /// <summary>Se si puo' rimettere com'era.</summary>
    public bool Reversibile { get; set; }

    /// <summary>La cura non si puo' annullare.</summary>
    public bool NonSiAnnulla { get; set; }

    /// <summary>Quanto puo' durare la cura, in minuti.</summary>
    public int MinutiMassimi { get; set; }

    /// <summary>Se la voce ha una cura da eseguire.</summary>
    public bool HaUnaCura => Esegui != null || EseguiLungo != null;

    /// <summary>La verifica: legge il mondo e dice cosa trova. Non cura.</summary>
    public Func<bool, EsitoRisoluzione>? Rilettura { get; set; }

    /// <summary>
    /// Only Esegue-mode entries ask for confirmation; other modes act without the dialog.
    /// </summary>
    public bool ChiedeConferma => Modo == ModoRisoluzione.Esegue;
}

/// <summary>
/// Ricorda che si e' usciti verso una schermata di Windows e, al ritorno
/// nell'app, fa ricontrollare senza che la persona prema niente.
/// </summary>
public static class RitornoDaWindows
{
    private static readonly object _serratura = new();
    private static bool _aperta;
    private static bool _uscita;
    /// <summary>Il ricontrollo da fare al ritorno.</summary>
    internal static Action Ricontrolla = () => CureEventi.Rimisura("");

    /// <summary>Si sta per aprire una schermata di Windows: al ritorno si ricontrolla.</summary>
    public static void Segna()
    {
        // Segna also clears _uscita, so a focus loss from before the dialog opened doesn't count
        // as having left for it.
        lock (_serratura) { _aperta = true; _uscita = false; }
        Log.Info("ritorno-da-windows", "aperta una schermata di Windows: al ritorno si ricontrolla");
    }

    /// <summary>La schermata non si e' aperta: al ritorno non c'e' niente da ricontrollare.</summary>
    public static void NonAperta()
    {
        lock (_serratura) { _aperta = false; _uscita = false; }
    }

    /// <summary>La finestra dell'app ha lasciato il primo piano.</summary>
    public static void Uscita()
    {
        bool seN;
        lock (_serratura)
        {
            // Only the first focus loss after Segna is logged; later ones just keep _uscita set.
            seN = _aperta && !_uscita;
            if (_aperta) _uscita = true;
        }
        if (seN) Log.Info("ritorno-da-windows", "la finestra di BraleTra ha lasciato il primo piano");
    }

    /// <summary>Tornati in BraleTra: se si era usciti verso una schermata di Windows
    /// si ricontrolla.</summary>
    public static bool Ritorno()
    {
        lock (_serratura)
        {
            // Both flags are needed: returning without ever having left, or after NonAperta,
            // triggers nothing.
            if (!_aperta || !_uscita) { return false; }
            // Flags are cleared inside the lock, before the re-check, so two near-simultaneous
            // returns trigger only one re-check.
            _aperta = false;
            _uscita = false;
        }
        Log.Info("ritorno-da-windows", "tornati nell'app: si ricontrolla");
        // Ricontrolla runs outside the lock, so a re-check that calls back into this class can't
        // deadlock; its failure is only logged.
        try { Ricontrolla(); } catch (Exception ex) { Log.Warn("ritorno-da-windows", "rimisura non chiesta: " + ex.Message); }
        return true;
    }

    /// <summary>Test: parte da zero come se nulla fosse aperto.</summary>
    internal static void Azzera() { lock (_serratura) { _aperta = false; _uscita = false; } }
}

public sealed class SchedaConProblema
{
    public int Codice { get; set; }
    public string Nome { get; set; } = "";
}
public sealed class InfoServizio
{
    public bool Esiste { get; set; }
    public string Nome { get; set; } = "";
    public string NomeVisibile { get; set; } = "";
    public StatoServizio Stato { get; set; }
    public TipoAvvio Avvio { get; set; }
    public string Eseguibile { get; set; } = "";
    public List<string> Dipendenze { get; set; } = new();
}

/// <summary>
/// Il servizio di Windows visto per quello che serve qui: nome, dati, fermarlo
/// e avviarlo, e il modo di partire.
///
/// Non s'inventa quel che manca: se il servizio non risponde, risulta che non c'e'.
/// </summary>
public interface IServiziDiWindows
{
    InfoServizio Leggi(string nome);
    /// <summary>Dal nome interno o da quello visibile al nome interno:
    /// «Print Spooler» e «spooler» sono lo stesso servizio.</summary>
    string NomeInterno(string nomeOVisibile);
    int Avvia(string nome, int secondi);
    int Ferma(string nome, int secondi);
    int ImpostaAvvio(string nome, TipoAvvio tipo);
    List<string> Dipendenti(string nome);

    /// <summary>Vero quando si lavora sui servizi veri di Windows.</summary>
    bool Vero => false;

    /// <summary>Se il computer e' gestito da un'organizzazione. Il finto risponde di no.</summary>
    bool? GestitoDaUnOrganizzazione() => false;
}

public sealed class ServiziDiWindowsVeri : IServiziDiWindows
{
    public bool? GestitoDaUnOrganizzazione() => PcGestito.Adesso();

    public bool Vero => true;

    public InfoServizio Leggi(string nome)
    {
        var info = new InfoServizio { Nome = nome ?? "" };
        // A blank name gives Esiste false without contacting the service manager.
        if (string.IsNullOrWhiteSpace(nome)) return info;

        try
        {
            using var sc = new System.ServiceProcess.ServiceController(nome);
            info.NomeVisibile = sc.DisplayName;
            // The stored name switches to ServiceName, so a display name given on input becomes
            // the internal name used for the WMI query.
            info.Nome = sc.ServiceName;
            info.Esiste = true;
            // Every state other than Stopped and Running, paused included, is reported as
            // InTransizione.
            info.Stato = sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped
                ? StatoServizio.Fermo
                : sc.Status == System.ServiceProcess.ServiceControllerStatus.Running
                    ? StatoServizio.InEsecuzione
                    : StatoServizio.InTransizione;
            try { info.Dipendenze = sc.ServicesDependedOn.Select(d => d.ServiceName).ToList(); }
            catch { /* un servizio di terzi non sempre le da' */ }
        }
        catch { return info; }

        // Il modo di partire e il percorso non si hanno col solo
        // ServiceController: si leggono con WMI, e se mancassero resterebbero
        // sconosciuti, ma il resto basta.
        try
        {
            using var cerca = new System.Management.ManagementObjectSearcher(
                "SELECT StartMode, PathName FROM Win32_Service WHERE Name='" + TestoWql(info.Nome) + "'");
            foreach (System.Management.ManagementObject o in cerca.Get())
            {
                string mod = Convert.ToString(o["StartMode"]) ?? "";
                // WMI reports "Auto" where ImpostaAvvio must send "Automatic"; the two spellings
                // are intentional.
                info.Avvio = mod.Equals("Auto", StringComparison.OrdinalIgnoreCase) ? TipoAvvio.Automatico
                          : mod.Equals("Manual", StringComparison.OrdinalIgnoreCase) ? TipoAvvio.Manuale
                          : mod.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ? TipoAvvio.Disabilitato
                          : TipoAvvio.Sconosciuto;
                info.Eseguibile = Convert.ToString(o["PathName"]) ?? "";
                // Each WMI object is disposed as it is read, since the loop holds COM objects.
                o.Dispose();
            }
        }
        catch { /* si lascia quel che si sapeva */ }

        return info;
    }

    public string NomeInterno(string nomeOVisibile)
    {
        if (string.IsNullOrWhiteSpace(nomeOVisibile)) return "";
        string cercato = nomeOVisibile.Trim();
        try
        {
            // Each controller from GetServices is disposed as it is visited, including the one
            // returned early.
            foreach (var sc in System.ServiceProcess.ServiceController.GetServices())
            using (sc)
            {
                if (string.Equals(sc.ServiceName, cercato, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sc.DisplayName, cercato, StringComparison.OrdinalIgnoreCase))
                    return sc.ServiceName;
            }
        }
        catch { }
        return "";
    }

    public int Avvia(string nome, int secondi)
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(nome);
            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running) return 0;
            // A service already starting isn't sent Start again, which would throw; it is only
            // waited for.
            if (sc.Status != System.ServiceProcess.ServiceControllerStatus.StartPending) sc.Start();
            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(secondi));
            // 1053 is returned both on timeout and when the wait ends in another state, so callers
            // see one code for "didn't reach the state".
            return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running ? 0 : 1053;
        }
        catch (System.ServiceProcess.TimeoutException) { return 1053; }
        catch (InvalidOperationException ex) { return CodiceDa(ex); }
        catch (Exception ex) { return CodiceDa(ex); }
    }

    public int Ferma(string nome, int secondi)
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(nome);
            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) return 0;
            if (sc.Status != System.ServiceProcess.ServiceControllerStatus.StopPending) sc.Stop();
            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(secondi));
            return sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped ? 0 : 1053;
        }
        catch (System.ServiceProcess.TimeoutException) { return 1053; }
        catch (Exception ex) { return CodiceDa(ex); }
    }

    public List<string> Dipendenti(string nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return new List<string>();
        try { using var sc = new System.ServiceProcess.ServiceController(nome); return sc.DependentServices.Select(d => d.ServiceName).ToList(); }
        catch { return null!; }
    }

    public int ImpostaAvvio(string nome, TipoAvvio tipo)
    {
        string mode = tipo switch
        {
            TipoAvvio.Automatico => "Automatic",
            TipoAvvio.Manuale => "Manual",
            TipoAvvio.Disabilitato => "Disabled",
            _ => ""
        };
        // 87 is returned for an unknown start type without calling WMI.
        if (mode.Length == 0) return 87;
        try
        {
            using var so = new System.Management.ManagementObject("Win32_Service.Name='" + TestoWql(nome) + "'");
            // ChangeStartMode's WMI return value is mapped by CodiciWindows.DaWmi, not passed on
            // raw.
            return CodiciWindows.DaWmi(Convert.ToInt32(so.InvokeMethod("ChangeStartMode", new object[] { mode })));
        }
        catch (Exception ex) { return CodiceDa(ex); }
    }

    /// <summary>Un testo messo fra apici in WMI: barre rovesciate e apici vanno preceduti da una barra rovesciata.</summary>
    private static string TestoWql(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>Il codice di Windows portato dall'eccezione o da una di quelle
    /// che avvolge (Win32Exception.NativeErrorCode); -1 se non c'e'.</summary>
    private static int CodiceDa(Exception ex)
    {
        // The whole inner-exception chain is searched, since ServiceController wraps the
        // Win32Exception in an InvalidOperationException.
        for (var e = ex; e != null; e = e.InnerException)
            if (e is System.ComponentModel.Win32Exception w && w.NativeErrorCode != 0)
                return w.NativeErrorCode;
        return -1;
    }
}
