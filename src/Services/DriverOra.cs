using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Lo stato dei driver come lo restituisce la lettura. `Misurato` resta
/// falso quando la lettura non è stata fatta.
/// </summary>
public sealed class DriverOra
{
    /// <summary>
    /// Every count below is meaningful only when Misurato is true; otherwise the zeros mean "not
    /// read", not "no drivers".
    /// </summary>
    public bool Misurato { get; set; }
    public int Totale { get; set; }
    public int Controllati { get; set; }
    /// <summary>
    /// Counts of all drivers, those checked, and those with dates judged right, taken from the same
    /// reading.
    /// </summary>
    public int DateCorrette { get; set; }

    /// <summary>Da quanti anni un driver si considera vecchio.</summary>
    public int SogliaAnni { get; set; } = 3;

    /// <summary>
    /// Groups whose drivers are older than SogliaAnni.
    /// </summary>
    public List<GruppoDriver> DaControllare { get; set; } = new();

    /// <summary>
    /// List of single drivers kept apart from the groups; the name is used as it stands.
    /// </summary>
    public List<VoceDriver> Chiave { get; set; } = new();

    /// <summary>
    /// Components for which no driver from the maker was found.
    /// </summary>
    public List<string> ComponentiSenzaDriverDelProduttore { get; set; } = new();

    /// <summary>
    /// Produttore e modello del PC, «» se non si leggono.
    /// </summary>
    public string ProduttoreDelPc { get; set; } = "";
    /// <summary>
    /// Like ProduttoreDelPc, empty when it can't be read.
    /// </summary>
    public string ModelloDelPc { get; set; } = "";

    /// <summary>
    /// Text explaining the reading to the user, empty until it is filled.
    /// </summary>
    public string Spiegazione { get; set; } = "";
}
