using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Spegne il protocollo di rete SMB 1.0 — il "vecchio" che oggi Windows raccomanda di lasciar
/// fuori, perche' e' lento e insicuro — e sa rimetterlo come stava.
///
/// Spegnerlo puo' interrompere un programma rimasto fermo al vecchio protocollo: per questo non
/// si procede finche' non e' certo che si possa toccare. Dopo ogni modifica lo stato si rilegge.
/// </summary>
public sealed class CuraSmb1
{
    /// <summary>Chiave dell'annullamento in <see cref="CuraServizi.Annullatori"/>.</summary>
    public const string Ripristino = "smb1";

    /// <summary>
    /// Reads and changes the SMB 1.0 state; every result below comes from a fresh read through it,
    /// never from what a command returned.
    /// </summary>
    private readonly IMondoSmb1 _mondo;
    private readonly RegistroCure _registro;

    public CuraSmb1(IMondoSmb1 mondo, CuraServizi cure, RegistroCure registro)
    {
        _mondo = mondo;
        _registro = registro;
        // Registers the undo under the same key stored in each log entry, so the "What changed"
        // view can call back here; with no services, undo is never wired up.
        if (cure != null) cure.Annullatori[Ripristino] = Annulla;
    }

    /// <summary>L'ultima cosa fatta qui — per la grafica.</summary>
    public EsitoRiparazioneGuaio UltimaRiparazione { get; private set; }

    /// <summary>
    /// Spegne SMB 1.0. E VERIFICA SUBITO — legge di nuovo, invece di credere al
    /// comando.
    /// </summary>
    public EsitoRiparazioneGuaio Spegni()
    {
        var e = new EsitoRiparazioneGuaio();

        // Lo stato si legge PRIMA, anche per sapere se si puo' farlo davvero.
        FattiSmb1? prima = null;
        // A failed read leaves prima null, and SiPuoSpegnere then decides whether to stop, so an
        // unreadable state never reaches Imposta.
        try { prima = _mondo.Leggi(); } catch { }

        // Se non e' certo che si possa spegnere qui si smette — e lo si dice.
        if (!Smb1Acceso.SiPuoSpegnere(prima))
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: SMB 1.0 è già spento, qualcosa lo usa, oppure non è certo che si possa toccare.",
                            "Repair not started: SMB 1.0 is already off, something uses it, or it isn't certain it can be touched.");
            UltimaRiparazione = e;
            return e;
        }

        // The return value only says the command was accepted; success also needs the read that
        // follows.
        bool detto = _mondo.Imposta(false);

        FattiSmb1? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }

        // Both "off now" and "off at next restart" count as success; any other state, or an
        // unreadable one, counts as failure.
        e.Riuscita = detto && dopo != null
            && (dopo.Stato == StatoSmb1.SpegnimentoAlRiavvio || dopo.Stato == StatoSmb1.Spento);

        // Se Windows ha preso l'ordine per il prossimo avvio, dirlo chiaro.
        e.ServeRiavvio = e.Riuscita && dopo!.Stato == StatoSmb1.SpegnimentoAlRiavvio;

        // Solo uno spegnimento riuscito finisce nel registro delle cure.
        if (e.Riuscita)
        {
            try
            {
                // A failure in the log only produces a warning: the protocol is already off, so
                // the result stays a success, but with no entry there is no undo link.
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "smb1.spegni",
                    Cosa = Loc.T("Vecchio SMB 1.0 spento", "Old SMB 1.0 turned off"),
                    Ripristino = Ripristino,
                    Riuscita = true,
                });
            }
            catch (Exception ex) { Log.Warn(Ripristino, "registro: " + ex.Message); }
        }

        // The message is chosen here because it depends on both Riuscita and ServeRiavvio, which
        // were only known after the second read.
        e.Testo = !e.Riuscita
            ? Loc.T("SMB 1.0 risulta ancora acceso: Windows non ha accettato la modifica.",
                    "SMB 1.0 is still on: Windows didn't accept the change.")
            : e.ServeRiavvio
                ? Loc.T("Riletto: Windows spegne SMB 1.0 al prossimo riavvio. BraleTra non riavvia da solo; dopo il riavvio lo ricontrolla.",
                        "Checked again: Windows turns SMB 1.0 off at the next restart. BraleTra doesn't restart on its own; after the restart it checks again.")
                : Loc.T("Riletto: SMB 1.0 è spento.",
                        "Checked again: SMB 1.0 is off.");
        // The undo hint is added only when an entry exists, since undo starts from that entry.
        if (e.Voce != null)
            e.Testo += " " + Loc.T("Da “Cosa è cambiato” si può rimettere com'era.",
                                   "It can be put back from “What changed”.");
        // Il testo finale resta anche nella voce del registro.
        if (e.Voce != null) e.Voce.Esito = e.Testo;

        UltimaRiparazione = e;
        return e;
    }

    /// <summary>Annulla lo spegnimento: lo riaccende, e legge se e' davvero tornato.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // Only entries written by this class (key "smb1") are undone; anything else is refused
        // without touching the system.
        if (voce == null || voce.Ripristino != Ripristino)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        // Imposta is called with no check of the current state first, unlike Spegni; the read
        // afterwards decides the result.
        bool detto = _mondo.Imposta(true);

        FattiSmb1? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }

        // Turning it back on counts as success whether it is on now or only at the next restart.
        bool ok = detto && dopo != null
            && (dopo.Stato == StatoSmb1.Acceso || dopo.Stato == StatoSmb1.AccensioneAlRiavvio);

        return new EsitoCura
        {
            Riuscita = ok,
            Testo = !ok
                ? Loc.T("SMB 1.0 non si è riacceso: Windows non ha accettato la modifica.",
                        "SMB 1.0 didn't turn back on: Windows didn't accept the change.")
                : dopo!.Stato == StatoSmb1.AccensioneAlRiavvio
                    ? Loc.T("Riletto: SMB 1.0 si riaccende al prossimo riavvio, com'era prima.",
                            "Checked again: SMB 1.0 turns back on at the next restart, as before.")
                    : Loc.T("Riletto: SMB 1.0 è di nuovo acceso, com'era prima.",
                            "Checked again: SMB 1.0 is on again, as before."),
        };
    }

    /// <summary>
    /// Allo stato rimasto DOPO un riavvio: dice com'e' finita la modifica rimasta a meta'.
    /// Null se lo stato non si riesce a leggere.
    /// </summary>
    public EsitoDopoIlRiavvio EsitoDopoIlRiavvio()
    {
        // Both a failed read and a failed mapping give null, so the caller cannot tell
        // "unreadable" apart from any other failure.
        try { return Smb1Acceso.EsitoAlRiavvio(_mondo.Leggi().Stato); }
        catch { return null; }
    }
}
