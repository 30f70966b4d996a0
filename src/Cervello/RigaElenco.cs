using System;

namespace BraleTra.Cervello;

/// <summary>
/// La forma delle righe degli elenchi: l'intestazione e il dato, separati dal mezzo punto.
/// </summary>
/// <remarks>
/// Una riga è "<c>intestazione · dato</c>". Se l'intestazione è "ACCESO" o "spento", la riga diventa uno stato (acceso o
/// spento) e come testo resta solo il dato.
/// </remarks>
public static class RigaElenco
{
    /// <summary>Il separatore tra l'intestazione e il dato.</summary>
    public const string Separatore = " · ";

    // Le intestazioni che diventano uno stato.
    private const string ParolaAcceso = "ACCESO";
    /// <summary>
    /// Header comparisons in Leggi ignore case, so "acceso" or "SPENTO" also become a state.
    /// </summary>
    private const string ParolaSpento = "spento";

    /// <summary>Riga di un interruttore acceso.</summary>
    public static string Acceso(string nome) => ParolaAcceso + Separatore + nome;

    /// <summary>Riga di un interruttore spento.</summary>
    public static string Spento(string nome) => ParolaSpento + Separatore + nome;

    /// <summary>Riga di un interruttore nello stato voluto.</summary>
    public static string Interruttore(string nome, bool acceso) => acceso ? Acceso(nome) : Spento(nome);

    /// <summary>
    /// Un dato annotato col suo nome: "38% · batteria", "4 GB · RAM libera". Il dato viene per primo.
    /// </summary>
    public static string Valore(string nome, string valore) => valore + Separatore + nome;

    /// <summary>
    /// Toglie il segno di elenco iniziale ("· ", "- ", "• ", …), se la riga ne ha uno.
    /// </summary>
    public static string SenzaSegnoDiElenco(string riga)
    {
        // A null line comes back as "", never null, so callers can use the result directly.
        if (string.IsNullOrEmpty(riga))
            return riga ?? "";

        // Only the leading whitespace is trimmed before looking for a mark. With no mark, the
        // original line is returned untouched, leading spaces included.
        string intera = riga.TrimStart();
        foreach (string segno in SegniDiElenco)
        {
            // The first matching mark wins, in array order. "(" has no trailing space, so "(nota)"
            // becomes "nota)".
            if (intera.StartsWith(segno, StringComparison.Ordinal))
            {
                // Spaces after the mark are dropped too, so "-   testo" gives "testo".
                return intera.Substring(segno.Length).TrimStart();
            }
        }

        return riga;
    }

    private static readonly string[] SegniDiElenco = { "· ", "- ", "• ", "(", ") ", "* " };

    /// <summary>
    /// Divide una riga nel suo stato e nel testo da mostrare.
    /// </summary>
    public static (StatoRiga Stato, string Testo) Leggi(string riga)
    {
        // Blank or null lines give an empty neutral row rather than an exception.
        if (string.IsNullOrWhiteSpace(riga))
            return (StatoRiga.Neutro, "");

        // A separator at position 0 counts the same as no separator: with no header, the line is
        // plain text.
        int punto = riga.IndexOf(Separatore, StringComparison.Ordinal);
        if (punto <= 0)
            return (StatoRiga.Neutro, riga.Trim());

        string intestazione = riga[..punto].Trim();
        string dato = riga[(punto + Separatore.Length)..].Trim();

        // "ACCESO · " with nothing after the separator is not a state. The whole trimmed line is
        // shown instead.
        if (dato.Length == 0)
            return (StatoRiga.Neutro, riga.Trim());

        // Example: "ACCESO · Wi-Fi" gives (Acceso, "Wi-Fi"). The header word itself is never
        // shown.
        if (intestazione.Equals(ParolaAcceso, StringComparison.OrdinalIgnoreCase))
            return (StatoRiga.Acceso, dato);

        if (intestazione.Equals(ParolaSpento, StringComparison.OrdinalIgnoreCase))
            return (StatoRiga.Spento, dato);

        // Un'intestazione breve, che non è una frase, va dopo il dato: "dato: intestazione".
        if (intestazione.Length <= 28 && !intestazione.EndsWith(".", StringComparison.Ordinal))
        {
            // Example: "38% · batteria" gives "batteria: 38%". The value-first form written by
            // Valore is shown name-first.
            return (StatoRiga.Neutro, dato + ": " + intestazione);
        }

        // Un'intestazione lunga o che chiude una frase: la riga resta com'è.
        return (StatoRiga.Neutro, riga.Trim());
    }
}
