using System;
using System.Collections.Generic;
using System.Linq;

using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// Le tessere «Prima / Adesso»: il voto di circa un mese fa contro quello di adesso,
    /// il giorno peggiore del periodo, quante volte il computer è stato in ciascuna fascia,
    /// e il «prima/adesso» per ogni misura (C: libero, CPU, programmi all'avvio, RAM,
    /// tempo di accensione), che sparisce se non c'è abbastanza da confrontare.
    /// </summary>
    public static class SaluteTempoQuadro
    {
        /// <summary>
        /// This constant is never read here; MeseFa hard-codes its own limit of 8 days as the
        /// starting best gap.
        /// </summary>
        public const int TolleranzaGiorni = 7;

        /// <summary>
        /// Il voto di quasi un mese fa e di quanti punti sei avanti o indietro da allora — o
        /// "" se non c'è nulla di abbastanza vicino a quel mese: meglio niente che mettere
        /// accanto a un voto di oggi un numero di cinque settimane fa come se fosse lo stesso
        /// tipo di paragone.
        /// </summary>
        public static (string Voto, string Differenza) MeseFa(List<HealthPoint> punti)
        {
            var ordinati = Validi(punti);
            if (ordinati.Count < 2) return ("", "");
            var oggi = Data(ordinati[^1].Date);
            if (oggi is null) return ("", "");
            var riferimento = oggi.Value.AddDays(-30);
            HealthPoint? meglioIndietro = null;
            // A past point is used only if its date is under 8 days from the day 30 days before
            // the latest point; with the latest on 2024-03-31 the target is 03-01, so 02-22
            // through 03-09 qualify.
            var miglioreScarto = 8d;
            // Strict less-than keeps the earliest point on a tie, so a day 3 before and a day 3
            // after the target picks the earlier one. The latest point itself can match only if
            // the list spans under 38 days.
            foreach (var p in ordinati)
            {
                var d = Data(p.Date);
                if (d is null) continue;
                var scarto = Math.Abs((d.Value - riferimento).TotalDays);
                if (scarto < miglioreScarto)
                {
                    miglioreScarto = scarto;
                    meglioIndietro = p;
                }
            }
            if (meglioIndietro is null) return ("", "");
            // Sign is computed as latest minus past: 82 now against 70 then gives "+12".
            var delta = ordinati[^1].Score - meglioIndietro.Score;
            var nota = delta == 0 ? Loc.T("come allora", "same as then")
                : (delta > 0 ? "+" : "−") + Math.Abs(delta) + Loc.T(" da allora", " since then");
            return (meglioIndietro.Score.ToString(), nota);
        }

        /// <summary>
        /// Il giorno con il voto più basso nel periodo e la sua data — o "" se non ci sono
        /// almeno tre giorni fra cui scegliere.
        /// </summary>
        public static (string Voto, string Etichetta) GiornoPeggiore(List<HealthPoint> punti)
        {
            var ordinati = Validi(punti);
            if (ordinati.Count < 3) return ("", "");
            // Ties on score go to the earliest date, because ISO dates sort correctly as ordinal
            // strings.
            var peggiore = ordinati.OrderBy(p => p.Score).ThenBy(p => p.Date,
                StringComparer.Ordinal).First();
            var d = Data(peggiore.Date);
            return (peggiore.Score.ToString(),
                d?.ToString(Loc.FormatoData("dddd d MMMM"), Loc.CulturaDelleDate) ?? peggiore.Date);
        }

        /// <summary>Quante volte il computer è stato in ciascuna fascia di voto (verde ≥ 75,
        /// arancione fra 50 e 74, rosso sotto 50).</summary>
        public static (int Verde, int Arancio, int Rosso) Fasce(List<HealthPoint> punti)
        {
            var ordinati = Validi(punti);
            var verde = ordinati.Count(p => p.Score >= 75);
            // Bands split at 75 and 50: 75 is green, 74 and 50 are orange, 49 is red; every valid
            // point lands in exactly one band.
            var arancio = ordinati.Count(p => p.Score < 75 && p.Score >= 50);
            var rosso = ordinati.Count(p => p.Score < 50);
            return (verde, arancio, rosso);
        }

        /// <summary>
        /// «Prima / Adesso» per le altre misurazioni del diario che non entrano nel voto:
        /// spazio libero, temperatura, programmi all'avvio, tempo di accensione e RAM occupata.
        /// Una riga compare solo se ci sono almeno due giorni con quel valore.
        /// </summary>
        public static List<RigaMisura> Misure(IEnumerable<DiarioPoint> punti, int finestraGiorni = 30)
        {
            var righe = new List<RigaMisura>();
            var ordinati = (punti ?? Enumerable.Empty<DiarioPoint>())
                .Where(p => p != null && !string.IsNullOrEmpty(p.Date))
                .OrderBy(p => p.Date, StringComparer.Ordinal)
                .ToList();
            // Keeps only the newest window of entries by count, not by calendar days, so gaps in
            // the diary stretch the span covered.
            if (ordinati.Count > finestraGiorni) ordinati = ordinati.Skip(ordinati.Count - finestraGiorni).ToList();

            // Zero or negative free space, temperature and boot time count as "not measured" and
            // are skipped.
            Aggiungi(righe, ordinati, Loc.T("Spazio libero su C:", "Free space on C:"), p => p.FreeGb > 0 ? p.FreeGb : (double?)null,
                v => TestiVitali.Gb(v));
            Aggiungi(righe, ordinati, Loc.T("Temperatura CPU", "CPU temperature"), p => p.CpuTemp > 0 ? p.CpuTemp : (double?)null,
                v => ((int)Math.Round(v)).ToString(System.Globalization.CultureInfo.CurrentCulture) + " °C");
            // Zero is a real reading for startup programs and RAM, so only negatives are treated
            // as missing.
            Aggiungi(righe, ordinati, Loc.T("Programmi in avvio", "Startup programs"), p => p.StartupCount >= 0 ? p.StartupCount : (double?)null,
                v => ((int)v).ToString(System.Globalization.CultureInfo.CurrentCulture));
            Aggiungi(righe, ordinati, Loc.T("Tempo di accensione", "Boot time"), p => p.BootSeconds > 0 ? p.BootSeconds : (double?)null,
                AvvioStorico.FormattaDurata);
            Aggiungi(righe, ordinati, Loc.T("Memoria RAM in uso", "RAM in use"), p => p.RamPercent >= 0 ? p.RamPercent : (double?)null,
                v => ((int)Math.Round(v)).ToString(System.Globalization.CultureInfo.CurrentCulture) + "%");
            return righe;
        }

        private static void Aggiungi(List<RigaMisura> righe, List<DiarioPoint> ordinati, string nome,
            Func<DiarioPoint, double?> campo, Func<double, string> formatta)
        {
            // Each measure picks its own first and last day with a value, so rows may compare
            // different date ranges.
            var conValore = ordinati.Where(p => campo(p) is not null).ToList();
            if (conValore.Count < 2) return;
            var prima = conValore[0];
            var ultimo = conValore[^1];
            // Cannot hit after the count check unless the same object appears twice in the list.
            if (ReferenceEquals(prima, ultimo)) return;
            righe.Add(new RigaMisura
            {
                Nome = nome,
                OggiText = formatta(campo(ultimo)!.Value),
                PrimaText = formatta(campo(prima)!.Value),
                PrimaQuando = AvvioStorico.DataBreve(prima.Date),
            });
        }

        private static List<HealthPoint> Validi(List<HealthPoint>? punti) =>
            (punti ?? new List<HealthPoint>()).Where(p => p != null && !string.IsNullOrEmpty(p.Date)).ToList();

        /// <summary>
        /// Only strict yyyy-MM-dd parses; any other format yields null and the point is skipped for
        /// date maths.
        /// </summary>
        private static DateTime? Data(string date) =>
            DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null;
    }
}
