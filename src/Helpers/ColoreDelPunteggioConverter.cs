using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Il pennello di un punteggio secondo la fascia del semaforo (<see cref="SemaforoStato"/>):
/// le risorse <c>OkPunto</c>/<c>GuardaPunto</c>/<c>SistemaPunto</c>, <c>Testo3</c> fuori scala.
/// </summary>
public sealed class ColoreDelPunteggioConverter : IValueConverter
{
    /// <summary>
    /// A shared instance, so code and bindings can use it without each creating their own.
    /// </summary>
    public static readonly ColoreDelPunteggioConverter Istanza = new();

    /// <summary>La chiave del pennello col punteggio dato — <c>Testo3</c> se è fuori scala.</summary>
    public static string Chiave(int punteggio) => SemaforoStato.Fascia(punteggio) switch
    {
        "ok" => "OkPunto",
        "da-guardare" => "GuardaPunto",
        "da-sistemare" => "SistemaPunto",
        _ => "Testo3",
    };

    /// <summary>Il pennello per un punteggio dato.</summary>
    public static Brush Pennello(int punteggio)
        => (Application.Current?.TryFindResource(Chiave(punteggio)) as Brush) ?? Brushes.Gray;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Doubles are rounded, for example 79.6 becomes 80. Anything else, including null, becomes
        // -1 and follows whatever Fascia returns for it, which in practice is the out-of-range
        // brush.
        int punteggio = value switch
        {
            int i => i,
            double d => (int)System.Math.Round(d),
            _ => -1,
        };
        // When the brush resource is missing, Pennello returns gray, so a binding always gets a
        // brush.
        return Pennello(punteggio);
    }

    /// <summary>
    /// One-way only: DoNothing leaves the source value untouched.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
