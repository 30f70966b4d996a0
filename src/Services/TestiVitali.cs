using System;
using static BraleTra.Helpers.Loc;

namespace BraleTra.Services;

/// <summary>
/// Le frasi e le cifre CAMBIANO col tempo. Quanti programmi partono da solo,
/// quanti errori negli ultimi sette giorni, quale memoria e quanto e'
/// occupata: tutto misurato adesso, sul computer di chi guarda, non inventato.
/// </summary>
public static class TestiVitali
{
    public const string NonLetto = "-";
    public const string NonDisponibile = "n/d";

    /// <summary>
    /// Sotto questa soglia un banco di memoria non e' un vero banco: il BIOS a
    /// volte lo segnala a 1024 KB, e allora mostrarlo dice "1 MB" su un computer
    /// che ha 16 GB - un dato sbagliato che sembra giusto.
    /// </summary>
    public const double BancoMinimoGb = 1.0 / 1024; // 1024 KB, in GB

    /// <summary>
    /// Le sue frasi ("Quanti partono da solo", "programmi partono con Windows")
    /// dicono il quanto: senza, su un solo programma che parte sembra dire la
    /// stessa cosa di quando ce n'e' piu' di uno.
    /// </summary>
    public static (string cifra, string nota) Avvio(int quanti)
    {
        // A negative count means the source could not be read, not that there are none; it shows
        // "-" so it is never mistaken for zero.
        if (quanti < 0) return (NonLetto, T("elenco non leggibile", "list not readable"));
        if (quanti == 0) return ("0", T("niente parte da solo", "nothing starts on its own"));
        if (quanti == 1) return ("1", T("parte con Windows", "starts with Windows"));
        return (quanti.ToString(), T("partono con Windows", "start with Windows"));
    }

    /// <summary>Su "1 programma" non si scrive mai "programmi": sembra un errore.</summary>
    public static string UnitaProgrammi(string cifra)
    {
        // Anything that is not a non-negative integer, such as "-" or "n/d", gets no unit word at
        // all.
        if (!int.TryParse(cifra, out var n) || n < 0) return "";
        return n == 1 ? T("programma", "program") : T("programmi", "programs");
    }

    /// <summary>
    /// Gli errori di Windows SONO un conteggio: "1 volta negli ultimi 7 giorni"
    /// al singolare, "volte" dal secondo in su. Torna cifra e parola insieme.
    /// </summary>
    public static (string cifra, string nota) Errori(int quanti)
    {
        if (quanti < 0) return (NonLetto, T("registro non leggibile", "log not readable"));
        var da = DaQuandoSiContano();
        if (da != null)
            return (quanti.ToString(), quanti == 1
                ? T("volta {0}", "time {0}", da)
                : T("volte {0}", "times {0}", da));
        return (quanti.ToString(), quanti == 1
            ? T("volta negli ultimi 7 giorni", "time in the last 7 days")
            : T("volte negli ultimi 7 giorni", "times in the last 7 days"));
    }

    /// <summary>
    /// Se gli errori si contano da meno di 7 giorni, il periodo vero ("dal 03/06
    /// alle 14:20"); altrimenti null, e vale "negli ultimi 7 giorni".
    /// </summary>
    internal static string? PeriodoDegliErrori(DateTime? da, DateTime adesso)
    {
        // Only a start newer than seven days ago replaces the fixed wording; a start exactly seven
        // days back, or older, keeps "in the last 7 days".
        if (da == null || da.Value <= adesso.AddDays(-7)) return null;
        return T("dal {0} alle {1}", "since {0} at {1}",
            da.Value.ToString(FormatoData("dd/MM"), CulturaDelleDate),
            da.Value.ToString(FormatoData("HH:mm"), CulturaDelleDate));
    }

    private static string? DaQuandoSiContano()
    {
        // Any failure reading the baseline falls back to null, so callers use the seven-day
        // wording instead of throwing.
        try { return PeriodoDegliErrori(LineaDiBaseErrori.Da, DateTime.Now); }
        catch { return null; }
    }

