using Wpf.Ui.Controls;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// Come si presenta il capitolo «Dischi e memoria»: per ogni disco fisico una
/// scheda con il giudizio di Windows, i contatori del disco, lo spazio e la
/// temperatura, più i fatti in tutto e la striscia in cima.
/// <para>
/// È un metodo puro: riceve le letture già fatte e non chiede nulla ai dischi.
/// </para>
/// </summary>
public static class VistaDeiDischi
{
    private const string NonLetto = "-";

    /// <summary>Cultura in uso, quando servono solo segni di tipografia.</summary>
    private static System.Globalization.CultureInfo C => System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>
    /// Compone la vista: un passaggio sui dischi fisici, il giudizio che vale
    /// per unità, i fatti in tutto e la scheda di ognuno.
    /// </summary>
    /// <param name="dischi">I dischi fisici fotografati (lo stesso elenco della lettura).</param>
    /// <param name="report">Previsione e storico (può venire vuoto).</param>
    /// <param name="quadri">I contatori letti, uno per disco (s.m.a.r.t. e ottimizzazione).</param>
    /// <param name="volumi">Le partizioni di Windows, con il giudizio di Windows.</param>
    /// <param name="letteraDiWindows">Il disco con il sistema operativo.</param>
    /// <param name="quando">Quando le letture sono state prese.</param>
    /// <param name="storico">I contatori già visti in passato: dice se gli errori sono roba vecchia o stanno salendo.</param>
    public static VistaDischi Componi(List<SmartDisk> dischi, PrevisioneReport report,
        List<QuadroDisco> quadri, List<DiskInfo> volumi, char letteraDiWindows, DateTime quando,
        List<SmartPoint>? storico = null)
    {
        // The caller's lists may be null or hold null disks; they are normalised here so every
        // step below can enumerate them without checks.
        var vista = new VistaDischi();
        dischi = (dischi ?? new List<SmartDisk>()).Where(d => d != null).ToList();
        report ??= new PrevisioneReport();
        quadri ??= new List<QuadroDisco>();
        volumi ??= new List<DiskInfo>();
        // One time string is reused by every card and by the banner, so all of them show the same
        // reading time.
        var alle = quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);

        // Prima quelli che reggono Windows, poi gli altri.
        foreach (var d in dischi.OrderBy(d => ContieneWindows(d, letteraDiWindows) ? 0 : 1)
                                .ThenBy(d => d.Indice))
        {
            vista.Dischi.Add(Scheda(d, report, quadri, volumi, letteraDiWindows, alle, storico));
        }

        // The count label is empty with no disks, so nothing is shown instead of "0 disks".
        int totale = vista.Dischi.Count;
        vista.Conteggio = totale switch
        {
            1 => Loc.T("1 disco", "1 disk"),
            0 => "",
            _ => Loc.T("{0} dischi", "{0} disks", totale)
        };

        // A disk counts as judged by Windows only if its Windows row holds a real verdict, not the
        // "-" placeholder used when Windows gave none.
        int conWindows = vista.Dischi.Count(s => s.Righe.Any(r => r.Etichetta == EtichettaWindows
                                                                  && r.Valore != NonLetto));
        int coiContatori = dischi.Count(d => d.HasAttributes);
        // With no disks the three facts are skipped; the banner alone explains the empty list.
        if (totale > 0)
        {
            vista.Fatti.Add(new FattoDeiDischi(
                conWindows == totale ? "CheckmarkCircle24" : "Info24",
                QuantiSu(conWindows, totale, Loc.T("Giudizio di Windows sul disco", "Windows' verdict on the disk"),
                    Loc.T("Giudizio di Windows su tutti e {0} i dischi", "Windows' verdict on all {0} disks"),
                    Loc.T("Giudizio di Windows: nessun disco", "Windows' verdict: no disk"),
                    Loc.T("Giudizio di Windows su {0} dischi su {1}", "Windows' verdict on {0} of {1} disks"))));
            vista.Fatti.Add(new FattoDeiDischi(
                coiContatori == totale ? "CheckmarkCircle24" : "Info24",
                QuantiSu(coiContatori, totale, Loc.T("Contatori di dettaglio sul disco", "Detailed counters on the disk"),
                    Loc.T("Contatori di dettaglio su tutti e {0} i dischi", "Detailed counters on all {0} disks"),
                    Loc.T("Contatori di dettaglio: nessun disco li dà", "Detailed counters: no disk gives them"),
                    Loc.T("Contatori di dettaglio su {0} dischi su {1}", "Detailed counters on {0} of {1} disks"))));
            // One day or less of history reads as "starting today" rather than "1 days".
            vista.Fatti.Add(new FattoDeiDischi("History24", report.GiorniStorico <= 1
                ? Loc.T("Storico: si comincia oggi", "History: starting today")
                : Loc.T("Storico: {0} giorni", "History: {0} days", report.GiorniStorico)));
        }

