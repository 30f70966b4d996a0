namespace BraleTra.Services.Risoluzioni;

/// <summary>Le stampanti e la coda di stampa di questo computer.</summary>
public interface IMondoStampa
{
    List<StampanteLetta> Stampanti();
    /// <summary>Se la stampante di rete risponde a quell'indirizzo.</summary>
    bool Ping(string indirizzo);
    /// <summary>I file rimasti nella cartella della coda di stampa.</summary>
    List<string> FileDellaCoda();
    /// <summary>Mette in pausa o riprende la stampante; se Windows lo ha accettato.</summary>
    bool ImpostaPausa(string stampante, bool inPausa);
    /// <summary>Accende o spegne “Usa stampante offline”; se Windows lo ha accettato.</summary>
    bool ImpostaOffline(string stampante, bool offline);
    /// <summary>Sposta i file della coda nella cartella data; quanti.</summary>
    int MettiDaParteLaCoda(string cartella);
    /// <summary>Rimette nella coda i file messi da parte nella cartella; quanti.</summary>
    int RimettiLaCoda(string cartella);
    void Aspetta(int millisecondi);
}
