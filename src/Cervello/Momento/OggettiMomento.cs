using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Cervello.Momento;

// ================================================================
//  La fotografia di un momento.
//
//  1. FinestraOsservata — tutto ciò che è stato misurato in un
//     momento. Quel che non è misurato si legge NEGATIVO: la regola
//     che lo chiede non scatta.
//
//  2. MotoreMomento — un dato in ingresso solo, la Finestra; un
//     dato in uscita solo, il Verdetto. Nessuna lettura del sistema,
//     dentro. Sceglie per peso delle regole, a parità per chiave, e
//     una regola scattata zittisce quelle che dichiara di silenziare.
// ================================================================

public sealed class CampioneProcesso
{
    public string Nome { get; set; } = "";
    public string NomeVisibile { get; set; } = "";
    public int Istanze { get; set; } = 1;
    /// <summary>Per quanti secondi è stato acceso. -1 = non lo so.</summary>
    public double SecondiDiVita { get; set; } = -1;
    public double CpuPercentoMedio { get; set; }
    public double CpuPercentoPicco { get; set; }
    /// <summary>Da 0 a 1. Quota dei campioni in cui lavorava davvero.</summary>
    public double QuotaCampioniAttivo { get; set; }
    /// <summary>Il picco DI UNA SOLA sua istanza, non della somma.</summary>
    public double CpuPercentoIstanzaPeggiore { get; set; }
    public double MemoriaMbInizio { get; set; }
    public double MemoriaMbFine { get; set; }
    /// <summary>
    /// Negative when memory shrank during the window.
    /// </summary>
    public double MemoriaMbCresciuta => MemoriaMbFine - MemoriaMbInizio;
    public bool MemoriaSempreInSalita { get; set; }
    public double DiscoMbLetti { get; set; }
    public double DiscoMbScritti { get; set; }
    public double DiscoMbTotali => DiscoMbLetti + DiscoMbScritti;
    public bool DiscoLetto { get; set; }
    public bool NonRisponde { get; set; }
}

/// <summary>
/// Values left at -1 mean not measured; Misurato reads them as missing.
/// </summary>
public sealed class FinestraOsservata
{
    /// <summary>Quanto è durata in tutto. Minore di 10 secondi → la misura è insufficiente.</summary>
    public double SecondiOsservati { get; set; }
    public int Campioni { get; set; }
    /// <summary>True se l'osservazione si è fermata prima della fine prevista.</summary>
    public bool Interrotta { get; set; }

    // --- tutto il computer, in media sulla finestra ---
    public double CpuTotaleMedia { get; set; } = -1;
    public double CpuTotalePicco { get; set; } = -1;
    public int Core { get; set; } = -1;
    public double RamPercentoMedia { get; set; } = -1;
    public double RamTotaleGb { get; set; } = -1;
    public double MemoriaImpegnataPercento { get; set; } = -1;
    public double CompressioneMemoriaCpu { get; set; } = -1;
    public double DiscoOccupazionePercento { get; set; } = -1;
    public string TipoDiscoSistema { get; set; } = "";
    public double DiscoMbLettiTotale { get; set; }
    public double DiscoMbScrittiTotale { get; set; }
    public bool ReteMisurata { get; set; }
    public double ReteMbScaricati { get; set; }
    public double ReteMbInviati { get; set; }
    /// <summary>
    /// Always false, so "rete" here only ever means whole-computer network, never per process.
    /// </summary>
    public bool RetePerProcessoMisurata => false;
    public double MinutiDaAccensione { get; set; } = -1;
    public double TemperaturaCpu { get; set; } = -1;
    public bool Elevato { get; set; }

    public List<CampioneProcesso> Processi { get; set; } = new();

    /// <summary>Quanto è costata la misura stessa. -1 = non l'ho misurato.</summary>
    public double CostoDellaMisuraPercento { get; set; } = -1;
    public int ProcessiNonLeggibili { get; set; }

    /// <summary>Se il disco di ciascun processo è letto davvero, o no.</summary>
    public bool DiscoPerProcessoMisurato { get; set; }
    /// <summary>
    /// CPU and system disk count as measured from their value not being -1; memory and memory
    /// pressure use their own flags instead.
    /// </summary>
    public bool CpuMisurata => CpuTotaleMedia >= 0;
    public bool RamMisurata { get; set; }
    public bool PressioneMemoriaMisurata { get; set; }
    public bool DiscoSistemaMisurato => DiscoOccupazionePercento >= 0;

