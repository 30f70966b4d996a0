using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// One bar of the restore-point chart, one per day, with its height already scaled for drawing.
/// </summary>
public sealed class BarraPunti
{
    public string Date { get; set; } = "";
    public int Punti { get; set; }
    public double Height { get; set; }

    public string Etichetta => AvvioStorico.DataBreve(Date);
    public string Tooltip => Etichetta + " - " + Punti + " punti";
}

/// <summary>I punti di ripristino nello storico, come li mostra la pagina.</summary>
public static class RipristinoStorico
{
    /// <summary>
    /// Da quanti punti in meno tra due giorni si puo' dire che Windows ne ha eliminati. Windows tiene
    /// un limite di spazio per i propri punti: quando serve spazio nuovo butta via i piu' vecchi senza avvisare.
    /// </summary>
    public const int CaloMinimo = 2;

    /// <summary>L'altezza della barra del giorno con piu' punti.</summary>
    public const double AltezzaMassima = 56;

    /// <summary>
    /// Le barre degli ultimi giorni, scalate sul massimo del periodo mostrato e non di sempre.
    /// </summary>
    public static System.Collections.Generic.List<BarraPunti> SeriePunti(
        System.Collections.Generic.IEnumerable<DiarioPoint> punti, int massimoGiorni = 14)
    {
        // Rows with no date or a negative count are dropped. Sorting is ordinal on the date text,
        // so Date strings must sort as text in the same order as in time.
        var serie = (punti ?? System.Linq.Enumerable.Empty<DiarioPoint>())
            .Where(p => p != null && p.RestorePoints >= 0 && !string.IsNullOrEmpty(p.Date))
            .OrderBy(p => p.Date, System.StringComparer.Ordinal)
            .Select(p => new BarraPunti { Date = p.Date, Punti = p.RestorePoints })
            .ToList();

        // Keep only the newest days. For example, 20 days with massimoGiorni 14 skip the first 6.
        if (serie.Count > massimoGiorni)
            serie = serie.Skip(serie.Count - massimoGiorni).ToList();

        // The scale comes from the days kept, so an old peak outside the window does not flatten
        // today's bars.
        int massimo = serie.Count > 0 ? serie.Max(b => b.Punti) : 0;
        // Every bar is at least 3 high so a day stays visible. With a maximum of 8 points, a day
        // with 2 gets 2/8*56 = 14. If every day has 0, all bars are 3.
        foreach (var b in serie)
            b.Height = massimo <= 0 ? 3 : System.Math.Max(3, (double)b.Punti / massimo * AltezzaMassima);

        return serie;
    }

    /// <summary>
    /// L'ultimo calo di almeno <see cref="CaloMinimo"/> punti tra due giorni vicini, detto a parole:
    /// punti che non ci sono piu' senza che nessuno li abbia cancellati. Vuoto se non e' successo.
    /// </summary>
    public static string CaloRecente(System.Collections.Generic.List<BarraPunti> serie)
    {
        // A drop needs two days to compare, so a null series or fewer than two bars say nothing.
        if (serie == null || serie.Count < 2) return "";
        // The loop scans from the newest pair backwards, so only the latest drop is described. A
        // rise or a drop of 1 is skipped.
        for (int i = serie.Count - 1; i >= 1; i--)
        {
            // For example, 10 points yesterday and 7 today give tolti = 3, which reaches
            // CaloMinimo and reports "from 10 to 7" with today's label.
            int tolti = serie[i - 1].Punti - serie[i].Punti;
            if (tolti >= CaloMinimo)
                return Loc.T(
                    "Il {0} Windows ha eliminato {1} punti (da {2} a {3}): capita quando lo spazio riservato " +
                    "ai punti si riempie. Non durano per sempre: per questo conviene crearne uno prima di ogni intervento.",
                    "On {0} Windows removed {1} points (from {2} to {3}): it happens when the space reserved for points fills up. " +
                    "They don't last forever: that is why it pays to create one before every change.",
                    serie[i].Etichetta, tolti, serie[i - 1].Punti, serie[i].Punti);
        }
        return "";
    }

    /// <summary>
    /// Days are counted between calendar dates, not 24-hour spans. A date after riferimento also
    /// says "today".
    /// </summary>
    public static string Eta(System.DateTime quando, System.DateTime riferimento)
    {
        int giorni = (int)(riferimento.Date - quando.Date).TotalDays;
        if (giorni <= 0) return Loc.T("oggi", "today");
        if (giorni == 1) return Loc.T("ieri", "yesterday");
        return Loc.T("{0} giorni fa", "{0} days ago", giorni);
    }
}

