using System.IO;
using BraleTra.Helpers;
namespace BraleTra.Services;

/// <summary>
/// Un rapporto che deve ancora partire: resta salvato sul PC in attesa di un invio
/// successivo.
/// </summary>
public sealed class RapportoInCoda
{
    /// <summary>
    /// Set by Metti to the full path of the written file and by Leggi to the path read; Togli needs
    /// it to remove the report once sent.
    /// </summary>
    public string File { get; set; } = "";
    public string Canale { get; set; } = "";
    public string Versione { get; set; } = "";
    public string Quando { get; set; } = "";
    public string Dettaglio { get; set; } = "";
}