    /// <summary>La CPU di chi soddisfa una domanda.</summary>
    public double CpuDi(Func<CampioneProcesso, bool> quale)
        => Processi.Where(quale).Sum(p => p.CpuPercentoMedio);

    /// <summary>
    /// Il disco dei processi scelti, non quello di tutto il computer,
    /// che è DiscoOccupazionePercento.
    /// </summary>
    public double DiscoDi(Func<CampioneProcesso, bool> quale)
        => Processi.Where(quale).Sum(p => p.DiscoMbTotali);

    public double MemoriaDi(Func<CampioneProcesso, bool> quale)
        => Processi.Where(quale).Sum(p => p.MemoriaMbFine);

    public IEnumerable<CampioneProcesso> PerCpu() => Processi.OrderByDescending(p => p.CpuPercentoMedio);
    public IEnumerable<CampioneProcesso> PerDisco() => Processi.OrderByDescending(p => p.DiscoMbTotali);
    public IEnumerable<CampioneProcesso> PerMemoria() => Processi.OrderByDescending(p => p.MemoriaMbFine);

    /// <summary>
    /// Returns null when no process matches.
    /// </summary>
    public CampioneProcesso? Trova(Func<CampioneProcesso, bool> quale) => Processi.FirstOrDefault(quale);
}

/// <summary>
/// Il motore. Una regola legge i suoi numeri dalla finestra e dice
/// se è soddisfatta.
/// </summary>
public static class MotoreMomento
{
    /// <summary>Sotto questo i campioni non bastano a dire quale programma stava lavorando.</summary>
    public const int CampioniMinimi = 5;

    /// <summary>Non lo dico mai al 100%.</summary>
    public const double FiduciaMassima = 0.97;

    /// <summary>Quante cause secondarie vale la pena mostrare, in tutto.</summary>
    public const int MassimeSecondarie = 3;

    public static VerdettoMomento Leggi(FinestraOsservata f)
        => Leggi(f, BaseRegoleMomento.Tutte);