/// <summary>
/// Il punteggio e gli avvisi da mostrare adesso, tenuti in un posto solo perche' ogni pagina dica lo stesso valore.
/// </summary>
public static class SaluteCorrente
{
    /// <summary>
    /// Guards every field below. Getters take it only long enough to copy a value, so two reads in
    /// a row can see different publications.
    /// </summary>
    static readonly object _serratura = new();

    // Tiene in ordine le pubblicazioni e il registro: si prende sempre prima di _serratura.
    static readonly object _serraturaDellaPubblicazione = new();
    /// <summary>
    /// -1 means no score yet. CeUnPunteggio, Giudizio and the register all test for a negative
    /// value.
    /// </summary>
    static int _punteggio = -1;
    /// <summary>
    /// -1 means the number of warnings is not known. It is separate from 0, which means nothing was
    /// found.
    /// </summary>
    static int _avvisi = -1;
    static bool _daSistemare;
    static string _giudizio = "";
    static System.DateTime _quando;
    static bool _daFotografiaSalvata;

    /// <summary>Le cose da guardare dell'ultima misura: null se non ce n'e' ancora una.</summary>
    static System.Collections.Generic.IReadOnlyList<CosaDaGuardare>? _cose;

    static System.Collections.Generic.IReadOnlyList<CosaDaGuardare> _nascoste = System.Array.Empty<CosaDaGuardare>();

    /// <summary>Entro quanti minuti una misura si dice fatta "adesso".</summary>
    public const int MinutiDiAdesso = 10;

    /// <summary>Le cose che l'utente ha scelto di nascondere.</summary>
    public static System.Collections.Generic.IReadOnlyList<CosaDaGuardare> Nascoste
    {
        get { lock (_serratura) return _nascoste; }
    }

    /// <summary>Le informazioni sul PC, oltre alle cose da guardare. Parte vuoto.</summary>
    static System.Collections.Generic.IReadOnlyList<CosaDaGuardare> _informazioni = System.Array.Empty<CosaDaGuardare>();

    /// <summary>Le informazioni messe insieme allo stesso modo dell'elenco delle cose.</summary>
    public static System.Collections.Generic.IReadOnlyList<CosaDaGuardare> Informazioni
    {
        get { lock (_serratura) return _informazioni; }
    }

    /// <summary>
    /// La coda della frase per le cose che l'utente ha scelto di ignorare: vuota se non ce ne sono.
    /// </summary>
    public static string CodaDelleIgnorate() => CodaDelleIgnorate(Nascoste.Count);
    public static string CodaDelleIgnorate(int n) => n > 0
        ? ", " + Loc.N(n, "più 1 che hai scelto di ignorare", "più {0} che hai scelto di ignorare",
            "plus 1 you chose to ignore", "plus {0} you chose to ignore") : "";

    /// <summary>
    /// Il badge di una voce secondo le cose da guardare; <paramref name="novita"/> si aggiunge se la voce ne ha una.
    /// </summary>
    public static BadgeDiVoce? BadgeDellaVoce(string voce, string? novita = null)
    {
        // Copies the list under the lock and calls Livello outside it. Livello takes the same lock
        // itself.
        System.Collections.Generic.IReadOnlyList<CosaDaGuardare>? cose;
        lock (_serratura) cose = _cose;
        string livello = Livello();
        // With no measure yet, the badge never counts as "to fix".
        if (cose == null)
            return ContoDelleCose.Badge(voce, null, false, novita);
        return ContoDelleCose.Badge(voce, cose, livello == "da-sistemare", novita);
    }

    public static int Punteggio { get { lock (_serratura) return _punteggio; } }
    public static int Avvisi { get { lock (_serratura) return _avvisi; } }
    /// <summary>Se il PC e' da sistemare e non solo da guardare.</summary>
    public static bool DaSistemare { get { lock (_serratura) return _daSistemare; } }

    /// <summary>Le cose da guardare dell'ultima misura, o null se non ce n'e' ancora una.</summary>
    public static System.Collections.Generic.IReadOnlyList<CosaDaGuardare>? Cose
    {
        get { lock (_serratura) return _cose; }
    }
    public static System.DateTime Quando { get { lock (_serratura) return _quando; } }

    /// <summary>
    /// Il punteggio e gli avvisi vengono da una fotografia salvata e non da una misura fatta su questo PC.
    /// </summary>
    public static bool DaFotografiaSalvata { get { lock (_serratura) return _daFotografiaSalvata; } }