    /// <summary>
    /// Errori descritti in modo volutamente non precisissimo.
    /// </summary>
    public static string ErroriInSetteGiorni(int quanti)
    {
        // Negative means unreadable; it gets its own phrase rather than a count.
        if (quanti < 0) return T("non disponibile", "not available");
        var da = DaQuandoSiContano();
        if (da != null)
            return quanti switch
            {
                1 => T("1 volta {0}", "once {0}", da),
                0 => T("nessun errore {0}", "no errors {0}", da),
                _ => T("{0} volte {1}", "{0} times {1}", quanti, da)
            };
        if (quanti == 0) return T("nessun errore in 7 giorni", "no errors in 7 days");
        return quanti == 1
            ? T("1 volta in 7 giorni", "once in 7 days")
            : T("{0} volte in 7 giorni", "{0} times in 7 days", quanti);
    }

    /// <summary>
    /// L'etichetta TIENE conto del numero: "volta" al singolare, "volte" dal
    /// secondo in su, e senza numero a zero.
    /// </summary>
    public static string EtichettaErrori(int quanti)
    {
        // At zero the label carries no number and no singular or plural word, only the period.
        if (quanti == 0)
        {
            var da0 = DaQuandoSiContano();
            return da0 == null
                ? T("errori di Windows da controllare in 7 giorni", "Windows errors to look at in 7 days")
                : T("errori di Windows da controllare {0}", "Windows errors to look at {0}", da0);
        }
        var da = DaQuandoSiContano();
        if (da == null)
            return quanti == 1
                ? T("volta in 7 giorni, errori di Windows da controllare", "time in 7 days, Windows errors to look at")
                : T("volte in 7 giorni, errori di Windows da controllare", "times in 7 days, Windows errors to look at");
        return quanti == 1
            ? T("volta {0}, errori di Windows da controllare", "time {0}, Windows errors to look at", da)
            : T("volte {0}, errori di Windows da controllare", "times {0}, Windows errors to look at", da);
    }
    /// <summary>
    /// Errori di Windows descritti in modo volutamente non preciso.
    /// Questa e' la frase giusta da usare in panoramica e nei messaggi.
    /// </summary>
    public static string ErroriDaControllareInSetteGiorni(int quanti)
    {
        if (quanti < 0) return T("non disponibile", "not available");
        var da = DaQuandoSiContano();
        if (da != null)
            return quanti switch
            {
                1 => T("1 volta {0}, da controllare", "once {0}, to look at", da),
                0 => T("nessun errore da controllare {0}", "no errors to look at {0}", da),
                _ => T("{0} volte {1}, da controllare", "{0} times {1}, to look at", quanti, da)
            };
        if (quanti == 0) return T("nessun errore da controllare in 7 giorni", "no errors to look at in 7 days");
        return quanti == 1
            ? T("1 volta in 7 giorni, da controllare", "once in 7 days, to look at")
            : T("{0} volte in 7 giorni, da controllare", "{0} times in 7 days, to look at", quanti);
    }
    /// <summary>Gli errori di Windows sono un conteggio nel periodo: torna cifra
    /// e parola insieme.</summary>
    public static (string cifra, string nota) ErroriDaControllare(int quanti)
    {
        if (quanti < 0) return (NonLetto, T("registro non leggibile", "log not readable"));
        var da = DaQuandoSiContano();
        if (da != null)
            return (quanti.ToString(), quanti == 1
                ? T("volta {0}, da controllare", "time {0}, to look at", da)
                : T("volte {0}, da controllare", "times {0}, to look at", da));
        return (quanti.ToString(), quanti == 1
            ? T("volta negli ultimi 7 giorni, da controllare", "time in the last 7 days, to look at")
            : T("volte negli ultimi 7 giorni, da controllare", "times in the last 7 days, to look at"));
    }
    /// <summary>
    /// "Nessun errore di Windows da controllare": a zero e' l'andamento buono, non
    /// un avviso da dare a chi legge la panoramica.
    /// </summary>
    public static string FraseErroriInSetteGiorni(int quanti, bool almeno = false)
    {
        // Zero and negative counts both read as "no errors" here, unlike the other error
        // phrasings, which treat negative as unreadable.
        var da = DaQuandoSiContano();
        if (da != null)
        {
            if (quanti <= 0) return T("Nessun errore di Windows da controllare {0}", "No Windows errors to look at {0}", da);
            // With almeno set, even a count of 1 becomes "at least 1 times", because the real
            // count may be higher.
            if (quanti == 1 && !almeno) return T("Windows ha registrato un errore da controllare {0}", "Windows logged one error to look at {0}", da);
            var numeroConPeriodo = almeno
                ? T("almeno {0}", "at least {0}", Cervello.Numeri.Intero(quanti))
                : Cervello.Numeri.Intero(quanti);
            return T("Windows ha registrato errori da controllare {0} volte {1}", "Windows logged errors to look at {0} times {1}", numeroConPeriodo, da);
        }
        if (quanti <= 0) return T("Nessun errore di Windows da controllare negli ultimi 7 giorni", "No Windows errors to look at in the last 7 days");
        var numero = almeno
            ? T("almeno {0}", "at least {0}", Cervello.Numeri.Intero(quanti))
            : Cervello.Numeri.Intero(quanti);
        return quanti == 1 && !almeno
            ? T("Windows ha registrato un errore da controllare negli ultimi 7 giorni", "Windows logged one error to look at in the last 7 days")
            : T("Windows ha registrato errori da controllare {0} volte negli ultimi 7 giorni", "Windows logged errors to look at {0} times in the last 7 days", numero);
    }

