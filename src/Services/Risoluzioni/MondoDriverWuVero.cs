/*
 * Finds and installs driver updates through the Windows Update COM API using late-bound dynamic
 * calls. Cerca and Installa both hand their work to SuUnFilo, which runs it on a background STA
 * thread with a time limit and returns a fallback value if the limit passes. Cerca searches with
 * Criterio and maps the offered updates to OffertaDriver records. Installa finds one update again
 * by its GUID, then downloads and installs it in one session, reporting each step through an
 * optional callback. COM failures become HRESULT codes, either as hex text or as integers.
 */
using System.Threading;

using BraleTra.Modelli;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Windows Update reale via COM, con chiamate dynamic. Ricerca e installazione girano sempre su un filo STA.
/// </summary>
public sealed class MondoDriverWuVero : IMondoDriverWu {
    /// <summary>
    /// Matches driver updates that are not installed and not hidden.
    /// </summary>
    public const string Criterio = "IsInstalled=0 and Type='Driver' and IsHidden=0";

    private const string Audit = "salute-driver";

    /// <summary>
    /// Esegue il lavoro su un filo STA in background. Il tetto e' un cartello di scadenza, non un
    /// tagliafili: allo scadere si restituisce seScade e il filo resta vivo per conto suo.
    /// </summary>
    private static T SuUnFilo<T>(TimeSpan tetto, Func<T> lavoro, T seScade, string nome) {
        // Starting from the fallback means a thrown exception also yields seScade, because esito
        // is never overwritten.
        var esito = seScade;
        var finito = false;
        var filo = new Thread(() => {
            try {
                esito = lavoro();
            } catch (Exception ex) {
                Log.Warn(Audit, $"{nome}: {ex.Message}");
            } finally {
                finito = true;
            }
        }) { IsBackground = true, Name = nome };
        filo.SetApartmentState(ApartmentState.STA);
        filo.Start();
        // Join returns false on timeout, and the still-running thread's later result is ignored;
        // finito guards the case where the thread ended without a result.
        return filo.Join(tetto) && finito ? esito : seScade;
    }

