/*
 * Tracks, per skill, how often and when it was done and when it was refused, to decide whether it
 * may be offered again, plus string preferences and a conversation counter. Dates are kept as
 * strings and parsed only when compared.
 */
namespace BraleTra.Cervello;

public sealed class ProfiloUtente
{
    public Dictionary<string, int> Volte { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> UltimaVolta { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> Rifiutate { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> Preferenze { get; set; } = new(StringComparer.Ordinal);

    public int Conversazioni { get; set; }

    public const int GiorniDiRiposo = 7;

    public const int GiorniDiSilenzioDopoUnNo = 14;

    public void Fatta(string skill, string oggi)
    {
        if (string.IsNullOrEmpty(skill)) return;
        Volte[skill] = Volte.TryGetValue(skill, out var n) ? n + 1 : 1;
        UltimaVolta[skill] = oggi ?? "";
        // Doing a skill cancels any earlier refusal, so only the seven-day rest then applies.
        Rifiutate.Remove(skill);
    }

    public void Rifiutata(string skill, string oggi)
    {
        if (string.IsNullOrEmpty(skill)) return;
        Rifiutate[skill] = oggi ?? "";
    }

    public bool PossoRiproporre(string skill, string oggi)
    {
        if (string.IsNullOrEmpty(skill)) return true;
        // Example: a skill done 3 days before oggi gives 3 < 7, so false; a refusal 10 days ago
        // gives 10 < 14, also false. An unparsable or future date does not block.
        if (GiorniDa(UltimaVolta, skill, oggi, out var damene) && damene < GiorniDiRiposo) return false;
        if (GiorniDa(Rifiutate, skill, oggi, out var damercosi) && damercosi < GiorniDiSilenzioDopoUnNo) return false;
        return true;
    }

    public bool MaiFatta(string skill) => !Volte.TryGetValue(skill ?? "", out var n) || n <= 0;

    public string Preferenza(string chiave, string seManca = "") =>
        Preferenze.TryGetValue(chiave ?? "", out var valore) ? valore : seManca;

    public void ImpostaPreferenza(string chiave, string valore)
    {
        if (string.IsNullOrEmpty(chiave)) return;
        Preferenze[chiave] = valore ?? "";
    }

    private static bool GiorniDa(Dictionary<string, string> mappa, string skill, string oggi, out int giorni)
    {
        giorni = 0;
        if (!mappa.TryGetValue(skill, out var quando) || string.IsNullOrWhiteSpace(quando)) return false;
        if (!DateTime.TryParse(quando, out var passato)) return false;
        if (!DateTime.TryParse(oggi ?? "", out var adesso)) return false;
        // Only the .Date parts are subtracted, so time of day is ignored, and a negative result (a
        // stored date after oggi) is reported as not found.
        giorni = (int)Math.Round((adesso.Date - passato.Date).TotalDays);
        return giorni >= 0;
    }
}