    /// <summary>
    /// "Aggiornamenti di Windows" come CONTEGGIO da installare, non come data
    /// dell'ultimo: chi usa Windows chiede quanti aggiornamenti gli restano, non
    /// quando l'ultimo e' andato bene. Sotto zero non si dice mai "in attesa".
    /// </summary>
    public static string AggiornamentiWindows(int quanti)
    {
        if (quanti < 0) return T("non disponibile", "not available");
        // At zero, a PC out of support is told only that nothing is waiting, never that Windows is
        // up to date.
        if (quanti == 0)
            return BraleTra.Services.Risoluzioni.DottoreSicurezzaWindows.QuestoPcFuoriSupporto(DateTime.Now)
                ? T("Nessun aggiornamento in attesa", "No updates waiting")
                : T("Windows è aggiornato", "Windows is up to date");
        return quanti + " " + EtichettaAggiornamentiWindows(quanti);
    }
    /// <summary>Il breve del titolo e delle etichette basse.</summary>
    public static string BreveAggiornamenti() => T("Da installare", "To install");
    /// <summary>L'etichetta accanto al numero: al singolare per uno.</summary>
    public static string EtichettaAggiornamentiWindows(int quanti)
        => quanti == 1 ? T("aggiornamento di Windows da installare", "Windows update to install")
                       : T("aggiornamenti di Windows da installare", "Windows updates to install");

    public static string PuntiDiRipristino(int quanti)
    {
        if (quanti < 0) return T("non leggibile", "not readable");
        if (quanti == 0) return T("nessun punto", "no points");
        return quanti == 1 ? T("1 punto di ripristino", "1 restore point")
                           : T("{0} punti di ripristino", "{0} restore points", quanti);
    }

    /// <summary>
    /// "1 da sistemare e 1 da controllare in Problemi e soluzioni". Unisce i due
    /// conteggi: quello da sistemare e quello che va guardato sono due cose
    /// diverse. Vuota a zero di entrambi.
    /// </summary>
    public static string RigaDeiGuai(int daSistemare, int daGuardare)
    {
        var parti = new System.Collections.Generic.List<string>();
        // Each part is added only when its count is at least 1, so zero or negative counts leave
        // it out; with both out the line is empty.
        if (daSistemare == 1) parti.Add(T("1 da sistemare", "1 needs fixing"));
        else if (daSistemare > 1) parti.Add(T("{0} da sistemare", "{0} need fixing", daSistemare));
        if (daGuardare == 1) parti.Add(ParoleDegliStati.ConteggioDaControllare(1));
        else if (daGuardare > 1) parti.Add(ParoleDegliStati.ConteggioDaControllare(daGuardare));
        if (parti.Count == 0) return "";
        // At most two parts exist, so one "and" joins them; no list punctuation is needed.
        var elenco = parti.Count == 1 ? parti[0] : T("{0} e {1}", "{0} and {1}", parti[0], parti[1]);
        return T("{0} in Problemi e soluzioni", "{0} in Problems and solutions", elenco);
    }

