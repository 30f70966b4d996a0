using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraleTra.Services.Traguardi;

/// <summary>
/// La parte che non ha bisogno di computer, di WPF né del disco: le soglie, le medaglie, la
/// cronologia dei giorni e l'aggiornamento. Sta in questa classe perché sui computer dove
/// giriamo spesso non è installato .NET Desktop Runtime, e collaudare il programma solo sul
/// nostro lascerebbe scoperto proprio il controllo più delicato.
/// </summary>
public static class RegoleTraguardi
{
    /// <summary>Soglie uguali per tutti. L'ordine è ragionato e resta fermo: cambiarlo dentro
    /// una versione insegnerebbe che comportarsi bene non serve a niente.</summary>
    public static readonly IReadOnlyList<FamigliaTraguardo> Famiglie = new FamigliaTraguardo[]
    {
        new() { Id = "backup", NomeIt = "Backup costante", NomeEn = "Steady backups",
            Soglie = new[] { 7.0, 30, 100 }, Campo = "backup_serie_giorni",
            RegolaIt = "Giorni di fila con un backup riuscito da meno di 48 ore.",
            RegolaEn = "Days in a row with a successful backup less than 48 hours old." },
        new() { Id = "salute", NomeIt = "Computer in forma", NomeEn = "Computer in shape",
            Soglie = new[] { 7.0, 30, 100 }, Campo = "salute_serie_giorni",
            RegolaIt = "Giorni di fila in cui il punteggio non è mai sceso sotto 75.",
            RegolaEn = "Days in a row in which the score never dropped below 75." },
        new() { Id = "spazio", NomeIt = "Spazio liberato", NomeEn = "Space freed",
            Soglie = new[] { 10.0, 50, 200 }, Unita = "gb", Campo = "gb_liberati_totale",
            RegolaIt = "GB liberati in tutto dalle pulizie di BraleTra, dal computer e dal telefono.",
            RegolaEn = "GB freed in total by BraleTra cleanups, from the computer and the phone." },
        new() { Id = "errori", NomeIt = "Senza intoppi", NomeEn = "No hiccups",
            Soglie = new[] { 7.0, 30, 100 }, Campo = "errori_gravi_serie_giorni",
            RegolaIt = "Giorni di fila senza schermate blu, arresti improvvisi o errori del disco.",
            RegolaEn = "Days in a row without blue screens, sudden shutdowns or disk errors." },
        new() { Id = "aggiornamenti", NomeIt = "Sempre aggiornato", NomeEn = "Always up to date",
            Soglie = new[] { 14.0, 30, 90 }, Campo = "aggiornato_serie_giorni",
            RegolaIt = "Giorni di fila senza aggiornamenti di Windows in attesa da più di 7 giorni.",
            RegolaEn = "Days in a row without Windows updates waiting for more than 7 days." },
        new() { Id = "temperatura", NomeIt = "Sangue freddo", NomeEn = "Cool head",
            Soglie = new[] { 7.0, 30, 100 }, Campo = "temperatura_serie_giorni",
            RegolaIt = "Giorni di fila con il processore sempre sotto 85 °C.",
            RegolaEn = "Days in a row with the processor always below 85 °C." },
        new() { Id = "ripristino", NomeIt = "Paracadute pronto", NomeEn = "Parachute ready",
            Soglie = new[] { 1.0, 5, 20 }, Unita = "punti", Campo = "ripristino_punti_totale",
            RegolaIt = "Punti di ripristino creati, da BraleTra o da Windows.",
            RegolaEn = "Restore points created, by BraleTra or by Windows." },
        new() { Id = "telefono", NomeIt = "Telecomando", NomeEn = "Remote control",
            Soglie = new[] { 1.0, 10, 50 }, Unita = "azioni", Campo = "telefono_azioni_totale",
            RegolaIt = "Azioni partite dal telefono abbinato e riuscite sul computer.",
            RegolaEn = "Actions started from the paired phone that succeeded on the computer." },
    };

    /// <summary>Il punteggio "in forma" che chiude un giorno in buona salute.</summary>
    public const int SogliaSalute = 75;
    /// <summary>La temperatura del processore oltre cui un giorno non vale.</summary>
    public const double SogliaTemperatura = 85;
    /// <summary>Un backup vale se ha meno di quante ore.</summary>
    public const int OreBackup = 48;
    /// <summary>Gli aggiornamenti di Windows in attesa valgono solo oltre questi giorni.</summary>
    public const int GiorniAggiornamenti = 7;
    /// <summary>Quanti giorni conservare.</summary>
    public const int GiorniConservati = 400;

