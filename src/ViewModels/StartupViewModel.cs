using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// ViewModel della pagina Avvio: i programmi che partono con Windows. Disattivare un componente
/// di sistema chiede sempre conferma.
/// </summary>
public class StartupViewModel : ObservableObject
{
    public StartupViewModel(StartupService service, DiarioService diario, EventLogService eventi)
    {
        Avanzamento = AvanzamentoDaStato.Segui(this, nameof(IsBusy), nameof(StatusText),
            Loc.T("Lettura dei programmi che partono con Windows", "Reading the programs that start with Windows"));
        _service = service;
        _diario = diario;
        _eventi = eventi;
        // The grouped list of removed programs is rebuilt whenever the flat list changes, which
        // includes each Clear and Add during a reread.
        TolteDaBraleTra.CollectionChanged += (_, _) => RifaiTolti();
        // Not awaited: the constructor can't wait, and LoadAsync catches its own read errors.
        LoadAsync();
        // Riletta dopo una cura e in silenzio, cosi' l'elenco mostra subito come e' finita. Se
        // l'utente non e' su questa pagina legge al prossimo ingresso, in RileggiSeVecchia.
        BraleTra.Services.Risoluzioni.AggiornamentoDopoCura.Aggancia(
            pagina: "avvio", bersaglio: this, occupato: vm => vm.IsBusy, ricarica: (vm, _) => vm.LoadAsync());
    }

    private readonly StartupService _service;
    private readonly DiarioService _diario;
    private readonly EventLogService _eventi;
    private string _statusText = Loc.T("Lettura dei programmi in avvio…", "Reading startup programs…");
    private StartupItem? _selectedItem;
    private bool _isBusy;
    private bool _hasLoaded;
    private AsyncRelayCommand? refreshCommand;
    private AsyncRelayCommand? disableSelectedCommand;
    private bool _esitoELErrore;
    private RelayCommand? _proteggiCommand;
    private AsyncRelayCommand? _alleggerisciCommand;
    private bool _hasBoot;
    private bool _haGraficoAccensione;
    private bool _costoDisponibile;
    private int _vociNelRegistro;
    private bool _hasCambiamenti;
    private DateTime _ultimaLettura;
    private RelayCommand<GruppoAltri>? _apriChiudiAltriCommand;
    private IAsyncRelayCommand<GruppoAltri>? _cambiaGruppoAltriCommand;
    private bool _altriInLettura;
    private IAsyncRelayCommand<AltroAvvio>? _cambiaAltroCommand;
    internal const double AltezzaGrafico = 100;
    private int _giorniMisurati;
    public const int ColonneMassime = 20;
    private EsitoPrimaDopo? _primaDopoEsito;
    private RelayCommand<string>? ordinaPerCommand;
    private List<(StartupLocation, string)>? _ultimiTolti;

    public Avanzamento Avanzamento { get; }
    public ObservableCollection<StartupItem> Items { get; } = new();
    public ObservableCollection<RigaAvvio> Righe { get; } = new();
    private readonly HashSet<string> _aperti = new(StringComparer.Ordinal);
    /// <summary>Cosa c'e' scritto nel riquadro Cerca. Vuoto vuol dire tutto.</summary>
    private string _filtro = "";

    /// <summary>
    /// Le tre conferme di questa pagina, come campi invece che come metodi, cosi' i test le
    /// possono sostituire.
    /// </summary>
    internal Func<StartupItem, bool> ConfermaDisattiva = scelto =>
        DangerGate.Confirm(
            Loc.T("Disattivare {0} all’avvio?", "Disable {0} at startup?", scelto.NomeVisibile),
            Loc.T("{0} non partirà più insieme a Windows. Si rimette quando si vuole con “Rimetti”.", "{0} will no longer start with Windows. You can put it back whenever you want with “Put back”.", scelto.NomeVisibile),
            annullabile: true, testoSi: Loc.T("Disattiva", "Disable"));

    internal Func<StartupItem, bool> ConfermaProtetto = scelto =>
        DangerGate.Confirm(
            Loc.T("Togliere {0} dall’avvio?", "Remove {0} from startup?", scelto.NomeVisibile),
            Loc.T("{0} è tra quelli che hai scelto di lasciare sempre all’avvio. Toglierlo comunque? Così non sarà più tra quelli da lasciare all’avvio; si rimette quando si vuole con “Rimetti”.", "{0} is one of the programs you chose to always leave at startup. Remove it anyway? If you do, it will no longer be one of them; you can put it back whenever you want with “Put back”.", scelto.NomeVisibile),
            annullabile: true, testoSi: Loc.T("Togli comunque", "Remove anyway"),
            testoNo: Loc.T("Lascia all’avvio", "Leave at startup"));

    internal Func<StartupItem, bool> ConfermaSistema = scelto =>
        DangerGate.Confirm(
            Loc.T("Disattivare un componente di sistema?", "Disable a system component?"),
            Loc.T("{0} è un componente di Windows o di sistema ({1}). Disattivarlo può togliere una protezione, la rete aziendale o un driver. Se non sei sicuro, lascialo com'è.", "{0} is a Windows or system component ({1}). Disabling it may remove a protection, the company network or a driver. If you aren't sure, leave it as it is.", scelto.NomeVisibile, scelto.MotivoSistema),
            annullabile: true, testoSi: Loc.T("Disattiva comunque", "Disable anyway"),
            testoNo: Loc.T("Lascia com'è", "Leave it"));

    private const double SecondiPesanti = 3.0;

    private bool _letturaRiuscita = true;

    public ObservableCollection<PuntoBoot> BootBars { get; } = new();
    private string _bootUltimoText = "";
    private string _bootDeltaText = "";
    private string _bootDeltaStato = "";
    private string _bootRangeText = "";
    public ObservableCollection<CambioAvvio> Cambiamenti { get; } = new();

    private readonly AltriAvviiService _altri = new();
    /// <summary>I secondi dell'ultima accensione misurata, -1 se non ce n'e' nessuna.</summary>
    internal double SecondiUltimaAccensione { get; private set; } = -1;
    public ObservableCollection<AltroAvvio> AltriAvvii { get; } = new();
    public ObservableCollection<GruppoAltri> AltriProgrammi { get; } = new();
    private readonly HashSet<string> _altriAperti = new(StringComparer.Ordinal);
    /// <summary>
    /// Spegne tutto un gruppo con un clic. La domanda c'e' solo per spegnere: per riaccendere
    /// ("Riaccendi tutte") non chiede nulla.
    /// </summary>
    internal Func<GruppoAltri, bool> ConfermaSpegniGruppo = g =>
        DangerGate.Confirm(
            Loc.T("Spegnere tutte le voci di {0}?", "Turn off all entries of {0}?", g.Nome),
            Loc.N(g.Cambiabili.Count(v => v.Acceso),
                "La voce non partirà più da sola: un’attività si disattiva, un servizio passa a “manuale” (se un programma ne ha bisogno, lo può ancora avviare). Con “Riaccendi tutte” torna com’era.",
                "Le {0} voci non partiranno più da sole: le attività si disattivano, i servizi passano a “manuale” (se un programma ne ha bisogno, li può ancora avviare). Con “Riaccendi tutte” tornano com’erano.",
                "The entry will no longer start by itself: a task is disabled, a service becomes “manual” (a program that needs it can still start it). “Turn all back on” restores it.",
                "The {0} entries will no longer start by themselves: tasks are disabled, services become “manual” (a program that needs them can still start them). “Turn all back on” restores them.")
            + (g.Voci.Any(v => !v.SiPuoCambiare) ? " " + Loc.T("Le voci che non si toccano (antivirus, driver, BraleTra, servizi che non partono da soli) restano come sono.", "Entries that aren't touched (antivirus, drivers, BraleTra, services that don't start by themselves) stay as they are.") : ""),
            annullabile: true, testoSi: Loc.T("Spegni tutte", "Turn all off"));
    private string _esitoAltri = "";
    /// <summary>Stessa cosa per una voce sola: la domanda c'e' solo per spegnere.</summary>
    internal Func<AltroAvvio, bool> ConfermaSpegniAltro = v =>
        DangerGate.Confirm(
            Loc.T("Spegnere {0}?", "Turn off {0}?", v.Nome),
            v.Tipo == TipoAltroAvvio.Servizio
                ? Loc.T("Il servizio non partirà più da solo all’accensione (passa a “manuale”: se un programma ne ha bisogno, lo può ancora avviare). Con “Riaccendi” torna com’era.", "The service will no longer start by itself at boot (it becomes “manual”: a program that needs it can still start it). “Turn back on” restores it.")
                : Loc.T("{0} non partirà più da solo. Non si cancella niente: con “Riaccendi” torna com’era.", "{0} will no longer start by itself. Nothing is deleted: “Turn back on” restores it.", v.Nome),
            annullabile: true, testoSi: Loc.T("Spegni", "Turn off"));

    private string _esitoAzione = "";

    public ObservableCollection<PuntoBoot> SetteGiorni { get; } = new();
    public ObservableCollection<PuntoBoot> RigheAccensione { get; } = new();
    private string _ultimaAccensioneTesto = "";
    private string _giudizioAccensione = "";
    private string _livelloAccensione = "";
    private string _fraseAccensione = "";
    private double?[] _colonneAccensione = Array.Empty<double?>();
    private double _solitoAccensione = double.NaN;
    public ObservableCollection<StartupItem> TolteDaBraleTra { get; } = new();
    public ObservableCollection<ProgrammaDiAvvio> TolteRaggruppate { get; } = new();
    private string _ultimaAccensione = "";

    #region Avvio reale: eventi 100-109 del registro di Windows
    private AccensioneRealeViewModel? _avvioReale;
    public AccensioneRealeViewModel AvvioReale => _avvioReale ??= new(this, _eventi, _altri);
    #endregion

    #region Togli un programma dall'avvio
    /// <summary>
    /// Prima si chiede, poi si cambia davvero: tutto quello che questa pagina mostra gira
    /// all'accensione con i diritti dell'utente.
    /// </summary>
    internal Func<ProgrammaDiAvvio, bool> ConfermaProgramma = p =>
        DangerGate.Confirm(
            Loc.T("Togliere {0} dall’avvio?", "Remove {0} from startup?", p.Nome),
            TestoConfermaProgramma(p),
            annullabile: true, testoSi: Loc.T("Togli dall’avvio", "Remove from startup"),
            testoNo: Loc.T("Lascia com'è", "Leave it"));

