using System;

namespace BraleTra.Services;

/// <summary>Porta la finestra principale su una pagina, per tipo o per nome.</summary>
public interface INavigationService
{
    void Navigate(Type pageType);
    void Navigate(string pageName);
}
