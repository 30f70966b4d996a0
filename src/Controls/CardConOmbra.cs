using System.Windows;
using System.Windows.Controls;

namespace BraleTra.Controls;

/// <summary>
/// La card del design system — una <see cref="Border"/> a cui lo stile dà l'aspetto.
/// </summary>
public class CardConOmbra : Border
{
}