    /// <summary>La data dell'ultima copia, o che non ce n'e' ancora una.</summary>
    public static string NotaBackup(string quando)
        => string.IsNullOrWhiteSpace(quando) ? T("nessuna copia finora", "no copy so far") : T("ultima copia: {0}", "last copy: {0}", quando);

    public static string MemoriaTotale(double totalGb)
        => totalGb.ToString("0.0", Helpers.Loc.CulturaDeiNumeri) + " GB";

    /// <summary>
    /// Un numero di GB: da 10 in su una cifra intera e' gia' chiara, sotto si
    /// arrotonda a 0,1.
    /// </summary>
    public static string NumeroGb(double gb, System.IFormatProvider? cultura = null)
    {
        cultura ??= Helpers.Loc.CulturaDeiNumeri;
        // Example: 12.46 gives "12", 3.46 gives "3.5", 3.04 gives "3"; the "0.#" format drops a
        // trailing zero.
        return Math.Abs(gb) >= 10
            ? Math.Round(gb, 0, MidpointRounding.AwayFromZero).ToString("0", cultura)
            : Math.Round(gb, 1, MidpointRounding.AwayFromZero).ToString("0.#", cultura);
    }

    /// <summary>
    /// Un numero di GB con la sua unita': sotto 1 GB diventa MB, non un decimale
    /// di piu'. "0,0 GB" sarebbe stato un errore contro i file veri.
    /// </summary>
    public static string Gb(double gb, System.IFormatProvider? cultura = null)
    {
        // Exactly zero stays "0 GB". Example: 0.5 GB becomes "512 MB"; 0.00004 GB rounds to "0" MB
        // and shows "< 0.1 MB" instead.
        if (gb != 0 && Math.Abs(gb) < 1)
        {
            var mb = NumeroGb(gb * 1024, cultura);
            return (mb == "0" ? "< " + 0.1.ToString("0.#", cultura ?? Helpers.Loc.CulturaDeiNumeri) : mb) + " MB";
        }
        return NumeroGb(gb, cultura) + " GB";
    }

    public static string MemoriaUsata(double usedGb, double totalGb)
        => usedGb.ToString("0.0", Helpers.Loc.CulturaDeiNumeri)
           + " " + T("di", "of") + " " + MemoriaTotale(totalGb);

    public static string DettaglioMemoria(double percento, double totalGb, bool mediaDelGiorno)
    {
        var valore = percento.ToString("0", Helpers.Loc.CulturaDeiNumeri) + "%";
        return mediaDelGiorno
            ? T("{0} in media oggi, su {1}", "{0} average today, of {1}", valore, MemoriaTotale(totalGb))
            : T("{0} in uso, su {1}", "{0} in use, of {1}", valore, MemoriaTotale(totalGb));
    }

    /// <summary>
    /// Il motivo di una voce a punteggio, accanto al fatto: "toglie 1 punto" DA
    /// SOLO non dice nulla a chi non sa cosa misura quella voce.
    /// </summary>
    public static string MotivoDellaVoce(string area) => (area ?? "").ToLowerInvariant() switch
    {
        "spazio" => T("quanto spazio libero resta sul disco", "how much free space is left"),
        "disco" => T("i segnali di usura letti dal disco", "wear signals read from the disk"),
        "memoria" => T("quanta ne occupano i programmi aperti", "how much open programs use"),
        "temperatura" => T("quanto scalda il processore", "how hot the processor runs"),
        "pulizia" => T("i file inutili che si accumulano", "useless files piling up"),
        "avvio" => T("quanti programmi partono con Windows", "how many programs start with Windows"),
        "errori" => T("gli errori che Windows registra", "errors Windows records"),
        _ => "",
    };

