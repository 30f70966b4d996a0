using System.Text;
using System.Text.RegularExpressions;

namespace BraleTra.Cervello;

/// <summary>
/// Quello che esce in cima alla risposta.
///
/// Il Cervello a volte scrive la propria meta-prosa davanti alla risposta: «ho capito così», «se ho sbagliato», «ti spiego».
/// Qui la si toglie, e in cima resta soltanto la risposta.
/// </summary>
public static class RispostaBreve
{
    /// <summary>
    /// At most this many sentences go in the top paragraph; Dividi also stops at MassimoCaratteri.
    /// </summary>
    public const int MassimoFrasi = 2;

    /// <summary>
    /// Quanto può essere lungo il paragrafo mostrato in cima.
    /// </summary>
    public const int MassimoCaratteri = 220;

    static readonly Regex Meta = new(
        @"^(ho capito cos[iì]|ho capito che|ecco cosa ho capito|here'?s what i understood|this is how i understood|se ho (sbagliato|capito male)|if i (got it wrong|misunderstood)|riscrivimelo|try rephrasing|non guardo dentro le tue cartelle|i don'?t look inside your folders|ti spiego|ti rispondo|let me explain|come ti dicevo|te lo dico subito)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool EMeta(string frase)
    {
        if (string.IsNullOrWhiteSpace(frase)) return false;
        // The pattern is anchored at the start, so a phrase like "ti spiego" only marks a sentence
        // as meta when it opens that sentence.
        return Meta.IsMatch(frase.Trim());
    }

    /// <summary>
    /// Il testo diviso in frasi: a ogni a capo, e dopo un punto, un punto di domanda o esclamativo seguito da uno spazio e da
    /// una maiuscola o da virgolette.
    /// </summary>
    public static List<string> Frasi(string testo)
    {
        var frasi = new List<string>();
        if (string.IsNullOrWhiteSpace(testo)) return frasi;

        // Windows line endings are turned into plain "\n" first, so each line break closes exactly
        // one sentence.
        var t = testo.Replace("\r\n", "\n");
        var sb = new StringBuilder();

        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (c == '\n')
            {
                Chiudi(frasi, sb);
                continue;
            }

            sb.Append(c);
            if (c == '.' || c == '?' || c == '!')
            {
                // la frase resta aperta se dopo il segno non viene una maiuscola o delle virgolette
                if (i + 2 < t.Length && t[i + 1] == ' ')
                {
                    char prossima = t[i + 2];
                    if (char.IsUpper(prossima) || prossima == '"' || prossima == '«')
                        Chiudi(frasi, sb);
                }
            }
        }
        Chiudi(frasi, sb);
        return frasi;
    }

    static void Chiudi(List<string> frasi, StringBuilder sb)
    {
        var f = sb.ToString().Trim();
        if (f.Length > 0) frasi.Add(f);
        sb.Clear();
    }

    /// <summary>
    /// Primo paragrafo da mostrare e quello che resta per il registro. Via la meta-prosa, fino a due frasi o a 220 caratteri.
    /// </summary>
    public static (string Mostra, string Resto) Dividi(string testo)
    {
        var frasi = Frasi(testo);
        var tenute = new List<string>();
        foreach (var f in frasi)
        {
            if (!EMeta(f)) tenute.Add(f);
        }

        // Se fossero state tutte meta-prosa si lascia comunque la prima, senno la risposta resterebbe vuota.
        if (tenute.Count == 0 && frasi.Count > 0) tenute.Add(frasi[0]);
        if (tenute.Count == 0) return ("", "");

        var mostra = new StringBuilder(tenute[0]);
        int usate = 1;
        // The first sentence is always shown whole, even if it is longer than 220 characters; each
        // extra sentence adds its own length plus one for the space.
        for (int i = 1; i < tenute.Count && usate < MassimoFrasi && mostra.Length + 1 + tenute[i].Length <= MassimoCaratteri; i++)
        {
            mostra.Append(' ').Append(tenute[i]);
            usate++;
        }

        // Sentences past the shown ones go to the rest; meta sentences are dropped from both
        // parts.
        var resto = string.Join(" ", tenute.GetRange(usate, tenute.Count - usate));
        return (mostra.ToString(), resto);
    }
}
