using System.Diagnostics;
using System.IO;

namespace BraleTra.Helpers;

/// <summary>
/// Aprire una cartella, un file o una schermata di Windows da un pulsante.
/// BraleTra gira da amministratore: cartelle e file si aprono a nome
/// dell'utente, con la via di scorta e l'avviso se non si aprono.
/// </summary>
public static class Apri
{
    /// <summary>
    /// Apre una cartella (creandola se richiesto) a nome dell'utente; se non
    /// riesce, la chiede alla shell.
    /// Ritorna il motivo da dire, oppure stringa vuota se si è aperta.
    /// </summary>
    public static string Cartella(string percorso, bool creaSeManca = false)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return Loc.T("Nessuna cartella da aprire.", "No folder to open.");
        try
        {
            if (!Directory.Exists(percorso))
            {
                if (!creaSeManca) return Loc.T("La cartella non esiste ancora: {0}", "The folder doesn't exist yet: {0}", percorso);
                Directory.CreateDirectory(percorso);
            }
            // Checked before launching, because a refusal from Explorer would only say access
            // denied.
            if (!CartellaSicura.LaPuoAprireLUtente(percorso))
                // Esplora file dell'utente non apre una cartella riservata agli
                // amministratori: lo si dice subito invece di lasciarlo rispondere
                // «accesso negato».
                return Loc.T("Questa cartella è riservata agli amministratori, quindi Esplora file non la apre: {0}",
                    "This folder is reserved to administrators, so File Explorer can't open it: {0}", percorso);
            // Tried first as the signed-in user; if that fails, the shell launch runs in this
            // process's context.
            if (ComeUtente.Avvia(percorso, "", "", "open")) return "";
            Process.Start(new ProcessStartInfo { FileName = percorso, UseShellExecute = true });
            return "";
        }
        catch (Exception e)
        {
            Services.Log.Warn("apri", "non riesco ad aprire '" + percorso + "': " + e.Message);
            return Loc.T("La cartella non si è aperta: {0}", "The folder couldn't be opened: {0}",
                MessaggioDiErrore.Motivo("apri", "apertura di una cartella", e));
        }
    }

    /// <summary>
    /// Apre un file col programma associato, come un doppio clic.
    /// Ritorna il motivo da dire, oppure stringa vuota se si è aperto.
    /// </summary>
    public static string File(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return Loc.T("Nessun file da aprire.", "No file to open.");
        // A missing file is reported before asking Windows, so the message names the path.
        if (!System.IO.File.Exists(percorso)) return Loc.T("Il file non c'è: {0}", "File not found: {0}", percorso);
        if (ApriDocumento.Apri(percorso)) return "";
        return Loc.T("Il file non si è aperto: Windows non ha accettato la richiesta.",
            "The file couldn't be opened: Windows didn't accept the request.");
    }

    /// <summary>
    /// Apre uno schema di Windows (ms-settings:…, shell:…) tramite la shell.
    /// Ritorna stringa vuota se si è aperto, altrimenti il motivo da dire.
    /// </summary>
    public static string SchermataDiWindows(string comando)
    {
        if (string.IsNullOrWhiteSpace(comando)) return Loc.T("Nessuna schermata da aprire.", "No screen to open.");
        try
        {
            // Marked before launching so a return from the Windows screen can be recognised;
            // NonAperta withdraws the mark if the launch throws.
            BraleTra.Services.Risoluzioni.RitornoDaWindows.Segna();
            Process.Start(new ProcessStartInfo { FileName = comando, UseShellExecute = true });
            return "";
        }
        catch (Exception e)
        {
            BraleTra.Services.Risoluzioni.RitornoDaWindows.NonAperta();
            BraleTra.Services.Log.Warn("apri", "non riesco ad aprire '" + comando + "': " + e.Message);
            return Loc.T("Windows non ha aperto quella schermata: {0}", "Windows didn't open that screen: {0}",
                MessaggioDiErrore.Motivo("apri", "apertura di una schermata di Windows", e));
        }
    }

    public static void CartellaEDillo(string percorso, bool creaSeManca = false)
    {
        var errore = Cartella(percorso, creaSeManca);
        // An empty string means opened; anything else is the message to show.
        if (errore.Length > 0) Toast.Show(errore, ToastKind.Warning);
    }

    public static void SchermataDiWindowsEDillo(string comando)
    {
        var errore = SchermataDiWindows(comando);
        if (errore.Length > 0) Toast.Show(errore, ToastKind.Warning);
    }
}
