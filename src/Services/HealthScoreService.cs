using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// Punteggio di salute del PC (0-100) e suggerimenti.
/// Lavora solo sui dati dello snapshot corrente + opzionale dati extra
/// (quante cose si possono liberare) arrivati in modo asincrono.
/// </summary>
public sealed class HealthScoreService
{
    // Soglie unificate: memoria inizia a pesare dal ~75% in su
    public const float RamQuasiPiena = 90f;
    public const float RamCarica = 75f;

    // Sotto al 10% liberi (con meno di 50 GB) il disco è davvero quasi pieno. Sotto al
    // 20% liberi (con meno di 50 GB) si sta riempiendo: c'è da tenerlo d'occhio.
    public const float DiscoQuasiPieno = 90f;
    public const float DiscoSiRiempie = 80f;
    public const double LiberoQuasiPienoPercento = 10;
    public const double LiberoSiRiempiePercento = 20;
    /// <summary>Se ci sono ancora tanti GB liberi il disco non è “quasi pieno”, anche se la percentuale sembra alta.</summary>
    public const double GbLiberiSiRiempie = 50;

    // Tempo di accensione: sotto questa soglia i programmi in avvio non pesano
    public const double SecondiAvvioIgnorabili = 10;
    public const double SecondiAvvioPesanti = 60;

    public const int AvvioPenalitaMassima = 10;
    public const int ErroriFisiologici = 20;
    public const int PenalitaMassimaErrori = 25;

    /// <summary>Il disco si sta riempiendo davvero (poco spazio anche in GB).</summary>
    public static bool DiscoSiRiempieDavvero(double liberiGb, double totaleGb)
        => totaleGb > 0
           && liberiGb / totaleGb < LiberoSiRiempiePercento / 100
           && liberiGb < GbLiberiSiRiempie;

    /// <summary>
    /// Both conditions must hold: under 10% free and under 50 GB free. A 2 TB disk with 90 GB free
    /// is therefore never "almost full".
    /// </summary>
    public static bool DiscoQuasiPienoDavvero(double liberiGb, double totaleGb)
        => totaleGb > 0
           && liberiGb / totaleGb < LiberoQuasiPienoPercento / 100
           && liberiGb < GbLiberiSiRiempie;

    public static string LivelloDelDisco(double liberiGb, double totaleGb)
        => DiscoQuasiPienoDavvero(liberiGb, totaleGb)
            ? "da-sistemare"
            : DiscoSiRiempieDavvero(liberiGb, totaleGb)
                ? "da-guardare" : "ok";

    private const float RamDoveIniziaAPesare = 75f;
    private const int RamPenalitaMassima = 20;
    private const float RamPenalitaPiena = 95f;
    public const double LiberoStretto = 5;
    public const double LiberoLargo = 20;
    public const int PuliziaPenalitaMassima = 10;

    /// <summary>
    /// AvvioTroppi follows AvvioTanti, so changing one moves both thresholds: 8 is still fine, and
    /// 12 is "too many".
    /// </summary>
    public static int AvvioTanti => 8;
    public static int AvvioTroppi => AvvioTanti + 4;

    /// <summary>
    /// Da quanti secondi di accensione i programmi all'avvio cominciano a pesare, e quanto:
    /// sotto 10 s non contano, a 60 s o più valgono il massimo, in mezzo crescono.
    /// </summary>
    internal static int PenalitaAvvioDaiSecondi(double secondiAggiunti)
    {
        // Example: 35 s gives (35−10)/(60−10)·10 = 5 points. Exactly 10 s gives 0 and exactly 60 s
        // gives the full 10.
        if (secondiAggiunti <= SecondiAvvioIgnorabili) return 0;
        if (secondiAggiunti >= SecondiAvvioPesanti) return AvvioPenalitaMassima;
        return Math.Clamp(
            (int)Math.Round((secondiAggiunti - SecondiAvvioIgnorabili)
                            / (SecondiAvvioPesanti - SecondiAvvioIgnorabili) * AvvioPenalitaMassima),
            0, AvvioPenalitaMassima);
    }

    /// <summary>
    /// 9 to 11 programs cost 2 points, and 12 or more cost 5. This is the fallback used only when
    /// the startup seconds are missing.
    /// </summary>
    internal static int PenalitaAvvioDalNumero(int programmi)
    {
        return programmi >= AvvioTroppi
            ? 5
            : programmi > AvvioTanti ? 2 : 0;
    }

    /// <summary>
    /// Example: 200 errors gives round(12·log10(10)) = 12. 21 errors rounds to 0 but is raised to
    /// the minimum of 1. The 25-point cap is reached from about 2,200 errors upward.
    /// </summary>
    public static int PenalitaErrori(int errori)
    {
        // "-1" → non letto: niente penalità
        if (errori < 0) return 0;
        // Errori "fisiologici" del PC sotto un certo numero: niente penalità (20/settimana)
        if (errori <= ErroriFisiologici) return 0;

        // Da lì in poi, penalità logaritmica fino a PenalitaMassimaErrori (almeno 1 punto).
        return Math.Clamp(
            (int)Math.Round(12 * Math.Log10(errori / (double)ErroriFisiologici)),
            1, PenalitaMassimaErrori);
    }

    /// <summary>Chiave stabile di un disco fisico: il NUMERO assegnato da Windows.</summary>
    internal static string ChiaveDelDiscoFisico(DiskInfo d)
        => d.NumeroDiscoFisico >= 0
            ? "disco:" + d.NumeroDiscoFisico.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : (string.IsNullOrWhiteSpace(d.Model) || d.Model == "Sconosciuto")
                ? "lettera:" + d.Name
                : d.Model + "|" + d.Type;

