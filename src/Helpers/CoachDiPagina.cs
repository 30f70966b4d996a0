using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BraleTra.Controls;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Il coach di una pagina: porta la guida passo passo (<see cref="MotoreDelCoach"/>) sulla
/// pagina. Mostra il passo nel fumetto (<see cref="PannelloDelCoach"/>), mette l'alone blu
/// (<see cref="AloneDelCoach"/>) sul riquadro del passo e lo porta in vista, e va avanti da
/// solo quando quello che guarda dice che il passo è fatto.
/// </summary>
/// <remarks>
/// La guida parte con <see cref="Avvia()"/>, oppure con <see cref="Richiedi"/> dalla chiave
/// della schermata (quella di <c>Reazione.GuidaNellaPagina</c>): se la pagina non è ancora
/// montata, parte quando lo diventa. Esc o «Esci» la chiudono.
/// </remarks>
public sealed class CoachDiPagina
{
    /// <summary>Quanto resta in vista «Fatto» prima di passare al passo dopo.</summary>
    internal static readonly TimeSpan PausaDopoIlFatto = TimeSpan.FromSeconds(1.2);

    // I coach delle pagine montate, e la guida chiesta per una pagina non ancora montata.
    private static readonly List<CoachDiPagina> Agganciati = new();
    private static string? _richiesta;

    private readonly FrameworkElement _pagina;
    private readonly PannelloDelCoach _lavagna;
    private readonly ScrollViewer? _scorrimento;
    private readonly MotoreDelCoach _motore;
    private readonly Func<string, (FrameworkElement?, FrameworkElement?)> _bersaglio;
    private readonly List<INotifyPropertyChanged> _modelli = new();
    private readonly List<INotifyCollectionChanged> _elenchi = new();
    private readonly List<INotifyPropertyChanged> _vociGuardate = new();
    private readonly List<AloneDelCoach> _aloni = new();
    private readonly DispatcherTimer _pausa;
    private bool _agganciato;
    private bool _osservaInCoda;

    public CoachDiPagina(FrameworkElement pagina, PannelloDelCoach lavagna, ScrollViewer? scorrimento,
        string guidaId, MotoreDelCoach guida, Func<string, (FrameworkElement?, FrameworkElement?)> bersaglio)
    {
        _pagina = pagina ?? throw new ArgumentNullException(nameof(pagina));
        _lavagna = lavagna ?? throw new ArgumentNullException(nameof(lavagna));
        _scorrimento = scorrimento;
        GuidaId = guidaId ?? "";
        _motore = guida ?? throw new ArgumentNullException(nameof(guida));
        _bersaglio = bersaglio ?? (_ => (null, null));
        _pausa = new DispatcherTimer(DispatcherPriority.Normal, _pagina.Dispatcher) { Interval = PausaDopoIlFatto };
        _pausa.Tick += (_, _) => { _pausa.Stop(); Avanza(); };
        // Il fumetto si vede solo a guida aperta.
        _lavagna.Visibility = Visibility.Collapsed;
    }

    /// <summary>La chiave della schermata di questa guida (per esempio "backup").</summary>
    public string GuidaId { get; }

    /// <summary>Se la guida è aperta.</summary>
    public bool Attivo => _motore.Attivo;

    /// <summary>Vero quando Esc spetta ad altro nella pagina (una tendina aperta): la guida resta.</summary>
    public Func<bool>? EscOccupato { get; init; }

    /// <summary>Chiamata all'avvio della guida, prima di cercare il primo passo: la pagina si rimette
    /// dove la guida comincia.</summary>
    public Action? AllAvvio { get; init; }

    /// <summary>Guarda il modello della pagina: a ogni cambio si ricontrolla il passo.</summary>
    public CoachDiPagina Guarda(INotifyPropertyChanged modello)
    {
        if (modello == null || _modelli.Contains(modello)) return this;
        _modelli.Add(modello);
        if (_agganciato) modello.PropertyChanged += AlCambio;
        return this;
    }

