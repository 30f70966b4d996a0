using System.Diagnostics;
using System.IO;
using BraleTra.Helpers;
using BraleTra.Views;

namespace BraleTra.Services;

/// <summary>
/// Il meccanico: scrive ogni giorno nel diario del computer le misure di quel giorno (spazio,
/// programmi all'avvio, memoria, processi, errori, programmi nuovi, temperatura, accensione) e dal
/// diario legge gli andamenti che una misura sola non mostra: lo spazio che cala, l'accensione
/// che rallenta, gli errori che crescono, la memoria sempre piena, il processore che scalda.
/// Ogni andamento diventa una scheda, con l'area del punteggio a cui appartiene.
/// </summary>
public sealed class MeccanicoService
{
    private readonly DiarioService _diario;
    private readonly StartupService _avvio;
    private readonly EventLogService _eventi;
    private readonly UninstallerService _programmi;
    private readonly HardwareMonitorService _sensori;

    private readonly object _serratura = new();
    private List<SchedaDiagnosi>? _ultime;
    private DateTime _quandoUtc;

    public MeccanicoService(DiarioService diario, StartupService avvio, EventLogService eventi,
        UninstallerService programmi, HardwareMonitorService sensori)
    {
        _diario = diario;
        _avvio = avvio;
        _eventi = eventi;
        _programmi = programmi;
        _sensori = sensori;
    }

    public static string TitoloNienteDaSegnalare => Loc.T("Nel diario del computer niente da segnalare", "Nothing to report in the computer's diary");

    // ── Il punto del giorno ──────────────────────────────────────────────────────────────────

    /// <summary>Porta nel punto di oggi del diario le misure del meccanico; ogni misura che non si legge resta fuori.</summary>
    public void RegistraDiarioOggi()
    {
        var p = new DiarioPoint();
        Prova(() =>
        {
            if (SpazioDisco.DiWindows() is { TotaleByte: > 0 } d) { p.FreeGb = Math.Round(d.LiberiGb, 1); p.TotalGb = Math.Round(d.TotaleGb, 1); }
        });
        Prova(() =>
        {
            var voci = _avvio.GetStartupItems();
            p.StartupCount = _avvio.QuantiPartonoConWindows();
            foreach (var v in voci.Where(v => !string.IsNullOrWhiteSpace(v.Name)))
            {
                if (!p.StartupNames.Contains(v.Name, StringComparer.OrdinalIgnoreCase)) p.StartupNames.Add(v.Name);
                if (v.NomeVisibile != v.Name) p.StartupVisibili[v.Name] = v.NomeVisibile;
            }
        });
        Prova(() => { if (HardwareMonitorService.LeggiMemoria() is { TotalGb: > 0 } ram) p.RamPercent = Math.Round(ram.UsagePercent, 1); });
        Prova(() => p.ProcessCount = Process.GetProcesses().Length);
        Prova(() => p.Errors7d = _eventi.ContaErroriRecenti(7));
        Prova(() =>
        {
            var programmi = _programmi.GetInstalledPrograms();
            p.InstalledCount = programmi.Count;
            var dal = DateTime.Today.AddDays(-1);
            p.NewPrograms = programmi.Where(x => InstalledProgram.DataDiInstallazione(x.InstallDate) >= dal)
                .Select(x => x.Name).Where(n => n.Length > 0).Distinct().Take(10).ToList();
        });
        Prova(() => { var t = _sensori.ReadCpuTemperature(); if (t > 0) p.CpuTemp = Math.Round(t, 1); });
        Prova(() =>
        {
            var ultima = _eventi.LeggiAccensioni(1, 2).OrderBy(a => a.Quando).LastOrDefault();
            if (ultima != null && ultima.Quando.Date == DateTime.Today && ultima.Secondi > 0) p.BootSeconds = Math.Round(ultima.Secondi, 1);
        });
        _diario.Record(p);
        lock (_serratura) _ultime = null;
    }

    private static void Prova(Action misura)
    {
        try { misura(); } catch (Exception ex) { Log.Warn("meccanico", "misura del diario non letta: " + ex.Message); }
    }

    // ── Le schede ────────────────────────────────────────────────────────────────────────────

    /// <summary>Le schede dal diario, riusando l'ultima analisi se ha meno di <paramref name="eta"/>.</summary>
    public List<SchedaDiagnosi> AnalizzaConCache(TimeSpan eta)
    {
        lock (_serratura)
            if (_ultime != null && DateTime.UtcNow - _quandoUtc < eta) return _ultime.ToList();
        var schede = Analizza(_diario.Load(), DateTime.Today);
        lock (_serratura) { _ultime = schede; _quandoUtc = DateTime.UtcNow; }
        return schede.ToList();
    }

