/*
 * Holds, under one lock, what the last check for a new version of the program found, and raises
 * Cambiato when pages need to redraw. Segna records an available version, Niente records that
 * there is none, SegnaEsito records how the check went, and ChiudiLaFascia hides the banner. Each
 * change is announced through Avvisa after the lock is released.
 */
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Quello che l'ultimo controllo ha saputo sulla versione nuova, per le pagine che lo mostrano.
/// </summary>
public static class AggiornamentoDisponibile
{
    public static EsitoControllo EsitoUltimoControllo { get { lock (_serratura) return _esitoUltimoControllo; } }
    public static bool UltimoControlloNonRiuscito { get { lock (_serratura) return _esitoUltimoControllo != EsitoControllo.Riuscito; } }

    /// <summary>Segna com'è andato l'ultimo controllo; avvisa solo se l'esito è cambiato.</summary>
    public static void SegnaEsito(EsitoControllo esito)
    {
        bool cambiato; lock (_serratura) { cambiato = _esitoUltimoControllo != esito; _esitoUltimoControllo = esito; }
        if (cambiato) Avvisa();
    }

    /// <summary>
    /// A failed check takes priority over any version already recorded. Otherwise an empty version
    /// means the program is up to date.
    /// </summary>
    public static string Frase() =>
        UltimoControlloNonRiuscito
            ? EsitoUltimoControllo == EsitoControllo.RispostaNonValida
                ? Loc.T("Aggiornamento non verificabile: la risposta del server non è valida. Si può riprovare più tardi.", "The update can't be verified: the server’s reply isn't valid. It can be tried again later.")
                : Loc.T("Non è stato possibile controllare se c’è una versione nuova: nessuna connessione, o server non raggiungibile.", "It wasn't possible to check whether a new version is available: no connection, or the server is unreachable.")
        : !CE ? Loc.T("BraleTra è aggiornato (versione {0}).", "BraleTra is up to date (version {0}).", AppUpdateService.CurrentVersionText)
              : Loc.T("È disponibile la versione {0} (installata la {1}).", "Version {0} is available (you have {1}).", Versione, VersioneAttuale);

    public static bool CE { get { lock (_serratura) return _versione.Length > 0; } }
    public static string Versione { get { lock (_serratura) return _versione; } }
    public static string VersioneAttuale { get { lock (_serratura) return _versioneAttuale; } }
    public static string Note { get { lock (_serratura) return _note; } }
    public static string Url { get { lock (_serratura) return _url; } }
    public static string Sha256 { get { lock (_serratura) return _sha256; } }

    public static string VersionePubblicata { get { lock (_serratura) return _versionePubblicata; } }

    public static event Action? Cambiato;

    private static readonly object _serratura = new();
    private static string _versione = "", _versioneAttuale = "", _note = "", _url = "", _sha256 = "", _versionePubblicata = "";
    private static EsitoControllo _esitoUltimoControllo = EsitoControllo.Riuscito;

    /// <summary>
    /// The banner shows only while a version is recorded and the user hasn't closed it for that
    /// version.
    /// </summary>
    public static bool FasciaDaMostrare { get { lock (_serratura) return _versione.Length > 0 && !_nascostaPerOra; } }

    public static void Segna(string versione, string versioneAttuale, string note, string url, string sha256)
    {
        // A blank version leaves everything unchanged, including the recorded check outcome.
        if (string.IsNullOrWhiteSpace(versione)) return; // la lascia com'era
        lock (_serratura)
        {
            _esitoUltimoControllo = EsitoControllo.Riuscito;
            // Closing hides only the version that was on screen: a different version clears the
            // flag, while the same one keeps it.
            if (_versione != versione) _nascostaPerOra = false; // una versione nuova ricompare
            _versione = versione; _versionePubblicata = versione;
            _versioneAttuale = versioneAttuale ?? ""; _note = note ?? ""; _url = url ?? ""; _sha256 = sha256 ?? "";
        }
        Avvisa();
    }

    /// <summary>Niente di nuovo: la fascia sparisce, e non torna finché un controllo non dice il contrario.</summary>
    public static void Niente(string versionePubblicata = "")
    {
        bool daAzzerare, aggiornamento;
        lock (_serratura)
        {
            var nuovaPubblica = versionePubblicata?.Trim() ?? "";
            // No event is raised only when nothing visible changes: no version was recorded, the
            // trimmed published version is the same, and the previous check had succeeded. For
            // example, after a successful check, Niente("2.1") called twice from an empty state
            // raises on the first call only.
            aggiornamento = _versione.Length == 0 && _versionePubblicata == nuovaPubblica;
            daAzzerare = _esitoUltimoControllo != EsitoControllo.Riuscito;
            _versionePubblicata = nuovaPubblica; _esitoUltimoControllo = EsitoControllo.Riuscito; _versione = _versioneAttuale = _note = _url = _sha256 = "";
            _nascostaPerOra = false;
            if (aggiornamento && !daAzzerare) return;
        }
        Avvisa();
    }

    private static bool _nascostaPerOra;

    public static void ChiudiLaFascia()
    {
        lock (_serratura) _nascostaPerOra = true;
        Avvisa();
    }

    /// <summary>
    /// Handler exceptions are swallowed, so a failing page cannot break the caller that recorded
    /// the change.
    /// </summary>
    private static void Avvisa() { try { Cambiato?.Invoke(); } catch { } }
}