    /// <summary>Vero se c'e' gia' un punteggio.</summary>
    public static bool CeUnPunteggio => Punteggio >= 0;

    /// <summary>
    /// Vero quando c'e' una misura piu' vecchia di <see cref="EtaMassimaDellaMisura"/> e da allora non si e'
    /// gia' riprovato di recente.
    /// </summary>
    public static bool MisuraDaRifare(bool ceUnPunteggio, System.DateTime quando, System.DateTime ultimoTentativo, System.DateTime adesso)
    {
        // With no score there is nothing to redo. A default quando also counts as no measure.
        if (!ceUnPunteggio) return false;
        // For example, a measure from 20 minutes ago with the last attempt 5 minutes ago returns
        // false. It returns true only once the attempt is also 15 or more minutes old.
        if (quando == default || adesso - quando < EtaMassimaDellaMisura) return false;
        return adesso - ultimoTentativo >= EtaMassimaDellaMisura;
    }

    /// <summary>Per quanto tempo una misura resta "appena fatta" prima di chiedere di rifarla.</summary>
    public static readonly System.TimeSpan EtaMassimaDellaMisura = System.TimeSpan.FromMinutes(15);

    /// <summary>
    /// La frase del giudizio sul punteggio senza il conto degli avvisi. Vuota se non c'e' ancora un punteggio.
    /// </summary>
    public static string Giudizio
    {
        // A stored sentence wins over the one built from the score. A negative score always gives
        // empty text.
        get { lock (_serratura) return _punteggio < 0 ? "" : (_giudizio.Length > 0 ? _giudizio : HealthScoreService.Giudizio(_punteggio)); }
    }

    /// <param name="daFotografiaSalvata">
    /// Il punteggio viene da una fotografia salvata: non prende il posto di una misura gia' fatta su questo PC.
    /// </param>
    public static void Pubblica(int punteggio, int avvisi = -1, bool? daSistemare = null, string? giudizio = null, System.DateTime? misuratoIl = null, bool daFotografiaSalvata = false, System.Collections.Generic.IReadOnlyList<CosaDaGuardare>? cose = null, System.Collections.Generic.IReadOnlyList<CosaDaGuardare>? nascoste = null, System.Collections.Generic.IReadOnlyList<CosaDaGuardare>? informazioni = null)
    {
        // A negative score is ignored, so Pubblica never clears a measure. Only Dimentica does
        // that.
        if (punteggio < 0) return;
        bool cambiato;
        // Lock order is always the publishing lock first, then _serratura, the same as in
        // Dimentica. Taking them the other way round elsewhere could deadlock.
        lock (_serraturaDellaPubblicazione)
        {
            lock (_serratura)
            {
                // The warnings count used to adjust the score comes from the new list, else the
                // new count, else the one already published.
                int coseViste = cose != null ? cose.Count : (avvisi >= 0 ? avvisi : _avvisi);
                punteggio = SemaforoStato.PunteggioConLeCose(punteggio, daSistemare ?? _daSistemare, coseViste);

                // La coda del giudizio resta quella di prima se non ne arriva una nuova.
                var codaNuova = CodaDel(!string.IsNullOrWhiteSpace(giudizio) ? giudizio : _giudizio);
                // Only the tail after the first comma is kept from the incoming or previous
                // sentence. The head is always rebuilt from the adjusted score, so it matches the
                // number.
                var giudizioNuovo = punteggio < 0 ? "" : HealthScoreService.Giudizio(punteggio) + codaNuova;

                // A saved snapshot never overwrites a score measured on this PC. It can replace
                // only nothing or another snapshot. This check runs before any field changes.
                if (daFotografiaSalvata && _punteggio >= 0 && !_daFotografiaSalvata) return;

                bool cambioLeCose = false;
                if (cose != null)
                {
                    // When a list is given, its length is the warnings count and overrides the
                    // avvisi argument.
                    avvisi = cose.Count;
                    cambioLeCose = _cose == null
                        || !System.Linq.Enumerable.SequenceEqual(_cose, cose)
                        || !System.Linq.Enumerable.SequenceEqual(_nascoste, nascoste ?? System.Array.Empty<CosaDaGuardare>())
                        || !System.Linq.Enumerable.SequenceEqual(_informazioni, informazioni ?? System.Array.Empty<CosaDaGuardare>());
                    // The lists are copied so later changes by the caller do not reach the shared
                    // state. Missing hidden or information lists become empty.
                    _cose = cose.ToList();
                    _informazioni = (informazioni ?? System.Array.Empty<CosaDaGuardare>()).ToList();
                    _nascoste = (nascoste ?? System.Array.Empty<CosaDaGuardare>()).ToList();
                }

                // This decides whether Cambiato fires. A null daSistemare or a negative avvisi
                // leave the old value, and so are not a change.
                cambiato = cambioLeCose || _punteggio != punteggio || (avvisi >= 0 && _avvisi != avvisi)
                           || (daSistemare.HasValue && _daSistemare != daSistemare.Value) || _giudizio != giudizioNuovo
                           || _daFotografiaSalvata != daFotografiaSalvata;
                _punteggio = punteggio;
                if (avvisi >= 0) _avvisi = avvisi;
                if (daSistemare.HasValue) _daSistemare = daSistemare.Value;
                _giudizio = giudizioNuovo;
                // Without misuratoIl, the measure time is the moment of publishing.
                _quando = misuratoIl ?? System.DateTime.Now;
                _daFotografiaSalvata = daFotografiaSalvata;
            }

            // Il registro si scrive anche quando non e' cambiato niente.
            PubblicaNelRegistro();
        }

        // Both events fire outside every lock, so a handler can read the properties without
        // deadlocking. Handler exceptions are swallowed so one listener cannot break publishing.
        if (cambiato) { try { Cambiato?.Invoke(); } catch { } }
        // Runs after every publication, so the "measured ..." sentence is announced even when
        // nothing else changed.
        AnnunciaLOra(System.DateTime.Now);
    }

