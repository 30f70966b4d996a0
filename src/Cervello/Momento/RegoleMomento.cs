using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello.Momento;

// ================================================================
//  Le regole e il verdetto di «che sta succedendo adesso»: una
//  regola legge la finestra e dice se scatta; il verdetto è quel che
//  MotoreMomento ne ricava.
// ================================================================

/// <summary>Il tono del verdetto: normale, da guardare, o «non so dire».</summary>
public enum TonoMomento { Normale, DaGuardare, NonSoDire }

/// <summary>Un numero misurato, con la sua etichetta, già scritto per chi legge.</summary>
public sealed record DatoMisurato(string Etichetta, string Valore);

/// <summary>
/// Una regola: i segnali che le servono, quelle che zittisce quando scatta, la schermata
/// a cui porta e la valutazione della finestra.
/// </summary>
public sealed class RegolaMomento
{
    public string Chiave { get; set; } = "";
    public TonoMomento Tono { get; set; }
    public string[] Richiede { get; set; } = Array.Empty<string>();
    public string[] Silenzia { get; set; } = Array.Empty<string>();
    public string Schermata { get; set; } = "";
    public Func<FinestraOsservata, EsitoRegolaMomento>? Valuta { get; set; }
}

/// <summary>Quel che una regola dice di una finestra: zitta, oppure scatta con un peso.</summary>
public sealed class EsitoRegolaMomento
{
    public bool Scatta { get; init; }
    public int Peso { get; init; }
    public string Titolo { get; init; } = "";
    public string Frase { get; init; } = "";
    public string CosaFare { get; init; } = "";
    public string Programma { get; init; } = "";
    public List<DatoMisurato> Dati { get; init; } = new();

    /// <summary>La regola non scatta.</summary>
    public static EsitoRegolaMomento Zitto => new();

    public static EsitoRegolaMomento Si(int peso, string titolo, string frase, List<DatoMisurato> dati,
        string cosaFare, string programma) => new()
    {
        Scatta = true,
        Peso = peso,
        Titolo = titolo ?? "",
        Frase = frase ?? "",
        Dati = dati ?? new(),
        CosaFare = cosaFare ?? "",
        Programma = programma ?? "",
    };
}

/// <summary>Una causa che ha pesato meno della prima, ma è scattata anche lei.</summary>
public sealed class CausaSecondaria
{
    public string Chiave { get; set; } = "";
    public string Titolo { get; set; } = "";
    public string Frase { get; set; } = "";
    public int Peso { get; set; }
}

/// <summary>Il verdetto su una finestra osservata.</summary>
public sealed class VerdettoMomento
{
    public string Chiave { get; set; } = "";
    public TonoMomento Tono { get; set; }
    public string Titolo { get; set; } = "";
    public string Frase { get; set; } = "";
    public string CosaFare { get; set; } = "";
    public string Schermata { get; set; } = "";
    public string Programma { get; set; } = "";
    public List<DatoMisurato> Dati { get; set; } = new();
    public List<string> NonHoPotutoGuardare { get; set; } = new();
    public List<CausaSecondaria> Altre { get; set; } = new();
    public double Fiducia { get; set; }
    public bool MisuraInsufficiente { get; set; }
}

/// <summary>I nomi dei segnali della finestra, detti a chi legge.</summary>
public static class SegnaliMomento
{
    public static string InItaliano(string segnale) => segnale switch
    {
        "processi" => Loc.T("quali programmi stavano lavorando", "which programs were working"),
        "cpu" => Loc.T("quanto lavorava il processore", "how hard the processor was working"),
        "memoria" => Loc.T("quanta memoria era occupata", "how much memory was in use"),
        "pressione-memoria" => Loc.T("quanto la memoria era sotto pressione", "how much pressure the memory was under"),
        "disco-per-processo" => Loc.T("quanto disco usava ciascun programma", "how much drive each program was using"),
        "disco-sistema" => Loc.T("quanto lavorava il disco di Windows", "how hard the Windows drive was working"),
        "rete" => Loc.T("quanto traffico passava in rete", "how much network traffic there was"),
        "temperatura" => Loc.T("la temperatura del processore", "the processor temperature"),
        "tipo-disco" => Loc.T("che tipo di disco ha Windows", "what kind of drive Windows is on"),
        "accensione" => Loc.T("da quanto è acceso il computer", "how long the computer has been on"),
        _ => segnale ?? "",
    };
}
