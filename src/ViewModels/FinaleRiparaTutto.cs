using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>
/// Sintesi finale di ogni "Ripara tutto".
///
/// Rimisura il punteggio, sposta il cerchio sul numero nuovo quando la
/// misura arriva e poi spunta una per volta le voci riuscite. Alla fine
/// sono spuntate tutte le voci.
/// </summary>
public sealed class FinaleRiparaTutto : ObservableObject
{
    /// <summary>Quanto dura il cerchio che si sposta sul numero nuovo.</summary>
    public static readonly TimeSpan DurataAnello = TimeSpan.FromMilliseconds(1400);

    /// <summary>Pausa tra una spunta e la successiva.</summary>
    public static readonly TimeSpan Passo = TimeSpan.FromMilliseconds(300);

    /// <summary>Attesa massima della misura nuova.</summary>
    public static readonly TimeSpan AttesaMisura = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Run counter: Comincia and Nascondi bump it, and every step of MostraAsync compares its own
    /// giro with it, so a superseded run stops touching state.
    /// </summary>
    private int _giro;
    /// <summary>
    /// -1 means no score yet; FraseDelRisultato treats any negative Prima as "measured now".
    /// </summary>
    private int _prima = -1;
    private int _dopo = -1;
    private string _frase = "";
    private string _sistemate = "";
    private string _colore = "BluGrafico";
    private bool _atteso;
    private bool _visibile;
    private bool _inMisura;
    private bool _pronto;

    /// <summary>La sintesi e' in attesa di andare in onda.</summary>
    public bool Atteso
    {
        get => _atteso;
        private set => SetProperty(ref _atteso, value);
    }

    /// <summary>La sintesi si vede.</summary>
    public bool Visibile
    {
        get => _visibile;
        private set => SetProperty(ref _visibile, value);
    }

    /// <summary>Il cerchio sta misurando: in quel momento non c'e' ancora nessun numero da mostrare.</summary>
    public bool InMisura
    {
        get => _inMisura;
        private set
        {
            // HaAnello is computed from InMisura and Pronto, so it is re-announced only when one
            // of them actually changes.
            if (SetProperty(ref _inMisura, value))
                OnPropertyChanged(nameof(HaAnello));
        }
    }

    /// <summary>Il cerchio c'e'.</summary>
    public bool HaAnello => InMisura || Pronto;

    /// <summary>La misura nuova e' arrivata: il cerchio si sposta allora, non prima.</summary>
    public bool Pronto
    {
        get => _pronto;
        private set
        {
            if (SetProperty(ref _pronto, value))
                OnPropertyChanged(nameof(HaAnello));
        }
    }

    /// <summary>Il punteggio prima del giro. -1 se non c'era ancora una misura.</summary>
    public int Prima
    {
        get => _prima;
        private set => SetProperty(ref _prima, value);
    }

    /// <summary>Il punteggio dopo. -1 se la misura nuova non e' arrivata.</summary>
    public int Dopo
    {
        get => _dopo;
        private set => SetProperty(ref _dopo, value);
    }

    public string Frase
    {
        get => _frase;
        private set => SetProperty(ref _frase, value);
    }

    public string Sistemate
    {
        get => _sistemate;
        private set => SetProperty(ref _sistemate, value);
    }

    public string Colore
    {
        get => _colore;
        private set => SetProperty(ref _colore, value);
    }

    /// <summary>
    /// Quanto di questa sintesi legge lo schermatore: il punteggio nuovo,
    /// se e' arrivato, seguito dalla frase del risultato; altrimenti solo
    /// la frase.
    /// </summary>
    public string NomeLettore
    {
        get
        {
            // Before the new score is ready, Dopo can still be -1, so the screen reader hears only
            // the sentence.
            if (!Pronto)
                return Frase;
            return Loc.T("Punteggio {0} su 100. {1}", "Score {0} out of 100. {1}", Dopo, Frase);
        }
    }

    /// <summary>
    /// Apre una sintesi in attesa del suo giro.
    ///</summary>
    public int Comincia(int prima)
    {
        // Reset before bumping the counter, so the new run starts with no ring, no score and no
        // sentences.
        Azzera();
        _giro++;
        Prima = prima;
        Atteso = true;
        // The caller passes this number back to MostraAsync; a later Comincia or Nascondi makes it
        // stale.
        return _giro;
    }

    /// <summary>
    /// Riporta la sintesi allo stato iniziale: niente cerchio, niente
    /// numero nuovo, niente frasi.
    /// </summary>
    public void Azzera()
    {
        Visibile = false;
        InMisura = false;
        Pronto = false;
        Dopo = -1;
        Frase = "";
        Sistemate = "";
        // NomeLettore is computed, so it is announced by hand after Frase and Pronto change.
        OnPropertyChanged(nameof(NomeLettore));
    }