    /// <summary>
    /// Called while the publishing lock is held, so register writes keep the order of publications.
    /// It takes _serratura itself only to copy the values.
    /// </summary>
    static void PubblicaNelRegistro()
    {
        int punteggio, avvisi; bool daSistemare; System.DateTime quando;
        lock (_serratura)
        {
            punteggio = _punteggio; avvisi = _avvisi; daSistemare = _daSistemare; quando = _quando;
        }
        var giudizio = Giudizio;
        // Nothing is written until there is a score. The warnings entry is written only when the
        // count is known.
        if (punteggio < 0) return;
        RegistroMisure.Pubblica("salute.punteggio", punteggio, "stato-del-pc",
            GiudizioDelPunteggio.Livello(punteggio), giudizio, quando: quando);
        if (avvisi >= 0)
            RegistroMisure.Pubblica("salute.da-guardare", avvisi, "stato-del-pc",
                SemaforoStato.Livello(punteggio, avvisi, daSistemare), FraseCompleta(), quando: quando);
    }

    /// <summary>La coda del giudizio dalla prima virgola in poi, vuota se non ce n'e'.</summary>
    static string CodaDel(string giudizio)
    {
        // For example, "Good, 2 things" gives ", 2 things". Text with no comma gives empty.
        int virgola = (giudizio ?? "").IndexOf(',');
        return virgola < 0 ? "" : giudizio!.Substring(virgola);
    }

    /// <summary>Il giudizio del punteggio nuovo con la coda che aveva il giudizio di prima.</summary>
    static string ConLaStessaCoda(int prima, string? giudizioPrima, int adesso)
    {
        // Replaces the old score's sentence with the new one's, keeping whatever followed it. If
        // the old sentence no longer starts as that score would phrase it, only the new phrase is
        // returned.
        string coda = HealthScoreService.Giudizio(adesso);
        if (prima < 0 || string.IsNullOrEmpty(giudizioPrima)) return coda;
        string vecchio = HealthScoreService.Giudizio(prima);
        if (!giudizioPrima!.StartsWith(vecchio, System.StringComparison.Ordinal)) return coda;
        return coda + giudizioPrima.Substring(vecchio.Length);
    }

    /// <summary>
    /// La frase che finisce nel cartellino e nel registro: il giudizio col conto degli avvisi.
    /// </summary>
    public static string FraseCompleta(bool quiSotto = false)
    {
        string g = Giudizio;
        if (g.Length == 0) return "";
        return g + CodaDelConto(Avvisi, quiSotto);
    }

    /// <summary>
    /// La coda col conto degli avvisi, anche per un numero diverso da quello appena pubblicato.
    /// </summary>
    public static string CodaDelConto(int avvisi, bool quiSotto = false)
    {
        if (avvisi <= 0) return "";
        // Red items are counted only when avvisi is the published count, because the stored list
        // belongs to that number. Any other number is worded as plain things to check.
        int rosse = avvisi == Avvisi ? RosseNelConto() : 0;
        string parole = rosse > 0
            ? ParoleDegliStati.PastigliaDelConto(avvisi, System.Math.Min(rosse, avvisi))
            : ParoleDegliStati.CoseDaControllare(avvisi);
        return " · " + parole + (quiSotto ? Loc.T(", qui sotto", ", below") : "");
    }

