// Stand-in for the phone relay server that BraleTra's bridge (src/Services/Telefono) talks to. The
// real relay can't be had here; this one answers the same paths on 127.0.0.1 and keeps, in memory,
// what one side posts for the other: the PC's registration, pairings, state, results and alerts,
// the phone's commands. It never opens an envelope: the encryption stays between PC and phone.
// Run alone: dotnet run --project stubs/PonteTelefono -- [port], then BRALETRA_PONTE=http://127.0.0.1:PORT/
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BraleTra.Stubs;

public sealed class PonteDiProva : IDisposable
{
    private sealed class Tel { public string Id = "", Gettone = ""; public bool Confermato; public JsonObject? Chiave; }
    private sealed class Abbinamento
    {
        public string Id = "", Codice = "", PubPc = "", Stato = "attesa", Tel = "", Impegno = "", NPc = "", PubTel = "", NTel = "";
        public JsonNode? Ciao; public long Scade;
    }
    private sealed class Pc
    {
        public string Id = "", Gettone = "", Campanello = "", Codice = "";
        public long Rev, Seq, ApertoFino; public int G, Revoche;
        public JsonObject? Stato;
        public Abbinamento? Abb;
        public readonly List<JsonObject> Comandi = new(), Avvisi = new();
        public readonly Dictionary<string, Tel> Telefoni = new();
        public readonly Dictionary<string, JsonArray> Esiti = new();
    }

    private readonly HttpListener _ascolto = new();
    private readonly List<Pc> _pc = new();
    private readonly object _chiave = new();

    /// <summary>L'indirizzo a cui risponde, con la barra finale.</summary>
    public string Indirizzo { get; }

