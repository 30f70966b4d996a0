using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BraleTra.Services;

/// <summary>
/// Creates an HTML report with the system status.
///
/// A report is a document you can open, print or send by email. BraleTra calculates
/// the information (cleanup, startup, disks...), then this class converts it into an
/// HTML file you open in the browser and can print to PDF.
///
/// The report opens on a short plain-language verdict and what to do now, then
/// the measured areas, the Windows errors and the technical details.
/// </summary>
public sealed class ReportService
{
    private readonly HealthScoreService _health;
    private readonly CleanupService _cleanup;
    private readonly StartupService _startup;
    private readonly SystemInfoService _sys;
    /// <summary>
    /// Optional: without it, the actions come only from the area readings.
    /// </summary>
    private readonly MeccanicoService? _meccanico;

    /// <summary>The score together with everything it is based on.</summary>
    public sealed class MisureReport
    {
        public HealthReport Report = new();
        public long TuttoIlTemporaneo;
        public long LiberabiliSubito;
        public List<StartupItem> Startup = new();
        /// <summary>
        /// -1 here means not measured.
        /// </summary>
        public int ErroriSettimana = -1;
        public double SecondiAvvio = -1;
        public int AvvioQuanti = -1;
    }

    public ReportService(HealthScoreService health, CleanupService cleanup,
        StartupService startup, SystemInfoService sys, MeccanicoService? meccanico = null)
    {
        _health = health;
        _cleanup = cleanup;
        _startup = startup;
        _sys = sys;
        _meccanico = meccanico;
    }

    /// <summary>The score as calculated for this report, before it is aligned with the
    /// score shown on screen — used by the total line of the measured areas.</summary>
    private int _calcolatoDelReport;

    /// <summary>How many further errors the short table of the errors chapter names.</summary>
    private const int MassimoInTabella = 10;

    /// <summary>How many days of errors the report reads and how many events at most.
    /// When the cap is reached, the report says "at least".</summary>
    private const int TettoGiorniEventi = 7;
    /// <summary>
    /// No more than this many events are read, whatever the window holds.
    /// </summary>
    private const int TettoEventi = 2000;

    /// <summary>Writes the report with all sections, returns the file path.</summary>
    public string GenerateAndSave(BraleTra.Models.SystemSnapshot snapshot)
        => GenerateAndSave(snapshot, new SelezioneReport());

    /// <summary>
    /// Writes the report with only the chosen sections. What was left out is left out
    /// of the file too — not hidden, because a printed or mailed report has no
    /// "show more" button to bring it back.
    /// </summary>
    public string GenerateAndSave(BraleTra.Models.SystemSnapshot snapshot, SelezioneReport sezioni)
    {
        // A null selection means every section.
        sezioni ??= new SelezioneReport();
        var misure = Misura(snapshot);
        var html = BuildHtml(snapshot, misure.Report, misure.TuttoIlTemporaneo, misure.LiberabiliSubito,
            misure.Startup, sezioni);
        return Salva("Report", html);
    }

    /// <summary>
    /// Collects the figures the report is written about, without writing the file,
    /// and calculates the score from them.
    /// </summary>
    public MisureReport Misura(BraleTra.Models.SystemSnapshot snapshot)
    {
        // One reading of the same temporary files for the number and for the score.
        var inv = InventarioPulizia.Fotografia(_cleanup);
        var cleanable = inv.ByteTemporaneiDiSistema; // everything, for the number on the page
        var liberabili = inv.BytePredefiniti;        // what is taken away by default
        var startup = _startup.GetStartupItems();

        int errorsWeek = EventLogService.VolteDaControllare();
        double secondiAvvio = EventLogService.SecondiAvvioSuCuiSiPuoAgire(startup);
        int avvioQuanti = _startup.QuantiPartonoConWindows();

        // The same inputs and exclusions the dashboard uses. This is what keeps the report's score
        // close to the one on screen.
        var report = _health.Calculate(snapshot, cleanable, avvioQuanti, errorsWeek,
            MemoriaDelGiornoComeIlCruscotto(), secondiAvvio,
            BraleTra.Helpers.AppSettings.Current.AreeSaluteEscluse,
            null,
            LettureNuove.Correnti(null),
            SecondiDellAccensione(),
            _startup.QuantiDaAlleggerire());

        // Carries the raw measures along with the score, so a caller can reuse them without
        // measuring a second time.
        return new MisureReport
        {
            Report = report,
            TuttoIlTemporaneo = cleanable,
            LiberabiliSubito = liberabili,
            Startup = startup,
            ErroriSettimana = errorsWeek,
            SecondiAvvio = secondiAvvio,
            AvvioQuanti = avvioQuanti
        };
    }

    /// <summary>
    /// Today's memory figure from the diary — the same one the dashboard uses.
    /// A figure that cannot be read is -1: not measured.
    /// </summary>
    private static double MemoriaDelGiornoComeIlCruscotto()
    {
        // Any failure reading the diary becomes -1, which means "not measured", never 0.
        try { return new DiarioService().MemoriaDiOggi(); }
        catch { return -1; }
    }

