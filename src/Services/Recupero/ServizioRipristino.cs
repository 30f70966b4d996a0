/*
 * Copies chosen recovered files into a destination folder, checks them and writes a log next to
 * them. The public Ripristina first sums the bytes to be written and asks RegoleDiSicurezza
 * whether the destination may receive them, then handles the files one at a time through the
 * private Ripristina, which fills a RigaEsitoRipristino that the caller folds into the
 * EsitoRipristino totals. Content comes from a file on disk, from bytes held in memory, or from
 * tracts read off the volume, with unreadable parts written as zeros. Every path is checked
 * against the source drive before anything is written, and Libero gives each new file a name that
 * is not taken yet. ScriviIlRegistro runs at the end, and also when a stop is requested.
 */
using System.Globalization;
using System.IO;
using System.Text;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services.Recupero;

/// <summary>Esito del ripristino di un singolo file: una riga del riepilogo.</summary>
public sealed class RigaEsitoRipristino
{
    public string Nome { get; set; } = "";
    public string PercorsoOriginale { get; set; } = "";
    public OrigineRitrovamento Origine { get; set; } = OrigineRitrovamento.VoceCancellata;
    public string Destinazione { get; set; } = "";
    public long ByteScritti { get; set; }
    /// <summary>
    /// Starts as the declared size, then is raised to the source file's length when that is larger,
    /// or set to the copied total for folders.
    /// </summary>
    public long ByteAttesi { get; set; }
    public EsitoFile Esito { get; set; }
    /// <summary>
    /// Stays null when verification is off or the file was skipped.
    /// </summary>
    public IntegritaFile? Integrita { get; set; }
    public string Motivo { get; set; } = "";
}

/// <summary>Il recupero è stato fermato: porta con sé l'esito della parte già fatta.</summary>
public sealed class RecuperoInterrottoException : OperationCanceledException
{
    /// <summary>
    /// Carries the totals gathered so far, so the caller can still show what was saved before the
    /// stop.
    /// </summary>
    public RecuperoInterrottoException(EsitoRipristino esito) : base("recupero interrotto") => Esito = esito;
    public EsitoRipristino Esito { get; }
}

/// <summary>Come è andato il ripristino di un file.</summary>
public enum EsitoFile
{
    /// <summary>Tornato intero.</summary>
    Riuscito,
    /// <summary>Scritto, ma incompleto o non apribile.</summary>
    Parziale,
    Fallito,
    /// <summary>Non copiato: non c'era niente da scrivere.</summary>
    Saltato,
}

/// <summary>
/// Riporta i file scelti in una cartella di un ALTRO disco: copia il contenuto da dove sta (il
/// Cestino, la scheda della tabella dei file o i tratti sul volume), ne controlla l'integrità e
/// lascia accanto un registro. Prima di ogni scrittura valgono le regole di sicurezza: nulla
/// sull'unità di origine.
/// </summary>
public sealed class ServizioRipristino
{
    /// <summary>
    /// When the name is taken, Libero turns it into "Registro del recupero (2).txt" and so on.
    /// </summary>
    public const string NomeRegistro = "Registro del recupero.txt";
    /// <summary>
    /// Tracts are read and written in blocks of 1 MiB.
    /// </summary>
    private const int ByteBlocco = 1024 * 1024;

