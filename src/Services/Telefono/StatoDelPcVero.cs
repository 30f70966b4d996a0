using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;
using BraleTra.Services.Traguardi;

namespace BraleTra.Services.Telefono;
public sealed class StatoDelPcVero(Func<BackupService> backup,
                                   Func<BraleTra.ViewModels.DiagnosticViewModel>? riparazioni = null,
                                   Func<BraleTra.Services.Risoluzioni.CatalogoRisoluzioni>? catalogo = null,
                                   Func<MeccanicoService>? meccanico = null)
    : IStatoDelPc
{
    // La voce del backup si riscrive con la lettura di adesso: se il backup non chiede più nulla la voce esce dall'elenco.
    internal static IEnumerable<CosaDaGuardare> AllineaIlBackup(IEnumerable<CosaDaGuardare> cose, StatoDelBackup? s, DateTime adesso)
    {
        if (cose is null) yield break;
        foreach (var c in cose)
        {
            // A null backup reading or a null entry passes through untouched, and so does any
            // entry whose source isn't the backup, so only the backup entry can change or drop.
            if (s is null || c is null || c.Fonte != "backup") { yield return c; continue; }
            var (daGuardare, daSistemare, frase) = ContoDelleCose.PezzoDelBackup(s, adesso);
            // When the backup asks for nothing the entry is simply not yielded, so the list
            // shrinks; BackupCambiatoDopoIlConto relies on that to notice a changed backup.
            if (daGuardare || daSistemare)
                yield return c with { DaSistemare = daSistemare, Frase = frase, Breve = ContoDelleCose.BreveDelBackup(s, adesso) ?? c.Breve,
                                      Variante = ContoDelleCose.VarianteDelBackup(s, adesso) };
        }
    }

    /// Vero quando le voci del conto non corrispondono più allo stato attuale del backup: allora si ricalcola invece di mandarle.
    internal static bool BackupCambiatoDopoIlConto(IReadOnlyList<CosaDaGuardare> cose, StatoDelBackup? s, DateTime adesso)
        => s is not null && cose is not null && !AllineaIlBackup(cose, s, adesso).SequenceEqual(cose);

    /// Le cose del conto per il telefono, nell'ordine del conto: area, nome, da sistemare e nome breve.
    internal static List<(string voce, string nome, bool daSistemare, string vanto)> ElencoCoseDelTelefono(IEnumerable<CosaDaGuardare>? cose)
        => ElencoCoseConLeFatte(cose).Select(c => (c.voce, c.nome, c.daSistemare, c.vanto)).ToList();

    /// <summary>
    /// Same as ElencoCoseDelTelefono, plus whether the entry has a next step; names in the result
    /// are unique by ordinal comparison.
    /// </summary>
    internal static List<(string voce, string nome, bool daSistemare, string vanto, bool conPassoDopo)> ElencoCoseConLeFatte(IEnumerable<CosaDaGuardare>? cose)
    {
        var n = new List<(string, string, bool, string, bool)>();
        var visti = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in cose ?? Enumerable.Empty<CosaDaGuardare>())
        {
            // Il nome: la frase per gli aggiornamenti, altrimenti la frase breve, la frase o il nome della voce.
            var nome = c.Fonte == "aggiornamenti" && !string.IsNullOrWhiteSpace(c.Frase) ? c.Frase
                     : !string.IsNullOrWhiteSpace(c.Breve) ? c.Breve
                     : !string.IsNullOrWhiteSpace(c.Frase) ? c.Frase
                     : ContoDelleCose.NomeDellaVoce(c.Voce);
            // Duplicate names would collide as keys in Strumenti, CoseFatte and ChiaviDelleSchede,
            // so a second entry with the same name first gets the entry's name appended, then a
            // counter starting at 2 until the name is free.
            if (!visti.Add(nome)) // due cose con lo stesso nome
            {
                var con = nome + " · " + ContoDelleCose.NomeDellaVoce(c.Voce);
                // The counter replaces the suffix rather than adding to it: a third clash on "X"
                // gives "X · 2", then "X · 3", never "X · Voce · 2".
                for (var i = 2; !visti.Add(con); i++) con = nome + " · " + i;
                nome = con;
            }
            // One tuple per input entry, in input order, so Componi can pair position i here with
            // cose[i]; skipping an entry here would misalign that pairing.
            n.Add((AreaDellaCosa(c), nome, c.DaSistemare, ContoDelleCose.NomeBreve(c), c.PassoDopo is not null));
        }
        return n;
    }

    /// le informazioni di Sicurezza, nell'ordine del conto: area del telefono, frase breve e nome breve
    internal static List<(string area, string breve, string nome)> InformazioniDelTelefono(IEnumerable<CosaDaGuardare>? informazioni)
        => (informazioni ?? []).Where(c => c is not null)
                               .Select(c => (area: AreaDellaVoce(c.Voce), breve: string.IsNullOrWhiteSpace(c.Breve) ? (c.Frase ?? "") : c.Breve,
                                             nome: ContoDelleCose.NomeBreve(c)))
                               .ToList();

    /// Perché la temperatura del processore non c'è, nelle parole di chi guarda dal telefono.
    internal static string MotivoTemperatura(bool letta, bool cpu, bool sensoriMessiDaParte, bool amministratore)
    {
        // An empty reason means the processor temperature is present; the checks run from the most
        // specific cause to the generic one.
        if (cpu) return "";
        if (sensoriMessiDaParte) return Loc.T("Su questo computer i sensori sono stati messi da parte dopo due avvii interrotti mentre si aprivano: BraleTra li riprova con la prossima versione.",
                                              "On this computer the sensors were set aside after two starts interrupted while opening them: BraleTra retries them with the next version.");
        if (!amministratore) return Loc.T("Il computer non fornisce la temperatura del processore: serve BraleTra avviato come amministratore.",
                                          "The computer doesn't provide the processor temperature: BraleTra needs to run as administrator.");
        // Reached only as administrator, so a missing first reading is reported before concluding
        // that the machine doesn't expose the value.
        if (!letta) return Loc.T("Il computer non ha ancora letto la temperatura.", "The computer hasn't read the temperature yet.");
        return Loc.T("Questo computer non espone la temperatura del processore ai programmi.", "This computer doesn't expose the processor temperature to programs.");
    }

    /// Riempie le misure dell'ingresso: i numeri che vengono dal conto del controllo di sistema oppure i loro sostituti quando il conto non c'è
    internal static void CompletaLeMisure(IngressoStato i, MisureControllo? c, int aggiornamentiDelGiorno, int programmiAllAvvio, DateTime? ultimoPunto, DateTime? quandoAggiornamenti = null)
    {
        // Gli aggiornamenti del giorno valgono se il conto non li ha o se sono stati contati dopo il conto.
        var usaProvvisorio = aggiornamentiDelGiorno >= 0 && (c?.AggiornamentiInAttesa is null || (quandoAggiornamenti.HasValue && quandoAggiornamenti.Value >= c.Quando));
        // A negative day count means it wasn't counted, and the measure falls back to the check's
        // value, or -1 when neither is known.
        i.AggiornamentiInAttesa = usaProvvisorio ? aggiornamentiDelGiorno : c?.AggiornamentiInAttesa ?? -1;
        i.ProgrammiAllAvvio = programmiAllAvvio >= 0 ? programmiAllAvvio : c?.ProgrammiAllAvvio ?? -1;
        i.UltimoControllo = c?.Quando;
        // A restore point date from today's measures wins; otherwise it is rebuilt from the day
        // count, e.g. 3 days gives midnight of three days ago, so the time of day is lost.
        if (ultimoPunto is not null) i.UltimoPuntoRipristino = ultimoPunto;
        else if (c?.GiorniDallUltimoPunto is { } g) i.UltimoPuntoRipristino = DateTime.Now.Date.AddDays(-g);
    }

    /// Che tipo è il disco dove sta la cartella dei backup: disco di rete per la condivisione, disco esterno per quello attaccato, disco del computer per gli altri.
    internal static string TipoDiDestinazione(string? percorso, string? tipo)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return "";
        // A path starting with two backslashes is a network share whatever type was passed in.
        if (percorso.StartsWith("\\\\", StringComparison.Ordinal) || tipo == "rete")
            return Loc.T("Disco di rete", "Network drive");
        if (tipo == "esterno") return Loc.T("Disco esterno", "External drive");
        return Loc.T("Disco di questo computer", "Drive of this computer");
    }

    /// <summary>
    /// Classifies the backup folder's drive as "rete", "esterno" or "interno"; an empty path counts
    /// as network, and any failure reading the drive counts as internal.
    /// </summary>
    private static string TipoDelDisco(string percorso)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(percorso) || percorso.StartsWith("\\\\", StringComparison.Ordinal))
                return "rete";
            var d = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(percorso)!);
            return d.DriveType switch
            {
                System.IO.DriveType.Removable => "esterno",
                System.IO.DriveType.Network => "rete",
                _ => "interno"
            };
        }
        catch { return "interno"; }
    }

    // Il segno di un avviso sul telefono: «sistema» quando c'è da sistemarlo, altrimenti «guarda».
    internal static string StatoDegliAvvisiPerIlTelefono(AvvisoDaMostrare? avviso)
        => avviso == null || !avviso.DaSistemare ? "guarda" : "sistema";

    // L'esito del backup nelle parole del telefono: «errore», «avvisi», «ok», oppure «» se non è mai stato fatto.
    internal static string EsitoDelBackupPerIlTelefono(StatoDelBackup s)
    {
        if (s.Esito == "fail") return "errore";
        if (s.Esito == "warn") return "avvisi";
        if (s.Esito == "ok") return "ok";
        // An unknown outcome is shown as an error unless the backup has never run, which sends an
        // empty outcome.
        return s.MaiFatto ? "" : "errore";
    }

    // Le schede di Riparazioni del computer, per famiglia, con il loro stato e la cura che il telefono può chiedere.
    private List<(string area, List<AreaTelefono> schede)>? AreeDiRiparazioni()
    {
        BraleTra.ViewModels.DiagnosticViewModel? vm = null;
        try { vm = riparazioni?.Invoke(); } catch { }
        if (vm is null) return null;
        BraleTra.Services.Risoluzioni.CatalogoRisoluzioni? cat = null;
        try { cat = catalogo?.Invoke(); } catch { }
        var risultato = new List<(string, List<AreaTelefono>)>();
        bool qualcheLettura = false; // almeno una scheda ha già una lettura dietro
        foreach (var f in vm.Famiglie)
        {
            var schede = new List<AreaTelefono>();
            foreach (var tessera in f.Tessere)
            {
                var diag = tessera.Vista.Diagnosi;
                // The order fixes precedence: unread, then absent, then in trouble, to look at,
                // informative, and finally ok.
                string stato = diag is null || !diag.Letta ? "nd" : diag.NonPresente ? "assente"
                    : diag.InDifficolta ? "sistema" : diag.DaGuardare ? "guarda"
                    : diag.Informativa ? "info" : "ok";
                if (stato != "nd") qualcheLettura = true;
                var segnali = diag?.Segnali ?? new();
                var peggiore = segnali.FirstOrDefault(s => s.Gravita != BraleTra.Services.Risoluzioni.GravitaGuaio.Nessuno) ?? segnali.FirstOrDefault();
                string fuori = FuoriDalConto(tessera.Vista);
                // A card kept out of the score is always shown as information, and no remote
                // repair is offered for it.
                if (fuori.Length > 0) stato = "info";
                string cura = "", nomeRip = "";
                if (cat is not null && fuori.Length == 0)
                {
                    // La prima cura ammessa da remoto; l'etichetta è quella della prima cura della scheda.
                    foreach (var chiave in CureDellaScheda(tessera.Chiave, tessera.Vista))
                    {
                        try
                        {
                            // The label is taken from the first repair even if that repair is not
                            // allowed remotely, so the PC button name and the remote repair may
                            // differ.
                            if (nomeRip.Length == 0) nomeRip = cat.EtichettaPer(chiave);
                            // A failure looking up one repair only skips that repair; the search
                            // moves on to the next.
                            if (RegolaRiparazioniDaRemoto.Ammessa(cat.Trova(chiave))) { cura = "rip:" + chiave; break; }
                        }
                        catch { }
                    }
                }
                schede.Add(new AreaTelefono { Chiave = tessera.Chiave, Nome = tessera.Titolo, Stato = stato,
                                              Frase = ComponiStatoTelefono.FraseBreve(peggiore?.Titolo ?? tessera.Vista.StatoInParole),
                                              Cura = cura, Info = diag?.Informativa ?? false, Fuori = fuori, TastoSulPc = nomeRip,
                                              Righe = segnali.Take(4).Select(s => (s.Titolo, fuori.Length > 0 ? "info"
                                                  : s.Gravita == BraleTra.Services.Risoluzioni.GravitaGuaio.InDifficolta ? "sistema"
                                                  : s.Gravita == BraleTra.Services.Risoluzioni.GravitaGuaio.DaGuardare ? "guarda" : diag?.Informativa == true ? "info" : "ok")).ToList(),
                                              // Le scelte vengono dagli stessi segnali mostrati nelle righe.
                                              Scelte = segnali.Take(4).Where(s => !string.IsNullOrWhiteSpace(s.Scelta))
                                                              .GroupBy(s => s.Titolo ?? "", StringComparer.Ordinal)
                                                              .ToDictionary(g => g.Key, g => g.First().Scelta, StringComparer.Ordinal) });
            }
            // Families are added even when empty, keeping the computer's order.
            risultato.Add((f.Nome, schede));
        }
        // Se nessuna scheda ha ancora una lettura, l'elenco non si manda.
        if (!qualcheLettura) return null;
        return risultato;
    }

    /// «messa» per una scheda nascosta, «curata» per una di sola informazione, altrimenti «».
    internal static string FuoriDalConto(BraleTra.ViewModels.GuaioVista vista)
        => vista is { DaContare: true } ? vista.Nascosta ? "messa" : vista.Informazione ? "curata" : "" : "";

    /// Le cure che la scheda propone: quella consigliata, la riattivazione del servizio e quella legata alla scheda.
    internal static List<string> CureDellaScheda(string chiaveScheda, BraleTra.ViewModels.GuaioVista vista)
    {
        var strumenti = new List<string>();
        // A card with nothing to look at or fix proposes no repairs, so remote repair is never
        // offered for it.
        if (vista is null || (!vista.DaGuardare && !vista.DaSistemare)) return strumenti;
        if (vista.CuraConsigliata.Length > 0) strumenti.Add(vista.CuraConsigliata);
        if (vista.ServeRiattivare && vista.ServizioDaRiattivare.Length > 0)
            strumenti.Add(BraleTra.Services.Risoluzioni.ChiaviRisoluzione.Servizio("servizio.riattiva", vista.ServizioDaRiattivare));
        // The card's linked repair is added only if it isn't already in the list, so the list has
        // no duplicates.
        if (BraleTra.ViewModels.GuaioVista.RiparaDellaScheda.TryGetValue(chiaveScheda ?? "", out var riferito) && !strumenti.Contains(riferito)) strumenti.Add(riferito);
        return strumenti;
    }

    public System.Text.Json.Nodes.JsonObject? Componi(string nomePc, IReadOnlyList<AzioneTelefono>? azioni)
    {
        // Without a health score there is no snapshot at all; the caller receives null.
        if (!SaluteCorrente.CeUnPunteggio) return null;
        var ing = new IngressoStato
        {
            Versione = AppUpdateService.CurrentVersionText ?? "",
            Punteggio = SaluteCorrente.Punteggio,
            Giudizio = SaluteCorrente.Giudizio ?? "",
            Frase = SaluteCorrente.FraseCompleta(false) ?? "",
            Misurato = SaluteCorrente.Quando
        };
        StatoDelBackup? backupCorrente = null;
        // This single backup reading is reused below, so the score entries and the backup slice
        // judge the same state.
        try { backupCorrente = backup()?.Stato(); } catch { /* senza la lettura del backup la fetta la tengono le sue parole di prima */ }
        var cose = (SaluteCorrente.Cose ?? Array.Empty<CosaDaGuardare>()).ToList();
        // Le voci del conto non corrispondono più al backup attuale: si chiede un ricalcolo invece di mandarle.
        if (BackupCambiatoDopoIlConto(cose, backupCorrente, DateTime.Now))
        {
            // A stale backup entry asks for a new measurement and sends nothing now; the next
            // snapshot carries the recalculated score.
            BraleTra.Services.Risoluzioni.CureEventi.Rimisura("backup");
            return null;
        }
        var nomi = ElencoCoseConLeFatte(cose);
        for (var i = 0; i < nomi.Count; i++)
        {
            var nome = nomi[i];
            ing.Cose.Add((nome.voce, nome.nome, nome.daSistemare, nome.vanto));
            if (nome.conPassoDopo) ing.CoseFatte.Add(nome.nome);
            // cose[i] matches nomi[i] because ElencoCoseConLeFatte keeps one tuple per entry in
            // the same order.
            var (strumento, rimedio) = StrumentiDelPunteggio.PerIlTelefono(cose[i]);
            if (strumento.Length > 0 || rimedio.Length > 0)
                ing.Strumenti[nome.nome] = (strumento, rimedio);
            // La chiave della scheda di Riparazioni, senza il prefisso «guai:».
            var fototessera = cose[i].Id ?? "";
            if (fototessera.StartsWith("guai:", StringComparison.Ordinal)) ing.ChiaviDelleSchede[nome.nome] = fototessera.Substring("guai:".Length);
        }

        // The phone may request repairs only when one of the offered actions is of type
        // "riparazione".
        ing.RiparazioniDalTelefono = (azioni ?? Array.Empty<AzioneTelefono>()).Any(a => a.Tipo == "riparazione");

        ing.Informazioni.AddRange(InformazioniDelTelefono(SaluteCorrente.Informazioni));

        ing.Lavori.AddRange(LavoriInCorso.Elenco);

        // Tutti i dischi con la loro lettura, segnando quello di Windows.
        try
        {
            // The Windows root is compared without its trailing slash, e.g. "C:\" becomes "C:" to
            // match the drive letter, case-insensitively.
            var radice = BraleTra.Helpers.DiscoDiWindows.Radice.TrimEnd('\\', '/');
            foreach (var d in SpazioDisco.Tutti()) ing.Dischi.Add((d.Lettera, string.Equals(d.Lettera, radice, StringComparison.OrdinalIgnoreCase), d.LiberiGb, d.TotaleGb, d.Livello));
        }
        catch { /* senza lettura dei dischi la tesserina non c'è */ }

        // Il posto per le copie dei dati e la loro situazione, nelle parole del telefono.
        try
        {
            var bs = backup();
            var cfg = bs.Load();
            ing.BackupConfigurato = cfg is not null && !string.IsNullOrWhiteSpace(cfg.TargetPath);
            ing.BackupDove = ing.BackupConfigurato ? TipoDiDestinazione(cfg!.TargetPath, TipoDelDisco(cfg.TargetPath)) : "";
            // If the first reading failed, the status is read again here; if that also throws, the
            // rest of the backup fields stay at their defaults.
            var st = backupCorrente ?? bs.Stato(); // la stessa lettura che regge le «cose»
            ing.BackupUltimo = st.UltimoBackupQualsiasi;
            ing.BackupEsito = EsitoDelBackupPerIlTelefono(st);
            ing.BackupSaltatiInUso = st.SaltatiInUso; // file bloccati da un'altra app, saltati senza far cadere il backup
            var (daGuardare, daSistemare, _) = ContoDelleCose.PezzoDelBackup(st, DateTime.Now);
            // Software di backup di altri programmi già presente su questo PC.
            var indicato = BackupDiAltriProgrammi.Cerca();
            ing.BackupAltro = AltroBackupTelefono.Da(indicato, BackupIndicato.Attuale?.Nome, BackupDiAltriProgrammi.MotivoIndicato, DateTime.Now);
            ing.BackupProtettoAltrove = st.ProtettoAltrove;
            // Il livello segue lo stesso giudizio della voce del backup nel conto; «» quando non c'è nulla da dire.
            ing.BackupLivello = !ing.BackupConfigurato && st.UltimoBackupQualsiasi is null && ing.BackupAltro is null && !ing.BackupProtettoAltrove
                ? "" : daSistemare ? "da-sistemare" : daGuardare ? "da-guardare" : "ok";
            // Only drive letters are passed, so the backup drive list is built from the same
            // drives shown in the disk tiles.
            ing.DischiDeiBackup = DiscoDeiBackup.Elenco(ing.Dischi.Select(x => x.Item1), cfg?.TargetPath, indicato?.Destinazione);
        }
        catch { /* senza la lettura del backup la fetta lo segna da fare */ }

        PortaLeTemperatureELeMisure(ing);

        try
        {
            var tg = BraleTra.Services.Traguardi.Traguardi.Attivo;
            if (tg is not null) { ing.Traguardi = tg.Leggi(); ing.Oggi = tg.Oggi; }
        }
        catch { }

        // Le aree del telefono dall'elenco delle Riparazioni, solo quando qualche scheda ha una lettura.
        try { ing.Riparazioni = AreeDiRiparazioni(); }
        catch (Exception ex) { Log.Warn("telefono", "aree di Riparazioni: " + ex.Message); }

        // Gli errori di Windows, coi nomi dei servizi presi dal catalogo quando c'è.
        try
        {
            BraleTra.Services.Risoluzioni.CatalogoRisoluzioni? cat = null;
            try { cat = catalogo?.Invoke(); } catch { }
            ing.Errori = ErroriPerIlTelefono.Leggi(cat is not null ? new Func<string, string>(cat.NomeInternoServizio) : null, DateTime.Now);
        }
        catch (Exception ex) { Log.Warn("telefono", "elenco degli errori: " + ex.Message); }

        // Each following section has its own try, so one failing source only leaves its field
        // empty and the snapshot is still sent.
        try { ing.Hardware = HardwareMeccanicoTelefono.LeggiHardware(() => new HardwareInfoService().Leggi()); }
        catch (Exception ex) { Log.Warn("telefono", "hardware per il telefono: " + ex.Message); }
        // La diagnosi del meccanico, riusata se ha meno di mezz'ora.
        try { if (meccanico is not null) ing.Meccanico = HardwareMeccanicoTelefono.LeggiMeccanico(() => meccanico().AnalizzaConCache(TimeSpan.FromMinutes(30))); }
        catch (Exception ex) { Log.Warn("telefono", "meccanico per il telefono: " + ex.Message); }

        try { ing.Storico = StoricoGrafici.Leggi(DateTime.Now); }
        catch (Exception ex) { Log.Warn("telefono", "storico dei grafici: " + ex.Message); }

        return ComponiStatoTelefono.Componi(ing, nomePc, azioni);
    }

    /// Le temperature, da quanto il PC è acceso, lo spazio messo da parte e le misure del conto del controllo di sistema.
    internal static void PortaLeTemperatureELeMisure(IngressoStato i)
    {
        var s = HardwareMonitorService.UltimaLettura; // vuota al primissimo avvio
        i.TemperaturaCpu = s?.Cpu?.TemperatureCelsius;
        var dischi = (s?.Disks ?? new()).Where(d => d.TemperatureCelsius.HasValue).Select(d => d.TemperatureCelsius!.Value).ToList();
        // With several disks the hottest one is reported, e.g. 38 and 51 °C give 51.
        i.TemperaturaDisco = dischi.Count > 0 ? dischi.Max() : null;
        try
        {
            var mon = App.Services?.GetService(typeof(HardwareMonitorService)) as HardwareMonitorService;
            var tGpu = TemperaturaService.TemperatureDellaScheda(mon?.ReadSensors()).Item1;
            i.TemperaturaGpu = tGpu > 0 ? tGpu : null; // 0 = nessuna scheda che la espone
        }
        catch { i.TemperaturaGpu = null; }
        i.TemperaturaMotivo = MotivoTemperatura(s is not null, i.TemperaturaCpu.HasValue,
                                                HardwareMonitorService.SensoriMessiDaParteOra, Helpers.Elevazione.Attiva());

        // Milliseconds since boot divided by 3,600,000 gives hours, e.g. 5,400,000 ms is 1.5
        // hours.
        i.UptimeOre = System.Environment.TickCount64 / 3_600_000.0;
        try { i.SpazioDaParte = SpazioDiBraleTra.Adesso(); } catch { }

        // Quanti programmi partono con Windows.
        var ava = -1;
        // -1 marks an unknown count, so CompletaLeMisure falls back to the check's value.
        try { ava = new StartupService().QuantiPartonoConWindows(); } catch { }

        // Gli aggiornamenti contati oggi, altrimenti quelli del diario.
        var aggiornamenti = MisureDelGiorno.Aggiornamenti;
        // The count time is kept only for a count made today; a count from the diary has no time
        // and never overrides the check.
        DateTime? quandoAgg = aggiornamenti < 0 ? null : MisureDelGiorno.QuandoAggiornamenti;
        if (aggiornamenti < 0)
        {
            try { aggiornamenti = MisureDelGiorno.AggiornamentiOppureDiario(new DiarioService().Load()); }
            catch { }
        }

        CompletaLeMisure(i, ControlloSistemaService.UltimaMisura, aggiornamenti, ava, MisureDelGiorno.UltimoPunto, quandoAgg);
    }

    /// L'area nella sezione del telefono di una cosa del conto: quella della sua pagina quando la pagina è della stessa voce, altrimenti quella della voce.
    public static string AreaDellaCosa(CosaDaGuardare? c)
    {
        // The errors area key wins over any page lookup.
        if ((c?.Id ?? "") == ContoDelleCose.ChiaveDellArea("errori")) return "errori";
        var tipo = ContoDelleCose.PaginaDellaCosa(c);
        // The page's area is used only when that page belongs to the same entry, so an entry
        // pointing to another entry's page keeps its own area.
        if (tipo is not null && ContoDelleCose.VoceDellaPagina(tipo) == (c?.Voce ?? ""))
        {
            var area = AreaNota(tipo.Name);
            if (area is not null) return area;
        }
        return AreaDellaVoce(c?.Voce);
    }

    /// L'area di una voce del catalogo; «sicurezza» quando non è nota.
    public static string AreaDellaVoce(string? voce) => AreaNota(voce) ?? "sicurezza";

    /// L'area di un nome (una voce o una pagina), dalle parole che contiene.
    private static string? AreaNota(string? voce)
    {
        // The checks run in order and the first match wins: a name with both "backup" and "update"
        // is a backup.
        var v = (voce ?? "").ToLowerInvariant();
        if (v.Contains("backup")) return "backup";
        if (v.Contains("update") || v.Contains("aggiorn")) return "aggiornamenti";
        if (v.Contains("restore") || v.Contains("ripristino")) return "ripristino";
        if (v.Contains("spazio") || v.Contains("space") || v.Contains("pulizia")) return "spazio";
        if (v.Contains("avvio") || v.Contains("startup")) return "avvio";
        if (v.Contains("hardware") || v.Contains("dischi")) return "hardware";
        if (v.Contains("tuning") || v.Contains("energia")) return "temperatura";
        // "saluteneltempo" already contains "salute", so both map to health.
        if (v.Contains("saluteneltempo") || v.Contains("salute")) return "salute";
        if (v.Contains("event") || v.Contains("errori")) return "errori";
        if (v.Contains("riparaz")) return "riparazioni";
        return null;
    }
}
