using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// I conti per capire se il pc rallenta da un'accensione all'altra — il tempo che
    /// impiega ad accendersi, paragonato al solito, e cosa è cambiato nell'avvio.
    /// </summary>
    public static class AvvioStorico
    {
        /// <summary>
        /// Quando due accensioni sono a questa distanza, si dice «come al solito».
        /// </summary>
        public const double MargineDelSolito = 0.10;

        /// <summary>Sotto questo le accensioni non bastano a dire una tendenza.</summary>
        public const int MisureMinimePerConfronto = 2;

        /// <summary>L'altezza massima di una barra del grafico.</summary>
        public const double AltezzaMassima = 64;

        public static VersoDelSolito Verso(double ultima, double solito)
        {
            // A missing or zero duration can't be compared with anything.
            if (ultima <= 0 || solito <= 0) return VersoDelSolito.NonSiSa;
            double diff = ultima - solito;
            // The tolerance is 10% of the usual time, but never less than 3 s: with a usual of 20
            // s, 22 counts as usual; with 50 s, the tolerance is 5 s.
            if (Math.Abs(diff) < Math.Max(3, solito * MargineDelSolito)) return VersoDelSolito.ComeAlSolito;
            return diff < 0 ? VersoDelSolito.PiuVeloce : VersoDelSolito.PiuLenta;
        }

        public enum VersoDelSolito { NonSiSa, PiuVeloce, ComeAlSolito, PiuLenta }

        /// <summary>
        /// Il tempo che impiega ad accendersi, paragonato al solito — l'ultima accensione
        /// misurata, la mediana come «solito», e per ogni riga la sua percentuale rispetto
        /// alla più lunga.
        /// </summary>
        public static QuadroAccensione Quadro(IEnumerable<PuntoBoot> sette)
        {
            QuadroAccensione q = new QuadroAccensione();
            List<PuntoBoot> misurati = (sette ?? Enumerable.Empty<PuntoBoot>())
                .Where(p => p != null && p.Misurato && p.Secondi > 0)
                .OrderByDescending(p => p.Date, StringComparer.Ordinal).ToList();
            if (misurati.Count == 0) return q;
            q.Ultima = misurati[0];

            // A single boot has no usual time to compare against, so Solito and Verso stay unset.
            if (misurati.Count >= MisureMinimePerConfronto)
            {
                List<double> ordinati = misurati.Select(p => p.Secondi).OrderBy(x => x).ToList();
                int n = ordinati.Count;
                // Median: for 12, 20, 30, 40 it is (20+30)/2 = 25; for an odd count it is the
                // middle value.
                q.Solito = n % 2 == 1 ? ordinati[n / 2] : (ordinati[n / 2 - 1] + ordinati[n / 2]) / 2.0;
                q.Verso = Verso(q.Ultima.Secondi, q.Solito.Value);
            }

            double max = misurati.Max(p => p.Secondi);
            foreach (PuntoBoot m in misurati)
            {
                m.Percento = max > 0 ? m.Secondi / max * 100.0 : 0;
                // Each row gets the same SolitoPercento so a reference line can be drawn at the
                // usual time across all bars.
                m.SolitoPercento = q.Solito.HasValue && max > 0 ? q.Solito.Value / max * 100.0 : 0;
            }
            q.Righe = misurati;
            return q;
        }

        /// <summary>
        /// Il quadro degli ultimi sette giorni del diario; se lì non c'è ancora nessuna
        /// accensione misurata, cade sull'ultima accensione registrata nel diario.
        /// </summary>
        public static QuadroAccensione Accensione(IEnumerable<DiarioPoint> punti, DateTime oggi)
        {
            List<DiarioPoint> punteggio = (punti ?? Enumerable.Empty<DiarioPoint>()).ToList();
            QuadroAccensione q = Quadro(SerieSetteGiorni(punteggio, oggi));
            if (q.Ultima != null) return q;
            // The fallback takes the newest boot within the last 30 diary entries, however old it
            // is; it is forced to Misurato with 100% so it still shows as one full bar.
            PuntoBoot ogni = SerieBoot(punteggio).LastOrDefault();
            if (ogni == null) return q;
            ogni.Misurato = true;
            ogni.Percento = 100;
            q.Ultima = ogni;
            q.Righe = new List<PuntoBoot> { ogni };
            return q;
        }

        /// <summary>
        /// Da quanto ci mette il computer ad accendersi, per il giudizio: la mediana dei
        /// giorni salvati (<see cref="QuadroAccensione.Solito"/>), altrimenti l'ultima
        /// accensione; -1 se non si sa.
        /// </summary>
        public static double SecondiPerIlGiudizio(IEnumerable<DiarioPoint> punti, DateTime oggi)
        {
            QuadroAccensione q = Accensione(punti, oggi);
            if (q.Solito is double s && s > 0) return s;
            if (q.Ultima != null && q.Ultima.Secondi > 0) return q.Ultima.Secondi;
            return -1;
        }

        /// <summary>I sette giorni, in ordine, coi loro secondi — un buco resta vuoto.</summary>
        public static List<PuntoBoot> SerieSetteGiorni(IEnumerable<DiarioPoint> punti, DateTime oggi, double altezza = AltezzaMassima)
        {
            Dictionary<string, double> per = (punti ?? Enumerable.Empty<DiarioPoint>())
                .Where(p => p != null && p.BootSeconds > 0 && !string.IsNullOrEmpty(p.Date))
                .GroupBy(p => p.Date, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last().BootSeconds, StringComparer.Ordinal);
            List<PuntoBoot> giorni = new List<PuntoBoot>();
            for (int i = 6; i >= 0; i--)
            {
                // The first entry is six days ago and the last is today (i == 0).
                string d = oggi.Date.AddDays(-i).ToString("yyyy-MM-dd");
                bool misurato = per.TryGetValue(d, out double s);
                giorni.Add(new PuntoBoot { Date = d, Secondi = misurato ? s : 0, Misurato = misurato, EOggi = i == 0 });
            }
            double max = giorni.Where(p => p.Misurato).Select(p => p.Secondi).DefaultIfEmpty(0).Max();
            foreach (PuntoBoot p in giorni)
                p.Height = !p.Misurato || max <= 0 ? 0 : Math.Max(3, p.Secondi / max * altezza);
            return giorni;
        }

        /// <summary>Tutte le accensioni in diario, in ordine — fino a <paramref name="massimoGiorni"/> giorni.</summary>
        public static List<PuntoBoot> SerieBoot(IEnumerable<DiarioPoint> punti, int massimoGiorni = 30)
        {
            List<PuntoBoot> giorni = (punti ?? Enumerable.Empty<DiarioPoint>())
                .Where(p => p != null && p.BootSeconds > 0 && !string.IsNullOrEmpty(p.Date))
                .OrderBy(p => p.Date, StringComparer.Ordinal)
                .Select(p => new PuntoBoot { Date = p.Date, Secondi = p.BootSeconds })
                .ToList();
            // Keeps only the most recent massimoGiorni boots.
            if (giorni.Count > massimoGiorni) giorni = giorni.Skip(giorni.Count - massimoGiorni).ToList();
            double max = giorni.Count > 0 ? giorni.Max(p => p.Secondi) : 0;
            foreach (PuntoBoot p in giorni)
                p.Height = max <= 0 ? 3 : Math.Max(3, p.Secondi / max * AltezzaMassima);
            return giorni;
        }

        /// <summary>
        /// Di quanto sono rallentate le ultime rispetto alle prime — la mediana delle
        /// ultime meno la mediana delle prime, in secondi. Null se non ci sono abbastanza
        /// misure per dirlo.
        /// </summary>
        /// <remarks>
        /// La mediana e non la media, perché una sola partenza strana tira la media da
        /// una parte sola.
        /// </remarks>
        public static double? DeltaMedianeSecondi(List<PuntoBoot> serie)
        {
            // With fewer than 4 boots each half would hold a single value, which is too few for a
            // median to mean anything.
            if (serie == null || serie.Count < 4) return null;
            int meta = serie.Count / 2;
            double prime = Mediana(serie.Take(meta).Select(p => p.Secondi));
            // With an odd count the middle boot falls in neither half: for 5 boots, the first 2
            // are compared with the last 2.
            double ultime = Mediana(serie.Skip(serie.Count - meta).Select(p => p.Secondi));
            return ultime - prime;
        }

        /// <summary>
        /// Se questo scarto è già qualcosa da dire, oppure il computer si muove ancora
        /// dentro quello che è abituale.
        /// </summary>
        /// <remarks>
        /// Il margine cresce con la durata dell'avvio stesso — un avvio di 9 s non ha lo
        /// stesso metro di uno di 38 s.
        /// </remarks>
        public static bool DeltaSignificativo(double delta, double valoreRiferimento)
        {
            // The threshold is 15% of the reference, with a floor of 5 s: for 20 s it is 5 s; for
            // 40 s it is 6 s.
            return Math.Abs(delta) >= Math.Max(5, Math.Abs(valoreRiferimento) * 0.15);
        }

        private static double Mediana(IEnumerable<double> valori)
        {
            List<double> v = valori.OrderBy(x => x).ToList();
            if (v.Count == 0) return 0;
            return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2.0;
        }

        public static string FormattaDurata(double secondi)
        {
            if (secondi < 0) return "";
            int s = (int)Math.Round(secondi);
            if (s < 60) return s.ToString(CultureInfo.CurrentCulture) + " s";
            // 125 s gives "2 min 5 s"; this branch does not use the current culture for the
            // numbers.
            return (s / 60) + " min " + (s % 60) + " s";
        }

        public static string FormattaDelta(double delta)
        {
            int s = (int)Math.Round(Math.Abs(delta));
            // A delta that rounds to zero shows as "+0 s" when positive or zero, and "-0 s" when
            // slightly negative.
            return (delta >= 0 ? "+" : "-") + s.ToString(CultureInfo.CurrentCulture) + " s";
        }

        /// <summary>La data scritta come si dice, non come sta nel registro — «6 lug», non «2026-07-06».</summary>
        public static string DataBreve(string date)
        {
            if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return d.ToString(Loc.FormatoData("d MMM"), Loc.CulturaDelleDate);
            // An unparsable date is returned as it is, and null becomes "".
            return date ?? "";
        }

        /// <summary>
        /// Quel che è nuovo o sparito dall'avvio tra un salvataggio e il precedente,
        /// raccontato per data, dal più recente.
        /// </summary>
        /// <remarks>
        /// Un giorno senza nomi in avvio si salta — non si mette a confronto «con zero
        /// programmi».
        /// </remarks>
        public static List<CambioAvvio> Cambiamenti(IEnumerable<DiarioPoint> punti, int massimo = 4)
        {
            List<CambioAvvio> r = new List<CambioAvvio>();
            List<DiarioPoint> ordine = (punti ?? Enumerable.Empty<DiarioPoint>())
                .Where(p => p != null && !string.IsNullOrEmpty(p.Date) && p.StartupNames != null && p.StartupNames.Count > 0)
                .OrderBy(p => p.Date, StringComparer.Ordinal)
                .ToList();
            // The loop walks from the newest pair back and stops after massimo changes; pairs with
            // no difference don't count toward that limit.
            for (int i = ordine.Count - 1; i >= 1 && r.Count < massimo; i--)
            {
                DiarioPoint prima = ordine[i - 1], questo = ordine[i];
                // Names are compared ignoring case, but the displayed label comes from NomeInAvvio
                // for each entry.
                HashSet<string> prima1 = new HashSet<string>(prima.StartupNames, StringComparer.OrdinalIgnoreCase);
                HashSet<string> ora    = new HashSet<string>(questo.StartupNames, StringComparer.OrdinalIgnoreCase);
                List<string> nuovi  = questo.StartupNames.Where(n => !prima1.Contains(n)).Select(questo.NomeInAvvio).ToList();
                List<string> levati = prima.StartupNames.Where(n => !ora.Contains(n)).Select(prima.NomeInAvvio).ToList();
                if (nuovi.Count == 0 && levati.Count == 0) continue;
                List<string> pezzi = new List<string>();
                if (nuovi.Count > 0)
                    pezzi.Add(nuovi.Count == 1
                        ? Loc.T("comparso nell'avvio: {0}", "appeared in startup: {0}", nuovi[0])
                        : Loc.T("comparsi nell'avvio: {0}", "appeared in startup: {0}", string.Join(", ", nuovi)));
                if (levati.Count > 0)
                    pezzi.Add(levati.Count == 1
                        ? Loc.T("sparito dall'avvio: {0}", "left startup: {0}", levati[0])
                        : Loc.T("spariti dall'avvio: {0}", "left startup: {0}", string.Join(", ", levati)));
                string testo = ElencoDiFrasi.Unisci(pezzi) +
                    Loc.T(" (da {0} a {1})", " (from {0} to {1})", prima.StartupNames.Count, questo.StartupNames.Count);
                r.Add(new CambioAvvio { Date = questo.Date, Testo = testo });
            }
            return r;
        }

        /// <summary>
        /// La voce di ritardo che corrisponde a un programma in avvio — per nome o per il
        /// file a cui punta il suo comando. Nulla se non ce n'è una.
        /// </summary>
        public static VoceRitardoAvvio TrovaCosto(StartupItem item, List<VoceRitardoAvvio> voci)
        {
            if (item == null || voci == null || voci.Count == 0) return null;

            string nome1 = Normalizza(item.Name);
            string nomeDelComando = Normalizza(NomeFileDelComando(item.Command));
            if (nome1.Length == 0 && nomeDelComando.Length == 0) return null;

            foreach (VoceRitardoAvvio v in voci)
            {
                if (v.Tipo != "programma") continue;
                string nomeCosto = Normalizza(v.Nome);
                // Names shorter than 3 characters after normalizing are never matched, so tiny
                // names can't match by accident.
                if (nomeCosto.Length < 3) continue;
                if (nomeCosto == nome1 || nomeCosto == nomeDelComando) return v;
                // Partial containment is only tried for names of 4 or more characters, and it goes
                // both ways; the first entry that matches wins.
                if (nome1.Length >= 4 && (nomeCosto.Contains(nome1) || nome1.Contains(nomeCosto))) return v;
                if (nomeDelComando.Length >= 4 && (nomeCosto.Contains(nomeDelComando) || nomeDelComando.Contains(nomeCosto))) return v;
            }
            return null;
        }

        /// <summary>
        /// Tra le voci dei programmi, solo quelle che corrispondono a un programma ancora
        /// attivo in avvio; le voci di altro tipo restano tutte. Senza elenco, i programmi
        /// si lasciano fuori.
        /// </summary>
        public static List<VoceRitardoAvvio> SoloQuelliDavveroNellAvvio(
            List<VoceRitardoAvvio> voci, List<StartupItem> elencoAdesso)
        {
            List<VoceRitardoAvvio> esito = new List<VoceRitardoAvvio>();
            if (voci == null) return esito;
            foreach (VoceRitardoAvvio v in voci)
            {
                if (v == null) continue;
                if (v.Tipo != "programma") { esito.Add(v); continue; }
                // With no list of current startup programs, every "programma" entry is dropped,
                // while other types are kept.
                if (elencoAdesso == null) continue;
                foreach (StartupItem attivo in elencoAdesso)
                {
                    if (attivo == null || !attivo.Attivo) continue;
                    // The check passes a one-element list so that only this entry can be returned.
                    if (TrovaCosto(attivo, new List<VoceRitardoAvvio> { v }) == v) { esito.Add(v); break; }
                }
            }
            return esito;
        }

        internal static string Normalizza(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "";
            string n = nome.Trim().ToLowerInvariant();
            if (n.EndsWith(".exe", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 4);
            // Spaces, dashes and underscores are removed, so "My-App.exe" and "my app" both become
            // "myapp".
            return n.Replace(" ", "").Replace("-", "").Replace("_", "");
        }

        /// <summary>
        /// Il file a cui punta il comando, senza cartella né argomenti:
        /// <c>"C:\X\prog.exe" -opz</c> dà <c>prog.exe</c>.
        /// </summary>
        internal static string NomeFileDelComando(string comando)
        {
            if (string.IsNullOrWhiteSpace(comando)) return "";
            string c = comando.Trim().Trim('"');
            // The cut happens at the first ".exe" found anywhere, which also drops the arguments
            // of an unquoted command.
            int pieno = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (pieno >= 0) c = c.Substring(0, pieno + 4);
            int barra = c.LastIndexOfAny(new[] { '\\', '/' });
            return barra < 0 ? c : c.Substring(barra + 1);
        }
    }
}