    /// <summary>
    /// Returns null for an unknown id; callers must handle that rather than index Famiglie.
    /// </summary>
    public static FamigliaTraguardo? Famiglia(string id) => Famiglie.FirstOrDefault(f => f.Id == id);

    /// <summary>La parola con cui una medaglia sta sul disco e nella sua immagine.</summary>
    public static string ParolaDelLivello(int livello) => livello switch { 1 => "bronzo", 2 => "argento", 3 => "oro", _ => "spenta" };

    /// <summary>
    /// Display name for a level; any value outside 1..3, including 0 or negative, reads as not
    /// earned yet.
    /// </summary>
    public static string NomeDelLivello(int livello) => livello switch
    {
        1 => Helpers.Loc.T("Bronzo", "Bronze"),
        2 => Helpers.Loc.T("Argento", "Silver"),
        3 => Helpers.Loc.T("Oro", "Gold"),
        _ => Helpers.Loc.T("Ancora da ottenere", "Not earned yet")
    };

    /// <summary>
    /// Inverse of ParolaDelLivello for stored keys; an unknown or misspelled word maps to 0, so it
    /// never raises a medal above what the data supports.
    /// </summary>
    public static int LivelloDallaParola(string parola) => parola switch
    {
        "bronzo" => 1, "argento" => 2, "oro" => 3, _ => 0
    };

    /// <summary>La medaglia giusta da mostrare a un certo livello.</summary>
    public static string Immagine(string id, int livello)
        => "pack://application:,,,/Assets/Medaglie/medaglia-" + id + "-" + ParolaDelLivello(livello) + ".png";

    /// <summary>Una cifra da leggere: 2.4 GB, 1 punto, 7 giorni.</summary>
    public static string Scrivi(FamigliaTraguardo f, double v) => f.Unita switch
    {
        "gb" => TestiVitali.Gb(v, Helpers.Loc.CulturaDeiNumeri),
        "punti" => (int)v == 1 ? Helpers.Loc.T("1 punto", "1 point") : Helpers.Loc.T("{0} punti", "{0} points", (int)v),
        "azioni" => (int)v == 1 ? Helpers.Loc.T("1 azione", "1 action") : Helpers.Loc.T("{0} azioni", "{0} actions", (int)v),
        _ => (int)v == 1 ? Helpers.Loc.T("1 giorno", "1 day") : Helpers.Loc.T("{0} giorni", "{0} days", (int)v)
    };

    /// <summary>Come si conta la medaglia, detto come l'avremmo detto a voce: la regola vera,
    /// non un riassunto.</summary>
    public static string Spiegazione(FamigliaTraguardo f) => f.Unita switch
    {
        "gb" => Helpers.Loc.T("Un livello ottenuto resta. Si somma tutto lo spazio liberato con BraleTra da quando le medaglie si contano.", "An earned level stays. All the space freed with BraleTra since medals started counting adds up."),
        "punti" => Helpers.Loc.T("Un livello ottenuto resta. Si contano i punti di ripristino creati da quando le medaglie si contano.", "An earned level stays. Restore points created since medals started counting are counted."),
        "azioni" => Helpers.Loc.T("Un livello ottenuto resta. Si contano le azioni fatte dal telefono da quando le medaglie si contano.", "An earned level stays. Actions done from the phone since medals started counting are counted."),
        _ => Helpers.Loc.T("Un livello ottenuto resta anche se la serie si interrompe. Contano i giorni finiti: quello di oggi entra domani. I giorni a computer spento non contano e non interrompono.", "An earned level stays even if the streak breaks. Only finished days count: today counts from tomorrow. Days with the computer off neither count nor break it.")
    };

    /// <summary>La soglia di un livello come si legge.</summary>
    public static string Soglia(FamigliaTraguardo f, double v) => f.Unita == "gb" ? TestiVitali.Gb(v, Helpers.Loc.CulturaDeiNumeri) : Numero(v);

    /// <summary>
    /// Whole numbers print without decimals and others with one, in the numbers culture: 7.0 gives
    /// "7", 2.45 gives "2.5" or "2,5".
    /// </summary>
    public static string Numero(double v) => v.ToString(Math.Abs(v - Math.Round(v)) < 1e-9 ? "0" : "0.#", Helpers.Loc.CulturaDeiNumeri);