    public EsitoRipristino Ripristina(ILettoreVolume? lettore, string radiceOrigine, IList<FileRecuperabile> file,
        string cartellaDestinazione, OpzioniRipristino? opzioni = null,
        IProgress<AvanzamentoRipristino>? avanzamento = null, CancellationToken annulla = default)
    {
        opzioni ??= new OpzioniRipristino();
        file ??= new List<FileRecuperabile>();
        long richiesti = 0;
        // Negative available sizes count as zero, so the space check never sees a total smaller
        // than the real one.
        foreach (var f in file) richiesti += Math.Max(0, f.ByteDisponibili);
        // The check runs before any file is touched, so a refused destination leaves nothing
        // written.
        var regole = RegoleDiSicurezza.VerificaDestinazione(radiceOrigine, cartellaDestinazione, richiesti);
        if (!regole.Consentito) throw new RegolaDiSicurezzaException(regole.Motivo, regole.Spiegazione);

        var esito = new EsitoRipristino { CartellaDestinazione = cartellaDestinazione };
        for (int i = 0; i < file.Count; i++)
        {
            var f = file[i];
            // A stop is seen here and not inside the catch below: a file cut short is counted as
            // failed, and the next pass through the loop writes the log and throws with the files
            // not yet started counted as skipped.
            if (annulla.IsCancellationRequested)
            {
                esito.Saltati += file.Count - i;
                esito.Avviso = Loc.T("Recupero interrotto: {0} file salvati prima di fermarsi.", "Recovery stopped: {0} files saved before stopping.", esito.Riusciti + esito.Parziali);
                ScriviIlRegistro(esito, radiceOrigine, opzioni);
                throw new RecuperoInterrottoException(esito);
            }
            // Unlike a stop, a disconnected drive ends the loop normally, so the closing progress
            // report and the log are still written and the result is returned.
            if (lettore != null && lettore.Scollegata)
            {
                esito.Saltati += file.Count - i;
                esito.Avviso = Loc.T("Il disco si è scollegato durante il recupero: i file che restavano non sono stati salvati. Ricollegalo e ripeti il recupero.",
                    "The drive was disconnected during recovery: the remaining files weren't saved. Reconnect it and recover again.");
                break;
            }
            // Percentuale counts the files done before this one, e.g. the 4th of 12 files (i = 3)
            // is reported as 25.
            avanzamento?.Report(new AvanzamentoRipristino
            {
                Fatti = i, Totali = file.Count, FileCorrente = f.Nome,
                Percentuale = i * 100.0 / file.Count, ByteScritti = esito.ByteScritti,
            });

            var riga = new RigaEsitoRipristino
            {
                Nome = f.Nome, PercorsoOriginale = f.PercorsoOriginale, Origine = f.Origine, ByteAttesi = f.Dimensione,
            };
            esito.Righe.Add(riga);
            // Safety-rule violations stop the whole run; any other error marks only this file as
            // failed and the loop goes on.
            try { Ripristina(f, lettore, radiceOrigine, cartellaDestinazione, opzioni, riga, annulla); }
            catch (RegolaDiSicurezzaException) { throw; }
            catch (OperationCanceledException)
            {
                riga.Esito = EsitoFile.Fallito;
                riga.Motivo = Loc.T("Interrotto a metà.", "Stopped halfway.");
                esito.Falliti++;
                // Continue skips the byte total and the counters below, because Falliti has
                // already been increased here.
                continue;
            }
            catch (Exception ex)
            {
                riga.Esito = EsitoFile.Fallito;
                riga.Motivo = ex.Message;
            }
            esito.ByteScritti += riga.ByteScritti;
            switch (riga.Esito)
            {
                case EsitoFile.Riuscito: esito.Riusciti++; break;
                case EsitoFile.Parziale: esito.Parziali++; break;
                case EsitoFile.Fallito: esito.Falliti++; break;
                default: esito.Saltati++; break;
            }
            switch (riga.Integrita)
            {
                case IntegritaFile.Integro: esito.Integri++; break;
                case IntegritaFile.Troncato: esito.Troncati++; break;
                case IntegritaFile.Illeggibile: esito.Illeggibili++; break;
                // No integrity result counts as unverified only for files marked whole; partial,
                // failed and skipped files add nothing here.
                default: if (riga.Esito == EsitoFile.Riuscito) esito.NonVerificati++; break;
            }
        }
        avanzamento?.Report(new AvanzamentoRipristino
        {
            Fatti = file.Count, Totali = file.Count, Percentuale = 100, ByteScritti = esito.ByteScritti,
        });
        ScriviIlRegistro(esito, radiceOrigine, opzioni);
        return esito;
    }

