using System;
using System.IO;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// Locates the installer bundle's entry under the machine Uninstall list, keeps it or the product's
/// own entry visible, and aligns its shown version; every public method returns an empty result
/// instead of throwing.
/// </summary>
public static class RegistrazioneSetup
{
    /// <summary>Il codice di aggiornamento del bundle del Setup: la sua voce di disinstallazione lo porta in BundleUpgradeCode.</summary>
    public const string UpgradeCodeBundle = "{9C4E7A21-8B5D-4F63-A0E2-5D71C3B49F08}";
    private const string ChiaveDisinstalla = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// Sonda delle voci del Setup: legge il registro, mai scrive.
    internal static Func<string> SondaSetupInCache = TrovaSetupInCache;

    /// <summary>
    /// Il file del Setup conservato in cache, letto dalla voce di "App installate" (BundleCachePath). Vuoto se il Setup non
    /// è registrato o se il file non c'è più.
    /// </summary>
    public static string TrovaSetupInCache()
    {
        string percorso = "";
        VisitaLaVoceDelSetup((voce, _) =>
        {
            // A cache path naming a file that no longer exists leaves the result empty, so
            // BundleRegistrato reports false even when the entry exists.
            if (voce.GetValue("BundleCachePath") is string candidato && !string.IsNullOrWhiteSpace(candidato)
                && File.Exists(candidato))
                percorso = candidato;
        });
        return percorso;
    }

    // La voce del Setup si riconosce dal codice di aggiornamento del bundle, non dal nome.
    private static void VisitaLaVoceDelSetup(Action<RegistryKey, string> cosaFare) =>
        VisitaLaVoceDelSetup((voce, nome, _) => cosaFare(voce, nome));

