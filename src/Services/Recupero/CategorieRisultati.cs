using System;
using System.Collections.Generic;

namespace BraleTra.Services.Recupero;

/// <summary>
/// I cassetti in cui il pannello risultati divide i file trovati: la chiave interna di ognuno,
/// il nome in parole, l'icona, e in quale va un file. I file di sistema hanno un cassetto a parte,
/// chiuso e nascosto di serie; quelli che non si aprirebbero ("non-si-aprono") stanno in fondo.
/// </summary>
public static class CategorieRisultati
{
    public const string Immagini = "immagini";
    public const string Documenti = "documenti";
    public const string Video = "video";
    public const string Audio = "audio";
    public const string Archivi = "archivi";
    public const string Altro = "altro";
    public const string Sistema = "sistema";
    public const string NonSiAprono = "non-si-aprono";

    /// <summary>I cassetti nell'ordine in cui si mostrano.</summary>
    public static readonly string[] InOrdine = { Immagini, Documenti, Video, Audio, Archivi, Altro, Sistema };

    /// <summary>Estensioni dei file che usano Windows e i programmi, non chi li guarda.</summary>
    private static readonly HashSet<string> DiSistemaPerTipo = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "dll", "sys", "tmp", "ini", "lnk", "dat", "etl", "pf", "mui", "cat", "msi",
    };

    /// <summary>Il cassetto del file.</summary>
    public static string Di(FileRecuperabile file)
    {
        if (file == null) return Altro;
        if (DiServizio(file) || DiSistemaPerTipo.Contains(file.Estensione ?? "")) return Sistema;
        return file.Categoria switch
        {
            TipiFile.Immagini => Immagini,
            TipiFile.Documenti => Documenti,
            TipiFile.Video => Video,
            TipiFile.Audio => Audio,
            TipiFile.Archivi => Archivi,
            _ => Altro,
        };
    }

    /// <summary>
    /// Una voce di servizio del file system, non un file di qualcuno: un nome che comincia con "$"
    /// (le schede di NTFS e del Cestino) o un percorso che passa per una struttura interna.
    /// </summary>
    public static bool DiServizio(FileRecuperabile file)
        => file != null && ((file.Nome ?? "").StartsWith("$", StringComparison.Ordinal)
            || OrigineDelFile.PercorsoDiServizio(file.PercorsoOriginale));

    public static (string it, string en) Nome(string chiave) => chiave switch
    {
        Immagini => ("Foto e immagini", "Photos and images"),
        Documenti => ("Documenti", "Documents"),
        Video => ("Video", "Videos"),
        Audio => ("Musica e audio", "Music and audio"),
        Archivi => ("Archivi compressi", "Compressed archives"),
        Altro => ("Altri file", "Other files"),
        Sistema => ("File di sistema", "System files"),
        NonSiAprono => ("Non si aprirebbero", "Wouldn't open"),
        _ => ("", ""),
    };

    public static (string it, string en) Spiegazione(string chiave) => chiave switch
    {
        Sistema => ("File che usano Windows e i programmi: di solito non serve riprenderli.",
                    "Files used by Windows and programs: there is usually no need to take them back."),
        NonSiAprono => ("Di questi file resta troppo poco, o quello che resta è rovinato: recuperati, non si aprirebbero.",
                        "Too little is left of these files, or what is left is damaged: once recovered, they wouldn't open."),
        _ => ("", ""),
    };

    public static (string it, string en) ScegliTutti(string chiave) => chiave switch
    {
        Immagini => ("Scegli tutte le immagini", "Choose all images"),
        Documenti => ("Scegli tutti i documenti", "Choose all documents"),
        Video => ("Scegli tutti i video", "Choose all videos"),
        Audio => ("Scegli tutto l'audio", "Choose all audio"),
        Archivi => ("Scegli tutti gli archivi", "Choose all archives"),
        _ => ("Scegli tutti", "Choose all"),
    };

    /// <summary>I cassetti che si aprono solo a richiesta.</summary>
    public static bool ChiusoDiSerie(string chiave) => chiave == Sistema || chiave == NonSiAprono;

    public static string Icona(string chiave) => chiave switch
    {
        Immagini => "Image24",
        Documenti => "Document24",
        Video => "Play24",
        Audio => "Speaker224",
        Archivi => "Folder24",
        Sistema => "Settings24",
        NonSiAprono => "ErrorCircle24",
        _ => "DocumentOnePage24",
    };

    public static string IconaTutto() => "AppsList24";
}