    /// <summary>Guarda un elenco: voci aggiunte o tolte, e i cambi di ciascuna voce (la spunta).</summary>
    public CoachDiPagina GuardaLElenco(INotifyCollectionChanged elenco)
    {
        if (elenco == null || _elenchi.Contains(elenco)) return this;
        _elenchi.Add(elenco);
        if (_agganciato) AttaccaLElenco(elenco);
        return this;
    }

    /// <summary>Si aggancia quando la pagina si monta e si sgancia quando si smonta.</summary>
    public CoachDiPagina SeguiLaPagina()
    {
        _pagina.Loaded += (_, _) => Aggancia();
        _pagina.Unloaded += (_, _) => Sgancia();
        if (_pagina.IsLoaded) Aggancia();
        return this;
    }

    /// <summary>
    /// Comincia ad ascoltare la pagina e quello che guarda; se per questa pagina era stata
    /// chiesta la guida, la avvia.
    /// </summary>
    public void Aggancia()
    {
        if (_agganciato) return;
        _agganciato = true;
        Agganciati.Add(this);
        foreach (var m in _modelli) m.PropertyChanged += AlCambio;
        foreach (var e in _elenchi) AttaccaLElenco(e);
        _pagina.PreviewKeyDown += AlTasto;
        _lavagna.Avanti += AlClicAvanti;
        _lavagna.Esci += AlClicEsci;

        if (_richiesta != null && string.Equals(_richiesta, GuidaId, StringComparison.Ordinal))
        {
            _richiesta = null;
            // After the layout, so the first step's box can be measured and scrolled to.
            _pagina.Dispatcher.BeginInvoke(new Action(Avvia), DispatcherPriority.Loaded);
        }
    }

    /// <summary>Smette di ascoltare; una guida aperta si chiude, perché la pagina non c'è più.</summary>
    public void Sgancia()
    {
        if (!_agganciato) return;
        _agganciato = false;
        Agganciati.Remove(this);
        foreach (var m in _modelli) m.PropertyChanged -= AlCambio;
        foreach (var e in _elenchi) e.CollectionChanged -= AlCambioDellElenco;
        foreach (var v in _vociGuardate) v.PropertyChanged -= AlCambio;
        _vociGuardate.Clear();
        _pagina.PreviewKeyDown -= AlTasto;
        _lavagna.Avanti -= AlClicAvanti;
        _lavagna.Esci -= AlClicEsci;
        if (Attivo) Esci();
    }

    /// <summary>
    /// Chiede la guida della schermata indicata: parte subito se la sua pagina è montata,
    /// altrimenti appena la pagina si monta. Una richiesta nuova prende il posto di quella in attesa.
    /// </summary>
    public static void Richiedi(string schermata)
    {
        if (string.IsNullOrEmpty(schermata)) return;
        foreach (var c in Agganciati.ToArray())
            if (string.Equals(c.GuidaId, schermata, StringComparison.Ordinal))
            {
                _richiesta = null;
                c.Avvia();
                return;
            }
        _richiesta = schermata;
    }

    /// <summary>Apre la guida dal primo passo che manca.</summary>
    public void Avvia()
    {
        _pausa.Stop();
        try { AllAvvio?.Invoke(); }
        catch (Exception ex) { Log.Warn("coach", GuidaId + ": all'avvio: " + ex.Message); }
        _motore.Inizia();
        _lavagna.Visibility = Visibility.Visible;
        Mostra(false);
        Evidenzia();
    }

