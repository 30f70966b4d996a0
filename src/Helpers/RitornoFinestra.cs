using System.Windows;

namespace BraleTra.Helpers;

/// <summary>Verita' del ritorno di BraleTra dall'icona di sistema, isolata perche' e' il
/// perno da cui dipende tutto cio' che quest'app fa riapparire mentre la si lascia fuori.</summary>
public static class RitornoFinestra
{
    /// <summary>True solo quando lo stacco avviene da icona: se la finestra e' gia' aperta,
    /// il "ripristino di Windows 11" riporta comunque a Normal ed e' un falso positivo.</summary>
    public static bool TornataDallIcona(WindowState precedente, WindowState corrente) =>
        precedente == WindowState.Minimized && corrente != WindowState.Minimized;
}
