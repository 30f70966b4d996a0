using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>Lo stato del firewall e dell'antivirus del pc.</summary>
public sealed class FattiFirewall
{
    /// <summary>
    /// Null means the state could not be read, as opposed to false for "read and off".
    /// </summary>
    public bool? Acceso { get; set; }
    public int ProfiliSpenti { get; set; }
    public int ProfiliAccesiTutti { get; set; }
    /// <summary>Quanti profili del firewall sono stati letti in tutto.</summary>
    public int ProfiliLettiTutti { get; set; }
    public bool? DiTerziAcceso { get; set; }
    public string DiTerziNome { get; set; } = "";
    public bool? PcGestito { get; set; }
    /// <summary>Se è acceso un antivirus di terzi.</summary>
    public bool? AntivirusDiTerziAcceso { get; set; }
    /// <summary>Il nome con cui Windows riconosce quell'antivirus.</summary>
    public string AntivirusDiTerziNome { get; set; } = "";
    /// <summary>Se il firewall è spento da un criterio.</summary>
    public bool? SpentoDaCriterio { get; set; }
}