    /// <summary>L'impatto di una voce dritto in frase, col suo motivo.</summary>
    public static string ImpattoDellaVoce(int puntiTolti, int puntiMax, string area)
    {
        var fatto = puntiTolti > 0
            ? N(puntiTolti, "toglie 1 punto su {1}", "toglie {0} punti su {1}",
                "costs 1 point out of {1}", "costs {0} points out of {1}", puntiMax)
            : T("non toglie punti", "costs no points");
        var perche = MotivoDellaVoce(area);
        return perche.Length == 0 ? fatto : fatto + " · " + perche;
    }

    /// <summary>Frequenza come si legge in un libretto: "2,80 GHz".</summary>
    public static string Frequenza(double? mhz)
    {
        // Readings under 100 MHz are taken as unread. Example: 2800 MHz gives "2.80 GHz".
        if (mhz == null || mhz.Value < 100) return NonDisponibile;
        return (mhz.Value / 1000).ToString("0.00", Helpers.Loc.CulturaDeiNumeri) + " GHz";
    }

    /// <summary>
    /// Quanti punti di ripristino sono stati trovati e di quando e' il piu' nuovo.
    /// </summary>
    public static string PuntiTrovati(int quanti, string quando)
        => quanti == 1
            ? T("1 punto di ripristino trovato. È del {0}.", "1 restore point found. It's from {0}.", quando)
            : T("{0} punti di ripristino trovati. Il più recente è del {1}.", "{0} restore points found. The most recent is from {1}.", quanti, quando);

    /// <summary>
    /// "19 GB" separato in cifra e unita', per il tabellone dove entrambe hanno
    /// ciascuna un posto. Solo un'unita' corta e senza spazi si separa: di tutto
    /// il resto si lascia la frase intera.
    /// </summary>
    public static (string cifra, string unita) CifraEUnita(string valore)
    {
        var t = (valore ?? "").Trim();
        if (t.Length == 0) return ("", "");
        var i = 0;
        while (i < t.Length && (char.IsDigit(t[i]) || t[i] == ',' || t[i] == '.')) i++;
        if (i == 0) return (t, ""); // non comincia per la cifra: si lascia tutto
        var cifra = t[..i];
        var unita = t[i..].Trim();
        if (unita.Length == 0) return (cifra, "");
        // Example: "19 GB" splits into "19" and "GB"; "3 programs start" has an over-long tail and
        // is kept whole.
        if (unita.Length <= 4 && unita.IndexOf(' ') < 0) return (cifra, unita);
        return (t, ""); // non è un'unità: resta la frase intera
    }

    /// <summary>
    /// Il tipo di memoria dal codice SMBIOS, o dal vecchio codice se quello non dice nulla.
    /// </summary>
    public static string TipoMemoriaRam(int smbios, int vecchio)
    {
        var t = NomeTipoMemoria(smbios);
        // A code with no known name gives an empty string, which triggers the fallback; if both
        // are unknown the result is empty.
        return t.Length > 0 ? t : NomeTipoMemoria(vecchio);
    }

    private static string NomeTipoMemoria(int codice) => codice switch
    {
        18 => "DDR",
        19 => "DDR2",
        20 => "DDR",
        21 => "DDR2",
        22 => "DDR2",
        24 => "DDR3",
        26 => "DDR4",
        27 => "LPDDR",
        28 => "LPDDR2",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => ""
    };

    /// <summary>
    /// "DDR4 / DDR3" quando non tutti i banchi dicono la stessa cosa: un computer
    /// puo' avere banchi di tipi diversi, ed elencarne uno dice una bugia. I vuoti
    /// non contano: uno slot vuoto non ha un tipo.
    /// </summary>
    public static string TipoMemoriaBanchi(System.Collections.Generic.IEnumerable<BancoLetto> banchi)
    {
        var visti = new System.Collections.Generic.List<string>();
        foreach (var b in banchi)
        {
            // Banks under the 1024 KB threshold are skipped, so a spurious tiny module never adds
            // a type.
            if (b.Gb < BancoMinimoGb) continue;
            var t = TipoMemoriaRam(b.TipoSmbios, b.TipoVecchio);
            // Types are kept once each, in the order first seen, so a machine with four DDR4 banks
            // shows just "DDR4".
            if (t.Length > 0 && !visti.Contains(t)) visti.Add(t);
        }
        return visti.Count == 0 ? NonLetto : string.Join(" / ", visti);
    }

