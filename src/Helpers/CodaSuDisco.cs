using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// La scrittura su disco dei testi corti dell'app, fatta da un filo in sottofondo: i lavori
/// stanno in fila e il filo li esegue uno dopo l'altro.
/// <para>
/// Dal filo grafico una scrittura si accoda e il suo testo resta in attesa finché non riesce.
/// Per lo stesso percorso resta in fila una sola scrittura, col contenuto più recente.
/// Una scrittura non riuscita si ritenta alla passata successiva.
/// </para>
/// </summary>
public static class CodaSuDisco
{
    /// <summary>Quanto il filo aspetta un lavoro prima di rimettere in fila le scritture da ritentare.</summary>
    internal const int RiprovaMs = 10_000;

    /// <summary>
    /// Il tempo che la chiusura dell'app aspetta che la fila si svuoti.
    /// </summary>
    public static readonly TimeSpan AttesaAllaChiusura = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Every write job and every end-of-queue marker goes through this one collection, so the
    /// background thread always runs them in the order they were added.
    /// </summary>
    private static readonly BlockingCollection<Action> Lavori = new();
    /// <summary>
    /// Guards Testi and DaRiprovare. It is always taken inside Scrittura, never the reverse, so the
    /// two locks cannot deadlock.
    /// </summary>
    private static readonly object Chiave = new();

    /// <summary>
    /// Una scrittura alla volta: quella diretta e quella della fila non si sovrappongono.
    /// </summary>
    private static readonly object Scrittura = new();

    /// <summary>
    /// L'ultimo testo deciso per ciascun file e non ancora scritto.
    /// </summary>
    private static readonly Dictionary<string, Testo> Testi =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Le scritture non riuscite: vanno rimesse in fila dalla prossima passata.</summary>
    private static readonly List<Action> DaRiprovare = new();

    /// <summary>
    /// The static constructor runs once, on first use of the class, so there is only ever a single
    /// background thread for the whole process.
    /// </summary>
    static CodaSuDisco()
    {
        // IsBackground keeps this endless loop from holding the process open; the ProcessExit
        // handler is what gives pending writes their chance.
        new Thread(Giro) { IsBackground = true, Name = "BraleTra.Disco", Priority = ThreadPriority.BelowNormal }
            .Start();
        // Subscribing can throw in restricted hosts; the queue still works without it, it just
        // does not wait at shutdown.
        try
        {
            // Alla chiusura del processo si aspetta che la fila si svuoti.
            AppDomain.CurrentDomain.ProcessExit += static (_, _) => Svuota(AttesaAllaChiusura);
        }
        catch
        {
            // Senza l'evento la chiusura non aspetta la fila.
        }
    }

    /// <summary>
    /// Mette il lavoro in fila: il filo lo fa appena si libera.
    /// </summary>
    public static void Accoda(Action lavoro) => Lavori.Add(lavoro);

    /// <summary>
    /// Mette il lavoro, una volta sola, fra quelli da ritentare alla passata successiva.
    /// </summary>
    internal static void Riprova(Action lavoro)
    {
        lock (Chiave)
        {
            // Each retry is a fresh lambda, so Contains only skips the very same delegate
            // instance; retries of one path are deduplicated by Testi instead.
            if (!DaRiprovare.Contains(lavoro))
            {
                DaRiprovare.Add(lavoro);
            }
        }
    }

    /// <summary>
    /// Scrive un file di testo corto. Dal filo grafico la scrittura si accoda col contenuto
    /// più fresco e si restituisce <c>true</c>; una seconda richiesta per lo stesso file non
    /// si mette in fila due volte. Da ogni altro filo si scrive subito e si restituisce se
    /// la scrittura è riuscita.
    /// <para><paramref name="conRiserva"/> passa ad <see cref="AtomicFile.WriteAllText"/>.</para>
    /// </summary>
    public static bool ScriviTesto(string percorso, string testo, bool conRiserva = false)
    {
        // The UI thread must never block on the disk, so it only records the text and queues the
        // job.
        if (FiloGrafico.SonoQui)
        {
            bool prossima;
            lock (Chiave)
            {
                // A job is queued only when no text was pending for this path. Later calls just
                // overwrite the text, and the one queued job writes whatever is newest when it
                // runs.
                prossima = !Testi.ContainsKey(percorso);
                Testi[percorso] = new Testo(testo, conRiserva);
            }

            if (prossima)
            {
                // The job captures the path, not the text, so it reads the latest content at the
                // moment it runs.
                Accoda(() => ScriviIlTesto(percorso));
            }

            return true;
        }

        // Scrittura diretta: il testo in attesa per lo stesso file è superato.
        lock (Scrittura)
        {
            // The direct write supersedes any queued text. Removing it first means the queued job
            // finds nothing and does not overwrite this newer content with older text.
            lock (Chiave)
            {
                Testi.Remove(percorso);
            }

            return AtomicFile.WriteAllText(percorso, testo, conRiserva);
        }
    }

