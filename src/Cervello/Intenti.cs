/*
 * Defines the string labels that name kinds of requests, and a test that picks out the five
 * conversational ones. It also defines VoceLessico, which ties one label to its phrasings and to
 * its decisive, strong and weak words.
 */
using System;

namespace BraleTra.Cervello;

/// <summary>
/// Le etichette con cui il cervello nomina le richieste.
/// </summary>
public static class Intenti
{
    /// <summary>
    /// Each value is a lowercase, hyphenated label. ESociale compares labels with plain string
    /// equality, so a label must match exactly, case included.
    /// </summary>
    public const string Lentezza = "lentezza";
    public const string LentoAdesso = "lento-adesso";
    public const string Spazio = "spazio";
    public const string Pulizia = "pulizia";
    public const string Avvio = "avvio";
    public const string Memoria = "memoria";
    public const string Temperatura = "temperatura";
    public const string DiscoSalute = "disco-salute";
    public const string Errori = "errori";
    public const string Blocchi = "blocchi";
    public const string Aggiornamenti = "aggiornamenti";
    public const string Sicurezza = "sicurezza";
    public const string Batteria = "batteria";
    public const string Backup = "backup";
    public const string Ripristino = "ripristino";
    public const string Disinstalla = "disinstalla";
    public const string Velocizza = "velocizza";
    public const string Utilita = "utilita";
    public const string Processi = "processi";
    public const string CosEProcesso = "cos-e-processo";
    public const string FileGrandi = "file-grandi";
    public const string Doppioni = "doppioni";
    public const string Riparazioni = "riparazioni";
    public const string Periferiche = "periferiche";
    public const string Licenza = "licenza";
    public const string Hardware = "hardware";
    public const string Report = "report";
    public const string Cambiato = "cambiato";
    public const string Salute = "salute";
    public const string CosaFare = "cosa-fare";
    public const string CosaSai = "cosa-sai";
    public const string Capacita = "capacita";
    public const string ControlliFatti = "controlli-fatti";
    public const string Privacy = "privacy";
    public const string PrivacyWindows = "privacy-windows";
    public const string NonTiHoAiutato = "non-ti-ho-aiutato";
    public const string Garanzie = "garanzie";
    public const string NonLoMisuro = "non-lo-misuro";
    public const string NonLoFaccio = "non-lo-faccio";
    public const string SchermataBlu = "schermata-blu";
    public const string SintomoWindows = "sintomo-windows";
    public const string Apri = "apri";
    public const string Impostazioni = "impostazioni";
    public const string FileSpariti = "file-spariti";
    public const string StatoImpostazioni = "stato-impostazioni";
    public const string Gioco = "gioco";
    public const string Registro = "registro";
    public const string Residui = "residui";
    public const string CosaHaiFatto = "cosa-hai-fatto";
    public const string Annulla = "annulla";
    public const string MandaRegistro = "manda-registro";
    public const string RiavviaAdmin = "riavvia-admin";
    /// <summary>
    /// Saluto, Ringraziamento, Consenso, Rifiuto and Stop are the five labels ESociale treats as
    /// conversation. A new conversational label counts there only once it is added to that test.
    /// </summary>
    public const string Saluto = "saluto";
    public const string Ringraziamento = "ringraziamento";
    public const string Consenso = "consenso";
    public const string Rifiuto = "rifiuto";
    public const string Stop = "stop";
    public const string Calcolo = "calcolo";
    public const string FuoriAmbito = "fuori-ambito";

    /// Le voci di conversazione: saluto, ringraziamento, consenso, rifiuto e stop.
    public static bool ESociale(string intento)
        => intento == Saluto || intento == Ringraziamento || intento == Consenso
            || intento == Rifiuto || intento == Stop;
}

/// <summary>
/// Una voce del lessico: un intento con i suoi modi di dire e le parole
/// decisive, forti e deboli.
/// </summary>
public sealed class VoceLessico
{
    /// <summary>
    /// The initial values are replaced by the constructor, which is the only way to build a voice.
    /// </summary>
    public string Intento = "";
    public string[] ModiDiDire = Array.Empty<string>();
    public string[] Decisive = Array.Empty<string>();
    public string[] Forti = Array.Empty<string>();
    public string[] Deboli = Array.Empty<string>();

    /// <summary>
    /// Stores the given arrays by reference, without copying them. A null array becomes an empty
    /// one, so code reading a new voice can iterate any of the four arrays without a null check.
    /// intento is stored as passed, with no null check.
    /// </summary>
    public VoceLessico(string intento, string[] modiDiDire,
        string[] decisive, string[] forti, string[] deboli)
    {
        Intento = intento; ModiDiDire = modiDiDire ?? new string[0];
        Decisive = decisive ?? new string[0];
        Forti = forti ?? new string[0]; Deboli = deboli ?? new string[0];
    }
}
