using BraleTra.Helpers;



namespace BraleTra.Services;



/// <summary>

/// Quel che c'era prima di un punto di ripristino creato da Braletra.

/// </summary>
public sealed class RipristinoAnnotato

{

    /// <summary>
    /// When the note was written, as opposed to DataDelPunto.
    /// </summary>
    public DateTime Quando { get; set; }



    /// <summary>
    /// The description given to the restore point.
    /// </summary>
    public string Descrizione { get; set; } = "";



    /// <summary>
    /// The sequence number of the restore point.
    /// </summary>
    public int Numero { get; set; }



    /// <summary>

    /// La data del punto di ripristino.

    /// </summary>

    public DateTime DataDelPunto { get; set; }



    /// <summary>

    /// I programmi che c'erano prima: confrontabili con quelli di adesso per

    /// dire cosa se ne è andato e cosa è tornato.

    /// </summary>

    public List<string> ProgrammiPrima { get; set; } = new();



    /// <summary>

    /// Se il valore del freno è stato letto.

    /// </summary>

    public bool FrenoLetto { get; set; }



    /// <summary>
    /// null with FrenoLetto false means the value couldn't be read, so null alone doesn't mean no
    /// value.
    /// </summary>
    public int? Freno { get; set; }

}



/// <summary>

/// L'esito di un ripristino: cosa se ne va, cosa torna, e una frase breve.

/// </summary>

public sealed class EsitoDelRipristino

{

    /// <summary>

    /// Lo stato del ripristino; "riuscito" quando è andato a buon fine.

    /// </summary>

    public string Stato { get; set; } = "nonsisa";



    /// <summary>
    /// Only the exact, case-sensitive "riuscito" counts as success. The default "nonsisa" does not.
    /// </summary>
    public bool Riuscito => Stato == "riuscito";



    /// <summary>
    /// The short sentence shown to the user.
    /// </summary>
    public string Testo { get; set; } = "";



    /// <summary>
    /// Programs in ProgrammiPrima that are missing after the restore.
    /// </summary>
    public List<string> Spariti { get; set; } = new();



    /// <summary>
    /// Programs that are back after the restore.
    /// </summary>
    public List<string> Tornati { get; set; } = new();

}
