using System.IO;

namespace BraleTra.Helpers;

/// <summary>
/// Apre un file, una cartella o un indirizzo come farebbe un doppio clic,
/// rispondendo con il risultato invece di nasconderlo.
/// </summary>
public static class ApriDocumento
{
    /// <summary>
    /// Prima via il verbo «open» impersonando l'utente (ComeUtente.Avvia):
    /// è quello del doppio clic e usa l'associazione giusta per ogni
    /// estensione. Se la shell dell'utente non risponde, lo si chiede a
    /// Esplora file.
    /// </summary>
    public static bool Apri(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return false;
        // An existing file or folder is required, so neither fallback gets a path that does not
        // exist.
        if (!File.Exists(percorso) && !Directory.Exists(percorso))
        {
            Services.Log.Warn("apri", "percorso inesistente: " + percorso);
            return false;
        }
        if (ComeUtente.Avvia(percorso, "", "", "open")) return true;
        // La shell dell'utente non ha dato risposta: il documento si chiede a
        // Esplora file.
        if (ComeUtente.TramiteExplorer(percorso)) return true;
        return false;
    }

    /// <summary>
    /// Solo per indirizzi http, https e mailto, mai per un percorso file.
    /// </summary>
    public static bool ApriIndirizzo(string indirizzo)
    {
        if (string.IsNullOrWhiteSpace(indirizzo)) return false;
        try
        {
            // A text that is not an absolute URI throws and is rejected in the catch.
            var uri = new Uri(indirizzo);
            // Any other scheme, file: included, is refused, so a path is never opened through this
            // route.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
                && uri.Scheme != Uri.UriSchemeMailto)
            {
                Services.Log.Warn("apri", "indirizzo rifiutato (non e' http/https/mailto): " + indirizzo);
                return false;
            }
        }
        catch
        {
            Services.Log.Warn("apri", "indirizzo non valido: " + indirizzo);
            return false;
        }
        // There is no Explorer fallback for addresses, unlike documents.
        if (ComeUtente.Avvia(indirizzo, "", "", "open")) return true;
        Services.Log.Warn("apri", "indirizzo non aperto: la shell dell'utente non ha risposto");
        return false;
    }
}
