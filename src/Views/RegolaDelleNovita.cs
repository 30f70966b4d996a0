using System.Windows;
using BraleTra.Helpers;

namespace BraleTra.Views;

/// <summary>
/// La regola delle novità: la finestra si apre una volta sola per versione e
/// `NovitaViste` ricorda qual è l'ultima vista.
/// </summary>
public static class RegolaDelleNovita
{
    /// <summary>La versione a cui si riferisce la finestra.</summary>
    public const string Versione = "9.0";

    /// <summary>Se va aperta: la versione corrente è la 9.0 e quella della
    /// finestra non l'ha già vista.</summary>
    public static bool DaMostrare(string? viste, Version? app)
        => app != null && app.Major == 9 && app.Minor == 0
           && !string.Equals((viste ?? "").Trim(), Versione, StringComparison.Ordinal);

    /// <summary>Segna la versione come vista e lo salva: da lì non torna.</summary>
    public static void SegnaViste(AppSettings? impostazioni)
    {
        // With no settings nothing is saved, and the window may appear again.
        if (impostazioni == null) return;
        impostazioni.NovitaViste = Versione;
        // A failed save is logged and not rethrown; the value stays in memory for this session
        // only.
        try { impostazioni.Save(); }
        catch (Exception ex) { Services.Log.Warn("novita", "impostazioni non salvate: " + ex.Message); }
    }
}
