using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;

namespace BraleTra.Views;

/// <summary>
/// Tiene, per ogni riquadro, la pagina che si aspetta che incarni e da quando.
/// Un viaggio finisce quando il riquadro carica un contenuto, quando la pagina sta
/// già in un altro riquadro, o quando è più vecchio di Pazienza.
/// </summary>
internal static class ViaggiDeiRiquadri
{
    /// <summary>
    /// L'età massima di un viaggio, misurata in tempo di macchina da quando è partito:
    /// un viaggio più vecchio non si aspetta più.
    /// </summary>
    public static readonly TimeSpan Pazienza = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Attesa is always set by Segna before the entry is stored.
    /// </summary>
    private sealed class Viaggio
    {
        public Page Attesa = null!;
        public DateTime Partito;
    }

    /// <summary>
    /// One entry per frame; a new Segna replaces the earlier wait for that frame.
    /// </summary>
    private static readonly Dictionary<Frame, Viaggio> _viaggi = new();

    // Il segnale di carico si ascolta una volta sola per riquadro.
    private static readonly HashSet<Frame> _ascoltati = new();

    /// <summary>Ci aspettiamo che il riquadro incarni questa pagina.</summary>
    public static void Segna(Frame? host, Page attesa)
    {
        if (host is null || attesa is null) return;

        _viaggi[host] = new Viaggio { Attesa = attesa, Partito = DateTime.UtcNow };
        // HashSet.Add returns false for a frame already seen, so LoadCompleted is subscribed only
        // once per frame; frames stay referenced here afterwards.
        if (_ascoltati.Add(host))
        {
            host.LoadCompleted += Arrivato;
        }
    }

    /// <summary>Non aspettiamo più nulla da questo riquadro.</summary>
    public static void Annulla(Frame? host)
    {
        if (host is not null) _viaggi.Remove(host);
    }

    /// <summary>
    /// C'è un viaggio ancora in corso su uno di questi riquadri? Le voci finite o
    /// scadute si tolgono strada facendo.
    /// </summary>
    public static bool QualcunoInViaggio(IEnumerable<Frame> riquadri)
    {
        if (riquadri is null) return false;
        // A single time for the whole pass, so every entry is judged against the same moment.
        var ora = DateTime.UtcNow;
        foreach (var riquadro in riquadri)
        {
            if (riquadro is null ||
                !_viaggi.TryGetValue(riquadro, out var viaggio)) continue;
            // Se la pagina attesa sta già in un altro riquadro il viaggio è finito;
            // se è più vecchio di Pazienza non arriverà più.
            var inUso = RisaliAlRiquadro(viaggio.Attesa);
            // A page found in this same frame does not end the wait; only a different frame does.
            if (inUso is not null && !ReferenceEquals(inUso, riquadro)) _viaggi.Remove(riquadro);
            else if (ora - viaggio.Partito > Pazienza) _viaggi.Remove(riquadro);
            else return true;
        }
        // True as soon as one live entry is found; entries after it are not checked or cleaned on
        // that pass.
        return false;
    }

    /// <summary>
    /// Nessun riquadro aspetta più questa pagina: si tolgono tutte le voci che la
    /// attendevano.
    /// </summary>
    public static void NessunoAspettiPiu(Page? pagina)
    {
        if (pagina is null) return;

        // Keys are gathered first because a Dictionary cannot be changed while it is being
        // enumerated.
        List<Frame>? da = null;
        foreach (var kv in _viaggi)
        {
            if (ReferenceEquals(kv.Value.Attesa, pagina)) (da ??= new()).Add(kv.Key);
        }

        if (da is null) return;
        foreach (var riquadro in da) _viaggi.Remove(riquadro);
    }

    /// <summary>Quanti viaggi sono aperti in questo momento.</summary>
    public static int Aperti => _viaggi.Count;

    /// <summary>
    /// L'età in millisecondi del viaggio per questo riquadro. Senza il viaggio, -1.
    /// </summary>
    public static int EtaInMillisecondi(Frame? host)
    {
        if (host is not null && _viaggi.TryGetValue(host, out var viaggio))
        {
            // Cast to int; for example, 2.5 s gives 2500.
            return (int)(DateTime.UtcNow - viaggio.Partito).TotalMilliseconds;
        }
        return -1;
    }

    /// <summary>C'è un viaggio per questo riquadro?</summary>
    public static bool CeUnaVocePer(Frame? host)
        => host is not null && _viaggi.ContainsKey(host);

    /// <summary>
    /// Il riquadro che abita sopra questa pagina, o null se non è (più) montata.
    /// </summary>
    private static Frame? RisaliAlRiquadro(Page pagina)
    {
        DependencyObject? cammino = pagina;
        // At most 12 parents are walked, so a Frame deeper up than that is reported as null.
        for (var d = 0; cammino is not null && d < 12; d++)
        {
            cammino = VisualTreeHelper.GetParent(cammino);
            if (cammino is Frame trovato) return trovato;
        }
        return null;
    }

    /// <summary>Il riquadro ha caricato un contenuto: la nostra attesa finisce.</summary>
    private static void Arrivato(object? mittente, NavigationEventArgs _)
    {
        if (mittente is not Frame riquadro) return;
        // Un carico senza contenuto non è un arrivo.
        if (riquadro.Content is null) return;
        _viaggi.Remove(riquadro);
    }
}
