using System;
using System.Collections.Generic;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

public sealed class FattiBatteria
{
    /// <summary>
    /// Falso quando il computer legge la batteria e risponde con un errore: "non si è potuta leggere" e
    /// "non c'è batteria" non vogliono dire la stessa cosa, e una batteria che non si è riuscita a misurare non
    /// è una che sta bene.
    /// </summary>
    public bool Letti { get; set; } = true;
    public bool Presente { get; set; }
    /// <summary>Su batteria adesso; falso se è attaccato alla corrente.</summary>
    public bool SuBatteria { get; set; }
    /// <summary>Percentuale adesso; -1 se ignota.</summary>
    public int CaricaPercento { get; set; } = -1;
    /// <summary>Autonomia stimata da Windows, in minuti; -1 se ignota.</summary>
    public int MinutiResidui { get; set; } = -1;
    /// <summary>Prosciugamento in milliwatt; -1 se ignoto.</summary>
    public int ScaricoMilliwatt { get; set; } = -1;
    /// <summary>Capacità piena attuale sulla capacità di progetto, in percento; -1 se ignota.</summary>
    public double SalutePercento { get; set; } = -1;
    public int Cicli { get; set; } = -1;
    public long DesignMwh { get; set; } = -1;
    public long PienaMwh { get; set; } = -1;
    /// <summary>Il processo che consuma più processore adesso, a batteria; vuoto se nessuno spicca.</summary>
    public string Divoratore { get; set; } = "";
    public double DivoratoreCpu { get; set; }
    /// <summary>Perché non riesce a dirci la salute, quando non riesce; vuoto altrimenti.</summary>
    public string MotivoAssenza { get; set; } = "";
}

public sealed class DiagnosiBatteria : DiagnosiGuaio
{
    public FattiBatteria Fatti { get; set; } = new FattiBatteria();
}

/// <summary>
/// Cura della batteria: in questa fase nessuna riparazione.
///
/// La batteria che scende non si riaggiusta: l'usura è chimica e reale, e nessun
/// programma può promettere il contrario. Quello che si può dire onestamente è meno:
/// quanto reggeva un tempo e quanto regge adesso, cosa la consuma, e quando vale la
/// pena guardare il rapporto vero della batteria, quello di Windows.
/// </summary>
public sealed class DottoreBatteria
{
    public const double SaluteDaGuardare = 80;
    public const double SaluteInDifficolta = 60;
    public const int CaricaBassa = 15;
    /// <summary>Sotto questa percentuale di processore un processo non si nomina: a batteria fanno lo stesso i servizi.</summary>
    public const double CpuPerAccusare = 20;

    private readonly IMondoBatteria _mondo;
    private readonly string _cartellaRapporti;

    public DottoreBatteria(IMondoBatteria mondo)
        : this(mondo, CureDati.Percorso("ripristini")) { }

    public DottoreBatteria(IMondoBatteria mondo, string cartellaRapporti)
    {
        _mondo = mondo;
        _cartellaRapporti = cartellaRapporti;
    }

    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    public DiagnosiBatteria Rileva()
    {
        FattiBatteria fatti;
        try
        {
            fatti = _mondo.Leggi() ?? new FattiBatteria { Letti = false };
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-batteria", "lettura non riuscita: " + ex.Message);
            fatti = new FattiBatteria { Letti = false };
        }
        return Valuta(fatti);
    }

