namespace BraleTra.Services.Risoluzioni;

/// <summary>I processi da chiudere con gentilezza e riaprire.</summary>
public interface IMondoRiavvio
{
    IdentitaProcesso Identita(int pid);
    /// <summary>Quando è partito il processo, in secondi; 0 se non si legge.</summary>
    long AvvioDi(int pid);
    /// <summary>La memoria del processo in MB.</summary>
    double MbDi(int pid);
    void Aspetta(int millisecondi);
    bool ChiediDiChiudere(int pid, out string messaggio);
    bool Apri(string percorso, out string messaggio);
    /// <summary>Il processo di quel file partito dopo l'istante dato; 0 se non c'è.</summary>
    int NuovaAvviata(string percorso, DateTime dopoUtc);
}
