using System;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra;

/// Il notificatore che disturba meglio: l'assistente si fa avanti lui. Mai due cose insieme
/// (l'indice): chi ha qualcosa da dire spinge l'assistente e basta. Se la finestra non puo'
/// farsi avanti (chiusa, ridotta a icona, in un tour) ripiega sul fumetto di prima, che e' un
/// momento e sparisce — il comportamento di sempre, che resta per tutto il resto.
public sealed class NotificatoreConLaFaccia : INotificatoreAvvisi
{
    private readonly INotificatoreAvvisi _fumetto;
    private readonly Action<string?>? _apriAssistenteCon;   /* tocca l'avviso -> si apre, con DENTRO una domanda; le domande che contano stanno negli avvisi, non in noi */

    public NotificatoreConLaFaccia(INotificatoreAvvisi fumetto, Action<string?>? apriAssistenteCon)
    {
        _fumetto = fumetto;
        _apriAssistenteCon = apriAssistenteCon;
    }

    public static bool LaFinestraEDavantiAUnaPersona()
    {
        /* Thread UI (chi chiama lo salta col dispatcher); non deve mai lanciare. */
        try
        {
            // The setting is read first so that turning the assistant off sends every alert to the
            // balloon.
            if (!AppSettings.Current.FacciaSiFaViva) return false;
            var w = System.Windows.Application.Current?.MainWindow as MainWindow;
            if (w is null || !w.IsVisible || w.WindowState == System.Windows.WindowState.Minimized) return false;
            if (w.TourInCorso) return false;                    /* hai chiesto tu di ritrovarci: non ci salti addosso */
            return true;
        }
        catch { return false; }
    }

    public bool Mostra(AvvisoDaMostrare avviso, Action? quandoCliccato)
    {
        if (avviso is null) return false;

        /* Gli aggiornamenti e gli esiti di una cura no: sono COSE ("c'e' un BraleTra nuovo",
           "il disco da +0,4") e si devono poter leggere per intero — il fumetto' e' un
           momento di mezzo minuto e poi sparisce, e per il rapporto su una cura e' poco e
           troppo in fretta. Quelli il fumetto li mostra come sempre; la faccia resta per gli
           avvisi che si dicono da soli ("sento rumore di guerra da qualche parte") */
        if (avviso.Tipo is TipoAvviso.Aggiornamento or TipoAvviso.EsitoDiUnaCura)
            return _fumetto is not null && _fumetto.Mostra(avviso, quandoCliccato);

        bool gliSonoAndato = false;
        try
        {
            var app = System.Windows.Application.Current;
            if (app is not null)
            {
                // Dispatcher.Invoke blocks until the UI thread has run the lambda, so the window
                // check and the display happen on that thread and the result is known before
                // falling back.
                gliSonoAndato = app.Dispatcher.Invoke(() =>
                {
                    // The check is repeated inside the dispatcher call because the window may have
                    // closed, minimised or started a tour since the caller looked.
                    if (!LaFinestraEDavantiAUnaPersona()) return false;
                    var w = System.Windows.Application.Current?.MainWindow as MainWindow;
                    if (w is null) return false;
                    /* La cosa per cui siamo andati: la domanda che riguarda l'avviso
                       (il SUO TIPO; se e' un gruppo, la domanda della prima cosa).
                       Toccandolo, si apre l'assistente gia' a scriverla — come il
                       fumetto la apriva all'indice. Senza domanda per quel tipo (lo
                       terremoto, gli aggiornamenti) resta ci chi lo chiama: va a
                       vedere. Uno solo */
                    string domanda = DomandeDegliAvvisi.DomandaPer(avviso.Insieme is not null ? TipoAvviso.Salute : avviso.Tipo);
                    // An empty question means the type has none, so the caller's click action is
                    // kept; the assistant opens with a question only when both a question and the
                    // callback exist.
                    Action? tocco = domanda.Length > 0 && _apriAssistenteCon is not null
                        ? () => _apriAssistenteCon(domanda)
                        : quandoCliccato;
                    return w.MostraLaFaccia(avviso, tocco);
                });
            }
        }
        catch (Exception ex)
        {
            // Logging is wrapped too, so a failing log can never stop the balloon fallback below.
            try { Log.Warn("faccia", "non si e' fatta viva: " + ex.Message); } catch { }
            gliSonoAndato = false;
        }

        if (gliSonoAndato)
        {
            try { Log.Info("faccia", "l'assistente si e' fatto vivo: " + avviso.Tipo.ToString()); } catch { }
            return true;
        }
        // Reached when the assistant did not show the alert or threw; without a balloon the alert
        // is reported as not shown.
        return _fumetto is not null && _fumetto.Mostra(avviso, quandoCliccato);
    }
}
