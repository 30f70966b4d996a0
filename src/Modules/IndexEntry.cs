using System;
using BraleTra.Helpers;
using BraleTra.Views;

namespace BraleTra.Modules;

/// <summary>
/// Una funzione dell'indice di BraleTra (<see cref="AppIndex"/>): come si chiama, in che sezione
/// sta, dove la si trova nella finestra e dove porta.
/// </summary>
public sealed class IndexEntry
{
    public string TitleIt { get; init; } = "";
    public string TitleEn { get; init; } = "";
    /// <summary>Il nome nella lingua dell'interfaccia.</summary>
    public string Titolo => Loc.T(TitleIt, TitleEn);

    public string SezioneIt { get; init; } = "";
    public string SezioneEn { get; init; } = "";
    /// <summary>Il gruppo del menu (o «Guide», «Impostazioni») in cui si raccoglie.</summary>
    public string Sezione => Loc.T(SezioneIt, SezioneEn);

    public string DoveIt { get; init; } = "";
    public string DoveEn { get; init; } = "";
    /// <summary>Dove sta nella finestra, in poche parole; vuoto per le voci del menu.</summary>
    public string Dove => Loc.T(DoveIt, DoveEn);

    /// <summary>La sezione e il posto: «Sezione · posto».</summary>
    public string Contesto => Dove.Length > 0 ? Sezione + " · " + Dove : Sezione;

    /// <summary>La pagina che la mostra.</summary>
    public Type? PageType { get; init; }
    /// <summary>La chiave della schermata nella mappa dell'app; vuota se non ne ha una.</summary>
    public string Schermata { get; init; } = "";
    /// <summary>La guida da aprire, per le voci delle guide.</summary>
    public string? ChiaveGuida { get; init; }
    /// <summary>La scheda delle impostazioni da aprire; -1 nessuna.</summary>
    public int SchedaImpostazioni { get; init; } = -1;
    public bool SoloEsperto { get; init; }
    /// <summary>Le parole con cui la si cerca, oltre al nome.</summary>
    public string Parole { get; init; } = "";

    /// <summary>Prima di aprire la pagina: la linguetta giusta delle regolazioni, se la voce ne è una.</summary>
    public void PreparaLinguetta()
    {
        var linguetta = SpeedUpPage.LinguettaDellaChiave(Schermata);
        if (PageType == typeof(SpeedUpPage) && linguetta >= 0) SpeedUpPage.LinguettaDaAprire = linguetta;
    }

    public override string ToString() => Titolo;
}
