using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Quanto dura davvero l'accensione e chi la allunga. Le fasi vengono dall'evento 100 di
/// Diagnostics-Performance. Il peso di ogni voce viene dalla foto dell'accensione e dai ritardi
/// segnalati da Windows. La prova dei rimedi confronta le accensioni prima e dopo.
/// </summary>
public static class AccensioneReale
{
    /// <summary>Sotto questo l'accensione non si conta.</summary>
    public const double SecondiMinimi = 1;

    /// <summary>Al massimo le righe del quadro: le altre si contano per il resto.</summary>
    public const int RigheMassime = 12;

    /// <summary>La prova confronta solo ciò che è successo in questi giorni.</summary>
    public const int GiorniDellaProva = 14;

    /// <summary>Quante accensioni prima del rimedio entrano nel confronto (le ultime).</summary>
    public const int AccensioniDelPrima = 3;

    /// <summary>
    /// Di quanti secondi possono differire le finestre di due foto perché il loro lavoro si
    /// confronti.
    /// </summary>
    public const double ScartoDelleFinestre = 30;

    /// <summary>
    /// Le fasi dell'accensione lette dall'XML dell'evento 100. I secondi di ogni fase sommano al
    /// totale, e la più lunga è segnata. Un fwPostMs valido dà i secondi prima di Windows.
    /// </summary>
    public static FasiAccensione? Fasi(string xml, double fwPostMs = -1, DateTime? quando = null)
    {
        if (string.IsNullOrEmpty(xml)) return null;

        double totaleMs = EventLogService.EstraiValore(xml, "BootTime");
        double finoAlDesktopMs = EventLogService.EstraiValore(xml, "MainPathBootTime");
        if (totaleMs <= 0) return null;

        double secondi = Math.Round(totaleMs / 1000.0, 1);
        // The check uses the rounded seconds. Anything under SecondiMinimi or over two hours is
        // rejected as not a real boot.
        if (secondi < SecondiMinimi || secondi > 7200) return null;
        // The desktop time must lie within the total, so that dopo-il-desktop is never negative.
        if (finoAlDesktopMs <= 0 || finoAlDesktopMs > totaleMs) return null;

        var parti = new List<(string Chiave, double Ms)>();
        double nucleoMs = EventLogService.EstraiValore(xml, "SessionInitStartTimeMS");
        double utenteMs = EventLogService.EstraiValore(xml, "WinLogonStartTimeMS");
        double esploraMs = EventLogService.EstraiValore(xml, "BootExplorerInitTime");
        if (nucleoMs > 0 && nucleoMs < finoAlDesktopMs)
        {
            parti.Add(("nucleo", nucleoMs));
            // The pieces always add up to totaleMs. For example, with total 40000, desktop 30000,
            // nucleo 8000, utente 12000 and esplora 5000, the phases are nucleo 8000, sessione
            // 4000, servizi 13000, desktop 5000 and dopo-il-desktop 10000.
            double sessione = finoAlDesktopMs - nucleoMs;
            if (utenteMs > nucleoMs && utenteMs < finoAlDesktopMs)
            {
                parti.Add(("sessione", utenteMs - nucleoMs));
                // Once the user start is known, sessione shrinks to the part after it, so no
                // millisecond is counted twice.
                sessione = finoAlDesktopMs - utenteMs;
            }
            // esploraMs is split off only when it fits inside what is left. Otherwise the whole
            // remainder stays in servizi and the sum is unchanged.
            if (esploraMs > 0 && esploraMs < sessione)
            {
                parti.Add(("servizi", sessione - esploraMs));
                parti.Add(("desktop", esploraMs));
            }
            else
            {
                parti.Add(("servizi", sessione));
            }
        }
        else
        {
            parti.Add(("fino-al-desktop", finoAlDesktopMs));
        }
        parti.Add(("dopo-il-desktop", totaleMs - finoAlDesktopMs));

        // The phases are given whole seconds that add up exactly to the rounded total. For
        // example, phases of 4.4, 3.3 and 2.3 s with a total of 10 round down to 4, 3 and 2. The
        // missing second goes to the largest remainder, 0.4, which gives 5, 3 and 2.
        int[] secondiDellaFase = RestoPiuGrande(
            parti.Select(p => p.Ms / 1000.0).ToList(), (int)Math.Round(secondi));

        var f = new FasiAccensione { TotaleSecondi = secondi, Quando = quando };
        for (int i = 0; i < parti.Count; i++)
            f.Fasi.Add(new FaseAccensione
            {
                Chiave = parti[i].Chiave,
                Secondi = secondiDellaFase[i],
                Percento = totaleMs > 0 ? parti[i].Ms / totaleMs * 100 : 0
            });
        // parti always holds at least two entries, so First never runs on an empty list. On equal
        // percentages, the phase that comes first in the list is marked.
        f.Fasi.OrderByDescending(x => x.Percento).First().LaPiuLunga = true;
        // The time before Windows is kept only if it is positive and under ten minutes. Otherwise
        // SecondiPrimaDiWindows is left unset.
        if (fwPostMs > 0 && fwPostMs < 10 * 60 * 1000)
            f.SecondiPrimaDiWindows = Math.Round(fwPostMs / 1000.0, 1);
        return f;
    }

