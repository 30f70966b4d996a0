using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using BraleTra.Views;

namespace BraleTra.ViewModels;

/// <summary>
/// La pagina dell'Assistente e la barra «Chiedimi qualcosa»: una sola conversazione per tutta
/// l'app. Una domanda va al <see cref="MotoreCervello"/>, la risposta torna come riga; uno skill
/// proposto parte col pulsante o col sì, e davanti a un passo giallo si ferma e chiede conferma.
/// </summary>
public partial class AssistenteViewModel : ObservableObject
{
    // La domanda che un'altra pagina lascia all'Assistente, con la schermata da cui arriva.
    private static readonly object _serratura = new();
    private static string _domandaInSospeso = "";
    private static RichiestaDallaSchermata? _richiestaInSospeso;

    private readonly MotoreCervello _motore;
    private readonly IAttrezzi _attrezzi;
    private readonly DiarioService? _diario;
    private readonly HealthHistoryService? _salute;
    private readonly RegistroCure? _registroCure;
    private readonly INavigationService? _nav;
    private readonly IAttivatoreBackup? _attivatore;

    /// <summary>Le sessioni ferme davanti a un passo giallo, per la riga che chiede conferma.</summary>
    private readonly Dictionary<RigaConversazione, SessioneSkill> _inAttesa = new();
    private int _turno;

    public AssistenteViewModel(MotoreCervello motore, IAttrezzi attrezzi, DiarioService? diario = null,
        HealthHistoryService? salute = null, RegistroCure? registroCure = null, INavigationService? nav = null,
        IAttivatoreBackup? attivatore = null, DashboardViewModel? statoDelComputer = null)
    {
        _motore = motore ?? throw new ArgumentNullException(nameof(motore));
        _attrezzi = attrezzi ?? throw new ArgumentNullException(nameof(attrezzi));
        _diario = diario;
        _salute = salute;
        _registroCure = registroCure;
        _nav = nav;
        _attivatore = attivatore;
        // Il motore legge le schede e le cure fatte dagli stessi servizi delle pagine.
        _motore.SchedaDellaCura = _attrezzi.SchedaDellaCura;
        _motore.CureFatte = CureFatte;
        // Chi chiede «perché è arancione» sente le segnalazioni che lo Stato del computer sta mostrando.
        if (statoDelComputer != null)
            _motore.SegnalazioniMostrate = () => statoDelComputer.ListaDelleCose()
                .Select(c => new SegnalazioneMostrata(c.Voce, c.DaSistemare, c.Frase, Parole: c.Breve is { } b ? new[] { b } : null)).ToList();
        _motore.ModalitaEsperto = !string.Equals(AppSettings.Current.Mode, "base", StringComparison.Ordinal);
    }

    public ObservableCollection<RigaConversazione> Conversazione { get; } = new();

    /// <summary>Il testo nella casella della domanda.</summary>
    [ObservableProperty] private string domanda = "";

    /// <summary>Vero mentre il motore sta pensando alla risposta.</summary>
    [ObservableProperty] private bool staPensando;

    /// <summary>Vero mentre uno skill sta lavorando.</summary>
    [ObservableProperty] private bool staAgendo;

    /// <summary>Quello che lo skill sta facendo adesso, detto da lui.</summary>
    [ObservableProperty] private string avanzamento = "";

    // ------------------------------------------------------------------ le domande lasciate da altre pagine

    /// <summary>Un'altra pagina lascia una domanda: parte quando l'Assistente è pronto.</summary>
    public static void DepositaDomanda(string domanda) => DepositaRichiesta(null, domanda);

    /// <summary>Come <see cref="DepositaDomanda"/>, con la schermata e il dottore da cui arriva.</summary>
    public static void DepositaRichiesta(RichiestaDallaSchermata? richiesta, string domanda)
    {
        lock (_serratura)
        {
            _domandaInSospeso = (domanda ?? "").Trim();
            _richiestaInSospeso = richiesta;
        }
    }

