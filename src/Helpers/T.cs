using System;
using System.Windows.Markup;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Stringa tradotta nel markup, in italiano e in inglese.
///
/// Uso:
///   &lt;TextBlock Text="{loc:T It=Descrizione, En=Description}" /&gt;
///
/// Il testo viene calcolato una volta sola, quando il markup viene caricato.
/// Nel codice C# si usa <see cref="Loc.T(string, string)"/>.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public class T : MarkupExtension
{
    public string It { get; set; } = "";
    public string En { get; set; } = "";

    public T() { }

    /// <summary>
    /// Positional form for markup, for example {loc:T Descrizione, Description}.
    /// </summary>
    public T(string it, string en)
    {
        It = it;
        En = en;
    }

    /// <summary>
    /// The result is fixed when the markup loads; a later language change does not update this
    /// text.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => Loc.T(It, En);
}
