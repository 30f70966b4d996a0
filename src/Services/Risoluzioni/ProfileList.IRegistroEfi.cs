namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Nullable value: null stands for the value being absent, both when read and when written.
/// </summary>
public interface IRegistroEfi
{
    int? Leggi();
    bool Scrivi(int? valore);
}
