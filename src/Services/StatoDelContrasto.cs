using System.ComponentModel;

namespace BraleTra.Services;

/// <summary>
/// Dice, in forma osservabile, se il contrasto elevato di Windows e' acceso.
/// </summary>
public sealed class StatoDelContrasto : INotifyPropertyChanged
{
    public bool Acceso => ContrastoDiWindows.Acceso;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Acceso is not stored, so bindings see a new value only after Avvisa raises this change
    /// notice.
    /// </summary>
    internal void Avvisa() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Acceso)));
}