    /// <summary>Pone la domanda lasciata da un'altra pagina, se ce n'è una; una volta sola.</summary>
    public void PorreLaDomandaInSospeso()
    {
        string d;
        RichiestaDallaSchermata? rq;
        lock (_serratura)
        {
            d = _domandaInSospeso;
            rq = _richiestaInSospeso;
            _domandaInSospeso = "";
            _richiestaInSospeso = null;
        }
        if (d.Length > 0) _ = ChiediAsync(d, rq);
    }

    /// <summary>La procedura del backup rimasta a metà si mette da parte, e lo si dice.</summary>
    public void ScadiProceduraInSospeso()
    {
        var r = _motore.ScadiProceduraInSospeso();
        if (r != null) Mostra(r);
    }

    // ------------------------------------------------------------------ lo stato del computer

    /// <summary>Rilegge lo stato del computer che il motore usa per rispondere.</summary>
    public void Refresh()
    {
        var (stato, backup) = LeggiLoStato();
        Applica(stato, backup);
    }

    public async Task RefreshAsync()
    {
        var (stato, backup) = await Task.Run(LeggiLoStato);
        Applica(stato, backup);
    }

    private (StatoPc Stato, StatoBackup? Backup) LeggiLoStato()
    {
        var dati = new DatiGrezzi();
        // Ogni lettura che non riesce lascia la sua parte non misurata: il motore lo dice.
        try { dati.Diario = _diario?.Load() ?? new List<DiarioPoint>(); } catch (Exception ex) { Log.Warn("assistente", "diario: " + ex.Message); }
        try { dati.Salute = _salute?.Load() ?? new List<HealthPoint>(); } catch (Exception ex) { Log.Warn("assistente", "salute: " + ex.Message); }
        try { dati.Misure = _attrezzi.LeggiMisure(Misure.Spazio | Misure.Batteria); } catch (Exception ex) { Log.Warn("assistente", "misure: " + ex.Message); }
        StatoBackup? backup = null;
        try { backup = _attrezzi.LeggiStatoBackup(); } catch (Exception ex) { Log.Warn("assistente", "backup: " + ex.Message); }
        if (backup != null) dati.BackupGiorniFa = backup.GiorniDallUltimo;
        dati.AvvioProgrammiAdesso = _attrezzi.ContoAvvio().Abilitati;
        return (RaccoglitoreSegnali.Componi(dati), backup);
    }

    private void Applica(StatoPc stato, StatoBackup? backup)
    {
        _motore.Stato = stato;
        _motore.Backup = backup!;
        // La conversazione si apre col saluto, che dice già come sta il computer.
        if (Conversazione.Count == 0) Mostra(_motore.Apertura());
    }

    private List<CuraFatta> CureFatte(int quante)
    {
        var cure = new List<CuraFatta>();
        if (_registroCure == null) return cure;
        foreach (var v in _registroCure.Elenco().OrderByDescending(v => v.Quando).Take(quante))
            cure.Add(new CuraFatta
            {
                Id = v.Id,
                Quando = v.Quando.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                Cosa = v.Cosa,
                Riuscita = v.Riuscita,
                Annullabile = v.Annullabile,
            });
        return cure;
    }

    // ------------------------------------------------------------------ le domande

    [RelayCommand(CanExecute = nameof(PuoChiedere))]
    private void Chiedi()
    {
        string d = (Domanda ?? "").Trim();
        Domanda = "";
        _ = ChiediAsync(d, null);
    }

    private bool PuoChiedere() => !StaPensando && !StaAgendo && !string.IsNullOrWhiteSpace(Domanda);

    partial void OnDomandaChanged(string value) => ChiediCommand.NotifyCanExecuteChanged();
    partial void OnStaPensandoChanged(bool value) => ChiediCommand.NotifyCanExecuteChanged();
    partial void OnStaAgendoChanged(bool value) => ChiediCommand.NotifyCanExecuteChanged();

