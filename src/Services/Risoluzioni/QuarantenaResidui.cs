using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Quarantena dei RESIDUI lasciati da una disinstallazione: cartelle, collegamenti del Menu Start,
/// voci del registro, avvii automatici, attività pianificate e servizi.
///
/// Le cartelle e i collegamenti si SPOSTANO nella cartella della quarantena (una cartella su un altro
/// volume si rinomina sul posto, col segno e l'ora). Registro, avvii, attività e servizi si ESPORTANO
/// prima di toglierli. Ogni residuo messo in quarantena resta registrato nelle cure: da "Cosa è
/// cambiato" si rimette com'era, e dopo 30 giorni si cancella davvero.
/// </summary>
public sealed class QuarantenaResidui
{
    /// <summary>Il nome dell'annullatore di questa cura.</summary>
    public const string Ripristino = "residuo-quarantena";

    /// <summary>La chiave del registro delle cure: con questa si filtrano le sue righe.</summary>
    public const string ChiaveCura = "programmi.residuo-quarantena";

    /// <summary>Il segno nel nome di una cartella messa in quarantena sul posto.</summary>
    public const string Segno = ".tfx-quarantena-";

    /// <summary>Quanti giorni un residuo resta in quarantena prima di essere cancellato.</summary>
    public const int GiorniDiQuarantena = 30;

    private readonly IMondoQuarantena _mondo;
    private RegistroCure? _registro;
    private readonly string _cartella;

    public QuarantenaResidui(IMondoQuarantena mondo, RegistroCure? registro, string cartella)
    {
        _mondo = mondo;
        _registro = registro;
        _cartella = cartella;
    }

    /// <summary>La quarantena vera del PC, con la cartella e il registro della serie.</summary>
    public static QuarantenaResidui DiSerie(RegistroCure? registro)
    {
        string cartella = CureDati.Percorso("quarantena");
        return new QuarantenaResidui(
            new MondoQuarantenaVero(Path.Combine(cartella, "elenco.json")),
            registro, cartella);
    }

    /// <summary>Registra l'annullatore nelle cure e, se il registro non c'era, lo collega: la
    /// quarantena dei residui vive lo stesso registro delle altre cure.</summary>
    public void CollegaAnnulla(CuraServizi cure)
    {
        // An existing registry is kept. The one from the cure services is used only when none was
        // passed in.
        if (_registro == null) _registro = cure.Registro;
        cure.Annullatori[Ripristino] = Annulla;
    }

    /// <summary>
    /// Un percorso il cui nome finisce col nostro segno e un orario (".tfx-quarantena-" con cifre).
    /// </summary>
    internal static bool MessaDaNoi(string? percorso)
    {
        // The pattern matches the stamp "yyyyMMdd-HHmmss-fff" at the end of the name. A trailing
        // backslash is trimmed first, so "...-000\" still matches.
        return Regex.IsMatch(Path.GetFileName((percorso ?? "").TrimEnd('\\')) ?? "",
            @"\.tfx-quarantena-\d{8}-\d{6}-\d{3}$", RegexOptions.IgnoreCase);
    }