    public static DiagnosiBatteria Valuta(FattiBatteria f)
    {
        // Unlike the startup doctor there is no null guard: f must not be null.
        var d = new DiagnosiBatteria { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("La batteria non si è potuta leggere.", "The battery couldn't be read.");
            return d;
        }
        var segnali = d.Segnali;

        // "No battery" is returned before any other check, so charge and CPU fields are ignored on
        // machines without one.
        if (!f.Presente)
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "nessuna-batteria",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Nessuna batteria rilevata", "No battery detected"),
                Dettaglio = Loc.T("Windows non vede una batteria: di solito è un computer fisso. Su un portatile con la batteria staccata o guasta questa riga compare lo stesso: in quel caso il rapporto della batteria di Windows lo indica.", "Windows sees no battery: usually it's a desktop computer. On a laptop with the battery detached or dead this line appears all the same: in that case the Windows battery report shows it."),
            });
            d.Gravita = GravitaGuaio.Nessuna;
            d.NonPresente = true;
            d.Spiegazione = Loc.T("Questo computer non ha una batteria: niente da controllare.", "This computer has no battery: nothing to check.");
            return d;
        }

        // Sotto soglia o no, il valore si dice: senza il numero la riga diceva a metà quanto è grave.
        if (f.SalutePercento >= 0)
        {
            // Health below 80 needs checking and below 60 means worn out; for example 72% gives
            // DaGuardare, 55% gives InDifficolta, and 80% exactly counts as good.
            if (f.SalutePercento < SaluteDaGuardare)
                segnali.Add(new SegnaleGuaio
            {
                Codice = "salute",
                Gravita = f.SalutePercento < SaluteInDifficolta
                    ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = Loc.T("La batteria conserva il {0}% della capacità originale",
                    "The battery retains {0}% of its original capacity", (int)Math.Round(f.SalutePercento)),
                Dettaglio = Capacita(f) + Loc.T(" È usura fisica: nessun programma la recupera. Sotto il {1}% si nota; sotto il {2}% conviene sostituirla. I cicli di carica{0} dicono quanto ha lavorato.", " It's physical wear: no program recovers it. Under {1}% it shows; under {2}% it is worth replacing. The charge cycles{0} say how much it has worked.",
                    f.Cicli >= 0 ? $" ({f.Cicli})" : "", 80, 60),
            });
            else segnali.Add(new SegnaleGuaio
            {
                Codice = "salute-buona",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("La batteria conserva il {0}% della capacità originale", "The battery retains {0}% of its original capacity",
                    (int)Math.Round(f.SalutePercento)),
                Dettaglio = Capacita(f) + (f.Cicli >= 0 ? Loc.N(f.Cicli, " 1 ciclo di carica.", " {0} cicli di carica.", " 1 charge cycle.", " {0} charge cycles.") : ""),
            });
        }
        else if (f.MotivoAssenza.Length > 0)
        {
            // The "can't read" row appears only when a reason was given; unknown health with no
            // reason adds no row.
            segnali.Add(new SegnaleGuaio
            {
                Codice = "salute-non-letta",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("La salute della batteria non si legge da qui", "Battery health can't be read from here"),
                Dettaglio = f.MotivoAssenza + " " + Loc.T("Il rapporto della batteria di Windows la riporta quasi sempre: il pulsante qui sotto lo salva e lo apre.",
                    "The Windows battery report almost always has it: the button below saves and opens it."),
            });
        }

        // Divoratore is expected to be filled only above CpuPerAccusare while on battery; this
        // code just checks that the name isn't empty.
        if (f.Divoratore.Length > 0)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "divoratore",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("{0} usa il {1}% del processore a batteria", "{0} uses {1}% of the processor on battery", f.Divoratore,
                    (int)Math.Round(f.DivoratoreCpu)),
                Dettaglio = Loc.T("Adesso, mentre il computer va a batteria, è questo programma a consumarla. Se non sta facendo un lavoro che serve, chiuderlo la fa durare di più: si fa dalla pagina “Avvio e processi”, per nome.", "Right now, while the computer runs on battery, this program is using it up. If it isn't doing needed work, closing it makes it last longer: you can do it from the “Startup and processes” page, by name."),
            });

        // Low charge is reported only on battery and with a known percentage from 0 to 15
        // inclusive; it stays informational and never raises the severity.
        if (f.SuBatteria && f.CaricaPercento >= 0 && f.CaricaPercento <= CaricaBassa)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "carica-bassa",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = f.MinutiResidui > 0
                    ? Loc.T("Batteria al {0}%: circa {1} di autonomia", "Battery at {0}%: about {1} left", f.CaricaPercento,
                        DurataInParole.Minuti(f.MinutiResidui))
                    : Loc.T("Batteria al {0}%", "Battery at {0}%", f.CaricaPercento),
                Dettaglio = Loc.T("Stima di Windows sul consumo di adesso: cambia con quello che si fa.", "Windows estimate on current consumption: it changes with what is being done."),
            });

        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        d.Spiegazione = Spiega(d);
        return d;
    }

    private static string Capacita(FattiBatteria f) =>
        f.DesignMwh > 0 && f.PienaMwh > 0
            ? Loc.T("Capacità piena adesso {0} mWh, in origine {1} mWh.", "Full capacity now {0} mWh, originally {1} mWh.", f.PienaMwh, f.DesignMwh)
            : "";

    private static string Spiega(DiagnosiBatteria d)
    {
        var f = d.Fatti;
        var stato = f.SuBatteria
            ? Loc.T("va a batteria ({0}%)", "runs on battery ({0}%)", f.CaricaPercento)
            : Loc.T("è collegato alla corrente", "is plugged in");
        // Severity Nessuna can still come with informational rows (low charge, no health reading),
        // and the summary is the all-clear either way.
        if (d.Gravita == GravitaGuaio.Nessuna)
            return f.SalutePercento >= 0
                ? Loc.T("La batteria è OK: conserva il {0}% della capacità originale, e adesso il computer {1}.", "The battery is OK: it retains {0}% of its original capacity, and right now the computer {1}.",
                    (int)Math.Round(f.SalutePercento), stato)
                : Loc.T("Nessun problema rilevato sulla batteria; adesso il computer {0}. La salute si legge dal rapporto di Windows.", "No battery issues detected; right now the computer {0}. Battery health comes from the Windows report.", stato);

        var righe = new List<string>
        {
            d.InDifficolta ? Loc.T("La batteria è consumata.", "The battery is worn out.")
                           : Loc.T("La batteria funziona, ma c'è qualcosa da controllare.", "The battery works, but there is something to check."),
        };
        righe.Add(Loc.T("Qui non si ripara niente, di proposito: l'usura è fisica e le impostazioni di risparmio sono una scelta. Il rapporto della batteria di Windows dà la storia completa (capacità nel tempo, cicli, stime).", "Nothing is repaired here, on purpose: wear is physical and power-saving settings are a choice. The Windows battery report gives the full story (capacity over time, cycles, estimates)."));
        return string.Join(" ", righe);
    }

    /// <summary>
    /// Salva il rapporto della batteria scritto da Windows e lo apre. È l'unica "cura" di questo dottore, ed è
    /// volutamente solo questa: non modifica né diagnostica niente, chiede al sistema e mostra la risposta.
    /// </summary>
    public EsitoRiparazioneGuaio SalvaRapporto(Action<string>? avanzamento = null)
    {
        var esito = new EsitoRiparazioneGuaio();
        // The progress callback belongs to the caller; an exception there is swallowed so it can't
        // stop the report.
        try { avanzamento?.Invoke(Loc.T("Richiesta del rapporto della batteria a Windows…", "Asking Windows for the battery report…")); }
        catch { }
        // The timestamp to the second gives each report its own file name; two saves in the same
        // second would use the same path.
        var percorso = Path.Combine(_cartellaRapporti,
            $"batteria-{DateTime.Now:yyyyMMdd-HHmmss}.html");
        var ok = false;
        var detta = "";
        try
        {
            // A failure creating the folder or saving ends up in detta and the unsuccessful
            // result; nothing throws to the caller.
            Directory.CreateDirectory(_cartellaRapporti);
            ok = _mondo.SalvaRapporto(percorso, out detta);
        }
        catch (Exception ex) { detta = ex.Message; }
        esito.Riuscita = ok;
        if (ok)
        {
            // Failing to open the file doesn't undo success: the report is already saved and its
            // path is given in the text.
            try { _mondo.Apri(percorso); }
            catch (Exception ex) { Log.Warn("dottore-batteria", "apertura: " + ex.Message); }
            esito.Testo = Loc.T("Rapporto salvato in {0} e aperto nel browser. Niente è cambiato: il rapporto legge soltanto i dati di Windows.", "Report saved in {0} and opened in the browser. Nothing changed: the report only reads data from Windows.", percorso);
        }
        else
            esito.Testo = Loc.T("Il rapporto non si è potuto creare ({0}). Niente è stato toccato.", "The report couldn't be created ({0}). Nothing was touched.", detta);
        // Stored for both success and failure, so UltimaRiparazione always holds the latest
        // attempt.
        UltimaRiparazione = esito;
        if (!ok) Log.Warn("dottore-batteria", esito.Testo);
        return esito;
    }
}
