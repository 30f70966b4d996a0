/*
 * Reads, removes and puts back the browser policy values stored in the Windows registry. Leggi
 * goes through HKLM and then HKCU, checking the three Chromium keys and the Firefox key, and adds
 * one CriterioBrowser for each non-blank string value it finds. Each entry holds the root as text,
 * the key path, the value name and the data. Togli and Rimetti take those same entries, which may
 * have been serialized in between, and use Base to turn the root text back into a hive. Both
 * return false if any single entry failed.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

public sealed class MondoBrowserImpostoVero : IMondoBrowserImposto
{
    // I tre posti dove Chrome, Edge e Brave leggono le politiche imposte. Ogni voce dice il
    // nome del browser, la sottochiave di Windows e la cartella dei suoi dati.
    private static readonly (string Browser, string Chiave, string CartellaDati)[] Chromium =
    {
        ("Chrome", @"SOFTWARE\Policies\Google\Chrome", @"Google\Chrome\User Data"),
        ("Edge", @"SOFTWARE\Policies\Microsoft\Edge", @"Microsoft\Edge\User Data"),
        ("Brave", @"SOFTWARE\Policies\BraveSoftware\Brave", @"BraveSoftware\Brave-Browser\User Data"),
    };

    // La chiave delle politiche che Firefox legge.
    private const string Firefox = @"SOFTWARE\Policies\Mozilla\Firefox";

    public FattiBrowserImposto Leggi()
    {
        var f = new FattiBrowserImposto();
        try
        {
            // Machine-wide entries are collected before per-user ones. The text in nome is what
            // ends up in Radice.
            foreach (var sorgente in new[] {("HKLM", Registry.LocalMachine), ("HKCU", Registry.CurrentUser)})
            {
                var (nome, radice) = sorgente;
                foreach (var (browser, sotto, cartellaDati) in Chromium)
                {
                    // A missing policy key skips only this browser. The Firefox checks further
                    // down still run for the same root.
                    using var kPolicy = radice.OpenSubKey(sotto);
                    if (kPolicy is null) continue;

                    // Every value under ExtensionInstallForcelist becomes its own entry. Its value
                    // name goes into Valore, so Togli can delete exactly that row and leave the
                    // others.
                    using var kForza = kPolicy.OpenSubKey("ExtensionInstallForcelist");
                    if (kForza is not null)
                    {
                        foreach (var nomeValore in kForza.GetValueNames())
                        {
                            var dato = kForza.GetValue(nomeValore) as string ?? "";
                            // Values that are not strings become "" and are skipped like blank
                            // ones.
                            if (dato.Trim().Length == 0) continue;
                            var codice = BrowserImposto.CodiceEstensione(dato);
                            f.Criteri.Add(new CriterioBrowser
                            {
                                Browser = browser, Cosa = CosaImposta.Estensione, Radice = nome,
                                Chiave = sotto + @"\ExtensionInstallForcelist", Valore = nomeValore, Dato = dato,
                                Nome = NomeEstensione(cartellaDati, codice),
                            });
                        }
                    }

                    // A missing or blank value adds nothing, so a browser with only a homepage set
                    // produces a single entry here.
                    Aggiungi(f, kPolicy, nome, sotto, browser, "DefaultSearchProviderSearchURL", CosaImposta.Ricerca);
                    Aggiungi(f, kPolicy, nome, sotto, browser, "HomepageLocation", CosaImposta.PaginaIniziale);
                    Aggiungi(f, kPolicy, nome, sotto, browser, "NewTabPageLocation", CosaImposta.PaginaIniziale);

                    // Chiave includes the subkey, so Togli and Rimetti address
                    // RestoreOnStartupURLs rather than the parent policy key.
                    using var kStart = kPolicy.OpenSubKey("RestoreOnStartupURLs");
                    if (kStart is not null)
                        foreach (var nomeValore in kStart.GetValueNames())
                            Aggiungi(f, kStart, nome, sotto + @"\RestoreOnStartupURLs", browser, nomeValore,
                                CosaImposta.PaginaIniziale);
                }

                using var kFf = radice.OpenSubKey(Firefox);
                // This continue moves on to the next root, so HKCU is still read when HKLM has no
                // Firefox key.
                if (kFf is null) continue;
                using (var kInst = kFf.OpenSubKey(@"Extensions\Install"))
                {
                    if (kInst is not null)
                        foreach (var nomeValore in kInst.GetValueNames())
                        {
                            var dato = kInst.GetValue(nomeValore) as string ?? "";
                            if (dato.Trim().Length == 0) continue;
                            f.Criteri.Add(new CriterioBrowser
                            {
                                Browser = "Firefox", Cosa = CosaImposta.Estensione, Radice = nome,
                                Chiave = Firefox + @"\Extensions\Install", Valore = nomeValore, Dato = dato,
                                Nome = System.IO.Path.GetFileNameWithoutExtension(dato.Split('?')[0]),
                            });
                        }
                }
                // The Firefox homepage is read from the URL value inside the Homepage subkey.
                using (var kHome = kFf.OpenSubKey("Homepage"))
                    if (kHome is not null)
                        Aggiungi(f, kHome, nome, Firefox + @"\Homepage", "Firefox", "URL", CosaImposta.PaginaIniziale);
                using (var kSe = kFf.OpenSubKey("SearchEngines"))
                {
                    // When the subkey is missing, kSe?. gives null and nothing is added. Dato
                    // keeps the untrimmed text and Nome gets the trimmed one.
                    var def = kSe?.GetValue("Default") as string;
                    if (def is not null && def.Trim().Length > 0)
                        f.Criteri.Add(new CriterioBrowser
                        {
                            Browser = "Firefox", Cosa = CosaImposta.Ricerca, Radice = nome,
                            Chiave = Firefox + @"\SearchEngines", Valore = "Default", Dato = def,
                            Nome = def.Trim(),
                        });
                }
            }
        }
        catch (Exception ex)
        {
            // Entries collected before the exception stay in f. Letti = false tells callers the
            // list may be incomplete.
            Log.Warn("browser", "criteri non letti: " + ex.Message);
            f.Letti = false;
        }

        // This runs in its own try, so a failure here leaves Letti untouched and only sets
        // PcGestito to null.
        try { f.PcGestito = PcGestito.Valuta(PcGestito.Leggi()); }
        catch { f.PcGestito = null; }
        return f;
    }

    /// <summary>
    /// Stores the untrimmed data, so that Rimetti later writes back exactly the same text it read.
    /// </summary>
    private static void Aggiungi(FattiBrowserImposto f, RegistryKey k, string radice, string chiave,
        string browser, string valore, CosaImposta cosa)
    {
        var dato = k.GetValue(valore) as string;
        if (dato is null || dato.Trim().Length == 0) return;
        f.Criteri.Add(new CriterioBrowser
        {
            Browser = browser, Cosa = cosa, Radice = radice, Chiave = chiave, Valore = valore, Dato = dato,
            Nome = BrowserImposto.Sito(dato),
        });
    }

    // Il nome di un'estensione è nel suo manifest, sul disco: il codice a 32 lettere non la
    // riconosce nessuno. Se non c'è il browser (o l'estensione), resta il codice.
    private static string NomeEstensione(string cartellaDati, string codice)
    {
        try
        {
            // Every subfolder of the browser's data folder is treated as a profile and searched
            // for Extensions\<code>\<version>\manifest.json. The first usable name found is
            // returned.
            var dati = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), cartellaDati);
            // An empty code returns right away; otherwise the path would point at the Extensions
            // folder itself.
            if (!System.IO.Directory.Exists(dati) || codice.Length == 0) return codice;
            foreach (var profilo in System.IO.Directory.GetDirectories(dati))
            {
                var cartella = System.IO.Path.Combine(profilo, "Extensions", codice);
                if (!System.IO.Directory.Exists(cartella)) continue;
                foreach (var versione in System.IO.Directory.GetDirectories(cartella))
                {
                    var manifest = System.IO.Path.Combine(versione, "manifest.json");
                    if (!System.IO.File.Exists(manifest)) continue;
                    // Bad JSON or a read error falls to the outer catch. That stops the search in
                    // all remaining profiles, and the code is returned.
                    using var testo = JsonDocument.Parse(System.IO.File.ReadAllText(manifest));
                    if (testo.RootElement.TryGetProperty("name", out var nome))
                    {
                        var s = nome.GetString();
                        // "__MSG_nomeEstensione__" è un segnaposto che il browser sostituisce con il nome tradotto.
                        if (s is { Length: > 0 } && !s.StartsWith("__MSG_", StringComparison.Ordinal)) return s;
                    }
                }
            }
        }
        catch { }
        return codice;
    }

    /// <summary>
    /// Any text other than "HKCU" maps to HKLM.
    /// </summary>
    private static RegistryKey? Base(string radice) =>
        radice == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;

    // Toglie solo le righe imposte, non la chiave: il resto della politica di chi gestisce il
    // PC resta in piedi. Torna false se una riga non si è tolta.
    public bool Togli(IEnumerable<CriterioBrowser> criteri)
    {
        var pieno = true;
        foreach (var c in criteri)
        {
            try
            {
                // If the key no longer exists, k is null and nothing is deleted, and the entry
                // still counts as done.
                using var k = Base(c.Radice)?.OpenSubKey(c.Chiave, writable: true);
                // A value that is already gone does not throw, so calling Togli twice on the same
                // list returns true both times.
                k?.DeleteValue(c.Valore, throwOnMissingValue: false);
            }
            catch (Exception ex)
            {
                Log.Warn("browser", $"non tolto {c.Chiave}\\{c.Valore}: {ex.Message}");
                // A failure is logged and the loop goes on, so the other entries are still
                // removed.
                pieno = false;
            }
        }
        // Returns true for an empty list.
        return pieno;
    }

    // Rimette le righe così come stavano; la chiave, se manca, si crea.
    // false se qualcosa non torna al suo posto.
    public bool Rimetti(IEnumerable<CriterioBrowser> criteri)
    {
        var pieno = true;
        foreach (var c in criteri)
        {
            try
            {
                // CreateSubKey opens the key, or rebuilds it if it was deleted after Togli.
                using var k = Base(c.Radice)?.CreateSubKey(c.Chiave);
                // Always writes a string value, which matches Leggi, since it only collects string
                // data.
                k.SetValue(c.Valore, c.Dato, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                Log.Warn("browser", $"non rimesso {c.Chiave}\\{c.Valore}: {ex.Message}");
                // One failed entry does not stop the others from being restored.
                pieno = false;
            }
        }
        return pieno;
    }
}