    /// <summary>Writes an HTML file with the chosen name prefix, returns its path.</summary>
    public static string Salva(string prefisso, string contents)
    {
        var dir = BraleTra.Helpers.PortablePaths.GetReportsFolder();
        // The name carries the minute only. A second report with the same prefix in the same
        // minute replaces the first, because File.WriteAllText overwrites.
        var file = $"{prefisso}_{Environment.MachineName}_{DateTime.Now:yyyy-MM-dd_HHmm}.html";
        // The machine name goes into the file name, so any character Windows forbids in a file
        // name becomes "_".
        foreach (var c in Path.GetInvalidFileNameChars()) file = file.Replace(c, '_');
        var path = Path.Combine(dir, file);
        // Written as UTF-8, matching the page's meta charset. The Italian accents and symbols
        // depend on this.
        File.WriteAllText(path, contents, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// How long this session took to start, in seconds, as judged from the diary history;
    /// -1 when it cannot be read.
    /// </summary>
    private static double SecondiDellAccensione()
    {
        // The same convention: -1 when the diary or the judgement cannot be read.
        try { return AvvioStorico.SecondiPerIlGiudizio(new DiarioService().Load(), DateTime.Now); }
        catch { return -1; }
    }

    /// <summary>HTML for the report.</summary>
    private string BuildHtml(BraleTra.Models.SystemSnapshot s, HealthReport report, long cleanable, long liberabili,
        List<StartupItem> startup, SelezioneReport sezioni)
    {
        // The page shows the same score and rating as the screen when the screen has one;
        // the score calculated here is kept for the total line.
        int calcolato = report.Score;
        // A negative on-screen score means the screen has none yet. Only then does the page keep
        // the score calculated here.
        if (SaluteCorrente.Punteggio >= 0 && report.Score != SaluteCorrente.Punteggio)
        {
            report.Score = SaluteCorrente.Punteggio;
            // An empty on-screen rating falls back to the rating derived from the aligned score,
            // so the words and the number on the page always match.
            report.Rating = SaluteCorrente.Giudizio.Length > 0 ? SaluteCorrente.Giudizio : HealthScoreService.Giudizio(report.Score);
        }
        // Must be stored before the chapters are written. AppendCapitoloComeSta reads it for the
        // total line, which compares the calculated score with the one shown.
        _calcolatoDelReport = calcolato;
        var sb = new StringBuilder();
        // 75 and above is green, 50 to 74 amber, below 50 red. For example, 74 is amber and 49 is
        // red.
        var scoreColor = report.Score >= 75 ? "#107C10" : report.Score >= 50 ? "#9D5D00" : "#C42B1C";
        string date = DateTime.Now.ToString(BraleTra.Helpers.Loc.T("dd/MM/yyyy 'alle' HH:mm", "dd/MM/yyyy 'at' HH:mm"));

        var css = new StringBuilder();
        css.Append("\n"
            + "  * { margin:0; padding:0; box-sizing:border-box; }\n"
            + "  body { font-family:'Segoe UI',system-ui,Arial,sans-serif; color:#151C2B; background:#EEF1F7;\n"
            + "         padding:36px 24px; -webkit-print-color-adjust:exact; print-color-adjust:exact; }\n"
            + "  .foglio { max-width:920px; margin:0 auto; background:#fff; border-radius:14px; overflow:hidden;\n"
            + "            box-shadow:0 1px 3px rgba(10,20,40,.08), 0 12px 32px rgba(10,20,40,.07); }\n"
            + "\n"
            + "  /* ---- intestazione ---- */\n"
            + "  .testa { background:#070A11; color:#fff; padding:26px 40px 24px; }\n"
            + "  .testa .riga1 { display:flex; align-items:center; gap:18px; }\n"
            + "  .testa .marchio { height:20px; width:auto; display:block; flex:0 0 auto; }\n"
            + "  .testa .filo { width:1px; height:22px; background:rgba(255,255,255,.22); flex:0 0 auto; }\n"
            + "  .testa h1 { font-size:19px; font-weight:600; letter-spacing:.2px; }\n"
            + "  .testa .carta { display:flex; flex-wrap:wrap; gap:0 34px; margin-top:16px; }\n"
            + "  .testa .carta div { font-size:12px; line-height:1.5; }\n"
            + "  .testa .carta .et { color:#7C8799; display:block; }\n"
            + "  .testa .carta .va { color:#EDF1F8; font-weight:600; }\n"
            + "\n"
            + "  /* ---- riepilogo ---- */\n"
            + "  .riepilogo { display:flex; align-items:center; gap:30px; padding:26px 40px;\n"
            + "               border-bottom:1px solid #E2E6EC; }\n"
            + "  .anello { flex:0 0 auto; position:relative; width:104px; height:104px; }\n"
            + "  .anello .num { position:absolute; inset:0; display:flex; align-items:center; justify-content:center;\n"
            + "                 flex-direction:column; }\n"
            + "  .anello .num b { font-size:30px; line-height:1; }\n"
            + "  .anello .num span { font-size:11px; color:#6A7585; margin-top:3px; }\n"
            + "  .giudizio { font-size:21px; font-weight:700; }\n"
            + "  .riepilogo .sotto { color:#6A7585; font-size:13px; margin-top:3px; }\n"
            + "  .conta { display:flex; gap:26px; margin-top:12px; flex-wrap:wrap; }\n"
            + "  .conta div { font-size:12px; color:#6A7585; }\n"
            + "  .conta b { display:block; font-size:17px; color:#151C2B; }\n"
            + "\n"
            + "  /* ---- capitolo 1: il verdetto e cosa fare ---- */\n"
            + "  .verdetto { display:flex; align-items:center; gap:30px; margin-bottom:6px; }\n"
            + "  .verdetto .sotto { color:#151C2B; font-size:14px; margin-top:4px; max-width:560px; }\n"
            + "  .onesta { color:#6A7585; font-size:12px; margin-top:8px; max-width:560px; }\n"
            + "  .niente { color:#6A7585; font-size:13px; padding:6px 0; }\n"
            + "  .nota { color:#9AA5B5; font-size:12px; margin-top:8px; }\n"
            + "  .section .sotto { color:#4A5567; font-size:13px; max-width:660px; }\n"
            + "  table.azioni { width:100%; border-collapse:collapse; }\n"
            + "  table.azioni td { padding:9px 10px 9px 0; border-bottom:1px solid #EDF0F5;\n"
            + "                    vertical-align:top; font-size:13px; }\n"
            + "  table.azioni tr:last-child td { border-bottom:none; }\n"
            + "  table.azioni td.n { width:26px; color:#9AA5B5; font-weight:700; }\n"
            + "  table.azioni td.cosa b { font-size:14px; }\n"
            + "  table.azioni .perche { color:#6A7585; font-size:12px; margin-top:2px; }\n"
            + "  table.azioni .ignorata { color:#5B6679; background:#F1F4F8; border-radius:4px; padding:1px 6px; font-size:12px; font-weight:600; }\n"
            + "  table.azioni td.schermata { width:190px; color:#0A44CE; font-weight:600; text-align:right; }\n"
            + "\n"
            + "  /* ---- capitolo 2: le aree misurate ---- */\n"
            + "  table.aree { width:100%; border-collapse:collapse; margin-bottom:6px; }\n"
            + "  table.aree td { padding:8px 10px 8px 0; border-bottom:1px solid #EDF0F5;\n"
            + "                  vertical-align:top; font-size:13px; }\n"
            + "  table.aree tr:last-child td { border-bottom:none; }\n"
            + "\n"
            + "  /* ---- capitolo 3: gli errori ---- */\n"
            + "  .errore { padding:10px 0; border-bottom:1px solid #EDF0F5; break-inside:avoid; }\n"
            + "  .errore .titolo { display:flex; align-items:center; gap:10px; font-size:14px; }\n"
            + "  .errore .spiega { color:#4A5567; font-size:12.5px; margin-top:4px; max-width:640px; }\n"
            + "  .errore .origine { color:#9AA5B5; font-size:11px; margin-top:3px; }\n"
            + "  table.errori-brevi { width:100%; border-collapse:collapse; }\n"
            + "  table.errori-brevi td { padding:7px 10px 7px 0; border-bottom:1px solid #EDF0F5;\n"
            + "                          vertical-align:top; font-size:12.5px; }\n"
            + "  table.errori-brevi tr:last-child td { border-bottom:none; }\n"
            + "\n"
            + "  /* ---- i sottotitoli dentro i capitoli ---- */\n"
            + "  .section h3 { font-size:13px; font-weight:700; color:#151C2B; margin:18px 0 8px; }\n"
            + "\n"
            + "  /* ---- indice ---- */\n"
            + "  .indice { padding:18px 40px; border-bottom:1px solid #E2E6EC; background:#F7F9FC; }\n"
            + "  .indice .et { font-size:11px; font-weight:700; letter-spacing:1px; text-transform:uppercase;\n"
            + "                color:#6A7585; margin-bottom:8px; }\n"
            + "  .indice .voci { display:flex; flex-wrap:wrap; gap:6px 18px; }\n"
            + "  .indice a { color:#0A44CE; text-decoration:none; font-size:13px; font-weight:600;\n"
            + "              white-space:nowrap; }\n"
            + "\n"
            + "  /* ---- sezioni ---- */\n"
            + "  .section { padding:24px 40px; border-bottom:1px solid #E2E6EC; break-inside:avoid; }\n"
            + "  .section:last-of-type { border-bottom:none; }\n"
            + "  .section h2 { font-size:12px; text-transform:uppercase; letter-spacing:1.1px;\n"
            + "                color:#0A44CE; margin-bottom:14px; }\n"
            + "  .griglia { display:grid; grid-template-columns:1fr 1fr; gap:0 36px; }\n"
            + "  .voce { display:grid; grid-template-columns:190px 1fr; gap:12px; padding:7px 0;\n"
            + "          border-bottom:1px solid #F2F5F8; font-size:14px; }\n"
            + "  .voce .k { color:#6A7585; }\n"
            + "  .voce .v { font-weight:600; word-break:break-word; }\n"
            + "  @media (max-width:700px) { .griglia { grid-template-columns:1fr; } }\n"
            + "\n"
            + "  table { width:100%; border-collapse:collapse; }\n"
            + "  td { padding:7px 0; font-size:14px; vertical-align:top; }\n"
            + "  td.label { color:#6A7585; width:190px; }\n"
            + "  td.value { font-weight:600; }\n"
            + "  table.elenco { max-width:620px; }\n"
            + "  table.elenco td { padding:5px 0; }\n"
            + "  table.elenco td.nome { width:300px; font-weight:600; }\n"
            + "  table.elenco td.dove { color:#6A7585; font-size:12px; }\n"
            + "\n"
            + "  .tip { padding:8px 0; font-size:13px; display:flex; align-items:flex-start; gap:10px;\n"
            + "         border-bottom:1px solid #F2F5F8; }\n"
            + "  .tip:last-child { border-bottom:none; }\n"
            + "  .dot { width:9px; height:9px; border-radius:50%; margin-top:5px; flex-shrink:0; }\n"
            + "\n"
            + "  /* ---- dischi ---- */\n"
            + "  .disk { padding:14px 0; border-bottom:1px solid #F0F2F5; }\n"
            + "  .disk:last-child { border-bottom:none; }\n"
            + "  .disk-top { display:flex; justify-content:space-between; align-items:baseline; gap:16px; }\n"
            + "  .disk-id { display:flex; align-items:baseline; gap:10px; min-width:0; }\n"
            + "  .disk-id .lettera { flex:0 0 auto; background:#026EFB; color:#fff; font-weight:700;\n"
            + "                      font-size:14px; line-height:1; padding:6px 9px; border-radius:6px; }\n"
            + "  .disk-id .modello { font-size:15px; font-weight:600; overflow:hidden; text-overflow:ellipsis;\n"
            + "                      white-space:nowrap; }\n"
            + "  .disk-id .tipo { flex:0 0 auto; font-size:12px; color:#6A7585; border:1px solid #DCE2EA;\n"
            + "                   border-radius:100px; padding:2px 8px; }\n"
            + "  .disk-salute { flex:0 0 auto; color:#6A7585; font-size:13px; }\n"
            + "  .bar { height:8px; background:#EDF1F6; border-radius:4px; overflow:hidden; margin:7px 0; }\n"
            + "  .bar-fill { height:100%; border-radius:4px; }\n"
            + "\n"
            + "  /* ---- errori ---- */\n"
            + "  table.errori { table-layout:fixed; }\n"
            + "  table.errori td { border-bottom:1px solid #F2F5F8; padding:10px 0; }\n"
            + "  table.errori tr:last-child td { border-bottom:none; }\n"
            + "  table.errori td.fatto { width:auto; }\n"
            + "  table.errori td.quante { width:150px; color:#6A7585; font-size:12px; }\n"
            + "  table.errori td.giudizio { width:132px; text-align:right; }\n"
            + "  .segno { display:inline-block; font-size:11px; font-weight:700; padding:3px 8px;\n"
            + "           border-radius:100px; border:1px solid; white-space:nowrap; }\n"
            + "  .segno.critico { color:#C42B1C; border-color:#C42B1C; background:#FBECEA; }\n"
            + "  .segno.guarda  { color:#9D5D00; border-color:#9D5D00; background:#FBF3E6; }\n"
            + "  .segno.calmo   { color:#107C10; border-color:#107C10; background:#EAF5EA; }\n"
            + "\n"
            + "  /* ---- piede ---- */\n"
            + "  .footer { padding:16px 40px; font-size:11px; color:#9AA5B5; display:flex;\n"
            + "            align-items:center; justify-content:center; gap:10px; }\n"
            + "  .footer .marchio { height:11px; width:auto; display:block; }\n"
            + "\n"
            + "  @media print {\n"
            + "    body { background:#fff; padding:0; }\n"
            + "    .foglio { box-shadow:none; border-radius:0; max-width:none; }\n"
            + "    .indice { display:none; }\n"
            + "    .section { break-inside:avoid; page-break-inside:avoid; }\n"
            + "    .disk { break-inside:avoid; page-break-inside:avoid; }\n"
            + "  }\n"
            + "  @page { margin:14mm; }\n"
            + "\n"
        );

        sb.Append("<!DOCTYPE html>\n<html lang='")
          .Append(BraleTra.Helpers.Loc.English ? "en" : "it").Append("'>\n")
          .Append("<head>\n<meta charset='UTF-8'>\n<title>")
          .Append(BraleTra.Helpers.Loc.T("Report PC", "PC report")).Append(" - ").Append(Esc(Environment.MachineName))
          .Append("</title>\n<style>").Append(css).Append("</style>\n</head>\n<body>\n<div class='foglio'>");

        // Header: the brand, the title, and which computer, user, time and version produced the file.
        sb.Append("<div class='testa'><div class='riga1'>")
          .Append(MarchioScrittaChiara()).Append("<div class='filo'></div><h1>")
          .Append(BraleTra.Helpers.Loc.T("Report sullo stato del computer", "Computer status report")).Append("</h1></div><div class='carta'>")
          .Append(Identita(BraleTra.Helpers.Loc.T("Computer", "Computer"), Esc(Environment.MachineName)))
          .Append(Identita(BraleTra.Helpers.Loc.T("Utente", "User"), Esc(Environment.UserName)))
          .Append(Identita(BraleTra.Helpers.Loc.T("Generato", "Generated"), date))
          .Append(Identita(BraleTra.Helpers.Loc.T("Prodotto da", "Produced by"), Esc(ChiLHaProdotto())))
          .Append("</div></div>");

        // ---- the plain-language part first: a verdict, what to do, what has changed —
        //      and only after that every figure the verdict rests on ----
        AppendCapitoloRisposta(sb, report, cleanable, liberabili, sezioni, scoreColor);
        AppendCapitoloComeSta(sb, s, report, sezioni);
        AppendErroriDiWindows(sb, sezioni);
        AppendSchedaTecnica(sb, s, cleanable, startup, sezioni);

        // The footer date uses the app's date format and culture; the header date uses the fixed
        // "dd/MM/yyyy" pattern.
        sb.Append("\n  <div class='footer'>")
          .Append(MarchioScrittaScura())
          .Append("<span>")
          .Append(BraleTra.Helpers.Loc.T("Report generato da BraleTra &middot; ", "Report generated by BraleTra &middot; "))
          .Append(DateTime.Now.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate))
          .Append(NotaProtezione())
          .Append("</span></div>\n</div>\n</body>\n</html>");

        return sb.ToString();
    }

    /// <summary>
    /// The first chapter of the report: how the machine is doing in one sentence,
    /// with the score ring right next to it — and, right after, what to do now.
    /// </summary>
    private void AppendCapitoloRisposta(StringBuilder html, HealthReport report,
        long tuttoIlTemporaneo, long liberabiliSubito, SelezioneReport sezioni, string scoreColor)
    {
        bool faStato = sezioni.Contiene("stato");
        bool faCambiato = sezioni.Contiene("camb");
        // When neither part is asked for, chapter one is not written at all, so its heading is not
        // left empty.
        if (!faStato && !faCambiato) return;
        html.Append("<div class='section'><h2>").Append(BraleTra.Helpers.Loc.T("1. La risposta", "1. The answer")).Append("</h2>");

        if (faStato)
        {
            html.Append("<div class='verdetto'>")
                .Append(Anello(report.Score, scoreColor))
                .Append("<div><div class='giudizio' style='color:").Append(scoreColor).Append("'>")
                .Append(Esc(report.Rating + SaluteCorrente.CodaDelConto(SaluteCorrente.Avvisi, false) + SaluteCorrente.CodaDelleIgnorate()))
                .Append("</div>")
                // The plain sentence under the verdict.
                .Append("<div class='sotto'>")
                .Append(Esc(FraseDelVerdetto(report)))
                .Append("</div>");
            if (!string.IsNullOrEmpty(report.NotaCompletezza))
                html.Append("<div class='onesta'>").Append(Esc(report.NotaCompletezza)).Append("</div>");
            // The records are read as of now, so expired set-asides are not named.
            var ignorateDiscese = RigheDelleIgnorate(SaluteCorrente.Nascoste,
                CoseIgnorate.Correnti.Elenco(DateTime.Now));
            if (ignorateDiscese.Count > 0)
                html.Append("<div class='onesta'>")
                    .Append(Esc(BraleTra.Helpers.Loc.T("Messe da parte da chi usa il computer: ", "Set aside by the person using the computer: ")
                        + BraleTra.Helpers.ElencoDiFrasi.Unisci(ignorateDiscese) + "."))
                    .Append("</div>");
            // Closes the text column and the verdict box opened above.
            html.Append("</div></div>");

            // The actions appear only with the status part, under the verdict.
            AppendCosaFareAdesso(html, report, tuttoIlTemporaneo, liberabiliSubito);
        }

        // ---- what has changed in the last month — kept apart from the verdict above,
        //      because it is not about how the computer is doing now ----
        AppendCosaECambiato(html, sezioni);

        html.Append("</div>");
    }

    /// <summary>The verdict sentence — written by <see cref="GiudizioDelPunteggio"/> so the
    /// report and the dashboard say the same sentence for the same score.</summary>
    private static string FraseDelVerdetto(HealthReport report) =>
        GiudizioDelPunteggio.FraseDelVerdetto(report.Score, report.Tips, false, SaluteCorrente.Avvisi);

    /// <summary>
    /// Up to five plain sentences: the things the diagnosis flags as needing action
    /// and the point-losing readings, most important first — each with where you do it.
    /// </summary>
    private void AppendCosaFareAdesso(StringBuilder html, HealthReport report,
        long tuttoIlTemporaneo, long liberabiliSubito)
    {
        var azioni = AzioniDaFare(report, tuttoIlTemporaneo, liberabiliSubito, out var tutte);
        html.Append("<h3>").Append(BraleTra.Helpers.Loc.T("Cosa fare adesso", "What to do now")).Append("</h3>");
        if (azioni.Count == 0)
        {
            html.Append("<div class='niente'>").Append(Esc(BraleTra.Helpers.Loc.T("Niente da fare: fra le cose misurate nessuna chiede un intervento.", "Nothing to do: none of the things measured needs action."))).Append("</div>");
            return;
        }
        html.Append("<table class='azioni'>");
        int n = 0;
        foreach (var a in azioni)
        {
            n++;
            html.Append("<tr><td class='n'>").Append(n).Append("</td>")
                // An ignored item stays in the list, marked as ignored.
                .Append("<td class='cosa'><b>").Append(Esc(a.Titolo)).Append("</b>")
                .Append(a.Ignorata ? " <span class='ignorata'>" + Esc(BraleTra.Helpers.Loc.T("ignorata", "ignored")) + "</span>" : "")
                .Append("<div class='perche'>").Append(Esc(a.Perche)).Append("</div></td>")
                .Append("<td class='schermata'>").Append(Esc(a.Dove)).Append("</td></tr>");
        }
        html.Append("</table>");
        // The note appears only when actions were dropped by the cut to five or as duplicates.
        if (tutte > n)
            html.Append("<div class='nota'>").Append(Esc(
                BraleTra.Helpers.Loc.T("Ci sono altre cose minori: si trovano nell'app, sotto Stato del computer.", "There are other minor things: you find them in the app, under Computer status."))).Append("</div>");
    }

    /// <summary>
    /// One line per thing to do, in the order the score loses points — worst first.
    /// Each line says what is wrong, why it matters and which page finishes it.
    /// Also returns how many there are in all.
    /// </summary>
    public List<AzioneDaFare> AzioniDaFare(HealthReport report, long tuttoIlTemporaneo,
        long liberabiliSubito, out int tutte)
    {
        var azioni = new List<AzioneDaFare>();
        // The things the person using the machine has put away are marked as ignored.
        var nascoste = new HashSet<string>(
            SaluteCorrente.Nascoste.Select(c => c.Chiave));
        // A failing diagnosis adds nothing and does not stop the report. The area readings below
        // are still listed.
        try
        {
            if (_meccanico != null)
                foreach (var s in _meccanico.AnalizzaConCache(TimeSpan.FromMinutes(30)))
                {
                    // The pattern also rejects a null entry. Only "ok" lines are left out.
                    if (s is { Severita: not "ok" })
                        azioni.Add(new AzioneDaFare
                        {
                            Peso = s.Severita == "attenzione" ? 100 : 60,
                            Titolo = s.Titolo,
                            Perche = InDueRighe(s.Fatto, s.Testo),
                            Dove = DoveSiFa(s),
                            Chiave = s.AzionePage != null ? s.AzionePage.Name : s.Titolo,
                            Ignorata = nascoste.Contains(ContoDelleCose.ChiaveDellaScheda(s))
                        });
                }
        }
        catch { }
        // Only readings that actually lose points become actions. Null readings are skipped.
        foreach (var v in report.Voci.Where(v => v != null && v.PuntiTolti > 0))
            azioni.Add(new AzioneDaFare
            {
                Peso = v.PuntiTolti,
                Titolo = TitoloAzione(v),
                Perche = (v.Dettaglio + QuantoSiLibera(v, tuttoIlTemporaneo, liberabiliSubito) + " " + QuantoPesa(v, report.Voci)).TrimEnd(),
                Dove = DoveSiFaArea(v.Area),
                Chiave = SchermataDellArea(v.Area),
                Area = v.Area,
                Ignorata = nascoste.Contains(ContoDelleCose.ChiaveDellArea(v.Area))
            });

        // Counted before duplicates are removed and before the cut to five. The caller's "other
        // minor things" note compares this total with the rows printed, so duplicates count toward
        // it.
        tutte = azioni.Count;
        // Sorted by weight, highest first. Diagnosis lines weigh 100 ("attenzione") or 60, and
        // area readings weigh the points they lose, so a reading that loses 100 or more outranks
        // every diagnosis line. List.Sort is not stable, so the order among equal weights is not
        // fixed.
        azioni.Sort((a, b) => b.Peso.CompareTo(a.Peso));
        var scelte = new List<AzioneDaFare>();
        // One action per thing to do — not per reading. The same page is not offered
        // twice either: two readings of one page are one instruction said twice.
        var viste = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in azioni)
        {
            // At most five actions. The loop stops at five, even when later actions would have
            // been new.
            if (scelte.Count >= 5) break;
            // Both keys must be new for an action to be kept. Because of the short circuit, a
            // repeated title never records its page. A new title is recorded even when its page
            // turns out to be taken, so a later action with that title is dropped as well. The
            // "dove:" prefix keeps page names and titles from matching each other in the shared
            // set.
            if (viste.Add(a.Titolo) && viste.Add("dove:" + a.Chiave)) scelte.Add(a);
        }
        return scelte;
    }

