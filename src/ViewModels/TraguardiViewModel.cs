using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;
using BraleTra.Services.Traguardi;

namespace BraleTra.ViewModels;

/// <summary>La vetrina: le medaglie e quella scelta da mostrare.</summary>
public sealed class TraguardiViewModel : ObservableObject
{
    private readonly TraguardiService _servizio;
    private Medaglia? _scelta;

    public ObservableCollection<Medaglia> Medaglie { get; } = new();

    public TraguardiViewModel(TraguardiService servizio)
    {
        _servizio = servizio;
        Aggiorna();
    }

    public Medaglia? Scelta { get => _scelta; set => SetProperty(ref _scelta, value); }

    /// <summary>La frase col conto delle medaglie ottenute e la data da cui si contano.</summary>
    private string _frase = "";
    public string Frase { get => _frase; private set => SetProperty(ref _frase, value); }

    public void Aggiorna()
    {
        var dati = _servizio.Leggi();
        // The id is read before the list is cleared, because the selection may go stale once the
        // list is rebuilt; with nothing chosen it is "", so the lookup below falls back to the
        // first medal.
        var sceltaId = Scelta?.Id ?? "";
        Medaglie.Clear();
        foreach (var m in RegoleTraguardi.Medaglie(dati, _servizio.Oggi)) Medaglie.Add(m);
        // Keeps the user's medal selected across a refresh; if that id no longer exists the first
        // medal is chosen, and an empty list leaves Scelta null.
        Scelta = Medaglie.FirstOrDefault(m => m.Id == sceltaId) ?? Medaglie.FirstOrDefault();
        Frase = FraseDelConto(Medaglie.Count(m => m.Ottenuta), Medaglie.Count, dati.Inizio);
    }

    /// <summary>La frase di <see cref="Frase"/>: il conto delle medaglie e, se nota, la data d'inizio del
    /// conteggio. In inglese e italiano.</summary>
    public static string FraseDelConto(int ottenute, int tutte, string inizio)
    {
        // Only an exact yyyy-MM-dd date counts as known; an empty or malformed value falls to the
        // "starts today" sentence.
        string quando = DateTime.TryParseExact(inizio, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                               DateTimeStyles.None, out var d)
            ? Loc.T(" Le medaglie si contano dalla 9.0, installata su questo computer il {0}.", " Medals are counted since 9.0, installed on this computer on {0}.",
                d.ToString(Loc.FormatoData("d MMMM yyyy"), Loc.CulturaDelleDate))
            : Loc.T(" Il conteggio parte da oggi.", " The count starts today.");
        // For example, 3 earned of 12 gives "3 medals of 12." followed by the date sentence, which
        // starts with its own space.
        string conto = ottenute switch
        {
            0 => Loc.T("Nessuna medaglia ancora.", "No medals yet."),
            1 => Loc.T("1 medaglia su {0}.", "1 medal of {0}.", tutte),
            _ => Loc.T("{0} medaglie su {1}.", "{0} medals of {1}.", ottenute, tutte),
        };
        return conto + quando;
    }
}
