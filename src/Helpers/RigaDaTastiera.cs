using System.Windows;
using System.Windows.Input;

namespace BraleTra.Helpers;

/// <summary>
/// Il comando di una riga che si preme: con Invio o Spazio quando ha il fuoco, e col clic. La riga
/// che lo riceve diventa raggiungibile col tasto Tab.
/// </summary>
public static class RigaDaTastiera
{
    public static readonly DependencyProperty ComandoProperty =
        DependencyProperty.RegisterAttached("Comando", typeof(ICommand), typeof(RigaDaTastiera),
            new PropertyMetadata(null, AlCambioDelComando));

    public static readonly DependencyProperty ParametroProperty =
        DependencyProperty.RegisterAttached("Parametro", typeof(object), typeof(RigaDaTastiera),
            new PropertyMetadata(null));

    public static ICommand? GetComando(DependencyObject d) => (ICommand?)d.GetValue(ComandoProperty);
    public static void SetComando(DependencyObject d, ICommand? v) => d.SetValue(ComandoProperty, v);
    public static object? GetParametro(DependencyObject d) => d.GetValue(ParametroProperty);
    public static void SetParametro(DependencyObject d, object? v) => d.SetValue(ParametroProperty, v);

    private static void AlCambioDelComando(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement riga) return;
        riga.KeyDown -= AlTasto;
        riga.MouseLeftButtonUp -= AlClic;
        if (e.NewValue == null) return;
        riga.Focusable = true;
        riga.KeyDown += AlTasto;
        riga.MouseLeftButtonUp += AlClic;
    }

    private static void AlTasto(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Space) || e.OriginalSource != sender) return;
        e.Handled = Esegui((DependencyObject)sender);
    }

    private static void AlClic(object sender, MouseButtonEventArgs e) => e.Handled = Esegui((DependencyObject)sender);

    /// <summary>Esegue il comando della riga, se può; dice se l'ha eseguito.</summary>
    internal static bool Esegui(DependencyObject riga)
    {
        var comando = GetComando(riga);
        var parametro = GetParametro(riga);
        if (comando is null || !comando.CanExecute(parametro)) return false;
        comando.Execute(parametro);
        return true;
    }
}
