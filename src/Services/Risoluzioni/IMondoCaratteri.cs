namespace BraleTra.Services.Risoluzioni;

/// <summary>La cache dei caratteri di Windows: quanto pesa, metterla da parte, rimetterla.</summary>
public interface IMondoCaratteri
{
    (int Numero, long Byte) Cache();
    /// <summary>Sposta la cache nella cartella data; quanti file ha spostato.</summary>
    int MettiDaParte(string cartella);
    /// <summary>Rimette la cache dalla cartella data; quanti file ha rimesso.</summary>
    int Rimetti(string cartella);
}
