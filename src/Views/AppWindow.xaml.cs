/*
 * Contract for reporting the SchedaAperta index and opening another one by index.
 */
using System.Security.Cryptography;
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace BraleTra.Views;

internal interface IPaginaAschede
{
    int SchedaAperta { get; }
    void ApriScheda(int indice);
}
