namespace BraleTra.Services;

/// <summary>Quali sezioni mettere nel rapporto ("stato", "camb", "dischi", "so", "hw"...); senza scelta, tutte.</summary>
public sealed class SelezioneReport
{
    public HashSet<string> Sezioni { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool Contiene(string sezione) => Sezioni.Count == 0 || Sezioni.Contains(sezione);
}
