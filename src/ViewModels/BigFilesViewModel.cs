/*
 * Lets the user pick a folder and a size threshold, scans it on a background task through
 * BigFilesService, and shows the largest files in PiuGrandi and groups of identical copies in
 * Gruppi. The user can tick extra copies in the groups and delete them as a batch, or send one
 * large file to the Recycle Bin. Scanning and batch deletion share the IsBusy flag and the single
 * _cts source, which CancelCommand cancels. After any removal, deleted paths are pruned from both
 * lists, groups left with fewer than two rows are dropped, and AggiornaSelezione recomputes the
 * selection summary.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>Il contenuto della pagina “File grandi e doppioni”.</summary>
public sealed class BigFilesViewModel : ObservableObject
{
    /// <summary>
    /// The first five groups in the order the service returns them are created expanded: the
    /// constructor receives `piene++ &lt; 5`, so groups 0 to 4 get true and the rest false.
    /// </summary>
    internal const int GruppiApertiDiSerie = 5;

    private readonly BigFilesService _service;
    /// <summary>
    /// Non-null only while a scan or a batch deletion runs. It is created at the start and disposed
    /// and nulled in finally, so CancelCommand does nothing when idle.
    /// </summary>
    private CancellationTokenSource? _cts;

    public BigFilesViewModel(BigFilesService service)
    {
        // The "liberabile" key names the column that sorts the duplicate groups when the page
        // opens. The last lambda gives each row's title.
        OrdineDoppioni = new OrdineElenco("doppioni", new[]
        {
            ColonnaOrdine.Di<GruppoDoppioni>("file", "File", "File", x => x.Titolo, false),
            ColonnaOrdine.Di<GruppoDoppioni>("copie", "Copie", "Copies", x => x.Modello.CopyCount, true),
            ColonnaOrdine.Di<GruppoDoppioni>("dimensione", "Dimensione", "Size", x => x.Modello.SizeBytes, true),
            ColonnaOrdine.Di<GruppoDoppioni>("liberabile", "Spazio liberabile", "Space to free", x => x.Modello.WastedBytes, true),
        }, "liberabile", o => (o as GruppoDoppioni)?.Titolo, true);
        // Sorting is attached to the Gruppi instance itself. This works because Gruppi is get-only
        // and is only cleared and refilled, never replaced.
        OrdineDoppioni.Applica(Gruppi);

        OrdineFile = new OrdineElenco("file-grandi", new[]
        {
            ColonnaOrdine.Di<BigFileItem>("nome", "Nome e cartella", "Name and folder", x => x.Name, false),
            ColonnaOrdine.Di<BigFileItem>("modificato", "Modificato", "Modified", x => x.LastWrite, true),
            ColonnaOrdine.Di<BigFileItem>("dimensione", "Dimensione", "Size", x => x.SizeBytes, true),
        }, "dimensione", o => (o as BigFileItem)?.Name, true);
        // Same as for Gruppi: PiuGrandi keeps its instance, so the sort set here stays attached
        // across scans.
        OrdineFile.Applica(PiuGrandi);

        _service = service;

        // These labels must match the cases in SogliaBytes exactly. An unmatched label falls back
        // to 100 KB.
        foreach (var soglia in new[] { "100 KB", "1 MB", "10 MB", "100 MB" })
            Soglie.Add(soglia);

        // A failure while listing drives is only logged. Percorsi may then stay empty, Percorso
        // stays "", and CercaAsync returns at once until a folder is proposed.
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
                if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                    Percorsi.Add(drive.RootDirectory.FullName);
        }
        catch (Exception ex) { Log.Warn("bigfiles", "Lettura dischi non riuscita: " + ex.Message); }

        // Sets the field directly. Nothing is bound yet in the constructor, so no change
        // notification is needed.
        if (Percorsi.Count > 0) _percorso = Percorsi[0];
    }

    public ObservableCollection<string> Percorsi { get; } = new();
    public ObservableCollection<string> Soglie { get; } = new();
    public ObservableCollection<BigFileItem> PiuGrandi { get; } = new();
    public ObservableCollection<GruppoDoppioni> Gruppi { get; } = new();

    /// <summary>Gli esiti dell’ultima eliminazione, uno per copia.</summary>
    public ObservableCollection<EsitoDelLotto> EsitiDeiDoppioni { get; } = new();

    /// <summary>
    /// Derived from the collection, so it is not notified on its own. SvuotaGliEsiti and the end of
    /// Elimina raise it by hand after changing EsitiDeiDoppioni.
    /// </summary>
    public bool HaEsitiDeiDoppioni => EsitiDeiDoppioni.Count > 0;

    private string _esitoElimina = "";
    public string EsitoElimina { get => _esitoElimina; set => SetProperty(ref _esitoElimina, value); }

    private void SvuotaGliEsiti()
    {
        // Returns early so no change notification is raised when the collection is already empty.
        if (EsitiDeiDoppioni.Count == 0) return;
        EsitiDeiDoppioni.Clear();
        OnPropertyChanged(nameof(HaEsitiDeiDoppioni));
    }

    private string _percorso = "";
    public string Percorso { get => _percorso; set => SetProperty(ref _percorso, value); }

    private string _sogliaScelta = "100 KB";
    public string SogliaScelta { get => _sogliaScelta; set => SetProperty(ref _sogliaScelta, value); }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    private bool _haRisultati;
    public bool HaRisultati { get => _haRisultati; set => SetProperty(ref _haRisultati, value); }

    private string _statusText = Loc.T("Scegli dove cercare e premi “Cerca”: compaiono i file più grandi e le copie identiche.",
                                       "Choose a folder and press “Search”: you get the largest files and identical copies.");
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private string _intestazioneDoppioni = "";
    public string IntestazioneDoppioni { get => _intestazioneDoppioni; set => SetProperty(ref _intestazioneDoppioni, value); }

    private string _selezioneTesto = "";
    public string SelezioneTesto { get => _selezioneTesto; set => SetProperty(ref _selezioneTesto, value); }

    private bool _haSelezione;
    public bool HaSelezione { get => _haSelezione; set => SetProperty(ref _haSelezione, value); }

    private bool _haGruppi;
    public bool HaGruppi { get => _haGruppi; set => SetProperty(ref _haGruppi, value); }

    // Come le classifiche delle grandi pagine: si tocca l'intestazione di una colonna.
    public OrdineElenco OrdineFile { get; }
    public OrdineElenco OrdineDoppioni { get; }

    /// <summary>Propone una cartella in cui cercare: la mette in cima all’elenco e la sceglie.</summary>
    public void ProponiCartella(string path)
    {
        // Ignored while busy, so the chosen folder does not change under a running scan or
        // deletion.
        if (string.IsNullOrWhiteSpace(path) || IsBusy) return;
        // List Contains uses ordinal string equality, so the same folder typed with different
        // letter case is added as a second entry.
        if (!Percorsi.Contains(path)) Percorsi.Insert(0, path); // in cima
        Percorso = path;
    }

    private AsyncRelayCommand? _scanCommand;
    private RelayCommand? _cancelCommand, _eliminaCommand;
    private RelayCommand<GruppoDoppioni?>? _espandiCommand;

    /// <summary>
    /// Each command is built on first access and then reused, so bindings always see the same
    /// instance.
    /// </summary>
    public IAsyncRelayCommand ScanCommand => _scanCommand ??= new AsyncRelayCommand(CercaAsync);
    /// <summary>
    /// Any exception from Cancel is swallowed, for example ObjectDisposedException if the finally
    /// block of the running task has already disposed the source.
    /// </summary>
    public IRelayCommand CancelCommand => _cancelCommand ??= new RelayCommand(() => { try { _cts?.Cancel(); } catch { } });
    public IRelayCommand EliminaCommand => _eliminaCommand ??= new RelayCommand(Elimina);

    public IRelayCommand ScegliLeCopieInPiuCommand => _scegliLeCopieInPiuCommand ??= new RelayCommand(() =>
    {
        // Ticking is refused while busy. Unticking in TogliLaSelezioneCommand has no such check.
        if (IsBusy) return;
        // Each group ticks its own extra copies. The selection summary is then recomputed once,
        // after all groups.
        foreach (var gruppo in Gruppi) gruppo.ScegliLeCopieInPiu(true);
        AggiornaSelezione();
    });

    public IRelayCommand TogliLaSelezioneCommand => _togliLaSelezioneCommand ??= new RelayCommand(() =>
    {
        foreach (var gruppo in Gruppi) gruppo.ScegliLeCopieInPiu(false);
        AggiornaSelezione();
    });

    public IRelayCommand<object?> ApriPosizioneCommand => _apriPosizioneCommand ??= new RelayCommand<object?>(ApriPosizione);
    public IRelayCommand<BigFileItem?> CestinaCommand => _cestinaCommand ??= new RelayCommand<BigFileItem?>(Cestina);
    /// <summary>
    /// Flips the expanded state of the group passed as parameter. A null parameter is ignored.
    /// </summary>
    public IRelayCommand<GruppoDoppioni?> EspandiCommand => _espandiCommand ??= new RelayCommand<GruppoDoppioni?>(g => { if (g is not null) g.Espanso = !g.Espanso; });

    /// <summary>
    /// Converts the label into bytes with shifts. For example, "10 MB" gives 10 &lt;&lt; 20 =
    /// 10,485,760, and "100 KB" or any unknown label gives 100 &lt;&lt; 10 = 102,400.
    /// </summary>
    private long SogliaBytes() => _sogliaScelta switch
    {
        "1 MB" => 1L << 20,
        "10 MB" => 10L << 20,
        "100 MB" => 100L << 20,
        _ => 100L << 10,
    };

    private RelayCommand? _scegliLeCopieInPiuCommand, _togliLaSelezioneCommand;
    private RelayCommand<BigFileItem?>? _cestinaCommand;

    private async Task CercaAsync()
    {
        // Returns without touching state when a scan or deletion is already running, or when no
        // folder is chosen.
        if (IsBusy || string.IsNullOrWhiteSpace(Percorso)) return;
        // Folder and threshold are copied before the await, so later edits to the fields do not
        // change the scan in progress.
        var bersaglio = Percorso;
        var soglia = SogliaBytes();
        IsBusy = true; HaRisultati = false;
        // Old results, earlier deletion outcomes and the selection summary are cleared before the
        // new scan. The summary then shows the empty state while the scan runs.
        PiuGrandi.Clear(); Gruppi.Clear();
        EsitoElimina = ""; SvuotaGliEsiti(); AggiornaSelezione();
        StatusText = Loc.T("Lettura dell'elenco file in corso…", "Reading the file list…");

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Progress is created on the UI thread and posts its callbacks back to that thread. Once
        // GroupsTotal is above zero, the text switches from counting files to comparing
        // fingerprints.
        var avanzamento = new Progress<ScanProgress>(p => StatusText = p.GroupsTotal > 0
            ? Loc.T($"Confronto delle impronte: gruppo {p.GroupsDone:N0} di {p.GroupsTotal:N0} (su {p.FilesSeen:N0} file esaminati).",
                     $"Comparing fingerprints: group {p.GroupsDone:N0} of {p.GroupsTotal:N0} (of {p.FilesSeen:N0} files scanned).")
            : Loc.T($"Esaminati {p.FilesSeen:N0} file…", $"Scanned {p.FilesSeen:N0} files…"));

        try
        {
            // The token is also passed to Task.Run. If cancellation comes before the work starts,
            // the await throws OperationCanceledException and that catch handles it.
            var trovati = await Task.Run(
                () => _service.Scan(bersaglio, soglia, 20, ct, avanzamento, true), ct);

            foreach (var f in trovati.Largest)
            {
                // Each large file gets a reason it must not be touched, or "" when SafetyGuard
                // reports no protection.
                f.PercheNonSiTocca = PercheNonSiTocca(f.FullPath);
                PiuGrandi.Add(f);
            }

            var piene = 0;
            // Groups arrive already in the service's order. AggiornaSelezione is passed so that
            // ticking a row inside a group updates the page summary.
            foreach (var gruppo in trovati.Groups)
                Gruppi.Add(new GruppoDoppioni(gruppo, AggiornaSelezione, piene++ < GruppiApertiDiSerie));

            HaRisultati = true;
            IntestazioneDoppioni = IntestazioneDi(trovati.GroupsFound, trovati.WastedBytesTotal);
            // When the service returned only part of the groups found, the header adds how many
            // are shown.
            if (trovati.GroupsTruncated)
                IntestazioneDoppioni += Loc.T($" Mostrati i {trovati.Groups.Count:N0} gruppi che liberano più spazio.",
                                               $" Showing the {trovati.Groups.Count:N0} groups that free the most space.");
            StatusText = Loc.T($"{bersaglio}: esaminati {trovati.FilesScanned:N0} file.",
                                $"{bersaglio}: {trovati.FilesScanned:N0} files scanned.");
        }
        catch (OperationCanceledException) { StatusText = Loc.T("Ricerca annullata.", "Search canceled."); }
        catch (Exception ex)
        {
            // The full exception goes to the log, and only a user-facing message reaches
            // StatusText.
            Log.Error("bigfiles", ex);
            StatusText = MessaggioDiErrore.PerLUtente("bigfiles", "ricerca dei file grandi", ex);
        }
        finally
        {
            // The source is disposed and cleared whatever the outcome. The final AggiornaSelezione
            // sets HaGruppi from the groups just added.
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            IsBusy = false;
            AggiornaSelezione();
        }
    }

    /// <summary>Perché un file dei risultati non si tocca.</summary>
    private static string PercheNonSiTocca(string? percorso) => SafetyGuard.PercheProtetto(percorso) switch
    {
        MotivoProtezione.Nessuno => "",
        MotivoProtezione.Windows => Loc.T("File di Windows: lo gestisce il sistema", "Windows file: the system looks after it"),
        MotivoProtezione.Programma => Loc.T("Fa parte di un programma installato", "Part of an installed program"),
        MotivoProtezione.AltroUtente => Loc.T("È di un altro utente di questo computer", "Belongs to another user of this computer"),
        MotivoProtezione.BraleTra => Loc.T("Fa parte di BraleTra", "Part of BraleTra"),
        _ => Loc.T("Non si riesce a leggerlo: meglio non toccarlo", "It can't be read: better not to touch it"),
    };

    /// <summary>
    /// Counts every ticked row in every group. Each row adds its group's SizeBytes, since all
    /// copies in a group share one size. For example, 3 ticked rows in a 2 MB group and 1 in a 500
    /// KB group give n = 4 and 6.5 MB.
    /// </summary>
    private void AggiornaSelezione()
    {
        var n = 0;
        long spazio = 0;
        foreach (var g in Gruppi)
        {
            foreach (var riga in g.Righe)
                if (riga.Selezionato) { n++; spazio += g.Modello.SizeBytes; }
        }
        HaSelezione = n > 0;
        HaGruppi = Gruppi.Count > 0;
        // In the plural form {1} is the formatted size and {2} the count, matching the order of
        // the two trailing arguments.
        SelezioneTesto = n == 0
            ? Loc.T("Nessuna copia scelta. Di ogni gruppo ne resta sempre una.",
                    "No copy chosen. One copy of each group always stays.")
            : Loc.N(n, "1 copia scelta · {1}", "{2} copie scelte · {1}",
                    "1 copy chosen · {1}", "{2} copies chosen · {1}",
                    CleanupService.FormatBytes(spazio), n.ToString("N0"));
    }

    /// <summary>Le copie spuntate che si possono eliminare, gruppo per gruppo: ogni gruppo è raccolto
    /// solo se dopo il filtro ne resta qualcuna.</summary>
    internal static List<(DuplicateGroup Gruppo, List<VoceDelLotto> SpuntateCancellabili)> CopieScelte(
        IEnumerable<GruppoDoppioni> gruppi)
    {
        var scelte = new List<(DuplicateGroup Gruppo, List<VoceDelLotto> SpuntateCancellabili)>();
        foreach (var gruppo in gruppi)
        {
            // Collects the full paths of the ticked rows in this group. Groups with none ticked
            // are skipped on the next line.
            var spuntate = gruppo.Righe.Where(r => r.Selezionato).Select(r => r.FullPath).ToList();
            if (spuntate.Count == 0) continue;
            // FiltraCancellabili decides which ticked paths may go. Each survivor becomes a
            // single-file entry whose weight and byte count are the group's file size.
            var raccolte = BigFilesService.FiltraCancellabili(gruppo.Modello, spuntate)
                .Select(p => new VoceDelLotto { Nome = p, Percorso = p, Cartella = false, Peso = gruppo.Modello.SizeBytes, ByteDeiFile = gruppo.Modello.SizeBytes })
                .ToList();
            // A group whose ticked copies were all filtered out is left out, so an empty result
            // means nothing can be deleted.
            if (raccolte.Count > 0) scelte.Add((gruppo.Modello, raccolte));
        }
        return scelte;
    }

    private async void Elimina()
    {
        // Refused while a scan or another deletion is running, because both use IsBusy and _cts.
        if (IsBusy) return;

        var scelte = CopieScelte(Gruppi);
        // Previous outcomes are cleared before the new attempt, including when it ends at once
        // with nothing to delete.
        EsitoElimina = ""; SvuotaGliEsiti();
        if (scelte.Count == 0)
        {
            EsitoElimina = Loc.T("Nessun file da eliminare: le copie selezionate sono protette o sono le uniche rimaste.",
                                  "Nothing to delete: the selected copies are protected or are the only ones left.");
            return;
        }

        // The first predicate marks protected files. The second is true when SafetyGuard does not
        // answer NonCiSta for the file's path and size, so it tells Prepara whether the file can
        // go to the bin.
        var piano = LottoDaEliminare.Prepara(scelte.SelectMany(s => s.SpuntateCancellabili),
                                              v => SafetyGuard.IsProtectedFile(v.Percorso),
                                              v => SafetyGuard.CiStaNelCestino(v.Percorso, v.ByteDeiFile, out _) != SafetyGuard.PostoNelCestino.NonCiSta);
        // Prepara can leave nothing to delete even when CopieScelte found entries. The same
        // message is shown in that case.
        if (piano.DaEliminare == 0)
        {
            EsitoElimina = Loc.T("Nessun file da eliminare: le copie selezionate sono protette o sono le uniche rimaste.",
                                  "Nothing to delete: the selected copies are protected or are the only ones left.");
            return;
        }

        var (titolo, messaggio, dettaglio) = LottoDaEliminare.Domanda(piano);
        messaggio = messaggio + "\n\n" + Loc.T("Di ogni gruppo resta sempre almeno una copia.", "At least one copy of each group always remains.");

        // When the plan asks for it, the stronger confirmation with the "Elimina" label is shown.
        // Otherwise the Recycle Bin wording is used. Declining leaves every file and row
        // untouched.
        bool procedi = piano.ChiedeLaParola
            ? DangerGate.Confirm(titolo, messaggio, false, Loc.T("Elimina", "Delete"), "", false, true, "", dettaglio)
            : DangerGate.Confirm(titolo, messaggio, true, Loc.T("Sposta nel Cestino", "Move to Recycle Bin"), "", false, false, "", dettaglio);
        if (!procedi) return;

        var fermati = 0;   // gruppi a cui non si è toccato nulla perché la copia da tenere non c'è più
        var cambiati = 0;  // file lasciati perché cambiati o spariti dopo la ricerca
        // Starts empty so the pruning and summary below still run when the background work throws.
        IReadOnlyList<EsitoDelLotto> esiti = Array.Empty<EsitoDelLotto>();
        string eccezione = "";
        IsBusy = true; StatusText = Loc.T("Controllo delle copie che restano…", "Checking the copies that stay…");
        _cts = new CancellationTokenSource();
        var ferma = _cts.Token;
        // Start time in UTC, given to FiniteNelCestino together with the moved entries once the
        // bin step finishes.
        var inizio = DateTime.UtcNow;

        try
        {
            esiti = await Task.Run(() =>
            {
                // Appena prima di cancellare si controlla ancora che la copia che resta esista e sia
                // come era alla ricerca.
                var confermati = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // For each group, RicontrollaLaCopiaCheResta returns the paths still allowed to go
                // and flags when the kept copy is gone or changed. FileAncoraComeAllaRicerca then
                // keeps only the files still matching the scan and counts the others.
                foreach (var (gruppo, spuntate) in scelte)
                {
                    // Stopping here leaves the remaining groups unconfirmed. Their files are then
                    // removed from the plan below, so nothing of them is deleted.
                    if (ferma.IsCancellationRequested) break;
                    var percorsi = spuntate.Select(x => x.Percorso).ToList();
                    var darisparmiare = BigFilesService.RicontrollaLaCopiaCheResta(gruppo, percorsi, BigFilesService.DimensioneAdesso, BigFilesService.ImprontaAdesso, out var copiaGiaSparitaOCambiata);
                    if (copiaGiaSparitaOCambiata) fermati++;
                    confermati.UnionWith(BigFilesService.FileAncoraComeAllaRicerca(gruppo, darisparmiare, BigFilesService.DimensioneAdesso, BigFilesService.DataModificaAdesso, out var sonoCambiati));
                    cambiati += sonoCambiati;
                }
                // Quelle che il ricontrollo ha tolto non si cancellano.
                foreach (var lista in new[] { piano.NelCestino, piano.PerSempre })
                    for (var i = lista.Count - 1; i >= 0; i--)
                        if (!confermati.Contains(lista[i].Percorso)) lista.RemoveAt(i);
                // When the recheck removed everything, an empty result is returned. The summary
                // then explains that the files changed after the search.
                if (piano.DaEliminare == 0) return (IReadOnlyList<EsitoDelLotto>)Array.Empty<EsitoDelLotto>();
                // Bin moves and permanent deletions use separate SafetyGuard calls. Progress
                // reports are discarded, and the same token lets CancelCommand stop the batch.
                return LottoDaEliminare.Esegui(piano, v => SafetyGuard.TrySpostaNelCestino(v.Percorso, false, v.ByteDeiFile),
                    v => SafetyGuard.TryEliminaPerSempre(v.Percorso, false), (_, _, _) => { }, ferma,
                    SpaceAnalyzerViewModel.VociInsiemeNelCestino,
                    spostate => SafetyGuard.FiniteNelCestino(spostate.Select(x => x.Percorso), inizio));
            });
        }
        catch (Exception ex)
        {
            Log.Error("bigfiles", ex);
            eccezione = MessaggioDiErrore.PerLUtente("bigfiles", "l’eliminazione delle copie", ex);
        }
        finally
        {
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            IsBusy = false;
        }

        // Only paths moved to the bin or deleted permanently count as removed. Rows for any other
        // outcome stay in the lists.
        var eliminati = new HashSet<string>(esiti.Where(e => e.Esito is EsitoVoceDelLotto.Spostata or EsitoVoceDelLotto.CancellataDefinitivamente)
            .Select(e => e.Voce.Percorso), StringComparer.OrdinalIgnoreCase);
        // Walks groups and rows backwards so RemoveAt does not shift the indexes still to be
        // visited.
        for (var i = Gruppi.Count - 1; i >= 0; i--)
        {
            var gruppo = Gruppi[i];
            for (var k = gruppo.Righe.Count - 1; k >= 0; k--)
            {
                var percorso = gruppo.Righe[k].FullPath;
                if (!eliminati.Contains(percorso)) continue;
                // The model's file list is pruned too, so Aggiorna recomputes the group from the
                // copies that remain.
                gruppo.Modello.Files.RemoveAll(f => string.Equals(f.FullPath, percorso, StringComparison.OrdinalIgnoreCase));
                gruppo.Righe.RemoveAt(k);
            }
            // Un gruppo da una sola copia non è più un doppione: si toglie e si ricalcola quel che rimane.
            if (gruppo.Righe.Count < 2) Gruppi.RemoveAt(i);
            else gruppo.Aggiorna();
        }
        // I file cancellati se ne vanno anche dall'elenco «I file più grandi».
        for (var i = PiuGrandi.Count - 1; i >= 0; i--)
            if (eliminati.Contains(PiuGrandi[i].FullPath)) PiuGrandi.RemoveAt(i);
        AggiornaSelezione();
        // Asks for the space figures to be remeasured only when at least one file actually went.
        if (eliminati.Count > 0)
            CureEventi.Rimisura("spazio");
        // The header is rebuilt from the remaining groups. When none remain, it uses the
        // after-deletion wording instead of "none found".
        IntestazioneDoppioni = IntestazioneDi(Gruppi.Count, Gruppi.Sum(g => g.Modello.WastedBytes), true);
        StatusText = "";
        // An exception message takes precedence, then the batch summary. Only when there are no
        // outcomes at all does it fall back to the files-changed message.
        var riepilogo = eccezione.Length > 0 ? eccezione
            : esiti.Count > 0 ? LottoDaEliminare.Riepilogo(esiti)
            : Loc.T("Nessun file eliminato: i file sono cambiati o spariti dopo la ricerca. Rifai la ricerca.",
                     "No file deleted: the files changed or disappeared after the search. Search again.");
        // Appends how many groups the recheck left alone because the copy to keep had vanished or
        // changed.
        if (fermati > 0) riepilogo += " " + Loc.N(fermati,
            "1 gruppo non è stato toccato: la copia che doveva restare non c'è più o è cambiata dopo la ricerca.",
            "{0} gruppi non sono stati toccati: la copia che doveva restare non c'è più o è cambiata dopo la ricerca.",
            "1 group was left alone: the copy that had to stay is gone or changed after the search.",
            "{0} groups were left alone: the copy that had to stay is gone or changed after the search.");
        if (cambiati > 0) riepilogo += " " + Loc.N(cambiati,
            "1 file non è stato toccato: è cambiato o sparito dopo la ricerca.",
            "{0} file non sono stati toccati: sono cambiati o spariti dopo la ricerca.",
            "1 file was left alone: it changed or disappeared after the search.",
            "{0} files were left alone: they changed or disappeared after the search.");
        EsitoElimina = riepilogo;
        // Outcomes are added one by one. HaEsitiDeiDoppioni is then raised by hand, since it is
        // derived from the collection.
        foreach (var e in esiti) EsitiDeiDoppioni.Add(e);
        OnPropertyChanged(nameof(HaEsitiDeiDoppioni));
    }

    /// <summary>«42 gruppi di copie identiche · liberi 1,2 GB tenendone una per gruppo» — o il conto della
    /// lista svuotata da una eliminazione.</summary>
    internal static string IntestazioneDi(int gruppi, long liberabili, bool dopoUnEliminazione = false)
        => gruppi > 0
            ? Loc.N(gruppi,
                     "1 gruppo di copie identiche · liberi {1} tenendone una",
                     "{0} gruppi di copie identiche · liberi {1} tenendone una per gruppo",
                     "1 group of identical copies · free {1} by keeping one",
                     "{0} groups of identical copies · free {1} by keeping one per group",
                     CleanupService.FormatBytes(Math.Max(0, liberabili)))
            : dopoUnEliminazione ? Loc.T("Nessun doppione rimasto in elenco.", "No duplicates left in the list.")
            : Loc.T("Nessun doppione trovato: non ci sono file tuoi con lo stesso contenuto.",
                    "No duplicates found: none of your files have the same content.");

    private RelayCommand<object?>? _apriPosizioneCommand;

    /// <summary>Apre la posizione del file in Esplora risorse (si accetta un <see cref="BigFileItem"/>,
    /// una riga o un gruppo di doppioni — da lì se ne prende la copia da tenere — o un percorso).</summary>
    private void ApriPosizione(object? item)
    {
        // For a duplicate group, the copy to keep is opened. If the group has no Keeper, the path
        // is null and nothing happens.
        var percorso = item switch
        {
            BigFileItem f => f.FullPath,
            RigaDoppione r => r.FullPath,
            GruppoDoppioni g => g.Modello.Keeper?.FullPath,
            string s => s,
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(percorso)) return;
        // Opens Explorer with the file selected. The path is quoted so spaces in it stay part of
        // the argument.
        try { Process.Start(new ProcessStartInfo { FileName = ProcessRunner.ResolveSystemExe("explorer.exe"), Arguments = $"/select,\"{percorso}\"", UseShellExecute = true }); }
        catch (Exception ex)
        {
            Log.Warn("bigfiles", "Apertura posizione non riuscita: " + ex.Message);
            StatusText = Loc.T("Impossibile aprire la cartella.", "Couldn't open the folder.");
        }
    }

    /// <summary>Manda nel Cestino un singolo file grande (conferma, controlli sul file) e toglie
    /// l’elemento dall’elenco.</summary>
    private void Cestina(BigFileItem? file)
    {
        // Returns silently for a null item or one without a path.
        if (file is null || string.IsNullOrWhiteSpace(file.FullPath)) return;
        // The fit check runs before the confirmation. A file the bin cannot hold is never offered,
        // because Windows would delete it permanently instead.
        if (SafetyGuard.CiStaNelCestino(file.FullPath, file.SizeBytes, out var motivoDelNo)
            == SafetyGuard.PostoNelCestino.NonCiSta)
        {
            StatusText = Loc.T($"“{file.Name}” non si sposta nel Cestino: non ci sta (è più grande dello spazio del Cestino, oppure su quel disco il Cestino non c’è). Windows lo cancellerebbe per sempre, quindi non è stato toccato.",
                               $"“{file.Name}” can't go to the Recycle Bin: it doesn't fit (it's bigger than the Recycle Bin, or that disk has no Recycle Bin). Windows would delete it for good, so it was left alone.");
            return;
        }
        var titolo = Loc.T($"Spostare “{file.Name}” nel Cestino?", $"Move “{file.Name}” to the Recycle Bin?");
        var messaggio = Loc.T($"{file.Name} · {CleanupService.FormatBytes(file.SizeBytes)}\n\n{file.Folder}\n\nIl file resta recuperabile dal Cestino di Windows finché non viene svuotato.",
                               $"{file.Name} · {CleanupService.FormatBytes(file.SizeBytes)}\n\n{file.Folder}\n\nThe file stays recoverable from the Windows Recycle Bin until it's emptied.");
        if (!DangerGate.Confirm(titolo, messaggio, true, Loc.T("Sposta nel Cestino", "Move to Recycle Bin"))) return;
        IReadOnlyList<string> mandate;
        try
        {
            // The call returns the paths it actually moved, so an empty list means the file stayed
            // where it was.
            mandate = SafetyGuard.TryDeleteFilesToRecycleBin(new[] { file.FullPath });
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("bigfiles", "lo spostamento nel Cestino", ex);
            return;
        }

        if (mandate.Count == 0)
        {
            StatusText = Loc.T($"“{file.Name}” non si è spostato. Di solito è aperto in un programma, oppure la cartella non dà il permesso di toccarlo: chiudi il programma e riprova, oppure apri la cartella che lo contiene e controlla.",
                                $"“{file.Name}” wasn't moved. Usually it's open in a program, or the folder doesn't allow touching it: close the program and try again, or open the folder that contains it and check.");
            return;
        }

        // The size is read before the item leaves the list, so the message can report it.
        var liberati = file.SizeBytes;
        PiuGrandi.Remove(file);
        // Se faceva parte di un gruppo di copie identiche, lo si toglie anche da lì.
        ToglieDaiDoppioni(file.FullPath);
        StatusText = Loc.T($"“{file.Name}” spostato nel Cestino ({CleanupService.FormatBytes(liberati)}). Si recupera dal Cestino di Windows; lo spazio si libera quando lo svuoti.",
                            $"“{file.Name}” moved to the Recycle Bin ({CleanupService.FormatBytes(liberati)}). It can be recovered from the Windows Recycle Bin; the space is freed when you empty it.");
        // Asks for the space figures to be remeasured after a successful move.
        CureEventi.Rimisura("spazio");
    }

    /// <summary>
    /// Removes one path from every duplicate group, using the same pruning as after a batch
    /// deletion. Groups left with fewer than two rows disappear, and the others recompute.
    /// </summary>
    private void ToglieDaiDoppioni(string percorso)
    {
        for (var i = Gruppi.Count - 1; i >= 0; i--)
        {
            var g = Gruppi[i];
            for (var k = g.Righe.Count - 1; k >= 0; k--)
            {
                if (!string.Equals(g.Righe[k].FullPath, percorso, StringComparison.OrdinalIgnoreCase)) continue;
                g.Modello.Files.RemoveAll(f => string.Equals(f.FullPath, percorso, StringComparison.OrdinalIgnoreCase));
                g.Righe.RemoveAt(k);
            }
            if (g.Righe.Count < 2) Gruppi.RemoveAt(i);
            else g.Aggiorna();
        }
        AggiornaSelezione();
        // The header is rewritten only after a scan has produced results, so the placeholder text
        // is never replaced by a count before any search.
        if (HaRisultati)
            IntestazioneDoppioni = IntestazioneDi(Gruppi.Count, Gruppi.Sum(g => g.Modello.WastedBytes), dopoUnEliminazione: true);
    }
}