    /// <summary>
    /// Quante delle cose trovate sono da sistemare; almeno una se il PC e' da sistemare.
    /// </summary>
    static int RosseNelConto()
    {
        var cose = Cose;
        int rosse = cose?.Count(c => c.DaSistemare) ?? 0;
        // If the PC is flagged to fix but no single item is, the count still shows one red item,
        // so the wording agrees with the level.
        return DaSistemare && rosse == 0 ? 1 : rosse;
    }

    /// <summary>Il titolo da mettere sopra la misura.</summary>
    public static string Titolo() => GiudizioDelPunteggio.Titolo(Punteggio, Avvisi);

    /// <summary>
    /// La pastiglia del conto: la frase, il livello e quante sono le cose da guardare.
    /// </summary>
    public static (string giudizio, string livello, int avvisi) PastigliaDelConto()
    {
        var cose = Cose;
        // The stored list wins over the bare count. With neither, avvisi is -1 and the level is
        // "sconosciuto".
        int avvisi = cose?.Count ?? Avvisi;
        string livello = cose != null ? ContoDelleCose.LivelloDelConto(cose)
            : avvisi < 0 ? "sconosciuto" : avvisi == 0 ? "ok" : DaSistemare ? "da-sistemare" : "da-guardare";
        string badge = ParoleDegliStati.PastigliaDelConto(avvisi, RosseNelConto());
        // The badge text stays empty until there is a score, while the level and count are still
        // returned.
        return (CeUnPunteggio ? badge : "", livello, avvisi);
    }

    public static string Livello()
    {
        lock (_serratura) return SemaforoStato.Livello(_punteggio, _avvisi, _daSistemare);
    }

    /// <summary>La frase su quando e' stata fatta la misura, come "misurato alle 09:30"; vuota se non c'e'.</summary>
    public static string QuandoMisurato() => QuandoMisurato(System.DateTime.Now);

    public static string QuandoMisurato(System.DateTime adesso)
    {
        System.DateTime quando; bool daFotografiaSalvata; int punteggio;
        lock (_serratura) { quando = _quando; daFotografiaSalvata = _daFotografiaSalvata; punteggio = _punteggio; }
        // Empty when there is no score or no time, even if some other field is set.
        if (punteggio < 0 || quando == default) return "";
        return QuandoMisurato(quando, daFotografiaSalvata, adesso);
    }

    /// <summary>
    /// Una misura da fotografia salvata non si dice mai fatta "adesso": si dice la sua ora o la sua data.
    /// </summary>
    public static string QuandoMisurato(System.DateTime quando, bool daFotografiaSalvata, System.DateTime adesso)
    {
        // Up to 10 minutes old is "just now". A time up to 1 minute ahead of adesso, such as clock
        // skew, still counts. A time further ahead falls through, and because giorni is 0 or less
        // it shows the clock time.
        if (!daFotografiaSalvata && (adesso - quando).TotalMinutes < MinutiDiAdesso && quando <= adesso.AddMinutes(1))
            return Loc.T("misurato adesso", "measured just now");
        int giorni = (int)(adesso.Date - quando.Date).TotalDays;
        if (giorni <= 0) return Loc.T("misurato alle {0}", "measured at {0}", quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate));
        if (giorni == 1) return Loc.T("misurato ieri", "measured yesterday");
        return Loc.T("misurato {0} giorni fa", "measured {0} days ago", giorni);
    }

    public static event System.Action? Cambiato;

    /// <summary>
    /// Dimentica l'ultima misura, per esempio prima di rifarla da capo.
    /// </summary>
    public static void Dimentica()
    {
        // The state is cleared under both locks in the usual order. The register is cleared in a
        // second section, so a reader can briefly see empty state with old register entries.
        lock (_serraturaDellaPubblicazione)
        {
            lock (_serratura)
            {
                _punteggio = -1;
                _avvisi = -1;
                _daSistemare = false;
                _giudizio = "";
                _quando = default;
                _cose = null;
                _nascoste = System.Array.Empty<CosaDaGuardare>();
                _informazioni = System.Array.Empty<CosaDaGuardare>();
                _daFotografiaSalvata = false;
                // Resetting this makes the next AnnunciaLOra report a change, since it computes
                // empty text against the old one.
                _oraAnnunciata = "";
            }
        }
        lock (_serraturaDellaPubblicazione)
        {
            RegistroMisure.Dimentica("salute.punteggio");
            RegistroMisure.Dimentica("salute.da-guardare");
        }
    }

    static string _oraAnnunciata = "";

    /// <summary>
    /// Avvisa quando la frase su quando e' stata fatta la misura cambia, anche senza una misura nuova: va chiamata a
    /// intervalli regolari. Vero se la frase e' cambiata.
    /// </summary>
    public static bool AnnunciaLOra(System.DateTime adesso)
    {
        // The sentence is built before the lock, which QuandoMisurato takes itself. Only the
        // compare-and-store runs under _serratura.
        string ora = QuandoMisurato(adesso);
        lock (_serratura)
        {
            if (ora == _oraAnnunciata) return false;
            _oraAnnunciata = ora;
        }
        try { OraCambiata?.Invoke(); } catch { }
        return true;
    }

    /// <summary>
    /// Scatta quando cambia la frase su quando e' stata fatta la misura.
    /// </summary>
    public static event System.Action? OraCambiata;

    /// <summary>
    /// Chi sa fare una misura nuova, se c'e'.
    /// </summary>
    public static System.Func<System.Threading.Tasks.Task>? ChiediUnaMisura { get; set; }

    /// <summary>
    /// Chiede una misura passando da <see cref="LavoroLasciato"/>, con un tempo massimo: vero se ne e' arrivata
    /// una piu' recente.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> RimisuraAdesso(System.TimeSpan limite)
    {
        // Copies the delegate once so a concurrent reassignment cannot make it null between the
        // check and the call.
        var quanto = ChiediUnaMisura;
        if (quanto == null) return false;
        var prima = Quando;
        // A timeout or any exception counts as no new measure.
        try { if (!await BraleTra.Helpers.LavoroLasciato.EntroAsync(quanto(), limite, "misura chiesta dal telefono").ConfigureAwait(false)) return false; }
        catch { return false; }
        // Success is judged only by a newer Quando. A request that finishes without publishing
        // returns false.
        return Quando > prima;
    }
}

