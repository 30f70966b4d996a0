using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraleTra.Services
{
    /// <summary>
    /// Un computer non nasce oggi lento: peggiora, e il giorno in cui BraleTra se ne accorge è già
    /// tardi. Il guardiano guarda l'andamento del diario su settimane e mesi: confronta le ultime
    /// misure con com'erano i primi giorni di questo computer (la linea di base), e se il disco si
    /// sta riempiendo in fretta dice fra quanti giorni sarà pieno. Tutto locale, tutto dal diario
    /// che c'è già.
    /// </summary>
    public static class GuardianoNelTempo
    {
        public const int GiorniDiBase = 14;
        public const int PuntiMinimi = 5;
        public const int GiorniRecenti = 7;
        public const int GiorniDiDistanza = 7;
        public const int GiorniRecentiMinimi = 3;
        public const int GiorniPerImparare = 23;
        public const double BootFrazione = 1.5;
        public const double BootSecondiInPiu = 15;
        public const double RamPuntiInPiu = 15;
        public const double RamMinimaPerAvviso = 80;
        public const double ErroriFrazione = 2;
        public const double ErroriInPiu = 20;
        public const int BatteriaGiorniMinimi = 30;
        public const int BatteriaMisurePerFinestra = 3;
        public const double BatteriaCaloMinimoPunti = 5;
        public const int BatteriaFinestraGiorni = 7;
        public const int SpazioGiorniGuardati = 14;
        public const int SpazioPuntiMinimi = 5;
        public const int SpazioGiorniDiPreavviso = 30;
        public const double SpazioCaloMinimoGb = 2;
        public const double AltriDischiPienoGb = 2;
        public const double AltriDischiPienoFrazione = 0.02;

        /// <summary>
        /// The baseline is built from the median of the first usable window, not from every
        /// reading, so later readings never move it once that window is fixed. With no valid dated
        /// points it returns an empty LineaDiBase.
        /// </summary>
        public static LineaDiBase Da(IEnumerable<DiarioPoint> diario)
        {
            var punti = Puliti(diario);
            var b = new LineaDiBase();
            if (punti.Count == 0) return b;

            var finestra = FinestraDellaBase(punti);
            b.Giorni = finestra.Count;
            b.DalGiorno = finestra.First().Date;
            b.AlGiorno = finestra.Last().Date;
            // Le mediane, non gli estremi: un episodio straordinario il primo giorno non deve
            // fissare lui da solo come "com'è questo computer".
            b.BootSecondi = Mediana(finestra, p => p.BootSeconds, 3);
            b.RamPercento = Mediana(finestra, p => p.RamPercentGiorno >= 0 ? p.RamPercentGiorno : p.RamPercent, 3);
            b.Errori7g = Mediana(finestra, p => p.Errors7d, 3);
            b.ProgrammiAvvio = Mediana(finestra, p => p.StartupCount, 3);
            b.SpazioLiberoGb = Mediana(finestra, p => p.FreeGb, 3);
            return b;
        }

        /// <summary>
        /// La base è la prima finestra di <see cref="GiorniDiBase"/> giorni che contiene almeno
        /// <see cref="PuntiMinimi"/> misure; se nessuna ne ha abbastanza, sono gli ultimi
        /// <see cref="GiorniDiBase"/> giorni del diario.
        /// </summary>
        internal static List<DiarioPoint> FinestraDellaBase(List<DiarioPoint> puliti)
        {
            for (int i = 0; i < puliti.Count; i++)
            {
                DateTime inizio = Data(puliti[i].Date);
                // The window runs from day 0 to day 13 after the start point (TotalDays < 14).
                // With readings on 1, 3, 9, 12 and 20 March, a start on 1 March holds only four,
                // so the loop moves on to the next start point.
                var finestra = puliti.Skip(i).Where(p => (Data(p.Date) - inizio).TotalDays < GiorniDiBase).ToList();
                if (finestra.Count >= PuntiMinimi) return finestra;
            }
            // If no 14-day stretch ever holds 5 readings, the last 14 days are used even with
            // fewer points. Each median then still needs 3 values or it comes out as -1.
            DateTime ultima = Data(puliti[puliti.Count - 1].Date);
            return puliti.Where(p => (ultima - Data(p.Date)).TotalDays < GiorniDiBase).ToList();
        }

        /// <summary>Le ultime <see cref="GiorniRecenti"/> misure prese almeno <see cref="GiorniDiDistanza"/> giorni dopo la fine della base.</summary>
        public static List<DiarioPoint> Recenti(IEnumerable<DiarioPoint> diario, LineaDiBase b)
        {
            var puliti = Puliti(diario);
            if (b == null || !b.Esiste || puliti.Count == 0) return new List<DiarioPoint>();
            DateTime fineBase = Data(b.AlGiorno);
            // Readings are taken only when they are at least 7 days past the last baseline day.
            // With a base ending 14 March, the first one that counts is 21 March. The gap keeps
            // the comparison from overlapping the days that formed the base.
            var dopo = puliti.Where(p => (Data(p.Date) - fineBase).TotalDays >= GiorniDiDistanza).ToList();
            // Only the newest 7 of those readings are kept, so the comparison follows the latest
            // week of readings and not the whole period since the base.
            return dopo.Skip(Math.Max(0, dopo.Count - GiorniRecenti)).ToList();
        }

        /// <summary>
        /// Se il guardiano sta ancora imparando, e a che giorno dell'apprendimento siamo.
        /// Il giorno 1 è il primo della base.
        /// </summary>
        public static (bool imparando, int giorno, int durata) Apprendimento(IEnumerable<DiarioPoint> diario, DateTime oggi)
        {
            var puliti = Puliti(diario);
            // When learning is over, the day reported is the full duration, 23.
            if (!StaImparando(puliti)) return (false, GiorniPerImparare, GiorniPerImparare);
            if (puliti.Count == 0) return (true, 0, GiorniPerImparare);
            // With one reading a day the base covers days 1 to 14, recent readings start on day
            // 21, and the third one arrives on day 23, which is where GiorniPerImparare comes
            // from. Counting from DalGiorno makes today day 1 if it is the first baseline day.
            // Max(1) covers a clock set before that date.
            int g = Math.Max(1, (oggi.Date - Data(Da(puliti).DalGiorno).Date).Days + 1);
            // While still learning the day is capped at 22, so the screen never shows "23 of 23"
            // before the comparison can really start.
            return (true, Math.Min(GiorniPerImparare - 1, g), GiorniPerImparare);
        }

        /// <summary>
        /// Sta ancora imparando se non ci sono abbastanza misure recenti per confrontare: la
        /// finestra di confronto parte dopo la fine della base, e quando quella è stata costruita
        /// da poco non resta niente di recente da guardare.
        /// </summary>
        private static bool StaImparando(List<DiarioPoint> puliti)
        {
            // Recomputes the base from scratch on each call. Every public entry point here does
            // the same, so none of them keeps state between calls.
            LineaDiBase b = Da(puliti);
            return !b.Esiste || Recenti(puliti, b).Count < GiorniRecentiMinimi;
        }

        /// <summary>Ogni cosa misurata, com'era alla base e com'è adesso, e se nel frattempo è peggiorata.</summary>
        public static List<ConfrontoConLaBase> Confronti(IEnumerable<DiarioPoint> diario)
        {
            var righe = new List<ConfrontoConLaBase>();
            var puliti = Puliti(diario);
            LineaDiBase b = Da(puliti);
            if (!b.Esiste) return righe;
            List<DiarioPoint> r = Recenti(puliti, b);
            // Recent medians here need only 2 values, while CondizioneLentezza needs 3. The table
            // can therefore mark a row as worse before the alert fires.
            righe.Add(Confronto("boot", BraleTra.Helpers.Loc.T("Tempo di accensione", "Boot time"), b.BootSecondi, Mediana(r, p => p.BootSeconds, 2), BraleTra.Helpers.Loc.T("s", "s"), true,
                (bas, ade) => ade >= bas * BootFrazione && ade >= bas + BootSecondiInPiu));
            righe.Add(Confronto("ram", BraleTra.Helpers.Loc.T("Memoria usata", "Memory in use"), b.RamPercento, Mediana(r, p => p.RamPercentGiorno >= 0 ? p.RamPercentGiorno : p.RamPercent, 2), "%", true,
                (bas, ade) => ade >= bas + RamPuntiInPiu && ade >= RamMinimaPerAvviso));
            righe.Add(Confronto("errori", BraleTra.Helpers.Loc.T("Errori di Windows in 7 giorni", "Windows errors in 7 days"), b.Errori7g, Mediana(r, p => p.Errors7d, 2), "", true,
                (bas, ade) => ade >= bas * ErroriFrazione && ade >= bas + ErroriInPiu));
            righe.Add(Confronto("avvio", BraleTra.Helpers.Loc.T("Programmi all'avvio", "Startup programs"), b.ProgrammiAvvio, Mediana(r, p => p.StartupCount, 2), "", true,
                (bas, ade) => ade >= bas + 5));
            righe.Add(Confronto("spazio", BraleTra.Helpers.Loc.T("Spazio libero", "Free space"), b.SpazioLiberoGb, Mediana(r, p => p.FreeGb, 2), "GB", false,
                (bas, ade) => ade <= bas / 2 && (bas - ade) >= SpazioCaloMinimoGb));
            return righe;
        }

        private static ConfrontoConLaBase Confronto(string chiave, string nome, double bas, double adesso, string unita, bool altoEPeggio, Func<double, double, bool> peggio)
        {
            var c = new ConfrontoConLaBase { Chiave = chiave, Nome = nome, Base = bas, Adesso = adesso, Unita = unita, AltoEPeggio = altoEPeggio };
            // peggio is evaluated only when c.Letto holds, so a row that is not read never counts
            // as worse.
            c.Peggiorato = c.Letto && peggio(bas, adesso);
            return c;
        }

        /// <summary>
        /// Il computer è più lento di quando BraleTra ha cominciato a guardarlo: all'accensione ci
        /// mette molto di più, o la memoria è tenuta sotto pressione da settimane.
        /// </summary>
        public static AvvisoDaMostrare CondizioneLentezza(IEnumerable<DiarioPoint> diario)
        {
            return CondizioneLentezza(diario, null);
        }

        /// <summary>
        /// Se il registro di Windows dice già chi rallenta il colpevole sicuro passa avanti alla
        /// stima della base: il registro è un dato di fatto, la base è un confronto con un
        /// computer che nel frattempo è cambiato.
        /// </summary>
        public static AvvisoDaMostrare CondizioneLentezza(IEnumerable<DiarioPoint> diario, VerdettoLentezza verdetto)
        {
            // A certain culprit returns right away, without reading the diary at all, so this
            // alert can fire even before a baseline exists.
            if (verdetto != null && verdetto.ColpevoleCerto)
            {
                string tipo = Risoluzioni.DottoreLentezza.NomeTipo(verdetto.Tipo);
                string misurata = verdetto.Giorni > 0 ? " " + BraleTra.Helpers.Loc.N(verdetto.Giorni,
                    "Da 1 giorno.", "Da {0} giorni.",
                    "For 1 day.", "For {0} days.") : "";
                string efetto = verdetto.Cura == "lentezza.metti-da-parte"
                    ? " " + BraleTra.Helpers.Loc.T("Si può mettere da parte solo questo programma, e l'operazione si annulla quando si vuole.",
                        "You can set aside just this program, and undo it at any time.") : "";
                string oltre = verdetto.Cura == "dispositivi.apri"
                    ? " " + BraleTra.Helpers.Loc.T("Si interviene da Gestione dispositivi.", "This is handled in Device Manager.") : "";
                var a = new AvvisoDaMostrare
                {
                    Tipo = TipoAvviso.Lentezza,
                    Titolo = BraleTra.Helpers.Loc.T("Trovato cosa rallenta l'accensione: {0}", "Found what is slowing startup: {0}", verdetto.Colpevole),
                    Testo = BraleTra.Helpers.Loc.T("{0} {1} aggiunge {2} secondi a ogni accensione (misurato da Windows su {3} episodi).{4}{5}",
                        "{0} {1} adds {2} seconds at every boot (measured by Windows over {3} episodes).{4}{5}",
                        char.ToUpperInvariant(tipo[0]) + tipo.Substring(1), verdetto.Colpevole,
                        ContoAccensione.Secondi(verdetto.Secondi), verdetto.Episodi, misurata, efetto + oltre),
                    Pagina = "AssistentePage",
                    Risoluzione = verdetto.Cura ?? "",
                    Impronta = "colpevole-" + verdetto.Colpevole.ToLowerInvariant(),
                    Livello = verdetto.Gravita >= 2 ? 2 : 1
                };
                return a;
            }

            var puliti = Puliti(diario);
            LineaDiBase b = Da(puliti);
            if (!b.Esiste) return null;
            List<DiarioPoint> r = Recenti(puliti, b);
            // Fewer than 3 recent readings means still learning, so no slowness alert is raised.
            if (r.Count < GiorniRecentiMinimi) return null;

            double boot = Mediana(r, p => p.BootSeconds, 3);
            double ram = Mediana(r, p => p.RamPercentGiorno >= 0 ? p.RamPercentGiorno : p.RamPercent, 3);
            double avvio = Mediana(r, p => p.StartupCount, 2);
            // Every value is checked against the -1 that Mediana returns for "not enough
            // readings", so a missing median never counts as a worsening.
            bool boot2 = b.BootSecondi > 0 && boot > 0 && boot >= b.BootSecondi * BootFrazione && boot >= b.BootSecondi + BootSecondiInPiu;
            bool ram2 = b.RamPercento >= 0 && ram >= 0 && ram >= b.RamPercento + RamPuntiInPiu && ram >= RamMinimaPerAvviso;
            if (!boot2 && !ram2) return null;

            var righe = new List<string>();
            if (boot2) righe.Add(BraleTra.Helpers.Loc.T("All'accensione ci mette {0} secondi, contro i {1} di quando BraleTra ha cominciato a osservarlo.", "It takes {0} seconds to boot, against {1} when BraleTra started watching it.", Intero(boot), Intero(b.BootSecondi)));
            if (ram2) righe.Add(BraleTra.Helpers.Loc.T("La memoria è occupata al {0}% durante la giornata, contro il {1}% di prima.", "Memory is {0}% in use during the day, against {1}% before.", Intero(ram), Intero(b.RamPercento)));
            // The startup count is quoted only when it really grew. Otherwise a generic hint is
            // given so the text still says where to look.
            if (b.ProgrammiAvvio >= 0 && avvio > b.ProgrammiAvvio)
                righe.Add(BraleTra.Helpers.Loc.T("I programmi che partono con Windows sono {0} (erano {1}): è la prima cosa da controllare.", "Programs starting with Windows are {0} (they were {1}): the first thing to check.", Intero(avvio), Intero(b.ProgrammiAvvio)));
            else righe.Add(BraleTra.Helpers.Loc.T("I programmi all'avvio e i processi aperti sono il primo posto dove guardare.", "Startup programs and open processes are the first place to look."));

            int livello = (boot2 && ram2) ? 2 : 1;
            return new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.Lentezza,
                Titolo = BraleTra.Helpers.Loc.T("Il computer è più lento delle ultime settimane", "The computer is slower than in the last few weeks"),
                Testo = string.Join(" ", righe),
                Pagina = "AvvioEProcessiPage",
                Impronta = (boot2 ? "boot" : "") + (ram2 ? "ram" : ""),
                Livello = livello
            };
        }

        /// <summary>
        /// Il disco libero sta calando abbastanza in fretta da riempirsi entro poche settimane:
        /// prima che BraleTra lo dica quando è già pieno se ne accorge subito, perché da un certo
        /// punto in poi non c'è più posto per aggiornare nemmeno Windows.
        /// </summary>
        public static AvvisoDaMostrare CondizioneSpazioInCalo(IEnumerable<DiarioPoint> diario)
        {
            return CondizioneSpazioInCalo(diario, null);
        }

        public static AvvisoDaMostrare CondizioneSpazioInCalo(IEnumerable<DiarioPoint> diario, SoglieSentinella soglie)
        {
            // Only days that carry a free-space reading count here. The rest of the diary does not
            // dilute the series.
            var punti = Puliti(diario).Where(p => p.FreeGb >= 0).ToList();
            if (punti.Count < PuntiMinimi) return null;

            DateTime ultimo = Data(punti.Last().Date);
            var recenti = punti.Where(p => (ultimo - Data(p.Date)).TotalDays < GiorniDiBase).ToList();
            if (recenti.Count < PuntiMinimi) return null;

            double oggi = recenti.Last().FreeGb;
            double totale = recenti.Last().TotalGb;
            double percentualeLibero = soglie == null ? 0.1 : soglie.SpazioPercentoLibero / 100.0;
            // && binds tighter than ||: the test is under 10 GB OR (total known AND free share
            // under the threshold). With no thresholds passed the share is 10%.
            if (oggi < 10 || totale > 0 && oggi / totale < percentualeLibero)
                return null; // lì ci sono già altri avvisi: qui serve il ritmo, non ripetere "disco pieno"

            // Il calo deve esserci nella maggior parte dei giorni, e conta la mediana dei cali
            // giornalieri: un giorno di spazio liberato non cancella l'andamento
            List<double> cali = CaliGiornalieri(recenti);
            // More than half of the day-to-day changes must be negative. With 13 changes that
            // takes 7. Exactly half does not count.
            if (cali.Count == 0 || cali.Count(c => c < 0) * 2 <= cali.Count) return null;
            // Each change is already divided by the days between readings, so this is a median in
            // GB per day.
            double pendenzaOraria = Mediana(cali);
            if (pendenzaOraria >= 0) return null;

            // Uno strappo di pochi gigabyte non è un andamento, per quanto i giorni prima siano fermi
            if (recenti.First().FreeGb - oggi < SpazioCaloMinimoGb) return null;

            // Days left until free space reaches 10 GB. With 40 GB free, falling 1.5 GB a day,
            // that gives (40 - 10) / 1.5 = 20 days, so level 1.
            double entroGiorni = (oggi - 10) / -pendenzaOraria;
            if (entroGiorni > SpazioGiorniDiPreavviso) return null; // oltre un mese non è ancora un problema da segnalare

            // Rounded and at least 1. About 7 days or fewer gives level 3, up to 14 gives level 2,
            // up to 30 gives level 1.
            int tra = Math.Max(1, (int)Math.Round(entroGiorni));
            int livello = tra <= 7 ? 3 : tra <= 14 ? 2 : 1;
            string quando = tra <= 1 ? BraleTra.Helpers.Loc.T("entro domani", "by tomorrow") : BraleTra.Helpers.Loc.T("tra {0} giorni", "in {0} days", tra);
            return new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.SpazioInCalo,
                Titolo = BraleTra.Helpers.Loc.T("Il disco si sta riempiendo in fretta", "The drive is filling up fast"),
                Testo = BraleTra.Helpers.Loc.T("Negli ultimi {0} giorni lo spazio libero è sceso da {1} a {2}, circa {3} al giorno: a questo ritmo {4} resta sotto i {5} GB, e Windows comincia a rallentare. Meglio guardare adesso cosa lo sta riempiendo.",
                    "In the last {0} days free space went from {1} to {2}, about {3} a day: at this pace it will drop below {5} GB {4}, and Windows starts slowing down. It's better to look now at what is filling it.",
                    Intero((ultimo - Data(recenti.First().Date)).TotalDays), TestiVitali.Gb(recenti.First().FreeGb), TestiVitali.Gb(oggi), TestiVitali.Gb(-pendenzaOraria), quando, Intero(10)),
                Pagina = "SpaceAnalyzerPage",
                Risoluzione = "spazio.pulizia",
                Impronta = "giorni-" + (tra <= 7 ? "7" : tra <= 14 ? "14" : "30"),
                Livello = livello
            };
        }

        /// <summary>
        /// Gli altri dischi oltre a quello di Windows: se uno si sta riempiendo in fretta lo
        /// segnala, e il disco dove finiscono i backup lo segnala anche quando è già pieno.
        /// Fra più dischi vince l'avviso più grave.
        /// </summary>
        public static AvvisoDaMostrare CondizioneSpazioAltriDischi(IEnumerable<DiarioPoint> diario, string letteraDiWindows, string destinazioneBackup)
        {
            var puliti = Puliti(diario);
            if (puliti.Count == 0) return null;

            string windows = CopiaDiSalvataggio.LetteraDi(letteraDiWindows);
            // With no readable Windows letter, C: is taken as the system drive so it is left out
            // of the other drives.
            if (windows.Length == 0) windows = "C:";
            // A network destination leaves the letter empty, and that never matches a drive below.
            // So a network backup is never flagged as full.
            string dovePuntaIlBackup = CopiaDiSalvataggio.EDiRete(destinazioneBackup) ? "" : CopiaDiSalvataggio.LetteraDi(destinazioneBackup);

            DateTime ultimo = Data(puliti.Last().Date);
            var recenti = puliti.Where(p => (ultimo - Data(p.Date)).TotalDays < GiorniDiBase).ToList();
            // The drive list comes only from the newest reading. A drive that is unplugged today
            // is not looked at, even if it appears in earlier days. Drives are sorted ordinally so
            // the order between them, and the tie-break further down, does not change from run to
            // run.
            var altri = (puliti.Last().Volumi ?? new List<VolumeSpazio>())
                .Select(v => CopiaDiSalvataggio.LetteraDi(v?.Lettera))
                .Where(x => x.Length > 0 && !x.Equals(windows, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList();

            AvvisoDaMostrare miglioreTrovato = null;
            foreach (string lettera in altri)
            {
                // La serie di quel disco, giorno per giorno: i giorni in cui non c'era restano fuori
                var serie = new List<DiarioPoint>();
                double capacita = -1;
                foreach (DiarioPoint p in recenti)
                {
                    VolumeSpazio v = (p.Volumi ?? new List<VolumeSpazio>()).FirstOrDefault(x => CopiaDiSalvataggio.LetteraDi(x?.Lettera).Equals(lettera, StringComparison.OrdinalIgnoreCase));
                    // Days with no reading for the drive, or with an unknown size, are skipped
                    // rather than counted as empty.
                    if (v == null || v.FreeGb < 0 || v.TotalGb <= 0) continue;
                    serie.Add(new DiarioPoint { Date = p.Date, FreeGb = v.FreeGb, TotalGb = v.TotalGb });
                    capacita = v.TotalGb; // l'ultima avvistata, quando il disco c'era
                }
                if (serie.Count == 0 || capacita <= 0) continue;

                double oggi = serie.Last().FreeGb;
                // "Full" means the larger of 2 GB and 2% of the size. A 1000 GB drive counts as
                // full under 20 GB, a 50 GB drive under 2 GB.
                double pieno = Math.Max(AltriDischiPienoGb, capacita * AltriDischiPienoFrazione);
                bool eDelBackup = dovePuntaIlBackup.Length > 0 && dovePuntaIlBackup.Equals(lettera, StringComparison.OrdinalIgnoreCase);

                AvvisoDaMostrare trovato = null;
                // A drive that is already full is reported only when it is the backup destination.
                // Any other full drive gives no alert here, and it also skips the trend check.
                if (oggi < pieno)
                {
                    if (eDelBackup)
                        trovato = new AvvisoDaMostrare
                        {
                            Tipo = TipoAvviso.SpazioInCalo,
                            Titolo = BraleTra.Helpers.Loc.T("Il disco del backup ({0}) è pieno", "The backup drive ({0}) is full", lettera),
                            Testo = BraleTra.Helpers.Loc.T("Su {0} restano {1} liberi su {2}: il prossimo backup non avrà posto per i file nuovi. Conviene liberare spazio lì o scegliere un'altra destinazione.",
                                "{0} has {1} free out of {2}: the next backup will have no room for new files. Free up space there or choose another destination.", lettera, TestiVitali.Gb(oggi), Numero(capacita)),
                            Pagina = "BackupPage",
                            Impronta = lettera + "/pieno",
                            Livello = 3
                        };
                }
                else if (serie.Count >= PuntiMinimi)
                {
                    // A least-squares line over the whole series, unlike the median of daily
                    // changes used for the Windows drive.
                    double ogni24 = PendenzaAlGiorno(serie, p => p.FreeGb);
                    double calo = serie.First().FreeGb - oggi;
                    if (ogni24 < 0 && calo >= SpazioCaloMinimoGb)
                    {
                        // Days until the drive reaches the "full" level, not until it reaches 0
                        // GB.
                        double entroGiorni = (oggi - pieno) / -ogni24;
                        if (entroGiorni <= SpazioGiorniDiPreavviso)
                        {
                            int tra = Math.Max(1, (int)Math.Round(entroGiorni));
                            int livello = tra <= 7 ? 3 : tra <= 14 ? 2 : 1;
                            string quando = tra <= 1 ? BraleTra.Helpers.Loc.T("entro domani", "by tomorrow") : BraleTra.Helpers.Loc.T("tra {0} giorni", "in {0} days", tra);
                            string perche = eDelBackup
                                ? BraleTra.Helpers.Loc.T("È il disco dove va il backup: quando è pieno, il backup si ferma.", "It's the drive the backup goes to: when it's full, the backup stops.")
                                : BraleTra.Helpers.Loc.T("Un disco pieno non accetta più file nuovi: conviene guardare adesso cosa lo sta riempiendo.", "A full drive accepts no new files: it's better to look now at what is filling it.");
                            trovato = new AvvisoDaMostrare
                            {
                                Tipo = TipoAvviso.SpazioInCalo,
                                Titolo = BraleTra.Helpers.Loc.T("Il disco {0} si sta riempiendo in fretta", "Drive {0} is filling up fast", lettera),
                                Testo = BraleTra.Helpers.Loc.T("Negli ultimi {0} giorni su {1} lo spazio libero è sceso da {2} a {3}, circa {4} al giorno: a questo ritmo {5} sarà pieno. {6}",
                                    "In the last {0} days free space on {1} went from {2} to {3}, about {4} a day: at this pace it will be full {5}. {6}",
                                    Intero((Data(serie.Last().Date) - Data(serie.First().Date)).TotalDays), lettera, Numero(serie.First().FreeGb), TestiVitali.Gb(oggi), TestiVitali.Gb(-ogni24), quando, perche),
                                Pagina = eDelBackup ? "BackupPage" : "SpaceAnalyzerPage",
                                Impronta = lettera + "/giorni-" + (tra <= 7 ? "7" : tra <= 14 ? "14" : "30"),
                                Livello = livello
                            };
                        }
                    }
                }
                // Strictly greater: when two drives have the same level, the one first in letter
                // order is kept.
                if (trovato != null && (miglioreTrovato == null || trovato.Livello > miglioreTrovato.Livello))
                    miglioreTrovato = trovato;
            }
            return miglioreTrovato;
        }

        /// <summary>
        /// La capacità della batteria cala in fretta: confronta la prima settimana del diario con
        /// l'ultima, e se in almeno un mese ha perso abbastanza punti lo segnala prima che il
        /// portatile duri troppo poco fuori dalla presa.
        /// </summary>
        public static AvvisoDaMostrare CondizioneBatteriaInCalo(IEnumerable<DiarioPoint> diario)
        {
            var punti = Puliti(diario).Where(p => p.BatteryHealthPercent >= 0 && p.BatteryHealthPercent <= 100).ToList();
            // At least 6 valid readings, enough in principle for 3 at each end. Each end's median
            // still returns -1 if its own week has fewer than 3.
            if (punti.Count < BatteriaMisurePerFinestra * 2) return null;

            DateTime primo = Data(punti.First().Date), ultimo = Data(punti.Last().Date);
            int giorni = (int)Math.Round((ultimo - primo).TotalDays);
            // At least 30 days between the first and the last reading. This also makes the
            // division by giorni below safe.
            if (giorni < BatteriaGiorniMinimi) return null;

            // The first and last 7 days. With a short diary the two weeks can share readings only
            // if the span is under 7 days, and the 30-day minimum rules that out.
            var iniziali = punti.Where(p => (Data(p.Date) - primo).TotalDays < BatteriaFinestraGiorni).ToList();
            var attuali = punti.Where(p => (ultimo - Data(p.Date)).TotalDays < BatteriaFinestraGiorni).ToList();
            double inizio = Mediana(iniziali, p => p.BatteryHealthPercent, BatteriaMisurePerFinestra);
            double adesso = Mediana(attuali, p => p.BatteryHealthPercent, BatteriaMisurePerFinestra);
            if (inizio < 0 || adesso < 0) return null;
            if (adesso < 60) return null; // sotto il sessanta per cento questo avviso tace

            double punti2 = inizio - adesso;
            if (punti2 < BatteriaCaloMinimoPunti) return null;
            // A normalised monthly rate. A drop of 8 points over 60 days is 4 a month, so level 1.
            // The same drop over 30 days is 8 a month, so level 2.
            double alMese = punti2 / giorni * 30.0;
            int livello = alMese >= BatteriaCaloMinimoPunti ? 2 : 1;
            return new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.BatteriaInCalo,
                Titolo = BraleTra.Helpers.Loc.T("La batteria si sta consumando in fretta", "The battery is wearing down fast"),
                Testo = BraleTra.Helpers.Loc.T("In {0} giorni la capacità è scesa dal {1}% al {2}% di quando era nuova: circa {3} punti al mese. Non è un guasto, è usura, ma a questo ritmo il portatile durerà sempre meno fuori dalla presa. Il rapporto completo di Windows dice quanto tiene davvero e quanti cicli ha fatto.",
                    "Over {0} days the capacity dropped from {1}% to {2}% of its original capacity: about {3} points a month. This is not a fault, it is wear, but at this pace the laptop will last less and less away from a power outlet. The full Windows report says how much it really holds and how many cycles it has done.",
                    giorni, Intero(inizio), Intero(adesso), Numero(alMese)),
                Pagina = "HardwareInfoPage",
                Risoluzione = "batteria.rapporto",
                Impronta = "punti-" + Intero(Math.Floor(punti2 / BatteriaCaloMinimoPunti) * BatteriaCaloMinimoPunti),
                Livello = livello
            };
        }

        /// <summary>
        /// Il registro di Windows ha cominciato a riempirsi di errori: quando gli "Errori 7g"
        /// raddoppiano rispetto alla base, e ne sono comparsi parecchi di più, succede qualcosa.
        /// </summary>
        public static AvvisoDaMostrare CondizioneErroriInAumento(IEnumerable<DiarioPoint> diario)
        {
            var puliti = Puliti(diario);
            LineaDiBase b = Da(puliti);
            // A base with no error count (-1) disables this alert.
            if (!b.Esiste || b.Errori7g < 0) return null;

            // Needs at least 3 recent readings. With fewer, Mediana returns -1 and the next check
            // returns null.
            double adesso = Mediana(Recenti(puliti, b), p => p.Errors7d, 3);
            if (adesso < 0) return null;
            if (!(adesso >= b.Errori7g * ErroriFrazione && adesso >= b.Errori7g + ErroriInPiu)) return null;

            // Il doppio del doppio di partenza è già un problema serio, non un andamento
            int livello = adesso >= b.Errori7g * 4 ? 2 : 1;
            return new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.Errori,
                Titolo = BraleTra.Helpers.Loc.T("Windows registra sempre più errori", "Windows is logging more and more errors"),
                Testo = BraleTra.Helpers.Loc.T("Negli ultimi 7 giorni il registro di Windows ha {0} errori, contro i {1} abituali di questo computer. Da soli non dicono cosa si è rotto: le Riparazioni controllano i problemi uno per uno (stampa, rete, audio, Windows Update, programmi che si chiudono da soli) e indicano dove si trova la causa.",
                    "In the last 7 days the Windows log has {0} errors, against the {1} usual on this computer. On their own they do not say what broke: Repairs check the problems one by one (printing, network, audio, Windows Update, programs that crash) and show where the cause is.", Intero(adesso), Intero(b.Errori7g)),
                Pagina = "RiparazioniPage",
                Impronta = livello == 2 ? "quadruplo" : "doppio",
                Livello = livello
            };
        }

        /// <summary>
        /// Il riquadro del "come sta questo computer": com'era all'inizio, com'è oggi, cosa è
        /// cambiato e se sta peggiorando.
        /// </summary>
        public static (string riga, List<string> righe) Riquadro(IEnumerable<DiarioPoint> diario)
        {
            var puliti = Puliti(diario);
            LineaDiBase b = Da(puliti);
            var righe = new List<string>();
            if (!b.Esiste)
            {
                // The count shown is b.Giorni, which is the size of the window actually picked, so
                // it can be below PuntiMinimi.
                righe.Add(BraleTra.Helpers.Loc.T(
                    "Servono almeno {0} giorni di misure perché BraleTra impari com'è fatto questo computer: finora {1}. Da lì in poi ogni settimana viene confrontata con com'era all'inizio.",
                    "At least {0} days of readings are needed for BraleTra to learn what this computer is like: {1} so far. From then on every week is compared with how it was at the start.", PuntiMinimi, b.Giorni));
                return (BraleTra.Helpers.Loc.T("La linea di base non c'è ancora", "There is no baseline yet"), righe);
            }
            righe.Add(BraleTra.Helpers.Loc.T("Linea di base: dal {0} al {1} ({2} giorni di misure).", "Baseline: from {0} to {1} ({2} days of readings).", InData(b.DalGiorno), InData(b.AlGiorno), b.Giorni));
            if (Recenti(puliti, b).Count < GiorniRecentiMinimi)
            {
                righe.Add(BraleTra.Helpers.Loc.T("Il confronto parte {0} giorni dopo la fine della base: ancora presto.", "The comparison starts {0} days after the end of the baseline: still early.", GiorniDiDistanza));
                return (BraleTra.Helpers.Loc.T("Ancora presto per confrontare", "Still too early to compare"), righe);
            }

            // Solo le righe peggiorate
            var peggiori = Confronti(puliti).Where(x => x.Peggiorato).ToList();
            var parole = new List<string>();
            foreach (var c in peggiori)
                parole.Add(BraleTra.Helpers.Loc.T("{0}: {1}{2} adesso, contro {3}{2} di base.",
                    "{0}: {1}{2} now, against {3}{2} at baseline.", c.Nome, Intero(c.Adesso), c.Unita == "" ? "" : (c.Unita == "%" ? "%" : " " + c.Unita), Intero(c.Base)));
            // The falling-space alert text is reused word for word, so the panel and the alert
            // never describe the trend differently.
            var spazio = CondizioneSpazioInCalo(puliti);
            if (spazio != null) parole.Add(spazio.Testo);

            if (parole.Count == 0)
            {
                righe.Add(BraleTra.Helpers.Loc.T("Niente è peggiorato rispetto alla linea di base: accensione, memoria, errori, programmi all'avvio e spazio restano nella norma di questo computer.", "Nothing has gotten worse compared with the baseline: boot, memory, errors, startup programs and space stay within this computer's norm."));
                return (BraleTra.Helpers.Loc.T("Tutto nella norma di questo computer", "Everything within this computer's norm"), righe);
            }
            righe.AddRange(parole);
            return (BraleTra.Helpers.Loc.T("Qualcosa è peggiorato rispetto al solito", "Something has gotten worse than usual"), righe);
        }

        /// <summary>
        /// If the date cannot be parsed, the raw string is returned so the panel still shows
        /// something.
        /// </summary>
        private static string InData(string yyyyMMdd)
        {
            try
            {
                DateTime d = Data(yyyyMMdd);
                // The format and culture come from Loc, so the order of day and month follows the
                // interface language.
                return d.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy"), BraleTra.Helpers.Loc.CulturaDelleDate);
            }
            catch { return yyyyMMdd; }
        }

        /// <summary>
        /// Drops null points and those whose Date is not exactly yyyy-MM-dd, so every later Data()
        /// call on these lists cannot throw. Sorting the strings ordinally is chronological only
        /// because that format is zero-padded, year first.
        /// </summary>
        internal static List<DiarioPoint> Puliti(IEnumerable<DiarioPoint> diario)
        {
            if (diario == null) return new List<DiarioPoint>();
            // Duplicate dates are kept. Callers that divide by the gap between two readings have
            // to cope with a zero-day gap.
            return diario.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date)
                && DateTime.TryParseExact(p.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                .OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
        }

        private static DateTime Data(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>Mediana dei valori presenti: scarta i -1 (non misurato quel giorno).</summary>
        internal static double Mediana(IEnumerable<DiarioPoint> punti, Func<DiarioPoint, double> valore, int minimo)
        {
            var valori = punti.Select(valore).Where(x => x >= 0 && !double.IsNaN(x)).OrderBy(x => x).ToList();
            if (valori.Count < minimo || valori.Count == 0) return -1;
            int n = valori.Count;
            return n % 2 == 1 ? valori[n / 2] : (valori[n / 2 - 1] + valori[n / 2]) / 2.0;
        }

        /// <summary>
        /// Quanto è cambiato lo spazio libero (in gigabyte al giorno) fra una misura e la
        /// successiva: un intervallo di più giorni si divide per i giorni trascorsi.
        /// </summary>
        internal static List<double> CaliGiornalieri(List<DiarioPoint> punti)
        {
            var cali = new List<double>();
            for (int i = 1; i < punti.Count; i++)
            {
                // The gap is in days, at least 1. Two readings on the same date then divide by 1
                // instead of 0, and a 3-day gap with a 6 GB drop counts as -2 per day.
                double ore = Math.Max(1, (Data(punti[i].Date) - Data(punti[i - 1].Date)).TotalDays);
                cali.Add((punti[i].FreeGb - punti[i - 1].FreeGb) / ore);
            }
            return cali;
        }

        internal static double Mediana(List<double> valori)
        {
            // An empty list gives 0, which callers read as "no slope". CondizioneSpazioInCalo
            // already checks for an empty list before calling.
            if (valori.Count == 0) return 0;
            var ordinati = valori.OrderBy(v => v).ToList();
            int n = ordinati.Count;
            return n % 2 == 1 ? ordinati[n / 2] : (ordinati[n / 2 - 1] + ordinati[n / 2]) / 2.0;
        }

        /// <summary>
        /// Pendenza in "valore al giorno", con la regressione lineare su tutti i punti: più
        /// solida del semplice confronto fra il primo e l'ultimo.
        /// </summary>
        internal static double PendenzaAlGiorno(List<DiarioPoint> punti, Func<DiarioPoint, double> valore)
        {
            if (punti.Count < 2) return 0;
            DateTime t0 = Data(punti[0].Date);
            var misure = punti.Select(p => (ore: (Data(p.Date) - t0).TotalDays, valore: valore(p))).ToList();
            double mx = misure.Average(p => p.ore), my = misure.Average(p => p.valore);
            double num = 0, den = 0;
            foreach (var p in misure)
            {
                num += (p.ore - mx) * (p.valore - my);
                den += (p.ore - mx) * (p.ore - mx);
            }
            // If every point falls on the same day the spread of x is 0, and the slope is taken as
            // 0 ("not falling").
            return den != 0 ? num / den : 0;
        }

        /// <summary>
        /// Math.Round rounds to even by default: 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private static string Intero(double v) => ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        private static string Numero(double v) => BraleTra.Helpers.Loc.Numero(v, 1);
    }
}
