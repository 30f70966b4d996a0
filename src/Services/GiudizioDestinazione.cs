namespace BraleTra.Services;

/// <summary>Dove sta la destinazione di una copia rispetto al disco che cede e a quello dei file.</summary>
public enum GiudizioDestinazione
{
    /// <summary>Nessuna destinazione.</summary>
    NonConfigurata,
    /// <summary>Il percorso non dice abbastanza per giudicare.</summary>
    NonSo,
    /// <summary>Una cartella di rete: protegge.</summary>
    Rete,
    /// <summary>Un disco diverso da quello che cede e da quello dei file: protegge.</summary>
    AltroDisco,
    SulDiscoCheCede,
    SulloStessoDiscoDeiFile,
}
