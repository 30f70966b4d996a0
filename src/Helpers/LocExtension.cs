using System.Windows.Markup;

namespace BraleTra.Helpers;

/// <summary>
/// Testo del markup scritto solo in italiano, <c>{l:Loc Testo}</c>: resta com'è scritto in
/// entrambe le lingue, perché il markup non ne porta la traduzione. Con le due lingue si usa
/// <see cref="T"/>.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public class LocExtension : MarkupExtension
{
    public string Testo { get; set; } = "";

    public LocExtension() { }

    public LocExtension(string testo) => Testo = testo;

    public override object ProvideValue(IServiceProvider serviceProvider) => Testo;
}