    /// <summary>Parte su 127.0.0.1, sulla porta data o su una libera.</summary>
    public PonteDiProva(int porta = 0)
    {
        if (porta == 0)
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        }
        Indirizzo = "http://127.0.0.1:" + porta + "/";
        _ascolto.Prefixes.Add(Indirizzo);
        _ascolto.Start();
        _ = Task.Run(Ascolta);
    }

    public static void Main(string[] args)
    {
        using var p = new PonteDiProva(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine("Ponte di prova su " + p.Indirizzo + " (BRALETRA_PONTE=" + p.Indirizzo + "); Ctrl+C per chiudere.");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() { try { _ascolto.Close(); } catch { } }

    private async Task Ascolta()
    {
        while (_ascolto.IsListening)
        {
            HttpListenerContext c;
            try { c = await _ascolto.GetContextAsync(); } catch { return; }
            try
            {
                var corpo = c.Request.HasEntityBody ? JsonNode.Parse(await new StreamReader(c.Request.InputStream).ReadToEndAsync()) as JsonObject : null;
                int http; JsonObject? r; string etag = "";
                lock (_chiave) (http, r, etag) = Rispondi(c.Request.HttpMethod, c.Request.Url!.AbsolutePath.TrimStart('/'),
                    c.Request.QueryString, c.Request.Headers["X-Gettone"] ?? "", c.Request.Headers["If-None-Match"] ?? "", corpo ?? new JsonObject());
                c.Response.StatusCode = http;
                if (etag.Length > 0) c.Response.Headers["ETag"] = etag;
                if (r != null)
                {
                    var b = Encoding.UTF8.GetBytes(r.ToJsonString());
                    c.Response.ContentType = "application/json";
                    await c.Response.OutputStream.WriteAsync(b);
                }
            }
            catch { c.Response.StatusCode = 400; }
            try { c.Response.Close(); } catch { }
        }
    }

    private static JsonObject Ok(JsonObject? o = null) { o ??= new JsonObject(); o["ok"] = true; return o; }
    private static (int, JsonObject?, string) No(int http, string errore) => (http, new JsonObject { ["ok"] = false, ["errore"] = errore }, "");
    private static string Id() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static long Adesso() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static string S(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    private static JsonObject Ritmi() => new() { ["giro_base_s"] = 600, ["giro_svelto_s"] = 20, ["battito_s"] = 3600 };

    private (int, JsonObject?, string) Rispondi(string metodo, string via, System.Collections.Specialized.NameValueCollection q, string gettone, string seNon, JsonObject b)
    {
        // Il campanello: senza gettone, con l'e-tag.
        if (metodo == "GET" && via.StartsWith("c/"))
        {
            var p = _pc.FirstOrDefault(x => x.Campanello == via);
            if (p == null) return No(404, "sconosciuto");
            var etag = "\"" + p.Rev + "-" + p.Comandi.Count + "-" + p.ApertoFino + "\"";
            if (seNon == etag) return (304, null, etag);
            return (200, Ok(new JsonObject { ["r"] = p.Rev, ["a"] = p.ApertoFino, ["c"] = p.Comandi.Count }), etag);
        }
        if (via == "api/pc/registra")
        {
            var p = new Pc { Id = Id(), Gettone = Id(), Campanello = "c/" + Id(), Codice = S(b, "codice") };
            _pc.Add(p);
            return (200, Ok(new JsonObject { ["pc"] = p.Id, ["gettone"] = p.Gettone, ["campanello"] = p.Campanello, ["ritmi"] = Ritmi() }), "");
        }
        if (via.StartsWith("api/tel/")) return DalTelefono(via[8..], q, gettone, b);

        var pc = _pc.FirstOrDefault(x => gettone.Length > 0 && x.Gettone == gettone);
        if (pc == null) return No(401, "gettone");
        var a = pc.Abb;
        switch (via)
        {
            case "api/pc/battito":
                var rev = pc.Revoche; pc.Revoche = 0;
                return (200, Ok(new JsonObject { ["in_coda"] = pc.Comandi.Count, ["revoche_da_telefono"] = rev, ["aperto_fino"] = pc.ApertoFino, ["ritmi"] = Ritmi() }), "");
            case "api/pc/cancella": _pc.Remove(pc); return (200, Ok(), "");
            case "api/pc/collegamento": pc.Codice = S(b, "codice"); return (200, Ok(), "");
            case "api/pc/scollega":
                if (!pc.Telefoni.Remove(S(b, "tel"))) return No(404, "telefono");
                return (200, Ok(), "");
            case "api/pc/telefoni":
                return (200, Ok(new JsonObject { ["telefoni"] = new JsonArray(pc.Telefoni.Values.Select(t => (JsonNode)new JsonObject { ["tel"] = t.Id, ["confermato"] = t.Confermato }).ToArray()) }), "");
            case "api/pc/chiavi":
                pc.G = (int)b["g"]!;
                foreach (var (tel, busta) in b["chiavi"]!.AsObject())
                    if (pc.Telefoni.TryGetValue(tel, out var t)) t.Chiave = new JsonObject { ["g"] = pc.G, ["chiave"] = busta!.DeepClone() };
                return (200, Ok(), "");
            case "api/pc/stato":
                var seq = (long)b["seq"]!;
                if (seq <= pc.Seq) return (409, new JsonObject { ["ok"] = false, ["errore"] = "seq", ["ultimo_seq"] = pc.Seq }, "");
                pc.Seq = seq; pc.Stato = (JsonObject)b.DeepClone();
                return (200, Ok(), "");
            case "api/pc/comandi":
                var dati = new JsonArray(pc.Comandi.Select(x => (JsonNode)x).ToArray());
                pc.Comandi.Clear();
                return (200, Ok(new JsonObject { ["comandi"] = dati }), "");
            case "api/pc/esito":
                var cid = S(b, "cid");
                if (!pc.Esiti.TryGetValue(cid, out var es)) pc.Esiti[cid] = es = new JsonArray();
                es.Add(b.DeepClone());
                return (200, Ok(), "");
            case "api/pc/avviso":
                pc.Avvisi.Add((JsonObject)b.DeepClone());
                return (200, Ok(new JsonObject { ["notifiche"] = b["buste"]!.AsObject().Count }), "");
            case "api/abbina/apri":
                pc.Abb = new Abbinamento { Id = Id(), Codice = Codice(), PubPc = S(b, "chiave_pub_pc"), Scade = Adesso() + 600 };
                return (200, Ok(new JsonObject { ["abbinamento"] = pc.Abb.Id, ["codice"] = pc.Abb.Codice, ["scade"] = pc.Abb.Scade }), "");
        }
        // Il resto dell'abbinamento vale solo per quello aperto da questo PC.
        if (a == null || (S(b, "abbinamento") != a.Id && q["abbinamento"] != a.Id && via != "api/abbina/rifiuta")) return No(404, "abbinamento");
        switch (via)
        {
            case "api/abbina/stato":
                var o = Ok(new JsonObject { ["stato"] = a.Scade < Adesso() && a.Stato != "confermato" ? "scaduto" : a.Stato });
                if (a.Stato == "da_confermare")
                { o["tel"] = a.Tel; o["chiave_pub_tel"] = a.PubTel; o["n_tel"] = a.NTel; o["impegno"] = a.Impegno; o["ciao"] = a.Ciao?.DeepClone(); }
                return (200, o, "");
            case "api/abbina/nonce":
                if (a.Stato != "impegnato") return No(409, "stato");
                a.NPc = S(b, "n_pc"); a.Stato = "rivelazione";
                return (200, Ok(), "");
            case "api/abbina/conferma":
                if (a.Stato != "da_confermare" || !pc.Telefoni.TryGetValue(a.Tel, out var nuovo)) return No(409, "stato");
                nuovo.Confermato = true; pc.G = (int)b["g"]!;
                nuovo.Chiave = new JsonObject { ["g"] = pc.G, ["chiave"] = b["chiave"]!.DeepClone() };
                a.Stato = "confermato"; pc.Rev++;
                return (200, Ok(), "");
            case "api/abbina/rifiuta":
                a.Stato = "chiuso";
                if (a.Tel.Length > 0 && pc.Telefoni.TryGetValue(a.Tel, out var t) && !t.Confermato) pc.Telefoni.Remove(a.Tel);
                return (200, Ok(), "");
        }
        return No(404, "percorso");
    }

    /// <summary>La parte del telefono: si unisce col codice mostrato dal PC, poi lascia comandi e legge risposte.</summary>
    private (int, JsonObject?, string) DalTelefono(string via, System.Collections.Specialized.NameValueCollection q, string gettone, JsonObject b)
    {
        if (via == "unisci")
        {
            var cod = S(b, "codice").Replace("-", "");
            var p = _pc.FirstOrDefault(x => x.Abb is { Stato: "attesa" } ab && ab.Codice == cod && ab.Scade >= Adesso());
            if (p == null) return No(404, "codice_non_valido");
            var t = new Tel { Id = Id(), Gettone = Id() };
            p.Telefoni[t.Id] = t; p.Abb!.Tel = t.Id; p.Abb.Stato = "unito";
            return (200, Ok(new JsonObject { ["abbinamento"] = p.Abb.Id, ["tel"] = t.Id, ["gettone"] = t.Gettone, ["pc"] = p.Id, ["chiave_pub_pc"] = p.Abb.PubPc }), "");
        }
        var pc = _pc.FirstOrDefault(x => x.Telefoni.Values.Any(t => gettone.Length > 0 && t.Gettone == gettone));
        if (pc == null) return No(401, "gettone");
        var tel = pc.Telefoni.Values.First(t => t.Gettone == gettone);
        var a = pc.Abb is { } ab2 && ab2.Tel == tel.Id ? ab2 : null;
        switch (via)
        {
            case "impegno" when a is { Stato: "unito" }:
                a.Impegno = S(b, "impegno"); a.Stato = "impegnato"; return (200, Ok(), "");
            case "abbinamento" when a != null:
                return (200, Ok(new JsonObject { ["stato"] = a.Stato, ["n_pc"] = a.NPc }), "");
            case "rivela" when a is { Stato: "rivelazione" }:
                a.PubTel = S(b, "chiave_pub_tel"); a.NTel = S(b, "n_tel"); a.Ciao = b["ciao"]?.DeepClone(); a.Stato = "da_confermare";
                return (200, Ok(), "");
        }
        if (!tel.Confermato) return No(403, "non_confermato");
        switch (via)
        {
            case "chiave": return (200, Ok(tel.Chiave?.DeepClone().AsObject()), "");
            case "comando":
                pc.Comandi.Add(new JsonObject { ["cid"] = S(b, "cid"), ["tel"] = tel.Id, ["busta"] = b["busta"]?.DeepClone(), ["scade"] = b["scade"]?.DeepClone() });
                pc.Rev++;
                return (200, Ok(), "");
            case "stato":
                // Il telefono sta guardando: per cinque minuti il PC lo sa dal campanello.
                pc.ApertoFino = Adesso() + 300;
                return (200, Ok(pc.Stato?.DeepClone().AsObject()), "");
            case "esiti": return (200, Ok(new JsonObject { ["esiti"] = pc.Esiti.TryGetValue(q["cid"] ?? "", out var es) ? es.DeepClone() : new JsonArray() }), "");
            case "avvisi":
                return (200, Ok(new JsonObject { ["avvisi"] = new JsonArray(pc.Avvisi.Where(x => x["buste"]?[tel.Id] != null)
                    .Select(x => (JsonNode)new JsonObject { ["aid"] = x["aid"]?.DeepClone(), ["busta"] = x["buste"]![tel.Id]!.DeepClone() }).ToArray()) }), "");
            case "revoca":
                pc.Telefoni.Remove(tel.Id); pc.Revoche++; pc.Rev++;
                return (200, Ok(), "");
        }
        return No(404, "percorso");
    }

    /// <summary>Otto caratteri facili da ricopiare.</summary>
    private static string Codice() => new(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKMNPQRSTWXYZ23456789"[RandomNumberGenerator.GetInt32(29)]).ToArray());
}
