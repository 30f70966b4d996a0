using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace BraleTra.Views;

/// <summary>
/// Lega il filtro di una vista (una CollectionViewSource delle risorse della pagina) alla casella
/// Cerca del view model: la vista tiene solo le voci che corrispondono e si rifà a ogni cambio del testo.
/// </summary>
public static class FiltroDiVista
{
    public static void Collega(FrameworkElement pagina, string chiave, INotifyPropertyChanged vm, string proprieta, Predicate<object> corrisponde)
    {
        // A page without that view has nothing to filter.
        if (pagina.TryFindResource(chiave) is not CollectionViewSource vista) return;
        vista.Filter += (_, e) => e.Accepted = corrisponde(e.Item);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == proprieta) vista.View?.Refresh();
        };
    }
}
