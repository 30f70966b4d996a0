using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Un programma con i suoi guasti, raggruppati.
/// </summary>
public sealed class VoceCrash
{
    public string Programma { get; set; } = "";
    public string Percorso { get; set; } = "";
    public int Chiusure { get; set; }                     // chiusure brusche
    public int Blocchi { get; set; }                      // blocchi (ha smesso di rispondere)
    public int Totale => Chiusure + Blocchi;
    public DateTime Ultima { get; set; }
    public List<string> Versioni { get; set; } = new();   // Le versioni toccate
    public List<EpisodioCrash> Episodi { get; set; } = new();   // Uno per uno
}

public sealed class EpisodioCrash
{
    public DateTime Quando { get; set; }
    public string Versione { get; set; } = "";
    public bool Blocco { get; set; }                      // false: chiuso bruscamente; true: si è bloccato (ha smesso di rispondere)
    public string Modulo { get; set; } = "";
    public string Codice { get; set; } = "";
    public string Eccezione { get; set; } = "";
    public string Installazione { get; set; } = "";
    public string Evento => Blocco ? "Application Hang 1002" : "Application Error 1000";
}

/// <summary>
/// I guasti dei programmi, per mostrarli semplici: le chiusure brusche (Application Error) e i blocchi (Application Hang).
/// </summary>
public sealed class CrashOra
{
    public bool Misurato { get; set; }                    // riesco a leggere il diario?
    public int GiorniGuardati { get; set; }
    public int Totale { get; set; }                       // episodi contati (chiusure + blocchi)
    public bool ServonoPrivilegi { get; set; }
    public bool Troncato { get; set; }
    public VoceCrash? Io { get; set; }                    // Questa app
    /// <summary>
    /// Il primo programma da mostrare, saltando questa app (vedi <see cref="SonoIo.Vale"/>).
    /// </summary>
    public VoceCrash? PrimoDaMostrare
    {
        get { foreach (var p in Programmi) if (!SonoIo.Vale(p.Programma)) return p; return null; }
    }
    public List<VoceCrash> Programmi { get; set; } = new();
    public string Spiegazione { get; set; } = "";
}

/// <summary>
/// Riconosce questa app tra i programmi.
/// </summary>
public static class SonoIo
{
    /// <summary>Se il programma (con o senza cartella ed estensione) è questa app.</summary>
    public static bool Vale(string programma)
    {
        if (string.IsNullOrWhiteSpace(programma)) return false;
        var p = programma.Trim().ToLowerInvariant();
        // The name is lower-cased before the comparison, so the exact-case Ordinal checks below
        // act as case-insensitive.
        try { p = System.IO.Path.GetFileName(p); } catch { }
        if (p.EndsWith(".exe", StringComparison.Ordinal)) p = p.Substring(0, p.Length - 4);

        foreach (var nome in Nomi)
            if (p == nome || p == nome.Replace(".exe", ""))
                return true;

        return false;
    }

    private static readonly string[] Nomi = { "braletra", "braletra.exe" };
}