    /// <summary>
    /// La lettera da nominare in UNA sola frase di disco fisico — di norma la più in
    /// difficoltà, perché per quella ci si preoccupa.
    /// </summary>
    internal static string LetteraDaNominare(IEnumerable<DiskInfo> dischi, DiskInfo uno)
    {
        // Higher DiskHealth values count as worse here, as in SalutePeggioreDelDisco. On a tie the
        // letter passed in is kept.
        var chiave = ChiaveDelDiscoFisico(uno);
        var peggio = uno;
        foreach (var d in dischi ?? Enumerable.Empty<DiskInfo>())
        {
            if (d != null && ChiaveDelDiscoFisico(d) == chiave && d.Health > peggio.Health)
                peggio = d;
        }
        return peggio.Name;
    }

    /// <summary>
    /// Il disco che fa d'esempio quando se ne elencano più d'uno: quello nei guai,
    /// e a parità il più pieno, e non per forza la prima lettera letta.
    /// </summary>
    internal static DiskInfo DiscoDaDescrivere(IEnumerable<DiskInfo> dischi)
    {
        int Peso(DiskInfo d) => LivelloDelDisco(d.FreeGb, d.TotalGb) switch
        {
            "da-sistemare" => 2,
            "da-guardare" => 1,
            _ => 0
        };
        // Disks with unknown size are left out. Ordering is by trouble level, then by fewest free
        // GB, and null comes back when nothing qualifies.
        return (dischi ?? Enumerable.Empty<DiskInfo>()).Where(d => d != null && d.TotalGb > 0)
            .OrderByDescending(Peso).ThenBy(d => d.FreeGb).FirstOrDefault();
    }

    /// <summary>La salute che conta di ogni disco fisico: quella delle sue lettere in peggio.</summary>
    internal static Dictionary<string, DiskHealth> SalutePeggioreDelDisco(IEnumerable<DiskInfo> dischi)
    {
        // Ordinal: la chiave di un disco senza numero è il suo nome, e non dipende
        // dalla cultura locale.
        var salute = new Dictionary<string, DiskHealth>(StringComparer.Ordinal);
        // A null list is not handled here, so callers pass an empty list instead.
        foreach (var d in dischi)
        {
            if (d == null) continue;
            var chiave = ChiaveDelDiscoFisico(d);
            if (!salute.TryGetValue(chiave, out var gia) || d.Health > gia)
                salute[chiave] = d.Health;
        }
        return salute;
    }

    /// <summary>
    /// Quanto pesa la memoria in uso: niente sotto il 75%, poi cresce fino a 20 punti al 95%.
    /// </summary>
    internal static int PenalitaMemoria(double percentoInUso)
    {
        // Example: 85% gives (85−75)/(95−75)·20 = 10 points. At 95% or above the penalty is always
        // the full 20.
        if (percentoInUso < RamDoveIniziaAPesare) return 0;
        if (percentoInUso >= RamPenalitaPiena) return RamPenalitaMassima;
        // Al 75% penalità 0; arriviamo a 20 al 95%
        return (int)Math.Round((percentoInUso - RamDoveIniziaAPesare) / (RamPenalitaPiena - RamDoveIniziaAPesare) * RamPenalitaMassima);
    }

    /// <summary>La frase del disco quasi pieno: diversa se i file inutili sono pochi.</summary>
    internal static string FraseDiscoQuasiPieno(string disco, double percentoUsato, double inutiliGb)
        => inutiliGb >= 1
            ? Loc.T("Il disco {0} è quasi pieno ({1}%). Libera spazio.", "Drive {0} is almost full ({1}%). Free up space.",
                disco, percentoUsato.ToString("0"))
            : Loc.T("Il disco {0} è quasi pieno ({1}%) e i file inutili sono pochi: una pulizia non basta. " +
                    "“Esplora il disco” mostra cosa occupa lo spazio.",
                "Drive {0} is almost full ({1}%) and there are few unneeded files: a cleanup isn't enough. " +
                "“Explore the drive” shows what's taking up the space.",
                disco, percentoUsato.ToString("0"));

    internal static int PenalitaPulizia(double inutiliGb, double liberiGb, double totaliGb)
    {
        // No disk size or no junk means no penalty. A negative free value is treated as 0 on the
        // next line.
        if (totaliGb <= 0 || inutiliGb <= 0) return 0;
        if (liberiGb < 0) liberiGb = 0;
        // With no free space the junk counts in full (ratio 1). The ratio is capped at 1, so junk
        // larger than the free space can't exceed the maximum.
        var rapportoInutili = liberiGb > 0 ? inutiliGb / liberiGb : 1.0;
        if (rapportoInutili > 1) rapportoInutili = 1;
        // This is the free share of the disk in percent, and it is compared with LiberoLargo and
        // LiberoStretto. Example: 5 GB junk, 10 GB free of 100 GB gives ratio 0.5 and 10% free, so
        // the factor is (20−10)/15 ≈ 0.667 and the penalty is round(10·0.5·0.667) = 3.
        var percentuoUsato = (double)liberiGb / totaliGb * 100;
        double sistemazione;
        if (percentuoUsato >= LiberoLargo) sistemazione = 0;
        else if (percentuoUsato <= LiberoStretto) sistemazione = 1;
        else sistemazione = (LiberoLargo - percentuoUsato) / (LiberoLargo - LiberoStretto);
        return Math.Clamp((int)Math.Round(PuliziaPenalitaMassima * rapportoInutili * sistemazione), 0, PuliziaPenalitaMassima);
    }

