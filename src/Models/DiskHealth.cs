namespace BraleTra.Models;

/// <summary>
/// La salute di un disco, dal meno al più grave: i valori crescono con la gravità, così
/// il peggiore di due giudizi è il maggiore. Healthy e Sano sono altri nomi di Good,
/// NonDisponibile di Unknown.
/// </summary>
public enum DiskHealth
{
    Unknown = 0,
    NonDisponibile = Unknown,
    Good = 1,
    Healthy = Good,
    Sano = Good,
    Warning = 2,
    Critical = 3,
}
