using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Il ProfileList vero. Sola lettura salvo le operazioni esplicite.</summary>
public sealed class ProfileListVero : IProfileList
{
    public const string Chiave = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>
    /// Always the 64-bit view, so a 32-bit process still reads and writes the real ProfileList and
    /// not a redirected copy.
    /// </summary>
    private static RegistryKey Base() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public StatoProfileList Leggi(string sid)
    {
        var stato = new StatoProfileList { Sid = sid };
        using var radice = Base();
        using var list = radice.OpenSubKey(Chiave)
            ?? throw new InvalidOperationException("ProfileList non leggibile");

        // A profile can have both the plain SID entry and a "<sid>.bak" twin; both are read so the
        // caller can see which one is broken.
        stato.Voce = LeggiVoce(list, sid);
        stato.Bak = LeggiVoce(list, sid + ".bak");

        // Caricato in questa sessione? (HKU\<sid>)
        try
        {
            using var u = Registry.Users.OpenSubKey(sid);
            // Only the presence of HKU\<sid> is tested; any error while opening leaves Caricato at
            // its default.
            stato.Caricato = u != null;
        }
        catch { }

        stato.CartelleDelSid = CartelleDelSid(list, sid);
        return stato;
    }

    private static VoceProfilo LeggiVoce(RegistryKey radice, string nome)
    {
        var v = new VoceProfilo { Nome = nome };
        using var k = radice.OpenSubKey(nome);
        // A missing key yields a VoceProfilo with Esiste false and empty fields, not null.
        if (k == null) return v;
        v.Esiste = true;
        v.Percorso = k.GetValue("ProfileImagePath") as string ?? "";
        // State and RefCount are set only when stored as DWORD; any other kind leaves the
        // defaults.
        if (k.GetValue("State") is int s) v.Stato = s;
        if (k.GetValue("RefCount") is int r) v.RefCount = r;
        // An empty ProfileImagePath counts as no NTUSER.DAT without touching the disk.
        try { v.HaNtUser = v.Percorso.Length > 0 && File.Exists(Path.Combine(v.Percorso, "NTUSER.DAT")); }
        catch { }
        return v;
    }

