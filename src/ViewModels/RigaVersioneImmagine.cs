namespace BraleTra.ViewModels;

// Una riga di testo del riquadro delle versioni.
public sealed record RigaVersioneImmagine(string Testo)
{
    /// <summary>
    /// The row is shown and read out by its text alone.
    /// </summary>
    public override string ToString() => Testo;
}
