/*
 * Declares the system operations the remedy quarantine works through, plus two plain data classes
 * for quarantine entries and for the result of emptying it. Members without a body must be
 * implemented. Members with a default body cover other kinds of target, such as values, tasks,
 * services and plain files. An implementer overrides only those it supports; the rest fall back to
 * the defaults.
 */
using System;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Le operazioni della quarantena dei rimedi sul sistema.</summary>
public interface IMondoQuarantena
{
    bool CartellaEsiste(string percorso);
    string Volume(string percorso);
    bool Sposta(string da, string a);
    bool Esporta(string chiaveCompleta, string file);
    bool TogliChiave(string chiaveCompleta);
    bool Importa(string file);
    bool ChiaveEsiste(string chiaveCompleta);
    bool FileEsiste(string percorso);
    bool Protetta(string cartella);
    bool CancellaCartella(string percorso);
    bool CancellaFile(string percorso);
    /// <summary>
    /// The index is handled as one whole text, read and written in a single call each, with no
    /// partial updates.
    /// </summary>
    string LeggiIndice();
    bool ScriviIndice(string testo);

    // ---- estensioni: rimedi con bersagli diversi dalle chiavi e dai file sopra ----

    public bool DiscoPresente(string percorso) => true;

    /// <summary>
    /// Refuses keys shallower than depth 2 before calling the one-argument TogliChiave; by default
    /// the depth counts the backslash-separated segments of the key below its root.
    /// </summary>
    public bool TogliChiave(string chiaveCompleta, int profonditaMinima)
        => profonditaMinima >= 2
           && chiaveCompleta.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length > profonditaMinima
           && TogliChiave(chiaveCompleta);

    /// <summary>
    /// These defaults report failure instead of throwing. A caller on an implementation that
    /// doesn't override them gets false and can treat the target as not handled.
    /// </summary>
    public bool EsportaValore(string chiaveCompleta, string nome, string file) => false;

    public bool TogliValore(string chiaveCompleta, string nome) => false;

    public bool ValoreEsiste(string chiaveCompleta, string nome) => false;

    public bool AttivitaEsiste(string percorso) => false;

    public bool EsportaAttivita(string percorso, string file) => false;

    public bool TogliAttivita(string percorso) => false;

    public bool CreaAttivita(string percorso, string file) => false;

    public bool ServizioEsiste(string nome) => false;

    /// <summary>
    /// The default null means no service data was read. Callers must check for null before using
    /// the tuple.
    /// </summary>
    public (string Comando, string NomeVisibile, int Avvio)? LeggiServizio(string nome) => null;

    public bool TogliServizio(string nome) => false;

    public bool RimettiServizio(string nome, string comando, string nomeVisibile, int avvio, string fileReg) => false;

    public bool SpostaFile(string da, string a) => false;

    public bool TogliCartellaVuota(string percorso) => false;

    public bool CreaCartella(string percorso) => false;

    public bool TogliChiaveVuota(string chiaveCompleta) => false;
}

/// <summary>
/// String properties start empty rather than null, so a new entry can be used without null checks.
/// </summary>
public sealed class ElementoQuarantena
{
    public string VoceId { get; set; } = "";
    public DateTime Entrata { get; set; }
    public string Tipo { get; set; } = "";
    public string Originale { get; set; } = "";
    public string Percorso { get; set; } = "";
    /// <summary>
    /// Kept as long so that totals for large files don't overflow an int.
    /// </summary>
    public long Byte { get; set; }
}

/// <summary>
/// Cancellati and NonCancellati count entries separately, and Byte holds a size total as a long.
/// </summary>
public sealed class EsitoSvuota
{
    public string Testo { get; set; } = "";
    public bool Rifiutata { get; set; }
    public int Cancellati { get; set; }
    public int NonCancellati { get; set; }
    public long Byte { get; set; }
}