    /// <summary>Il livello raggiunto da una famiglia con un certo valore.</summary>
    public static int LivelloDi(FamigliaTraguardo f, double valore)
    {
        // Soglie must be ascending: the loop keeps the last threshold passed, so values 7, 30, 100
        // with valore 45 give level 2, and below the first threshold stays 0.
        int lv = 0;
        for (int i = 0; i < f.Soglie.Length; i++)
            if (valore >= f.Soglie[i]) lv = i + 1;
        return lv;
    }

    /// <summary>Quanti giorni letti di fila sono buoni, partendo dal più recente e tornando
    /// indietro: i giorni non letti non contano e non interrompono.</summary>
    public static int Serie(IEnumerable<GiornoTraguardi> giorni, Func<GiornoTraguardi, bool> letto,
                            Func<GiornoTraguardi, bool> buono)
    {
        // Dates are "yyyy-MM-dd", so ordinal order is date order; newest first means the streak
        // counts back from the latest day.
        int n = 0;
        foreach (var g in giorni.OrderByDescending(x => x.Data, StringComparer.Ordinal))
        {
            // An unread day is skipped, so a day with the computer off neither adds to nor breaks
            // the streak.
            if (!letto(g)) continue;
            if (!buono(g)) break;
            n++;
        }
        return n;
    }

    /// <summary>La fotografia del momento: un numero per ogni misura delle famiglie.</summary>
    public static Dictionary<string, double> Fatti(DatiTraguardi d, DateTime? oggi = null)
    {
        // Le serie si chiudono ai giorni finiti. Il giorno di oggi porta dentro ogni lettura: se
        // il computer si accende alle 9, il backup delle 6 c'è già, e senza questo taglio per
        // tutta la mattina non ci sarebbe differenza fra lasciar lavorare il backup e spegnerlo,
        // cioè si insegnerebbe proprio a non farlo. I totali invece contano ogni azione subito.
        string? limite = oggi?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Only days strictly before today count; with no date given every stored day counts,
        // including today. A null Giorni list is treated as empty.
        var chiusi = (d.Giorni ?? new List<GiornoTraguardi>()).Where(x => limite == null || string.CompareOrdinal(x.Data, limite) < 0).ToList();
        return new Dictionary<string, double>
        {
            ["backup_serie_giorni"] = Serie(chiusi, x => x.BackupOk >= 0, x => x.BackupOk == 1),
            ["salute_serie_giorni"] = Serie(chiusi, x => x.SaluteMin >= 0, x => x.SaluteMin >= SogliaSalute),
            ["gb_liberati_totale"] = Math.Round(Math.Max(0, d.GbLiberati), 1),
            ["errori_gravi_serie_giorni"] = Serie(chiusi, x => x.ErroriGravi >= 0, x => x.ErroriGravi == 0),
            ["aggiornato_serie_giorni"] = Serie(chiusi, x => x.AggiornamentiInRitardo >= 0, x => x.AggiornamentiInRitardo == 0),
            ["temperatura_serie_giorni"] = Serie(chiusi, x => x.TempMax > 0, x => x.TempMax < SogliaTemperatura),
            ["ripristino_punti_totale"] = Math.Max(0, d.PuntiCreati),
            ["telefono_azioni_totale"] = Math.Max(0, d.AzioniTelefono),
        };
    }

    /// <summary>L'unica logica che aggiunge medaglie: chiamata dal collaudo e dal programma.
    /// Un livello raggiunto resta, anche se il dato torna indietro, e la sua data è il primo giorno.</summary>
    public static List<string> Aggiorna(DatiTraguardi d, DateTime oggi)
    {
        // Returns "id|parola" keys for levels first reached now; the caller queues them for
        // announcement.
        var nuove = new List<string>();
        var fatti = Fatti(d, oggi);
        foreach (var f in Famiglie)
        {
            // Fatti is given today, so today's partial readings never raise a streak level.
            int raggiunto = LivelloDi(f, fatti[f.Campo]);
            if (!d.Ottenute.TryGetValue(f.Id, out var livelli)) d.Ottenute[f.Id] = livelli = new Dictionary<string, string>();
            // Fills every level up to the one reached, so jumping straight to gold also records
            // bronze and silver, each dated today.
            for (int lv = 1; lv <= raggiunto; lv++)
            {
                string parola = ParolaDelLivello(lv);
                // A level already stored keeps its first date and is not announced again.
                if (livelli.ContainsKey(parola)) continue;
                livelli[parola] = oggi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                nuove.Add(f.Id + "|" + parola);
            }
        }
        return nuove;
    }