    /// <summary>
    /// Le fasi sono parti intere: i numeri scritti si sommano al totale. Il metodo dei grandi
    /// resti di Hamilton: prima la parte di ognuna, intera, poi i secondi che mancano al totale
    /// dati a chi ha lo scarto più grande (a parità, a chi viene prima).
    /// </summary>
    internal static int[] RestoPiuGrande(IReadOnlyList<double> valori, int totale)
    {
        int n = valori.Count;
        var risultato = new int[n];
        if (n == 0) return risultato;
        double somma = valori.Sum();
        // With nothing to share out, or a total of zero or less, every part stays at zero.
        if (somma <= 0 || totale <= 0) return risultato;
        var scarti = new List<(int Indice, double Resto)>();
        int messi = 0;
        for (int i = 0; i < n; i++)
        {
            // Negative values get no share of their own, but they still lower the sum used as the
            // divisor.
            double esatto = Math.Max(0, valori[i]) / somma * totale;
            risultato[i] = (int)Math.Floor(esatto);
            messi += risultato[i];
            scarti.Add((i, esatto - risultato[i]));
        }
        // Each remainder is below one, so the shortfall is under n. Each index gets at most one
        // extra second, in order of largest remainder and then lowest index.
        foreach (var s in scarti.OrderByDescending(r => r.Resto).ThenBy(r => r.Indice))
        {
            // Stopping here keeps the sum equal to totale.
            if (messi >= totale) break;
            risultato[s.Indice]++;
            messi++;
        }
        return risultato;
    }

    /// <summary>
    /// Quale accensione letta corrisponde a questa del quadro. Il quadro mostra i secondi che
    /// Windows ha scritto: cerco l'accensione con quelli e, tra più uguali, prendo la più recente.
    /// </summary>
    public static AccensioneLetta? QuellaDellaTestata(IEnumerable<AccensioneLetta> lette, double secondiDellaTestata)
    {
        if (lette == null || secondiDellaTestata <= 0) return null;
        // The 0.05 tolerance matches values written with one decimal. Among equal matches, the
        // most recent boot wins.
        return lette
            .Where(a => a != null && Math.Abs(a.Secondi - secondiDellaTestata) < 0.05)
            .OrderByDescending(a => a.Quando).FirstOrDefault();
    }

