using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BraleTra.Services;

/// <summary>
/// Riassume il dettaglio tecnico di un errore in un'impronta breve e stabile: il tipo dell'eccezione,
/// quelli delle cause interne e i primi frame, con numeri, esadecimali e percorsi tolti. Lo stesso
/// errore dà la stessa impronta anche su due computer diversi.
/// </summary>
public static class ImprontaRapporto
{
    private const string W = @"[A-Za-z0-9_]";            // parola: lettere, cifre e sottolineatura
    /// <summary>
    /// \s in .NET also matches Unicode spaces; this class keeps the match limited to ASCII
    /// whitespace.
    /// </summary>
    private const string S = @"[ \t\n\r\f\v]";           // solo gli spazi ASCII, non gli altri spazi Unicode di \s

    /// <summary>
    /// Removes a leading bracketed timestamp, such as "[12:03:45.120]", before the line is
    /// examined.
    /// </summary>
    private static readonly Regex Orario = new(@"^\[[0-9: .\-T]+\]" + S + "*");
    private static readonly Regex OraAllInizio = new(@"^[0-9]{1,2}[:.][0-9]{2}[:.][0-9]{2}" + S);

    private static readonly Regex Esadecimale = new("0x[0-9A-Fa-f]+");
    private static readonly Regex PercorsoWindows = new(@"[A-Za-z]:\\[^ \t\n\r\f\v\)'""]+");
    private static readonly Regex Numero = new("[0-9]+");
    // Numeri già sostituiti e separati da punteggiatura (date, orari, versioni) diventano un solo `#`.
    private static readonly Regex NumeriUniti = new(@"#([.,:\-/]#)+");
    private static readonly Regex Spazi = new(S + "+");
    // Il tipo dell'eccezione e, se c'è, il codice fra parentesi dopo il nome.
    private static readonly Regex Tipo = new(
        "^([A-Za-z_]" + W.TrimEnd(']') + @".`]*)" + S + @"*(?:\((0x[0-9A-Fa-f]+|-?[0-9]+)\))?");

    // Una riga che comincia con un nome (anche qualificato col punto) che finisce in Exception o Error.
    private static readonly Regex RigaEccezione = new(
        "^[A-Za-z_]" + W.TrimEnd(']') + @".`]*(Exception|Error)(?!" + W + ")");
    private static readonly Regex Interna = new(@"^--->\s*(.+)$");
    private static readonly Regex Frame = new(@"^(at|in|bei|en)\s+(.+)$");
    private static readonly Regex FileERiga = new(
        @"\s+in\s+.*?:(line|riga|Zeile|ligne|linea)\s*\d+\s*$",
        RegexOptions.IgnoreCase);

    /// <summary>Un'impronta stabile per lo stesso errore, anche su due computer diversi.</summary>
    public static string Calcola(string? dettaglio) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("v2|" + ChiaveErrore(dettaglio))))
            .ToLowerInvariant()[..16];

    private static string SenzaOrario(string riga) => Orario.Replace((riga ?? "").Trim(), "").Trim();

    /// <summary>Righe che non dicono quale eccezione è: vuote, l'avviso di fin dove era arrivato, quelle
    /// che cominciano con un orario e la memoria del computer.</summary>
    private static bool EContesto(string r) =>
        r.Length == 0 || r.Contains("fin dove era arrivato", StringComparison.Ordinal)
        || OraAllInizio.IsMatch(r) || r.StartsWith("memoria del computer:", StringComparison.OrdinalIgnoreCase);

    private static string Normalizza(string t)
    {
        // Hex goes before plain numbers, otherwise "0x1F" would become "#x#F"; paths go before
        // numbers so a whole path collapses to one "#".
        t = Esadecimale.Replace(t ?? "", "#");
        t = PercorsoWindows.Replace(t, "#");
        t = Numero.Replace(t, "#");
        t = NumeriUniti.Replace(t, "#");

        return Spazi.Replace(t, " ").Trim(' ', '\t', '\n', '\r', '\0', '\v');
    }

    private static string TipoDi(string testo)
    {
        var m = Tipo.Match((testo ?? "").Trim());
        if (!m.Success) return "";
        var t = m.Groups[1].Value;
        if (m.Groups[2].Success && m.Groups[2].Value.Length > 0)
        {
            var codice = m.Groups[2].Value;
            var dec = codice.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToUInt64(codice[2..], 16).ToString() : codice;
            t += " (" + dec + ")";
        }
        return t;
    }

    /// <summary>Testo minimo dell'errore: il tipo dell'eccezione e quelli delle cause interne, poi i
    /// primi sei frame senza file e riga, o il messaggio se non ci sono frame. Senza una riga di
    /// eccezione, le prime sei righe del testo.</summary>
    public static string ChiaveErrore(string? dettaglio)
    {
        var righe = (dettaglio ?? "").Split(["\r\n", "\r", "\n"], StringSplitOptions.None).Select(SenzaOrario).ToList();
        var eccezione = -1;
        // The first line that is not context and looks like an exception or a Python "Traceback"
        // is taken as the start.
        for (int i = 0; i < righe.Count; ++i)
            if (!EContesto(righe[i]) && (RigaEccezione.IsMatch(righe[i]) || righe[i].StartsWith("Traceback", StringComparison.OrdinalIgnoreCase)))
            { eccezione = i; break; }
        // After a Python "Traceback" header, the last exception line carries the type and the message.
        if (eccezione >= 0 && righe[eccezione].StartsWith("Traceback", StringComparison.OrdinalIgnoreCase))
            for (int i = righe.Count - 1; i > eccezione; --i)
                if (!EContesto(righe[i]) && RigaEccezione.IsMatch(righe[i])) { eccezione = i; break; }
        // Without an exception line, at most six non-context lines are kept, normalized.
        if (eccezione < 0) return "testo|" + Normalizza(string.Join(" ", righe.Where(r => !EContesto(r)).Take(6)));

        var riga = righe[eccezione];
        var due = riga.IndexOf(':');
        var tipi = new List<string> { TipoDi(riga) };
        // The message is used only when no frame is found; for text after the first colon.
        var msg = due >= 0 ? riga[(due + 1)..] : "";
        var frame = new List<string>();
        for (int i = eccezione + 1; i < righe.Count; ++i)
        {
            var r = righe[i];
            if (r.Length == 0) continue;
            var mi = Interna.Match(r); if (mi.Success) { tipi.Add(TipoDi(mi.Groups[1].Value)); continue; }
            var mf = Frame.Match(r);
            // Frame lines beyond the first six are still consumed, so they never reach the key;
            // file and line are removed so builds in different folders match.
            if (mf.Success) { if (frame.Count < 6) frame.Add(NormalizzaFrame(mf.Groups[2].Value)); continue; }
        }
        return string.Join(" > ", tipi) + "\n" + (frame.Count > 0 ? string.Join("\n", frame) : Normalizza(msg));
    }

    private static string NormalizzaFrame(string f) => Normalizza(FileERiga.Replace(f ?? "", ""));
}
