/*
 * Turns raw program and service names into names fit to show a user. Pulisci strips identifiers,
 * paths, versions and long numbers, and SembraUnIdentificatore judges whether what is left still
 * looks like code. NomeDaMostrare combines these with the file's description and product name,
 * which DalFile reads from the file's version data, splitting joined words as a last resort.
 * Tecnico builds the secondary technical line, and Marchio and ChiaveDelMarchio reduce a publisher
 * name to its brand and a lowercase key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraleTra.Services
{
    public static class NomiLeggibili
    {
        private static readonly Regex Guid = new(@"[{(]?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}[)}]?", RegexOptions.CultureInvariant);
        private static readonly Regex Sid = new(@"S-1-\d+(?:-\d+){2,}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Six or more digits not preceded by a letter or digit, so digits inside a word are kept.
        /// </summary>
        private static readonly Regex NumeroLungo = new(@"(?<![A-Za-z\d])\d{6,}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Three or more dot-separated numbers, such as 1.2.3 or 10.2.3.4.
        /// </summary>
        private static readonly Regex Versione = new(@"\d+(?:\.\d+){2,}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Parenthesised text with no whitespace inside; Pulisci decides per match whether to drop
        /// it.
        /// </summary>
        private static readonly Regex ParentesiTecnica = new(@"\s*\(([^()\s]*)\)", RegexOptions.CultureInvariant);
        /// <summary>
        /// A drive path or UNC path starting the text or following a space or quote.
        /// </summary>
        private static readonly Regex PercorsoCompleto = new(@"(?:^|[\s""'])(?:[A-Za-z]:\\|\\\\)[^\s]*", RegexOptions.CultureInvariant);
        private static readonly Regex Spazi = new(@"\s{2,}", RegexOptions.CultureInvariant);

        public static string Pulisci(string? nome)
        {
            string p = (nome ?? "").Trim();
            if (p.Length == 0) return "";

            p = Sid.Replace(p, "");
            p = Guid.Replace(p, "");
            p = ParentesiTecnica.Replace(p, m => m.Groups[1].Value.Length == 0 || SembraUnIdentificatore(m.Groups[1].Value) ? "" : m.Value);
            if (p.Contains('\\'))
                p = p.TrimEnd('\\').Split('\\').LastOrDefault(s => s.Trim().Length > 0) ?? "";
            p = Versione.Replace(p, "");
            p = NumeroLungo.Replace(p, "");
            // Runs of two or more underscores, dashes or dots collapse to a single underscore.
            p = Regex.Replace(p, @"[_\-.]{2,}", "_");
            p = Spazi.Replace(p.Trim(' ', '_', '-', '.', ',', ':'), " ");
            return p;
        }

        /// <summary>
        /// Returns true for empty text and for text without spaces that has an underscore, a slash,
        /// a digit, a dotted form like "System.Net", three letters or fewer, two adjacent capitals,
        /// or at least three word-starting capitals.
        /// </summary>
        public static bool SembraUnIdentificatore(string? s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return true;
            if (s.Contains(' ')) return false;
            if (s.Contains('_') || s.Contains('\\') || s.Contains('/') || s.Any(char.IsDigit)) return true;
            if (Regex.IsMatch(s, @"[A-Za-z]\.[A-Z][a-z]")) return true;
            if (s.Length <= 3 || Regex.IsMatch(s, @"[A-Z]{2,}")) return true;
            // Capitals count at the start and after a lowercase letter: "MyAppHelperSvc" counts 4
            // and looks like an identifier, "PhotoEditor" counts 2 and does not.
            int maiuscole = (char.IsUpper(s[0]) ? 1 : 0)
                            + Enumerable.Range(1, s.Length - 1).Count(i => char.IsUpper(s[i]) && char.IsLower(s[i - 1]));
            return maiuscole >= 3;
        }

        /// <summary>
        /// Tries the cleaned raw name, then the file description and the product name, skipping
        /// identifier-like or raw entries. If all fail it splits the cleaned name into words.
        /// </summary>
        public static string NomeDaMostrare(string? nomeGrezzo, string? descrizioneFile = "", string? prodottoFile = "", string? ripiego = "")
        {
            string nome = SenzaMarchiRegistrati(Pulisci(nomeGrezzo));
            if (nome.Length > 0 && !SembraUnIdentificatore(nome)) return nome;

            foreach (string? candidata in new[] { descrizioneFile, prodottoFile })
            {
                string c = SenzaMarchiRegistrati(Spazi.Replace((candidata ?? "").Trim(), " "));
                if (c.Length > 2 && !SembraUnIdentificatore(c) && !EUnNomeCrudo(c)) return c;
            }

            // If cleaning left nothing, the raw text is shown as it was rather than an empty name.
            if (nome.Length == 0) return (nomeGrezzo ?? "").Trim();
            string staccato = StaccaLeParole(nome);

            // The first word may be short, but any later word of one or two letters marks a bad
            // split: "ABAudioX" gives "AB Audio X", so ripiego or the unsplit name is used.
            bool spezzettato = staccato.Split(' ').Skip(1).Any(w => w.Length <= 2);
            if (spezzettato && !string.IsNullOrWhiteSpace(ripiego)) return ripiego!.Trim();

            return spezzettato ? nome : staccato;
        }

        public static string SenzaMarchiRegistrati(string? s)
            => Spazi.Replace(Regex.Replace(s ?? "", @"\((?:R|TM)\)|[®™]", "", RegexOptions.IgnoreCase), " ").Trim();

        public static string StaccaLeParole(string? s)
        {
            s = (s ?? "").Replace('_', ' ').Trim();
            // Splits at a lowercase-to-uppercase change, then before a capital starting a
            // lowercase run: "XMLParser" becomes "XML Parser".
            s = Regex.Replace(s, @"(?<=[a-z])(?=[A-Z])", " ");
            s = Regex.Replace(s, @"(?<=[A-Z])(?=[A-Z][a-z]{2,})", " ");
            return Spazi.Replace(s, " ").Trim();
        }

        public static bool EUnNomeCrudo(string? testo)
        {
            string t = (testo ?? "").Trim();
            if (t.Length == 0) return false;
            if (Guid.IsMatch(t) || Sid.IsMatch(t) || PercorsoCompleto.IsMatch(t)) return true;
            // Text with no spaces counts as raw if it has an underscore, a brace or a version
            // number.
            return !t.Contains(' ') && (t.Contains('_') || t.Contains('{') || Versione.IsMatch(t));
        }

        /// <summary>
        /// The internal name is added only if it differs from the shown name ignoring trademarks
        /// and case; the file name only if no line already contains it. Lines are joined with " ·
        /// ".
        /// </summary>
        public static string Tecnico(string? nomeMostrato, string? nomeInterno, string? file)
        {
            var righe = new List<string>();

            string interno = (nomeInterno ?? "").Trim().TrimStart('\\');
            if (interno.Length > 0 && !string.Equals(SenzaMarchiRegistrati(interno), SenzaMarchiRegistrati(nomeMostrato), StringComparison.OrdinalIgnoreCase))
                righe.Add(interno);

            string nomeFile = "";
            try { nomeFile = Path.GetFileName((file ?? "").Trim().Trim('"')); } catch { }
            if (nomeFile.Length > 0 && !righe.Any(r => r.IndexOf(nomeFile, StringComparison.OrdinalIgnoreCase) >= 0))
                righe.Add(nomeFile);

            return string.Join(" · ", righe);
        }

        private static readonly HashSet<string> ParoleDiSocieta = new(StringComparer.OrdinalIgnoreCase)
        {
            "corporation", "corp", "inc", "incorporated", "llc", "ltd", "limited",
            "gmbh", "srl", "s.r.l", "spa", "s.p.a", "co", "company",
            "ag", "sa", "bv", "nv", "plc", "kg", "oy", "ab",
            "software", "group", "industries", "semiconductor", "technologies", "technology",
        };

        public static string Marchio(string? produttore)
        {
            string pulito = Regex.Replace(produttore ?? "", @"\((?:R|TM|C)\)|[®™©]", "", RegexOptions.IgnoreCase);
            var parole = pulito.Replace(",", " ")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Trailing company words are dropped, always keeping one: "Example Software Corp."
            // gives "Example".
            while (parole.Count > 1 && ParoleDiSocieta.Contains(parole[^1].TrimEnd('.')))
                parole.RemoveAt(parole.Count - 1);
            return string.Join(" ", parole).Trim().TrimEnd('.', ',');
        }

        public static string ChiaveDelMarchio(string? produttore)
        {
            string primaParola = Marchio(produttore).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            var sola = new string(primaParola.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            
            // Keys shorter than three characters become empty.
            return sola.Length < 3 ? "" : sola;
        }

        public static (string Descrizione, string Produttore) DalFile(string? file)
        {
            try
            {
                // A blank or missing file, or any read failure, gives an empty pair.
                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return ("", "");
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                return ((info.FileDescription ?? "").Trim(), (info.ProductName ?? "").Trim());
            }
            catch { return ("", ""); }
        }
    }
}
