/*
 * Turns a typed request, in words or symbols, into a byte-size conversion or an arithmetic result,
 * and returns null when it is neither. Prova cleans the text with Ripulisci and tries
 * ProvaLeMisure first. Failing that, InEspressione rewrites operator words as symbol tokens and
 * Lettore parses and evaluates them. ComeSiLegge and Numero turn the expression and the result
 * back into words through Loc.T, in the current language. The static tables are read-only, and
 * each Lettore holds its own token cursor for a single expression. VoceCodiceHex is a plain holder
 * of five strings that the calculator does not use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>Una voce di codice: il nome interno, dove esce, il significato e cosa fare.</summary>
public sealed class VoceCodiceHex
{
    public string Codice = "";
    public string NomeInterno = "";
    public string DoveEsce = "";
    public string Significato = "";
    public string CosaFare = "";

    public VoceCodiceHex(string codice, string nomeInterno, string doveEsce,
        string significato, string cosaFare)
    {
        // Any null argument is stored as an empty string, so every field is non-null after
        // construction.
        Codice = codice ?? ""; NomeInterno = nomeInterno ?? ""; DoveEsce = doveEsce ?? "";
        Significato = significato ?? ""; CosaFare = cosaFare ?? "";
    }
}

/// <summary>Il risultato di un conto: il numero, e la scena intera in parole.</summary>
public sealed class RisultatoCalcolo
{
    /// <summary>
    /// Set to NaN when the expression has no finite result.
    /// </summary>
    public double Valore;
    public string Letto = "";
    public string Detto = "";
    /// <summary>
    /// Only the unit-conversion path fills this; arithmetic results leave it empty.
    /// </summary>
    public string Nota = "";
}

/// <summary>
/// La calcolatrice della finestra. Legge operazioni come "quanto fa 23 più 19",
/// "345 diviso 5" o "il 20 per cento di 150" e, se sono conti tra numeri,
/// le fa lei; altrimenti restituisce null.
/// </summary>
public static class Calcolatrice
{
    /// <summary>
    /// Order matters because the replacements in InEspressione run one after another: "moltiplicato
    /// per" must come before "per", and "per cento" before "per". Otherwise "20 per cento" would
    /// become "20 * cento", and "cento" is neither a number nor a listed word.
    /// </summary>
    private static readonly (string Parola, string Simbolo)[] Operatori =
    {
        ("moltiplicato per", "*"), ("moltiplicato", "*"),
        ("diviso per", "/"), ("diviso", "/"),
        ("elevato alla", "^"), ("elevato a", "^"), ("elevato", "^"),
        ("alla potenza di", "^"),
        ("per cento", "%"), ("percento", "%"),
        ("piu", "+"), ("meno", "-"),
        ("per", "*"), ("volte", "*"), ("x", "*"),
        ("diviso in", "/"), ("fratto", "/")
    };

    // Le parole di contorno ("quanto fa", "il") non contano come operandi;
    // una parola che non è qui né un numero né un operatore e il conto non si fa.
    private static readonly string[] Contorno =
    {
        "quanto", "quant", "quanti", "quante", "quanta", "fa", "fanno", "viene", "vengono",
        "e", "il", "lo", "la", "i", "gli", "le", "un", "uno", "una", "di", "del",
        "dello", "della", "dei", "degli", "delle", "calcola", "calcolami", "calcolare",
        "calcolo", "fammi", "fai", "mi", "dimmi", "dici", "risultato", "uguale",
        "che", "cosa", "quanto", "sarebbe", "vale", "in", "sono", "conto",
        "somma", "sommami", "totale"
    };

    // Le misure in byte, contate per 1024 come le conta Windows: 2048 MB sono 2 GB.
    private static readonly (string Nome, double InByte)[] Misure =
    {
        ("tb", 1099511627776d), ("terabyte", 1099511627776d),
        ("gb", 1073741824d), ("gigabyte", 1073741824d), ("giga", 1073741824d),
        ("mb", 1048576d), ("megabyte", 1048576d), ("mega", 1048576d),
        ("kb", 1024d), ("kilobyte", 1024d), ("kilo", 1024d),
        ("byte", 1d)
    };

    /// <summary>
    /// Example: "quanto fa 23 più 19" is cleaned to "quanto fa 23 piu 19", then becomes "23 + 19",
    /// evaluates to 42 and reads "23 fa 42." (English: "23 + 19 is 42.").
    /// </summary>
    public static RisultatoCalcolo? Prova(string frase)
    {
        if (string.IsNullOrWhiteSpace(frase)) return null;
        string fra = Ripulisci(frase);
        if (fra.Length == 0) return null;

        // Unit conversion runs before arithmetic on the same cleaned text, so a sentence with a
        // number and two size units never reaches the parser.
        RisultatoCalcolo? miss = ProvaLeMisure(fra);
        if (miss != null) return miss;

        string? conto = InEspressione(fra);
        if (conto == null) return null;

        Lettore lettore = new(conto);
        double? fa = lettore.Leggi();
        if (fa == null) return null;                     // le cifre non formano un conto leggibile

        // Double arithmetic does not throw on division by zero; 5/0 gives infinity and 0/0 gives
        // NaN. Every non-finite result takes this branch and gets the divide-by-zero message.
        if (double.IsNaN(fa.Value) || double.IsInfinity(fa.Value))
            return new RisultatoCalcolo
            {
                Letto = ComeSiLegge(conto), Valore = double.NaN,
                Detto = Loc.T("Per zero non si divide: quel conto non ha un risultato.", "You can't divide by zero: that calculation has no result.")
            };

        string letto = ComeSiLegge(conto);
        return new RisultatoCalcolo
        {
            Letto = letto,
            Valore = fa.Value,
            Detto = Loc.T("{0} fa {1}.", "{0} is {1}.", letto, Numero(fa.Value))
        };
    }

    /// <summary>Dice se la frase chiede un conto che qui non si fa: radici, logaritmi, equazioni e simili.</summary>
    public static bool OltreIlMioConto(string frase)
    {
        if (string.IsNullOrWhiteSpace(frase)) return false;
        string fra = Ripulisci(frase);
        // Matching is by ordinal substring on the cleaned, accent-free, lowercased text, so a
        // phrase also matches inside longer words.
        foreach (string parola in new[]
        {
            "radice quadrata", "radice cubica", "logaritmo", "coseno", "tangente", "fattoriale",
            "derivata", "integrale", "equazione", "sistema di equazioni",
            "elevato a potenza frazionaria", "numero primo", "scomposizione in fattori"
        })
            if (fra.Contains(parola, StringComparison.Ordinal)) return true;
        return false;
    }

    private static string Ripulisci(string frase)
    {
        StringBuilder a = new(frase.Length);
        // Letters (without accents, as the words above are written: "più" → "piu") and digits are
        // kept so the words can be matched later; '.' and ',' are kept as decimal separators.
        foreach (char ch in frase.ToLowerInvariant())
        {
            // Any other character becomes a space, which splits tokens; '=', '?' and '!' are
            // dropped without a space, so "5+3=" stays "5+3".
            if (char.IsLetterOrDigit(ch) || ch is '+' or '-' or '*' or '/' or '^'
                or '%' or '(' or ')' or ',' or '.') a.Append(Testo.SenzaAccento(ch));
            else if (ch is '=' or '?' or '!') continue;   // non separa numeri: "5+3=" è un conto
            else a.Append(' ');
        }

        // Stacca anche gli operatori attaccati ai numeri: "5+3", "2^3" e
        // "(5+3)" sono conti validi.
        StringBuilder b = new(a.Length * 2);
        // Each operator or parenthesis gets spaces on both sides: "(5+3)" becomes " ( 5 + 3 ) ",
        // and the split and join below collapse the repeated spaces.
        foreach (char ch in a.ToString())
            if ("+-*/^%()".IndexOf(ch) >= 0) b.Append(' ').Append(ch).Append(' ');
            else b.Append(ch);
        // Result: single-space-separated tokens with no leading or trailing space, which
        // InEspressione relies on for whole-word replacement.
        return string.Join(" ", b.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string? InEspressione(string t)
    {
        // Padding with spaces lets every phrase be matched as whole words, including at the start
        // and end of the text.
        string s = " " + t + " ";
        foreach ((string parola, string simbolo) in Operatori)
            s = s.Replace(" " + parola + " ", " " + simbolo + " ");

        List<string> pezzi = new();
        bool numero = false, operatore = false;

        foreach (string p in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (p.Length == 1 && "+-*/^%()".IndexOf(p[0]) >= 0)
            {
                // Parentheses alone do not count as an operator, so "(5)" is rejected while "5 +
                // 3" is accepted.
                if (p[0] is not '(' and not ')') operatore = true;
                pezzi.Add(p);
            }
            else if (ENumero(p))
            {
                numero = true;
                // Decimal commas become points so that later parsing with the invariant culture
                // reads "2,5" as 2.5.
                pezzi.Add(p.Replace(',', '.'));
            }
            else { bool ok = false; foreach (string c in Contorno)
                if (c == p) { ok = true; break; }
                // A single unknown word rejects the whole sentence, e.g. "5 mele + 3" returns
                // null.
                if (!ok) return null; }
        }

        return numero && operatore ? string.Join(" ", pezzi) : null;
    }

    private static bool ENumero(string p)
    {
        // Accepts only digits, commas and points with at least one digit. Something like "1.2.3"
        // passes here but fails double.TryParse later, which makes the parse return null.
        bool cifra = false;
        foreach (char ch in p)
            if (char.IsDigit(ch)) cifra = true;
            else if (ch is not (',' or '.')) return false;
        return cifra;
    }

    private static RisultatoCalcolo? ProvaLeMisure(string t)
    {
        string[] parole = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first numeric token is taken as the amount; later numbers are ignored.
        double? nno = null;
        string da = "", già = "";
        foreach (string w in parole)
        {
            if (ENumero(w) && nno == null)
            {
                if (double.TryParse(w.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double letto)) nno = letto;
                continue;
            }
            string nome = "";
            foreach ((string Nome, double InByte) in Misure) if (Nome == w) { nome = Nome; break; }
            if (nome.Length == 0) continue;
            // A unit before the number is the target ("quanti mb sono 2 gb"). The first unit after
            // the number is the source, and a second one is the target if none was set.
            if (nno == null)
            {
                if (già.Length == 0) già = nome;
            }
            else if (da.Length == 0) da = nome;
            else if (già.Length == 0) già = nome;
        }
        // Needs an amount, a source and a different target name. Names that share a size, such as
        // "gb" and "giga", still pass and convert one to one.
        if (nno == null || da.Length == 0 || già.Length == 0 || da == già) return null;

        double peso1 = 0, peso2 = 0;
        foreach ((string Nome, double InByte) in Misure)
        {
            if (Nome == da) peso1 = InByte;
            if (Nome == già) peso2 = InByte;
        }
        if (peso1 <= 0 || peso2 <= 0) return null;

        // Example: 2 GB to MB is 2 × 1073741824 / 1048576 = 2048.
        double valore = nno.Value * peso1 / peso2;
        return new RisultatoCalcolo
        {
            Letto = Numero(nno.Value) + " " + da.ToUpperInvariant(),
            Valore = valore,
            Detto = Loc.T("{0} {1} sono {2} {3}.", "{0} {1} is {2} {3}.",
                Numero(nno.Value), da.ToUpperInvariant(),
                Numero(valore), già.ToUpperInvariant()),
            Nota = Loc.T(
                "Qui le misure si contano per 1024, come le conta Windows. I produttori di dischi contano per 1000, ed è il motivo per cui un disco \"da 500\" in Windows ne mostra meno.",
                "Here the sizes are counted by 1024, the way Windows counts them. Drive manufacturers count by 1000, and that's why a \"500\" drive shows up smaller in Windows.")
        };
    }

    /// <summary>Il conto ricomposto in parole, come si legge.</summary>
    private static string ComeSiLegge(string espressione)
    {
        string[] pezzi = espressione.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        StringBuilder a = new();
        for (int i = 0; i < pezzi.Length; i++)
        {
            string p = pezzi[i];
            // A "%" followed by a number reads as "of": tokens "20 % 150" become "20% di 150".
            if (p == "%" && i + 1 < pezzi.Length && ENumero(pezzi[i + 1])) a.Append(Loc.T("% di ", "% of "));
            else if (p == "*") a.Append(Loc.T(" per ", " times "));
            else if (p == "/") a.Append(Loc.T(" diviso ", " divided by "));
            else if (p == "^") a.Append(Loc.T(" elevato alla ", " to the power of "));
            else if (p == "%") a.Append('%');
            else if (p is "+" or "-") a.Append(' ').Append(p).Append(' ');
            else if (p == "(") a.Append('(');
            else if (p == ")") a.Append(')');
            else a.Append(double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                ? Numero(v) : p);
        }
        // Collapses the double spaces left by padded operators and pulls parentheses tight, e.g.
        // "( - 5" becomes "(- 5".
        return string.Join(" ", a.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Replace("( ", "(").Replace(" )", ")");
    }

    private static string Numero(double v)
    {
        string dec = Loc.English ? "." : ",";
        // Values within 5e-7 of an integer print as that integer, so 0.1 + 0.2 ... printed as
        // whole numbers only when near-integral; 3.0000001 prints "3".
        if (Math.Abs(v - Math.Round(v)) < 5e-7)
            return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        // Otherwise up to six decimals, with the separator swapped to a comma outside English: 2.5
        // prints "2,5".
        return v.ToString("0.######", CultureInfo.InvariantCulture).Replace(".", dec);
    }

    /// <summary>
    /// Parser discendente: ogni regola è un metodo. Restituisce null
    /// appena la sequenza non forma un conto valido.
    /// </summary>
    private sealed class Lettore
    {
        private readonly string[] _t;
        private int _i;
        public Lettore(string espressione) { _t = espressione.Split(' ', StringSplitOptions.RemoveEmptyEntries); }
        /// <summary>
        /// Past the end this returns "", which every rule treats as no token.
        /// </summary>
        private string Ora => _i < _t.Length ? _t[_i] : "";

        private static bool EUnNumero(string p) => double.TryParse(p, NumberStyles.Float,
            CultureInfo.InvariantCulture, out _);

        public double? Leggi()
        {
            double? v = Somma();
            // Trailing tokens make the whole parse fail, e.g. "5 + 3 4" stops at "4" with _i short
            // of the end.
            return v != null && _i == _t.Length ? v : null;   // il conto deve consumare tutta la frase
        }

        /// <summary>
        /// Lowest precedence: + and - on top of Prodotto, left to right.
        /// </summary>
        private double? Somma()
        {
            double? a = Prodotto();
            if (a == null) return null;
            while (Ora == "+" || Ora == "-")
            {
                string op = Ora; _i++;
                // Looks ahead for "number %" right after + or -. If no number follows the "%", the
                // percentage is taken of the running total.
                if (_i + 1 < _t.Length && _t[_i + 1] == "%" && EUnNumero(_t[_i]))
                {
                    // "100 + 10 %": la percentuale si aggiunge o si toglie dal totale
                    if (_i + 2 >= _t.Length || !EUnNumero(_t[_i + 2]))
                    {
                        if (!double.TryParse(_t[_i], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) return null;
                        _i += 2;
                        // Example: "100 + 10 %" gives 100 + 100 × 10 / 100 = 110. "100 + 10 % 50"
                        // skips this and adds 10% of 50, giving 105.
                        a = op == "+" ? a + a * x / 100 : a - a * x / 100;
                        continue;
                    }
                }
                double? d = Prodotto();
                if (d == null) return null;
                a = op == "+" ? a + d : a - d;
            }
            return a;
        }

        /// <summary>
        /// * and / bind tighter than + and -, left to right; the precedence is from highest to
        /// lowest: Unario, Percentuale, Potenza, Prodotto, Somma.
        /// </summary>
        private double? Prodotto()
        {
            double? a = Potenza();
            if (a == null) return null;
            while (Ora == "*" || Ora == "/")
            {
                string op = Ora; _i++;
                double? d = Potenza();
                if (d == null) return null;
                a = op == "*" ? a * d : a / d;
            }
            return a;
        }

        private double? Potenza()
        {
            double? b = Percentuale();
            if (b == null) return null;
            if (Ora != "^") return b;
            _i++;
            // The recursion makes ^ right-associative: "2 ^ 3 ^ 2" is 2^9 = 512. Unario runs below
            // it, so "- 2 ^ 2" gives 4.
            double? esp = Potenza();
            return esp == null ? null : Math.Pow(b.Value, esp.Value);
        }

        private double? Percentuale()
        {
            double? v = Unario();
            if (v == null) return null;
            if (Ora != "%") return v;
            _i++;
            // "20 % 150": la percentuale di un numero che segue
            if (Ora.Length > 0 && Ora is not ("+" or "-" or "*" or "/" or ")"))
            {
                double? di = Unario();
                return di == null ? null : (v / 100) * di;
            }
            // A bare "%" divides by 100: "50 %" gives 0.5.
            return v / 100;
        }

        private double? Unario()
        {
            // Unary signs stack recursively: "- - 5" gives 5.
            if (Ora == "-") { _i++; double? u = Unario(); return u == null ? null : -u; }
            if (Ora == "+") { _i++; return Unario(); }
            if (Ora == "(")
            {
                _i++;
                double? v = Somma();
                // A missing closing parenthesis fails the whole parse instead of being assumed.
                if (v == null || Ora != ")") return null;
                _i++;
                return v;
            }
            if (Ora.Length == 0) return null;
            if (!double.TryParse(Ora, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return null;
            _i++;
            return n;
        }
    }
}
