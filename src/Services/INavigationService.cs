namespace BraleTra.Services;

/// <summary>Il passaggio da una pagina all'altra della finestra principale.</summary>
public interface INavigationService
{
    /// <summary>La pagina mostrata prima di quella attuale, se c'è.</summary>
    Type? PaginaPrecedente { get; }

    void Navigate(Type pageType);

    /// <summary>La pagina col nome della sua classe (in BraleTra.Views).</summary>
    void Navigate(string pageName);
}
