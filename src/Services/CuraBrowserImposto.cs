using System.Text.Json;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

// Toglie alle sorgenti le impostazioni imposte ai browser e fissa come si torna indietro:
// rimettere a posto le stesse righe. Le impostazioni imposte sono estensioni forzate, pagine
// di ricerca e pagine iniziali.
//
// La cura diventa una VOCE nella scheda "Cosa è cambiato": da lì si può rimettere com'era.
public sealed class CuraBrowserImposto
{
    // L'identificativo del modo di tornare indietro, legato a questa cura negli annullatori e
    // nelle voci del registro.
    public const string Ripristino = "browser-imposto";

    private readonly IMondoBrowserImposto _mondo;
    private readonly RegistroCure? _registro;

    /// <summary>
    /// The undo handler is registered under Ripristino, so entries saved with that id are routed
    /// back to Annulla.
    /// </summary>
    public CuraBrowserImposto(IMondoBrowserImposto mondo, CuraServizi? cure, RegistroCure? registro)
    {
        _mondo = mondo;
        _registro = registro;
        if (cure is not null) cure.Annullatori[Ripristino] = Annulla;
    }

    // L'ultima riparazione avviata: così la scheda "Cosa è cambiato" può legare proprio quella voce.
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // Toglie le impostazioni imposte e registra la voce con il contenuto delle righe.
    // Se non c'è niente da togliere, o non è certo che si possa, la riparazione non parte.
    public EsitoRiparazioneGuaio Togli()
    {
        var e = new EsitoRiparazioneGuaio();
        FattiBrowserImposto? prima = null;
        // A failed reading leaves prima null, which SiPuoTogliere receives as it is.
        try { prima = _mondo.Leggi(); } catch { }
        if (!BrowserImposto.SiPuoTogliere(prima))
        {
            e.NonAvviata = true;
            e.Testo = Loc.T(
                "Riparazione non avviata: niente di imposto ai browser, oppure non è certo che si possa toccare.",
                "Repair not started: nothing imposed on the browsers, or it is not certain it can be touched.");
            UltimaRiparazione = e;
            return e;
        }
        // The rows removed are exactly the rows just read, so the saved entry matches what was
        // deleted.
        var tolti = prima!.Criteri;
        var sicuri = _mondo.Togli(tolti);

        FattiBrowserImposto? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        // If the second reading fails or is incomplete, the removal cannot be confirmed and counts
        // as not done.
        var riletto = dopo is not null && dopo.Letti;
        // A row counts as still present when root, key and value name match, even if its data
        // changed.
        var resta = !riletto || dopo!.Criteri.Any(c => tolti.Any(t =>
            t.Radice == c.Radice && t.Chiave == c.Chiave && t.Valore == c.Valore));
        // Success needs both: every delete went through and the second reading shows none of the
        // rows.
        e.Riuscita = sicuri && !resta;

        if (e.Riuscita)
        {
            try
            {
                // An entry is saved only on success; a registry failure is logged and leaves Voce
                // null, so no undo is offered.
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "browser.togli-imposte",
                    Cosa = Loc.T("Impostazioni imposte ai browser tolte", "Settings imposed on the browsers removed"),
                    Ripristino = Ripristino,
                    Dati = new Dictionary<string, string>
                    {
                        ["criteri"] = JsonSerializer.Serialize(tolti),
                    },
                    Riuscita = true,
                });
            }
            catch (Exception ex) { Log.Warn("browser", $"registro: {ex.Message}"); }
        }

        e.Testo = e.Riuscita
            ? Loc.T(
                "Riletto: niente è più imposto ai browser. Chiudi e riapri il browser: le impostazioni tornano tue.",
                "Checked again: nothing is imposed on the browsers anymore. Close and reopen the browser: the settings are yours again.")
            : Loc.T(
                "Qualche impostazione risulta ancora imposta: Windows non ha accettato tutte le modifiche.",
                "Some settings are still imposed: Windows did not accept all the changes.");
        if (e.Voce is not null)
            e.Testo += " " + Loc.T(
                "Da “Cosa è cambiato” si può rimettere com'era.",
                "It can be put back from “What changed”.");
        // The entry keeps the same final text shown to the user.
        if (e.Voce is not null) e.Voce.Esito = e.Testo;
        UltimaRiparazione = e;
        return e;
    }

    // Riscrive le stesse righe e rilegge che ci siano tutte, con lo stesso contenuto.
    public EsitoCura Annulla(VoceCura voce)
    {
        // An entry from another repair, or one without rows, is refused rather than failed.
        if (voce is null || voce.Ripristino != Ripristino ||
            !voce.Dati.TryGetValue("criteri", out var json))
            return new EsitoCura
            {
                Rifiutata = true,
                Riuscita = false,
                Testo = Loc.T("Niente da annullare.", "Nothing to undo."),
            };
        List<CriterioBrowser> criteri;
        // Unreadable JSON is also refused; JSON null becomes an empty list.
        try { criteri = JsonSerializer.Deserialize<List<CriterioBrowser>>(json) ?? new(); }
        catch { return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") }; }

        var sicuri = _mondo.Rimetti(criteri);
        FattiBrowserImposto? ora = null;
        try { ora = _mondo.Leggi(); } catch { }
        // Undo is confirmed only if every row is back with the same data; an empty list with a
        // good reading counts as done.
        var ok = sicuri && ora is not null && criteri.All(c => ora.Criteri.Any(o =>
                  o.Radice == c.Radice && o.Chiave == c.Chiave && o.Valore == c.Valore && o.Dato == c.Dato));
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok
                ? Loc.T("Riletto: le impostazioni dei browser sono di nuovo com'erano prima.", "Checked again: the browser settings are back as they were.")
                : Loc.T("Le impostazioni dei browser non sono tornate com'erano.", "The browser settings did not come back as they were."),
        };
    }
}
