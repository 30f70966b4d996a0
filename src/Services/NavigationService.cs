/*
 * Moves between pages of the app by type or by class name, remembering the page shown before the
 * current one. Actual navigation is done by the Navigator delegate supplied from outside; name
 * lookups go through a table built once from the page classes in BraleTra.Views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace BraleTra.Services
{
    public sealed class NavigationService : INavigationService
    {
        private readonly Dictionary<string, Type> _pages;
        private Type? _paginaAdesso;

        public Action<Type>? Navigator { get; set; }

        /// <summary>
        /// Pages are looked up by plain class name, case-sensitive. Two page types with the same
        /// name in BraleTra.Views would make ToDictionary throw here.
        /// </summary>
        public NavigationService()
        {
            
            // Only concrete Page subclasses in that exact namespace are collected, so pages
            // elsewhere cannot be reached by name.
            _pages = typeof(NavigationService).Assembly.GetTypes()
                .Where(t => t.Namespace == "BraleTra.Views"
                            && typeof(Page).IsAssignableFrom(t)
                            && !t.IsAbstract)
                .ToDictionary(t => t.Name, t => t, StringComparer.Ordinal);
        }

        /// <summary>
        /// Updated only when moving to a different page, so navigating to the current page again
        /// keeps the earlier one.
        /// </summary>
        public Type? PaginaPrecedente { get; private set; }

        public void Navigate(Type pageType)
        {
            if (pageType == null) return;
            if (_paginaAdesso != null && _paginaAdesso != pageType)
                PaginaPrecedente = _paginaAdesso;
            // The current page is recorded before Navigator runs, so it stays set even if
            // navigation then fails.
            _paginaAdesso = pageType;
            try { Navigator?.Invoke(pageType); }
            catch (Exception ex)
            {
                Log.Error("nav", $"navigazione verso {pageType.Name} non riuscita: {ex.Message}");
                Log.Error("nav", ex);
            }
        }

        public void Navigate(string pageName)
        {
            if (!string.IsNullOrEmpty(pageName) && _pages.TryGetValue(pageName, out var type))
                Navigate(type);
            else
                Log.Warn("nav", $"Pagina di navigazione non trovata: '{pageName}'");
        }
    }
}
