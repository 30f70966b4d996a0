using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// Il coordinatore della riparazione di emergenza. Serve le pagine che chiedono questa funzione (i problemi
/// trovati dai controlli e le voci della scansione) e tiene la scia come una cosa sola: lo stesso modo di
/// correre la riparazione e di raccontarla, qualunque pagina l'ha chiesta.
///
/// Una pagina lo usa così:
///
///     var emergenza = new CoordinatoreEmergenza(riparazioneDiEmergenza);
///     await emergenza.RiparaOra(problemi, stato: riga => …);
///     // la scia sta in emergenza.Vista, il resoconto in emergenza.UltimoResoconto.
///
/// Da qui non eseguo niente da me: RiparazioneDiEmergenza prepara il piano, lo esegue e lo annulla. Questo
/// strato dice che cosa è stato fatto e che cosa resta da farsi a mano.
/// </summary>
public sealed class CoordinatoreEmergenza
{
    private readonly RiparazioneDiEmergenza _emergenza;

    /// <summary>Il resoconto dell'ultima riparazione, perché ci si possa tornare indietro dopo.</summary>
    public ResocontoEmergenza? UltimoResoconto { get; private set; }

    /// <summary>La scia: la cosa che la finestra disegna, passo per passo.</summary>
    public EmergenzaVista Vista { get; } = new();

    /// <summary>
    /// La conferma che si chiede prima di annullare le modifiche. Di norma DangerGate.Confirm; si può
    /// sostituire, ad esempio in un banco di prova.
    /// </summary>
    public Func<string, string, bool> ConfermaAnnulla { get; set; } = (titolo, testo) =>
        DangerGate.Confirm(titolo, testo, annullabile: true,
            testoSi: titolo,
            testoNo: Loc.T("Lascia com'è", "Leave it"));

    public CoordinatoreEmergenza(RiparazioneDiEmergenza emergenza) => _emergenza = emergenza;

    // ------------------------------------------------- i problemi che i controlli hanno trovato

    /// <summary>
    /// I problemi che salgono dai controlli: le voci con una risoluzione che non sono riuscite o che non
    /// hanno un esito.
    /// </summary>
    public static List<ProblemaRilevato> DaiControlli(IEnumerable<VoceControllo> controlli) =>
        (controlli ?? [])
            .Where(v => v != null && v.Risoluzione.Length > 0 && (!v.Riuscita || !v.HaUnEsito))
            .Select(v => new ProblemaRilevato { Titolo = v.Esito, Risoluzione = v.Risoluzione })
            .ToList();

    /// <summary>
    /// I problemi delle <em>voci</em> della scansione: quelle ancora da fare con la correzione
    /// <see cref="CorrezioneVoce.Risoluzione"/>. Una riparazione di emergenza ha un solo modo di
    /// presentarsi: la lista di <see cref="ProblemaRilevato"/>. Le voci con altre correzioni non sono
    /// riparazioni di emergenza.
    /// </summary>
    public static List<ProblemaRilevato> DalleVociDellaScansione(IEnumerable<VoceDiagnosi> voci) =>
        (voci ?? [])
            .Where(v => v != null && v.Correzione == CorrezioneVoce.Risoluzione
                && v.Risoluzione.Length > 0 && v.DaFare)
            .Select(v => new ProblemaRilevato { Titolo = v.Titolo, Risoluzione = v.Risoluzione })
            .ToList();

    /// <summary>
    /// Segna una per una le voci della scansione che la riparazione di emergenza ha toccato: l'esito prende
    /// il testo del resoconto, la voce diventa «fatto», e se la riparazione è riuscita la gravità torna «ok».
    /// </summary>
    public static void SegnaLeVoci(IEnumerable<VoceDiagnosi> voci, ResocontoEmergenza resoconto)
    {
        if (voci == null || resoconto == null)
            return;
        foreach (var v in voci)
        {
            // Same filter as DalleVociDellaScansione, apart from the correction kind. Items
            // already done are left untouched.
            if (v == null || v.Risoluzione.Length == 0 || !v.DaFare)
                continue;
            // Matched by resolution key; the first report entry wins if keys repeat. Items the
            // report does not mention stay as they were.
            var voce = resoconto.Voci.FirstOrDefault(x => x.Chiave == v.Risoluzione);
            if (voce == null)
                continue;
            v.Esito = voce.Testo;
            // A failed repair still marks the item done, but keeps its severity so the problem
            // stays visible.
            if (voce.Riuscita)
                v.Gravita = "ok";
            v.Stato = StatoVoce.Fatto;
        }
    }

    /// <summary>True se quei problemi portano qualcosa da fare da sé: il bottone «Ripara ora» ha senso.</summary>
    public bool CeQualcosaDiSicuro(IEnumerable<ProblemaRilevato> rilevati)
        => _emergenza.Prepara(rilevati).CeQualcosaDaFare;

