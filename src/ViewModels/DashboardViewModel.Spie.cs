/*
 * Turns the dashboard's readings (pending updates, system info with antivirus and firewall,
 * uptime, backup, boot history) into bound texts, flags, brushes and six status tiles.
 * MostraAggiornamenti and ApplySystemInfo set their properties first and only then trigger the
 * follow-up recounts and notifications. RicomponiLeTessere builds a fresh tile set from cached
 * fields and raises change events only when something visible differs. The tile properties look up
 * `_spie` by key on every get, so they always show the latest set.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;
using BraleTra.Services;
using Brushes = System.Windows.Media.Brushes;

namespace BraleTra.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    // Quanto si lascia alla lettura: i controlli del PC possono metterci tutto il tempo che
    // vogliono (o incepparsi, succede), ma la pagina non resta in attesa oltre questo.
    internal static readonly TimeSpan TettoDeiControlli = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan TettoDelleCard = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The sign of `quanti` picks the state. Negative means the count could not be read: "not
    /// available", neutral brush. Zero gives green. Any positive count gives amber and sets
    /// HasPendingUpdates; for example 3 shows the three-updates text in amber. The raw value is
    /// also kept in `_aggiornamentiMostrati` for RicomponiLeTessere.
    /// </summary>
    private void MostraAggiornamenti(int quanti)
    {
        _aggiornamentiMostrati = quanti;
        if (quanti < 0)
        {
            PendingUpdatesText = Loc.T("non disponibile", "not available");
            HasPendingUpdates = false;
            PendingUpdatesBrush = NeutralBrush;
        }
        else if (quanti == 0)
        {
            PendingUpdatesText = TestiVitali.AggiornamentiWindows(0);
            HasPendingUpdates = false;
            PendingUpdatesBrush = GreenBrush;
        }
        else
        {
            PendingUpdatesText = TestiVitali.AggiornamentiWindows(quanti);
            HasPendingUpdates = true;
            PendingUpdatesBrush = AmberBrush;
        }
        // Runs last, after the text, flag and brush above all hold the new count.
        RicontaLeAltreCoseDaGuardare();
    }

    /// <summary>
    /// The firewall can be passed in by the caller. When it is omitted it is read here, so one call
    /// always yields both the antivirus entry and the firewall entry.
    /// </summary>
    private void ApplySystemInfo(SystemInfoService.SystemInfo info, FattiFirewall? firewall = null)
    {
        WinVersion = info.WindowsVersion;
        LastBootText = info.LastBoot.HasValue
            ? info.LastBoot.Value.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate)
            : "-";
        // An unread status gives "-". An active antivirus gets " active" appended to its name. An
        // inactive one shows the bare name.
        AntivirusText = info.AntivirusStato.HasValue
            ? (info.AntivirusStato.Value ? info.AntivirusName + Loc.T(" attivo", " active") : info.AntivirusName)
            : "-";
        AntivirusOk = info.AntivirusStato == true;
        BitlockerText = info.BitLockerStatus;
        BitlockerOk = info.BitLockerActive;
        MonitorsText = Loc.N(info.Monitors, "{0} monitor", "{0} monitor", "{0} monitor", "{0} monitors");

        // The read can still leave `firewall` null; the null-conditional accesses then make
        // `acceso` null, which shows as "not read".
        firewall ??= ProtezioneDiBase.LeggiFirewall(true);
        bool? acceso = firewall?.Acceso;
        _voceAntivirus = ProtezioneDiBase.VoceAntivirus(info.AntivirusStato, info.AntivirusName, firewall?.PcGestito, info.AntivirusFirmeVecchie);
        _voceFirewall = ProtezioneDiBase.VoceFirewall(firewall);
        // Set before ParteArrivata so the arrival of the "protezione" part already sees the
        // finished protection state.
        _protezioneFinita = true;
        ParteArrivata("protezione");

        ProtectionOk = info.AntivirusStato == true;
        ProtezioneLetta = info.AntivirusStato.HasValue;
        // A blank name or the "-" placeholder falls back to the generic word Antivirus.
        string nome = string.IsNullOrWhiteSpace(info.AntivirusName) || info.AntivirusName == "-"
            ? Loc.T("Antivirus", "Antivirus")
            : info.AntivirusName;
        string stato = info.AntivirusStato.HasValue
            ? (info.AntivirusStato.Value ? Loc.T("acceso", "on") : Loc.T("spento", "off"))
            : Loc.T("non letto", "not read");
        // Example: name "Defender", antivirus on, firewall on gives "Defender on · Firewall on".
        ProtectionText = nome + " " + stato + " · Firewall "
            + (!acceso.HasValue ? Loc.T("non letto", "not read") : acceso.Value ? Loc.T("acceso", "on") : Loc.T("spento", "off"));
        _antivirusNome = nome;
        _firewallAcceso = acceso;
        AggiornaProtezione();
        NotificaProtezione();
    }

    private void UpdateSystemSummary()
    {
        // Any exception is swallowed and leaves SystemSummary at its previous value.
        try
        {
            // TickCount64 counts milliseconds since system start. Example: 90,000,000 ms is 25
            // hours, so TotalDays truncates to 1 and Hours is 1, giving "1d 1h".
            var acceso = TimeSpan.FromMilliseconds(Environment.TickCount64);
            string durata = Loc.T("{0}g {1}h", "{0}d {1}h", (int)acceso.TotalDays, acceso.Hours);
            // The CPU segment is left out while the name is empty or still the loading
            // placeholder.
            string cpu = string.IsNullOrEmpty(CpuName) || CpuName == Loc.T("Caricamento…", "Loading…") ? "" : " · " + CpuName;
            SystemSummary = Loc.T("{0}{1} · Acceso da {2}", "{0}{1} · Up for {2}", WinVersion, cpu, durata);
        }
        catch { }
    }

    /// <summary>
    /// Ordinal, case-sensitive match. First throws InvalidOperationException if no tile has the
    /// key.
    /// </summary>
    private SpiaDelloStato Spia(string chiave) =>
        _spie.First(s => string.Equals(s.Chiave, chiave, StringComparison.Ordinal));

    public SpiaDelloStato SpiaPulizia => Spia("pulizia");
    public SpiaDelloStato SpiaAccensione => Spia("accensione");
    public SpiaDelloStato SpiaAggiornamenti => Spia("aggiornamenti");
    public SpiaDelloStato SpiaBackup => Spia("backup");
    public SpiaDelloStato SpiaRipristino => Spia("ripristino");
    public SpiaDelloStato SpiaErrori => Spia("errori");

    private void RicomponiLeTessere()
    {
        // Pulizia text prefers the last found byte count, then the cached recoverable total, and
        // is empty when both are zero or less.
        long trovato = InventarioPulizia.UltimoTrovatoByte;
        // A non-negative count from the event log takes priority over `_erroriMostrati`. For the
        // level, a missing count becomes 0 when no errors are shown and -1 otherwise.
        int daGuardare = EventLogViewModel.UltimiDaGuardare;
        var nuove = SpieDelloStato.Componi(new IngressiDelleSpie
        {
            Pulizia = trovato > 0 ? CleanupService.FormatBytes(trovato, null)
                : _recuperabileTotaleCache > 0 ? CleanupService.FormatBytes(_recuperabileTotaleCache, null) : "",
            Accensione = _accensioneLetta,
            Aggiornamenti = _aggiornamentiMostrati,
            AggiornamentiAPosto = AggiornamentiAPosto,
            BackupLetto = _backupLetto,
            Backup = _statoBackup,
            BackupTesto = BackupVitale,
            BackupNota = BackupVitaleNota,
            Punti = _puntiMostrati,
            Ripristino = _verdettoPunti,
            Errori = daGuardare >= 0 ? daGuardare : _erroriMostrati,
            ErroriDaControllare = daGuardare >= 0,
            LivelloErrori = EventLogViewModel.LivelloDegliErrori(
                daGuardare >= 0 ? daGuardare : _erroriMostrati == 0 ? 0 : -1,
                EventLogViewModel.UltimiDaSistemare),
            FaseDiLettura = InMisura,
            LettureInCorso = LettureDelleTessereInCorso()
        });

        // Compares tiles position by position on the five visible fields. If every one matches, it
        // returns without replacing or notifying, which avoids needless UI refreshes.
        if (nuove.Select((s, i) => s.Valore == _spie[i].Valore && s.Nota == _spie[i].Nota
                && s.Livello == _spie[i].Livello && s.Parola == _spie[i].Parola
                && s.InLettura == _spie[i].InLettura)
            .All(uguale => uguale))
            return;

        _spie = nuove;
        foreach (var nome in new[] { nameof(SpiaPulizia), nameof(SpiaAccensione), nameof(SpiaAggiornamenti),
                     nameof(SpiaBackup), nameof(SpiaRipristino), nameof(SpiaErrori) })
            OnPropertyChanged(nome);
    }

    /// <summary>
    /// The array is copied under the same lock that guards the set, so the caller gets a snapshot
    /// unaffected by later changes.
    /// </summary>
    private string[] LettureDelleTessereInCorso()
    {
        lock (_tessereInLettura)
            return _tessereInLettura.ToArray();
    }

    /// <summary>
    /// Returns the raw state, the two flags and text from PezzoDelBackup, and the short text. Any
    /// failure yields null state, both flags false, an empty text and a null short text.
    /// </summary>
    private (StatoDelBackup?, bool, bool, string, string?) LeggiIlBackup()
    {
        try
        {
            var b = _backupService.Stato();
            var (c, p, d) = ContoDelleCose.PezzoDelBackup(b, DateTime.Now);
            return (b, c, p, d, ContoDelleCose.BreveDelBackup(b, DateTime.Now));
        }
        catch { return (null, false, false, "", null); }
    }

    private QuadroAccensione? LeggiLAccensione()
    {
        // A failed read is logged as a warning and yields null rather than an exception.
        try { return AvvioStorico.Accensione(new DiarioService().Load(), DateTime.Now); }
        catch (Exception ex) { Log.Warn("dashboard", "ultima accensione: " + ex.Message); return null; }
    }

    private static readonly object MemoriaDelGiornoInUnPezzo = new();
    internal static readonly TimeSpan TettoDellaLettura = TimeSpan.FromSeconds(8);
    internal static readonly TimeSpan ScadenzaUltimaLettura = TimeSpan.FromMinutes(2);

    private static readonly string[] _paroleDelPercorso = [nameof(Percorso), nameof(PercorsoAttivo),
        nameof(PercorsoAperto), nameof(PercorsoDaAprire), nameof(PercorsoFinito),
        nameof(PercorsoTitolo), nameof(PercorsoFrase),
        nameof(PercorsoPunteggioTesto), nameof(PercorsoAvanzamento)];
    internal static readonly TimeSpan AttesaMassimaDelConto = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan AttesaMassimaDellaLetturaMancante = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Mixes nameof entries with literal strings. The literals are not checked by the compiler, so
    /// renaming those properties will not update them.
    /// </summary>
    private static readonly string[] _statiDellaPagina = [nameof(InMisura), nameof(StatoPunteggio),
        nameof(StatoSpazio), nameof(StatoSaluteDisco), nameof(StatoMemoria), nameof(StatoAvvio),
        nameof(StatoProtezione), nameof(StatoAndamento),
        nameof(NumeriInLettura), nameof(TitoloInCima), nameof(FraseDiAttesa), nameof(RigaDiLettura),
        nameof(GiudizioGrande), "PastigliaConto", "FraseUmana", "RigaMisurato",
        "PulsanteInizia"];

    private sealed record LetturaDellAvvio(int Programmi, int DaAlleggerire, double Secondi);
}

public sealed record StatoInBreve(string Titolo, string Sotto, string Icona, string Livello)
{
    /// <summary>
    /// A blank Sotto yields just Titolo. Otherwise both are joined with a comma, so ("Disk", "80%
    /// full") gives "Disk, 80% full".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Sotto) ? Titolo : Titolo + ", " + Sotto;
}
