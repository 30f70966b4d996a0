/*
 * Turns per-area health entries into a 0–100 score and builds the localized sentences shown beside
 * it. DalleRighe computes the raw score. Mostrato then adjusts it for the open things to check
 * through SemaforoStato. Tetto, Guadagno and the sentence builders all call back into these two
 * methods, so changing how either one computes its result changes every derived number and
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

public static class ModelloDelVoto
{
    /// <summary>
    /// Voto is the clamped percentage, Tenuti the points kept, and Possibili the points available
    /// across the counted entries.
    /// </summary>
    public readonly record struct Conto(int Voto, int Tenuti, int Possibili);

    public static Conto DalleRighe(IEnumerable<VoceSalute> voci, ISet<string>? tornateNellaNorma = null)
    {
        var possibili = 0;
        var tenuti = 0;

        foreach (var v in voci ?? Enumerable.Empty<VoceSalute>())
        {
            // Null, unmeasured and excluded entries add nothing to either total, so they cannot
            // lower the score.
            if (v == null || !v.Misurata || v.Esclusa) continue;
            var ptiMax = Math.Max(v.PuntiMax, 0);
            // An area listed in tornateNellaNorma loses no points at all. Otherwise the deduction
            // is clamped to the range 0..PuntiMax: for example, max 5 with 7 taken off counts as
            // 5.
            var tolti = (tornateNellaNorma != null && tornateNellaNorma.Contains(v.Area ?? ""))
                ? 0
                : Math.Min(Math.Max(v.PuntiTolti, 0), ptiMax);
            possibili += ptiMax;
            tenuti += ptiMax - tolti;
        }

        // With max 10 less 3, plus max 5 less 7 (counted as 5), the kept points are 7 of 15, and
        // 700/15 = 46.67 rounds to 47. With no possible points the score is 100.
        var calcolato = possibili > 0 ? (int)Math.Round(100.0 * tenuti / possibili, MidpointRounding.AwayFromZero) : 100;
        return new Conto(Math.Clamp(calcolato, 0, 100), tenuti, possibili);
    }

    /// <summary>
    /// A null collection returns the raw score unchanged. Otherwise only whether any thing needs
    /// fixing, and how many things there are, reach SemaforoStato.
    /// </summary>
    public static int Mostrato(int calcolato, IReadOnlyCollection<CosaDaGuardare>? cose)
        => cose == null ? calcolato : SemaforoStato.PunteggioConLeCose(calcolato, cose.Any(c => c.DaSistemare), cose.Count);

    public static string FraseDelVotoTogliendo(IReadOnlyCollection<CosaDaGuardare>? cose, CosaDaGuardare? tolta)
        => FraseDelVotoTogliendo(cose, new[] { tolta });

    public static string FraseDelVotoTogliendo(IReadOnlyCollection<CosaDaGuardare>? cose, IEnumerable<CosaDaGuardare?>? tolte)
    {
        var via = tolte?.ToList() ?? new List<CosaDaGuardare?>();
        // The score is said to stay the same while any thing is not among the removed ones,
        // matched with Equals. An empty collection therefore gets the "may go up" sentence.
        return cose == null || cose.Any(c => !via.Any(t => Equals(c, t)))
            ? Loc.T("Il punteggio non cambia.", "The score doesn't change.")
            : Loc.T("Era l'ultima cosa da controllare: il punteggio può salire.", "It was the last thing to check: the score may go up.");
    }

    /// Determines the verdict that belongs to the displayed number.
    /// Keeps whatever followed the first comma of the computed verdict.
    public static string Giudizio(int mostrato, string? giudizioCalcolato)
    {
        var calcolato = giudizioCalcolato ?? "";
        var idx = calcolato.IndexOf(',');
        // The suffix keeps the comma itself, so for "X, Y" the result is the new verdict followed
        // by ", Y".
        return HealthScoreService.Giudizio(mostrato) + (idx >= 0 ? calcolato.Substring(idx) : "");
    }

    /// <summary>
    /// This is the displayed score that a perfect raw 100 would get with these things still open.
    /// </summary>
    public static int Tetto(IReadOnlyCollection<CosaDaGuardare>? cose) => Mostrato(100, cose);

    public static int Guadagno(IEnumerable<VoceSalute> voci, IReadOnlyCollection<CosaDaGuardare>? cose, IEnumerable<string>? aree)
    {
        var sistemate = new HashSet<string>(aree ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        if (sistemate.Count == 0) return 0;
        // The entries are materialized once because DalleRighe walks them twice.
        var lista  = voci?.ToList() ?? new List<VoceSalute>();
        var adesso = Mostrato(DalleRighe(lista).Voto, cose);
        // The "after" score restores the listed areas and drops their things, matched through
        // AreaDellaCosa.
        var dopo   = Mostrato(DalleRighe(lista, sistemate).Voto,
            cose?.Where(c => !sistemate.Contains(AreaDellaCosa(c) ?? "")).ToList());
        // The gain is never negative, even if the new score comes out lower.
        return Math.Max(0, dopo - adesso);
    }

    public static string? AreaDellaCosa(CosaDaGuardare? c)
    {
        if (c == null) return null;
        // The "backup" key maps to the "copie" area. Otherwise the area is the text after "area:"
        // (for example "area:rete" gives "rete"), and any other key gives null.
        if (c.Chiave == "backup") return "copie";
        var k = c.Chiave ?? "";
        return k.StartsWith("area:", StringComparison.Ordinal) ? k.Substring("area:".Length) : null;
    }

    /// What to show under the score: the raw count, and — only when some things must be
    /// checked — how far the cap holds it down.
    public static string FraseDelTotale(int tenuti, int possibili, int calcolato, int mostrato,
                                        IReadOnlyCollection<CosaDaGuardare>? cose)
    {
        if (possibili <= 0) return "";           // the score reflects nothing, so it shows none

        var baseFrase = Loc.T(
            "In tutto: {0} di {1} punti possibili sulle aree che contano, cioè {2}/100.",
            "In total: {0} of {1} possible points on the areas that count, which is {2}/100.",
            tenuti, possibili, calcolato);
        // If mostrato is negative, there are no things, or mostrato does not match what Mostrato
        // gives for calcolato, only the raw sentence is shown.
        if (mostrato < 0 || cose == null || cose.Count == 0 || Mostrato(calcolato, cose) != mostrato)
            return baseFrase;

        var daSistemare = cose.Count(c => c.DaSistemare);
        var tetto = Tetto(cose);
        if (mostrato >= calcolato)    // the things to check hold the score at the cap
        {
            if (tetto >= 100) return baseFrase;
            return baseFrase + " " + (daSistemare > 0
                ? Loc.N(cose.Count,
                    "Finché resta 1 cosa da sistemare, il voto arriva al massimo a {1}.",
                    "Finché restano {0} cose (almeno una da sistemare), il voto arriva al massimo a {1}.",
                    "While 1 thing still needs fixing, the score can't go above {1}.",
                    "While {0} things remain (at least one needs fixing), the score can't go above {1}.", tetto)
                : Loc.N(cose.Count,
                    "Finché resta 1 cosa da controllare, il voto arriva al massimo a {1}.",
                    "Finché restano {0} cose da controllare, il voto arriva al massimo a {1}.",
                    "While 1 thing still needs checking, the score can't go above {1}.",
                    "While {0} things still need checking, the score can't go above {1}.", tetto));
        }
        // Here mostrato is below calcolato. The count is the things needing fixing when there are
        // any, otherwise all the things; {0} is that count and {1} the displayed score.
        var cap = daSistemare > 0
            ? Loc.N(daSistemare,
                "C'è 1 cosa da sistemare: finché resta, il voto si ferma a {1}.",
                "Ci sono {0} cose da sistemare: finché restano, il voto si ferma a {1}.",
                "There's 1 thing to fix: until it's fixed, the score stays at {1}.",
                "There are {0} things to fix: until they're fixed, the score stays at {1}.", mostrato)
            : Loc.N(cose.Count,
                "C'è 1 cosa da controllare: finché resta, il voto si ferma a {1}.",
                "Ci sono {0} cose da controllare: finché restano, il voto si ferma a {1}.",
                "There's 1 thing to check: until it's handled, the score stays at {1}.",
                "There are {0} things to check: until they're handled, the score stays at {1}.", mostrato);
        return baseFrase + " " + cap;
    }
}
