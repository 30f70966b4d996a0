using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La copia di salvataggio: i file dell'utente messi al sicuro prima della riparazione, così se il
/// disco andasse in crisi non li si è persi. Qui si giudica dove sta la destinazione, si controlla
/// che cosa c'è davvero nella copia e si racconta l'esito.
/// <para>
/// La destinazione protegge se è una cartella di rete o un disco diverso sia da quello che cede sia
/// da quello dove stanno i file.
/// </para>
/// </summary>
public static class CopiaDiSalvataggio
{
    /// <summary>Come si chiama la cartella che BraleTra crea dentro la destinazione.</summary>
    public const string Cartella = "BraleTra-Salvataggio";

    // --- che dischi sono in uso, e come si legge il disco di quei file ---------------------

    // Le lettere del disco dei file: si ricavano una volta e si tengono un minuto.
    private static HashSet<string>? _lettereFile;
    /// <summary>
    /// Together with the time below, the key decides when the cached letters are stale: a different
    /// set of folder letters or more than a minute since the last lookup triggers a fresh lookup.
    /// </summary>
    private static string? _lettereFileChiave;
    private static DateTime _lettereFileQuando;

    /// <summary>Le lettere che il loro testo dice, in maiuscolo e con i due punti (<c>C:</c>).</summary>
    public static HashSet<string> Lettere(string? elenco)
    {
        // Case-insensitive so "c:" and "C:" collapse into one entry; LetteraDi also upper-cases,
        // so stored letters always look like "C:".
        var fuori = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(elenco)) return fuori;
        // Commas, semicolons and spaces all separate, so "C:, D:;E:" gives C:, D:, E:; pieces
        // without a leading letter and colon are dropped.
        foreach (var pezzo in elenco.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var l = LetteraDi(pezzo);
            if (l.Length > 0) fuori.Add(l);
        }
        return fuori;
    }

    /// <summary>La lettera di una radice come <c>C:</c>; vuoto se il percorso non ha lettera.</summary>
    public static string LetteraDi(string? percorso)
    {
        var p = (percorso ?? "").Trim();
        // Only the first two characters matter: "d:\dati" gives "D:", while "\\server" or "1:"
        // give an empty string.
        if (p.Length < 2 || p[1] != ':' || !char.IsLetter(p[0])) return "";
        return char.ToUpperInvariant(p[0]) + ":";
    }

    /// <summary>
    /// Se il percorso è una condivisione di rete: UNC (<c>\\server\share</c>) o UNC esteso.
    /// </summary>
    public static bool EDiRete(string? percorso)
    {
        var p = (percorso ?? "").Trim();
        // The extended UNC form "\\?\UNC\server\share" is a network path, but any other "\\?\"
        // prefix is a local extended path, so that check must come before the plain "\\" test.
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) return false;
        return p.StartsWith(@"\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Le lettere del disco, ricavate dall'ultimo giro registrato per quel disco nello storico.
    /// <c>null</c> se non ha senso dirlo: niente storico o storico senza le lettere.
    /// </summary>
    public static HashSet<string>? LettereDelDisco(IEnumerable<SmartPoint>? storico, string? disco)
    {
        if (storico == null || string.IsNullOrWhiteSpace(disco)) return null;
        // Only the latest round for the disk counts; ordering is by the Date text compared
        // ordinally, which matches time order only while dates are stored in a sortable form.
        var ultimo = storico
            .Where(p => p != null && string.Equals(p.Disk ?? "", disco, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(p.Drives))
            .OrderBy(p => p.Date ?? "", StringComparer.Ordinal)
            .LastOrDefault();
        if (ultimo == null) return null;
        var lettere = Lettere(ultimo.Drives);
        // An empty set is turned into null, so callers read "no letters" the same as "unknown".
        return lettere.Count > 0 ? lettere : null;
    }

    // --- il giudizio -----------------------------------------------------------------------

    /// <summary>
    /// Dove sta la destinazione rispetto al disco che cede e al disco dove stanno i file da
    /// sistemare. Vede solo il percorso, non se è davvero raggiungibile.
    ///
    /// Se né il disco malato né quello dei file sono noti, il giudizio resta prudente e non si
    /// compromette. Una destinazione sul disco dei file non protegge, anche se non è quello che
    /// sta cedendo.
    /// </summary>
    public static GiudizioDestinazione Giudica(string? destinazione,
        ISet<string>? lettereDiscoCheCede, ISet<string>? lettereDiscoDeiFile = null)
    {
        var dest = (destinazione ?? "").Trim();
        if (dest.Length == 0) return GiudizioDestinazione.NonConfigurata;
        // Network is decided before looking for a letter, since a UNC path has none and would
        // otherwise fall to NonSo.
        if (EDiRete(dest)) return GiudizioDestinazione.Rete;

        var lettera = LetteraDi(dest);
        if (lettera.Length == 0) return GiudizioDestinazione.NonSo;

        var malatoNoto = lettereDiscoCheCede is { Count: > 0 };
        var filesNoto = lettereDiscoDeiFile is { Count: > 0 };

        // The failing disk is checked first: a letter on both the failing disk and the files' disk
        // is reported as SulDiscoCheCede, the more serious case.
        if (malatoNoto && lettereDiscoCheCede!.Contains(lettera))
            return GiudizioDestinazione.SulDiscoCheCede;
        if (filesNoto && lettereDiscoDeiFile!.Contains(lettera))
            return GiudizioDestinazione.SulloStessoDiscoDeiFile;
        // AltroDisco needs at least one known disk; with both sets null or empty a lettered path
        // is still NonSo, never a claim of protection.
        if (malatoNoto || filesNoto)
            return GiudizioDestinazione.AltroDisco;

        return GiudizioDestinazione.NonSo;
    }

    /// <summary>Se la destinazione protegge davvero: rete o altro disco.</summary>
    public static bool Protegge(GiudizioDestinazione g)
        => g == GiudizioDestinazione.Rete || g == GiudizioDestinazione.AltroDisco;

    /// <summary>La frase del giudizio, con il percorso accorciato come per l'utente.</summary>
    public static string Frase(GiudizioDestinazione g, string? destinazione)
    {
        var dove = DoveInBreve(destinazione);
        // Rete, AltroDisco and NonSo give an empty sentence, so only the cases that need a warning
        // produce text.
        return g switch
        {
            GiudizioDestinazione.NonConfigurata
                => Loc.T("Una copia dei file non c'è ancora: serve un disco esterno o una cartella di rete.",
                         "There is no copy of the files yet: an external drive or a network folder is needed."),
            GiudizioDestinazione.SulDiscoCheCede
                => Loc.T("Attenzione: il backup va su {0}, che sta sullo stesso disco che sta cedendo. Se il disco si rompe si perde anche la copia: va fatta su un disco esterno o in rete.",
                         "Warning: the backup goes to {0}, on the same drive that is failing. If the drive breaks, the copy is lost too: it must go to an external drive or a network folder.", dove),
            GiudizioDestinazione.SulloStessoDiscoDeiFile
                => FraseStessoDisco(destinazione, stessaParte: false),
            _ => ""
        };
    }

    /// <summary>
    /// Come si nomina una destinazione quando la frase o l'esito devono dire "dove": una cartella
    /// di rete si accorcia a <c>\\server\share</c>, una lettera di disco resta la sola lettera.
    /// </summary>
    public static string DoveInBreve(string? destinazione)
    {
        var dest = (destinazione ?? "").Trim();
        if (EDiRete(dest))
        {
            // \\server\share\resto → \\server\share
            var restante = dest.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // A "\\?\..." path yields "?" as its first piece and is returned whole;
            // "\\srv\dati\foto" becomes "\\srv\dati".
            return restante.Length >= 2 && !restante[0].Equals("?", StringComparison.Ordinal)
                ? @"\\" + restante[0] + @"\" + restante[1]
                : dest;
        }
        var lettera = LetteraDi(dest);
        return lettera.Length > 0 ? lettera : dest;
    }

    // --- controllo che la copia sia davvero là --------------------------------------------

    /// <summary>
    /// Confronta <paramref name="origine"/> con <paramref name="copia"/>: ogni file dell'origine
    /// dev'essere nella copia con la stessa dimensione. Conta i file, quelli salvati, qualche
    /// esempio di quelli mancanti e le cartelle che non si sono potute leggere.
    /// </summary>
    public static void Confronta(string? origine, string? copia, EsitoSalvataggio esito)
    {
        // A null or blank copy path is not checked here; each lookup then fails inside the try and
        // the file counts as missing.
        if (esito == null || string.IsNullOrWhiteSpace(origine)) return;

        // An explicit stack instead of recursion keeps deep folder trees from exhausting the call
        // stack; the visit order is depth-first but not alphabetical.
        var pila = new Stack<string>();
        pila.Push(origine);
        while (pila.Count > 0)
        {
            var cartella = pila.Pop();
            string[] file, cartelle;
            try { file = Directory.GetFiles(cartella); cartelle = Directory.GetDirectories(cartella); }
            catch { esito.CartelleIlleggibili++; continue; }

            foreach (var f in file)
            {
                FileInfo fi;
                try
                {
                    fi = new FileInfo(f);
                    // File di sistema, punti di rielaborazione e offline non si toccano — né si
                    // contano come "illeggibili".
                    if ((fi.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint
                                          | FileAttributes.Offline)) != 0) continue;
                }
                catch { continue; }

                esito.FileNellOrigine++;
                // Il percorso relativo dice dov'è la copia di questo file, senza cercare fra i nomi.
                var relativo = f[origine.TrimEnd('\\').Length..].TrimStart('\\');
                bool lì;
                try
                {
                    var nelk = new FileInfo(Path.Combine(copia!, relativo));
                    // Only existence and equal length are compared, not content, so a same-size
                    // file with different bytes still counts as saved.
                    lì = nelk.Exists && nelk.Length == fi.Length;
                }
                catch { lì = false; }

                if (lì) esito.FileSalvati++;
                else if (esito.EsempiMancanti.Count < 3)
                    esito.EsempiMancanti.Add(fi.Name);
            }

            foreach (var d in cartelle)
            {
                try
                {
                    // Giunzioni e collegamenti simbolici non si seguono.
                    if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch { esito.CartelleIlleggibili++; continue; }
                pila.Push(d);
            }
        }
    }

    /// <summary>
    /// La frase all'operatore di quello che è successo: quanti file ci sono, dove stanno, se tutti
    /// o quali no.
    /// </summary>
    public static string Racconto(EsitoSalvataggio? e)
    {
        if (e == null) return "";
        // When the copy did not start, the stored reason is shown if there is one, otherwise a
        // generic sentence.
        if (!e.Partita) return e.Motivo.Length > 0 ? e.Motivo : Loc.T("La copia di salvataggio non è partita.", "The rescue copy did not start.");
        if (e.FileNellOrigine == 0)
            return Loc.T("Nelle cartelle da salvare non c'è nessun file da copiare.", "There are no files to copy in the folders to save.");

        var r = Loc.T("Nella copia di salvataggio su {0} ci sono {1} file su {2}.",
            "The rescue copy on {0} holds {1} files out of {2}.", e.Dove, Numero(e.FileSalvati), Numero(e.FileNellOrigine));
        if (e.Completa)
            return r + " " + Loc.T("Tutti controllati uno per uno, con la loro dimensione. Il disco può essere sostituito senza perdere questi file.",
                                  "All checked one by one, with their size. The drive can be replaced without losing these files.");

        var parti = new List<string> { r };
        if (e.FileMancanti > 0)
        {
            var esempi = e.EsempiMancanti.Count > 0
                ? " (" + string.Join(", ", e.EsempiMancanti) + (e.FileMancanti > e.EsempiMancanti.Count ? ", …" : "") + ")"
                : "";
            parti.Add(e.FileMancanti == 1
                ? Loc.T("1 file non è stato copiato{0}: o è aperto in un programma, o il disco non riesce più a leggerlo. Se è aperto, basta chiudere il programma e rifare la copia; se no va recuperato prima che il disco peggiori.",
                        "1 file could not be copied{0}: either it is open in a program, or the drive can no longer read it. If it is open, close the program and make the copy again; otherwise it should be recovered before the drive gets worse.", esempi)
                : Loc.T("{0} file non sono stati copiati{1}: o sono aperti in un programma, o il disco non riesce più a leggerli. Chiudendo i programmi e rifacendo la copia, quelli aperti entrano; gli altri vanno recuperati prima che il disco peggiori.",
                        "{0} files could not be copied{1}: either they are open in a program, or the drive can no longer read them. Closing the programs and making the copy again brings in the open ones; the others should be recovered before the drive gets worse.", Numero(e.FileMancanti), esempi));
        }
        if (e.CartelleIlleggibili > 0)
            parti.Add(e.CartelleIlleggibili == 1
                ? Loc.T("1 cartella non si è potuta nemmeno aprire.", "1 folder could not even be opened.")
                : Loc.T("{0} cartelle non si sono potute nemmeno aprire.", "{0} folders could not even be opened.", Numero(e.CartelleIlleggibili)));
        return string.Join(" ", parti);
    }

    private static string Numero(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

    // --- copia sul disco dei file: si vede prima di partire --------------------------------

    /// <summary>
    /// Tutte le lettere dei dischi fisici su cui stanno le lettere date: partizioni diverse dello
    /// stesso disco fanno parte dello stesso gruppo. <c>null</c> se nessuna delle lettere date ha
    /// un disco noto.
    /// </summary>
    public static HashSet<string>? LettereDegliStessiDischi(
        IDictionary<string, uint>? discoPerLettera, IEnumerable<string>? lettere)
    {
        // Any letter without a known physical disk is ignored; if none match, null means "unknown"
        // rather than "no disk shared".
        if (discoPerLettera == null || discoPerLettera.Count == 0 || lettere == null) return null;
        var dischi = new HashSet<uint>();
        foreach (var l in lettere)
        {
            var n = LetteraDi(l);
            if (n.Length > 0 && discoPerLettera.TryGetValue(n, out var disco)) dischi.Add(disco);
        }
        if (dischi.Count == 0) return null;
        var fuori = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (l, disco) in discoPerLettera)
            if (dischi.Contains(disco)) fuori.Add(LetteraDi(l));
        return fuori;
    }

    /// <summary>
    /// Le lettere del disco che cede, secondo l'ultima misura della salute dei dischi.
    /// <c>null</c> se non ce ne sono.
    /// </summary>
    public static HashSet<string>? LettereDelDiscoCheCede()
    {
        var lettere = SaluteDischi.LettereCritiche();
        return lettere.Count != 0 ? lettere : null;
    }

    /// <summary>La frase del rischio di copiare la selezione su un disco che i file toccano già.</summary>
    public static string FraseStessoDisco(string? destinazione, bool stessaParte)
    {
        var dove = DoveInBreve(destinazione);
        if (!stessaParte)
            return Loc.T("Il backup va su {0}, che è un'altra parte dello stesso disco dei file: se quel disco si rompe, si perdono insieme i file e la copia. Un disco esterno o una cartella di rete proteggono davvero.",
                "The backup goes to {0}, another part of the same drive as the files: if that drive breaks, the files and the copy are lost together. An external drive or a network folder really protect them.", dove);
        return Loc.T("Il backup va su {0}, lo stesso disco dei file: se quel disco si rompe, si perdono insieme i file e la copia. Un disco esterno o una cartella di rete proteggono davvero.",
            "The backup goes to {0}, the same drive as the files: if that drive breaks, the files and the copy are lost together. An external drive or a network folder really protect them.", dove);
    }

    /// <summary>
    /// Se copiare la selezione su <paramref name="destinazione"/> porta i file dove sono già: lo
    /// stesso disco fisico dove stanno le cartelle in sistemazione. Vero anche se la lettera è una
    /// partizione diversa del medesimo disco: se quel disco si rompe, si perdono insieme i file e la
    /// copia — la protezione è un altro disco, non un'altra partizione.
    /// </summary>
    public static bool CopiaSulloStessoDisco(string? destinazione, IEnumerable<string>? cartelleDaSalvare)
    {
        try
        {
            var dest = (destinazione ?? "").Trim();
            if (dest.Length == 0 || EDiRete(dest)) return false;

            var cartelle = (cartelleDaSalvare ?? Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            var lettera = LetteraDi(dest);
            // A destination with the same letter as one of the folders is decided at once, without
            // the slower WMI lookup.
            if (lettera.Length > 0
                && cartelle.Any(c => string.Equals(LetteraDi(c), lettera, StringComparison.OrdinalIgnoreCase)))
                return true;

            var chiave = string.Join("|", cartelle.Select(LetteraDi).Distinct(StringComparer.OrdinalIgnoreCase));
            // The costly lookup is reused for one minute while the same letters are asked about,
            // e.g. as the user types a path.
            if (_lettereFileChiave != chiave || DateTime.UtcNow - _lettereFileQuando > TimeSpan.FromMinutes(1))
            {
                _lettereFile = LettereDiAdesso(cartelle).File;
                _lettereFileChiave = chiave;
                _lettereFileQuando = DateTime.UtcNow;
            }
            // Only the files' disk is passed, so a destination on the failing disk is not reported
            // from here.
            return Giudica(dest, null, _lettereFile) == GiudizioDestinazione.SulloStessoDiscoDeiFile;
        }
        catch { return false; }           // un controllo di cortesia non impedisce una scelta
    }

    /// <summary>
    /// Il giudizio della destinazione rispetto a oggi: quale disco cede lo sa
    /// <see cref="LettereDelDiscoCheCede"/>, quello dei file se ne ricava adesso.
    /// </summary>
    public static GiudizioDestinazione GiudicaAdesso(string? destinazione,
        IEnumerable<string>? cartelleDaSalvare)
    {
        try
        {
            // Any failure while reading disks ends as NonSo, so no path is called protecting by
            // mistake.
            var (malato, file) = LettereDiAdesso(cartelleDaSalvare);
            return Giudica(destinazione, malato, file);
        }
        catch { return GiudizioDestinazione.NonSo; }
    }

    /// <summary>
    /// Le lettere del disco che cede e del disco dove stanno le cartelle, così come stanno ORA.
    /// Il disco dei file si ricava prima da WMI, che dice quale disco fisico sta su ogni lettera;
    /// se WMI non basta, dallo storico: una lettera dei file vale tutte le lettere che il suo disco
    /// aveva nell'ultimo giro registrato. Quello che non si sa resta non saputo.
    /// </summary>
    public static (HashSet<string>? Malato, HashSet<string>? File) LettereDiAdesso(
        IEnumerable<string>? cartelleDaSalvare)
    {
        IEnumerable<SmartPoint>? storico = null;
        try { storico = new SmartHistoryService().Load(); }
        catch { /* si va avanti senza storico */ }
        var malato = LettereDelDiscoCheCede();

        var lettereFile = (cartelleDaSalvare ?? Enumerable.Empty<string>())
            .Select(LetteraDi).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // WMI comes first because it reflects the disks as they are now; history is only a
        // fallback when WMI gives nothing for these letters.
        var condivisi = LettereDegliStessiDischi(DiscoPerLettera(), lettereFile);
        if (condivisi == null && storico != null)
        {
            // Per ogni disco dello storico, le lettere del suo ultimo giro: se una lettera dei file
            // è fra quelle, tutto il gruppo è il disco dei file.
            var loStorico = storico
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Drives))
                .GroupBy(p => p.Disk ?? "", StringComparer.OrdinalIgnoreCase)
                .Select(gr => Lettere(gr.OrderBy(p => p.Date ?? "", StringComparer.Ordinal).Last().Drives));
            foreach (var gruppo in loStorico)
                if (lettereFile.Any(gruppo.Contains))
                {
                    condivisi ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    condivisi.UnionWith(gruppo);
                }
        }
        return (malato, condivisi);
    }

    /// <summary>
    /// Quale disco fisico sta su ciascuna lettera, secondo WMI; vuoto se Windows non lo dice.
    /// </summary>
    public static Dictionary<string, uint> DiscoPerLettera()
    {
        var fuori = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var q = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT DriveLetter, DiskNumber FROM MSFT_Partition"));
            using var risultati = q.Get();
            foreach (ManagementBaseObject o in risultati)
            {
                // Each WMI object is disposed as soon as it is read, inside the loop.
                using var _ = o;
                var lettera = Convert.ToString(o["DriveLetter"]);
                // Partitions without a letter report an empty value or a NUL character and are
                // skipped.
                if (string.IsNullOrWhiteSpace(lettera) || lettera == "\0" || !char.IsLetter(lettera[0])) continue;
                if (!uint.TryParse(Convert.ToString(o["DiskNumber"]), out var disco)) continue;
                fuori[char.ToUpperInvariant(lettera[0]) + ":"] = disco;
            }
        }
        catch { fuori.Clear(); }
        return fuori;
    }

    // --- l'ultima copia riuscita, ricordata da quest'app --------------------------------------

    private static string PercorsoRicordo => Path.Combine(PortablePaths.DataDir, "salvataggio.json");

    /// <summary>L'ultima copia riuscita, se quest'app ne ha mai fatta una su questo computer.</summary>
    public static UltimoSalvataggio? CaricaUltimo()
    {
        try
        {
            var path = PercorsoRicordo;
            if (!File.Exists(path)) return null;
            // A missing, unreadable or malformed file all give null, the same as no copy ever
            // recorded.
            return JsonSerializer.Deserialize<UltimoSalvataggio>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    /// <summary>Ricorda l'ultima copia, per avvertire nelle sessioni dopo se ce n'è una vecchia.</summary>
    public static void Ricorda(EsitoSalvataggio? e, DateTime quandoUtc)
    {
        // Only copies that actually started are remembered, so a failed start never replaces an
        // earlier real copy.
        if (e == null || !e.Partita) return;
        try
        {
            var ricordo = new UltimoSalvataggio
            {
                QuandoUtc = quandoUtc, FileSalvati = e.FileSalvati, FileMancanti = e.FileMancanti,
                Completa = e.Completa, Dove = e.Dove ?? ""
            };
            // The file is written atomically so a crash while saving cannot leave half a JSON that
            // CaricaUltimo would then discard.
            AtomicFile.WriteAllText(PercorsoRicordo, JsonSerializer.Serialize(ricordo,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* senza salvataggio l'avviso avverte ogni volta */ }
    }
}
