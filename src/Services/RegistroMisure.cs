using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services;

/// <summary>Una misura annotata con quando e da chi è stata pubblicata.</summary>
public sealed class VoceDelRegistro
{
    public string Chiave { get; init; } = "";
    public double Valore { get; init; }
    /// <summary>Quando la misura è stata presa.</summary>
    public DateTime Quando { get; init; }
    /// <summary>A che data corrisponde la misura, se la si conosce. null = la data è quella di Quando.</summary>
    public DateTime? Data { get; init; }
    public string Fonte { get; init; } = "";
    public string Livello { get; init; } = "sconosciuto";
    public string Testo { get; init; } = "";

    /// <summary>Da quanto è stata presa, rispetto al momento dato.</summary>
    public TimeSpan Eta(DateTime adesso) => adesso - Quando;
}

/// <summary>Le ultime misure della macchina (errori, aggiornamenti mancanti, spazio e punti di ripristino), pubblicate una volta e lette da chi le mostra.</summary>
public static class RegistroMisure
{
    /// <summary>
    /// Guards _voci and _scrittoNelDiario together; callbacks and event handlers run outside the
    /// lock.
    /// </summary>
    private static readonly object _serratura = new();
    private static readonly Dictionary<string, VoceDelRegistro> _voci = new(StringComparer.Ordinal);
    // Il giorno in cui ogni chiave è stata versata nel diario: una misura invariata vi si versa al massimo una volta al giorno.
    private static readonly Dictionary<string, DateTime> _scrittoNelDiario = new(StringComparer.Ordinal);

    /// <summary>Dove versare la misura perché resti nel diario.</summary>
    public static Action<DiarioPoint>? ScriviNelDiario { get; set; }

    // L'orologio delle voci: sostituibile negli esami.
    internal static Func<DateTime> Orologio { get; set; } = () => DateTime.Now;

    // Per provare le letture del registro su un registro immobile.
    public static bool Sospesa { get; set; }

    /// <summary>Una misura è cambiata.</summary>
    public static event Action<string>? Cambiato;
    // Come ogni chiave si versa in un punto del diario.
    private static readonly Dictionary<string, Action<DiarioPoint, VoceDelRegistro>> _nelDiario =
        new(StringComparer.Ordinal)
    {
        ["errori.settimana"] = (p, v) => p.Errors7d = (int)v.Valore,
        ["aggiornamenti.mancanti"] = (p, v) => p.PendingUpdates = (int)v.Valore,
        ["spazio.gb-liberi"] = (p, v) => p.FreeGb = v.Valore,
        ["spazio.gb-totali"] = (p, v) => p.TotalGb = v.Valore,
        ["ripristino.punti"] = (p, v) =>
        {
            p.RestorePoints = (int)v.Valore;
            if (v.Data.HasValue) p.RestorePointLast = v.Data.Value.ToString("yyyy-MM-dd");
        },
    };

    /// <summary>Pubblica una misura. Indica se era diversa da quella già nota.</summary>
    public static bool Pubblica(string chiave, double valore, string fonte, string? livello = null, string? testo = null, DateTime? data = null, DateTime? quando = null)
    {
        // Negative values, empty keys and a suspended register are rejected without touching
        // state.
        if (string.IsNullOrEmpty(chiave) || valore < 0 || Sospesa) return false;

        var nuova = new VoceDelRegistro
        {
            Chiave = chiave,
            Valore = valore,
            Quando = quando ?? Orologio(),
            Fonte = fonte ?? "",
            Livello = string.IsNullOrEmpty(livello) ? "sconosciuto" : livello,
            Testo = testo ?? "",
            Data = data,
        };

        bool diversa;
        bool versarla;
        lock (_serratura)
        {
            _voci.TryGetValue(chiave, out var precedente);
            // A new reading with no date does not count as a change even if the previous one had a
            // date; a dated reading changes on a different date.
            diversa = precedente == null || precedente.Valore != nuova.Valore
                || precedente.Livello != nuova.Livello || (nuova.Data != null && precedente.Data != nuova.Data);
            // Una lettura senza data e con lo stesso valore tiene la data della precedente.
            if (nuova.Data == null && precedente != null && precedente.Valore == nuova.Valore)
                nuova = new VoceDelRegistro { Chiave = nuova.Chiave, Valore = nuova.Valore, Quando = nuova.Quando, Fonte = nuova.Fonte, Livello = nuova.Livello, Testo = nuova.Testo, Data = precedente.Data };

            _voci[chiave] = nuova;

            // Nel diario: solo le chiavi previste, e per ognuna la prima misura del giorno o una misura cambiata.
            versarla = ScriviNelDiario != null && _nelDiario.ContainsKey(chiave)
                && (diversa || !_scrittoNelDiario.TryGetValue(chiave, out var oggi) || oggi != Orologio().Date);
            // The day is stamped before writing, so a failed diary write is not retried on the
            // same day unless the value changes.
            if (versarla) _scrittoNelDiario[chiave] = Orologio().Date;
        }

        if (versarla)
        {
            try
            {
                var punto = new DiarioPoint();
                _nelDiario[chiave](punto, nuova);
                // Faults from the diary writer are swallowed so a publication never fails because
                // of the diary.
                ScriviNelDiario!(punto);
            }
            catch { }
        }

        if (diversa)
        {
            // Handler exceptions are swallowed; the return value still reports the change.
            try { Cambiato?.Invoke(chiave); } catch { }
        }
        return diversa;
    }

    /// <summary>La misura più recente di una chiave, o null se è mancata. Non dice nulla sull'età: per gli avvisi esiste Leggi(chiave, etaMassima).</summary>
    public static VoceDelRegistro? Leggi(string chiave)
    {
        if (string.IsNullOrEmpty(chiave)) return null;
        lock (_serratura) return _voci.TryGetValue(chiave, out var voce) ? voce : null;
    }

    /// <summary>La misura solo se non più vecchia di etaMassima.</summary>
    public static VoceDelRegistro? Leggi(string chiave, TimeSpan etaMassima)
    {
        var v = Leggi(chiave);
        // Age uses the replaceable clock, so tests and readings share one timeline; a reading
        // dated in the future has negative age and passes.
        return v != null && v.Eta(Orologio()) <= etaMassima ? v : null;
    }

    /// <summary>Solo il numero della misura; ripiego se manca.</summary>
    public static double Valore(string chiave, double ripiego = -1)
    {
        var voce = Leggi(chiave);
        // The fallback -1 cannot collide with a real measure, since negatives are never stored.
        return voce?.Valore ?? ripiego;
    }

    /// <summary>Tutte le misure note.</summary>
    public static List<VoceDelRegistro> Tutte()
    {
        // Returns a copy, so callers may iterate while others publish.
        lock (_serratura) return _voci.Values.ToList();
    }

    /// <summary>Dimentica una sola voce.</summary>
    public static void Dimentica(string chiave)
    {
        if (string.IsNullOrEmpty(chiave)) return;
        lock (_serratura)
        {
            _voci.Remove(chiave);
            // The diary day is cleared too, so a forgotten key is written again on its next
            // reading.
            _scrittoNelDiario.Remove(chiave);
        }
    }

    /// <summary>Dimentica tutte le voci.</summary>
    public static void DimenticaTutto()
    {
        lock (_serratura)
        {
            _voci.Clear();
            _scrittoNelDiario.Clear();
        }
    }
}
