using System.Collections.Generic;

namespace BraleTra.Services;

/// <summary>
/// Il punto dove il cervello lascia la prossima schermata e la schermata la riceve, senza lavoro in
/// mezzo. E' deliberatamente non persistente: una consegna vive mentre l'utente e' dentro uno
/// strumento, e al riavvio non c'e' nessuno da aver guidato.
/// </summary>
public static class BancoConsegne
{
    private static readonly object Serratura = new();
    private static readonly Dictionary<string, Cervello.Consegna> Caselle = new(System.StringComparer.Ordinal);

    /// <summary>Lascia una consegna alla schermata indicata. Sostituisce quella gia' in attesa: vale
    /// soltanto l'esito piu' recente.</summary>
    public static void Deposita(Cervello.Consegna c)
    {
        // Null, no target screen or an empty delivery is dropped silently, so an existing waiting
        // delivery is never overwritten by an empty one.
        if (c == null || string.IsNullOrEmpty(c.Schermata) || !c.HaQualcosa) return;
        lock (Serratura) Caselle[c.Schermata] = c;
    }

    /// <summary>Prende la consegna riservata a una schermata e la svuota. null se non ce n'era
    /// nessuna (schermata su un solo strumento, oppure gia' ritirata).</summary>
    public static Cervello.Consegna Ritira(string schermata)
    {
        if (string.IsNullOrEmpty(schermata)) return null;
        lock (Serratura)
        {
            // Read and removal stay under one lock, so two callers can never both take the same
            // delivery.
            if (!Caselle.TryGetValue(schermata, out var c)) return null;
            Caselle.Remove(schermata);
            return c;
        }
    }

    /// <summary>
    /// Drops every waiting delivery for every screen at once.
    /// </summary>
    public static void Svuota()
    {
        lock (Serratura) Caselle.Clear();
    }
}
