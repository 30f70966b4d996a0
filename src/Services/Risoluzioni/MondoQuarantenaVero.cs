using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Il vero: il registro, i file e le utilita' di Windows, dietro le protezioni del
    /// <see cref="BraleTra.Helpers.SafetyGuard"/>.
    /// </summary>
    public sealed class MondoQuarantenaVero : IMondoQuarantena
    {
        private readonly string _indice;
        public MondoQuarantenaVero(string indice) => _indice = indice;

        // ---------- cartelle ----------
        public bool CancellaCartella(string percorso) => SafetyGuard.TryDeleteDirectory(percorso);

        public bool DiscoPresente(string percorso)
        {
            try
            {
                // The path is true only when its drive or share root exists, e.g. a removable disk
                // that is unplugged returns false.
                string? radice = Path.GetPathRoot(percorso);
                return !string.IsNullOrEmpty(radice) && Directory.Exists(radice);
            }
            catch { return false; }
        }

        /// <summary>Cancella un file messo da parte, cosi' com'e'. Un file che non c'e' gia' piu'
        /// conta come cancellato.</summary>
        public bool CancellaFile(string percorso)
        {
            // Only a failed delete returns false. A file that is absent is success.
            try { if (File.Exists(percorso)) File.Delete(percorso); return true; }
            catch (Exception e) { Log.Warn("quarantena", $"cancella {percorso}: {e.Message}"); return false; }
        }

        // ---------- l'indice, su disco ----------
        // Il file degli interventi: null se non c'e'; un errore se non si riesce a leggere.
        public string? LeggiIndice()
        {
            // Up to three tries, 150 ms apart. Only an IOException is retried, because the file
            // may be mid-write. Any other error gives up at once.
            for (int giro = 0; giro < 3; giro++)
                try { return File.Exists(_indice) ? File.ReadAllText(_indice) : null; }
                catch (IOException)
                {
                    // E' in scrittura, un istante: si aspetta un po' e si riprova.
                    Thread.Sleep(150);
                }
            // After three busy reads the index is unreadable, not missing: an error, so it is not
            // written over as if empty.
            throw new IOException("elenco occupato: " + _indice);
        }

        public bool ScriviIndice(string testo) => ScriviIndiceSenzaPerdere(_indice, testo);

        /// <summary>Scrive l'elenco senza mai buttarne l'originale. Se sopra c'e' qualcosa che non e'
        /// un elenco, quel che c'e' viene copiato accanto come <c>.illeggibile</c> (se una copia non
        /// c'e' gia') prima di essere sostituito.<para/>
        /// Il testo si scrive prima in un <c>.nuovo</c>, che poi prende il posto dell'elenco.
        /// </summary>
        internal static bool ScriviIndiceSenzaPerdere(string indice, string testo)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(indice)!);
                // C'e' gia' qualcosa a quel posto: va verificato che sia davvero ancora un elenco, perche'
                // sostituirlo butterebbe senza dire nulla quel che c'era.
                if (File.Exists(indice) && !SiLeggeComeElenco(indice))
                {
                    // Only the first unreadable content is kept. Later unreadable versions do not
                    // overwrite that copy.
                    string copia = indice + ".illeggibile";
                    // A failed copy is logged but does not stop the write, so the unreadable
                    // content can still be replaced.
                    try { if (!File.Exists(copia)) File.Copy(indice, copia); }
                    catch (Exception e) { Log.Warn("quarantena", $"copia dell'elenco illeggibile: {e.Message}"); }
                }

                // The text goes to a side file first, so the index is never left half-written. A
                // leftover .nuovo from a failed run is simply overwritten here.
                string tmp = indice + ".nuovo";
                File.WriteAllText(tmp, testo);

                // Replacing the index with overwrite allowed means readers see either the old list
                // or the new one, never a mix.
                File.Move(tmp, indice, true);
                return true;
            }
            catch (Exception e) { Log.Warn("quarantena", $"elenco: {e.Message}"); return false; }
        }

        /// <summary>L'elenco si legge come elenco, in cima: un array (anche vuoto) sta bene, qualcos'altro no.</summary>
        private static bool SiLeggeComeElenco(string indice)
        {
            try
            {
                string testo = File.ReadAllText(indice);
                // An empty or blank file counts as a list, so it is replaced without a copy being
                // kept.
                if (string.IsNullOrWhiteSpace(testo)) return true;
                using var doc = System.Text.Json.JsonDocument.Parse(testo);
                // Valid JSON whose root is an object or a scalar is not a list, and it gets copied
                // aside.
                return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array;
            }
            catch (IOException) { return true; }   // occupato in questo istante: non lo si da' per rotto
            catch { return false; }
        }

        public bool CartellaEsiste(string percorso) => Directory.Exists(percorso);

        public string Volume(string percorso)
        {
            // Only the root's trailing backslash goes: "C:\x" -> "C:". Any failure gives "".
            try { return (Path.GetPathRoot(Path.GetFullPath(percorso)) ?? "").TrimEnd('\\'); }
            catch { return ""; }
        }

        public bool FileEsiste(string percorso) => File.Exists(percorso);

        // ---------- roba da spostare ----------
        public bool Protetta(string cartella) => SafetyGuard.IsProtectedFolder(cartella, residuo: true);

        public bool Sposta(string da, string a)
        {
            try
            {
                string? cartella = Path.GetDirectoryName(a);
                // A target with no parent folder, such as a bare name, skips the folder creation.
                if (!string.IsNullOrEmpty(cartella)) Directory.CreateDirectory(cartella);

                // Lo spostamento lo decide CancellaDentro, che puo' rifiutarlo.
                if (!CancellaDentro.SpostaCartella(da, a, out string perche))
                {
                    Log.Warn("quarantena", $"spostamento rifiutato {da}: {perche}");
                    return false;
                }

                Log.Info("quarantena", $"{da} -> {a}");
                return true;
            }
            catch (Exception e) { Log.Warn("quarantena", $"spostamento {da}: {e.Message}"); return false; }
        }

        // ---------- registro ----------
        // Esportare, cancellare, rimettere.
        public bool Esporta(string chiaveCompleta, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Success also needs a non-empty file on disk. An exit code of 0 alone is not trusted.
            // A quote in the key name is refused before reg.exe runs.
            return Citabile(chiaveCompleta) && Reg($"export \"{chiaveCompleta}\" \"{file}\" /y") && File.Exists(file) && new FileInfo(file).Length > 0;
        }

        /// <summary>
        /// Default: the key must sit at least two levels below its root.
        /// </summary>
        public bool TogliChiave(string chiaveCompleta) => TogliChiave(chiaveCompleta, 2);

        /// <summary>Toglie la chiave soltanto se sta almeno a <paramref name="profonditaMinima"/>
        /// livelli sotto la sua radice (mai meno di uno).</summary>
        public bool TogliChiave(string chiaveCompleta, int profonditaMinima)
        {
            var (radice, sotto) = Dividi(chiaveCompleta);
            // The depth is clamped to 1, so a root itself can never be removed, even with 0 or a
            // negative value.
            return radice != null && sotto.Length > 0
                && SafetyGuard.TryDeleteRegistryTree(radice, sotto, Math.Max(1, profonditaMinima));
        }

        public bool ValoreEsiste(string chiaveCompleta, string nome)
        {
            var (radice, sotto) = Dividi(chiaveCompleta);
            try
            {
                using var chiave = radice?.OpenSubKey(sotto);
                return chiave != null
                    && chiave.GetValueNames().Contains(nome, StringComparer.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Toglie un valore di avvio automatico, mai una chiave: cosi' quel che non era del
        /// virus resta al suo posto.</summary>
        public bool TogliValore(string chiaveCompleta, string nome)
        {
            // Soltanto dove si lancia qualcosa da solo: a un indice di seconda mano non si crede sulla parola.
            if (!SafetyGuard.EUnaChiaveDiAvvio(chiaveCompleta)) return false;
            var (radice, sotto) = Dividi(chiaveCompleta);
            try
            {
                using var chiave = radice?.OpenSubKey(sotto, true);
                if (chiave == null) return false;
                // With throwOnMissing false, a value that is already gone still counts as removed.
                chiave.DeleteValue(nome, false);
                Log.Info("quarantena", $"avvio automatico tolto: {chiaveCompleta} -> {nome}");
                return true;
            }
            catch (Exception e) { Log.Warn("quarantena", $"avvio {nome}: {e.Message}"); return false; }
        }

        /// <summary>Il valore messo in un file .reg, per poterlo rimettere.</summary>
        public bool EsportaValore(string chiaveCompleta, string nome, string file)
        {
            var (radice, sotto) = Dividi(chiaveCompleta);
            try
            {
                using var chiave = radice?.OpenSubKey(sotto);
                if (chiave == null) return false;
                // If the value is missing, GetValueKind throws, and the catch turns that into
                // false.
                var tipo = chiave.GetValueKind(nome);
                // Environment names are kept unexpanded, so the restored value is the same text
                // that was removed.
                string? dati = chiave.GetValue(nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
                // Any root other than LocalMachine is written out as HKEY_CURRENT_USER.
                string? reg = FileRegDiUnValore(radice == Registry.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER",
                                                sotto, nome, tipo, dati);
                if (reg == null) return false;                     // un tipo che non si sa rimettere, o il nome vuoto
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // UTF-16 little-endian with a BOM, the encoding that matches the "Version 5.00"
                // header.
                File.WriteAllText(file, reg, new UnicodeEncoding(false, true));
                return File.Exists(file);
            }
            catch (Exception e) { Log.Warn("quarantena", $"copia dell'avvio {nome}: {e.Message}"); return false; }
        }

        /// <summary>Il file .reg di un solo valore (non di tutta la chiave), stringa o stringa
        /// espandibile. null se il tipo non si riconosce, il dato manca o il nome e' vuoto.</summary>
        internal static string? FileRegDiUnValore(string radice, string sotto, string nome,
                                                  RegistryValueKind genere, string? dati)
        {
            // Backslashes are doubled before quotes are escaped. The other order would double the
            // backslash just added in front of each quote.
            string Escape(string t) => t.Replace("\\", "\\\\").Replace("\"", "\\\"");
            if (dati == null || string.IsNullOrEmpty(nome)) return null;
            string corpo;
            if (genere == RegistryValueKind.String)
                corpo = "\"" + Escape(dati) + "\"";
            else if (genere == RegistryValueKind.ExpandString)
                corpo = "hex(2):" + string.Join(",", Encoding.Unicode.GetBytes(dati + "\0").Select(x => x.ToString("x2")));
            else
                return null;                                            // gli altri tipi non si scrivono
            return "Windows Registry Editor Version 5.00\r\n\r\n" +
                   $"[{radice}\\{sotto}]\r\n\"{Escape(nome)}\"={corpo}\r\n";
        }

        /// <summary>Rimette una chiave esportata in precedenza.</summary>
        public bool Importa(string file)
        {
            // Only files that pass CureDati.StaDentro are imported.
            return File.Exists(file) && CureDati.StaDentro(file) && Reg($"import \"{file}\"");
        }

        /// <summary>Se esiste un'attivita' di Windows (un percorso come \Microsoft\Windows\...).</summary>
        public bool AttivitaEsiste(string percorso) => XmlDellAttivita(percorso) != null;

        /// <summary>Il testo xml di un'attivita' oppure null, letto dallo Schedule.Service.</summary>
        private static string? XmlDellAttivita(string percorso)
        {
            try
            {
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return null;                                // servizio non registrato: non esiste
                dynamic svc = Activator.CreateInstance(t)!;
                svc.Connect();
                // Normalised to one leading backslash. "Foo\Bar" -> "\Foo\Bar": slash 4, folder
                // "\Foo", task "Bar". For "\Bar", slash is 0, so the folder is the root "\".
                string p = "\\" + (percorso ?? "").TrimStart('\\');
                int slash = p.LastIndexOf('\\');
                dynamic cartella = svc.GetFolder(slash <= 0 ? "\\" : p.Substring(0, slash));
                dynamic task = cartella.GetTask(p.Substring(slash + 1));
                // Any COM failure, including a missing task, ends in the catch and reads as "does
                // not exist".
                return (string)task.Xml;
            }
            catch { return null; }
        }

        /// <summary>Salva l'xml di un'attivita' in un file da conservare perche' un annullamento la
        /// possa rimettere.</summary>
        public bool EsportaAttivita(string percorso, string file)
        {
            string? xml = XmlDellAttivita(percorso);
            if (string.IsNullOrWhiteSpace(xml)) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, xml, new UnicodeEncoding(false, true));   // UTF-16 con BOM
                return File.Exists(file);
            }
            catch (Exception e) { Log.Warn("quarantena", $"copia dell'attivita' {percorso}: {e.Message}"); return false; }
        }

        public bool TogliAttivita(string percorso)
        {
            // Le attivita' di Windows stesso non si toccano.
            if (QuarantenaResidui.AttivitaDiWindows(percorso) || !Citabile(percorso)) return false;
            // The quote check stops the name from closing its quotes and adding arguments of its
            // own.
            return Comando("schtasks.exe", $"/delete /tn \"{percorso}\" /f", out _);
        }

        /// <summary>Rimette un'attivita' a partire dal suo xml messo da parte.</summary>
        public bool CreaAttivita(string percorso, string file)
        {
            // The xml must still be on disk and pass StaDentro, and the task name must be
            // quotable, before schtasks runs.
            if (!File.Exists(file) || !CureDati.StaDentro(file) || !Citabile(percorso)) return false;
            return Comando("schtasks.exe", $"/create /tn \"{percorso}\" /xml \"{file}\"", out _);
        }

        // ---------- servizi ----------
        public bool ServizioEsiste(string nome)
        {
            // Service names are compared without regard to case.
            try { return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, nome, StringComparison.OrdinalIgnoreCase)); }
            catch { return false; }
        }

        /// <summary>Tutto cio' che serve a ricrearlo: percorso, nome visibile, avvio.</summary>
        public (string Comando, string NomeVisibile, int Avvio)? LeggiServizio(string nome)
        {
            try
            {
                using var chiave = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + nome);
                if (chiave == null) return null;
                // Missing values fall back: ImagePath to "", DisplayName to the service name
                // itself, Start to 3.
                return ((chiave.GetValue("ImagePath", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string) ?? "",
                        (chiave.GetValue("DisplayName") as string) ?? nome,
                        Convert.ToInt32(chiave.GetValue("Start", 3)));
            }
            catch { return null; }
        }

        /// <summary>Toglie il servizio soltanto se e' fermo.</summary>
        public bool TogliServizio(string nome)
        {
            // A service that does not exist makes the constructor or Status throw, which gives
            // false.
            try { using var sc = new ServiceController(nome); if (sc.Status != ServiceControllerStatus.Stopped) return false; }
            catch { return false; }
            if (!Citabile(nome)) return false;
            return Comando("sc.exe", $"delete \"{nome}\"", out _);
        }

        public bool RimettiServizio(string nome, string comando, string nomeVisibile, int avvio, string fileReg)
        {
            if (string.IsNullOrWhiteSpace(comando) || !File.Exists(fileReg) || !CureDati.StaDentro(fileReg) || !Citabile(nome)) return false;
            // Only 2 and 4 keep their meaning. Every other start value, 0 and 1 included, is
            // recreated as demand.
            string a = avvio switch { 2 => "auto", 4 => "disabled", _ => "demand" };
            // Quotes are escaped inside binPath and dropped from the display name, so neither can
            // close its argument.
            if (!Comando("sc.exe", $"create \"{nome}\" binPath= \"{comando.Replace("\"", "\\\"")}\" DisplayName= \"{nomeVisibile.Replace("\"", "")}\" start= {a}", out _)) return false;
            // The import's result is ignored. Once the service is created, the restore counts as
            // done.
            Reg($"import \"{fileReg}\"");   // il resto della chiave del servizio, com'era
            return true;
        }

        // ---------- filesystem ----------
        public bool SpostaFile(string da, string a)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(a)!);
                // An existing target is never overwritten. The move is refused instead.
                if (File.Exists(a)) return false;
                File.Move(da, a);
                Log.Info("quarantena", $"{da} -> {a}");
                return true;
            }
            catch (Exception e) { Log.Warn("quarantena", $"spostamento {da}: {e.Message}"); return false; }
        }

        /// <summary>Toglie una cartella soltanto se e' vuota: quella con roba dentro non si tocca.</summary>
        public bool TogliCartellaVuota(string percorso)
        {
            try
            {
                // Any entry, file or folder, keeps the folder in place.
                if (Directory.Exists(percorso) && !Directory.EnumerateFileSystemEntries(percorso).Any())
                {
                    Directory.Delete(percorso);
                    return true;
                }
            }
            catch (Exception e) { Log.Warn("quarantena", $"cartella vuota {percorso}: {e.Message}"); }
            return false;
        }

        /// <summary>Toglie la chiave soltanto se e' vuota (niente valori, niente chiavi di sotto) e sta
        /// sotto SOFTWARE, mai SOFTWARE\WOW6432Node stessa.</summary>
        public bool TogliChiaveVuota(string chiaveCompleta)
        {
            var (radice, sotto) = Dividi(chiaveCompleta);
            // A trailing backslash is trimmed before the checks, so "SOFTWARE\WOW6432Node\" is
            // also caught.
            string s = (sotto ?? "").TrimEnd('\\');
            if (radice == null || !s.StartsWith("SOFTWARE\\", StringComparison.OrdinalIgnoreCase)
                || s.Equals(@"SOFTWARE\WOW6432Node", StringComparison.OrdinalIgnoreCase)
                || s.Split('\\').Length < 2) return false;
            try
            {
                // An empty key means no values and no subkeys. A key that cannot be opened is left
                // alone.
                using (var kk = radice.OpenSubKey(s)) { if (kk == null || kk.SubKeyCount > 0 || kk.ValueCount > 0) return false; }
                // With throwOnMissingSubKey false, a key removed meanwhile causes no error.
                radice.DeleteSubKey(s, false);
                Log.Info("quarantena", $"chiave rimasta vuota tolta: {chiaveCompleta}");
                return true;
            }
            catch (Exception e) { Log.Warn("quarantena", $"chiave vuota {chiaveCompleta}: {e.Message}"); return false; }
        }

        public bool CreaCartella(string percorso)
        {
            // An empty path reports success without creating anything.
            try { if (percorso.Length > 0) Directory.CreateDirectory(percorso); return true; }
            catch { return false; }
        }

        // ---------- utilita' ----------
        /// <summary>Un valore da mettere tra virgolette su una riga di comando: non deve poterne uscire.</summary>
        private static bool Citabile(string? valore) => (valore ?? "").IndexOf('"') < 0;

        // Un comando di sistema, aspettato e con il suo stdout, con un tetto di 30 secondi.
        private static bool Comando(string exe, string argomenti, out string uscita)
        {
            uscita = "";
            try
            {
                // The exe is always taken from the System folder, never found through PATH.
                var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe), argomenti)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                using var p = Process.Start(psi);
                if (p == null) return false;
                var flusso = p.StandardOutput.ReadToEndAsync();              // va letto mentre gira, o un output grosso riempie il buffer e lo blocca
                // On timeout the process is killed and the call fails, even if it would have
                // succeeded later.
                if (!p.WaitForExit(30_000)) { try { p.Kill(); } catch { } return false; }
                uscita = flusso.GetAwaiter().GetResult();
                // Success is judged by the exit code alone. The captured output is not checked.
                return p.ExitCode == 0;
            }
            catch (Exception e) { Log.Warn("quarantena", $"{exe} {argomenti}: {e.Message}"); return false; }
        }

        public bool ChiaveEsiste(string chiaveCompleta)
        {
            var (radice, sotto) = Dividi(chiaveCompleta);
            try
            {
                using var chiave = radice?.OpenSubKey(sotto);
                return chiave != null;
            }
            catch { return false; }
        }

        /// <summary>HKEY_LOCAL_MACHINE\SOFTWARE... -> (LocalMachine, SOFTWARE...)</summary>
        private static (RegistryKey? radice, string sotto) Dividi(string c)
        {
            int p = (c ?? "").IndexOf('\\');
            // Covers no backslash at all (-1) and a leading one (0): no root, no subkey.
            if (p <= 0) return (null, "");
            string r = c[..p].ToUpperInvariant();
            // "HKLM\SOFTWARE\X" -> (LocalMachine, "SOFTWARE\X"). An unknown root gives null but
            // keeps the subkey text.
            return (r is "HKEY_LOCAL_MACHINE" or "HKLM" ? Registry.LocalMachine
                  : r is "HKEY_CURRENT_USER" or "HKCU" ? Registry.CurrentUser : null, c[(p + 1)..]);
        }

        private static bool Reg(string argomenti)
        {
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe"), argomenti)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(psi);
                if (p == null) return false;
                // Same 30-second limit as Comando. The output is redirected but never read.
                if (!p.WaitForExit(30_000)) { try { p.Kill(); } catch { } return false; }
                return p.ExitCode == 0;
            }
            catch (Exception e) { Log.Warn("quarantena", $"reg {argomenti}: {e.Message}"); return false; }
        }
    }
}
