namespace BraleTra.Services;

/// <summary>Le regolazioni di un piano energetico, a batteria e a corrente.</summary>
public interface IMondoEnergia
{
    /// <summary>Il GUID del piano attivo, o null se non si legge.</summary>
    string? PianoAttivo();

    /// <summary>Il valore della regolazione, o -1 se su questo computer non si legge.</summary>
    int Leggi(string piano, string sub, string setting, bool batteria);

    bool Scrivi(string piano, string sub, string setting, bool batteria, int valore);

    /// <summary>Riapplica il piano, perché i valori scritti valgano subito.</summary>
    bool Riattiva(string piano);
}
