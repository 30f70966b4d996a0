namespace BraleTra.Services.Risoluzioni;

/// <summary>La sospensione: chi sveglia il computer, chi lo tiene sveglio, i timer di riattivazione.</summary>
public interface IMondoSospensione
{
    /// <summary>I timer di riattivazione armati adesso, per chi li ha messi.</summary>
    List<string> TimerArmati();
    /// <summary>«Consenti timer di riattivazione» del piano attivo, a corrente e a batteria (0 = disattivato); null se non letto.</summary>
    (int? Corrente, int? Batteria) TimerConsentiti();
    bool ImpostaTimerConsentiti(int corrente, int batteria);
    /// <summary>I programmi, i servizi e i driver che adesso tengono sveglio il computer.</summary>
    List<string> RichiesteAttive();
    /// <summary>Le riattivazioni degli ultimi giorni, dalla più recente, con ciò che le ha causate.</summary>
    List<Risveglio> Risvegli(int giorni);
    /// <summary>I dispositivi che hanno il permesso di riattivare il computer.</summary>
    List<string> DispositiviCheSvegliano();
    /// <summary>Le schede di rete del computer, per nome.</summary>
    List<string> SchedeDiRete();
    /// <summary>Dà o toglie a un dispositivo il permesso di riattivare il computer.</summary>
    bool ImpostaSveglia(string dispositivo, bool consentita);
}