    /// <summary>Una domanda al motore: la riga della domanda, poi quella della risposta.</summary>
    public async Task ChiediAsync(string domanda, RichiestaDallaSchermata? richiesta)
    {
        domanda = (domanda ?? "").Trim();
        if (domanda.Length == 0 || StaPensando || StaAgendo) return;

        var riga = new RigaConversazione { EDomanda = true, Testo = domanda, Turno = ++_turno };
        riga.Digita();
        Conversazione.Add(riga);

        // Un sì o un no scritto mentre una conferma aspetta decide quella conferma.
        var ferma = _inAttesa.Keys.LastOrDefault(r => r.ConfermaAperta);
        if (ferma != null && richiesta == null)
        {
            string intento = MotoreIntenti.Capisci(domanda).Intento;
            if (intento == Intenti.Consenso) { await ConfermaAsync(ferma); return; }
            if (intento == Intenti.Rifiuto || intento == Intenti.Stop) { Rifiuta(ferma); return; }
        }
        // Un sì scritto subito dopo l'offerta di annullare fa l'annullo.
        if (richiesta == null && Conversazione.Count > 1 && Conversazione[^2] is { InSospeso.Intento: "annulla", DaAnnullare: not null } offerta
            && MotoreIntenti.Capisci(domanda).Intento == Intenti.Consenso) { Annulla(offerta); return; }

        StaPensando = true;
        Reazione r;
        try
        {
            _motore.Richiesta = richiesta!;
            _motore.Schermata = SchermataDellaPagina(richiesta?.Pagina ?? "");
            string oggi = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            _motore.Oggi(oggi);
            r = await Task.Run(() => _motore.Ascolta(domanda, oggi));
        }
        catch (Exception ex)
        {
            Log.Warn("assistente", "risposta: " + ex.Message);
            r = new Reazione { Icona = "Warning24", Testo = Loc.T("Qualcosa non ha funzionato mentre rispondevo: riprova fra un momento.", "Something went wrong while I was answering: try again in a moment.") };
        }
        finally { StaPensando = false; }

        var risposta = Mostra(r);
        // Il sì al riepilogo del backup impostato a parole: lo attiva il servizio della pagina, e il motore dice com'è andata.
        if (r.AttivaBackup)
            Mostra(_motore.Procedura.Conferma(_attivatore == null ? null : await Task.Run(() => _attivatore.Attiva(_motore.Procedura.Configurazione()))));
        // La guida passo passo chiesta a parole parte sulla sua pagina, anche se questa si apre adesso.
        if (r.GuidaNellaPagina.Length > 0) CoachDiPagina.Richiedi(r.GuidaNellaPagina);
        if (r.ApriSubito && PaginaDiSchermata(r.Schermata) is { } pagina) Naviga(pagina);
        if (r.AvviaSubito && r.Skill.Length > 0)
        {
            // Lo skill che parte subito non lascia il pulsante: parla con i suoi passi.
            if (risposta != null) risposta.AzioneFatta = true;
            await EseguiSkillAsync(r.Skill, r.FraseSkill.Length > 0 ? r.FraseSkill : domanda, r.PianoSkill.Skip(1).ToList());
        }
    }

