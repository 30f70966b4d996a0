using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// L'apertura a scatto: la finestra si mostra con la prima pagina SUBITO, e
/// quello che serve alle altre pagine si va a prendere dopo che la finestra è
/// comparsa, non prima.
///
/// Chi ha un lavoro da fare dopo l'apertura lo mette in coda con Esegui(),
/// invece di chiamarlo: quando arriva il segnale (Segna) la coda parte tutta in
/// fila, ogni lavoro rimandato a quando il dispatcher è libero.
///
/// Le prove automatiche non devono aspettare nulla: è per questo che Esegui,
/// se non c'è una finestra visibile da aspettare, lavora subito.
/// </summary>
internal static class DopoIlPrimoFotogramma
{
    /// <summary>
    /// Tetto di sicurezza: se per qualche ragione il segnale non arriva, i
    /// lavori in coda non devono restare fermi per sempre.
    /// </summary>
    public static readonly TimeSpan AttesaMassima = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Shared static state with no locking; every path that touches it runs on the thread that
    /// calls it, and Esegui only queues on the UI thread.
    /// </summary>
    static bool _visto;
    static readonly List<Action> _coda = new();
    static DispatcherTimer? _rete;

    public static bool Visto => _visto;

    /// <summary>
    /// A che ora è stato segnato il primo fotogramma — o null se non è ancora
    /// arrivato.
    /// </summary>
    public static DateTime? QuandoVisto { get; private set; }

    /// <summary>
    /// Chiamato quando il contenuto della finestra è stato disegnato per la
    /// prima volta. Una volta sola: è un segnale di apertura, non uno stato.
    /// </summary>
    public static void Segna()
    {
        // A second signal, including a late timer tick, finds the queue already drained and does
        // nothing.
        if (_visto) return;
        _visto = true;
        QuandoVisto = DateTime.Now;
        // Logging must never stop the queued work from being released.
        try
        {
            Log.Info("letture-stato", "finestra comparsa " +
                TempiDelleLetture.TempoAMuro(DateTime.Now));
        }
        catch
        { }
        // La rete non serve più: dopo il primo fotogramma i lavori partono
        // ciascuno da sé.
        _rete?.Stop();
        _rete = null;
        // The queue is copied and emptied before dispatching, so work queued while it drains is
        // never run twice.
        var pendenti = _coda.ToArray();
        _coda.Clear();
        foreach (var lavoro in pendenti)
            Rimanda(lavoro);
    }

    /// <summary>
    /// Fa questo lavoro dopo che la finestra è apparsa: subito se il
    /// fotogramma è già stato visto (oppure se non c'è una finestra visibile
    /// da aspettare), altrimenti quando arriva il segnale.
    /// </summary>
    public static void Esegui(Action lavoro)
    {
        if (lavoro is null) return;
        var app = Application.Current;
        // Off the UI thread the window is treated as absent, so the work runs at once on the
        // calling thread.
        var finestra = app?.Dispatcher.CheckAccess() == true
            ? app.MainWindow : null;
        // Si lavora subito se il fotogramma c'è già, se non c'è una finestra
        // principale, oppure se quella finestra non è visibile.
        if (_visto || finestra is null || finestra.Visibility != Visibility.Visible)
        {
            // Runs inline, outside Fai, so an exception here reaches the caller.
            lavoro();
            return;
        }
        _coda.Add(lavoro);
        // La rete parte col primo lavoro in coda e non prima: chi non mette
        // nulla in coda non aspetta.
        if (_rete is null)
        {
            // The timer is tied to the window's dispatcher, so its tick, and with it Segna, runs
            // on the UI thread.
            _rete = new DispatcherTimer(DispatcherPriority.Normal, finestra.Dispatcher)
            {
                Interval = AttesaMassima
            };
            _rete.Tick += (_, _) => Segna();
            _rete.Start();
        }
    }

    static void Rimanda(Action a)
    {
        var d = Application.Current?.Dispatcher;
        // With no application there is no dispatcher to defer to, so the work runs inline but
        // still guarded.
        if (d is null) { Fai(a); return; }
        // BeginInvoke: il lavoro parte quando il dispatcher è libero, non
        // dentro il segnale.
        d.BeginInvoke(DispatcherPriority.ApplicationIdle, () => Fai(a));
    }

    static void Fai(Action a)
    {
        try { a(); }
        catch (Exception e)
        {
            // Un lavoro rimandato che fallisce non deve far cadere l'applicazione.
            try { Log.Warn("avvio", "lavoro dopo il primo fotogramma: " + e.Message); }
            catch
            { }
        }
    }

    /// <summary>
    /// Solo per le prove automatiche: ciascuna riparte come un avvio nuovo,
    /// senza segnale visto, senza lavori in coda e senza la rete di sicurezza
    /// di AttesaMassima ancora accesa.
    /// </summary>
    internal static void DimenticaPerLeProve()
    {
        // Also stops the timer, so a tick from an earlier test cannot fire Segna in the next one.
        _visto = false;
        QuandoVisto = null;
        _coda.Clear();
        _rete?.Stop();
        _rete = null;
    }
}
