using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;
using BraleTra.Services;
using static BraleTra.Helpers.Loc;
using static BraleTra.Services.CleanupService;

namespace BraleTra.ViewModels;

// Una voce nell'analisi dello spazio su disco: una cartella o un file, con il suo peso,
// lo stato della lettura ("in attesa", "in lettura", "non letta") e il verdetto di pulizia.
public sealed class RigaSpazio : ObservableObject
{
    // Una cartella, e non un file.
    public required bool IsFolder { get; init; }

    public string FullPath { get; init; } = "";
    public string Nome { get; init; } = "";
    public string Descrizione { get; init; } = "";
    /// <summary>
    /// NelDubbio by default keeps the row from being deleted unless a reason of Nessuno is given.
    /// </summary>
    public MotivoProtezione MotivoNonSiElimina { get; init; } = MotivoProtezione.NelDubbio;

    public string NomeCompleto => FullPath;

    // Il suo verdetto: svuotabile, importante o normale.
    public required Verdetto IlVerdetto { get; init; }
    public bool PuoSvuotare => IlVerdetto == Verdetto.Svuotabile;
    public bool Importante => IlVerdetto == Verdetto.Importante;

    public string EtichettaSvuota => PuoSvuotare
        ? VerdettoSpazio.EtichettaSvuota(FullPath) : "";
    public string AvvisoImportante => Importante
        ? VerdettoSpazio.AvvisoImportante(FullPath) : "";
    /// <summary>
    /// Only a measured item with a Normale verdict and no protection reason can be deleted. Since
    /// the default reason is NelDubbio, a row built without MotivoNonSiElimina is never deletable.
    /// </summary>
    public bool PuoEliminare => IlVerdetto == Verdetto.Normale && MotivoNonSiElimina == MotivoProtezione.Nessuno && Misurata;

    // La spunta resta solo se la voce si può eliminare.
    public bool Scelta
    {
        get => _scelta;
        // Asking for true on a row that cannot be deleted stores false. SceltaCambiata fires only
        // when the stored value really changes, so a refused tick raises no event.
        set { if (SetProperty(ref _scelta, value && PuoEliminare)) SceltaCambiata?.Invoke(); }
    }
    bool _scelta;

    // Avvisa chi tiene il conto delle voci scelte.
    internal Action? SceltaCambiata { get; set; }

    // A chi la legge pronunciare, non compitare: la casella ha il suo nome davanti.
    public string NomeDellaCasella => T("Scegli “{0}” per eliminarla insieme ad altre voci", "Choose “{0}” to delete it together with other items", Nome);
    public string NomeDelTastoElimina => T("Elimina “{0}”: la sposta nel Cestino, dopo una conferma", "Delete “{0}”: moves it to the Recycle Bin, after a confirmation", Nome);

    /// <summary>
    /// -1 means the share is not known, and DelDiscoTesto then shows nothing.
    /// </summary>
    private double _delDisco = -1;

    // Colore della fetta nell'anello; null = nessun colore.
    public Brush? ColoreNellAnello
    {
        get => _coloreNellAnello;
        // HaColore is read from the same field, so it is notified whenever the colour changes.
        set { if (SetProperty(ref _coloreNellAnello, value)) OnPropertyChanged(nameof(HaColore)); }
    }
    Brush? _coloreNellAnello;
    public bool HaColore => ColoreNellAnello is not null;

    // Misura effettiva; null = ancora in attesa. Cambiarla avvisa anche le proprietà calcolate,
    // così lo schermo ridisegna sfondo e testo da solo.
    public long? Byte
    {
        get => _byte;
        set { if (SetProperty(ref _byte, value)) Notifica(); }
    }
    long? _byte;

    public bool InLettura
    {
        get => _inLettura;
        set { if (SetProperty(ref _inLettura, value)) Notifica(); }
    }
    bool _inLettura;

    public bool NonLetta
    {
        get => _nonLetta;
        set { if (SetProperty(ref _nonLetta, value)) Notifica(); }
    }
    bool _nonLetta;

    public long ByteFinora
    {
        get => _byteFinora;
        // The partial count only feeds the text shown while reading, so only StatoTesto is
        // notified.
        set { if (SetProperty(ref _byteFinora, value)) OnPropertyChanged(nameof(StatoTesto)); }
    }
    long _byteFinora;

