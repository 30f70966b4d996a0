using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>One value of the Windows registry that the groups decide on.</summary>
/// <param name="Radice">HKCU or HKLM.</param>
/// <param name="Chiave">Key path, without the hive.</param>
/// <param name="Nome">Value name; empty for the "(Default)" value of the key.</param>
/// <param name="Valore">Normalized string, so it can be compared and saved. Lower-cased hex, or decimal.</param>
/// <param name="Tipo">Type to write back, so it is restored exactly.</param>
public sealed record ValorePrivacy(string Radice, string Chiave, string Nome,
    string Valore, RegistryValueKind Tipo)
{
    /// <summary>Same format as BloatwareItem.Id/ServiceId: hive\key|name.</summary>
    public string Codice => Radice + "\\" + Chiave + "|" + Nome;
}

/// <summary>A group of changes that turn on together. A group can be several
/// keys and value names at the same time: the toggle turns all of them on or off,
/// and Verifica looks at all of them.</summary>
/// <param name="Id">Stable ID, used on its own in the .reg of the Rapporto (fp.* prefix).</param>
/// <param name="Icona">Emoji like in BloatwareItem, so they line up visually.</param>
/// <param name="Nome">Title shown in the card.</param>
/// <param name="Descrizione">Human sentence: what it turns off and what changes day to day.</param>
/// <param name="Consigliata">True if the app passes it on by default with the configuration that sends nothing to the cloud.</param>
/// <param name="Valori">What is written to the Registry. Several entries at once can turn the same group on
/// if it uses different keys, but usually it is just one.</param>
public sealed record GruppoPrivacy(string Id, string Icona, string Nome, string Descrizione,
    bool Consigliata, IReadOnlyList<ValorePrivacy> Valori);

/// <summary>Batch of telemetry values already written to the Registry. Stored in
/// %ProgramData%\BraleTra\privacy-batch.json by PrivacyEngine: it is the value
/// found before this batch was applied, without touching the one the user had set.</summary>
public sealed class LottoPrivacy
{
    /// <summary>
    /// Time the batch was applied; as a DateTime, whether it is local or UTC depends on the writer.
    /// </summary>
    public DateTime Quando { get; set; }
    /// <summary>
    /// Ids of the groups applied in this batch, matching GruppoPrivacy.Id.
    /// </summary>
    public List<string> Gruppi { get; set; } = new();
    /// <summary>
    /// Each entry is a stored value string, kept apart from Gruppi, so restoring does not depend on
    /// the current definitions of the groups.
    /// </summary>
    public List<string> Valori { get; set; } = new();
}