    /// <summary>
    /// Cartelle su disco che appartengono a questo SID.
    /// Criterio: NTUSER.DAT di proprietà dello SID (o cartella con permessi concessi allo SID)
    /// E cartella non referenziata dal ProfileList di altri SID. Solo lettura.
    /// </summary>
    private static List<string> CartelleDelSid(RegistryKey radice, string sid)
    {
        var trovate = new List<string>();
        var dir = radice.GetValue("ProfilesDirectory") as string ?? "";
        // No ProfilesDirectory value or a missing folder gives an empty list.
        if (dir.Length == 0 || !Directory.Exists(dir)) return trovate;

        var occupate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var nome in radice.GetSubKeyNames())
        {
            // Prefix match skips both "<sid>" and "<sid>.bak", so this user's own folders are
            // never marked as taken by another profile.
            if (nome.StartsWith(sid, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                using var k = radice.OpenSubKey(nome);
                if (k?.GetValue("ProfileImagePath") is string p) occupate.Add(RegolaProfilo.Normale(p));
            }
            catch { }
        }

        // Throws on a malformed SID string before any folder is scanned.
        var id = new SecurityIdentifier(sid);
        foreach (var cartella in Directory.EnumerateDirectories(dir))
        {
            try
            {
                var info = new DirectoryInfo(cartella);
                // Junctions and symlinks are skipped so the scan never follows a link out of the
                // profiles folder.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                if (RegolaProfilo.CartellaTemporanea(cartella) ||
                    occupate.Contains(RegolaProfilo.Normale(cartella)))
                    continue;
                var nt = Path.Combine(cartella, "NTUSER.DAT");
                if (!File.Exists(nt)) continue;
                // Ownership of NTUSER.DAT is checked first; the folder's explicit and inherited
                // Allow rules are the fallback.
                bool mio = false;
                try
                {
                    var owner = new FileInfo(nt).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    mio = owner != null && owner == id;
                }
                catch { }
                if (!mio)
                {
                    try
                    {
                        var autoriz = info.GetAccessControl().GetAccessRules(true, false, typeof(SecurityIdentifier));
                        foreach (FileSystemAccessRule regola in autoriz)
                        {
                            if (regola.IdentityReference is SecurityIdentifier id2 &&
                                id2 == id && regola.AccessControlType == AccessControlType.Allow)
                            { mio = true; break; }
                        }
                    }
                    catch { }
                }
                if (mio) trovate.Add(cartella);
            }
            catch { }
        }
        return trovate;
    }

    public bool Esporta(string nome, string file)
    {
        // "/reg:64" keeps reg.exe on the same 64-bit view as Base(); 30 000 ms is 30 seconds.
        var r = ProcessRunner.Run("reg.exe", new[] { "export", @"HKLM\" + Chiave + @"\" + nome, file, "/y", "/reg:64" },
            30_000);
        // A zero exit code alone isn't trusted: the export file must also exist.
        return r.Ok && File.Exists(file);
    }

    public bool Importa(string file)
    {
        if (!File.Exists(file)) return false;
        return ProcessRunner.Run("reg.exe", new[] { "import", file, "/reg:64" }, 30_000).Ok;
    }

    public bool Cancella(string nome)
    {
        try
        {
            using var b = Base();
            using var list = b.OpenSubKey(Chiave, true);
            // Success is judged by reopening: true only if the key opened for writing and the
            // subkey is gone afterwards, including when it was already missing.
            list?.DeleteSubKeyTree(nome, throwOnMissingSubKey: false);
            using var controllo = list?.OpenSubKey(nome);
            return list != null && controllo == null;
        }
        catch (Exception ex) { Log.Warn("profilo-al-riavvio", $"cancella {nome}: {ex.Message}"); return false; }
    }

    public bool Rinomina(string da, string a)
    {
        try
        {
            using var b = Base();
            using var list = b.OpenSubKey(Chiave, true);
            using var kda = list?.OpenSubKey(da);
            if (list == null || kda == null) return false;
            // Copy first, delete after: if the copy throws, the source key is still intact and
            // false is returned.
            using (var ka = list.CreateSubKey(a, true))
                Copia(kda, ka);
            // If the target name already exists, its values are merged with and overwritten by the
            // source's.
            list.DeleteSubKeyTree(da, throwOnMissingSubKey: false);
            return true;
        }
        catch (Exception ex) { Log.Warn("profilo-al-riavvio", $"rinomina {da}: {ex.Message}"); return false; }
    }

    private static void Copia(RegistryKey da, RegistryKey a)
    {
        foreach (var v in da.GetValueNames())
            a.SetValue(v, da.GetValue(v, null, RegistryValueOptions.DoNotExpandEnvironmentNames)!,
                da.GetValueKind(v));
        foreach (var s in da.GetSubKeyNames())
        {
            using var x = da.OpenSubKey(s);
            using var y = a.CreateSubKey(s, true);
            if (x != null) Copia(x, y!);
        }
    }

    public bool Sistema(string nome, string nuovoPercorso)
    {
        try
        {
            using var b = Base();
            using var k = b.OpenSubKey(Chiave + @"\" + nome, true);
            if (k == null) return false;
            // Null or empty keeps the current path; State and RefCount are reset to 0 either way.
            if (!string.IsNullOrEmpty(nuovoPercorso))
                k.SetValue("ProfileImagePath", nuovoPercorso, RegistryValueKind.ExpandString);
            k.SetValue("State", 0, RegistryValueKind.DWord);
            k.SetValue("RefCount", 0, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex) { Log.Warn("profilo-al-riavvio", $"sistema {nome}: {ex.Message}"); return false; }
    }
}

/// <summary>
/// Il lavoro al riavvio vero: un'attività pianificata (sistema, al boot) che reinvoca BraleTra
/// con un argomento, lo esegue prima dell'accesso e poi si toglie.
/// </summary>
public sealed class AttivitaAlRiavvioVera : IAttivitaAlRiavvio
{
    public const string Argomento = "--al-riavvio";

    private readonly string? _exe;

    // Una cartella di cui l'utente può creare figli o modificare i permessi non è protetta.
    public const FileSystemRights DirittiDiScrittura =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// Diritti che permettono di prendere possesso di una cartella cedendola a sé:
    /// se possono averli account non di fiducia la cartella non è protetta, anche se loro non
    /// scrivono direttamente.
    /// </summary>
    public const FileSystemRights DirittiSugliAntenati =
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>Tetto al numero di file esaminati.</summary>
    public const int ElementiMassimi = 20_000;

    /// <summary>
    /// The task name carries the id, so each job has its own task and Togli(id) removes only that
    /// one.
    /// </summary>
    public static string Nome(string id) => "BraleTra - lavoro al riavvio " + id;

    public AttivitaAlRiavvioVera() { }
    public AttivitaAlRiavvioVera(string exe) { _exe = exe; }

    public bool Programma(string id, out string motivo)
    {
        motivo = "";
        // L'eseguibile con cui si crea l'attività è quello che girerà: entra nella catena di
        // fiducia, quindi dev'essere l'immagine autenticata, non la faccia reindirizzata.
        var exe = _exe ?? Helpers.EseguibileCorrente.Reale;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            motivo = Helpers.Loc.T("il programma di BraleTra non si trova", "the BraleTra program can't be found");
            return false;
        }
        // Da una cartella che chiunque può riscrivere partirebbe, all'avvio successivo, un codice
        // con i privilegi massimi: si programma solo da una cartella senza accessi all'utente,
        // come C:\Program Files\BraleTra\.
        if (!ProtettaDaUtenti(exe, out var sporco))
        {
            Log.Warn("profilo-al-riavvio", $"cartella non protetta: {sporco}");
            motivo = Helpers.Loc.T(
                "BraleTra non è installato in una cartella protetta (come Programmi): da qui non può programmare un lavoro al riavvio",
                "BraleTra isn't installed in a protected folder (such as Program Files): from here it can't schedule a job at restart");
            return false;
        }
        // L'attività si descrive da file XML scritto da BraleTra stesso, nella cartella sicura di
        // sistema: niente FileName/Arguments con un file esterno grezzo sulla riga di comando.
        var xmlTmp = Helpers.CartellaSicura.FileDiAppoggio("braletra-al-riavvio-", ".xml");
        if (xmlTmp.Length == 0)
        {
            motivo = Helpers.Loc.T("la cartella protetta di BraleTra non è disponibile", "the BraleTra protected folder isn't available");
            return false;
        }
        try
        {
            // UTF-16 with BOM, matching the encoding="UTF-16" declaration the XML claims.
            File.WriteAllText(xmlTmp, Xml(exe, id), new System.Text.UnicodeEncoding(false, true));
            var r = ProcessRunner.Run("schtasks.exe",
                new[] { "/Create", "/TN", Nome(id), "/XML", xmlTmp, "/F" }, 10_000);
            if (!r.Ok)
            {
                motivo = Helpers.Loc.T("Windows non ha creato l'attività pianificata", "Windows didn't create the scheduled task");
                return false;
            }
            // Creation is confirmed with a separate query, not just by the exit code of /Create.
            var q = ProcessRunner.Run("schtasks.exe", new[] { "/Query", "/TN", Nome(id) }, 6_000);
            if (!q.Ok)
            {
                motivo = Helpers.Loc.T("l'attività pianificata non risulta creata", "the scheduled task doesn't appear to be created");
                return false;
            }
            return true;
        }
        finally { try { File.Delete(xmlTmp); } catch { } }
    }

    public void Togli(string id)
    {
        try { ProcessRunner.Run("schtasks.exe", new[] { "/Delete", "/TN", Nome(id), "/F" }, 10_000); }
        catch (Exception ex) { Log.Warn("profilo-al-riavvio", $"attivita' non tolta: {ex.Message}"); }
    }

    /// <summary>
    /// Regola pura: il proprietario e ogni permesso concesso su un diritto pericoloso
    /// devono essere di account di fiducia (SYSTEM, Administrators, TI).
    /// `true` = la cartella è protetta.
    /// Si esamina solo ciò che vale per l'oggetto stesso: una ACE "InheritOnly" non si applica
    /// all'oggetto su cui è scritta ([MS-DTYP]).
    /// </summary>
    public static bool SoloFidati(SecurityIdentifier? proprietario,
        IEnumerable<FileSystemAccessRule> regole, FileSystemRights pericolosi)
    {
        if (proprietario == null || !Helpers.CartellaSicura.ProprietarioDiFiducia(proprietario))
            return false;
        foreach (FileSystemAccessRule r in regole)
        {
            // Deny rules can't grant a dangerous right, so only Allow rules are checked.
            if (r.AccessControlType != AccessControlType.Allow) continue;
            if ((r.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
            if ((r.FileSystemRights & pericolosi) == 0) continue;
            // A rule whose identity isn't a SID, or belongs to an untrusted account, fails the
            // whole check.
            if (r.IdentityReference is not SecurityIdentifier sid ||
                !Helpers.CartellaSicura.ProprietarioDiFiducia(sid))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Cartella protetta dagli utenti normali: di fiducia sia il file eseguibile sia la cartella,
    /// ogni file e sottocartella in essa e i suoi antenati, senza collegamenti simbolici
    /// nella cartella né nel suo contenuto.
    /// </summary>
    public static bool ProtettaDaUtenti(string exe, out string motivo)
    {
        motivo = "";
        try
        {
            // GetFullPath first, so a relative exe path still yields its real folder and
            // ancestors.
            var cart = Path.GetDirectoryName(Path.GetFullPath(exe));
            if (cart == null) { motivo = "cartella del programma non letta"; return false; }
            bool Ok(FileSystemSecurity sec, FileSystemRights pericolosi)
                => SoloFidati(sec.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier,
                              sec.GetAccessRules(true, true, typeof(SecurityIdentifier))
                                 .Cast<FileSystemAccessRule>(), pericolosi);
            var fileSec = new FileInfo(exe).GetAccessControl();
            if (!Ok(fileSec, DirittiDiScrittura)) { motivo = exe; return false; }
            var di = new DirectoryInfo(cart);
            if ((di.Attributes & FileAttributes.ReparsePoint) != 0 ||
                 !Ok(di.GetAccessControl(), DirittiDiScrittura))
            { motivo = cart; return false; }
            // ...e ogni file o sottocartella in essa (stesso controllo).
            int esaminati = 0;
            foreach (var e in di.EnumerateFileSystemInfos(
                         "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0,
                                                       IgnoreInaccessible = false }))
            {
                // Above 20 000 entries the folder counts as unprotected, not as partly checked.
                if (++esaminati > ElementiMassimi) { motivo = "troppi file"; return false; }
                // Any reparse point inside the tree fails the check, since its target could lie
                // outside these ACLs.
                if (e.Attributes.HasFlag(FileAttributes.ReparsePoint)) { motivo = e.FullName; return false; }
                FileSystemSecurity sec2 = e is DirectoryInfo d ? d.GetAccessControl() : ((FileInfo)e).GetAccessControl();
                if (!Ok(sec2, DirittiDiScrittura)) { motivo = e.FullName; return false; }
            }

            // ...e ogni antenato, cartella per cartella: chi può cancellare o rinominare qui può
            // rimpiazzare le cartelle di sotto, e con esse l'eseguibile.
            var p = di.Parent;
            // Ancestors are held only to delete, rename and take-over rights: ordinary users may
            // create files in C:\, for example, without that failing the check.
            while (p != null)
            {
                if (!Ok(p.GetAccessControl(),
                        DirittiSugliAntenati))
                { motivo = p.FullName; return false; }
                p = p.Parent;
            }
            return true;
        }
        catch (Exception ex) { motivo = ex.Message; return false; }
    }

    /// <summary>
    /// Il testo dell'attività (formato di Task Scheduler 1.2): avvio all'accensione ("BootTrigger"),
    /// come SYSTEM con massimi privilegi, un'istanza per volta, senza limiti di batteria, tetto di
    /// dieci minuti. Il comando è l'eseguibile BraleTra (--al-riavvio <id>) con percorso assoluto.
    /// </summary>
    internal static string Xml(string exe, string id)
    {
        // Escape the exe path, the description and the arguments so characters like & or < can't
        // break the XML.
        string E(string s) => System.Security.SecurityElement.Escape(s) ?? "";
        return string.Join("\r\n",
            "<?xml version=\"1.0\" encoding=\"UTF-16\"?>",
            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">",
            "  <RegistrationInfo><Description>" +
                E(Helpers.Loc.T(
                    "Riparazione di BraleTra che si completa al riavvio, prima dell'accesso. Si toglie da sola.",
                    "BraleTra repair that completes at restart, before sign-in. It removes itself.")) +
                "</Description></RegistrationInfo>",
            "  <Triggers><BootTrigger><Enabled>true</Enabled></BootTrigger></Triggers>",
            "  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>",
            "  <Settings>",
            "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>",
            "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>",
            "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>",
            "    <ExecutionTimeLimit>PT10M</ExecutionTimeLimit>",
            "    <Enabled>true</Enabled>",
            "  </Settings>",
            "  <Actions Context=\"Author\"><Exec><Command>" + E(exe) + "</Command><Arguments>" +
                E($"{Argomento} {id}") + "</Arguments></Exec></Actions>",
            "</Task>");
    }

    /// <summary>
    /// Punto d'ingresso dell'attività: esegue il lavoro con l'id e, se è finito, si toglie.
    /// </summary>
    public static void EseguiDaAttivita(string id)
    {
        // An invalid id is dropped and the task is left in place.
        if (!LavoroProfiloAlRiavvio.IdValido(id)) return;
        var cartella = Helpers.CartellaSicura.Prepara("AlRiavvio");
        if (cartella.Length == 0) return;
        EsitoLavoroProfilo? e = null;
        try { e = LavoroProfiloAlRiavvio.Esegui(cartella, id, new ProfileListVero()); }
        catch (Exception ex) { Log.Warn("profilo-al-riavvio", ex.Message); }
        // Se il lavoro è rimandato l'attività resta per l'avvio successivo; altrimenti
        // (finito, fallito o senza esito) si toglie.
        if (e == null || !e.Rimandato) new AttivitaAlRiavvioVera().Togli(id);
    }
}
