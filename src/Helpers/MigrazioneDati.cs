using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BraleTra.Helpers;

/// <summary>
/// Porta i dati di BraleTra dalla vecchia cartella a quella protetta, una volta sola.
///
/// La copia si prepara accanto, si verifica file per file e poi prende il posto della
/// cartella nuova in un solo passo; un file segno dice che il trasloco e' fatto. La vecchia
/// cartella si mette da parte e si toglie a una corsa successiva.
///
/// Isolata e fuori dalla UI per poterla provare.
/// </summary>
public static class MigrazioneDati
{
    /// <summary>Il nome della cartella dei dati sia prima sia dopo il trasloco.</summary>
    public const string NomeCartella = "Dati";

    /// <summary>Dove si prepara il trasloco: appena la copia e' finita e verificata, la cartella
    /// vera ne viene sostituita in un solo passo, cosi' la copia non resta mai a meta'.</summary>
    public const string NomeArrivo = "Dati.in-arrivo";

    /// <summary>Il segno con cui si sa che il trasloco e' filato liscio e non va fatto di nuovo.
    /// Si scrive dentro la cartella, cosi' la vecchia si distingue dalla nuova cartella vuota
    /// che un'app comunque avviata riempie prima ancora di chiamare qui.</summary>
    public const string FileSegno = "spostamento-dati.txt";

    /// <summary>Il nome sotto cui una vecchia cartella dati messa da parte riaffiora: il client del
    /// launcher la toglie se la incontra. Il nome nasce nel launcher, che e' compilato a parte e
    /// non vede questo file.</summary>
    public const string PrefissoMessaDaParte = "BraleTra.spostato-";

    /// <summary>Dove si scrive, dentro il file segno, il posto in cui la vecchia cartella dati e'
    /// stata messa da parte: da li' si toglie davvero, alla corsa successiva.</summary>
    private const string ChiaveMessaDaParte = "messa-da-parte=";

    /// <summary>Il segno che la copia vecchia e' gia' stata tolta: la si cerca una volta sola,
    /// non a ogni avvio dell'app.</summary>
    private const string ChiaveTolta = "copia-vecchia-tolta=";

    /// <summary>Cambia nome a una cartella; l'errore si legge con GetLastWin32Error.</summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string da, string a, uint flag);

    /// <summary>
    /// Dice dove stanno i dati: nella cartella protetta se il trasloco riesce o e' gia' fatto,
    /// altrimenti nella vecchia.
    /// </summary>
    /// <remarks>
    /// Un solo processo alla volta fa il trasloco; chi non ottiene il blocco usa la cartella
    /// nuova solo se ne trova il segno.
    /// </remarks>
    public static string Risolvi(string vecchia, Func<string> madreSicura, List<string> note)
    {
        // Any failure or null from the callback leaves this empty, and an empty root always keeps
        // the data in the old folder without touching anything.
        var madre = "";
        try { madre = madreSicura() ?? ""; }
        catch (Exception e) { note.Add("cartella protetta non preparata: " + e.Message); }

        if (madre.Length == 0)
        {
            note.Add("cartella protetta non disponibile: i dati restano in " + vecchia);
            return vecchia;
        }

        // Un mutex per cartella protetta ("Global", valido per tutte le sessioni):
        // il primo processo fa il trasloco, gli altri aspettano e poi guardano il segno.
        var nome = @"Global\BraleTra-Dati-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(madre.ToLowerInvariant())))[..16];
        Mutex? mutex = null; var preso = false;
        // An abandoned mutex still grants ownership, so a crashed earlier run does not block the
        // move; a timeout after two minutes leaves preso false.
        try { mutex = new Mutex(false, nome); try { preso = mutex.WaitOne(TimeSpan.FromMinutes(2)); } catch (AbandonedMutexException) { preso = true; } }
        catch (Exception e) { note.Add("blocco fra processi non disponibile: " + e.Message); }

        try
        {
            // Only a process that created the mutex but did not get it within the wait ends up
            // here; if the mutex itself could not be created, the move runs without the lock.
            if (mutex != null && !preso)
            {
                var dir = Path.Combine(madre, NomeCartella);
                return File.Exists(Path.Combine(dir, FileSegno)) ? dir : vecchia; // gia' fatto da chi tiene il blocco
            }
            // The lock is held for the whole move, including the clean-up of an earlier
            // moved-aside copy.
            return Esegui(vecchia, madre, note).Cartella;
        }
        finally { if (preso) try { mutex!.ReleaseMutex(); } catch { } mutex?.Dispose(); }
    }

