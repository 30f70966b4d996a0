using BraleTra.Helpers;

namespace BraleTra.Services;

// UN CANALE è un modo di mandare via l'avviso. Oggi c'è la notifica di Windows. Aggiungerne
// uno è scrivere un'altra classe qui sotto: il resto non cambia e non sa nemmeno se i canali
// sono uno o dieci.
public interface ICanaleAvvisi
{
    string Nome { get; }
    bool Attivo { get; }
    bool Invia(AvvisoDaMostrare avviso, Action? quandoCliccato);
}

// CANALE DI WINDOWS: la notifica mostrata dal notificatore.
public sealed class CanaleNotificaWindows : ICanaleAvvisi
{
    private readonly INotificatoreAvvisi _notificatore;
    public CanaleNotificaWindows(INotificatoreAvvisi notificatore) => _notificatore = notificatore;

    public string Nome => "notifica";
    public bool Attivo => _notificatore is not null;

    // Se il notificatore manca o va in errore, l'avviso non risulta consegnato.
    public bool Invia(AvvisoDaMostrare avviso, Action? quandoCliccato)
    {
        // A null notice is never handed to the notifier.
        if (_notificatore is null || avviso is null) return false;
        // An exception from the notifier counts as not delivered instead of reaching Consegna.
        try { return _notificatore.Mostra(avviso, quandoCliccato); }
        catch { return false; }
    }
}

// L'ELENCO DEI CANALI. Consegnare a più canali non cambia il modo in cui si avvisa, e
// aggiungerne uno si risolve scrivendo una classe e dicendolo qui.
public sealed class CanaliAvvisi
{
    // Le iscrizioni in lock: Consegna lavora su una copia dell'elenco, così chi aggiunge o
    // svuota intanto non la disturba.
    private readonly List<ICanaleAvvisi> _canali = new();
    private readonly object _lock = new();

    public void Aggiungi(ICanaleAvvisi canale)
    {
        if (canale is null) return;
        // Null channels are never added.
        lock (_lock) _canali.Add(canale);
    }

    /// <summary>
    /// A copy taken under the lock, so callers can iterate while others add or clear.
    /// </summary>
    public List<ICanaleAvvisi> Elenco() { lock (_lock) return new List<ICanaleAvvisi>(_canali); }
    public void Svuota() { lock (_lock) _canali.Clear(); }

    // Manda l'avviso a OGNI canale attivo; torna true se almeno uno l'ha consegnato.
    public bool Consegna(AvvisoDaMostrare avviso, Action? quandoCliccato)
    {
        if (avviso is null) return false;
        var consegnato = false;
        // Channels are tried in the order they were added, and all are tried even after one
        // succeeds.
        foreach (var c in Elenco())
        {
            try
            {
                // An inactive channel is skipped without counting as a failure.
                if (c is null || !c.Attivo) continue;
                if (c.Invia(avviso, quandoCliccato))
                {
                    consegnato = true;
                    Log.Info("avvisi", $"avviso '{avviso.Tipo}' consegnato via {c.Nome}");
                }
            }
            // Uno che non va non zittisce gli altri: i canali sono indipendenti.
            catch (Exception ex) { try { Log.Warn("avvisi", $"canale {c?.Nome ?? "?"} non riuscito: {ex.Message}"); } catch { } }
        }
        return consegnato;
    }
}

// ===========================================================================================
// Scheletro del canale EMAIL: NON è attivo e NON fa niente.
// ===========================================================================================

// Il contenuto di un avviso in una forma serializzabile.
public sealed class PayloadAvviso
{
    public string Tipo { get; set; } = "";
    public string Titolo { get; set; } = "";
    public string Testo { get; set; } = "";
    public int Livello { get; set; }
    public string Versione { get; set; } = "";
    public DateTime QuandoUtc { get; set; }

    /// <summary>
    /// Null fields in the notice become empty strings; the time is the one passed in, not read
    /// here.
    /// </summary>
    public static PayloadAvviso? Da(AvvisoDaMostrare? a, DateTime adessoUtc)
    {
        if (a is null) return null;
        var versione = "";
        // Se la versione non si legge, il payload resta valido senza.
        try { versione = AppUpdateService.CurrentVersionText ?? ""; } catch { }
        return new PayloadAvviso
        {
            Tipo = a.Tipo.ToString(),
            Titolo = a.Titolo ?? "",
            Testo = a.Testo ?? "",
            Livello = a.Livello,
            Versione = versione,
            QuandoUtc = adessoUtc,
        };
    }
}

public sealed class CanaleEmail : ICanaleAvvisi
{
    // È uno SCHELETRO: niente mittente, niente destinatario, niente connessione. Aggiungerlo
    // all'elenco non fa nulla.
    public string Nome => "email";
    /// <summary>
    /// Always inactive, so Consegna skips it without calling Invia.
    /// </summary>
    public bool Attivo => false;
    public bool Invia(AvvisoDaMostrare avviso, Action? quandoCliccato) => false;
}
