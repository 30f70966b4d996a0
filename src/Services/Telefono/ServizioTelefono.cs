using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Services.Telefono;

/// <summary>
/// Il ponte col telefono, acceso per tutto il tempo che l'app resta aperta.
/// Un filo solo, vive dall'avvio alla chiusura: fa un giro col ponte e dorme quanto il ponte
/// gli dice, a meno che qualcuno non lo svegli prima.
/// </summary>
public sealed class ServizioTelefono
{
    private readonly PonteTelefono _ponte;
    private int _avviato;
    private CancellationTokenSource _sveglia = new CancellationTokenSource();
    // l'impronta di ciò che sta andando: se non cambia, il telefono ha già tutto
    private string _firmaLavori = "";

    public ServizioTelefono(PonteTelefono ponte)
    {
        _ponte = ponte;
    }

    public PonteTelefono Ponte => _ponte;

    /// <summary>Accende il servizio una volta sola per tutta l'app.</summary>
    public void Avvia(TimeSpan primaAttesa)
    {
        if (Interlocked.Exchange(ref _avviato, 1) == 1) return;

        // quando l'elenco dei lavori cambia davvero, lo stato va mandato e il giro parte subito
        LavoriInCorso.Cambiato += () =>
        {
            var firma = FirmaDeiLavori(LavoriInCorso.Elenco);
            // Only a change in the signature wakes the loop; an identical list fires the event but
            // sends nothing.
            if (Interlocked.Exchange(ref _firmaLavori, firma) == firma) return;
            _ponte.StatoDaMandare();
            Sveglia();
        };

        Task.Run(async () =>
        {
            await Dormi(primaAttesa).ConfigureAwait(false);
            // The loop ends only on app shutdown; each round sleeps for what the bridge returns,
            // kept between 5 seconds and one hour.
            while (!SpegnimentoApp.Token.IsCancellationRequested)
            {
                int secondi;
                try { secondi = await _ponte.Giro(true, true).ConfigureAwait(false); }
                catch (Exception ex) { Log.Warn("telefono", "servizio: " + ex.Message); secondi = 600; }
                await Dormi(TimeSpan.FromSeconds(Math.Clamp(secondi, 5, 3600))).ConfigureAwait(false);
            }
        });
    }

    /// <summary>L'impronta dei lavori di cui il telefono deve sapere.</summary>
    internal static string FirmaDeiLavori(IEnumerable<LavoroInCorso> lavori) =>
        string.Join("|", (lavori ?? Enumerable.Empty<LavoroInCorso>())
            .Select(l => l.Id + ":" + l.Rif + ":" + (l.Annullato ? "1" : "0")));

    /// <summary>Chiede ai prossimi giri di muoversi subito. Se nessuno ascolta, non succede nulla.</summary>
    public void Sveglia()
    {
        // The new source goes in before the old one is cancelled, so a sleep that starts after
        // this waits on a fresh token and is not woken by the old cancel.
        var vecchia = Interlocked.Exchange(ref _sveglia, new CancellationTokenSource());
        try { vecchia.Cancel(); } catch { }
        try { vecchia.Dispose(); } catch { }
    }

    private async Task Dormi(TimeSpan quanto)
    {
        // The current token is taken once; a later wake-up swaps the source, and the cancel of
        // this one ends the wait.
        var sveglia = _sveglia;
        try
        {
            using var insieme = CancellationTokenSource.CreateLinkedTokenSource(sveglia.Token, SpegnimentoApp.Token);
            await Task.Delay(quanto, insieme.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }
}
