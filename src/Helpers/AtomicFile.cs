using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Scrive un file di configurazione in modo da non lasciarlo mai a metà.
    ///
    /// Si scrive su un file temporaneo accanto all'originale e poi lo si sostituisce:
    /// chi legge vede o il vecchio intero o il nuovo intero — mai metà. Se la
    /// sostituzione con riserva non va, si ricade su una copia meno pulita ma ancora integra.
    /// </summary>
    public static class AtomicFile
    {
        /// <summary>Gancio per i collaudi: chiamato a ogni scrittura, per dire di che file si tratta.</summary>
        internal static Action<string> ScritturaSulFiloGrafico;

        /// <summary>
        /// Quante volte ritentare quando qualcun altro tiene il file in mano (l'antivirus,
        /// un altro salvataggio partito un attimo prima), e quanto aspettare fra un tentativo e l'altro.
        /// </summary>
        internal const int TentativiSeOccupato = 8;
        /// <summary>
        /// Eight attempts 125 ms apart means at most seven waits, about 875 ms, before the save is
        /// given up.
        /// </summary>
        internal const int AttesaSeOccupatoMs = 125;

        /// <summary>La riserva di <paramref name="path"/>: l'ultimo salvataggio riuscito.</summary>
        public static string Riserva(string path) => path + ".bak";

        /// <summary>
        /// Scrive il testo su <paramref name="path"/> senza lasciare il file a metà.
        /// Restituisce true se si è salvato, false se l'operazione ha fallito.
        /// </summary>
        public static bool WriteAllText(string path, string content) => WriteAllText(path, content, conRiserva: false);

        /// <summary>
        /// Come sopra, tenendo anche la copia <see cref="Riserva"/> del salvataggio
        /// precedente — la polizza che <see cref="LetturaSicura"/> usa per tornare indietro.
        /// </summary>
        public static bool WriteAllText(string path, string content, bool conRiserva)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            SegnalaSeSulFiloGrafico(path);

            // A random 8-character suffix keeps two concurrent saves of the same file from sharing
            // a temporary name; CreateNew below fails rather than reuse one.
            var tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            try
            {
                // Same directory as the target, so the final move is a rename on the same volume
                // rather than a cross-volume copy.
                var cartella = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(cartella))
                    Directory.CreateDirectory(cartella);

                // UTF-8 without BOM; null content writes an empty file rather than failing.
                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content ?? "");
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flushed to disk before the swap, so a crash after the rename cannot leave
                    // the new name pointing at unwritten data.
                    fs.Flush(flushToDisk: true);
                }

                // Only the swap is retried; the temporary file is written once. The filter lets
                // the last attempt's exception, or any other type, fall through to the outer
                // cleanup.
                for (int tentativo = 1; ; tentativo++)
                {
                    try
                    {
                        Sostituisci(tmp, path, conRiserva);
                        return true;
                    }
                    catch (Exception exLotta) when (tentativo < TentativiSeOccupato && (exLotta is IOException || exLotta is UnauthorizedAccessException) && File.Exists(tmp))
                    {
                        Thread.Sleep(AttesaSeOccupatoMs);
                    }
                }
            }
            catch
            {
                // On any failure the temporary file is removed and the original is left untouched;
                // a failing delete is ignored so false is still returned.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Sul filo grafico avvisa il gancio dei collaudi e annota nel diario, una sola volta
        /// per file, che lì si è scritto.
        /// </summary>
        private static void SegnalaSeSulFiloGrafico(string path)
        {
            if (!FiloGrafico.SonoQui) return;
            ScritturaSulFiloGrafico?.Invoke(path);
            // TryAdd makes the log line appear once per path per process, case-insensitively,
            // while the test hook fires on every write.
            if (_giaSegnalati.TryAdd(path, 0))
                BraleTra.Services.Log.Info("disco", "scrittura sul filo grafico: " + Path.GetFileName(path));
        }

        private static readonly ConcurrentDictionary<string, byte> _giaSegnalati
            = new(StringComparer.OrdinalIgnoreCase);

        private static void Sostituisci(string tmp, string path, bool conRiserva)
        {
            // The backup is only made when an original exists; on first save there is nothing to
            // preserve.
            if (conRiserva && File.Exists(path))
            {
                try
                {
                    // (nuovo, vecchio→riserva): l'originale passa alla riserva nella stessa sostituzione.
                    File.Replace(tmp, path, Riserva(path), ignoreMetadataErrors: true);
                    // File.Replace swaps content and backup in one step, so both the new file and
                    // the previous version exist afterwards.
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
                {
                    // La sostituzione non è riuscita: la riserva si scrive a parte,
                    // con un'ordinaria copia.
                    try { File.Copy(path, Riserva(path), overwrite: true); } catch { }
                }
            }
            // Reached without backup, or after the copied backup. The overwrite move replaces the
            // target in one rename, so readers still never see half a file.
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>
    /// Risultato d'una lettura, perché il chiamante possa distinguere «non c'era»
    /// da «c'era ma non l'ho capito».
    /// </summary>
    public sealed class EsitoLettura<T>
    {
        public StatoLettura Stato { get; init; }
        public T Valore { get; init; }

        /// <summary>
        /// Se il chiamante può riscrivere il file: non quando è bloccato, perché lì
        /// il file c'è ma adesso non si apre.
        /// </summary>
        public bool SiPuoScrivere => Stato != StatoLettura.Bloccato;
    }

    /// <summary>
    /// Read counterpart of AtomicFile: distinguishes missing, locked, unreadable and recovered
    /// files so callers never overwrite data they failed to load.
    /// </summary>
    public static class LetturaSicura
    {
        /// <summary>Gancio per i collaudi: chiamato a ogni lettura, per dire di che file si tratta.</summary>
        internal static Action<string> LetturaSulFiloGrafico;

        /// <summary>
        /// Legge un file e lo interpreta, senza mai confondere «non c'è» con «è illeggibile».
        ///
        /// Un guasto di lettura non è la stessa cosa d'un primo avvio: chi riscrive una lista
        /// vuota sopra un file che non è riuscito a leggere perde tutto.
        ///
        /// Il giro: prova il file; se non c'è prova la copia di riserva; se il file c'è ma
        /// non si apre, riprova aspettando che chi lo tiene molli la presa, e se resta bloccato
        /// lo lascia stare; se si apre ma non si capisce, lo mette da parte e ripiega sulla
        /// copia di riserva. <paramref name="interpreta"/> restituisce <c>null</c> se il
        /// contenuto non si capisce.
        /// </summary>
        public static EsitoLettura<T> Leggi<T>(string path, Func<string, T> interpreta, string cosa) where T : class
        {
            if (FiloGrafico.SonoQui) LetturaSulFiloGrafico?.Invoke(path);

            var riserva = AtomicFile.Riserva(path);
            try
            {
                if (!File.Exists(path))
                {
                    if (!File.Exists(riserva))
                        return new EsitoLettura<T> { Stato = StatoLettura.Assente };

                    // Main file missing: try the backup left by a save with backup.
                    var valoreRiserva = ProvaAInterpretare(riserva, interpreta, out var brRiserva);
                    if (valoreRiserva != null)
                    {
                        // Il file principale manca ma la riserva è buona: la si rimette al suo posto.
                        try { File.Copy(riserva, path, overwrite: false); } catch { }
                        Services.Log.Warn("dati", $"{cosa}: file principale assente, ripreso dalla copia di riserva.");
                        return new EsitoLettura<T> { Stato = StatoLettura.RecuperatoDallaRiserva, Valore = valoreRiserva };
                    }
                    // A locked backup is reported as Bloccato, so the caller does not write a
                    // fresh file over data that may still be readable later.
                    return new EsitoLettura<T> { Stato = brRiserva ? StatoLettura.Bloccato : StatoLettura.Assente };
                }

                bool bloccato;
                var valore = ProvaAInterpretare(path, interpreta, out bloccato);
                if (valore != null)
                    return new EsitoLettura<T> { Stato = StatoLettura.Letto, Valore = valore };

                // Locked means retried and still held by another process; the content may be
                // intact, so nothing is moved or rewritten.
                if (bloccato)
                {
                    // C'è, intatto probabilmente, ma adesso non riesco a leggerlo:
                    // non lo tocco, e il chiamante non deve riscriverci sopra.
                    Services.Log.Warn("dati", $"{cosa}: il file c'e' ma adesso non si apre; non lo riscrivo.");
                    return new EsitoLettura<T> { Stato = StatoLettura.Bloccato };
                }

                // Il file c'è ma non si capisce: lo si mette da parte e si prova la riserva.
                var itaMessaDa = MettiDaParte(path);
                Services.Log.Warn("dati", $"{cosa}: file illeggibile, messo da parte come {Path.GetFileName(itaMessaDa)}.");
                if (File.Exists(riserva))
                {
                    var valoreRiserva = ProvaAInterpretare(riserva, interpreta, out _);
                    if (valoreRiserva != null)
                    {
                        // Here the main file was just moved away, so the restored backup may
                        // overwrite whatever is left, including a copy that stayed when the move
                        // failed.
                        try { File.Copy(riserva, path, overwrite: true); } catch { }
                        Services.Log.Warn("dati", $"{cosa}: ripreso dalla copia di riserva (l'ultimo salvataggio prima del guasto).");
                        return new EsitoLettura<T> { Stato = StatoLettura.RecuperatoDallaRiserva, Valore = valoreRiserva };
                    }
                }
                // Neither file usable: the damaged one is set aside and the caller may write anew.
                return new EsitoLettura<T> { Stato = StatoLettura.MessoDaParte };
            }
            catch (Exception ex)
            {
                Services.Log.Warn("dati", $"{cosa}: lettura non riuscita ({ex.Message}); non lo riscrivo.");
                // Any unexpected failure counts as locked, which forbids rewriting: losing a save
                // is preferred to wiping data that could not be read.
                return new EsitoLettura<T> { Stato = StatoLettura.Bloccato };
            }
        }

        /// <summary>
        /// Apre il file e prova a interpretarlo. <paramref name="bloccato"/> distingue i due
        /// casi in cui non si è cavato nulla: il file lo tiene qualcun altro (antivirus,
        /// sincronizzazione) — e allora è bloccato — oppure il contenuto non si capisce.
        /// </summary>
        private static T ProvaAInterpretare<T>(string path, Func<string, T> interpreta, out bool bloccato) where T : class
        {
            bloccato = false;
            string testo = "";
            // Up to three reads with 150 ms pauses, about 300 ms total; on the UI thread the first
            // failure already counts as locked.
            for (int tentativo = 0; ; tentativo++)
            {
                try
                {
                    testo = File.ReadAllText(path);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // File o cartella spariti nel frattempo: non è bloccato, non c'è.
                    if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return null;

                    // Chi tiene il file di solito lo molla presto: due nuovi tentativi, poi
                    // lo si dà per bloccato. Sul filo grafico non si aspetta.
                    if (tentativo >= 2 || FiloGrafico.SonoQui) { bloccato = true; return null; }
                    Thread.Sleep(150);
                    continue;
                }
                break;
            }
            // A throwing interpreter is treated like one returning null: content not understood,
            // not locked.
            try { return interpreta(testo); }
            catch { return null; }
        }

        /// <summary>
        /// Mette il file da parte con un nome col marcatore di guasto e l'ora; se lo spostamento
        /// non riesce, ne fa una copia.
        /// </summary>
        internal static string MettiDaParte(string path)
        {
            var cartella = Path.GetDirectoryName(path) ?? "";
            var nomeBase = Path.GetFileNameWithoutExtension(path);
            var estensione = Path.GetExtension(path);
            var itaMessaDa = Path.Combine(cartella, $"{nomeBase}.guasto-{DateTime.Now:yyyyMMdd-HHmmss}{estensione}");
            // If a name with the same second already exists, a counter from 2 is appended:
            // "x.guasto-20250101-120000-2.json" style.
            for (int n = 2; File.Exists(itaMessaDa); n++)
                itaMessaDa = Path.Combine(cartella, $"{nomeBase}.guasto-{DateTime.Now:yyyyMMdd-HHmmss}-{n}{estensione}");
            // Move first so the bad file stops being read; a copy is the fallback, leaving the
            // original in place.
            try { File.Move(path, itaMessaDa); }
            catch { try { File.Copy(path, itaMessaDa); } catch { } }
            return itaMessaDa;
        }
    }
}
