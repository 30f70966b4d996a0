using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Una voce del glossario, legata a una schermata, con termine e testo in
/// italiano e in inglese.
/// </summary>
public sealed class VoceGlossario
{
    /// <summary>
    /// Plain fields that default to empty strings, so a new entry never holds null text.
    /// </summary>
    public string Schermata = "";
    public string Chiave = "";
    public string TermineIt = "", TermineEn = "";
    public string TestoIt = "", TestoEn = "";
}
