using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public class UpdatesViewModel : ObservableObject, IDisposable
{
    /// <summary>L'ordinamento delle colonne dell'elenco dei programmi da aggiornare.</summary>
    public Helpers.OrdineElenco Ordine { get; }

    /// <summary>I programmi che hanno una versione nuova.</summary>
    public ObservableCollection<UpdateItem> Updates { get; } = new();

    /// <summary>L'avanzamento della ricerca e degli aggiornamenti in corso.</summary>
    public Avanzamento Avanzamento { get; } = new();

    /// <summary>
    /// Si ricalcola quando cambia ciò da cui dipende, non a ogni lettura. Viene dal diario, non dal disco.
    /// </summary>
    private string _installatiText = "";

    public string InstallatiText
    {
        get => _installatiText;
        private set => SetProperty(ref _installatiText, value);
    }

    private string _attesaWindowsText = "";

    public string AttesaWindowsText
    {
        get => _attesaWindowsText;
        private set => SetProperty(ref _attesaWindowsText, value);
    }

    /// <summary>La si mostra solo se c'è almeno un numero da scrivere.</summary>
    public bool HasQuadro => InstallatiText.Length > 0 || AttesaWindowsText.Length > 0;

    /// <summary>Si richiede a ogni visita della pagina, così i numeri vengono dal diario riletto.</summary>
    public Task RicaricaQuadroAsync() => CaricaQuadroAsync();

    /// <summary>
    /// -1 means "not read yet". The card shows a neutral badge until CaricaQuadroAsync sets a real
    /// count.
    /// </summary>
    private int _winQuanti = -1;
    private int _winGiorni;

    private async Task CaricaQuadroAsync()
    {
        try
        {
            // The diary and the installed programs are read off the UI thread. The properties are
            // set back here after each await.
            var punti = await Task.Run(() => _diario.Load());
            var programmi = await Task.Run(ContaQuelliDiWindows);
            InstallatiText = AggiornamentiQuadro.Installati(punti, programmi);
            AttesaWindowsText = AggiornamentiQuadro.AttesaWindows(punti, MisureDelGiorno.Aggiornamenti);
            var (win, giorni) = AggiornamentiQuadro.Windows(punti, MisureDelGiorno.Aggiornamenti);
            _winQuanti = win;
            _winGiorni = giorni;
            OnPropertyChanged(nameof(HasQuadro));
            NotificaLeSchede();
        }
        catch
        {
        }
    }

    private static int ContaQuelliDiWindows()
    {
        try
        {
            // -1 when the container is missing or reading fails, so "unknown" is never shown as
            // zero.
            return App.Services == null ? -1 : App.Services.GetRequiredService<UninstallerService>()
                .GetInstalledPrograms().Count(p => p.EDiWindows);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>C'è una versione più recente di BraleTra pubblicata sul sito.</summary>
    public bool AggiornamentoAppCE => AggiornamentoDisponibile.CE;

    /// <summary>“C’è una versione nuova: Scarica la 6.2.12.” — la frase con la versione che c’è davvero, non con la parola «nuova».</summary>
    public string AggiornamentoAppTesto => AggiornamentoDisponibile.Frase();

    /// <summary>Le novità della versione nuova: per chi vuole decidere se aggiornare.</summary>
    public string AggiornamentoAppNote => AggiornamentoDisponibile.Note;

    /// <summary>
    /// Scarica e installa subito la versione nuova di BraleTra, dopo una conferma, senza aspettare il controllo periodico.
    /// </summary>
    public IRelayCommand AggiornaOraCommand => aggiornaOraCommand
        ??= new RelayCommand(AggiornaOra);

    private IRelayCommand? aggiornaOraCommand;

    public IRelayCommand AnnullaAggiornamentoCommand => annullaAggiornamentoCommand
        ??= new RelayCommand(() => { try { _annullaAggiornamento?.Cancel(); } catch { } });

    private IRelayCommand? annullaAggiornamentoCommand;
    private CancellationTokenSource? _annullaAggiornamento;

    private bool _aggiornamentoInCorso;

    /// <summary>C'è un aggiornamento in corso: il computer resta utilizzabile, e BraleTra si chiude e si riapre da solo alla fine.</summary>
    public bool AggiornamentoInCorso
    {
        get => _aggiornamentoInCorso;
        private set
        {
            if (SetProperty(ref _aggiornamentoInCorso, value))
            {
                OnPropertyChanged(nameof(AggiornaOraAttivo));
                OnPropertyChanged(nameof(MostraAggiornaOra));
                // The band's title and text depend on this flag too.
                NotificaLaFasciaApp();
            }
        }
    }

    /// <summary>Più volte cliccare non fa partire due aggiornamenti.</summary>
    public bool AggiornaOraAttivo => !_aggiornamentoInCorso;

    public bool MostraAggiornaOra => AggiornamentoAppCE && !_aggiornamentoInCorso;

    private string _faseAggiornamento = "";

    /// <summary>Cosa sta facendo in questo momento (“Scarico… 2 MB su 6 MB”).</summary>
    public string FaseAggiornamento
    {
        get => _faseAggiornamento;
        private set => SetProperty(ref _faseAggiornamento, value);
    }

    private int _percentualeAggiornamento;

    public int PercentualeAggiornamento
    {
        get => _percentualeAggiornamento;
        private set => SetProperty(ref _percentualeAggiornamento, value);
    }

    private int _barraFinora;

    /// <summary>Le fasi dell'aggiornamento, come le calcola <see cref="PassiDellAggiornamento"/>.</summary>
    private System.Collections.Generic.IReadOnlyList<PassoDellAggiornamento> _passiAggiornamento = PassiDellAggiornamento.Passi(1);

    public System.Collections.Generic.IReadOnlyList<PassoDellAggiornamento> PassiAggiornamento
    {
        get => _passiAggiornamento;
        private set => SetProperty(ref _passiAggiornamento, value);
    }

    private string _dettaglioAggiornamento = "";

    /// <summary>Il fatto del momento, senza numero di passo: lo mostra la fetta del passo.</summary>
    public string DettaglioAggiornamento
    {
        get => _dettaglioAggiornamento;
        private set => SetProperty(ref _dettaglioAggiornamento, value);
    }

    /// <summary>La percentuale della barra, vuota quando la barra è indeterminata.</summary>
    public string PercentualeTesto => AvanzamentoIndeterminato ? "" : PercentualeAggiornamento + "%";

    private bool _avanzamentoIndeterminato = true;

    /// <summary>La barra non ha una percentuale da mostrare.</summary>
    public bool AvanzamentoIndeterminato
    {
        get => _avanzamentoIndeterminato;
        private set => SetProperty(ref _avanzamentoIndeterminato, value);
    }

    private async void AggiornaOra()
    {
        // The second click guard: also ignored when the notice has gone away, for example after a
        // check that found nothing.
        if (!AggiornamentoDisponibile.CE || AggiornamentoInCorso) return;
        if (!DangerGate.Confirm(
                Loc.T("Aggiornare BraleTra adesso?", "Update BraleTra now?"),
                Loc.T("Si scarica la versione nuova; alla fine BraleTra si chiude e si riapre, già aggiornato.",
                    "The new version is downloaded; at the end BraleTra closes and reopens, already updated."),
                true, Loc.T("Aggiorna adesso", "Update now")))
            return;

        AggiornamentoInCorso = true;
        StatoAggiornamentoApp = "";
        FaseAggiornamento = Loc.T("Controllo dell'ultima versione pubblicata…", "Checking the latest published version…");
        DettaglioAggiornamento = FaseAggiornamento;
        PassiAggiornamento = PassiDellAggiornamento.Passi(1);
        AvanzamentoIndeterminato = true;
        _barraFinora = 0;
        PercentualeAggiornamento = 0;
        OnPropertyChanged(nameof(PercentualeTesto));
        // A new token source is created for each run. AnnullaAggiornamentoCommand cancels
        // whichever one is current. Once the run ends without starting the install, it is disposed
        // and set to null.
        _annullaAggiornamento = new CancellationTokenSource();
        // Progress<T> raises its callback on the context where it was created, here the UI thread.
        // The properties below can therefore be set from it directly.
        var progresso = new Progress<StatoAggiornamento>(s =>
        {
            if (s is null) return;
            FaseAggiornamento = s.Testo ?? "";
            // BarraDiTuttoIlLavoro receives the last bar value shown. A negative result means no
            // percentage is known: the bar turns indeterminate and keeps its last value for when a
            // percentage comes back.
            var barra = PassiDellAggiornamento.BarraDiTuttoIlLavoro(_barraFinora, s.Fase, s.Percentuale);
            AvanzamentoIndeterminato = barra < 0;
            if (barra >= 0) { _barraFinora = barra; PercentualeAggiornamento = barra; }
            var passo = PassiDellAggiornamento.PassoDi(s.Fase);
            // The step list is rebuilt only when the reported step is not already the current one.
            // This avoids replacing the bound list, and redrawing it, at every progress tick. The
            // step returned by PassoDi is 1-based, hence the minus one.
            if (PassiAggiornamento.Count == 0 || !PassiAggiornamento[passo - 1].Adesso)
                PassiAggiornamento = PassiDellAggiornamento.Passi(passo);
            // During the download the detail line shows the downloaded and total amounts. In every
            // other phase it shows the phase text without its step number. If the download line
            // comes back empty, it also falls back to the text.
            var scritto = s.Fase == Services.FaseAggiornamento.Download
                ? PassiDellAggiornamento.RigaScaricati(s.Scaricati, s.Totale) : "";
            DettaglioAggiornamento = scritto.Length > 0 ? scritto : PassiDellAggiornamento.SenzaNumeroDelPasso(s.Testo);
            OnPropertyChanged(nameof(PercentualeTesto));
        });
        var esito = await AppUpdateService.InstallaOraAsync(AggiornamentoDisponibile.Versione,
            AggiornamentoDisponibile.VersioneAttuale, AggiornamentoDisponibile.Url,
            AggiornamentoDisponibile.Sha256, AggiornamentoDisponibile.Note, progresso, _annullaAggiornamento.Token);
        // When the install has started, the app is closed from the service side. The in-progress
        // state is left on because its wording tells the user the app reopens by itself.
        if (esito.Partita)
        {
            // L'app viene chiusa da lì: niente da ripulire. Non si spegne qui il “sto aggiornando…”: è proprio quella
            // frase a dire a chi guarda che si riapre da sola.
            return;
        }
        // Everything below runs only when the install did not start: the band goes back to its
        // normal state and the status line says why.
        try { _annullaAggiornamento?.Dispose(); } catch { }
        _annullaAggiornamento = null;
        AggiornamentoInCorso = false;
        FaseAggiornamento = "";
        RinfrescaSchedaApp();
        if (esito.Annullato)
        {
            StatoAggiornamentoApp = Loc.T("Aggiornamento annullato: non è stato installato niente.", "Update canceled: nothing was installed.");
            return;
        }
        // The service found no newer published version when it checked again. The old notice is
        // explained instead of being reported as an error.
        if (esito.GiaAggiornato)
        {
            StatoAggiornamentoApp = Loc.T("BraleTra è già alla versione più recente pubblicata: l'avviso era di prima.",
                "BraleTra is already at the latest published version: the notice was from earlier.");
            return;
        }
        if (esito.Errore is { } errore)
        {
            // The website button is turned on before the dialog, so it is already visible behind
            // it and stays if the user declines the retry.
            MostraScaricaDalSito = true; // serve comunque da alternativa, con l'avviso lì accanto a dire cos'è successo
            // Choosing "Try again" calls AggiornaOra again. That asks for confirmation once more
            // and re-checks the guards, because AggiornamentoInCorso is already false here.
            if (DangerGate.Errore(Loc.T("L'aggiornamento non è riuscito", "The update didn't succeed"), errore,
                    Loc.T("Riprova adesso. Se non riesce di nuovo, scarica BraleTra dal sito con il pulsante nella scheda: impostazioni e diario restano al loro posto.",
                        "Try again now. If it fails again, download BraleTra from the website with the button in the card: settings and history stay where they are."),
                    "", Loc.T("Riprova", "Try again"),
                    Loc.T("Aggiornamenti · oggi alle {0}", "Updates · today at {0}",
                        DateTime.Now.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate))))
                AggiornaOra();
        }
    }

    /// <summary>
    /// La scheda del pulsante, riscritta con i valori attuali — dopo un aggiornamento non partito, per esempio.
    /// </summary>
    private void RinfrescaSchedaApp()
    {
        NotificaLaFasciaApp();
        OnPropertyChanged(nameof(AggiornamentoAppCE));
        OnPropertyChanged(nameof(MostraAggiornaOra));
        OnPropertyChanged(nameof(AggiornamentoAppTesto));
        OnPropertyChanged(nameof(AggiornamentoAppNote));
    }

    /// <summary>Cosa succede col controllo a mano: sta cercando, o cosa è andato storto.</summary>
    private string _statoAggiornamentoApp = "";
    public string StatoAggiornamentoApp
    {
        get => _statoAggiornamentoApp;
        private set
        {
            // HaStatoAggiornamentoApp is notified only when the text really changed.
            if (SetProperty(ref _statoAggiornamentoApp, value)) OnPropertyChanged(nameof(HaStatoAggiornamentoApp));
        }
    }

    /// <summary>La riga compare solo quando c’è qualcosa da dire, non tiene una striscetta vuota.</summary>
    public bool HaStatoAggiornamentoApp => !string.IsNullOrEmpty(_statoAggiornamentoApp);

    private bool _staControllandoLApp;
    /// <summary>C’è una lettura del sito in corso: il pulsante si ferma così non si può premere due volte.</summary>
    public bool StaControllandoLApp
    {
        get => _staControllandoLApp;
        private set
        {
            if (SetProperty(ref _staControllandoLApp, value)) NotificaLaFasciaApp();
        }
    }

    private string _avvisoUltimaInstallazione = "";
    /// <summary>Se l’ultima installazione automatica non è andata a buon fine, lo dice qui — con il motivo scritto da chi l’ha fatta.</summary>
    public string AvvisoUltimaInstallazione
    {
        get => _avvisoUltimaInstallazione;
        private set { if (SetProperty(ref _avvisoUltimaInstallazione, value)) OnPropertyChanged(nameof(HaAvvisoUltimaInstallazione)); }
    }

    public bool HaAvvisoUltimaInstallazione => !string.IsNullOrEmpty(_avvisoUltimaInstallazione);

    private bool _mostraScaricaDalSito;
    /// <summary>Si vede quando le vie normali non bastano: controllo non riuscito, o installazione automatica non riuscita.</summary>
    public bool MostraScaricaDalSito
    {
        get => _mostraScaricaDalSito;
        private set => SetProperty(ref _mostraScaricaDalSito, value);
    }

    /// <summary>“Controlla ora”: legge il sito adesso, senza aspettare il controllo periodico.</summary>
    public IAsyncRelayCommand ControllaAggiornamentoAppCommand => controllaAggiornamentoAppCommand
        ??= new AsyncRelayCommand(ControllaAggiornamentoAppAsync);

    private IAsyncRelayCommand? controllaAggiornamentoAppCommand;

    private async Task ControllaAggiornamentoAppAsync()
    {
        // The early return is needed because both the "Controlla ora" button and
        // ControllaDiNuovoCommand can start this.
        if (StaControllandoLApp) return;
        StaControllandoLApp = true;
        StatoAggiornamentoApp = Loc.T("Controllo in corso…", "Checking…");
        try
        {
            var info = await AppUpdateService.CheckAsync();
            // The outcome is recorded before branching. The band's "nonsi" state depends on it
            // even when the check failed.
            AggiornamentoDisponibile.SegnaEsito(info.Esito);
            // A failed check leaves the status line empty. The band shows that the answer is
            // unknown, and the website button becomes the way forward.
            if (info.CheckFailed)
            {
                // Qui si dice chiaro che non si sa, e si offre la strada diretta.
                StatoAggiornamentoApp = "";
                MostraScaricaDalSito = true;
                return;
            }
            if (info.Available)
            {
                AggiornamentoDisponibile.Segna(info.LatestVersion, info.CurrentVersion, info.Notes,
                    info.DownloadUrl, info.Sha256);
                StatoAggiornamentoApp = ""; // nella fascia c’è già la frase
            }
            else
            {
                AggiornamentoDisponibile.Niente(info.LatestVersion);
                StatoAggiornamentoApp = "";
            }
        }
        catch (Exception ex)
        {
            Log.Error("update", ex);
            StatoAggiornamentoApp = MessaggioDiErrore.PerLUtente("aggiornamenti", "controllo della versione di BraleTra", ex);
            MostraScaricaDalSito = true; // il sito resta l'alternativa che funziona
        }
        finally
        {
            StaControllandoLApp = false;
        }
    }

    public IRelayCommand ScaricaDalSitoCommand => scaricaDalSitoCommand
        ??= new RelayCommand(ScaricaDalSito);

    private IRelayCommand? scaricaDalSitoCommand;

    private void ScaricaDalSito()
    {
        if (AppUpdateService.ApriScaricamentoDalSito()) return;
        StatoAggiornamentoApp = Loc.T("Il browser non si è aperto. L'indirizzo è: ", "The browser didn't open. The address is: ")
            + "https://downloads.example/setup.exe";
    }

    /// <summary>
    /// L’esito lasciato dall’ultima installazione automatica: se non è tutto a posto, la frase appare appena si apre la pagina.
    /// </summary>
    private void LeggiLEsitoDellUltimaInstallazione()
    {
        try
        {
            var esito = AppUpdateService.EsitoUltimaInstallazione();
            // An empty or null outcome means the last automatic install left nothing to report,
            // and the page stays as it is.
            if (string.IsNullOrEmpty(esito)) return;
            AvvisoUltimaInstallazione = esito;
            MostraScaricaDalSito = true;
        }
        catch (Exception ex)
        {
            Log.Warn("update", "esito dell'ultima installazione non leggibile: " + ex.Message);
        }
    }

    /// <summary>
    /// È cambiato quel che si sa della versione nuova di BraleTra: la fascia e il pulsante si ridisegnano.
    /// </summary>
    private void QuandoCambiaLAggiornamento()
    {
        NotificaLaFasciaApp();
        OnPropertyChanged(nameof(AggiornamentoAppCE));
        OnPropertyChanged(nameof(MostraAggiornaOra));
        OnPropertyChanged(nameof(AggiornamentoAppTesto));
        OnPropertyChanged(nameof(AggiornamentoAppNote));
    }

    private bool _isBusy;
    /// <summary>
    /// La scheda di Windows Update della pagina «Aggiornamenti»: titolo, pastiglia, livello e testo.
    /// </summary>
    internal sealed class SchedaWindows
    {
        public string Titolo = "";
        public string Pastiglia = "";
        public string Livello = "";
        public string Testo = "";
        /// <summary>False: la spiegazione resta, ma non c'è riparazione sicura da offrire.</summary>
        public bool ARiparazioni;
        public bool DaRisolvere;
    }

    /// <summary>
    /// La scheda di Windows da numero, giorni e causa letta. Statica e senza servizi, così si calcola da sola.
    /// </summary>
    internal static SchedaWindows SchedaWindowsDa(int quanti, int giorni, Services.Risoluzioni.DiagnosiWindowsUpdate? d,
        string nonContati, bool fuoriSupporto)
    {
        var scheda = new SchedaWindows { Titolo = TitoloWindowsDa(quanti) };
        (scheda.Pastiglia, scheda.Livello) = PastigliaWindowsDa(quanti, giorni, fuoriSupporto);
        nonContati ??= "";

        // The blocking cause takes precedence. A "good to know" cause is used only when nothing
        // blocks, and both can be null when the diagnosis has not been read.
        var bloccante = CausaDellaScheda(d);
        var caution = bloccante ?? CausaDaSapere(d);
        string testo;
        // quanti is negative while the count has not been read, zero when nothing is pending, and
        // positive otherwise.
        if (quanti < 0)
            testo = nonContati.Length > 0 ? nonContati : Helpers.Loc.T("Il numero non è ancora stato letto: “Ricontrolla” lo legge.", "The number hasn't been read yet: “Re-check” reads it.");
        else if (quanti == 0)
            testo = Helpers.Loc.T("Nessun aggiornamento da installare.", "No update to install.");
        else
            testo = (giorni >= 2 && caution is null
                        ? Helpers.Loc.T("Non si stanno installando da soli. ", "They aren't installing on their own. ")
                        : "")
                  + Helpers.Loc.T("Si installano da Windows Update, di solito con un riavvio.", "They install from Windows Update, usually with a restart.");

        // Con il servizio disattivato la causa lo dice già: la spiegazione del conteggio non letto non si ripete.
        var noSync = Services.ConteggioWindowsUpdate.PercheNonContati(
            new Services.Risoluzioni.EsitoRicercaWu { Finita = true, Codice = "0x80070422" });
        // Example: if nonContati is "The check at 10:15 didn't succeed. X" and X is exactly that
        // sentence, only "The check at 10:15 didn't succeed." remains.
        if ((caution?.Codice ?? "").StartsWith("servizio-disattivato:", StringComparison.Ordinal)
            && nonContati.EndsWith(noSync, StringComparison.Ordinal))
            nonContati = nonContati[..^noSync.Length].Trim();

        // With a negative count, nonContati already became the whole text above, so it is added
        // only when there is a number.
        if (quanti >= 0 && nonContati.Length > 0) testo += " " + nonContati;

        if (caution is not null)
        {
            // DaRisolvere is set only by a blocking cause. ARiparazioni is also set when Repairs
            // knows how to deal with the "good to know" cause.
            scheda.DaRisolvere = bloccante is not null;
            scheda.ARiparazioni = bloccante is not null || RegolaDellAzione.SegnaleRisolvibile(d, caution);
            // With nothing pending, the cause becomes the title, because the count in the title
            // would only say zero.
            if (quanti == 0)
            {
                scheda.Titolo = caution.Titolo;
                testo = bloccante is not null
                    ? Helpers.Loc.T("La soluzione è in Riparazioni, nella scheda di Windows Update.", "The fix is in Repairs, on the Windows Update card.")
                    : Helpers.Loc.T("Nessun aggiornamento da scaricare.", "No update to download.");
            }
            else
            {
                // The trailing period is trimmed first, so a title already ending in a period
                // doesn't produce "..".
                testo = caution.Titolo.TrimEnd('.') + ". " + testo;
            }

            if (bloccante is not null)
            {
                // A serious cause always marks the card to fix. A lighter one changes the badge
                // only when there is no count, or the count is zero, to show next to it.
                if (bloccante.Gravita == GravitaGuaio.InDifficolta)
                    (scheda.Pastiglia, scheda.Livello) = (ParoleDegliStati.DaSistemare, "sistema");
                else if (quanti <= 0)
                    (scheda.Pastiglia, scheda.Livello) = (ParoleDegliStati.DaControllare, "guarda");
            }
            else if (quanti == 0)
                (scheda.Pastiglia, scheda.Livello) = (ParoleDegliStati.DaSapere, "nd");
        }

        scheda.Testo = testo;
        return scheda;
    }

    /// <summary>
    /// La scheda di Windows di adesso, dai numeri che già ci sono e dall'ultima lettura dei servizi.
    /// </summary>
    private SchedaWindows Scheda
        => SchedaWindowsDa(_winQuanti, _winGiorni, DiagnosiWindows(), NonContatiAdesso(), Services.Risoluzioni.DottoreSicurezzaWindows.QuestoPcFuoriSupporto(DateTime.Now));

    /// <summary>La lettura dei servizi, se è già stata fatta: non si aspetta mai per lei.</summary>
    private static Services.Risoluzioni.DiagnosiWindowsUpdate? DiagnosiWindows()
    {
        // Only an instance the container already holds is read, and a diagnosis that has not run
        // gives null. The card never waits for it, and any failure counts as "not read".
        try { return App.Services?.GetService<DiagnosticViewModel>()?.WuDiagnosi; }
        catch { return null; }
    }

    private static string NonContatiAdesso()
    {
        var perche = ConteggioWindowsUpdate.PercheNonContati(ConteggioWindowsUpdate.UltimoEsito);
        // With no reason for the last failure the text is empty and nothing is added to the card.
        // Otherwise the time of that check comes first.
        return perche.Length == 0
            ? ""
            : Helpers.Loc.T("Il controllo delle {0} non è riuscito. {1}", "The check at {0} didn't succeed. {1}",
                ConteggioWindowsUpdate.UltimoQuando.ToString(Helpers.Loc.FormatoData("HH:mm"), Helpers.Loc.CulturaDelleDate), perche);
    }

    internal static string TitoloWindowsDa(int quanti) => quanti >= 0
        ? Services.TestiVitali.AggiornamentiWindows(quanti)
        : Helpers.Loc.T("Aggiornamenti di Windows", "Windows updates");

    internal static (string, string) PastigliaWindowsDa(int quanti, int giorni)
        => PastigliaWindowsDa(quanti, giorni, Services.Risoluzioni.DottoreSicurezzaWindows.QuestoPcFuoriSupporto(DateTime.Now));

    internal static (string, string) PastigliaWindowsDa(int quanti, int giorni, bool fuoriSupporto)
    {
        // A count that has not been read gives a neutral badge, never "normal".
        if (quanti < 0) return (ParoleDegliStati.NonLetto, "nd");
        // Zero pending updates on a PC out of support is still marked to fix: no updates does not
        // mean up to date there.
        if (quanti == 0)
            return fuoriSupporto ? (ParoleDegliStati.DaSistemare, "sistema") : (ParoleDegliStati.NellaNorma, "ok");
        // Example: 3 pending for 4 days reads "Waiting for 4 days"; 3 pending since yesterday (1
        // day) reads "To install". Both carry the "guarda" level.
        return giorni >= 2
            ? (Helpers.Loc.T("In attesa da {0} giorni", "Waiting for {0} days", giorni), "guarda")
            : (Helpers.Loc.T("Da installare", "To install"), "guarda");
    }

    /// <summary>
    /// La causa che prende la scheda «Aggiornamenti»: solo quelle con una gravità, escluso il semplice «in attesa».
    /// </summary>
    internal static Services.Risoluzioni.SegnaleGuaio? CausaDellaScheda(Services.Risoluzioni.DiagnosiWindowsUpdate? d)
    {
        // Without a completed read of the diagnosis there is no cause, so the card relies only on
        // the count.
        if (d is not { Letta: true }) return null;
        // The simple "updates pending" signal is left out because the count already says it. Among
        // the rest, the highest severity wins, and the first one wins among equals.
        return d.Segnali.Where(s => s is { Gravita: not GravitaGuaio.DaSapere } && s.Codice != "aggiornamenti-in-attesa")
                        .OrderByDescending(s => s.Gravita)
                        .FirstOrDefault();
    }

    internal static Services.Risoluzioni.SegnaleGuaio? CausaDaSapere(Services.Risoluzioni.DiagnosiWindowsUpdate? d)
    {
        if (d is not { Letta: true }) return null;
        // Only signals with the DaSapere severity whose code starts with one of the prefixes below
        // are used. Null codes are compared as empty, so they never match.
        return d.Segnali.FirstOrDefault(s => s is { Gravita: GravitaGuaio.DaSapere }
                                            && CauseDaSapere.Any(c => (s.Codice ?? "").StartsWith(c, StringComparison.Ordinal)));
    }

    /// <summary>
    /// These are prefixes, compared ordinally. "criterio-" and "servizio-disattivato:" match whole
    /// families of codes.
    /// </summary>
    private static readonly string[] CauseDaSapere =
    [
        "servizio-disattivato:", "riavvio-in-attesa", "installazione-in-corso", "pausa", "criterio-", "connessione-a-consumo",
    ];

    public string TitoloWindows => Scheda.Titolo;
    public string PastigliaWindows => Scheda.Pastiglia;
    public string LivelloWindows => Scheda.Livello;
    public string TestoWindows => SenzaCodiceTecnico(Scheda.Testo);

    /// <summary>
    /// Il testo completo, con il codice tecnico come "(codice 0x80240010)", solo se ce n'era uno da togliere.
    /// </summary>
    public string TestoWindowsTecnico => SenzaCodiceTecnico(Scheda.Testo) == Scheda.Testo ? "" : Scheda.Testo;

    internal static string SenzaCodiceTecnico(string testo)
    {
        // Removes the spaces before the parenthesis and every "(codice …)" or "(code …)" without
        // nested parentheses, ignoring case. Example: "Search failed (code 0x80240010)." becomes
        // "Search failed.".
        try { return System.Text.RegularExpressions.Regex.Replace(
            testo ?? "", @"\s*\((?:codice|code) [^()]*\)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)); }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return testo ?? ""; }
    }

    public bool WindowsARiparazioni => Scheda.ARiparazioni;
    /// <summary>
    /// The two buttons are mutually exclusive: Repairs when there is a repair to offer, the Windows
    /// Update settings otherwise.
    /// </summary>
    public bool WindowsApreWindowsUpdate => !Scheda.ARiparazioni;

    public string TestoRiparazioniWindows => Scheda.DaRisolvere
        ? Helpers.Loc.T("Risolvi in Riparazioni", "Fix in Repairs")
        : Helpers.Loc.T("Vedi in Riparazioni", "See in Repairs");

    /// <summary>Apre le Riparazioni sulla scheda di Windows Update.</summary>
    public IRelayCommand RisolviWindowsCommand => _risolviWindowsCommand ??= new RelayCommand(() =>
    {
        try
        {
            // The anchor is set before navigating, so the Repairs page can open on the Windows
            // Update card.
            Services.Risoluzioni.AncoraDiNavigazione.Prossima = "windows-update";
            App.Services?.GetService<INavigationService>()?.Navigate(typeof(Views.RiparazioniPage));
        }
        catch (Exception ex) { Services.Log.Warn("aggiornamenti", "Riparazioni non aperta: " + ex.Message); }
    });

    private IRelayCommand? _risolviWindowsCommand;

    /// <summary>Per la causa che non si rimedia da qui: resta l'impostazione da aprire a mano.</summary>
    public IRelayCommand ApriWindowsUpdateCommand => _apriWindowsUpdateCommand ??=
        new RelayCommand(() => { if (!TryStart("ms-settings:windowsupdate")) DriverStatus = Loc.T("Impossibile aprire Windows Update. Aprilo da Impostazioni di Windows → Windows Update.", "Windows Update couldn't be opened. Open it from Windows Settings → Windows Update."); });

    private IRelayCommand? _apriWindowsUpdateCommand;

    /// <summary>La colonna dei programmi: quanti ce ne sono sul PC, oppure come vengono controllati.</summary>
    public string TestoProgrammi => InstallatiText.Length > 0
        ? InstallatiText + "."
        : Loc.T("I programmi installati, controllati con winget, lo strumento di Windows per i programmi.",
            "The installed programs, checked with winget, the Windows tool for programs.");

    /// <summary>
    /// The badge stays empty until a scan has succeeded with winget present. An unknown state never
    /// reads "All OK".
    /// </summary>
    public string PastigliaProgrammi => HasScanned && !WingetMancante && !RicercaNonRiuscita
        ? (Updates.Count > 0
            ? Loc.N(Updates.Count, "1 con una versione nuova", "{0} con una versione nuova", "1 with a new version", "{0} with a new version")
            : Loc.T("Tutti OK", "All OK"))
        : "";

    public string LivelloProgrammi => Updates.Count > 0 ? "info" : "ok";

    /// <summary>
    /// Quanto non è in elenco e non per una scelta: programmi senza versione leggibile, bloccati o aggiornati a parte.
    /// Vuoto se non c'è nulla da dire.
    /// </summary>
    internal static string FraseDelleNote(int senzaVersione, int bloccati, int aParte)
    {
        var parti = new List<string>();
        if (senzaVersione > 0) parti.Add(Helpers.Loc.N(senzaVersione,
            "1 programma ha una versione che winget non sa leggere: non si può confrontare, e non è in elenco.",
            "{0} programmi hanno una versione che winget non sa leggere: non si possono confrontare, e non sono in elenco.",
            "1 program has a version winget can't read: it can't be compared, and it isn't listed.",
            "{0} programs have a version winget can't read: they can't be compared, and they aren't listed."));
        if (bloccati > 0) parti.Add(Helpers.Loc.N(bloccati,
            "1 programma è fermato da un blocco di winget (winget pin): resta alla versione scelta.",
            "{0} programmi sono fermati da un blocco di winget (winget pin): restano alla versione scelta.",
            "1 program is held by a winget pin: it stays at the chosen version.",
            "{0} programs are held by a winget pin: they stay at the chosen version."));
        if (aParte > 0) parti.Add(Helpers.Loc.N(aParte,
            "1 programma ha una versione nuova che winget non aggiorna insieme agli altri: di solito ci pensa il programma stesso.",
            "{0} programmi hanno una versione nuova che winget non aggiorna insieme agli altri: di solito ci pensano i programmi stessi.",
            "1 program has a new version winget doesn't update with the others: the program usually handles it.",
            "{0} programs have a new version winget doesn't update with the others: the programs usually handle it."));
        return string.Join(" ", parti);
    }

    private string _notaProgrammi = "";

    /// <summary>Le <see cref="FraseDelleNote"/> della ricerca d'adesso: si aggiorna da sé ogni volta che l'elenco viene riscritto.</summary>
    public string NotaProgrammi
    {
        get => _notaProgrammi;
        private set { if (SetProperty(ref _notaProgrammi, value)) OnPropertyChanged(nameof(MostraNotaProgrammi)); }
    }

    public bool MostraNotaProgrammi => _notaProgrammi.Length > 0;

    /// <summary>
    /// La spiegazione di «tutto aggiornato»: se ci sono programmi bloccati o aggiornati a parte, rimanda alla nota qui sotto.
    /// </summary>
    public string SpiegazioneTuttoAggiornato
    {
        get
        {
            var n = _service?.UltimeNote ?? (0, 0, 0);
            // With no note from the service, all counts are zero and the plain sentence is used.
            return n.aChiesti + n.inCima <= 0
                ? Helpers.Loc.T("Nessun programma installato ha una versione più recente. Windows e i driver hanno le loro schede qui sopra.",
                    "No installed program has a newer version. Windows and drivers have their cards above.")
                : Helpers.Loc.T("Nessun programma da aggiornare adesso: quelli con una versione nuova sono spiegati qui sotto. Windows e i driver hanno le loro schede qui sopra.",
                    "No program to update right now: those with a new version are listed below. Windows and drivers have their cards above.");
        }
    }

    /// <summary>
    /// Riscrive la nota dell'ultima ricerca e la spiegazione accanto a «Tutto aggiornato».
    /// </summary>
    private void AggiornaLaNota()
    {
        var n = _service?.UltimeNote ?? (0, 0, 0);
        NotaProgrammi = FraseDelleNote(n.gia, n.aChiesti, n.inCima);
        OnPropertyChanged(nameof(SpiegazioneTuttoAggiornato));
    }

    /// <summary>
    /// Un elenco letto fuori dalla pagina: lo si mostra con le sue icone, ma solo se nel frattempo non è partita una ricerca.
    /// </summary>
    private void QuandoArrivaUnElenco(List<UpdateItem> lista)
    {
        // The event can arrive from any thread: the list is applied through the dispatcher.
        // Without an application, or with a null list, it is ignored.
        var d = Application.Current?.Dispatcher;
        if (d is null || lista is null) return;
        _ = d.BeginInvoke(new Action(async () =>
        {
            // A real search takes priority: its result would overwrite this one, so this one is
            // dropped.
            if (IsBusy) return; // è partita una ricerca vera: il risultato è suo
            await AssignIconsAsync(lista);
            // The icons are matched asynchronously, and a search may have started meanwhile.
            // IsBusy is checked again before the list is replaced.
            if (IsBusy) return; // la ricerca è partita mentre si associavano le icone
            Updates.Clear();
            foreach (var u in lista) Updates.Add(u);
            RicercaNonRiuscita = false;
            _wingetMancante = false;
            _ultimoControllo = DateTime.Now;
            HasScanned = true;
            NotificaStatiVuoti();
            NotificaLaTabella();
            AggiornaLaNota();
        }));
    }

    private bool _wingetMancante;
    private DateTime? _ultimoControllo;
    private bool _aggiornandoIProgrammi;
    private bool _programmiAggiornati;

    /// <summary>
    /// Niente winget su questo computer: serve il «Programma di installazione app» di Microsoft, che su Windows 11 c'è già e su Windows 10 no.
    /// Non si mostra finché si sta ancora cercando.
    /// </summary>
    public bool WingetMancante => _wingetMancante && !IsBusy;

    private void NotificaLeSchede()
    {
        foreach (var p in new[] { nameof(TitoloWindows), nameof(PastigliaWindows), nameof(LivelloWindows),
            nameof(TestoWindows), nameof(TestoWindowsTecnico),
            nameof(WindowsARiparazioni), nameof(WindowsApreWindowsUpdate), nameof(TestoRiparazioniWindows), nameof(TestoProgrammi), nameof(PastigliaProgrammi), nameof(LivelloProgrammi) })
            OnPropertyChanged(p);
    }

    /// <summary>Quando è stato controllato l'elenco dei programmi per l'ultima volta, da mostrare accanto: la situazione non si capisce senza sapere se è "adesso" o di dieci minuti fa.</summary>
    public string ControllatiText => _ultimoControllo is { } t
        ? Loc.T("controllati alle {0}", "checked at {0}", t.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate))
        : "";

    /// <summary>
    /// Rows being updated do not count as chosen even when ticked, so the count and the button text
    /// leave them out.
    /// </summary>
    public int Scelti => Updates.Count(u => u.IsSelected && u.Livello != "in-corso");

    public string SceltiText => Loc.N(Scelti, "1 scelto", "{0} scelti", "1 chosen", "{0} chosen");

    public string AggiornaSceltiText => FraseAggiornaScelti(Scelti);

    internal static string FraseAggiornaScelti(int scelti) => scelti > 0
        ? Loc.N(scelti, "Aggiorna quello scelto", "Aggiorna i {0} scelti",
                "Update the chosen one", "Update the {0} chosen")
        : Loc.T("Aggiorna quelli scelti", "Update the chosen ones");

    public bool SiPuoAggiornareScelti => !IsBusy && Scelti > 0;

    /// <summary>Lo stato della pagina per la guida: ricerca finita, esito, quanti programmi e quanti scelti.</summary>
    public StatoDegliAggiornamentiPerIlCoach StatoPerIlCoach => new(
        HasScanned && !IsBusy, RicercaNonRiuscita, Updates.Count, Scelti, _aggiornandoIProgrammi, _programmiAggiornati);

    /// <summary>
    /// An empty list is never "all chosen", so the toggle then offers to choose all.
    /// </summary>
    private bool TuttiScelti => Updates.Count > 0 && Updates.All(u => u.IsSelected);

    public string TuttiONessunoText => TuttiScelti ? Loc.T("Non sceglierne nessuno", "Choose none") : Loc.T("Sceglili tutti", "Choose all");

    public IRelayCommand TuttiONessunoCommand => _tuttiONessunoCommand ??= new RelayCommand(() => SpuntaTutti(!TuttiScelti));

    private IRelayCommand? _tuttiONessunoCommand;

    /// <summary>La frase con i conteggi va rifatta ogni volta che cambia quante voci ci sono o se la spunta di una cambia: è quella che dice «Scelti 2» e «Aggiorna i 2 scelti», e senza aggiornarsi si legge il numero di prima.</summary>
    private void QuandoCambiaUnaRiga(object? sender, PropertyChangedEventArgs e)
    {
        // Livello also matters because it decides whether a ticked row counts in Scelti.
        if (e.PropertyName is nameof(UpdateItem.IsSelected) or nameof(UpdateItem.Livello)) NotificaLaTabella();
    }

    private void NotificaLaTabella()
    {
        foreach (var p in new[] { nameof(Scelti), nameof(SceltiText), nameof(AggiornaSceltiText), nameof(SiPuoAggiornareScelti), nameof(TuttiONessunoText),
            nameof(ControllatiText), nameof(PastigliaProgrammi), nameof(LivelloProgrammi), nameof(MostraTabellaAggiornamenti) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Cerca da sola alla prima apertura della pagina, una volta sola, se una ricerca non c'è già stata né è in corso.
    /// </summary>
    public void PrimaApertura()
    {
        // Runs at most once per instance, and never after a scan or while one is running.
        // _giaCercato is set before starting, so a second call during the scan returns at once.
        if (_giaCercato || HasScanned || IsBusy) return;
        _giaCercato = true;
        if (ScanCommand.CanExecute(null)) ScanCommand.Execute(null);
    }

    private bool _giaCercato;

    /// <summary>
    /// «Ricontrolla»: la ricerca sui programmi, la lettura del sito e una rilettura dei numeri di Windows, insieme.
    /// </summary>
    private IAsyncRelayCommand? _controllaDiNuovoCommand;

    public IAsyncRelayCommand ControllaDiNuovoCommand => _controllaDiNuovoCommand ??= new AsyncRelayCommand(async () =>
    {
        _giaCercato = true; // da qui in poi la pagina non cerca più da sola all'apertura
        // The site check, the recount and the diagnosis reread start together, and the program
        // search is awaited first.
        var app = ControllaAggiornamentoAppAsync();
        // Il conteggio è del sistema, non di un sito: lo si riscrive qui, prima del resto della pagina.
        var windows = Task.Run(() => { try { App.Services?.GetService<Services.SystemInfoService>()?.CountPendingUpdates(); } catch { } });
        // Without the diagnostic view model, an already completed task stands in, so WhenAll still
        // has something to await.
        var causa = _diagnostica?.RileggiWindowsUpdateAsync() ?? Task.CompletedTask;
        await ScanAsync();
        await Task.WhenAll(app, windows, causa);
        // The numbers for the summary are reloaded last, after the recount has finished, so they
        // are read from the updated diary.
        await CaricaQuadroAsync();
    });

    /// <summary>
    /// Quanti aggiornamenti sono riusciti e quali restano, secondo l'elenco riletto. Chi è stato interrotto resta fra quelli
    /// da rifare; chi è confermato a posto non ci resta.
    /// </summary>
    internal static (int ok, int interrotti, List<string> resta) EsitoDallaRilettura(
        IReadOnlyList<string> tentati, IReadOnlyList<string> nonRiusciti,
        IEnumerable<string> elencoRiletto, bool riletta,
        IReadOnlyCollection<string>? interrotti = null, IReadOnlyCollection<string>? confermati = null)
    {
        // Null lists are treated as empty, so a missing argument counts as "nothing attempted" or
        // "nothing failed" and never throws.
        tentati ??= []; nonRiusciti ??= [];
        // Chi si è lasciato interrompere non torna "a posto".
        var fermati = new HashSet<string>(interrotti ?? [], StringComparer.OrdinalIgnoreCase);
        // Interruption beats confirmation: an id in both sets is never counted as done.
        var sicuri = new HashSet<string>((confermati ?? []).Where(id => !fermati.Contains(id ?? "")), StringComparer.OrdinalIgnoreCase);
        List<string> restanti;
        // Without a reread there is nothing to compare with, so only the loop's own failures
        // remain, minus those confirmed by Windows. No success is guessed for them.
        if (!riletta)
            restanti = nonRiusciti.Where(id => !sicuri.Contains(id ?? "")).ToList(); // «non lo so»: il conteggio non lo finge
        else
        {
            var dopo = new HashSet<string>(elencoRiletto ?? [], StringComparer.OrdinalIgnoreCase);
            // Interrupted ids are forced into the "after" set, so they stay to redo even when the
            // reread list no longer shows them.
            foreach (var id in fermati) dopo.Add(id ?? ""); // chi è stato interrotto resta da aggiornare anche se l'elenco riletto non lo mostra
            // Only attempted ids can remain. A program that appears in the reread but was not part
            // of this run does not change the counts. All comparisons ignore case.
            restanti = tentati.Where(id => dopo.Contains(id ?? "") && !sicuri.Contains(id ?? "")).ToList();
        }
        // ok is attempts minus remaining. Duplicate ids in tentati are counted once per
        // occurrence.
        return (tentati.Count - restanti.Count, restanti.Count, restanti);
    }

    private async Task ScanAsync()
    {
        // A second search started while one is running is ignored. The ScanCommand and
        // ControllaDiNuovoCommand paths share this guard.
        if (IsBusy) return;

        IsBusy = true;

        try
        {
            await ScanCoreAsync();
        }
        finally
        {
            Avanzamento.Finisci();
            IsBusy = false;
        }
    }

    private async Task ScanCoreAsync()
    {
        StatusText = Loc.T("Verifica di winget…", "Checking winget…");
        Avanzamento.Inizia(StatusText);
        try
        {
            // Without winget, RicercaNonRiuscita is left unchanged and the list is left as it was.
            // The "winget missing" section explains the state instead.
            if (!await Task.Run(() => _service.IsWingetAvailable()))
            {
                _wingetMancante = true;
                NotificaStatiVuoti(); // la sezione "winget non è disponibile" dipende da questo stato
                StatusText = Loc.T(
                    "La ricerca degli aggiornamenti dei programmi non è disponibile su questo computer: serve il “Programma di installazione app” di Microsoft. Su Windows 11 c’è già; su Windows 10 lo installi dal Microsoft Store.",
                    "The search for program updates isn't available on this computer: it needs Microsoft’s “App Installer”. On Windows 11 it's already there; on Windows 10 you can install it from the Microsoft Store.");
                return;
            }

            StatusText = Loc.T("Ricerca degli aggiornamenti in corso…", "Searching for updates…");
            Avanzamento.Passo(StatusText);
            var (list, grezzo) = await _service.GetAvailableUpdatesConGrezzoAsync();

            // Se winget non ha letto l'elenco, o non è partito, dirlo nella
            // lista sarebbe peggio che lasciarla vuota: "Tutto aggiornato" è
            // l'unica frase che significherebbe il contrario della realtà.
            if (UpdateService.SembraUnFallimento(grezzo))
            {
                RicercaNonRiuscita = true;
                // The note from an older search is cleared so it does not describe a list that is
                // no longer valid.
                NotaProgrammi = "";
                // The two prefixes are compared ignoring case. Any other failure text falls to
                // "didn't start".
                StatusText = grezzo.StartsWith("winget non ha risposto", StringComparison.OrdinalIgnoreCase)
                    ? Loc.T("La ricerca degli aggiornamenti dei programmi non ha risposto entro cinque minuti ed è stata interrotta. Si riprova con “Ricontrolla”.",
                        "The search for program updates didn't answer within five minutes and was stopped. You can try again with “Re-check”.")
                    : grezzo.StartsWith("Elenco non letto:", StringComparison.OrdinalIgnoreCase)
                        ? Loc.T("La ricerca degli aggiornamenti dei programmi ha risposto, ma il suo elenco non si è potuto leggere: non si sa se ci sono programmi da aggiornare.",
                            "The search for program updates answered, but its list couldn't be read: it isn't known whether there are programs to update.")
                        : Loc.T("La ricerca degli aggiornamenti dei programmi non è partita.", "The search for program updates didn't start.");
                return;
            }

            RicercaNonRiuscita = false;
            // Icons are matched before the rows are added, so each row appears already with its
            // icon.
            await AssignIconsAsync(list);

            Updates.Clear();
            foreach (var item in list)
                Updates.Add(item);

            _wingetMancante = false;
            _ultimoControllo = DateTime.Now;
            HasScanned = true;

            NotificaStatiVuoti();
            StatusText = "";
            AggiornaLaNota();
        }
        catch (Exception ex)
        {
            // Any exception counts as a failed search. The list keeps the previous rows, and the
            // error message replaces the status.
            RicercaNonRiuscita = true;
            StatusText = MessaggioDiErrore.PerLUtente("aggiornamenti", "errore", ex);
        }
    }

    /// <summary>
    /// Associa a ogni programma l'icona del programma installato con lo stesso nome, o con un nome che comincia come il suo;
    /// chi resta senza riceve l'icona del pacchetto. Gira in background: niente che tenga la UI in attesa.
    /// </summary>
    private static async Task AssignIconsAsync(List<UpdateItem> list)
    {
        // A null or empty list does nothing. Note that the installed list is read once for all
        // items.
        if (list is null || list.Count == 0) return;

        try
        {
            await Task.Run(() =>
            {
                var installati = App.Services!.GetRequiredService<UninstallerService>().GetInstalledPrograms();
                foreach (var item in list)
                {
                    if (string.IsNullOrWhiteSpace(item.Name)) continue;
                    var n = item.Name.Trim();
                    // Exact name first, ignoring case. Otherwise the first installed name that is
                    // a prefix of the item's name, or has it as a prefix. Example: "Foo" matches
                    // "Foo 2 (x64)". Names that are empty or blank on the installed side are
                    // skipped.
                    var match = installati.FirstOrDefault(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))
                                ?? installati.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Name) &&
                                    (n.StartsWith(p.Name, StringComparison.OrdinalIgnoreCase)
                                     || p.Name.StartsWith(n, StringComparison.OrdinalIgnoreCase)));
                    if (match != null) item.IconSource = match.IconSource;
                    // The package icon is used only when no installed program gave one.
                    item.IconSource ??= IconeDelleApp.PerLAggiornamento(item.Id);
                }
            });
        }
        catch (Exception)
        {
            // Le icone sono solo un abbellimento: se l'associazione non riesce l'elenco resta com'era.
        }
    }

    /// <summary>Aggiorna solo i programmi spuntati.</summary>
    private async Task UpdateSelectedAsync()
    {
        // Rows being updated are included here if ticked; UpdateItemsAsync's IsBusy guard prevents
        // a second run.
        var items = Updates.Where(u => u.IsSelected).ToList();
        if (items.Count == 0)
        {
            StatusText = Loc.T("Nessun aggiornamento selezionato.", "No updates selected.");
            return;
        }
        await UpdateItemsAsync(items);
    }

    /// <summary>Aggiorna tutti i programmi dall'elenco.</summary>
    private async Task UpdateAllAsync()
    {
        await UpdateItemsAsync(Updates.ToList());
    }

    /// <summary>
    /// Aggiorna i programmi uno alla volta, poi rilegge l'elenco per dire quanti sono riusciti davvero e, per chi no, il motivo.
    /// </summary>
    private async Task UpdateItemsAsync(List<UpdateItem> items)
    {
        // The guard is needed because both update commands and the retry path share this method.
        if (IsBusy || items is null || items.Count == 0) return;
        // The service decides the order. The confirmation below lists the programs in that same
        // order.
        items = UpdateService.OrdineDiAggiornamento(items);
        // ChiediAggiornamento is a settable delegate, so the confirmation can be replaced without
        // a dialog.
        if (!ChiediAggiornamento(items)) return;

        _programmiAggiornati = false;
        _aggiornandoIProgrammi = true;
        IsBusy = true;
        var done = 0;
        var failed = 0;
        var nonRiusciti = new List<string>(); // chi non ha preso la versione nuova
        var interrotti = new List<string>(); // quelli lasciati a metà da un'interruzione
        var motivi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // il motivo letto per chi non si è aggiornato

        var total = items.Count;
        try
        {
            Avanzamento.Inizia(Loc.T("Preparazione dell'aggiornamento…", "Preparing the update…"), total);
            foreach (var item in items)
            {
                // The position is done + failed + 1, so it counts every item tried so far.
                // Example: third of five reads "(3/5)".
                StatusText = Loc.T("Aggiornamento di {0}… ({1}/{2})", "Updating {0}… ({1}/{2})", item.Name, done + failed + 1, total);
                item.Stato = Loc.T("Si sta aggiornando…", "Updating…");
                item.Livello = "in-corso";
                Avanzamento.Passo(StatusText);
                var orologio = System.Diagnostics.Stopwatch.StartNew();
                // Starting at -1000 lets the first line through, because the first gap is always
                // at least 120 ms.
                var ultimo = -1000L; // l'ultima scritta data, per non riscrivere la stessa riga a ogni goccia di download
                var daMostrare = item.Name;
                var result = await _service.UpdateOneAsync(item.Id, linea =>
                {
                    // Le righe che disegnano solo la barra di winget non si mostrano: coprirebbero il nome del programma.
                    if (UpdateService.EDisegnoDiAvanzamento(linea)) return;
                    // Lines closer than 120 ms to the last one shown are dropped, so progress text
                    // changes at most about eight times a second.
                    if (orologio.ElapsedMilliseconds - ultimo < 120) return;
                    ultimo = orologio.ElapsedMilliseconds;
                    var riga = linea.Trim();
                    // The line is cut to 90 characters so the program name stays visible in front
                    // of it.
                    if (riga.Length > 90) riga = riga[..90];
                    Avanzamento.Passo(daMostrare + " - " + riga);
                });
                if (LooksLikeFailure(result))
                {
                    failed++;
                    nonRiusciti.Add(item.Id);
                    if (UpdateService.EInterrotto(result))
                        interrotti.Add(item.Id);
                    // The service's own reason comes first. When it has none, the reason is read
                    // from winget's output.
                    var motivo = _service.MotivoNonAggiornato(item.Id);
                    motivi[item.Id] = item.Name + ": " + (motivo.Length > 0 ? motivo : UpdateService.MotivoLeggibile(result));
                    item.Stato = Loc.T("Non riuscito", "Failed");
                    item.Livello = "non-riuscito";
                }
                else
                {
                    done++;
                    // A success leaves the table at once. The reread below decides whether it
                    // really went through.
                    Updates.Remove(item);
                }
                Avanzamento.UnoFatto();
            }
            await ScanCoreAsync(); // rilegge l'elenco e azzera anche la StatusText scritta per ogni programma

            // StatusText vuota: la rilettura è riuscita.
            bool riletta = string.IsNullOrEmpty(StatusText);
            // Ids for which the service reports a Windows confirmation. EsitoDallaRilettura counts
            // them as done even if the reread list still shows them, unless they were interrupted.
            var confermati = items.Select(i => i.Id).Where(id => _service.ConfermatoDaWindows(id).Length > 0).ToList();
            var esito = EsitoDallaRilettura(items.Select(i => i.Id).ToList(), nonRiusciti,
                Updates.Select(u => u.Id), riletta, interrotti, confermati);
            // From here failed holds the number of ids still to redo after the reread, not the
            // count from the loop. An item that failed in the loop but is missing from the reread
            // list no longer counts as failed.
            done = esito.ok; failed = esito.interrotti;
            // Rows that the reread brought back get their failed mark again. ScanCoreAsync rebuilt
            // Updates with fresh items, so the marks set in the loop were lost.
            foreach (var u in Updates.Where(u => esito.resta.Any(id => string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase))))
            {
                u.Stato = Loc.T("Non riuscito", "Failed");
                u.Livello = "non-riuscito";
            }
            _programmiAggiornati = true;
            StatusText = failed == 0
                ? Loc.N(done, "Aggiornato 1 programma.", "Aggiornati {0} programmi.",
                        "Updated 1 program.", "Updated {0} programs.")
                : Loc.N(done, "Aggiornato 1 programma, {1}.", "Aggiornati {0} programmi, {1}.",
                        "Updated 1 program, {1}.", "Updated {0} programs, {1}.",
                        Loc.N(failed, "1 non riuscito", "{0} non riusciti", "1 failed", "{0} failed"));
            // Reasons are shown only for ids that are still left. A failure that the reread proved
            // installed gets no reason in the summary.
            var tanteNote = esito.resta.Where(id => motivi.ContainsKey(id ?? "")).Select(id => motivi[id]).ToList();
            if (tanteNote.Count > 0) StatusText += " " + string.Join(" ", tanteNote.Select(m => m.TrimEnd('.') + "."));
            // When the reread did not answer, the totals come from the loop's own failures. The
            // sentence warns that the table may show the old state.
            if (!riletta) StatusText += " " + Loc.T("La verifica finale non ha risposto: l’elenco qui sotto potrebbe non essere aggiornato, “Ricontrolla” lo rilegge.",
                "The final check didn't answer: the list below may be out of date, “Re-check” reads it again.");
            // Only a run with at least one success asks for the "programmi" measure to be taken
            // again.
            if (done > 0)
                Services.Risoluzioni.CureEventi.Rimisura("programmi");
            Helpers.Toast.Show(StatusText, failed == 0 ? Helpers.ToastKind.Ok : Helpers.ToastKind.Avviso);
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("aggiornamenti", "l'aggiornamento", ex);
            Helpers.Toast.Errore(Loc.T("L'aggiornamento dei programmi non è riuscito", "The program update didn't succeed"), ex);
        }
        finally
        {
            // Progress and the busy flags are reset whatever happens, so the coach state and the
            // buttons never stay on "updating".
            Avanzamento.Finisci();
            _aggiornandoIProgrammi = false;
            IsBusy = false;
        }
    }

    /// <summary>L'esito scritto da winget dice che l'aggiornamento non è partito o non è riuscito.</summary>
    private static bool LooksLikeFailure(string result)
    {
        // An empty or blank result counts as success. Only these three prefixes, after leading
        // spaces, mean failure.
        if (string.IsNullOrWhiteSpace(result)) return false;
        var testo = result.TrimStart();
        return testo.StartsWith("Impossibile avviare", StringComparison.OrdinalIgnoreCase)
               || testo.StartsWith("winget non ha risposto", StringComparison.OrdinalIgnoreCase)
               || testo.StartsWith("Errore:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>La conferma prima di aggiornare: l'elenco dei programmi (al più otto) e cosa succede.</summary>
    internal static Func<List<UpdateItem>, bool> ChiediAggiornamento { get; set; } = items => DangerGate.Confirm(
        items.Count == 1
            ? Loc.T("Aggiornare {0}?", "Update {0}?", items[0].Name)
            : Loc.T("Aggiornare {0} programmi?", "Update {0} programs?", items.Count),
        string.Join("\n", items.Take(8).Select(u => "• " + u.Name))
            + (items.Count > 8 ? "\n• " + Loc.N(items.Count - 8, "e un altro", "e altri {0}", "and 1 more", "and {0} more") : "")
            + "\n\n"
            + Loc.T("Si scarica e si installa la versione nuova di ogni programma. Conviene chiuderli prima.",
                "The new version of each program is downloaded and installed. It's best to close them first.")
            + (items.Any(u => UpdateService.EIlMotoreDiBraleTra(u.Id))
                ? "\n\n" + Loc.T("Il componente .NET su cui gira BraleTra si aggiorna per ultimo: BraleTra si chiuderà da solo, poi va riaperto.",
                    "The .NET component BraleTra runs on is updated last: BraleTra will close on its own, so reopen it afterwards.")
                : ""),
        true, Loc.T("Aggiorna", "Update"));

    /// <summary>
    /// Lo stato della fascia di BraleTra: «nuova», «controllo», «aggiornato» o «nonsi» (il controllo non è riuscito).
    /// </summary>
    public string FasciaApp => AggiornamentoAppCE
        ? "nuova"
        : StaControllandoLApp
            ? "controllo"
            : AggiornamentoDisponibile.UltimoControlloNonRiuscito
                ? "nonsi"
                : "aggiornato";

    public string LivelloFasciaApp => FasciaApp switch
    {
        "nuova" => "info",
        "aggiornato" => "ok",
        _ => "nd",
    };

    /// <summary>
    /// During an install the title names the target version, whatever the band state is.
    /// </summary>
    public string TitoloFasciaApp => AggiornamentoInCorso
        ? Loc.T("Aggiornamento alla {0} in corso", "Updating to {0}", AggiornamentoDisponibile.Versione)
        : FasciaApp switch
        {
            "nuova" => Loc.T("È pronta la versione {0} di BraleTra", "BraleTra {0} is ready", AggiornamentoDisponibile.Versione),
            "aggiornato" => Loc.T("BraleTra è aggiornato", "BraleTra is up to date"),
            "nonsi" => Loc.T("Non si sa se c’è una versione nuova di BraleTra", "It isn't known whether a new BraleTra version exists"),
            _ => Loc.T("Controllo della versione di BraleTra…", "Checking the BraleTra version…"),
        };

    /// <summary>
    /// Il testo della fascia: cosa succede durante l'aggiornamento, cosa fa «Aggiorna adesso», o la versione installata.
    /// </summary>
    public string TestoFasciaApp => AggiornamentoInCorso
        ? Loc.T("Il computer resta utilizzabile. Alla fine BraleTra si chiude e si riapre, già aggiornato.",
                "You can keep using the computer. At the end BraleTra closes and reopens, already updated.")
        : FasciaApp switch
        {
            "nuova" => Loc.T(
                "Installata: {0}. Con “Aggiorna adesso” BraleTra scarica il pacchetto, controlla che sia autentico e si reinstalla; impostazioni e diario restano al loro posto. Niente parte senza quel clic.",
                "Installed: {0}. With “Update now” BraleTra downloads the package, checks it's genuine and reinstalls; settings and history stay where they are. Nothing starts without that click.",
                AggiornamentoDisponibile.VersioneAttuale),
            "aggiornato" => TestoVersioneAggiornata(AppUpdateService.CurrentVersionText, AggiornamentoDisponibile.VersionePubblicata),
            "nonsi" => AggiornamentoAppTesto,
            _ => "",
        };

    /// <summary>
    /// Versioni a quattro campi: vanno pareggiate altrimenti «10.2.2» (pubblicata) e «10.2.2.0» (installata)
    /// sembrano diverse. Senza numeri leggibili non si confronta: si dice la cosa soltanto.
    /// </summary>
    public static string TestoVersioneAggiornata(string? installata, string? pubblicata)
    {
        installata = (installata ?? "").Trim(); pubblicata = (pubblicata ?? "").Trim();
        if (Version.TryParse(Completa(installata), out var vInst) && Version.TryParse(Completa(pubblicata), out var vPub))
        {
            // An installed version higher than the published one is stated as newer. A lower one
            // falls to the neutral sentence, because this text is shown only in the "up to date"
            // state.
            if (vInst > vPub)
                return Loc.T("Versione {0}: più nuova di quella online, che è la {1}.", "Version {0}: newer than the one online ({1}).", installata, pubblicata);
            if (vInst == vPub)
                return Loc.T("Versione {0}: è l’ultima pubblicata.", "Version {0}: it's the latest published.", installata);
        }

        return Loc.T("Versione {0}: non ce n’è una più nuova.", "Version {0}: there is no newer one.", installata);
    }

    private static string Completa(string v)
    {
        var pezzi = v.Split('.');
        return pezzi.Length is >= 2 and <= 4 ? string.Join(".", pezzi) + string.Concat(Enumerable.Repeat(".0", 4 - pezzi.Length)) : v;
    }

    /// <summary>Le novità si offrono solo nella fascia «nuova», e solo se c'è davvero un testo da far vedere.</summary>
    public bool HaNovita => FasciaApp == "nuova" && !string.IsNullOrWhiteSpace(AggiornamentoAppNote);

    /// <summary>Se il corpo delle novità è aperto.</summary>
    private bool _mostraNovita;

    public bool MostraNovita
    {
        get => _mostraNovita;
        private set => SetProperty(ref _mostraNovita, value);
    }

    public IRelayCommand NovitaCommand => _novitaCommand ??= new RelayCommand(() => MostraNovita = !MostraNovita);
    private IRelayCommand? _novitaCommand;

    private void NotificaLaFasciaApp()
    {
        foreach (var p in new[] { nameof(FasciaApp), nameof(LivelloFasciaApp), nameof(TitoloFasciaApp), nameof(TestoFasciaApp), nameof(HaNovita) })
            OnPropertyChanged(p);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // Many bound states depend on IsBusy, so they are notified only when it really
            // changes.
            if (SetProperty(ref _isBusy, value))
            {
                NotificaStatiVuoti();
                NotificaLaTabella();
                // The result line is hidden during any search or update and comes back when IsBusy
                // returns to false.
                OnPropertyChanged(nameof(MostraEsitoProgrammi)); // "Tutto aggiornato"/eventuale errore non possibili durante la ricerca
            }
        }
    }

    /// <summary>Distingue "non hai ancora fatto la ricerca" da "la ricerca non ha trovato nulla", che sono due cose diverse da comunicare.</summary>
    private bool _hasScanned;

    public bool HasScanned
    {
        get => _hasScanned;
        // Setting it to the same value does not notify again.
        set { if (SetProperty(ref _hasScanned, value)) NotificaStatiVuoti(); }
    }

    /// <summary>La prima ricerca è in corso (non le successive).</summary>
    public bool StaCercando => IsBusy && !HasScanned;

    /// <summary>Non è mai stata fatta (né si sta facendo): la pagina lo distingue da "listata e vuota".</summary>
    public bool NonHoAncoraCercato => !HasScanned && !IsBusy && !RicercaNonRiuscita;

    /// <summary>La ricerca è finita senza errori e non ha trovato nulla da aggiornare.</summary>
    public bool TuttoAggiornato => HasScanned && !IsBusy && Updates.Count == 0 && !RicercaNonRiuscita;

    /// <summary>winget non ha risposto, non ha risposto in tempo oppure non è partito: il conteggio non dice il falso.</summary>
    private bool _ricercaNonRiuscita;

    public bool RicercaNonRiuscita
    {
        get => _ricercaNonRiuscita;
        private set
        {
            if (SetProperty(ref _ricercaNonRiuscita, value))
            {
                NotificaStatiVuoti();
                OnPropertyChanged(nameof(MostraRicercaNonRiuscita));
                OnPropertyChanged(nameof(MostraEsitoProgrammi));
            }
        }
    }

    public bool MostraRicercaNonRiuscita => RicercaNonRiuscita && !IsBusy;

    /// <summary>Notifica tutte le annesse (scheda di stato, azioni, riepilogo) quando si entra o si esce da uno "stato vuoto".</summary>
    private void NotificaStatiVuoti()
    {
        OnPropertyChanged(nameof(StaCercando));
        OnPropertyChanged(nameof(NonHoAncoraCercato));
        OnPropertyChanged(nameof(TuttoAggiornato));
        OnPropertyChanged(nameof(CiSonoAggiornamentiDaTrattare));
        OnPropertyChanged(nameof(MostraTabellaAggiornamenti));
        OnPropertyChanged(nameof(WingetMancante));
        OnPropertyChanged(nameof(MostraRicercaNonRiuscita));
        NotificaLeSchede();
    }

    public bool CiSonoAggiornamentiDaTrattare => !IsBusy && Updates.Count > 0;

    public bool MostraTabellaAggiornamenti => Updates.Count > 0;

    private string _statusText = "";

    /// <summary>L'esito della ricerca o dell'aggiornamento, accanto alla tabella.</summary>
    public string StatusText
    {
        get => _statusText;
        set { if (SetProperty(ref _statusText, value)) OnPropertyChanged(nameof(MostraEsitoProgrammi)); }
    }

    public bool MostraEsitoProgrammi => !IsBusy && !RicercaNonRiuscita && !string.IsNullOrWhiteSpace(StatusText);

    public IAsyncRelayCommand ScanCommand => scanCommand ??= new AsyncRelayCommand(ScanAsync);

    public IAsyncRelayCommand UpdateSelectedCommand => updateSelectedCommand ??= new AsyncRelayCommand(UpdateSelectedAsync);

    public IAsyncRelayCommand UpdateAllCommand => updateAllCommand ??= new AsyncRelayCommand(UpdateAllAsync);

    private AsyncRelayCommand? scanCommand;
    private AsyncRelayCommand? updateSelectedCommand;
    private AsyncRelayCommand? updateAllCommand;

    /// <summary>Chiede al Microsoft Store di aggiornare le app installate da lì, che winget non aggiorna.</summary>
    public IAsyncRelayCommand AggiornaStoreCommand => aggiornaStoreCommand ??= new AsyncRelayCommand(
        AggiornaStoreAsync, () => !StoreInCorso);

    private IAsyncRelayCommand? aggiornaStoreCommand;

    /// <summary>Mentre la richiesta allo Store è in corso il comando resta disattivo.</summary>
    public bool StoreInCorso
    {
        get => _storeInCorso;
        private set
        {
            // The command's CanExecute reads StoreInCorso, so WPF must be told when it changes, or
            // the button stays in its old state.
            if (SetProperty(ref _storeInCorso, value))
                (aggiornaStoreCommand as IRelayCommand)?.NotifyCanExecuteChanged();
        }
    }

    private bool _storeInCorso;

    private string _storeText = "";

    /// <summary>L'esito dell'ultima richiesta allo Store.</summary>
    public string StoreText
    {
        get => _storeText;
        private set => SetProperty(ref _storeText, value);
    }

    private async Task AggiornaStoreAsync()
    {
        // The guard covers a call that arrives before the disabled button takes effect.
        if (StoreInCorso) return;
        StoreInCorso = true;
        StoreText = Loc.T("Lo Store sta cercando gli aggiornamenti delle tue app…", "The Store is looking for updates to your apps…");
        try
        {
            var esito = await AggiornamentiDelloStore.AggiornaAsync();
            StoreText = esito.Frase;
        }
        catch (Exception ex)
        {
            StoreText = MessaggioDiErrore.PerLUtente("aggiornamenti", "la richiesta allo Store", ex);
        }
        finally
        {
            StoreInCorso = false;
        }
    }

    public IRelayCommand SelezionaTuttoCommand => selezionaTuttoCommand ??= new RelayCommand(() => SpuntaTutti(true));

    public IRelayCommand DeselezionaTuttoCommand => deselezionaTuttoCommand ??= new RelayCommand(() => SpuntaTutti(false));

    private IRelayCommand? selezionaTuttoCommand;
    private IRelayCommand? deselezionaTuttoCommand;

    private void SpuntaTutti(bool spuntati)
    {
        foreach (var item in Updates)
            item.IsSelected = spuntati;
    }

    // ================= Driver (best-effort, senza installare da terze parti) =================

    private string _driverStatus = "";

    public string DriverStatus
    {
        get => _driverStatus;
        set => SetProperty(ref _driverStatus, value);
    }

    public IRelayCommand OpenDriverUpdateCommand => openDriverUpdateCommand ??= new RelayCommand(OpenDriverUpdate);

    public IRelayCommand OpenDeviceManagerCommand => openDeviceManagerCommand ??= new RelayCommand(OpenDeviceManager);

    private RelayCommand? openDriverUpdateCommand;
    private RelayCommand? openDeviceManagerCommand;

    /// <summary>Apre la sezione "Aggiornamenti facoltativi" di Windows Update, dove Microsoft mette i driver.</summary>
    private void OpenDriverUpdate()
    {
        // If the optional updates page does not open, the main Windows Update page is tried.
        var ok = TryStart("ms-settings:windowsupdate-optionalupdates") || TryStart("ms-settings:windowsupdate");
        DriverStatus = ok
            ? Loc.T("Aperto Windows Update. I driver ufficiali si aggiornano da “Aggiornamenti facoltativi → Aggiornamenti driver”.",
                "Opened Windows Update. Official drivers update under “Optional updates → Driver updates”.")
            : Loc.T("Impossibile aprire Windows Update. Aprilo da Impostazioni di Windows → Windows Update.",
                "Windows Update couldn't be opened. Open it from Windows Settings → Windows Update.");
    }

    private void OpenDeviceManager()
    {
        var ok = TryStart("devmgmt.msc");
        DriverStatus = ok
            ? Loc.T("Aperta Gestione dispositivi: tasto destro su un dispositivo → “Aggiorna driver”.",
                "Opened Device Manager: right-click a device → “Update driver”.")
            : Loc.T("Impossibile aprire Gestione dispositivi.", "Couldn't open Device Manager.");
    }

    /// <summary>Apre un'impostazione o uno strumento di Windows, segnando che si è passati da lì.</summary>
    private static bool TryStart(string target)
    {
        try
        {
            // The mark is written before starting, so returning from Windows can be noticed. If
            // the start throws, the mark is taken back with NonAperta.
            Services.Risoluzioni.RitornoDaWindows.Segna();
            // UseShellExecute is needed for "ms-settings:" URIs and ".msc" files, which are not
            // executables.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = target, UseShellExecute = true });
            return true;
        }
        catch
        {
            Services.Risoluzioni.RitornoDaWindows.NonAperta();
            return false;
        }
    }

    private readonly UpdateService _service;
    private readonly DiarioService _diario;
    private readonly Action _seCambianoLeMisure;
    private readonly Action _seCambiaWindows;
    private readonly DiagnosticViewModel? _diagnostica;

    public UpdatesViewModel(UpdateService service, DiarioService diario)
    {
        Ordine = new Helpers.OrdineElenco("aggiornamenti", new Helpers.ColonnaOrdine[]
        {
            Helpers.ColonnaOrdine.Di<UpdateItem>("programma", "Programma", "Program", x => x.Name),
            Helpers.ColonnaOrdine.Di<UpdateItem>("installata", "Installata", "Installed", x => Helpers.OrdineElenco.ComeVersione(x.CurrentVersion)),
            Helpers.ColonnaOrdine.Di<UpdateItem>("nuova", "Nuova", "New", x => Helpers.OrdineElenco.ComeVersione(x.AvailableVersion)),
            Helpers.ColonnaOrdine.Di<UpdateItem>("stato", "Stato", "Status", x => x.Stato),
        }, "programma", o => (o as UpdateItem)?.Name, true);
        // Sorting is attached to the collection before any row is added.
        Ordine.Applica(Updates);

        AggiornamentoDisponibile.Cambiato += QuandoCambiaLAggiornamento;
        // Each row's PropertyChanged is hooked on add and unhooked on remove. A removed row then
        // no longer triggers the counts.
        Updates.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (UpdateItem u in e.NewItems) u.PropertyChanged += QuandoCambiaUnaRiga;
            if (e.OldItems != null) foreach (UpdateItem u in e.OldItems) u.PropertyChanged -= QuandoCambiaUnaRiga;
            NotificaLaTabella();
        };
        _service = service;
        _diario = diario;
        // Lists read elsewhere are received through this handler, which Dispose removes.
        if (_service != null) _service.ElencoLetto += QuandoArrivaUnElenco; // un elenco letto fuori dalla pagina
        LeggiLEsitoDellUltimaInstallazione();
        // Started without awaiting. CaricaQuadroAsync catches everything itself, so a failure only
        // leaves the summary empty.
        CaricaQuadroAsync(); // i numeri che ci sono già oggi, non solo quelli della sessione
        AggiornamentoDopoCura.Aggancia("aggiornamenti", this, vm => vm.IsBusy, (vm, _) => vm.CaricaQuadroAsync());
        // The delegate is stored so that Dispose removes exactly the instance that was added.
        _seCambianoLeMisure = QuandoCambianoLeMisure;
        MisureDelGiorno.Cambiato += _seCambianoLeMisure;
        // La scheda di Windows si ridisegna quando cambia il conteggio degli aggiornamenti in attesa.
        _seCambiaWindows = () => Application.Current?.Dispatcher?.BeginInvoke(NotificaLeSchede);
        ConteggioWindowsUpdate.Cambiato += _seCambiaWindows;
        try
        {
            _diagnostica = App.Services?.GetService<DiagnosticViewModel>();
            if (_diagnostica is not null) _diagnostica.PropertyChanged += QuandoCambiaLaDiagnosi;
        }
        catch { _diagnostica = null; }
    }

    private void QuandoCambiaLaDiagnosi(object? sender, PropertyChangedEventArgs e)
    {
        // The card is redrawn only when the diagnosis itself changes, not on every property of the
        // other view model.
        if (e.PropertyName == nameof(DiagnosticViewModel.WuDiagnosi)) _seCambiaWindows();
    }

    public void Dispose()
    {
        AggiornamentoDisponibile.Cambiato -= QuandoCambiaLAggiornamento;
        MisureDelGiorno.Cambiato -= _seCambianoLeMisure;
        ConteggioWindowsUpdate.Cambiato -= _seCambiaWindows;
        if (_service != null) _service.ElencoLetto -= QuandoArrivaUnElenco;
        if (_diagnostica is not null) _diagnostica.PropertyChanged -= QuandoCambiaLaDiagnosi;
    }

    /// <summary>
    /// Sono cambiate le misure del giorno: i numeri della pagina si ricaricano sul thread della UI.
    /// </summary>
    private void QuandoCambianoLeMisure()
    {
        var d = Application.Current?.Dispatcher;
        if (d == null) return;
        // The diary reload is started on the UI thread because the properties it sets are bound to
        // the view.
        d.BeginInvoke(new Action(() => CaricaQuadroAsync()));
    }
}
