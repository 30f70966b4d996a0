/*
 * Turns what was read on the PC into the JSON summary sent to the phone, all in memory. Componi
 * builds the object, with fixed keys plus sections that appear only when their data exists.
 * NelLimite then drops removable sections in DaTogliere order until the envelope fits the server's
 * limit. Every object goes through Oggetto, which leaves out null values. Any other object is
 * serialized by Nodo with the snake_case options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraleTra.Services.Telefono;

/// <summary>
/// Il riassunto per il telefono: dall'ingresso letto sul PC al dizionario che va nella busta.
/// Qui solo la forma, tutto in memoria: le letture le fa StatoDelPcVero.
/// </summary>
public static class ComponiStatoTelefono
{
    /// <summary>
    /// Le parti che si possono togliere quando il riassunto non sta nel limite del server, dalla
    /// meno importante: punteggio, cose, backup e dischi restano sempre.
    /// </summary>
    private static readonly string[] DaTogliere = { "storico", "meccanico", "hardware", "traguardi", "errori", "informazioni", "riparazioni" };

    /// <summary>
    /// Copies the shared phone options, then makes property names snake_case lowercase and includes
    /// public fields, so records turned into nodes by Nodo follow the same key style.
    /// </summary>
    private static readonly JsonSerializerOptions Opzioni = new(CriptoTelefono.OpzioniJson) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, IncludeFields = true };

    /// <summary>
    /// A null azioni gives an empty "azioni" array. Riparazioni, errori, traguardi, storico,
    /// hardware and meccanico appear only when their input is non-null, so NelLimite may find them
    /// already missing.
    /// </summary>
    public static JsonObject Componi(IngressoStato i, string nomePc, IReadOnlyList<AzioneTelefono>? azioni)
    {
        var o = new JsonObject
        {
            ["pc_nome"] = nomePc ?? "",
            ["versione"] = i.Versione,
            ["lingua"] = Helpers.Loc.Lang,
            ["punteggio"] = i.Punteggio,
            ["giudizio"] = i.Giudizio,
            ["frase"] = FraseBreve(i.Frase),
            ["misurato"] = Unix(i.Misurato),
        };
        // Each item's done flag, tool, remedy and tab key are looked up by c.Aperto. A failed
        // lookup yields null, so Oggetto omits that key rather than writing null.
        o["cose"] = new JsonArray(i.Cose.Select(c => (JsonNode)Oggetto(
            ("area", c.Titolo), ("nome", c.Aperto), ("da_sistemare", c.Bene), ("vanto", c.Spiegazione),
            ("fatta", i.CoseFatte.Contains(c.Aperto)),
            ("strumento", i.Strumenti.TryGetValue(c.Aperto, out var s) ? s.Valore : null),
            ("rimedio", i.Strumenti.TryGetValue(c.Aperto, out var r) ? r.Storia : null),
            ("scheda", i.ChiaviDelleSchede.TryGetValue(c.Aperto, out var k) ? k : null))).ToArray());
        o["informazioni"] = new JsonArray(i.Informazioni.Select(x => (JsonNode)Oggetto(("area", x.Scheda), ("breve", x.Riga), ("nome", x.Colore))).ToArray());
        // Sizes are rounded to one decimal, for example 12.345 becomes 12.3. The "backup" key
        // appears only for disks whose name is in DischiDeiBackup.
        o["dischi"] = new JsonArray(i.Dischi.Select(d => (JsonNode)Oggetto(
            ("nome", d.Nome), ("windows", d.Presente), ("liberi_gb", Math.Round(d.GiaBraleTra, 1)),
            ("totale_gb", Math.Round(d.Usati, 1)), ("stato", StatoDaLivello(d.Colore)),
            ("backup", i.DischiDeiBackup.TryGetValue(d.Nome, out var b) ? Nodo(b) : null))).ToArray());
        o["backup"] = Oggetto(("configurato", i.BackupConfigurato), ("esito", i.BackupEsito), ("stato", StatoDaLivello(i.BackupLivello)),
            ("dove", i.BackupDove), ("ultimo", Unix(i.BackupUltimo)), ("saltati_in_uso", i.BackupSaltatiInUso),
            ("protetto_altrove", i.BackupProtettoAltrove),
            ("altro", i.BackupAltro is { } a ? Oggetto(("nome", a.Nome), ("attivo", a.Attivo), ("indicato", a.Indicato), ("ultima", Unix(a.Ultima))) : null));
        // Temperatures go through Gradi, and an empty reason is left out entirely.
        o["temperatura"] = Oggetto(("cpu", Gradi(i.TemperaturaCpu)), ("disco", Gradi(i.TemperaturaDisco)), ("gpu", Gradi(i.TemperaturaGpu)),
            ("motivo", i.TemperaturaMotivo.Length > 0 ? i.TemperaturaMotivo : null));
        o["misure"] = Oggetto(("aggiornamenti", i.AggiornamentiInAttesa), ("avvio", i.ProgrammiAllAvvio),
            ("acceso_ore", i.UptimeOre is { } u ? Math.Round(u, 1) : null),
            ("ultimo_punto", Unix(i.UltimoPuntoRipristino)), ("ultimo_controllo", Unix(i.UltimoControllo)),
            ("da_parte_byte", i.SpazioDaParte?.Totale));
        // A negative Percento means no known progress, so "avanz" is omitted.
        o["lavori"] = new JsonArray(i.Lavori.Select(l => (JsonNode)Oggetto(
            ("id", l.Id), ("rif", l.Rif), ("titolo", l.Titolo), ("origine", l.Origine), ("avanz", l.Percento >= 0 ? l.Percento : null),
            ("testo", FraseBreve(l.Frase)), ("annullabile", l.Annullabile), ("annullato", l.Annullato))).ToArray());
        o["azioni"] = new JsonArray((azioni ?? Array.Empty<AzioneTelefono>()).Select(x => (JsonNode)x.InJson()).ToArray());
        o["riparazioni_dal_telefono"] = i.RiparazioniDalTelefono;
        if (i.Riparazioni != null)
            o["riparazioni"] = new JsonArray(i.Riparazioni.Select(f => (JsonNode)Oggetto(("famiglia", f.Scheda),
                ("schede", new JsonArray(f.Aree.Select(a => (JsonNode)Area(a)).ToArray())))).ToArray());
        if (i.Errori != null)
            o["errori"] = Oggetto(("totale", i.Errori.Totale), ("riassunto", i.Errori.Riassunto), ("letti", Unix(i.Errori.Letti)),
                ("gruppi", new JsonArray(i.Errori.Gruppi.Select(g => (JsonNode)Oggetto(("nome", g.Nome), ("volte", g.Volte), ("ultimo", Unix(g.Ultimo)),
                    ("stato", g.Stato), ("perche", FraseBreve(g.Perche)), ("cosa_fare", FraseBreve(g.CosaFare)))).ToArray())));
        if (i.Traguardi != null) o["traguardi"] = Nodo(i.Traguardi);
        if (i.Storico != null) o["storico"] = Nodo(i.Storico);
        // A JsonNode can belong to only one parent, so a deep copy is attached and the input's
        // node stays free.
        if (i.Hardware != null) o["hardware"] = i.Hardware.DeepClone();
        if (i.Meccanico != null) o["meccanico"] = i.Meccanico.DeepClone();
        // "fermato" is present only when SpegnimentoFermato reports something for the current Unix
        // time.
        if (SpegnimentoFermato.Adesso(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) is { } fermato) o["fermato"] = fermato;
        return o;
    }

    /// <summary>
    /// Toglie dal riassunto le parti meno importanti finché la busta non sta in <paramref name="limite"/>
    /// caratteri; dice quali ha tolto.
    /// </summary>
    public static List<string> NelLimite(JsonObject stato, int limite)
    {
        var tolte = new List<string>();
        foreach (var k in DaTogliere)
        {
            // Length is checked before each removal, so removal stops as soon as the envelope
            // fits. If it fits after dropping "storico" and "meccanico", only those two are
            // returned. Keys that were never added are not counted.
            if (CriptoTelefono.LunghezzaDati(stato) <= limite) break;
            if (stato.Remove(k)) tolte.Add(k);
        }
        return tolte;
    }

    /// <summary>La prima frase, al massimo 120 caratteri.</summary>
    public static string FraseBreve(string? frase)
    {
        var s = (frase ?? "").Trim();
        // Keeps the text up to and including the first ". ": "Disco pieno. Libera spazio." becomes
        // "Disco pieno.". A ". " at index 0 is ignored, and the result is then capped at 120
        // characters.
        var punto = s.IndexOf(". ", StringComparison.Ordinal);
        if (punto > 0) s = s[..(punto + 1)];
        return EsitoAzioneTelefono.Taglia(s, 120);
    }

    /// <summary>Il livello di una lettura del PC come stato del telefono: ok, guarda, sistema, info o nd.</summary>
    public static string StatoDaLivello(string? livello) => (livello ?? "") switch
    {
        "ok" => "ok",
        "da-guardare" or "guarda" or "attenzione" => "guarda",
        "da-sistemare" or "sistema" or "critico" or "errore" => "sistema",
        "informazione" or "info" => "info",
        _ => "nd",
    };

    private static JsonObject Area(AreaTelefono a)
    {
        var o = Oggetto(("chiave", a.Chiave), ("nome", a.Nome), ("stato", a.Stato), ("frase", a.Frase),
            ("cura", a.Cura.Length > 0 ? a.Cura : null), ("info", a.Info), ("fuori", a.Fuori.Length > 0 ? a.Fuori : null),
            ("tasto_sul_pc", a.TastoSulPc.Length > 0 ? a.TastoSulPc : null));
        o["righe"] = new JsonArray(a.Righe.Select(r => (JsonNode)Oggetto(("voce", r.Voce), ("stato", r.Valore))).ToArray());
        // The "scelte" object is written only when there is at least one choice.
        if (a.Scelte.Count > 0) o["scelte"] = new JsonObject(a.Scelte.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));
        return o;
    }

    /// <summary>Un oggetto dalle coppie; i valori nulli restano fuori, perché la busta resti piccola.</summary>
    private static JsonObject Oggetto(params (string Chiave, object? Valore)[] coppie)
    {
        var o = new JsonObject();
        // Types are tested in order: nodes are reused as they are, and common primitives become
        // JSON values directly. Anything else, such as float or decimal, goes through Nodo.
        foreach (var (k, v) in coppie)
            if (v != null) o[k] = v switch
            {
                JsonNode n => n,
                string t => JsonValue.Create(t),
                bool b => JsonValue.Create(b),
                int n => JsonValue.Create(n),
                long n => JsonValue.Create(n),
                double n => JsonValue.Create(n),
                _ => Nodo(v),
            };
        return o;
    }

    /// <summary>
    /// Serializes by runtime type, so members of derived types are kept.
    /// </summary>
    private static JsonNode? Nodo(object valore) => JsonSerializer.SerializeToNode(valore, valore.GetType(), Opzioni);

    /// <summary>
    /// Null or DateTime.MinValue gives null. Otherwise the offset follows the value's Kind: UTC
    /// values use zero, while local and unspecified values use the machine's local offset.
    /// </summary>
    private static long? Unix(DateTime? t) => t is { } v && v > DateTime.MinValue ? new DateTimeOffset(v).ToUnixTimeSeconds() : null;

    /// <summary>
    /// Math.Round rounds halves to even: 41.5 becomes 42 and 42.5 also becomes 42.
    /// </summary>
    private static int? Gradi(double? t) => t is { } v ? (int)Math.Round(v) : null;
}
