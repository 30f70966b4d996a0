using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services;

/// <summary>
/// Le misure di oggi che più schermate mostrano: gli aggiornamenti di Windows in attesa, gli errori
/// da controllare, i punti di ripristino. Chi le legge per primo le pubblica qui, le altre schermate
/// le prendono da qui e <see cref="Cambiato"/> dice quando cambiano. Valgono solo per il giorno in
/// cui sono state lette: il giorno dopo tornano a -1 (non lette).
/// </summary>
public static class MisureDelGiorno
{
    private static readonly object Serratura = new();
    private static (int Valore, DateTime Quando) _aggiornamenti = (-1, DateTime.MinValue);
    private static (int Valore, DateTime Quando) _errori = (-1, DateTime.MinValue);
    private static (int Valore, DateTime Quando) _punti = (-1, DateTime.MinValue);
    private static DateTime? _ultimoPunto;

    /// <summary>Una misura cambiata; gira sul filo di chi l'ha pubblicata.</summary>
    public static event Action? Cambiato;

    /// <summary>Gli aggiornamenti di Windows in attesa contati oggi; -1 se non contati.</summary>
    public static int Aggiornamenti { get { lock (Serratura) return DiOggi(_aggiornamenti); } }

    /// <summary>Quando sono stati contati gli aggiornamenti di oggi; null se non contati.</summary>
    public static DateTime? QuandoAggiornamenti { get { lock (Serratura) return Aggiornamenti >= 0 ? _aggiornamenti.Quando : null; } }

    /// <summary>Gli errori di Windows da controllare contati oggi; -1 se non contati.</summary>
    public static int Errori { get { lock (Serratura) return DiOggi(_errori); } }

    /// <summary>I punti di ripristino contati oggi; -1 se non contati.</summary>
    public static int PuntiDiRipristino { get { lock (Serratura) return DiOggi(_punti); } }

    /// <summary>La data dell'ultimo punto di ripristino, se chi ha contato i punti l'ha detta oggi.</summary>
    public static DateTime? UltimoPunto { get { lock (Serratura) return PuntiDiRipristino >= 0 ? _ultimoPunto : null; } }

    public static void PubblicaAggiornamenti(int quanti) => Pubblica(ref _aggiornamenti, quanti);

    public static void PubblicaErrori(int quanti) => Pubblica(ref _errori, quanti);

    public static void PubblicaPunti(int quanti, DateTime? ultimo = null)
    {
        lock (Serratura) _ultimoPunto = ultimo;
        Pubblica(ref _punti, quanti);
    }

    /// <summary>
    /// Gli aggiornamenti contati oggi, altrimenti l'ultimo numero scritto nel diario; -1 se non si
    /// sa né l'uno né l'altro.
    /// </summary>
    public static int AggiornamentiOppureDiario(IEnumerable<DiarioPoint>? diario)
    {
        var oggi = Aggiornamenti;
        if (oggi >= 0) return oggi;
        return (diario ?? Enumerable.Empty<DiarioPoint>())
            .Where(p => p != null && !string.IsNullOrEmpty(p.Date) && p.PendingUpdates >= 0)
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .LastOrDefault()?.PendingUpdates ?? -1;
    }

    private static int DiOggi((int Valore, DateTime Quando) misura)
        => misura.Quando.Date == DateTime.Now.Date ? misura.Valore : -1;

    /// <summary>Un numero negativo vuol dire «non letto» e resta tale; l'avviso parte solo se la misura cambia.</summary>
    private static void Pubblica(ref (int Valore, DateTime Quando) misura, int quanti)
    {
        bool cambiata;
        lock (Serratura)
        {
            var prima = DiOggi(misura);
            var dopo = quanti < 0 ? -1 : quanti;
            cambiata = prima != dopo;
            misura = (dopo, DateTime.Now);
        }
        if (!cambiata) return;
        try { Cambiato?.Invoke(); }
        catch (Exception ex) { Log.Warn("misure", "avviso di una misura cambiata: " + ex.Message); }
    }
}