    /// <summary>Chiude la guida: via il fumetto e l'alone.</summary>
    public void Esci()
    {
        _pausa.Stop();
        _motore.Esci();
        TogliGliAloni();
        _lavagna.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Ricontrolla il passo. Se è fatto mostra «Fatto» e, dopo una pausa, passa al successivo;
    /// se un passo di prima è tornato da fare, torna lì.
    /// </summary>
    public void Osserva()
    {
        if (!_pagina.Dispatcher.CheckAccess())
        {
            // Changes can come from a worker thread; several in a row make one check.
            if (_osservaInCoda) return;
            _osservaInCoda = true;
            _pagina.Dispatcher.BeginInvoke(new Action(() => { _osservaInCoda = false; Osserva(); }));
            return;
        }
        if (!Attivo) return;
        int prima = _motore.Indice;
        _motore.Osserva();
        if (_motore.StaPerAvanzare)
        {
            if (!_pausa.IsEnabled) _pausa.Start();
        }
        else _pausa.Stop();
        Mostra(false);
        if (_motore.Indice != prima) Evidenzia();
    }

    private void Avanza()
    {
        if (!Attivo) return;
        bool spostato = _motore.Avanza();
        // Not moved means the step is not done: the panel says what is missing.
        Mostra(!spostato);
        if (spostato) Evidenzia();
    }

    private void AlClicAvanti(object? sender, EventArgs e)
    {
        if (_motore.Finita) { Esci(); return; }
        _pausa.Stop();
        Avanza();
    }

    private void AlClicEsci(object? sender, EventArgs e) => Esci();

    private void AlTasto(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !Attivo) return;
        if (EscOccupato?.Invoke() == true) return;
        Esci();
        e.Handled = true;
    }

    private void AlCambio(object? sender, PropertyChangedEventArgs e) => Osserva();

    private void AlCambioDellElenco(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The items' own changes (a tick, a state) count as well as items added and removed.
        if (e.Action == NotifyCollectionChangedAction.Reset && sender is IEnumerable tutte)
        {
            foreach (var v in _vociGuardate) v.PropertyChanged -= AlCambio;
            _vociGuardate.Clear();
            GuardaLeVoci(tutte);
        }
        else
        {
            if (e.OldItems != null)
                foreach (var v in e.OldItems)
                    if (v is INotifyPropertyChanged voce && _vociGuardate.Remove(voce))
                        voce.PropertyChanged -= AlCambio;
            if (e.NewItems != null) GuardaLeVoci(e.NewItems);
        }
        Osserva();
    }

    private void AttaccaLElenco(INotifyCollectionChanged elenco)
    {
        elenco.CollectionChanged += AlCambioDellElenco;
        if (elenco is IEnumerable voci) GuardaLeVoci(voci);
    }

    private void GuardaLeVoci(IEnumerable voci)
    {
        foreach (var v in voci)
            if (v is INotifyPropertyChanged voce)
            {
                voce.PropertyChanged += AlCambio;
                _vociGuardate.Add(voce);
            }
    }

    private void Mostra(bool dicoCosaManca)
    {
        try { _lavagna.Mostra(_motore, dicoCosaManca); }
        catch (Exception ex) { Log.Warn("coach", GuidaId + ": fumetto: " + ex.Message); }
    }

    /// <summary>L'alone sugli elementi del passo, e il primo portato in vista.</summary>
    private void Evidenzia()
    {
        TogliGliAloni();
        if (!Attivo || _motore.Finita) return;
        var (riquadro, azione) = _bersaglio(_motore.Chiave);
        foreach (var el in new[] { riquadro, azione })
        {
            if (el == null || !el.IsVisible) continue;
            var alone = AloneDelCoach.Metti(el);
            if (alone != null) _aloni.Add(alone);
        }
        PortaInVista(riquadro ?? azione);
    }

    private void PortaInVista(FrameworkElement? el)
    {
        if (el == null || !el.IsVisible) return;
        try
        {
            if (_scorrimento != null && _scorrimento.IsAncestorOf(el))
            {
                // Scrolls only when the box is not already fully in view, leaving a small margin
                // above it.
                var alto = el.TransformToAncestor(_scorrimento).Transform(new Point(0, 0)).Y;
                if (alto < 0 || alto + el.ActualHeight > _scorrimento.ViewportHeight)
                    _scorrimento.ScrollToVerticalOffset(Math.Max(0, _scorrimento.VerticalOffset + alto - 16));
            }
            else el.BringIntoView();
        }
        catch (InvalidOperationException) { el.BringIntoView(); }
    }

    private void TogliGliAloni()
    {
        foreach (var a in _aloni) a.Togli();
        _aloni.Clear();
    }
}