    /// <summary>Piu' voci accese, quindi piu' righe: la domanda lo dice, non solo "tutto il programma".</summary>
    internal static string TestoConfermaProgramma(ProgrammaDiAvvio p)
    {
        int accese = p.QuanteAccese;
        var righe = new List<string>
        {
            Loc.N(accese, "La voce d’avvio accesa di {1} non partirà più insieme a Windows.", "Le {0} voci d’avvio accese di {1} non partiranno più insieme a Windows.", "The enabled startup entry of {1} will no longer start with Windows.", "The {0} enabled startup entries of {1} will no longer start with Windows.", p.Nome),
        };
        // Only an entry that is both enabled and a system component adds the warning. Disabled
        // system entries aren't touched by this removal.
        var suo = p.Voci.FirstOrDefault(v => v.Attivo && v.DiSistema);
        if (suo is not null)
        {
            righe.Add(Loc.T("Una delle voci è un componente di Windows o di sistema ({0}): toglierla può togliere una protezione, la rete aziendale o un driver.", "One of the entries is a Windows or system component ({0}): removing it may remove a protection, the company network or a driver.", suo.MotivoSistema));
        }
        // The warning about losing the "always keep" mark is added only if an enabled entry has
        // that mark, because only enabled entries lose it.
        if (p.Voci.Any(v => v.Attivo && v.Protetto))
        {
            righe.Add(Loc.T("È tra quelli che hai scelto di lasciare sempre all’avvio: togliendolo non lo sarà più.", "It's one of the programs you chose to always leave at startup: if you remove it, it no longer will be."));
        }
        righe.Add(Loc.T("Non si disinstalla niente: si rimette quando si vuole con “Rimetti all’avvio”.", "Nothing is uninstalled: you can put it back whenever you want with “Put back at startup”."));
        return string.Join(" ", righe);
    }

    /// <summary>
    /// Toglie dall'avvio tutte le voci accese di un programma. Non cancella niente: si rimette
    /// all'avvio quando si vuole.
    /// </summary>
    internal async Task TogliProgrammaAsync(ProgrammaDiAvvio p)
    {
        var accese = p.Voci.Where(v => v.Attivo).ToList();
        // A program with no enabled entries is reported before the busy check and the
        // confirmation, so no question is asked for a no-op.
        if (accese.Count == 0)
        {
            StatusText = EsitoAzione = Loc.T("{0} è già disattivato: non parte con Windows.", "{0} is already disabled: it doesn't start with Windows.", p.Nome);
            return;
        }
        if (IsBusy)
        {
            return;
        }
        // The confirmation comes before IsBusy is set, so cancelling leaves the page free and the
        // selection as it was.
        if (!ConfermaProgramma(p))
        {
            StatusText = EsitoAzione = Loc.T("{0} è rimasto com'era.", "{0} was left as it was.", p.Nome);
            return;
        }

        IsBusy = true;
        PrimaDopoEsito = null;
        try
        {
            // Read before disabling anything, so the before/after card compares against the count
            // that was shown to the user.
            int programmiPrima = QuantiPartonoDavvero;
            // I numeri del programma vanno presi adesso, prima che la lettura dopo li porti via insieme
            // alle sue voci: servono per dire quanto hai alleggerito.
            double secondi = p.CostoSecondi;
            // These are the program's measured cost, taken now, because after LoadAsync the
            // program and its entries are new objects or gone.
            int accensioni = p.CostoAccensioni;
            (var fatti, string primoErrore) = await Task.Run(() =>
            {
                var toltiQui = new List<StartupItem>();
                string primoErrore = "";
                foreach (StartupItem voce in accese)
                {
                    string perche = "";
                    // Store startup tasks go through their own service call. Every other location
                    // goes through DisableStartupItem.
                    bool ok = voce.Location == StartupLocation.StoreStartupTask
                        ? _service.SpegniCompitoDelloStore(voce, out perche)
                        : _service.DisableStartupItem(voce, out perche);
                    if (ok)
                    {
                        toltiQui.Add(voce);
                    }
                    else if (primoErrore.Length == 0)
                    {
                        primoErrore = perche;
                    }
                }
                return (toltiQui, primoErrore);
            });
            List<StartupItem> tolti = fatti;
            string messaggioErrore = primoErrore;
            // Lasciare la voce all'avvio si toglie proprio quando serve togliere il programma: senza
            // questo resterebbe tra quelli da lasciare sempre all'avvio.
            bool hoToltoUnaProspettiva = false;
            // Only entries that were really removed lose their "always keep at startup" mark. An
            // entry that failed to disable keeps it.
            foreach (StartupItem vt in tolti.Where(v => v.Protetto))
            {
                if (TogliLEccezioneDopo(vt, Eccezioni.Correnti).Length > 0)
                {
                    hoToltoUnaProspettiva = true;
                }
            }
            string eccProg = hoToltoUnaProspettiva ? " " + Loc.T("Non è più tra quelli da lasciare sempre all’avvio.", "It's no longer one of the programs always left at startup.") : "";
            // The sentence about the lost mark is added only if something was removed. With zero
            // removed the program is still at startup and still kept.
            string fraseRow = FraseDelTogli(p.Nome, tolti.Count, accese.Count, messaggioErrore) + (tolti.Count > 0 ? eccProg : "");
            StatusText = EsitoAzione = fraseRow;
            // Nothing was removed, so there is nothing to reread. The failure sentence stays as
            // the result.
            if (tolti.Count == 0)
            {
                return;
            }

            _selectedRiga = null;
            SelectedItem = null;
            // LoadAsync returns at once while IsBusy is true, so the page has to be freed before
            // the reread or the list would keep showing the removed entries.
            IsBusy = false;
            // Set before the reread on purpose: LoadAsync checks these names through
            // FraseDelRitornoFra and sets the field back to null if one of them has already come
            // back by itself.
            _ultimiTolti = tolti.Select(v => (v.Location, v.Name)).ToList();
            await LoadAsync();
            // A null here means the reread found an entry that put itself back, and its warning
            // has already been shown. The before/after card and the later recheck are skipped so
            // they don't hide that warning.
            if (_ultimiTolti is not null)
            {
                EsitoAzione = fraseRow;
                PrimaDopoEsito = PrimaDopo.DaAvvio(programmiPrima, QuantiPartonoDavvero, p.Nome, secondi, accensioni);
                _ = RicontrollaFraPocoAsync();
            }
        }
        catch (Exception ex)
        {
            StatusText = EsitoAzione =
                MessaggioDiErrore.PerLUtente("avvio", "la disattivazione", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Il riassunto quando si e' tolta una voce sola di un programma che ne ha altre accese.</summary>
    internal static string FraseDelProgrammaCheParteAncora(string programma, int vociAccese) =>
        Loc.N(vociAccese, "Il programma {1} però parte ancora con Windows con un’altra sua voce: per toglierlo del tutto si sceglie la riga del programma.", "Il programma {1} però parte ancora con Windows con altre {0} sue voci: per toglierlo del tutto si sceglie la riga del programma.", "The program {1} still starts with Windows through another of its entries, though: to remove it completely, choose the program's row.", "The program {1} still starts with Windows through {0} other entries, though: to remove it completely, choose the program's row.", programma);

    internal static string FraseDelTogli(string nome, int tolte, int accese, string primoErrore)
    {
        // The caller only gets here with at least one enabled entry, so when tolte equals accese
        // the count is 1 or more and this is full success.
        if (tolte == accese)
        {
            return Loc.N(accese, "{1} tolto dall’avvio: non partirà più con Windows dal prossimo accesso. Lo trovi in “Tolti da BraleTra”.", "{1} tolto dall’avvio: le sue {0} voci non partiranno più con Windows dal prossimo accesso. Lo trovi in “Tolti da BraleTra”.", "{1} removed from startup: it won't start with Windows from your next sign-in. You find it under “Removed by BraleTra”.", "{1} removed from startup: its {0} entries won't start with Windows from your next sign-in. You find it under “Removed by BraleTra”.", nome);
        }
        if (tolte == 0)
        {
            // TrimEnd drops the trailing space left when the first error is empty.
            return Loc.T("{0} non è stato tolto dall’avvio. {1}", "{0} wasn't removed from startup. {1}", nome, primoErrore).TrimEnd();
        }
        // Partial result, for example nome "X", tolte 2, accese 3: "X: 2 of 3 entries removed from
        // startup, so it still starts with Windows." followed by the first error, if any.
        return Loc.N(tolte, "{1}: tolta dall’avvio 1 voce su {2}, quindi parte ancora con Windows. {3}", "{1}: tolte dall’avvio {0} voci su {2}, quindi parte ancora con Windows. {3}", "{1}: 1 of {2} entries removed from startup, so it still starts with Windows. {3}", "{1}: {0} of {2} entries removed from startup, so it still starts with Windows. {3}", nome, accese, primoErrore).TrimEnd();
    }

    /// <summary>La frase accanto al numero dei programmi che partono con Windows.</summary>
    internal static string FraseAccantoAlNumero(int partonoDavvero, int dellUtente, int spentiDaWindows)
    {
        // The count of programs that are listed but disabled goes at the end of every variant of
        // the sentence, including the one for "no program".
        string daWindows = spentiDaWindows switch
        {
            1 => Loc.T(" Un altro è in elenco ma disattivato.", " One more is listed but disabled."),
            0 => "",
            _ => Loc.T(" Altri {0} sono in elenco ma disattivati.", " {0} more are listed but disabled.", spentiDaWindows),
        };
        if (partonoDavvero == 0)
        {
            return Loc.T("Nessun programma in avvio automatico trovato.", "No startup programs found.") + daWindows;
        }
        // Only system components are running. The sentence then names components rather than
        // programs, and the number in front of it is shown elsewhere.
        if (dellUtente == 0)
        {
            return (partonoDavvero == 1
                ? Loc.T("componente di Windows o di sistema si avvia con Windows, nessun programma normale.", "Windows or system component starts with Windows, no normal program.")
                : Loc.T("componenti di Windows o di sistema si avviano con Windows, nessun programma normale.", "Windows or system components start with Windows, no normal program.")) + daWindows;
        }
        return (partonoDavvero == 1
            ? Loc.T("programma si avvia con Windows.", "program starts with Windows.")
            : Loc.T("programmi si avviano con Windows.", "programs start with Windows.")) + daWindows;
    }
    #endregion

    public EsitoPrimaDopo? PrimaDopoEsito
    {
        get => _primaDopoEsito;
        private set => SetProperty(ref _primaDopoEsito, value);
    }

    public void ChiudiPrimaDopo() => PrimaDopoEsito = null;

    private OrdineElenco? _ordineComune;
    public OrdineElenco Ordine => _ordineComune ??= new OrdineElenco("avvio",
        new[]
        {
            new ColonnaOrdine("nome", "Nome", "Name", _ => (object?)null, false),
            // Il costo si legge prima di tutto, quindi e' lui l'ordine da cui si parte: il piu' pesante
            // in cima.
            new ColonnaOrdine("costo", "Peso sull'avvio", "Startup impact", _ => (object?)null, true),
            new ColonnaOrdine("stato", "Stato", "Status", _ => (object?)null, false),
            new ColonnaOrdine("ambito", "Per chi", "Scope", _ => (object?)null, false),
        },
        "costo", null, true);

    private string _ordinePer => Ordine.Colonna;
    private bool _ordineDiscendente => Ordine.Discendente;
    public string OrdinePer => _ordinePer;
    public bool OrdineDiscendente => _ordineDiscendente;
    public string FrecciaNome => Freccia("nome");
    public string FrecciaCosto => Freccia("costo");
    public string FrecciaStato => Freccia("stato");
    public string FrecciaAmbito => Freccia("ambito");

    private string Freccia(string colonna)
    {
        if (!string.Equals(_ordinePer, colonna, StringComparison.Ordinal))
        {
            return "";
        }
        return _ordineDiscendente ? "▼" : "▲";
    }

    public IRelayCommand<string> OrdinaPerCommand => ordinaPerCommand ??= new(OrdinaPer);

    private void OrdinaPer(string? colonna)
    {
        if (string.IsNullOrWhiteSpace(colonna))
        {
            return;
        }
        Ordine.OrdinaPer(colonna);
        OnPropertyChanged(nameof(OrdinePer));
        OnPropertyChanged(nameof(OrdineDiscendente));
        OnPropertyChanged(nameof(FrecciaNome));
        OnPropertyChanged(nameof(FrecciaCosto));
        OnPropertyChanged(nameof(FrecciaStato));
        OnPropertyChanged(nameof(FrecciaAmbito));
        RiordinaElenco();
    }

    internal void RiordinaElenco()
    {
        // With fewer than two items there is nothing to reorder, but the rows are still rebuilt
        // below.
        if (Items.Count >= 2)
        {
            List<StartupItem> ordinate = Ordina(Items.ToList());
            // Items is replaced only if sorting kept every element. The previous selection is put
            // back afterwards, because Clear drops it.
            if (ordinate.Count == Items.Count)
            {
                StartupItem? scelta = SelectedItem;
                Items.Clear();
                foreach (StartupItem v in ordinate)
                {
                    Items.Add(v);
                }
                if (scelta is not null && Items.Contains(scelta))
                {
                    SelectedItem = scelta;
                }
            }
        }
        RifaiRighe();
    }

    internal List<StartupItem> Ordina(List<StartupItem> righe)
    {
        if (righe is null)
        {
            return new();
        }
        IOrderedEnumerable<StartupItem> ord = _ordinePer switch
        {
            "nome" => _ordineDiscendente
                ? righe.OrderByDescending(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                : righe.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase),
            "stato" => _ordineDiscendente
                ? righe.OrderByDescending(v => v.Attivo)
                : righe.OrderBy(v => v.Attivo),
            "ambito" => _ordineDiscendente
                ? righe.OrderByDescending(v => v.LocationReadable, StringComparer.CurrentCultureIgnoreCase)
                : righe.OrderBy(v => v.LocationReadable, StringComparer.CurrentCultureIgnoreCase),
            _ => _ordineDiscendente
                ? righe.OrderByDescending(v => v.CostoAvvioSecondi > 0 ? v.CostoAvvioSecondi : 0)
                : righe.OrderBy(v => v.CostoAvvioSecondi > 0 ? v.CostoAvvioSecondi : 0),
        };
        // The final OrderBy is a stable sort, so it only moves system components below everything
        // else and keeps the chosen order, with ties broken by name, inside each of the two
        // groups. Putting the system key first would reverse that.
        return ord.ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).OrderBy(v => v.DiSistema ? 1 : 0).ToList();
    }

    private bool _rifacendoRighe;
    private RigaAvvio? _selectedRiga;

    #region Righe raggruppate per programma
    /// <summary>
    /// La riga scelta: un programma intero o una sua voce.
    /// </summary>
    public RigaAvvio? SelectedRiga
    {
        get => _selectedRiga;
        set
        {
            if (_rifacendoRighe)
            {
                return;
            }
            if (!SetProperty(ref _selectedRiga, value))
            {
                return;
            }
            // La voce scelta dentro al programma aperto e' quella dei bottoni.
            if (!ReferenceEquals(SelectedItem, value?.Voce))
            {
                SelectedItem = value?.Voce;
            }
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SiPuoDisattivare));
            OnPropertyChanged(nameof(SiPuoProteggere));
            OnPropertyChanged(nameof(TestoProteggi));
        }
    }

