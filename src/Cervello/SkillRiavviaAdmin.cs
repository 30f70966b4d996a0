/*
 * Restarts the app and asks Windows for administrator permissions through the UAC prompt. Passi
 * returns a single confirmed, yellow-level step whose Esegui is Riavvia. Riavvia first checks the
 * context's Attrezzi to see whether permissions are already held, and otherwise hands the relaunch
 * to RiavvioConPermessi. Every path that attempts the relaunch ends the step sequence there.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Fa ripartire l'app chiedendo a Windows i permessi di amministratore
/// (il prompt UAC).
/// </summary>
public sealed class SkillRiavviaAdmin : ISkill
{
    public string Chiave => "riavvia-admin";
    public string Nome => BraleTra.Helpers.Loc.T("Riavvia con i permessi", "Restart with permissions");
    public string Descrizione => BraleTra.Helpers.Loc.T(
        "Chiudo e riapro BraleTra chiedendo a Windows i permessi di amministratore.",
        "I close and reopen BraleTra asking Windows for administrator permissions.");
    public string Icona => "ShieldTask24";
    public string Schermata => "";  // agisce sulla finestra, non la sposta

    /// <summary>
    /// The only intent that calls this skill is the same key as Chiave.
    /// </summary>
    public string[] IntentiChiamanti => new[] { "riavvia-admin" };

    /// <summary>
    /// The proposal text is fixed and does not read the passed StatoPc.
    /// </summary>
    public string Proposta(StatoPc stato) =>
        BraleTra.Helpers.Loc.T(
            "Posso chiudere e riaprire BraleTra chiedendo i permessi di amministratore.",
            "I can close and reopen BraleTra asking for administrator permissions.");

    /// <summary>
    /// Builds a new list with one step on each call. It is yellow level and needs a confirmation
    /// whose bullet points warn about the Windows prompt and the interrupted operation.
    /// </summary>
    public System.Collections.Generic.List<PassoSkill> Passi(ContestoSkill contesto) => new()
    {
        new PassoSkill
        {
            Chiave = "riavvio.admin",
            Etichetta = BraleTra.Helpers.Loc.T("Riapro con i permessi", "Reopening with permissions"),
            Avanzamento = BraleTra.Helpers.Loc.T("Chiudo e riapro chiedendo i permessi…", "Closing and reopening, asking for permissions…"),
            Livello = LivelloPasso.Giallo,
            Conferma = BraleTra.Helpers.Loc.T(
                "Chiudere BraleTra e riaprirlo con i permessi?",
                "Close BraleTra and reopen it with permissions?"),
            Comando = BraleTra.Helpers.Loc.T("Riapri con i permessi", "Reopen with permissions"),
            PuntiConferma = new()
            {
                BraleTra.Helpers.Loc.T(
                    "Windows ti chiederà il permesso: rispondi Sì.",
                    "Windows will ask you for permission: answer Yes."),
                BraleTra.Helpers.Loc.T(
                    "Ritrovi la stessa schermata, ma un'operazione in corso si interrompe.",
                    "You'll return to the same screen, but any operation in progress will stop."),
            },
            Esegui = Riavvia,
        },
    };

    /// <summary>
    /// Returns success without relaunching only when Attrezzi exists and reports that no
    /// administrator permissions are needed. With a null Attrezzi the check is skipped and the
    /// relaunch is always attempted.
    /// </summary>
    private static EsitoPasso Riavvia(ContestoSkill c)
    {
        // Già con i permessi: non c'è nulla da riavviare, basta dirlo.
        if (c.Attrezzi is not null && !c.Attrezzi.ServonoPermessiDiAmministratore())
            return new EsitoPasso
            {
                Riuscita = true,
                Racconto = BraleTra.Helpers.Loc.T(
                    "I permessi di amministratore ci sono già: non c'è niente da riavviare.",
                    "The administrator permissions are already there: there's nothing to restart."),
                Fatto = BraleTra.Helpers.Loc.T("permessi di amministratore: già attivi", "administrator permissions: already active"),
            };

        // True means the relaunch started. False covers a No answer to the prompt or a computer
        // that does not allow it. Riuscita stays false in both cases, so only the text tells them
        // apart.
        var parte = BraleTra.Helpers.RiavvioConPermessi.Riavvia();

        // Qui il passo si ferma comunque: o sta riaprendo, o ha risposto No al prompt UAC.
        return new EsitoPasso
        {
            Riuscita = false,
            FermaQui = true,
            Racconto = parte
                ? BraleTra.Helpers.Loc.T("Sto riaprendo…", "Reopening…")
                : BraleTra.Helpers.Loc.T(
                    "BraleTra non è stato riaperto: hai risposto No alla richiesta di Windows, oppure questo computer non lo consente. Le funzioni che non richiedono permessi restano disponibili.",
                    "BraleTra wasn't reopened: you answered No to the Windows prompt, or this computer doesn't allow it. The features that don't need permissions are still available."),
        };
    }
}