    /// <summary>
    /// Il peso di ogni voce dell'ultima accensione, e il quadro da mostrare in lista. Ogni voce
    /// del pannello sta in una riga con la sua percentuale. Ciò che non è suo (Windows stesso, i
    /// processi senza padrone, le voci sotto il secondo) sta a parte come «per il resto».
    /// </summary>
    public static QuadroPesi Pesi(FotoAccensione? foto,
        IEnumerable<VoceRitardoAvvio> ritardi, IEnumerable<StartupItem> avvio,
        IEnumerable<AltroAvvio> altri,
        Func<string, string> chiaveDelFile, Func<StartupItem, string> chiaveDellaVoce,
        Func<string, bool> fileDiWindows,
        Func<VoceRitardoAvvio, string>? motivoDiSistema = null)
    {
        var q = new QuadroPesi();
        var righe = new List<PesoAccensione>();
        var tutteLeVoci = (avvio ?? Enumerable.Empty<StartupItem>()).Where(v => v != null).ToList();
        // Solo gli altri accesi che partono davvero all'accensione: non a richiesta, non orfani,
        // non servizi ritardati.
        var altre = (altri ?? Enumerable.Empty<AltroAvvio>())
            .Where(a => a != null && a.Acceso && !a.SoloARichiesta && !a.Orfana
                        && (a.Tipo != TipoAltroAvvio.Servizio || !a.Ritardato))
            .ToList();
        var programmi = ProgrammiDellAvvio.Programmi(tutteLeVoci, chiaveDellaVoce).Where(p => p.Parte).ToList();
        var perProgramma = new Dictionary<ProgrammaDiAvvio, PesoAccensione>();
        var perAltro = new Dictionary<AltroAvvio, PesoAccensione>();

        // Rows are memoised per program, so repeated processes add to the same row instead of
        // opening new ones.
        PesoAccensione? riga(ProgrammaDiAvvio p)
        {
            if (perProgramma.TryGetValue(p, out var esistente)) return esistente;
            var nuova = new PesoAccensione
            {
                Nome = p.Nome, Tipo = TipoPeso.Programma, Programma = p,
                Rimedio = AccensioneReale.RimedioDelProgramma(p).Rimedio,
                PercheNo = AccensioneReale.RimedioDelProgramma(p).Perche
            };
            // Only active entries give technical names. Windows delays are later matched against
            // these names.
            foreach (var v in p.Voci.Where(v => v.Attivo))
            {
                AccensioneReale.Aggiungi(nuova.NomiTecnici, v.Name);
                AccensioneReale.Aggiungi(nuova.NomiTecnici, AvvioStorico.NomeFileDelComando(v.Command));
            }
            perProgramma[p] = nuova;
            righe.Add(nuova);
            return nuova;
        }

        AltroAvvio? doversiPerFile(string file)
        {
            var servizi = altre.Where(a => a.LanciaUnProgrammaDiWindows
                && string.Equals(a.Programma, file, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
            // A Windows file is tied to a service only when exactly one service launches it. With
            // two or more it stays unassigned and counts towards Windows.
            return servizi.Count == 1 ? servizi[0] : null;
        }

        PesoAccensione? rigaAltro(AltroAvvio a)
        {
            if (perAltro.TryGetValue(a, out var esistente)) return esistente;
            var nuova = new PesoAccensione
            {
                Nome = a.Nome, Tipo = a.Tipo == TipoAltroAvvio.Servizio ? TipoPeso.Servizio : TipoPeso.Attivita,
                Altro = a,
                Rimedio = AccensioneReale.RimedioDellAltro(a).Rimedio,
                PercheNo = AccensioneReale.RimedioDellAltro(a).Perche
            };
            if (a.Tipo == TipoAltroAvvio.Servizio) { AccensioneReale.Aggiungi(nuova.NomiTecnici, a.Id); AccensioneReale.Aggiungi(nuova.NomiTecnici, a.NomeInterno); }
            AccensioneReale.Aggiungi(nuova.NomiTecnici, a.Nome);
            if (!a.LanciaUnProgrammaDiWindows) AccensioneReale.Aggiungi(nuova.NomiTecnici, NomeFile(a.Programma));
            perAltro[a] = nuova;
            righe.Add(nuova);
            return nuova;
        }

        // Without a photo that has processes, HaFoto stays false and only Windows delays fill the
        // table.
        if (foto != null && foto.Processi != null && foto.Processi.Count > 0)
        {
            q.HaFoto = true;
            q.FinestraSecondi = foto.FinestraSecondi;
            q.QuandoLaFoto = foto.Accesa;
            double secondiWindows = 0, secondiDelResto = 0;
            // Un file può stare in più voci: vale il primo programma che lo lancia.
            var perFile = programmi.SelectMany(pr => pr.Voci.Where(v => v.Attivo)
                    .Select(v => (file: ProgrammiDellAvvio.FileDellaVoce(v), pr)))
                .Where(x => x.file.Length > 0)
                .GroupBy(x => x.file, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().pr, StringComparer.OrdinalIgnoreCase);
            var perChiave = programmi.Where(p => p.Chiave.Length > 0)
                .GroupBy(p => p.Chiave, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Ogni processo va a chi lo lancia. Prima viene il servizio che lo ospita, poi il
            // programma o l'attività con il suo file, poi chi ha la stessa chiave.
            var serviziPerFile = altre.Where(a => a.Tipo == TipoAltroAvvio.Servizio)
                .ToList();
            var attivitPerFile = altre.Where(a => a.Tipo == TipoAltroAvvio.Attivita && !a.LanciaUnProgrammaDiWindows)
                .ToList();
            foreach (var pr in foto.Processi)
            {
                // Processes with negative processor seconds are skipped entirely.
                if (pr == null || pr.SecondiProcessore < 0) continue;
                string file = (pr.Percorso ?? "").Trim();
                PesoAccensione? riferimento = null;
                // A hosted service takes priority over any file match, so a shared host process
                // goes to the first service listed in it.
                var servizio = pr.Servizi == null ? null
                    : serviziPerFile.FirstOrDefault(s => pr.Servizi.Contains(s.Id, StringComparer.OrdinalIgnoreCase));
                if (servizio != null) riferimento = rigaAltro(servizio);
                else if (file.Length > 0 && fileDiWindows(file))
                {
                    var torna = doversiPerFile(file);
                    if (torna != null) riferimento = rigaAltro(torna);
                }
                else if (file.Length > 0)
                {
                    string chiave = chiaveDelFile(file);
                    // Order of attribution: the file of a startup entry, then a task with the same
                    // path, then a program with the same key, then a task or a service with the
                    // same key.
                    if (perFile.TryGetValue(file, out var doveStavaInAvvio)) riferimento = riga(doveStavaInAvvio);
                    else if (attivitPerFile.FirstOrDefault(a
                            => string.Equals(a.Programma, file, StringComparison.OrdinalIgnoreCase)) is { } doversiInPercorso)
                        riferimento = rigaAltro(doversiInPercorso);
                    else if (chiave.Length > 0 && perChiave.TryGetValue(chiave, out var doveStavaPerChiave)) riferimento = riga(doveStavaPerChiave);
                    else
                    {
                        if (chiave.Length > 0)
                        {
                            var doversi = attivitPerFile.FirstOrDefault(a
                                => string.Equals(chiaveDelFile(a.Programma), chiave, StringComparison.OrdinalIgnoreCase));
                            if (doversi != null) riferimento = rigaAltro(doversi);
                        }
                        if (riferimento == null && chiave.Length > 0)
                        {
                            // Per ultimo, un servizio con la stessa chiave.
                            var di = serviziPerFile.FirstOrDefault(a
                                => string.Equals(chiaveDelFile(a.Programma), chiave, StringComparison.OrdinalIgnoreCase));
                            if (di != null) riferimento = rigaAltro(di);
                        }
                    }
                }
                if (riferimento != null)
                {
                    // A starting negative value counts as zero before the process seconds are
                    // added.
                    riferimento.SecondiProcessore = Math.Max(0, riferimento.SecondiProcessore) + pr.SecondiProcessore;
                    riferimento.MbLetti += Math.Max(0, pr.MbLetti);
                    AccensioneReale.Aggiungi(riferimento.NomiTecnici, NomeFile(file));
                }
                else if (file.Length == 0 || fileDiWindows(file)) secondiWindows += pr.SecondiProcessore;
                else secondiDelResto += pr.SecondiProcessore;
            }
            q.SecondiDiWindows = Math.Round(secondiWindows, 1);
            q.SecondiDelResto = secondiDelResto;
        }

        // I ritardi che Windows ha segnalato all'avvio, dal secondo in su. Ognuno va alla riga
        // con il suo nome, o ne apre una. Driver e dispositivi hanno la loro.
        foreach (var v in ritardi ?? Enumerable.Empty<VoceRitardoAvvio>())
        {
            if (v == null || v.Secondi < 1) continue;
            if (!string.Equals(v.Fase, "avvio", StringComparison.Ordinal)) continue;
            // The flag is set before the name check, so a delay with a name that is too short
            // still counts as a measure from Windows.
            q.HaRitardiDiWindows = true;
            string nome = AvvioStorico.Normalizza(v.Nome);
            // Names under three characters are never in NomiTecnici, which keeps only names of
            // three or more, so they are skipped.
            if (nome.Length < 3) continue;

            PesoAccensione? dove = null;
            bool driver = string.Equals(v.Tipo, "driver", StringComparison.Ordinal);
            if (driver || string.Equals(v.Tipo, "dispositivo", StringComparison.Ordinal))
            {
                // Drivers and devices always open their own row, even for the same name. They are
                // never merged with programs.
                dove = new PesoAccensione { Nome = v.Nome, Tipo = driver ? TipoPeso.Driver : TipoPeso.Dispositivo,
                    PercheNo = driver ? Loc.T("È un driver: fa funzionare un pezzo del computer. Non si spegne; se pesa molto, si cerca la versione aggiornata.", "It’s a driver: it makes a part of the computer work. It isn’t turned off; if it weighs a lot, look for an updated version.") : Loc.T("È un dispositivo che ci mette a rispondere: non è un programma da togliere.", "It’s a device that is slow to answer: not a program to remove.") };
                righe.Add(dove);
            }
            else
            {
                // A delay joins only rows of programs, services or tasks whose technical names
                // contain it.
                dove = righe.FirstOrDefault(r => r.Tipo != TipoPeso.Driver && r.Tipo != TipoPeso.Dispositivo && r.Tipo != TipoPeso.Sistema
                                                 && r.NomiTecnici.Contains(nome));
                if (dove == null)
                {
                    // The delay is rewritten as a program delay, so that TrovaCosto compares it
                    // with the program's entries.
                    var programma = programmi.FirstOrDefault(x => x.Voci.Any(i => i.Attivo
                        && AvvioStorico.TrovaCosto(i, new List<VoceRitardoAvvio> { ComeProgramma(v) }) != null));
                    if (programma != null) dove = riga(programma);
                    else
                    {
                        // Altrimenti va a un altro avvio con quel nome o quel file. In mancanza
                        // vale un motivo di sistema, o resta un servizio di Windows.
                        var nelAltri = altre.FirstOrDefault(a => NomiDellAltro(a).Contains(nome))
                                       ?? (v.Percorso.Length > 0 ? doversiPerFile(v.Percorso) : null);
                        // The system reason is asked for only when no other startup item matched.
                        string siEquivale = nelAltri == null && motivoDiSistema != null
                            ? motivoDiSistema(v) ?? "" : "";
                        if (nelAltri != null) dove = rigaAltro(nelAltri);
                        else if (siEquivale.Length > 0)
                        {
                            dove = new PesoAccensione { Nome = v.NomeAmichevole.Length > 0 ? v.NomeAmichevole : v.Nome,
                                Tipo = TipoPeso.Sistema, PercheNo = siEquivale };
                            righe.Add(dove);
                        }
                        else if (string.Equals(v.Tipo, "servizio", StringComparison.Ordinal))
                        {
                            dove = new PesoAccensione { Nome = v.Nome, Tipo = TipoPeso.Servizio,
                                PercheNo = Loc.T("È un servizio di Windows: si lascia com’è.", "It’s a Windows service: it’s left as it is.") };
                            righe.Add(dove);
                        }
                    }
                }
            }
            if (dove != null)
            {
                // The maximum is kept, not the sum. Delays that match the same row several times
                // count once, at their largest.
                dove.RitardoWindows = Math.Max(dove.RitardoWindows, v.Secondi);
                dove.AccensioniWindows = Math.Max(dove.AccensioniWindows, v.Episodi);
            }
        }

        // Le righe sotto il secondo si contano per il resto.
        foreach (var r in righe.Where(r => r.Secondi < 1 && r.SecondiProcessore > 0))
            q.SecondiDelResto += r.SecondiProcessore;

        // Le più pesanti per prime; oltre RigheMassime le altre si contano per il resto.
        q.Righe = righe.Where(r => r.Secondi >= 1).OrderByDescending(r => r.Secondi)
            .ThenBy(r => r.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Only the first RigheMassime rows, heaviest first, stay. The processor seconds of the
        // others go to the rest.
        if (q.Righe.Count > AccensioneReale.RigheMassime)
        {
            foreach (var r in q.Righe.Skip(AccensioneReale.RigheMassime).Where(r => r.SecondiProcessore > 0))
                q.SecondiDelResto += r.SecondiProcessore;
            q.Righe = q.Righe.Take(AccensioneReale.RigheMassime).ToList();
        }
        // Con la foto il resto si arrotonda al decimo.
        if (q.HaFoto) q.SecondiDelResto = Math.Round(q.SecondiDelResto, 1);
        double piùLunga = q.Righe.Count > 0 ? q.Righe.Max(r => r.Secondi) : 0;
        foreach (var r in q.Righe)
        {
            // The percentage is relative to the heaviest row, not to the boot. The heaviest row is
            // always 100.
            r.Percento = piùLunga > 0 ? r.Secondi / piùLunga * 100 : 0;
            // A negative value is left as it is. Only measured seconds are rounded.
            if (r.SecondiProcessore >= 0) r.SecondiProcessore = Math.Round(r.SecondiProcessore, 1);
            r.MbLetti = Math.Round(r.MbLetti);
        }
        return q;
    }


    /// <summary>
    /// La chiave del pacchetto Store di un file sotto WindowsApps: «store:», poi il nome del
    /// pacchetto e l'id dell'editore.
    /// </summary>
    public static string ChiaveDelPacchetto(string file)
    {
        string f = (file ?? "").Trim();
        // For example, "...\WindowsApps\Name_1.0_x64__pub\app.exe" splits into Name, 1.0, x64, an
        // empty piece and pub, which gives "store:name_pub".
        int i = f.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return "";
        string resto = f.Substring(i + "\\WindowsApps\\".Length);
        int barra = resto.IndexOf('\\');
        // The file must sit inside a package folder, not directly under WindowsApps.
        if (barra <= 0) return "";
        string[] pezzi = resto.Substring(0, barra).Split('_');
        // At least five pieces are needed, and the first and last must not be empty.
        if (pezzi.Length < 5 || pezzi[0].Length == 0 || pezzi[^1].Length == 0) return "";
        return "store:" + (pezzi[0] + "_" + pezzi[^1]).ToLowerInvariant();
    }


    /// <summary>
    /// Only name, kind and seconds are carried over, because the match does not use the other
    /// fields.
    /// </summary>
    private static VoceRitardoAvvio ComeProgramma(VoceRitardoAvvio v)
        => new() { Nome = v.Nome, Tipo = "programma", Secondi = v.Secondi };

    /// <summary>I nomi con cui Windows può chiamare questo altro avvio.</summary>
    private static HashSet<string> NomiDellAltro(AltroAvvio a)
    {
        var n = new HashSet<string>(StringComparer.Ordinal);
        if (a.Tipo == TipoAltroAvvio.Servizio) { Aggiungi(n, a.Id); Aggiungi(n, a.NomeInterno); }
        Aggiungi(n, a.Nome);
        if (!a.LanciaUnProgrammaDiWindows) Aggiungi(n, NomeFile(a.Programma));
        return n;
    }

    private static void Aggiungi(HashSet<string> nomi, string nome)
    {
        string n = AvvioStorico.Normalizza(nome);
        // Normalised names under three characters are never stored, so very short names cannot
        // cause loose matches.
        if (n.Length >= 3) nomi.Add(n);
    }

    private static string NomeFile(string percorso)
    {
        // Quotes are removed, so a quoted command path still gives its file name.
        string p = (percorso ?? "").Trim().Trim('"');
        int barra = p.LastIndexOfAny(new[] { '\\', '/' });
        // With no separator, the whole trimmed string is the file name.
        return barra < 0 ? p : p[(barra + 1)..];
    }

    /// <summary>
    /// Cosa si fa di questo programma: se va alleggerito si toglie dall'avvio. Altrimenti si dice
    /// perché si lascia: tenuto apposta, o il motivo di sistema delle sue voci.
    /// </summary>
    internal static (RimedioAvvio Rimedio, string Perche) RimedioDelProgramma(ProgrammaDiAvvio p)
    {
        // A program marked to be lightened always gets removal, even if some entry is protected.
        if (p.DaAlleggerire) return (RimedioAvvio.TogliDallAvvio, "");
        // An entry the user chose to keep comes before any system reason.
        if (p.Voci.Any(v => v.Attivo && v.Protetto))
            return (RimedioAvvio.Nessuno, Loc.T("L’hai tenuto apposta all’avvio (“Lascia sempre all’avvio”).", "You kept it at startup on purpose (“Always keep at startup”)."));
        // Il motivo di sistema lo danno le sue voci attive.
        string sistema = p.Voci.Where(v => v.Attivo && v.DiSistema).Select(v => v.MotivoSistema)
            .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m)) ?? "";
        return (RimedioAvvio.Nessuno, sistema.Length > 0 ? sistema
            : Loc.T("Fa parte di Windows o protegge il computer: si lascia com’è.", "It’s part of Windows or protects the computer: it’s left as it is."));
    }

    internal static (RimedioAvvio Rimedio, string Perche) RimedioDellAltro(AltroAvvio a)
    {
        // Protected or unchangeable items get no remedy, whatever their kind.
        if (a.Protetto || !a.SiPuoCambiare)
            return (RimedioAvvio.Nessuno, a.PercheProtetto.Length > 0 ? a.PercheProtetto
                : Loc.T("Protegge il computer o lo fa funzionare: si lascia com’è.", "It protects the computer or makes it work: it’s left as it is."));
        if (a.Tipo == TipoAltroAvvio.Attivita) return (RimedioAvvio.SpegniAttivita, "");
        if (a.Tipo != TipoAltroAvvio.Servizio) return (RimedioAvvio.Nessuno, "");
        // Only services that are not already delayed can be delayed. For the others, the reason is
        // given instead.
        if (!a.Ritardato) return (RimedioAvvio.RitardaServizio, "");
        return (RimedioAvvio.Nessuno, Loc.T("Parte già dopo l’accensione: Windows non lo aspetta.", "It already starts after boot: Windows doesn’t wait for it."));
    }

    /// <summary>
    /// Il rimedio fatto è ancora in vigore se ciò che ha toccato è ancora in quello stato. Vale
    /// per il servizio ancora ritardato, l'attività ancora spenta e le voci ancora tolte dall'avvio.
    /// </summary>
    public static bool InVigore(RimedioFatto r, IEnumerable<StartupItem> avvio,
        IEnumerable<AltroAvvio> altri, IEnumerable<string> serviziRitardati)
    {
        if (r == null) return false;
        // A remedy without a key cannot be checked, so it is treated as still in force.
        if (string.IsNullOrWhiteSpace(r.Chiave)) return true; // senza chiave non si contesta
        if (string.Equals(r.Rimedio, "RitardaServizio", StringComparison.Ordinal))
            return (serviziRitardati ?? Enumerable.Empty<string>()).Contains(r.Chiave, StringComparer.OrdinalIgnoreCase);
        if (string.Equals(r.Rimedio, "SpegniAttivita", StringComparison.Ordinal))
            return !(altri ?? Enumerable.Empty<AltroAvvio>()).Any(a => a != null && a.Acceso
                && string.Equals(a.Id, r.Chiave, StringComparison.OrdinalIgnoreCase));
        if (string.Equals(r.Rimedio, "TogliDallAvvio", StringComparison.Ordinal))
        {
            // La chiave tiene le voci tolte, una per riga: basta che una sia di nuovo attiva.
            var tolte = new HashSet<string>(r.Chiave.Split('\n', StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);
            return !(avvio ?? Enumerable.Empty<StartupItem>()).Any(v => v != null && v.Attivo
                && tolte.Contains(IdentitaDellaVoce(v)));
        }
        // Unknown kinds of remedy count as still in force.
        return true;
    }

    /// <summary>
    /// The identity is the location and the name joined by '|'. It must match what was stored in
    /// the key of the removal.
    /// </summary>
    public static string IdentitaDellaVoce(StartupItem v)
        => v == null ? "" : v.Location.ToString() + "|" + v.Name;

    /// <summary>
    /// La prova arricchita dal lavoro dei programmi non di Windows. Lo si misura nella foto prima
    /// del rimedio e in quella dopo, se le finestre delle due foto sono simili.
    /// </summary>
    public static ProvaDeiRimedi Prova(IEnumerable<RimedioFatto> rimedi,
        IEnumerable<AccensioneLetta> accensioni, DateTime adesso,
        IEnumerable<FotoAccensione> foto, Func<string, bool> fileDiWindows)
    {
        var p = Prova(rimedi, accensioni, adesso);
        // Without a photo or a test for Windows files, the proof based on boot times alone is
        // returned as it is.
        if (p == null || foto == null || fileDiWindows == null) return p;
        var lette = foto.Where(f => f?.Processi != null).OrderBy(f => f.Accesa).ToList();
        // Per ognuna vale la foto più recente: prima del rimedio, e dopo l'ultimo.
        var prima = lette.LastOrDefault(f => f.Accesa < p.Dal && (p.Dal - f.Accesa).TotalDays <= GiorniDellaProva);
        var dopo = lette.LastOrDefault(f => f.Accesa > p.Al);
        // Work is compared only when the two photo windows differ by no more than
        // ScartoDelleFinestre seconds. Otherwise the proof is returned without work figures.
        if (prima == null || dopo == null || Math.Abs(prima.FinestraSecondi - dopo.FinestraSecondi) > ScartoDelleFinestre)
            return p;
        p.LavoroPrima = LavoroDeiProgrammi(prima, fileDiWindows);
        p.LavoroDopo = LavoroDeiProgrammi(dopo, fileDiWindows);
        return p;
    }

    /// <summary>Il lavoro dei programmi non di Windows in una foto, con la regola del quadro.</summary>
    public static double LavoroDeiProgrammi(FotoAccensione foto, Func<string, bool> fileDiWindows)
        => Math.Round((foto?.Processi ?? new List<ProcessoAllAccensione>())
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Percorso) && !fileDiWindows(x.Percorso))
            .Sum(x => Math.Max(0, x.SecondiProcessore)), 1);

    /// <summary>
    /// La prova dei rimedi: il valore di mezzo delle ultime accensioni prima del rimedio e di
    /// quelle dopo l'ultimo. Rimedi senza accensioni tra loro contano come uno.
    /// </summary>
    public static ProvaDeiRimedi Prova(IEnumerable<RimedioFatto> rimedi,
        IEnumerable<AccensioneLetta> accensioni, DateTime adesso)
    {
        // Remedies dated after adesso are ignored.
        var gli = (rimedi ?? Enumerable.Empty<RimedioFatto>()).Where(r => r != null && r.Quando <= adesso)
            .OrderBy(r => r.Quando).ToList();
        if (gli.Count == 0) return null;
        var ultimo = gli[^1]; // la prova parte dall'ultimo, del giorno e dell'ora
        // After GiorniDellaProva days from the last remedy, no proof is given.
        if ((adesso - ultimo.Quando).TotalDays > GiorniDellaProva) return null;

        var lette = (accensioni ?? Enumerable.Empty<AccensioneLetta>()).Where(a => a != null && a.Secondi > 0)
            .OrderBy(a => a.Quando).ToList();
        var gruppo = new List<RimedioFatto> { ultimo };
        // Remedies are grouped going backwards from the last. The group stops at the first pair
        // with a boot between them.
        for (int i = gli.Count - 2; i >= 0; i--)
        {
            var dopoDi = gli[i].Quando;
            var primaDi = gruppo[0].Quando;
            if (lette.Any(a => a.Quando > dopoDi && a.Quando < primaDi)) break; // ci sta in mezzo un'accensione
            gruppo.Insert(0, gli[i]);
        }
        DateTime inizio = gruppo[0].Quando;
        // The boot's real start is what counts. A boot that started before the first remedy but
        // ended after it is counted as "before".
        var prima = lette.Where(a => InizioReale(a) < inizio && (inizio - a.Quando).TotalDays <= GiorniDellaProva)
            .Select(a => a.Secondi).ToList();
        // With no boot before the remedy, there is nothing to compare, and null is returned.
        if (prima.Count == 0) return null; // nessuna accensione prima: niente da confrontare
        // Only the last AccensioniDelPrima boots are kept. For example, with five earlier boots,
        // the last three are used.
        prima = prima.Skip(Math.Max(0, prima.Count - AccensioniDelPrima)).ToList();
        // A boot counts as "after" only if it started after the last remedy. A boot already
        // running at that time is not counted.
        var dopo = lette.Where(a => InizioReale(a) > ultimo.Quando).Select(a => a.Secondi).ToList();

        return new ProvaDeiRimedi
        {
            Nomi = gruppo.Select(g => g.Nome).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList(),
            Dal = inizio, Al = ultimo.Quando,
            Prima = DiMezzo(prima), MisurePrima = prima.Count,
            Dopo = dopo.Count > 0 ? DiMezzo(dopo) : -1, MisureDopo = dopo.Count
        };
    }

    /// <summary>Le parole della prova: la frase e la nota («ok», «guarda» o vuota).</summary>
    public static (string Titolo, string Nota) ParoleDellaProva(ProvaDeiRimedi p)
    {
        if (p == null) return ("", "");
        string nomi = p.Nomi.Count == 0 ? "" : " (" + string.Join(", ", p.Nomi.Take(3)) + (p.Nomi.Count > 3 ? ", …" : "") + ")";
        string quando = p.Dal.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate);
        string prima = AvvioStorico.FormattaDurata(p.Prima);
        if (p.InAttesa)
            return (Loc.T("La prova del rimedio del {0}{1}: prima l’accensione richiedeva {2}. Il dopo si misura alla prossima accensione.", "Proof of the fix of {0}{1}: before, startup took {2}. The after is measured at the next startup.", quando, nomi, prima), "");
        string dopo = AvvioStorico.FormattaDurata(p.Dopo);
        string misureDopo = p.MisureDopo == 1 ? Loc.T("una sola accensione misurata finora", "only one startup measured so far") : Loc.T("valore di mezzo di {0} accensioni", "middle value of {0} startups", p.MisureDopo);
        double diff = p.Differenza;
        // Il lavoro si dice solo se c'è per entrambe le foto.
        string lavoro = !p.HaLavoro ? "" : " " + Loc.T("All’accensione i programmi che non sono di Windows hanno usato {0} s di processore, prima {1} s.", "At startup the programs that aren’t part of Windows used {0} s of processor, before {1} s.", ContoAccensione.Secondi(p.LavoroDopo), ContoAccensione.Secondi(p.LavoroPrima));
        // When the difference is not significant, a drop in work alone earns "ok".
        if (!AvvioStorico.DeltaSignificativo(diff, p.Prima))
            return (Loc.T("La prova del rimedio del {0}{1}: prima {2}, dopo {3} ({4}). ", "Proof of the fix of {0}{1}: before {2}, after {3} ({4}). ", quando, nomi, prima, dopo, misureDopo)
                + (p.LavoroCalato
                    ? Loc.T("Il tempo che misura Windows è in pratica uguale, ma il computer lavora meno appena acceso.", "The time Windows measures is practically the same, but the computer works less right after startup.")
                    : Loc.T("In pratica uguale: questi secondi non venivano da lì.", "Practically the same: those seconds didn’t come from there."))
                + lavoro, p.LavoroCalato ? "ok" : "");
        string quanto = AvvioStorico.FormattaDurata(Math.Abs(diff));
        // A single boot after the remedy is reported as provisional.
        if (diff < 0)
            return p.MisureDopo != 1
                ? (Loc.T("La prova del rimedio del {0}{1}: prima {2}, dopo {3} ({4}). {5} in meno a ogni accensione.", "Proof of the fix of {0}{1}: before {2}, after {3} ({4}). {5} less at every startup.", quando, nomi, prima, dopo, misureDopo, quanto) + lavoro, "ok")
                : (Loc.T("La prova del rimedio del {0}{1}: prima {2}, dopo {3} ({4}). {5} in meno in questa accensione: con le prossime il numero si assesta.", "Proof of the fix of {0}{1}: before {2}, after {3} ({4}). {5} less at this startup: the number settles with the next ones.", quando, nomi, prima, dopo, misureDopo, quanto) + lavoro, "ok");
        // A slower boot is reported with "guarda" and is not attributed to the remedy.
        return (Loc.T("La prova del rimedio del {0}{1}: prima {2}, dopo {3} ({4}). L’accensione è più lenta di {5}: il rimedio non c’entra, la causa è un’altra.", "Proof of the fix of {0}{1}: before {2}, after {3} ({4}). Startup is {5} slower: the fix isn’t the reason, the cause is elsewhere.", quando, nomi, prima, dopo, misureDopo, quanto) + lavoro, "guarda");
    }

