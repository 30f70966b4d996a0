/*
 * Measures how much each Windows startup item weighs on the last boot, using event logs, boot
 * snapshots and recorded remedies, and lets the user apply or undo a remedy. AggiornaAsync copies
 * the page's lists and the current time, runs the read and the weighing on a worker thread, then
 * calls Mostra back on the calling context to refill the observable lists. RimediaAsync and
 * RimettiAsync act through the page view model or AltriAvviiService, share the InCorso flag so
 * only one action runs at a time, record a successful remedy and then reload. Reading, clock,
 * confirmation and restore point are delegate fields so they can be replaced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Runtime.CompilerServices;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>
/// Quanto pesa sull'accensione ogni cosa che parte con Windows, letto dagli eventi dell'ultimo avvio, con i
/// rimedi possibili e la prova del loro effetto.
/// </summary>
public class AccensioneRealeViewModel : ObservableObject
{
    /// <summary>
    /// Source of the startup entries and other startups, and the object that actually removes
    /// programs and toggles tasks.
    /// </summary>
    private readonly StartupViewModel _pagina;
    private readonly EventLogService _eventi;
    private readonly AltriAvviiService _altri;

    /// <summary>Quanto vecchia può essere la foto da mettere a confronto coi tempi letti adesso.</summary>
    public const int GiorniDellaFoto = 7;

    /// <summary>Letture vere — sostituibili nei test.</summary>
    internal Func<LetturaAvvioReale> Leggi;
    /// <summary>
    /// Clock used both for the age of the snapshot and for the time stamped on a recorded remedy.
    /// </summary>
    internal Func<DateTime> Adesso = () => DateTime.Now;
    /// <summary>
    /// Returning false makes RimediaAsync leave the service untouched, with no restore point,
    /// record or reload.
    /// </summary>
    internal Func<AltroAvvio, bool> ConfermaRitarda = v => DangerGate.Confirm(
        Loc.T("Far partire {0} dopo l’accensione?", "Start {0} after boot?", v.Nome),
        Loc.T("Il servizio resta acceso: parte da solo un paio di minuti dopo l’accensione, e Windows non lo aspetta più. Il programma che lo usa lo trova lo stesso. Con “Rimetti com’era” torna a partire subito.",
              "The service stays on: it starts by itself a couple of minutes after boot, and Windows no longer waits for it. The program that uses it still finds it. “Put back as it was” makes it start right away again.")
            + " " + DangerGate.FraseDelPuntoPrima(
                Loc.T("Prima viene creato un punto di ripristino.", "A restore point is created first.")),
        true, Loc.T("Fai partire dopo", "Start it later"));

    /// <summary>
    /// Returns a note to add to the outcome. It is empty under automated tests, the restore point's
    /// own note on success, and otherwise a warning with the reason in brackets, trailing dots
    /// trimmed: a reason of "Disk full." becomes " (Disk full)".
    /// </summary>
    internal Func<string, string> PuntoPrima = descrizione =>
    {
        // Sotto le prove automatiche il punto di ripristino non si crea.
        if (global::BraleTra.Services.Recupero.AccessoAiDischi.SottoProveAutomatiche) return "";
        if (DangerGate.TryCreateRestorePoint(descrizione))
            return DangerGate.UltimaNotaPunto ?? "";
        var motivo = DangerGate.UltimoMotivoPuntoNonCreato ?? "";
        return Loc.T("Il punto di ripristino non è stato creato{0}: il servizio si rimette comunque con “Rimetti com’era”.",
                     "The restore point wasn’t created{0}: the service can still be put back with “Put back as it was”.",
                     motivo.Length > 0 ? " (" + motivo.TrimEnd('.') + ")" : "");
    };

    /// <summary>
    /// Mostra rebuilds all four lists on each load; the matching Ha… flags mirror whether each list
    /// is non-empty.
    /// </summary>
    public ObservableCollection<FaseAccensione> Fasi { get; } = new();
    public ObservableCollection<PesoAccensione> Pesi { get; } = new();
    public ObservableCollection<PesoAccensione> NonSiToccano { get; } = new();
    public ObservableCollection<ServizioFattoPartireDopo> FattiPartireDopo { get; } = new();

    private bool _letto, _haFasi, _haPesi, _haNonSiToccano, _haFattiPartireDopo, _inCorso;
    private string _titoloFasi = "", _notaFasi = "", _fraseSenzaPesi = "", _notaPesi = "";
    private string _provaTesto = "", _provaLivello = "", _esito = "", _esitoRimetti = "";
    /// <summary>
    /// Load generation: each AggiornaAsync takes a new number, and only the latest one may write to
    /// the page.
    /// </summary>
    private int _giro;
    private IAsyncRelayCommand<PesoAccensione>? _rimediaCommand;
    private IAsyncRelayCommand<ServizioFattoPartireDopo>? _rimettiCommand;

    public AccensioneRealeViewModel(StartupViewModel pagina, EventLogService eventi, AltriAvviiService altri)
    {
        _pagina = pagina;
        _eventi = eventi;
        _altri = altri;
        // Set here rather than in the field initializer, since an instance field initializer
        // cannot refer to an instance method.
        Leggi = LeggiDavvero;
    }

    /// <summary>
    /// Each source is read in its own try, so one failing source leaves only its part at the
    /// default instead of losing the whole reading.
    /// </summary>
    private LetturaAvvioReale LeggiDavvero()
    {
        var r = new LetturaAvvioReale();
        try { r.Accensioni = _eventi.LeggiAccensioni(30, 60); } catch { r.Accensioni = null; }

        try
        {
            // Only delays whose phase is exactly "avvio" (ordinal, case-sensitive) are summarised;
            // a null result from the service stays null.
            var ritardi = _eventi.LeggiRitardi(ContoAccensione.EventiDiAvvio, 120, 30);
            r.Ritardi = ritardi == null ? null
                : ContoAccensione.Riassumi(ritardi.Where(v => string.Equals(v.Fase, "avvio", StringComparison.Ordinal)),
                                           100);
        }
        catch { r.Ritardi = null; }

        try
        {
            r.TutteLeFoto = FotoAccensioneService.Leggi();
            // The snapshot used is the last entry of the list, or null when the list is empty.
            r.Foto = r.TutteLeFoto.LastOrDefault();
        }
        catch { }
        try { r.MillisecondiSchedaMadre = FotoAccensioneService.MillisecondiDellaSchedaMadre(); } catch { }
        try { r.Accesa = FotoAccensioneService.IstanteAccensione(); } catch { }
        try { r.ServiziRitardati = AltriAvviiService.ServiziRitardatiDaBraleTra(); } catch { }
        try { r.Rimedi = RimediDellAvvio.Leggi(); } catch { }
        return r;
    }

    #region Stato

    public bool Letto { get => _letto; private set => SetProperty(ref _letto, value); }
    public bool HaFasi { get => _haFasi; private set => SetProperty(ref _haFasi, value); }
    public bool HaPesi { get => _haPesi; private set => SetProperty(ref _haPesi, value); }
    public bool HaNonSiToccano { get => _haNonSiToccano; private set => SetProperty(ref _haNonSiToccano, value); }
    public bool HaFattiPartireDopo { get => _haFattiPartireDopo; private set => SetProperty(ref _haFattiPartireDopo, value); }
    /// <summary>
    /// Libero is computed, so its change is raised by hand, and only when InCorso really changed.
    /// </summary>
    public bool InCorso { get => _inCorso; private set { if (SetProperty(ref _inCorso, value)) OnPropertyChanged(nameof(Libero)); } }
    public bool Libero => !InCorso;

    public string TitoloFasi { get => _titoloFasi; private set => SetProperty(ref _titoloFasi, value); }
    public string NotaFasi { get => _notaFasi; private set => SetProperty(ref _notaFasi, value); }
    public string FraseSenzaPesi { get => _fraseSenzaPesi; private set => SetProperty(ref _fraseSenzaPesi, value); }
    public string NotaPesi { get => _notaPesi; private set => SetProperty(ref _notaPesi, value); }

    public string ProvaTesto { get => _provaTesto; private set => SetProperty(ref _provaTesto, value); }
    public string ProvaLivello { get => _provaLivello; private set => SetProperty(ref _provaLivello, value); }

    public string Esito { get => _esito; private set => SetProperty(ref _esito, value); }
    public string EsitoRimetti { get => _esitoRimetti; private set => SetProperty(ref _esitoRimetti, value); }

    #endregion

    #region Caricamento

    /// <summary>
    /// Legge gli eventi e calcola le cose da far vedere. Nessuna scrittura.
    /// </summary>
    public async Task AggiornaAsync()
    {
        // Incremented before any await, so a call started later always holds a higher number.
        int giro = ++_giro;
        // Lists, header seconds and time are copied on the calling thread, so the worker never
        // touches the page's live collections.
        var voci = _pagina.Items.ToList();
        var altri = _pagina.AltriAvvii.ToList();
        double testata = _pagina.SecondiUltimaAccensione;
        var adesso = Adesso();

        // A failure in reading or weighing is only logged; the lists already on screen stay as
        // they were.
        try
        {
            // ConfigureAwait(true) resumes on the calling context, which Mostra needs in order to
            // touch the bound collections.
            var (l, q) = await Task.Run(() =>
            {
                var letta = Leggi();
                var quadro = AccensioneReale.Pesi(
                    letta.Foto is { } f && (adesso - f.Accesa).TotalDays <= GiorniDellaFoto ? f : null,
                    letta.Ritardi, voci, altri,
                    ChiaveDelFile, ProgrammiDellAvvio.Chiave, FileDiWindows, MotivoDiSistema);
                return (letta, quadro);
            }).ConfigureAwait(true);

            if (giro != _giro) return;   // è arrivato un caricamento più recente
            Mostra(l, q, testata, voci, altri, adesso);
        }
        catch (Exception ex) { Log.Warn("avvio-reale", "lettura: " + ex.Message); }
    }

    /// <summary>
    /// Groups a file by its package key when it has one, otherwise by its program folder under the
    /// known roots.
    /// </summary>
    private static string ChiaveDelFile(string file)
    {
        var pacchetto = AccensioneReale.ChiaveDelPacchetto(file);
        return pacchetto.Length > 0 ? pacchetto
            : ProgrammiDellAvvio.CartellaDelProgramma(file, ProgrammiDellAvvio.CartellaWindows, ProgrammiDellAvvio.Radici);
    }

    /// <summary>
    /// A system-component reason wins when a path is known; otherwise items marked NonSiTocca get
    /// the generic protected phrase, and the rest get an empty string.
    /// </summary>
    private static string MotivoDiSistema(VoceRitardoAvvio v)
    {
        var motivo = v.Percorso.Length > 0
            ? ComponentiDiSistema.Motivo(v.Nome, v.Percorso, false) : "";
        if (motivo.Length > 0) return motivo;
        return v.NonSiTocca ? Loc.T("Protegge il computer o lo tiene in piedi: si lascia com’è.",
                                    "It protects the computer or keeps it running: it’s left as it is.") : "";
    }

    /// <summary>
    /// The backslash appended after trimming stops a sibling such as "C:\Windows2\a.exe" from
    /// matching "C:\Windows". An empty Windows folder or a null file gives false.
    /// </summary>
    private static bool FileDiWindows(string file)
    {
        var win = ProgrammiDellAvvio.CartellaWindows;
        return win.Length > 0 && (file ?? "").StartsWith(win.TrimEnd('\\') + "\\",
                                                         StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Mette in pagina il quadro: è toccare l'interfaccia che va fatto sul thread di sempre.</summary>
    internal void Mostra(LetturaAvvioReale l, QuadroPesi q, double secondiDellaTestata,
                         IReadOnlyList<StartupItem> voci, IReadOnlyList<AltroAvvio> altri, DateTime adesso)
    {
        // Il tempo della scheda madre si conta solo se la lettura è l'accensione più recente, e cade entro
        // mezz'ora dall'istante in cui il computer si è acceso.
        var testata = AccensioneReale.QuellaDellaTestata(l.Accensioni, secondiDellaTestata);
        var accensione = testata != null && l.Accensioni != null && l.Accensioni.Count > 0
            && ReferenceEquals(testata, l.Accensioni.OrderByDescending(a => a.Quando).First())
            && l.Accesa is { } accesa && testata.Quando >= accesa
            && (testata.Quando - accesa).TotalMinutes < 30;
        // When the boot does not qualify, -1 is passed in place of the motherboard milliseconds.
        var fasi = testata == null ? null
            : AccensioneReale.Fasi(testata.Xml, accensione ? l.MillisecondiSchedaMadre : -1, testata.Quando);

        Rifai(Fasi, fasi?.Fasi);
        HaFasi = Fasi.Count > 0;
        TitoloFasi = fasi == null ? ""
            : Loc.T("L’accensione di {0}, tratto per tratto",
                    "The {0} startup, stretch by stretch", AvvioStorico.FormattaDurata(fasi.TotaleSecondi));
        // The note appears only when at least one second passed before Windows started.
        NotaFasi = fasi == null || fasi.SecondiPrimaDiWindows < 1 ? ""
            : Loc.T("Prima che Windows parta, la scheda madre impiega altri {0} s: Windows non li conta nel suo tempo.",
                    "Before Windows starts, the motherboard takes another {0} s: Windows doesn’t count them in its time.",
                    ContoAccensione.Secondi(fasi.SecondiPrimaDiWindows));

        // Rows are split on HaRimedio, so each row lands in exactly one of the two lists.
        Rifai(Pesi, q.Righe.Where(r => r.HaRimedio));
        Rifai(NonSiToccano, q.Righe.Where(r => !r.HaRimedio));
        HaPesi = Pesi.Count > 0;
        HaNonSiToccano = NonSiToccano.Count > 0;
        // The explanatory sentence is shown only when there is no row with a remedy.
        FraseSenzaPesi = !HaPesi ? AccensioneReale.FraseSenzaRighe(q) : "";
        NotaPesi = AccensioneReale.NotaDelQuadro(q);

        // Only remedies still in effect for the current entries, other startups and delayed
        // services count towards the proof of their effect.
        var prova = AccensioneReale.Prova(
            l.Rimedi.Where(r => AccensioneReale.InVigore(r, voci, altri, l.ServiziRitardati)),
            l.Accensioni, adesso, l.TutteLeFoto, FileDiWindows);
        (ProvaTesto, ProvaLivello) = AccensioneReale.ParoleDellaProva(prova);

        // I servizi che BraleTra ha fatto partire dopo si mettono qui. Il nome si prende dagli altri avvii, se il
        // servizio c'è ancora; se no resta l'identificatore.
        var da = l.ServiziRitardati
            .Select(id => new ServizioFattoPartireDopo
            {
                Id = id,
                Nome = altri.FirstOrDefault(a => a.Tipo == TipoAltroAvvio.Servizio
                                              && string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase))?.Nome ?? id,
            })
            .OrderBy(s => s.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Refilled in place and sorted by name under the current culture, ignoring case.
        FattiPartireDopo.Clear();
        foreach (var s in da) FattiPartireDopo.Add(s);
        HaFattiPartireDopo = FattiPartireDopo.Count > 0;

        // Set last, so the page sees the view as loaded only after every list and text is filled.
        Letto = true;
    }

    /// <summary>
    /// Clears first, so a null source leaves the list empty rather than stale.
    /// </summary>
    private static void Rifai<T>(ObservableCollection<T> elenco, IEnumerable<T>? nuovi)
    {
        elenco.Clear();
        if (nuovi == null) return;
        foreach (var v in nuovi) elenco.Add(v);
    }

    #endregion

    #region Rimedi

    /// <summary>
    /// Created once on first access, so the view always binds to the same command instance.
    /// </summary>
    public IAsyncRelayCommand<PesoAccensione> RimediaCommand => _rimediaCommand ??= new AsyncRelayCommand<PesoAccensione>(RimediaAsync);

    /// <summary>
    /// Il rimedio per il peso accanto, se ce n'è uno: se riesce viene registrato, così che le accensioni
    /// successive ne possano provare l'effetto.
    /// </summary>
    internal async Task RimediaAsync(PesoAccensione? r)
    {
        // Ignores rows without a remedy and any click while a remedy or undo is already running.
        if (r == null || !r.HaRimedio || InCorso) return;
        InCorso = true;
        try
        {
            bool fatto = false;
            string chiave = r.Altro?.Id ?? "";   // i servizi e le attività hanno un id; i programmi usano l'identità delle voci
            // Clears the previous undo message so it does not sit beside this remedy's outcome.
            EsitoRimetti = "";
            switch (r.Rimedio)
            {
                case RimedioAvvio.TogliDallAvvio:
                    // L'intero pacchetto, le voci attive in un passaggio solo — salvo quelle inattive: togliere quelle
                    // non serve, e non devono finire nel rapporto.
                    if (r.Programma is not null)
                    {
                        // Identities of the active entries only, compared ignoring case; joined
                        // with newlines they become the key recorded for the remedy.
                        var voci = r.Programma.Voci.Where(v => v.Attivo).Select(AccensioneReale.IdentitaDellaVoce)
                                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        chiave = string.Join("\n", voci);
                        await _pagina.TogliProgrammaAsync(r.Programma).ConfigureAwait(true);
                        // Success is judged afterwards: true only if none of those identities is
                        // still active among the page's entries.
                        fatto = !_pagina.Items.Any(v => v.Attivo && voci.Contains(AccensioneReale.IdentitaDellaVoce(v)));
                        Esito = _pagina.EsitoAzione;
                    }
                    break;
                case RimedioAvvio.SpegniAttivita:
                    if (r.Altro != null)
                    {
                        await _pagina.CambiaAltroCommand.ExecuteAsync(r.Altro).ConfigureAwait(true);
                        // True only if the same task or service is still listed and now off; if it
                        // disappeared from the list this stays false.
                        fatto = _pagina.AltriAvvii.Any(x => x.Tipo == r.Altro.Tipo
                                                         && string.Equals(x.Id, r.Altro.Id, StringComparison.OrdinalIgnoreCase) && !x.Acceso);
                        Esito = _pagina.EsitoAltri;
                    }
                    break;
                case RimedioAvvio.RitardaServizio:
                    if (r.Altro != null)
                    {
                        // Conferma prima: il servizio resta acceso, ma parte un paio di minuti dopo — e chi lo usa lo
                        // trova lo stesso.
                        if (!ConfermaRitarda(r.Altro))
                        {
                            Esito = Loc.T("{0} è rimasto com'era.", "{0} was left as it was.", r.Altro.Nome);
                            // Returning here still runs finally, so InCorso is reset; nothing is
                            // recorded and the view is not reloaded.
                            return;
                        }
                        Esito = Loc.T("Punto di ripristino in preparazione, poi si cambia {0}…",
                                      "Preparing the restore point, then changing {0}…", r.Altro.Nome);
                        // Il punto in un thread a sé — su un PC lento il programma di Windows che lo fa mette su dei
                        // minuti, e fermare lì la lista degli avvii dà l'idea che BraleTra si sia piantato.
                        string nota = "", msg = "";
                        // The restore point and the delay run in the same worker, point first;
                        // nota and msg are written inside the lambda and read after the await.
                        fatto = await Task.Run(() =>
                        {
                            nota = PuntoPrima(Loc.T("Prima di far partire dopo {0}", "Before starting {0} later", r.Altro.Nome));
                            return _altri.Ritarda(r.Altro, true, out msg);
                        }).ConfigureAwait(true);
                        // Example: msg "Done." and a non-empty note "Note." give "Done. Note.".
                        Esito = nota.Length > 0 ? msg + " " + nota : msg;
                        // The other startups are reloaded only on success, so the list reflects
                        // the new start mode.
                        if (fatto) await _pagina.CaricaAltriAsync().ConfigureAwait(true);
                    }
                    break;
            }

            // Only a successful remedy is recorded, with its key and time; the view is reloaded in
            // every case that gets this far.
            if (fatto) RimediDellAvvio.Registra(r.Nome, r.Rimedio, Adesso(), chiave);
            await AggiornaAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { Esito = MessaggioDiErrore.PerLUtente("avvio", "il rimedio", ex); }
        finally { InCorso = false; }
    }

    public IAsyncRelayCommand<ServizioFattoPartireDopo> RimettiCommand => _rimettiCommand ??= new AsyncRelayCommand<ServizioFattoPartireDopo>(RimettiAsync);

    /// <summary>
    /// Torna com'era il servizio: parte subito all'accensione.
    /// </summary>
    internal async Task RimettiAsync(ServizioFattoPartireDopo? s)
    {
        if (s == null || InCorso) return;
        InCorso = true;
        try
        {
            // If the service is no longer listed, a minimal entry built from the stored id and
            // name still lets the undo be attempted.
            var a = _pagina.AltriAvvii.FirstOrDefault(x => x.Tipo == TipoAltroAvvio.Servizio
                                                         && string.Equals(x.Id, s.Id, StringComparison.OrdinalIgnoreCase))
                    ?? new AltroAvvio { Tipo = TipoAltroAvvio.Servizio, Id = s.Id, Nome = s.Nome };
            string msg = "";
            var fatto = await Task.Run(() => _altri.Ritarda(a, false, out msg)).ConfigureAwait(true);
            // Clears the remedy outcome so only the undo message is shown.
            Esito = "";
            EsitoRimetti = msg;
            // The other startups are reloaded only when the undo succeeded; the boot view is
            // reloaded either way.
            if (fatto) await _pagina.CaricaAltriAsync().ConfigureAwait(true);
            await AggiornaAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { EsitoRimetti = MessaggioDiErrore.PerLUtente("avvio", "il ripristino del servizio", ex); }
        finally { InCorso = false; }
    }

    #endregion
}
