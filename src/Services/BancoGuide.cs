using System;
using System.Threading;

namespace BraleTra.Services;

/// <summary>
/// La guida interroga il cervello invece di seguire una lista scritta nel codice. Qui sta
/// l'istruzione di aprire uno strumento: a riceverla e' la finestra principale, e le schermate non
/// si conoscono mai a vicenda.
/// </summary>
public static class BancoGuide
{
    /// <summary>
    /// One lock covers both the write in Chiedi and the check-and-consume in Ritira, so an order is
    /// consumed once.
    /// </summary>
    private static readonly Lock Serratura = new();
    /// <summary>
    /// Only one order waits at a time: a newer request replaces the older one even for a different
    /// screen. Empty means none.
    /// </summary>
    private static string _inAttesa = "";
    public static event EventHandler<GuidaChiesta> Chiesta;

    /// <summary>Registra l'ordine di aprire lo strumento di questa schermata e lo annuncia. Le
    /// istruzioni stanno in <see cref="BancoConsegne"/>: qui resta solo l'ordine di aprire,
    /// perche' un evento non porta un valore.</summary>
    public static void Chiedi(string schermata)
    {
        if (string.IsNullOrEmpty(schermata)) return;
        using (Serratura.EnterScope()) _inAttesa = schermata;
        // The event is raised outside the lock, so a handler that calls Ritira does not wait on
        // it.
        Chiesta?.Invoke(null, new GuidaChiesta(schermata));
    }

    /// <summary>La finestra principale ritira l'ordine: vero se era per questa schermata, e in
    /// quel caso l'ordine viene consumato.</summary>
    public static bool Ritira(string schermata)
    {
        using (Serratura.EnterScope())
        {
            // Matching is ordinal and exact; a null or different screen name leaves the order in
            // place.
            if (_inAttesa.Length == 0 || !string.Equals(_inAttesa, schermata, StringComparison.Ordinal))
                return false;
            _inAttesa = "";
            return true;
        }
    }

    public static void Svuota()
    {
        using (Serratura.EnterScope()) _inAttesa = "";
    }
}
