/*
 * Opens the Windows Update settings window as a single Verde step and leaves the installing to
 * Windows. When the PC state holds a measured count of missing updates, the proposal mentions
 * them, and the outcome and log entry include the count.
 */
using BraleTra.Helpers;
using BraleTra.Services;
using static BraleTra.Helpers.Loc;
namespace BraleTra.Cervello;
/// <summary>
/// Windows Update: il passo «apro Windows Update» apre la finestra di Windows, e l'elenco
/// degli aggiornamenti lo mostra Windows. Passo Verde: apre soltanto una finestra.
/// </summary>
public sealed class SkillAggiornaWindows : ISkill
{
    public string Chiave => "aggiorna-windows";
    public string Nome => T("Aggiornamenti di Windows", "Windows updates");
    public string Descrizione => T("Apro Windows Update: gli aggiornamenti li installa Windows, con la sua finestra.", "I open Windows Update: the updates are installed by Windows, in its own window.");
    public string Icona => "ArrowDownload24";
    public string Schermata => "updates";
    // Nessun gancio: la frase "aggiornamenti" la prende SkillAggiorna (i programmi).
    public string[] IntentiChiamanti => new string[0];

    /// <summary>
    /// The longer proposal is used only when the count was measured and is above zero; a null state
    /// falls back to the plain question.
    /// </summary>
    public string Proposta(StatoPc stato)
    {
        if (stato != null && stato.Misurato("aggiornamenti.mancanti") && stato.Valore("aggiornamenti.mancanti", 0) > 0)
            return T("Apro Windows Update? Gli aggiornamenti da installare li installa Windows.", "Should I open Windows Update? The updates to install are installed by Windows.");
        return T("Apro Windows Update?", "Should I open Windows Update?");
    }

    /// <summary>
    /// There is one Verde step only, because opening a window changes nothing on the computer.
    /// </summary>
    public System.Collections.Generic.List<PassoSkill> Passi(ContestoSkill contesto) => new()
    {
        new PassoSkill { Chiave = "aggiorna-windows.apri", Etichetta = T("Apro Windows Update", "Opening Windows Update"), Avanzamento = T("Sto aprendo Windows Update…", "Opening Windows Update…"), Livello = LivelloPasso.Verde, Esegui = Apri },
    };

    private static EsitoPasso Apri(ContestoSkill c)
    {
        c.Dico(T("Sto aprendo Windows Update…", "Opening Windows Update…"));
        // Stays empty when the count was not measured, so the parenthesised count is left out of
        // the story and log text.
        var detta = "";
        // The measured value is rounded to an integer and worded with the singular or plural
        // label; for example, 2.6 becomes 3 with the plural label.
        if (c.Stato != null && c.Stato.Misurato("aggiornamenti.mancanti"))
            detta = Numeri.Conta((int)System.Math.Round(c.Stato.Valore("aggiornamenti.mancanti", 0)),
                TestiVitali.EtichettaAggiornamentiWindows(1), TestiVitali.EtichettaAggiornamentiWindows(2));
        // If the window does not open, the step fails and tells the user where to find Windows
        // Update in Settings.
        if (!c.Attrezzi.ApriWindowsUpdate())
            return EsitoPasso.Fallito("windows update non aperto",
                T("Non sono riuscito ad aprire Windows Update. Lo trovi in Impostazioni di Windows, voce Windows Update: da lì si controllano e si installano gli aggiornamenti.", "I wasn't able to open Windows Update. You'll find it in the Windows Settings, under Windows Update: that's where updates are checked and installed."));

        // Fatto falls back to a plain "opened" text when no count is known, while the log entry's
        // Fatto keeps the count even when it is empty.
        return new EsitoPasso
        {
            Riuscita = true,
            // Niente verbi che promettono un'operazione vera.
            Racconto = T("Windows Update aperto{0}: il pulsante \"Controlla aggiornamenti\" è lì. L'installazione la fa Windows, e a volte chiede un riavvio.", "Windows Update opened{0}: the \"Check for updates\" button is there. Windows does the installing, and sometimes asks for a restart.", detta.Length > 0 ? " (" + detta + ")" : ""),
            Fatto = detta.Length > 0 ? detta : T("Windows Update aperto", "Windows Update opened"),
            Registro = new VoceRegistro
            {
                Skill = "aggiorna-windows",
                Cosa = T("Aperto Windows Update{0}", "Opened Windows Update{0}", detta.Length > 0 ? " (" + detta + ")" : ""),
                Fatto = detta,
                // Aprire una finestra non cambia nulla sul computer.
                ComeAnnullo = T("Non c'è niente da annullare: ho solo aperto una finestra di Windows, e sul computer non è cambiato nulla. Se hai poi installato degli aggiornamenti, quelli si tolgono da Windows Update, voce Cronologia aggiornamenti.", "There's nothing to undo: I only opened a Windows window, and nothing changed on the computer. If you then installed updates, those are removed from Windows Update, under Update history."),
            },
        };
    }
}
