/*
 * Contract for one async call taking method, path, JSON body, gettone and optional seNonCambiato.
 */
using System.Text.Json.Nodes;

namespace BraleTra.Services.Telefono;

public interface IPonteHttp
{
    Task<RispostaPonte> Chiama(string metodo, string percorso, JsonObject corpo, string gettone,
        string? seNonCambiato = null);
}