    /// <summary>Esito di una corsa di trasloco, per registrarlo negli appunti di avvio.</summary>
    public enum Esito { NienteDaSpostare, Spostati, GiaFatto, Fallito }

    /// <summary>Cosa è successo e dove stanno i dati alla fine.</summary>
    public readonly record struct Risultato(Esito Esito, string Cartella);

    /// <summary>Esegue il trasloco una volta sola e ne scrive il segno.</summary>
    public static Risultato Esegui(string vecchia, string madre, List<string> note)
    {
        var nuova = Path.Combine(madre, NomeCartella);
        var arrivo = Path.Combine(madre, NomeArrivo);
        var segno = Path.Combine(nuova, FileSegno);

        try
        {
            // The marker lives inside the new folder, so its presence means the atomic rename
            // already happened and the copy is complete.
            if (File.Exists(segno))
            {
                Riordina(vecchia, segno, note); // il trasloco c'e' gia': se restava la vecchia, si toglie ora
                return new Risultato(Esito.GiaFatto, nuova);
            }

            // Una copia rimasta a meta', di una corsa fallita, si butta e si rifa' da capo.
            if (Directory.Exists(arrivo)) Directory.Delete(arrivo, true);

            // Una cartella nuova senza il segno sta qui solo se un'app l'ha riempita prima di
            // chiamare: la si mette da parte, con la data nel nome.
            if (Directory.Exists(nuova))
            {
                // The timestamp has one-second resolution; a second set-aside within the same
                // second would collide and fail the whole run.
                var da = nuova + ".incompleta-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                Directory.Move(nuova, da);
                note.Add("cartella dati senza segno messa da parte: " + da);
            }

            // A link or file in place of the old folder counts as nothing to move: a marker is
            // still written so later runs take the already-done path.
            if (!CartellaVera(vecchia))
            {
                if (EsisteQualcosa(vecchia))
                    note.Add("al posto della vecchia cartella dati c'e' un collegamento o un file: non si segue e non si tocca");
                Directory.CreateDirectory(nuova);
                File.WriteAllText(segno, "spostamento=niente da spostare\r\nquando=" + DateTime.Now.ToString("s") + "\r\n");
                return new Risultato(Esito.NienteDaSpostare, nuova);
            }

            // Prima tutto nella cartella d'arrivo accanto: se la corsa si ferma qui, niente e' cambiato.
            Directory.CreateDirectory(arrivo);
            var copiati = 0; long spazio = 0; var saltati = new List<string>();
            // Links found inside are listed rather than followed, and any hash mismatch throws,
            // abandoning the partial copy below.
            CopiaVerificata(vecchia, arrivo, ref copiati, ref spazio, saltati);

            var torna = new StringBuilder();
            torna.Append("spostamento=fatto\r\nquando=").Append(DateTime.Now.ToString("s"))
                 .Append("\r\nda=").Append(vecchia)
                 .Append("\r\nfile=").Append(copiati).Append("\r\nbyte=").Append(spazio).Append("\r\n");
            foreach (var s in saltati) torna.Append("saltato=").Append(s).Append("\r\n");
            // The marker is written into the staging folder before the rename, so it appears in
            // the new folder in the same step as the data.
            File.WriteAllText(Path.Combine(arrivo, FileSegno), torna.ToString());

            // E poi il cambio in un solo colpo: da qui c'e' una cartella dati o l'altra, mai una per meta'.
            Directory.Move(arrivo, nuova);
            note.Add("dati spostati nella cartella protetta: " + copiati + " file, " + spazio + " byte, verificati"
                + (saltati.Count > 0 ? "; collegamenti non seguiti: " + saltati.Count : ""));
        }
        catch (Exception e)
        {
            // On failure the old folder is left untouched and is still the data location, so the
            // next start retries from scratch.
            note.Add("spostamento dei dati non riuscito, si continua sulla cartella di prima e si riprova al prossimo avvio: " + e.Message);
            try { if (Directory.Exists(arrivo)) Directory.Delete(arrivo, true); } catch { }
            // Se il segno c'e', il cambio e' gia' avvenuto: i dati stanno nella cartella nuova.
            if (File.Exists(segno)) return new Risultato(Esito.GiaFatto, nuova);
            return new Risultato(Esito.Fallito, vecchia);
        }

        // Runs outside the try: failing to set the old folder aside does not undo a successful
        // move, it is only noted and retried later.
        MettiDaParte(vecchia, segno, note);
        return new Risultato(Esito.Spostati, nuova);
    }