    /// <summary>Un percorso che contiene il segno della quarantena dei residui.</summary>
    public static bool EInQuarantena(string? percorso) =>
        (percorso ?? "").IndexOf(Segno, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Quanti giorni mancano alla cancellazione. Un orologio che torna indietro non conta
    /// come scaduto.</summary>
    public static int GiorniRimasti(DateTime entrata, DateTime adesso) =>
        Math.Max(0, GiorniDiQuarantena - (int)Math.Floor((adesso.Date - entrata.Date).TotalDays));

    /// <summary>La frase del popup di conferma prima di mettere in quarantena i residui.</summary>
    public static string FraseDiConferma(int quanti) =>
        Loc.N(quanti,
            "1 residuo va in quarantena: cartelle e collegamenti vengono spostati, voci del registro, attività e servizi copiati prima di toglierli. Resta in quarantena {1} giorni, poi si cancella da solo; fino ad allora da “Cosa è cambiato” si rimette com'era.",
            "{0} residui vanno in quarantena: cartelle e collegamenti vengono spostati, voci del registro, attività e servizi copiati prima di toglierli. Restano in quarantena {1} giorni, poi si cancellano da soli; fino ad allora da “Cosa è cambiato” si rimette ognuno com'era.",
            "1 leftover goes into quarantine: folders and shortcuts are moved, registry entries, tasks and services copied before removing them. It stays in quarantine for {1} days, then it's deleted automatically; until then it can be put back as it was from “What changed”.",
            "{0} leftovers go into quarantine: folders and shortcuts are moved, registry entries, tasks and services copied before removing them. They stay in quarantine for {1} days, then they're deleted automatically; until then each one can be put back as it was from “What changed”.",
            GiorniDiQuarantena);

    /// <summary>La frase del popup dopo che i residui sono stati messi in quarantena: quanti ci sono,
    /// per quanti giorni e quanto spazio libereranno.</summary>
    public static string FraseDeiResidui(int scelti, int tolti, long byteMessi)
    {
        // Math.Max keeps the count at zero when more items were reported removed than were
        // selected.
        int rimasti = Math.Max(0, scelti - tolti);
        if (tolti == 0) return Loc.T("Nessun residuo è andato in quarantena: erano in uso o protetti, e restano dove sono.",
            "No leftover went into quarantine: they were in use or protected, and they stay where they are.");
        string dove = byteMessi > 0
            ? Loc.T(" ({0}: lo spazio si libera quando la quarantena si svuota)", " ({0}: the space is freed when the quarantine is emptied)", CleanupService.FormatBytes(byteMessi))
            : "";
        string testo = Loc.N(tolti,
            "1 residuo in quarantena{1}: per {2} giorni si rimette da “Cosa è cambiato”.",
            "{0} residui in quarantena{1}: per {2} giorni ognuno si rimette da “Cosa è cambiato”.",
            "1 leftover in quarantine{1}: for {2} days it can be put back from “What changed”.",
            "{0} leftovers in quarantine{1}: for {2} days each can be put back from “What changed”.",
            dove, GiorniDiQuarantena);
        if (rimasti > 0) testo += " " + Loc.N(rimasti,
            "1 non è stato toccato: in uso o protetto.",
            "{0} non sono stati toccati: in uso o protetti.",
            "1 wasn't touched: in use or protected.",
            "{0} weren't touched: in use or protected.");
        return testo;
    }

    /// <summary>La regola del conteggio di Cancella: un percorso registrato che non si trova più conta
    /// come cancellato se stava nella cartella della quarantena o se il suo disco c'è ancora.</summary>
    public static bool MancanteValeCancellata(bool nellaCartellaDellaQuarantena, bool discoPresente) =>
        nellaCartellaDellaQuarantena || discoPresente;

    /// <summary>
    /// Mette in quarantena ogni residuo SELEZIONATO dell'elenco. Torna quanti ne sono andati via di
    /// fatto e lo spazio delle CARTELLE, che si libera quando si svuota la quarantena.
    /// </summary>
    public (int Messi, long ByteMessi) MettiTutti(IEnumerable<UninstallLeftover> residui,
                                                  ICollection<UninstallLeftover>? messi = null)
    {
        int messi2 = 0;
        long byteMessi = 0;
        var tolti = new List<UninstallLeftover>();
        foreach (var r in residui.Where(x => x.IsSelected))
        {
            var esito = Metti(r);
            // Items that failed or were refused are left out of the counts and of the container
            // cleanup, so their parents are never touched.
            if (!esito.Riuscita) continue;
            messi2++;
            // Only folders add to the byte count, because the other kinds leave a copy behind
            // rather than freeing the space they used.
            if (r.Type == "Cartella") byteMessi += r.SizeBytes;
            messi?.Add(r);
            tolti.Add(r);
        }
        // Le cartelle e le chiavi che contenevano i residui tolti, se ormai vuote, se ne vanno.
        TogliIContenitoriRimastiVuoti(tolti);
        return (messi2, byteMessi);
    }

    /// <summary>Il contenitore di ogni cosa appena tolta, se ormai è vuoto: la cartella sopra una
    /// cartella tolta, o la chiave sopra una chiave del registro tolta.</summary>
    private void TogliIContenitoriRimastiVuoti(IEnumerable<UninstallLeftover> tolti)
    {
        foreach (var r in tolti)
        {
            try
            {
                if (r.ECartella)
                {
                    string cartella = Path.GetDirectoryName(r.Path.TrimEnd('\\')) ?? "";
                    // A length of 3 or less, such as "C:\", is a drive root and is never passed
                    // on. Protected folders are skipped too.
                    if (cartella.Length > 3 && !_mondo.Protetta(cartella))
                        _mondo.TogliCartellaVuota(cartella);
                }
                else if (r.ERegistro)
                {
                    int barra = r.Path.TrimEnd('\\').LastIndexOf('\\');
                    // The parent key is the path up to the last backslash. A value of 0 or less
                    // means there is no parent, so nothing is attempted.
                    if (barra > 0) _mondo.TogliChiaveVuota(r.Path[..barra]);
                }
            }
            catch (Exception w) { Log.Warn("quarantena", "contenitore vuoto: " + w.Message); }
        }
    }

    // ---------------------------------------------------------------- mettere in quarantena

    /// <summary>Un residuo va in quarantena oppure no: niente vie di mezzo.</summary>
    public EsitoCura Metti(UninstallLeftover r) => Metti(r, DateTime.Now);

    public EsitoCura Metti(UninstallLeftover r, DateTime entrata)
    {
        if (r == null || string.IsNullOrWhiteSpace(r.Path)) return Rifiuto(Loc.T("Niente da mettere in quarantena.", "Nothing to quarantine."));
        // The stamp uses the current time down to milliseconds rather than the entry time, so two
        // items handled in the same second still get separate file names. Its format has to match
        // the pattern in MessaDaNoi.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");

        // ---- Cartella: si SPOSTA nella quarantena se sta sullo stesso volume.
        if (r.Type == "Cartella")
        {
            if (!_mondo.CartellaEsiste(r.Path))
                return Rifiuto(Loc.T("La cartella {0} non c'è più.", "The folder {0} is no longer there.", r.Path));
            // A path that already carries the mark is refused, so a folder renamed in place is
            // never quarantined a second time.
            if (_mondo.Protetta(r.Path) || EInQuarantena(r.Path))
                return Rifiuto(Loc.T("La cartella {0} è di sistema o personale: non si tocca.", "The folder {0} is a system or personal one: it isn't touched.", r.Path));
            // Only a destination on the same volume goes inside the quarantine folder, since a
            // move between volumes would be a copy. On another volume the folder is renamed next
            // to itself, for example "C:\X" becomes "C:\X.tfx-quarantena-20240101-120000-000",
            // which matches MessaDaNoi so Cancella will later accept it.
            string dest = string.Equals(_mondo.Volume(r.Path), _mondo.Volume(_cartella), StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(_cartella, stamp + "-" + NomeSicuro(Path.GetFileName(r.Path.TrimEnd('\\'))))
                // Su un altro volume si rinomina sul posto, col segno e l'ora.
                : r.Path.TrimEnd('\\') + Segno + stamp;
            string cosa = Loc.T("Residuo in quarantena (non cancellato): {0}", "Leftover in quarantine (not deleted): {0}", r.Path);
            var dati = new Dictionary<string, string> { ["tipo"] = "cartella", ["originale"] = r.Path, ["messa"] = dest, ["byte"] = r.SizeBytes.ToString() };
            // The care record and the list entry are written before the move. If the process stops
            // halfway, the moved folder is still findable and can be restored or cleaned. A failed
            // move rolls both back below.
            string? id = Registra(cosa, dati, entrata);
            Aggiungi(new ElementoQuarantena { VoceId = id!, Tipo = "cartella", Originale = r.Path, Percorso = dest, Entrata = entrata, Byte = r.SizeBytes });
            // A true return from the move is not trusted on its own. The source must be gone and
            // the destination must exist, otherwise the move counts as failed and the bookkeeping
            // is undone.
            if (!_mondo.Sposta(r.Path, dest) || _mondo.CartellaEsiste(r.Path) || !_mondo.CartellaEsiste(dest))
            {
                Togli(id!);
                // The care record is marked as undone instead of being removed, so a failed
                // attempt cannot be offered for restore. Errors are swallowed because the folder
                // has already stayed where it was.
                try { _registro?.SegnaAnnullata(id!); } catch { }
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La cartella {0} non si è potuta mettere in quarantena (forse è in uso): è rimasta dov'era.", "The folder {0} couldn't be quarantined (it may be in use): it stayed where it was.", r.Path) };
            }
            return new EsitoCura { Riuscita = true, Testo = Loc.T("{0} in quarantena.", "{0} in quarantine.", r.Path) };
        }

        // ---- Registro: si ESPORTA prima, poi si toglie.
        if (r.Type == "Registro")
        {
            if (!_mondo.ChiaveEsiste(r.Path))
                return Rifiuto(Loc.T("La chiave {0} non c'è più.", "The key {0} is no longer there.", r.Path));
            string dest = Path.Combine(_cartella, stamp + "-chiave.reg");
            // The export must succeed and the file must exist before anything is removed. Without
            // a copy there would be nothing to restore, so the key is left untouched.
            if (!_mondo.Esporta(r.Path, dest) || !_mondo.FileEsiste(dest))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia della chiave {0} non è riuscita, quindi la chiave non è stata toccata.", "Copying the key {0} didn't work, so the key wasn't touched.", r.Path) };
            string cosa = Loc.T("Residuo in quarantena (copia della chiave salvata): {0}", "Leftover in quarantine (key copy saved): {0}", r.Path);
            var dati = new Dictionary<string, string> { ["tipo"] = "registro", ["originale"] = r.Path, ["file"] = dest };
            string? id = Registra(cosa, dati, entrata);
            Aggiungi(new ElementoQuarantena { VoceId = id!, Tipo = "registro", Originale = r.Path, Percorso = dest, Entrata = entrata });
            // A first-level leftover goes through the TogliChiave overload that takes 1; the other
            // overload is used otherwise. The removal counts as failed if the key can still be
            // found afterwards.
            if (!(r.PrimoLivello ? _mondo.TogliChiave(r.Path, 1) : _mondo.TogliChiave(r.Path)) || _mondo.ChiaveEsiste(r.Path))
            {
                Togli(id!);
                try { _registro?.SegnaAnnullata(id!); } catch { }
                // Se la chiave c'è ancora, tolta solo in parte, si rimette com'era dalla copia
                // appena fatta.
                bool rimessa = false;
                // The key is re-imported only when part of it is still present. If it is fully
                // gone, the copy is left for the user, and the message below tells the two cases
                // apart.
                try { rimessa = _mondo.ChiaveEsiste(r.Path) && _mondo.Importa(dest); }
                catch (Exception w) { Log.Warn("quarantena", "ripristino della chiave tolta a meta': " + w.Message); }
                if (rimessa)
                {
                    // After a successful re-import the copy is no longer needed. Deleting it keeps
                    // an orphan .reg file out of the quarantine folder, since the list entry has
                    // already been removed.
                    try { _mondo.CancellaFile(dest); } catch { } // la copia non serve più
                    return new EsitoCura { Riuscita = false, Testo = Loc.T("La chiave {0} non si è potuta togliere per intero (Windows ne trattiene una parte): è stata rimessa com'era.", "The key {0} couldn't be removed entirely (Windows holds on to part of it): it was put back as it was.", r.Path) };
                }
                return new EsitoCura { Riuscita = false, Testo = _mondo.ChiaveEsiste(r.Path)
                    ? Loc.T("La chiave {0} si è tolta solo in parte e non si è potuta rimettere com'era: la copia intera resta in {1}, e si rimette aprendo quel file con un doppio clic.", "The key {0} was removed only in part and couldn't be put back as it was: the full copy stays in {1}, and it's restored by double-clicking that file.", r.Path, dest)
                    : Loc.T("La chiave {0} non si è potuta togliere; la copia resta in {1}.", "The key {0} couldn't be removed; the copy stays in {1}.", r.Path, dest) };
            }
            return new EsitoCura { Riuscita = true, Testo = Loc.T("{0} in quarantena.", "{0} in quarantine.", r.Path) };
        }

        // ---- Avvio automatico: anche qui si esporta prima, poi si toglie — come per il registro.
        if (r.EAvvio)
        {
            // A startup leftover needs both a known startup key and a value name. Without a value
            // name, exporting or removing it would target the whole key.
            if (!SafetyGuard.EUnaChiaveDiAvvio(r.Path) || string.IsNullOrEmpty(r.NomeValore))
                return Rifiuto(Loc.T("Tipo di residuo sconosciuto: non si tocca.", "Unknown kind of leftover: it isn't touched."));
            if (!_mondo.ValoreEsiste(r.Path, r.NomeValore))
                return Rifiuto(Loc.T("L'avvio automatico {0} non c'è più.", "The startup entry {0} is no longer there.", r.NomeValore));
            string dest = Path.Combine(_cartella, stamp + "-avvio.reg");
            if (!_mondo.EsportaValore(r.Path, r.NomeValore, dest) || !_mondo.FileEsiste(dest))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia dell'avvio automatico {0} non è riuscita, quindi non è stato toccato.", "Copying the startup entry {0} didn't work, so it wasn't touched.", r.NomeValore) };
            string cosa = Loc.T("Avvio automatico rimasto in quarantena (copia salvata): {0}", "Leftover startup entry in quarantine (copy saved): {0}", r.NomeValore);
            var dati = new Dictionary<string, string> { ["tipo"] = "avvio", ["originale"] = r.Path, ["valore"] = r.NomeValore, ["file"] = dest };
            string? id = Registra(cosa, dati, entrata);
            Aggiungi(new ElementoQuarantena { VoceId = id!, Tipo = "avvio", Originale = r.Path + " → " + r.NomeValore, Percorso = dest, Entrata = entrata });
            if (!_mondo.TogliValore(r.Path, r.NomeValore) || _mondo.ValoreEsiste(r.Path, r.NomeValore))
            {
                Togli(id!);
                try { _registro?.SegnaAnnullata(id!); } catch { }
                return new EsitoCura { Riuscita = false, Testo = Loc.T("L'avvio automatico {0} non si è potuto togliere; la copia resta in {1}.", "The startup entry {0} couldn't be removed; the copy stays in {1}.", r.NomeValore, dest) };
            }
            return new EsitoCura { Riuscita = true, Testo = Loc.T("{0} in quarantena.", "{0} in quarantine.", r.NomeValore) };
        }

        // ---- Attività pianificata, servizio o collegamento.
        if (r.EAttivita)
            return MettiAttivita(r, stamp, entrata);
        if (r.EServizio)
            return MettiServizio(r, stamp, entrata);
        if (r.ECollegamento)
            return MettiCollegamento(r, stamp, entrata);
        return Rifiuto(Loc.T("Tipo di residuo sconosciuto: non si tocca.", "Unknown kind of leftover: it isn't touched."));
    }

    /// <summary>Un'attività di Windows (sotto "Microsoft\"), non di un programma: quelle si
    /// lasciano stare.</summary>
    internal static bool AttivitaDiWindows(string? percorso) =>
        (percorso ?? "").TrimStart('\\').StartsWith("Microsoft\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Un servizio di Windows, non di un programma: il programma del suo comando sta nella
    /// cartella di Windows, o non si vede.</summary>
    internal static bool ServizioDiWindows(string? comando, string cartellaWindows)
    {
        string prog = StartupService.ProgrammaDelComando(Environment.ExpandEnvironmentVariables(comando ?? ""));
        string win = (cartellaWindows ?? "").TrimEnd('\\');
        return prog.Length == 0 || (win.Length > 0 && prog.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase));
    }

    private EsitoCura MettiAttivita(UninstallLeftover r, string stamp, DateTime entrata)
    {
        if (AttivitaDiWindows(r.Path)) return Rifiuto(Loc.T("L'attività {0} è di Windows: non si tocca.", "The task {0} belongs to Windows: it isn't touched.", r.Path));
        if (!_mondo.AttivitaEsiste(r.Path)) return Rifiuto(Loc.T("L'attività {0} non c'è più.", "The task {0} is no longer there.", r.NomeValore));
        string dest = Path.Combine(_cartella, stamp + "-attivita.xml");
        if (!_mondo.EsportaAttivita(r.Path, dest) || !_mondo.FileEsiste(dest))
            return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia dell'attività {0} non è riuscita, quindi non è stata toccata.", "Copying the task {0} didn't work, so it wasn't touched.", r.NomeValore) };
        string cosa = Loc.T("Attività pianificata rimasta in quarantena (copia salvata): {0}", "Leftover scheduled task in quarantine (copy saved): {0}", r.NomeValore);
        var dati = new Dictionary<string, string> { ["tipo"] = "attivita", ["originale"] = r.Path, ["file"] = dest };
        string? id = Registra(cosa, dati, entrata);
        Aggiungi(new ElementoQuarantena { VoceId = id!, Tipo = "attivita", Originale = r.Path, Percorso = dest, Entrata = entrata });
        if (!_mondo.TogliAttivita(r.Path) || _mondo.AttivitaEsiste(r.Path))
        {
            Togli(id!);
            try { _registro?.SegnaAnnullata(id!); } catch { }
            return new EsitoCura { Riuscita = false, Testo = Loc.T("L'attività {0} non si è potuta togliere; la copia resta in {1}.", "The task {0} couldn't be removed; the copy stays in {1}.", r.NomeValore, dest) };
        }
        return new EsitoCura { Riuscita = true, Testo = Loc.T("{0} in quarantena.", "{0} in quarantine.", r.NomeValore) };
    }

    private EsitoCura MettiServizio(UninstallLeftover r, string stamp, DateTime entrata)
    {
        if (!_mondo.ServizioEsiste(r.Path)) return Rifiuto(Loc.T("Il servizio {0} non c'è più.", "The service {0} is no longer there.", r.NomeValore));
        var info = _mondo.LeggiServizio(r.Path);
        if (info == null) return Rifiuto(Loc.T("Il servizio {0} non si è potuto leggere: non si tocca.", "The service {0} couldn't be read: it isn't touched.", r.NomeValore));
        // Services whose program sits in the Windows folder, or whose program cannot be worked out
        // from the command, are refused before anything is exported.
        if (ServizioDiWindows(info.Value.Comando, Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
            return Rifiuto(Loc.T("Il servizio {0} è di Windows: non si tocca.", "The service {0} belongs to Windows: it isn't touched.", r.NomeValore));
        // La chiave del servizio si copia PRIMA di toglierlo.
        string chiave = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + r.Path;
        string dest = Path.Combine(_cartella, stamp + "-servizio.reg");
        if (!_mondo.Esporta(chiave, dest) || !_mondo.FileEsiste(dest))
            return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia del servizio {0} non è riuscita, quindi non è stato toccato.", "Copying the service {0} didn't work, so it wasn't touched.", r.NomeValore) };
        string cosa = Loc.T("Servizio rimasto in quarantena (copia salvata): {0}", "Leftover service in quarantine (copy saved): {0}", r.NomeValore);
        // The command, the display name and the start type are stored alongside the .reg copy
        // because RimettiServizio needs them to create the service again on restore.
        var dati = new Dictionary<string, string>
        {
            ["tipo"] = "servizio", ["originale"] = r.Path, ["file"] = dest,
            ["comando"] = info.Value.Comando, ["nome"] = info.Value.NomeVisibile, ["avvio"] = info.Value.Avvio.ToString(),
        };
        string? id = Registra(cosa, dati, entrata);
        Aggiungi(new ElementoQuarantena { VoceId = id!, Tipo = "servizio", Originale = r.Path, Percorso = dest, Entrata = entrata });
        if (!_mondo.TogliServizio(r.Path) || _mondo.ServizioEsiste(r.Path))
        {
            Togli(id!);
            try { _registro?.SegnaAnnullata(id!); } catch { }
            return new EsitoCura { Riuscita = false, Testo = Loc.T("Il servizio {0} non si è potuto togliere (forse è acceso); la copia resta in {1}.", "The service {0} couldn't be removed (it may be running); the copy stays in {1}.", r.NomeValore, dest) };
        }
        return new EsitoCura { Riuscita = true, Testo = Loc.T("{0} in quarantena.", "{0} in quarantine.", r.NomeValore) };
    }

    private EsitoCura MettiCollegamento(UninstallLeftover r, string stamp, DateTime entrata)
    {
        // Solo i collegamenti .lnk, nessun altro file.
        if (!r.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            return Rifiuto(Loc.T("Tipo di residuo sconosciuto: non si tocca.", "Unknown kind of leftover: it isn't touched."));
        if (!_mondo.FileEsiste(r.Path))
            return Rifiuto(Loc.T("Il collegamento {0} non c'è più.", "The shortcut {0} is no longer there.", r.NomeValore));
        string dest = Path.Combine(_cartella, stamp + "-" + NomeSicuro(Path.GetFileName(r.Path)));
        string cosa = Loc.T("Collegamento rimasto in quarantena: {0}", "Leftover shortcut in quarantine: {0}", r.NomeValore);
        var dati = new Dictionary<string, string> { ["tipo"] = "collegamento", ["originale"] = r.Path, ["file"] = dest };
        string? id = Registra(cosa, dati, entrata);
        Aggiungi(new ElementoQuarantena { VoceId = id!, Tipo = "collegamento", Originale = r.Path, Percorso = dest, Entrata = entrata });
        // A shortcut has no copy step: the file itself is moved. So the move is confirmed by
        // checking both ends, just like a folder.
        if (!_mondo.SpostaFile(r.Path, dest) || _mondo.FileEsiste(r.Path) || !_mondo.FileEsiste(dest))
        {
            Togli(id!);
            try { _registro?.SegnaAnnullata(id!); } catch { }
            return new EsitoCura { Riuscita = false, Testo = Loc.T("Il collegamento {0} non si è potuto spostare: è rimasto dov'era.", "The shortcut {0} couldn't be moved: it stayed where it was.", r.NomeValore) };
        }
        // La cartella del Menu Start rimasta vuota se ne va.
        string cartella = Path.GetDirectoryName(r.Path) ?? "";
        // Only a folder under one of the two Start Menu roots is offered for removal when empty.
        // This keeps the rule from reaching any other folder that held a .lnk file.
        if (CartellaDelMenuStart(cartella))
            _mondo.TogliCartellaVuota(cartella);
        return new EsitoCura { Riuscita = true, Testo = Loc.T("{0} in quarantena.", "{0} in quarantine.", r.NomeValore) };
    }

    private static bool CartellaDelMenuStart(string cartella)
    {
        foreach (var radice in new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs })
        {
            string da;
            // A special folder that cannot be resolved is skipped instead of ending the check. An
            // empty root is ignored by the length test below.
            try { da = Environment.GetFolderPath(radice).TrimEnd('\\'); } catch { continue; }
            if (da.Length > 0 && cartella.StartsWith(da + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- tornare indietro

    /// <summary>L'annullamento di una voce di questa cura: rimette il residuo com'era. Quando ci
    /// riesce, la voce esce dall'elenco della quarantena.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // A missing or null value reads as an empty string. An empty file path then fails the
        // existence checks, and the restore is refused instead of throwing.
        static string Dato(VoceCura v, string chiave) => v.Dati.TryGetValue(chiave, out var s) && s != null ? s : "";
        if (voce == null || voce.Ripristino != Ripristino
            || !voce.Dati.TryGetValue("tipo", out var tipo) || !voce.Dati.TryGetValue("originale", out var dove) || dove == null)
            return Rifiuto(Loc.T("Niente da annullare.", "Nothing to undo."));

        if (tipo == "cartella" && voce.Dati.TryGetValue("messa", out var messa) && messa != null)
        {
            if (!_mondo.CartellaEsiste(messa))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La cartella in quarantena non c'è più: niente da rimettere.", "The quarantined folder is no longer there: nothing to put back.") };
            // A folder that has come back at the original path is never overwritten; the
            // quarantined one stays where it is. The same rule is applied to every other kind
            // below.
            if (_mondo.CartellaEsiste(dove))
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("Al posto di {0} c'è di nuovo una cartella (forse il programma è stato reinstallato): per non sovrascrivere niente, quella in quarantena resta in {1}.", "There is a folder again at {0} (maybe the program was reinstalled): so as not to overwrite anything, the quarantined one stays in {1}.", dove, messa)
                };
            bool ok = _mondo.Sposta(messa, dove) && _mondo.CartellaEsiste(dove);
            // The entry leaves the quarantine list only when the restore is confirmed. Otherwise
            // it stays, and will be deleted when the quarantine expires.
            if (ok) Togli(voce.Id);
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("{0} rimessa com'era.", "{0} put back as it was.", dove) : Loc.T("{0} non si è potuta rimettere.", "{0} couldn't be put back.", dove) };
        }

        if (tipo == "registro" && voce.Dati.TryGetValue("file", out var filer) && filer != null)
        {
            if (!_mondo.FileEsiste(filer))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia della chiave non c'è più: niente da rimettere.", "The key copy is no longer there: nothing to put back.") };
            if (_mondo.ChiaveEsiste(dove))
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("La chiave {0} c'è di nuovo (forse il programma è stato reinstallato): per non sovrascrivere niente, la copia resta in {1}.", "The key {0} is there again (maybe the program was reinstalled): so as not to overwrite anything, the copy stays in {1}.", dove, filer)
                };
            bool ok = _mondo.Importa(filer) && _mondo.ChiaveEsiste(dove);
            if (ok) Togli(voce.Id);
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("{0} rimessa com'era.", "{0} put back as it was.", dove) : Loc.T("{0} non si è potuta rimettere.", "{0} couldn't be put back.", dove) };
        }

        if (tipo == "avvio" && voce.Dati.TryGetValue("file", out var filea) && filea != null
            && voce.Dati.TryGetValue("valore", out var nome) && nome != null)
        {
            if (!_mondo.FileEsiste(filea))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia dell'avvio automatico non c'è più: niente da rimettere.", "The startup entry copy is no longer there: nothing to put back.") };
            if (_mondo.ValoreEsiste(dove, nome))
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("L'avvio automatico {0} c'è di nuovo (forse il programma è stato reinstallato): per non sovrascrivere niente, la copia resta in {1}.", "The startup entry {0} is there again (maybe the program was reinstalled): so as not to overwrite anything, the copy stays in {1}.", nome, filea)
                };
            bool ok = _mondo.Importa(filea) && _mondo.ValoreEsiste(dove, nome);
            if (ok) Togli(voce.Id);
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("{0} rimessa com'era.", "{0} put back as it was.", nome) : Loc.T("{0} non si è potuta rimettere.", "{0} couldn't be put back.", nome) };
        }

        if (tipo == "attivita")
        {
            string file = Dato(voce, "file");
            if (!_mondo.FileEsiste(file))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia dell'attività non c'è più: niente da rimettere.", "The task copy is no longer there: nothing to put back.") };
            if (_mondo.AttivitaEsiste(dove))
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("L'attività {0} c'è di nuovo (forse il programma è stato reinstallato): per non sovrascrivere niente, la copia resta in {1}.", "The task {0} is there again (maybe the program was reinstalled): so as not to overwrite anything, the copy stays in {1}.", dove, file)
                };
            bool ok = _mondo.CreaAttivita(dove, file) && _mondo.AttivitaEsiste(dove);
            if (ok) Togli(voce.Id);
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("Attività {0} rimessa com'era.", "Task {0} put back as it was.", dove) : Loc.T("L'attività {0} non si è potuta rimettere.", "The task {0} couldn't be put back.", dove) };
        }