    /// <summary>First sentence of the long text, plus the short line, so an item is two lines.</summary>
    private static string InDueRighe(string fatto, string testo)
    {
        var prosa = (testo ?? "").Trim();
        var fine = prosa.IndexOf(". ", StringComparison.Ordinal);
        // A sentence end within the first 20 characters is ignored, so a very short opening (such
        // as an abbreviation) does not become the whole text. The kept text includes the full
        // stop.
        if (fine > 20) prosa = prosa[..(fine + 1)];
        // Over 200 characters, the text is cut to 197 and an ellipsis is added, so it is never
        // longer than 198.
        if (prosa.Length > 200) prosa = prosa[..197].TrimEnd() + "…";
        // Long dashes become plain hyphens.
        prosa = prosa.Replace('—', '-').Replace('–', '-');
        if (string.IsNullOrWhiteSpace(fatto)) return prosa;
        return fatto.Trim().Replace('—', '-').Replace('–', '-') + " - " + prosa;
    }

    /// <summary>
    /// The line of the report that names what has been set aside — from the very same
    /// registrations and the very same named things the page shows, so the dashboard
    /// and the report count the set-asides the same way. Empty when nothing has been ignored.
    /// </summary>
    internal static List<string> RigheDelleIgnorate(IEnumerable<CosaDaGuardare> nascoste,
        IEnumerable<CosaIgnorata> ricordi)
    {
        // When a key has several records, only the first is used.
        var perChiave = (ricordi ?? Enumerable.Empty<CosaIgnorata>()).GroupBy(r => r.Chiave)
            .ToDictionary(g => g.Key, g => g.First());
        var righe = new List<string>();
        foreach (var c in nascoste ?? Enumerable.Empty<CosaDaGuardare>())
        {
            perChiave.TryGetValue(c.Chiave, out var ricordo);
            // The recorded name is preferred. Without one, the set-aside thing's own sentence is
            // used.
            var cosa = !string.IsNullOrWhiteSpace(ricordo?.Nome) ? ricordo.Nome! : c.Frase;
            // A postponed record is assumed to carry its end date; only the ignored wording needs
            // none.
            var quando = ricordo is { Rimandata: true }
                ? BraleTra.Helpers.Loc.T("rimandata fino al {0}", "postponed until {0}",
                    ricordo.Fino!.Value.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy"), BraleTra.Helpers.Loc.CulturaDelleDate))
                : BraleTra.Helpers.Loc.T("ignorata", "ignored");
            righe.Add(cosa + " (" + quando + ")");
        }
        return righe;
    }

    /// <summary>For the cleanup area only: how much the default choices free, when that is
    /// clearly less than all the temporary files.</summary>
    private static string QuantoSiLibera(VoceSalute v, long tuttoIlTemporaneo, long liberabiliSubito)
    {
        // Only the cleanup area gets this sentence. Zero or negative freeable bytes add nothing.
        if (v.Area != "pulizia" || liberabiliSubito <= 0) return "";
        // The sentence is added only when the default choices free less than 95% of everything.
        // For example, with 1,000 MB in all, 960 MB frees nothing extra to say, while 500 MB adds
        // the sentence.
        if (liberabiliSubito >= tuttoIlTemporaneo * 0.95) return "";
        return " " + BraleTra.Helpers.Loc.T("Con le scelte di serie se ne liberano {0}.", "With the default choices, {0} of that is freed.",
            CleanupService.FormatBytes(liberabiliSubito));
    }

    /// <summary>How many points this reading is worth — one term, one value.</summary>
    private static string QuantoPesa(VoceSalute v, IEnumerable<VoceSalute> voci)
    {
        // One term, one value: the figure on the screen and in the report.
        var punti = ModelloDelVoto.Guadagno(voci, SaluteCorrente.Cose, new[] { v.Area });
        // A reading worth no points gets no weight note at all.
        if (punti <= 0) return "";
        return BraleTra.Helpers.Loc.N(punti,
            "(vale 1 punto sul punteggio)", "(vale {0} punti sul punteggio)",
            "(worth 1 point of the score)", "(worth {0} points of the score)");
    }

    /// <summary>The title of the action for an area; other areas use the reading's own name.</summary>
    private static string TitoloAzione(VoceSalute v)
        => v.Area switch
        {
            "pulizia" => BraleTra.Helpers.Loc.T("Libera spazio dai file temporanei", "Free up space from temporary files"),
            "spazio" => BraleTra.Helpers.Loc.T("Fai posto sul disco", "Make room on the drive"),
            "avvio" => BraleTra.Helpers.Loc.T("Alleggerisci l'avvio", "Lighten the startup"),
            "memoria" => BraleTra.Helpers.Loc.T("Guarda cosa occupa la memoria", "Look at what is using the memory"),
            "disco" => BraleTra.Helpers.Loc.T("Controlla la salute del disco", "Check the drive health"),
            "errori" => BraleTra.Helpers.Loc.T("Guarda gli errori che si ripetono", "Look at the errors that keep repeating"),
            "temperatura" => BraleTra.Helpers.Loc.T("Controlla la temperatura", "Check the temperature"),
            _ => v.Nome // whatever else: the words of the reading itself
        };

    /// <summary>Where in the app the action for an area is done.</summary>
    private static string DoveSiFaArea(string area)
        => area switch
        {
            "pulizia" or "spazio" => BraleTra.Helpers.Loc.T("Spazio su disco, scheda Libera spazio", "Disk space, Free up space tab"),
            "avvio" => BraleTra.Helpers.Loc.T("Avvio e processi", "Startup and processes"),
            "memoria" => BraleTra.Helpers.Loc.T("Regolazioni di Windows", "Windows tweaks"),
            "disco" => BraleTra.Helpers.Loc.T("Hardware e dischi", "Hardware and disks"),
            "errori" => BraleTra.Helpers.Loc.T("Riparazioni, scheda Errori di Windows", "Repairs, Windows errors tab"),
            _ => BraleTra.Helpers.Loc.T("Stato del computer", "Computer status")
        };

    /// <summary>The page an area's action leads to — used so the same page is not offered twice.</summary>
    private static string SchermataDellArea(string area)
        => area switch
        {
            "pulizia" => "PuliziaPage",
            "spazio" => "SpaceAnalyzerPage",
            "avvio" => "StartupPage",
            "memoria" => "TuningPage",
            "errori" => "EventLogPage",
            "disco" => "PrevisionePage",
            "copie" => "BackupPage",
            _ => "DiagnosticPage"
        };

    /// <summary>
    /// Where this thing to do is done: the diagnosis line's own action label, or the
    /// computer status page when it has none.
    /// </summary>
    private static string DoveSiFa(SchedaDiagnosi scheda)
        => scheda != null && !string.IsNullOrEmpty(scheda.AzioneLabel) ? scheda.AzioneLabel : BraleTra.Helpers.Loc.T("Stato del computer", "Computer status");

    /// <summary>
    /// One action to take, already worded for somebody who does not know what any of the
    /// underlying specialized reading is called.
    /// </summary>
    public sealed class AzioneDaFare
    {
        public int Peso;
        public bool Ignorata;
        public string Titolo = "";
        public string Perche = "";
        public string Dove = "";
        public string Chiave = "";
        public string Area = "";
    }

    /// <summary>Chapter two: every measured area, what it gave and what it costs on the
    /// score, then the total line and the drives — each only when its section was asked for.</summary>
    private void AppendCapitoloComeSta(StringBuilder html, BraleTra.Models.SystemSnapshot s, HealthReport report, SelezioneReport sezioni)
    {
        bool faStato = sezioni.Contiene("stato");
        bool faDischi = sezioni.Contiene("dischi");
        if (!faStato && !faDischi) return;

        html.Append("<div class='section'><h2>").Append(BraleTra.Helpers.Loc.T("2. Come sta", "2. How it's doing")).Append("</h2>");

        if (faStato && report.Voci.Count > 0)
        {
            html.Append("<table class='aree'>");
            html.Append("<tr><td class='label'>Area</td><td class='label'>")
                .Append(BraleTra.Helpers.Loc.T("Cosa è stato misurato", "What was measured"))
                .Append("</td><td class='label' style='width:120px;'>")
                .Append(BraleTra.Helpers.Loc.T("Sul punteggio", "On the score"))
                .Append("</td></tr>");
            foreach (var v in report.Voci)
            {
                // Areas neither measured nor excluded are skipped here. The unmeasured ones are
                // listed from AreeNonMisurate below, so each appears once.
                if (!v.Misurata && !v.Esclusa) continue;
                var esito = v.Esclusa ? BraleTra.Helpers.Loc.T("esclusa", "excluded")
                    : v.Informazione ? BraleTra.Helpers.Loc.T("informazione", "information")
                    : v.PuntiTolti > 0 ? BraleTra.Helpers.Loc.T("−{0} di {1}", "−{0} of {1}", v.PuntiTolti, v.PuntiMax) : BraleTra.Helpers.Loc.T("OK", "OK");
                // The level of the area from <see cref="GiudizioDelPunteggio"/>; an excluded area is grey.
                var colore = v.Esclusa ? "#6A7585"
                    : GiudizioDelPunteggio.LivelloArea(v) switch
                    {
                        "ok" => "#107C10",
                        "da-sistemare" => "#C42B1C",
                        "da-guardare" => "#9D5D00",
                        _ => "#6A7585"
                    };
                // Only an excluded area can reach this line unmeasured. It says why nothing is
                // shown instead of printing an empty detail.
                var cosaSeEmerso = v.Misurata ? v.Dettaglio : BraleTra.Helpers.Loc.T("questo computer non lo lascia leggere", "this computer doesn't let it be read");
                html.Append("<tr><td class='value'>").Append(Esc(v.Nome)).Append("</td>")
                    .Append("<td class='label'>").Append(Esc(cosaSeEmerso)).Append("</td>")
                    .Append("<td class='value' style='color:").Append(colore).Append(";'>").Append(Esc(esito)).Append("</td></tr>");
            }
            // Not measured: kept in the table under their own name, without a point value.
            foreach (var aree in report.AreeNonMisurate)
                html.Append("<tr><td class='value'>").Append(Esc(aree)).Append("</td>")
                    .Append("<td class='label'>").Append(Esc(
                        BraleTra.Helpers.Loc.T("questo computer non lo lascia leggere", "this computer doesn't let it be read"))).Append("</td>")
                    .Append("<td class='value' style='color:#6A7585;'>").Append(Esc(BraleTra.Helpers.Loc.T("non misurato", "not measured")))
                    .Append("</td></tr>");
            html.Append("</table>");
            // Uses both the calculated score and the shown one, so the total line can account for
            // any difference between them.
            var frase = ModelloDelVoto.FraseDelTotale(
                report.PuntiTenuti, report.PuntiPossibili, _calcolatoDelReport, report.Score,
                SaluteCorrente.Cose);
            // An empty sentence adds no paragraph.
            if (frase.Length > 0)
                html.Append("<p class='label'>").Append(Esc(frase)).Append("</p>");
        }

        // The drives are listed only when asked for and when there is at least one.
        if (faDischi && s.Disks.Count > 0)
        {
            html.Append("<h3>").Append(BraleTra.Helpers.Loc.T("I dischi", "The disks")).Append("</h3>");
            foreach (var disk in s.Disks) html.Append(RigaDisco(disk));
        }

        html.Append("</div>");
    }

    /// <summary>
    /// One drive, in the report: its letter, model and type, its health, and a bar of the
    /// space in use coloured by how full it is.
    /// </summary>
    private static string RigaDisco(BraleTra.Models.DiskInfo disk)
    {
        // The level depends on free and total space only, not on health.
        var live = Soglie.LivelloDisco(disk.FreeGb, disk.TotalGb);
        var color = live == "da-sistemare" ? "#C42B1C" : live == "da-guardare" ? "#9D5D00" : "#107C10";
        // No temperature reading adds nothing. With one, it is rounded to whole degrees.
        var temp = disk.TemperatureCelsius.HasValue ? $" &middot; {disk.TemperatureCelsius.Value:0}&#176;C" : "";
        return "<div class='disk'>" +
               "<div class='disk-top'>" +
               "<div class='disk-id'>" +
               "<span class='lettera'>" + Esc(disk.Name) + "</span>" +
               "<span class='modello'>" + Esc(disk.Model) + "</span>" +
               "<span class='tipo'>" + Esc(disk.Type) + "</span>" +
               "</div>" +
               "<span class='disk-salute'>" + BraleTra.Helpers.Loc.T("Salute: ", "Health: ") + Esc(disk.HealthStatus) +
                    (disk.Health > BraleTra.Models.DiskHealth.Good ? " (" + Esc(disk.OrigineSalute) + ")" : "") + temp + "</span>" +
               "</div>" +
               "<div class='bar'><div class='bar-fill' style='width:" + disk.UsagePercent.ToString("0") + "%;background:" + color + ";'></div></div>" +
               "<div style='font-size:12px;color:#6A7585;'>" +
               TestiVitali.NumeroGb(disk.UsedGb) + BraleTra.Helpers.Loc.T(" GB usati / ", " GB used / ") + TestiVitali.NumeroGb(disk.FreeGb) + BraleTra.Helpers.Loc.T(" GB liberi su ", " GB free of ") + TestiVitali.Gb(disk.TotalGb) +
               "</div></div>";
    }

    /// <summary>
    /// Built by — one line in every report: the product name and the running version,
    /// or a plain note when the version cannot be determined.
    /// </summary>
    private static string ChiLHaProdotto()
    {
        try
        {
            // Without a real app build the version is not shown. Any failure falls back to the
            // bare product name.
            return AppUpdateService.EAppVera
                ? "BraleTra " + AppUpdateService.CurrentVersionText
                : BraleTra.Helpers.Loc.T("BraleTra (versione non determinata)", "BraleTra (version not determined)");
        }
        catch { return "BraleTra"; }
    }

    /// <summary>
    /// The protection note for the footer, prefixed by a separator; empty when there is none.
    /// </summary>
    private static string NotaProtezione()
    {
        try
        {
            // Any failure leaves the footer without the protection note.
            var nota = Protezione.StatoProtezione.NotaPerIlReport();
            return string.IsNullOrEmpty(nota) ? "" : " &middot; " + nota;
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Operating system, security, peripherals, network, graphics card, memory modules,
    /// processes and battery — each only when it was asked for and only with the values
    /// that are really there.
    /// </summary>
    private void AppendSystemSections(StringBuilder html, SelezioneReport sezioni)
    {
        try
        {
            bool faSo = sezioni.Contiene("so");
            bool faSicurezza = sezioni.Contiene("sicurezza");
            bool faPerif = sezioni.Contiene("perif");
            if (faSo || faSicurezza || faPerif)
            {
                SystemInfoService.SystemInfo info = _sys.GetSystemInfo();
                // The pending updates are counted here only when the security section was asked for.
                if (faSicurezza && info.PendingUpdates < 0)
                {
                    try { info.PendingUpdates = _sys.CountPendingUpdates(); }
                    catch { info.PendingUpdates = -1; }
                    // The count is published even when it is -1, so the rest of the day's figures
                    // see the same value.
                    MisureDelGiorno.PubblicaAggiornamenti(info.PendingUpdates);
                }

                if (faSo)
                {
                    html.Append("<h3>" + BraleTra.Helpers.Loc.T("Sistema operativo", "Operating system") + "</h3><div class='griglia'>");
                    html.Append(Row(BraleTra.Helpers.Loc.T("Sistema", "System"), info.WindowsVersion));
                    html.Append(Row("Build", info.WindowsBuild));
                    html.Append(Row(BraleTra.Helpers.Loc.T("Nome computer", "Computer name"), Environment.MachineName));
                    html.Append(Row(BraleTra.Helpers.Loc.T("Utente", "User"), Environment.UserName));
                    if (info.LastBoot.HasValue)
                    {
                        var accesa = TestiVitali.TempoAcceso(DateTime.Now - info.LastBoot.Value);
                        html.Append(Row(BraleTra.Helpers.Loc.T("Ultimo avvio", "Last boot"), info.LastBoot.Value.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate) + BraleTra.Helpers.Loc.T(" · acceso da ", " · up for ") + accesa));
                    }
                    html.Append("</div>");
                }

                if (faSicurezza)
                {
                    html.Append("<h3>" + BraleTra.Helpers.Loc.T("Sicurezza", "Security") + "</h3><div class='griglia'>");
                    // A null status means antivirus state unknown. The row then prints "-", which
                    // Row leaves out.
                    html.Append(Row("Antivirus", info.AntivirusStato is null ? "-" :
                        info.AntivirusName + (info.AntivirusStato == true ? BraleTra.Helpers.Loc.T(" (attivo)", " (active)") : BraleTra.Helpers.Loc.T(" (non attivo)", " (inactive)"))));
                    html.Append(Row("BitLocker", info.BitLockerStatus));
                    html.Append(Row(BraleTra.Helpers.Loc.T("Aggiornamenti di Windows", "Windows updates"), TestiVitali.AggiornamentiWindows(info.PendingUpdates)));
                    html.Append(Row(BraleTra.Helpers.Loc.T("Servizi attivi", "Active services"), info.ActiveServices.ToString()));
                    // A null list and an empty list both read as "none".
                    html.Append(Row(BraleTra.Helpers.Loc.T("Servizi importanti fermi", "Important services stopped"),
                        info.StoppedCriticalServiceNames != null && info.StoppedCriticalServiceNames.Count > 0
                            ? string.Join(", ", info.StoppedCriticalServiceNames)
                            : BraleTra.Helpers.Loc.T("nessuno", "none")));
                    html.Append("</div>");
                }

                if (faPerif)
                {
                    html.Append("<h3>" + BraleTra.Helpers.Loc.T("Periferiche", "Peripherals") + "</h3><div class='griglia'>");
                    html.Append(Row(BraleTra.Helpers.Loc.T("Stampanti installate", "Installed printers"), info.InstalledPrinters.ToString()));
                    html.Append(Row("Monitor", info.Monitors.ToString()));
                    html.Append(Row("Audio", info.AudioDevice));
                    html.Append("</div>");
                }
            }
        }
        catch { /* section skipped, report stays valid */ }

        // The network: the main connection, then the other adapters the machine has.
        try
        {
            if (sezioni.Contiene("rete"))
            {
                var schede = _sys.CatalogoDiRete();
                var principale = SchedeDiRete.Principale(schede);
                html.Append("<h3>" + BraleTra.Helpers.Loc.T("Rete", "Network") + "</h3>");
                // No main adapter gives a plain line and no table of other adapters.
                if (principale == null)
                {
                    html.Append("<div class='niente'>").Append(Esc(BraleTra.Helpers.Loc.T("Nessuna scheda di rete collegata in questo momento.", "No network adapter connected right now."))).Append("</div>");
                }
                else
                {
                    html.Append("<div class='griglia'>");
                    // The kind is not appended when the name already says it.
                    html.Append(Row(BraleTra.Helpers.Loc.T("Connessione principale", "Main connection"),
                        principale.Nome + (principale.Tipo.Length > 0
                            && !principale.Nome.Contains(principale.Tipo, StringComparison.OrdinalIgnoreCase)
                            ? " (" + principale.Tipo + ")" : "")));
                    html.Append(Row(BraleTra.Helpers.Loc.T("Indirizzo", "Address"), principale.Ip));
                    html.Append(Row("Gateway", principale.Gateway));
                    html.Append(Row("DNS", principale.Dns));
                    html.Append(Row(BraleTra.Helpers.Loc.T("Velocità", "Speed"), principale.Velocita));
                    html.Append("</div>");
                    var altre = SchedeDiRete.Altre(schede, principale);
                    if (altre.Count > 0)
                    {
                        html.Append("<div class='nota'>")
                            .Append(Esc(BraleTra.Helpers.Loc.T("Sul computer ci sono anche queste schede. Quelle virtuali le crea un programma (macchine virtuali, VPN): non sono guasti e non vanno tolte.", "The computer also has these adapters. Virtual ones are created by a program (virtual machines, VPN): they aren't faults and shouldn't be removed.")))
                            .Append("</div>");
                        html.Append("<table class='errori-brevi'>");
                        html.Append("<tr><td class='label'>").Append(Esc(BraleTra.Helpers.Loc.T("Scheda", "Adapter")))
                            .Append("</td><td class='label'>").Append(Esc(BraleTra.Helpers.Loc.T("Che cos'è", "What it is")))
                            .Append("</td><td class='label' style='width:150px;'>")
                            .Append(Esc(BraleTra.Helpers.Loc.T("Indirizzo", "Address"))).Append("</td></tr>");
                        foreach (var altra in altre)
                            html.Append("<tr><td class='value'>").Append(Esc(altra.Nome)).Append("</td>")
                                .Append("<td class='label'>").Append(Esc(SchedeDiRete.Etichetta(altra)))
                                .Append(altra.Descrizione.Length > 0
                                    && !altra.Descrizione.Equals(altra.Nome, StringComparison.OrdinalIgnoreCase)
                                    ? " &middot; " + Esc(altra.Descrizione) : "")
                                .Append("</td><td class='label'>").Append(Esc(altra.Ip)).Append("</td></tr>");
                        html.Append("</table>");
                    }
                }
            }
        }
        catch { }

        // Graphics card and memory modules — the same figures PC Specs shows.
        try
        {
            SystemInfoService.GpuInfo? gpu = sezioni.Contiene("hw") ? _sys.GetGpuInfo() : null;
            // A missing name or "-" means no card was read, so the whole subsection is left out.
            if (gpu != null && !string.IsNullOrEmpty(gpu.Name) && gpu.Name != "-")
            {
                html.Append("<h3>" + BraleTra.Helpers.Loc.T("Scheda video", "Graphics card") + "</h3><div class='griglia'>");
                html.Append(Row(BraleTra.Helpers.Loc.T("Modello", "Model"), gpu.Name));
                html.Append(Row(BraleTra.Helpers.Loc.T("Memoria video", "Video memory"), gpu.VRAM));
                var pilota = gpu.DriverVersion + (gpu.DriverDate != "-" && !string.IsNullOrEmpty(gpu.DriverDate) ? BraleTra.Helpers.Loc.T(" del ", " dated ") + gpu.DriverDate : "");
                html.Append(Row("Driver", pilota));
                // -1 means the graphics card does not report a temperature.
                if (gpu.TemperatureC >= 0) // -1 means: the graphics card doesn't report one
                    html.Append(Row(BraleTra.Helpers.Loc.T("Temperatura", "Temperature"), $"{gpu.TemperatureC:0} °C"));
                html.Append("</div>");
            }
        }
        catch { }

        try
        {
            SystemInfoService.RamModuleInfo? ram = sezioni.Contiene("hw") ? _sys.GetRamInfo() : null;
            // Shown only if the slot count or the speed was read; otherwise the module figures are
            // treated as absent.
            if (ram != null && (ram.SlotsTotal > 0 || ram.SpeedMHz > 0))
            {
                html.Append("<h3>" + BraleTra.Helpers.Loc.T("Memoria (moduli)", "Memory (modules)") + "</h3><div class='griglia'>");
                html.Append(Row(BraleTra.Helpers.Loc.T("Slot occupati", "Used slots"), $"{ram.SlotsUsed} / {ram.SlotsTotal}"));
                if (!string.IsNullOrEmpty(ram.Type) && ram.Type != "-") html.Append(Row(BraleTra.Helpers.Loc.T("Tipo", "Type"), ram.Type));
                if (ram.SpeedMHz > 0) html.Append(Row(BraleTra.Helpers.Loc.T("Velocità", "Speed"), $"{ram.SpeedMHz} MHz"));
                if (!string.IsNullOrEmpty(ram.Manufacturer) && ram.Manufacturer != "-") html.Append(Row(BraleTra.Helpers.Loc.T("Produttore", "Manufacturer"), ram.Manufacturer));
                html.Append("</div>");
            }
        }
        catch { }

        // A top-five of what's using the machine at the moment — only when
        // the maintenance section was asked for, and saying it is a snapshot.
        try
        {
            // At most five processes, read only for the maintenance section.
            var procs = sezioni.Contiene("manut") ? _sys.GetTopProcesses(5, true) : null;
            if (procs != null && procs.Count > 0)
            {
                html.Append("<h3>" + BraleTra.Helpers.Loc.T("Processi più attivi", "Top processes") + "</h3>");
                html.Append("<div class='nota'>" + Esc(BraleTra.Helpers.Loc.T("Elenco del momento in cui è stato creato il documento: cambia di continuo.", "A snapshot of the moment this document was generated: the list changes constantly.")) + "</div>");
                html.Append("<table>");
                html.Append($"<tr><td class='label'>{Esc(BraleTra.Helpers.Loc.T("Processo", "Process"))}</td><td class='label'>CPU</td><td class='label'>{Esc(BraleTra.Helpers.Loc.T("Memoria", "Memory"))}</td></tr>");
                foreach (var p in procs)
                    html.Append($"<tr><td class='value'>{Esc(p.Name)}</td><td class='value'>{p.CpuPercent:0.0}%</td><td class='value'>{p.MemoryMB:0} MB</td></tr>");
                html.Append("</table>");
            }
        }
        catch { }

        // Battery: absent on desktops, so the section only appears where a battery really is.
        try
        {
            var b = sezioni.Contiene("perif") ? _sys.GetBatteryInfo() : null;
            // Also false when the reading returned null.
            if (b is { HasBattery: true })
            {
                html.Append("<h3>" + BraleTra.Helpers.Loc.T("Batteria", "Battery") + "</h3><div class='griglia'>");
                html.Append(Row(BraleTra.Helpers.Loc.T("Carica residua", "Remaining charge"), $"{b.PercentRemaining}%" + (b.IsCharging ? BraleTra.Helpers.Loc.T(" (in carica)", " (charging)") : "")));
                html.Append(Row(BraleTra.Helpers.Loc.T("Stato", "Status"), b.Status));
                html.Append("</div>");
            }
        }
        catch { }
    }

    /// <summary>
    /// Chapter three: the errors Windows recorded, in plain words —
    /// one short line of what happened and what it means, not one box per row of the
    /// log. A group that happens again and again is shown once, saying how many times.
    /// </summary>
    private void AppendErroriDiWindows(StringBuilder html, SelezioneReport sezioni)
    {
        if (!sezioni.Contiene("errori")) return;
        try
        {
            // The errors of the last days, up to the cap. If the log passes the cap,
            // the report says "at least".
            int tetto = TettoEventi;
            var messe = new EventLogService().GetRecentErrors(TettoGiorniEventi, tetto);
            var raccolti = messe.Count;
            // Reaching the cap means the log may hold more than was read. The summary then reports
            // "at least".
            var letti = raccolti >= tetto;
            var riassunto = TraduzioneEventi.Riassumi(messe, TettoGiorniEventi, raccolti, letti);
            html.Append("<div class='section'><h2>").Append(BraleTra.Helpers.Loc.T("3. Errori di Windows", "3. Windows errors")).Append("</h2>");

            if (riassunto.Vuoto)
            {
                html.Append("<div class='niente'>")
                    .Append(Esc(BraleTra.Helpers.Loc.T("Nessun errore registrato negli ultimi {0} giorni.", "No errors logged in the last {0} days.", TettoGiorniEventi)))
                    .Append("</div></div>");
                return;
            }

            // How many of the cases are known, harmless messages that do not count.
            int mutate = 0;
            // Counts the harmless groups for the sentence under the heading. These groups still
            // appear in the short table.
            foreach (var gruppo in riassunto.Gruppi)
                if (EventClassifier.NonConta(gruppo.Giudizio)) mutate++;
            // When the window held more than what was read, the report says that rather than
            // printing the partial count as if it were the truth.
            var prefisso = riassunto.TettoRaggiunto ? BraleTra.Helpers.Loc.T("almeno ", "at least ") : "";
            // "One error" is used only for exactly one event with no cap reached. A capped count
            // of one still says "at least 1 times".
            var quanti = riassunto.EventiLetti == 1 && prefisso.Length == 0 ? BraleTra.Helpers.Loc.T("un errore", "one error")
                : BraleTra.Helpers.Loc.T("errori {0}{1} volte", "errors {0}{1} times", prefisso, riassunto.EventiLetti);
            var distinti = BraleTra.Helpers.Loc.N(riassunto.Gruppi.Count, "1 caso", "{0} casi diversi", "1 case", "{0} different cases");
            html.Append("<div class='sotto'>")
                .Append(Esc(BraleTra.Helpers.Loc.T("Negli ultimi {0} giorni Windows ha registrato {1} ({2}).", "In the last {0} days Windows logged {1} ({2}).", TettoGiorniEventi, quanti, distinti)));
            if (mutate > 0)
                html.Append(" ").Append(Esc(BraleTra.Helpers.Loc.N(mutate,
                    "Di questi casi, 1 è una segnalazione nota e innocua di Windows: non richiede interventi.",
                    "Di questi casi, {0} sono segnalazioni note e innocue di Windows: non richiedono interventi.",
                    "Of these cases, 1 is a known, harmless Windows message: no action needed.",
                    "Of these cases, {0} are known, harmless Windows messages: no action needed.")));
            html.Append("</div>");

            // The most serious first, then the most frequent. At most three are told in
            // depth, and none of the harmless ones; an explanation already given is not repeated.
            var perOrdine = new List<EventoTradotto>(riassunto.Gruppi);
            perOrdine.Sort((a, b) =>
            {
                // The most serious first (2 before 1 before 0); among equal seriousness, the most
                // repeated first.
                var gravita = Conta(b).CompareTo(Conta(a));
                return gravita != 0 ? gravita : b.Ripetizioni.CompareTo(a.Ripetizioni);
            });
            var giaDetti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int detti = 0;
            foreach (var gruppo in perOrdine)
            {
                // "break" rather than "continue": the list is sorted with the harmless groups
                // last, so the first harmless one means only harmless ones follow. At most three
                // groups are described in depth.
                if (detti >= 3 || EventClassifier.NonConta(gruppo.Giudizio)) break;
                detti++;
                // With the harmless groups excluded above, this line only ever gives "critico" or
                // "guarda". The "calmo" branch is reached only in the short table.
                var cl = gruppo.Giudizio == "attenzione" ? "critico"
                    : EventClassifier.NonConta(gruppo.Giudizio) ? "calmo" : "guarda";
                html.Append("<div class='errore'><div class='titolo'><b>").Append(Esc(gruppo.Titolo)).Append("</b>")
                    .Append("<span class='segno ").Append(cl).Append("'>").Append(Esc(gruppo.EtichettaGiudizio)).Append("</span></div>");
                // The same explanation text, compared without regard to case, is printed once.
                // Later groups point back to the one above.
                if (giaDetti.Add(gruppo.CosaVuolDire))
                    html.Append("<div class='spiega'>").Append(Esc(gruppo.CosaVuolDire)).Append("</div>");
                else
                    html.Append("<div class='spiega'>").Append(Esc(BraleTra.Helpers.Loc.T("Stessa cosa del caso qui sopra.", "Same as the case above."))).Append("</div>");
                html.Append("<div class='origine'>").Append(Esc(gruppo.Origine)).Append(" &middot; ").Append(Esc(gruppo.Evidenza)).Append("</div></div>");
            }

            // All the rest as one short line each, up to the table's limit.
            if (riassunto.Gruppi.Count > detti)
            {
                html.Append("<h3>").Append(BraleTra.Helpers.Loc.T("Gli altri, in breve", "The others, in short")).Append("</h3>");
                html.Append("<table class='errori-brevi'>");
                html.Append("<tr><td class='label'>").Append(Esc(BraleTra.Helpers.Loc.T("Cosa", "What")))
                    .Append("</td><td class='label'>").Append(Esc(BraleTra.Helpers.Loc.T("Da dove arriva", "Where it comes from")))
                    .Append("</td><td class='label' style='width:120px;'>").Append(Esc(BraleTra.Helpers.Loc.T("Quante volte", "How many times")))
                    .Append("</td><td class='label' style='width:130px;'>").Append(Esc(BraleTra.Helpers.Loc.T("Giudizio", "Assessment")))
                    .Append("</td></tr>");
                int idx = 0, shown = 0, taciuti = 0;
                foreach (var gruppo in perOrdine)
                {
                    idx++;
                    // Same order as the in-depth loop. The first "detti" groups were already told
                    // and are skipped here.
                    if (idx <= detti) continue;
                    // Past the table limit, the rest are only counted for the closing note.
                    if (shown >= MassimoInTabella) { taciuti++; continue; }
                    shown++;
                    var cl = gruppo.Giudizio == "attenzione" ? "critico"
                        : EventClassifier.NonConta(gruppo.Giudizio) ? "calmo" : "guarda";
                    html.Append("<tr><td class='value'>").Append(Esc(gruppo.Titolo)).Append("</td>")
                        .Append("<td class='label'>").Append(Esc(gruppo.Origine)).Append("</td>")
                        .Append("<td class='label'>").Append(Esc(gruppo.Evidenza)).Append("</td>")
                        .Append("<td><span class='segno ").Append(cl).Append("'>").Append(Esc(gruppo.EtichettaGiudizio)).Append("</span></td></tr>");
                }
                html.Append("</table>");
                if (taciuti > 0)
                    html.Append("<div class='nota'>").Append(Esc(BraleTra.Helpers.Loc.T("Ci sono altri {0} casi, tutti meno frequenti di questi: si leggono nella schermata Errori di Windows.", "There are another {0} cases, all less frequent than these: you can read them in the Windows errors screen.", taciuti))).Append("</div>");
            }

            html.Append("</div>");
        }
        catch { /* section skipped, report stays valid */ }
    }

    /// <summary>
    /// The technical card at the end — hardware, system, what starts with Windows,
    /// what can be removed. Each subsection only when it was asked for.
    /// </summary>
    private void AppendSchedaTecnica(StringBuilder html, BraleTra.Models.SystemSnapshot s, long cleanable, List<StartupItem> startup, SelezioneReport sezioni)
    {
        bool faHardware = sezioni.Contiene("hw");
        bool faSo = sezioni.Contiene("so");
        bool faSicurezza = sezioni.Contiene("sicurezza");
        bool faPerif = sezioni.Contiene("perif");
        bool faRete = sezioni.Contiene("rete");
        bool faManut = sezioni.Contiene("manut");
        // With none of these sections asked for, chapter four is not written at all.
        if (!(faHardware || faSo || faSicurezza || faPerif || faRete || faManut)) return;

        html.Append("<div class='section'><h2>").Append(BraleTra.Helpers.Loc.T("4. Scheda tecnica", "4. Specifications")).Append("</h2>");

        if (faHardware)
        {
        // The hardware grid: processor, cores and threads, and, when read, CPU usage and
        // temperature.
        html.Append("<h3>Hardware</h3><div class='griglia'>");
        html.Append(Row(BraleTra.Helpers.Loc.T("Processore", "Processor"), s.Cpu.Name));
        html.Append(Row("Core / Thread", BraleTra.Helpers.Loc.T("{0} core · {1} thread", "{0} cores, {1} threads", s.Cpu.CoreCount, s.Cpu.ThreadCount)));
        if (s.Cpu.UsagePercent.HasValue)
            html.Append(Row(BraleTra.Helpers.Loc.T("Utilizzo CPU", "CPU usage"), s.Cpu.UsagePercent.Value.ToString("0") + "%"));
        if (s.Cpu.TemperatureCelsius.HasValue)
            html.Append(Row(BraleTra.Helpers.Loc.T("Temperatura CPU", "CPU temperature"), s.Cpu.TemperatureCelsius.Value.ToString("0") + " °C"));

            // The memory in use, worded by TestiVitali, with the percentage next to it.
            var memoriaUsata = TestiVitali.MemoriaUsata(s.Ram.UsedGb, s.Ram.TotalGb);
            // The percentage is printed whole.
            html.Append(Row(BraleTra.Helpers.Loc.T("Memoria (RAM)", "Memory (RAM)"), BraleTra.Helpers.Loc.T("{0} ({1:0}% in uso)", "{0} ({1:0}% in use)", memoriaUsata, s.Ram.UsagePercent)));
        html.Append("</div>");
        }

        // The system subsections land inside chapter four, after the hardware grid, whichever of
        // them are asked for.
        AppendSystemSections(html, sezioni);

        // ---- manutenzione —
        if (faManut) {
        html.Append("<h3>").Append(BraleTra.Helpers.Loc.T("Cosa parte con Windows", "What starts with Windows")).Append("</h3>");
        html.Append("<div class='griglia'>")
            .Append(Row(BraleTra.Helpers.Loc.T("File temporanei eliminabili", "Temporary files that can be removed"), CleanupService.FormatBytes(cleanable)))
            ;
        html.Append("</div>");

        // The list is shown only when the measure found startup items. The fuller list read below
        // is not consulted when this is empty.
        if (startup.Count > 0)
        {
            html.Append("<table class='elenco' style='margin-top:10px;'>");
            // The startup programs are listed by program: one with several entries is named once.
            List<StartupItem> tutte;
            // If the full list cannot be read, the startup items already measured are used
            // instead.
            try { tutte = _startup.TutteLeVoci(); } catch { tutte = startup; }
            // Grouped by program and limited to those that start with Windows. A program with
            // several entries shows how many entries it has instead of a location.
            foreach (var p in ProgrammiDellAvvio.Programmi(tutte).Where(p => p.Parte))
                html.Append("<tr><td class='nome'>").Append(Esc(p.Nome)).Append("</td>")
                    .Append("<td class='dove'>").Append(Esc(p.HaPiuVoci ? p.QuanteVociText : p.Principale.LocationReadable)).Append("</td></tr>");
            html.Append("</table>");
        }
        }
        html.Append("</div>");
    }

    /// <summary>How serious an error group is: 2 for those needing attention, 0 for the
    /// harmless ones, 1 for the rest.</summary>
    private static int Conta(EventoTradotto g)
    {
        // A null group ranks as harmless, so it sorts to the end.
        if (g == null) return 0;
        if (g.Giudizio == "attenzione") return 2;
        if (EventClassifier.NonConta(g.Giudizio)) return 0;
        return 1;
    }

    private void AppendCosaECambiato(StringBuilder html, SelezioneReport sezioni)
    {
        if (!sezioni.Contiene("camb")) return;
        try
        {
            var storico = new DiarioService().Load();
            var salute = new HealthHistoryService().Load();
            // Compares against 30 days ago, with the same excluded areas as the score.
            var confronto = ConfrontoService.Confronta(storico, salute, 30, BraleTra.Helpers.AppSettings.Current.AreeSaluteEscluse);
            html.Append("<h3>").Append(BraleTra.Helpers.Loc.T("Cosa è cambiato dal mese scorso", "What changed since last month")).Append("</h3>");
            html.Append("<div style='font-size:14px;font-weight:600;margin-bottom:4px;'>").Append(Esc(confronto.Titolo)).Append("</div>");
            html.Append("<div style='font-size:13px;color:#6A7585;margin-bottom:12px;'>").Append(Esc(confronto.Testo)).Append("</div>");

            // Without comparable data, only the title and text are shown, and no table.
            if (confronto.HaDati)
            {
                html.Append("<table>");
                html.Append("<tr><td class='label'>").Append(Esc(BraleTra.Helpers.Loc.T("Voce", "Entry")))
                    .Append("</td><td class='label' style='width:120px;'>").Append(Esc(BraleTra.Helpers.Loc.T("Prima", "Before")))
                    .Append("</td><td class='label' style='width:120px;'>").Append(Esc(BraleTra.Helpers.Loc.T("Adesso", "Now")))
                    .Append("</td><td class='label' style='width:120px;'>").Append(Esc(BraleTra.Helpers.Loc.T("Differenza", "Change")))
                    .Append("</td></tr>");
                foreach (var v in confronto.Voci)
                    html.Append("<tr><td class='value'>").Append(Esc(v.Nome))
                        .Append("<div style='font-weight:400;color:#6A7585;font-size:12px;'>").Append(Esc(v.Frase)).Append("</div></td>")
                        .Append("<td class='label'>").Append(Esc(v.Prima))
                        .Append(string.IsNullOrEmpty(v.DataPrima) ? "" : " <span style='font-size:11px;'>(" + Esc(v.DataPrima) + ")</span>")
                        .Append("</td>")
                        .Append("<td class='value'>").Append(Esc(v.Ora)).Append("</td>")
                        .Append("<td class='value'>").Append(Esc(v.DeltaMostrato)).Append("</td></tr>");
                html.Append("</table>");
            }
            if (!string.IsNullOrEmpty(confronto.NotaStorico))
                html.Append("<div style='font-size:12px;color:#9AA5B5;margin-top:10px;'>")
                    .Append(Esc(confronto.NotaStorico)).Append("</div>");
        }
        catch { /* section skipped, report stays valid */ }
    }

    /// <summary>
    /// Adds a short index under the header — but only when the report has enough
    /// sections for one to be worth reading. Built from the section titles as they
    /// are written, so an index row can never point at a section that doesn't exist.
    /// </summary>
    private static string ConIndice(string html)
    {
        var titoli = new List<string>();
        var sb = new StringBuilder();
        var pos = 0;
        while (true)
        {
            // Each chapter opens with exactly this markup. A chapter written with other spacing or
            // attributes would not be found.
            var i = html.IndexOf("<div class='section'><h2>", pos, StringComparison.Ordinal);
            if (i < 0) break;
            var inizioTitolo = i + "<div class='section'><h2>".Length;
            var fineTitolo = html.IndexOf("</h2>", inizioTitolo, StringComparison.Ordinal);
            if (fineTitolo < 0) break;
            var titolo = html.Substring(inizioTitolo, fineTitolo - inizioTitolo);
            titoli.Add(titolo);
            // The chapter gets an id "s1", "s2"… in page order, which the index links use.
            sb.Append(html, pos, i - pos)
              .Append("<div class='section' id='s").Append(titoli.Count).Append("'><h2>")
              .Append(titolo).Append("</h2>");
            pos = fineTitolo + "</h2>".Length;
        }
        sb.Append(html, pos, html.Length - pos);

        // Fewer than three chapters get no index, and the placeholder is removed so nothing is
        // left where the index would sit.
        if (titoli.Count < 3)
            return sb.Replace("<!--INDICE-->", "").ToString();

        var indice = new StringBuilder("<div class='indice'><div class='et'>");
        indice.Append(BraleTra.Helpers.Loc.T("In questo documento", "In this document")).Append("</div><div class='voci'>");
        for (var n = 0; n < titoli.Count; n++)
            indice.Append("<a href='#s").Append(n + 1).Append("'>").Append(titoli[n]).Append("</a>");
        indice.Append("</div></div>");

        return sb.Replace("<!--INDICE-->", indice.ToString()).ToString();
    }

    /// <summary>One label and value in the header; the value comes already escaped.</summary>
    private static string Identita(string etichetta, string valore)
    {
        // The label is escaped here; the value is not, because callers pass it already escaped.
        // Passing raw text would put it in the page as markup.
        return "<div><span class='et'>" + Esc(etichetta) + "</span><span class='va'>" + valore + "</span></div>";
    }

    /// <summary>A counter: the number in bold, followed by its name.</summary>
    private static string Conta(string numero, string nome)
    {
        // Both parts are escaped here, unlike in Identita.
        return "<div><b>" + Esc(numero) + "</b>" + Esc(nome) + "</div>";
    }

    /// <summary>SVG score ring: background #E7ECF3 circle of radius 46, stroke 9; foreground
    /// <paramref name="colore"/> with dasharray = circumference × score/100, rotated -90°,
    /// the score centred inside.</summary>
    private static string Anello(int punteggio, string colore)
    {
        const double r = 46;
        double circ = 2 * Math.PI * r;
        // The score is clamped to 0..100 only for the arc length; the number in the middle is
        // printed unclamped. For example, radius 46 gives a circumference of about 289.03, and a
        // score of 80 gives an arc of 231.2.
        double len = circ * Math.Max(0, Math.Min(100, punteggio)) / 100.0;
        // The invariant culture keeps a decimal point. The Italian culture would write a comma,
        // which SVG cannot read inside stroke-dasharray.
        string lenStr = len.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        string circStr = circ.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        // The gap equals the whole circumference, so the ring shows a single dash starting at the
        // top after the -90° rotation. For example, a score of 80 gives "231.2 289".
        string da = lenStr + " " + circStr;
        return "<div class='anello'>" +
               "<svg width='104' height='104' viewBox='0 0 104 104'>" +
               "<circle cx='52' cy='52' r='46' fill='none' stroke='#E7ECF3' stroke-width='9'/>" +
               "<circle cx='52' cy='52' r='46' fill='none' stroke='" + colore + "' stroke-width='9' stroke-linecap='round' stroke-dasharray='" + da + "' transform='rotate(-90 52 52)'/>" +
               "</svg>" +
               "<div class='num'><b>" + punteggio.ToString() + "</b><span>/ 100</span></div>" +
               "</div>";
    }

    private static string Row(string label, string value)
    {
        // An absent reading is left out of the report instead of printed as "-".
        var v = (value ?? "").Trim();
        // "-", "n/d", "n/a" and blank mean "no reading". The row is left out rather than printed
        // empty.
        if (v.Length == 0 || v == "-" || v == "n/d" || v.Equals("n/a", StringComparison.OrdinalIgnoreCase))
            return "";
        return $"<div class='voce'><span class='k'>{Esc(label)}</span>" +
               $"<span class='v'>{Esc(v)}</span></div>";
    }

    // The brand mark as inline SVG: a light version for the dark header and a dark
    // version for the footer. Coordinate system: 1038.7 x 121.8.
    private static string MarchioScrittaChiara()
        => "<svg class='marchio' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 1038.7 121.8' role='img' aria-label='BraleTra'>"
           + "<defs>"
           + "<linearGradient id='tfsg' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='100'>"
           + "<stop offset='0' stop-color='#0396FD'/><stop offset='1' stop-color='#0254FA'/></linearGradient>"
           + "<clipPath id='tfsco'><path d='M34 0 H96.6 A34 34 0 0 1 130.6 34 V66 A34 34 0 0 1 96.6 100 H34 A34 34 0 0 1 0 66 V34 A34 34 0 0 1 34 0 ZM37.2 20.6 H94.3 A13 16 0 0 1 107.3 36.6 V63.4 A13 16 0 0 1 94.3 79.4 H37.2 A13 16 0 0 1 24.2 63.4 V36.6 A13 16 0 0 1 37.2 20.6 Z' clip-rule='evenodd'/></clipPath>"
           + "<mask id='tfsmo' maskUnits='userSpaceOnUse' x='-10' y='-10' width='160' height='140'>"
           + "<rect x='-10' y='-10' width='160' height='140' fill='#fff'/>"
           + "<path fill='#000' d='M78.8 -6 H90.1 L74.1 26 H62.8 Z'/></mask>"
           + "</defs>"
           + "<path fill='#FFFFFF' transform='translate(0.0 0)' d='M18 0 H131.5 V20.6 H79 V100 H55.6 V20.6 H0 V18 A18 18 0 0 1 18 0 Z'/>"
           + "<path fill='#FFFFFF' transform='translate(143.5 0)' d='M0 0 V60 A40 40 0 0 0 40 100 H89.8 A40 40 0 0 0 129.8 60 V0 H105.6 V60 A15.8 19.4 0 0 1 89.8 79.4 H40 A15.8 19.4 0 0 1 24.2 60 V0 Z'/>"
           + "<path fill='#FFFFFF' transform='translate(293.5 0)' d='M0 0 H95 A30 26 0 0 1 125 26 V39.6 A30 26 0 0 1 95 65.6 H0 V45.2 H87.2 A12 12 0 0 0 99.2 33.2 V32.6 A12 12 0 0 0 87.2 20.6 H0 Z'/>"
           + "<path fill='#FFFFFF' transform='translate(293.5 0)' d='M0 45 H24.2 V100 H0 Z'/>"
           + "<path fill='#FFFFFF' transform='translate(293.5 0)' d='M35.7 45 H66.3 L142.9 121.8 H112.3 Z'/>"
           + "<path fill='#FFFFFF' transform='translate(436.3 0)' d='M0 0 H23.4 V100 H0 Z'/>"
           + "<path fill='#FFFFFF' fill-rule='evenodd' transform='translate(436.3 0)' d='M0 0 H95 A30 22 0 0 1 125 22 V27.6 A30 22 0 0 1 95 49.6 H0 ZM23.4 20.2 H90.8 A10 9.65 0 0 1 90.8 39.5 H23.4 Z'/>"
           + "<path fill='#FFFFFF' fill-rule='evenodd' transform='translate(436.3 0)' d='M0 49.6 H95.8 A30 22 0 0 1 125.8 71.6 V78 A30 22 0 0 1 95.8 100 H0 ZM23.4 59.7 H91.6 A10 9.65 0 0 1 91.6 79 H23.4 Z'/>"
           + "<g transform='translate(576.6 0)'>"
           + "<path fill='#FFFFFF' fill-rule='evenodd' mask='url(#tfsmo)' d='M34 0 H96.6 A34 34 0 0 1 130.6 34 V66 A34 34 0 0 1 96.6 100 H34 A34 34 0 0 1 0 66 V34 A34 34 0 0 1 34 0 ZM37.2 20.6 H94.3 A13 16 0 0 1 107.3 36.6 V63.4 A13 16 0 0 1 94.3 79.4 H37.2 A13 16 0 0 1 24.2 63.4 V36.6 A13 16 0 0 1 37.2 20.6 Z'/>"
           + "<g clip-path='url(#tfsco)'><path fill='url(#tfsg)' d='M90.1 -6 H108.6 L92.6 26 H74.1 Z'/></g>"
           + "</g>"
           + "<path fill='url(#tfsg)' transform='translate(720.9 0)' d='M0 100 V30 A30 30 0 0 1 30 0 H118.5 V20.6 H32 A7 10 0 0 0 25 30.6 V42.7 H111.3 V63.7 H25 V100 Z'/>"
           + "<path fill='url(#tfsg)' transform='translate(859.7 0)' d='M0 0 H25 V100 H0 Z'/>"
           + "<path fill='url(#tfsg)' transform='translate(900.0 0)' d='M0 0 H32.3 L84.4 50 L32.3 100 H0 L52.1 50 Z'/>"
           + "<path fill='url(#tfsg)' transform='translate(900.0 0)' d='M106.4 0 H138.7 L96.7 40.3 L80.6 24.8 Z'/>"
           + "<path fill='url(#tfsg)' transform='translate(900.0 0)' d='M106.4 100 H138.7 L96.7 59.7 L80.6 75.2 Z'/>"
           + "</svg>";

    private static string MarchioScrittaScura()
        => "<svg class='marchio' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 1038.7 121.8' role='img' aria-label='BraleTra'>"
           + "<defs>"
           + "<linearGradient id='tfcg' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='100'>"
           + "<stop offset='0' stop-color='#0179D8'/><stop offset='1' stop-color='#0A44CE'/></linearGradient>"
           + "<clipPath id='tfcco'><path d='M34 0 H96.6 A34 34 0 0 1 130.6 34 V66 A34 34 0 0 1 96.6 100 H34 A34 34 0 0 1 0 66 V34 A34 34 0 0 1 34 0 ZM37.2 20.6 H94.3 A13 16 0 0 1 107.3 36.6 V63.4 A13 16 0 0 1 94.3 79.4 H37.2 A13 16 0 0 1 24.2 63.4 V36.6 A13 16 0 0 1 37.2 20.6 Z' clip-rule='evenodd'/></clipPath>"
           + "<mask id='tfcmo' maskUnits='userSpaceOnUse' x='-10' y='-10' width='160' height='140'>"
           + "<rect x='-10' y='-10' width='160' height='140' fill='#fff'/>"
           + "<path fill='#000' d='M78.8 -6 H90.1 L74.1 26 H62.8 Z'/></mask>"
           + "</defs>"
           + "<path fill='#0B1220' transform='translate(0.0 0)' d='M18 0 H131.5 V20.6 H79 V100 H55.6 V20.6 H0 V18 A18 18 0 0 1 18 0 Z'/>"
           + "<path fill='#0B1220' transform='translate(143.5 0)' d='M0 0 V60 A40 40 0 0 0 40 100 H89.8 A40 40 0 0 0 129.8 60 V0 H105.6 V60 A15.8 19.4 0 0 1 89.8 79.4 H40 A15.8 19.4 0 0 1 24.2 60 V0 Z'/>"
           + "<path fill='#0B1220' transform='translate(293.5 0)' d='M0 0 H95 A30 26 0 0 1 125 26 V39.6 A30 26 0 0 1 95 65.6 H0 V45.2 H87.2 A12 12 0 0 0 99.2 33.2 V32.6 A12 12 0 0 0 87.2 20.6 H0 Z'/>"
           + "<path fill='#0B1220' transform='translate(293.5 0)' d='M0 45 H24.2 V100 H0 Z'/>"
           + "<path fill='#0B1220' transform='translate(293.5 0)' d='M35.7 45 H66.3 L142.9 121.8 H112.3 Z'/>"
           + "<path fill='#0B1220' transform='translate(436.3 0)' d='M0 0 H23.4 V100 H0 Z'/>"
           + "<path fill='#0B1220' fill-rule='evenodd' transform='translate(436.3 0)' d='M0 0 H95 A30 22 0 0 1 125 22 V27.6 A30 22 0 0 1 95 49.6 H0 ZM23.4 20.2 H90.8 A10 9.65 0 0 1 90.8 39.5 H23.4 Z'/>"
           + "<path fill='#0B1220' fill-rule='evenodd' transform='translate(436.3 0)' d='M0 49.6 H95.8 A30 22 0 0 1 125.8 71.6 V78 A30 22 0 0 1 95.8 100 H0 ZM23.4 59.7 H91.6 A10 9.65 0 0 1 91.6 79 H23.4 Z'/>"
           + "<g transform='translate(576.6 0)'>"
           + "<path fill='#0B1220' fill-rule='evenodd' mask='url(#tfcmo)' d='M34 0 H96.6 A34 34 0 0 1 130.6 34 V66 A34 34 0 0 1 96.6 100 H34 A34 34 0 0 1 0 66 V34 A34 34 0 0 1 34 0 ZM37.2 20.6 H94.3 A13 16 0 0 1 107.3 36.6 V63.4 A13 16 0 0 1 94.3 79.4 H37.2 A13 16 0 0 1 24.2 63.4 V36.6 A13 16 0 0 1 37.2 20.6 Z'/>"
           + "<g clip-path='url(#tfcco)'><path fill='url(#tfcg)' d='M90.1 -6 H108.6 L92.6 26 H74.1 Z'/></g>"
           + "</g>"
           + "<path fill='url(#tfcg)' transform='translate(720.9 0)' d='M0 100 V30 A30 30 0 0 1 30 0 H118.5 V20.6 H32 A7 10 0 0 0 25 30.6 V42.7 H111.3 V63.7 H25 V100 Z'/>"
           + "<path fill='url(#tfcg)' transform='translate(859.7 0)' d='M0 0 H25 V100 H0 Z'/>"
           + "<path fill='url(#tfcg)' transform='translate(900.0 0)' d='M0 0 H32.3 L84.4 50 L32.3 100 H0 L52.1 50 Z'/>"
           + "<path fill='url(#tfcg)' transform='translate(900.0 0)' d='M106.4 0 H138.7 L96.7 40.3 L80.6 24.8 Z'/>"
           + "<path fill='url(#tfcg)' transform='translate(900.0 0)' d='M106.4 100 H138.7 L96.7 59.7 L80.6 75.2 Z'/>"
           + "</svg>";

    private static string Esc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Null and empty both give "". Ampersand is replaced first, so the entities added
        // afterwards are not escaped twice.
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