    /// <summary>
    /// Corre la riparazione e riempie la scia: prepara il piano, mostra quello che resta da fare a mano,
    /// esegue e alla fine scrive l'esito e la nota sul punto di ripristino.
    /// </summary>
    public async Task<ResocontoEmergenza?> RiparaOra(IEnumerable<ProblemaRilevato> rilevati,
        Action<string>? stato = null, string? testoSi = null)
    {
        // A second call while a repair runs returns null without touching the trail, so a double
        // click cannot start two repairs.
        if (Vista.InCorso)
            return null;

        var piano = _emergenza.Prepara(rilevati);

        // Reset before filling: the manual-work list and counts belong only to this run's plan.
        Vista.Azzera();
        Vista.Visibile = true;
        foreach (var escluso in piano.DaFareAMano) // non si sistemano da soli, ma non sono spariti
            Vista.DaFareAMano.Add(escluso);
        Vista.AggiornaConteggi();

        // Nothing automatic to do is not a failure. The trail still shows the manual items and a
        // closing sentence, but InCorso is never set and no report is stored.
        if (!piano.CeQualcosaDaFare)
        {
            Vista.NienteDaFare = true;
            Vista.Esito = piano.DaFareAMano.Count == 0
                ? Loc.T("Controllo finito: non c'è nessuna riparazione da avviare.",
                        "Check finished: there is no repair to start.")
                : Loc.T("Controllo finito: niente parte da solo, perché serve una scelta. BraleTra guida passo per passo.",
                        "Check finished: nothing starts on its own, because it needs your choice. BraleTra guides you step by step.");
            Vista.Resto = ContoDelleCose.FraseDelResto(null, piano.DaFareAMano.Count);
            stato?.Invoke(Vista.Riepilogo);
            return null;
        }

        // Set only here, after the early return. The finally block is the one place that clears
        // it, so an exception from Esegui cannot leave the trail stuck "in progress".
        Vista.InCorso = true;
        Vista.PassoCorrente = Loc.T("In attesa della conferma…", "Waiting for confirmation…");
        stato?.Invoke(Vista.PassoCorrente);

        // Le righe che arrivano da un filo di sfondo non vanno in coda sul filo grafico una per una: la più
        // fresca prende il posto nella casella «in arrivo», e il filo grafico la mostra una volta sola.
        string? rigaInArrivo = null;

        void MostraRiga(string riga)
        {
            Vista.PassoCorrente = riga;
            stato?.Invoke(riga);
        }

        var rigaInUnColpo = new UnaVoltaSola(() =>
        {
            // Takes the pending line and clears the slot in one atomic step. A line written after
            // this call is not lost: it stays in the slot for the next flush or for the final
            // drain after Esegui.
            var riga = Interlocked.Exchange(ref rigaInArrivo, null);
            if (riga != null)
                MostraRiga(riga);
        }, DispatcherPriority.Background);

        try
        {
            // Runs on whatever thread Esegui reports from. On the UI thread a line is shown at
            // once. From another thread only the latest line is kept, and UnaVoltaSola is asked to
            // flush it, so a burst of progress lines collapses into one UI update instead of
            // queuing each.
            UltimoResoconto = await _emergenza.Esegui(piano, segno =>
            {
                var filoGrafico = Application.Current?.Dispatcher;
                if (filoGrafico == null || filoGrafico.CheckAccess())
                {
                    MostraRiga(segno);
                }
                else
                {
                    // Overwrites any line not yet shown; intermediate lines may be dropped on
                    // purpose, only the freshest matters.
                    Interlocked.Exchange(ref rigaInArrivo, segno);
                    rigaInUnColpo.Chiedi();
                }
            }, voce => SulFiloGrafico(() => Vista.Voci.Add(new VoceResocontoVista
            {
                Titolo = voce.Titolo,
                Testo = voce.Testo,
                Riuscita = voce.Riuscita,
                NonLeggibile = voce.EsitoNonLeggibile,
                Annullabile = voce.Annullabile,
                Spuntata = !Vista.Finale.Atteso,
            })), testoSi);

            // L'ultima riga rimasta in attesa si mostra adesso.
            var lasciata = Interlocked.Exchange(ref rigaInArrivo, null);
            if (lasciata != null)
                MostraRiga(lasciata);

            // A canceled run hides the trail entirely instead of showing an empty report.
            // UltimoResoconto still keeps the canceled report.
            if (UltimoResoconto.Annullato)
            {
                Vista.Visibile = false;
                stato?.Invoke(Loc.T("Annullato: non è stato toccato niente.", "Canceled: nothing was touched."));
                return UltimoResoconto;
            }
            Vista.Esito = UltimoResoconto.Riepilogo;
            Vista.Resto = ContoDelleCose.FraseDelResto(null, piano.DaFareAMano.Count);
            Vista.HaAnnullabili = UltimoResoconto.HaAnnullabili;

            // Three cases when a restore point was wanted. If the point was flagged as created but
            // the note equals DangerGate.SenzaPuntoPerScelta, that note is shown as is. If it was
            // created, a fixed sentence is shown plus any extra note. If it was not created, the
            // trail explains why it may be missing. When no point was wanted the note stays empty.
            Vista.NotaPunto = piano.VuoleIlPuntoDiRipristino
                ? UltimoResoconto.PuntoCreato && UltimoResoconto.NotaPunto == DangerGate.SenzaPuntoPerScelta
                    ? DangerGate.SenzaPuntoPerScelta
                    : UltimoResoconto.PuntoCreato
                    ? Loc.T("Punto di ripristino creato prima di cominciare.", "Restore point created before starting.")
                      + (UltimoResoconto.NotaPunto.Length > 0 ? " " + UltimoResoconto.NotaPunto : "")
                    : Loc.T("Il punto di ripristino non è stato creato (la Protezione sistema è spenta, oppure la creazione è disattivata nelle impostazioni): la riparazione è andata avanti senza.",
                            "The restore point wasn't created (System Protection is off, or creating it is turned off in the settings): the repair went ahead without one.")
                : "";

            return UltimoResoconto;
        }
        finally
        {
            Vista.InCorso = false;
            Vista.PassoCorrente = "";
            Vista.AggiornaConteggi();
        }
    }

