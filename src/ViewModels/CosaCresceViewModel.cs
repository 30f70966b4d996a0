/*
 * Backs a disk-space view with three separate panels: folders compared against earlier
 * measurements, Hyper-V checkpoints, and large folders in the temporary files. Checkpoints and
 * temporary folders can be removed after a confirmation. CaricaAsync starts the three reads
 * together, only once. Each read runs its service call through Task.Run, then fills its
 * ObservableCollection after the await and raises the notifications the view binds to. Measuring
 * and every removal command share one IsBusy flag, and each returns early while another holds it.
 * After a removal the list is read again and redrawn through the same Mostra method used at load,
 * which first detaches the handlers of the previous rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>
/// Le cose che crescono sul disco. Le cartelle si confrontano con le misure dei giorni prima. Le
/// istantanee di Hyper-V restano spesso all'insaputa di tutti. Le cartelle grandi nei temporanei
/// completano il quadro. Istantanee e cartelle dei temporanei si tolgono da qui, dopo una conferma.
/// </summary>
public sealed class CosaCresceViewModel : ObservableObject
{
    /// <summary>
    /// Used only when the user asks for a fresh measurement, passed to registro.MisuraEConfronta.
    /// </summary>
    private readonly SpazioService _spazio;
    /// <summary>
    /// Every checkpoint read and removal in this class goes through this service, always inside
    /// Task.Run.
    /// </summary>
    private readonly IstantaneeHyperV _hyperV;
    /// <summary>
    /// May be null because of the constructor default: the temporary-folder panel then never loads
    /// and its removal command returns at once.
    /// </summary>
    private readonly GrandiNeiTemporanei _temporanei;

    /// <summary>
    /// Only stores the services; nothing is read until CaricaAsync runs.
    /// </summary>
    public CosaCresceViewModel(SpazioService spazio, IstantaneeHyperV hyperV, GrandiNeiTemporanei temporanei = null)
    {
        _spazio = spazio;
        _hyperV = hyperV;
        _temporanei = temporanei;
    }

    /// <summary>Le cartelle dei temporanei grandi da togliere a mano, i file usati da un programma esclusi.</summary>
    public ObservableCollection<GrandeNeiTemporanei> Temporanei { get; } = new();
    /// <summary>
    /// Computed on each get, so it must be raised by hand from AggiornaSceltaTemporanei; the
    /// collection's own change events do not notify it.
    /// </summary>
    public bool HaTemporanei => Temporanei.Count > 0;
    /// <summary>
    /// Set only in MostraTemporanei, true exactly when the refilled list has at least one row.
    /// </summary>
    private bool _temporaneiVisibili;
    public bool TemporaneiVisibili { get => _temporaneiVisibili; private set => SetProperty(ref _temporaneiVisibili, value); }
    /// <summary>
    /// Filled from FraseDeiTemporanei after each refill; empty when there are no rows.
    /// </summary>
    private string _fraseTemporanei = "";
    public string FraseTemporanei { get => _fraseTemporanei; private set => SetProperty(ref _fraseTemporanei, value); }
    /// <summary>
    /// Holds the progress text while a removal runs, then its outcome or the error text.
    /// </summary>
    private string _esitoTemporanei = "";
    public string EsitoTemporanei { get => _esitoTemporanei; private set => SetProperty(ref _esitoTemporanei, value); }
    /// <summary>C'è almeno una cartella segnata, per attivare il pulsante che la toglie.</summary>
    public bool HaSceltaTemporanei => Temporanei.Any(x => x.Scelta);
    /// <summary>Di quante cartelle e per quanto si sta parlando: la spunta è un'azione, e l'utente deve saperlo prima di premere (♥1604622).</summary>
    public string SceltaTemporaneiTesto
    {
        // Re-read by the view whenever AggiornaSceltaTemporanei raises it, which happens after
        // every checkbox change.
        get
        {
            // Sums Byte over the checked rows: two checked folders of 1,000,000,000 and
            // 500,000,000 bytes give a count of 2 and 1,500,000,000 bytes handed to FormatBytes.
            var scelte = Temporanei.Where(x => x.Scelta).ToList();
            return scelte.Count > 0
                ? Loc.N(scelte.Count, "1 cartella scelta: {1}.", "{0} cartelle scelte: {1}.", "1 folder selected: {1}.", "{0} folders selected: {1}.",
                    CleanupService.FormatBytes(scelte.Sum(x => x.Byte)))
                : Loc.T("Nessuna cartella scelta.", "No folder selected.");
        }
    }

    /// <summary>I temporanei grandi: una frase in più, e la lista per chi se ne vuole accorgere.</summary>
    private async Task LeggiTemporaneiAsync()
    {
        // Without the service MostraTemporanei is never called, so TemporaneiVisibili stays false
        // and the panel stays hidden.
        if (_temporanei is null) return;
        List<GrandeNeiTemporanei> trovate;
        // A failed read is logged and treated as an empty result, so the panel hides and the
        // exception never reaches Task.WhenAll in CaricaAsync.
        try { trovate = await Task.Run(() => _temporanei.Leggi()); }
        catch (Exception ex) { MessaggioDiErrore.Registra("temporanei", "lettura dei temporanei", ex); trovate = new List<GrandeNeiTemporanei>(); }
        // Runs after the await, on the context that started the load, where the bound collection
        // is changed.
        MostraTemporanei(trovate);
    }

    /// <summary>Messa in scena a parte, per chi vorrà provarla. Ogni cartella di prima si scioglie dai suoi ascoltatori: una lista riempita e svuotata a ogni giro è la caduta di memoria più probabile di questo programma (♥684756).</summary>
    internal void MostraTemporanei(List<GrandeNeiTemporanei> trovate)
    {
        // Handlers come off the old rows before Clear; a handler left on a row no longer shown
        // would still call into this view model whenever that row changed.
        foreach (var x in Temporanei) x.PropertyChanged -= SceltaTemporaneiCambiata;
        Temporanei.Clear();
        // A null list is treated as empty, which hides the panel and empties the phrase.
        foreach (var x in trovate ?? new List<GrandeNeiTemporanei>())
        {
            // Each new row is watched so the selection text and the removal button follow its
            // checkbox.
            x.PropertyChanged += SceltaTemporaneiCambiata;
            Temporanei.Add(x);
        }
        // Set from the refilled collection, not from the input, so both always agree.
        TemporaneiVisibili = Temporanei.Count > 0;
        FraseTemporanei = FraseDeiTemporanei(Temporanei);
        // Raised even when nothing is checked, because HaTemporanei depends on the new row count.
        AggiornaSceltaTemporanei();
    }

    private void SceltaTemporaneiCambiata(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Scelta matters; other property changes on a row leave the three selection
        // properties unchanged.
        if (e.PropertyName == nameof(GrandeNeiTemporanei.Scelta)) AggiornaSceltaTemporanei();
    }

    /// <summary>
    /// Lists every derived property that reads Temporanei and is computed on get.
    /// </summary>
    private void AggiornaSceltaTemporanei()
    {
        OnPropertyChanged(nameof(HaTemporanei));
        OnPropertyChanged(nameof(HaSceltaTemporanei));
        OnPropertyChanged(nameof(SceltaTemporaneiTesto));
    }

    /// <summary>La frase da stampare, qui come in prova: quante sono, quanto pesano in tutto, quante sono da togliere e per quanto. Vuota se non c'è nulla da dire (♥1604622).</summary>
    internal static string FraseDeiTemporanei(IEnumerable<GrandeNeiTemporanei> trovate)
    {
        // Null input becomes an empty list; the input is enumerated once and the count and both
        // sums below reuse the list.
        var lista = trovate?.ToList() ?? new List<GrandeNeiTemporanei>();
        // An empty result lets MostraTemporanei show no phrase alongside the hidden panel.
        if (lista.Count == 0) return "";
        // The first part always covers every row: its count and the sum of all their bytes.
        var tutto = Loc.N(lista.Count, "1 cartella grande nei temporanei: {1}.", "{0} cartelle grandi nei temporanei: {1}.",
            "1 large folder in the temporary files: {1}.", "{0} large folders in the temporary files: {1}.",
            CleanupService.FormatBytes(lista.Sum(x => x.Byte)));
        // Proposta is read from each row as given, and 7 is the day figure put into both possible
        // sentences; with 3 folders of which only one has Proposta, the second part uses that one
        // folder and its bytes alone.
        var proposte = lista.Where(x => x.Proposta).ToList();
        var ancora = proposte.Count == 0
            ? Loc.T("Nessuna è ferma da {0} giorni: niente da proporre.", "None has been untouched for {0} days: nothing to suggest.", 7)
            : Loc.N(proposte.Count,
                "1 cartella è ferma da almeno {1} giorni ({2}). Per toglierla, spuntala.",
                "{0} cartelle sono ferme da almeno {1} giorni ({2}). Spunta quelle da togliere.",
                "1 folder has been untouched for at least {1} days ({2}). Select it to remove it.",
                "{0} folders have been untouched for at least {1} days ({2}). Select the ones to remove.",
                7, CleanupService.FormatBytes(proposte.Sum(x => x.Byte)));
        // The two parts are always joined, so any non-empty input gives the total followed by
        // either the suggestion or the nothing-to-suggest sentence.
        return tutto + " " + ancora;
    }

    private AsyncRelayCommand _togliTemporanei;
    /// <summary>
    /// Created on first access and kept, so the view always binds the same command instance.
    /// </summary>
    public IAsyncRelayCommand TogliTemporaneiCommand => _togliTemporanei ??= new AsyncRelayCommand(TogliTemporaneiAsync);

    private async Task TogliTemporaneiAsync()
    {
        // Rows with InUso are dropped even if checked, so the dialog names and sums only the
        // folders actually passed to Togli.
        var scelte = Temporanei.Where(x => x.Scelta && !x.InUso).ToList();
        // Returns without asking when nothing removable is checked, another operation holds
        // IsBusy, or the service is missing.
        if (scelte.Count == 0 || IsBusy || _temporanei is null) return;
        // Nothing is removed unless the confirmation returns true; the text lists each chosen
        // folder name in quotes and the total of their bytes.
        if (!DangerGate.Confirm(
            Loc.N(scelte.Count, "Togliere 1 cartella dei temporanei?", "Togliere {0} cartelle dei temporanei?",
                "Remove 1 temporary folder?", "Remove {0} temporary folders?"),
            Loc.T("Si tolgono i file di: {0} ({1}). I file che un programma sta usando restano. La pulizia passa dalla zona di sicurezza come sempre.",
                  "The files of {0} ({1}) are removed. Files a program is using stay. The cleanup goes through the safety zone as always.",
                string.Join(", ", scelte.Select(x => "“" + x.Nome + "”")),
                CleanupService.FormatBytes(scelte.Sum(x => x.Byte))),
            true, Loc.T("Togli le cartelle scelte", "Remove the selected folders"), Loc.T("Annulla", "Cancel"),
            false, true, "", "", "", SymbolRegular.Empty))
            return;
        // Set only after confirmation, so cancelling leaves measuring and the other removals
        // available.
        IsBusy = true;
        // Shown at once; replaced below by the outcome, or by the error text in the catch.
        EsitoTemporanei = Loc.T("Pulizia delle cartelle scelte…", "Cleaning the selected folders…");
        try
        {
            // The removal runs off the calling thread with the snapshot taken before the dialog.
            var esito = await Task.Run(() => _temporanei.Togli(scelte));
            // When the service reports a cleanup already running, only that fixed sentence is
            // shown; otherwise the end sentence is followed by the safety-zone sentence, but only
            // when FraseDellaZona returns non-empty text.
            EsitoTemporanei = esito.GiaInCorso
                ? CleanupService.FraseGiaInCorso
                : CleanupService.FraseDellaFine(esito) + (PuliziaViewModel.FraseDellaZona(esito.FilesMessiDaParte, esito.BytesMessiDaParte, esito.ZonaSaltataPerDiscoPieno) is { Length: > 0 } z ? " " + z : "");
            // A new space measurement is requested only when the run was not already in progress
            // and actually freed bytes or deleted files.
            if (!esito.GiaInCorso && (esito.BytesFreed > 0 || esito.FilesDeleted > 0))
                Services.Risoluzioni.CureEventi.Rimisura("spazio");
            // The list is read again rather than pruned here, so folders with files left behind
            // reappear with their current sizes.
            var rilette = await Task.Run(() => _temporanei.Leggi());
            // The refill also detaches the handlers of the rows just removed.
            MostraTemporanei(rilette);
        }
        catch (Exception ex) { EsitoTemporanei = MessaggioDiErrore.PerLUtente("temporanei", "la pulizia delle cartelle scelte", ex); }
        finally { IsBusy = false; }
    }

    /// <summary>Gli elenchi si possono riordinare, e l'ordine sopravvive ai re-render e al riavvio (♥001644).</summary>
    public OrdineElenco OrdineCartelle => _ordineCartelle ??= Crea("spazio-cresce-cartelle", Cartelle, "cresciuti", o => (o as CartellaCheCresce)?.Nome,
        ColonnaOrdine.Di<CartellaCheCresce>("cresciuti", "Quanto è cresciuta", "How much it grew", x => x.ByteCresciuti, partePerDecrescente: true),
        ColonnaOrdine.Di<CartellaCheCresce>("oggi", "Quanto pesa oggi", "Size today", x => x.ByteOggi, partePerDecrescente: true),
        ColonnaOrdine.Di<CartellaCheCresce>("nome", "Nome", "Name", x => x.Nome));
    /// <summary>
    /// Built on first access of OrdineCartelle, with the folder name as tie-break and the growth
    /// column as default.
    /// </summary>
    private OrdineElenco _ordineCartelle;

    /// <summary>
    /// Machines default to the size column; an item that is not a MacchinaConIstantanee gets a null
    /// tie-break key.
    /// </summary>
    public OrdineElenco OrdineMacchine => _ordineMacchine ??= Crea("spazio-cresce-macchine", Macchine, "dimensione", o => (o as MacchinaConIstantanee)?.Nome,
        ColonnaOrdine.Di<MacchinaConIstantanee>("dimensione", "Dimensione", "Size", x => x.Byte, partePerDecrescente: true),
        ColonnaOrdine.Di<MacchinaConIstantanee>("istantanee", "Quante istantanee", "How many checkpoints", x => x.Istantanee, partePerDecrescente: true),
        ColonnaOrdine.Di<MacchinaConIstantanee>("nome", "Nome", "Name", x => x.Nome));
    /// <summary>
    /// Cached so the saved ordering is created and applied only once.
    /// </summary>
    private OrdineElenco _ordineMacchine;

    /// <summary>Di default l'ordine di BraleTra, per ramo, cioè quello in cui arrivano da Hyper-V.</summary>
    public OrdineElenco OrdineIstantanee => _ordineIstantanee ??= Crea("spazio-cresce-istantanee", Istantanee, "braletra", o => (o as IstantaneaHyperV)?.Nome,
        ColonnaOrdine.Di<IstantaneaHyperV>("braletra", "Ordine di BraleTra (per ramo)", "BraleTra order (by branch)", x => Istantanee.IndexOf(x)),
        ColonnaOrdine.Di<IstantaneaHyperV>("dimensione", "Dimensione", "Size", x => x.Byte, partePerDecrescente: true),
        ColonnaOrdine.Di<IstantaneaHyperV>("data", "Data", "Date", x => x.Creata, partePerDecrescente: true),
        ColonnaOrdine.Di<IstantaneaHyperV>("nome", "Nome", "Name", x => x.Nome),
        ColonnaOrdine.Di<IstantaneaHyperV>("macchina", "Macchina", "Machine", x => x.NomeMacchina));
    /// <summary>
    /// The default column keys each checkpoint by its current index in Istantanee, which is the
    /// order MostraHyperV added them in; an item not in the list would key to -1.
    /// </summary>
    private OrdineElenco _ordineIstantanee;

    /// <summary>Le spunte restano fuori dall'ordine: cambiare ordine non deve deselezionare.</summary>
    public OrdineElenco OrdineTemporanei => _ordineTemporanei ??= Crea("spazio-cresce-temporanei", Temporanei, "dimensione", o => (o as GrandeNeiTemporanei)?.Nome,
        ColonnaOrdine.Di<GrandeNeiTemporanei>("dimensione", "Dimensione", "Size", x => x.Byte, partePerDecrescente: true),
        ColonnaOrdine.Di<GrandeNeiTemporanei>("data", "Ultima modifica", "Last modified", x => x.UltimaUtc, partePerDecrescente: true),
        ColonnaOrdine.Di<GrandeNeiTemporanei>("nome", "Nome", "Name", x => x.Nome));
    /// <summary>
    /// The ordering reads only size, last-modified time and name, so the Scelta checkboxes are
    /// untouched by reordering.
    /// </summary>
    private OrdineElenco _ordineTemporanei;

    /// <summary>
    /// Each ordering is applied once to a live collection; the collections are get-only and are
    /// only cleared and refilled, so the instance passed here stays the one the view shows.
    /// </summary>
    private static OrdineElenco Crea(string schermata, IEnumerable sorgente, string predefinita,
        System.Func<object, object> spareggio, params ColonnaOrdine[] colonne)
    {
        // The screen key separates the saved orderings of the four lists.
        var ordine = new OrdineElenco(schermata, colonne, predefinita, spareggio, true);
        ordine.Applica(sorgente);
        return ordine;
    }

    private bool _isBusy;
    /// <summary>
    /// SiPuoMisurare is raised only when SetProperty reports a real change, keeping the measure
    /// button in step with IsBusy.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(SiPuoMisurare)); } }
    /// <summary>
    /// Reads the field directly; true whenever no measurement or removal is running.
    /// </summary>
    public bool SiPuoMisurare => !_isBusy;

    /// <summary>
    /// Cleared and refilled by MostraCartelleAsync, never replaced.
    /// </summary>
    public ObservableCollection<CartellaCheCresce> Cartelle { get; } = new();

    private string _fraseCartelle = "";
    /// <summary>
    /// Also receives the error text when the measurement throws.
    /// </summary>
    public string FraseCartelle { get => _fraseCartelle; private set => SetProperty(ref _fraseCartelle, value); }
    private string _notaCartelle = "";
    /// <summary>
    /// Empty except after a fresh measurement that left some folders out.
    /// </summary>
    public string NotaCartelle { get => _notaCartelle; private set => SetProperty(ref _notaCartelle, value); }
    /// <summary>
    /// Raised by hand after every refill of Cartelle.
    /// </summary>
    public bool HaCartelle => Cartelle.Count > 0;

    private bool _hyperVVisibile;
    /// <summary>
    /// False when there is no reading or Hyper-V is absent; true otherwise, even when the read
    /// failed.
    /// </summary>
    public bool HyperVVisibile { get => _hyperVVisibile; private set => SetProperty(ref _hyperVVisibile, value); }
    private string _fraseHyperV = "";
    /// <summary>
    /// Holds either the failure explanation or the summary of machines, checkpoints and bytes.
    /// </summary>
    public string FraseHyperV { get => _fraseHyperV; private set => SetProperty(ref _fraseHyperV, value); }
    private string _esitoHyperV = "";
    /// <summary>
    /// Progress, outcome or error text of the last checkpoint removal or Manager launch.
    /// </summary>
    public string EsitoHyperV { get => _esitoHyperV; private set => SetProperty(ref _esitoHyperV, value); }

    /// <summary>
    /// Filled only from a successful reading, in the order the reading gives.
    /// </summary>
    public ObservableCollection<MacchinaConIstantanee> Macchine { get; } = new();
    /// <summary>
    /// Rows here are watched for Scelta changes while they are shown.
    /// </summary>
    public ObservableCollection<IstantaneaHyperV> Istantanee { get; } = new();
    public bool HaMacchine => Macchine.Count > 0;
    public bool HaIstantanee => Istantanee.Count > 0;

    /// <summary>
    /// Emptied at the start of every MostraHyperV so an early return leaves no stale proposal.
    /// </summary>
    private string _fraseProposta = "";
    /// <summary>La frase della proposta, tenuta a parte da <see cref="FraseHyperV"/>.</summary>
    public string FraseProposta { get => _fraseProposta; private set => SetProperty(ref _fraseProposta, value); }

    /// <summary>Le istantanee spuntate.</summary>
    public IEnumerable<IstantaneaHyperV> Scelte => Istantanee.Where(x => x.Scelta);
    /// <summary>
    /// Notified by AggiornaScelta together with HaIstantanee and SceltaTesto.
    /// </summary>
    public bool HaScelta => Istantanee.Any(x => x.Scelta);
    /// <summary>Quante sono e per quanto: la spunta è un'azione, e l'utente deve saperlo prima di premere (♥194436).</summary>
    public string SceltaTesto => SceltaFrase(Istantanee);

    /// <summary>
    /// Set before the awaits, so a second CaricaAsync call during the first load returns at once
    /// instead of starting the reads twice.
    /// </summary>
    private bool _caricato;

    /// <summary>Carica solo la prima volta. Le tre letture (cartelle, Hyper-V, temporanei) partono insieme: completano a tempi diversi, e ciascuna stampa la sua frase quando torna.</summary>
    public async Task CaricaAsync()
    {
        if (_caricato) return;
        _caricato = true;
        // The three tasks run concurrently; each method wraps its own read in try/catch, so one
        // failing source does not stop the others from showing.
        await Task.WhenAll(
            MostraCartelleAsync(rileggi: false),
            LeggiHyperVAsync(),
            LeggiTemporaneiAsync());
    }

    private AsyncRelayCommand _misuraCommand;
    /// <summary>
    /// The command always re-measures; the load path passes false and may reuse today's stored
    /// measurement instead.
    /// </summary>
    public IAsyncRelayCommand MisuraCommand => _misuraCommand ??= new AsyncRelayCommand(() => MostraCartelleAsync(rileggi: true));

    private async Task MostraCartelleAsync(bool rileggi)
    {
        // Shares IsBusy with the removal commands, so a measure request during a removal is
        // ignored.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var registro = CartelleCheCrescono.Correnti;
            // Today's key is taken from the local clock, and the same key is matched against the
            // history below.
            var oggi = CartelleCheCrescono.Oggi(DateTime.Now);
            // Stays 0 unless the compare or the measurement sets it through its out parameter.
            int giorni = 0;
            // Stays null on the stored-history path, which leaves NotaCartelle empty.
            SpazioOra lettura = null;
            List<CartellaCheCresce> trovate;
            // On load with a measurement already stored for today, no disk work is done: today's
            // entry is compared against the earlier days in the history.
            if (!rileggi && registro.MisuratoIl(oggi))
            {
                var storico = registro.Storico();
                var diOggi = storico.FirstOrDefault(g => g.Data == oggi);
                // The out parameter writes the captured local giorni, which is read after the
                // await.
                trovate = await Task.Run(() => CartelleCheCrescono.Confronta(storico.Where(g => g.Data != oggi), diOggi, out giorni));
            }
            else if (!rileggi)
            {
                // On load with nothing stored for today the list is emptied and the user is asked
                // to measure; this return still reaches the finally, which clears IsBusy.
                trovate = new List<CartellaCheCresce>();
                Cartelle.Clear();
                OnPropertyChanged(nameof(HaCartelle));
                FraseCartelle = CartelleCheCrescono.Frase(0, 0, misurataOggi: false) + " "
                              + Loc.T("Premi “Misura adesso” (fino a 20 secondi).", "Press “Measure now” (up to 20 seconds).");
                NotaCartelle = "";
                return;
            }
            else
            {
                // Only the explicit command reaches here; it measures and compares in one call and
                // also returns the raw reading.
                trovate = await Task.Run(() => registro.MisuraEConfronta(_spazio, DateTime.Now, out giorni, out lettura));
            }
            // Refilled in place so the ordering built on this collection keeps applying to it.
            Cartelle.Clear();
            foreach (var c in trovate) Cartelle.Add(c);
            OnPropertyChanged(nameof(HaCartelle));
            // Both paths that reach here have a measurement for today, hence misurataOggi true.
            FraseCartelle = CartelleCheCrescono.Frase(giorni, trovate.Count, misurataOggi: true);
            // Only a fresh measurement fills lettura; folders listed in NonMisurate are reported
            // as left out, and the note counts them.
            NotaCartelle = lettura is { NonMisurate.Count: > 0 }
                ? Loc.N(lettura.NonMisurate.Count,
                    "1 cartella non misurata in tempo: non entra nel confronto.",
                    "{0} cartelle non misurate in tempo: non entrano nel confronto.",
                    "1 folder not measured in time: it's left out of the comparison.",
                    "{0} folders not measured in time: they are left out of the comparison.")
                : "";
        }
        catch (Exception ex) { FraseCartelle = MessaggioDiErrore.PerLUtente("spazio", "la misura delle cartelle", ex); }
        finally { IsBusy = false; }
    }

    private CommunityToolkit.Mvvm.Input.AsyncRelayCommand<CartellaCheCresce> _apriCartella;
    /// <summary>
    /// A null parameter is ignored; the command completes synchronously and does not touch IsBusy.
    /// </summary>
    public IAsyncRelayCommand<CartellaCheCresce> ApriCartellaCommand => _apriCartella ??= new(c => { if (c is not null) ApriDocumento.Apri(c.Percorso); return Task.CompletedTask; });

    private async Task LeggiHyperVAsync()
    {
        LetturaIstantanee lettura;
        // Runs off the calling thread; Hyper-V can be slow to answer.
        try { lettura = await Task.Run(() => _hyperV.Leggi()); }
        catch (Exception ex) { MessaggioDiErrore.Registra("hyperv", "lettura delle istantanee", ex); lettura = new LetturaIstantanee { Errore = "eccezione" }; }
        // Called for failed reads as well, since the catch above supplies a reading carrying only
        // an error.
        MostraHyperV(lettura);
    }

    /// <summary>Messa in scena per chi vorrà provarla: riempie gli elenchi e la frase di apertura.</summary>
    internal void MostraHyperV(LetturaIstantanee lettura)
    {
        // Everything is cleared first, so each early return below leaves empty lists and an empty
        // proposal.
        Macchine.Clear();
        // Disiscrive le righe precedenti prima di clearle: senza, a ogni rilettura restano in memoria tutte le istantanee di prima (♥684756, creep di sessione).
        foreach (var x in Istantanee) x.PropertyChanged -= SceltaCambiata;
        Istantanee.Clear();
        FraseProposta = "";
        AggiornaScelta();
        // No reading or absent Hyper-V hides the whole section; FraseHyperV keeps its old value
        // but is not shown.
        if (lettura is null || lettura.HyperVAssente)
        {
            HyperVVisibile = false;
            OnPropertyChanged(nameof(HaMacchine));
            return;
        }
        HyperVVisibile = true;
        // A failed read keeps the section visible with an explanation; only failures that do not
        // need an administrator are logged, with "?" when Errore is blank.
        if (!lettura.Letta)
        {
            FraseHyperV = lettura.ServeAmministratore
                ? Loc.T("Hyper-V risponde solo a un amministratore: avvia BraleTra come amministratore per vedere le istantanee.", "Hyper-V answers only to an administrator: run BraleTra as administrator to see the checkpoints.")
                : Loc.T("Hyper-V non ha risposto. Le istantanee si vedono anche da Gestione Hyper-V; il dettaglio è nel registro di BraleTra.", "Hyper-V didn't answer. The checkpoints can also be seen in Hyper-V Manager; the detail is in the BraleTra log.");
            if (!lettura.ServeAmministratore) BraleTra.Services.Log.Warn("hyperv", "lettura delle istantanee non riuscita: " + (string.IsNullOrWhiteSpace(lettura.Errore) ? "?" : lettura.Errore));
            OnPropertyChanged(nameof(HaMacchine));
            return;
        }
        // Machines come straight from the reading, with no filtering.
        foreach (var m in lettura.Macchine) Macchine.Add(m);
        OnPropertyChanged(nameof(HaMacchine));
        // Le istantanee nell'ordine in cui le dà Hyper-V.
        foreach (var i in lettura.Istantanee)
        {
            // Subscribed as they are added; the next MostraHyperV detaches these same objects
            // before clearing.
            i.PropertyChanged += SceltaCambiata;
            Istantanee.Add(i);
        }
        // Built from the reading's list, which holds the same items just added to Istantanee.
        FraseProposta = FraseDellaProposta(lettura.Istantanee);
        AggiornaScelta();
        // Set last, after the lists and the proposal are in place.
        FraseHyperV = FraseDelleIstantanee(lettura);
    }

    private void SceltaCambiata(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Scelta matters; other row changes leave the selection properties as they are.
        if (e.PropertyName == nameof(IstantaneaHyperV.Scelta)) AggiornaScelta();
    }

    private void AggiornaScelta()
    {
        // HaIstantanee is raised here too, because MostraHyperV calls this right after changing
        // the list.
        OnPropertyChanged(nameof(HaIstantanee));
        OnPropertyChanged(nameof(HaScelta));
        OnPropertyChanged(nameof(SceltaTesto));
    }

    /// <summary>La frase della proposta: quante istantanee non sono più in uso da oltre 30 giorni e quanto pesano. Vuota se non ce n'è nessuna.</summary>
    internal static string FraseDellaProposta(IEnumerable<IstantaneaHyperV> istantanee)
    {
        // Null input counts as empty, and only rows with Proposta contribute, with 30 as the day
        // figure; two proposed checkpoints of 4,000,000,000 and 1,000,000,000 bytes give a count
        // of 2 and 5,000,000,000 bytes to FormatBytes.
        var proposte = (istantanee ?? Enumerable.Empty<IstantaneaHyperV>()).Where(x => x.Proposta).ToList();
        if (proposte.Count == 0) return "";
        return Loc.N(proposte.Count,
            "1 istantanea non più in uso da oltre {1} giorni: {2}. Per toglierla, spuntala.",
            "{0} istantanee non più in uso da oltre {1} giorni: {2}. Spunta quelle da togliere.",
            "1 checkpoint not in use for over {1} days: {2}. Select it to remove it.",
            "{0} checkpoints not in use for over {1} days: {2}. Select the ones to remove.",
            30, CleanupService.FormatBytes(proposte.Sum(x => x.Byte)));
    }

    /// <summary>La frase a conteggio delle istantanee spuntate, o quella che dice che non ce n'è nessuna.</summary>
    internal static string SceltaFrase(IEnumerable<IstantaneaHyperV> istantanee)
    {
        // Same filter on Scelta; null input or no checked row gives the no-selection sentence.
        var scelte = (istantanee ?? Enumerable.Empty<IstantaneaHyperV>()).Where(x => x.Scelta).ToList();
        return scelte.Count == 0
            ? Loc.T("Nessuna istantanea scelta.", "No checkpoint selected.")
            : Loc.N(scelte.Count, "1 istantanea scelta: {1}.", "{0} istantanee scelte: {1}.",
                "1 checkpoint selected: {1}.", "{0} checkpoints selected: {1}.",
                CleanupService.FormatBytes(scelte.Sum(x => x.Byte)));
    }

    private AsyncRelayCommand _togliScelte;
    /// <summary>Toglie tutte le istantanee spuntate, dopo la stretta di sicurezza.</summary>
    public IAsyncRelayCommand TogliScelteCommand => _togliScelte ??= new AsyncRelayCommand(TogliScelteAsync);

    private async Task TogliScelteAsync()
    {
        // Snapshot of the checked rows: what the dialog names is exactly what is passed to
        // TogliScelte.
        var scelte = Scelte.ToList();
        if (scelte.Count == 0 || IsBusy) return;
        // True only when every chosen checkpoint has RamoMorto; it picks the dialog's closing
        // line, either a byte total or a warning that little space will be freed.
        bool tuttorsero = scelte.All(x => x.RamoMorto);
        if (!DangerGate.Confirm(
            Loc.N(scelte.Count, "Togliere 1 istantanea?", "Togliere {0} istantanee?",
                "Remove 1 checkpoint?", "Remove {0} checkpoints?"),
            Loc.T("Spariscono i punti di ritorno scelti ({0}): non si potrà più riportare la macchina virtuale a com’era a quelle date. La macchina resta com’è adesso. Lo fa Hyper-V, i file non si toccano a mano. Non si annulla.",
                  "The selected restore points disappear ({0}): you'll no longer be able to bring the virtual machine back to how it was on those dates. The machine stays as it is now. Hyper-V does it, the files aren't touched by hand. It can't be undone.",
                string.Join(", ", scelte.Select(x => "“" + x.Nome + "”"))),
            true, Loc.T("Togli le istantanee scelte", "Remove the selected checkpoints"), Loc.T("Annulla", "Cancel"),
            false, true, "", "",
            tuttorsero
                ? Loc.T("Non sono più in uso: si liberano circa {0}.", "No longer in use: about {0} freed.", CleanupService.FormatBytes(scelte.Sum(x => x.Byte)))
                : Loc.T("Alcune fanno parte dello stato attuale: Hyper-V le unisce al disco successivo e lo spazio liberato sarà poco.",
                        "Some are part of the current state: Hyper-V merges them into the next disk and little space will be freed."),
            SymbolRegular.Empty))
            return;
        // Set only after confirmation; a cancelled dialog changes nothing.
        IsBusy = true;
        EsitoHyperV = Loc.T("Hyper-V sta togliendo le istantanee scelte…", "Hyper-V is removing the selected checkpoints…");
        try
        {
            // Both are filled by the out parameters of TogliScelte.
            int tolte = 0;
            string messaggio = "";
            // La lettura del disco è sincrona e può durare un attimo: fuori dal thread dell'interfaccia.
            var liberiPrima = await Task.Run(LiberiSuiDischi);
            // ok false can still mean some checkpoints went; that case is reported as tolte out of
            // scelte.Count.
            var ok = await Task.Run(() => _hyperV.TogliScelte(scelte, out tolte, out messaggio));
            // The second free-space reading is taken only on success, so the success sentence
            // always compares two real readings or reports them unreadable.
            var liberiDopo = ok ? await Task.Run(LiberiSuiDischi) : -1;
            EsitoHyperV = ok
                ? Loc.N(tolte, "Fatto: 1 istantanea tolta.", "Fatto: {0} istantanee tolte.", "Done: 1 checkpoint removed.", "Done: {0} checkpoints removed.") + " " + FraseDelloSpazioRiletto(liberiPrima, liberiDopo)
                : Loc.T("Tolte {0} su {1}: Hyper-V non ha accettato le altre, che sono rimaste. Il dettaglio è nel registro di BraleTra.",
                        "Removed {0} of {1}: Hyper-V didn't accept the others, which are still there. The detail is in the BraleTra log.", tolte, scelte.Count);
            // Logged only on partial or total failure, with "?" when no message came back.
            if (!ok) BraleTra.Services.Log.Warn("hyperv", "rimozione delle istantanee scelte non riuscita del tutto: " + (string.IsNullOrWhiteSpace(messaggio) ? "?" : messaggio));
            // Re-measuring is requested whenever at least one checkpoint went, even if others
            // failed.
            if (tolte > 0) Services.Risoluzioni.CureEventi.Rimisura("spazio");
            // Reads Hyper-V again so the lists show only what is left.
            var rilette = await Task.Run(() => _hyperV.Leggi());
            MostraHyperV(rilette);
        }
        catch (Exception ex) { EsitoHyperV = MessaggioDiErrore.PerLUtente("hyperv", "la rimozione delle istantanee", ex); }
        finally { IsBusy = false; }
    }

    /// <summary>Quanto si libera, al massimo, a toglierle fino all'ultima: quelle non più in uso. Le altre fanno parte dello stato attuale e Hyper-V le fonde nel disco successivo.</summary>
    internal static long ByteCheSiLiberano(IEnumerable<IstantaneaHyperV> istantanee)
        => (istantanee ?? Enumerable.Empty<IstantaneaHyperV>()).Where(x => x is { RamoMorto: true }).Sum(x => System.Math.Max(0L, x.Byte));

    /// <summary>La frase che promette lo spazio: solo quanto liberano le istantanee non più in uso.</summary>
    internal static string PromessaDelloSpazio(long liberabili)
        => liberabili <= 0
            ? Loc.T("le istantanee si fondono nel disco della macchina, e lo spazio liberato può essere poco.", "the checkpoints merge into the machine's disk, and little space may be freed.")
            : Loc.T("si liberano almeno {0} (quelle non più in uso); le altre si uniscono al disco della macchina e liberano poco.",
                    "at least {0} freed (those no longer in use); the others merge into the machine disk and free little.",
                CleanupService.FormatBytes(liberabili));

    /// <summary>La frase finale dello spazio, riletto davvero sul disco: mai il numero promesso prima.</summary>
    internal static string FraseDelloSpazioRiletto(long liberiPrima, long liberiDopo)
    {
        // A -1 from LiberiSuiDischi on either side means the disks couldn't be read, so no number
        // is claimed.
        if (liberiPrima < 0 || liberiDopo < 0)
            return Loc.T("Lo spazio libero non si è potuto rileggere: Hyper-V unisce i file in sottofondo.", "The free space couldn't be read again: Hyper-V merges the files in the background.");
        // Difference of total free space across all disks: 100,000,000,000 bytes before and
        // 103,000,000,000 after give 3,000,000,000.
        long guadagnati = liberiDopo - liberiPrima;
        // Hyper-V unisce l'istantanea nel disco padre in sottofondo: subito dopo lo spazio libero può non essere ancora cambiato.
        if (guadagnati <= 0)
            return Loc.T("Lo spazio libero sul disco, riletto, non è ancora cambiato: Hyper-V unisce i file in sottofondo e lo spazio, se si libera, si vede fra qualche minuto.",
                "The free space on the disk, read again, hasn't changed yet: Hyper-V merges the files in the background and the space, if freed, shows up in a few minutes.");
        // Shown only for a positive gain, and always labelled as read from the disk.
        var reso = Loc.T("Spazio liberato finora, riletto sul disco: {0}. Hyper-V unisce i file in sottofondo: se se ne libera altro, si vede fra qualche minuto.",
            "Space freed so far, read again on the disk: {0}. Hyper-V merges the files in the background: if more is freed, it shows up in a few minutes.",
            CleanupService.FormatBytes(guadagnati));
        return reso;
    }

    /// <summary>Lo spazio libero di tutti i dischi sommato, o -1 se non si riesce a leggerlo.</summary>
    private static long LiberiSuiDischi()
    {
        // Any exception, from listing the disks or reading one of them, collapses to -1, which
        // FraseDelloSpazioRiletto treats as unreadable.
        try { return SpazioDisco.Tutti().Sum(d => d.LiberiByte); }
        catch { return -1; }
    }

    /// <summary>La frase di apertura: quante macchine, quante istantanee e quanto pesano sul disco.</summary>
    internal static string FraseDelleIstantanee(LetturaIstantanee lettura)
    {
        // No reading or zero machines gives the nothing-to-remove sentence instead of counts.
        if (lettura is null || lettura.Macchine.Count == 0)
            return Loc.T("Nessuna macchina virtuale ha istantanee: niente da togliere.", "No virtual machine has checkpoints: nothing to remove.");
        // The machine count comes from the list, while the checkpoint count and bytes come from
        // the reading's own totals.
        var macchine = Loc.N(lettura.Macchine.Count, "1 macchina virtuale", "{0} macchine virtuali", "1 virtual machine", "{0} virtual machines");
        var istantanee = Loc.N(lettura.IstantaneeTotali, "1 istantanea", "{0} istantanee", "1 checkpoint", "{0} checkpoints");
        return Loc.T("{0} con {1}: {2} sul disco.", "{0} with {1}: {2} on the disk.", macchine, istantanee, CleanupService.FormatBytes(lettura.ByteTotali));
    }

    private AsyncRelayCommand<MacchinaConIstantanee> _togli;
    /// <summary>Toglie tutte le istantanee di una macchina, dopo la stretta di sicurezza.</summary>
    public IAsyncRelayCommand<MacchinaConIstantanee> TogliIstantaneeCommand => _togli ??= new AsyncRelayCommand<MacchinaConIstantanee>(TogliAsync);

    private async Task TogliAsync(MacchinaConIstantanee m)
    {
        // A null machine or a running operation ends the command before any dialog.
        if (m is null || IsBusy) return;
        // The promise counts only this machine's checkpoints with RamoMorto, matched by id
        // case-insensitively, with each negative size counted as zero: sizes 2,000,000,000 and -5
        // give 2,000,000,000.
        long liberabili = ByteCheSiLiberano(Istantanee.Where(x => string.Equals(x.IdMacchina, m.Id, StringComparison.OrdinalIgnoreCase)));
        // m.Istantanee is the count given with the wording, and the promise sentence is inserted
        // as its second value.
        if (!DangerGate.Confirm(
            Loc.T("Togliere le istantanee di “{0}”?", "Remove the checkpoints of “{0}”?", m.Nome),
            Loc.N(m.Istantanee,
                "La macchina virtuale resta com’è adesso. Sparisce il punto di ritorno: non si potrà più riportarla a com’era a quella data. Hyper-V unisce i file da solo: {1} Non si annulla.",
                "La macchina virtuale resta com’è adesso. Spariscono i {0} punti di ritorno: non si potrà più riportarla a com’era a quelle date. Hyper-V unisce i file da solo: {1} Non si annulla.",
                "The virtual machine stays as it is now. The restore point disappears: you'll no longer be able to bring it back to how it was on that date. Hyper-V merges the files on its own: {1} It can't be undone.",
                "The virtual machine stays as it is now. The {0} restore points disappear: you'll no longer be able to bring it back to how it was on those dates. Hyper-V merges the files on its own: {1} It can't be undone.",
                PromessaDelloSpazio(liberabili)),
            true, Loc.T("Togli le istantanee", "Remove the checkpoints"), Loc.T("Annulla", "Cancel"),
            false, true, "", "", "", SymbolRegular.Empty))
            return;
        // Set only after confirmation, like the other removals.
        IsBusy = true;
        EsitoHyperV = Loc.T("Hyper-V sta togliendo le istantanee di “{0}”…", "Hyper-V is removing the checkpoints of “{0}”…", m.Nome);
        try
        {
            string messaggio = "";
            var liberiPrima = await Task.Run(LiberiSuiDischi);
            // Removes every checkpoint of the machine by id in one call; the out message is used
            // only for the log.
            var ok = await Task.Run(() => _hyperV.Togli(m.Id, out messaggio));
            // As in the selected removal, the second reading is taken only on success.
            var liberiDopo = ok ? await Task.Run(LiberiSuiDischi) : -1;
            EsitoHyperV = ok
                ? Loc.T("Fatto: le istantanee di “{0}” sono state tolte.", "Done: the checkpoints of “{0}” were removed.", m.Nome) + " " + FraseDelloSpazioRiletto(liberiPrima, liberiDopo)
                : Loc.T("Non riuscito: Hyper-V non ha accettato la richiesta e le istantanee sono rimaste. Si possono togliere anche da Gestione Hyper-V; il dettaglio è nel registro di BraleTra.",
                        "Failed: Hyper-V didn't accept the request and the checkpoints are still there. They can also be removed in Hyper-V Manager; the detail is in the BraleTra log.");
            // Exactly one of the two runs: a failure is logged with the machine id, a success
            // requests a new space measurement.
            if (!ok) BraleTra.Services.Log.Warn("hyperv", "rimozione delle istantanee di " + m.Id + " non riuscita: " + (string.IsNullOrWhiteSpace(messaggio) ? "?" : messaggio));
            else Services.Risoluzioni.CureEventi.Rimisura("spazio");
            // The reading is refreshed on both outcomes, so the lists match what Hyper-V now
            // holds.
            var rilette = await Task.Run(() => _hyperV.Leggi());
            MostraHyperV(rilette);
        }
        catch (Exception ex) { EsitoHyperV = MessaggioDiErrore.PerLUtente("hyperv", "la rimozione delle istantanee", ex); }
        finally { IsBusy = false; }
    }

    private RelayCommand _apriGestione;
    /// <summary>Apre Gestione Hyper-V.</summary>
    public IRelayCommand ApriGestioneHyperVCommand => _apriGestione ??= new RelayCommand(() =>
    {
        // Starts the Hyper-V Manager console through mmc.exe with shell execute; it is neither
        // awaited nor guarded by IsBusy, and a failed start is shown in EsitoHyperV.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mmc.exe", "virtmgmt.msc") { UseShellExecute = true }); }
        catch (Exception ex) { EsitoHyperV = MessaggioDiErrore.PerLUtente("hyperv", "Gestione Hyper-V", ex); }
    });
}
