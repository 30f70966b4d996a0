namespace BraleTra.Services;

/// <summary>Le macchine virtuali di Hyper-V e le loro istantanee.</summary>
public interface IMondoHyperV
{
    bool HyperVPresente();

    bool Amministratore();

    /// <summary>L'elenco delle macchine e delle istantanee in JSON; vuoto se non si legge, con l'errore e il codice.</summary>
    string Elenca(out string errore, out int codice);

    bool TogliUna(Guid macchina, Guid istantanea, out string messaggio);

    /// <summary>Toglie tutte le istantanee della macchina.</summary>
    bool Togli(Guid macchina, out string messaggio);
}
