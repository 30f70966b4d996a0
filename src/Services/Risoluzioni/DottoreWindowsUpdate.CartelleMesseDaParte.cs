using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il «Dottore» di Windows Update.
///
/// La cura classica è fermare il servizio, mettere da parte le cartelle di Windows
/// Update e riavviare il servizio.  Qui le cartelle si spostano con la data nel nome,
/// così la cura si può annullare.
/// </summary>
public sealed partial class DottoreWindowsUpdate
{
    /// <summary>
    /// La frase da far leggere al cliente.  Niente codici d'errore: quelli
    /// servono a chi cerca, non a chi cura.
    /// </summary>
    public static string Racconta(EsitoRiparazioneWindowsUpdate e)
    {
        var righe = new System.Collections.Generic.List<string>();

        if (e.CartellaMessaDaParte)
            righe.Add(e.Catroot2MessaDaParte
                ? Loc.T("La cache degli aggiornamenti (SoftwareDistribution) e la cartella dei cataloghi (catroot2) sono state messe da parte, con la data nel nome: Windows le ricostruisce al prossimo controllo.",
                        "The update cache (SoftwareDistribution) and the catalog folder (catroot2) were set aside, with the date in their name: Windows rebuilds them at the next check.")
                : Loc.T("La cache degli aggiornamenti (SoftwareDistribution) è stata messa da parte, con la data nel nome: Windows la ricostruisce al prossimo controllo. La cartella dei cataloghi (catroot2) è rimasta dov'era: la tiene aperta il servizio di crittografia, che BraleTra non ferma.",
                        "The update cache (SoftwareDistribution) was set aside, with the date in its name: Windows rebuilds it at the next check. The catalog folder (catroot2) stayed where it was: the cryptographic service keeps it open, and BraleTra doesn't stop it."));
        else
            righe.Add(Loc.T("La cache degli aggiornamenti non c'era: niente da mettere da parte.", "The update cache wasn't there: nothing to set aside."));

        righe.Add(e.NonRipartiti.Count == 0
            ? Loc.T("Riletto: i servizi sono ripartiti.", "Checked again: the services are running.")
            : Loc.T("Non è ripartito: {0}. Parte da solo al prossimo controllo degli aggiornamenti o al riavvio del computer.",
                    "Didn't start again: {0}. It starts on its own at the next update check or at the restart of the computer.",
                    string.Join(", ", e.NonRipartiti.Select(NomeUmano))));

        if (e.Riuscita)
            righe.Add(Loc.T("Da “Cosa è cambiato” si può annullare.", "It can be undone from “What changed”."));

        return string.Join(" ", righe);
    }

    /// <summary>
    /// Riavvia i servizi fermati nell'ordine inverso in cui li ha fermati, poi i
    /// dipendenti.  Chi non riparte e non risulta in esecuzione finisce in
    /// <paramref name="nonRipartiti"/>.
    /// </summary>
    private void RiavviaTutti(System.Collections.Generic.List<string> fermati, System.Collections.Generic.List<string> dipendenti, System.Collections.Generic.List<string> nonRipartiti)
    {
        // Restart goes in reverse stop order, so bits starts before wuauserv. A failed start
        // counts only if a fresh read also shows the service not running, so a service already
        // started by its dependents is not reported.
        foreach (var s in fermati.Reverse<string>())
            if (_windows.Avvia(s, SecondiDiAttesa) != 0
                && _windows.Leggi(s).Stato != StatoServizio.InEsecuzione)
                nonRipartiti.Add(s);

        // Dependents start only after every stopped service is back, since they need those
        // running. Only the dependents that were running before the stop are in this list.
        foreach (var d in dipendenti)
            if (_windows.Avvia(d, SecondiDiAttesa) != 0
                && _windows.Leggi(d).Stato != StatoServizio.InEsecuzione)
                nonRipartiti.Add(d);
    }

