namespace BraleTra.Cervello;

/// <summary>
/// Un modo per arrivare allo stesso punto, proposto a parte, quando ce n'è più d'uno.
/// </summary>
public sealed class ModoProposto
{
    public string Titolo { get; set; } = "";
    public string Testo { get; set; } = "";
    public string Piede { get; set; } = "";

    /// <summary>Ciò che l'utente può dire per sceglierlo.</summary>
    public string Frase { get; set; } = "";

    /// <summary>
    /// Defaults to the same icon as the do-it-for-me mode.
    /// </summary>
    public string Icona { get; set; } = "Chat24";
    /// <summary>
    /// Both proposal builders highlight only the first, do-it-for-me mode.
    /// </summary>
    public bool InEvidenza { get; set; }

    /// <summary>
    /// <c>true</c> quando questo modo è il fare-tu: scegliendolo, l'assistente esegue l'attività.
    /// </summary>
    public bool Esegue { get; set; }
}