    /// <summary>
    /// La riga di un banco: dimensione, frequenza e produttore quando ci sono.
    /// </summary>
    public static string BancoDiMemoria(double gb, double mhz, string produttore)
    {
        var t = gb >= BancoMinimoGb ? Gb(gb) : NonDisponibile;
        if (mhz >= 100) t += " @ " + mhz.ToString("0", Helpers.Loc.CulturaDeiNumeri) + " MHz";
        var marca = (produttore ?? "").Trim();
        // Un breve codice esadecimale nel campo Manufacturer non e' un nome: a
        // chi legge non dice nulla, e la riga lo lascia fuori.
        var datoVero = gb >= BancoMinimoGb || mhz >= 100;
        if (marca.Length > 0 && datoVero && !EUnCodice(marca)) t += " (" + marca + ")";
        return t;
    }

    private static bool EUnCodice(string p)
    {
        // A short string made only of hex digits, up to six characters, counts as a code; anything
        // longer counts as a name.
        if (p.Length > 6) return false;
        foreach (var c in p)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    /// <summary>
    /// La cache in KB come si legge sul libretto: "8 MB", "12 MB", "1,5 MB".
    /// </summary>
    public static string Cache(uint kb)
    {
        // Example: 8192 KB gives "8 MB"; 1536 KB gives "1.5 MB"; 512 KB stays "512 KB".
        if (kb >= 1024 && kb % 1024 == 0) return (kb / 1024) + " MB";
        if (kb >= 1024) return (kb / 1024.0).ToString("0.0", Helpers.Loc.CulturaDeiNumeri) + " MB";
        return kb + " KB";
    }

    public static string TotaleBanchi(double gb) => gb >= BancoMinimoGb ? Gb(gb) : NonDisponibile;

    public static string MemoriaPercento(double percento)
        => percento.ToString("0", Helpers.Loc.CulturaDeiNumeri) + "%";

    /// <summary>
    /// "12h 05m" / "3g 4h 10m" da quanto il computer e' acceso: non e' un'ora,
    /// e' una durata.
    /// </summary>
    public static string TempoAcceso(TimeSpan acceso)
    {
        // A negative span is clamped to zero, so the result is never a negative duration.
        if (acceso < TimeSpan.Zero) acceso = TimeSpan.Zero;
        // Whole days are shown separately, so Hours and Minutes hold only the remainder. Example:
        // 76h10m becomes "3d 4h 10m".
        var giorni = (int)acceso.TotalDays;
        if (giorni > 0) return T("{0}g {1}h {2:00}m", "{0}d {1}h {2:00}m", giorni, acceso.Hours, acceso.Minutes);
        if (acceso.Hours > 0) return T("{0}h {1:00}m", "{0}h {1:00}m", acceso.Hours, acceso.Minutes);
        return T("{0} min", "{0} min", acceso.Minutes);
    }

    /// <summary>"2 di 4": quanti banchi con memoria vera contro gli slot che
    /// hanno. Senza gli slot resta il numero di banchi solo: "di 0" sarebbe
    /// una bugia.</summary>
    public static string SlotUtilizzati(int banchiConMemoria, int slotTotali)
    {
        if (banchiConMemoria < 0) banchiConMemoria = 0;
        // If more banks are reported than slots, the slot total is raised, so the result never
        // reads like "3 of 2".
        if (slotTotali > 0 && banchiConMemoria > slotTotali)
            slotTotali = banchiConMemoria; // il bilancio del momento batte il fisico
        return slotTotali <= 0
            ? banchiConMemoria.ToString()
            : T("{0} di {1}", "{0} of {1}", banchiConMemoria, slotTotali);
    }
}
