/*
 * Turns an encrypted envelope (version, iv, data) into a JSON object with keys "v", "iv" and
 * "dati", and back; reading returns null instead of throwing on bad input.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BraleTra.Helpers;

namespace BraleTra.Services.Telefono
{
    /// <summary>
    /// La busta cifrata: versione, iv e dati.
    /// </summary>
    public sealed class Busta
    {
        public int V { get; set; } = 1;
        public string Iv { get; set; } = "";
        public string Dati { get; set; } = "";

        public JsonObject InJson() => new() { ["v"] = V, ["iv"] = Iv, ["dati"] = Dati };

        public static Busta? DaJson(JsonNode? n)
        {
            try
            {
                // A missing key, or a key holding an object or array instead of a value, rejects
                // the whole envelope.
                if (n is not JsonObject o || o["v"] is not JsonValue v || o["iv"] is not JsonValue iv || o["dati"] is not JsonValue dt) return null;
                // A version sent as the string "1" fails TryGetValue<int>, so it is rejected too.
                if (!v.TryGetValue<int>(out var ver) || !iv.TryGetValue<string>(out var i) || !dt.TryGetValue<string>(out var d)) return null;
                return new Busta { V = ver, Iv = i ?? "", Dati = d ?? "" };
            }
            catch { return null; }
        }
    }
}