/// <summary>
/// La salute dei dischi per lettera di unita', unendo quella letta da Windows a quella dei contatori SMART e delle
/// previsioni di guasto.
/// </summary>
public static class SaluteDischi
{
    static readonly object _serratura = new();
    /// <summary>
    /// This dictionary is always replaced as a whole, never changed in place, so a reference copied
    /// under the lock can be read after releasing it.
    /// </summary>
    static System.Collections.Generic.Dictionary<char, (Models.DiskHealth salute, string motivo)> _perLettera = new();
    static System.DateTime _letto = System.DateTime.MinValue;

    /// <summary>Dopo quanto si riprova se la lettura non e' riuscita.</summary>
    internal static readonly TimeSpan RiprovaDopo = TimeSpan.FromMinutes(1);
    /// <summary>Quanto resta in memoria una lettura prima di rileggere i dischi.</summary>
    internal static TimeSpan Durata = TimeSpan.FromMinutes(10);
    internal static System.Func<System.Collections.Generic.List<SmartDisk>> LeggiSmart = () => new SmartReadService().Read();
    internal static System.Func<System.Collections.Generic.List<SmartPoint>> LeggiStorico =
        () => new SmartHistoryService().Load();

    /// <summary>
    /// Keeps the worse of the two. This relies on DiskHealth values growing with severity, the same
    /// ordering Componi and Fonte compare with.
    /// </summary>
    public static Models.DiskHealth Unisci(Models.DiskHealth windows, Models.DiskHealth smart) => (Models.DiskHealth)System.Math.Max((int)windows, (int)smart);

    // Le fonti della salute di un disco.
    public const string DaWindows = "windows";
    public const string DaSmart = "smart";
    public const string DaEntrambi = "windows+smart";

    /// <summary>
    /// Da dove viene la salute mostrata per il disco: da Windows, dai contatori SMART quando sono loro a dire il
    /// peggio, o da entrambi quando dicono la stessa cosa.
    /// </summary>
    public static string Fonte(Models.DiskHealth windows, Models.DiskHealth smart) =>
        smart <= Models.DiskHealth.Good ? DaWindows : windows == smart ? DaEntrambi
        : smart > windows ? DaSmart : DaWindows;

    /// <summary>La fonte della salute detta a parole.</summary>
    public static string Origine(string fonte) => fonte switch
    {
        DaSmart => Loc.T("dai contatori SMART del disco", "from the drive's SMART counters"),
        DaEntrambi => Loc.T("da Windows e dai contatori SMART", "from Windows and the SMART counters"),
        _ => Loc.T("letto da Windows", "read by Windows"),
    };

