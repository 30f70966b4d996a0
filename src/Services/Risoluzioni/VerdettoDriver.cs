namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Lo stesso metro per i driver in tutti i dottori: quando un driver è vecchio e quanto pesa.
/// Vecchio non vuol dire guasto: da solo non rende grave niente.
/// </summary>
public static class VerdettoDriver
{
    /// <summary>Oltre questi anni un driver conta come vecchio.</summary>
    public const int Anni = 3;

    /// <summary>Il driver di base di Windows al posto di quello del produttore: funziona, ma è da guardare.</summary>
    public const GravitaGuaio GravitaDiScorta = GravitaGuaio.DaGuardare;

    /// <summary>Se la data del driver è di più di <see cref="Anni"/> anni fa; senza data, no.</summary>
    public static bool Vecchio(DateTime? data, DateTime oggi) => data is { } d && d.AddYears(Anni) < oggi;

    /// <summary>Un driver vecchio è da guardare solo se intanto qualcosa non va; altrimenti è un'informazione.</summary>
    public static GravitaGuaio GravitaVecchio(bool conProblemi) => conProblemi ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna;
}
