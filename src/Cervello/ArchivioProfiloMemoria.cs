/*
 * Keeps the profile in memory only; Carica returns the same instance, so changes show without
 * Salva.
 */
namespace BraleTra.Cervello;

public sealed class ArchivioProfiloMemoria : IArchivioProfilo
{
    private ProfiloUtente _profilo = new();

    public ProfiloUtente Carica() => _profilo;

    public void Salva(ProfiloUtente profilo) => _profilo = profilo ?? new ProfiloUtente();
}
