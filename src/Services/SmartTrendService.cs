using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// L'analisi dell'andamento, separata dalla lettura della fotografia: si può
/// fare per intero senza hardware e senza file, ed è qui che vivono le
/// regole sulla durata e sulla temperatura.
/// </summary>
public static class SmartTrendService
{
    /// <summary>I contatori che annunciano un problema.</summary>
    static readonly int[] Osservati = new[] { 197, 5, 187, 198, 199 };

    /// <summary>Confronta fra loro le fotografie: disco per disco, contatore per contatore.</summary>
    public static AndamentoSmartReport Analizza(List<SmartPoint> storico)
    {
        var rapporto = new AndamentoSmartReport();
        // A null history counts as empty, and points with no date or disk are dropped, so the
        // grouping and date sorting below never see blank keys.
        var punti = (storico ?? new List<SmartPoint>())
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Date) && !string.IsNullOrWhiteSpace(p.Disk))
            .ToList();

        // Le date in formato ISO ordinano già da sole in ordine cronologico.
        var date = punti.Select(p => p.Date).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
        rapporto.Fotografie = date.Count;
        // A single date gives no span. Otherwise it is first to last date, for example 20 days
        // apart gives 20.
        rapporto.GiorniStorico = date.Count >= 2 ? Giorni(date[0], date[^1]) : 0;

        // Disk names differing only in letter case are merged into one history.
        foreach (var gruppo in punti.GroupBy(p => p.Disk, StringComparer.OrdinalIgnoreCase))
        {
            // Ordinal ordering is chronological only while dates stay in ISO form.
            var percorso = gruppo.OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
            rapporto.Dischi.Add(AnalizzaDisco(percorso));
        }

        // Prima i dischi in difficoltà vera, poi chi peggiora, poi i più movimentati.
        rapporto.Dischi = rapporto.Dischi
            .OrderByDescending(d => d.PreGuasto)
            .ThenByDescending(d => d.Peggiorati.Count(c => c.Gravita == "critical"))
            .ThenByDescending(d => d.Peggiorati.Count)
            .ToList();

        // The flattened list puts critical counters first, then the largest increase, across all
        // disks.
        rapporto.Peggioramenti = rapporto.Dischi.SelectMany(d => d.Peggiorati)
            .OrderBy(c => c.Gravita == "critical" ? 0 : 1)
            .ThenByDescending(c => c.Aumento)
            .ToList();

        // This must run last, because the sentence reads QualcosaPeggiora and StoricoUtile, which
        // depend on Dischi and Peggioramenti being final.
        rapporto.StatoDati = StatoDati(rapporto);
        return rapporto;
    }

    /// <summary>
    /// Tiene solo i dischi che ci sono ancora adesso, se la lettura attuale
    /// è attendibile. I dati raccolti restano sul disco: è la vista che
    /// distingue quello che c'è ora da quello che è stato in passato.
    /// </summary>
    public static AndamentoSmartReport SoloPresenti(AndamentoSmartReport r, System.Collections.Generic.ICollection<string> presenti)
    {
        // An empty set means the current reading is not reliable, so the report comes back
        // unfiltered. Otherwise the same instance is changed in place and returned.
        if (r is null || presenti is null || presenti.Count == 0) return r;
        var nomi = new System.Collections.Generic.HashSet<string>(presenti, System.StringComparer.OrdinalIgnoreCase);
        r.Dischi = r.Dischi.Where(d => nomi.Contains(d.Disco)).ToList();
        // This is rebuilt after filtering so counters of removed disks do not linger. It uses the
        // same order as Analizza.
        r.Peggioramenti = r.Dischi.SelectMany(d => d.Peggiorati)
            .OrderBy(c => c.Gravita == "critical" ? 0 : 1)
            .ThenByDescending(c => c.Aumento)
            .ToList();
        return r;
    }

    static AndamentoDisco AnalizzaDisco(List<SmartPoint> punti)
    {
        // Groups from GroupBy are never empty, so index 0 always exists.
        var primo = punti[0];
        var ultimo = punti[^1];
        var d = new AndamentoDisco
        {
            Disco = primo.Disk,
            Misure = punti.Count,
            PrimaMisura = primo.Date,
            UltimaMisura = ultimo.Date
        };
        // The latest non-blank model wins. If there is none, the disk name is used as the label.
        d.Etichetta = punti.Select(p => p.Model).LastOrDefault(m => !string.IsNullOrWhiteSpace(m)) ?? "";
        if (string.IsNullOrWhiteSpace(d.Etichetta)) d.Etichetta = d.Disco;

        d.GiorniOsservati = Giorni(primo.Date, ultimo.Date);
        d.StoricoCorto = d.GiorniOsservati < 7;
        d.OreAccensione = ultimo.PowerOnHours;
        d.UsuraSsd = ultimo.Wear;
        // Only the latest snapshot decides. A failure warning that appeared earlier and later went
        // away does not count.
        d.PreGuasto = ultimo.PredictFailure == true;
        if (d.PreGuasto) d.PreGuastoDal = PreGuastoDal(punti);

        // L'usura di un SSD cala col tempo. Il calo complessivo del percorso
        // è la cosa più utile da vedere: misura quanto si è consumata la
        // scrittura del disco nell'intervallo osservato.
        int? prima = punti.Select(p => p.Wear).FirstOrDefault(w => w.HasValue);
        // For example, wear 100 at first and 92 now loses 8 points. A rise is reported as 0, never
        // negative.
        if (prima.HasValue && d.UsuraSsd.HasValue)
            d.UsuraPersaPunti = prima.Value > d.UsuraSsd.Value ? prima.Value - d.UsuraSsd.Value : 0;

        var temperature = punti.Where(p => p.TemperatureC.HasValue).Select(p => p.TemperatureC!.Value).ToList();
        if (temperature.Count > 0)
        {
            d.TemperaturaMassimaC = temperature.Max();
            // Math.Round rounds halves to even: readings of 40 and 41 average 40.5 and give 40.
            d.TemperaturaMediaC = (int)Math.Round(temperature.Average());
        }

        foreach (var attributo in Osservati)
        {
            var c = Confronta(punti, attributo);
            if (c != null) d.Peggiorati.Add(c);
        }
        // OrderBy is stable, so within the same severity the order of Osservati is kept.
        d.Peggiorati = d.Peggiorati.OrderBy(c => c.Gravita == "critical" ? 0 : 1).ToList();
        return d;
    }

    /// <summary>
    /// Prende in considerazione solo i cammini in cui il contatore esisteva
    /// già, poi applica la regola condivisa: si parte dal minimo raggiunto
    /// in passato (mai da zero), e niente confronti fra modelli diversi.
    /// Salire un po' dopo un riallineamento non è peggioramento.
    /// </summary>
    static ContatoreInAumento? Confronta(List<SmartPoint> punti, int attributo)
    {
        // Only snapshots that report this counter are compared, and at least two are needed.
        var dove = punti.Where(p => Valore(p, attributo) is not null).ToList();
        if (dove.Count < 2) return null;

        var riferimento = GiudizioContatori.Riferimento(dove, p => Valore(p, attributo));
        if (riferimento is null) return null;
        var prima = riferimento.Value.Valore;
        // This is the latest snapshot that has the counter, which may be older than the disk's
        // latest snapshot.
        long adesso = Valore(dove[^1], attributo)!.Value;
        // An equal or lower value is not a worsening.
        if (adesso <= prima) return null;

        // The reference date is formatted as ISO so Giorni parses it the same way as the stored
        // dates.
        int giorni = Giorni(riferimento.Value.Data.ToString("yyyy-MM-dd"), dove[^1].Date);
        var c = new ContatoreInAumento
        {
            Attributo = attributo,
            Nome = Nome(attributo),
            Prima = prima,
            Adesso = adesso,
            Giorni = giorni,
            Gravita = GiudizioContatori.Stato(attributo, adesso, inAumento: true)
        };
        c.Testo = Loc.T("{0} (attributo SMART {1}): erano {2}, oggi sono {3}.",
                        "{0} (SMART attribute {1}): they were {2}, today they are {3}.",
                        c.Nome, attributo, prima, adesso)
                  + (giorni > 0
                      ? " " + Loc.N(giorni,
                            "Aumento misurato in 1 giorno di osservazione.",
                            "Aumento misurato in {0} giorni di osservazione.",
                            "Increase measured over 1 day of observation.",
                            "Increase measured over {0} days of observation.")
                      : "");
        // Attribute 199 gets cable advice. Every other watched counter gets the copy-your-data
        // advice.
        c.Azione = attributo == 199
            ? Loc.T("Questo contatore parla del collegamento, non del disco: conviene controllare o sostituire il cavo dati prima di pensare a un guasto.",
                    "This counter is about the connection, not the drive: check or replace the data cable before assuming a failure.")
            : Loc.T("Conviene copiare subito i dati importanti: è un contatore che sta salendo, ed è il segnale che precede più spesso una perdita di dati.",
                    "Copy your important data right away: this counter is rising, and it's the signal that most often comes before data loss.");
        return c;
    }

    /// <summary>Da quando in qua la fotografia dice che il guasto è nell'aria.</summary>
    static string PreGuastoDal(List<SmartPoint> punti)
    {
        string dal = "";
        // This walks back from the latest snapshot and stops at the first one not reporting true,
        // whether false or unknown. For false, true, true it returns the second date.
        for (int i = punti.Count - 1; i >= 0; i--)
        {
            if (punti[i].PredictFailure != true) break;
            dal = punti[i].Date;
        }
        return dal;
    }

    static long? Valore(SmartPoint p, int attributo) => attributo switch
    {
        197 => p.Pending,
        5 => p.Reallocated,
        187 => p.Uncorrectable,
        198 => p.Offline,
        199 => p.Crc,
        _ => null
    };

    static string Nome(int attributo) => attributo switch
    {
        197 => Loc.T("Settori instabili in attesa", "Current pending sectors"),
        5 => Loc.T("Settori riallocati", "Reallocated sectors"),
        187 => Loc.T("Errori non correggibili", "Uncorrectable errors"),
        198 => Loc.T("Settori non leggibili", "Offline uncorrectable sectors"),
        199 => Loc.T("Errori sul cavo dati (CRC)", "Data cable errors (CRC)"),
        _ => Loc.T("Attributo {0}", "Attribute {0}", attributo)
    };

    /// <summary>Giorni tra due date in formato ISO; 0 se una delle due non si legge.</summary>
    static int Giorni(string da, string a)
    {
        // An unreadable date gives 0, and a reversed pair is clamped to 0 instead of going
        // negative.
        if (DateTime.TryParse(da, out var start) && DateTime.TryParse(a, out var end))
            return Math.Max(0, (int)(end.Date - start.Date).TotalDays);
        return 0;
    }

    static string StatoDati(AndamentoSmartReport r)
    {
        if (r.Dischi.Count == 0)
            return Loc.T("Non c’è ancora nessuna fotografia dei dischi: o i dischi non espongono i dati SMART a Windows "
                       + "(capita spesso con NVMe e RAID), oppure è il primo avvio e la prima fotografia deve ancora essere scritta.",
                         "There are no drive snapshots yet: either the drives don't expose SMART data to Windows "
                       + "(common with NVMe and RAID), or this is the first run and the first snapshot has yet to be written.");
        // A worsening is reported before the history-length check, so even a short history shows
        // it.
        if (r.QualcosaPeggiora)
            return Loc.N(r.GiorniStorico,
                "Confronto su 1 giorno di fotografie raccolte su questo computer.",
                "Confronto su {0} giorni di fotografie raccolte su questo computer.",
                "Compared over 1 day of snapshots collected on this computer.",
                "Compared over {0} days of snapshots collected on this computer.");
        if (!r.StoricoUtile)
            return Loc.N(r.GiorniStorico,
                "Storico ancora in raccolta (1 giorno su {1}): finora nessun contatore è aumentato, "
              + "ma il periodo osservato non basta ancora per dire che i dischi sono stabili.",
                "Storico ancora in raccolta ({0} giorni su {1}): finora nessun contatore è aumentato, "
              + "ma il periodo osservato non basta ancora per dire che i dischi sono stabili.",
                "Still building history (1 of {1} days): so far no counter has increased, "
              + "but the observed period isn't long enough yet to call the drives stable.",
                "Still building history ({0} of {1} days): so far no counter has increased, "
              + "but the observed period isn't long enough yet to call the drives stable.",
                7);
        return Loc.N(r.GiorniStorico,
            "Nessun contatore in aumento nell'ultimo giorno osservato su questo computer.",
            "Nessun contatore in aumento negli ultimi {0} giorni osservati su questo computer.",
            "No counter has increased over the last day observed on this computer.",
            "No counter has increased over the last {0} days observed on this computer.");
    }
}