    private System.Collections.Generic.List<string> DipendentiInEsecuzione(string[] servizi)
    {
        // The roots are excluded from the result: they are stopped and restarted by the caller,
        // and listing them here would start them twice.
        var radici = new System.Collections.Generic.HashSet<string>(servizi, System.StringComparer.OrdinalIgnoreCase);
        var visitati = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var risultato = new System.Collections.Generic.List<string>();
        var coda = new System.Collections.Generic.Queue<string>(servizi);

        while (coda.Count > 0)
        {
            var s = coda.Dequeue();
            var dipendenti = _windows.Dipendenti(s);
            // A null answer means the dependents could not be read. Only that branch is skipped;
            // the rest of the walk goes on with what was already found.
            if (dipendenti is null) continue;   // non si è potuto sapere: si resta con quel che si aveva

            foreach (var d in dipendenti)
            {
                // visitati.Add returns false for a name already seen, which stops cycles and
                // services reached by more than one path. Names are compared ignoring case.
                if (radici.Contains(d) || !visitati.Add(d)) continue;

                var info = _windows.Leggi(d);
                if (info.Esiste && info.Stato == StatoServizio.InEsecuzione)
                    risultato.Add(d);

                // A stopped dependent is never added to the result, so it is not started at the
                // end, but its own dependents are still walked.
                coda.Enqueue(d); // anche quelli fermi possono avere i loro dipendenti
            }
        }
        return risultato;
    }

    /// <summary>
    /// Le copie vecchie si tolgono solo se la cura è riuscita e la ricerca degli
    /// aggiornamenti, se c'è stata, è finita ed è riuscita.
    /// </summary>
    internal static bool SiTolgonoLeCopieVecchie(EsitoRiparazioneWindowsUpdate esito)
        => esito is { Riuscita: true } && (esito.Ricerca is null || (esito.Ricerca.Finita && esito.Ricerca.Riuscita));

    /// <summary>
    /// Tiene la copia appena fatta e toglie quelle delle volte prima.
    /// </summary>
    private static void TieniSoloLUltimaCopia(CartellaMessaDaParte nuova)
    {
        try
        {
            // For a root path such as "C:\" GetDirectoryName returns null, and the method then
            // deletes nothing.
            var cartella = Path.GetDirectoryName(nuova.Originale);
            var nome = Path.GetFileName(nuova.Originale);
            if (cartella is null) return;

            // The pattern matches every folder set aside for this name, for example
            // "SoftwareDistribution.tfx-20240101-120000". The new copy is skipped by path,
            // ignoring case.
            foreach (var d in Directory.GetDirectories(cartella, nome + ".tfx-*"))
            {
                if (string.Equals(d, nuova.Copia, System.StringComparison.OrdinalIgnoreCase)) continue;
                // Each deletion has its own try, so a locked older copy does not stop the removal
                // of the others.
                try { Directory.Delete(d, recursive: true); }
                catch (System.Exception ex) { Log.Warn("dottore-wu", "copia vecchia non tolta: " + ex.Message); }
            }
        }
        catch { /* il registro sa riportare lo stesso la copia di prima */ }
    }

    /// <summary>
    /// Annullamento: riporta le cartelle di Windows Update al loro posto.
    ///
    /// Si fermano i servizi, la cartella che Windows ha ricostruito al suo posto si
    /// mette da parte, la copia di prima ci torna, e si riaccendono i servizi.
    /// </summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // A null entry, one that cannot be undone, or one with no folders is refused before any
        // service is stopped.
        if (voce is null || !voce.Annullabile || voce.Cartelle is null || voce.Cartelle.Count == 0)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        // Si annotano i dipendenti in esecuzione, per riaccenderli alla fine.
        var fermati = new System.Collections.Generic.List<string>();
        // The dependents are read before anything is stopped; after the stop they would no longer
        // show as running.
        var dipendenti = DipendentiInEsecuzione(ServiziDaFermare);

