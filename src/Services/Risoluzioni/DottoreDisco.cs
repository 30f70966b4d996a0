using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Gli ultimi contatori di danno letti per un disco: settori riallocati, in attesa,
/// non correggibili e non leggibili.
/// </summary>
public sealed class UltimiContatoriDisco
{
    public string Disco { get; set; } = "";
    public string Etichetta { get; set; } = "";
    public long? Riallocati { get; set; }
    public long? InAttesa { get; set; }
    public long? NonCorreggibili { get; set; }
    public long? NonLeggibili { get; set; }
    /// <summary>Quanti dei quattro contatori sono sopra zero.</summary>
    public int QuantiSopraZero => new[] { Riallocati, InAttesa, NonCorreggibili, NonLeggibili }.Count(x => x > 0);
}

/// <summary>
/// Letti false means a real read error; SmartDisponibile false means the counters simply aren't
/// exposed. The two are handled differently.
/// </summary>
public sealed class FattiDisco
{
    /// <summary>False: lo SMART non si è potuto leggere affatto (errore vero, non «non c'è»).</summary>
    public bool Letti { get; set; } = true;

    /// <summary>True: il computer espone i contatori e BraleTra li ha letti.</summary>
    public bool SmartDisponibile { get; set; }

    /// <summary>Se il computer non li espone, la spiegazione del perché.</summary>
    public string MotivoAssenza { get; set; } = "";

    public AndamentoSmartReport Andamento { get; set; } = new();

    /// <summary>I numeri di un giro per disco: per dire cosa c'è da guardare, non per contarlo.</summary>
    public List<UltimiContatoriDisco> Ultimi { get; set; } = new();

    /// <summary>I segnali precoci, ognuno con la sua severità.</summary>
    public IList<SegnalePrecoce> Precoci { get; } = new List<SegnalePrecoce>();
}

/// <summary>La diagnosi del dottore disco: qui non si ripara nulla.</summary>
public sealed class DiagnosiDisco : DiagnosiGuaio
{
    public FattiDisco Fatti { get; set; } = new();
}

/// <summary>
/// Un mondo senza lettura: ogni giro risulta non letto.
/// </summary>
public sealed class MondoDiscoVuoto : IMondoDisco
{
    /// <summary>
    /// Every call reports a failed read, so the doctor always shows "couldn't be read".
    /// </summary>
    public FattiDisco Leggi() => new() { Letti = false };
}

/// Diagnosi del disco: avviso PRECOCE, solo misurato.
public sealed class DottoreDisco
{
    private readonly IMondoDisco _mondo;

    public DottoreDisco(IMondoDisco mondo) => _mondo = mondo;

    public DiagnosiDisco Rileva()
    {
        FattiDisco fatti;
        // A null result is treated the same as a failed read.
        try { fatti = _mondo.Leggi() ?? new FattiDisco { Letti = false }; }
        catch (Exception ex)
        {
            Log.Warn("dottore-disco", $"lettura non riuscita: {ex.Message}");
            fatti = new FattiDisco { Letti = false };
        }
        return Valuta(fatti);
    }

