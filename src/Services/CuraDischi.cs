/*
 * Turns Windows' own drive care (TRIM and scheduled optimization) back on, and runs an
 * optimization on demand, all through IMondoDischi. Accendi reads the state and acts only on a
 * clear "off". It then sets the state on and reads it again, and counts success only when the
 * setter and the reread agree. A successful change is logged as a VoceCura under Ripristino
 * "dischi" with Dati["cosa"]. The constructor registers Annulla under that key, and Annulla uses
 * "cosa" to pick the same read/set pair and switch it off. Each action also stores its result in
 * UltimaRiparazione.
 */
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>La manutenzione dei dischi che Windows fa da sé: il TRIM, l'ottimizzazione pianificata e quella fatta adesso.</summary>
public interface IMondoDischi
{
    /// <summary>Se il TRIM è acceso; null se non si legge.</summary>
    bool? TrimAcceso();
    /// <summary>
    /// The returned bool is never trusted alone: callers here pair it with a fresh read.
    /// </summary>
    bool ImpostaTrim(bool acceso);
    /// <summary>Se l'ottimizzazione automatica (l'attività pianificata di Windows) è accesa; null se non si legge.</summary>
    bool? OttimizzazioneAccesa();
    bool ImpostaOttimizzazione(bool accesa);
    /// <summary>Ottimizza il disco di Windows adesso, riferendo i passaggi.</summary>
    EsitoComando Ottimizza(Action<string> avanzamento);
}

/// <summary>
/// Riaccende il TRIM e l'ottimizzazione automatica dei dischi, e sa rispegnerli com'erano;
/// ottimizza il disco quando lo si chiede. Dopo ogni modifica lo stato si rilegge.
/// </summary>
public sealed class CuraDischi
{
    /// <summary>Chiave dell'annullamento in <see cref="CuraServizi.Annullatori"/>.</summary>
    public const string Ripristino = "dischi";

    private readonly IMondoDischi _mondo;
    private readonly RegistroCure? _registro;

    public CuraDischi(IMondoDischi mondo, CuraServizi? cure, RegistroCure? registro)
    {
        _mondo = mondo;
        _registro = registro;
        // Registering here lets undo entries saved with Ripristino "dischi" reach this instance's
        // Annulla.
        if (cure is not null) cure.Annullatori[Ripristino] = Annulla;
    }

    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    /// <summary>
    /// The "trim" and "ottimizzazione" strings are stored in Dati and must match the cases in
    /// Annulla's switch.
    /// </summary>
    public EsitoRiparazioneGuaio AccendiTrim() => Accendi("trim", "dischi.trim-accendi",
        Loc.T("Dischi: TRIM riacceso", "Drives: TRIM turned back on"), _mondo.TrimAcceso, _mondo.ImpostaTrim);

    public EsitoRiparazioneGuaio AccendiOttimizzazione() => Accendi("ottimizzazione", "dischi.ottimizzazione-accendi",
        Loc.T("Dischi: ottimizzazione automatica riaccesa", "Drives: automatic optimization turned back on"), _mondo.OttimizzazioneAccesa, _mondo.ImpostaOttimizzazione);

    public EsitoRiparazioneGuaio Ottimizza(Action<string> avanzamento)
    {
        EsitoComando r;
        // A null progress callback becomes a no-op. An exception becomes a not-started result that
        // carries its message, so the failure text can still be built.
        try { r = _mondo.Ottimizza(avanzamento ?? (_ => { })); }
        catch (Exception ex) { r = new EsitoComando { Avviato = false, Uscita = ex.Message }; }
        var e = new EsitoRiparazioneGuaio { Riuscita = r.Ok };
        e.Testo = r.Ok ? Loc.T("Windows ha ottimizzato il disco.", "Windows optimized the drive.")
                       : Loc.T("L'ottimizzazione non è riuscita: {0}.", "The optimization didn't succeed: {0}.", r.Motivo("cura-dischi", "ottimizzazione"));
        return UltimaRiparazione = e;
    }

    private EsitoRiparazioneGuaio Accendi(string cosa, string chiave, string voceCosa, Func<bool?> leggi, Func<bool, bool> imposta)
    {
        var e = new EsitoRiparazioneGuaio();
        bool? prima = null;
        // A read failure is only logged, and prima stays null.
        try { prima = leggi(); } catch (Exception ex) { Log.Warn("cura-dischi", cosa + ": " + ex.Message); }
        // Only a read of false goes ahead. Already on gives a not-started result that counts as a
        // success, and unreadable gives a not-started result that counts as a failure, with
        // nothing changed.
        if (prima != false)
        {
            e.NonAvviata = true;
            e.Riuscita = prima == true;
            e.Testo = prima == true ? Loc.T("È già acceso: niente da cambiare.", "It's already on: nothing to change.")
                                    : Loc.T("Riparazione non avviata: lo stato non si è potuto leggere. Niente è cambiato.", "Repair not started: the state couldn't be read. Nothing changed.");
            return UltimaRiparazione = e;
        }
        bool detto = imposta(true);
        bool? dopo = null;
        // A failed reread leaves dopo null, which counts as failure.
        try { dopo = leggi(); } catch { }
        // For example, if the setter returns true but the reread still says false, the repair is
        // reported as failed.
        e.Riuscita = detto && dopo == true;
        if (e.Riuscita)
            try
            {
                // With no registry the entry is null, and no undo hint is added. A registry error
                // is only logged and does not undo the success.
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = chiave, Cosa = voceCosa, Ripristino = Ripristino, Riuscita = true,
                    Dati = new Dictionary<string, string> { ["cosa"] = cosa },
                });
            }
            catch (Exception ex) { Log.Warn("cura-dischi", "registro: " + ex.Message); }
        e.Testo = e.Riuscita ? Loc.T("Riletto: è acceso.", "Checked again: it's on.")
                             : Loc.T("Risulta ancora spento: Windows non ha accettato la modifica.", "It still reads off: Windows didn't accept the change.");
        if (e.Voce != null)
        {
            e.Testo += " " + Loc.T("Da “Cosa è cambiato” si può rimettere com'era.", "It can be put back from “What changed”.");
            // The entry keeps the full text, including the undo hint.
            e.Voce.Esito = e.Testo;
        }
        return UltimaRiparazione = e;
    }

    /// <summary>Rispegne quello che la cura aveva riacceso, e rilegge.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // An empty cosa (null entry, another Ripristino key, or no "cosa" in Dati) matches no case
        // and is refused.
        string cosa = voce?.Ripristino == Ripristino && voce.Dati.TryGetValue("cosa", out var c) ? c : "";
        (Func<bool?> leggi, Func<bool, bool> imposta)? via = cosa switch
        {
            "trim" => (_mondo.TrimAcceso, _mondo.ImpostaTrim),
            "ottimizzazione" => (_mondo.OttimizzazioneAccesa, _mondo.ImpostaOttimizzazione),
            _ => null,
        };
        if (via is not { } v) return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        bool detto = v.imposta(false);
        bool? dopo = null;
        try { dopo = v.leggi(); } catch { }
        // Undo succeeds only when the setter accepted the change and the reread is exactly false.
        bool ok = detto && dopo == false;
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok ? Loc.T("Riletto: è di nuovo spento, com'era prima.", "Checked again: it's off again, as before.")
                       : Loc.T("Non è tornato com'era: Windows non ha accettato la modifica.", "It didn't go back as it was: Windows didn't accept the change."),
        };
    }
}
