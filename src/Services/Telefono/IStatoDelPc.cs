/*
 * Contract that builds a JsonObject from a PC name and AzioneTelefono list.
 */
using System.Text.Json.Nodes;
using BraleTra.Native;

namespace BraleTra.Services.Telefono;

public interface IStatoDelPc
{
    JsonObject Componi(string nomePc, IReadOnlyList<AzioneTelefono> azioni);
}