        if (tipo == "servizio")
        {
            string file = Dato(voce, "file");
            if (!_mondo.FileEsiste(file))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia del servizio non c'è più: niente da rimettere.", "The service copy is no longer there: nothing to put back.") };
            if (_mondo.ServizioEsiste(dove))
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("Il servizio {0} c'è di nuovo (forse il programma è stato reinstallato): per non sovrascrivere niente, la copia resta in {1}.", "The service {0} is there again (maybe the program was reinstalled): so as not to overwrite anything, the copy stays in {1}.", dove, file)
                };
            // If the stored start type cannot be parsed, the value is 0.
            int.TryParse(Dato(voce, "avvio"), out int avvio);
            bool ok = _mondo.RimettiServizio(dove, Dato(voce, "comando"), Dato(voce, "nome"), avvio, file)
                && _mondo.ServizioEsiste(dove);
            if (ok) Togli(voce.Id);
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("Servizio {0} rimesso com'era.", "Service {0} put back as it was.", Dato(voce, "nome").Length > 0 ? Dato(voce, "nome") : dove) : Loc.T("Il servizio {0} non si è potuto rimettere.", "The service {0} couldn't be put back.", dove) };
        }

        if (tipo == "collegamento")
        {
            string file = Dato(voce, "file");
            if (!_mondo.FileEsiste(file))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("Il collegamento in quarantena non c'è più: niente da rimettere.", "The quarantined shortcut is no longer there: nothing to put back.") };
            if (_mondo.FileEsiste(dove))
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("Al posto di {0} c'è di nuovo un collegamento: per non sovrascrivere niente, quello in quarantena resta in {1}.", "There is a shortcut again at {0}: so as not to overwrite anything, the quarantined one stays in {1}.", dove, file)
                };
            // The Start Menu folder may have been removed when it was left empty, so it is created
            // again before the shortcut is moved back.
            _mondo.CreaCartella(Path.GetDirectoryName(dove) ?? "");
            bool ok = _mondo.SpostaFile(file, dove) && _mondo.FileEsiste(dove);
            if (ok) Togli(voce.Id);
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("{0} rimesso com'era.", "{0} put back as it was.", dove) : Loc.T("{0} non si è potuto rimettere.", "{0} couldn't be put back.", dove) };
        }

        return Rifiuto(Loc.T("Niente da annullare.", "Nothing to undo."));
    }

    // ---------------------------------------------------------------- l'elenco e la fine della quarantena

    private string? Registra(string cosa, Dictionary<string, string> dati, DateTime entrata)
    {
        try
        {
            var voce = _registro?.Registra(new VoceCura
            {
                Chiave = ChiaveCura,
                Cosa = cosa,
                Ripristino = Ripristino,
                Dati = dati,
                Riuscita = true,
                Quando = entrata,
            });
            // Without a registry, or when writing to it fails, a random id is used. The quarantine
            // list still gets a unique VoceId, so Togli and Cancella keep working.
            if (voce != null) return voce.Id;
        }
        catch (Exception w) { Log.Warn("quarantena", "registro: " + w.Message); }
        return Guid.NewGuid().ToString("N");
    }

    // Un lucchetto condiviso da tutte le istanze: le letture e le scritture dell'elenco vanno una
    // dopo l'altra.
    private static readonly object _chiaveIndice = new();

    private void Scrivi(List<ElementoQuarantena> l)
    {
        // A failed write is only logged. The caller's move goes ahead even if the list could not
        // be saved.
        try { _mondo.ScriviIndice(JsonSerializer.Serialize(l)); }
        catch (Exception w) { Log.Warn("quarantena", "elenco: " + w.Message); }
    }

    private void Aggiungi(ElementoQuarantena e)
    {
        lock (_chiaveIndice)
        {
            List<ElementoQuarantena> l;
            try
            {
                // An index that cannot be read is not overwritten, so earlier entries are kept. A
                // corrupt one starts a new list; the world keeps a copy of it before replacing it.
                l = LeggiElenco();
            }
            catch (JsonException) { l = new(); }
            catch (Exception w) { Log.Warn("quarantena", "elenco: " + w.Message); return; }
            l.Add(e);
            Scrivi(l);
        }
    }

    private void Togli(string voceId)
    {
        lock (_chiaveIndice)
        {
            var l = Elenco();
            // The file is rewritten only if something was actually removed.
            if (l.RemoveAll(x => x.VoceId == voceId) > 0) Scrivi(l);
        }
    }

    /// <summary>Le cose messe in quarantena, dalla più vecchia alla più recente.</summary>
    public List<ElementoQuarantena> Elenco()
    {
        lock (_chiaveIndice)
        {
            try
            {
                // A corrupt or unreadable index also yields an empty list, after a warning in the log.
                return LeggiElenco().OrderBy(x => x.Entrata).ToList();
            }
            catch (Exception w) { Log.Warn("quarantena", "elenco: " + w.Message); return new(); }
        }
    }

    // The index as written, with a missing or blank one as an empty quarantine; an index that
    // cannot be read or parsed throws.
    private List<ElementoQuarantena> LeggiElenco()
    {
        var testo = _mondo.LeggiIndice();
        return string.IsNullOrWhiteSpace(testo) ? new()
            : JsonSerializer.Deserialize<List<ElementoQuarantena>>(testo) ?? new();
    }

    /// <summary>Cancella le cose che hanno passato i giorni di quarantena. Durante una riparazione
    /// non tocca niente.</summary>
    public EsitoSvuota SvuotaScadute(DateTime adesso)
    {
        // This check is made once, when the call starts. A repair that begins partway through the
        // cleanup does not stop it.
        if (MotoreRisoluzioni.RiparazioniInCorso > 0)
            return new EsitoSvuota { Rifiutata = true, Testo = Loc.T("Pulizia della quarantena rimandata: c'è una riparazione in corso.", "Quarantine cleanup postponed: a repair is running.") };
        // Only items whose remaining days reach zero are deleted; GiorniRimasti clamps at zero, so
        // an item entered 35 days ago and one entered exactly 30 days ago both qualify, while a
        // clock set back before the entry date leaves more than 30 days and never qualifies early.
        return Cancella(Elenco().Where(x => GiorniRimasti(x.Entrata, adesso) == 0).ToList());
    }

    /// <summary>Cancella tutto, scaduto o no. Durante una riparazione non tocca niente.</summary>
    public EsitoSvuota SvuotaTutto()
    {
        if (MotoreRisoluzioni.RiparazioniInCorso > 0)
            return new EsitoSvuota { Rifiutata = true, Testo = Loc.T("La quarantena non si svuota durante una riparazione: riprova quando è finita.", "The quarantine isn't emptied during a repair: try again when it's finished.") };
        return Cancella(Elenco());
    }

    private EsitoSvuota Cancella(List<ElementoQuarantena> daCancellare)
    {
        var esito = new EsitoSvuota();
        foreach (var x in daCancellare)
        {
            bool nellaCartella = StaNellaCartella(x.Percorso);
            // Un percorso che non c'è più conta come cancellato secondo MancanteValeCancellata; un
            // errore nel controllo del disco vale come disco assente.
            bool mancaDavvero(Func<string, bool> esiste)
            {
                // When the path is still there, the helper returns false so that the delete branch
                // after the "||" makes the decision; a path that exists is never counted as gone
                // without being deleted.
                if (esiste(x.Percorso)) return false; // ancora lì: il giro qui sotto decide
                bool disco = true;
                // A failed drive check counts as a missing drive. So a renamed folder on an
                // unplugged volume is not counted as deleted, and its entry is kept for a later
                // attempt.
                try { disco = _mondo.DiscoPresente(x.Percorso); } catch { disco = false; }
                return MancanteValeCancellata(nellaCartella, disco);
            }
            // Si cancella solo dentro la cartella della quarantena, o ciò che porta il nostro segno
            // e non è protetto.
            bool fuori = !(nellaCartella || (MessaDaNoi(x.Percorso) && !_mondo.Protetta(x.Percorso)));
            // Deletion happens only when the path is inside the quarantine folder or carries our
            // timestamped mark and is not protected; anything else is counted as not deleted and
            // its entry stays in the list. A folder entry is checked with folder existence and
            // everything else with file existence, because registry, startup, task and service
            // entries keep their .reg or .xml copy in Percorso.
            bool ok = !fuori && (x.Tipo == "cartella"
                ? mancaDavvero(_mondo.CartellaEsiste) || (_mondo.CartellaEsiste(x.Percorso) && _mondo.CancellaCartella(x.Percorso) && !_mondo.CartellaEsiste(x.Percorso))
                : mancaDavvero(_mondo.FileEsiste) || (_mondo.FileEsiste(x.Percorso) && _mondo.CancellaFile(x.Percorso) && !_mondo.FileEsiste(x.Percorso)));
            if (!ok)
            {
                esito.NonCancellati++;
                Log.Warn("quarantena", (fuori ? "fuori dalla quarantena, non toccato: " : "non cancellato: ") + x.Percorso);
                continue;
            }
            esito.Cancellati++;
            esito.Byte += x.Byte;
            // The list entry and the care record are closed only after a confirmed deletion. A
            // failed deletion leaves both in place, so the next cleanup retries it.
            Togli(x.VoceId);
            try { _registro?.SegnaCancellata(x.VoceId); } catch { }
        }
        // "Nothing to delete" is shown only when no item was attempted at all.
        esito.Testo = esito.Cancellati == 0 && esito.NonCancellati == 0
            ? Loc.T("Niente da cancellare nella quarantena.", "Nothing to delete in the quarantine.")
            : (Loc.N(esito.Cancellati, "Cancellato un residuo dalla quarantena.", "Cancellati {0} residui dalla quarantena.",
                "One leftover deleted from the quarantine.", "{0} leftovers deleted from the quarantine.")
              + (esito.NonCancellati > 0 ? " " + Loc.N(esito.NonCancellati,
                    "Uno non si è potuto cancellare (forse in uso): si riprova la prossima volta.",
                    "{0} non si sono potuti cancellare (forse in uso): si riprova la prossima volta.",
                    "One couldn't be deleted (maybe in use): it will be retried next time.",
                    "{0} couldn't be deleted (maybe in use): they will be retried next time.") : ""));
        if (esito.Cancellati > 0) Log.Info("quarantena", esito.Testo);
        return esito;
    }

    /// <summary>Il percorso di un residuo è dentro la nostra cartella di quarantena — e non cerca di
    /// uscirne. Un elenco scritto a mano non deve bastare a far cancellare roba fuori dalla tana.</summary>
    private bool StaNellaCartella(string? percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return false;
        string dentro = _cartella.TrimEnd('\\') + "\\";
        // The trailing backslash stops a sibling folder whose name only starts with the quarantine
        // folder's name from matching. Rejecting any ".." stops a path that starts inside the
        // folder from climbing out of it again.
        return percorso.StartsWith(dentro, StringComparison.OrdinalIgnoreCase)
            && percorso.IndexOf("..", StringComparison.Ordinal) < 0;
    }

    // ---------------------------------------------------------------- utilità

    private static EsitoCura Rifiuto(string testo) => new() { Rifiutata = true, Riuscita = false, Testo = testo };

    /// <summary>Un nome di file presentabile: via i caratteri vietati, con un tetto di 60 caratteri
    /// così il percorso non diventa infinito.</summary>
    private static string NomeSicuro(string nome)
    {
        // A null name becomes "residuo". Every invalid file-name character becomes "-".
        var pulito = new string((nome ?? "residuo").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray());
        // The name is cut at 60 characters. Together with the 23-character stamp and a dash, the
        // added segment is at most 84 characters.
        return pulito.Length > 60 ? pulito[..60] : pulito;
    }
}