    /// <summary>
    /// Il disco con la lettera data (di norma quella di Windows), purché se ne conosca lo spazio;
    /// altrimenti null.
    /// </summary>
    internal static DiskInfo DiscoDiSistema(List<DiskInfo> dischi, string lettera)
    {
        if (dischi == null || string.IsNullOrWhiteSpace(lettera)) return null;
        // Trailing slashes and the colon are stripped from both sides and case is ignored, so
        // "C:\", "c:" and "C" all match. Disks with no known size are never returned.
        var cercata = lettera.Trim().TrimEnd('\\', '/').TrimEnd(':');
        foreach (var d in dischi)
        {
            if (d == null || d.TotalGb <= 0) continue;
            var quale = (d.Name ?? "").Trim().TrimEnd('\\', '/').TrimEnd(':');
            if (string.Equals(quale, cercata, StringComparison.OrdinalIgnoreCase)) return d;
        }
        return null;
    }

    public HealthReport Calculate(SystemSnapshot snapshot,
                                  long cleanableBytes,
                                  int startupCount,
                                  int erroriSettimana = -1,
                                  double memoriaDelGiorno = -1,
                                  double secondiAvvio = -1,
                                  string? areeEscluse = null,
                                  IEnumerable<string>? areeInformazione = null,
                                  LettureNuove? nuove = null,
                                  double secondiAccensione = -1,
                                  int startupDaAlleggerire = -1)
    {
        var report = new HealthReport();
        var score = 100;

        // I consigli nascono QUI e confluiscono negli stessi avvisi e nelle stesse voci
        // del punteggio.
        var tips = new List<HealthTip>();
        // Ogni riga messa in lista viene marcata con la sua area appena il controllo finisce.
        int giaMarcati = 0;
        // Sets the area on every tip added since the last call and moves the marker. Each section
        // must call it right after its own tips, or they are labelled with the next area.
        void MarcaIRienti(string area)
        {
            for (int i = giaMarcati; i < tips.Count; i++) tips[i].Area = area;
            giaMarcati = tips.Count;
        }
        var penaRam = 0;
        var penaTemp = 0;
        var penaDisco = 0;
        var penaDiscoFisico = 0;
        var penaPulizia = 0;
        var penaAvvio = 0;
        var penaErrori = 0;

        // Dove il dato della memoria non c'è la voce esiste comunque, ma vale “non letta”.
        var ramLetta = false;

        // La temperatura del processore non sempre è leggibile
        // (CPU senza sensori esposti, portatile di uso comune, ecc.) —
        // in quel caso la voce "can't read" non toglie punti al PC.
        var tempLetta = false;

        // Idem per lo spazio dei dischi e la salute: dove c'è almeno un disco con
        // dati la voce è misurata, dove non c'è non si riesce a dire niente.
        var dischiLetti = false;
        var saluteLetta = false;

        var ramDettaglio = "";
        var cpuDettaglio = "";
        var dischiDettaglio = "";
        var saluteDettaglio = "";
        var pulitoDettaglio = "";
        var startupDettaglio = "";
        var erroriDettaglio = Loc.T("Registro eventi non letto", "Event log not read");

        // Without a snapshot there are no rows and no completeness note, just score 0 and the "not
        // read" rating.
        if (snapshot == null)
        {
            report.Score = 0;
            report.Rating = ParoleDegliStati.NonLetto;
            report.Tips = tips;
            return report;
        }

        // ── RAM ──────────────────────────────────────────────
        if (snapshot.Ram != null)
        {
            // Se c'è il valore del giorno (dal campionatore) si usa quello,
            // altrimenti l'istantanea attuale.
            var ram = (float)Math.Round(memoriaDelGiorno >= 0 ? memoriaDelGiorno : snapshot.Ram.UsagePercent);
            // The memory penalty and tip still apply when TotalGb is 0, but the row then counts as
            // not measured.
            ramLetta = snapshot.Ram.TotalGb > 0;
            penaRam = PenalitaMemoria(ram);
            score -= penaRam;
            // Il dettaglio dice anche come è stata misurata.
            ramDettaglio = TestiVitali.DettaglioMemoria(ram, snapshot.Ram.TotalGb, memoriaDelGiorno >= 0);
            if (ram >= RamQuasiPiena)
            {
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("La memoria è quasi piena ({0}%). Conviene chiudere i programmi che non servono.", "Memory is almost full ({0}%). It's a good idea to close programs you're not using.", ram.ToString("0")),
                });
            }
            else if (ram >= RamCarica)
            {
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("La memoria è abbastanza carica ({0}%): da controllare.", "Memory is fairly full ({0}%): needs checking.", ram.ToString("0")),
                });
            }
            else
            {
                tips.Add(new HealthTip { Severity = "ok", Text = Loc.T("Memoria in uso nella norma ({0}%).", "Memory usage is OK ({0}%).", ram.ToString("0")) });
            }
        }
        MarcaIRienti("memoria");

        // ── CPU temperature ──────────────────────────────────
        if (snapshot.Cpu?.TemperatureCelsius is { } cpuTemp)
        {
            tempLetta = true;
            cpuDettaglio = Loc.T("{0} °C sul processore", "{0} °C on the processor", cpuTemp.ToString("0"));
            if (cpuTemp >= 95)
            {
                penaTemp = 15;
                score -= 15;
                tips.Add(new HealthTip { Severity = "critical", Text = Loc.T("Il processore è molto caldo ({0} °C). Conviene controllare ventole e polvere.", "The processor is very hot ({0} °C). It's a good idea to check the fans for dust.", cpuTemp.ToString("0")) });
            }
            else if (cpuTemp >= 85)
            {
                penaTemp = 6;
                score -= 6;
                tips.Add(new HealthTip { Severity = "warning", Text = Loc.T("Il processore è un po' caldo ({0} °C).", "The processor is a bit hot ({0} °C).", cpuTemp.ToString("0")) });
            }
            else
            {
                tips.Add(new HealthTip { Severity = "ok", Text = Loc.T("Temperatura del processore nella norma ({0} °C).", "Processor temperature is OK ({0} °C).", cpuTemp.ToString("0")) });
            }
        }
        MarcaIRienti("temperatura");

        // ── Disco ────────────────────────────────────────────
        // La salute di un disco fisico con più lettere va contata UNA volta, e vale quella
        // delle sue lettere in peggio.
        var salutePeggioreDelDisco = SalutePeggioreDelDisco(snapshot.Disks ?? new List<DiskInfo>());
        var dischiLetteDati = new HashSet<string>(StringComparer.Ordinal);

        var discoDiEsempioDelloSpazio = (DiskInfo)null;
        foreach (var disk in snapshot.Disks ?? new List<DiskInfo>())
        {
            if (disk == null) continue;
            // Gets the worst health from the map built just above over the same list, so every
            // non-null disk's key is there. "prima" is true only for the first letter of each
            // physical disk, which keeps its health penalty to one charge however many letters it
            // has.
            var prima = dischiLetteDati.Add(ChiaveDelDiscoFisico(disk));
            var peggioDiQuesto = salutePeggioreDelDisco[ChiaveDelDiscoFisico(disk)];
            if (disk.TotalGb > 0)
            {
                dischiLetti = true;
                // DiscoDaDescrivere looks at the whole list, so it is called once, on the first
                // disk with a known size, and not per disk.
                if (discoDiEsempioDelloSpazio == null)
                    discoDiEsempioDelloSpazio = DiscoDaDescrivere(snapshot.Disks);
            }

            if (disk.Health != DiskHealth.Unknown)
            {
                saluteLetta = true;
                // The first readable disk fills the detail. A later disk overwrites it only if it
                // is worse than Healthy, so the last troubled disk is the one shown.
                if (string.IsNullOrEmpty(saluteDettaglio) || disk.Health > DiskHealth.Healthy)
                    saluteDettaglio = (disk.Name ?? "").TrimEnd(':') + ": " + disk.HealthStatus +
                                      (string.IsNullOrEmpty(disk.MotivoSalute) ? "" : " (" + disk.MotivoSalute.ToLowerInvariant() + ")");
            }

            // Disco quasi pieno: penalità dura, perchè Windows si rallenta forte
            // SOLO se il disco è davvero pieno in valore assoluto. Sui dischi da
            // diversi TB il "meno del 10%" può essere 90 GB — Windows aggiorna
            // ancora bene. Le due condizioni insieme rendono l'avviso onesto.
            if (DiscoQuasiPienoDavvero(disk.FreeGb, disk.TotalGb))
            {
                penaDisco += 15;
                score -= 15;
                tips.Add(new HealthTip
                {
                    Severity = "critical",
                    Text = FraseDiscoQuasiPieno(disk.Name, disk.UsagePercent,
                        // I file inutili misurati valgono SOLO per il disco di sistema: sugli altri dischi
                        // non si sa quanto si libererebbe.
                        ReferenceEquals(disk, DiscoDiSistema(snapshot.Disks, DiscoDiWindows.Lettera)) && cleanableBytes >= 0
                            ? cleanableBytes / 1024.0 / 1024 / 1024 : double.MaxValue),
                });
            }
            else if (DiscoSiRiempieDavvero(disk.FreeGb, disk.TotalGb))
            {
                penaDisco += 6;
                score -= 6;
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("Il disco {0} si sta riempiendo ({1}%).", "Drive {0} is filling up ({1}%).", disk.Name, disk.UsagePercent.ToString("0")),
                });
            }
            MarcaIRienti("spazio");
            // This runs after MarcaIRienti("spazio"), so health tips are labelled "disco" and not
            // "spazio".
            if (prima && peggioDiQuesto == DiskHealth.Critical)
            {
                penaDiscoFisico += PenalitaMassimaErrori;
                score -= PenalitaMassimaErrori;
                tips.Add(new HealthTip
                {
                    Severity = "critical",
                    Text = Loc.T("Il disco {0} segnala problemi di salute. Conviene copiare subito i dati importanti su un altro supporto.", "Drive {0} reports health problems. Copy important data to another drive right away.", LetteraDaNominare(snapshot.Disks, disk)),
                });
            }
            else if (prima && peggioDiQuesto == DiskHealth.Warning)
            {
                penaDiscoFisico += 10;
                score -= 10;
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("Il disco {0} è da controllare.", "Drive {0} needs checking.", LetteraDaNominare(snapshot.Disks, disk)),
                });
            }
            MarcaIRienti("disco");
        }

        // ── File inutili ───────────────────────────────
        // "0" è un risultato VERO: i file inutili sono stati cercati e non ci sono. "−1"
        // significa che non sono ancora stati cercati.
        var pulizia = cleanableBytes >= 0;
        // The −1 "not searched" value would give a tiny negative size, so it is forced to 0 for
        // the text and the checks.
        var gbPulizia = cleanableBytes / 1024.0 / 1024 / 1024;
        if (!pulizia) gbPulizia = 0;
        pulitoDettaglio = pulizia
            ? Loc.T("{0} fra file temporanei e cache", "{0} in temporary files and caches", TestiVitali.Gb(gbPulizia))
            : Loc.T("File temporanei e cache non ancora letti", "Temporary files and caches not read yet");

        // La penalità della pulizia si misura sul disco di Windows: senza quello la voce
        // resta non misurata.
        var discoSistema = DiscoDiSistema(snapshot.Disks, DiscoDiWindows.Lettera);
        // Needs both the Windows disk with a known size and a finished junk search. Otherwise the
        // row is unmeasured and no penalty applies.
        var puliziaLetta = discoSistema != null && pulizia;
        if (puliziaLetta)
        {
            penaPulizia = PenalitaPulizia(gbPulizia, discoSistema.FreeGb, discoSistema.TotalGb);
            score -= penaPulizia;
            if (penaPulizia > 0)
            {
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("Ci sono circa {0} fra file temporanei e cache, e sul disco di Windows resta poco spazio: si tolgono da “Spazio su disco”, scheda “Libera spazio”.", "There are about {0} in temporary files and caches, and little space is left on the Windows drive: you can remove them in “Disk space”, on the “Free up space” tab.", TestiVitali.Gb(gbPulizia)),
                });
            }
            else if (gbPulizia >= 1)
            {
                tips.Add(new HealthTip
                {
                    Severity = "ok",
                    Text = Loc.T("Ci sono circa {0} fra file temporanei e cache: con lo spazio libero che c'è non pesano sul punteggio.", "There are about {0} in temporary files and caches: with the free space available, they don't affect the score.", TestiVitali.Gb(gbPulizia)),
                });
            }
        }
        else if (gbPulizia >= 1)
        {
            tips.Add(new HealthTip
            {
                Severity = "ok",
                Text = Loc.T("Ci sono circa {0} fra file temporanei e cache. Quanto pesino dipende dallo spazio libero, che su questo computer non si è potuto leggere.", "There are about {0} in temporary files and caches. How much they matter depends on free space, which couldn't be read on this computer.", TestiVitali.Gb(gbPulizia)),
            });
        }
        MarcaIRienti("pulizia");

        // ── Programmi all'avvio ───────────────────────
        // Il valore vero è "secondi che si aggiungono all'accensione". Il CONTEGGIO
        // serve solo quando quel numero non è ancora stato misurato.
        var conSecondi = secondiAvvio >= 0;
        // The row counts as measured if any one of the three inputs was given, even when only the
        // seconds were.
        var conConteggio = conSecondi || startupCount >= 0 || startupDaAlleggerire >= 0;

        if (conSecondi)
        {
            penaAvvio = PenalitaAvvioDaiSecondi(secondiAvvio);
            score -= penaAvvio;
            startupDettaglio = Loc.N(startupCount,
                "1 programma all'avvio, {1} secondi che si possono togliere",
                "{0} programmi all'avvio, {1} secondi che si possono togliere",
                "1 startup program, {1} seconds that could be saved",
                "{0} startup programs, {1} seconds that could be saved", ContoAccensione.Secondi(secondiAvvio));
            if (penaAvvio >= 6)
            {
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("I programmi all'avvio aggiungono circa {0} secondi a ogni accensione: si tolgono da “Avvio e processi”, scheda “Avvio”.", "Startup programs add about {0} seconds to every boot: you can remove them in “Startup and processes”, on the “Startup” tab.", ContoAccensione.Secondi(secondiAvvio)),
                });
            }
            else if (penaAvvio > 0)
            {
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("I programmi all'avvio aggiungono circa {0} secondi all'accensione.", "Startup programs add about {0} seconds to boot.", ContoAccensione.Secondi(secondiAvvio)),
                });
            }
            else if (startupCount > 0)
            {
                tips.Add(new HealthTip
                {
                    Severity = "ok",
                    Text = Loc.N(startupCount, "1 programma si avvia con Windows, e non allunga l'accensione in modo apprezzabile.", "{0} programmi si avviano con Windows, e non allungano l'accensione in modo apprezzabile.",
                        "1 program starts with Windows and doesn't noticeably slow down boot.", "{0} programs start with Windows and don't noticeably slow down boot."),
                });
            }
        }
        else if (!conConteggio)
        {
            startupDettaglio = Loc.T("Programmi all'avvio non ancora letti", "Startup programs not read yet");
        }
        else
        {
            startupDettaglio = Loc.N(startupCount, "1 programma parte con Windows", "{0} programmi partono con Windows", "1 program starts with Windows", "{0} programs start with Windows");
            // Ripiego: se c'è, conta quanti programmi si possono alleggerire, altrimenti tutti.
            var inBase = startupDaAlleggerire >= 0 ? startupDaAlleggerire : startupCount;
            penaAvvio = PenalitaAvvioDalNumero(inBase);
            score -= penaAvvio;
            if (inBase >= AvvioTroppi)
            {
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("Programmi all'avvio: {0}. Rallentano l'accensione, conviene spegnere quelli inutili.", "You have {0} startup programs: they slow down boot. Turn off the ones you don't need.", startupCount),
                });
            }
            else if (inBase > AvvioTanti)
            {
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = Loc.T("{0} programmi si avviano con Windows: qualcuno di troppo, e ognuno aggiunge secondi all'accensione.", "{0} programs start with Windows: a few too many, and each one adds seconds to boot.", startupCount),
                });
            }
            else if (startupCount > 0)
            {
                tips.Add(new HealthTip
                {
                    Severity = "ok",
                    Text = Loc.N(startupCount, "1 programma si avvia con Windows (nella norma).", "{0} programmi si avviano con Windows (nella norma).",
                        "1 program starts with Windows (normal).", "{0} programs start with Windows (normal)."),
                });
            }
        }
        // L'accensione è il metro, il conteggio no: se l'accensione misurata sta sotto alla
        // soglia pesante, la penalità dei programmi all'avvio non resta.
        if (secondiAccensione > 0 && secondiAccensione < SecondiAvvioPesanti && penaAvvio > 0)
        {
            score += penaAvvio;
            penaAvvio = 0;
            for (int i = tips.Count - 1; i >= giaMarcati; i--)
                if (tips[i].IsAlert) tips.RemoveAt(i);
            tips.Add(new HealthTip
            {
                Severity = "ok",
                Text = Loc.T("L'accensione è OK ({0}): i programmi all'avvio non la rallentano abbastanza da contare.", "Boot time is OK ({0}): startup programs don't slow it down enough to matter.", AvvioStorico.FormattaDurata(secondiAccensione)),
            });
        }
        MarcaIRienti("avvio");

        // ── Errori di sistema ────────────────────────────────
        // Gli errori del registro di Sistema negli ultimi 7 giorni, già contati.
        if (erroriSettimana >= 0)
        {
            // From 10,000 on the count is shown with "+", since the count is treated as a lower
            // bound.
            var troppi = erroriSettimana >= 10000;
            var testo = troppi ? erroriSettimana + "+" : erroriSettimana.ToString();
            erroriDettaglio = troppi
                ? Loc.T("{0} volte negli ultimi 7 giorni, da controllare", "{0} times in the last 7 days, to look at", testo)
                : Loc.N(erroriSettimana, "1 volta negli ultimi 7 giorni, da controllare", "{0} volte negli ultimi 7 giorni, da controllare", "once in the last 7 days, to look at", "{0} times in the last 7 days, to look at");

            penaErrori = PenalitaErrori(erroriSettimana);
            score -= penaErrori;
            if (penaErrori >= 15)
            {
                tips.Add(new HealthTip
                {
                    Severity = "critical",
                    Text = TestiVitali.FraseErroriInSetteGiorni(erroriSettimana, troppi) + Loc.T(": non è normale, conviene guardare quali.", ": that's not normal, check which ones."),
                });
            }
            else if (penaErrori > 0)
            {
                tips.Add(new HealthTip
                {
                    Severity = "warning",
                    Text = TestiVitali.FraseErroriInSetteGiorni(erroriSettimana, troppi) + ".",
                });
            }
            else
            {
                tips.Add(new HealthTip { Severity = "ok", Text = Loc.T("Errori di sistema nella norma ({0} in 7 giorni).", "System errors are OK ({0} in 7 days).", testo) });
            }
        }
        MarcaIRienti("errori");

        // ── Copie di sicurezza, antivirus e aggiornamenti ──────────────────────────────────
        // Le letture arrivano già fatte: qui PunteggioNuoviControlli ne ricava solo
        // penalità e avvisi, senza inventare risultati nuovi.
        var copie = PunteggioNuoviControlli.Righe("copie", nuove);
        var sicurezza = PunteggioNuoviControlli.Righe("sicurezza", nuove);
        var manutenzione = PunteggioNuoviControlli.Righe("manutenzione", nuove);
        var puntiCopie    = PunteggioNuoviControlli.Penalita("copie", copie);
        var puntiSicurezza = PunteggioNuoviControlli.Penalita("sicurezza", sicurezza);
        var puntiManut    = PunteggioNuoviControlli.Penalita("manutenzione", manutenzione);
        // The three areas take their points here. The refunds further down rely on the same values
        // stored in penaDelleAree.
        score -= puntiCopie + puntiSicurezza + puntiManut;

        var tipCopie = PunteggioNuoviControlli.AvvisoDellArea(copie);
        if (tipCopie != null) tips.Add(tipCopie);
        MarcaIRienti("copie");
        var tipSicur = PunteggioNuoviControlli.AvvisoDellArea(sicurezza);
        if (tipSicur != null) tips.Add(tipSicur);
        MarcaIRienti("sicurezza");
        var tipManut = PunteggioNuoviControlli.AvvisoDellArea(manutenzione);
        if (tipManut != null) tips.Add(tipManut);
        MarcaIRienti("manutenzione");

        // I punti tolti da ogni area.
        var penaDelleAree = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["spazio"] = penaDisco, ["disco"] = penaDiscoFisico, ["memoria"] = penaRam,
            ["temperatura"] = penaTemp, ["pulizia"] = penaPulizia, ["avvio"] = penaAvvio,
            ["errori"] = penaErrori,
            ["copie"] = puntiCopie, ["sicurezza"] = puntiSicurezza, ["manutenzione"] = puntiManut,
        };

        // Le aree escluse dalla persona: i loro punti tornano e i loro avvisi tacciono.
        var escluse = AreeSalute.Escluse(areeEscluse);
        if (escluse.Count > 0)
        {
            foreach (var area in escluse)
                if (penaDelleAree.TryGetValue(area, out var sottratta)) score += sottratta;
            tips.RemoveAll(t => t.Area.Length > 0 && escluse.Contains(t.Area));
            // RemoveAll shifts indices, so the marker moves to the new end. Tips added later then
            // start a fresh run for MarcaIRienti.
            giaMarcati = tips.Count;
        }

        // ── La memoria non pesa sul voto ──
        // Una memoria piena è normale (i programmi se ne tengono una parte e la
        // ridanno se serve): i suoi punti tornano e i suoi avvisi diventano informazione.
        // Nel dettaglio resta la percentuale vera.
        var dischiMarcati = new HashSet<string>(StringComparer.Ordinal);
        // An excluded "memoria" already had its points returned in the loop above, so returning
        // them again here would count them twice. Its alerts are downgraded in every case and mark
        // the area as informational.
        if (!escluse.Contains("memoria"))
        {
            score += penaDelleAree["memoria"];
            penaDelleAree["memoria"] = 0;
        }
        foreach (var t in tips)
            if (t.Area == "memoria" && t.IsAlert) { t.Severity = "ok"; dischiMarcati.Add("memoria"); }

        // ── Le aree risolte da una scelta non pesano, e si dicono ──
        // I loro avvisi restano, ma come informazione, e ricordano la gravità di prima.
        HashSet<string> soloInformazione;
        if (areeInformazione != null)
        {
            soloInformazione = new HashSet<string>(areeInformazione);
        }
        else
        {
            var correnti = AzioniFatte.Correnti;
            var misure = new MisureDelleAzioni { ByteDaPulire = cleanableBytes < 0 ? (long?)null : cleanableBytes };
            soloInformazione = correnti.AreeSoloInformazione(misure);
            foreach (var fantasma in CoseIgnorate.AreeDelPunteggioIgnorate())
                soloInformazione.Add(fantasma);
        }
        // Each area here keeps its row and its alerts, but gets its points back. GravitaPrima
        // keeps the earlier severity for the display.
        foreach (var area in soloInformazione)
        {
            // Excluded areas were already refunded, and names that aren't scoring areas have
            // nothing to refund, so both are skipped.
            if (escluse.Contains(area) || !penaDelleAree.TryGetValue(area, out var pena)) continue;
            score += pena;
            penaDelleAree[area] = 0;
            if (pena > 0) dischiMarcati.Add(area);
            foreach (var tip in tips)
            {
                if (tip.Area != area || !tip.IsAlert) continue;
                tip.GravitaPrima = tip.Severity;
                tip.Severity = "ok";
                tip.DopoUnAzione = true;
                dischiMarcati.Add(area);
            }
        }

        // The zeroed values are read back here so the Voce rows below show the penalties after
        // exclusions and informational areas, not the raw ones.
        penaDisco = penaDelleAree["spazio"];
        penaDiscoFisico = penaDelleAree["disco"];
        penaRam = penaDelleAree["memoria"];
        penaTemp = penaDelleAree["temperatura"];
        penaPulizia = penaDelleAree["pulizia"];
        penaAvvio = penaDelleAree["avvio"];
        penaErrori = penaDelleAree["errori"];
        puntiCopie = penaDelleAree["copie"];
        puntiSicurezza = penaDelleAree["sicurezza"];
        puntiManut = penaDelleAree["manutenzione"];

        // This clamped score and rating are provisional. Both are replaced below by
        // ModelloDelVoto, so the rows and the score box use the same arithmetic.
        score = report.Score = Math.Clamp(score, 0, 100);
        report.Rating = Giudizio(score);
        report.Tips = tips;

        if (discoDiEsempioDelloSpazio != null)
            dischiDettaglio = Loc.T("{0}: {1} liberi su {2}", "{0}: {1} free of {2}",
                (discoDiEsempioDelloSpazio.Name ?? "").TrimEnd(':'), TestiVitali.Gb(discoDiEsempioDelloSpazio.FreeGb), TestiVitali.NumeroGb(discoDiEsempioDelloSpazio.TotalGb));
        if (string.IsNullOrEmpty(saluteDettaglio))
            saluteDettaglio = Loc.T("Salute del disco non letta", "Disk health not read");

        // Le voci sono il conto dei punti — ogni controllo tiene “X su Y”, e il voto
        // si legge nello stesso linguaggio in cui sono scritte le ragioni.
        report.Voci = new List<VoceSalute>
        {
            Voce("spazio",      dischiDettaglio,  penaDisco,   15, dischiLetti, escluse),
            Voce("disco",       saluteDettaglio,       penaDiscoFisico, PenalitaMassimaErrori, saluteLetta, escluse),
            Voce("memoria",     ramDettaglio,      penaRam,     20, ramLetta, escluse),
            Voce("temperatura", cpuDettaglio,      penaTemp,    15, tempLetta, escluse),
            Voce("pulizia",     pulitoDettaglio, penaPulizia, 10, puliziaLetta, escluse),
            Voce("avvio",       startupDettaglio,   penaAvvio,  conSecondi ? 10 : 5, conConteggio, escluse),
            Voce("errori",      erroriDettaglio,       penaErrori,  PenalitaMassimaErrori, erroriSettimana >= 0, escluse),
        };
        // The three extra rows exist only when new readings were passed. Without them the total is
        // 7 areas.
        if (nuove != null)
        {
            report.Voci.Add(Voce("copie",       PunteggioNuoviControlli.Dettaglio("copie", copie),          puntiCopie,    PunteggioNuoviControlli.Massimo("copie"),        copie.Count > 0,    escluse));
            report.Voci.Add(Voce("sicurezza",   PunteggioNuoviControlli.Dettaglio("sicurezza", sicurezza),  puntiSicurezza, PunteggioNuoviControlli.Massimo("sicurezza"),   sicurezza.Count > 0, escluse));
            report.Voci.Add(Voce("manutenzione",PunteggioNuoviControlli.Dettaglio("manutenzione", manutenzione), puntiManut, PunteggioNuoviControlli.Massimo("manutenzione"), manutenzione.Count > 0, escluse));
        }
        // Un'area risolta da una scelta resta nel computo, ma si segna come informazione.
        foreach (var voce in report.Voci)
            voce.Informazione = !voce.Esclusa && dischiMarcati.Contains(voce.Area);

        // Lo stesso voto di entrambe le viste: una sola aritmetica, e la barra piccola
        // (su quanto è stato misurato) è la stessa del riquadro del punteggio.
        var voto = ModelloDelVoto.DalleRighe(report.Voci);
        // From here on the score comes only from the rows. The running total above serves only as
        // a provisional value.
        score = report.Score = voto.Voto;
        report.Rating = Giudizio(score);
        report.PuntiPossibili = voto.Possibili;
        report.PuntiTenuti = voto.Tenuti;

        // ── Completezza: quanto del computer è stato davvero guardato ──
        // Le aree escluse e quelle non lette si elencano a parte, così il voto dice
        // su che cosa è stato calcolato.
        var letteMisurate = new List<string>();
        var letteDiscarte = new List<string>();
        foreach (var v in report.Voci)
        {
            // Excluded rows go only to the excluded list, even when they were also not measured.
            if (v.Esclusa) { letteDiscarte.Add(v.Nome); continue; }
            if (!v.Misurata) letteMisurate.Add(v.Nome);
        }
        // La gravità di ogni voce: la più alta fra gli avvisi della sua area.
        foreach (var v in report.Voci)
        {
            var gravita = "ok";
            foreach (var t in tips)
            {
                if (t.Area != v.Area) continue;
                // Critical is the highest level, so the search stops at the first one.
                if (t.Severity == "critical") { gravita = "critical"; break; }
                if (t.Severity == "warning") gravita = "warning";
            }
            v.Gravita = gravita;
        }
        report.AreeNonMisurate = letteMisurate;
        report.AreeEscluse = letteDiscarte;
        report.AreeTotali = report.Voci.Count;
        if (letteMisurate.Count > 0 || letteDiscarte.Count > 0)
        {
            // Areas both measured and chosen. Example: 10 rows, 2 unread, 1 excluded gives "7
            // areas out of 10".
            var misurate = report.AreeTotali - letteMisurate.Count - letteDiscarte.Count;
            var letti = new List<string>();
            if (letteDiscarte.Count > 0)
                letti.Add(letteDiscarte.Count == 1
                    ? Loc.T("{0} non è tra le aree scelte.",
                            "{0} isn't one of the chosen areas.", string.Join(", ", letteDiscarte).ToLowerInvariant())
                    : Loc.T("{0} non sono tra le aree scelte.",
                            "{0} aren't among the chosen areas.", string.Join(", ", letteDiscarte).ToLowerInvariant()));
            if (letteMisurate.Count > 0)
                letti.Add(Loc.T("{0} non si è potuto leggere su questo computer.",
                    "{0} couldn't be read on this computer.", string.Join(", ", letteMisurate).ToLowerInvariant()));
            report.NotaCompletezza = Loc.N(misurate,
                "Calcolato su 1 area su {1}:", "Calcolato su {0} aree su {1}:",
                "Based on 1 area out of {1}:", "Based on {0} areas out of {1}:", report.AreeTotali)
                + " " + string.Join(" ", letti);
            report.Rating = letteMisurate.Count > 0
                ? Loc.T("{0}, su quanto misurato", "{0}, based on what was measured", report.Rating)
                : Loc.T("{0}, sulle aree scelte", "{0}, based on the chosen areas", report.Rating);
            // The completeness note is added after the per-row severity is worked out, with no
            // area, so it doesn't affect any row.
            tips.Add(new HealthTip { Severity = "ok", Text = report.NotaCompletezza });
        }

        return report;
    }

    /// <summary>Il giudizio a parole di un punteggio.</summary>
    public static string Giudizio(int score) =>
        score switch
        {
            >= 90 => Loc.T("Ottimo", "Excellent"),
            >= 75 => Loc.T("Buono", "Good"),
            >= 50 => Loc.T("Da migliorare", "Needs improvement"),
            _     => Loc.T("Scarso", "Poor")
        };

    /// <summary>
    /// Una voce del riquadro. Esclusa, la sua parte di punti non si toglie e la voce
    /// resta segnata come esclusa.
    /// </summary>
    private static VoceSalute Voce(string area, string dettaglio, int tolti, int max, bool misurata,
                                   HashSet<string> escluse) =>
        new()
        {
            Area = area,
            Nome = AreeSalute.Nome(area),
            Dettaglio = dettaglio ?? "",
            // Una voce esclusa non perde punti.
            PuntiTolti = escluse != null && escluse.Contains(area) ? 0 : tolti,
            // Una penalità maggiore del massimo alza il massimo, così la base del voto
            // comprende tutto quello che si toglie davvero.
            PuntiMax = tolti > max ? tolti : max,
            Misurata = misurata,
            Esclusa = escluse != null && escluse.Contains(area),
        };
}
