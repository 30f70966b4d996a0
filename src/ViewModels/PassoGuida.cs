/*
 * Holds one numbered step of a guide, with its number stored as text for display.
 */
using System.Windows;

namespace BraleTra.ViewModels;

/// <summary>Un passo del percorso fino all'impostazione.</summary>
public sealed class PassoGuida
{
    public PassoGuida(int numero, string testo)
    {
        Numero = numero.ToString();
        Testo = testo;
    }

    public string Numero { get; }
    public string Testo { get; }
}
