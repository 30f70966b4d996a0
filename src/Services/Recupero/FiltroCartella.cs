using System;

namespace BraleTra.Services.Recupero;

/// <summary>Il filtro per cartella del pannello risultati: "solo quello che era qui dentro".
///
/// A differenza del periodo, della dimensione o del filtro per tipo, questo lo imposta il
/// chiamante con la cartella scelta, e vale per la cartella e per tutto cio' che ha sotto.</summary>
public sealed class FiltroCartella
{
    private readonly string _confronto;
    private readonly string _senzaUnita;

    public FiltroCartella(string? cartella)
    {
        // Null becomes empty, which leaves the filter inactive.
        Cartella = (cartella ?? "").Trim();

        // Tre forme per lo stesso posto, da accettare tutte e tre:
        //   C:\Utenti\Report      la piu' scritta
        //   \Utenti\Report        senza unita'
        //   C:/Utenti/Report      separatori in avanti
        // e MAIUSCOLO/minuscolo sono la stessa cartella.
        var x = Cartella.Replace('/', '\\').ToLowerInvariant();
        while (x.EndsWith("\\", StringComparison.Ordinal)) x = x[..^1];

        // Any second character ':' is taken as a drive, e.g. "c:\x" gives drive "C:" and rest
        // "\x".
        if (x.Length >= 2 && x[1] == ':')
        {
            Unita = x.Substring(0, 2).ToUpperInvariant();
            _senzaUnita = x[2..];
        }
        else
        {
            Unita = "";
            _senzaUnita = x;
        }

        // An empty rest means the drive root, which Attivo treats as no filter.
        if (_senzaUnita.Length == 0) _senzaUnita = @"\"; // la radice
        if (!_senzaUnita.StartsWith(@"\", StringComparison.Ordinal)) _senzaUnita = @"\" + _senzaUnita;

        // The full lowered form, drive included, is kept for paths that carry the drive.
        _confronto = x;
    }

    public string Cartella { get; }

    /// <summary>L'unita' in maiuscolo ("C:"), vuota se non c'e' nella cartella che ci e' data.</summary>
    public string Unita { get; }

    /// <summary>Vero se nel filtro c'e' una cartella vera: senza, il pannello mostra tutto com'era.</summary>
    public bool Attivo => _confronto.Length > 0 && _senzaUnita != @"\";

    /// <summary>Il file sta dentro alla cartella filtrata? Confronta il PERCORSO ORIGINALE.</summary>
    public bool Dentro(FileRecuperabile? file)
    {
        // An inactive filter admits everything, null files included.
        if (!Attivo) return true;
        if (file == null) return false;
        return Dentro(file.PercorsoOriginale);
    }

    public bool Dentro(string? percorsoCartella)
    {
        if (!Attivo) return true;
        // Normalised just like the folder in the constructor so the two compare ordinally.
        var p = (percorsoCartella ?? "").Trim().Replace('/', '\\').ToLowerInvariant();
        while (p.EndsWith(@"\", StringComparison.Ordinal)) p = p[..^1];
        if (p.Length == 0) return false; // File con il percorso vuoto: fuori dal filtro

        // Sotto-cartelle comprese: "dentro" vuol dire la cartella e tutto cio' che ha sotto.
        var pSenzaUnita = p.Length >= 2 && p[1] == ':' ? p[2..] : p;
        return Comincia(p, _confronto) || Comincia(p, _senzaUnita)
            || (Unita.Length == 0 && Comincia(pSenzaUnita, _senzaUnita));
    }

    /// <summary>Comincia davvero dove comincia, su un confine di cartella: "...\Down2" non e'
    /// dentro a "...\Down".</summary>
    private static bool Comincia(string dove, string cercata)
    {
        if (cercata.Length == 0) return false;
        if (!dove.StartsWith(cercata, StringComparison.Ordinal)) return false;
        // The character after the prefix must be a separator: "\down2" does not match "\down".
        return dove.Length == cercata.Length || dove[cercata.Length] == '\\';
    }

    /// <summary>Il filtro spento: niente cartella, tutto com'era.</summary>
    public static readonly FiltroCartella Tutto = new("");
}
