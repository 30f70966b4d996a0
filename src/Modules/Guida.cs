using System;

namespace BraleTra.Modules;

/// <summary>
/// Una guida del <see cref="CatalogoGuide"/>: il problema, il perché, i passi in italiano e in
/// inglese, dove portare chi la segue e, se c'è, lo strumento di Windows che avvia.
/// </summary>
public sealed class Guida
{
    /// <summary>La chiave con cui la si trova (<see cref="CatalogoGuide.Trova"/>).</summary>
    public string Chiave { get; init; } = "";
    public GruppoGuida Gruppo { get; init; }
    /// <summary>Il nome del simbolo dell'icona, per esempio "TopSpeed24".</summary>
    public string Icona { get; init; } = "";
    public string TitoloIt { get; init; } = "";
    public string TitoloEn { get; init; } = "";
    /// <summary>L'avviso da leggere prima di cominciare; vuoto se non serve.</summary>
    public string AvvisoIt { get; init; } = "";
    public string AvvisoEn { get; init; } = "";
    public string PercheIt { get; init; } = "";
    public string PercheEn { get; init; } = "";
    /// <summary>I passi, ognuno in italiano e in inglese.</summary>
    public (string It, string En)[] Passi { get; init; } = Array.Empty<(string, string)>();
    public string QuandoNonServeIt { get; init; } = "";
    public string QuandoNonServeEn { get; init; } = "";
    /// <summary>Le chiavi delle schermate dove la guida porta (<see cref="DestinazioniGuide"/>).</summary>
    public string[] Destinazioni { get; init; } = Array.Empty<string>();
    /// <summary>Le parole con cui la si cerca.</summary>
    public string Parole { get; init; } = "";
    /// <summary>Lo strumento che la guida avvia, o <see cref="AzioneGuida.Nessuna"/>.</summary>
    public AzioneGuida Esegue { get; init; }
    public string EtichettaAzioneIt { get; init; } = "";
    public string EtichettaAzioneEn { get; init; } = "";
    /// <summary>Quanto dura lo strumento che avvia.</summary>
    public string DurataIt { get; init; } = "";
    public string DurataEn { get; init; } = "";
    public string DettagliTecniciIt { get; init; } = "";
    public string DettagliTecniciEn { get; init; } = "";
    /// <summary>Se prima dello strumento si crea un punto di ripristino.</summary>
    public bool PuntoDiRipristino { get; init; }
}
