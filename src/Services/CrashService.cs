using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Text.RegularExpressions;

namespace BraleTra.Services;

public sealed class CrashService
{
    private const int EventoChiusura = 1000;   // Application Error: il processo è morto da solo
    private const int EventoBlocco   = 1002;   // Application Hang: era vivo ma non rispondeva

    /// <summary>Entro quanti minuti da un'installazione di BraleTra cade un episodio per abbinarglielo.</summary>
    public const int MinutiInstallazioneVicina = 180;

    /// <summary>Legge dal Registro eventi di Windows i programmi che si sono chiusi da soli o si
    /// sono bloccati negli ultimi <paramref name="giorni"/> giorni, contando gli episodi di ciascuno.</summary>
    public CrashOra Leggi(int giorni = 30)
    {
        // Fewer than one day is raised to one, so the query window is never zero or negative.
        if (giorni < 1) giorni = 1;

        var ora = new CrashOra { GiorniGuardati = giorni };
        var per = new Dictionary<string, VoceCrash>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // timediff works in milliseconds, so the day count becomes milliseconds in long
            // arithmetic: 30 days give 2,592,000,000, which would not fit in an int.
            var query = "*[System[(EventID=" + EventoChiusura + " or EventID=" + EventoBlocco + ") " +
                        "and Provider[@Name='Application Error' or @Name='Application Hang'] " +
                        "and TimeCreated[timediff(@SystemTime) <= " + (giorni * 24L * 60L * 60L * 1000L).ToString() + "]]]";

            using var lettore = new EventLogReader(new EventLogQuery("Application", PathType.LogName, query)
            {
                ReverseDirection = true   // dai più recenti: se ce ne sono troppi si scarta il vecchio, non il nuovo
            });

            int letti = 0;
            for (EventRecord? evento; (evento = lettore.ReadEvent()) is not null; )
            {
                // Letti dai più recenti: al primo più vecchio della linea di base lo sono anche tutti i successivi.
                if (LineaDiBaseErrori.Vecchio(evento.TimeCreated)) { evento.Dispose(); break; }

                // At most 5000 events are counted. Because reading starts from the newest, the
                // ones dropped are the oldest, and Troncato makes the summary say so.
                if (++letti > 5000) { ora.Troncato = true; evento.Dispose(); break; }

                try
                {
                // Set on the first event that gets this far. If the loop later throws out of the
                // outer try, the events already counted stay marked as measured.
                ora.Misurato = true;

                var nome = NomeProgramma(evento);
                // A nameless event is skipped, but the finally block still disposes it.
                if (nome.Length == 0) continue;

                if (!per.TryGetValue(nome, out var voce))
                {
                    voce = new VoceCrash { Programma = nome };
                    per[nome] = voce;
                }
                // Il percorso del programma si prende dal primo evento che lo riporta.
                if (voce.Percorso.Length == 0 && evento.Properties is not null)
                    voce.Percorso = PercorsoDaiDati(evento.Properties.Select(x => x.Value).ToList(), nome);

                if (evento.Id == EventoBlocco) voce.Blocchi++; else voce.Chiusure++;
                ora.Totale++;

                // An event with no time counts as MinValue, so it never replaces a real Ultima.
                var quando = evento.TimeCreated ?? DateTime.MinValue;
                if (quando > voce.Ultima) voce.Ultima = quando;

                var versione = VersioneProgramma(evento);
                if (versione.Length > 0 && !voce.Versioni.Contains(versione)) voce.Versioni.Add(versione);

                // Per i programmi scritti da chiunque, contare è abbastanza. Per BraleTra no: quando sbatte,
                // l'utente vuole sapere quando e dove.
                if (SonoIo.Vale(nome))
                {
                    var ep = new EpisodioCrash { Quando = quando, Blocco = evento.Id == EventoBlocco, Versione = versione };
                    if (!ep.Blocco && evento.Properties is not null)
                    { (ep.Modulo, ep.Codice) = CausaDaiDati(evento.Properties.Select(x => x.Value).ToList()); }
                    voce.Episodi.Add(ep);
                }
                }
                catch { /* un evento storto non blocca gli altri */ }
                finally { try { evento.Dispose(); } catch { } }
            }

            ora.Misurato = true;
        }
        catch (UnauthorizedAccessException)
        {
            // Se il registro non si legge per mancanza di permessi, l'utente deve saperlo: «nessun problema
            // negli ultimi 30 giorni» su un pc che non si è potuto guardare direbbe il contrario del vero.
            ora.ServonoPrivilegi = true;
        }
        catch
        {
            // ora.Misurato resta falso e la schermata lo scrive.
        }

