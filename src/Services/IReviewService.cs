using System.Threading.Tasks;

namespace BraleTra.Services;

/// <summary>L'invito a lasciare una recensione e l'invio delle stelle.</summary>
public interface IReviewService
{
    Task<bool> SendAsync(int stars, string? text, string? name);
    void RegisterCleanupCompleted(long byteLiberati = -1, int fileRimossi = -1);
    bool ShouldShowInvite();
    void PostponeInvite();
    void DeclineInvite();
}