    /// <summary>
    /// Chiude la sintesi senza anello e spunta tutte le voci; un giro
    /// ancora in corso non tocca piu' nulla.
    /// </summary>
    public void Nascondi(IEnumerable<VoceResocontoVista>? voci)
    {
        Azzera();
        // Bumping the counter makes any MostraAsync still awaiting return at its next check
        // instead of ticking items.
        _giro++;
        Atteso = false;
        foreach (var v in voci ?? Enumerable.Empty<VoceResocontoVista>())
            v.Spuntata = true;
    }

    internal static string FraseDelRisultato(int prima, int dopo)
    {
        // A missing measurement wins over everything, even when Prima is known.
        if (dopo < 0)
            return Loc.T("Il punteggio nuovo non è arrivato: si legge nello Stato del computer appena è misurato.",
                         "The new score didn't arrive: you'll see it in Computer status as soon as it's measured.");
        if (prima < 0)
            return Loc.T("misurato adesso, dopo il ricontrollo", "measured now, after the re-check");
        // Example: prima 62, dopo 70 gives d = 8, "it was 62, 8 points more"; prima 70, dopo 68
        // gives -d = 2 points less.
        int d = dopo - prima;
        if (d == 0)
            return Loc.T("resta {0}, come prima", "stays at {0}, as before", dopo);
        return d < 0
            ? Loc.N(-d, "prima era {1}, 1 punto in meno", "prima era {1}, {0} punti in meno",
                     "it was {1}, 1 point less", "it was {1}, {0} points less", prima)
            : Loc.N(d, "prima era {1}, 1 punto in più", "prima era {1}, {0} punti in più",
                     "it was {1}, 1 point more", "it was {1}, {0} points more", prima);
    }

    /// <summary>
    /// Mostra la sintesi: rimisura il punteggio, sposta il cerchio sul
    /// numero nuovo, spunta riga per riga le voci riuscite e alla fine
    /// mette la spunta anche alle altre.
    /// </summary>
    public async Task MostraAsync(
        int giro,
        IList<VoceResocontoVista> voci,
        Func<Task<bool>> rimisura,
        Func<int> punteggio,
        Func<TimeSpan, Task> aspetta,
        bool movimento)
    {
        // Se nel frattempo si e' aperta una sintesi nuova, questo giro non
        // tocca piu' nulla.
        if (giro != _giro)
            return;

        // Prima la sintesi si accende, e il cerchio in misura dice
        // perche' non c'e' ancora alcun numero.
        var riuscite = (voci ?? new List<VoceResocontoVista>()).Where(v => v.Riuscita).ToList();
        // Only successful items are counted; with none the line stays empty rather than reading "0
        // things fixed".
        Sistemate = riuscite.Count == 0
            ? ""
            : Loc.N(riuscite.Count, "1 cosa sistemata", "{0} cose sistemate", "1 thing fixed", "{0} things fixed");
        Visibile = true;
        InMisura = true;
        Frase = Loc.T("Nuova misura del punteggio…", "Re-checking the score…");
        OnPropertyChanged(nameof(NomeLettore));

        bool misurato;
        try
        {
            // A failure while measuring counts as "not measured": the summary still goes ahead,
            // showing the missing-score sentence.
            misurato = await rimisura();
        }
        catch (Exception ex)
        {
            Log.Warn("emergenza", "punteggio dopo Ripara tutto: " + ex.Message);
            misurato = false;
        }
        // The awaits above can take up to a measurement; a newer summary may have opened
        // meanwhile.
        if (giro != _giro)
            return;

        // punteggio is read only after a successful re-measure, so an old score is never shown as
        // the new one.
        int dopo = misurato ? punteggio() : -1;
        // In-misura diventa falso, ma Prima resta dov'era.
        InMisura = false;
        // Any negative value from punteggio collapses to -1, the single "no score" marker.
        Dopo = dopo >= 0 ? dopo : -1;
        Colore = Dopo >= 0 ? ColoreDelPunteggioConverter.Chiave(Dopo) : "Testo3";
        Frase = FraseDelRisultato(Prima, Dopo);
        // Pronto is set last, after Dopo, Colore and Frase, so the ring moves to a number that is
        // already in place.
        Pronto = Dopo >= 0;
        OnPropertyChanged(nameof(NomeLettore));
        // Without motion the ring wait and the pauses are skipped entirely; the items are ticked
        // at once.
        if (movimento && Pronto)
            await aspetta(DurataAnello);

        // Poi una spunta per volta, solo per le riuscite: le altre si
        // spuntano tutte insieme alla fine.
        foreach (var v in riuscite)
        {
            // Checked on each item because every pause is an await during which a new run may
            // start.
            if (giro != _giro)
                return;
            // Items already ticked cost no pause.
            if (v.Spuntata)
                continue;
            v.Spuntata = true;
            if (movimento)
                await aspetta(Passo);
        }

        // La fine non prima di tutte le spunte; se nel frattempo si e'
        // aperta una sintesi nuova non si tocca nulla.
        if (giro != _giro)
            return;
        // Every item, successful or not, ends ticked; Atteso drops only after that.
        foreach (var v in voci ?? Enumerable.Empty<VoceResocontoVista>())
            v.Spuntata = true;
        Atteso = false;
    }
}
