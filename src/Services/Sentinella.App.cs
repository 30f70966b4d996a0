/*
 * Gathers the constants and texts of the windowless periodic check: the command-line switch that
 * marks a Sentinella run, the localized sentences that describe each watched area, and the waiting
 * times. CosaSorveglio builds the full description list in a fixed order and reuses
 * FraseSogliaSpazio and FraseSogliaBackup, so each of those threshold sentences reads the same
 * wherever it appears. Only a few numbers come from SoglieSentinella; the rest are literals inside
 * the text. Two of the waiting times also set the scheduled task's execution limit in
 * SentinellaPianificata.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La Sentinella: il controllo periodico senza finestra, con gli argomenti che la distinguono dal
/// programma normale e le frasi che descrivono cosa sorveglia.
/// </summary>
public static class Sentinella
{
    /// <summary>Il segno che ai comandi c'è la Sentinella e non il programma normale.</summary>
    public const string Argomento = "--sentinella";
    public const string ArgomentoApri = "--apri";
    public const string ArgomentoSistemalo = "--sistemalo";

    /// <summary>
    /// Fills {0} with SpazioPercentoLibero from the thresholds, or from
    /// SoglieSentinella.Predefinite when null, and fills {1} with a fixed 50. With a percentage of
    /// 10, the English text reads "alert below 10% free space, when less than 50 GB is left".
    /// </summary>
    public static string FraseSogliaSpazio(SoglieSentinella soglie) => Loc.T(
        "Il disco di Windows: avviso sotto il {0}% di spazio libero, quando restano meno di {1} GB.",
        "The Windows drive: alert below {0}% free space, when less than {1} GB is left.",
        (soglie ?? SoglieSentinella.Predefinite).SpazioPercentoLibero, 50);

    /// <summary>
    /// Takes no thresholds, because both day counts (3 with automatic backup, 14 without) are
    /// literals, so the sentence is identical wherever it is shown.
    /// </summary>
    public static string FraseSogliaBackup() => Loc.T(
        "Il backup: avviso se fallisce, se resta fermo ({0} giorni col backup automatico, {1} senza) o se è impostato ma non ha mai fatto una copia.",
        "The backup: alert if it fails, if it stays idle ({0} days with automatic backup, {1} without), or if it's set up but has never made a copy.",
        3, 14);

    public static List<string> CosaSorveglio(SoglieSentinella soglie)
    {
        // Defaulting here keeps the later reads of AvvioAumento and SaluteCalo from throwing on a
        // null argument.
        soglie ??= SoglieSentinella.Predefinite;
        var righe = new List<string>();
        // Reuses the standalone phrase, so this list and any other place that shows the space
        // threshold read the same.
        righe.Add(FraseSogliaSpazio(soglie));
        righe.Add(Loc.T(
            "I dischi: avviso se il disco dichiara pre-guasto o un contatore di errori sale fra due letture.",
            "The drives: alert if a drive reports pre-failure or an error counter rises between two readings."));
        righe.Add(Loc.T(
            "I servizi importanti di Windows (audio, rete, stampa, orari, registro eventi): avviso se uno resta fermo da almeno {0} ore.",
            "The important Windows services (audio, network, printing, scheduler, event log): alert if one stays stopped for at least {0} hours.",
            6));
        // Only the increase comes from the thresholds; the 14-day window is part of the text.
        righe.Add(Loc.T(
            "I programmi all'avvio: avviso se aumentano di almeno {0} in {1} giorni.",
            "Startup programs: alert if they increase by at least {0} in {1} days.",
            soglie.AvvioAumento, 14));
        // SaluteCalo fills {0}; the 7 days and the floor of 75 are fixed in the sentence.
        righe.Add(Loc.T(
            "La salute del computer: avviso se il punteggio perde almeno {0} punti in {1} giorni e finisce sotto {2}.",
            "Computer health: alert if the score loses at least {0} points in {1} days and ends below {2}.",
            soglie.SaluteCalo, 7, 75));
        righe.Add(FraseSogliaBackup());
        righe.Add(Loc.T(
            "Un avviso alla volta: di norma passa una settimana fra due avvisi; il disco che si guasta non aspetta, il backup e un servizio fermo al massimo {0} giorni.",
            "One alert at a time: usually a week passes between alerts. A failing drive doesn't wait; the backup and a stopped service wait {0} days at most.",
            2));
        // The two weeks of baseline and the 10 GB floor are both literals here.
        righe.Add(Loc.T(
            "Controllo nel tempo: nelle prime {0} settimane registra come si comporta questo computer (linea di base) e avvisa se diventa più lento (accensione o memoria), se il disco si riempie tanto in fretta da finire sotto i {1} GB entro un mese, o se gli errori di Windows raddoppiano. Quando Windows indica cosa rallenta l'accensione (un programma, un driver, un servizio, misurato su più accensioni), l'avviso indica il nome, i secondi e da quando, con il rimedio accanto.",
            "Monitoring over time: in the first {0} weeks it learns how this computer normally behaves (baseline), then alerts you if it gets slower (boot time or memory), if the drive is filling up fast enough to drop below {1} GB within a month, or if Windows errors double. When Windows names what slows down boot (a program, driver, or service, measured over several boots), the alert shows the name, the seconds, and since when, with the fix next to it.",
            2, 10));
        righe.Add(Loc.T(
            "I programmi che si chiudono da soli, le periferiche in errore, la batteria molto consumata.",
            "Programs that crash, devices with errors, a heavily worn battery."));
        righe.Add(Loc.T(
            "La batteria che si consuma: avviso se perde almeno {0} punti di capacità in almeno {1} giorni di osservazione. Non è un guasto, è usura: serve a saperlo prima, non dopo.",
            "The battery wearing down: alert if it loses at least {0} capacity points over at least {1} days. It's not a fault, it's wear: the point is to know ahead of time.",
            5, 30));
        righe.Add(Loc.T(
            "E misura da sola, a programma chiuso o aperto da giorni: la fotografia del giorno (dischi e batteria) la scrive il giro della Sentinella, una volta al giorno. Senza due fotografie non ci sarebbe nessun andamento da controllare.",
            "It also measures on its own, whether the program is closed or has been open for days: the Sentinel's daily run records the day's snapshot (drives and battery). Without two snapshots, there'd be no trend to check."));
        // Eleven sentences, always in this order, whatever the thresholds.
        return righe;
    }

    public static readonly TimeSpan AttesaClic = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Together with AttesaDelSilenzio, this sets the scheduled task's time limit.
    /// SentinellaPianificata.LimiteDelGiro adds both waits and five more minutes (60 + 5 + 5 = 70
    /// minutes), so changing either value also changes what VaRifatta expects to find in the
    /// installed task.
    /// </summary>
    public static readonly TimeSpan AttesaClicNotifica = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan AttesaDelSilenzio = TimeSpan.FromHours(1);
}
