/*
 * Runs the deep Windows Update reset and its undo, together with the registry and file helpers
 * they call. RiparaProfondo passes a series of gates before touching anything: the machine must
 * not be managed, the required services must be running, no outside veto may object, no target
 * service may be blocked or disabled, and the registry backup must succeed. Only then does it stop
 * the services, set the BITS queue, SoftwareDistribution and catroot2 aside under a timestamp
 * suffix, clear or keep the client identity, and reset an unresponsive proxy. It records each
 * change in the string map `dati` and also writes the pieces into the log entry as it goes, so
 * that AnnullaProfondo can read back the keys qmgr, identita, identita-intatta, cassaforte,
 * winhttp, winhttp-dopo and proxy and reverse them. Every exit from RiparaProfondo goes through
 * Finisci.
 */
using System.IO;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services.Cure;

namespace BraleTra.Services.Risoluzioni;

public sealed partial class DottoreWindowsUpdate
{
    /// <summary>Riscrive WinHttpSettings nel registro e lo rilegge per confermare che i byte siano quelli.</summary>
    private static bool ScriviWinHttpVero(byte[] dati)
    {
        // Any registry exception, such as access denied, is logged and turned into false, so
        // callers only see success or failure.
        try
        {
            // The key is opened for writing; a missing key gives false without writing anything.
            using var chiave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true);
            if (chiave == null) return false;
            chiave.SetValue("WinHttpSettings", dati, RegistryValueKind.Binary);
            // The value is read back instead of trusting SetValue, so the result is true only when
            // the stored bytes match `dati` exactly; a missing value or a value that is not a byte
            // array gives false.
            var letta = chiave.GetValue("WinHttpSettings") as byte[];
            return letta != null && letta.AsSpan().SequenceEqual(dati);
        }
        catch (Exception e)
        {
            Log.Warn("dottore-wu", "proxy non riscritto: " + e.Message);
            return false;
        }
    }

    /// <summary>Il proxy, byte per byte, *adesso*, contro com'è stato lasciato dalla cura: se è cambiato
    /// dopo, è opera di altri e lo si lascia com'è.</summary>
    public static (bool ok, string perche) AnnulloDelProxy(byte[]? adesso, byte[]? lasciatoDallaCura)
    {
        // A refusal needs both snapshots and a difference between them; if either one is null (not
        // recorded, or not readable now), the undo goes ahead.
        if (adesso != null && lasciatoDallaCura != null && !adesso.AsSpan().SequenceEqual(lasciatoDallaCura))
            return (false, Loc.T("Il proxy di sistema è stato cambiato dopo la riparazione: resta com'è adesso, non si scrive sopra.",
                "The system proxy was changed after the repair: it stays as it is now, it isn't overwritten."));
        // The empty reason pairs with ok = true; callers only show `perche` when ok is false.
        return (true, "");
    }

    // ------------------------------------------------------------------ ripristino profondo

    /// <summary>Ripristino profondo: ferma wuauserv, bits e cryptsvc, mette da parte la cache degli
    /// aggiornamenti, la cartella dei cataloghi e la coda di BITS, azzera l'identità del client (se gli
    /// aggiornamenti non arrivano da un server proprio) e riporta il proxy al predefinito se non risponde.</summary>
    public EsitoRiparazioneWindowsUpdate RiparaProfondo(Action<string>? avanzamento = null)
    {
        // `note` collects the secondary outcomes (BITS queue, identity, proxy) that are appended
        // to the main text at the end.
        var esito = new EsitoRiparazioneWindowsUpdate();
        var note = new List<string>();

        // Su un computer gestito da un'organizzazione, o se non si riesce a saperlo, non si tocca niente.
        bool? gestita = null;
        // An exception leaves `gestita` null, and the next check treats that the same as a managed
        // machine.
        try { gestita = RegolaDellAzione.LeggiGestito(); }
        catch
        {
            // senza sapere, si ferma qui.
        }
        // Only an explicit false lets the reset continue; both true and unknown stop it before
        // anything changes.
        if (gestita != false)
        {
            esito.Testo = gestita == true
                ? Loc.T("Ripristino non avviato: questo computer lo gestisce un'organizzazione, e identità del client e proxy di Windows Update li decide chi lo gestisce. Niente è stato toccato.",
                    "Reset not started: this computer is managed by an organization, and the Windows Update client identity and proxy are decided by whoever manages it. Nothing was touched.")
                : Loc.T("Ripristino non avviato: non si è potuto leggere se questo computer lo gestisce un'organizzazione, e senza saperlo identità del client e proxy non si toccano. Niente è stato toccato.",
                    "Reset not started: it couldn't be read whether this computer is managed by an organization, and without knowing it the client identity and proxy aren't touched. Nothing was touched.");
            return Finisci(esito);
        }

        // Only the services this reset does not stop itself are required to be running; a
        // non-empty string is the reason they are off, and it becomes the result text.
        var fermo = PercheServiziSpenti(ServiziNecessari.Where(s => !ServiziDaFermareProfondo.Contains(s)),
            _windows.Leggi);
        if (fermo.Length > 0) { esito.Testo = fermo; return Finisci(esito); }

        string motivo = "";
        // A null callback or one that throws counts as no objection; only a non-empty reason stops
        // the reset.
        try { motivo = PercheNonAdesso?.Invoke() ?? ""; } catch { /* senza poterlo verificare, si va */ }
        if (motivo.Length > 0)
        {
            esito.Testo = Loc.T("Ripristino non avviato: {0} Niente è stato toccato.", "Reset not started: {0} Nothing was touched.", motivo);
            return Finisci(esito);
        }

        // Every target service is checked before the first one is stopped, so a refusal here
        // leaves all of them as they were.
        foreach (var nome in ServiziDaFermareProfondo)
        {
            var stato = _windows.Leggi(nome);
            // cryptsvc is exempt from the blocked-list refusal, while the other targets are
            // refused if listed.
            if (CuraServizi.InListaNera(stato) && nome != "cryptsvc")
            { esito.Testo = Loc.T("Ripristino non avviato: {0} è fra i servizi che BraleTra non tocca.", "Reset not started: {0} is among the services BraleTra doesn't touch.", NomeUmano(nome)); return Finisci(esito); }
            // A service set to disabled would be stopped and then not come back, so the reset
            // refuses it up front.
            if (stato.Esiste && stato.Avvio == TipoAvvio.Disabilitato)
            { esito.Testo = Loc.T("Ripristino non avviato: {0} è disattivato e non ripartirebbe. Prima va riattivato (pulsante “Riattiva”).", "Reset not started: {0} is disabled and wouldn't start again. It must be re-enabled first (“Re-enable” button).", NomeUmano(nome)); return Finisci(esito); }
        }

        // La cassaforte prima ancora della prima cosa toccata: se non riesce, non si cura nulla.
        avanzamento?.Invoke(Loc.T("Copia di sicurezza delle impostazioni del registro da modificare…", "Backing up the registry settings that will be changed…"));
        string cassaforte = "";
        // The backup of the identity key is taken before any service stops; its handle becomes
        // dati["cassaforte"], which the undo uses when no plain identity note exists.
        try { cassaforte = Cassaforte.Salva(RipristinoProfondo, [ChiaveIdentita]); }
        catch (Exception e) { Log.Warn("dottore-wu", "cassaforte: " + e.Message); }
        // An empty handle covers both a throw and a backup that returned nothing; either way the
        // reset ends here with nothing changed.
        if (cassaforte.Length == 0)
        { esito.Testo = Loc.T("Ripristino non avviato: la copia di sicurezza delle impostazioni del registro non è riuscita, e senza copia il registro di sistema non si tocca. Niente è cambiato.", "Reset not started: the backup copy of the registry settings didn't succeed, and without a copy the registry isn't touched. Nothing changed."); return Finisci(esito); }

        // Il proxy com'è prima di toccare qualunque cosa.
        string proxyPrima = "";
        // A failed read leaves `proxyPrima` empty, and that empty value is what PercheIlProxyResta
        // is given later.
        try { proxyPrima = LeggiProxy?.Invoke() ?? ""; } catch { proxyPrima = ""; }
        byte[]? winHttpBefore = null;
        // A null snapshot means the undo will have no winhttp bytes and falls back to the proxy
        // text.
        try { winHttpBefore = LeggiWinHttpGrezzo?.Invoke(); } catch { /* senza poterlo fotografare, si va */ }

        // Il server si legge PRIMA di fermare i servizi.
        string server = "";
        // A non-empty server name later decides that the client identity is left untouched.
        try { server = ServerAggiornamenti?.Invoke() ?? ""; } catch { /* nessun server trovato */ }

        avanzamento?.Invoke(Loc.T("Arresto di Windows Update, del trasferimento in background e del servizio di crittografia…", "Stopping Windows Update, the background transfer and the cryptographic service…"));
        // Running dependents are captured before stopping, so RiavviaTutti can bring them back
        // along with the services stopped here.
        var recinto = DipendentiInEsecuzione(ServiziDaFermareProfondo);
        var fermatiQui = new List<string>();
        foreach (var nome in ServiziDaFermareProfondo)
        {
            var stato = _windows.Leggi(nome);
            // Services that are missing or already stopped are skipped and not added to
            // `fermatiQui`, so this run never starts a service that was off when it began.
            if (!stato.Esiste || stato.Stato == StatoServizio.Fermo) continue;
            int c = _windows.Ferma(nome, SecondiDiAttesa);
            // A non-zero code means the stop failed; only the services stopped so far are
            // restarted, and nothing on disk has been moved yet.
            if (c != 0)
            {
                esito.Testo = Loc.T("Ripristino non eseguito: {0} non si è fermato ({1}). Niente è stato toccato.", "Reset not carried out: {0} didn't stop ({1}). Nothing was touched.", NomeUmano(nome), CodiciWindows.InParole(c));
                RiavviaTutti(fermatiQui, recinto, esito.NonRipartiti);
                return Finisci(esito);
            }
            fermatiQui.Add(nome);
        }

        // Every copy made in this run gets the same suffix, Prefisso followed by the time to the
        // minute.
        var data = DateTime.Now.ToString("yyyyMMdd-HHmm");
        var cartelle = new List<CartellaMessaDaParte>();
        var dati = new Dictionary<string, string> { ["cassaforte"] = cassaforte };
        // The entry is opened before any move, so a crash midway still leaves a record; it can be
        // null, which is why each later update checks `voce`.
        var voce = VocePrimaDiSpostare("windows-update.profondo",
            Loc.T("Windows Update: ripristino profondo (cache, cartella dei cataloghi, coda di BITS, identità del client, proxy)", "Windows Update: deep reset (cache, catalog folder, BITS queue, client identity, proxy)"),
            data, RipristinoProfondo, dati);

        // La coda di BITS.
        avanzamento?.Invoke(Loc.T("Spostamento della coda dei download di BITS…", "Setting the BITS download queue aside…"));
        var codaSpostata = new List<string>();
        try
        {
            // A null list from FileCodaBits is treated as no queue files.
            var code = FileCodaBits() ?? [];
            if (voce != null && code.Count > 0)
            {
                // Prima si annota dove andranno i file, poi si spostano.
                string previsti = string.Join(";", code.Select(o => o + Prefisso + data));
                // The planned destinations are stored in the entry before the first File.Move;
                // `dati["qmgr"]` in the final entry replaces them with the actual original|copy
                // pairs.
                try { _registro?.Aggiorna(voce.Id, v => v.Dati["qmgr"] = previsti); }
                catch { }
            }
            foreach (var origine in code)
            {
                try
                {
                    var copia = origine + Prefisso + data;
                    // A file that fails to move is logged and skipped; only moved files enter
                    // `codaSpostata`, as "original|copy", the format AnnullaProfondo splits on
                    // '|'.
                    File.Move(origine, copia);
                    codaSpostata.Add(origine + "|" + copia);
                }
                catch (Exception e) { Log.Info("dottore-wu", "qmgr non spostato: " + e.Message); }
            }
        }
        catch { /* nessuna coda trovata: niente da fare */ }
        if (codaSpostata.Count > 0)
        {
            dati["qmgr"] = string.Join(";", codaSpostata);
            note.Add(Loc.N(codaSpostata.Count, "coda di BITS messa da parte (1 file)", "coda di BITS messa da parte ({0} file)",
                "BITS queue set aside (1 file)", "BITS queue set aside ({0} files)"));
        }

        avanzamento?.Invoke(Loc.T("Spostamento della cache degli aggiornamenti e della cartella dei cataloghi…", "Setting the update cache and the catalog folder aside…"));
        // If the folder is absent, nothing is moved and CartellaMessaDaParte stays false, so the
        // result cannot count as a success.
        if (Directory.Exists(_softwareDistribution))
        {
            var copia = _softwareDistribution + Prefisso + data;
            try
            {
                // A failure here is fatal: the BITS files already moved are put back, the entry is
                // removed, the services restart, and the method returns.
                Directory.Move(_softwareDistribution, copia);
                cartelle.Add(new CartellaMessaDaParte { Originale = _softwareDistribution, Copia = copia });
                esito.CartellaMessaDaParte = true;
            }
            catch (Exception e)
            {
                Log.Warn("dottore-wu", "SoftwareDistribution non rinominata: " + e.Message);
                // La coda di BITS già spostata torna al suo posto.
                var perse = new List<string>();
                foreach (var voceCoda in codaSpostata)
                {
                    var pezzi = voceCoda.Split('|');
                    // The move runs copy → original, the reverse of the earlier one; a copy that
                    // cannot return is collected in `perse` so the message can say where it sits.
                    try { File.Move(pezzi[1], pezzi[0]); }
                    catch (Exception e2) { Log.Warn("dottore-wu", $"coda di BITS non rimessa: {pezzi[1]} -> {pezzi[0]}: {e2.Message}"); perse.Add(pezzi[1]); }
                }
                esito.Testo = Loc.T("Ripristino non eseguito: la cartella SoftwareDistribution è in uso e non si è potuta mettere da parte ({0}). Niente è cambiato.",
                    "Reset not carried out: the SoftwareDistribution folder is in use and couldn't be set aside ({0}). Nothing changed.",
                    MessaggioDiErrore.Motivo("windows-update", "SoftwareDistribution messa da parte", e));
                // When some queue copies could not return, this message replaces the previous one
                // and names their paths.
                if (perse.Count > 0)
                    esito.Testo = Loc.T("Ripristino non eseguito: la cartella SoftwareDistribution è in uso e non si è potuta mettere da parte. La coda dei download di BITS però era già stata spostata e non è tornata al suo posto (Windows ne ha creata una nuova): la copia è in {0}.",
                        "Reset not carried out: the SoftwareDistribution folder is in use and couldn't be set aside. The BITS download queue, however, had already been moved and didn't go back to its place (Windows created a new one): the copy is in {0}.",
                        string.Join(", ", perse));
                TogliLaVoce(voce);
                RiavviaTutti(fermatiQui, recinto, esito.NonRipartiti);
                return Finisci(esito);
            }
        }
        // Unlike SoftwareDistribution, a catroot2 that stays in use is only logged, and the reset
        // continues.
        if (Directory.Exists(_catroot2))
        {
            var copia = _catroot2 + Prefisso + data;
            try
            {
                Directory.Move(_catroot2, copia);
                cartelle.Add(new CartellaMessaDaParte { Originale = _catroot2, Copia = copia });
                esito.Catroot2MessaDaParte = true;
            }
            catch (Exception e) { Log.Info("dottore-wu", "catroot2 lasciata dov'e' (in uso): " + e.Message); }
        }

        avanzamento?.Invoke(Loc.T("Azzeramento dell'identità del client di Windows Update…", "Resetting the Windows Update client identity…"));
        // With an update server in use the identity is kept, and "identita-intatta" tells the undo
        // not to restore the identity from the backup.
        if (server.Length > 0)
        {
            // Nessun azzeramento: il server riconosce il computer proprio da quei valori.
            dati["identita-intatta"] = "1";
            if (voce != null) try { _registro?.Aggiorna(voce.Id, v => v.Dati["identita-intatta"] = "1"); } catch { }
            note.Add(Loc.T("identità del client non toccata: gli aggiornamenti arrivano dal server {0}, che riconosce il computer proprio da lì",
                "client identity not touched: updates come from the server {0}, which recognizes the computer exactly by it", server));
        }
        else
        {
            // Prima di azzerare si annota che cosa c'era.
            try
            {
                // Each value is stored as name|type|Base64, for example "Name|DWord|<base64>"; the
                // undo splits at the first '|', so the type|Base64 part stays together.
                var valoriPrima = LeggiIdentita.Invoke() ?? new();
                if (valoriPrima.Count > 0)
                {
                    dati["identita"] = string.Join(";", valoriPrima.Select(kv => kv.Key + "|" + kv.Value));
                    // The identity is written into the entry before the values are deleted, so an
                    // interruption right after still leaves what is needed to restore it.
                    if (voce != null) try { _registro?.Aggiorna(voce.Id, v => v.Dati["identita"] = dati["identita"]); } catch { }
                }
            }
            catch (Exception e) { Log.Warn("dottore-wu", "identita' non letta: " + e.Message); }
            // -1 survives both a throw and AzzeraIdentitaVera's own -1, and selects the "not
            // touched" note; 0 or more is the count of values removed.
            int levati = -1;
            try { levati = AzzeraIdentita.Invoke(); }
            catch (Exception e) { Log.Warn("dottore-wu", "identita': " + e.Message); }
            note.Add(levati >= 0
                ? Loc.N(levati, "identità del client azzerata (1 valore tolto, copia di sicurezza salvata)", "identità del client azzerata ({0} valori tolti, copia di sicurezza salvata)",
                    "client identity reset (1 value removed, backup copy saved)", "client identity reset ({0} values removed, backup copy saved)")
                : Loc.T("identità del client non toccata (impostazione del registro non scrivibile)", "client identity not touched (registry setting not writable)"));
        }

        avanzamento?.Invoke(Loc.T("Controllo del proxy di sistema…", "Checking the system proxy…"));
        // A non-empty reason means the proxy stays as it is and only the reason is noted; an empty
        // one means the proxy no longer answers and is reset.
        var errProxy = PercheIlProxyResta(proxyPrima, AscoltaInLocale);
        if (errProxy.Length > 0)
            note.Add(errProxy);
        else
        {
            // The old text and WinHTTP bytes go into the entry before the reset, so the undo has
            // them even if the run stops right after ResetProxy.
            string? winHttpTesto = winHttpBefore != null ? Convert.ToBase64String(winHttpBefore) : null;
            if (voce != null)
                try { _registro?.Aggiorna(voce.Id, v => { v.Dati["proxy"] = proxyPrima; if (winHttpTesto != null) v.Dati["winhttp"] = winHttpTesto; }); }
                catch { }
            int er = -1;
            // A null callback counts as failure (-1), just like a throw.
            try { er = ResetProxy?.Invoke() ?? -1; }
            catch { /* lasciato a metà come dice il messaggio */ }
            // If the reset did not succeed, the notes written just before are removed again, so
            // the undo won't rewrite a proxy that never changed.
            if (er != 0 && voce != null)
                try { _registro?.Aggiorna(voce.Id, v => { v.Dati.Remove("proxy"); v.Dati.Remove("winhttp"); }); }
                catch { }
            if (er == 0)
            {
                dati["proxy"] = proxyPrima;
                if (winHttpBefore != null) dati["winhttp"] = Convert.ToBase64String(winHttpBefore);
                // The bytes right after the reset become "winhttp-dopo", which AnnulloDelProxy
                // compares with the current bytes to tell whether someone changed the proxy since.
                byte[]? winHttpDopo = null;
                try { winHttpDopo = LeggiWinHttpGrezzo?.Invoke(); } catch { }
                if (winHttpDopo != null) dati["winhttp-dopo"] = Convert.ToBase64String(winHttpDopo);
            }
            note.Add(er == 0
                ? Loc.T("proxy di sistema riportato all'impostazione predefinita: {0} non rispondeva più (annotato, l'Annulla lo rimette identico)",
                    "system proxy put back to default: {0} no longer answered (saved, Undo puts it back identical)", proxyPrima)
                : Loc.T("proxy di sistema non toccato", "system proxy not touched"));
        }

        avanzamento?.Invoke(Loc.T("Riavvio dei servizi…", "Restarting the services…"));
        // The restart comes after all the changes, covering only the services stopped here and the
        // dependents captured earlier.
        RiavviaTutti(fermatiQui, recinto, esito.NonRipartiti);

        // La cura è riuscita se la cache degli aggiornamenti è stata messa da parte e tutti i servizi sono ripartiti.
        esito.Riuscita = esito.CartellaMessaDaParte && esito.NonRipartiti.Count == 0;
        // The main text comes from Racconta, with the collected notes appended after "Also:".
        esito.Testo = Racconta(esito) + (note.Count > 0 ? " " + Loc.T("In più: {0}.", "Also: {0}.", ElencoDiFrasi.Unisci(note)) : "");

        // Verifica runs after the result text is set, and its progress messages go to the same
        // callback.
        Verifica(esito, t => avanzamento?.Invoke(t));

        // Older copies are pruned only when SiTolgonoLeCopieVecchie allows it for this result, and
        // only for the folders moved in this run.
        if (SiTolgonoLeCopieVecchie(esito))
            foreach (var c in cartelle) TieniSoloLUltimaCopia(c);

        // The closed entry holds the moved folders and the whole `dati` map, which is exactly what
        // AnnullaProfondo reads back.
        esito.Voce = ChiudiLaVoce(voce, new VoceCura
        {
            Chiave = "windows-update.profondo",
            Cosa = Loc.T("Windows Update: ripristino profondo (cache, cartella dei cataloghi, coda di BITS, identità del client, proxy)", "Windows Update: deep reset (cache, catalog folder, BITS queue, client identity, proxy)"),
            Cartelle = cartelle,
            Ripristino = RipristinoProfondo,
            Dati = dati,
            Riuscita = esito.Riuscita,
            Esito = esito.Testo,
        });
        return Finisci(esito);
    }

    /// <summary>Annulla il ripristino profondo: cartelle, identità del client, coda di BITS e proxy di sistema.</summary>
    public EsitoCura AnnullaProfondo(VoceCura voce)
    {
        // A null entry is a refusal, not a failure, and nothing is attempted.
        if (voce == null) return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        var frasi = new List<string>();
        bool riuscita = true;

        if (voce.Cartelle != null && voce.Cartelle.Count > 0)
        {
            // Le cartelle messe da parte tornano al loro posto con l'Annulla di sempre.
            var voceCartelle = new VoceCura { Id = voce.Id, Cartelle = voce.Cartelle, Ripristino = "" };
            // A failed folder undo marks the whole undo as not successful but does not stop the
            // steps that follow.
            var e = Annulla(voceCartelle);
            frasi.Add(e.Testo);
            if (!e.Riuscita) riuscita = false;
        }

        // L'identità: dall'annotazione in chiaro se c'è, altrimenti dalla cassaforte (salvo identità intatta).
        if (voce.Dati != null && voce.Dati.TryGetValue("identita", out var id) && id.Length > 0)
        {
            // Names are matched case-insensitively, and a repeated name keeps the last value
            // parsed.
            var valori = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var coppia in id.Split(';'))
            {
                // Splitting at the first '|' keeps "type|Base64" whole; a pair with no name (sep
                // 0) or no separator (-1) is skipped.
                var sep = coppia.IndexOf('|');
                if (sep > 0) valori[coppia[..sep]] = coppia[(sep + 1)..];
            }
            int rimessi = -1;
            // A throw leaves -1, which never equals the count, so it shows as 0 restored values.
            try { rimessi = RimettiIdentita.Invoke(valori); }
            catch (Exception e) { Log.Warn("dottore-wu", "identita' non rimessa: " + e.Message); }
            // Success needs every parsed value written back; for example 2 of 3 gives "2 of 3" and
            // a failed undo.
            frasi.Add(rimessi == valori.Count
                ? Loc.N(rimessi, "Identità del client ripristinata (1 valore).", "Identità del client ripristinata ({0} valori).",
                    "Client identity restored (1 value).", "Client identity restored ({0} values).")
                : Loc.T("Identità del client non ripristinata del tutto ({0} valori su {1}): la copia di sicurezza resta salvata.",
                    "Client identity not fully restored ({0} of {1} values): the backup copy is still saved.", Math.Max(rimessi, 0), valori.Count));
            if (rimessi != valori.Count) riuscita = false;
        }
        else if (voce.Dati != null && !voce.Dati.ContainsKey("identita-intatta")
                 && voce.Dati.TryGetValue("cassaforte", out var casa) && casa.Length > 0)
        {
            // The backup handle is used only when there is no plain identity note and the identity
            // was not deliberately left untouched.
            var ripristino = Cassaforte.Rimetti(casa);
            frasi.Add(ripristino.Testo);
            if (!ripristino.Riuscita) riuscita = false;
        }

        // La coda di BITS al suo posto, al posto di quella che Windows ha ricreato nel frattempo.
        // Elenco originale|copia.
        if (voce.Dati != null && voce.Dati.TryGetValue("qmgr", out var qmgr) && qmgr.Length > 0)
        {
            int ok = 0, tot = 0;
            // An item that is not an exact original|copy pair is skipped without counting; a pair
            // whose copy is gone counts toward `tot` but not `ok`.
            foreach (var voce2 in qmgr.Split(';'))
            {
                var pezzi = voce2.Split('|');
                if (pezzi.Length != 2) continue;
                tot++;
                try
                {
                    if (!File.Exists(pezzi[1])) continue;
                    // File.Move does not overwrite, so the queue file Windows recreated in the
                    // meantime is deleted first.
                    if (File.Exists(pezzi[0])) File.Delete(pezzi[0]);
                    File.Move(pezzi[1], pezzi[0]);
                    ok++;
                }
                catch { }
            }
            frasi.Add(Loc.T("Coda di BITS: ripristinati {0} file su {1}.", "BITS queue: {0} of {1} files restored.", ok, tot));
            // Any pair not restored, such as a missing copy, marks the undo as not successful.
            if (ok != tot) riuscita = false;
        }

        // Il proxy di sistema: i byte annotati si riscrivono soltanto se nel frattempo nessun altro lo ha
        // cambiato; per le voci senza byte annotati resta il testo.
        if (voce.Dati != null && voce.Dati.TryGetValue("winhttp", out var winHttpTesto) && winHttpTesto.Length > 0
            && ScriviWinHttpGrezzo != null)
        {
            // A missing "winhttp-dopo" leaves `winHttpDopo` null, and AnnulloDelProxy then allows
            // the write.
            byte[]? winHttpPrima = null, winHttpDopo = null, winHttpAdesso = null;
            try { winHttpPrima = Convert.FromBase64String(winHttpTesto); } catch { /* null: segnalato qui sotto */ }
            try
            {
                if (voce.Dati.TryGetValue("winhttp-dopo", out var winHttpDp0) && winHttpDp0.Length > 0)
                    winHttpDopo = Convert.FromBase64String(winHttpDp0);
            }
            catch { }
            try { winHttpAdesso = LeggiWinHttpGrezzo?.Invoke(); } catch { }
            var (ok, perche) = AnnulloDelProxy(winHttpAdesso, winHttpDopo);
            // Unreadable saved bytes are reported first, before the change check can matter.
            if (winHttpPrima == null)
            { frasi.Add(Loc.T("Il proxy di sistema annotato non si legge: va reimpostato a mano.", "The saved system proxy can't be read: it must be set again by hand.")); riuscita = false; }
            else if (!ok) frasi.Add(perche);
            else
            {
                bool scritto = false;
                // ScriviWinHttpGrezzo is known non-null from the branch condition; a throw counts
                // as not written.
                try { scritto = ScriviWinHttpGrezzo!(winHttpPrima); } catch { }
                // The saved text is used only to name the proxy in the message; the bytes are what
                // get written.
                voce.Dati.TryGetValue("proxy", out var rimesso);
                frasi.Add(scritto
                    ? Loc.T("Proxy di sistema ripristinato identico: {0}.", "System proxy restored identical: {0}.", rimesso ?? "")
                    : Loc.T("Il proxy di sistema non è stato ripristinato ({0}): va reimpostato a mano.", "The system proxy wasn't restored ({0}): it must be set again by hand.", rimesso ?? ""));
                if (!scritto) riuscita = false;
            }
        }
        else if (voce.Dati != null && voce.Dati.TryGetValue("proxy", out var proxy) && proxy.Length > 0)
        {
            int er = -1;
            // A null callback or a throw leaves -1, meaning not restored.
            try { er = ImpostaProxy?.Invoke(proxy) ?? -1; } catch { }
            frasi.Add(er == 0
                ? Loc.T("Proxy di sistema ripristinato: {0}.", "System proxy restored: {0}.", proxy)
                : Loc.T("Il proxy di sistema non è stato ripristinato ({0}): va reimpostato a mano.", "The system proxy wasn't restored ({0}): it must be set again by hand.", proxy));
            if (er != 0) riuscita = false;
        }

        // The entry is marked undone only when every part succeeded, so a partial undo stays open
        // for another try.
        if (riuscita)
            try { _registro?.SegnaAnnullata(voce.Id); } catch { /* nessuna traccia obbligatoria */ }
        return new EsitoCura { Riuscita = riuscita, Testo = string.Join(" ", frasi) };
    }

    /// <summary>I file della coda di BITS (qmgr*.dat) nella cartella del trasferimento in background.</summary>
    private static List<string> FileCodaBitsVeri()
    {
        var file = new List<string>();
        try
        {
            // The path resolves to the common application data folder plus
            // Microsoft\Network\Downloader; any error yields an empty list.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Network", "Downloader");
            if (Directory.Exists(dir)) file.AddRange(Directory.GetFiles(dir, "qmgr*.dat"));
        }
        catch { }
        return file;
    }

    /// <summary>Cancella la cartella, riprovando fino a quattro volte se non riesce.</summary>
    private static void CancellaConPazienza(string cartella)
    {
        // Attempts 1 to 3 that fail wait 2.5 seconds and retry; on the fourth the filter is false,
        // so that exception reaches the caller.
        for (int prova = 1; ; prova++)
        {
            try { Directory.Delete(cartella, true); break; }
            catch (Exception) when (prova < 4) { Thread.Sleep(2500); }
        }
    }

    /// <summary>I valori dell'identità del client, ciascuno con il *tipo* con cui stava: tipo|Base64 dei
    /// byte. Binary così com'è, per il resto UTF-8 grezzo.</summary>
    private static Dictionary<string, string> LeggiIdentitaVera()
    {
        // An absent WindowsUpdate key gives an empty map, which RiparaProfondo treats as nothing
        // to note.
        var stato = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var chiave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate", false);
        if (chiave == null) return stato;
        foreach (var nome in ValoriIdentita)
        {
            // DoNotExpandEnvironmentNames keeps an ExpandString in its unexpanded form, so the
            // undo writes back the same text.
            object? v = chiave.GetValue(nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (v == null) continue;
            // The kind is stored alongside the bytes because RimettiIdentitaVera needs it to
            // rebuild the value with its original type.
            var tipo = chiave.GetValueKind(nome);
            // For example, a DWord of 5 becomes the 4 bytes from BitConverter, and
            // RimettiIdentitaVera rebuilds it with BitConverter.ToInt32 using the same byte order.
            byte[] grezzo = tipo switch
            {
                RegistryValueKind.Binary => (byte[])v,
                RegistryValueKind.DWord => BitConverter.GetBytes(Convert.ToInt32(v)),
                RegistryValueKind.QWord => BitConverter.GetBytes(Convert.ToInt64(v)),
                RegistryValueKind.MultiString => System.Text.Encoding.UTF8.GetBytes(string.Join("\0", (string[])v)),
                _ => System.Text.Encoding.UTF8.GetBytes(v.ToString() ?? ""),
            };
            // The entry takes the form "DWord|<base64>", with the enum name first so that
            // Enum.TryParse can read it back.
            stato[nome] = tipo + "|" + Convert.ToBase64String(grezzo);
        }
        return stato;
    }

    /// <summary>Reimposta i valori con il tipo di prima; -1 se la chiave non si apre in scrittura.</summary>
    private static int RimettiIdentitaVera(Dictionary<string, string> valori)
    {
        // A key that cannot be opened returns -1; an exception from the open itself reaches the
        // caller, which in AnnullaProfondo logs it.
        using var chiave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate", true);
        if (chiave == null) return -1;
        int fatti = 0;
        foreach (var (nome, segnato) in valori ?? new Dictionary<string, string>())
        {
            int p = segnato.IndexOf('|');
            // An entry without a type before '|' or with an unknown type name is skipped and does
            // not count.
            if (p <= 0 || !Enum.TryParse(segnato[..p], out RegistryValueKind tipo)) continue;
            byte[] dati;
            try { dati = Convert.FromBase64String(segnato[(p + 1)..]); } catch { continue; }
            try
            {
                switch (tipo)
                {
                    case RegistryValueKind.Binary: chiave.SetValue(nome, dati, tipo); break;
                    case RegistryValueKind.DWord: chiave.SetValue(nome, BitConverter.ToInt32(dati, 0), tipo); break;
                    case RegistryValueKind.QWord: chiave.SetValue(nome, BitConverter.ToInt64(dati, 0), tipo); break;
                    case RegistryValueKind.MultiString:
                        chiave.SetValue(nome, System.Text.Encoding.UTF8.GetString(dati).Split('\0'), tipo); break;
                    // Any type other than those above is written as String, except ExpandString,
                    // which keeps its kind.
                    default: chiave.SetValue(nome, System.Text.Encoding.UTF8.GetString(dati),
                        tipo == RegistryValueKind.ExpandString ? tipo : RegistryValueKind.String); break;
                }
                fatti++;
            }
            catch (Exception e) { Log.Warn("dottore-wu", $"identita' {nome}: {e.Message}"); }
        }
        // Only values actually written are counted; AnnullaProfondo compares this number with the
        // number of entries.
        return fatti;
    }

    /// <summary>Toglie i valori dell'identità del client e dice quanti ne ha tolti; -1 se la chiave non si
    /// apre o la scrittura non riesce.</summary>
    private static int AzzeraIdentitaVera()
    {
        try
        {
            using var chiave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate", true);
            if (chiave == null) return -1;
            int rimossi = 0;
            // Only values present are deleted and counted, so a key with none of them returns 0,
            // not -1.
            foreach (var nome in ValoriIdentita)
                if (chiave.GetValue(nome) != null)
                {
                    chiave.DeleteValue(nome, false);
                    rimossi++;
                }
            return rimossi;
        }
        catch { return -1; }
    }

    /// <summary>Il proxy di WinHTTP: dal registro, o dalle righe di *netsh* dove il registro non lo dice.</summary>
    private static string LeggiProxyVero()
    {
        try
        {
            // Prima il valore del registro, e soltanto dove manca netsh.
            var dalRegistro = DottoreRete.ProxyWinHttpDalRegistro(DottoreRete.LeggiImpostazioniWinHttp());
            // A non-null registry answer wins; netsh runs only when the registry does not give a
            // proxy.
            if (dalRegistro != null) return dalRegistro;
            var dir = ProcessRunner.ResolveSystemExe("netsh.exe");
            // netsh is resolved from the system folder and given 30 seconds; any failure or
            // exception ends in an empty string.
            var riga = ProcessRunner.Run(dir, ["winhttp", "show", "proxy"], 30000, false, null);
            return DottoreRete.ProxyWinHttpDaTesto(riga.StdOut ?? "");
        }
        catch { return ""; }
    }

    private EsitoRiparazioneWindowsUpdate Finisci(EsitoRiparazioneWindowsUpdate e)
    {
        // The names of services that did not restart are added as a warning only on failure and
        // only if the text does not already contain them.
        string nonRipartiti = string.Join(", ", e.NonRipartiti.Select(NomeUmano));
        if (!e.Riuscita && e.NonRipartiti.Count > 0 && !(e.Testo ?? "").Contains(nonRipartiti))
            e.Testo = (e.Testo + " " + Loc.T("Attenzione: non è ripartito {0}. Parte da solo al prossimo controllo degli aggiornamenti o al riavvio del computer.",
                "Warning: {0} didn't start again. It starts on its own at the next update check or at the restart of the computer.", nonRipartiti)).Trim();
        // Every exit stores its result in UltimaRiparazione, including refusals before anything
        // was touched.
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-wu", e.Testo);
        return e;
    }
}