        // Eccezioni .NET e installazioni si abbinano agli episodi di BraleTra, dopo la lettura.
        try
        {
            // The dictionary ignores case, so BraleTra has at most one entry here; only its
            // episodes get exceptions and installs.
            var di = per.Values.FirstOrDefault(v => SonoIo.Vale(v.Programma));
            if (di is not null && di.Episodi.Count > 0)
            {
                AbbinaEccezioni(di.Episodi, EccezioniDotNet(giorni));
                // One day more than the crash window, so an install just before the oldest crash
                // can still fall within MinutiInstallazioneVicina of it.
                AbbinaInstallazioni(di.Episodi, InstallazioniDiBraleTra(giorni + 1));
            }
        }
        catch { }

        ora.Programmi = new List<VoceCrash>(per.Values);
        // Most episodes first; on a tie, the one that failed most recently comes first.
        ora.Programmi.Sort((a, b) =>
        {
            var c = b.Totale.CompareTo(a.Totale);
            return c != 0 ? c : b.Ultima.CompareTo(a.Ultima);
        });
        // Io is taken from the sorted list, so it is the same object as the matching dictionary
        // entry.
        foreach (var v in ora.Programmi)
            if (SonoIo.Vale(v.Programma)) { ora.Io = v; break; }

        Racconta(ora);
        // The note on truncation is added only after a real summary.
        if (ora.Troncato && ora.Spiegazione.Length > 0)
            ora.Spiegazione += " " + Helpers.Loc.T(
                "Gli episodi erano moltissimi: sono stati contati solo i {0} più recenti.",
                "There were a great many episodes: only the {0} most recent were counted.", 5000);