    public static VerdettoMomento Leggi(FinestraOsservata f, IEnumerable<RegolaMomento> regole)
    {
        // A null window still returns a verdict, with no data and confidence 0, so callers always
        // get something to show.
        if (f is null)
        {
            return Insufficiente(null, null,
                Loc.T("Non sono riuscito a guardare niente: non ho nessuna misura in mano.",
                      "I couldn't watch anything: I have no readings in hand."));
        }

        var mancanti = SegnaliMancanti(f);

        // Both limits must hold: at least CampioniMinimi (5) samples and at least 10 seconds; a
        // long window with few samples, or many samples in under 10 seconds, is still insufficient
        // and gets confidence 0.
        if (f.Campioni < CampioniMinimi || f.SecondiOsservati < 10)
        {
            return Insufficiente(f, mancanti,
                Loc.T("Ho osservato troppo poco per una risposta affidabile. ",
                      "I watched for too short a time for a reliable answer. ") +
                (f.Interrotta
                    ? Loc.T("Ho smesso prima della fine: per capire chi si sta prendendo il computer mi serve almeno mezzo minuto di seguito.",
                            "I stopped before the end: to work out who is taking the computer over I need at least half a minute without a break.")
                    : Loc.T("Per capire chi si sta prendendo il computer mi serve almeno mezzo minuto di seguito.",
                            "To work out who is taking the computer over I need at least half a minute without a break.")));
        }

        // Quel che scatta, ordinato per peso (a parità, per chiave).
        // Una regola che non ha i numeri di questa misura non scatta e
        // basta: nessuna eccezione, nessun "se".
        var scattate = new List<(RegolaMomento R, EsitoRegolaMomento E)>();
        foreach (var r in regole ?? Array.Empty<RegolaMomento>())
        {
            if (r is null || r.Valuta is null) continue;
            // A rule whose required signals were not measured is skipped before it runs, so it
            // never sees the -1 placeholders.
            if (!TutteMisurate(f, r.Richiede)) continue;
            EsitoRegolaMomento esito;
            // A rule that throws counts as not firing, so one broken rule cannot stop the others
            // from being read.
            try { esito = r.Valuta(f); }
            catch { esito = EsitoRegolaMomento.Zitto; }
            if (esito is not null && esito.Scatta) scattate.Add((r, esito));
        }
        // Ordering is by the weight the rule returned this time, not by a fixed weight of the
        // rule; ties fall back to an ordinal key comparison so the same window always gives the
        // same verdict regardless of rule list order.
        scattate = scattate.OrderByDescending(x => x.E.Peso).ThenBy(x => x.R.Chiave, StringComparer.Ordinal).ToList();

        if (scattate.Count == 0)
        {
            return NessunaCausa(f, mancanti);
        }

        // Quel che una regola già scattata silenzia non scatta più, e
        // lo stesso programma non si nomina due volte.
        var zittite = new HashSet<string>(StringComparer.Ordinal);
        // Programs are compared ignoring case, while rule keys use exact ordinal comparison.
        var gia = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var vive = new List<(RegolaMomento R, EsitoRegolaMomento E)>();
        // Order matters here: a rule is silenced only by rules ahead of it in the sorted list, so
        // a heavier rule can mute a lighter one but never the reverse.
        foreach (var s in scattate)
        {
            if (zittite.Contains(s.R.Chiave)) continue;
            var prog = s.E.Programma ?? "";
            // A program already named by a heavier rule skips this one, compared ignoring case;
            // rules that name no program are never skipped for this reason.
            if (prog.Length > 0 && gia.Contains(prog)) continue;
            if (prog.Length > 0) gia.Add(prog);
            vive.Add(s);
            // Only rules that survive can silence others; a rule that was itself skipped mutes
            // nothing.
            foreach (var z in s.R.Silenzia ?? Array.Empty<string>())
                zittite.Add(z);
        }
        // Every fired rule may have been silenced or deduplicated away, so this falls back to the
        // no-cause verdict just like when nothing fired.
        if (vive.Count == 0) return NessunaCausa(f, mancanti);

        var prima = vive[0];
        var v = new VerdettoMomento
        {
            Chiave = prima.R.Chiave,
            Tono = prima.R.Tono,
            Titolo = prima.E.Titolo,
            Frase = prima.E.Frase,
            CosaFare = prima.E.CosaFare,
            Schermata = prima.R.Schermata,
            Programma = prima.E.Programma ?? "",
            Dati = prima.E.Dati ?? new(),
            NonHoPotutoGuardare = mancanti.Select(SegnaliMomento.InItaliano).ToList(),
            Fiducia = Fiducia(prima.E.Peso, f, mancanti.Count)
        };
        // At most MassimeSecondarie (3) secondary causes are kept after the main one; any more are
        // dropped.
        foreach (var s in vive.Skip(1).Take(MassimeSecondarie))
        {
            v.Altre.Add(new CausaSecondaria
            {
                Chiave = s.R.Chiave,
                Titolo = s.E.Titolo,
                Frase = s.E.Frase,
                Peso = s.E.Peso
            });
        }
        return v;
    }

