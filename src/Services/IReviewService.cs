namespace BraleTra.Services;

/// <summary>L'invito a lasciare una recensione e l'invio delle stelle.</summary>
public interface IReviewService
{
    /// <summary>Manda stelle, testo e nome; vero se il server le ha accettate.</summary>
    Task<bool> SendAsync(int stars, string? text, string? name);

    /// <summary>Conta una pulizia finita; valori negativi vogliono dire «non noti».</summary>
    void RegisterCleanupCompleted(long byteLiberati = -1, int fileRimossi = -1);

    bool ShouldShowInvite();

    /// <summary>«Più tardi»: l'invito torna dopo qualche giorno.</summary>
    void PostponeInvite();

    /// <summary>«No, grazie»: l'invito non torna più.</summary>
    void DeclineInvite();
}
