using System.Management;
using BraleTra.Helpers;

namespace BraleTra.Services;

public class PrinterInfo
{
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string PortName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public bool IsDefault { get; set; }
    /// <summary>
    /// True for any non-empty text, without checking that it is a valid address.
    /// </summary>
    public bool HaIndirizzo => IpAddress.Length > 0;

    /// <summary>True if the printer is offline/disconnected. It resumes on its
    /// own when it comes back, so it doesn't need to be touched.</summary>
    public bool IsOffline { get; set; }

    /// <summary>Jobs sitting in the queue.</summary>
    public int JobsInQueue { get; set; }
    public int CodiceStato { get; set; }

    // Only the cases where there is something concrete to do and where
    // leaving it stuck hurts: paused/stopped queues, or documents piling up
    // behind a printer that doesn't respond. "Sleeping" printers do NOT cause any trouble.
    public bool DaSistemare => Motivo.Length > 0;

    /// <summary>
    /// An empty string means nothing to fix, and DaSistemare relies on that; Motivo and CosaFare
    /// must keep the same conditions so they are always empty together.
    /// </summary>
    public string Motivo
    {
        get
        {
            // A status code of 6 wins over everything else: a paused or stopped queue is reported
            // even when the queue is empty and the printer is online.
            if (CodiceStato == 6)
                return Loc.T("la coda di stampa è in pausa o interrotta", "the print queue is paused or stopped");
            // Jobs alone are not enough; they count as stuck only when the printer is also offline
            // or has status code 7, so a busy online printer is never flagged.
            if (JobsInQueue > 0 && (IsOffline || CodiceStato == 7))
                return JobsInQueue == 1
                    ? Loc.T("1 documento fermo in coda e la stampante non risponde", "1 document stuck in the queue and the printer doesn't respond")
                    : Loc.T("{0} documenti fermi in coda e la stampante non risponde", "{0} documents stuck in the queue and the printer doesn't respond", JobsInQueue);
            return "";
        }
    }

    public string CosaFare
    {
        get
        {
            if (CodiceStato == 6)
                return Loc.T("Riavvia la coda di stampa qui sotto; se resta interrotta, riprendila dalle Impostazioni di Windows.", "Restart the print queue below; if it stays stopped, resume it from Windows Settings.");
            if (JobsInQueue > 0 && (IsOffline || CodiceStato == 7))
                return Loc.T("Accendi e collega la stampante; se i documenti restano fermi, svuota la coda qui sotto.", "Turn the printer on and connect it; if the documents stay stuck, clear the queue below.");
            return "";
        }
    }

    public string Nota
    {
        get
        {
            if (DaSistemare) return Loc.T("Da sistemare: {0}. {1}", "Needs fixing: {0}. {1}", Motivo, CosaFare);
            // Reached only with nothing queued, because the offline case with jobs already
            // returned above; an idle offline printer gets this reassurance, not a warning.
            if (IsOffline || CodiceStato == 7)
                return Loc.T("Spenta o scollegata in questo momento: è normale, si riprende da sola quando torna raggiungibile.", "Off or disconnected right now: this is OK, it resumes on its own when reachable again.");
            // With no problem and nothing to reassure about, the raw Status text is shown as is.
            return Status;
        }
    }
    /// <summary>
    /// Only exactly 1 gets the singular wording; zero and every other count use the plural form, so
    /// 0 shows as "0 queued".
    /// </summary>
    public string CodaText => JobsInQueue == 1 ? Loc.T("1 in coda", "1 queued") : Loc.T("{0} in coda", "{0} queued", JobsInQueue);
}