    /// <summary>Gli andamenti del diario; vuoto se il diario è vuoto, una scheda «ok» se non c'è niente da dire.</summary>
    internal static List<SchedaDiagnosi> Analizza(List<DiarioPoint> diario, DateTime oggi)
    {
        var schede = new List<SchedaDiagnosi>();
        var punti = (diario ?? new()).Where(x => x != null && DateTime.TryParse(x.Date, out _)).OrderBy(x => x.Date, StringComparer.Ordinal).ToList();
        if (punti.Count == 0) return schede;
        int Giorni(DiarioPoint x) => (int)(oggi.Date - DateTime.Parse(x.Date).Date).TotalDays;
        List<double> Tra(Func<DiarioPoint, double> misura, int da, int a)
            => punti.Where(x => misura(x) >= 0 && Giorni(x) >= da && Giorni(x) <= a).Select(misura).ToList();

        // Lo spazio che cala: dalle prime tre misure delle ultime due settimane alle ultime tre.
        var spazio = punti.Where(x => x.FreeGb >= 0 && Giorni(x) <= 14).ToList();
        if (spazio.Count >= 5 && Giorni(spazio[0]) - Giorni(spazio[^1]) >= 7)
        {
            double prima = Mediana(spazio.Take(3).Select(x => x.FreeGb)), ora = Mediana(spazio.TakeLast(3).Select(x => x.FreeGb));
            double alGiorno = (prima - ora) / (Giorni(spazio[0]) - Giorni(spazio[^1]));
            double liberi = spazio[^1].FreeGb;
            if (alGiorno >= 0.3 && liberi / alGiorno < 90)
            {
                int restano = (int)Math.Round(liberi / alGiorno);
                schede.Add(Scheda("spazio", restano < 30 ? SchedaDiagnosi.Attenzione : SchedaDiagnosi.Osserva,
                    Loc.T("Lo spazio libero cala di {0} GB a settimana", "Free space is dropping by {0} GB a week", Math.Round(alGiorno * 7, 1)),
                    Loc.T("A questo ritmo il disco di Windows si riempie in circa {0} giorni. La pulizia e i file grandi dicono dove va lo spazio.",
                        "At this rate the Windows drive fills up in about {0} days. Cleanup and large files show where the space goes.", restano),
                    Loc.T("{0} GB liberi adesso", "{0} GB free now", Math.Round(liberi, 1)),
                    typeof(PuliziaPage), Loc.T("Libera spazio", "Free up space"), "HardDrive24"));
            }
        }

        // L'accensione che rallenta: gli ultimi dieci giorni contro quelli di un mese fa.
        var avvioOra = Tra(x => x.BootSeconds, 0, 10);
        var avvioPrima = Tra(x => x.BootSeconds, 20, 40);
        if (avvioOra.Count >= 3 && avvioPrima.Count >= 3)
        {
            double ora = Mediana(avvioOra), prima = Mediana(avvioPrima);
            if (ora >= prima * 1.3 && ora - prima >= 10)
                schede.Add(Scheda("avvio", SchedaDiagnosi.Osserva,
                    Loc.T("L'accensione è più lenta di un mese fa", "Startup is slower than a month ago"),
                    Loc.T("Di solito la colpa è di un programma che si è aggiunto all'avvio: la pagina dell'avvio dice quali pesano.",
                        "Usually a program that added itself to startup is to blame: the startup page shows which ones weigh the most."),
                    Loc.T("{0} s adesso, {1} s un mese fa", "{0} s now, {1} s a month ago", Math.Round(ora), Math.Round(prima)),
                    typeof(StartupPage), Loc.T("Guarda l'avvio", "See startup"), "Rocket24"));
        }

        // Gli errori che crescono: l'ultima conta contro quelle di due-quattro settimane fa.
        var erroriPrima = Tra(x => x.Errors7d, 14, 28);
        if (punti.LastOrDefault(x => x.Errors7d >= 0 && Giorni(x) <= 2) is { } ultimo && erroriPrima.Count >= 3)
        {
            double prima = Mediana(erroriPrima);
            if (ultimo.Errors7d >= prima * 2 && ultimo.Errors7d - prima >= 20)
                schede.Add(Scheda("errori", SchedaDiagnosi.Osserva,
                    Loc.T("Windows registra più errori del solito", "Windows is logging more errors than usual"),
                    Loc.T("Gli errori della settimana sono molti più di qualche settimana fa: qualcosa è cambiato. La pagina degli errori li raggruppa per causa.",
                        "This week's errors are far more than a few weeks ago: something changed. The errors page groups them by cause."),
                    Loc.T("{0} in 7 giorni, prima {1}", "{0} in 7 days, before {1}", ultimo.Errors7d, Math.Round(prima)),
                    typeof(EventLogPage), Loc.T("Guarda gli errori", "See the errors"), "ErrorCircle24"));
        }

        // La memoria sempre piena, nella media dei giorni dell'ultima settimana.
        var memoria = Tra(x => x.RamPercentGiorno, 0, 7);
        if (memoria.Count >= 4 && Mediana(memoria) >= 85)
            schede.Add(Scheda("memoria", SchedaDiagnosi.Osserva,
                Loc.T("La memoria è quasi sempre piena", "Memory is almost always full"),
                Loc.T("Con la memoria piena Windows sposta pezzi sul disco e tutto rallenta. I programmi aperti dicono chi la occupa.",
                    "With memory full Windows moves pieces to the drive and everything slows down. The open programs show who's using it."),
                Loc.T("in media il {0}% negli ultimi giorni", "{0}% on average over the last few days", Math.Round(Mediana(memoria))),
                typeof(ProcessesPage), Loc.T("Guarda i programmi aperti", "See open programs"), "DeveloperBoard24"));

        // Il processore che scalda, giorno dopo giorno.
        var calore = Tra(x => x.CpuTemp, 0, 7);
        if (calore.Count >= 3 && Mediana(calore) >= 85)
            schede.Add(Scheda("temperatura", SchedaDiagnosi.Attenzione,
                Loc.T("Il processore scalda troppo, tutti i giorni", "The processor runs too hot, every day"),
                Loc.T("Sopra gli 85 gradi il processore rallenta per proteggersi. Di solito è polvere nelle ventole o un programma che lavora senza sosta.",
                    "Above 85 degrees the processor slows down to protect itself. It's usually dust in the fans or a program working nonstop."),
                Loc.T("{0} °C di solito", "{0} °C usually", Math.Round(Mediana(calore))),
                typeof(HardwareInfoPage), Loc.T("Guarda le temperature", "See temperatures"), "Temperature24"));

        if (schede.Count == 0)
            schede.Add(new SchedaDiagnosi
            {
                Severita = SchedaDiagnosi.Ok,
                Titolo = TitoloNienteDaSegnalare,
                Fatto = Loc.N(punti.Count, "1 giorno di diario guardato", "{0} giorni di diario guardati", "1 day of diary checked", "{0} days of diary checked"),
                EBuonaNotizia = true,
                SenzaAzione = true,
            });
        return schede.OrderByDescending(s => s.Severita == SchedaDiagnosi.Attenzione).ToList();
    }