    public static System.ValueTuple<Models.DiskHealth, string> DaiContatori(char lettera)
    {
        // Keys are stored upper-case, so "c" and "C" find the same disk.
        lettera = char.ToUpperInvariant(lettera);
        System.Collections.Generic.Dictionary<char, System.ValueTuple<Models.DiskHealth, string>> v;
        // The disks may be reread while the lock is held, so the first caller after expiry waits
        // for the read and the others wait on the lock.
        lock (_serratura) { RileggiSeServe(); v = _perLettera; }
        // A letter with no entry is Unknown with an empty reason.
        return v.TryGetValue(lettera, out var g) ? g : (Models.DiskHealth.Unknown, "");
    }

    /// <summary>
    /// Aggiorna gli appunti con una lettura dei dischi e uno storico gia' in mano a chi chiama.
    /// </summary>
    public static void Aggiorna(
        System.Collections.Generic.List<SmartDisk> dischi,
        System.Collections.Generic.List<SmartPoint> storico)
    {
        var nuova = Componi(dischi, storico);
        // A result passed in here also restarts the Durata window, so no reread happens for the
        // next 10 minutes.
        lock (_serratura) { _perLettera = nuova; _letto = System.DateTime.UtcNow; }
    }

    public static System.Collections.Generic.HashSet<string> LettereCritiche()
    {
        System.Collections.Generic.Dictionary<char, System.ValueTuple<Models.DiskHealth, string>> v;
        lock (_serratura) { RileggiSeServe(); v = _perLettera; }
        var l = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var kv in v)
            if (kv.Value.Item1 == Models.DiskHealth.Critical) l.Add(kv.Key.ToString());
        return l;
    }

    /// <summary>
    /// Le lettere dei dischi da controllare o da sistemare, non solo di quelli critici.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> LettereNonSane()
    {
        System.Collections.Generic.Dictionary<char, System.ValueTuple<Models.DiskHealth, string>> v;
        lock (_serratura) { RileggiSeServe(); v = _perLettera; }
        var l = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var kv in v)
            if (kv.Value.Item1 is Models.DiskHealth.Critical or Models.DiskHealth.Warning)
                l.Add(kv.Key.ToString());
        return l;
    }

    /// <summary>Svuota gli appunti, cosi' la prossima richiesta rilegge i dischi.</summary>
    public static void Dimentica()
    {
        // MinValue makes the next call see an expired reading and read the disks again.
        lock (_serratura) { _perLettera = new(); _letto = System.DateTime.MinValue; }
    }

    public static System.Collections.Generic.Dictionary<char, System.ValueTuple<Models.DiskHealth, string>> Componi(
        System.Collections.Generic.List<SmartDisk> dischi, System.Collections.Generic.List<SmartPoint> storico)
    {
        var r = new System.Collections.Generic.Dictionary<char, System.ValueTuple<Models.DiskHealth, string>>();
        dischi ??= new();
        var report = FailurePredictionService.Valuta(dischi, storico ?? new());
        foreach (var d in dischi)
        {
            // Disks with no letters, or whose state is Unknown, add nothing, so such letters read
            // as Unknown later.
            if (d == null || string.IsNullOrWhiteSpace(d.Drives)) continue;
            // Per ogni lettera del disco vince la salute piu' grave tra i dischi che la portano.
            var da = DeiContatori(d, report);
            var salute = da.Item1; var motivo = da.Item2;
            if (salute == Models.DiskHealth.Unknown) continue;
            foreach (var c in d.Drives.Where(char.IsLetter))
            {
                char lettera = char.ToUpperInvariant(c);
                // Keeps the worse state when several disks share a letter. On a tie, the first
                // disk's reason stays.
                if (!r.TryGetValue(lettera, out var attuale) || salute > attuale.Item1)
                    r[lettera] = (salute, motivo);
            }
        }
        return r;
    }

    /// <summary>
    /// La salute di un solo disco secondo le previsioni del report che lo riguardano; sconosciuta se del disco
    /// non si sa nulla.
    /// </summary>
    public static System.ValueTuple<Models.DiskHealth, string> DeiContatori(SmartDisk d, PrevisioneReport? report)
    {
        if (d == null) return (Models.DiskHealth.Unknown, "");
        // Predictions are matched to the disk by exact, case-sensitive label.
        var riferite = (report?.Previsioni ?? new()).Where(p => string.Equals(p.Componente, d.Label, StringComparison.Ordinal)).ToList();
        // A disk with no SMART data, no failure flag and no predictions is Unknown rather than
        // Good.
        if (!d.HasAttributes && !d.SmartDisponibile && !d.PredictFailure && riferite.Count == 0) return (Models.DiskHealth.Unknown, "");
        // Vince la previsione piu' grave, e il suo titolo fa da motivo.
        var migliore = Models.DiskHealth.Good;
        var motivo = "";
        foreach (var p in riferite)
        {
            // Any severity other than "critical" or "warning" counts as Good and never supplies a
            // reason.
            var g = p.Severita == "critical" ? Models.DiskHealth.Critical : p.Severita == "warning" ? Models.DiskHealth.Warning : Models.DiskHealth.Good;
            if (g > migliore) { migliore = g; motivo = p.Titolo ?? ""; }
        }
        return (migliore, motivo);
    }

    /// <summary>La salute del disco in una parola.</summary>
    public static string Parola(Models.DiskHealth h) => h switch
    {
        Models.DiskHealth.Good => ParoleDegliStati.NellaNorma,
        Models.DiskHealth.Warning => ParoleDegliStati.DaControllare,
        Models.DiskHealth.Critical => ParoleDegliStati.DaSistemare,
        _ => ParoleDegliStati.NonLetto,
    };

    static System.Collections.Generic.Dictionary<char, (Models.DiskHealth salute, string motivo)>? Calcola()
    {
        try
        {
            List<SmartPoint> storico;
            // A missing or unreadable history only removes trends. The SMART read still goes ahead
            // with an empty history.
            try { storico = LeggiStorico() ?? new List<SmartPoint>(); } catch { storico = new List<SmartPoint>(); }
            return Componi(LeggiSmart(), storico);
        }
        catch (Exception ex) { Log.Warn("dischi", "contatori dei dischi non letti: " + ex.Message); return null; }
    }

    static void RileggiSeServe()
    {
        // Callers hold _serratura, so the reads and writes of _letto and _perLettera here are
        // protected.
        if (DateTime.UtcNow - _letto < Durata) return;
        var (perLettera, ok) = DopoLaLettura(_perLettera, Calcola());
        _perLettera = perLettera;
        // After a failed or rejected read, _letto is set back so the cache expires after
        // RiprovaDopo instead of Durata. With 10 and 1 minutes, it becomes now minus 9 minutes,
        // and the next try comes in 1 minute.
        _letto = ok ? DateTime.UtcNow : DateTime.UtcNow - Durata + RiprovaDopo;
    }

    /// <summary>
    /// Cosa tenere dopo una lettura: una lettura fallita, o vuota quando prima c'erano guasti, non cancella quello che
    /// si sapeva gia', e in quel caso si riprova presto.
    /// </summary>
    internal static System.ValueTuple<System.Collections.Generic.Dictionary<char, System.ValueTuple<Models.DiskHealth, string>>, bool> DopoLaLettura(
        System.Collections.Generic.Dictionary<char, System.ValueTuple<Models.DiskHealth, string>>? prima,
        System.Collections.Generic.Dictionary<char, System.ValueTuple<Models.DiskHealth, string>>? nuova)
    {
        prima ??= new();
        // A failed read keeps the old data and reports failure.
        if (nuova == null) return (prima, false);
        bool avevaGuasti = prima.Values.Any(v => v.Item1 > Models.DiskHealth.Good);
        // An empty reading is accepted only if nothing was wrong before. Otherwise known faults
        // would vanish, for example when the disk stops answering.
        if (nuova.Count == 0 && avevaGuasti) return (prima, false);
        return (nuova, true);
    }

    /// <summary>Unisce alla salute letta da Windows quella dei contatori SMART, con la fonte e il motivo.</summary>
    public static void Applica(Models.DiskInfo d)
    {
        // The letter is the first character of Name. An empty name leaves the disk untouched.
        if (d == null || string.IsNullOrEmpty(d.Name)) return;
        var (smart, motivo) = DaiContatori(d.Name[0]);
        // Keeps Windows' own verdict before it is overwritten with the combined one.
        d.SaluteWindows = d.Health;
        d.Health = Unisci(d.SaluteWindows, smart);
        d.FonteSalute = Fonte(d.SaluteWindows, smart);
        // A reason is shown only when SMART reports something worse than Good.
        d.MotivoSalute = smart > Models.DiskHealth.Good ? motivo : "";
    }
}

/// <summary>Una riga del confronto tra la misura di oggi e una precedente.</summary>
public sealed class RigaMisura
{
    public string Nome { get; set; } = "";
    public string OggiText { get; set; } = "";
    public string PrimaText { get; set; } = "";
    public string PrimaQuando { get; set; } = "";
}
