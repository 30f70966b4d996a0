using System.Globalization;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Sorveglia IL FILO GRAFICO DELL'INTERFACCIA — il filo da cui esce ogni scritta e ogni click di BraleTra.
///
/// Se quel filo sta fermo a lungo, Windows conta l'utente come piantato dietro a un programma «che non
/// risponde» — e il blocco finisce nel conteggio che tira giu' il voto sulla stabilita' del PC.
///
/// Per questo la domanda la fanno dal sfondo e non il filo grafico che la riceve: dal filo grafico la
/// domanda si accoderebbe nella stessa fila da cui sto cercando di accorgermi di essere fermo.
/// </summary>
public static class SorveglianzaBlocchi
{
    public const int SecondiFraLeDomande  = 5;
    /// <summary>
    /// The wait (12 s) is longer than the gap between questions (5 s), so a slow answer is not
    /// taken for a freeze.
    /// </summary>
    public const int SecondiPerDirloBloccato = 12;   // ordine di grandezza di quando Windows mette «Non risponde» in ombra

    private static int _avviata;
    private static bool _giaSegnalato;

    public static void Avvia(System.Windows.Threading.Dispatcher? interfaccia)
    {
        if (interfaccia == null) return;
        // Exchange lets only the first caller start the loop, even when several threads call at
        // the same time.
        if (Interlocked.Exchange(ref _avviata, 1) == 1) return;   // una volta sola, anche se l'interfaccia si ricarica
        try
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(SecondiFraLeDomande)); }
                    catch { return; }
                    bool rispostaIndietro;
                    try
                    {
                        // La domanda della sorveglianza passa in fondo alla coda, non si fa spazio da sola:
                        // se a farla aspettare e' il lavoro gia' in coda, non e' esso il «non risponde».
                        rispostaIndietro = LavoroLasciato.Entro(
                            interfaccia.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background).Task,
                            TimeSpan.FromSeconds(SecondiPerDirloBloccato), "domanda al filo dell'interfaccia");
                    }
                    catch { return; }   // l'interfaccia si e' chiusa: si ferma anche la sorveglianza
                    // Time spent waiting for the person to act, such as a dialog left open, is not
                    // counted as a freeze.
                    if (rispostaIndietro || AttivitaInterfaccia.StaAspettandoLaPersona()) continue;
                    Segnala();
                    // After one report the loop stops; a second freeze in the same session is not
                    // watched.
                    return;   // detto il blocco, la sorveglianza ha finito
                }
            });
        }
        catch { /* sorveglianza accessoria: se non parte, l'app va lo stesso */ }
    }

    private static void Segnala()
    {
        // Plain flag with no lock: only the single watch loop calls this, and it returns right
        // after.
        if (_giaSegnalato) return;                   // un blocco per sessione basta
        _giaSegnalato = true;
        var messaggio = "L'interfaccia non ha risposto per almeno "
            + SecondiPerDirloBloccato.ToString(CultureInfo.InvariantCulture) + " secondi. "
            + "Per Windows questo e' un \"programma che non risponde\", e finisce nel conteggio dei blocchi.";
        try
        {
            var racconto = AttivitaInterfaccia.Racconto();
            if (!string.IsNullOrWhiteSpace(racconto))
                messaggio += Environment.NewLine + Environment.NewLine + racconto;
        }
        catch { /* il racconto del blocco e' aggiunta comoda: il blocco si dice comunque */ }
        // The UI-thread detail is added outside the try, so an exception from it would stop the
        // log and the report as well.
        messaggio += DalFiloGrafico(SorvegliaFiloGrafico.InCorsoAdesso, SorvegliaFiloGrafico.UltimoBlocco);
        try { Log.Warn("blocco", messaggio); } catch { }
        // The report carries an Exception made up here, never thrown, so the freeze goes through
        // the same path as a crash.
        try { CrashReportService.ReportIfEnabled("blocco", new Exception(messaggio)); } catch { }
    }

    /// Il riferimento dal filo grafico si aggiunge SOLO se ha qualcosa da dire — un riferimento in piu'
    /// per rintracciare quale lavoro sta bloccando l'interfaccia.
    internal static string DalFiloGrafico(string? inCorso, string? ultimoBlocco)
    {
        // Empty when neither value has text, so the message gains no blank lines.
        var extra = "";
        if (!string.IsNullOrWhiteSpace(inCorso))
            extra += Environment.NewLine + "Operazione in corso sul filo grafico: " + inCorso.Trim();
        if (!string.IsNullOrWhiteSpace(ultimoBlocco))
            extra += Environment.NewLine + "Ultimo blocco misurato: " + ultimoBlocco.Trim();
        return extra;
    }

    /// <summary>Per i test: rimette la sorveglianza come se non fosse mai partita ne' avesse segnalato.</summary>
    internal static void Dimentica()
    {
        // Only clears the flags; a loop that is already running keeps going.
        Interlocked.Exchange(ref _avviata, 0);
        _giaSegnalato = false;
    }
}
