/*
 * Declares three plain data holders with no behavior: an entry describing a program by kind
 * string, name and timestamp; a set of observed facts with nullable fields; and an outcome with
 * two flags and a text reason.
 */
using System;
using System.Management;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BraleTra.Services;

public sealed class ProgrammaIndicato
{
    /// <summary>
    /// Tipo defaults to Programma and its summary lists these four values, but its setter accepts
    /// any string.
    /// </summary>
    public const string Servizio = "servizio";
    public const string Attivita = "attivita";
    public const string Programma = "programma";
    public const string Eseguibile = "eseguibile";

    /// <summary>programma, servizio, attivita, eseguibile.</summary>
    public string Tipo { get; set; } = Programma;
    public string Nome { get; set; } = "";

    public string Cartella { get; set; } = "";
    public string Riferimento { get; set; } = "";

    public DateTime Quando { get; set; }

    public bool EsclusaDaQui { get; set; }
}

public sealed class FattiDelProgramma
{
    /// <summary>
    /// Null keeps each of these three facts distinct from an explicit false or a set time.
    /// </summary>
    public bool? Esiste;
    public bool? Acceso;
    public DateTime? UltimaEsecuzione;
    public bool CartellaLetta;

    public DateTime? UltimaCopiaNellaCartella;
}

public sealed class EsitoIndicato
{
    public bool Protegge;
    public bool Verificato;

    public string Motivo = "";
}
