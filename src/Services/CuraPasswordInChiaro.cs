using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Toglie la password in chiaro: la cura di una riparazione. Rilegge prima e dopo, e registra la cura
/// solo se la rilettura conferma che la password non c'è più.
/// </summary>
public sealed class CuraPasswordInChiaro
{
    private readonly IMondoPasswordDiAccesso _mondo;
    private readonly RegistroCure _registro;

    public CuraPasswordInChiaro(IMondoPasswordDiAccesso mondo, RegistroCure registro)
    {
        _mondo = mondo;
        _registro = registro;
    }

    /// <summary>L'esito dell'ultima chiamata a <see cref="Togli"/>.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    /// <summary>Togli e verifica. Non apre conferme: è la cura di una riparazione, non il comando del pulsante.</summary>
    public EsitoRiparazioneGuaio Togli()
    {
        EsitoRiparazioneGuaio esito = new();
        FattiPasswordDiAccesso? fatti = null;
        // If reading throws, fatti stays null and SiPuoTogliere receives null, so the decision is
        // left to that check.
        try { fatti = _mondo.Leggi(); }
        catch { /* senza fatti non si sa cosa toccare */ }
        if (!PasswordDiAccesso.SiPuoTogliere(fatti))
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T(
                "Riparazione non avviata: nessuna password in chiaro, oppure non è certo che si possa toccare.",
                "Repair not started: no password in plain text, or it isn't certain it can be touched.");
            UltimaRiparazione = esito;
            return esito;
        }
        bool tolta = _mondo.TogliLaPasswordInChiaro();
        FattiPasswordDiAccesso? dopo = null;
        try { dopo = _mondo.Leggi(); }
        catch { }
        // Success needs both the write and a fresh read that worked and shows no password; a
        // reread that failed counts as a failure even when the write returned true.
        esito.Riuscita = tolta && dopo is { AccessoLetto: true, PasswordInChiaro: false };
        if (esito.Riuscita)
        {
            try
            {
                // The record is written only on success, and an error while recording is logged
                // without turning the repair into a failure.
                esito.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "password.togli-chiaro",
                    Cosa = Loc.T("Password in chiaro tolta", "Plain-text password removed"),
                    Riuscita = true,
                });
            }
            catch (Exception ex) { Log.Warn("password", "registro: " + ex.Message); }
        }
        // fatti cannot be null here: success is reachable only after SiPuoTogliere accepted it.
        // The text uses the state before the removal to say whether automatic sign-in was on.
        esito.Testo = esito.Riuscita
            ? fatti!.AccessoAutomatico
                ? Loc.T("Riletto: la password non è più scritta in chiaro. Alla prossima accensione Windows la chiede.",
                        "Checked again: the password is no longer written in plain text. At the next startup Windows asks for it.")
                : Loc.T("Riletto: la password non è più scritta in chiaro.",
                        "Checked again: the password is no longer written in plain text.")
            : Loc.T("La password risulta ancora scritta in chiaro: Windows non ha accettato la modifica.",
                    "The password is still written in plain text: Windows didn't accept the change.");
        // The entry gets the final text after it is built, because Registra runs before the text
        // is chosen.
        if (esito.Voce is not null) esito.Voce.Esito = esito.Testo;
        UltimaRiparazione = esito;
        return esito;
    }
}
