using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// I valori che c'erano prima che BraleTra toccasse un punto di Windows, tenuti in un file del profilo,
/// così da poterli rimettere in seguito.
/// </summary>
public sealed class VelocizzaPrima
{
    public const string NomeFile = "velocizza-prima.json";

    private readonly string _percorso;
    private readonly Dictionary<string, Voce> _valori;

    public VelocizzaPrima(string percorso)
    {
        _percorso = percorso;
        _valori = Carica(percorso);
    }

    /// <summary>Quello del profilo attivo: così un Windows nuovo non eredita la memoria di un altro PC.</summary>
    public static VelocizzaPrima DelProfilo() => new(Path.Combine(PortablePaths.DataDir, NomeFile));

    /// <summary>
    /// Si ricorda il valore di prima prima di toccare (o di tenere acceso) il punto di un Windows,
    /// a meno che lo si ricordi già e il punto abbia ancora quello che ci avevamo messo noi:
    /// se è stato cambiato dall'esterno, il valore nuovo diventa quello di prima.
    /// </summary>
    public void Ricorda(string nome, string attuale, string messo)
    {
        // Nothing is rewritten when the entry was never touched by BraleTra (Messo null) or still
        // holds what BraleTra put there, so the earliest original value survives repeated runs.
        if (_valori.TryGetValue(nome, out var gia) && (gia.Messo is null || Uguali(gia.Messo, attuale))) return;
        // If the point was changed from outside, its current value becomes the new original.
        _valori[nome] = new Voce(attuale, messo);
        Salva();
    }

    /// <summary>Il valore di prima, se lo si era ricordato.</summary>
    public bool Ricordato(string nome, out string? valore)
    {
        bool c = _valori.TryGetValue(nome, out var voce);
        valore = voce?.Prima;
        return c;
    }

    /// <summary>
    /// Cosa rimettere, in testa a "ripristina Windows": se l'abbiamo toccato noi si torna a com'era
    /// prima, altrimenti vale il valore che Windows aveva in origine. Niente da fare se il punto è stato
    /// cambiato dall'esterno dopo di noi. Ricordato viene dimenticato.
    /// </summary>
    public bool DaRimettere(string nome, string attuale, string diWindows, out string valore)
    {
        if (!_valori.TryGetValue(nome, out var voce)) { valore = diWindows; return true; }
        // The entry is forgotten before the answer, so a second restore falls back to the Windows
        // default.
        Dimentica(nome);
        valore = voce.Prima;
        // False means the point was changed after BraleTra and should be left alone, though Prima
        // is still returned.
        return voce.Messo is null || Uguali(voce.Messo, attuale);
    }

    public void Dimentica(string nome)
    {
        if (_valori.Remove(nome)) Salva();
    }

    /// <summary>
    /// Il piano da riportare: quello di prima se non era quello alto che BraleTra imposta da sé,
    /// altrimenti il bilanciato.
    /// </summary>
    public static string PianoDaRimettere(string? pianoPrima, string? pianoAlto, string bilanciato)
        => string.IsNullOrWhiteSpace(pianoPrima) || string.Equals(pianoPrima, pianoAlto, StringComparison.OrdinalIgnoreCase) ? bilanciato : pianoPrima;

    /// <summary>
    /// Values differing only in case or surrounding spaces count as the same.
    /// </summary>
    private static bool Uguali(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, Voce> Carica(string percorso)
    {
        if (!File.Exists(percorso)) return new();
        string testo;
        try { testo = File.ReadAllText(percorso); } catch { return new(); }
        // Il formato attuale, con "Prima" e "Messo".
        try { return JsonSerializer.Deserialize<Dictionary<string, Voce>>(testo) ?? new(); }
        catch (JsonException) { }
        // Quello delle prime versioni era solo "nome → valore".
        try
        {
            var vecchio = JsonSerializer.Deserialize<Dictionary<string, string>>(testo) ?? new();
            var nuovo = new Dictionary<string, Voce>();
            foreach (var (nome, attuale) in vecchio) nuovo[nome] = new Voce(attuale, null);
            return nuovo;
        }
        catch { return new(); }
    }

    private void Salva()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_percorso)!);
            File.WriteAllText(_percorso, JsonSerializer.Serialize(_valori));
        }
        catch (Exception ex) { Log.Warn("ottimizza", "valori di prima non salvati: " + ex.Message); }
    }

    /// <param name="Prima">Quello che c'era prima che BraleTra toccasse il punto.</param>
    /// <param name="Messo">Quello che BraleTra ci aveva messo l'ultima volta; senza non si è mai toccato e resta di Windows.</param>
    public sealed record Voce(string Prima, string? Messo);
}
