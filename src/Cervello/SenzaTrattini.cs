using System.Text.RegularExpressions;

namespace BraleTra.Cervello;

/// <summary>
/// Toglie il trattino lungo a tutto quello che esce verso l'utente.
///
/// Tra due numeri diventa un trattino corto, dopo la punteggiatura sparisce, in testa e in coda si toglie, e altrove
/// diventa una virgola.
/// </summary>
public static class SenzaTrattini
{
    const string Lunghi = "—–";

    static readonly Regex FraNumeri = new(@"(\d)\s*[—–]\s*(\d)", RegexOptions.Compiled);
    static readonly Regex DopoPunteggiatura = new(@"([,;:.!?])\s*[—–]\s*", RegexOptions.Compiled);
    static readonly Regex InTesta = new(@"^\s*[—–]\s*", RegexOptions.Compiled);
    static readonly Regex InCoda = new(@"\s*[—–]\s*$", RegexOptions.Compiled);
    static readonly Regex ComePausa = new(@"\s*[—–]\s*", RegexOptions.Compiled);
    static readonly Regex SpaziDoppi = new(@"[ \t]{2,}", RegexOptions.Compiled);
    static readonly Regex VirgolaSbagliata = new(@"\s+([,;:.!?])", RegexOptions.Compiled);
    static readonly Regex VirgoleDoppie = new(@",\s*,+", RegexOptions.Compiled);

    public static string Pulisci(string testo)
    {
        if (string.IsNullOrEmpty(testo)) return testo;
        // Text without long dashes is returned as it is, so ordinary text is not touched by the
        // spacing clean-up.
        if (testo.IndexOfAny(Lunghi.ToCharArray()) < 0) return testo;

        // Un testo fatto solo di trattini e spazi resta vuoto.
        if (testo.Trim(' ', '\t', '—', '–').Length == 0)
        {
            return "";
        }

        // The order matters: number ranges come first so "10 — 20" becomes "10-20" and not "10,
        // 20"; the rules for punctuation, start and end also run before the general pause rule
        // turns any remaining dash into a comma.
        var s = FraNumeri.Replace(testo, "$1-$2");
        s = DopoPunteggiatura.Replace(s, "$1 ");
        s = InTesta.Replace(s, "");
        s = InCoda.Replace(s, "");
        s = ComePausa.Replace(s, ", ");
        // Any dash the patterns did not catch becomes a plain hyphen, so no long dash is ever
        // returned.
        s = s.Replace('—', '-').Replace('–', '-');
        // A pause rule can produce ",, " or ", ." next to existing punctuation; these three steps
        // merge the commas, remove the space before the mark, and squeeze the double spaces.
        s = VirgoleDoppie.Replace(s, ",");
        s = VirgolaSbagliata.Replace(s, "$1");
        s = SpaziDoppi.Replace(s, " ");
        return s.Trim();
    }

    /// <summary>
    /// Rewrites the list in place; a null list is left as it is.
    /// </summary>
    public static void Pulisci(List<string> righe)
    {
        if (righe == null) return;
        for (int i = 0; i < righe.Count; i++) righe[i] = Pulisci(righe[i]);
    }

    /// <summary>Tutti i campi di una risposta, comprese le cause e le parti, così il registro e la chat dicono la stessa cosa.</summary>
    public static void Pulisci(Reazione r)
    {
        if (r == null) return;
        r.Testo = Pulisci(r.Testo);
        r.Fatto = Pulisci(r.Fatto);
        r.FraseSkill = Pulisci(r.FraseSkill);
        r.EtichettaSkill = Pulisci(r.EtichettaSkill);
        r.EtichettaSchermata = Pulisci(r.EtichettaSchermata);
        r.CodaDelleAltre = Pulisci(r.CodaDelleAltre);
        r.NonHoGuardato = Pulisci(r.NonHoGuardato);
        Pulisci(r.Dettagli);
        Pulisci(r.PianoSkill);
        Pulisci(r.PianoFrasi);
        Pulisci(r.DomandeRimaste);

        // Only some fields of each cause are cleaned; a null entry is skipped.
        foreach (var c in r.Altre)
        {
            if (c == null) continue;
            c.Titolo = Pulisci(c.Titolo);
            c.Perche = Pulisci(c.Perche);
            c.CosaFare = Pulisci(c.CosaFare);
            c.Fatto = Pulisci(c.Fatto);
        }

        foreach (var p in r.Parti)
        {
            if (p == null) continue;
            p.Testo = Pulisci(p.Testo);
            p.Fatto = Pulisci(p.Fatto);
            p.EtichettaSkill = Pulisci(p.EtichettaSkill);
            p.EtichettaSchermata = Pulisci(p.EtichettaSchermata);
            Pulisci(p.Dettagli);
        }
    }
}