    /// <summary>
    /// Nessuna regola riconosce questa misura. Se il computer era
    /// carico lo dico senza dare un nome al responsabile; se non lo
    /// era, dico che non lo era.
    /// </summary>
    private static VerdettoMomento NessunaCausa(FinestraOsservata f, List<string> mancanti)
    {
        // The load check decides between "not busy" and "busy but unnamed"; the data list is built
        // first because both verdicts show it.
        var c = BaseRegoleMomento.Carica(f);
        var dati = new List<DatoMisurato>();
        if (f.CpuMisurata)
            dati.Add(new(Loc.T("Quanto stava lavorando il computer", "How hard the computer was working"), Perc(f.CpuTotaleMedia)));
        if (f.DiscoSistemaMisurato)
            dati.Add(new(Loc.T("Quanto stava lavorando il disco", "How hard the drive was working"), Perc(f.DiscoOccupazionePercento)));
        if (f.PressioneMemoriaMisurata)
            dati.Add(new(Loc.T("Memoria davvero occupata", "Memory really in use"), Perc(f.MemoriaImpegnataPercento)));
        dati.Add(new(Loc.T("Ho guardato per", "I watched for"), Sec(f.SecondiOsservati)));

        if (!c)
        {
            return new VerdettoMomento
            {
                Chiave = "non-era-carico",
                Tono = TonoMomento.Normale,
                Titolo = Loc.T("In questo momento il computer non era occupato",
                               "At that moment the computer wasn't busy"),
                Frase = Loc.T("Ho guardato e non ho trovato niente che si stesse prendendo la macchina: né il processore, né il disco, né la memoria erano sotto sforzo. Non vuol dire che te lo sei immaginato: vuol dire che quando ho guardato era già passato. Questi rallentamenti durano spesso pochi secondi.",
                              "I looked and I found nothing taking the machine over: neither the processor, nor the drive, nor the memory were under strain. It doesn't mean you imagined it: it means that when I looked it had already passed. These slowdowns often last a few seconds."),
                CosaFare = BaseRegoleMomento.NienteDaFare + Loc.T(" adesso. La prossima volta rifai il controllo mentre sta succedendo, anche a metà: è lì che riesco a vedere chi è.",
                                                                    " right now. Next time run the check while it's happening, even halfway through: that's when I can see who it is."),
                Dati = dati,
                NonHoPotutoGuardare = mancanti.Select(SegnaliMomento.InItaliano).ToList(),
                Fiducia = 0.70
            };
        }

        var top = f.PerCpu().FirstOrDefault();
        // The heaviest process is shown only when the computer was loaded and it used some CPU; it
        // goes first because Fatto shows the first data line.
        if (top is not null && top.CpuPercentoMedio > 0)
            dati.Insert(0, new(Loc.T("Quello che consumava di più", "The one using the most"),
                               NomiNoti.Visibile(top.Nome) + " (" + Perc(top.CpuPercentoMedio) + ")"));

        return new VerdettoMomento
        {
            Chiave = "non-so-dire",
            Tono = TonoMomento.NonSoDire,
            Titolo = Loc.T("Il computer stava faticando, ma non so dirti per cosa",
                           "The computer was struggling, but I can't tell you what for"),
            Frase = Loc.T("Il carico c'era davvero e l'ho visto. Quello che non riesco a fare è dare un nome al responsabile: nessun programma spiccava abbastanza, e nessuna delle situazioni che conosco assomiglia a questa.",
                         "The load really was there and I saw it. What I can't do is put a name to the culprit: no program stood out enough, and none of the situations I know looks like this one."),
            CosaFare = Loc.T("Se succede di nuovo, rifai il controllo mentre sta capitando: guardando più a lungo è molto più probabile individuarlo.",
                             "If it happens again, run the check while it's going on: watching for longer makes it much more likely to find it."),
            Dati = dati,
            NonHoPotutoGuardare = mancanti.Select(SegnaliMomento.InItaliano).ToList(),
            Fiducia = 0.50
        };
    }

