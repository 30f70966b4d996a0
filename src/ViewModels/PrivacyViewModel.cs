/*
 * Lists Windows privacy groups with how many of their values are already set on this PC, applies
 * the selected ones as a dated batch, and undoes a past batch. RigaPrivacy wraps a group together
 * with its already-set count, and RigaLotto wraps one applied batch shown in the history.
 * CaricaAsync rebuilds both lists from the service on background threads and then announces every
 * summary property computed from Righe. ApplicaAsync and AnnullaAsync each ask for confirmation,
 * call the service off the UI thread, reload with CaricaAsync and write a result message. Occupato
 * keeps the two operations from overlapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// Una riga della lista: lo strumento e se, in questo momento su questo PC, le sue voci sono già tutte come le vorrebbe lui
public sealed class RigaPrivacy : ObservableObject
{
    private bool _scelta;

    public RigaPrivacy(GruppoPrivacy g, int giaCosi)
    {
        Gruppo = g;
        GiaCosi = giaCosi;
        // A row starts checked only when it is recommended and not already done, so a fully set
        // group is never preselected.
        _scelta = g.Consigliata && !Fatta;
    }

    public GruppoPrivacy Gruppo { get; }

    public int GiaCosi { get; }

    /// <summary>
    /// Done only when every value of the group is already set. With 3 values, 3 set gives "OK", 1
    /// set gives "In parte" and 0 gives "Da applicare".
    /// </summary>
    public bool Fatta => GiaCosi == Gruppo.Valori.Count;

    public string Nome => Gruppo.Nome;
    public string Descrizione => Gruppo.Descrizione;
    public string Icona => Gruppo.Icona;

    public bool IsSelected
    {
        get => _scelta;
        set => SetProperty(ref _scelta, value);
    }

    public string Stato => !Fatta ? (GiaCosi > 0 ? Loc.T("In parte", "Partly") : Loc.T("Da applicare", "To apply")) : Loc.T("OK", "OK");
    /// <summary>
    /// The level strings mirror Stato: partial is "da-guardare", none set is "nd", done is "ok".
    /// </summary>
    public string LivelloStato => !Fatta ? (GiaCosi > 0 ? "da-guardare" : "nd") : "ok";

    public string Consiglio => Gruppo.Consigliata ? Loc.T("Consigliata", "Recommended") : Loc.T("A tua scelta", "Your choice");
}

/// Una riga della cronologia: un lotto già fatto, da poter disfare
public sealed class RigaLotto
{
    public RigaLotto(LottoPrivacy l) => Lotto = l;

    public LottoPrivacy Lotto { get; }

    public string Titolo => Loc.T("Applicate il {0} alle {1}", "Applied on {0} at {1}",
        Lotto.Quando.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate), Lotto.Quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate));

    public string NomeAnnulla => Loc.T("Annulla le voci di privacy del {0}",
        "Undo the privacy items of {0}",
        Lotto.Quando.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate));

    /// <summary>
    /// Group ids that no longer match any known group are shown as the raw id.
    /// </summary>
    public string Dettaglio => string.Join(", ",
        Lotto.Gruppi.Select(id => PrivacyService.Gruppi.FirstOrDefault(g => g.Id == id)?.Nome ?? id));
}

public sealed class PrivacyViewModel : ObservableObject
{
    private readonly PrivacyService _servizio;
    private bool _occupato;

    /// <summary>
    /// Uses the service for the current profile.
    /// </summary>
    public PrivacyViewModel() : this(PrivacyService.DelProfilo())
    {
    }

    // Lo stesso modo di ordinare gira su questa scheda
    public OrdineElenco Ordine { get; }
    public OrdineElenco OrdineCronologia { get; }

    public ObservableCollection<RigaPrivacy> Righe { get; } = new();

    public ObservableCollection<RigaLotto> Cronologia { get; } = new();

    private string _esito = "";

    public PrivacyViewModel(PrivacyService servizio)
    {
        // Ordine in cima alla lista, come in Disco/Backup/Sicurezza. Per difetto come viene fatta la scheda: prima le raccomandate
        Ordine = new OrdineElenco("i-tuoi-dati",
            new[]
            {
                ColonnaOrdine.Di<RigaPrivacy>("voce", "Voce", "Item", x => x.Nome),
                ColonnaOrdine.Di<RigaPrivacy>("consiglio", "Consiglio (prima le consigliate)", "Advice (recommended first)",
                    x => x.Gruppo.Consigliata ? 0 : 1),
                ColonnaOrdine.Di<RigaPrivacy>("adesso", "Stato (prima da applicare)", "Status (to apply first)",
                    x => x.Fatta ? 2 : (x.GiaCosi > 0 ? 1 : 0)),
            }, predefinita: "consiglio", spareggio: o => (o as RigaPrivacy)?.Nome);
        Ordine.Applica(Righe);
        // History defaults to sorting by date, and ties are broken by the batch time.
        OrdineCronologia = new OrdineElenco("i-tuoi-dati-cronologia",
            new[]
            {
                ColonnaOrdine.Di<RigaLotto>("data", "Data", "Date", x => x.Lotto.Quando, partePerDecrescente: true),
                ColonnaOrdine.Di<RigaLotto>("voci", "Quante voci", "How many items", x => x.Lotto.Gruppi.Count, partePerDecrescente: true),
            }, predefinita: "data", spareggio: o => (o as RigaLotto)?.Lotto.Quando);
        OrdineCronologia.Applica(Cronologia);
        _servizio = servizio;
        // The commands are created after _servizio is assigned, because both of them call it.
        ApplicaCommand = new AsyncRelayCommand(ApplicaAsync);
        AnnullaCommand = new AsyncRelayCommand<RigaLotto?>(AnnullaAsync);
    }

    public IAsyncRelayCommand ApplicaCommand { get; }
    public IAsyncRelayCommand<RigaLotto?> AnnullaCommand { get; }

    public bool Occupato
    {
        get => _occupato;
        private set
        {
            // Libero and SiPuoApplicare depend on Occupato, so they are re-announced with it.
            if (SetProperty(ref _occupato, value))
            {
                OnPropertyChanged(nameof(Libero));
                OnPropertyChanged(nameof(SiPuoApplicare));
            }
        }
    }

    public bool Libero => !Occupato;

    /// Vero quando ogni voce della lista è già com’è su questo PC: c’è poco o niente da fare, e la scheda lo dice
    /// invece di lasciare un bottone acceso sopra un foglio di voci tutte spuntate e già a posto
    public bool TuttoGiaCosi => Righe.Count > 0 && Righe.All(r => r.Fatta);

    /// Applicare ha senso solo se c'è una voce non ancora così
    public bool SiPuoApplicare => Libero && !TuttoGiaCosi;

    /// <summary>
    /// Picks the single-item text when there is one row, and otherwise the text with {0} filled by
    /// the row count.
    /// </summary>
    public string TestoTuttoGiaCosi => Loc.N(Righe.Count,
        "Sono già tutte attive: l’unica voce è già impostata su questo computer.",
        "Sono già tutte attive: le {0} voci sono già impostate su questo computer.",
        "Everything already works this way: the only item is already set on this computer.",
        "Everything already works this way: the {0} items are already set on this computer.");

    public string Esito
    {
        get => _esito;
        private set => SetProperty(ref _esito, value);
    }

    public bool HaCronologia => Cronologia.Count > 0;

    public string TitoloFascia
    {
        get
        {
            // With 6 rows of which 4 are done, this reads "4 su 6 OK".
            var giaCosi = Righe.Count(r => r.Fatta);
            return Loc.T("{0} su {1} OK", "{0} of {1} OK", giaCosi, Righe.Count);
        }
    }

    public int QuanteGiaCosi => Righe.Count(r => r.Fatta);
    public int QuanteDaApplicare => Righe.Count(r => !r.Fatta);
    public string ParolaGiaCosi => Loc.T("OK", "OK");

    /// <summary>
    /// The band level comes from the total count and the count still to apply, through the shared
    /// rule in SpeedUpViewModel.
    /// </summary>
    public string LivelloFascia => SpeedUpViewModel.LivelloDellaFascia(Righe.Count, QuanteDaApplicare);

    public string RigaFascia => TuttoGiaCosi
        ? TestoTuttoGiaCosi
        : Loc.T("Impostazioni di Windows che mandano meno dati a Microsoft e mostrano meno pubblicità. Le consigliate sono già spuntate. Nessun servizio di Windows viene spento.", "Windows settings that send less data to Microsoft and show fewer ads. The recommended ones are already selected. No Windows service is turned off.");

    public bool HaRighe => Righe.Count > 0;

    private void NotificaLaFascia()
    {
        // All of these are computed from Righe rather than stored, so after Righe is rebuilt they
        // must be announced by name. A new property that depends on Righe belongs in this list.
        foreach (var p in new[] { "TitoloFascia", "TuttoGiaCosi", "SiPuoApplicare", "TestoTuttoGiaCosi", "QuanteGiaCosi", "QuanteDaApplicare", "LivelloFascia", "RigaFascia", "HaRighe" })
            OnPropertyChanged(p);
    }

    /// Legge dal computer, su un thread a parte
    public async Task CaricaAsync()
    {
        // The reads run off the UI thread, one after the other. The collections are changed only
        // after the awaits return.
        var letto = await Task.Run(() => PrivacyService.Gruppi.Select(g => (g, _servizio.QuantiGiaCosi(g))).ToList());
        var cro = await Task.Run(() => _servizio.Lotti());
        // The rows are recreated, so any manual check marks go back to the defaults after every
        // load.
        Righe.Clear();
        foreach (var (g, fatta) in letto)
            Righe.Add(new RigaPrivacy(g, fatta));
        Cronologia.Clear();
        foreach (var l in cro)
            Cronologia.Add(new RigaLotto(l));
        OnPropertyChanged(nameof(HaCronologia));
        NotificaLaFascia();
    }

    private async Task ApplicaAsync()
    {
        if (Occupato)
            return;
        // Only checked rows that are not already fully set are applied; if none are left, a
        // message explains this and nothing runs.
        var scelte = Righe.Where(r => r.IsSelected && !r.Fatta).ToList();
        if (scelte.Count == 0)
        {
            Esito = Loc.T("Non c’è niente da applicare: spunta almeno una voce che non è già così.", "Nothing to apply: select at least one item that isn't already set.");
            return;
        }
        var elenco = string.Join("\n", scelte.Select(r => "• " + r.Nome));
        // If the user declines, nothing is changed and Occupato stays false.
        if (!DangerGate.Confirm(
                scelte.Count == 1 ? Loc.T("Applicare 1 voce di privacy?", "Apply 1 privacy item?") : Loc.T("Applicare {0} voci di privacy?", "Apply {0} privacy items?", scelte.Count),
                elenco + "\n\n" + Loc.T("Restano nella cronologia con la data: si annullano quando si vuole con “Annulla queste”.", "They stay in the history with the date: undo them whenever you want with “Undo these”."),
                true, Loc.T("Applica", "Apply")))
            return;

        Occupato = true;
        try
        {
            var errori = new List<string>();
            // The service fills errori. A null batch counts as 0 applied in the message.
            var lotto = await Task.Run(() => _servizio.Applica(scelte.Select(r => r.Gruppo).ToList(), DateTime.Now, errori));
            // The lists are reloaded so the rows and the history show the state actually read
            // after applying.
            await CaricaAsync();
            var fatte = lotto?.Gruppi.Count ?? 0;
            // For example, 2 applied with one failure gives "2 voci applicate. Non riuscite: …"
            // followed by the note about signing in again. Repeated errors appear only once.
            Esito = (fatte == 1 ? Loc.T("1 voce applicata.", "1 item applied.") : Loc.T("{0} voci applicate.", "{0} items applied.", fatte))
                    + (errori.Count > 0 ? " " + Loc.T("Non riuscite: {0}.", "Not done: {0}.", string.Join(", ", errori.Distinct())) : "")
                    + " " + Loc.T("Alcune si vedono dopo aver riaperto la sessione di Windows.", "Some show after signing in to Windows again.");
        }
        finally
        {
            Occupato = false;
        }
    }

    private async Task AnnullaAsync(RigaLotto? riga)
    {
        // A missing row, or an operation already in progress, is ignored.
        if (riga == null || Occupato)
            return;
        if (!DangerGate.Confirm(
                Loc.T("Annullare queste voci?", "Undo these items?"),
                riga.Dettaglio + "\n\n" + Loc.T("Tornano come erano prima del {0}. Quello che è stato cambiato a mano dopo resta com’è.", "They go back to how they were before {0}. What you changed yourself afterwards stays as it is.", riga.Lotto.Quando.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate)),
                true, Loc.T("Annulla queste", "Undo these")))
            return;

        Occupato = true;
        try
        {
            var errori = new List<string>();
            // tenuti holds the items the message reports as changed by hand after the batch; they
            // are listed in the result text.
            var tenuti = await Task.Run(() => _servizio.Annulla(riga.Lotto, errori));
            await CaricaAsync();
            Esito = Loc.T("Voci rimesse com’erano prima del {0}", "Items put back as they were before {0}", riga.Lotto.Quando.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate))
                    + (tenuti.Count > 0 ? Loc.T(", tranne quello cambiato a mano dopo: {0}.", ", except what you changed yourself afterwards: {0}.", string.Join(", ", tenuti)) : ".")
                    + (errori.Count > 0 ? " " + Loc.T("Non riuscite: {0}.", "Not done: {0}.", string.Join(", ", errori.Distinct())) : "");
        }
        finally
        {
            // Released even if the service or the reload throws, so the buttons become usable
            // again.
            Occupato = false;
        }
    }
}
