namespace BraleTra.Services;

/// <summary>Quanto del registro copiare prima di toccarlo.</summary>
public enum PerimetroCopiaRegistro
{
    /// <summary>Le impostazioni dei programmi (HKLM\SOFTWARE).</summary>
    ImpostazioniDeiProgrammi,
    /// <summary>Anche le impostazioni dell'utente (HKCU).</summary>
    AncheLeMieImpostazioni,
    /// <summary>Tutto HKLM e HKCU.</summary>
    Tutto,
}
