using BraleTra.Modules;
using BraleTra.Views;

namespace BraleTra.Helpers;

/// <summary>
/// Con quale pagina si apre l'applicazione.
/// </summary>
public static class PaginaDiApertura
{
    public const string Assistente = "assistente";
    public const string Stato = "stato";
    public const string Ultima = "ultima";

    /// <summary>La scelta, anche se illeggibile o assente.</summary>
    public static string Normalizza(string? scelta, bool avviaConAssistente)
    {
        // Case and spaces do not matter: " Stato " reads as "stato".
        var s = (scelta ?? "").Trim().ToLowerInvariant();
        if (s is Assistente or Stato or Ultima) return s;
        // Anything unknown, missing or empty falls back to the assistant flag.
        return avviaConAssistente ? Assistente : Stato;
    }

    /// <summary>La pagina per la scelta; l'assistente quando non ce n'è un'altra.</summary>
    public static Type? Scegli(string scelta, string? ultima,
                               Func<string, Type?> voce)
        => scelta switch
        {
            Stato => typeof(DashboardPage),
            Ultima when !string.IsNullOrWhiteSpace(ultima) && voce is not null
                => voce(ultima) ?? typeof(AssistentePage),
            _ => typeof(AssistentePage),
        };

    /// <summary>Il nome da ricordare, o niente se la pagina non sta nel menu.</summary>
    /// <remarks>Da ricordare è la pagina che contiene quella aperta, se ce n'è una.</remarks>
    public static string? DaRicordare(Type? pagina)
    {
        if (pagina is null) return null;
        // A page held inside another is remembered by its container, so reopening lands on a menu
        // page.
        Type voce = MappaDelleSchede.Dove(pagina).Ospite ?? pagina;
        return VoceDelMenu(voce.Name) is not null ? voce.Name : null;
    }

    /// <summary>La pagina per il nome, purché stia davvero nel menu.</summary>
    public static Type? VoceDelMenu(string nome)
        => ModuleCatalog.All.Select(m => m.PageType)
            .FirstOrDefault(t => t is not null && t.Name == nome);
}
