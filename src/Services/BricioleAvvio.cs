using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Segna su un nastro i passi che l'app compie mentre si apre, cronometrati a partire
/// da quando il suo processo è nato. Il nastro tiene solo gli ultimi <see cref="Quante"/> passi.
/// </summary>
public static class BricioleAvvio
{
    /// <summary>
    /// The tape keeps at most 30 steps. When a new step arrives past that, the oldest one is
    /// dropped.
    /// </summary>
    public const int Quante = 30;

    static readonly Queue<string> _briciole = new();
    static readonly object _serratura = new();

    /// <summary>
    /// Quando è nato il processo. Se il processo non si interroga, si misura da adesso.
    /// </summary>
    static readonly DateTime _inizioProcesso = LeggiInizioProcesso();

    static DateTime LeggiInizioProcesso()
    {
        // StartTime can throw if the process cannot be queried. In that case times are counted
        // from the first use of this class, so early steps read smaller.
        try { return System.Diagnostics.Process.GetCurrentProcess().StartTime; }
        catch { return DateTime.Now; }
    }

    static long MsDallAvvio()
    {
        try
        {
            double ms = (DateTime.Now - _inizioProcesso).TotalMilliseconds;
            // If the clock moves back before the start time, the difference is negative and is
            // reported as 0.
            return ms < 0 ? 0L : (long)ms;
        }
        catch { return 0L; }
    }

    /// <summary>Un passo dell'avvio, con l'ora e i millisecondi dalla nascita del processo.</summary>
    public static void Segna(string cosa)
    {
        // Blank or whitespace steps are ignored silently, so callers never get an exception from
        // here.
        if (string.IsNullOrWhiteSpace(cosa)) return;
        try
        {
            long ms = MsDallAvvio();
            string riga = DateTime.Now.ToString(Loc.FormatoData("HH:mm:ss"), Loc.CulturaDelleDate) + "  " + cosa.Trim()
                + "  (+" + ms.ToString(CultureInfo.InvariantCulture) + " ms)";
            // Steps can arrive from several threads. Adding and trimming under the same lock keeps
            // the count at or below Quante.
            lock (_serratura)
            {
                _briciole.Enqueue(riga);
                while (_briciole.Count > Quante) _briciole.Dequeue();
            }
            // A logging failure must not undo the step already on the tape. The outer catch means
            // timing can never break startup.
            try { Log.Info("avvio-tempo", cosa.Trim() + " +" + ms + " ms"); }
            catch { }
        }
        catch { }
    }

    /// <summary>
    /// Il nastro, un passo per riga. Vuoto se non è stato segnato nulla.
    /// </summary>
    public static string Racconto()
    {
        try
        {
            string[] b;
            // The tape is copied under the lock and the text is built outside it, so writers are
            // not kept waiting.
            lock (_serratura) b = _briciole.ToArray();
            if (b.Length == 0) return "";
            var s = new System.Text.StringBuilder();
            s.Append("--- fin dove era arrivato l'avvio ---\n");
            foreach (string r in b) s.Append(r).Append('\n');
            return s.ToString();
        }
        catch { return ""; }
    }

    /// <summary>Per le prove: riporta il registro a zero.</summary>
    internal static void Dimentica()
    {
        lock (_serratura) _briciole.Clear();
    }
}
