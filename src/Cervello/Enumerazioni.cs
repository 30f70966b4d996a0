namespace BraleTra.Cervello;

/// <summary>
/// Verde: il passo va da solo. Giallo: il passo cambia qualcosa e aspetta il consenso.
/// </summary>
public enum LivelloPasso { Verde, Giallo }

/// <summary>
/// La forma della frase. Domanda è quella di chi non ordina, non si sfoga e non saluta.
/// </summary>
public enum TipoFrase { Domanda, Ordine, Sfogo, Sociale }

/// <summary>Un interruttore acceso/spento o una scelta fra valori.</summary>
public enum TipoImpostazione { Interruttore, Scelta }

/// <summary>Quando un cambio d'impostazione chiede un sì: mai, sempre, o solo spegnendola.</summary>
public enum ConfermaImpostazione { Mai, Sempre, Spegnendola }

/// <summary>Nessuno: la frase non rimanda all'elenco appena citato.</summary>
public enum TipoRimando { Nessuno, TuttoLElenco, UnaVoce }

/// <summary>Una riga d'elenco: neutra, accesa o spenta.</summary>
public enum StatoRiga { Neutro, Acceso, Spento }

/// <summary>Come si scrive il valore di un riferimento.</summary>
public enum FormatoRiferimento { Intero, Percento, Giga, GigaDaByte, Gradi }

/// <summary>Il modo del backup che la frase sceglie: nessuno, «fallo tu» o «guidami».</summary>
public enum SceltaDelModo { Nessuno, FalloTu, Guidami }

/// <summary>
/// Che cosa leggere dell'hardware in una passata sola: si sommano con |.
/// </summary>
[System.Flags]
public enum Misure
{
    Nessuna = 0,
    Consumi = 1,
    Temperatura = 2,
    Spazio = 4,
    Batteria = 8,
    Accensione = 16,
    Attivazione = 32,
    Periferiche = 64,
    Servizi = 128,
    Crash = 256,
    Sospetti = 512,
    Errori = 1024,
}
