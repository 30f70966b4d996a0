namespace BraleTra.Services;

/// <summary>Il gesto che alleggerisce l'accensione per una voce che pesa, se ce n'è uno.</summary>
public enum RimedioAvvio
{
    Nessuno,
    TogliDallAvvio,
    RitardaServizio,
    SpegniAttivita,
}
