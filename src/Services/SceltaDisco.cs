namespace BraleTra.Services;

/// <summary>Una riga fra cui scegliere il disco su cui si lavora (vedi <see cref="DiscoScelto"/>):
/// un disco, oppure "Tutti i dischi".</summary>
public sealed class SceltaDisco
{
    /// <summary>La radice del disco, o <see cref="DiscoScelto.Tutti"/>.</summary>
    public string Chiave { get; init; } = "";
    public string Nome { get; init; } = "";
    public LetturaDisco Lettura { get; init; } = new();

    public bool ETutti => DiscoScelto.ETutti(Chiave);
    /// <summary>Quanto è libero, a parole.</summary>
    public string Riga => Lettura.Testo;
    /// <summary>Quello che mostra il selettore.</summary>
    public string Etichetta => Nome;
}
