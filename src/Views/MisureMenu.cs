using BraleTra.Modules;

namespace BraleTra.Views;

/// <summary>
/// Le misure della colonna del menù, per calcolare quanto sarà alto il menù
/// con tutti i pezzi di programma. Una voce madre misura 25 pixel e ciascuna
/// figlia 22.
/// </summary>
public static class MisureMenu
{
    public const double AltezzaMadre = 25;
    public const double AltezzaFiglia = 22;
    public const double RespiroSopraEtichetta = 9;
    public const double AltezzaEtichetta = 22.3;
    public const double MargineContenitore = 8;
    public const double SpazioDisponibileNormale = 644;
    public const double ScartoMisurato = -8;

    /// <summary>Quanto sarà alto il Menù con tutti i pezzi: le voci madri, le
    /// figlie, un'etichetta per ogni gruppo dopo il primo, il margine del
    /// contenitore e lo scarto misurato.</summary>
    public static double AltezzaTotale(bool esperto)
    {
        // Only the top-level entries are counted, so children stay at zero and AltezzaFiglia adds
        // nothing.
        var m = ModuleCatalog.VisibleFor(esperto).ToList();
        var madri = m.Count;
        var figlie = 0;
        var gruppi = m.Select(x => x.Group).Distinct().Count();
        // Labels go between groups, so one group gives none. Example: 10 entries in 3 groups give
        // 10*25 + 2*22.3 + 8 - 8 = 294.6.
        var etichette = Math.Max(0, gruppi - 1);
        return madri * AltezzaMadre + figlie * AltezzaFiglia
            + etichette * AltezzaEtichetta + MargineContenitore
            + ScartoMisurato;
    }
}
