namespace BraleTra.Services;

/// <summary>Le regolazioni dell'energia vere, lette e scritte da powercfg attraverso <see cref="PowerTuningService"/>.</summary>
public sealed class MondoEnergiaVero : IMondoEnergia
{
    private readonly PowerTuningService _energia;

    public MondoEnergiaVero(PowerTuningService energia) => _energia = energia;

    public string? PianoAttivo() => _energia.GetActivePlan()?.Guid.ToString();

    public int Leggi(string piano, string sub, string setting, bool batteria) => _energia.Leggi(piano, sub, setting, batteria);

    public bool Scrivi(string piano, string sub, string setting, bool batteria, int valore) => _energia.Scrivi(piano, sub, setting, batteria, valore);

    public bool Riattiva(string piano) => _energia.Riattiva(piano);
}
