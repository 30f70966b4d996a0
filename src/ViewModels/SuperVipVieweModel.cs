/*
 * Defines two row types, a phone directory entry and a call-log entry, whose properties can be set
 * only in an object initializer and never change afterward.
 */
namespace BraleTra.ViewModels;

/// <summary>Riga rubrica telefonica.</summary>
public sealed class RigaTelefono
{
    /// <summary>
    /// Each text property defaults to an empty string, so a row built without it never holds null.
    /// </summary>
    public string Tel      { get; init; } = "";
    public string Nome     { get; init; } = "";
    public string Dettaglio { get; init; } = "";
}

/// <summary>Una riga del registro chiamate.</summary>
public sealed class RigaRegistroTelefono
{
    public string Quando     { get; init; } = "";
    public string Cosa       { get; init; } = "";
    public string Esito      { get; init; } = "";
    /// <summary>
    /// Stays false unless the initializer sets it.
    /// </summary>
    public bool   Rifiutato  { get; init; }
}