    private static VerdettoMomento Insufficiente(FinestraOsservata f, List<string> mancanti, string frase)
    {
        var dati = new List<DatoMisurato>();
        if (f is not null)
        {
            dati.Add(new(Loc.T("Ho guardato per", "I watched for"), Sec(f.SecondiOsservati)));
            dati.Add(new(Loc.T("Quante volte ho controllato", "Times I checked"), f.Campioni.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        return new VerdettoMomento
        {
            Chiave = "misura-insufficiente",
            Tono = TonoMomento.NonSoDire,
            MisuraInsufficiente = true,
            Titolo = Loc.T("Non ho guardato abbastanza per risponderti", "I didn't watch long enough to answer you"),
            Frase = frase,
            CosaFare = Loc.T("Riprova e lasciami guardare per un minuto intero.",
                             "Try again and let me watch for a whole minute."),
            Dati = dati,
            NonHoPotutoGuardare = (mancanti ?? new List<string>()).Select(SegnaliMomento.InItaliano).ToList(),
            Fiducia = 0
        };
    }

    /// <summary>Se la finestra sa questo numero.</summary>
    public static bool Misurato(FinestraOsservata f, string segnale)
    {
        if (f is null) return false;
        switch (segnale)
        {
            // An empty process list counts as unmeasured, so rules needing processes do not run on
            // a window that read none.
            case "processi": return f.Processi is not null && f.Processi.Count > 0;
            case "cpu": return f.CpuMisurata;
            case "memoria": return f.RamMisurata;
            case "pressione-memoria": return f.PressioneMemoriaMisurata;
            case "disco-per-processo": return f.DiscoPerProcessoMisurato;
            case "disco-sistema": return f.DiscoSistemaMisurato;
            case "rete": return f.ReteMisurata;
            // Zero counts as unmeasured here, unlike the other signals that use -1, so a reading
            // of exactly 0 degrees is treated as missing.
            case "temperatura": return f.TemperaturaCpu > 0;
            case "tipo-disco": return !string.IsNullOrWhiteSpace(f.TipoDiscoSistema);
            case "accensione": return f.MinutiDaAccensione >= 0;
            // An unknown signal name reads as unmeasured, so a rule requiring a misspelled signal
            // never fires.
            default: return false;
        }
    }

    private static bool TutteMisurate(FinestraOsservata f, string[] richiede)
    {
        // A rule that requires nothing always runs.
        if (richiede is null) return true;
        foreach (var s in richiede)
            if (!Misurato(f, s)) return false;
        return true;
    }

    public static List<string> SegnaliMancanti(FinestraOsservata f)
        => new[] { "processi", "cpu", "memoria", "pressione-memoria", "disco-per-processo",
                   "disco-sistema", "rete", "temperatura", "tipo-disco", "accensione" }
           .Where(s => !Misurato(f, s)).ToList();

    private static double Fiducia(int peso, FinestraOsservata f, int quantiMancanti)
    {
        // Weight is clamped to 0..100 and scaled to 0..1. Example: weight 90, 4 missing signals
        // (−0.12), not elevated (−0.10), interrupted (−0.05) gives 0.63.
        var x = Math.Max(0, Math.Min(100, peso)) / 100.0;

        // Ogni misura che mi è mancata la tolgo, fino a un tetto; e non
        // scendo mai sotto un quarto.
        x -= Math.Min(0.20, quantiMancanti * 0.03);
        if (!f.Elevato) x -= 0.10;
        if (f.ProcessiNonLeggibili > 20) x -= 0.05;
        if (f.Interrotta) x -= 0.05;

        // The floor of 0.25 is applied before rounding and the 0.97 cap after, so a fired rule
        // always reports between 0.25 and 0.97.
        if (x < 0.25) x = 0.25;
        return Math.Min(FiduciaMassima, Math.Round(x, 2));
    }

    // --- Testo guardabile ---

    /// <summary>I dati, uno per riga, e poi quel che non ho potuto guardare.</summary>
    public static List<string> Righe(VerdettoMomento v)
    {
        var r = new List<string>();
        if (v is null) return r;
        foreach (var d in v.Dati ?? new())
            r.Add(RigaElenco.Valore(d.Etichetta, d.Valore));
        if (v.NonHoPotutoGuardare is not null && v.NonHoPotutoGuardare.Count > 0)
        {
            r.Add(Loc.T("Cose che non sono riuscito a guardare:", "Things I couldn't watch:"));
            foreach (var m in v.NonHoPotutoGuardare) r.Add(m);
        }
        return r;
    }

    /// <summary>
    /// Returns the first data line only; empty when there is none.
    /// </summary>
    public static string Fatto(VerdettoMomento v)
    {
        if (v is null || v.Dati is null || v.Dati.Count == 0) return "";
        var d = v.Dati[0];
        return d.Etichetta + ": " + d.Valore;
    }

    /// <summary>
    /// Invariant culture keeps the percent digits the same in either language.
    /// </summary>
    private static string Perc(double x) => Math.Round(x, 0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    private static string Sec(double s)
        => Loc.N((int)Math.Round(s, 0), "1 secondo", "{0} secondi", "1 second", "{0} seconds");
}

/// <summary>
/// Il nome che si legge contro il nome del processo: i frammenti da
/// cercare, la famiglia e il nome visibile.
/// </summary>
public sealed class VoceNome
{
    public string[] Frammenti = Array.Empty<string>();
    public string Famiglia = "";
    /// <summary>
    /// Se è data la funzione, il nome visibile segue la lingua del
    /// momento; altrimenti resta la stringa.
    /// </summary>
    private string _visibile = "";
    private Func<string>? _nelleDueLingue;
    /// <summary>
    /// Setting Visibile drops any language function, so a later plain string replaces a
    /// two-language name.
    /// </summary>
    public string Visibile { get => _nelleDueLingue is null ? _visibile : _nelleDueLingue(); set { _visibile = value ?? ""; _nelleDueLingue = null; } }

    /// <summary>
    /// The chained constructor sets Visibile first, which clears the function; the function is
    /// assigned only afterwards in this body, so it is kept.
    /// </summary>
    public VoceNome(string[] frammenti, string famiglia, System.Func<string> nelleDueLingue, string marca = "", bool descrive = false)
        : this(frammenti, famiglia, "", marca, descrive)
        => _nelleDueLingue = nelleDueLingue;

    public VoceNome(string[] frammenti, string famiglia, string visibile = "", string marca = "", bool descrive = false)
    {
        Frammenti = frammenti ?? Array.Empty<string>();
        Famiglia = famiglia;
        Visibile = visibile ?? "";
        Marca = marca ?? "";
        Descrive = descrive;
    }
    public string Marca = "";
    /// <summary>Se il processo dice, da solo, che cosa fa.</summary>
    public bool Descrive;
}
