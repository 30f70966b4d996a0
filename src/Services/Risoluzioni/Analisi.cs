using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Un programma che si avvia con Windows, e quanto pesa.
/// </summary>
public sealed class ProgrammaAllAvvio
{
    /// <summary>
    /// Nome is the fallback identity for disabling when Voce is empty.
    /// </summary>
    public string Nome { get; set; } = "";
    public string Comando { get; set; } = "";
    public bool Attivo { get; set; } = true;

    /// <summary>
    /// Perché non lo si tocca. Vuoto, se lo si può togliere.
    /// </summary>
    public string MotivoSistema { get; set; } = "";

    /// <summary>Secondi che costa alla partenza; -1 se non si sa.</summary>
    public double CostoSecondi { get; set; } = -1;

    /// <summary>
    /// La chiave del registro nella quale sta questa voce, sola. Vuota sui
    /// fogli: per quelle il nome resta l'identità che c'è.
    /// </summary>
    public string Voce { get; set; } = "";

    /// <summary>
    /// Il programma di questa voce, la chiave con la quale la pagina li conta:
    /// due voci dello stesso eseguibile sono lo stesso programma. Vuoto sui
    /// fogli, e allora la Voce: lì ogni riga è una voce a sé.
    /// </summary>
    public string Programma { get; set; } = "";

    /// <summary>
    /// Il titolo con il quale si mostra, quando è diverso dal nome con il
    /// quale si disattiva. Vuoto sulle voci dove coincidono.
    /// </summary>
    public string NomeProgramma { get; set; } = "";

    /// <summary>
    /// Se è di Windows: va mostrato, non disattivato.
    /// </summary>
    public bool DiSistema { get; set; }

    /// <summary>
    /// Se non si può togliere dall'avvio.
    /// </summary>
    public bool Protetto { get; set; }

    /// <summary>
    /// Se pesa davvero sulla partenza.
    /// </summary>
    public bool Pesante { get; set; }

    /// <summary>
    /// La voce da disattivare: la chiave, se c'è, altrimenti il nome.
    /// </summary>
    public string Chi => Voce.Length > 0
        ? Voce
        : Nome;

    /// <summary>Il programma con il quale sta una voce, per contarle.</summary>
    public string ChiaveDelProgramma => Programma.Length > 0
        ? Programma
        : "voce:" + Chi;

    /// <summary>Quel che si scrive accanto al conto: senza, il conto dice poco.</summary>
    public string NomeDaMostrare => NomeProgramma.Length > 0
        ? NomeProgramma
        : Nome;

}

/// <summary>Quanti programmi diversi c'è, se più d'una voce è la stessa cosa d'avviare.</summary>
public static class ProgrammiDelDottore
{
    /// <summary>
    /// Entries with the same key count once, ignoring case: two Run entries pointing at the same
    /// executable make 1, while sheet rows without a Programma stay apart through their "voce:"
    /// key.
    /// </summary>
    public static int Quanti(IEnumerable<ProgrammaAllAvvio> voci) =>
        voci.Select(p => p.ChiaveDelProgramma).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>I nomi da nominare, un programma una volta solo.</summary>
    public static List<string> Nomi(IEnumerable<ProgrammaAllAvvio> voci) =>
        voci.GroupBy(p => p.ChiaveDelProgramma, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First().NomeDaMostrare)
            .ToList();
}

/// <summary>
/// Le voci di un mazzo da disattivare, nel Dati che le porta avanti: i nomi
/// separati da una barra, e le voci da fermare una per riga.
/// </summary>
public static class VociMesseDaParte
{
    /// <summary>
    /// Names have any bar replaced by a space so the bar-joined list splits back into the same
    /// count; keys are joined by newline.
    /// </summary>
    public static Dictionary<string, string> Dati(IReadOnlyList<ProgrammaAllAvvio> messi) => new()
    {
        ["nomi"] = string.Join("|", messi.Select(p => p.Nome.Replace("|", " "))),
        ["voci"] = string.Join("\n", messi.Select(p => p.Chi)),
    };

    /// <summary>Quel che torna dal Dati di un mazzo, per dirne le voci.</summary>
    public static (string[] Nomi, string[] Chi) Leggi(VoceCura voce)
    {
        // Missing or empty "nomi" gives an empty array, because empty pieces are dropped.
        var nomi = (voce.Dati.TryGetValue("nomi", out var n) ? n : "")
            .Split('|', StringSplitOptions.RemoveEmptyEntries);
        // Older data without "voci" falls back to the names, which were the only handle then.
        var chi = voce.Dati.TryGetValue("voci", out var v) && !string.IsNullOrEmpty(v)
            ? v.Split('\n')
            : nomi; // Dati d'un giro prima: il nome, l'unico che c'era
        // If the two lists disagree in length, index pairing would mismatch, so names are replaced
        // by the keys to keep both arrays aligned.
        if (chi.Length != nomi.Length)
            nomi = chi;
        return (nomi, chi);
    }

    /// <summary>Quel che resta di un mazzo, tolte le voci che si sono rimesse.</summary>
    public static Dictionary<string, string> Restano(
        VoceCura voce, string[] nomi, string[] chi, List<int> restano)
    {
        // Copies every other entry of the original data, so only the two lists change.
        var dati = new Dictionary<string, string>(voce.Dati)
        {
            ["nomi"] = string.Join("|", restano.Select(i => nomi[i])),
        };
        // "voci" is written back only when it was there, so older data keeps its names-only shape
        // and still reads the same way.
        if (voce.Dati.ContainsKey("voci"))
            dati["voci"] = string.Join("\n", restano.Select(i => chi[i]));
        return dati;
    }
}
