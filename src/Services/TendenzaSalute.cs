using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// Il verso della salute nel tempo: sale, resta ferma o scende. Il valore di partenza
    /// vuol dire che non lo si sa ancora.
    /// </summary>
    public enum VersoTendenza { Ignoto, Sale, Ferma, Scende }

    /// <summary>
    /// La tendenza della salute: il verso, di quanti punti, in quanti giorni e da che punteggio.
    /// </summary>
    public sealed class Tendenza
    {
        public VersoTendenza Verso { get; init; }

        public int Delta { get; init; }
        public int Giorni { get; init; }
        public int Partenza { get; init; }

        /// <summary>
        /// Verso defaults to Ignoto, so a Tendenza built with no values means not known yet.
        /// </summary>
        public bool SiSa => Verso != default;
    }

    public static class TendenzaSalute
    {
        public const int GiorniMinimi = 5;

        /// <summary>
        /// Meno di così è rumore che non significa nulla.
        /// </summary>
        public const int SogliaPunti = 2;

        public static Tendenza Calcola(IEnumerable<HealthPoint>? storico, int oggi, int finestraGiorni = 30)
            => Calcola(storico, oggi, DateTime.Today, finestraGiorni);

        /// <summary>
        /// Lo stesso calcolo con la data di oggi passata da fuori, così lo si può provare.
        /// </summary>
        public static Tendenza Calcola(IEnumerable<HealthPoint>? storico, int oggi,
            DateTime adesso, int finestraGiorni = 30)
        {
            var punti = Ordinati(storico, finestraGiorni, adesso);

            // I giorni dal punto indicato fino a oggi: almeno uno, mai più della finestra.
            int GiorniDa(int indice) => Math.Max(1,
                Math.Min(finestraGiorni, (adesso.Date - Data(punti[indice].Date)).Days));

            // The minimum is counted before today's score is added, so five stored days in the
            // window are required.
            if (punti.Count < GiorniMinimi) return new Tendenza();

            // Il punteggio di oggi sostituisce il punto di oggi, se c'è, altrimenti si aggiunge.
            var oggiDate = adesso.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (oggi >= 0)
            {
                if (punti.Count > 0 && punti[^1].Date == oggiDate)
                    punti[^1] = new HealthPoint { Date = oggiDate, Score = oggi };
                else
                    punti.Add(new HealthPoint { Date = oggiDate, Score = oggi });
            }
            else if (punti.Count > 0) oggi = punti[^1].Score;

            int n = punti.Count;
            int partenza = punti[0].Score;
            int dalInizio = oggi - partenza;
            // Safe because at least five points exist here.
            int ultimoPasso = oggi - punti[n - 2].Score;

            // L'inversione si legge prima delle soglie, e su quel passo solo: trattarla
            // come «ferma» avrebbe azzerato la risalita proprio nel giorno in cui comincia.
            if (Math.Abs(ultimoPasso) >= SogliaPunti && Math.Sign(ultimoPasso) != Math.Sign(dalInizio))
            {
                var verso = ultimoPasso < 0 ? VersoTendenza.Scende : VersoTendenza.Sale;
                bool scende = ultimoPasso < 0;
                int da = n - 2;
                // Walking back stops at index 1 at the latest, so da never goes below 0.
                for (int i = n - 2; i > 0 && (scende ? punti[i - 1].Score >= punti[i].Score : punti[i - 1].Score <= punti[i].Score); i--)
                    da = i - 1;
                return new Tendenza { Verso = verso, Delta = oggi - punti[da].Score, Giorni = GiorniDa(da), Partenza = punti[da].Score };
            }

            if (Math.Abs(dalInizio) < SogliaPunti)
                return new Tendenza { Verso = VersoTendenza.Ferma, Partenza = partenza };

            bool giu = dalInizio < 0;
            int inizio = n - 1;
            for (int i = n - 1; i > 0 && (giu ? punti[i - 1].Score >= punti[i].Score : punti[i - 1].Score <= punti[i].Score); i--)
                inizio = i - 1;
            // If the latest monotone run moved less than the threshold, the whole window is used
            // instead, so a flat tail does not hide the overall change.
            if (Math.Abs(oggi - punti[inizio].Score) < SogliaPunti) inizio = 0;

            return new Tendenza { Verso = giu ? VersoTendenza.Scende : VersoTendenza.Sale, Delta = oggi - punti[inizio].Score, Giorni = GiorniDa(inizio), Partenza = punti[inizio].Score };
        }

        private static DateTime Data(string d)
            => DateTime.ParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// I punti dentro la finestra, uno per data, ordinati per data.
        /// </summary>
        private static List<HealthPoint> Ordinati(IEnumerable<HealthPoint>? storico,
            int finestraGiorni, DateTime adesso)
        {
            if (storico == null) return new List<HealthPoint>();

            // Points older than the window are dropped; dates that fail to parse are skipped
            // silently.
            var soglia = adesso.Date.AddDays(-finestraGiorni);
            var visti = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            var valide = new List<(DateTime Data, HealthPoint Punto)>();
            foreach (var p in storico)
            {
                if (p == null || string.IsNullOrWhiteSpace(p.Date)) continue;
                if (!DateTime.TryParseExact(p.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var d)) continue;
                if (d < soglia) continue;
                // On duplicate dates the first one seen in the input is kept, not the latest.
                if (!visti.Add(p.Date)) continue;
                valide.Add((d, p));
            }
            return valide.OrderBy(x => x.Data).Select(x => x.Punto).ToList();
        }

        /// <summary>
        /// Il movimento da solo: il numero con il segno, o la parola dove non si muove.
        /// </summary>
        public static string Movimento(Tendenza? t)
        {
            if (t == null || !t.SiSa) return "";
            if (t.Verso == VersoTendenza.Ferma) return Loc.T("stabile", "steady");
            // A Unicode minus sign is used, not a hyphen, so the text lines up with the plus.
            return (t.Delta > 0 ? "+" : "−") + Math.Abs(t.Delta);
        }


        public static string Periodo(Tendenza? t, int finestraGiorni = 30)
        {
            if (t == null || !t.SiSa) return "";
            if (t.Verso == VersoTendenza.Ferma)
                return Loc.T("negli ultimi {0} giorni", "over the last {0} days", finestraGiorni);
            // Giorni is at least 1, so one day reads as "since yesterday".
            return t.Giorni == 1
                ? Loc.T("punti da ieri", "points since yesterday")
                : Loc.T("punti in {0} giorni", "points in {0} days", t.Giorni);
        }

        /// <summary>
        /// Il tempo da solo, senza la parola «punti».
        /// </summary>
        public static string SoloPeriodo(Tendenza? t, int finestraGiorni = 30)
        {
            if (t == null || !t.SiSa) return "";
            if (t.Verso == VersoTendenza.Ferma)
                return Loc.T("negli ultimi {0} giorni", "over the last {0} days", finestraGiorni);
            return t.Giorni == 1 ? Loc.T("da ieri", "since yesterday")
                                 : Loc.T("in {0} giorni", "in {0} days", t.Giorni);
        }

        /// <summary>La voce intera per chi ne legge una sola: il movimento prima del tempo.</summary>
        public static string MovimentoEPeriodo(Tendenza? t)
        {
            var m = Movimento(t);
            var p = Periodo(t);
            // An unknown trend gives an empty string, never a lone period.
            return m.Length == 0 ? "" : m + " " + p;
        }

        /// <summary>La tendenza di oggi, intera.</summary>
        public static string RigaDellaTendenza(IEnumerable<HealthPoint>? storico,
            int oggi, DateTime adesso)
            => MovimentoEPeriodo(Calcola(storico, oggi, adesso));
    }
}