    /// <summary>La fotografia del momento, per mostrare le medaglie e decidere quale annunciare.</summary>
    public static List<Medaglia> Medaglie(DatiTraguardi d, DateTime? oggi = null)
    {
        // The earned level is the higher of the stored and the current one, so a broken streak
        // never lowers the medal shown.
        var c = Fatti(d, oggi);
        var lista = new List<Medaglia>();
        foreach (var f in Famiglie)
        {
            double v = c[f.Campo];
            // Un livello già ottenuto resta anche con la serie spezzata: vale il più alto fra
            // quello scritto e quello raggiunto adesso.
            var livelli = d.Ottenute != null && d.Ottenute.TryGetValue(f.Id, out var dati)
                ? new Dictionary<string, string>(dati) : new Dictionary<string, string>();
            // With no stored levels DefaultIfEmpty gives 0, so Max works on an empty dictionary.
            int livello = Math.Max(livelli.Keys.Select(LivelloDallaParola).DefaultIfEmpty(0).Max(), LivelloDi(f, v));
            // -1 marks that gold is reached and no next threshold exists.
            double prossima = livello >= f.Soglie.Length ? -1 : f.Soglie[livello];
            // Progress toward the next threshold, clamped to 0..1: 12 days toward 30 gives 0.4; a
            // completed family shows full.
            double pieno = prossima < 0 ? 1 : Math.Clamp(v / prossima, 0, 1);
            lista.Add(new Medaglia { Famiglia = f, Livello = livello, Valore = v, Prossima = prossima, Avanzamento = pieno, Date = livelli });
        }
        return lista;
    }

    /// <summary>Le ultime ottenute, le più recenti in cima.</summary>
    public static List<Medaglia> UltimeOttenute(IEnumerable<Medaglia> medaglie, int quante)
        => medaglie.Where(m => m.Ottenuta).OrderByDescending(m => m.UltimaData).ThenByDescending(m => m.Livello).Take(quante).ToList();

    /// <summary>Il giorno di oggi, creandolo se non c'è, tenendo in ordine i giorni e
    /// tagliando quelli in eccesso: l'unica via per aggiungerne uno.</summary>
    public static GiornoTraguardi Oggi(DatiTraguardi d, DateTime oggi)
    {
        // Same invariant date format as Fatti and Serie, which compare these strings ordinally.
        string data = oggi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var g = d.Giorni.FirstOrDefault(x => x.Data == data);
        if (g == null)
        {
            g = new GiornoTraguardi { Data = data };
            d.Giorni.Add(g);
            // Reassigns Giorni to a new sorted list, so references to the old list held by callers
            // go stale.
            d.Giorni = d.Giorni.OrderBy(x => x.Data, StringComparer.Ordinal).ToList();
            // Keeps the most recent 400 days by dropping the oldest from the front of the sorted
            // list.
            if (d.Giorni.Count > GiorniConservati) d.Giorni.RemoveRange(0, d.Giorni.Count - GiorniConservati);
        }
        return g;
    }

    /// <summary>Quanti punti sono comparsi davvero dall'ultima volta che si è guardato, da
    /// contare per la medaglia. Se il numero non cresce ma l'identificativo dell'ultimo è
    /// più recente di quello già visto, se ne conta uno.</summary>
    /// <param name="quantiAdesso">I punti contati su questo computer, o -1 se l'attrezzo manca.</param>
    /// <param name="ultimoAdesso">L'identificativo dell'ultimo, affidabile quanto il contatore.</param>
    public static int PuntiNuovi(DatiTraguardi d, int quantiAdesso, string ultimoAdesso)
    {
        // -1 means the count could not be read; nothing is counted and the stored count is left
        // untouched.
        if (quantiAdesso < 0) return 0;
        int visti = d.PuntiVisti;
        int nuovi = 0;
        // PuntiVisti below 0 means there is no baseline yet: the first reading only sets it, so
        // existing points are never counted as new.
        if (visti >= 0)
        {
            // A smaller count, as when Windows deletes old points, gives 0, not a negative.
            nuovi = Math.Max(0, quantiAdesso - visti);
            // Same count but a later last-point id means one point replaced another, so one is
            // counted; ids must sort ordinally in creation order.
            if (nuovi == 0 && ultimoAdesso.Length > 0 && string.CompareOrdinal(ultimoAdesso, d.UltimoPuntoVisto) > 0) nuovi = 1;
        }
        // The baseline follows the current count even when it fell, so later growth is measured
        // from here.
        d.PuntiVisti = quantiAdesso;
        if (ultimoAdesso.Length > 0) d.UltimoPuntoVisto = ultimoAdesso;
        return nuovi;
    }
}
