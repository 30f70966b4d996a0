namespace BraleTra.Services;

using System;
using System.Collections.Generic;
using BraleTra.Helpers;

/// <summary>
/// Una voce del confronto "prima/dopo" per una chiave.
/// </summary>
public sealed class VoceConfronto
{
    /// <summary>
    /// Pagina is looked up from this key on every read, so changing Chiave changes which page opens
    /// and whether SiApre holds.
    /// </summary>
    public string Chiave { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Frase { get; set; } = "";
    public string Esito { get; set; } = "";

    /// <summary>
    /// When Delta is empty, Prima and Ora are compared as exact text: identical strings read as
    /// unchanged, any difference (even "5" against "5.0") as about the same.
    /// </summary>
    public string Prima { get; set; } = "";
    public string DataPrima { get; set; } = "";
    public string Ora { get; set; } = "";

    /// <summary>La differenza tra prima e ora; vuota se non c'e'.</summary>
    public string Delta { get; set; } = "";

    /// <summary>Valori possibili di <see cref="Verso"/>:
    /// <see cref="Meglio"/>/<see cref="Peggio"/>/<see cref="Uguale"/>.</summary>
    public const string Meglio = "meglio";
    public const string Peggio = "peggio";
    public const string Uguale = "uguale";

    /// <summary>
    /// Compared ordinally with the constants above, so any other text counts as neither better nor
    /// worse and falls to the "Same" or "About the same" wording.
    /// </summary>
    public string Verso { get; set; } = Uguale;

    public string Fatto { get; set; } = "";

    public string Dettaglio { get; set; } = "";

    /// <summary>I valori numerici della serie dietro la voce.</summary>
    public List<double> Serie { get; set; } = new List<double>();

    /// <summary>La parola di giudizio della voce: "Peggiorato", "Migliorato",
    /// "Uguale" o "Quasi uguale".</summary>
    public string ParolaGiudizio => Verso == Peggio ? Loc.T("Peggiorato", "Worse")
        : Verso == Meglio ? Loc.T("Migliorato", "Better")
        : !string.IsNullOrEmpty(Delta) || string.Equals(Prima, Ora, StringComparison.Ordinal)
            ? Loc.T("Uguale", "Same")
            : Loc.T("Quasi uguale", "About the same");

    /// <summary>"ok" se la voce non e' peggiorata; altrimenti "informazione" se
    /// non c'e' una <see cref="Pagina"/>, "da-guardare" se c'e'.</summary>
    public string LivelloGiudizio => Verso != Peggio ? "ok"
        : Pagina.Length == 0 ? "informazione" : "da-guardare";

    /// <summary>
    /// Only a worse entry can open a page; a better or same entry never does, even when its key has
    /// one.
    /// </summary>
    public bool EPeggiorata => Verso == Peggio;

    /// <summary>La pagina dove guardare per questa chiave.</summary>
    public string Pagina => ViewModels.CosaECambiatoViewModel.DoveSiGuarda(Chiave).pagina;

    /// <summary>Solo una voce peggiorata con una pagina si puo' aprire.</summary>
    public bool SiApre => EPeggiorata && Pagina.Length > 0;

    /// <summary>Il delta per la tabella, con il segno meno tipografico.</summary>
    public string DeltaTabella => string.IsNullOrEmpty(Delta)
        ? (string.Equals(Prima, Ora, StringComparison.Ordinal)
            ? Loc.T("nessuna", "none") : "")
        : Delta.StartsWith("-", StringComparison.Ordinal) ? "−" + Delta[1..]
            : Delta;

    public bool EMediana { get; set; }

    /// <summary>Il delta mostrato; senza delta, "invariato" o "quasi uguale".</summary>
    public string DeltaMostrato =>
        string.IsNullOrEmpty(Delta)
            ? (string.Equals(Prima, Ora, StringComparison.Ordinal)
                ? Loc.T("invariato", "unchanged")
                : Loc.T("quasi uguale", "about the same"))
            : Delta;
}

/// <summary>Il blocco "prima/dopo" del confronto.</summary>
public sealed class ConfrontoReport
{
    /// <summary>I giorni della finestra di confronto.</summary>
    public int GiorniFinestra { get; set; }

    /// <summary>
    /// Counts entries only; it stays false for an empty list whatever Verso holds.
    /// </summary>
    public bool HaDati => Voci.Count > 0;

    public string Titolo { get; set; } = "";

    public string Testo { get; set; } = "";

    /// <summary>Il verso complessivo:
    /// <see cref="Meglio"/>/<see cref="Peggio"/>/<see cref="Uguale"/>/
    /// <see cref="Misto"/>/<see cref="Muto"/>.</summary>
    public string Verso { get; set; } = Muto;

    /// <summary>
    /// These strings match those in VoceConfronto, so an entry's verdict can be copied here and
    /// still compare equal.
    /// </summary>
    public const string Meglio = "meglio";
    public const string Peggio = "peggio";
    public const string Uguale = "uguale";
    public const string Misto = "misto";
    public const string Muto = "muto";

    /// <summary>
    /// HaDati reads Count directly, so this list must not be set to null.
    /// </summary>
    public List<VoceConfronto> Voci { get; set; } = new List<VoceConfronto>();

    /// <summary>La nota in calce sullo storico.</summary>
    public string NotaStorico { get; set; } = "";
}
