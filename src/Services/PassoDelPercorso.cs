using System.Windows.Controls;

using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Un passo del percorso: la pagina che mostra e quanto questa tappa vale nella barra.
/// </summary>
public sealed class PassoDelPercorso
{
    public string Chiave { get; init; } = "";
    public string Titolo { get; internal set; } = "";
    public string Frase { get; internal set; } = "";
    public string Azione { get; internal set; } = "";

    /// <summary>La pagina del passo; <see langword="null"/> se la tappa non ha pagina.</summary>
    public Type? Pagina { get; internal set; }

    /// <summary>L'esito del passo.</summary>
    public EsitoDelPasso Esito { get; internal set; }

    /// <summary>
    /// Defaults to 1 when a step does not set it.
    /// </summary>
    public int Quante { get; init; } = 1;

    /// <summary>Il gradino a cui si è quando comincia il passo.</summary>
    public int GradinoAllInizio { get; init; }

    /// <summary>Quanto il passo vale nella barra.</summary>
    public int Punti { get; internal set; }
}
