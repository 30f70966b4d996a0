using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Un programma aperto NON può essere cancellato.
/// Spotify tiene i propri file in uso finché gira: si tenta lo stesso, si
/// fallisce senza saperne il motivo, e la voce resta lì a rompere il
/// conteggio — sembra che la pulizia non sia servita a niente.
///
/// Si chiedono i processi in esecuzione e si salta quello che risulta aperto:
/// diventa un "torna e riprova", non un misterioso "qualcosa è andato storto".
/// </summary>
public static class ProgrammiAperti
{
    /// <summary>Nomi dei processi in esecuzione, in minuscolo e senza .exe.</summary>
    public static HashSet<string> Leggi()
    {
        // The set is case-insensitive and names are also stored in lowercase, so lookups match
        // whatever the caller's casing.
        var vivi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If the process list cannot be read, an empty set is returned and nothing will be
            // skipped.
            foreach (var p in Process.GetProcesses())
            {
                // Each process is disposed even when its name cannot be read, so handles are not
                // leaked while the loop runs.
                try { vivi.Add(p.ProcessName.ToLowerInvariant()); }
                catch { /* il processo è sparito fra il listing e la lettura */ }
                finally { try { p.Dispose(); } catch { } }
            }
        }
        catch { /* senza lista non si saprà mai cosa saltare */ }
        return vivi;
    }

    /// <summary>True se uno dei processi elencati (es. "spotify.exe") è fra quelli aperti.</summary>
    public static bool Aperto(IEnumerable<string> processi, ICollection<string> inEsecuzione)
    {
        // Each name is normalised before lookup, so "Spotify.EXE" matches the running "spotify".
        // Blank names never match.
        return processi != null && inEsecuzione != null
            && processi.Any(p => !string.IsNullOrWhiteSpace(p) && inEsecuzione.Contains(Normale(p)));
    }

    public static string Normale(string processo)
    {
        string n = (processo ?? "").Trim().ToLowerInvariant();
        // The ".exe" check is ordinal only after lowercasing, so any casing of the suffix is
        // removed. A bare ".exe" becomes an empty string.
        return n.EndsWith(".exe", StringComparison.Ordinal) ? n.Substring(0, n.Length - 4) : n;
    }

    /// <summary>"era aperto: Spotify" — una sola frase, per il riepilogo in fondo.</summary>
    public static string Frase(IReadOnlyCollection<string> saltati)
    {
        if (saltati == null || saltati.Count == 0) return "";
        string quali = string.Join(", ", saltati);
        return Loc.N(saltati.Count,
            "{1} era aperto: le sue voci restano. Chiudilo e ripeti la pulizia.",
            "Erano aperti {1}: le loro voci restano. Chiudili e ripeti la pulizia.",
            "{1} was open: its items stay. Close it and run the cleanup again.",
            "{1} were open: their items stay. Close them and run the cleanup again.",
            quali);
    }
}