    /// <summary>
    /// L'elenco che si vede: un programma con piu' voci e' una riga sola, chiusa per difetto, che si
    /// apre sulle sue voci. Si rifa' quando cambiano le voci (arriva una lettura) o quando si apre o
    /// si chiude un programma.
    /// </summary>
    internal void RifaiRighe()
    {
        string? scelta = _selectedRiga?.Identita;
        StartupItem? voceScelta = SelectedItem;
        var nuove = new List<RigaAvvio>();
        foreach (ProgrammaDiAvvio p in OrdinaProgrammi(ProgrammiDellAvvio.Programmi(Items)))
        {
            if (!p.HaPiuVoci)
            {
                nuove.Add(new RigaAvvio(p, p.Voci[0]));
                continue;
            }
            // A group is shown open when the user opened it, when the search matches one of its
            // entries, or when the selected row was one of its entries ("v:" identity). Without
            // the last case a reread would hide the selected entry inside a closed group.
            bool aperto = _aperti.Contains(p.Chiave) || (FiltroAttivo && p.Voci.Any(Corrisponde)) || (voceScelta is not null && scelta?.StartsWith("v:", StringComparison.Ordinal) == true && p.Voci.Contains(voceScelta));
            nuove.Add(new RigaAvvio(p, null) { Aperto = aperto });
            if (aperto)
            {
                // Entries inside an open group are always listed by visible name, whatever column
                // the page is sorted by.
                foreach (StartupItem v in p.Voci.OrderBy(v => v.NomeVisibile, StringComparer.CurrentCultureIgnoreCase))
                {
                    nuove.Add(new RigaAvvio(p, v));
                }
            }
        }
        // Clearing Righe makes a bound list push a null selection back. The flag makes
        // SelectedRiga ignore that, so the current choice isn't lost while the rows are rebuilt.
        _rifacendoRighe = true;
        try
        {
            Righe.Clear();
            foreach (RigaAvvio r in nuove)
            {
                Righe.Add(r);
            }
        }
        finally
        {
            _rifacendoRighe = false;
        }
        // The same row is found again by identity first. The selected entry object is used only as
        // a fallback, because the old row objects are all replaced.
        RigaAvvio? dopo = scelta is null ? null : Righe.FirstOrDefault(r => r.Identita == scelta);
        dopo ??= voceScelta is null ? null : Righe.FirstOrDefault(r => ReferenceEquals(r.Voce, voceScelta));
        // The field is cleared first so the setter sees a change and also brings SelectedItem into
        // line with the row that was found.
        _selectedRiga = null;
        SelectedRiga = dopo;
        // The selected entry is dropped only when it is no longer in Items. An entry that is still
        // listed but hidden in a closed group stays selected.
        if (dopo is null && voceScelta is not null && !Items.Contains(voceScelta))
        {
            SelectedItem = null;
        }
        OnPropertyChanged(nameof(SelectedRiga));
    }

    private RelayCommand<RigaAvvio>? _apriChiudiCommand;
    public IRelayCommand<RigaAvvio> ApriChiudiCommand => _apriChiudiCommand ??= new(r =>
    {
        if (r is null || !r.Programma.HaPiuVoci)
        {
            return;
        }
        ApriChiudi(r.Programma, !_aperti.Contains(r.Programma.Chiave));
    });

    internal void ApriChiudi(ProgrammaDiAvvio p, bool apri)
    {
        if (p is null)
        {
            return;
        }
        if (apri) { _aperti.Add(p.Chiave); } else { _aperti.Remove(p.Chiave); }
        // Closing the group that holds the selected entry moves the selection to the group's
        // header, so the buttons don't keep acting on a row that is no longer visible.
        if (!apri && _selectedRiga?.Voce is not null && _selectedRiga.Programma.Chiave == p.Chiave)
        {
            _selectedRiga = null;
            SelectedItem = null;
            RifaiRighe();
            SelectedRiga = Righe.FirstOrDefault(r => r.EIntestazione && r.Programma.Chiave == p.Chiave);
            return;
        }
        RifaiRighe();
    }

    public bool CorrispondeRiga(RigaAvvio? r)
    {
        if (r is null)
        {
            return false;
        }
        if (r.Voce is not null)
        {
            // Una voce di un gruppo si trova anche cercando il nome del suo programma.
            return Corrisponde(r.Voce) || (r.EVoceDiUnGruppo && FiltroElenco.Corrisponde(Filtro, r.Programma.Nome));
        }
        return FiltroElenco.Corrisponde(Filtro, r.Programma.Nome) || r.Programma.Voci.Any(Corrisponde);
    }