    private static SchedaDiagnosi Scheda(string area, string severita, string titolo, string testo, string fatto, Type pagina, string etichetta, string icona)
        => new() { Area = area, Severita = severita, Titolo = titolo, Testo = testo, Fatto = fatto, AzionePage = pagina, AzioneLabel = etichetta, Icona = icona };

    /// <summary>Per la home: le schede da guardare (prima quelle da sistemare) e, se non ce n'è, la scheda «tutto a posto».</summary>
    public static void SelezionaPerDashboard(List<SchedaDiagnosi>? schede, out List<SchedaDiagnosi> problemi, out SchedaDiagnosi? ok)
    {
        var tutte = (schede ?? new()).Where(s => s != null).ToList();
        problemi = tutte.Where(s => s.Severita != SchedaDiagnosi.Ok && !s.EBuonaNotizia)
            .OrderByDescending(s => s.Severita == SchedaDiagnosi.Attenzione).ToList();
        ok = problemi.Count == 0 ? tutte.FirstOrDefault(s => s.Severita == SchedaDiagnosi.Ok) : null;
    }

    /// <summary>La mediana: per i tempi che variano una misura sola mente. -1 senza misure.</summary>
    public static double Mediana(IEnumerable<double> valori)
    {
        var v = (valori ?? Enumerable.Empty<double>()).OrderBy(x => x).ToList();
        if (v.Count == 0) return -1;
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    // ── I dischi virtuali ────────────────────────────────────────────────────────────────────

    private static long _virtuali = -1;
    private static int _misuraAvviata;

    /// <summary>
    /// Quanto occupano i dischi delle macchine virtuali (WSL, Docker, Hyper-V, VirtualBox), come
    /// misurato l'ultima volta; la prima chiamata avvia la misura e intanto risponde 0.
    /// </summary>
    public static long DischiVirtualiByteSenzaAspettare()
    {
        if (Interlocked.Exchange(ref _misuraAvviata, 1) == 0)
            Task.Run(() => Interlocked.Exchange(ref _virtuali, MisuraDischiVirtuali()));
        return Math.Max(0, Interlocked.Read(ref _virtuali));
    }

    private static long MisuraDischiVirtuali()
    {
        var locali = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dove = new (string Cartella, string Schema)[]
        {
            (Path.Combine(locali, "Packages"), "ext4.vhdx"),
            (Path.Combine(locali, "Docker"), "*.vhdx"),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Virtual Hard Disks"), "*.vhdx"),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VirtualBox VMs"), "*.vdi"),
        };
        long totale = 0;
        var opzioni = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 4 };
        foreach (var (cartella, schema) in dove)
            try
            {
                if (!Directory.Exists(cartella)) continue;
                totale += Directory.EnumerateFiles(cartella, schema, opzioni).Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
            }
            catch { }
        return totale;
    }
}