    /// <summary>
    /// Il testo che quel percorso dovrà avere, se una scrittura vi è già decisa ma non
    /// ancora fatta; altrimenti <c>null</c>.
    /// </summary>
    public static string? TestoInAttesa(string percorso)
    {
        lock (Chiave)
        {
            // Null means no write is pending, not that the file is empty; callers can read this
            // before the file to see content that is decided but not yet written.
            return Testi.TryGetValue(percorso, out Testo t) ? t.Contenuto : null;
        }
    }

    /// <summary>
    /// Scrive il testo in attesa per il percorso: se nel frattempo è cambiato lo riaccoda,
    /// se la scrittura non riesce lo ritenta alla passata successiva.
    /// </summary>
    private static void ScriviIlTesto(string percorso)
    {
        lock (Scrittura)
        {
            Testo t;
            lock (Chiave)
            {
                // The entry can be gone because a direct write already replaced it; then there is
                // nothing left to do.
                if (!Testi.TryGetValue(percorso, out t))
                {
                    return;
                }
            }

            // The write happens outside Chiave, so the UI thread can keep updating Testi while the
            // disk is busy.
            bool scritto = AtomicFile.WriteAllText(percorso, t.Contenuto, t.ConRiserva);

            lock (Chiave)
            {
                // If the UI changed the text during the write, the entry is kept and a new job is
                // queued; removing it would lose the newer content.
                if (Testi.TryGetValue(percorso, out Testo piuFresco) && !string.Equals(
                        piuFresco.Contenuto, t.Contenuto, StringComparison.Ordinal))
                {
                    // Il contenuto è cambiato mentre si scriveva: si riaccoda.
                    Accoda(() => ScriviIlTesto(percorso));
                    return;
                }

                // The entry is removed only after a confirmed write of the same content, so
                // TestoInAttesa never reports null while the disk is still out of date.
                if (scritto)
                {
                    // Scritto: per questo file non c'è più nulla in attesa.
                    Testi.Remove(percorso);
                    return;
                }
            }

            // Non scritto: il testo resta in attesa e si ritenta alla prossima passata.
            Log.Warn("disco", "file non scritto, si ritenta: " + Path.GetFileName(percorso));
            // On failure the text stays in Testi and the job is parked, not re-queued at once.
            // This keeps a failing disk from spinning the thread; the retry comes after the next
            // idle wait of RiprovaMs.
            Riprova(() => ScriviIlTesto(percorso));
        }
    }

    /// <summary>
    /// Aspetta che la fila si svuoti, fino a <paramref name="tetto"/>: restituisce
    /// <c>true</c> se ci riesce, comprese le scritture da ritentare già raccolte
    /// al momento della chiamata.
    /// </summary>
    public static bool Svuota(TimeSpan tetto)
    {
        try
        {
            // Parked retries are queued before the marker, so the wait also covers writes that had
            // already failed at the time of the call.
            RimettiInFila();
            ManualResetEventSlim fatto = new(false);
            // The queue is first-in first-out, so the marker runs only after every job queued
            // before it.
            Lavori.Add(() => fatto.Set());
            // Returns false on timeout. The marker stays queued and sets the event later, when the
            // thread reaches it.
            return fatto.Wait(tetto);
        }
        catch
        {
            // Any exception while queueing or waiting counts as not drained.
            return false;
        }
    }

    /// <summary>
    /// Rimette in fila le scritture da ritentare.
    /// </summary>
    private static void RimettiInFila()
    {
        Action[] ripresentate;
        lock (Chiave)
        {
            // The list is copied and cleared under the lock, so a job that fails again while these
            // run parks itself for the next round and does not loop straight back in.
            ripresentate = DaRiprovare.ToArray();
            DaRiprovare.Clear();
        }

        foreach (Action ripresentata in ripresentate)
        {
            Lavori.Add(ripresentata);
        }
    }

    private static void Giro()
    {
        while (true)
        {
            try
            {
                // A 10 000 ms wait with no work counts as idle; only then are parked retries
                // re-queued.
                if (Lavori.TryTake(out Action? lavoro, RiprovaMs))
                {
                    lavoro();
                }
                else
                {
                    // Nessun lavoro in attesa: si rimettono in fila le scritture da ritentare.
                    RimettiInFila();
                }
            }
            catch (Exception ex)
            {
                // One failing job is logged and the loop goes on; an exception escaping here would
                // end the only writer thread.
                Log.Warn("disco", $"lavoro su disco non riuscito: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Il testo da scrivere e il valore di <c>conRiserva</c> con cui scriverlo.
    /// </summary>
    private readonly record struct Testo(string Contenuto, bool ConRiserva);
}
