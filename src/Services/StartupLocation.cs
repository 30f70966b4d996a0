namespace BraleTra.Services;

/// <summary>Dove sta una voce d'avvio.</summary>
public enum StartupLocation
{
    /// <summary>HKCU\...\Run.</summary>
    CurrentUserRun,
    /// <summary>HKLM\...\Run.</summary>
    LocalMachineRun,
    /// <summary>HKLM\SOFTWARE\WOW6432Node\...\Run, i programmi a 32 bit.</summary>
    LocalMachineRunX86,
    /// <summary>La cartella Esecuzione automatica dell'utente.</summary>
    CurrentUserStartupFolder,
    /// <summary>La cartella Esecuzione automatica di tutti gli utenti.</summary>
    CommonStartupFolder,
    /// <summary>Il compito d'avvio di un'app dello Store.</summary>
    StoreStartupTask,
    /// <summary>HKCU\...\Policies\Explorer\Run.</summary>
    CurrentUserPolicyRun,
    /// <summary>HKLM\...\Policies\Explorer\Run.</summary>
    LocalMachinePolicyRun,
}
