using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Le aree del punteggio di salute, e quelle che la persona ha escluso: un'area esclusa non toglie
/// punti e i suoi avvisi tacciono. Le escluse si salvano come elenco separato da virgole; un'area
/// nuova non c'è, e quindi conta.
/// </summary>
public static class AreeSalute
{
    /// <summary>Tutte le aree, nell'ordine del riquadro.</summary>
    public static readonly string[] Tutte =
        { "spazio", "disco", "memoria", "temperatura", "pulizia", "avvio", "errori", "copie", "sicurezza", "manutenzione" };

    /// <summary>Il nome da mostrare di un'area; quello interno se l'area non è nota.</summary>
    public static string Nome(string area) => area switch
    {
        "spazio" => Loc.T("Spazio sui dischi", "Disk space"),
        "disco" => Loc.T("Salute dei dischi", "Drive health"),
        "memoria" => Loc.T("Memoria", "Memory"),
        "temperatura" => Loc.T("Temperatura", "Temperature"),
        "pulizia" => Loc.T("Pulizia", "Cleanup"),
        "avvio" => Loc.T("Avvio", "Startup"),
        "errori" => Loc.T("Errori di Windows", "Windows errors"),
        "copie" => Loc.T("Copie dei file", "File backups"),
        "sicurezza" => Loc.T("Sicurezza", "Security"),
        "manutenzione" => Loc.T("Manutenzione", "Maintenance"),
        _ => area ?? "",
    };

    /// <summary>Le aree escluse lette dall'impostazione; quelle che non esistono più si lasciano cadere.</summary>
    public static HashSet<string> Escluse(string? salvate)
        => new((salvate ?? "").Split(',', ';').Select(a => a.Trim()).Where(a => Array.IndexOf(Tutte, a) >= 0), StringComparer.Ordinal);

    /// <summary>Le aree escluse come si salvano: una volta sola, nell'ordine di <see cref="Tutte"/>.</summary>
    public static string Salva(IEnumerable<string>? escluse)
    {
        var insieme = new HashSet<string>(escluse ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        return string.Join(",", Tutte.Where(insieme.Contains));
    }

    /// <summary>Un'area si può escludere se non è l'ultima che conta ancora; una già esclusa si può sempre riprendere.</summary>
    public static bool SiPuoEscludere(ISet<string> escluse, string area)
        => escluse.Contains(area) || Tutte.Count(a => !escluse.Contains(a)) > 1;
}