    /// <summary>
    /// Aggiorna «il resto» della scia: qualcosa lo ha tolto o reinserito nel giro, e la frase di prima non
    /// vale più.
    /// </summary>
    public void RinfrescaIlResto(IEnumerable<ProblemaRilevato> rilevati, ContoDelleCose.ContoDellaVoce conto)
    {
        // Only a finished, visible report is refreshed. While running, or before any outcome, the
        // sentence is still being written by RiparaOra.
        if (!Vista.Visibile || Vista.InCorso || Vista.Esito.Length == 0)
            return;
        var daFare = _emergenza.Prepara(rilevati).DaFareAMano;
        // Compared by title in order, ordinal. The collection is rebuilt only when the list really
        // changed, so the view is not reset for nothing.
        if (!daFare.Select(e => e.Titolo).SequenceEqual(Vista.DaFareAMano.Select(e => e.Titolo), StringComparer.Ordinal))
        {
            Vista.DaFareAMano.Clear();
            foreach (var e in daFare)
                Vista.DaFareAMano.Add(e);
            Vista.AggiornaConteggi();
        }
        Vista.Resto = ContoDelleCose.FraseDelResto(conto, daFare.Count);
    }

    /// <summary>
    /// Rimette a posto tutto quello che la riparazione ha cambiato. Chiede conferma, perché tornare indietro
    /// disfa il resto. Restituisce quello che è riuscito e quello che no.
    /// </summary>
    public async Task<List<string>> AnnullaTutto()
    {
        var rapporto = new List<string>();
        if (UltimoResoconto == null || !UltimoResoconto.HaAnnullabili)
            return rapporto;
        // A refusal returns an empty report, the same as having nothing to undo; callers cannot
        // tell the two apart from the result.
        if (!ConfermaAnnulla(
                Loc.T("Annulla le modifiche", "Undo the changes"),
                Loc.T("I servizi che Ripara ora ha riconfigurato tornano com'erano prima. Quello che era solo stato avviato resta avviato: non c'è niente da rimettere.",
                      "The services Repair now reconfigured go back to how they were before. What was only started stays started: there is nothing to put back.")))
            return rapporto;

        var r = UltimoResoconto;
        // The undo runs off the UI thread. The report is captured in a local first, so the
        // reference used cannot change while the task runs.
        rapporto = await Task.Run(() => _emergenza.AnnullaTutto(r));
        Vista.EsitoAnnulla = string.Join(" ", rapporto);
        // Undo is offered once: after any attempt, partial or not, the button goes away.
        Vista.HaAnnullabili = false;
        return rapporto;
    }

    /// <summary>
    /// Esegue <paramref name="a"/> sul filo grafico: direttamente se siamo già lì, in coda se no. La scia
    /// la può toccare anche un filo di sfondo.
    /// </summary>
    private static void SulFiloGrafico(Action a)
    {
        var disp = Application.Current?.Dispatcher;
        // With no application or dispatcher (for example in a test) the action runs inline on the
        // caller's thread.
        if (disp == null || disp.CheckAccess())
            a();
        else
            disp.BeginInvoke(a);
    }
}