    // Cerca prima nella vista a 64 bit e poi in quella a 32 bit, e si ferma alla prima voce che porta il codice del bundle.
    private static void VisitaLaVoceDelSetup(Action<RegistryKey, string, RegistryView> cosaFare)
    {
        // Both views are searched because the bundle entry may sit in either; the 64-bit view is
        // tried first, so on a duplicate the 64-bit entry wins.
        foreach (RegistryView vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            try
            {
                using RegistryKey radice = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
                using RegistryKey? elenco = radice.OpenSubKey(ChiaveDisinstalla);
                if (elenco == null) continue;
                foreach (string nome in elenco.GetSubKeyNames())
                    try
                    {
                        using RegistryKey? voce = elenco.OpenSubKey(nome);
                        // BundleUpgradeCode is read only as a multi-string; an entry holding a
                        // plain string or nothing is skipped.
                        if (voce?.GetValue("BundleUpgradeCode") is not string[] codici) continue;
                        bool eLaNostra = false;
                        foreach (string codice in codici)
                            if (string.Equals(codice, UpgradeCodeBundle, StringComparison.OrdinalIgnoreCase))
                            { eLaNostra = true; break; }
                        if (!eLaNostra) continue;
                        // The visit runs once at most and ends the whole search, including the
                        // 32-bit view.
                        cosaFare(voce, nome, vista);
                        return;
                    }
                    catch { }
            }
            catch { }
    }

    /// <summary>Vero se il Setup è registrato e il suo file in cache esiste ancora.</summary>
    public static bool BundleRegistrato() => TrovaSetupInCache().Length > 0;

    /// <summary>
    /// Il Setup registrato porta una versione diversa (maggiore, minore o build) da quella del programma installato.
    /// Falso se una delle due versioni manca o non si legge.
    /// </summary>
    internal static bool SetupScaduto(string versioneSetup, string versioneMsi)
    {
        // An empty or unparseable version counts as "not stale", so a missing number never
        // triggers a switch of entries.
        if (string.IsNullOrWhiteSpace(versioneSetup) || string.IsNullOrWhiteSpace(versioneMsi)) return false;
        if (!Version.TryParse(versioneSetup.Trim(), out var setup)) return false;
        if (!Version.TryParse(versioneMsi.Trim(), out var msi)) return false;
        return setup.Major != msi.Major || setup.Minor != msi.Minor || setup.Build != msi.Build;
    }

    internal enum AzioneSullaVoce
    {
        NonToccare,
        PassareAllaVoceDellMsi,
        MostrareIlSetup,
    }

    /// <summary>
    /// Che cosa fare delle voci in "App installate": con il Setup scaduto, o con entrambe le voci a vista, si passa alla
    /// voce dell'MSI (se non lo si è già fatto); se nessuna delle due è a vista si rimette a vista il Setup; altrimenti
    /// non si tocca nulla.
    /// </summary>
    internal static AzioneSullaVoce Decidi(bool setupRegistrato, bool setupVisibile, bool msiVisibile, bool setupScaduto)
    {
        if (!setupRegistrato) return AzioneSullaVoce.NonToccare;
        // When stale and the switch is already done (product entry shown, bundle hidden), nothing
        // is rewritten on each launch.
        if (setupScaduto) return msiVisibile && !setupVisibile
            ? AzioneSullaVoce.NonToccare
            : AzioneSullaVoce.PassareAllaVoceDellMsi;
        // Two visible entries would list the program twice, so the product entry is kept.
        if (setupVisibile && msiVisibile) return AzioneSullaVoce.PassareAllaVoceDellMsi;
        // Only the case where both are hidden restores the bundle; one visible entry is left
        // alone.
        return !setupVisibile && !msiVisibile
            ? AzioneSullaVoce.MostrareIlSetup
            : AzioneSullaVoce.NonToccare;
    }

    /// <summary>
    /// Chiave della voce dell'MSI in "App installate": il ProductCode del programma installato, vuota se non si trova.
    /// </summary>
    private static string ChiaveDellMsi()
    {
        string dalMarchio = DisinstallazioneApp.TrovaProductCode();
        return dalMarchio.Length > 0 ? dalMarchio : "";
    }

    private static RegistryKey? ApriVoce(string chiave, RegistryView vista, bool inScrittura)
    {
        // The root is disposed here only on failure; on success the caller disposes the returned
        // subkey, and the root is left to the finalizer.
        RegistryKey radice = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
        try
        {
            var voce = radice.OpenSubKey(ChiaveDisinstalla + @"\" + chiave, inScrittura);
            if (voce == null) { radice.Dispose(); return null; }
            return voce;
        }
        catch { radice.Dispose(); return null; }
    }

    private static bool ENascosta(RegistryKey voce)
    {
        // A missing SystemComponent reads as 0, visible; a value that does not convert also counts
        // as visible.
        try { return Convert.ToInt32(voce.GetValue("SystemComponent", 0)) == 1; }
        catch { return false; }
    }

    /// <summary>
    /// Nasconde la voce (SystemComponent = 1) o la rimette a vista, nella prima vista del registro in cui la si apre.
    /// </summary>
    private static bool Marca(string chiave, bool nascosta)
    {
        foreach (RegistryView vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            RegistryKey? voce = null;
            try
            {
                voce = ApriVoce(chiave, vista, true);
                if (voce == null) continue;
                // Hiding writes a DWORD 1; showing deletes the value entirely, without error if it
                // is already absent.
                if (nascosta) voce.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
                else voce.DeleteValue("SystemComponent", false);
                // Stops at the first view where the key opens for writing, so only that view's
                // copy is changed.
                return true;
            }
            catch { continue; }
            finally { voce?.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// Compares bundle and product entries and applies Decidi's outcome; returns the note logged,
    /// or empty when nothing changed or anything failed.
    /// </summary>
    public static string RiconciliaVoceInAppInstallate()
    {
        try
        {
            string chiaveSetup = "";
            bool setupVisibile = false;
            string versioneSetup = "";
            VisitaLaVoceDelSetup((voce, nome) =>
            {
                chiaveSetup = nome;
                setupVisibile = !ENascosta(voce);
                versioneSetup = voce.GetValue("BundleVersion") as string ?? "";
            });
            string chiaveMsi = ChiaveDellMsi();
            string versioneMsi = DisinstallazioneApp.VersioneInstallata();

            bool msiVisibile = false;
            // Product visibility comes from the first view holding its key; without a ProductCode
            // it stays false.
            if (chiaveMsi.Length > 0)
                foreach (RegistryView vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    RegistryKey? msi = null;
                    try
                    {
                        msi = ApriVoce(chiaveMsi, vista, false);
                        if (msi == null) continue;
                        msiVisibile = !ENascosta(msi);
                        break;
                    }
                    catch { }
                    finally { msi?.Dispose(); }
                }

            bool scaduto = SetupScaduto(versioneSetup, versioneMsi);
            AzioneSullaVoce azione = Decidi(chiaveSetup.Length > 0, setupVisibile, msiVisibile, scaduto);
            if (azione == AzioneSullaVoce.NonToccare) return "";

            string nota;
            if (azione == AzioneSullaVoce.PassareAllaVoceDellMsi)
            {
                // Prima rimette a vista la voce dell'MSI e solo se ci riesce nasconde quella del Setup: così in
                // "App installate" resta sempre almeno una voce.
                if (chiaveMsi.Length == 0) return "";
                // If the product entry cannot be shown, the bundle is left visible so the list
                // does not lose its only entry.
                if (!Marca(chiaveMsi, false)) return "";
                // The result is not checked: a failure here leaves both entries visible, which the
                // next run will try again.
                Marca(chiaveSetup, true);
                nota = $"Voce di \"App installate\" passata all'MSI: Setup registrato {versioneSetup}, programma installato {versioneMsi}.";
            }
            else
            {
                if (!Marca(chiaveSetup, false)) return "";
                nota = "Voce del Setup rimessa in evidenza: era l'unica rimasta e non si vedeva.";
            }
            Log.Info("update", nota);
            return nota;
        }
        catch (Exception ex)
        {
            Log.Warn("update", "voce in \"App installate\" non riconciliata: " + ex.Message);
            return "";
        }
    }

    /// <summary>
    /// Versione da scrivere perché il Setup figuri con il numero reale: vuota se è già giusta (o non si conosce).
    /// </summary>
    internal static string VersioneDaScrivere(string? mostrata, string reale)
    {
        // An unknown real version yields empty, so DisplayVersion is never cleared.
        if (string.IsNullOrWhiteSpace(reale)) return "";
        reale = reale.Trim();
        return string.Equals((mostrata ?? "").Trim(), reale, StringComparison.OrdinalIgnoreCase) ? "" : reale;
    }

    /// <summary>Scrive nella voce del Setup in "App installate" la versione del programma installato, se quella mostrata è diversa. Restituisce la versione scritta, o vuota.</summary>
    public static string AllineaVersioneMostrata()
    {
        try
        {
            string versioneMsi = DisinstallazioneApp.VersioneInstallata();
            // Without the installed product's version there is nothing reliable to show.
            if (versioneMsi.Length == 0) return ""; // niente programma installato: niente numero da allineare

            string chiaveSetup = "";
            string? versioneMostrata = null;
            RegistryView vistaSetup = RegistryView.Registry64;
            VisitaLaVoceDelSetup((voce, nome, vista) =>
            {
                chiaveSetup = nome;
                vistaSetup = vista;
                versioneMostrata = voce.GetValue("DisplayVersion") as string;
            });
            if (chiaveSetup.Length == 0) return ""; // Setup non in registro: niente da allineare
            // Confronto senza badare alle maiuscole: una versione uguale scritta diversamente non va riscritta a ogni lancio.
            string versione = VersioneDaScrivere(versioneMostrata, versioneMsi);
            if (versione.Length == 0) return "";

            using RegistryKey radice = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vistaSetup);
            using RegistryKey? voce = radice.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + chiaveSetup, true);
            if (voce == null) return "";
            voce.SetValue("DisplayVersion", versione, RegistryValueKind.String);
            Log.Info("update", "Versione mostrata in \"App installate\" allineata: da "
                + (string.IsNullOrWhiteSpace(versioneMostrata) ? "(vuota)" : versioneMostrata)
                + " a " + versione + ".");
            return versione;
        }
        catch (Exception ex)
        {
            Log.Warn("update", "versione mostrata non allineata: " + ex.Message);
            return "";
        }
    }
}
