namespace BraleTra.Cervello;

/// <summary>
/// Una conoscenza di BraleTra. Una regola è solo dati: quali dati del computer servono, una misura del fastidio (Forza),
/// la frase del fatto, il verdetto con il suo perché e cosa fare, e quali conoscenze generiche rinforza (Rinforzi).
/// </summary>
public sealed class RegolaConoscenza
{
    /// <summary>Chiave della conoscenza.</summary>
    public string Chiave = "";
    /// <summary>Aree del computer di cui la conoscenza parla.</summary>
    public string[] Aree = System.Array.Empty<string>();
    /// <summary>Dati del computer a cui la conoscenza guarda.</summary>
    public string[] Servono = System.Array.Empty<string>();
    /// <summary>Misura del fastidio, da 0 (nessuno) a 1 (massimo).</summary>
    public System.Func<StatoPc, double> Forza = _ => 0;
    /// <summary>La frase della cartella ("Spazio su disco scarso e tanti programmi partono con Windows").</summary>
    public System.Func<StatoPc, string> Fatto = _ => "";
    /// <summary>Il titolo del verdetto principale ("Qui dentro ci sono più cose del necessario").</summary>
    public string Titolo = "";
    /// <summary>La frase del "Perché?".</summary>
    public string Perche = "";
    /// <summary>La frase di "Cosa fare".</summary>
    public string CosaFare = "";
    /// <summary>Impatto stimato del fastidio, 0-100.</summary>
    public int Impatto = 50;
    /// <summary>Severità base.</summary>
    public string Severita = "osserva";
    /// <summary>Competenza minima.</summary>
    public string Skill = "";
    /// <summary>La schermata a cui rimanda il "Prova a fare".</summary>
    public string Schermata = "";
    /// <summary>Icona Fluent del verdetto principale.</summary>
    public string Icona = "Info24";
    /// <summary>Chiavi della conoscenza generica che questa regola rinforza.</summary>
    public string[] Rinforzi = System.Array.Empty<string>();
}
