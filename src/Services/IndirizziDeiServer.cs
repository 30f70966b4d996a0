namespace BraleTra.Services;

/// <summary>
/// Gli indirizzi dei server con cui il programma parla (statistiche, recensioni, contatore delle
/// installazioni, portale del codice del PC, misura della velocità). Ognuno si sposta altrove con
/// una variabile d'ambiente, per esempio su un server di prova di questo computer; senza, vale
/// quello scritto nel programma.
/// </summary>
public static class IndirizziDeiServer
{
    public const string Statistiche = "BRALETRA_STATISTICHE";
    public const string Recensioni = "BRALETRA_RECENSIONI";
    public const string Contatore = "BRALETRA_CONTATORE";
    public const string Portale = "BRALETRA_PORTALE";
    public const string Velocita = "BRALETRA_VELOCITA";

    /// <summary>L'indirizzo dell'impostazione se c'è, altrimenti quello di serie.</summary>
    public static string Di(string impostazione, string diSerie)
    {
        var v = (Environment.GetEnvironmentVariable(impostazione) ?? "").Trim();
        return v.Length > 0 ? v : diSerie;
    }
}