    private static double DiMezzo(List<double> valori)
    {
        var ord = valori.OrderBy(x => x).ToList();
        if (ord.Count == 0) return -1;
        // This is the median. For example, 30, 40, 50 and 60 give 45, and 30, 40 and 50 give 40.
        // An empty list gives -1.
        return ord.Count % 2 == 1 ? ord[ord.Count / 2] : (ord[ord.Count / 2 - 1] + ord[ord.Count / 2]) / 2;
    }

    /// <summary>
    /// La nota sotto il quadro: da dove vengono i secondi di processore, e quanti sono di Windows.
    /// </summary>
    public static string NotaDelQuadro(QuadroPesi q)
    {
        if (q == null) return "";
        var pezzi = new List<string>();
        if (q.HaFoto)
        {
            // The window is shown in minutes, at least one. Math.Round rounds halves to even, so
            // 90 s gives 2 minutes and 150 s also gives 2.
            string quanto = Loc.N((int)Math.Max(1, Math.Round(q.FinestraSecondi / 60)), "nel primo minuto", "nei primi {0} minuti", "in the first minute", "in the first {0} minutes");
            // A photo without a date falls back to DateTime.MinValue rather than failing.
            var quando = q.QuandoLaFoto ?? DateTime.MinValue;
            pezzi.Add(Loc.T("I secondi di processore vengono dalla foto che BraleTra ha scattato all’accensione del {0} alle {1}: il lavoro di ogni programma partito, {2}.", "The processor seconds come from the photo BraleTra took at the startup of {0} at {1}: the work of every program started, {2}.", quando.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate), Loc.Orario(quando.Hour, quando.Minute), quanto));
            if (q.SecondiDiWindows >= 1) pezzi.Add(Loc.T("Windows da solo: {0} s di processore.", "Windows itself: {0} s of processor.", ContoAccensione.Secondi(q.SecondiDiWindows)));
        }
        else pezzi.Add(Loc.T("Il lavoro di ogni programma si fotografa da sé alla prossima accensione, se BraleTra parte con Windows.", "The work of each program is photographed automatically at the next startup, if BraleTra starts with Windows."));
        return string.Join(" ", pezzi);
    }

    /// <summary>
    /// Perché il quadro non elenca nulla da alleggerire. Può mancare ancora una misura, oppure
    /// tutto ciò che pesa non si tocca.
    /// </summary>
    public static string FraseSenzaRighe(QuadroPesi q)
    {
        // Without a photo or Windows delays there is no measure at all. Rows present with that
        // flag are reported as untouchable.
        if (q == null || (!q.HaFoto && !q.HaRitardiDiWindows))
            return Loc.T("Non c’è ancora una misura di chi pesa: Windows non ha segnalato ritardi e la foto dell’accensione si scatta alla prossima.", "There’s no measure yet of who weighs: Windows reported no delays and the startup photo is taken at the next one.");
        if (q.Righe.Count > 0)
            return Loc.T("Qui non c’è niente da alleggerire: ciò che pesa all’accensione fa parte di Windows o protegge il computer.", "There’s nothing to lighten here: what weighs on startup is part of Windows or protects the computer.");
        return Loc.T("Nessun programma, servizio o attività pesa più di un secondo all’accensione: qui non c’è niente da alleggerire.", "No program, service or task weighs more than a second at startup: there’s nothing to lighten here.");
    }

    /// <summary>
    /// Quando è partita davvero l'accensione: l'orario letto è il termine della misura, e i
    /// secondi valgono fino a lì.
    /// </summary>
    internal static DateTime InizioReale(AccensioneLetta a) => a.Quando.AddSeconds(-a.Secondi);
}