        // The banner is built last because it reads the verdict of every card already added.
        Fascia(vista, alle);
        return vista;
    }

    /// <summary>
    /// Dice su quanti dischi, sul totale, vale un fatto, scegliendo la forma
    /// giusta per nessuno, uno solo, tutti o alcuni.
    /// </summary>
    internal static string QuantiSu(int quanti, int totale, string unoSuUno, string tutti,
        string nessuno, string alcuni)
    {
        // Zero or a negative count both give the "none" wording.
        if (quanti <= 0) return nessuno;
        // A count above the total is treated as "all", so a mismatched count never prints e.g. "5
        // of 3 disks".
        if (quanti >= totale) return totale == 1 ? unoSuUno : string.Format(C, tutti, totale);
        // The "some" templates are plural; with exactly one disk the noun is patched to singular,
        // e.g. "on 1 dischi su 3" becomes "on 1 disco su 3". This only matches when the template
        // has spaces on both sides of the noun.
        if (quanti == 1)
            return string.Format(C, alcuni, quanti, totale).Replace(" 1 dischi ", " 1 disco ")
                .Replace(" 1 disks ", " 1 disk ");
        return string.Format(C, alcuni, quanti, totale);
    }

    private static string EtichettaWindows => Loc.T("Come lo legge Windows", "How Windows reads it");

    /// <summary>
    /// Drives is a list of letters split on commas or spaces, e.g. "C:, D:" gives "C:" and "D:";
    /// null gives an empty list.
    /// </summary>
    private static string[] Lettere(SmartDisk d) =>
        (d.Drives ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Only the first character of each entry is compared, case-insensitively, so "c:" matches the
    /// letter 'C'.
    /// </summary>
    private static bool ContieneWindows(SmartDisk d, char lettera) =>
        Lettere(d).Any(l => l.Length > 0 &&
                            char.ToUpperInvariant(l[0]) == char.ToUpperInvariant(lettera));

    private static SchedaDisco Scheda(SmartDisk d, PrevisioneReport report,
        List<QuadroDisco> quadri, List<DiskInfo> volumi, char letteraDiWindows, string alle,
        List<SmartPoint> storico)
    {
        var s = new SchedaDisco { LettoAlle = Loc.T("letto alle {0}", "read at {0}", alle) };
        // A model made only of whitespace falls back to the "unnamed" label.
        s.Nome = !string.IsNullOrWhiteSpace(d.Model) ? d.Model.Trim() : Loc.T("Disco senza nome", "Unnamed disk");

        bool suoiWindows = ContieneWindows(d, letteraDiWindows);
        var sotto = new List<string>();
        if (!string.IsNullOrWhiteSpace(d.Drives)) sotto.Add(d.Drives);
        string cap = SchedaTecnica.Capienza(d.Byte);
        if (cap.Length > 0) sotto.Add(cap);
        // The Windows mark takes the place of the USB mark, so a USB disk that holds Windows shows
        // only "the Windows disk".
        if (suoiWindows) sotto.Add(Loc.T("il disco di Windows", "the Windows disk"));
        else if (string.Equals(d.Collegamento, "USB", StringComparison.OrdinalIgnoreCase))
            sotto.Add(Loc.T("collegato via USB", "connected via USB"));
        s.Sottotitolo = string.Join(" · ", sotto);

        // Le partizioni di questo disco, con il giudizio di Windows di ognuna.
        var suoi = Lettere(d)
            .Select(l => volumi.FirstOrDefault(x => x != null && x.Name.Length > 0 &&
                                                    string.Equals(x.Name.TrimEnd('\\'), l,
                                                        StringComparison.OrdinalIgnoreCase)))
            .Where(x => x != null).ToList();
        // With several partitions the worst Windows verdict wins; this relies on DiskHealth
        // ordering worse states higher, as Fascia does too.
        DiskHealth salute = suoi.Count == 0 ? DiskHealth.Unknown : suoi.Max(x => x.SaluteWindows);
        var (carico, motivo) = SaluteDischi.DeiContatori(d, report);
        s.Giudizio = SaluteDischi.Unisci(salute, carico);
        // Predictions are tied to the disk by an ordinal match of Componente against the disk's
        // Label.
        s.Segnalazioni = (report.Previsioni ?? new List<Previsione>())
            .Where(p => string.Equals(p.Componente, d.Label, StringComparison.Ordinal)).ToList();
        s.SpiegazioneGiudizio = Spiegazione(s.Giudizio, salute, carico, motivo, suoiWindows);

        // Come lo legge Windows viene prima dei contatori del disco.
        s.Righe.Add(new RigaScheda(EtichettaWindows, salute switch
        {
            DiskHealth.Good => Loc.T("OK", "OK"),
            DiskHealth.Warning => Loc.T("Segnala un avviso", "Reports a warning"),
            DiskHealth.Critical => Loc.T("Segnala un guasto", "Reports a failure"),
            _ => NonLetto
        }, salute == DiskHealth.Unknown
            ? (suoi.Count == 0
                ? Loc.T("il disco non ha lettere: Windows lo giudica solo quando ha un volume", "the disk has no letter: Windows judges it only when it has a volume")
                : Loc.T("Non indicato da Windows", "Not reported by Windows"))
            : ""));

        // Gli errori di trasferimento del disco, letti insieme allo storico.
        string errore = FailurePredictionService.NotaErroriTrasferimento(d, storico);
        if (errore.Length > 0)
            s.Righe.Add(new RigaScheda(Loc.T("Errori di trasferimento", "Transfer errors"), errore));

        // Il riassunto dei contatori del disco, quando il disco li dà.
        if (d.HasAttributes)
        {
            // The counter summary shows how many predictions point at this disk, not how many
            // counters are off.
            int quantiSegna = s.Segnalazioni.Count;
            s.Righe.Add(new RigaScheda(Loc.T("Contatori del disco", "Drive counters"),
                quantiSegna == 0 ? Loc.T("Tutti OK", "All OK") : ParoleDegliStati.ConteggioDaControllare(quantiSegna)));
        }

        // Una riga di spazio per ogni unità non vuota del disco.
        foreach (var v in suoi.Where(x => x.TotalGb > 0))
            s.Righe.Add(new RigaScheda(suoi.Count > 1 ? Loc.T("Spazio su {0}", "Space on {0}", v.Name.TrimEnd('\\')) : Loc.T("Spazio", "Disk space"),
                Loc.T("{0} liberi su {1}", "{0} free of {1}", TestiVitali.Gb(v.FreeGb), TestiVitali.Gb(v.TotalGb))));

        // La temperatura, se si sa.
        int? temperatura = Temperatura(d, suoi);
        // The temperature row is always added, with a "not available" text when no source gives a
        // value.
        s.Righe.Add(new RigaScheda(Loc.T("Temperatura", "Temperature"), temperatura.HasValue
            ? temperatura.Value.ToString(C) + " °C" : Loc.T("Non disponibile su questo disco", "Not available on this disk")));

        // Quanto è stato scritto sul disco in tutta la sua vita.
        if (d.Nvme != null && d.Nvme.DatiScrittiByte > 0)
            s.Righe.Add(new RigaScheda(Loc.T("Dati scritti in tutta la vita", "Data written over its lifetime"), SchedaTecnica.Capienza(d.Nvme.DatiScrittiByte)));

        // La previsione di guasto si legge dai contatori: senza, non si può fare.
        if (!d.HasAttributes)
            s.Righe.Add(new RigaScheda(Loc.T("Previsione di guasto", "Failure prediction"),
                Loc.T("Non possibile: il disco non fornisce i contatori di dettaglio", "Not possible: the disk doesn't provide detailed counters")));

        // I contatori in tabella e le temperature, dal quadro dello stesso disco.
        var suoi2 = quadri.FirstOrDefault(x =>
            string.Equals(x.Disk, d.InstanceName, StringComparison.OrdinalIgnoreCase));
        // The counter table and temperature bars are filled only when the disk gives counters and
        // a matching quadro is found by instance name; otherwise they keep their defaults.
        if (d.HasAttributes && suoi2 != null)
        {
            // Counters that were not read are dropped; the match uses the localised "not read"
            // text, so it must stay equal to the text the quadro writes.
            s.Contatori = suoi2.Righe.Where(r => r.ValoreText != Loc.T("non letto", "not read")).ToList();
            s.Temperature = suoi2.TemperaturaBarre;
        }

        s.TitoloTecnici = d.HasAttributes ? Loc.T("Dettagli tecnici", "Technical details")
            : Loc.T("Dettagli tecnici · perché mancano i contatori", "Technical details · why the counters are missing");
        if (!d.HasAttributes)
            s.Tecnici.Add(new RigaScheda(Loc.T("Perché", "Why"),
                d.SmartDisponibile
                    ? Loc.T("Il disco risponde al controllo di pre-guasto (SMART), ma non espone i contatori uno per uno.", "The disk answers the pre-failure check (SMART), but doesn't expose the counters one by one.")
                    : Loc.T("Il disco non risponde alle domande SMART: succede con i dischi virtuali, con alcuni controller RAID e con certi box USB. Il giudizio generale lo dà comunque Windows.", "The disk doesn't answer SMART queries: it happens with virtual disks, some RAID controllers and some USB enclosures. Windows still gives the general verdict.")));
        if (!string.IsNullOrWhiteSpace(d.Collegamento))
            s.Tecnici.Add(new RigaScheda(Loc.T("Collegamento", "Bus"), d.Collegamento));
        string tipo = SchedaTecnica.TipoLeggibile(d.Tipo);
        if (tipo.Length > 0) s.Tecnici.Add(new RigaScheda(Loc.T("Tipo", "Type"), tipo));
        // The source is chosen in this order: no counters, NVMe log, Windows reliability counters,
        // USB bridge, then WMI SMART.
        s.Tecnici.Add(new RigaScheda(Loc.T("Contatori letti da", "Counters read from"), !d.HasAttributes
            ? Loc.T("nessuna strada ha risposto", "no route answered")
            : d.Nvme != null ? Loc.T("registro di salute NVMe del disco", "the drive's NVMe health log")
            : d.DaContatoreDiWindows ? Loc.T("contatori di affidabilità di Windows", "Windows reliability counters")
            : d.DaPonteUsb ? Loc.T("SMART attraverso il ponte USB", "SMART through the USB bridge")
            : Loc.T("SMART di Windows (WMI)", "Windows SMART (WMI)")));
        if (d.PredictFailure)
            s.Tecnici.Add(new RigaScheda(Loc.T("Allarme di pre-guasto del disco", "Drive pre-failure alarm"), Loc.T("acceso", "on")));
        // A negative index means Windows gave no disk number, so the row is left out.
        if (d.Indice >= 0)
            s.Tecnici.Add(new RigaScheda(Loc.T("Numero in Windows", "Number in Windows"), d.Indice.ToString(C)));

        return s;
    }

    /// <summary>
    /// La temperatura del disco: quella del registro NVMe, quella dello SMART
    /// o quella letta da Windows per le partizioni del disco, in quest&#39;ordine.
    /// null se nessuna delle strade risponde.
    /// </summary>
    private static int? Temperatura(SmartDisk d, List<DiskInfo> suoi)
    {
        // The NVMe value is used only when the plausibility check accepts it; otherwise SMART and
        // then the partitions are tried.
        if (d.Nvme != null && SmartReadService.GradiPlausibili(d.Nvme.TemperaturaC) is int tn) return tn;
        if (d.TemperaturaSmart() is int t) return t;
        // Zero or negative partition readings are skipped as missing; the first positive one is
        // rounded, e.g. 41.6 gives 42.
        var conTemperatura = suoi.FirstOrDefault(x => x.TemperatureCelsius.HasValue && x.TemperatureCelsius.Value > 0);
        return conTemperatura == null ? null : (int)Math.Round(conTemperatura.TemperatureCelsius!.Value);
    }

    /// <summary>
    /// La frase d&#39;apertura della scheda. Nomina la fonte del giudizio
    /// quando non è la stessa per tutti.
    /// </summary>
    internal static string Spiegazione(DiskHealth giudizio, DiskHealth windows, DiskHealth contatori,
        string motivo, bool diWindows)
    {
        // The checks run in order and the first match wins. A worse reading from the counters than
        // from Windows is named before the Windows-disk sentence.
        if (giudizio == DiskHealth.Unknown)
            return Loc.T("Né Windows né i contatori del disco hanno detto come sta.", "Neither Windows nor the drive counters said how it is doing.");
        // Counters are named as the source only when they are worse than Windows and worse than
        // Good; the reason loses its final period and starts in lower case.
        if (contatori > windows && contatori > DiskHealth.Good)
            return Loc.T("Lo dicono i contatori del disco: {0}.", "The drive counters say so: {0}.", Minuscola(motivo.TrimEnd('.')));
        if (diWindows) return Loc.T("Lo stesso giudizio che vedi nello Stato\u00A0del\u00A0computer.", "The same verdict you see in Computer\u00A0status.");
        if (contatori != DiskHealth.Unknown && windows != DiskHealth.Unknown && contatori == windows)
            return Loc.T("Windows e i contatori del disco dicono la stessa cosa.", "Windows and the drive counters say the same.");
        if (contatori == DiskHealth.Unknown)
            return Loc.T("Lo dice Windows: i contatori di dettaglio non ci sono.", "Windows says so: there are no detailed counters.");
        return Loc.T("Lo dicono i contatori del disco.", "The drive counters say so.");
    }

    /// <summary>
    /// The first letter is lowered with the current culture; null or empty gives an empty string.
    /// </summary>
    private static string Minuscola(string s) => string.IsNullOrEmpty(s) ? "" : char.ToLower(s[0], C) + s.Substring(1);

    /// <summary>La striscia in cima: il colore sta con il giudizio del peggiore.</summary>
    internal static void Fascia(VistaDischi v, string alle)
    {
        int totale = v.Dischi.Count;
        var dati = v.Dischi.Where(s => s.Giudizio != DiskHealth.Unknown).ToList();

        // No disks at all and disks with no verdict get separate texts, so an empty list is not
        // reported as unreadable health.
        if (totale == 0)
        {
            v.Livello = "sconosciuto";
            v.Titolo = Loc.T("Windows non ha elencato nessun disco", "Windows listed no disks");
            v.Frase = Loc.T("Senza l'elenco dei dischi non si può dire come stanno. Di solito un riavvio del computer rimette in piedi il servizio di Windows che li elenca.", "Without the list of disks their health can't be told. A restart usually brings back the Windows service that lists them.");
            return;
        }
        if (dati.Count == 0)
        {
            v.Livello = "sconosciuto";
            v.Titolo = Loc.T("La salute dei dischi non si è potuta leggere", "Disk health couldn't be read");
            v.Frase = Loc.T("Né Windows né i contatori dei dischi hanno risposto. Non vuol dire che i dischi stiano bene: vuol dire che qui non si sa.", "Neither Windows nor the drive counters answered. It doesn't mean the disks are fine: it means it isn't known here.");
            return;
        }

        // Sorting by verdict in descending order puts the worst disk first, as long as Critical
        // ranks above Warning above Good.
        var peggiore = dati.OrderByDescending(s => s.Giudizio).First();
        if (peggiore.Giudizio is DiskHealth.Critical or DiskHealth.Warning)
        {
            bool guasto = peggiore.Giudizio == DiskHealth.Critical;
            v.Livello = guasto ? "da-sistemare" : "da-guardare";
            // A backup is advised only for Warning or Critical; Unknown disks alone never trigger
            // it.
            v.ConsigliaLaCopia = true;
            v.Titolo = guasto ? Loc.T("Un disco va sistemato: {0}", "A disk needs fixing: {0}", peggiore.Nome)
                              : Loc.T("Un disco da controllare: {0}", "A drive needs checking: {0}", peggiore.Nome);
            v.Frase = guasto
                ? Loc.T("Fai subito una copia dei tuoi file su un altro disco: se questo si rompe, quello che c'è dentro si può perdere.", "Make a copy of your files on another disk right away: if this one breaks, what is on it can be lost.")
                : Loc.T("Non è urgente, ma conviene avere una copia recente dei tuoi file su un altro disco.", "It isn't urgent, but keep a recent copy of your files on another disk.");
            return;
        }

        // Disks without a verdict are counted apart so the "ok" text can say that some did not
        // answer.
        int senza = totale - dati.Count;
        v.Livello = "ok";
        v.Titolo = senza == 0
            ? (totale == 1 ? Loc.T("Il disco sta bene", "The disk is fine") : Loc.T("I dischi stanno bene", "The disks are fine"))
            : Loc.T("I dischi letti stanno bene", "The disks read are fine");
        v.Frase = senza > 0
            ? Loc.T("{0} controllati alle {1}: in buona salute. {2} non ha detto come sta.", "{0} checked at {1}: in good health. {2} didn't say how it is doing.", (dati.Count == 1 ? Loc.T("1 disco", "1 disk") : Loc.T("{0} dischi", "{0} disks", dati.Count)), alle, (senza == 1 ? Loc.T("Un altro", "Another one") : Loc.T("Altri {0}", "{0} others", senza)))
            : (totale == 1 ? Loc.T("1 disco, controllato alle {0}.", "1 disk, checked at {0}.", alle) : Loc.T("{0} dischi, controllati alle {1}.", "{0} disks, checked at {1}.", totale, alle));
    }
}
