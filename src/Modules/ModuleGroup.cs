namespace BraleTra.Modules;

/// <summary>
/// I gruppi del menu, nell'ordine in cui si mostrano (<see cref="ModuleCatalog"/> ordina per
/// il loro valore).
/// </summary>
public enum ModuleGroup
{
    Overview,
    Cleaning,
    Space,
    Diagnostics,
    Maintenance,
    System,
}