    /// <summary>Copia ricorsiva che verifica ogni file letto dopo averlo scritto; le cartelle
    /// collegate non si seguono e vanno nell'elenco.</summary>
    private static void CopiaVerificata(string da, string a, ref int file, ref long byteTot, List<string> saltati)
    {
        // Nothing is skipped by attribute and inaccessible entries throw, so a folder that cannot
        // be read fully aborts the move instead of copying part of it.
        var opzioni = new EnumerationOptions
        {
            RecurseSubdirectories = false, IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.None, ReturnSpecialDirectories = false,
        };

        foreach (var voce in new DirectoryInfo(da).EnumerateFileSystemInfos("*", opzioni))
        {
            // Reparse points, both file and folder links, are recorded and never copied or
            // entered.
            if ((voce.Attributes & FileAttributes.ReparsePoint) != 0) { saltati.Add(voce.FullName); continue; }

            var qui = Path.Combine(a, voce.Name);
            if ((voce.Attributes & FileAttributes.Directory) != 0)
            {
                Directory.CreateDirectory(qui);
                CopiaVerificata(voce.FullName, qui, ref file, ref byteTot, saltati);
                continue;
            }

            // L'impronta dell'originale si calcola nella stessa passata della copia:
            // cosi' l'originale si legge dal disco una volta sola, non due.
            byte[] attesa; long pezzi = 0;
            // Sharing read-write and delete lets files another process still holds open be copied.
            using (var origine = new FileStream(voce.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var destino = new FileStream(qui, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var impronta = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var ritaglio = new byte[81920]; int letti;
                while ((letti = origine.Read(ritaglio, 0, ritaglio.Length)) > 0)
                {
                    impronta.AppendData(ritaglio, 0, letti);
                    destino.Write(ritaglio, 0, letti);
                    pezzi += letti;
                }
                destino.Flush(flushToDisk: true); // sul disco, non solo nella cache
                attesa = impronta.GetHashAndReset();
            }

            // Re-reading the written file after the flush to disk checks what landed on disk
            // against the hash of what was read.
            using (var letta = new FileStream(qui, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var trovata = SHA256.HashData(letta);
                if (!trovata.AsSpan().SequenceEqual(attesa))
                    throw new IOException("la copia di " + voce.Name + " non corrisponde all'originale");
            }

            // The timestamp is best-effort; a failure here does not count as a bad copy.
            try { File.SetLastWriteTimeUtc(qui, voce.LastWriteTimeUtc); } catch { }
            file++; byteTot += pezzi;
        }
    }

    /// <summary>Dopo un trasloco gia' fatto: se la vecchia cartella e' stata messa da parte,
    /// la svuota e la toglie, senza seguire i collegamenti, e lo annota nel segno; se non era
    /// stata messa da parte, la mette da parte ora.</summary>
    private static void Riordina(string vecchia, string segno, List<string> note)
    {
        string[] righe;
        try { righe = File.ReadAllLines(segno); } catch { return; }
        // Only a completed move sets aside an old folder; a "nothing to move" marker never needs
        // clean-up.
        if (!righe.Any(r => r == "spostamento=fatto")) return;
        // Once removal is recorded, later starts skip all filesystem checks.
        if (righe.Any(r => r.StartsWith(ChiaveTolta, StringComparison.Ordinal))) return;

        var da = righe.LastOrDefault(r => r.StartsWith(ChiaveMessaDaParte, StringComparison.Ordinal))
            ?.Substring(ChiaveMessaDaParte.Length) ?? "";
        // A marker without a set-aside location means the earlier set-aside failed, so it is
        // retried now.
        if (da.Length == 0) { MettiDaParte(vecchia, segno, note); return; }

        // Finche' la copia messa da parte non e' tolta del tutto, il segno non lo dice
        // e si riprova alla corsa dopo.
        if (Directory.Exists(da) || EsisteQualcosa(da))
        {
            // Dove la copia vecchia e' stata sostituita da un collegamento, non la si segue
            // e non si entra a cancellarci dentro.
            if (!CartellaVera(da)) note.Add("copia vecchia sostituita da un collegamento: non si segue");
            else Services.DisinstallazioneApp.SvuotaSenzaSeguireCollegamenti(da);

            if (EsisteQualcosa(da))
            {
                // A link left at that place is removed as an entry only, without deleting its
                // target's contents.
                try { if ((File.GetAttributes(da) & FileAttributes.ReparsePoint) != 0) Directory.Delete(da); } catch { }
                if (EsisteQualcosa(da))
                {
                    note.Add("copia vecchia dei dati non tolta del tutto (file in uso): si riprova al prossimo avvio");
                    return;
                }
            }
        }

        // Written only when nothing remains, so a partial removal is retried on the next start.
        try { File.AppendAllText(segno, ChiaveTolta + DateTime.Now.ToString("s") + "\r\n"); } catch { }
        note.Add("copia vecchia dei dati tolta: " + da);
    }

    /// <summary>Toglie la vecchia cartella dati dal cammino di BraleTra cambiandole nome,
    /// senza cancellarla: i collegamenti che contiene restano dove sono. Il nuovo posto si
    /// annota nel segno, cosi' una corsa successiva la toglie.</summary>
    private static void MettiDaParte(string vecchia, string segno, List<string> note)
    {
        // Anything present, even a broken link, is renamed; an absent old folder needs nothing.
        if (!EsisteQualcosa(vecchia)) return;

        // Messa di fianco alla vecchia, con il prefisso che il launcher riconosce e la data nel nome.
        var li = Path.Combine(Path.GetDirectoryName(vecchia) ?? "", PrefissoMessaDaParte + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        // With flags 0 the rename fails rather than replacing an existing target or copying across
        // volumes, so it stays a cheap rename of the entry.
        if (MoveFileEx(vecchia, li, 0))
        {
            // Si annota dove e' finita, cosi' la corsa dopo la trova e la toglie.
            try { File.AppendAllText(segno, ChiaveMessaDaParte + li + "\r\n"); } catch { }
            note.Add("vecchia cartella dati messa da parte (si togliera' al prossimo avvio): " + li);
        }
        else note.Add("vecchia cartella dati non spostabile (" + Marshal.GetLastWin32Error() + "): si riprova al prossimo avvio");
    }

    /// <summary>True se c'e' la voce, anche rotta: una cartella collegamento con
    /// la destinazione vuota non esiste agli occhi del sistema ma resta una voce da rispettare.
    /// </summary>
    private static bool EsisteQualcosa(string p)
    {
        // GetAttributes reads the entry itself, so a broken link still counts as present where
        // Directory.Exists would say false.
        try { File.GetAttributes(p); return true; } catch { return false; }
    }

    /// <summary>Solo una cartella vera: un collegamento al suo posto non vale come copia.</summary>
    private static bool CartellaVera(string p)
    {
        try { var a = File.GetAttributes(p); return (a & FileAttributes.Directory) != 0 && (a & FileAttributes.ReparsePoint) == 0; }
        catch { return false; }
    }
}
