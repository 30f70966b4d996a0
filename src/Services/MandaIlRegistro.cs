using System;
using System.IO;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Com'è andato l'invio del registro: se è partito, la frase da mostrare e quante
/// righe si sono mandate.
/// </summary>
public sealed class EsitoInvioRegistro
{
    public bool Riuscito { get; set; }
    public string Racconto { get; set; } = "";
    public int Righe { get; set; }
}

/// <summary>
/// Manda ai tecnici l'ultima parte del registro di BraleTra, su richiesta dell'utente.
///
/// L'anonimizzazione la fa CrashReportService: qui c'è solo il passaggio dal registro
/// ai tecnici. Il tag è «registro-utente».
/// </summary>
public static class MandaIlRegistro
{
    /// <summary>
    /// Quante righe in coda al registro si mandano.
    /// </summary>
    public const int RigheMassime = 400;

    /// <summary>
    /// Che cosa ci si mette, in una frase per chi si preoccupa di cosa va via di casa.
    /// </summary>
    public static string CosaMando()
        => Loc.T("le ultime righe del registro di BraleTra, cioè le note su cosa sta facendo (per esempio \"finestra mostrata\", \"pulizia finita\"), più la versione del programma. Il nome dell'utente, il nome del computer e i percorsi delle cartelle vengono tolti prima di partire. Nessun documento personale e nessuna password: quelli non vengono nemmeno letti.",
                 "the last lines of BraleTra's log, the notes on what it's doing (for example \"window shown\", \"cleanup finished\"), plus the program version. The user name, the computer name and folder paths are removed before sending. No personal documents and no passwords: those aren't even read.");

    /// <summary>
    /// Invia le ultime righe del registro, anonimizzate da CrashReportService.
    /// Restituisce cosa è successo: sempre una frase, perché il silenzio davanti a un
    /// clic non è una risposta.
    /// </summary>
    public static EsitoInvioRegistro Manda()
    {
        var esito = new EsitoInvioRegistro();

        // Without consent to error reports nothing is even read: the check comes before the log is
        // opened.
        if (!AppSettings.Current.CrashReportsEnabled)
        {
            esito.Racconto = Loc.T("Per mandarlo serve il consenso: i Rapporti d’errore, in Impostazioni → I tuoi dati, sono spenti, e finché sono spenti non parte niente.", "Sending it needs your consent: Error reports, in Settings → Your data, are off, and while they're off nothing is sent.");
            return esito;
        }

        string coda;
        try
        {
            // A missing folder or unreadable file gives an empty text with zero lines instead of
            // throwing, so it reaches the "nothing to send" branch, not the read-error one.
            coda = LeggiLaCoda(out int righe);
            esito.Righe = righe;
        }
        catch (Exception ex)
        {
            Log.Warn("registro-utente", "lettura: " + ex.Message);
            esito.Racconto = Loc.T("Il registro non si è potuto leggere.", "The log couldn't be read.");
            return esito;
        }

        if (esito.Righe == 0)
        {
            esito.Racconto = Loc.T("Nel registro non c'è ancora niente da mandare.", "There's nothing in the log to send yet.");
            return esito;
        }

        try
        {
            // The log tail travels as the message of an Exception, the same route used for crash
            // reports, under the "registro-utente" tag.
            CrashReportService.ReportIfEnabled("registro-utente", new Exception(coda));
            esito.Riuscito = true;
            esito.Racconto = Loc.T("Mandate ai tecnici le ultime {0} righe del registro. Senza rete non si perde niente: partono alla prossima apertura di BraleTra.", "The last {0} lines of the log were sent to the technicians. Without a connection nothing is lost: they go out the next time BraleTra opens.", esito.Righe);
        }
        catch (Exception ex)
        {
            Log.Warn("registro-utente", "invio: " + ex.Message);
            esito.Racconto = Loc.T("Non è partito: riprova più tardi.", "It wasn't sent: try again later.");
        }

        return esito;
    }

    /// <summary>
    /// Le ultime righe con testo del file di registro più recente.
    /// </summary>
    private static string LeggiLaCoda(out int righe)
    {
        righe = 0;

        string cartella;
        try { cartella = PortablePaths.GetLogsFolder(); }
        catch { return ""; }

        string[] file;
        try { file = Directory.GetFiles(cartella, "*.log"); }
        catch { return ""; }

        // Plain text files are looked at only when the folder has no .log file at all.
        if (file.Length == 0)
        {
            // Niente *.log: si prova coi *.txt.
            try { file = Directory.GetFiles(cartella, "*.txt"); }
            catch { return ""; }
        }

        if (file.Length == 0) return "";

        string piu = file[0];
        try
        {
            // If reading a date fails partway, the newest file found so far is used, or the first
            // listed one.
            var piuRecente = File.GetLastWriteTimeUtc(piu);
            foreach (var f in file)
            {
                var quando = File.GetLastWriteTimeUtc(f);
                if (quando > piuRecente) { piuRecente = quando; piu = f; }
            }
        }
        catch { /* una data illeggibile non impedisce di leggere il file */ }

        string[] rig;
        try
        {
            // ReadWrite sharing lets the file be read while the program's logger still holds it
            // open for writing.
            using var fs = new FileStream(piu, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            rig = sr.ReadToEnd().Split('\n');
        }
        catch { return ""; }

        // The 400 lines are taken before blank lines are dropped, so fewer than 400 lines with
        // text may be sent.
        int da = Math.Max(0, rig.Length - RigheMassime);

        var testo = new StringBuilder();
        testo.Append("--- registro di BraleTra, ultime righe ---\n");

        for (int i = da; i < rig.Length; i++)
        {
            string r = rig[i].TrimEnd('\r');
            if (r.Length == 0) continue;
            testo.Append(r).Append('\n');
            righe++;
        }

        //Stessa pulizia delle segnalazioni d'errore.
        return CrashReportService.Anonymize(testo.ToString());
    }
}
