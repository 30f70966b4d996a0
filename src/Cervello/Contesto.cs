/*
 * Links where the user is to an intent, and finds the most pressing problem on the PC.
 * DallaSchermata looks the current screen name up in a fixed table. IlGuaioDiAdesso checks a
 * StatoPc against thresholds in a fixed priority order. ComeSiChiamaIlGuaio words the result, and
 * it has text for exactly the five keys IlGuaioDiAdesso can return. Any other key gives "".
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>Dove siete nel percorso, se lo sa.</summary>
public sealed class Contesto
{
    public string Schermata { get; set; } = "";

    public string ArgomentoPrima { get; set; } = "";

    /// <summary>
    /// True only when both strings are empty. A context with just ArgomentoPrima set is not empty.
    /// </summary>
    public bool Vuoto => Schermata.Length == 0 && ArgomentoPrima.Length == 0;

    /// <summary>Quale intento corrisponde alla schermata dove siete, o vuoto.</summary>
    public string DallaSchermata()
    {
        // An empty screen name returns at once, without scanning the table.
        if (Schermata.Length == 0) return "";
        // Scans the table in order, and the first whole-name match wins, ignoring case. "Spazio"
        // gives "spazio", but "spazio-altro" matches nothing.
        foreach (var (schermata, intento) in CosaSiGuardaLi)
            if (string.Equals(schermata, Schermata, StringComparison.OrdinalIgnoreCase)) return intento;
        return "";
    }

    /// <summary>Il guaio che più tocca adesso, o vuoto.</summary>
    public static string IlGuaioDiAdesso(StatoPc stato)
    {
        // A null state yields no problem, rather than an exception.
        if (stato == null) return "";
        // The order of these checks is the priority: the first one that holds wins. For example,
        // if the drive is nearly full and the CPU is at 90 degrees, the result is "spazio". Each
        // numeric check first requires the reading to have been measured.
        if (stato.Misurato("smart.segnalazioni") && stato.Valore("smart.segnalazioni", 0) > 0) return "disco-salute";
        if (LivelloDelloSpazio.QuasiPieno(stato)) return "spazio";
        // The threshold is inclusive: 85 triggers, 84 does not.
        if (stato.Misurato("temperatura.cpu") && stato.Valore("temperatura.cpu", 0) >= 85) return "temperatura";
        // Memory counts once usage reaches 90 percent or more.
        if (stato.Misurato("ram.percento") && stato.Valore("ram.percento", 0) >= 90) return "memoria";
        if (AvvioDelPc.Troppi(stato)) return "avvio";
        // No reading over its threshold means there is nothing to report.
        return "";
    }

    /// <summary>Il guaio come la frase del cervello deve chiamarlo.</summary>
    public static string ComeSiChiamaIlGuaio(string intento, StatoPc stato) => intento switch
    {
        "disco-salute" => Loc.T("i contatori interni del disco segnalano problemi", "the drive's internal counters are reporting problems"),
        "spazio" => Loc.T("il disco è quasi pieno ({0}% libero)", "the drive is nearly full ({0}% free)", (int)stato.Valore("spazio.percento-libero", 0)),
        "temperatura" => Loc.T("le temperature sono alte ({0} gradi)", "temperatures are high ({0} degrees)", (int)stato.Valore("temperatura.cpu", 0)),
        "memoria" => Loc.T("la memoria è quasi tutta occupata ({0}%)", "memory is almost fully in use ({0}%)", (int)stato.Valore("ram.percento", 0)),
        "avvio" => Loc.N((int)stato.Valore("avvio.programmi", 0), "c'è 1 programma che parte da solo", "ci sono {0} programmi che partono da soli", "1 program starts on its own", "{0} programs start on their own"),
        _ => "",
    };

    /// <summary>Lo sguardo → l'intento.</summary>
    private static readonly (string Schermata, string Intento)[] CosaSiGuardaLi =
        {
            ("spazio-pulizia", "spazio"), ("spazio-disco", "spazio"), ("spazio", "spazio"),
            ("avvio-processi", "avvio"), ("avvio", "avvio"),
            ("processi", "processi"),
            ("velocizza", "velocizza"), ("ottimizza", "velocizza"),
            ("gioco", "gioco"),
            ("salute-previsione", "disco-salute"), ("log", "errori"), ("hardware", "hardware"),
            ("backup", "backup"), ("backup-copia", "backup"),
            ("ripristino", "ripristino"), ("recupero-file", "file-spariti"),
            ("ripara", "riparazioni"), ("tutte", "disinstalla"), ("updates", "aggiornamenti"),
            ("licenza", "licenza"), ("prest", "batteria"),
            ("salute-cambiato", "cambiato"), ("salute-tempo", "cambiato"),
            ("stato", "salute"), ("salute", "salute"), ("salute-controllo", "salute"),
            ("riparazioni", "salute"),
        };
}
