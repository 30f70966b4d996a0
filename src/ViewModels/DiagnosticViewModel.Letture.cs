/*
 * Runs the diagnostic doctors under time limits and turns their results and the program crash data
 * into view state. LeggiInParallelo spreads readings over a bounded number of threads. Each
 * LeggiGuaio call wraps LeggiEntroIlTempo, records the result and hands it to its card on the UI
 * dispatcher with an ordering ticket. Readings that time out are collected in the shared
 * _lettureScadute list, which is locked on itself, and DiLeLettureScadute later reports and
 * empties it. The rest maps a remedy key to the cards to reread, drives the speed measurement,
 * builds the crashing-program rows and their filtered signals, and searches winget for program
 * updates, caching winget's list until an update is applied.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel : ObservableObject
{
    /// <summary>Legge un dottore entro il tempo: se un'altra lettura è già scaduta, con il tempo più corto di dopo un blocco;
    /// un dottore che non ha risposto non si rilegge. Se non risponde, il nome finisce fra le letture scadute e l'esito è null.</summary>
    internal static DiagnosiGuaio LeggiEntroIlTempo(Func<DiagnosiGuaio> leggi, string nome, List<string> scadute)
    {
        // The list is shared by parallel readings, so it is read under its own lock. Only this
        // snapshot decides the timeout below, and another reading may add to the list right after.
        bool giaScadute;
        lock (scadute)
        {
            giaScadute = scadute.Count > 0;
        }
        // A doctor that already failed to answer in an earlier reading is not started again.
        // Control falls straight through to recording it as timed out, so the result is null
        // without any wait.
        if (!LettureRecenti.HaNonRisposto(nome))
        {
            // Once any reading in the list has timed out, the shorter TempoDopoUnBlocco is used,
            // so one stuck part of Windows does not make every following doctor wait the full
            // time.
            var tempo = giaScadute ? LettureRecenti.TempoDopoUnBlocco : TempoDiUnaLettura;
            // The reading runs on the thread pool and Entro waits at most the given milliseconds.
            // TotalMilliseconds is cast to int, so fractions are dropped. On timeout esito is not
            // used.
            if (LavoroLasciato.Entro(Task.Run(leggi), (int)tempo.TotalMilliseconds, "lettura di " + nome, out var esito))
                return esito;
            Services.Log.Warn("diagnostica", "dottore " + nome + ": non ha risposto in tempo");
            // Marking the doctor here is what makes the check above skip it in later readings.
            LettureRecenti.NonRisponde(nome);
        }
        lock (scadute)
        {
            // Contains keeps each name once, even when the same doctor times out in several
            // readings.
            if (!scadute.Contains(nome)) scadute.Add(nome);
        }
        return null;
    }

    /// <summary>Come <see cref="LeggiEntroIlTempo(Func{DiagnosiGuaio}, string, List{string})"/>, ma con un quarto del tempo
    /// e un valore di riserva quando la lettura non risponde.</summary>
    private static T EntroOppure<T>(Func<T> leggi, T riserva, string nome)
    {
        // The wait is a quarter of the normal reading time: if TempoDiUnaLettura were 20 seconds,
        // the wait would be 5000 ms. Unlike LeggiEntroIlTempo, nothing is skipped for readings
        // that failed before, and the shared _lettureScadute list is always the one used.
        if (LavoroLasciato.Entro(Task.Run(leggi), (int)(TempoDiUnaLettura.TotalMilliseconds / 4), "lettura di " + nome, out var esito))
            return esito;
        Services.Log.Warn("diagnostica", nome + ": non ha risposto in tempo");
        lock (_lettureScadute)
        {
            // This is the same deduplicated list that DiLeLettureScadute reports, so a timed-out
            // secondary value still appears in the banner.
            if (!_lettureScadute.Contains(nome)) _lettureScadute.Add(nome);
        }
        // The fallback is returned as if it had been read; only the timed-out list shows that it
        // was not.
        return riserva;
    }

    private void DiLeLettureScadute()
    {
        string elenco;
        lock (_lettureScadute)
        {
            // When nothing timed out there is no banner, and _lettureIncomplete is left unchanged.
            if (_lettureScadute.Count == 0) return;
            // Names are mapped to display names before Distinct, so two readings that share a
            // display name appear once. Joining and clearing happen inside the same lock, so a
            // timeout added concurrently is either in this message or kept for the next one.
            elenco = string.Join(", ", _lettureScadute.Select(ControlloQuadro.NomeDellaLettura).Distinct(StringComparer.Ordinal));
            _lettureScadute.Clear();
        }
        // This marks the current results as partial. It is set outside the lock, after the list
        // has been emptied.
        _lettureIncomplete = true;
        MostraEsitoInCima(Loc.T("Controllo", "Check"), false,
            Loc.T("Queste aree non hanno risposto in tempo e restano da rileggere: {0}. Di solito è una parte di Windows bloccata: premi Ricontrolla fra qualche minuto.",
                  "These areas didn't answer in time and still need reading: {0}. It's usually a stuck part of Windows: press Re-check in a few minutes.", elenco));
    }

    /// <summary>
    /// Reports a whole reading that ran out of time, rather than single areas. The same message
    /// goes both to StatusText and to the top banner.
    /// </summary>
    private void DiLaLetturaScaduta()
    {
        var messaggio = Loc.T("La lettura non ha finito in tempo: una parte di Windows non risponde. I tasti sono di nuovo attivi: premi Ricontrolla fra qualche minuto.",
            "The reading didn't finish in time: a part of Windows isn't answering. The buttons work again: press Re-check in a few minutes.");
        Services.Log.Warn("diagnostica", "lettura di Riparazioni: non finita in tempo");
        StatusText = messaggio;
        MostraEsitoInCima(Loc.T("Controllo", "Check"), false, messaggio);
    }

    /// <summary>Legge uno dei dottori e mette il risultato nella tessera corrispondente: ogni dottore è finito da sé, non c'è un blocco unico.</summary>
    private static void LeggiGuaio(GuaioVista vista, Func<DiagnosiGuaio> leggi, string nome)
    {
        // The ticket is taken before reading, so order follows start time: Imposta can reject a
        // result whose reading started before a newer one already shown on the card.
        var biglietto = OrdineDelleLetture.Nuova();
        // The value of Giro at the start is handed to Ricorda together with the result.
        var cominciata = Services.Risoluzioni.LettureRecenti.Giro;
        var tempo = Stopwatch.StartNew();
        DiagnosiGuaio esito = null;
        try
        {
            // The reading is measured under the name "controllo <nome>" and checked against the
            // shared timed-out list. A timeout gives null here, not an exception.
            esito = TempiDelleLetture.Misura("controllo " + nome, () => LeggiEntroIlTempo(leggi, nome, _lettureScadute));
        }
        catch (Exception ex)
        {
            // A doctor that throws leaves esito null. The card then receives null, and the other
            // parallel readings carry on.
            Services.Log.Warn("diagnostica", "dottore " + nome + ": " + ex.Message);
        }
        var ms = tempo.ElapsedMilliseconds;
        // Only readings of 150 ms or more are logged, so fast doctors stay out of the log.
        if (ms >= 150) Services.Log.Info("diagnostica", "controllo " + nome + ": " + ms + " ms");
        Services.Risoluzioni.LettureRecenti.Ricorda(esito, cominciata);
        // In ordine rispetto agli altri dottori: chi ha finito dopo non può rimettere dentro un esito scartato come vecchio.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Invoke is synchronous: the worker thread waits until the UI thread has applied or
            // rejected the result.
            if (!vista.Imposta(esito, biglietto))
                Services.Log.Info("diagnostica", "lettura di " + nome + " partita prima di una piu' nuova: scartata");
        });
    }

    /// <summary>Quanti dottori leggono insieme: la metà dei processori (da 1 a 6).</summary>
    internal static int ControlliInsieme =>
        Math.Clamp(Environment.ProcessorCount / 2, 1, 6);

    /// <summary>Li legge insieme invece che uno dopo l'altro. Ciascuno abbassa la propria priorità nel thread in cui gira, e la ripristina.</summary>
    private static void LeggiInParallelo(List<(GuaioVista, Func<DiagnosiGuaio>, string)> letture)
    {
        // Parallel.ForEach blocks the caller until every reading has finished or timed out, with
        // at most ControlliInsieme running at once.
        Parallel.ForEach(letture, new ParallelOptions { MaxDegreeOfParallelism = ControlliInsieme }, l =>
        {
            var io = Thread.CurrentThread;
            // Pool threads are reused, so the original priority is saved here and restored in
            // finally. Otherwise the lowered priority would stay with the thread for unrelated
            // work.
            var prima = io.Priority;
            // A failure to change priority is ignored, and the reading simply runs at the thread's
            // current priority.
            try { io.Priority = ThreadPriority.BelowNormal; } catch { }
            try { LeggiGuaio(l.Item1, l.Item2, l.Item3); }
            finally { try { io.Priority = prima; } catch { } }
        });
    }

    /// <summary>Quali tessere rileggere dopo una cura, data la chiave del rimedio: conta la parte prima del primo punto o dei due punti.</summary>
    internal static IReadOnlyList<string> TesserePerCura(string chiaveCura)
    {
        // Se la chiave è di una misura rifatta, conta la famiglia del guasto di base.
        var rimisurata = AggiornamentoDopoCura.FamigliaRimisurata(chiaveCura);
        // An empty result means the key is not a remeasurement, and the key is kept as given.
        if (rimisurata.Length > 0) chiaveCura = rimisurata;
        var t = (chiaveCura ?? "").Trim().ToLowerInvariant();
        // Only the part before the first '.' or ':' counts. For example, "Rete.dns:reset" becomes
        // "rete" and yields rete and connessione. A null key becomes "" and ends in the empty
        // array, as does any unknown code.
        var codice = t.Split('.', ':')[0];
        // Several codes also reread related cards. For example, "ora" refreshes connessione too,
        // and "memoria" rereads schermata-blu and ram rather than a card of its own name.
        return codice switch
        {
            "rete" => new[] { "rete", "connessione" },
            "windows-update" => new[] { "windows-update" },
            "audio" => new[] { "audio" },
            "stampa" or "stampanti" or "spooler" => new[] { "stampa" },
            "store" => new[] { "store" },
            "esplora" => new[] { "esplora" },
            "ricerca" => new[] { "ricerca" },
            "ora" => new[] { "ora", "connessione" },
            "avvio" => new[] { "avvio-lento", "lentezza", "avvio-sospetto" },
            "lentezza" => new[] { "lentezza", "avvio-lento" },
            "sospensione" => new[] { "sospensione" },
            "video" => new[] { "video", "schermi" },
            "usb" => new[] { "usb" },
            "bluetooth" => new[] { "bluetooth" },
            "webcam" or "microfono" or "microfono-webcam" => new[] { "microfono-webcam" },
            "processo" => new[] { "processo" },
            "integrita" => new[] { "programmi", "schermata-blu", "windows-update" },
            "programmi" or "programma" => new[] { "programmi" },
            "profilo" => new[] { "profilo" },
            "spazio" => new[] { "spazio-nascosto" },
            "batteria" => new[] { "batteria" },
            "temperatura" => new[] { "temperatura" },
            "schermata-blu" => new[] { "schermata-blu", "driver" },
            "memoria" => new[] { "schermata-blu", "ram" },
            "connessione" => new[] { "connessione" },
            "avvio-lento" => new[] { "avvio-lento" },
            "schermi" => new[] { "schermi" },
            "disco" => new[] { "disco" },
            "servizi" => new[] { "servizi" },
            "driver" => new[] { "driver" },
            "ram" => new[] { "ram" },
            "wifi" => new[] { "wifi" },
            "outlook" => new[] { "outlook" },
            "onedrive" => new[] { "onedrive", "outlook" },
            "avvio-sospetto" => new[] { "avvio-sospetto" },
            "certificati" => new[] { "certificati" },
            "sicurezza" or "sicurezza-windows" => new[] { "sicurezza-windows" },
            "spazio-nascosto" => new[] { "spazio-nascosto" },
            // Può venir via anche un guasto degli eventi: si rileggono le tessere che li guardano.
            "registri" => TessereCheLeggonoIRegistri,
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// The command is created once and cached in the field. A null key is treated as an empty
    /// string.
    /// </summary>
    public IAsyncRelayCommand<string> RicontrollaTesseraCommand =>
        _ricontrollaTesseraCommand ??= new AsyncRelayCommand<string>(chiave =>
        {
            // When the key belongs to a known card, that card's result text and the last cure
            // result are cleared before rereading, so old text is not shown beside the new
            // reading.
            if (LetturaDellaTessera(chiave ?? "") is { } lettura) { lettura.Item1.Esito = ""; UltimoEsitoCura = ""; }
            // The reread starts whether or not a card was found for the key.
            return RileggiDopoCuraAsync(chiave ?? "");
        });

    /// <summary>Cancella l'esito dell'ultima cura e quelli delle tessere del quadro.</summary>
    private void DimenticaGliEsiti()
    {
        UltimoEsitoCura = "";
        foreach (var t in Quadro) t.Vista.Esito = "";
    }

    /// <summary>
    /// While a measurement runs, its progress text wins. Otherwise the text is the last attempt's
    /// sentence, or empty if nothing was ever measured.
    /// </summary>
    public string VelocitaTesto => _velocitaInCorso.Length > 0 ? _velocitaInCorso
        : VelocitaRete.UltimoTentativo is { } misura ? VelocitaRete.Frase(misura)
        : "";
    /// <summary>
    /// Becomes false while a measurement is running, and the change is raised for the UI whenever
    /// it flips.
    /// </summary>
    public bool MisuraVelocitaLibera => !_misurandoLaVelocita;

    public IAsyncRelayCommand MisuraVelocitaCommand =>
        _misuraVelocitaCommand ??= new AsyncRelayCommand(MisuraVelocitaAsync);

    private async Task MisuraVelocitaAsync()
    {
        // Returns at once while a measurement is already running.
        if (_misurandoLaVelocita) return;
        bool? aConsumo = null;
        // The metered check runs on a background thread. If it throws, aConsumo stays null and the
        // measurement goes ahead without asking.
        try { aConsumo = await Task.Run(DottoreWindowsUpdate.ConnessioneAConsumoVera); } catch { }
        // The user is asked only on a metered connection and only when _motore is set. Declining
        // ends without measuring; a null _motore measures without asking.
        if (aConsumo == true && _motore != null && !_motore.Conferma(
            Loc.T("Misura della velocità", "Speed measurement"),
            Loc.T("La connessione di adesso è a consumo: la misura scarica e manda fino a circa 80 MB, che contano nel traffico del contratto.",
                  "The current connection is metered: the measurement downloads and uploads up to about 80 MB, which count toward the plan's data."),
            Loc.T("Misura lo stesso", "Measure anyway")))
            return;
        // The flag and text are set and both properties raised before the await. This lets the UI
        // show the progress text and disable the button during the measurement.
        _misurandoLaVelocita = true;
        _velocitaInCorso = Loc.T("Misura della velocità in corso (circa 20 secondi)…", "Measuring the speed (about 20 seconds)…");
        OnPropertyChanged(nameof(VelocitaTesto));
        OnPropertyChanged(nameof(MisuraVelocitaLibera));
        try { await VelocitaRete.MisuraAsync(); }
        finally
        {
            // These are reset in finally, so a failing measurement still re-enables the button.
            // VelocitaTesto then falls back to the last attempt's sentence.
            _velocitaInCorso = "";
            _misurandoLaVelocita = false;
            OnPropertyChanged(nameof(VelocitaTesto));
            OnPropertyChanged(nameof(MisuraVelocitaLibera));
        }
    }

    /// <summary>
    /// Both flags are raised by AggiornaProgrammiCheCadono after the collections are rebuilt.
    /// </summary>
    public bool CiSonoProgrammiCheCadono => ProgrammiCheCadono.Count > 0;
    public bool CiSonoSegnaliProgrammi => SegnaliProgrammi.Count > 0;

    /// <summary>I segnali di «Programmi» senza quelli dei programmi che hanno già una riga nella lista: sarebbero un doppione.
    /// Senza righe restano tutti.</summary>
    internal static List<SegnaleVista> SegnaliSenzaDoppioni(IEnumerable<SegnaleVista> segnali, IEnumerable<ProgrammaVista> righe)
    {
        // Null signals give an empty list, while null rows leave every signal in place.
        var visti = new List<SegnaleVista>();
        if (segnali == null) return visti;
        // Each row becomes the signal code it would duplicate. A row for "App.exe" gives
        // "programma-che-cade:app.exe", and because the set ignores case, a signal coded
        // "programma-che-cade:APP.EXE" is dropped.
        var nellaLista = new HashSet<string>(
            (righe ?? Enumerable.Empty<ProgrammaVista>()).Select(r => "programma-che-cade:" + (r.Programma ?? "").ToLowerInvariant()),
            StringComparer.OrdinalIgnoreCase);
        foreach (var s in segnali)
            if (!nellaLista.Contains(s.Codice)) visti.Add(s);
        return visti;
    }

    private void AggiornaProgrammiCheCadono()
    {
        // Rows are rebuilt first because the signals below are filtered against the new rows.
        // Without a DiagnosiApp on the card, the rows stay empty and every signal is kept.
        ProgrammiCheCadono.Clear();
        if (Programmi.Diagnosi is DiagnosiApp d)
            foreach (var r in RigheDeiProgrammi(d)) ProgrammiCheCadono.Add(r);
        SegnaliProgrammi.Clear();
        foreach (var s in SegnaliSenzaDoppioni(Programmi.Segnali, ProgrammiCheCadono)) SegnaliProgrammi.Add(s);
        // Raised after both collections change, so bound visibility follows them.
        OnPropertyChanged(nameof(CiSonoProgrammiCheCadono));
        OnPropertyChanged(nameof(CiSonoSegnaliProgrammi));
    }

    /// <summary>Una riga di <see cref="ProgrammiCheCadono"/> per ognuno dei primi cinque programmi che cadono almeno due volte:
    /// quante volte, dove si rompe, il codice dell'errore e cosa fare.</summary>
    internal static List<ProgrammaVista> RigheDeiProgrammi(DiagnosiApp d)
    {
        var righe = new List<ProgrammaVista>();
        if (d == null) return righe;
        // Only the first five entries are taken, and the filters come afterwards. So fewer than
        // five rows can come out even when later programs would qualify.
        foreach (var p in d.Programmi.Take(5))
        {
            // Una sola occorrenza non basta a decidere.
            if (p.Volte + p.Blocchi < 2) continue;
            // Gli strumenti di sviluppo non si elencano.
            if (DottoreApp.EStrumentoDiSviluppo(p.Programma)) continue;
            // A parole: queste frasi sono per chi legge.
            var chiusure = Loc.N(p.Volte, "si è chiuso da solo una volta", "si è chiuso da solo {0} volte",
                                 "closed on its own once", "closed on its own {0} times");
            var blocchi = Loc.N(p.Blocchi, "si è bloccato una volta", "si è bloccato {0} volte",
                                "froze once", "froze {0} times");
            // When both counts are present they are joined with "and". With no closures, only the
            // freeze sentence is used; the sum of at least two means one of the two is always
            // non-zero.
            var quante = p.Volte > 0 && p.Blocchi > 0 ? chiusure + Loc.T(" e ", " and ") + blocchi
                       : p.Volte > 0 ? chiusure : blocchi;
            // Dove si è rotto, secondo la causa letta dagli eventi.
            var dove = p.Causa switch
            {
                "video" => Loc.T("l'errore è nel driver video ({0})", "the error is in the graphics driver ({0})", p.ModuloPiuFrequente),
                "net" => Loc.T("l'errore è in .NET ({0})", "the error is in .NET ({0})", p.ModuloPiuFrequente),
                "runtime" => Loc.T("l'errore è in Visual C++ ({0})", "the error is in Visual C++ ({0})", p.ModuloPiuFrequente),
                "windows" => Loc.T("l'errore è in un componente di Windows ({0})", "the error is in a Windows component ({0})", p.ModuloPiuFrequente),
                "programma" => Loc.T("l'errore è nel programma stesso ({0})", "the error is in the program itself ({0})", p.ModuloPiuFrequente),
                _ => Loc.T("il punto dell'errore non si legge dall'evento", "where the error happens can't be read from the event")
            };
            // A missing "0x" prefix is added, so "1A2B" becomes "0x1A2B". An empty code adds no
            // code sentence to Riga2.
            var codice = p.CodicePiuFrequente.Trim();
            if (codice.Length > 0 && !codice.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) codice = "0x" + codice;
            var codiceTxt = codice.Length > 0 ? " " + Loc.T("Codice dell'errore: {0}.", "Error code: {0}.", codice) : "";
            var appDelloStore = DottoreApp.EAppDelloStore(p.Programma);
            // The first match wins: a Store app, then a Windows cause, then a video cause, then a
            // known manufacturer, and otherwise the generic advice.
            var cosaFare = appDelloStore
                ? Loc.T("Cosa fare: Impostazioni → App → App installate → Opzioni avanzate → Ripristina.",
                        "What to do: Settings → Apps → Installed apps → Advanced options → Reset.")
                : p.Causa == "windows" ? Loc.T("Cosa fare: la riparazione dei file di Windows; se dopo si chiude ancora, aggiornalo o reinstallalo.",
                                               "What to do: the Windows file repair; if it still closes afterwards, update or reinstall it.")
                : p.Causa == "video" ? Loc.T("Cosa fare: installa il driver del produttore della scheda video.",
                                             "What to do: install the driver from the graphics card manufacturer.")
                : p.Produttore.Length > 0 ? Loc.T("Cosa fare: aggiornalo dal sito di {0} o dal suo programma di aggiornamento; se non basta, reinstallalo.",
                                                  "What to do: update it from {0}'s site or its own updater; if that isn't enough, reinstall it.", p.Produttore)
                : Loc.T("Cosa fare: aggiornalo o reinstallalo dal sito di chi lo fa.", "What to do: update or reinstall it from the developer's site.");
            var perWindows = DottoreApp.EProgrammaDiWindows(p.Programma);
            // The explanation is looked up with the prefixed code and is added to Riga2 only when
            // it is not empty.
            var spiegazione = DottoreApp.SpiegaCodice(codice);
            // This longer text follows a different order from cosaFare: a Store app, then a
            // program that is part of Windows, then a video cause, then the generic text.
            var pulsanti = appDelloStore
                ? Loc.T("È un'app dello Store che Windows porta con sé: non si scarica da nessun sito, e la riparazione dei file di Windows non la tocca. Si ripristina da Impostazioni → App → App installate → cerca l'app → Opzioni avanzate → Ripristina (i dati dell'app si azzerano, il resto del computer no). Se capita solo ogni tanto e l'app funziona, non c'è niente da fare.", "It's a Store app that Windows ships with: it can't be downloaded from any site, and the Windows file repair doesn't touch it. You can reset it from Settings → Apps → Installed apps → find the app → Advanced options → Reset (the app's data is cleared, the rest of the computer isn't). If it happens only now and then and the app works, there is nothing to do.")
                : perWindows ? Loc.T("Fa parte di Windows: non si disinstalla e non si scarica da nessun sito. Cosa fare: la riparazione dei file di Windows (scheda “File di Windows”, qui sotto) e poi Windows Update; se capita solo ogni tanto e il computer funziona, non c'è niente da fare.", "It's part of Windows: it can't be uninstalled or downloaded from any site. What to do: the Windows file repair (the “Windows files” card below) and then Windows Update; if it happens only now and then and the computer works, there is nothing to do.")
                : p.Causa == "video" ? Loc.T("L'errore è nel driver video, quindi aggiornare il programma serve a poco: conta il driver preso dal sito del produttore della scheda (NVIDIA, AMD, Intel), non quello che propone Windows.", "It crashes in the graphics driver, so updating the program helps little: what counts is the driver from the card manufacturer's site (NVIDIA, AMD, Intel), not the one Windows offers.")
                : Loc.T("Se capita sempre allo stesso punto, aggiornalo; se non basta, disinstallalo e reinstallalo dal sito di chi lo fa. "
                        + "Se è successo poche volte e il programma funziona, lascialo com'è: "
                        + "BraleTra non tocca i programmi di altri.",
                        "If it always happens at the same point, update it; if that isn't enough, uninstall it and reinstall it from the developer's site. "
                        + "If it happened only a few times and the program works, you can leave it as it is: BraleTra doesn't touch other people's programs.");

            // PuoRiparare is false for programs that are part of Windows and for Store apps, the
            // same two cases whose texts say they cannot be fetched from a site.
            righe.Add(new ProgrammaVista
            {
                Programma = p.Programma,
                Nome = p.NomeInChiaro,
                Prodotto = p.Prodotto,
                Produttore = p.Produttore,
                Percorso = p.Percorso,
                PuoRiparare = !(perWindows || appDelloStore),
                Riga3 = Loc.T("Cosa si può fare: {0}", "What can be done: {0}", pulsanti),
                Riga1 = Loc.T("{0}, l'ultima volta il {1}.", "{0}, the last time on {1}.",
                              quante, p.Ultimo.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate) + Loc.T(" alle ", " at ") + p.Ultimo.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate)),
                Riga2 = Loc.T("Dove: {0}.", "Where: {0}.", dove) + codiceTxt + (spiegazione.Length > 0 ? " " + spiegazione : "") + " " + cosaFare
            });
        }
        return righe;
    }

    /// <summary>Cerca l'aggiornamento di un programma fra quelli che winget segnala, dal prodotto e dal programma.</summary>
    internal static UpdateItem TrovaAggiornamento(IEnumerable<UpdateItem> lista, string prodotto, string programma)
        => AggiornamentoDelProgramma.Trova(lista, prodotto, programma);

    /// <summary>Se in <paramref name="dove"/> c'è la parola cercata.</summary>
    internal static bool ContieneLaParola(string dove, string parola)
        => AggiornamentoDelProgramma.ContieneLaParola(dove, parola);

    public IAsyncRelayCommand<ProgrammaVista> CercaAggiornamentoCommand =>
        _cercaAggiornamentoCommand ??= new AsyncRelayCommand<ProgrammaVista>(CercaAggiornamentoAsync);

    private async Task CercaAggiornamentoAsync(ProgrammaVista riga)
    {
        // A null row, or a search already running on this row, ends at once. StaCercando is reset
        // in finally on every later path.
        if (riga == null || riga.StaCercando) return;
        riga.StaCercando = true;
        riga.EsitoAggiornamento = Loc.T("Ricerca di un aggiornamento con winget (lo strumento di Windows per i programmi)…", "Looking for an update with winget (the Windows tool for programs)…");
        try
        {
            var servizio = new UpdateService();
            // Availability is checked off the UI thread. When winget is missing, the user is
            // pointed to the manufacturer's site, or to "its developer" when no manufacturer is
            // known.
            var ok = await Task.Run(() => servizio.IsWingetAvailable());
            if (!ok)
            {
                riga.EsitoAggiornamento = Loc.T("La ricerca degli aggiornamenti dei programmi non è disponibile su questo computer: cerca l'aggiornamento sul sito di {0}.",
                    "The search for program updates isn't available on this computer: look for the update on {0}'s site.", riga.Produttore.Length > 0 ? riga.Produttore : Loc.T("chi lo fa", "its developer"));
                return;
            }
            // The winget update list is read once and shared by all rows until
            // AggiornaIlProgrammaCommand clears it.
            if (_aggiornamentiWinget == null)
            {
                var (lista, sporca) = await servizio.GetAvailableUpdatesConGrezzoAsync();
                // Un winget upgrade che non risponde dice le stesse cose di uno vuoto: non si tiene in memoria,
                // altrimenti ogni altra riga direbbe che winget non trova aggiornamenti senza che l'abbia mai guardata.
                if (UpdateService.SembraUnFallimento(sporca))
                {
                    riga.EsitoAggiornamento = Loc.T("La ricerca degli aggiornamenti dei programmi non ha risposto: cerca l'aggiornamento sul sito di {0}.",
                        "The search for program updates didn't answer: look for the update on {0}'s site.", riga.Produttore.Length > 0 ? riga.Produttore : Loc.T("chi lo fa", "its developer"));
                    return;
                }
                _aggiornamentiWinget = lista;
            }
            // The first attempt matches winget's list against the row's product and program names.
            var trovato = TrovaAggiornamento(_aggiornamentiWinget, riga.Prodotto, riga.Programma);
            if (trovato == null)
            {
                // winget può conoscere il programma con un altro nome: si cerca fra i programmi installati
                // e si riprova con il nome che ha lì.
                var installati = await Task.Run(() => RiparazioneDelProgramma.Trova(ProgrammiInstallati(), riga.Percorso, riga.Prodotto, riga.Programma)).ConfigureAwait(true);
                // If the program is not found among the installed ones, trovato stays null and the
                // "no update" message follows.
                var installato = installati;
                if (installato != null)
                    trovato = _aggiornamentiWinget.FirstOrDefault(u =>
                        string.Equals((u.Name ?? "").Trim(), installato.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            if (trovato != null)
            {
                // IdAggiornamento is what AggiornaIlProgrammaCommand needs; while it is empty,
                // that command does nothing.
                riga.IdAggiornamento = trovato.Id;
                // The label uses winget's name, or the row's Titolo when winget gives an empty
                // name.
                riga.EtichettaAggiorna = Loc.T("Aggiorna {0}", "Update {0}", trovato.Name.Length > 0 ? trovato.Name : riga.Titolo);
                riga.HaAggiornamento = true;
                riga.EsitoAggiornamento = Loc.T("Aggiornamento disponibile: {0} {1} → {2}. Il tasto qui sotto lo installa.", "Update available: {0} {1} → {2}. The button below installs it.", trovato.Name, trovato.CurrentVersion, trovato.AvailableVersion);
            }
            else
            {
                riga.EsitoAggiornamento = Loc.T("winget non trova aggiornamenti per {0}: o è già all'ultima versione che conosce, o non è nel suo catalogo. Per controllare, cerca sul sito di {1}.",
                    "winget finds no update for {0}: either it's already at the latest version it knows, or it isn't in its catalog. To check, look on {1}'s site.", riga.Nome, riga.Produttore.Length > 0 ? riga.Produttore : Loc.T("chi lo fa", "its developer"));
            }
        }
        catch (Exception ex) { riga.EsitoAggiornamento = MessaggioDiErrore.PerLUtente("aggiornamenti", "la ricerca con winget", ex); }
        finally { riga.StaCercando = false; }
    }

    internal Func<string, string, string, bool> ChiediDiRiparare { get; set; }

    public IAsyncRelayCommand<ProgrammaVista> AggiornaIlProgrammaCommand =>
        _aggiornaIlProgrammaCommand ??= new AsyncRelayCommand<ProgrammaVista>(async riga =>
        {
            // Only rows where a search found an update carry an id.
            if (riga == null || riga.IdAggiornamento.Length == 0) return;
            // In TesserePerCura, a key of this form splits to "programma", which maps to the
            // programmi card.
            var chiave = "programma.aggiorna:" + riga.IdAggiornamento;
            // The cure runs on the Programmi card with a reader that returns null. The card's
            // result text is then copied to the row only when it is not empty.
            await ApplicaGuaioAsync(chiave, Programmi, () => null).ConfigureAwait(true);
            if (Programmi.Esito.Length > 0) riga.EsitoAggiornamento = Programmi.Esito;
            // The cached list is dropped, so the next search reads winget again instead of
            // offering the update just applied.
            _aggiornamentiWinget = null;
            // Once the cure returns, the row's update state is reset whatever the result.
            riga.HaAggiornamento = false;
            riga.IdAggiornamento = "";
        });
}