    private static void Ripristina(FileRecuperabile f, ILettoreVolume? lettore, string radiceOrigine,
        string cartellaDestinazione, OpzioniRipristino opzioni, RigaEsitoRipristino riga, CancellationToken annulla)
    {
        // Overwritten or vanished content is written only when the options ask for it.
        bool perso = f.Stato == StatoRecupero.Sovrascritto || f.ContenutoSvanito;
        // A non-folder with a declared size but no available bytes, no source file and no bytes in
        // memory has nothing to copy and is skipped whatever the options say.
        bool senzaDati = !f.Cartella && f.Dimensione > 0 && f.ByteDisponibili <= 0 && string.IsNullOrEmpty(f.FileSorgente)
            && f.ContenutoResidente is not { Length: > 0 };
        if ((perso && !opzioni.IncludiSovrascritti) || senzaDati)
        {
            riga.Esito = EsitoFile.Saltato;
            riga.Motivo = Loc.T("Il contenuto di questo file non c’è più.", "This file's content is gone.");
            return;
        }

        string cartella = cartellaDestinazione;
        // Each piece of the original folder becomes a subfolder of the destination, cleaned the
        // same way as file names.
        if (opzioni.RicostruisciCartelle)
            foreach (string pezzo in OrigineDelFile.Pezzi(OrigineDelFile.CartellaUmana(f.PercorsoOriginale)))
                cartella = Path.Combine(cartella, Pulito(pezzo));
        string nome = Pulito(f.Nome);
        if (nome.Length == 0) nome = "recuperato";
        // An extension is added only when the type came from the content and the name has none,
        // e.g. "recuperato" with Estensione "jpg" becomes "recuperato.jpg".
        if (!f.Cartella && f.TipoDalContenuto && TipiFile.Estensione(nome).Length == 0 && f.Estensione.Length > 0)
            nome += "." + f.Estensione;
        string destinazione = Path.Combine(cartella, nome);
        // Una cartella senza contenuto da copiare si ricrea, e se c'è già va bene quella.
        if (!f.Cartella || !string.IsNullOrEmpty(f.FileSorgente) || File.Exists(destinazione)) destinazione = Libero(destinazione);
        riga.Destinazione = destinazione;

        // The check comes before CreateDirectory, so not even an empty folder is created on the
        // source drive.
        RegoleDiSicurezza.VietaScritturaSullOrigine(radiceOrigine, destinazione);
        Directory.CreateDirectory(cartella);
        if (f.Cartella)
        {
            Directory.CreateDirectory(destinazione);
            if (Directory.Exists(f.FileSorgente)) riga.ByteScritti = CopiaCartella(f.FileSorgente, destinazione, radiceOrigine, annulla);
            // For folders the expected size is whatever was copied, so a folder copied without
            // error always counts as whole.
            riga.ByteAttesi = riga.ByteScritti;
            riga.Esito = EsitoFile.Riuscito;
            return;
        }

        bool buchi = false;
        // CreateNew makes the call fail rather than replace a file that appeared after Libero
        // chose the name.
        using (var scritto = new FileStream(destinazione, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            if (!string.IsNullOrEmpty(f.FileSorgente))
            {
                using var sorgente = new FileStream(f.FileSorgente, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                sorgente.CopyTo(scritto);
                riga.ByteScritti = scritto.Length;
                riga.ByteAttesi = Math.Max(riga.ByteAttesi, sorgente.Length);
            }
            else if (f.ContenutoResidente is { Length: > 0 } dentro)
            {
                scritto.Write(dentro, 0, dentro.Length);
                riga.ByteScritti = dentro.Length;
            }
            else
            {
                var buffer = new byte[ByteBlocco];
                foreach (var t in f.Tratti)
                {
                    for (long fatto = 0; fatto < t.Lunghezza;)
                    {
                        annulla.ThrowIfCancellationRequested();
                        // A 2.5 MiB tract is written as blocks of 1 MiB, 1 MiB and 0.5 MiB.
                        int quanti = (int)Math.Min(ByteBlocco, t.Lunghezza - fatto);
                        int letti = 0;
                        if (!t.Mancante && lettore != null)
                        {
                            Array.Clear(buffer, 0, quanti);
                            LettureVolume.Blocco(lettore, t.Posizione + fatto, quanti, out letti).CopyTo(buffer, 0);
                        }
                        else Array.Clear(buffer, 0, quanti);
                        // Quello che non si legge (un buco, una lettura corta) resta a zero.
                        if (letti < quanti) buchi = true;
                        scritto.Write(buffer, 0, quanti);
                        // Only bytes actually read are counted, while the file grows by the whole
                        // block, so a file with holes ends with ByteScritti below its length.
                        riga.ByteScritti += letti;
                        fatto += quanti;
                    }
                }
            }
        }

        if (opzioni.VerificaIntegrita)
        {
            var controllo = Integrita.ControlloIntegrita.VerificaFile(destinazione);
            riga.Integrita = controllo.Esito;
            // The note from the integrity check can be replaced below by the incompleteness
            // message.
            if (controllo.Nota.Length > 0) riga.Motivo = controllo.Nota;
        }
        bool completo = !buchi && riga.ByteScritti >= riga.ByteAttesi;
        bool nonSiApre = riga.Integrita is IntegritaFile.Troncato or IntegritaFile.Illeggibile;
        // Whole means no holes, at least the expected bytes, and an integrity result that is
        // neither truncated nor unreadable; anything else is partial.
        riga.Esito = completo && !nonSiApre ? EsitoFile.Riuscito : EsitoFile.Parziale;
        if (!completo)
            riga.Motivo = Loc.T("Recuperati {0} su {1}: il resto non c’era più.", "Recovered {0} of {1}: the rest was gone.",
                RegoleDiSicurezza.Misura(riga.ByteScritti), RegoleDiSicurezza.Misura(riga.ByteAttesi));
    }

    private static long CopiaCartella(string da, string a, string radiceOrigine, CancellationToken annulla)
    {
        long byteCopiati = 0;
        foreach (string sorgente in Directory.EnumerateFiles(da, "*", SearchOption.AllDirectories))
        {
            annulla.ThrowIfCancellationRequested();
            string dove = Path.Combine(a, Path.GetRelativePath(da, sorgente));
            RegoleDiSicurezza.VietaScritturaSullOrigine(radiceOrigine, dove);
            Directory.CreateDirectory(Path.GetDirectoryName(dove)!);
            // With overwrite off an existing file makes the copy throw, and the caller then marks
            // the whole folder as failed.
            File.Copy(sorgente, dove, overwrite: false);
            byteCopiati += new FileInfo(dove).Length;
        }
        return byteCopiati;
    }

    /// <summary>Un nome che si può scrivere: i caratteri vietati diventano "_".</summary>
    private static string Pulito(string nome)
    {
        // Control characters and the characters Windows forbids in names become "_"; trailing dots
        // and spaces are then removed, e.g. " a:b. " becomes "a_b".
        var sb = new StringBuilder((nome ?? "").Trim());
        for (int i = 0; i < sb.Length; i++)
            if (sb[i] < ' ' || "<>:\"/\\|?*".IndexOf(sb[i]) >= 0) sb[i] = '_';
        return sb.ToString().TrimEnd('.', ' ');
    }

    /// <summary>Il percorso, o uno accanto con "(2)", "(3)"… se c'è già: non si scrive mai sopra.</summary>
    private static string Libero(string percorso)
    {
        // Both files and folders count as taken, since either would block the new name.
        if (!File.Exists(percorso) && !Directory.Exists(percorso)) return percorso;
        string cartella = Path.GetDirectoryName(percorso) ?? "";
        string radice = Path.GetFileNameWithoutExtension(percorso);
        string estensione = Path.GetExtension(percorso);
        for (int n = 2; ; n++)
        {
            // "foto.jpg" becomes "foto (2).jpg", then "foto (3).jpg", until a name is free.
            string altro = Path.Combine(cartella, $"{radice} ({n}){estensione}");
            if (!File.Exists(altro) && !Directory.Exists(altro)) return altro;
        }
    }

    /// <summary>Il registro accanto ai file: cosa è tornato, da dove, e com'è andata.</summary>
    private static void ScriviIlRegistro(EsitoRipristino esito, string radiceOrigine, OpzioniRipristino opzioni)
    {
        // Without any row there is nothing to log, e.g. when a stop comes before the first file.
        if (!opzioni.ScriviRegistro || esito.Righe.Count == 0) return;
        try
        {
            string percorso = Libero(Path.Combine(esito.CartellaDestinazione, NomeRegistro));
            // Safety violations are thrown again below, while any other error in writing the log
            // leaves the recovered files and the result untouched.
            RegoleDiSicurezza.VietaScritturaSullOrigine(radiceOrigine, percorso);
            var sb = new StringBuilder();
            sb.AppendLine(Loc.T("Recupero del {0}", "Recovery of {0}", DateTime.Now.ToString("g", CultureInfo.CurrentCulture)));
            foreach (var r in esito.Righe)
            {
                string come = r.Esito switch
                {
                    EsitoFile.Riuscito => Loc.T("intero", "whole"),
                    EsitoFile.Parziale => Loc.T("incompleto", "incomplete"),
                    EsitoFile.Fallito => Loc.T("non riuscito", "failed"),
                    _ => Loc.T("saltato", "skipped"),
                };
                // Each line reads as name — origin — outcome, followed by the destination and the
                // reason when they are present.
                sb.Append(r.Nome).Append(" — ").Append(OrigineDelFile.PerLaRicevuta(r.PercorsoOriginale, r.Origine))
                  .Append(" — ").Append(come);
                if (r.Destinazione.Length > 0) sb.Append(" → ").Append(r.Destinazione);
                if (r.Motivo.Length > 0) sb.Append(" (").Append(r.Motivo).Append(')');
                sb.AppendLine();
            }
            File.WriteAllText(percorso, sb.ToString(), Encoding.UTF8);
            // Registro is set only after the write succeeds, so it stays empty when no log was
            // written.
            esito.Registro = percorso;
        }
        catch (RegolaDiSicurezzaException) { throw; }
        catch { /* il registro non è il recupero: i file restano */ }
    }
}