    private static string Codice(Exception ex) {
        // Uses the inner exception's HResult when the outer one is zero; a value of -1 formats as
        // "0xFFFFFFFF", because X8 prints the two's-complement bits.
        int codice = ex.HResult != 0 ? ex.HResult : ex.InnerException?.HResult ?? 0;
        if (codice == 0) return "";
        return "0x" + codice.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static dynamic Sessione() {
        var tipo = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Microsoft.Update.Session non c'e'");
        dynamic s = Activator.CreateInstance(tipo)!;
        s.ClientApplicationID = "BraleTra";
        return s;
    }

    public RicercaDriverWu Cerca(TimeSpan tetto) {
        return SuUnFilo(tetto, () => {
            try {
                dynamic sessione = Sessione();
                dynamic cercatore = sessione.CreateUpdateSearcher();
                dynamic risultato = cercatore.Search(Criterio);
                // ResultCode: 2 riuscita, 3 riuscita con errori; ogni altro valore e' una ricerca non riuscita.
                int esito = (int)risultato.ResultCode;
                // A failed result code gives Riuscita false with no Codice, unlike a thrown
                // exception.
                if (esito != 2 && esito != 3) return new RicercaDriverWu { Finita = true, Riuscita = false };

                var offerte = new List<OffertaDriver>();
                // Each update is read in its own try, so one unreadable entry is logged and
                // skipped rather than failing the whole search.
                foreach (dynamic u in (System.Collections.IEnumerable)risultato.Updates) {
                    try {
                        var o = new OffertaDriver {
                            UpdateId = (string)u.Identity.UpdateID,
                            Titolo = (string)(u.Title ?? ""),
                            IdHardware = (string)(u.DriverHardwareID ?? ""),
                            Fornitore = (string)(u.DriverProvider ?? ""),
                        };
                        // If reading DriverVerDate throws, Data keeps its default value.
                        try { o.Data = ((DateTime)u.DriverVerDate).Date; } catch { /* data assente: resta minima */ }
                        // Offers lacking either an update id or a hardware id are dropped.
                        if (o.UpdateId.Length > 0 && o.IdHardware.Length > 0) offerte.Add(o);
                    } catch (Exception pezzo) {
                        Log.Warn(Audit, $"offerta non letta: {pezzo.Message}");
                    }
                }
                Log.Info(Audit, $"Windows Update: {offerte.Count} driver offerti");
                return new RicercaDriverWu { Finita = true, Riuscita = true, Offerte = offerte };
            } catch (Exception ex) {
                // Finita true separates a finished but failed search from the timeout fallback,
                // where Finita is false.
                return new RicercaDriverWu { Finita = true, Riuscita = false, Codice = Codice(ex) };
            }
        }, new RicercaDriverWu { Finita = false }, "salute-driver-ricerca");
    }

    /// <summary>
    /// Returns 0 on success, -1 for an unparsable id or an exception without HResult, -2 on
    /// timeout, 2 unless exactly one match, 3 if the EULA is not accepted, 4 for a failure with no
    /// update HResult, otherwise an HRESULT.
    /// </summary>
    public int Installa(
        string updateId,
        TimeSpan tetto,
        Action<string>? passo,
        out bool serveRiavvio
    ) {
        // The query is rebuilt from the parsed Guid, so only its canonical "D" text enters the
        // search string.
        if (!Guid.TryParse(updateId, out var id)) {
            serveRiavvio = false;
            return -1;
        }

        // Written by the worker thread; stays false on timeout or if installation never runs.
        bool riavvio = false;
        int esito = SuUnFilo(tetto, () => {
            try {
                dynamic sessione = Sessione();

                // Si ricerca l'offerta per UpdateID e la si passa cosi' com'e' alla raccolta.
                dynamic risultato = sessione.CreateUpdateSearcher().Search("UpdateID='" + id.ToString("D") + "'");
                if ((int)risultato.Updates.Count != 1) return 2;
                dynamic offerta = risultato.Updates.Item(0);
                if (!(bool)offerta.EulaAccepted) return 3;

                dynamic raccolta = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")
                    ?? throw new InvalidOperationException("Microsoft.Update.UpdateColl non c'e'"))!;
                raccolta.Add(offerta);

                try { passo?.Invoke(Helpers.Loc.T("Download del driver…", "Downloading the driver…")); } catch { /* il passo e' solo una voce */ }
                dynamic scaricatore = sessione.CreateUpdateDownloader();
                scaricatore.Updates = raccolta;
                dynamic rigaD = scaricatore.Download();
                // Result code 3 (succeeded with errors) also proceeds to installation.
                if ((int)rigaD.ResultCode != 2) {
                    if ((int)rigaD.ResultCode != 3) {
                        // Download non riuscito: conta l'esito dell'unica offerta.
                        int erroreD = (int)rigaD.GetUpdateResult(0).HResult;
                        return erroreD != 0 ? erroreD : 4;
                    }
                }

                try { passo?.Invoke(Helpers.Loc.T("Installazione del driver…", "Installing the driver…")); } catch { /* idem */ }
                dynamic installatore = sessione.CreateUpdateInstaller();
                installatore.Updates = raccolta;
                dynamic rigaI = installatore.Install();
                riavvio = (bool)rigaI.RebootRequired;
                int esitoI = (int)rigaI.ResultCode;
                // Codes 2 and 3 both count as success here.
                if (esitoI == 2 || esitoI == 3) return 0;
                int erroreI = (int)rigaI.GetUpdateResult(0).HResult;
                return erroreI != 0 ? erroreI : 4;
            } catch (Exception ex) {
                return ex.HResult != 0 ? ex.HResult : -1;
            }
        }, -2, "salute-driver-installazione");
        // Read once, right after SuUnFilo returns; on timeout a later write by the still-running
        // thread is not seen.
        serveRiavvio = riavvio;
        return esito;
    }
}