        return ora;
    }

    /// <summary>Il percorso completo del programma, se fra i dati dell'evento ce n'è uno che finisce col suo nome.</summary>
    internal static string PercorsoDaiDati(IReadOnlyList<object> dati, string programma)
    {
        if (dati is null || string.IsNullOrWhiteSpace(programma)) return "";

        foreach (var dato in dati)
        {
            var testo = (Convert.ToString(dato) ?? "").Trim();
            // Under 4 characters no path can end with a program name; over 400 the value is
            // skipped.
            if (testo.Length < 4 || testo.Length > 400) continue;

            // Only absolute paths count: a drive letter followed by ":\" or a UNC path starting
            // with two backslashes.
            bool assoluto = (testo.Length > 2 && testo[1] == ':' && testo[2] == '\\')
                            || testo.StartsWith(@"\\", StringComparison.Ordinal);
            if (!assoluto) continue;

            string file;
            try { file = Path.GetFileName(testo); }
            catch { continue; }

            // The stored name has already been trimmed and reduced to a file name, so the
            // comparison is between file names only, ignoring case.
            if (string.Equals(file, programma.Trim(), StringComparison.OrdinalIgnoreCase)) return testo;
        }
        return "";
    }

    /// <summary>Modulo che ha fallito e codice d'eccezione di un evento Application Error.</summary>
    internal static (string Modulo, string Codice) CausaDaiDati(IReadOnlyList<object> dati)
    {
        try
        {
            // Module and code are read from positions 3 and 6, so fewer than seven values means no
            // cause.
            if (dati is null || dati.Count < 7) return ("", "");

            var modulo = (Convert.ToString(dati[3]) ?? "").Trim();
            // The code may come back signed; casting to uint prints it as unsigned hex, so -1
            // becomes 0xffffffff. The long case keeps only the low 32 bits.
            var codice = dati[6] switch
            {
                int i => "0x" + ((uint)i).ToString("x8"),
                uint u => "0x" + u.ToString("x8"),
                long l => "0x" + ((uint)l).ToString("x8"),
                var altro => (Convert.ToString(altro) ?? "").Trim()
            };

            if (modulo.Length > 80) modulo = modulo.Substring(0, 80);
            if (codice.Length > 20) codice = codice.Substring(0, 20);
            return (modulo, codice);
        }
        catch
        {
            return ("", "");
        }
    }

    /// <summary>Il tipo d'eccezione scritto dal runtime .NET, con il file che non si è caricato se c'è.</summary>
    internal static string EccezioneDalMessaggio(string messaggio)
    {
        if (string.IsNullOrEmpty(messaggio)) return "";

        foreach (var riga in messaggio.Split('\n'))
        {
            var r = riga.Trim();
            int pos = r.IndexOf("Exception Info:", StringComparison.OrdinalIgnoreCase);
            if (pos < 0) continue;

            var tipo = r.Substring(pos + "Exception Info:".Length).Trim();
            // The type name ends at the first space, colon or carriage return. A cut at position 0
            // is ignored and the whole rest is kept.
            int fine = tipo.IndexOfAny(new[] { ' ', ':', '\r' });
            if (fine > 0) tipo = tipo.Substring(0, fine);
            if (tipo.Length > 120) tipo = tipo.Substring(0, 120);

            // The file is looked up in the whole message, not just in the line holding the
            // exception type.
            var file = FileDalMessaggio(messaggio);
            if (file.Length > 0) tipo += " (" + file + ")";
            return tipo;
        }
        return "";
    }

    /// <summary>Il file (con versione e HRESULT, se scritti) che il messaggio dice di non aver potuto caricare.</summary>
    internal static string FileDalMessaggio(string messaggio)
    {
        if (string.IsNullOrEmpty(messaggio)) return "";

        string file = "", versione = "";
        // The first of these openings found in the message wins, in this order. Any others are not
        // considered.
        foreach (var inizio in new[] { "Could not load file or assembly '", "File name: '", "Unable to load DLL '", "Unable to load shared library '" })
        {
            int pos = messaggio.IndexOf(inizio, StringComparison.OrdinalIgnoreCase);
            if (pos < 0) continue;

            int da = pos + inizio.Length;
            int a = messaggio.IndexOf('\'', da);
            // A quote right after the opening, meaning an empty name, makes this opening count as
            // not found.
            if (a <= da) continue;

            var parti = messaggio.Substring(da, a - da).Split(',');
            file = parti[0].Trim();
            foreach (var parte in parti)
            {
                var p = parte.Trim();
                if (p.StartsWith("Version=", StringComparison.OrdinalIgnoreCase)) versione = p.Substring(8).Trim();
            }
            break;
        }

        if (file.Length == 0) return "";

        // Only the file name is kept, whichever slash separates the folders.
        int barra = Math.Max(file.LastIndexOf('\\'), file.LastIndexOf('/'));
        if (barra >= 0) file = file.Substring(barra + 1);
        if (file.Length > 80) file = file.Substring(0, 80);

        // Only codes written as 0x8 followed by seven hex digits are picked up, and the first one
        // in the message is used.
        var hr = Regex.Match(messaggio, "0x8[0-9A-Fa-f]{7}");
        return file + (versione.Length > 0 ? " " + versione : "") + (hr.Success ? ", " + hr.Value.ToLowerInvariant() : "");
    }

    /// <summary>L'installazione di BraleTra più vicina alla caduta, entro <see cref="MinutiInstallazioneVicina"/> minuti.</summary>
    internal static string InstallazioneVicina(DateTime caduta, IEnumerable<(DateTime, string)> installazioni)
    {
        // Installs on either side of the crash count. The nearest by seconds wins.
        var vicine = (installazioni ?? Enumerable.Empty<(DateTime, string)>())
            .Where(x => Math.Abs((x.Item1 - caduta).TotalMinutes) <= MinutiInstallazioneVicina)
            .OrderBy(x => Math.Abs((x.Item1 - caduta).TotalSeconds))
            .ToList();
        if (vicine.Count == 0) return "";

        var (quando, versione) = vicine[0];
        // The distance is rounded to whole minutes: 90 seconds gives 2, 29 seconds gives 0.
        int minuti = (int)Math.Round(Math.Abs((quando - caduta).TotalMinutes));
        var quale = string.IsNullOrWhiteSpace(versione) ? "(versione non scritta)" : versione.Trim();
        // These words are always Italian, whatever language the rest of the summary uses.
        return "installata la " + quale + " " + minuti.ToString() + (minuti == 1 ? " minuto " : " minuti ") + (quando >= caduta ? "dopo" : "prima");
    }

    internal static void AbbinaInstallazioni(List<EpisodioCrash> episodi, IEnumerable<(DateTime, string)> installazioni)
    {
        if (episodi is null) return;

        var tutte = (installazioni ?? Enumerable.Empty<(DateTime, string)>()).ToList();
        foreach (var ep in episodi)
            if (!ep.Blocco) ep.Installazione = InstallazioneVicina(ep.Quando, tutte);
    }

    internal static string VersioneDaMsi(string messaggio)
    {
        // The version has to start and end with a digit, so a trailing dot is left out: "1.2.3."
        // gives "1.2.3".
        var m = Regex.Match(messaggio ?? "", @"(Product Version|Versione prodotto):\s*([0-9][0-9.]*[0-9])", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[2].Value : "";
    }

    /// <summary>Le installazioni di BraleTra che Windows Installer ha registrato (evento 1033).</summary>
    private static List<(DateTime, string)> InstallazioniDiBraleTra(int giorni)
    {
        var trovate = new List<(DateTime, string)>();
        try
        {
            var query = "*[System[(EventID=1033) and Provider[@Name='MsiInstaller'] and TimeCreated[timediff(@SystemTime) <= "
                        + (giorni * 24L * 60L * 60L * 1000L).ToString() + "]]]";

            using var lettore = new EventLogReader(new EventLogQuery("Application", PathType.LogName, query) { ReverseDirection = true });

            int letti = 0;
            for (EventRecord? evento; (evento = lettore.ReadEvent()) is not null; )
            {
                if (++letti > 5000) { evento.Dispose(); break; }

                try
                {
                    var testo = evento.Properties is not null
                        ? string.Join(" ", evento.Properties.Select(x => Convert.ToString(x.Value) ?? ""))
                        : "";
                    // Only installs whose data mentions BraleTra anywhere are kept.
                    if (testo.IndexOf("BraleTra", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var versione = evento.Properties is not null && evento.Properties.Count > 1
                        ? (Convert.ToString(evento.Properties[1].Value) ?? "").Trim()
                        : "";
                    // If position 1 is empty or longer than 24 characters, the version is taken
                    // from the text instead, and may come back empty.
                    if (versione.Length == 0 || versione.Length > 24) versione = VersioneDaMsi(testo);

                    // An event with no time is stored as DateTime.MinValue, so it never falls near
                    // a crash.
                    trovate.Add((evento.TimeCreated ?? DateTime.MinValue, versione));
                }
                catch { }
                finally { try { evento.Dispose(); } catch { } }
            }
        }
        catch { }
        return trovate;
    }

    /// <summary>A ogni chiusura di BraleTra l'eccezione .NET registrata entro due minuti, la più vicina.</summary>
    internal static void AbbinaEccezioni(List<EpisodioCrash> episodi, IEnumerable<(DateTime, string)> eccezioni)
    {
        if (episodi is null || eccezioni is null) return;

        var valide = eccezioni.Where(x => !string.IsNullOrEmpty(x.Item2)).ToList();
        foreach (var ep in episodi)
        {
            // An episode that already has an exception keeps it, so calling this again changes
            // nothing.
            if (ep.Blocco || ep.Eccezione.Length > 0) continue;

            var vicina = valide
                .Where(x => Math.Abs((x.Item1 - ep.Quando).TotalMinutes) <= 2)
                .OrderBy(x => Math.Abs((x.Item1 - ep.Quando).TotalSeconds))
                .FirstOrDefault();
            // When nothing is within two minutes, FirstOrDefault returns a default tuple whose
            // text is null, and the episode is left as it was.
            if (vicina.Item2 is not null) ep.Eccezione = vicina.Item2;
        }
    }

    /// <summary>Le eccezioni non gestite di BraleTra che il runtime .NET ha scritto nel registro (evento 1026).</summary>
    private static List<(DateTime, string)> EccezioniDotNet(int giorni)
    {
        var trovate = new List<(DateTime, string)>();
        try
        {
            var query = "*[System[(EventID=1026) and Provider[@Name='.NET Runtime'] and TimeCreated[timediff(@SystemTime) <= "
                        + (giorni * 24L * 60L * 60L * 1000L).ToString() + "]]]";

            using var lettore = new EventLogReader(new EventLogQuery("Application", PathType.LogName, query) { ReverseDirection = true });

            int letti = 0;
            for (EventRecord? evento; (evento = lettore.ReadEvent()) is not null; )
            {
                if (++letti > 5000) { evento.Dispose(); break; }

                try
                {
                    var messaggio = evento.Properties is null || evento.Properties.Count <= 0
                        ? ""
                        : Convert.ToString(evento.Properties[0].Value) ?? "";
                    // Only runtime messages that mention BraleTra are kept; the rest of the .NET
                    // crashes are ignored.
                    if (messaggio.IndexOf("BraleTra", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var eccezione = EccezioneDalMessaggio(messaggio);
                    if (eccezione.Length > 0) trovate.Add((evento.TimeCreated ?? DateTime.MinValue, eccezione));
                }
                catch { }
                finally { try { evento.Dispose(); } catch { } }
            }
        }
        catch { }
        return trovate;
    }

    /// <summary>La versione del programma scritta nell'evento, solo se è fatta di cifre e punti.</summary>
    private static string VersioneProgramma(EventRecord evento)
    {
        try
        {
            if (evento.Properties is null || evento.Properties.Count < 2) return "";

            var versione = (Convert.ToString(evento.Properties[1].Value) ?? "").Trim();
            if (versione.Length == 0 || versione.Length > 24) return "";
            // An all-zero version tells nothing and is treated as missing.
            if (versione.Equals("0.0.0.0", StringComparison.Ordinal)) return "";

            // Anything besides digits and dots, such as letters or spaces, drops the version
            // entirely.
            foreach (var c in versione)
                if (!char.IsDigit(c) && c != '.') return "";

            return versione;
        }
        catch
        {
            return "";
        }
    }

    private static string NomeProgramma(EventRecord evento)
    {
        try
        {
            if (evento.Properties is null || evento.Properties.Count == 0) return "";
            return NomeUtile(Convert.ToString(evento.Properties[0].Value));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Il nome del file del programma, o vuoto se Windows non l'ha saputo dire.</summary>
    internal static string NomeUtile(string? grezzo)
    {
        var nome = (grezzo ?? "").Trim();
        if (nome.Length == 0) return "";
        // These placeholders mean Windows could not tell which program it was. They become empty,
        // so the event is not counted at all.
        if (nome.Equals("bad_module_info", StringComparison.OrdinalIgnoreCase)) return "";
        if (nome.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return "";

        // If the name cannot be split as a path, the trimmed raw text is used as it is.
        try { return Path.GetFileName(nome); }
        catch { return nome; }
    }

    private static void Racconta(CrashOra ora)
    {
        // Missing permissions are checked before Misurato, which is still false in that case, so
        // the user is told why rather than just that reading failed.
        if (ora.ServonoPrivilegi)
        {
            ora.Spiegazione = Helpers.Loc.T(
                "Per leggere lo storico dei blocchi servono i permessi di amministratore.",
                "Reading the crash history requires administrator permissions.");
            return;
        }

        if (!ora.Misurato)
        {
            ora.Spiegazione = Helpers.Loc.T(
                "Lo storico dei blocchi non si è potuto leggere dal Registro eventi di Windows.",
                "The crash history could not be read from the Windows event log.");
            return;
        }

        if (ora.Totale == 0)
        {
            ora.Spiegazione = Helpers.Loc.N(ora.GiorniGuardati,
                "Nell'ultimo giorno nessun programma si è chiuso da solo né è rimasto bloccato.",
                "Negli ultimi {0} giorni nessun programma si è chiuso da solo né è rimasto bloccato.",
                "In the last day no program closed on its own or froze.",
                "In the last {0} days no program closed on its own or froze.");
            return;
        }

        var primo = ora.Programmi.Count > 0 ? ora.Programmi[0] : null;
        // Fewer than three episodes for the top program count as scattered, so no single program
        // is named.
        if (primo is null || primo.Totale < 3)
        {
            ora.Spiegazione = Helpers.Loc.T(
                "Negli ultimi {0} giorni ci sono stati {1} episodi, sparsi fra programmi diversi: capita, e non c'è un programma che dia problemi in modo continuo.",
                "In the last {0} days there were {1} episodes, spread across different programs: it happens, and no single program keeps causing problems.",
                ora.GiorniGuardati, ora.Totale);
            return;
        }

        ora.Spiegazione = Helpers.Loc.T(
            "Negli ultimi {0} giorni il programma che ha dato più problemi è {1}: {2}. In tutto gli episodi sono stati {3}.",
            "In the last {0} days the program with the most problems was {1}: {2}. In total there were {3} episodes.",
            ora.GiorniGuardati, primo.Programma, Episodi(primo), ora.Totale);
    }

    private static string Episodi(VoceCrash v)
    {
        var parti = new List<string>();
        if (v.Chiusure > 0)
            parti.Add(Helpers.Loc.N(v.Chiusure, "1 chiusura improvvisa", "{0} chiusure improvvise", "1 sudden close", "{0} sudden closes"));
        if (v.Blocchi > 0)
            parti.Add(Helpers.Loc.N(v.Blocchi, "1 blocco", "{0} blocchi", "1 freeze", "{0} freezes"));
        // With both kinds present the parts are joined with "and", for example "2 sudden closes
        // and 1 freeze".
        return string.Join(Helpers.Loc.T(" e ", " and "), parti);
    }
}