    /// <summary>La valutazione, senza accessi: si prova con tutti i casi a tavolino.</summary>
    public static DiagnosiDisco Valuta(FattiDisco f)
    {
        // A null fact set is replaced so later reads don't fail, but Letta stays false because the
        // null never matches Letti: true.
        var d = new DiagnosiDisco { Fatti = f ?? new FattiDisco(), Letta = f is { Letti: true } };
        f = d.Fatti;

        if (!d.Letta)
        {
            d.Spiegazione = Loc.T(
                "I contatori dei dischi non si sono potuti leggere.",
                "The drives' counters couldn't be read.");
            return d;
        }

        // Non misurabile come disco: non si inventa un esito.
        if ((!f.SmartDisponibile || (f.Andamento.Dischi.Count == 0 && f.Ultimi.Count == 0)) && f.Precoci.Count == 0)
        {
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "smart-non-esposto",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("I dischi non espongono i loro contatori", "The drives don't expose their counters"),
                Dettaglio = (f.MotivoAssenza.Length > 0 ? f.MotivoAssenza + " " : "")
                    + Loc.T(
                        "Capita con i dischi NVMe (i più veloci) dietro un driver del produttore, con più dischi uniti in RAID e nelle macchine virtuali. Senza quei contatori nessun programma può dire con certezza se un disco sta cedendo.",
                        "It happens with NVMe drives behind a vendor driver, with RAID sets and in virtual machines. Without those counters no program can tell for certain whether a drive is failing."),
            });
            d.Gravita = GravitaGuaio.Nessuna;
            // NonPresente sets this case apart from a read failure and from a healthy result.
            d.NonPresente = true;
            d.Spiegazione = Loc.T(
                "Questo computer non espone i contatori interni dei dischi: non c'è niente di misurato da controllare.",
                "This computer doesn't expose the drives' internal counters: there is nothing measured to check.");
            return d;
        }

        // 1) Il disco che denuncia da solo il rischio di guasto: l'avviso viene dal firmware.
        var segnali = d.Segnali;
        // One signal per drive. The drive name is lowercased so that two drives never share a
        // code, and one drive never gets two codes that differ only in case.
        foreach (AndamentoDisco a in f.Andamento.Dischi.Where(x => x.PreGuasto))
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "pre-guasto:" + a.Disco.ToLowerInvariant(), // dischi distinti, mai un codice solo
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = a.PreGuastoDal.Length > 0
                    ? Loc.T("{0}: il disco stesso segnala il rischio di guasto (dal {1})", "{0}: the drive itself reports a failure risk (since {1})",
                        a.Etichetta, Data(a.PreGuastoDal))
                    : Loc.T("{0}: il disco stesso segnala il rischio di guasto", "{0}: the drive itself reports a failure risk", a.Etichetta),
                Dettaglio = Loc.T(
                    "Questo avviso lo dà il firmware del disco, non BraleTra. Non dice quanto tempo resta (nessuno può saperlo), ma è il momento di copiare i dati importanti, prima che sia tardi.",
                    "This warning is raised by the drive's firmware, not by BraleTra. It doesn't say how much time is left (nobody can know that), but it's the moment to copy the data that matters, before it is too late."),
            });
        }

        // 1c) Segnali precoci: la severità decide la gravità, la cura è la copia dei dati.
        foreach (SegnalePrecoce p in f.Precoci)
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "precoce:" + p.Codice + ":" + p.Disco.ToLowerInvariant(),
                Gravita = string.Equals(p.Severita, "critical", StringComparison.Ordinal) ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                RisoltoDa = "backup.copia",
                Titolo = p.Titolo,
                Dettaglio = $"{p.Evidenza} {p.Azione}",
            });
        }

        // 2) Andamento che dice qualcosa di nuovo: un contatore di danno che sale, oppure gli
        //    errori del cavo crescono (di per sé non un guasto del disco, ma è un avviso anticipato).
        foreach (ContatoreInAumento p in f.Andamento.Peggioramenti)
        {
            // Counter 199 is the cable counter. Its signal stays at DaGuardare and is kept out of
            // the backup fix below.
            bool cavo = p.Attributo == 199;
            segnali.Add(new SegnaleGuaio
            {
                Codice = (cavo ? "cavo:" : "in-aumento:") + p.Attributo,
                Gravita = cavo ? GravitaGuaio.DaGuardare : GravitaGuaio.InDifficolta,
                Titolo = cavo
                    ? Loc.T("Errori sul cavo dati in aumento", "Data cable errors are increasing")
                    : Loc.T("{0}: il numero sta salendo", "{0}: the number is rising", p.Nome),
                Dettaglio = p.Testo + " " + p.Azione,
            });
        }

        // 3) Danno presente ma fermo: si segnala solo se niente peggiora, e la gravità la
        //    decidono i contatori stessi.
        if (!f.Andamento.QualcosaPeggiora)
        {
            foreach (var u in f.Ultimi.Where(x => x.QuantiSopraZero > 0))
            {
                // Drives are matched by name ignoring case. If no trend matches, "and" is null,
                // attesi is false and the day count shown is 0.
                AndamentoDisco? and = f.Andamento.Dischi.FirstOrDefault(x =>
                    string.Equals(x.Disco, u.Disco, StringComparison.OrdinalIgnoreCase));
                // Calling a counter "steady" needs a history that isn't short and at least two
                // readings; anything less is shown as recently observed.
                bool attesi = and is { StoricoCorto: false, Misure: >= 2 };
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "fermo:" + u.Disco.ToLowerInvariant(),
                    Gravita = GravitaDiContatoriFermi(u),
                    RisoltoDa = "backup.copia",
                    Titolo = attesi
                        ? Loc.T(
                            "{0}: ci sono settori danneggiati, ma il numero non si muove",
                            "{0}: there are damaged sectors, but the number isn't moving",
                            Nome(u))
                        : Loc.T(
                            "{0}: ci sono settori danneggiati, osservati da poco tempo",
                            "{0}: there are damaged sectors, observed only for a short time",
                            Nome(u)),
                    Dettaglio = (GravitaDiContatoriFermi(u) == GravitaGuaio.InDifficolta
                        ? Loc.T(
                            "Ci sono settori che adesso non si rileggono, o troppi già sostituiti: anche se il numero è fermo, è il momento di mettere al sicuro una copia dei file. ",
                            "There are sectors that can't be read right now, or too many already replaced: even if the number is steady, it's time to put a copy of the files somewhere safe. ")
                        : "")
                        + (attesi
                            ? Loc.N(
                                and?.GiorniOsservati ?? 0,
                                "Il numero è fermo da 1 giorno di osservazione su questo computer. Qualche settore sostituito capita e non è un guasto: conta se il numero sale, ed è proprio quello che viene registrato ogni giorno. Il dettaglio contatore per contatore sta in “Salute dei dischi”.",
                                "Il numero è fermo da {0} giorni di osservazione su questo computer. Qualche settore sostituito capita e non è un guasto: conta se il numero sale, ed è proprio quello che viene registrato ogni giorno. Il dettaglio contatore per contatore sta in “Salute dei dischi”.",
                                "Steady over 1 day observed on this computer. A few replaced sectors happen and aren't a failure: what counts is whether the number grows, and that is exactly what gets recorded every day. The counter-by-counter detail is in “Disk health”.",
                                "Steady over {0} days observed on this computer. A few replaced sectors happen and aren't a failure: what counts is whether the number grows, and that is exactly what gets recorded every day. The counter-by-counter detail is in “Disk health”.")
                            : Loc.N(
                                and?.GiorniOsservati ?? 0,
                                "C'è 1 giorno di osservazione: troppo poco per dire che il numero è fermo. Fra qualche giorno questo riquadro saprà dire se sale o sta fermo. Il dettaglio contatore per contatore sta in “Salute dei dischi”.",
                                "Sono {0} giorni di osservazione: troppo pochi per dire che il numero è fermo. Fra qualche giorno questo riquadro saprà dire se sale o sta fermo. Il dettaglio contatore per contatore sta in “Salute dei dischi”.",
                                "That is 1 day of observation: too little to say the number is steady. In a few days this panel will be able to say whether it's rising or holding. The counter-by-counter detail is in “Disk health”.",
                                "That is {0} days of observation: too few to say the number is steady. In a few days this panel will be able to say whether it's rising or holding. The counter-by-counter detail is in “Disk health”.")),
                });
            }
        }

        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // La cura del backup si propone per ogni segnale da considerare, tranne gli errori del cavo.
        if (segnali.Any(x => x.Gravita != GravitaGuaio.Nessuna && !x.Codice.StartsWith("cavo:", StringComparison.Ordinal)))
        {
            d.CuraConsigliata = "backup.copia";
            d.EtichettaCura = Loc.T("Salva i dati adesso", "Save the data now");
        }

        d.Spiegazione = Spiega(d);

        return d;
    }

    /// <summary>Nome leggibile del disco per le frasi: l'etichetta se c'è, altrimenti il disco.</summary>
    private static string Nome(UltimiContatoriDisco u)
    {
        return u.Etichetta.Length > 0 ? u.Etichetta : u.Disco;
    }

    /// <summary>
    /// La gravità dei contatori di danno fermi di un disco: il più serio vince.
    /// Esposta per la prova: costruisce UltimiContatoriDisco a mano.
    /// </summary>
    public static GravitaGuaio GravitaDiContatoriFermi(UltimiContatoriDisco u)
    {
        // Il più serio vince: un settore danneggiato vale più di ciò che fa il resto.
        string peggiore = "ok";
        // Critical always overrides; warning overrides only "ok". For example, a warning on 5 and
        // critical on 197 give critical, whatever order they are checked in.
        void Guarda(int id, long? v)
        {
            // A counter that wasn't read is skipped and never lowers the result.
            if (v is null) { return; }
            string stato = GiudizioContatori.Stato(id, v.Value, false);
            if (stato == "critical" || (stato == "warning" && peggiore == "ok"))
            {
                peggiore = stato;
            }
        }
        // Each id is passed with its matching counter; a mismatched pair would be judged against
        // the wrong limits.
        Guarda(5, u.Riallocati);
        Guarda(197, u.InAttesa);
        Guarda(187, u.NonCorreggibili);
        Guarda(198, u.NonLeggibili);
        return peggiore == "critical" ? GravitaGuaio.InDifficolta
            : peggiore == "warning" ? GravitaGuaio.DaGuardare
            : GravitaGuaio.Nessuna;
    }

    private static string Data(string iso)
    {
        // A date that can't be parsed is shown as the raw text rather than being dropped.
        return DateTime.TryParse(iso, out DateTime d)
            ? d.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate)
            : iso;
    }

    private static string Spiega(DiagnosiDisco d)
    {
        var a = d.Fatti.Andamento;
        // The order matters: InDifficolta is checked before DaGuardare so the most serious message
        // wins.
        if (d.InDifficolta)
        {
            return Loc.T(
                "Un disco sta dando segnali che di solito precedono una perdita di dati. Qui non si ripara niente, di proposito: un disco che cede non si aggiusta via software. La cosa utile è una sola, copiare adesso i dati che contano.",
                "A drive is giving signals that usually come before data loss. Nothing is repaired here, on purpose: a failing drive can't be fixed by software. There is one useful thing to do, copy the data that matters now.");
        }
        if (d.DaGuardare)
        {
            return Loc.T(
                "C'è qualcosa da controllare sui dischi, ma niente che stia peggiorando adesso. BraleTra registra una misura al giorno: se il numero comincia a salire, questo riquadro lo segnala.",
                "There is something to check with the drives, but nothing that is getting worse right now. BraleTra records one reading a day: if the number starts to rise, this panel reports it.");
        }
        if (!a.StoricoUtile)
        {
            return Loc.T(
                "Nessun disco segnala il rischio di guasto e nessun contatore di danno è sopra zero. Lo storico è ancora corto ({0} su {1} giorni): per dire “è stabile” serve osservarlo più a lungo.",
                "No drive reports a failure risk and no damage counter is above zero. The history is still short ({0} of {1} days): it needs watching for longer before calling it stable.", a.GiorniStorico, 7);
        }
        return Loc.N(a.GiorniStorico,
            "Nessun contatore in aumento in 1 giorno di misure raccolte su questo computer, e nessun disco segnala il rischio di guasto.",
            "Nessun contatore in aumento in {0} giorni di misure raccolte su questo computer, e nessun disco segnala il rischio di guasto.",
            "No counter has increased over 1 day of readings collected on this computer, and no drive reports a failure risk.",
            "No counter has increased over {0} days of readings collected on this computer, and no drive reports a failure risk.");
    }
}
