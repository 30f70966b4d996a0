namespace BraleTra.Services;

/// <summary>Il tipo (pubblica o privata) delle reti a cui il computer è collegato.</summary>
public interface IMondoTipoDiRete
{
    FattiTipoDiRete Leggi();

    /// <summary>Cambia la categoria della rete con quel nome.</summary>
    bool Imposta(string nome, int categoria);
}
