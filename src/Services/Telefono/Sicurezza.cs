using System;
using System.Text.Json.Nodes;

namespace BraleTra.Services.Telefono;

/// <summary>
/// Ricorda per un tempo limitato l'ultima azione che il capo ha rifiutato,
/// così che il telefono la mostri già chiusa.
/// </summary>
public static class SpegnimentoFermato
{
    private static JsonObject? _ultimo;
    private static long _quando;
    private static readonly object _chiave = new();

    /// <summary>Quanto l'agente ricorda il rifiuto del capo (s, un giorno).</summary>
    public const long DurataS = 86400;

    /// <summary>
    /// Il capo ha negato il permesso: l'azione deve uscire già chiusa al telefono.
    /// </summary>
    public static void Segna(
        string azione, string cid, string motivo, string testo, long quando)
    {
        lock (_chiave)
        {
            // Time and record are written under the same lock, so Adesso never pairs a new time
            // with an old record.
            _quando = quando;
            _ultimo = new JsonObject
            {
                ["azione"] = azione,
                ["cid"] = cid,
                ["esito"] = "bloccato",
                ["motivo"] = motivo,
                ["quando"] = quando,
                ["testo"] = testo,
            };
        }
    }

    /// <summary>Lo stato corrente del fermo, se ancora valido rispetto all'<paramref name="ora"/> richiesta.</summary>
    public static JsonObject? Adesso(long ora)
    {
        lock (_chiave)
        {
            // The record stays visible while ora - _quando < DurataS: marked at 1000, it shows up
            // to ora 87399 and is gone from 87400. The copy keeps callers from editing the stored
            // record.
            return _ultimo != null && ora - _quando < DurataS
            ? (JsonObject)_ultimo.DeepClone() : null;
        }
    }

    internal static void Dimentica()
    {
        lock (_chiave)
        {
            // _quando is left as is, since Adesso checks _ultimo first.
            _ultimo = null;
        }
    }
}

/// <summary>
/// La regola di rango per portare una riparazione del catalogo sul telefono.
/// </summary>
public static class RegolaRiparazioniDaRemoto
{
    public const string Prefisso = "rip:";

    /// <summary>
    /// Entra solo una riparazione in modo fisso con una cura eseguibile, sicura in
    /// automatico o ammessa da remoto con conferma, reversibile e annullabile.
    /// </summary>
    public static bool Ammessa(BraleTra.Services.Risoluzioni.Risoluzione? r)
    {
        if (r is null || r.Modo != BraleTra.Services.Risoluzioni.ModoRisoluzione.Esegue || !r.HaUnaCura)
        {
            return false;
        }

        if (!r.SicuraInAutomatico && !r.DaRemotoConConferma)
        {
            return false;
        }

        // A repair must be reversible and also not marked as impossible to undo.
        return r.Reversibile && !r.NonSiAnnulla;
    }

    /// <summary>L'area recuperabile di una chiave del catalogo, per nome al telefono.</summary>
    public static string Area(string chiave)
    {
        var nodo = BraleTra.Services.Risoluzioni.Risoluzione.Spezza(chiave).Item1;
        var punto = nodo.IndexOf('.');
        // If there is no dot, or it is the first character, the whole node is the branch. For
        // example, "rete.dns" gives "rete", while ".x" stays ".x".
        var ramo = punto > 0 ? nodo[..punto] : nodo;
        // Unknown branches fall into the generic "riparazioni" area.
        return ramo switch
        {
            "windows-update" => "aggiornamenti",
            "rete" or "wifi" => "rete",
            "spazio" => "spazio",
            "avvio" => "avvio",
            "temperatura" => "temperatura",
            "sicurezza" => "sicurezza",
            "lentezza" or "processo" => "prestazioni",
            _ => "riparazioni",
        };
    }
}
