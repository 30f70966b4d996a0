namespace BraleTra.Services;

/// <summary>
/// Com'è finita una voce di un blocco di eliminazioni. Le pagine la chiamano con nomi loro: gli
/// stessi esiti hanno qui anche quei nomi.
/// </summary>
public enum EsitoVoceDelLotto
{
    /// <summary>Spostata nel Cestino: si recupera da lì.</summary>
    NelCestino,
    /// <summary>Eliminata per sempre: lo spazio è già libero.</summary>
    PerSempre,
    /// <summary>Eliminata solo in parte.</summary>
    InParte,
    /// <summary>Non toccata: è protetta.</summary>
    Protetta,
    /// <summary>Non toccata: nel Cestino non ci stava.</summary>
    NonCiStava,
    /// <summary>Non toccata: l'eliminazione è stata fermata prima.</summary>
    NonFatta,
    /// <summary>Ancora lì: non si è potuta togliere.</summary>
    NonRiuscita,

    Spostato = NelCestino,
    Spostata = NelCestino,
    SpostataNelCestino = NelCestino,
    Cestinata = NelCestino,
    GiaSistemato = PerSempre,
    CancellataDefinitivamente = PerSempre,
    EliminataPerSempre = PerSempre,
}
