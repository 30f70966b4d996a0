using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace BraleTra.Views;

/// <summary>
/// Decide se un clic su una riga è stato un comando vero (un pulsante, una casella,
/// un collegamento): in quel caso la riga non lo apre, lascia fare lui.
/// </summary>
internal static class ClicSullaRiga
{
    public static bool DaUnComando(object origine, DependencyObject riga)
    {
        // Walks up from the clicked element until it reaches the row; visual elements use the
        // visual tree, content elements such as Hyperlink and Run have no visual parent and use
        // the logical tree.
        for (var scelto = origine as DependencyObject; scelto is not null && !ReferenceEquals(scelto, riga);
             scelto = scelto is Visual || scelto is System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(scelto) : LogicalTreeHelper.GetParent(scelto))
        {
            // ButtonBase copre pulsanti e caselle.
            if (scelto is ButtonBase or TextBoxBase or ComboBox or Hyperlink or System.Windows.Controls.Primitives.Thumb)
                return true;
        }
        // The row itself, or nothing interactive on the way up to it, means the click belongs to
        // the row.
        return false;
    }
}
