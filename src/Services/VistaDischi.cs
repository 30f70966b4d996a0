using System.Collections.Generic;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// Come viene mostrato lo stato dei dischi del PC: livello, titolo, frase e riscontri già decisi, fuori
/// dal codice dell'interfaccia
/// </summary>
public sealed class VistaDischi
{
    /// <summary>
    /// Il livello della vista, <c>"sconosciuto"</c> finché non è deciso
    /// </summary>
    public string Livello = "sconosciuto";

    /// <summary>
    /// Heading and sentence for the disks view; empty until the view is decided.
    /// </summary>
    public string Titolo = "";
    public string Frase = "";
    /// <summary>
    /// Findings already decided, shown one after another.
    /// </summary>
    public List<FattoDeiDischi> Fatti = new();
    public string Conteggio = "";

    /// <summary>
    /// Se da questo stato vale la pena di <em>consigliare</em> il backup
    /// </summary>
    public bool ConsigliaLaCopia;

    /// <summary>
    /// I dischi del PC uno per uno, con tutto il necessario a farne la scheda
    /// </summary>
    public List<SchedaDisco> Dischi = new();
}

/// <summary>Un riscontro: l'icona e il testo, già decisi</summary>
public sealed class FattoDeiDischi
{
    /// <summary>
    /// Icon and text are fixed when the finding is made and can't change afterwards.
    /// </summary>
    public FattoDeiDischi(string icona, string testo)
    {
        Icona = icona;
        Testo = testo;
    }

    public string Icona { get; }
    public string Testo { get; }
}
