using System.Collections.Generic;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// Un disco del PC preparato per la sua scheda: giudizio, letture e testi già decisi, fuori dal codice
/// visivo
/// </summary>
public sealed class SchedaDisco
{
    /// <summary>
    /// Il giudizio sulla salute del disco
    /// </summary>
    public DiskHealth Giudizio { get; set; }

    /// <summary>Lo stesso giudizio come livello dell'anello</summary>
    public string Livello => SchedaTecnica.LivelloDellaSalute(Giudizio);

    /// <summary>Lo stesso giudizio come parola intera</summary>
    public string GiudizioParola => SaluteDischi.Parola(Giudizio);

    /// <summary>
    /// Text fields start empty rather than null so the bindings built from them never show null.
    /// </summary>
    public string Nome { get; set; } = "";
    public string Sottotitolo { get; set; } = "";
    public string LettoAlle { get; set; } = "";

    /// <summary>
    /// Perché, in parole semplici, il disco ha quel giudizio, quando serve spiegarlo
    /// </summary>
    public string SpiegazioneGiudizio { get; set; } = "";

    public List<RigaScheda> Righe { get; set; } = new();
    public List<RigaContatore> Contatori { get; set; } = new();
    public List<Previsione> Segnalazioni { get; set; } = new();
    /// <summary>
    /// These flags follow the lists, so each section is shown only when it has rows.
    /// </summary>
    public bool HaContatori => Contatori.Count > 0;
    public bool HaSegnalazioni => Segnalazioni.Count > 0;
    public List<BarraTemperatura> Temperature { get; set; } = new();
    /// <summary>
    /// At least two readings are needed before temperatures are shown.
    /// </summary>
    public bool HaTemperature => Temperature.Count > 1;

    /// <summary>Il titolo della sezione dei dati tecnici</summary>
    public string TitoloTecnici { get; set; } = "";
    public List<RigaScheda> Tecnici { get; set; } = new();
    public bool HaTecnici => Tecnici.Count > 0;
    /// <summary>
    /// Example: a title "Dati tecnici" and a name "C:" give "Dati tecnici: C:".
    /// </summary>
    public string NomeTecnici => TitoloTecnici + ": " + Nome;

    /// <summary>
    /// A single sentence for a screen reader: name, subtitle and verdict as a word.
    /// </summary>
    public string NomeLettore =>
        Nome + ", " + Sottotitolo + ", " + Helpers.Loc.T("giudizio", "verdict") + " " + GiudizioParola;
}
