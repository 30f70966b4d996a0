using Wpf.Ui.Controls;
using Recupero = BraleTra.Services.Recupero;

namespace BraleTra.ViewModels;

/// <summary>Una voce della tendina: chiave interna e nome nella lingua dell’interfaccia in questo momento.</summary>
public sealed class SceltaFiltro(string chiave, string nome)
{
    public string Chiave { get; } = chiave;
    public string Nome { get; } = nome;

    /// <summary>
    /// The tendina shows the localized name; the key is kept as it was when the choice was made.
    /// </summary>
    public override string ToString() => Nome;
}