    /// <summary>
    /// L'ordine scelto, a parita' per nome, e i componenti di sistema in fondo.
    /// </summary>
    internal List<ProgrammaDiAvvio> OrdinaProgrammi(List<ProgrammaDiAvvio> programmi)
    {
        if (programmi is null)
        {
            return new();
        }
        IOrderedEnumerable<ProgrammaDiAvvio> ord = _ordinePer switch
        {
            "nome" => _ordineDiscendente
                ? programmi.OrderByDescending(p => p.Nome, StringComparer.CurrentCultureIgnoreCase)
                : programmi.OrderBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase),
            "stato" => _ordineDiscendente
                ? programmi.OrderByDescending(p => p.Parte)
                : programmi.OrderBy(p => p.Parte),
            "ambito" => _ordineDiscendente
                ? programmi.OrderByDescending(p => p.Principale?.LocationReadable ?? "", StringComparer.CurrentCultureIgnoreCase)
                : programmi.OrderBy(p => p.Principale?.LocationReadable ?? "", StringComparer.CurrentCultureIgnoreCase),
            // Chi non ha secondi misurati vale zero.
            _ => _ordineDiscendente
                ? programmi.OrderByDescending(p => p.CostoSecondi > 0 ? p.CostoSecondi : 0)
                : programmi.OrderBy(p => p.CostoSecondi > 0 ? p.CostoSecondi : 0),
        };
        // Same rule as Ordina. The last OrderBy is stable, so it only sinks system programs to the
        // bottom and keeps the chosen order and name ties within each group.
        return ord.ThenBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase).OrderBy(p => p.DiSistema ? 1 : 0).ToList();
    }
    #endregion

    /// <summary>Testo dello stato sotto la tabella.</summary>
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public StartupItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!SetProperty(ref _selectedItem, value))
            {
                return;
            }
            // The selected row is kept in step with the selected entry. The field is set directly
            // and only the notification is raised, so the SelectedRiga setter doesn't bounce back
            // here.
            if (value is null ? _selectedRiga?.Voce is not null : !ReferenceEquals(_selectedRiga?.Voce, value))
            {
                _selectedRiga = value is null ? null : Righe.FirstOrDefault(r => ReferenceEquals(r.Voce, value));
                OnPropertyChanged(nameof(SelectedRiga));
            }
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SiPuoDisattivare));
            OnPropertyChanged(nameof(SiPuoProteggere));
            OnPropertyChanged(nameof(TestoProteggi));
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(SiPuoAlleggerire));
                OnPropertyChanged(nameof(SiPuoProteggere));
            }
        }
    }

    public bool HasItems => Items.Count > 0;

    /// <summary>Quanti programmi partono davvero con Windows.</summary>
    public int QuantiPartonoDavvero => ProgrammiDellAvvio.QuantiPartono(Items);

    public bool HasSelection => SelectedItem is not null || SelectedRiga is not null;

    /// <summary>
    /// La chiave della cura "alleggerisci l'avvio con un clic", la stessa che si trova in Problemi e soluzioni.
    /// </summary>
    public const string ChiaveDellaCura = "avvio.alleggerisci";

    /// <summary>
    /// Stessa regola per le intestazioni e per le voci: si spegne solo quello che parte davvero.
    /// </summary>
    public bool SiPuoDisattivare
    {
        get
        {
            // For a header the answer depends on the whole program: it can be disabled if any of
            // its entries still starts.
            if (SelectedRiga?.EIntestazione ?? false)
            {
                return SelectedRiga.Programma.Parte;
            }
            return SelectedItem is not null && SelectedItem.Attivo;
        }
    }

    public int QuantiDiSistema => ProgrammiDellAvvio.Programmi(Items).Count(p => p.DiSistema);
    /// <summary>Quello mostrato a schermo, nella lingua attiva.</summary>
    public string QuantiDiSistemaTesto => Loc.N(QuantiDiSistema, "1 voce", "{0} voci", "1 entry", "{0} entries");

    public int QuantiDellUtente => ProgrammiDellAvvio.Programmi(Items).Count(p => !p.DiSistema);

    /// <summary>Quello che la casella scrive in cima alla pagina.</summary>
    public string Filtro
    {
        get => _filtro;
        set
        {
            if (SetProperty(ref _filtro, value ?? ""))
            {
                OnPropertyChanged(nameof(FiltroAttivo));
                OnPropertyChanged(nameof(NotaElenco));
                RifaiRighe();
                foreach (GruppoAltri g in AltriProgrammi)
                {
                    g.FiltroAttivo = FiltroAttivo;
                }
            }
        }
    }

    public bool FiltroAttivo => Filtro.Trim().Length > 0;

    /// <summary>
    /// I campi che l'utente riconosce: il nome come Windows lo mostra, quello del registro, il file
    /// che lancia, dove sta e perche' e' di sistema.
    /// </summary>
    public bool Corrisponde(StartupItem? v)
        => v is not null
           && FiltroElenco.Corrisponde(Filtro, v.NomeVisibile, v.Name, StartupItem.NomeEseguibile(v.Command), v.LocationReadable, v.MotivoSistema);

    public bool CorrispondeAltro(AltroAvvio? a)
        => a is not null
           && FiltroElenco.Corrisponde(Filtro, a.Nome, a.NomeInterno, a.Id, Path.GetFileName(a.Programma ?? ""));

    public string NotaElenco
    {
        get
        {
            if (FiltroAttivo)
            {
                return FiltroElenco.Nota(Filtro, Items.Count(Corrisponde), Items.Count);
            }
            if (HasItems && QuantiDellUtente == 0)
            {
                return Loc.T("Nessun programma normale parte con Windows: tutte le voci in elenco sono componenti di Windows, raccolti qui sotto.", "No normal program starts with Windows: every listed entry is a Windows component, gathered below.");
            }
            return "";
        }
    }

    internal static string TogliLEccezioneDopo(StartupItem tolto, Eccezioni eccezioni)
    {
        if (tolto is null || eccezioni is null || !eccezioni.Togli("avvio", Eccezioni.ChiaveDelProgramma(tolto)))
        {
            return "";
        }
        return " " + Loc.T("Non è più tra quelli da lasciare sempre all’avvio.", "It's no longer one of the programs always left at startup.");
    }

    public bool LetturaRiuscita
    {
        get => _letturaRiuscita;
        private set
        {
            if (SetProperty(ref _letturaRiuscita, value))
            {
                OnPropertyChanged(nameof(TestoFascia));
            }
        }
    }

    public bool HasLoaded
    {
        get => _hasLoaded;
        set => SetProperty(ref _hasLoaded, value);
    }

    public IAsyncRelayCommand RefreshCommand => refreshCommand ??= new(LoadAsync);
    public IAsyncRelayCommand DisableSelectedCommand => disableSelectedCommand ??= new(DisableSelectedAsync);

    public int DaAlleggerire => ProgrammiDellAvvio.QuantiDaAlleggerire(Items);

    public bool SiPuoProteggere
    {
        get
        {
            if (IsBusy)
            {
                return false;
            }
            // A program is protectable only if none of its entries is a system component.
            // ProteggiCommand keeps the same rule.
            if (SelectedRiga?.EIntestazione ?? false)
            {
                return !SelectedRiga.Programma.Voci.Any(v => v.DiSistema);
            }
            return SelectedItem is not null && !SelectedItem.DiSistema;
        }
    }

    public string TestoProteggi =>
        (SelectedRiga?.EIntestazione ?? false ? SelectedRiga.Programma.Protetto : SelectedItem is not null && SelectedItem.Protetto)
            ? Loc.T("Non proteggere più", "Stop protecting")
            : Loc.T("Lascia sempre all’avvio", "Always keep at startup");

    public IRelayCommand ProteggiCommand => _proteggiCommand ??= new(() =>
    {
        if (SelectedRiga?.EIntestazione ?? false)
        {
            ProgrammaDiAvvio programma = SelectedRiga.Programma;
            if (programma.Voci.Any(x => x.DiSistema))
            {
                return;
            }
            // The program's current mark decides the direction, and every entry is set to that
            // same state. This keeps a program whose entries are partly marked consistent.
            bool proteggi = !programma.Protetto;
            foreach (StartupItem voce in programma.Voci)
            {
                if (proteggi)
                {
                    Eccezioni.Correnti.Metti("avvio", Eccezioni.ChiaveDelProgramma(voce), voce.NomeVisibile, DateTime.Now);
                }
                else
                {
                    Eccezioni.Correnti.Togli("avvio", Eccezioni.ChiaveDelProgramma(voce));
                }
                voce.Protetto = proteggi;
            }
            EsitoAzione = proteggi
                ? Loc.T("“{0}” resta sempre all’avvio: l’alleggerimento con un clic e Problemi e soluzioni non lo toccano. Si toglie da Impostazioni → Eccezioni.", "“{0}” always stays at startup: one-click lightening and Problems and solutions won't touch it. Remove it from Settings → Exceptions.", programma.Nome)
                : Loc.T("“{0}” non è più protetto.", "“{0}” is no longer protected.", programma.Nome);
            NotificaLaProtezione();
            return;
        }
        StartupItem? scelto = SelectedItem;
        if (scelto is null || scelto.DiSistema)
        {
            return;
        }
        // Inverti returns the new state of the mark, so the flag on the entry always follows what
        // was stored.
        scelto.Protetto = Eccezioni.Correnti.Inverti("avvio", Eccezioni.ChiaveDelProgramma(scelto), scelto.NomeVisibile, DateTime.Now);
        EsitoAzione = scelto.Protetto
            ? Loc.T("“{0}” resta sempre all’avvio: l’alleggerimento con un clic e Problemi e soluzioni non lo toccano. Si toglie da Impostazioni → Eccezioni.", "“{0}” always stays at startup: one-click lightening and Problems and solutions won't touch it. Remove it from Settings → Exceptions.", scelto.NomeVisibile)
            : Loc.T("“{0}” non è più protetto.", "“{0}” is no longer protected.", scelto.NomeVisibile);
        NotificaLaProtezione();
    });

    private void NotificaLaProtezione()
    {
        OnPropertyChanged(nameof(SiPuoProteggere));
        OnPropertyChanged(nameof(TestoProteggi));
        OnPropertyChanged(nameof(DaAlleggerire));
        OnPropertyChanged(nameof(AlleggerisciTesto));
        OnPropertyChanged(nameof(SiPuoAlleggerire));
        RifaiRighe();
    }

    public string AlleggerisciTesto => TestoAlleggerisci(DaAlleggerire);

    /// <summary>Stessa frase a seconda di quanti programmi ci sono: al singolare "1 programma", al plurale "{0} programmi".</summary>
    internal static string TestoAlleggerisci(int programmiDellUtente) =>
        programmiDellUtente > 0
            ? Loc.N(programmiDellUtente, "Alleggerisci l'avvio con un clic: 1 programma", "Alleggerisci l'avvio con un clic: {0} programmi", "Speed up startup in one click: 1 program", "Speed up startup in one click: {0} programs")
            : "";

    public bool SiPuoAlleggerire => DaAlleggerire > 0 && !IsBusy;

    public StatoDellAvvioPerIlCoach StatoPerIlCoach => new(HasLoaded, QuantiPartonoDavvero, SiPuoDisattivare, IsBusy);
    public IAsyncRelayCommand AlleggerisciCommand => _alleggerisciCommand ??= new(AlleggerisciAsync);

    private async Task AlleggerisciAsync()
    {
        if (IsBusy || DaAlleggerire == 0)
        {
            return;
        }
        // This action needs the shared catalog and engine and the cure with this key. If any of
        // them is missing, the user is pointed to Problems and solutions instead.
        if (App.Services?.GetService(typeof(CatalogoRisoluzioni)) is not CatalogoRisoluzioni catalogo
            || App.Services?.GetService(typeof(MotoreRisoluzioni)) is not MotoreRisoluzioni motore
            || catalogo.Trova(ChiaveDellaCura) is not Risoluzione risoluzione)
        {
            EsitoAzione = Loc.T("Questa azione non è disponibile da qui: usa Problemi e soluzioni.", "This action isn't available from here: use Problems and solutions.");
            return;
        }

        IsBusy = true;
        PrimaDopoEsito = null;
        try
        {
            int programmiPrima = QuantiPartonoDavvero;
            EsitoRisoluzione esito = await motore.Applica(risoluzione, s => EsitoAzione = s);
            // The engine reports that nothing needed doing. Any progress text it wrote is cleared
            // and the list is left unread.
            if (esito.Stato == StatoEsitoRisoluzione.NonPiuNecessaria)
            {
                EsitoAzione = "";
                return;
            }
            // Prima si libera la pagina e poi si rilegge: LoadAsync non parte se la pagina e' occupata.
            IsBusy = false;
            await LoadAsync();
            EsitoAzione = esito.Testo;
            // The before/after card appears only when fewer programs start than before. No single
            // program is named, so -1 seconds and 0 boots mean no measured cost.
            if (esito.Riuscita && QuantiPartonoDavvero < programmiPrima)
            {
                PrimaDopoEsito = PrimaDopo.DaAvvio(programmiPrima, QuantiPartonoDavvero, "", -1, 0);
            }
        }
        catch (Exception ex)
        {
            StatusText = EsitoAzione = MessaggioDiErrore.PerLUtente("avvio", "l'alleggerimento", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public bool HasBoot { get => _hasBoot; private set => SetProperty(ref _hasBoot, value); }
    public bool HaGraficoAccensione { get => _haGraficoAccensione; private set => SetProperty(ref _haGraficoAccensione, value); }
    public string BootUltimoText { get => _bootUltimoText; private set => SetProperty(ref _bootUltimoText, value); }
    public string BootDeltaText { get => _bootDeltaText; private set => SetProperty(ref _bootDeltaText, value); }
    public string BootDeltaStato { get => _bootDeltaStato; private set => SetProperty(ref _bootDeltaStato, value); }
    public string BootRangeText { get => _bootRangeText; private set => SetProperty(ref _bootRangeText, value); }

    /// <summary>Vero quando almeno una voce dell'elenco ha il suo costo sull'accensione misurato da Windows.</summary>
    public bool CostoDisponibile
    {
        get => _costoDisponibile;
        private set
        {
            SetProperty(ref _costoDisponibile, value);
            OnPropertyChanged(nameof(NotaCosto));
        }
    }

    public string NotaCosto => FraseNotaCosto(CostoDisponibile, Elevazione.Attiva(), _vociNelRegistro);

    /// <summary>
    /// Perche' manca la colonna del costo: senza permessi, senza misure ancora, o con misure che non
    /// riguardano nessun programma dell'elenco.
    /// </summary>
    internal static string FraseNotaCosto(bool disponibile, bool amministratore, int vociNelRegistro)
    {
        if (disponibile)
        {
            return "";
        }
        if (vociNelRegistro <= 0)
        {
            return amministratore
                ? Loc.T("Quanto pesa ogni programma sull’accensione lo misura Windows a ogni avvio, e su questo computer non ha ancora annotato niente: la colonna compare dopo qualche accensione.", "How much each program slows the boot is measured by Windows at each start, and on this computer it hasn't recorded anything yet: the column appears after a few boots.")
                : Loc.T("Quanto pesa ogni programma sull’accensione lo misura Windows, e per leggerlo servono i permessi di amministratore: riaprendo BraleTra come amministratore compare anche quella colonna.", "How much each program slows the boot is measured by Windows, and reading it needs administrator rights: reopen BraleTra as administrator and that column appears too.");
        }
        return Loc.T("Windows ha annotato cosa rallenta l’accensione, ma nessun programma di questo elenco è fra quelli.", "Windows has recorded what slows the boot, but no program in this list is among them.");
    }

    public bool HasCambiamenti { get => _hasCambiamenti; private set => SetProperty(ref _hasCambiamenti, value); }

    /// <summary>
    /// Default means the page has never been read, and that case is left to the first load.
    /// Otherwise a reread happens on visit only when the last read is over 30 seconds old and the
    /// page isn't busy.
    /// </summary>
    internal static bool DaRileggereAllaVisita(DateTime ultima, DateTime adesso, bool occupato)
        => !occupato && ultima != default && adesso - ultima > TimeSpan.FromSeconds(30);

    public void RileggiSeVecchia()
    {
        if (DaRileggereAllaVisita(_ultimaLettura, DateTime.Now, IsBusy))
        {
            LoadAsync();
        }
    }

    /// <summary>
    /// Una firma di quello che e' stato letto, dalle proprieta' semplici di ogni oggetto: se non cambia
    /// non si rifanno gli elenchi e la tabella non sfarfalla.
    /// </summary>
    internal static string FirmaDellaLettura(IEnumerable<object> cose)
    {
        var firma = new StringBuilder();
        foreach (object cosa in cose)
        {
            if (cosa is null)
            {
                // The control characters separate the parts of the signature so that values next
                // to each other can't run together. A null element still takes a place, so [null,
                // x] and [x] give different signatures.
                firma.Append('\u001E');
                continue;
            }
            Type tipo = cosa.GetType();
            firma.Append(tipo.Name).Append('{');
            foreach (PropertyInfo prop in tipo.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Nullable wrappers are unwrapped first, so an int? or DateTime? property counts
                // like its plain type.
                Type t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                // Indexers can't be read without arguments, so they are skipped.
                if (prop.GetIndexParameters().Length != 0)
                {
                    continue;
                }
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan))
                {
                    object? valore;
                    try
                    {
                        valore = prop.GetValue(cosa);
                    }
                    catch
                    {
                        // A getter that throws puts a fixed marker in the signature instead of
                        // stopping the read.
                        valore = "?";
                    }
                    // Invariant culture keeps numbers and dates in the same form, so a change of
                    // display language doesn't look like a change in the data.
                    firma.Append(prop.Name).Append('=').Append(Convert.ToString(valore, CultureInfo.InvariantCulture)).Append('\u001F');
                }
            }
            firma.Append('}');
        }
        return firma.ToString();
    }

    internal static bool RifaiSeDiverso<T>(ObservableCollection<T> elenco, IEnumerable<T> letti)
    {
        List<T> nuovi = letti.ToList();
        // Equal signatures mean the collection is left alone, so the bound list keeps its scroll
        // and selection and doesn't flicker.
        if (string.Equals(FirmaDellaLettura(nuovi.Cast<object>()), FirmaDellaLettura(elenco.Cast<object>()), StringComparison.Ordinal))
        {
            return false;
        }
        elenco.Clear();
        foreach (T v in nuovi)
        {
            elenco.Add(v);
        }
        return true;
    }

    private async Task LoadAsync()
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        StatusText = Loc.T("Lettura dei programmi in avvio…", "Reading startup programs…");
        try
        {
            try
            {
                var (voci, boot, cambi, _, tolte, sette, quadro) = await Task.Run(() =>
                {
                    List<StartupItem> tutte = _service.TutteLeVoci();
                    int spente = tutte.Count(v => !v.Attivo);
                    foreach (StartupItem v in tutte)
                    {
                        v.RiconosciSistema();
                    }
                    foreach (StartupItem v in tutte)
                    {
                        // Reading IconSource here, on the background thread, loads each icon
                        // before the list reaches the interface.
                        _ = v.IconSource;
                    }
                    List<DiarioPoint> punti;
                    try
                    {
                        // If the diary can't be read, the page treats it as having no points. The
                        // boot charts stay empty, but the startup list still loads.
                        punti = _diario.Load();
                    }
                    catch
                    {
                        punti = new();
                    }
                    var serie = AvvioStorico.SerieBoot(punti, 30);
                    var cambiamenti = AvvioStorico.Cambiamenti(punti, 4);
                    var settimana = AvvioStorico.SerieSetteGiorni(punti, DateTime.Now, AltezzaGrafico);
                    var quadroLetto = AvvioStorico.Accensione(punti, DateTime.Now);
                    List<StartupItem> disattivate;
                    try
                    {
                        // A failure reading the disabled items gives an empty "Removed by
                        // BraleTra" list instead of failing the whole read.
                        disattivate = _service.GetDisabledItems();
                    }
                    catch
                    {
                        disattivate = new();
                    }
                    try
                    {
                        List<VoceRitardoAvvio> ritardi = ContoAccensione.Riassumi(_eventi.LeggiRitardiAvvio(60, 30), 100);
                        // Only entries of the "avvio" phase are counted. NotaCosto uses the count
                        // to tell "nothing recorded yet" apart from "recorded, but none of these
                        // programs".
                        _vociNelRegistro = ritardi.Count(v => v.Fase == "avvio");
                        foreach (StartupItem voce in tutte)
                        {
                            // A cost is attached only to enabled entries. Disabled ones keep an
                            // empty cost column.
                            if (!voce.Attivo)
                            {
                                continue;
                            }
                            VoceRitardoAvvio? costo = AvvioStorico.TrovaCosto(voce, ritardi);
                            if (costo is not null)
                            {
                                voce.CostoAvvioText = ContoAccensione.Secondi(costo.Secondi);
                                voce.CostoAvvioDettaglio = costo.Episodi <= 1
                                    ? Loc.T("su 1 accensione", "over 1 boot")
                                    : Loc.T("su {0} accensioni", "over {0} boots", costo.Episodi);
                                // At 3 seconds or more an entry is marked heavy, for example 3.0
                                // is heavy and 2.9 is not.
                                voce.CostoAvvioPesante = costo.Secondi >= SecondiPesanti;
                                voce.CostoAvvioSecondi = costo.Secondi;
                                voce.CostoAvvioAccensioni = costo.Episodi;
                            }
                        }
                    }
                    catch
                    {
                        // Senza il registro eventi la colonna del costo resta vuota e NotaCosto lo spiega.
                    }
                    return (tutte, serie, cambiamenti, spente, disattivate, settimana, quadroLetto);
                });

                Eccezioni eccezioni = Eccezioni.Correnti;
                foreach (StartupItem v in voci)
                {
                    // The "always keep at startup" marks are applied before the signature, so a
                    // change of mark alone also counts as a change.
                    v.Protetto = eccezioni.SempreAllAvvio(v);
                }
                // The new entries are sorted with the current order before the signature, so their
                // order matches Items, which is always shown sorted.
                string firma = FirmaDellaLettura(Ordina(voci).Cast<object>().Concat(tolte).Concat(boot).Concat(cambi).Concat(sette));
                // An empty Items never counts as equal, so the first read always fills the lists.
                bool uguale = Items.Count > 0 && string.Equals(firma,
                    FirmaDellaLettura(Items.Cast<object>().Concat(TolteDaBraleTra).Concat(BootBars).Concat(Cambiamenti).Concat(SetteGiorni)),
                    StringComparison.Ordinal);

                if (!uguale)
                {
                    BootBars.Clear();
                    foreach (PuntoBoot p in boot)
                    {
                        BootBars.Add(p);
                    }
                }
                // The flags and texts below are set even when the lists are unchanged, because
                // they don't come from the signature alone.
                HasBoot = boot.Count > 0;
                HaGraficoAccensione = boot.Count >= 2;
                // The last point of the series is the most recent boot. -1 means no boot has been
                // measured.
                SecondiUltimaAccensione = boot.Count > 0 ? boot[boot.Count - 1].Secondi : -1;
                if (HasBoot)
                {
                    BootUltimoText = AvvioStorico.FormattaDurata(boot[boot.Count - 1].Secondi);
                    BootRangeText = boot.Count == 1
                        ? Loc.T("1 giorno con misura", "1 day measured")
                        : Loc.T("{0} giorni con misura", "{0} days measured", boot.Count);
                    // A null delta means there aren't yet enough measurements to compare medians.
                    double? delta = AvvioStorico.DeltaMedianeSecondi(boot);
                    if (delta is null)
                    {
                        BootDeltaText = Loc.T("misure in raccolta", "collecting measurements");
                        BootDeltaStato = "";
                    }
                    else if (AvvioStorico.DeltaSignificativo(delta.Value, boot[0].Secondi))
                    {
                        BootDeltaText = AvvioStorico.FormattaDelta(delta.Value) + Loc.T(" rispetto alle prime misure (mediane)", " vs the first measurements (medians)");
                        BootDeltaStato = delta.Value > 0 ? "peggio" : "meglio";
                    }
                    else
                    {
                        BootDeltaText = Loc.T("stabile (mediane: {0})", "stable (medians: {0})", AvvioStorico.FormattaDelta(delta.Value));
                        BootDeltaStato = "stabile";
                    }
                }
                else
                {
                    BootUltimoText = "";
                    BootRangeText = "";
                    BootDeltaText = "";
                    BootDeltaStato = "";
                }

                if (!uguale)
                {
                    Cambiamenti.Clear();
                    foreach (CambioAvvio c in cambi)
                    {
                        Cambiamenti.Add(c);
                    }
                }
                HasCambiamenti = cambi.Count > 0;

                if (!uguale)
                {
                    SetteGiorni.Clear();
                    foreach (PuntoBoot p in sette)
                    {
                        SetteGiorni.Add(p);
                    }
                }
                GiorniMisurati = sette.Count(p => p.Misurato);
                MostraIlQuadroDellAccensione(quadro, DateTime.Today);
                // This is the date of the last boot in the diary, used as a "yyyy-MM-dd" string by
                // FraseDellaFascia. If it can't be parsed there, the band simply leaves the date
                // out.
                _ultimaAccensione = boot.Count > 0 ? boot[boot.Count - 1].Date : "";

                if (!uguale)
                {
                    TolteDaBraleTra.Clear();
                    foreach (StartupItem v in tolte)
                    {
                        TolteDaBraleTra.Add(v);
                    }
                }

                // The selection is saved before Items is replaced, because the new entries are
                // different objects.
                StartupItem? primaScelta = SelectedItem;
                string? rigaPrima = SelectedRiga?.Identita;
                if (!uguale)
                {
                    Items.Clear();
                    foreach (StartupItem v in voci)
                    {
                        Items.Add(v);
                    }
                }
                CostoDisponibile = Items.Any(i => !string.IsNullOrWhiteSpace(i.CostoAvvioText));
                OnPropertyChanged(nameof(QuantiDiSistema));
                OnPropertyChanged(nameof(QuantiDiSistemaTesto));
                OnPropertyChanged(nameof(QuantiDellUtente));
                OnPropertyChanged(nameof(NotaElenco));
                // With no measured cost anywhere, sorting by cost would leave only the name
                // tie-break. The page switches to name, ascending.
                if (!CostoDisponibile && string.Equals(_ordinePer, "costo", StringComparison.Ordinal))
                {
                    Ordine.Riprendi("nome,su");
                }
                if (!uguale)
                {
                    RiordinaElenco();
                }

                // After a removal, this finds any removed entry that has already written itself
                // back. The warning then replaces the success message.
                string ritorno = FraseDelRitornoFra(_ultimiTolti, Items);
                if (ritorno.Length > 0)
                {
                    PrimaDopoEsito = null;
                    StatusText = EsitoAzione = ritorno;
                    _ultimiTolti = null;
                }

                // The same row is looked for first. Failing that, the entry is matched by name,
                // ignoring case, because it is a new object after the reread.
                RigaAvvio? riga = rigaPrima is null ? null : Righe.FirstOrDefault(r => r.Identita == rigaPrima);
                if (riga is not null)
                {
                    SelectedRiga = riga;
                }
                else if (primaScelta is not null)
                {
                    foreach (StartupItem v in Items)
                    {
                        if (string.Equals(v.Name, primaScelta.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            SelectedItem = v;
                            break;
                        }
                    }
                }

                StatusText = FraseAccantoAlNumero(QuantiPartonoDavvero, QuantiDellUtente, QuantiDisattivati);
                OnPropertyChanged(nameof(QuantiPartonoDavvero));
                OnPropertyChanged(nameof(DaAlleggerire));
                OnPropertyChanged(nameof(AlleggerisciTesto));
                OnPropertyChanged(nameof(SiPuoAlleggerire));
                NotificaLaFascia();
                LetturaRiuscita = true;
                // An error message from an earlier failed read is cleared once a read succeeds.
                // Setting EsitoAzione anywhere else also clears the flag.
                if (_esitoELErrore)
                {
                    EsitoAzione = "";
                    _esitoELErrore = false;
                }
            }
            catch (Exception ex)
            {
                // A failed read keeps the entries already shown. Only the band and the messages
                // say that the read failed.
                LetturaRiuscita = false;
                EsitoAzione = StatusText = MessaggioDiErrore.PerLUtente("avvio", "lettura", ex);
                _esitoELErrore = true;
            }
        }
        finally
        {
            IsBusy = false;
            HasLoaded = true;
            _ultimaLettura = DateTime.Now;
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(HasSelection));
        }
        // This runs after the finally, so the other programs' tasks and services are read even
        // when the main read failed, and without holding IsBusy.
        _ = CaricaAltriAsync();
    }

    #region Altri avvii: attivita pianificate e servizi di altri programmi
    internal void RifaiAltriProgrammi()
    {
        AltriProgrammi.Clear();
        foreach ((string nome, List<AltroAvvio> voci) in ProgrammiDellAvvio.RaggruppaAltri(AltriAvvii))
        {
            AltriProgrammi.Add(new GruppoAltri(nome, voci) { Aperto = _altriAperti.Contains(nome), FiltroAttivo = FiltroAttivo });
        }
    }

    public IRelayCommand<GruppoAltri> ApriChiudiAltriCommand => _apriChiudiAltriCommand ??= new(g =>
    {
        if (g is null || !g.HaPiuVoci)
        {
            return;
        }
        g.Aperto = !g.Aperto;
        if (g.Aperto)
        {
            _altriAperti.Add(g.Chiave);
        }
        else
        {
            _altriAperti.Remove(g.Chiave);
        }
    });

    public bool CorrispondeAltroGruppo(GruppoAltri? g)
        => g is not null && (FiltroElenco.Corrisponde(Filtro, g.Nome) || g.Voci.Any(CorrispondeAltro));

    public IAsyncRelayCommand<GruppoAltri> CambiaGruppoAltriCommand => _cambiaGruppoAltriCommand ??= new AsyncRelayCommand<GruppoAltri>(async g =>
    {
        if (g is null || !g.SiPuoCambiare)
        {
            return;
        }
        if (AltriInLettura)
        {
            Toast.Show(Loc.T("La pagina sta ancora leggendo l’elenco. Riprova fra un momento.", "The page is still reading the list: try again in a moment."), ToastKind.Info);
            return;
        }
        bool spegni = g.Spegne;
        if (spegni && !ConfermaSpegniGruppo(g))
        {
            EsitoAltri = EsitoAzione = Loc.T("{0} è rimasto com'era.", "{0} was left as it was.", g.Nome);
            return;
        }
        // When turning off, only entries that are on are taken, and when turning on only those
        // that are off. The total in the message counts only entries that really change.
        List<AltroAvvio> daCambiare = g.Cambiabili.Where(v => v.Acceso == spegni).ToList();
        (int riuscite, string primoErrore) = await Task.Run(() =>
        {
            int fatte = 0;
            string errore = "";
            foreach (AltroAvvio v in daCambiare)
            {
                // The second argument is the wanted state, so !spegni means "on" when turning back
                // on.
                if (_altri.Cambia(v, !spegni, out string perche))
                {
                    fatte++;
                }
                else if (errore.Length == 0)
                {
                    errore = perche;
                }
            }
            return (fatte, errore);
        });
        // The list is reread before the message, so the message sits on top of the state that was
        // just read.
        await CaricaAltriAsync();
        StatusText = EsitoAzione = EsitoAltri = FraseDelGruppoAltri(g.Nome, spegni, riuscite, daCambiare.Count, primoErrore);
    });

    internal static string FraseDelGruppoAltri(string nome, bool spegni, int riuscite, int totale, string primoErrore)
    {
        if (riuscite == totale)
        {
            return spegni
                ? Loc.N(totale, "{1}: la voce è spenta, non parte più da sola.", "{1}: le {0} voci sono spente, non partono più da sole.", "{1}: the entry is off, it no longer starts by itself.", "{1}: the {0} entries are off, they no longer start by themselves.", nome)
                : Loc.N(totale, "{1}: la voce è riaccesa, com’era.", "{1}: le {0} voci sono riaccese, com’erano.", "{1}: the entry is back on, as it was.", "{1}: the {0} entries are back on, as they were.", nome);
        }
        return (spegni
            ? Loc.N(riuscite, "{1}: spenta 1 voce su {2}. {3}", "{1}: spente {0} voci su {2}. {3}", "{1}: 1 of {2} entries turned off. {3}", "{1}: {0} of {2} entries turned off. {3}", nome, totale, primoErrore)
            : Loc.N(riuscite, "{1}: riaccesa 1 voce su {2}. {3}", "{1}: riaccese {0} voci su {2}. {3}", "{1}: 1 of {2} entries turned back on. {3}", "{1}: {0} of {2} entries turned back on. {3}", nome, totale, primoErrore)).TrimEnd();
    }

    public bool HaAltriAvvii => AltriAvvii.Count > 0;

    public bool AltriInLettura
    {
        get => _altriInLettura;
        private set => SetProperty(ref _altriInLettura, value);
    }

    public string NotaAltri => NotaDegliAltri(AltriAvvii);

    internal static string NotaDegliAltri(IReadOnlyCollection<AltroAvvio> voci)
    {
        if (voci.Count == 0)
        {
            return Loc.T("Nessuna attività pianificata o servizio di altri programmi.", "No scheduled task or service from other programs.");
        }
        int programmi = ProgrammiDellAvvio.RaggruppaAltri(voci).Count;
        // Each entry falls into exactly one count: on-demand, off, on but orphaned, or on. For
        // example 10 entries with 2 on-demand, 3 off and 1 orphan give 4 on.
        int accese = voci.Count(a => a.Acceso && !a.Orfana && !a.SoloARichiesta);
        int spente = voci.Count(a => !a.Acceso && !a.SoloARichiesta);
        int orfane = voci.Count(a => a.Acceso && a.Orfana && !a.SoloARichiesta);
        int aRichiesta = voci.Count(a => a.SoloARichiesta);
        var parti = new List<string>
        {
            Loc.N(programmi, "1 programma", "{0} programmi", "1 program", "{0} programs"),
            Loc.N(voci.Count, "1 voce", "{0} voci", "1 entry", "{0} entries"),
            Loc.N(accese, "1 accesa", "{0} accese", "1 on", "{0} on"),
            Loc.N(spente, "1 spenta", "{0} spente", "1 off", "{0} off"),
        };
        if (aRichiesta > 0)
        {
            parti.Add(Loc.N(aRichiesta, "1 solo a richiesta", "{0} solo a richiesta", "1 on demand only", "{0} on demand only"));
        }
        if (orfane > 0)
        {
            parti.Add(Loc.N(orfane, "1 orfana", "{0} orfane", "1 orphan", "{0} orphans"));
        }
        return string.Join(" · ", parti);
    }

    public static string NotaAltriRegola => Loc.T("Quelli di Windows non sono in elenco. Antivirus, driver e BraleTra si vedono ma non si toccano; una voce orfana punta a un programma che non c’è più.", "Windows ones aren't listed. Antivirus, drivers and BraleTra are shown but not touched; an orphan entry points to a program that is gone.");

    public string EsitoAltri
    {
        get => _esitoAltri;
        private set => SetProperty(ref _esitoAltri, value);
    }

    internal async Task CaricaAltriAsync()
    {
        if (AltriInLettura)
        {
            return;
        }
        AltriInLettura = true;
        try
        {
            List<AltroAvvio> letti = await Task.Run(() => _altri.Leggi());
            // On-demand entries go last, protected ones after the changeable ones, then by type
            // and name. The groups are rebuilt only if this list changed.
            if (RifaiSeDiverso(AltriAvvii, letti
                    .OrderBy(a => a.SoloARichiesta)
                    .ThenBy(a => a.Protetto)
                    .ThenBy(a => a.Tipo)
                    .ThenBy(a => a.Nome, StringComparer.CurrentCultureIgnoreCase)))
            {
                RifaiAltriProgrammi();
            }
        }
        catch (Exception ex)
        {
            Log.Warn("avvio", "altri avvii: " + ex.Message);
        }
        finally
        {
            AltriInLettura = false;
            OnPropertyChanged(nameof(HaAltriAvvii));
            OnPropertyChanged(nameof(NotaAltri));
            // The real-boot panel is refreshed after every read of the other programs, including
            // one that failed.
            AvvioReale.AggiornaAsync();
        }
    }

    public IAsyncRelayCommand<AltroAvvio> CambiaAltroCommand => _cambiaAltroCommand ??= new AsyncRelayCommand<AltroAvvio>(async v =>
    {
        if (v is null || v.Protetto)
        {
            return;
        }
        if (AltriInLettura)
        {
            Toast.Show(Loc.T("La pagina sta ancora leggendo l’elenco. Riprova fra un momento.", "The page is still reading the list: try again in a moment."), ToastKind.Info);
            return;
        }
        bool accendi = !v.Acceso;
        // Only turning off asks first. Turning back on is done without a question.
        if (!accendi && !ConfermaSpegniAltro(v))
        {
            EsitoAltri = EsitoAzione = Loc.T("{0} è rimasto com'era.", "{0} was left as it was.", v.Nome);
            return;
        }
        string msg = "";
        // The service's message is shown whether or not the change worked.
        await Task.Run(() => _altri.Cambia(v, accendi, out msg));
        await CaricaAltriAsync();
        StatusText = EsitoAzione = EsitoAltri = msg;
    });
    #endregion

    public string EsitoAzione
    {
        get => _esitoAzione;
        // Any new result message means an earlier read error is no longer the one on screen, so
        // LoadAsync won't clear the new message.
        private set { if (SetProperty(ref _esitoAzione, value)) _esitoELErrore = false; }
    }

    public int GiorniMisurati { get => _giorniMisurati; private set { if (SetProperty(ref _giorniMisurati, value)) OnPropertyChanged(nameof(GiorniMisuratiText)); } }
    public string GiorniMisuratiText => Loc.N(GiorniMisurati,
        "1 giorno misurato su 7",
        "{0} giorni misurati su 7",
        "1 day measured out of 7",
        "{0} days measured out of 7");
    public bool HaSetteGiorni => GiorniMisurati > 0;

    #region Accensione reale, dal registro di Windows
    public bool HaAccensione => RigheAccensione.Count > 0;
    public string UltimaAccensioneTesto { get => _ultimaAccensioneTesto; private set => SetProperty(ref _ultimaAccensioneTesto, value); }
    public string GiudizioAccensione { get => _giudizioAccensione; private set => SetProperty(ref _giudizioAccensione, value); }
    public string LivelloAccensione { get => _livelloAccensione; private set => SetProperty(ref _livelloAccensione, value); }
    public string FraseAccensione { get => _fraseAccensione; private set => SetProperty(ref _fraseAccensione, value); }

    public double?[] ColonneAccensione
    {
        get => _colonneAccensione;
        private set
        {
            if (SetProperty(ref _colonneAccensione, value))
            {
                OnPropertyChanged(nameof(HaColonneAccensione));
                OnPropertyChanged(nameof(NomeColonneAccensione));
            }
        }
    }

    public double SolitoAccensione
    {
        get => _solitoAccensione;
        private set => SetProperty(ref _solitoAccensione, value);
    }

    public bool HaColonneAccensione => GraficoNelTempo.AbbastanzaDati(ColonneAccensione);

    public string TitoloColonneAccensione => Loc.N(ColonneAccensione.Length,
        "L'ultima accensione misurata",
        "Le ultime {0} accensioni misurate",
        "The last measured startup",
        "The last {0} measured startups");

    public string NomeColonneAccensione => ColonneAccensione.Length != 0
        ? Loc.T("{0}: da {1} a {2}", "{0}: from {1} to {2}", TitoloColonneAccensione,
            AvvioStorico.FormattaDurata(ColonneAccensione[0].GetValueOrDefault()),
            AvvioStorico.FormattaDurata(ColonneAccensione[ColonneAccensione.Length - 1].GetValueOrDefault()))
        : "";

    /// <summary>Le accensioni misurate, la piu' vecchia per prima, al massimo ColonneMassime, in secondi tondi.</summary>
    internal static double?[] ColonneDellAccensione(IEnumerable<PuntoBoot>? serie) =>
        (serie ?? Enumerable.Empty<PuntoBoot>())
            .Where(p => p is not null && p.Secondi > 0)
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .TakeLast(ColonneMassime)
            .Select(p => (double?)Math.Round(p.Secondi))
            .ToArray();

    private void MostraIlQuadroDellAccensione(QuadroAccensione q, DateTime oggi)
    {
        double?[] colonne = ColonneDellAccensione(q?.Righe);
        // A new array that holds the same values doesn't replace the property, so the chart isn't
        // redrawn for nothing.
        if (!colonne.SequenceEqual(ColonneAccensione))
        {
            ColonneAccensione = colonne;
        }
        SolitoAccensione = q?.Solito ?? double.NaN;
        OnPropertyChanged(nameof(TitoloColonneAccensione));
        RifaiSeDiverso(RigheAccensione, q.Righe);
        OnPropertyChanged(nameof(HaAccensione));
        (string ultima, string giudizio, string livello, string frase) = ParoleDellAccensione(q, oggi);
        UltimaAccensioneTesto = ultima;
        GiudizioAccensione = giudizio;
        LivelloAccensione = livello;
        FraseAccensione = frase;
    }

    internal static (string, string, string, string) ParoleDellAccensione(QuadroAccensione? q, DateTime oggi)
    {
        if (q?.Ultima is null)
        {
            return ("", "", "", "");
        }
        string durata = AvvioStorico.FormattaDurata(q.Ultima.Secondi);
        (string giudizio, string livello) = q.Verso switch
        {
            AvvioStorico.VersoDelSolito.PiuVeloce => (Loc.T("più veloce del solito", "faster than usual"), "ok"),
            AvvioStorico.VersoDelSolito.ComeAlSolito => (Loc.T("come al solito", "as usual"), "ok"),
            AvvioStorico.VersoDelSolito.PiuLenta => (Loc.T("più lenta del solito", "slower than usual"), "da-guardare"),
            _ => ("", ""),
        };
        string quando = "";
        // If the date can't be parsed, data stays default. "quando" is then empty and the boot is
        // never treated as old.
        if (DateTime.TryParseExact(q.Ultima.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data))
        {
            if (data.Date == oggi.Date)
            {
                quando = Loc.T("di oggi", "from today");
            }
            else if (data.Date == oggi.Date.AddDays(-1))
            {
                quando = Loc.T("di ieri", "from yesterday");
            }
            else
            {
                quando = Loc.T("del {0}", "from {0}", data.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate));
            }
        }
        string frase = Loc.T("L'ultima accensione misurata è {0}.", "The last measured startup is {0}.", quando);
        // Older than six days before today means outside the 7-day window. With today the 10th, a
        // boot on the 3rd is old and one on the 4th is not.
        bool vecchia = data != default && data.Date < oggi.Date.AddDays(-6);
        frase += vecchia
            ? " " + Loc.T("Negli ultimi 7 giorni Windows non ne ha registrate altre.", "In the last 7 days Windows hasn't recorded any other.")
            : q.Solito.HasValue
                ? " " + Loc.N(q.Righe.Count, "", "Di solito ci mette {1} (il valore di mezzo delle ultime {0} misure).", "", "It usually takes {1} (the median of the last {0} measurements).", AvvioStorico.FormattaDurata(q.Solito.Value))
                : " " + Loc.T("Serve un'altra accensione misurata per sapere qual è il solito.", "One more measured startup is needed to know what is usual.");
        return (durata, giudizio, livello, frase);
    }
    #endregion

    #region Tolti da BraleTra e fascia in cima
    public int QuantiTolti => TolteRaggruppate.Count;
    public bool HaTolti => TolteDaBraleTra.Count > 0;
    public int QuantiDisattivati => ProgrammiDellAvvio.Programmi(Items).Count(p => !p.Parte);

    private void RifaiTolti()
    {
        TolteRaggruppate.Clear();
        foreach (ProgrammaDiAvvio p in ProgrammiDellAvvio.Programmi(TolteDaBraleTra))
        {
            TolteRaggruppate.Add(p);
        }
        OnPropertyChanged(nameof(QuantiTolti));
        OnPropertyChanged(nameof(ParolaTolti));
        OnPropertyChanged(nameof(HaTolti));
    }

    internal static string ParolaToltiPer(int n) => n == 1
        ? Loc.T("tolto da BraleTra", "removed by BraleTra")
        : Loc.T("tolti da BraleTra", "removed by BraleTra");

    public string ParolaTolti => ParolaToltiPer(QuantiTolti);
    public string ParolaDisattivati => QuantiDisattivati == 1 ? Loc.T("spento", "off") : Loc.T("spenti", "off");

    public string TitoloFascia => HasBoot
        ? Loc.T("Accensione in {0}", "Startup in {0}", BootUltimoText)
        : Loc.T("Cosa parte con Windows", "What starts with Windows");

    public string TestoFascia => LetturaRiuscita
        ? FraseDellaFascia(_ultimaAccensione, DateTime.Now, QuantiPartonoDavvero,
            ProgrammiDellAvvio.Programmi(Items).Count(p => p.Voci.Any(v => v.Attivo && !v.DiSistema)))
        : Loc.T("l’elenco non si è potuto leggere: il motivo è scritto sotto la tabella", "the list couldn't be read: the reason is written below the table");

    internal static string FraseDellaFascia(string? dataUltima, DateTime adesso, int partono, int programmiCheSiPossonoTogliere)
    {
        string accensione = "";
        if (DateTime.TryParseExact(dataUltima ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime quando))
        {
            accensione = Loc.T("Ultima accensione, {0}", "Last startup, {0}", RipristinoStorico.Eta(quando, adesso)) + " · ";
        }
        string fascia = partono == 0
            ? Loc.T("nessun programma parte con Windows", "no program starts with Windows")
            : programmiCheSiPossonoTogliere == 0
                ? Loc.T("all’avvio solo componenti di Windows: niente da togliere", "only Windows components at startup: nothing to remove")
                : Loc.N(programmiCheSiPossonoTogliere, "all’avvio c’è 1 programma che si può togliere", "all’avvio ci sono {0} programmi che si possono togliere", "1 program at startup you can remove", "{0} programs at startup you can remove");
        return accensione + fascia;
    }

    private void NotificaLaFascia()
    {
        foreach (string n in new[] { nameof(TitoloFascia), nameof(TestoFascia), nameof(QuantiTolti), "ParolaTolti", nameof(HaTolti), nameof(QuantiDisattivati), "ParolaDisattivati", nameof(HaSetteGiorni) })
        {
            OnPropertyChanged(n);
        }
    }
    #endregion

    private IAsyncRelayCommand<object>? _rimettiCommand;

    #region Rimetti un programma o una voce
    /// <summary>
    /// Rimette all'avvio un programma intero o una sua voce. Non chiede nulla: e' il contrario di
    /// un togli, che la domanda l'ha gia' fatta.
    /// </summary>
    [SenzaDomanda(SenzaDomandaAttribute.Perche.Annullo, "")]
    public IAsyncRelayCommand<object> RimettiCommand => _rimettiCommand ??= new AsyncRelayCommand<object>(async scelto =>
    {
        var programma = scelto as ProgrammaDiAvvio;
        // Un programma con una sola voce si rimette come quella voce.
        StartupItem? voce = scelto as StartupItem ?? (programma is { HaPiuVoci: false } ? programma.Principale : null);
        if (voce is null && programma is null)
        {
            return;
        }
        if (IsBusy)
        {
            Toast.Show(Loc.T("La pagina sta ancora leggendo l’elenco. Riprova fra un momento.", "The page is still reading the list: try again in a moment."), ToastKind.Info);
            return;
        }

        if (voce is not null)
        {
            string messaggio = "";
            bool fatto = await Task.Run(() => _service.RestoreStartupItem(voce, out messaggio));
            // The reread refreshes the arrows, the dots, the counter and the right-hand column
            // before the result is shown.
            await LoadAsync(); // Le frecce, i pallini, il contatore e la colonna di destra
            string frase = fatto
                ? Loc.T("{0} rimesso all’avvio: parte con Windows dal prossimo accesso.", "{0} put back at startup: it starts with Windows from your next sign-in.", voce.NomeVisibile)
                : messaggio;
            StatusText = EsitoAzione = frase;
            return;
        }

        // Orphaned entries are skipped when putting a whole program back.
        List<StartupItem> daRimettere = programma!.Voci.Where(v => !v.Orfana).ToList();
        (int riuscite, string primoErrore) = await Task.Run(() =>
        {
            int riuscite = 0;
            string primoErrore = "";
            foreach (StartupItem v in daRimettere)
            {
                string perche = "";
                if (_service.RestoreStartupItem(v, out perche))
                {
                    riuscite++;
                }
                else if (primoErrore.Length == 0)
                {
                    primoErrore = perche;
                }
            }
            return (riuscite, primoErrore);
        });
        await LoadAsync();
        StatusText = EsitoAzione = FraseDelRimetti(programma.Nome, riuscite, programma.Quante, primoErrore);
    });

    internal static string FraseDelRimetti(string nome, int riuscite, int totale, string primoErrore)
    {
        if (riuscite == totale)
        {
            return Loc.N(totale,
                "{1} rimesso all’avvio: parte con Windows dal prossimo accesso.",
                "{1} rimesso all’avvio: le sue {0} voci partono con Windows dal prossimo accesso.",
                "{1} put back at startup: it starts with Windows from your next sign-in.",
                "{1} put back at startup: its {0} entries start with Windows from your next sign-in.", nome);
        }
        if (riuscite == 0)
        {
            return primoErrore.Length > 0 ? primoErrore : Loc.T("{0} non è stato rimesso all’avvio.", "{0} wasn't put back at startup.", nome);
        }
        return Loc.N(riuscite,
            "{1}: rimessa all’avvio 1 voce su {2}. {3}",
            "{1}: rimesse all’avvio {0} voci su {2}. {3}",
            "{1}: 1 of {2} entries put back at startup. {3}",
            "{1}: {0} of {2} entries put back at startup. {3}", nome, totale, primoErrore).TrimEnd();
    }
    #endregion

    #region Disattiva la voce scelta e ricontrolla
    internal static TimeSpan RitardoDelRicontrollo = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Dopo un togli si rilegge ancora una volta fra poco: alcuni programmi riscrivono la loro voce
    /// appena tolta, e FraseDelRitornoFra lo dice.
    /// </summary>
    private async Task RicontrollaFraPocoAsync()
    {
        try
        {
            await Task.Delay(RitardoDelRicontrollo);
            // The recheck runs only if no return has been seen yet and the page is free. A reread
            // that finds a returned entry sets _ultimiTolti to null, so the warning is shown only
            // once.
            if (_ultimiTolti is not null && !IsBusy)
            {
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Warn("avvio", "ricontrollo dopo il togli: " + ex.Message);
        }
    }

    internal static string FraseDelRitorno((StartupLocation, string)? tolto, IEnumerable<StartupItem> voci)
        => FraseDelRitornoFra(tolto.HasValue ? new List<(StartupLocation, string)> { tolto.Value } : null, voci);

    internal static string FraseDelRitornoFra(IReadOnlyCollection<(StartupLocation, string)>? tolti, IEnumerable<StartupItem> voci)
    {
        if (tolti is null || tolti.Count == 0)
        {
            return "";
        }
        StartupItem? tornato = voci.FirstOrDefault(i => i.RimessoDaSolo
            && tolti.Any(t => i.Location == t.Item1 && string.Equals(i.Name, t.Item2, StringComparison.OrdinalIgnoreCase)));
        if (tornato is null)
        {
            return "";
        }
        return Loc.T("{0} si è rimesso all’avvio da solo subito dopo essere stato tolto: il programma riscrive la sua voce. Togliendolo di nuovo si spegne come fa Gestione attività, così resta scritta e il programma non la riscrive.", "{0} put itself back at startup right after being removed: the program writes its entry again. Removing it again turns it off the way Task Manager does, so the entry stays written and the program does not write it again.", tornato.NomeVisibile);
    }

    private async Task DisableSelectedAsync()
    {
        if (SelectedRiga?.EIntestazione ?? false)
        {
            await TogliProgrammaAsync(SelectedRiga.Programma);
            return;
        }
        StartupItem? scelto = SelectedItem;
        if (scelto is null)
        {
            StatusText = Loc.T("Scegli prima un programma dall'elenco.", "Choose a program from the list first.");
            return;
        }
        if (!scelto.Attivo)
        {
            StatusText = Loc.T("{0} è già disattivato: non parte con Windows.", "{0} is already disabled: it doesn't start with Windows.", scelto.NomeVisibile);
            return;
        }
        bool protetto = scelto.Protetto;
        // Non-system entries get one question, the stronger one if marked "always keep". System
        // entries skip it and get only ConfermaSistema below.
        if (!scelto.DiSistema && !(protetto ? ConfermaProtetto(scelto) : ConfermaDisattiva(scelto)))
        {
            StatusText = EsitoAzione = Loc.T("{0} è rimasto com'era.", "{0} was left as it was.", scelto.NomeVisibile);
            return;
        }
        if (scelto.DiSistema && !ConfermaSistema(scelto))
        {
            StatusText = EsitoAzione = Loc.T("{0} è rimasto com'era.", "{0} was left as it was.", scelto.NomeVisibile);
            return;
        }

        // Store startup tasks take their own path with their own failure message, which points to
        // the Windows settings page.
        if (scelto.Location == StartupLocation.StoreStartupTask)
        {
            IsBusy = true;
            try
            {
                string perche = "";
                if (!await Task.Run(() => _service.SpegniCompitoDelloStore(scelto, out perche)))
                {
                    StatusText = EsitoAzione = Loc.T("{0} non è stato disattivato. {1} Si può fare da Impostazioni di Windows → App → Avvio.", "{0} couldn't be disabled. {1} You can do it in Windows Settings → Apps → Startup.", scelto.NomeVisibile, perche);
                    return;
                }
                // The "always keep" mark is removed before the reread, so the reloaded entry
                // doesn't show the mark again.
                string piuEccezione = protetto ? TogliLEccezioneDopo(scelto, Eccezioni.Correnti) : "";
                // LoadAsync does nothing while IsBusy is true, so the page is freed before the
                // reread.
                IsBusy = false;
                await LoadAsync();
                StatusText = EsitoAzione = Loc.T("{0} tolto dall’avvio: non partirà più con Windows dal prossimo accesso. Lo trovi in “Tolti da BraleTra”.", "{0} removed from startup: it won't start with Windows from your next sign-in. You find it under “Removed by BraleTra”.", scelto.NomeVisibile) + piuEccezione;
            }
            finally
            {
                IsBusy = false;
            }
            return;
        }

        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        PrimaDopoEsito = null;
        try
        {
            // The count, name and measured cost are taken before disabling, because the reread
            // replaces the entry objects.
            int programmiPrima = QuantiPartonoDavvero;
            string nome = scelto.Name;
            double secondiTolti = scelto.CostoAvvioSecondi;
            int accensioniMisurate = scelto.CostoAvvioAccensioni;
            // The entry's program is found now, so that after the reread the page can tell whether
            // that program still starts through another entry.
            ProgrammaDiAvvio? suo = ProgrammiDellAvvio.Programmi(Items).FirstOrDefault(p => p.Voci.Contains(scelto));
            string message = "";
            bool fatto = await Task.Run(() => _service.DisableStartupItem(scelto, out message));
            StatusText = EsitoAzione = message;
            if (!fatto)
            {
                return;
            }
            if (protetto)
            {
                message += TogliLEccezioneDopo(scelto, Eccezioni.Correnti);
            }
            SelectedItem = null;
            IsBusy = false;
            // Set before the reread, like in TogliProgrammaAsync. A null afterwards means the
            // entry has already come back by itself.
            _ultimiTolti = new List<(StartupLocation, string)> { (scelto.Location, scelto.Name) };
            await LoadAsync();
            if (_ultimiTolti is not null)
            {
                EsitoAzione = message;
                // Only for programs with several entries: if the same program still starts, the
                // message says so and no before/after card is shown, since the startup count may
                // not have dropped.
                ProgrammaDiAvvio? ancora = suo is null || !suo.HaPiuVoci
                    ? null
                    : ProgrammiDellAvvio.Programmi(Items).FirstOrDefault(p => p.Chiave == suo.Chiave && p.Parte);
                if (ancora is not null)
                {
                    EsitoAzione = message + " " + FraseDelProgrammaCheParteAncora(suo!.Nome, ancora.QuanteAccese);
                    PrimaDopoEsito = null;
                }
                else
                {
                    PrimaDopoEsito = PrimaDopo.DaAvvio(programmiPrima, QuantiPartonoDavvero, nome, secondiTolti, accensioniMisurate);
                }
                _ = RicontrollaFraPocoAsync();
            }
        }
        catch (Exception ex)
        {
            StatusText = EsitoAzione = MessaggioDiErrore.PerLUtente("avvio", "la disattivazione", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
    #endregion
}