    /// <summary>La riga della risposta, dalla reazione del motore; null se non c'era niente da dire.</summary>
    private RigaConversazione? Mostra(Reazione? r)
    {
        if (r == null) return null;
        SenzaTrattini.Pulisci(r);
        // Una risposta senza parole non fa riga: uno skill che parte subito parla coi suoi passi.
        if (r.Testo.Length == 0 && r.Dettagli.Count == 0 && r.Parti.Count == 0 && (r.Skill.Length == 0 || r.AvviaSubito)) return null;

        var riga = new RigaConversazione
        {
            Testo = r.Testo,
            Fatto = NienteDueVolte.FattoDaMostrare(r.Testo, r.Fatto),
            Dettaglio = string.Join(Environment.NewLine, r.Dettagli),
            Perche = r.Principale?.Perche ?? "",
            Icona = r.Icona,
            ESaluto = r.Intento == Intenti.Saluto,
            ERisultato = r.ERisultato,
            Consegna = r.Consegna,
            StoriaCorta = r.StoriaCorta,
            InSospeso = r,
            DaAnnullare = r.DaAnnullare,
            Turno = _turno,
            AzioneSchermata = r.Schermata,
            AzionePage = PaginaDiSchermata(r.Schermata),
            AzioneLabel = r.EtichettaSchermata,
            SkillOfferta = r.Skill,
            FraseOfferta = r.FraseSkill,
            AzioneEsegueLabel = r.EtichettaSkill,
            Scelte = SceltaRisposta.Da(r.Scelte),
            Modi = r.Modi,
            Piano = r.PianoSkill,
        };
        riga.Digita();
        Conversazione.Add(riga);
        // Più domande in un messaggio: una riga per risposta, sotto la prima.
        foreach (var p in r.Parti)
        {
            var parte = new RigaConversazione
            {
                Testo = p.Richiesta.Length > 0 ? p.Richiesta + ": " + p.Testo : p.Testo,
                Fatto = NienteDueVolte.FattoDaMostrare(p.Testo, p.Fatto),
                Dettaglio = string.Join(Environment.NewLine, p.Dettagli),
                Icona = p.Icona,
                Turno = _turno,
                AzioneSchermata = p.Schermata,
                AzionePage = PaginaDiSchermata(p.Schermata),
                AzioneLabel = p.EtichettaSchermata,
                SkillOfferta = p.Skill,
                AzioneEsegueLabel = p.EtichettaSkill,
            };
            parte.Digita();
            Conversazione.Add(parte);
        }
        return riga;
    }

    // ------------------------------------------------------------------ gli skill

    /// <summary>Il pulsante dell'azione proposta da una risposta.</summary>
    [RelayCommand]
    private async Task Esegui(RigaConversazione? riga)
    {
        if (riga == null || !riga.HaAzione || riga.AzioneFatta || StaAgendo) return;
        riga.AzioneInCorso = true;
        try { await EseguiSkillAsync(riga.SkillOfferta, riga.FraseOfferta, riga.Piano.Skip(1).ToList()); }
        finally
        {
            riga.AzioneInCorso = false;
            riga.AzioneFatta = true;
        }
    }

    /// <summary>Il sì a un passo giallo.</summary>
    [RelayCommand]
    private Task Conferma(RigaConversazione? riga) => riga == null ? Task.CompletedTask : ConfermaAsync(riga);

    /// <summary>Il no a un passo giallo, oppure l'annullo di un'azione già fatta.</summary>
    [RelayCommand]
    private void Annulla(RigaConversazione? riga)
    {
        if (riga == null) return;
        if (_inAttesa.ContainsKey(riga)) { Rifiuta(riga); return; }
        if (riga.DaAnnullare is { Annullabile: true } voce)
        {
            bool riuscito = Annullo(voce, out string dettaglio);
            if (riuscito) _motore.Azioni.SegnaAnnullata(voce);
            riga.DaAnnullare = null;
            Mostra(Voce.RaccontaAnnullo(voce, riuscito, dettaglio));
        }
    }

    /// <summary>Il modo scelto fra quelli proposti: sparisce la scelta, e la sua frase diventa la domanda.</summary>
    public void ScegliIlModo(ModoProposto modo, Action<string> chiedi)
    {
        if (modo == null) return;
        foreach (var riga in Conversazione)
            if (riga.Modi != null && riga.Modi.Contains(modo)) riga.ModoScelto = true;
        if (!string.IsNullOrWhiteSpace(modo.Frase)) chiedi?.Invoke(modo.Frase);
    }

