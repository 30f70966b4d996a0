/*
 * Turns exceptions into short localized texts for the user after logging the full detail.
 * PerLUtente and Motivo both log through Registra first. PerLUtente then joins the sentence and
 * advice from Spiega, judged on the exception itself. Motivo gives a brief phrase judged on the
 * innermost cause, and Dettaglio builds a one-line technical summary without logging.
 */
using System.ComponentModel;
using System.IO;
using System.Security;

namespace BraleTra.Helpers;

/// <summary>Un errore detto in parole semplici: il dettaglio tecnico va nel
/// registro, all'utente resta cosa è successo e cosa provare.</summary>
public static class MessaggioDiErrore
{
    private const int DiscoPieno = 112;
    private const int FileInUso = 32;

    public static string PerLUtente(string area, string cosaStavaFacendo, Exception errore)
    {
        Registra(area, cosaStavaFacendo, errore);
        var (testo, consiglio) = Spiega(errore);
        // Cancellation has no advice, so its text stands alone without a trailing space.
        return consiglio.Length > 0 ? testo + " " + consiglio : testo;
    }

    public static void Registra(string area, string cosaStavaFacendo, Exception errore)
    {
        try
        {
            // A null exception is logged as «(nessun dettaglio)». A failure of the log itself is
            // swallowed, so reporting an error does not throw from here.
            Services.Log.Error(area, cosaStavaFacendo + ": " +
                               (errore?.ToString() ?? "(nessun dettaglio)"));
        }
        catch { }
    }

    public static (string Testo, string Consiglio) Spiega(Exception errore)
    {
        // Checks run top to bottom and the first match wins. Anything not recognised gets the
        // generic message and a pointer to the log.
        if (errore is UnauthorizedAccessException or SecurityException)
            return (Loc.T("Mancano i permessi per farlo.", "You don't have permission to do this."),
                    Loc.T("Di solito si risolve aprendo BraleTra come amministratore.",
                          "Opening BraleTra as administrator usually fixes this."));
        if (errore is OperationCanceledException)
            return (Loc.T("Operazione interrotta.", "Operation stopped."), "");
        if (errore is IOException io)
        {
            // The low 16 bits of an HRESULT built from a Windows error hold that error code. For
            // example, 0x80070070 gives 0x70 = 112, the disk-full case.
            int codice = io.HResult & 0xFFFF;
            if (codice == DiscoPieno)
                return (Loc.T("Sul disco non c’è più spazio.", "There's no space left on the disk."),
                        Loc.T("Libera un po' di spazio e riprova.", "Free up some space and try again."));
            if (codice == FileInUso)
                return (Loc.T("Il file è aperto in un altro programma.", "The file is open in another program."),
                        Loc.T("Chiudi quel programma e riprova.", "Close that program and try again."));
            return (Loc.T("Il disco non ha risposto come doveva.", "The disk didn't respond as expected."),
                    Loc.T("Se è una chiavetta, ricollegala e riprova.",
                          "If it's a USB drive, reconnect it and try again."));
        }
        return (Loc.T("Qualcosa non ha funzionato.", "Something didn't work."),
                Loc.T("Riprova fra poco. Il dettaglio tecnico è salvato nel registro di BraleTra.",
                      "Try again in a moment. The technical details are saved in the BraleTra log."));
    }

    /// <summary>Il motivo in poche parole, guardando la causa di fondo.</summary>
    public static string Motivo(string area, string cosaStavaFacendo, Exception errore)
    {
        Registra(area, cosaStavaFacendo, errore);
        // A null exception leaves causa null, which matches none of the patterns below and yields
        // the generic phrase.
        var causa = errore?.GetBaseException() ?? errore;
        // 5: accesso negato.
        if (causa is UnauthorizedAccessException or SecurityException
            || causa is Win32Exception { NativeErrorCode: 5 })
            return Loc.T("mancano i permessi", "permission denied");
        // 1223: annullata dall'utente.
        if (causa is OperationCanceledException
            || causa is Win32Exception { NativeErrorCode: 1223 })
            return Loc.T("operazione interrotta", "operation stopped");
        // 2 e 3: file o percorso non trovato.
        if (causa is FileNotFoundException or DirectoryNotFoundException
            || causa is Win32Exception { NativeErrorCode: 2 or 3 })
            return Loc.T("il file o la cartella non si trova", "the file or folder can't be found");
        // File-not-found and directory-not-found exceptions derive from IOException. They must be
        // tested before this branch to get their own phrase.
        if (causa is IOException io)
        {
            int codice = io.HResult & 0xFFFF;
            if (codice == DiscoPieno)
                return Loc.T("il disco è pieno", "the disk is full");
            // 33: parte del file bloccata da un altro processo.
            if (codice == FileInUso || codice == 33)
                return Loc.T("il file è in uso da un altro programma", "the file is in use by another program");
            return Loc.T("il disco non ha risposto come doveva", "the disk didn't respond as expected");
        }
        return Loc.T("errore imprevisto, il dettaglio è nel registro di BraleTra",
                     "unexpected error, the details are in the BraleTra log");
    }

    public static string Dettaglio(Exception errore)
    {
        if (errore == null) return "";
        var causa = errore.GetBaseException();
        // X8 prints all eight hex digits of the HResult, as in «System.IO.IOException
        // (0x80070020): …» for a file in use.
        return causa.GetType().FullName + " (0x" + causa.HResult.ToString("X8") + "): " + causa.Message;
    }
}
