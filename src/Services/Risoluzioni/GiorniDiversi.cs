/*
 * Counts distinct calendar days among timestamps, ignoring default values, and flags something as
 * insistent once it spans three different days.
 */
namespace BraleTra.Services.Risoluzioni;

/// <summary>Quanti giorni DIVERSI.</summary>
public static class GiorniDiversi
{
    public const int PerRosso = 3;

    public const int PerRipetuto = 2;

    public static int Conta(IEnumerable<DateTime>? date)
        => date == null ? 0 : date.Where(d => d != default).Select(d => d.Date).Distinct().Count();

    public static bool Insiste(IReadOnlyCollection<DateTime>? date) => Conta(date) >= PerRosso;
}
