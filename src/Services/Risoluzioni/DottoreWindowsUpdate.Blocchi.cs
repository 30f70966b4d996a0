/*
 * Lifts a pause or policy block on Windows Update and can undo it later. TogliBlocchi reads the
 * current facts and refuses to act unless the computer is known not to be managed. It then keeps
 * only the candidate blocks that are present in the registry, saves their keys through Cassaforte,
 * deletes the values and rereads everything. If something was removed, it records a VoceCura whose
 * Dati carry the saved copy's location and the removed pairs; AnnullaBlocchi reads those same
 * entries to restore and recheck. The rest maps Windows error codes to a targeted repair and to
 * plain-language text.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services.Diagnostica;
using BraleTra.Services.Puliture;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Windows Update fermo non per un servizio spento, ma per una pausa o per dei criteri.
/// Trova i blocchi, li toglie dopo una copia di sicurezza delle impostazioni, rilegge il
/// registro e fa una ricerca di prova; da "Cosa è cambiato" si rimette com'era.
/// Se il computer è gestito da un'organizzazione, o non si sa se lo è, non si tocca niente.
/// </summary>
public sealed partial class DottoreWindowsUpdate
{
    /// <summary>
    /// Deletes one HKLM value and reports whether it is gone; any exception is logged and becomes
    /// false, so callers never see it throw.
    /// </summary>
    private static bool TogliHklm(string chiave, string nome)
    {
        try
        {
            // Opens the 64-bit registry view explicitly, so a 32-bit process reaches the same keys
            // instead of the redirected ones.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = root.OpenSubKey(chiave, writable: true);
            // A missing key means the value cannot exist, so it counts as already removed.
            if (k == null) return true;
            // The value may already be gone, so this must not throw for a missing name.
            k.DeleteValue(nome, throwOnMissingValue: false);
            // Success is decided by reading the value again, not by the delete call returning.
            return k.GetValue(nome) == null;
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-wu", $"valore non tolto {chiave} {nome}: {ex.Message}");
            return false;
        }
    }

    /// <summary>I blocchi da togliere: quelli messi con i criteri locali non si toccano.</summary>
    public static List<(string Chiave, string Nome, string Descrizione)> BlocchiDaTogliere(FattiWindowsUpdate? f) =>
        BlocchiCandidati(f).Where(b => !CriteriLocali.Contiene(f?.CriteriLocali, b.Chiave, b.Nome)).ToList();

    /// <summary>I blocchi che NOI non togliamo (i criteri propri) E invece ci sarebbero,
    /// per dirlo sulla riga primaria senza mostrare un'azione che non parte.</summary>
    public static bool BlocchiDaiCriteriLocali(FattiWindowsUpdate? f) =>
        f != null && BlocchiCandidati(f).Any(b => CriteriLocali.Contiene(f.CriteriLocali, b.Chiave, b.Nome));

    /// <summary>
    /// Builds the full list of blocks the facts point to, each with the registry key, the value
    /// name and the user-facing phrase; BlocchiDaTogliere then drops those set through local
    /// policy.
    /// </summary>
    private static List<(string Chiave, string Nome, string Descrizione)> BlocchiCandidati(FattiWindowsUpdate? f)
    {
        var lista = new List<(string, string, string)>();
        // Returns an empty list unless the facts exist, the computer is known not to be in an
        // organization (false, not null) and the policy keys were actually read; an unknown answer
        // counts as managed.
        if (f?.InDominio != false || f.CriteriLetti != true) return lista;
        // un server aziendale degli aggiornamenti: non si tocca niente.
        if (PcGestito.ServerAziendaleVero(f.ServerAziendale)) return lista;

        // A pause counts only while its end lies after f.Adesso; an expired pause adds nothing.
        // Each name in ValoriDellaPausa goes under ChiavePausa, plus the two start-time values
        // under the policy key.
        if (f.PausaFinoAl is { } fino && fino > f.Adesso)
        {
            string laPausa = Loc.T("la pausa degli aggiornamenti", "the update pause");
            foreach (var nome in ValoriDellaPausa)
                lista.Add((ChiavePausa, nome, laPausa));
            lista.Add((ChiaveCriteri, "PauseQualityUpdatesStartTime", laPausa));
            lista.Add((ChiaveCriteri, "PauseFeatureUpdatesStartTime", laPausa));
        }

        // Each flag adds its own policy value, so several independent blocks can appear together
        // in one list.
        if (f.AutomaticiSpenti)
            lista.Add((ChiaveCriteriAu, "NoAutoUpdate", Loc.T("il criterio che spegne gli aggiornamenti automatici", "the policy that turns automatic updates off")));
        if (f.RicercaTolta)
            lista.Add((ChiaveCriteri, "SetDisableUXWUAccess", Loc.T("il criterio che toglie la ricerca a mano", "the policy that removes manual search")));
        // A server name that survived the ServerAziendaleVero check above is treated as removable,
        // and all four related values are listed together so they are removed as a set.
        if (f.ServerAziendale.Length > 0)
        {
            string ilServer = Loc.T("il server degli aggiornamenti {0}, che punta a questo stesso computer", "the update server {0}, which points to this very computer", f.ServerAziendale);
            lista.Add((ChiaveCriteri, "WUServer", ilServer));
            lista.Add((ChiaveCriteri, "WUStatusServer", ilServer));
            lista.Add((ChiaveCriteriAu, "UseWUServer", ilServer));
            lista.Add((ChiaveCriteri, "DoNotConnectToWindowsUpdateInternetLocations", ilServer));
        }
        return lista;
    }

    /// <summary>Come si toglie il blocco: dall'Editor Criteri di gruppo locali, con la
    /// riparazione, oppure dalle Impostazioni.</summary>
    private static string ComeSiToglie(FattiWindowsUpdate f) =>
        BlocchiDaiCriteriLocali(f)
            ? Loc.T("È impostato con l'Editor Criteri di gruppo locali: si toglie da lì (Configurazione computer → Modelli amministrativi → Componenti di Windows → Windows Update), altrimenti Windows lo rimette dopo poco. BraleTra non lo toglie dal solo registro.", "It's set with the Local Group Policy Editor: it's removed from there (Computer Configuration → Administrative Templates → Windows Components → Windows Update), otherwise Windows puts it back shortly. BraleTra doesn't remove it from the registry alone.")
            : (BlocchiDaTogliere(f).Count > 0
                ? Loc.T("La riparazione “Riprendi gli aggiornamenti” la toglie, con una copia di prima: da “Cosa è cambiato” si rimette com'era.", "The “Resume updates” repair removes it, after backing up the settings: it can be put back from “What changed”.")
                : Loc.T("Si toglie da Impostazioni → Windows Update → “Riprendi gli aggiornamenti”.", "It's removed from Settings → Windows Update → “Resume updates”."));

    // ---------------- la cura ----------------
    public EsitoRiparazioneWindowsUpdate TogliBlocchi(Action<string>? avanzamento = null)
    {
        // Progress reporting is optional; a null callback makes every step silent.
        void Avanza(string testo) => avanzamento?.Invoke(testo);

        var esito = new EsitoRiparazioneWindowsUpdate();
        // The facts are read fresh here instead of taken from an earlier diagnosis, so the
        // decision matches the registry as it is right now.
        var f = new FattiWindowsUpdate { VersioneInstallata = VersioneWindows.VersioneCommerciale ?? "" };
        bool? inDominio = null;
        // If the membership query throws, inDominio stays null, and LeggiCause then leaves the
        // computer as "unknown", which stops the repair below.
        try { inDominio = InDominio(); } catch { /* nessuna risposta: resta da capire */ }
        LeggiCause(f, LeggiRegistro, inDominio);
        f.CriteriLocali = CriteriLocali.DelComputer();

        // Only an explicit false lets the repair continue; true and null both return with nothing
        // changed, and the text tells the two apart.
        if (f.InDominio != false)      // vero, oppure non riusciamo a dire: nel dubbio non si tocca
        {
            esito.Testo = f.InDominio == true
                ? Loc.T("Riparazione non avviata: questo computer lo gestisce un'organizzazione (dominio, Microsoft Entra, Intune o un server aziendale degli aggiornamenti), e i suoi criteri li decide chi lo gestisce. Niente è cambiato.", "Repair not started: this computer is managed by an organization (domain, Microsoft Entra, Intune or a company update server), and its policies are decided by whoever manages it. Nothing changed.")
                : Loc.T("Riparazione non avviata: non si è potuto leggere se il computer fa parte di un'organizzazione. Nel dubbio i criteri non si toccano. Niente è cambiato.", "Repair not started: it couldn't be read whether the computer belongs to an organization. When in doubt the policies aren't touched. Nothing changed.");
            return Finisci(esito);
        }
        // Keeps only the values that really exist now, so the backup and the report cover exactly
        // what will be deleted.
        var blocchi = BlocchiDaTogliere(f).Where(b => LeggiRegistro(b.Chiave, b.Nome) != null).ToList();
        if (blocchi.Count == 0)
        {
            esito.Riuscita = true;
            esito.Testo = Loc.T("Non c'è nessuna pausa né blocco degli aggiornamenti da togliere: niente è cambiato.", "There is no update pause or block to remove: nothing changed.");
            return Finisci(esito);
        }

        Avanza(Loc.T("Copia di sicurezza delle impostazioni degli aggiornamenti…", "Backing up the update settings…"));
        string casseforte = "";
        try
        {
            // Backs up whole keys, not single values. Several values under one key give one path;
            // for example, four pause values under ChiavePausa plus two under ChiaveCriteri give
            // two paths, compared without regard to case.
            casseforte = Cassaforte.Salva(RipristinoBlocchi, blocchi.Select(b => $"HKLM\\{b.Chiave}").Distinct(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) { Log.Warn("dottore-wu", $"cassaforte: {ex.Message}"); }
        // An empty location means the backup failed or threw, and without a backup nothing in the
        // registry is touched.
        if (casseforte.Length == 0)
        {
            esito.Testo = Loc.T("Riparazione non avviata: la copia di sicurezza delle impostazioni non è riuscita, e senza copia il registro di sistema non si tocca. Niente è cambiato.", "Repair not started: the backup copy of the settings didn't succeed, and without a copy the registry isn't touched. Nothing changed.");
            return Finisci(esito);
        }

        Avanza(Loc.T("Rimozione della pausa e dei blocchi degli aggiornamenti…", "Removing the update pause and blocks…"));
        var tolti = new List<(string Chiave, string Nome, string Descrizione)>();
        var nonTolti = new List<string>();
        foreach (var b in blocchi)
        {
            // A value counts as removed only if the delete reported success and a fresh read finds
            // nothing; otherwise its name goes into the "not removed" list.
            bool fatto = false;
            try { fatto = TogliValore(b.Chiave, b.Nome); }
            catch (Exception ex) { Log.Warn("dottore-wu", ex.Message); }
            if (fatto && LeggiRegistro(b.Chiave, b.Nome) == null) tolti.Add(b);
            else nonTolti.Add(b.Nome);
        }

        // verifica rifatta sulla macchina: rileggiamo noi, non ci fidiamo di chi ha applicato
        var ora = new FattiWindowsUpdate();
        // Rereads all facts into a new object; the membership answer from the start is reused
        // rather than asked again.
        LeggiCause(ora, LeggiRegistro, inDominio);
        ora.CriteriLocali = CriteriLocali.DelComputer();
        // Complete only if the policy keys could be reread and every block that still qualifies is
        // absent. The list comes from the new facts, so a pause whose end is now past is no longer
        // expected.
        bool tutto = ora.CriteriLetti == true
                     && BlocchiDaTogliere(ora).All(b => LeggiRegistro(b.Chiave, b.Nome) == null);
        // Both the per-value results and the reread must agree for the repair to count as
        // successful.
        esito.Riuscita = nonTolti.Count == 0 && tutto;

        // Several values share one description (the pause lists several names), so duplicates are
        // removed before joining, giving one phrase per kind of block.
        var cosa = tolti.Select(b => b.Descrizione).Distinct().ToList();
        esito.Testo = (cosa.Count > 0 ? Loc.T("Tolti: {0}.", "Removed: {0}.", ElencoDiFrasi.Unisci(cosa)) : "")
                      + (nonTolti.Count > 0 ? " " + Loc.T("Non tolti: {0}.", "Not removed: {0}.", string.Join(", ", nonTolti)) : "")
                      + " " + ((ora.CriteriLetti == true)
                          ? (tutto ? Loc.T("Riletto: nessuna pausa e nessun blocco.", "Checked again: no pause and no block.") : Loc.T("Riletto: qualcosa è rimasto (vedi la scheda).", "Checked again: something is left (see the card)."))
                          : Loc.T("La rilettura non è riuscita: l'esito non è verificato.", "Re-checking failed: the result isn't verified."));
        // A held version is reported but never removed; it is not among the candidate blocks.
        if (ora.VersioneBloccata.Length > 0)
            esito.Testo += " " + Loc.T("La versione fermata a {0} resta com'è: è una scelta che si cambia solo a mano.", "The version held at {0} stays as it is: it's a choice that can only be changed by hand.", ora.VersioneBloccata);
        // An undo entry is recorded only if something was actually removed and a register exists.
        // Dati holds the backup location and "key|name" pairs joined by ';', the format
        // AnnullaBlocchi splits.
        if (tolti.Count > 0 && _registro != null)
            try { esito.Voce = _registro.Registra(new VoceCura { Chiave = "windows-update.sblocca", Cosa = Loc.T("Windows Update: tolti {0}", "Windows Update: removed {0}", ElencoDiFrasi.Unisci(cosa)), Ripristino = RipristinoBlocchi, Dati = new() { ["cassaforte"] = casseforte, ["valori"] = string.Join(";", tolti.Select(b => $"{b.Chiave}|{b.Nome}")) }, Riuscita = esito.Riuscita }); }
            catch (Exception ex) { Log.Warn("dottore-wu", $"registro: {ex.Message}"); }

        // The test search runs only if the repair succeeded so far, and it can still turn Riuscita
        // to false.
        Verifica(esito, Avanza);
        // The undo hint is appended only when an entry was recorded; the entry's outcome is set
        // last, so it stores the complete final text including the search result.
        esito.Testo = esito.Testo.Trim() + (esito.Voce != null ? " " + Loc.T("Da “Cosa è cambiato” si può rimettere com'era.", "It can be put back from “What changed”.") : "");
        if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
        return Finisci(esito);
    }

    // ---------------- annulla: la copia salvata, poi si rilegge il registro ----------------
    public EsitoCura AnnullaBlocchi(VoceCura? voce)
    {
        // Rejects entries that are null, belong to another repair, or lack the backup location,
        // and marks the result as refused rather than failed.
        if (voce == null || voce.Ripristino != RipristinoBlocchi || !voce.Dati.TryGetValue("cassaforte", out var dove))
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        // Restores the saved keys first; whether they came back is then checked value by value
        // instead of trusting this result alone.
        var rimesso = Cassaforte.Rimetti(dove);
        // Rebuilds the removed pairs from "key|name;key|name". Fragments without exactly one '|'
        // are dropped, so "a|b;c" gives a single pair.
        var coppie = (voce.Dati.TryGetValue("valori", out var v) ? v : "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('|')).Where(p => p.Length == 2).ToList();
        int presenti = coppie.Count(p => LeggiRegistro(p[0], p[1]) != null);
        // Success needs the restore to succeed and every recorded value to be readable again; with
        // no recorded pairs, the count is 0 of 0 and only the restore decides.
        bool risposto = rimesso.Riuscita && presenti == coppie.Count;
        return new EsitoCura
            {
                Riuscita = risposto,
                Testo = risposto
                    ? Loc.T("Pausa e criteri degli aggiornamenti rimessi com'erano (riletti).", "Update pause and policies put back as they were (checked again).")
                    : rimesso.Testo + " " + Loc.T("Riletti: {0} valori su {1}.", "Checked again: {0} of {1} values.", presenti, coppie.Count),
            };
    }

    // ---------------- lettura del fatto: registro e data ----------------

    /// <summary>Un valore di data come si trova nel registro: testo ISO (in UTC) o solo il
    /// giorno (aaaa-MM-gg). Tutto il resto, numeri compresi, non è una data.</summary>
    internal static DateTime? DataDelRegistro(object? valore)
    {
        // Testo turns anything that is not a string into "", so DWORD or QWORD values end here as
        // null.
        var s = Testo(valore);
        if (s.Length == 0) return null;
        // ISO con l'ora, in UTC:
        if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var iso)
            && s.IndexOf('T') > 0)
            return DateTime.SpecifyKind(iso, DateTimeKind.Utc).ToLocalTime();
        // solo il giorno:
        if (DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var giorno))
            return DateTime.SpecifyKind(giorno, DateTimeKind.Local);
        // Anything matching neither form, including empty text, gives null rather than a default
        // date.
        return null;
    }

    /// <summary>
    /// Non-string registry values become an empty string instead of their ToString text.
    /// </summary>
    private static string Testo(object? v) => ((v as string) ?? "").Trim();

    /// <summary>
    /// The deferral counts only if the switch is on and the days are positive: (1, 7) gives 7, (0,
    /// 7) gives 0, (1, -3) gives 0.
    /// </summary>
    internal static int Rinvio(int acceso, int giorni) => acceso == 0 || giorni <= 0 ? 0 : giorni;

    /// <summary>Se la connessione è a consumo, dal costo che Windows dà alla rete
    /// (NetworkListManager). Null quando non si riesce a saperlo.</summary>
    internal static bool? ConnessioneAConsumoVera()
    {
        // Kept outside the try so the finally block can release the COM object on every path.
        object? manager = null;
        try
        {
            // Resolves the COM class from its CLSID; if the type is unknown on this system, the
            // answer is "can't tell" (null).
            var tipo = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (tipo == null) return null;
            manager = Activator.CreateInstance(tipo);
            // If the created object does not expose the cost interface, the answer is also null.
            if (manager is not INetworkCostManager m) return null;
            // GetCost returns an HRESULT; any non-zero value counts as "not read" and gives null.
            int r = m.GetCost(out uint costo, IntPtr.Zero);                          // HRESULT
            return r != 0 ? null : ConsumoDaCosto(costo);
        }
        catch (Exception ex) { Log.Info("dottore-wu", $"costo della connessione non letto: {ex.Message}"); return null; }
        finally { if (manager != null && Marshal.IsComObject(manager)) try { Marshal.ReleaseComObject(manager); } catch { } }
    }

    /// <summary>
    /// Reads the cost flags in order: 0 gives null; bits 1 or 2 mean metered, so 2 or 6 give true;
    /// otherwise bit 0 alone means unrestricted, so 1 gives false; any other value, such as 8,
    /// gives null.
    /// </summary>
    internal static bool? ConsumoDaCosto(uint costo)
    {
        if (costo == 0) return null;                          // letto ma senza dire niente
        if ((costo & 0b0000_0110) != 0) return true;          // costo fisso o variabile: a consumo
        if ((costo & 0b0000_0001) == 0) return null;
        return false;                                         // senza limiti
    }

    // Un valore del registro come numero (REG_DWORD, REG_QWORD o testo); -1 se non lo è.
    private static int Numero(object? v) => v switch
    {
        int i => i,
        long l => (int)l,
        string s when int.TryParse(s, out var n) => n,
        _ => -1,
    };

    /// <summary>
    /// Reads through the 64-bit view like TogliHklm; a missing key or value gives null, and an
    /// exception here reaches the caller.
    /// </summary>
    private static object? LeggiHklm(string chiave, string nome)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var k = root.OpenSubKey(chiave);
        return k?.GetValue(nome);
    }

    // l'adesione a un'organizzazione — la risposta che decide se si tocca
    internal static bool? LeggiInDominio() => PcGestito.Adesso();

    /// <summary>La ricerca vera di aggiornamenti, entro il tetto di tempo dato.</summary>
    public static EsitoRicercaWu CercaDavvero(TimeSpan tetto) => ConteggioWindowsUpdate.Conta(tetto);

    // ---------------- verifica con una ricerca di prova ----------------
    private void Verifica(EsitoRiparazioneWindowsUpdate esito, Action<string> passo)
    {
        // Without a search delegate, or after a failed repair, no test search is run and the text
        // stays as it is.
        if (CercaAggiornamenti == null || !esito.Riuscita) return;
        passo(Loc.T("Verifica: ricerca di aggiornamenti di prova…", "Check: test search for updates…"));
        EsitoRicercaWu? ric;
        // An exception from the search is logged and handled as a search that did not finish, so
        // it never escapes the repair.
        try { ric = CercaAggiornamenti(TettoDellaRicerca); }
        catch (Exception ex) { Log.Warn("dottore-wu", $"verifica: {ex.Message}"); ric = new EsitoRicercaWu { Finita = false }; }
        esito.Ricerca = ric;
        // A search that did not finish within TettoDellaRicerca leaves Riuscita untouched; the
        // text only says the result is unverified, with the limit in whole minutes.
        if (ric == null || !ric.Finita)
        {
            esito.Testo += " " + Loc.T("La ricerca di aggiornamenti di prova non ha finito in {0} minuti: che Windows Update adesso risponda non è verificato.", "The test search for updates didn't finish within {0} minutes: whether Windows Update responds now isn't verified.", (int)TettoDellaRicerca.TotalMinutes);
            return;
        }
        // A finished, successful search confirms the repair; Loc.N picks the singular or plural
        // text from the count of available updates.
        if (ric.Riuscita)
        {
            esito.Testo += " " + (ric.Disponibili == 0
                ? Loc.T("Verificato: Windows Update ora risponde, nessun aggiornamento da installare.", "Verified: Windows Update responds now, no updates to install.")
                : Loc.N(ric.Disponibili, "Verificato: Windows Update ora risponde, 1 aggiornamento disponibile.", "Verificato: Windows Update ora risponde, {0} aggiornamenti disponibili.", "Verified: Windows Update responds now, 1 update available.", "Verified: Windows Update responds now, {0} updates available."));
            return;
        }
        // The explanation of the targeted repair is computed once and added to whichever of the
        // two failure texts follows, when it is not empty.
        string perche = PercheQuellaCura(ric.Codice);
        // Network and secure-connection codes say nothing about the blocks just removed, so they
        // leave Riuscita true and only mark the result unverified.
        if (CodiceDiRete(ric.Codice))
        {
            esito.Testo += " " + Loc.T("La ricerca di aggiornamenti di prova non ha raggiunto i server di Microsoft (codice {0}): che Windows Update adesso risponda non è verificato.", "The test search for updates didn't reach the Microsoft servers (code {0}): whether Windows Update responds now isn't verified.", ric.Codice) + (perche.Length > 0 ? " " + perche : "");
            return;
        }
        // Any other failure, with or without a code, means Windows Update still does not respond,
        // so the repair is marked failed.
        esito.Riuscita = false;
        esito.Testo += " " + (ric.Codice.Length > 0
                                ? Loc.T("Ma Windows Update non risponde ancora: la ricerca di prova si è fermata con il codice {0}.", "But Windows Update still doesn't respond: the test search stopped with code {0}.", ric.Codice)
                                : Loc.T("Ma Windows Update non risponde ancora: la ricerca di prova non è riuscita.", "But Windows Update still doesn't respond: the test search didn't succeed."))
                       + (perche.Length > 0 ? " " + perche : "");
    }

    // ---------------- I CODICI CHE DICONO LA CURA GIUSTA ----------------
    /// <summary>Peso in GB di una cartella; ignora chi non si lascia guardare.</summary>
    private static double PesoGb(string cartella)
    {
        // A missing folder weighs 0 rather than throwing.
        if (!Directory.Exists(cartella)) return 0;
        long totale = 0;
        // Walks the tree with an explicit stack instead of recursion, so deep folder trees cannot
        // overflow the call stack.
        var pila = new Stack<string>();
        pila.Push(cartella);
        while (pila.Count > 0)
        {
            var dir = pila.Pop();
            try
            {
                // A file that cannot be read is skipped, and a directory that cannot be listed is
                // skipped whole, so the total is a lower bound.
                foreach (var f in Directory.GetFiles(dir))
                    try { totale += new FileInfo(f).Length; } catch { }
                foreach (var d in Directory.GetDirectories(dir)) pila.Push(d);
            }
            catch { }
        }
        // Bytes divided by 1024³ gives binary gigabytes as a fraction, e.g. 1610612736 bytes gives
        // 1.5.
        return totale / 1073741824.0;
    }

    /// <summary>Quale cura mirata corrisponde al codice che Windows ha dato. "" se e' un codice che non commentiamo.</summary>
    public static string CuraPerCodice(string? codice) => (codice ?? "").Trim().ToUpperInvariant() switch
    {
        // file di download mancanti o cache rovinata
        "0X80070002" or "0X80070003" or "0X80240034" or "0X8024000B"
            or "0X80246007" or "0X80246008" or "0X8024200D" => "windows-update.ripristina",
        // archivio dei componenti corrotto
        "0X80073712" or "0X800F081F" or "0X800F0831" => "integrita.procedura",
        "0X800F0988" => "spazio.componenti",
        // la connessione sicura non si stabilisce: spesso l'ora del computer e' sbagliata
        "0X80072F8F" => "ora.sincronizza",
        // servizio disattivato
        "0X80070422" => "windows-update.riattiva",
        // rete o proxy
        "0X80072EE2" or "0X80240438" or "0X80072EFD"
            or "0X8024402C" or "0X8024401C" or "0X80072EFE" => "rete.profondo",
        // disco pieno: prima si libera spazio
        "0X80070070" => "spazio.pulizia",
        _ => "",
    };

    /// <summary>Il codice e' davvero di rete (nome non risolto, connessione, tempo scaduto, connessione sicura).</summary>
    public static bool CodiceDiRete(string? codice) =>
        string.Equals(CuraPerCodice(codice), "rete.profondo", StringComparison.Ordinal)
        || string.Equals((codice ?? "").Trim(), "0x80072F8F", StringComparison.OrdinalIgnoreCase);

    /// <summary>Il codice in chiaro, con il suo significato quando lo si conosce.</summary>
    public static string FraseDelCodice(string? codice)
    {
        // Codes are trimmed here but keep their original case in the text; the meaning lookup
        // works in upper case, so "0x80070005" still matches.
        var c = (codice ?? "").Trim();
        if (c.Length == 0) return "";
        var sig = SignificatoDelCodice(c);
        return sig.Length > 0 ? Loc.T("Codice di Windows: {0} ({1}).", "Windows code: {0} ({1}).", c, sig) : Loc.T("Codice di Windows: {0}.", "Windows code: {0}.", c);
    }

    // il significato in parole semplici dei codici noti; "" per gli altri
    public static string SignificatoDelCodice(string? codice) => (codice ?? "").Trim().ToUpperInvariant() switch
    {
        "0X80070002" or "0X80070003" => Loc.T("mancano dei file dell'aggiornamento scaricato", "some files of the downloaded update are missing"),
        "0X80240034" or "0X80246008" => Loc.T("il download dell'aggiornamento non è riuscito", "the update download didn't succeed"),
        "0X80246007" => Loc.T("l'aggiornamento non è stato scaricato del tutto", "the update wasn't fully downloaded"),
        "0X8024200D" => Loc.T("per installarlo serve scaricarne di nuovo una parte", "installing it needs part of it downloaded again"),
        "0X8024000B" => Loc.T("l'operazione è stata interrotta", "the operation was interrupted"),
        "0X800F081F" => Loc.T("Windows non trova i file che servono per installarlo", "Windows can't find the files needed to install it"),
        "0X800F0831" => Loc.T("manca un aggiornamento precedente da cui questo dipende", "an earlier update this one depends on is missing"),
        "0X80073712" => Loc.T("l'archivio dei componenti di Windows è danneggiato", "the Windows component store is damaged"),
        "0X800F0988" => Loc.T("l'archivio dei componenti di Windows va ripulito", "the Windows component store needs cleaning up"),
        "0X800F0922" => Loc.T("l'installazione si è fermata mentre configurava Windows", "the installation stopped while configuring Windows"),
        "0X80070643" => Loc.T("l'installatore dell'aggiornamento ha dato un errore grave", "the update's installer hit a fatal error"),
        "0X80070422" => Loc.T("un servizio che serve agli aggiornamenti è disattivato", "a service needed for updates is disabled"),
        "0X8024002E" => Loc.T("Windows Update è spento da un criterio", "Windows Update is turned off by a policy"),
        "0X80070005" => Loc.T("accesso negato", "access denied"),
        "0X80070070" => Loc.T("il disco è pieno", "the drive is full"),
        "0X8024402C" or "0X80072EE7" => Loc.T("il nome del server non si risolve, per mancanza di rete o per un proxy sbagliato", "the server name can't be resolved, because there's no network or the proxy is wrong"),
        "0X80240438" => Loc.T("i server di Windows Update non sono raggiungibili", "the Windows Update servers can't be reached"),
        "0X80072EE2" or "0X8024401C" => Loc.T("i server non hanno risposto in tempo", "the servers didn't answer in time"),
        "0X80072EFD" or "0X80072EFE" => Loc.T("la connessione ai server non è riuscita o si è interrotta", "the connection to the servers failed or dropped"),
        "0X80072F8F" => Loc.T("la connessione sicura non si stabilisce: spesso data e ora del computer sono sbagliate", "the secure connection can't be set up: often the computer's date and time are wrong"),
        "0X80240017" => Loc.T("l'aggiornamento non riguarda questo computer", "the update doesn't apply to this computer"),
        "0X80070BC2" => Loc.T("serve un riavvio per finire", "a restart is needed to finish"),
        _ => "",
    };

    /// <summary>
    /// Maps a code to its cure key, then the key to the reason; each non-empty key CuraPerCodice
    /// can return has a text, and unknown codes give "".
    /// </summary>
    public static string PercheQuellaCura(string? codice) => CuraPerCodice(codice) switch
    {
        "windows-update.ripristina" => Loc.T("Questo codice di solito vuol dire file di download mancanti o cache rovinata: la soluzione mirata è mettere da parte la cache.", "This code usually means missing download files or a damaged cache: the targeted fix is setting the cache aside."),
        "integrita.procedura" => Loc.T("Questo codice riguarda l'archivio dei componenti di Windows: la soluzione mirata è la riparazione completa dei file di Windows (DISM e SFC).", "This code concerns the Windows component store: the targeted fix is the full Windows file repair (DISM and SFC)."),
        "windows-update.riattiva" => Loc.T("Questo codice dice che il servizio è disattivato: la soluzione è riattivarlo.", "This code says the service is disabled: the fix is re-enabling it."),
        "rete.profondo" => Loc.T("Questo codice riguarda la rete o il proxy: la soluzione mirata è il ripristino profondo della rete.", "This code concerns the network or the proxy: the targeted fix is the deep network reset."),
        "spazio.pulizia" => Loc.T("Questo codice vuol dire spazio finito: prima si libera spazio.", "This code means the drive is full: first free up space."),
        "spazio.componenti" => Loc.T("Questo codice dice che l'archivio dei componenti di Windows va ripulito: la soluzione mirata è la pulizia dei componenti di Microsoft.", "This code says the Windows component store needs cleaning up: the targeted fix is Microsoft's component cleanup."),
        "ora.sincronizza" => Loc.T("Questo codice vuol dire che la connessione sicura ai server non si stabilisce, e spesso la causa è l'ora del computer sbagliata: prima si sincronizza l'ora.", "This code means the secure connection to the servers can't be set up, and the cause is often the computer's clock being wrong: first sync the time."),
        _ => "",
    };

}
