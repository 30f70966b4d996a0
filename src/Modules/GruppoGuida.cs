namespace BraleTra.Modules;

/// <summary>
/// I gruppi delle guide, nell'ordine in cui si mostrano (<see cref="CatalogoGuide.GruppiUsati"/>).
/// </summary>
public enum GruppoGuida
{
    Lentezza,
    ErroriEBlocchi,
    FileEProgrammi,
    Periferiche,
    CaloreEBatteria,
    Sicurezza,
}