    public double Quota
    {
        get => _quota;
        set => SetProperty(ref _quota, value);
    }
    double _quota;

    // Quota del disco occupata dalla voce, in percentuale; negativa = non nota.
    public double DelDisco
    {
        get => _delDisco;
        // Only the texts that use the share are notified here. DelDiscoTesto also depends on Byte,
        // so Notifica raises it too.
        set { if (SetProperty(ref _delDisco, value)) { OnPropertyChanged(nameof(DelDiscoTesto)); OnPropertyChanged(nameof(DelDiscoFrase)); OnPropertyChanged(nameof(NomePerLoSchermo)); } }
    }

    public long? Occupato
    {
        get => _occupato;
        set { if (SetProperty(ref _occupato, value)) Notifica(); }
    }
    long? _occupato;
    /// <summary>
    /// This stays empty until Byte is known, even when Occupato is already set.
    /// </summary>
    public string OccupatoTesto => _occupato.HasValue && _byte.HasValue ? CleanupService.FormatBytes(_occupato.Value) : "";

    // Quanto pesa davvero: lo spazio occupato prevale sulla dimensione, se è noto.
    public long? Peso => _byte.HasValue ? (_occupato ?? _byte) : null;
    public string PesoTesto => Peso.HasValue ? FormatBytes(Peso.Value) : "";
    public string DelDiscoFrase => DelDiscoTesto.Length > 0 ? T("{0} del disco", "{0} of the disk", DelDiscoTesto) : "";
    public bool Misurata => _byte.HasValue;

    // Non misurata, né in lettura, né rifiutata da Windows.
    public bool InAttesa => !_byte.HasValue && !_inLettura && !_nonLetta;
    // Non misurata in questo momento, per qualsiasi motivo: in fila, oppure Windows non
    // la lascia leggere.
    public bool NonMisurata => !_byte.HasValue && !_inLettura;

    public string DimensioneTesto => _byte.HasValue
        ? CleanupService.FormatBytes(_byte.Value) : "";

    // Sotto l'uno per cento, con un peso vero, dice "<1%" invece di "0%".
    public string DelDiscoTesto => _byte.HasValue && _delDisco >= 0
        ? (_delDisco < 1 && _byte.Value > 0 ? "<1%" : _delDisco.ToString("0") + "%")
        : "";

    /// <summary>
    /// InLettura is checked before NonLetta, so a row that is being read again shows its progress
    /// rather than the refusal.
    /// </summary>
    public string StatoTesto => _inLettura ? T("In lettura: {0} finora", "Reading: {0} so far", FormatBytes(_byteFinora))
                              : _nonLetta ? T("non letta: Windows non la lascia leggere", "not read: Windows doesn't allow reading it")
                              : T("in attesa", "waiting");

    // Nome, descrizione, poi quanto occupa sul disco e la percentuale, oppure lo stato.
    public string NomePerLoSchermo => Nome + (Descrizione.Length > 0 ? ", " + Descrizione : "")
                                     + ", " + (_byte.HasValue
                                               ? T("occupa {0} sul disco", "uses {0} on disk", PesoTesto)
                                                 + (DelDiscoFrase.Length > 0 ? ", " + DelDiscoFrase : "")
                                               : StatoTesto);

    /// <summary>
    /// Every property computed from Byte, InLettura, NonLetta or Occupato must be listed here.
    /// Otherwise the screen keeps showing its old value.
    /// </summary>
    private void Notifica()
    {
        OnPropertyChanged(nameof(Misurata));
        OnPropertyChanged(nameof(InAttesa));
        OnPropertyChanged(nameof(NonMisurata));
        OnPropertyChanged(nameof(DimensioneTesto));
        OnPropertyChanged(nameof(DelDiscoTesto));
        OnPropertyChanged(nameof(StatoTesto));
        OnPropertyChanged(nameof(NomePerLoSchermo));
        OnPropertyChanged(nameof(OccupatoTesto));
        OnPropertyChanged(nameof(PuoEliminare));
        OnPropertyChanged(nameof(Peso));
        OnPropertyChanged(nameof(PesoTesto));
        OnPropertyChanged(nameof(DelDiscoFrase));
    }

    /// <summary>
    /// This returns the same sentence given to the screen reader, so any control that falls back to
    /// ToString shows it too.
    /// </summary>
    public override string ToString() => NomePerLoSchermo;
}