        foreach (var s in ServiziDaFermare)
        {
            // Un servizio che non c'è, o è già fermo, non va fermato — e di certo
            // non va riacceso dopo: chi lo ha spento, lo ha fatto apposta.
            var prima = _windows.Leggi(s);
            if (!prima.Esiste || prima.Stato == StatoServizio.Fermo)
                continue;

            // Stopping wuauserv or bits is expected to stop their running dependents as well; they
            // are started again from the list taken earlier.
            var stop = _windows.Ferma(s, SecondiDiAttesa);
            if (stop != 0)
            {
                var nonRipartiti2 = new System.Collections.Generic.List<string>();
                // On a failed stop, every service stopped so far is started again before
                // returning, and no folder has been touched yet.
                RiavviaTutti(fermati, dipendenti, nonRipartiti2);
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("Annullamento non eseguito: {0} non si è fermato ({1}). Le cartelle sono rimaste come sono.",
                                  "Undo not carried out: {0} didn't stop ({1}). The folders stayed as they are.",
                                  NomeUmano(s), CodiciWindows.InParole(stop)),
                };
            }
            fermati.Add(s);
        }

        var esiti = new System.Collections.Generic.List<(string nome, StatoAnnulloCartella stato, string dettaglio)>();
        foreach (var c in voce.Cartelle)
        {
            var nome = Path.GetFileName(c.Originale);
            StatoAnnulloCartella stato;
            string dettaglio;
            // Each folder is handled on its own, so one failure does not stop the others from
            // being restored.
            stato = RimettiCartella(c, out dettaglio);
            esiti.Add((nome, stato, dettaglio));
        }

        var nonRipartiti = new System.Collections.Generic.List<string>();
        // Services start again whatever happened to the folders, so Windows Update is never left
        // stopped by this method.
        RiavviaTutti(fermati, dipendenti, nonRipartiti);

        // L'annullamento è chiuso quando nessuna cartella è finita in errore:
        // allora la voce si segna come annullata.
        var chiuso = AnnulloChiuso(esiti.Select(x => x.stato));
        if (chiuso)
        {
            // The entry is marked undone even when some services did not start again; Riuscita
            // below still reports those.
            try { _registro?.SegnaAnnullata(voce.Id); } catch { /* salvare non e` indispensabile */ }
        }

        var testo = new System.Collections.Generic.List<string>();
        var ripristinate = esiti.Where(x => x.stato == StatoAnnulloCartella.Rimessa).Select(x => x.nome).ToList();
        var giaAPosto    = esiti.Where(x => x.stato == StatoAnnulloCartella.GiaAPosto).Select(x => x.nome).ToList();
        var inUso        = esiti.Where(x => x.stato == StatoAnnulloCartella.InUso).Select(x => x.nome + " (" + x.dettaglio + ")").ToList();
        var copiaPersa   = esiti.Where(x => x.stato == StatoAnnulloCartella.CopiaPersa).Select(x => x.nome).ToList();
        var errore       = esiti.Where(x => x.stato == StatoAnnulloCartella.Errore).Select(x => x.nome + " (" + x.dettaglio + ")").ToList();

        if (ripristinate.Count > 0)
            testo.Add(Loc.T("Ripristinate: {0}.", "Restored: {0}.", string.Join(", ", ripristinate)));
        if (giaAPosto.Count > 0)
            testo.Add(Loc.T("Già al loro posto: {0}.", "Already in place: {0}.", string.Join(", ", giaAPosto)));
        if (inUso.Count > 0)
            testo.Add(Loc.T("Lasciate com'erano perché in uso: {0}. Windows usa quelle ricostruite, che funzionano; la copia di prima resta accanto.",
                            "Left as they were because in use: {0}. Windows uses the rebuilt ones, which work; the previous copy stays next to them.",
                            string.Join(", ", inUso)));
        if (copiaPersa.Count > 0)
            testo.Add(Loc.T("La copia non c'è più, e Windows la ricostruisce da sola: {0}.", "The copy is gone, and Windows rebuilds it on its own: {0}.", string.Join(", ", copiaPersa)));
        if (errore.Count > 0)
            testo.Add(Loc.T("Non ripristinate: {0}.", "Not restored: {0}.", string.Join(", ", errore)));

        testo.Add(nonRipartiti.Count == 0
            ? Loc.T("Servizi ripartiti.", "Services started again.")
            : Loc.T("Non è ripartito: {0}.", "Didn't start again: {0}.", string.Join(", ", nonRipartiti.Select(NomeUmano))));

        return new EsitoCura
        {
            Riuscita = chiuso && nonRipartiti.Count == 0,
            Testo = string.Join(" ", testo),
        };
    }

    /// <summary>
    /// Un annullamento è «chiuso» quando a tutte le cartelle si è potuto rispondere:
    /// rimesse al loro posto, già a posto, in uso, oppure senza copia. Solo un
    /// <c>Errore</c> significa che il giro è fallito. Dà <c>false</c> se la lista è vuota.
    /// </summary>
    public static bool AnnulloChiuso(System.Collections.Generic.IEnumerable<StatoAnnulloCartella> stati)
    {
        // A null sequence is treated as empty, and an empty list is not closed: with no folders
        // there is nothing to show that the undo was done.
        var lista = (stati ?? System.Linq.Enumerable.Empty<StatoAnnulloCartella>()).ToList();
        return lista.Count > 0 && lista.All(s => s != StatoAnnulloCartella.Errore);
    }

    /// <summary>
    /// Rimette UNA cartella al suo posto.  La cartella ricostruita che nel frattempo
    /// occupa il posto si mette da parte prima; se è in uso, tutto resta com'è.
    /// </summary>
    private static StatoAnnulloCartella RimettiCartella(CartellaMessaDaParte c, out string dettaglio)
    {
        dettaglio = "";
        var copiaEsiste  = Directory.Exists(c.Copia);
        var originaleEsiste = Directory.Exists(c.Originale);

        if (!copiaEsiste)
            return originaleEsiste ? StatoAnnulloCartella.GiaAPosto : StatoAnnulloCartella.CopiaPersa;

        // C'è la copia: quel che sta oggi al posto dell'originale è la cartella
        // ricostruita, da mettere da parte prima di rimettere la copia.
        var daTenere = "";
        if (originaleEsiste)
        {
            // The timestamp in the name, e.g. ".tfx-ricostruita-20240101-120000", keeps repeated
            // undos from clashing.
            daTenere = c.Originale + ".tfx-ricostruita-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try { Directory.Move(c.Originale, daTenere); }
            catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
            {
                Log.Info("dottore-wu", $"annulla {c.Originale}: in uso, lasciata: {ex.Message}");
                dettaglio = Loc.T("la copia è in {0}", "the copy is in {0}", c.Copia);
                // Only IOException and UnauthorizedAccessException count as "in use". Any other
                // exception from this move is not caught here and goes up to the caller.
                return StatoAnnulloCartella.InUso;
            }
        }

        try
        {
            // Moving the copy back fails if something has recreated the original in the meantime;
            // the catch below handles that case.
            Directory.Move(c.Copia, c.Originale);
        }
        catch (System.Exception ex)
        {
            Log.Warn("dottore-wu", $"annulla {c.Originale}: {ex.Message}");
            // La copia resta dov'è; la cartella ricostruita si rimette dov'era,
            // per lasciare le cose come stavano.
            if (daTenere.Length > 0)
            {
                // Putting the rebuilt folder back leaves the folders as they were before, so
                // Windows still has a working folder.
                try { Directory.Move(daTenere, c.Originale); }
                catch (System.Exception ex2) { Log.Warn("dottore-wu", $"ricostruita non rimessa: {ex2.Message}"); }
            }
            dettaglio = ex.Message;
            return StatoAnnulloCartella.Errore;
        }

        // La cartella ricostruita non serve più: si toglie.
        if (daTenere.Length > 0)
        {
            // A failed cleanup still returns Rimessa: the copy is already back, and the extra
            // folder only takes space.
            try { CancellaConPazienza(daTenere); }
            catch (System.Exception ex) { Log.Warn("dottore-wu", $"cartella ricostruita non tolta: {daTenere}: {ex.Message}"); }
        }
        return StatoAnnulloCartella.Rimessa;
    }

    public enum StatoAnnulloCartella
    {
        Rimessa,      // copia rimessa al suo posto
        GiaAPosto,    // già al suo posto, niente da fare né da perdere
        InUso,        // la cartella al posto dell'originale è in uso: la copia resta accanto
        CopiaPersa,   // non c'è la copia e neppure l'originale
        Errore,       // lo spostamento non è riuscito
    }

    /// <summary>
    /// Apre lo strumento di Windows per i problemi di Windows Update (msdt.exe) dove
    /// c'è ancora e la build è precedente alla 26100; altrimenti apre la pagina
    /// «Risoluzione problemi» delle Impostazioni.
    /// </summary>
    public static string ApriStrumentoDiWindows()
    {
        try
        {
            var msdt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "msdt.exe");
            // msdt is used only before build 26100. CosaApreLoStrumento checks the same two
            // conditions, so the message matches what opens.
            if (File.Exists(msdt) && Environment.OSVersion.Version.Build < 26100)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = msdt,
                    Arguments = "/id WindowsUpdateDiagnostic",
                    UseShellExecute = true,
                });
                // An empty string means it opened. Any exception from Process.Start leads to the
                // Settings page instead.
                return "";
            }
        }
        catch (System.Exception ex)
        {
            Log.Warn("dottore-wu", $"msdt: {ex.Message}");
        }

        return BraleTra.Helpers.Apri.SchermataDiWindows("ms-settings:troubleshoot");
    }

    /// <summary>Cosa dire al cliente su cosa verrà aperto, con la versione di Windows in mano.</summary>
    public static string CosaApreLoStrumento()
        => File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "msdt.exe"))
           && Environment.OSVersion.Version.Build < 26100
            ? Loc.T("Apre lo strumento di Windows per risolvere i problemi di Windows Update: fa i suoi controlli e propone le sue correzioni.",
                    "Opens the Windows troubleshooter for Windows Update: it runs its checks and proposes its fixes.")
            : Loc.T("Apre la pagina “Risoluzione problemi” delle Impostazioni di Windows: lì si sceglie “Windows Update”. Su questa versione di Windows lo strumento non si apre più direttamente.",
                    "Opens the “Troubleshoot” page of Windows Settings: choose “Windows Update” there. On this version of Windows the tool no longer opens directly.");


    /// <summary>I servizi da fermare per rimettere le cartelle.</summary>
    public static readonly string[] ServiziDaFermare = ["wuauserv", "bits"];

    /// <summary>I servizi che servono a Windows Update.</summary>
    public static readonly string[] ServiziNecessari = ["wuauserv", "bits", "cryptsvc", "msiserver"];

    /// <summary>I servizi di cui si guarda lo stato.</summary>
    public static readonly string[] ServiziGuardati = ["wuauserv", "bits", "cryptsvc", "msiserver", "usosvc", "waasmedicsvc"];

    /// <summary>Tempo massimo per la ricerca degli aggiornamenti.</summary>
    public static readonly TimeSpan TettoDellaRicerca = TimeSpan.FromMinutes(5);

    // Un codice d'errore esadecimale di Windows.
    private static readonly Regex CodiceEsadecimale = new(@"0x[0-9A-Fa-f]{8}", RegexOptions.Compiled);

    // Nome di pacchetto dello Store, con l'hash dell'editore dopo un trattino basso.
    private static readonly Regex PacchettoDelloStore = new(@"_[a-z0-9]{13}\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The optional two-character group allows 12- or 14-character product ids, followed by a dash
    /// and a letter.
    /// </summary>
    private static readonly Regex ProdottoDelloStore = new(@"\b[9X][A-Z0-9]{11}([A-Z0-9]{2})?-[A-Za-z]", RegexOptions.Compiled);
    /// <summary>
    /// The capture holds only the digits, with or without a space after "KB", e.g. "KB 5034441"
    /// gives "5034441".
    /// </summary>
    private static readonly Regex NumeroKb = new(@"\bKB\s?(\d{6,8})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly string[] ValoriDellaPausa =
    {
        "PauseUpdatesExpiryTime", "PauseUpdatesStartTime",
        "PauseFeatureUpdatesStartTime", "PauseFeatureUpdatesEndTime",
        "PauseQualityUpdatesStartTime", "PauseQualityUpdatesEndTime",
    };

    /// <summary>Quelli da fermare quando si ricomincia da capo (i tre della cura tradizionale).</summary>
    public static readonly string[] ServiziDaFermareProfondo = { "wuauserv", "bits", "cryptsvc" };

    /// <summary>I valori dell'identità del client di Windows Update.</summary>
    public static readonly string[] ValoriIdentita = { "SusClientId", "SusClientIdValidation", "AccountDomainSid", "PingID" };

    [ComImport]
    [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        [PreserveSig]
        int GetCost(out uint costo, nint destinazione);
    }
}
