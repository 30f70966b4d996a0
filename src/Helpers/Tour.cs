using System.Windows;

namespace BraleTra.Helpers;

/// <summary>
/// Identificatore del passo del tour, attaccato come proprietà allegata
/// all'elemento che rappresenta il passo.
/// </summary>
public static class Tour
{
    /// <summary>Chiave del passo.</summary>
    public static readonly DependencyProperty IdProperty =
        DependencyProperty.RegisterAttached("Id", typeof(string), typeof(Tour), new PropertyMetadata(null));

    /// <summary>
    /// Null when the element is not a tour step.
    /// </summary>
    public static string GetId(DependencyObject obj) => (string)obj.GetValue(IdProperty);
    public static void SetId(DependencyObject obj, string value) => obj.SetValue(IdProperty, value);
}