    private async Task EseguiSkillAsync(string chiave, string frase, List<string> poi)
    {
        var avanzamento = new Progress<AvanzamentoSkill>(a => Avanzamento = a.Testo);
        var sessione = _motore.Preparami(chiave, _attrezzi, avanzamento, default, frase ?? "");
        if (sessione == null)
        {
            Mostra(new Reazione { Icona = "Warning24", Testo = Loc.T("Questa cosa da qui non la so fare.", "I can't do that from here.") });
            return;
        }
        await AvanzaAsync(sessione, false, poi);
    }

    private async Task ConfermaAsync(RigaConversazione riga)
    {
        if (!_inAttesa.TryGetValue(riga, out var sessione) || StaAgendo) return;
        _inAttesa.Remove(riga);
        riga.ConfermaInCorso = true;
        riga.ConfermaDecisa = true;
        riga.Risposta(true);
        try { await AvanzaAsync(sessione, true, riga.Piano); }
        finally
        {
            riga.ConfermaInCorso = false;
            riga.ConfermaAperta = false;
        }
    }

    private void Rifiuta(RigaConversazione riga)
    {
        if (!_inAttesa.Remove(riga, out var sessione)) return;
        riga.ConfermaDecisa = true;
        riga.ConfermaAperta = false;
        riga.Risposta(false);
        _motore.SkillRifiutata(sessione.Skill.Chiave);
        Mostra(Voce.OrdineNegato());
    }

    /// <summary>Un giro di passi: gli esiti diventano righe; un passo giallo diventa una conferma.</summary>
    private async Task AvanzaAsync(SessioneSkill sessione, bool consenso, List<string> poi)
    {
        StaAgendo = true;
        TappaSkill tappa;
        try { tappa = await sessione.AvanzaAsync(consenso); }
        finally { StaAgendo = false; Avanzamento = ""; }

        string adesso = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var esito in tappa.Esiti)
        {
            _motore.AnnotaEsito(esito, adesso);
            if (esito.Racconto.Length == 0 && esito.Dettagli.Count == 0) continue;
            var riga = new RigaConversazione
            {
                Testo = esito.Racconto,
                Fatto = esito.FattoDaMostrare(),
                Dettaglio = string.Join(Environment.NewLine, esito.Dettagli.Concat(esito.NonRiuscito)),
                Icona = esito.Riuscita ? sessione.Skill.Icona : "Warning24",
                Operazione = sessione.Skill.Chiave,
                ERisultato = esito.Riuscita && !esito.NienteDaFare,
                DaAnnullare = esito.Registro is { Annullabile: true } ? esito.Registro : null,
                AzioneSchermata = sessione.Skill.Schermata,
                AzionePage = PaginaDiSchermata(sessione.Skill.Schermata),
                Turno = _turno,
            };
            riga.Digita();
            Conversazione.Add(riga);
        }

        if (tappa.InAttesa)
        {
            var passo = tappa.InAttesaDi!;
            var conferma = new RigaConversazione
            {
                Testo = passo.Conferma.Length > 0 ? passo.Conferma : passo.Etichetta,
                SkillDaConfermare = sessione.Skill.Chiave,
                PuntiDellaConferma = string.Join(Environment.NewLine, passo.PuntiConferma),
                ConfermaLabel = passo.Comando.Length > 0 ? passo.Comando : Loc.T("Procedi", "Go ahead"),
                ConfermaCancella = passo.Cancella,
                ConfermaReversibile = passo.Reversibile,
                ConfermaAvviso = passo.AvvisoCancella,
                Operazione = sessione.Skill.Chiave,
                Icona = sessione.Skill.Icona,
                Piano = poi,
                Turno = _turno,
            };
            conferma.Digita();
            _inAttesa[conferma] = sessione;
            Conversazione.Add(conferma);
            return;
        }

        if (tappa.Finita && !tappa.Fallita) _motore.SkillRiuscita(sessione.Skill.Chiave);
        // Il piano continua con lo skill dopo, solo se questo è andato.
        if (tappa.Finita && !tappa.Fallita && poi.Count > 0)
            await EseguiSkillAsync(poi[0], "", poi.Skip(1).ToList());
    }

    /// <summary>Rimette com'era un'azione del registro, con la chiave di annullo che lo skill ha scritto.</summary>
    private bool Annullo(VoceRegistro voce, out string dettaglio)
    {
        dettaglio = "";
        try
        {
            switch (voce.ChiaveAnnullo)
            {
                case "cura.annulla":
                    return _attrezzi.AnnullaCura(voce.DatiAnnullo, out dettaglio);
                case "cura.esegui":
                    bool fatta = _attrezzi.EseguiRisoluzione(voce.DatiAnnullo);
                    dettaglio = _attrezzi.UltimoEsitoRiparazione ?? "";
                    return fatta;
                case "gioco.spegni":
                    return _attrezzi.ModalitaGioco(false);
                case "impostazione.ripristina":
                    int uguale = voce.DatiAnnullo.IndexOf('=');
                    if (uguale <= 0) return false;
                    bool cambiata = _attrezzi.CambiaImpostazione(voce.DatiAnnullo[..uguale], voce.DatiAnnullo[(uguale + 1)..], out string? dubbio);
                    dettaglio = dubbio ?? "";
                    return cambiata;
                default:
                    return false;
            }
        }
        catch (Exception ex)
        {
            dettaglio = ex.Message;
            return false;
        }
    }

    private void Naviga(Type pagina)
    {
        try { _nav?.Navigate(pagina); }
        catch (Exception ex) { Log.Warn("assistente", "navigazione: " + ex.Message); }
    }

    // ------------------------------------------------------------------ le schermate

    /// <summary>La chiave della schermata di una pagina, dal nome del suo tipo; "" se non è nella mappa.</summary>
    private static string SchermataDellaPagina(string pagina)
    {
        if (string.IsNullOrEmpty(pagina)) return "";
        foreach (var chiave in MappaApp.Chiavi())
            if (PaginaDiSchermata(chiave)?.Name == pagina) return chiave;
        return "";
    }

    /// <summary>La pagina di una schermata della mappa dell'app; null se la chiave è vuota o non nota.</summary>
    public static Type? PaginaDiSchermata(string chiave) => chiave switch
    {
        "assistente" => typeof(AssistentePage),
        "stato" => typeof(DashboardPage),
        "hardware" => typeof(HardwareInfoPage),
        "salute-previsione" => typeof(PrevisionePage),
        "log" => typeof(EventLogPage),
        "funzioni" => typeof(TutteLeFunzioniPage),
        "guide" => typeof(GuidePage),
        "spazio-pulizia" => typeof(PuliziaPage),
        "spazio-disco" => typeof(SpaceAnalyzerPage),
        "velocizza" or "privacy" => typeof(SpeedUpPage),
        "avvio" => typeof(StartupPage),
        "processi" => typeof(ProcessesPage),
        "prest" => typeof(TuningPage),
        "riparazioni" => typeof(RiparazioniPage),
        "salute-controllo" => typeof(DiagnosticPage),
        "salute-cambiato" => typeof(CosaECambiatoPage),
        "salute-tempo" => typeof(HealthTrendPage),
        "recupero-file" => typeof(RecuperoFilePage),
        "backup" => typeof(BackupPage),
        "ripristino" => typeof(RestorePointPage),
        "disinstalla" or "residui" => typeof(UninstallerPage),
        "utilita" => typeof(AdvancedToolsPage),
        "updates" => typeof(UpdatesPage),
        "report" => typeof(ReportPage),
        "impostazioni" => typeof(SettingsPage),
        "recensione" => typeof(DonazioniPage),
        _ => null,
    };
}
