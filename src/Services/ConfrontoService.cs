using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// "Com'era ieri?" — confronto tra la fotografia di oggi e quella di 1, 7 o 30 giorni fa,
    /// tutto dalle misure VERE raccolte nel diario (DiarioService): spazio libero, punteggio
    /// salute, tempo di avvio, programmi all'avvio, memoria, temperatura, programmi installati.
    ///
    /// I punti di riferimento NON si inventano. Si usa il punto scritto nel diario più vicino a
    /// "ieri / una settimana fa / un mese fa"; per le misure variabili (avvio, memoria,
    /// temperatura) si confrontano le mediane di più misurazioni per lato. Le voci senza misure
    /// sufficienti non compaiono: il diario cresce e la tabella si riempie da sola. Solo lettura.
    /// </summary>
    public static class ConfrontoService
    {
        /// <summary>Distanze-obiettivo dei tre pulsanti, in giorni ("Com'era ieri?", "… 1 settimana fa", "… 1 mese fa").</summary>
        public const int Ieri = 1;
        public const int SettimanaScorsa = 7;
        public const int MeseScorso = 30;

        /// <summary>Punti minimi perché una voce abbia il suo mini-grafico.</summary>
        public const int PuntiMinimiSerie = 5;
        /// <summary>Misurazioni minime per lato (adesso e allora) sotto cui una voce resta muta.</summary>
        public const int MisureMinime = 3;

        private const double SogliaSpazioGb = 2.0;
        private const int SogliaSalute = 5;
        private const int SogliaAvvio = 1;
        private const int SogliaInstallati = 1;
        private const double SogliaRam = 5.0;
        private const double SogliaTemp = 5.0;
        private const double SogliaBootSecondi = 5.0;

        /// <summary>
        /// Confronta la fotografia di oggi con quella di circa <paramref name="giorni"/> giorni fa.
        /// <paramref name="diario"/> e <paramref name="salute"/> sono gli storici di DiarioService.
        /// </summary>
        public static ConfrontoReport Confronta(List<DiarioPoint> diario, List<HealthPoint> salute, int giorni,
            IReadOnlyList<ProgrammaTolto> tolti = null)
        {
            // Entries that are null or have no date are dropped first. After this, UltimaData can
            // return null only when both lists are empty.
            diario = (diario ?? new List<DiarioPoint>()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date)).ToList();
            salute = (salute ?? new List<HealthPoint>()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date)).ToList();
            // A target of zero or less falls back to one week.
            if (giorni < 1) giorni = SettimanaScorsa;

            var report = new ConfrontoReport { GiorniFinestra = giorni };
            string oggi = UltimaData(diario, salute);
            // Neither history has a dated reading: the report has no entries and needs no verdict.
            if (oggi == null)
            {
                report.Titolo = Loc.T("Non c’è ancora niente da confrontare", "Nothing to compare yet");
                report.Testo = Loc.T("Il diario di questo computer è ancora vuoto: si riempie da solo, una misura al giorno.",
                    "This computer's history is still empty: it fills up on its own, one reading a day.");
                report.NotaStorico = NotaStorico(diario, salute, false);
                return report;
            }

            AggiungiSeNonNulla(report.Voci, VoceSpazio(diario, oggi, giorni));
            AggiungiSeNonNulla(report.Voci, VoceSalute(salute, oggi, giorni));
            AggiungiSeNonNulla(report.Voci, VoceAvvioSecondi(diario, oggi, giorni));
            AggiungiSeNonNulla(report.Voci, VoceAvvioProgrammi(diario, oggi, giorni));
            AggiungiSeNonNulla(report.Voci, VoceRam(diario, oggi, giorni));
            AggiungiSeNonNulla(report.Voci, VoceTemperatura(diario, oggi, giorni));
            AggiungiSeNonNulla(report.Voci, VoceProgrammiInstallati(diario, oggi, giorni, tolti));

            // The verdict runs after all entries have been added, because it counts their Verso
            // values.
            ScriviVerdetto(report, giorni);
            // Whether any comparisons exist decides which version of the history note is shown.
            report.NotaStorico = NotaStorico(diario, salute, report.Voci.Count > 0);
            return report;
        }

        /// <summary>
        /// Come <see cref="Confronta(List{DiarioPoint}, List{HealthPoint}, int, IReadOnlyList{ProgrammaTolto})"/>,
        /// senza le misure delle aree escluse dal punteggio (<see cref="AreeSalute.Escluse"/>): il verdetto
        /// conta solo quelle che restano.
        /// </summary>
        public static ConfrontoReport Confronta(List<DiarioPoint> diario, List<HealthPoint> salute, int giorni, string areeEscluse)
        {
            var report = Confronta(diario, salute, giorni);
            var escluse = AreeSalute.Escluse(areeEscluse);
            if (report.Voci.RemoveAll(v => escluse.Contains(AreaDellaVoce(v.Chiave))) == 0) return report;
            ScriviVerdetto(report, report.GiorniFinestra);
            report.NotaStorico = NotaStorico(diario, salute, report.Voci.Count > 0);
            return report;
        }

        /// <summary>L'area del punteggio di una voce del confronto; vuota per le voci che non ne hanno una.</summary>
        static string AreaDellaVoce(string chiave) => chiave switch
        {
            "spazio" => "spazio",
            "avvio-secondi" or "avvio-programmi" => "avvio",
            "ram" => "memoria",
            "temperatura" => "temperatura",
            _ => "",
        };

        // ----------------- una voce per misura (solo se ci sono le misure) -----------------

        /// <summary>Spazio libero: due punti veri del diario, quello di oggi e quello di allora.</summary>
        public static VoceConfronto VoceSpazio(List<DiarioPoint> diario, string oggi, int giorni)
        {
            var ultimo = Ultimo(diario, p => p.FreeGb >= 0);
            var prima = PuntoDiRiferimento(diario, oggi, giorni, p => p.FreeGb >= 0);
            if (ultimo == null || prima == null) return null;

            double delta = ultimo.FreeGb - prima.FreeGb;           // negativo = è sceso (è peggio)
            // The size from the older point is used when the latest one has none, so the threshold
            // can still scale with the disk.
            double capienza = ultimo.TotalGb > 0 ? ultimo.TotalGb : prima.TotalGb;
            // Sotto il 2% della capienza (o 2 GB se non si sa quanto è grande il disco) è normale.
            double soglia = capienza > 0 ? Math.Max(SogliaSpazioGb, capienza * 0.02) : SogliaSpazioGb;

            return new VoceConfronto
            {
                Chiave = "spazio",
                Nome = Loc.T("Spazio libero", "Free space"),
                Prima = Gb(prima.FreeGb),
                Ora = Gb(ultimo.FreeGb),
                Delta = Math.Abs(delta) < 0.05 ? "" : SegnoGb(delta),
                Verso = Verso(delta, soglia, true),
                DataPrima = DataBreve(prima.Date),
                Serie = Serie(diario, oggi, giorni, p => p.FreeGb >= 0, p => p.FreeGb),
                Frase = Math.Abs(delta) < soglia
                    ? (Math.Abs(delta) < 0.05 ? Loc.T("Lo spazio libero è rimasto lo stesso.", "Free space stayed the same.")
                                              : Loc.T("Variazione piccola ({0}), nella norma.", "A small change ({0}), normal.", SegnoGb(delta)))
                    : (delta < 0 ? Loc.T("Lo spazio libero è calato di", "Free space dropped by") + " " + Gb(Math.Abs(delta)) + "."
                                 : Loc.T("Recuperati", "You got back") + " " + Gb(delta) + " " + Loc.T("di spazio libero.", "of free space.")),
                Esito = Parola(Verso(delta, soglia, true)),
                Fatto = Loc.T("da", "from") + " " + Gb(prima.FreeGb) + " " + Loc.T("a", "to") + " " + Gb(ultimo.FreeGb) + " " +
                        Loc.T("in", "in") + " " + Plurali.Giorni(GiorniTra(prima.Date, ultimo.Date)),
            };
        }

        /// <summary>Punteggio salute 0-100: la differenza per punti (5 = il gradino più fine).</summary>
        public static VoceConfronto VoceSalute(List<HealthPoint> salute, string oggi, int giorni)
        {
            if (salute == null || salute.Count == 0) return null;
            var ultimo = salute[salute.Count - 1];

            // Punto di riferimento: stessa regola di PuntoDiRiferimento, sulle misure di salute.
            HealthPoint prima = null;
            // This is the same distance window as PuntoDiRiferimento: at least DistanzaMinima and
            // at most twice the target. It is repeated here because HealthPoint is not a
            // DiarioPoint.
            int distanzaMinima = DistanzaMinima(giorni);
            int distanzaMassima = giorni * 2;
            int migliorScarto = int.MaxValue;
            foreach (var p in salute)
            {
                int g = GiorniTra(p.Date, oggi);
                if (g < distanzaMinima || g > distanzaMassima) continue;
                int scarto = Math.Abs(g - giorni);
                if (scarto < migliorScarto) { migliorScarto = scarto; prima = p; }
            }
            // With no health point inside the window the entry is left out, even when a current
            // score exists.
            if (prima == null) return null;

            // Se c'è già il punteggio di adesso (SaluteCorrente), si usa quello al posto dell'ultimo salvato.
            int ora = SaluteCorrente.CeUnPunteggio ? SaluteCorrente.Punteggio : ultimo.Score;
            int delta = ora - prima.Score;                          // negativo = è sceso (è peggio)
            // This series has no PuntiMinimiSerie helper behind it, so it checks the minimum
            // itself at the point of use. It only looks back from today, like Serie.
            var serie = salute.Where(p => GiorniTra(p.Date, oggi) <= giorni).Select(p => (double)p.Score).ToList();
            return new VoceConfronto
            {
                Chiave = "salute",
                Nome = Loc.T("Punteggio salute", "Score"),
                Prima = prima.Score + "/100",
                Ora = ora + "/100",
                Delta = Math.Abs(delta) < SogliaSalute ? "" : Segno(delta, ""),
                Verso = Verso(delta, SogliaSalute, true),
                DataPrima = DataBreve(prima.Date),
                Serie = serie.Count >= PuntiMinimiSerie ? serie : new List<double>(),
                Frase = Math.Abs(delta) < SogliaSalute
                    ? Loc.T("Il punteggio salute è praticamente lo stesso.", "The score is practically the same.")
                    : delta < 0
                        ? Loc.T("Il punteggio salute è sceso di", "The score dropped by") + " " + Math.Abs(delta) + " " + Loc.T("punti.", "points.")
                        : Loc.T("Il punteggio salute è salito di", "The score went up by") + " " + delta + " " + Loc.T("punti.", "points."),
                Esito = Parola(Verso(delta, SogliaSalute, true)),
                Fatto = Loc.T("da", "from") + " " + prima.Score + "/100 " + Loc.T("a", "to") + " " + ora + "/100 " +
                        Loc.T("in", "in") + " " + Plurali.Giorni(GiorniTra(prima.Date, ultimo.Date)),
            };
        }

        /// <summary>Tempo di avvio in secondi: mediana di più avvii, adesso contro allora.</summary>
        public static VoceConfronto VoceAvvioSecondi(List<DiarioPoint> diario, string oggi, int giorni)
        {
            if (!MedianeAConfronto(diario, oggi, giorni, p => p.BootSeconds > 0, p => p.BootSeconds,
                    out double prima, out double ora, out int nPrima, out int nOra)) return null;
            double delta = ora - prima;
            // The threshold is 15% of the earlier median, with a floor of 5 s. Example: 60 s
            // before gives a 9 s threshold; 20 s before gives 5 s.
            double soglia = Math.Max(SogliaBootSecondi, prima * 0.15);              // il 15%, minimo 5 s
            return new VoceConfronto
            {
                Chiave = "avvio-secondi",
                Nome = Loc.T("Tempo di accensione", "Boot time"),
                Prima = Secondi(prima),
                Ora = Secondi(ora),
                Delta = Math.Abs(delta) < soglia ? "" : Segno(delta, " s"),
                Verso = Verso(delta, soglia, false),
                DataPrima = DataBreve(DataDiRiferimento(diario, oggi, giorni, p => p.BootSeconds > 0)),
                Serie = Serie(diario, oggi, giorni, p => p.BootSeconds > 0, p => p.BootSeconds),
                Frase = Math.Abs(delta) < soglia
                    ? Loc.T("Il computer impiega lo stesso tempo ad accendersi.", "The computer takes the same time to boot.")
                    : delta > 0
                        ? Loc.T("Il computer impiega", "The computer takes") + " " + Secondi(Math.Abs(delta)) + " " + Loc.T("in più ad accendersi.", "longer to boot.")
                        : Loc.T("Il computer si accende", "The computer boots") + " " + Secondi(Math.Abs(delta)) + " " + Loc.T("più in fretta.", "faster."),
                Esito = Parola(Verso(delta, soglia, false)),
                EMediana = true,
                Fatto = Loc.T("tempo tipico da", "typical time from") + " " + Secondi(prima) + " " + Loc.T("a", "to") + " " + Secondi(ora)
                        + " (" + nPrima + "+" + nOra + " " + Loc.T("misurazioni", "measurements") + ")",
            };
        }

        /// <summary>Programmi che partono all'accensione: differenza del numero, cosa è comparso.</summary>
        public static VoceConfronto VoceAvvioProgrammi(List<DiarioPoint> diario, string oggi, int giorni)
        {
            var ultimo = Ultimo(diario, p => p.StartupCount >= 0);
            var prima = PuntoDiRiferimento(diario, oggi, giorni, p => p.StartupCount >= 0);
            if (ultimo == null || prima == null) return null;

            int delta = ultimo.StartupCount - prima.StartupCount;
            // Names are compared ignoring case, and only the first three new names are kept. Count
            // and names can disagree: one program swapped for another gives delta 0 but still
            // lists one name under "appeared".
            var comparsi = (ultimo.StartupNames ?? new List<string>())
                .Except(prima.StartupNames ?? new List<string>(), System.StringComparer.OrdinalIgnoreCase).Take(3).ToList();

            return new VoceConfronto
            {
                Chiave = "avvio-programmi",
                Nome = Loc.T("Programmi in avvio", "Startup programs"),
                Prima = prima.StartupCount.ToString(),
                Ora = ultimo.StartupCount.ToString(),
                Delta = Math.Abs(delta) < SogliaAvvio ? "" : Segno(delta, ""),
                Verso = Verso(delta, SogliaAvvio, false),
                DataPrima = DataBreve(prima.Date),
                Serie = Serie(diario, oggi, giorni, p => p.StartupCount >= 0, p => p.StartupCount),
                Frase = delta == 0
                    ? Loc.T("All'accensione partono gli stessi programmi di prima.", "The same programs start at boot as before.")
                    : delta > 0
                        ? (delta == 1 ? Loc.T("Parte 1 programma in più all'accensione.", "1 more program starts at boot.")
                                      : Loc.T("Partono", "There are") + " " + delta + " " + Loc.T("programmi in più all'accensione.", "more programs starting at boot."))
                        : (delta == -1 ? Loc.T("Parte 1 programma in meno all'accensione.", "1 fewer program starts at boot.")
                                       : Loc.T("Partono", "There are") + " " + Math.Abs(delta) + " " + Loc.T("programmi in meno all'accensione.", "fewer programs starting at boot.")),
                Esito = Parola(Verso(delta, SogliaAvvio, false)),
                Fatto = Loc.T("da", "from") + " " + prima.StartupCount + " " + Loc.T("a", "to") + " " + ultimo.StartupCount + " " +
                        Loc.T("programmi in", "programs in") + " " + Plurali.Giorni(GiorniTra(prima.Date, ultimo.Date)),
                Dettaglio = comparsi.Count > 0 ? Loc.T("Comparsi:", "Appeared:") + " " + string.Join(", ", comparsi.Select(ultimo.NomeInAvvio)) : "",
            };
        }

        /// <summary>Memoria in uso: mediana di più misurazioni per lato.</summary>
        public static VoceConfronto VoceRam(List<DiarioPoint> diario, string oggi, int giorni)
        {
            if (!MedianeAConfronto(diario, oggi, giorni, p => p.RamPercent >= 0, p => p.RamPercent,
                    out double prima, out double ora, out int nPrima, out int nOra)) return null;
            double delta = ora - prima;
            return new VoceConfronto
            {
                Chiave = "ram",
                Nome = Loc.T("Memoria in uso", "Memory in use"),
                Prima = Percento(prima),
                Ora = Percento(ora),
                Delta = Math.Abs(delta) < SogliaRam ? "" : Segno(delta, "%"),
                Verso = Verso(delta, SogliaRam, false),
                DataPrima = DataBreve(DataDiRiferimento(diario, oggi, giorni, p => p.RamPercent >= 0)),
                Serie = Serie(diario, oggi, giorni, p => p.RamPercent >= 0, p => p.RamPercent),
                Frase = Math.Abs(delta) < SogliaRam
                    ? Loc.T("La memoria in uso è rimasta sui soliti valori.", "Memory in use stayed at the usual levels.")
                    : delta > 0
                        ? Loc.T("La memoria è più occupata di prima:", "More memory is in use than before:") + string.Format(" +{0:0}", Math.Abs(delta)) + Loc.T(" punti.", " points.")
                        : Loc.T("La memoria è più libera di prima:", "More memory is free than before:") + string.Format(" -{0:0}", Math.Abs(delta)) + Loc.T(" punti.", " points."),
                Esito = Parola(Verso(delta, SogliaRam, false)),
                EMediana = true,
                Fatto = Loc.T("valore tipico da", "typical value from") + " " + Percento(prima) + " " + Loc.T("a", "to") + " " + Percento(ora)
                        + " (" + nPrima + "+" + nOra + " " + Loc.T("misurazioni", "measurements") + ")",
            };
        }

        /// <summary>Temperatura del processore: mediana di più misurazioni per lato.</summary>
        public static VoceConfronto VoceTemperatura(List<DiarioPoint> diario, string oggi, int giorni)
        {
            if (!MedianeAConfronto(diario, oggi, giorni, p => p.CpuTemp > 0, p => p.CpuTemp,
                    out double prima, out double ora, out int nPrima, out int nOra)) return null;
            double delta = ora - prima;
            return new VoceConfronto
            {
                Chiave = "temperatura",
                Nome = Loc.T("Temperatura del processore", "Processor temperature"),
                Prima = Gradi(prima),
                Ora = Gradi(ora),
                Delta = Math.Abs(delta) < SogliaTemp ? "" : Segno(delta, " °C"),
                Verso = Verso(delta, SogliaTemp, false),
                DataPrima = DataBreve(DataDiRiferimento(diario, oggi, giorni, p => p.CpuTemp > 0)),
                Serie = Serie(diario, oggi, giorni, p => p.CpuTemp > 0, p => p.CpuTemp),
                Frase = Math.Abs(delta) < SogliaTemp
                    ? Loc.T("Il processore scalda come prima.", "The processor runs as hot as before.")
                    : delta > 0
                        ? Loc.T("Il processore scalda", "The processor runs") + " " + Gradi(Math.Abs(delta)) + " " + Loc.T("in più di prima.", "hotter than before.")
                        : Loc.T("Il processore scalda", "The processor runs") + " " + Gradi(Math.Abs(delta)) + " " + Loc.T("in meno di prima.", "cooler than before."),
                Esito = Parola(Verso(delta, SogliaTemp, false)),
                EMediana = true,
                Fatto = Loc.T("temperatura tipica da", "typical temperature from") + " " + Gradi(prima) + " " + Loc.T("a", "to") + " " + Gradi(ora)
                        + " (" + nPrima + "+" + nOra + " " + Loc.T("misurazioni", "measurements") + ")",
            };
        }

        /// <summary>Programmi installati (App e Funzionalità): i punti di allora e di adesso.</summary>
        public static VoceConfronto VoceProgrammiInstallati(List<DiarioPoint> diario, string oggi, int giorni,
            IReadOnlyList<ProgrammaTolto> tolti = null)
        {
            var ultimo = Ultimo(diario, p => p.InstalledCount >= 0);
            var prima = PuntoDiRiferimento(diario, oggi, giorni, p => p.InstalledCount >= 0);
            if (ultimo == null || prima == null) return null;

            int delta = ultimo.InstalledCount - prima.InstalledCount;
            // I comparsi sono i nuovi programmi segnati nei punti del diario dopo quello di
            // riferimento; quelli che poi sono stati tolti lo dicono accanto al nome.
            var comparsi = (diario ?? new List<DiarioPoint>())
                .Where(p => string.CompareOrdinal(p.Date, prima.Date) > 0 && p.NewPrograms != null)
                .SelectMany(p => p.NewPrograms)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(System.StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            // A name is matched against the removed list after trimming and ignoring case. A null
            // removed list means nothing gets the label.
            comparsi = comparsi.Select(n => (tolti ?? new List<ProgrammaTolto>()).Any(t =>
                    string.Equals((t.Nome ?? "").Trim(), n.Trim(), System.StringComparison.OrdinalIgnoreCase))
                ? Loc.T("{0} (poi tolto)", "{0} (removed later)", n) : n).ToList();

            return new VoceConfronto
            {
                Chiave = "programmi",
                Nome = Loc.T("Programmi installati (senza le app dello Store)", "Installed programs (without Store apps)"),
                Prima = prima.InstalledCount.ToString(),
                Ora = ultimo.InstalledCount.ToString(),
                Delta = Math.Abs(delta) < SogliaInstallati ? "" : Segno(delta, ""),
                DataPrima = DataBreve(prima.Date),
                Serie = Serie(diario, oggi, giorni, p => p.InstalledCount >= 0, p => p.InstalledCount),
                Frase = delta == 0
                    ? (comparsi.Count > 0
                        ? Loc.T("Lo stesso numero di programmi di prima.", "The same number of programs as before.")
                        : Loc.T("Nessun programma installato o tolto.", "You have not installed or removed any programs."))
                    : delta > 0
                        ? (delta == 1 ? Loc.T("Installato 1 programma.", "You installed 1 program.")
                                      : Loc.T("Installati", "You installed") + " " + delta + " " + Loc.T("programmi.", "programs."))
                        : (delta == -1 ? Loc.T("Tolto 1 programma.", "You removed 1 program.")
                                       : Loc.T("Tolti", "You removed") + " " + Math.Abs(delta) + " " + Loc.T("programmi.", "programs.")),
                // Installare o togliere programmi non è né bene né male: niente verso colorato.
                Esito = delta == 0 ? Parola("uguale") : Loc.T("normale", "normal"),
                Verso = "uguale",
                Fatto = Loc.T("da", "from") + " " + prima.InstalledCount + " " + Loc.T("a", "to") + " " + ultimo.InstalledCount + " " +
                        Loc.T("programmi in", "programs in") + " " + Plurali.Giorni(GiorniTra(prima.Date, ultimo.Date)),
                Dettaglio = comparsi.Count > 0 ? Loc.T("Comparsi:", "Appeared:") + " " + string.Join(", ", comparsi) : "",
            };
        }

        // ----------------- verdetto in italiano semplice -----------------

        /// <summary>
        /// Conta le voci peggiorate e quelle migliorate e scrive la frase in cima, in italiano
        /// semplice. Si capisce subito che il computer va meglio, peggio o è uguale.
        /// </summary>
        static void ScriviVerdetto(ConfrontoReport report, int giorni)
        {
            // Any number of days other than 1 or 7 is rounded to the nearest of the three labels.
            // For example, 3 days reads "a week ago" and 14 reads "a month ago".
            string quand = giorni <= 1 ? Loc.T("ieri", "yesterday") : giorni <= 7 ? Loc.T("una settimana fa", "a week ago") : Loc.T("un mese fa", "a month ago");

            if (report.Voci.Count == 0)
            {
                report.Verso = "muto";
                report.Titolo = Loc.T("Storia non ancora sufficiente", "Not enough history yet");
                report.Testo = Loc.T("Per dire se il computer va meglio o peggio servono misure di allora e di adesso. Il diario ne raccoglie una al giorno: mancano ancora alcuni giorni.",
                    "Telling whether the computer is doing better or worse takes measurements from then and from now. The history collects one a day: a few more days are needed.");
                return;
            }

            int peggio = report.Voci.Count(v => v.Verso == "peggio");
            int meglio = report.Voci.Count(v => v.Verso == "meglio");
            if (peggio == 0 && meglio == 0)
            {
                // Anche le misure dentro le soglie possono essersi mosse (es. temperatura 40→47):
                // la tabella non deve contraddire il "niente da fare", ecco la frase giusta.
                bool oscillazioni = report.Voci.Any(v => v.Verso == "uguale" && !string.IsNullOrEmpty(v.Delta));
                report.Verso = "uguale";
                report.Titolo = Loc.T("Il computer sta come {0}", "Your computer is doing the same as {0}", quand);
                report.Testo = Loc.T("Rispetto a", "Compared to") + " " + quand + " " + (oscillazioni
                    ? Loc.T("i numeri misurati sono gli stessi, a parte piccole oscillazioni normali (in tabella). Niente da fare.", "the measured numbers are the same, apart from small normal changes (in the table). Nothing to do.")
                    : Loc.T("i numeri misurati sono gli stessi. Niente da fare.", "the measured numbers are the same. Nothing to do."));
                return;
            }

            // The list names only the worse entries whenever there are any, including the tied
            // case. In the "better" branch peggio is 0, so the better entries are named there.
            string elenco = Elenca(report.Voci, peggio > 0 ? "peggio" : "meglio");
            // A tie with both counts above zero falls through to "misto". The numbers decide the
            // headline and the table gives the detail.
            if (peggio > meglio)
            {
                report.Verso = "peggio";
                report.Titolo = Loc.T("Qualcosa è peggiorato rispetto a {0}", "Something has gotten worse compared to {0}", quand);
                report.Testo = Loc.T("Rispetto a", "Compared to") + " " + quand + " " + Loc.T("i numeri sono peggiorati qui:", "the numbers got worse here:") + " " + elenco + ". " + Loc.T("Nella tabella qui sotto ci sono i valori misurati, riga per riga.", "The table below shows the measured values, row by row.");
            }
            else if (meglio > peggio)
            {
                report.Verso = "meglio";
                report.Titolo = Loc.T("Il computer va meglio di {0}", "Your computer is doing better than {0}", quand);
                report.Testo = Loc.T("Rispetto a", "Compared to") + " " + quand + " " + Loc.T("i numeri sono migliorati qui:", "the numbers improved here:") + " " + elenco + ".";
            }
            else
            {
                report.Verso = "misto";
                report.Titolo = Loc.T("Rispetto a {0}: qualcosa è migliorato, qualcosa no", "Compared to {0}: some things better, some worse", quand);
                report.Testo = Loc.T("Rispetto a", "Compared to") + " " + quand + " " + Loc.T("i cambiamenti vanno in tutte e due le direzioni: nella tabella qui sotto ogni riga mostra i valori misurati.",
                    "the changes go both ways: each row in the table below shows the measured values.");
            }
        }

        /// <summary>I nomi delle voci nell'ordine della tabella (al massimo tre), tutti minuscoli e separati da virgola.</summary>
        static string Elenca(List<VoceConfronto> voci, string verso)
        {
            // Names are made lower case so they can sit in the middle of a sentence. At most three
            // are shown, in the order the entries were added.
            var nomi = voci.Where(v => v.Verso == verso).Select(v => v.Nome.ToLowerInvariant()).Take(3).ToList();
            return string.Join(", ", nomi);
        }

        // ----------------- giorni osservati e storico -----------------

        /// <summary>
        /// Da quanti giorni BraleTra osserva questo computer: dalla prima fotografia del diario
        /// a oggi. Zero se il diario è vuoto. Serve a spiegare perché, soprattutto all'inizio, i
        /// confronti mancano: niente misure sufficienti da paragonare.
        /// </summary>
        public static int GiorniOsservati(List<DiarioPoint> diario, List<HealthPoint> salute)
        {
            Estremi(diario, salute, out DateTime? prima, out DateTime? ultima);
            if (prima == null || ultima == null) return 0;
            // The span counts both ends, so first and last readings on the same day give 1.
            // Rounding absorbs time-of-day parts; the Max keeps the result at 1 or more.
            int giorni = (int)Math.Round((ultima.Value.Date - prima.Value.Date).TotalDays) + 1;
            return Math.Max(1, giorni);
        }

        /// <summary>
        /// Quante fotografie ci sono nel diario: il maggiore tra il numero di righe del diario
        /// eventi e quello del diario salute.
        /// </summary>
        public static int FotografieRaccolte(List<DiarioPoint> diario, List<HealthPoint> salute)
        {
            int daEventi = (diario ?? new List<DiarioPoint>()).Count;
            int daSalute = (salute ?? new List<HealthPoint>()).Count;
            return Math.Max(daEventi, daSalute);
        }

        static void Estremi(List<DiarioPoint> diario, List<HealthPoint> salute, out DateTime? prima, out DateTime? ultima)
        {
            prima = null;
            ultima = null;
            foreach (var p in diario ?? new List<DiarioPoint>())
            {
                // Unparseable or null entries are skipped, so the extremes come only from readable
                // dates.
                if (p == null || !DateTime.TryParse(p.Date, out DateTime d)) continue;
                if (prima == null || d < prima.Value) prima = d;
                if (ultima == null || d > ultima.Value) ultima = d;
            }
            foreach (var p in salute ?? new List<HealthPoint>())
            {
                if (p == null || !DateTime.TryParse(p.Date, out DateTime d)) continue;
                if (prima == null || d < prima.Value) prima = d;
                if (ultima == null || d > ultima.Value) ultima = d;
            }
        }

        /// <summary>
        /// In quanti GIORNI DIVERSI c'è almeno una misurazione (diario o salute). Conta giorni
        /// e non righe: due storici non vanno sommati per capire "quanti giorni ho".
        /// </summary>
        public static int GiorniConUnaMisura(IEnumerable<DiarioPoint> diario, IEnumerable<HealthPoint> salute)
        {
            var giorni = new HashSet<DateTime>();
            var cu = System.Globalization.CultureInfo.InvariantCulture;
            foreach (var d in diario ?? Enumerable.Empty<DiarioPoint>())
                if (d != null && DateTime.TryParse(d.Date, cu, System.Globalization.DateTimeStyles.None, out DateTime g))
                    giorni.Add(g.Date);
            foreach (var s in salute ?? Enumerable.Empty<HealthPoint>())
                if (s != null && DateTime.TryParse(s.Date, cu, System.Globalization.DateTimeStyles.None, out DateTime g))
                    giorni.Add(g.Date);
            return giorni.Count;
        }

        /// <summary>
        /// La riga di stato sulle misurazioni raccolte: da quanti giorni si osserva il computer
        /// e, se mancano dei giorni, in quanti di questi c'è almeno una misura.
        /// </summary>
        public static string NotaStorico(List<DiarioPoint> diario, List<HealthPoint> salute,
            bool ciSonoConfronti = true)
        {
            int giorni = GiorniOsservati(diario, salute);
            int conMisura = GiorniConUnaMisura(diario, salute);

            // Se ogni giorno ha una misura basta l'arco; altrimenti si dicono entrambi i numeri.
            string fraseStorico = conMisura >= giorni
                ? Loc.T("Diario di", "History:") + " " + giorni + " " + (giorni == 1 ? Loc.T("giorno", "day") : Loc.T("giorni", "days"))
                : Loc.T("Diario:", "History:") + " " + (conMisura == 1 ? Loc.T("1 giorno con una misura in un arco di {0} giorni", "1 day with a measurement over a span of {0} days", giorni)
                    : Loc.T("{0} giorni con una misura in un arco di {1} giorni", "{0} days with a measurement over a span of {1} days", conMisura, giorni));

            // With no comparisons shown, the note explains how readings are collected instead of
            // why entries are missing.
            if (!ciSonoConfronti)
                return fraseStorico + ". " + Loc.T("Le misure si registrano solo nei giorni in cui BraleTra viene aperto. Il diario resta su questo computer.",
                    "Measurements are recorded only on the days BraleTra is opened. The history stays on this computer.");

            // After 30 days of observation the note says every comparison rests on real readings.
            // Before that, it explains why some entries may not appear yet.
            if (giorni >= MeseScorso)
                return fraseStorico + Loc.T(": i confronti qui sopra si appoggiano tutti a misure vere di questo computer.",
                    ". Every comparison above rests on real measurements from this computer.");

            return fraseStorico + ". " + Loc.T("Le voci che ancora non hanno abbastanza misure non compaiono: si aggiungono da sole man mano che il diario cresce. Il diario resta su questo computer.",
                "Entries that don't have enough measurements yet aren't shown: they appear on their own as the history grows. The history stays on this computer.");
        }

        // ----------------- punti di riferimento -----------------

        /// <summary>
        /// Sceglie il punto del diario più adatto a stare "giorni giorni fa": tra quelli che
        /// hanno la misura e distano da oggi almeno DistanzaMinima e al massimo il doppio del
        /// bersaglio, quello più vicino al bersaglio. Se non ce n'è nessuno, null e la voce
        /// resta muta.
        /// </summary>
        public static DiarioPoint PuntoDiRiferimento(List<DiarioPoint> diario, string oggi, int giorni, Func<DiarioPoint, bool> valido)
        {
            if (diario == null) return null;
            int distanzaMinima = DistanzaMinima(giorni);
            // Points older than twice the target are rejected, so a month comparison never reaches
            // back past 60 days.
            int distanzaMassima = giorni * 2;
            DiarioPoint migliore = null;
            int migliorScarto = int.MaxValue;
            foreach (var p in diario)
            {
                if (!valido(p)) continue;
                int g = GiorniTra(p.Date, oggi);
                // Dates that can't be parsed count as 0 days from today, so they always fall short
                // of the minimum distance and are skipped.
                if (g < distanzaMinima || g > distanzaMassima) continue;
                int scarto = Math.Abs(g - giorni);
                // The comparison is strict, so on a tie the earlier point in the list wins. With 7
                // as the target, a point 6 days old and one 8 days old are equally close;
                // whichever comes first in the list is kept.
                if (scarto < migliorScarto) { migliorScarto = scarto; migliore = p; }
            }
            return migliore;
        }

        /// <summary>Distanza minima (in giorni) per accettare un punto di riferimento: 1 per il confronto di ieri, il 60% del bersaglio per gli altri, e mai sotto i 3 giorni.</summary>
        public static int DistanzaMinima(int giorni)
        {
            // Yesterday's comparison accepts a point that is exactly one day old. Together with
            // the maximum of giorni * 2, this means 1 or 2 days back.
            if (giorni <= 1) return Ieri;
            // The minimum distance is 60% of the target rounded up, never below 3 days. Examples:
            // 7 → ceil(4.2) = 5, and 30 → 18. For targets of 2 to 4 days the floor of 3 wins.
            return Math.Max(3, (int)Math.Ceiling(giorni * 0.6));
        }

        /// <summary>
        /// Le mediane delle misure "adesso" (ultimi 3 o 5 giorni) e "allora" (attorno al
        /// bersaglio, stessa larghezza): per i tempi variabili una singola misura mente.
        /// Servono almeno 6 misure valide in tutto e almeno 3 per ciascun lato.
        /// </summary>
        public static bool MedianeAConfronto(List<DiarioPoint> diario, string oggi, int giorni, Func<DiarioPoint, bool> valido, Func<DiarioPoint, double> misura,
            out double medianaPrima, out double medianaOra, out int nPrima, out int nOra)
        {
            medianaPrima = 0;
            medianaOra = 0;
            nPrima = 0;
            nOra = 0;
            if (diario == null) return false;
            // The window half-width is 3 days for the yesterday and week comparisons and 5 days
            // for the month comparison. MisurePerLato and DataDiRiferimento use the same rule, so
            // the counts and dates they report match what was compared here.
            int raggio = giorni <= 7 ? 3 : 5;                       // "negli ultimi 3 giorni" / "negli ultimi 5 giorni"
            int distanza = giorni;
            var punti = diario.Where(p => valido(p)).ToList();
            // At least six valid points overall are needed before the windows are looked at. Each
            // side then still needs MisureMinime (3) of its own, so six points that all fall in
            // one window still give no comparison.
            if (punti.Count < 6) return false;                      // troppo pochi in tutto: niente confronto

            var adesso = punti.Where(p => GiorniTra(p.Date, oggi) <= raggio).Select(misura).ToList();
            // The "then" window is centred on the target distance, giorni ± raggio. Example:
            // giorni = 30 and raggio = 5 accept points 25 to 35 days old. Points inside the "now"
            // window never count as "then", so short targets keep the two sides apart.
            var allora = punti.Where(p => { int g = GiorniTra(p.Date, oggi); return g > raggio && g >= distanza - raggio && g <= distanza + raggio; }).Select(misura).ToList();
            if (adesso.Count < MisureMinime || allora.Count < MisureMinime) return false;

            medianaOra = MeccanicoService.Mediana(adesso);
            medianaPrima = MeccanicoService.Mediana(allora);
            nOra = adesso.Count;
            nPrima = allora.Count;
            return true;
        }

        /// <summary>Quante misure valide ci sono da ciascun lato (adesso e attorno al bersaglio).</summary>
        public static void MisurePerLato(List<DiarioPoint> diario, string oggi, int giorni, Func<DiarioPoint, bool> valido,
            out int nAdesso, out int nAllora)
        {
            nAdesso = 0;
            nAllora = 0;
            if (diario == null) return;
            int raggio = giorni <= 7 ? 3 : 5;
            foreach (var p in diario)
            {
                if (p == null || !valido(p)) continue;
                int g = GiorniTra(p.Date, oggi);
                // A point in the "now" window never counts on the "then" side, even with short
                // targets (yesterday: 0–3 and 4).
                if (g <= raggio) nAdesso++;
                if (g > raggio && g >= giorni - raggio && g <= giorni + raggio) nAllora++;
            }
        }

        /// <summary>
        /// L'ultima data con misure, così come è scritta nel diario. Stringa vuota se il
        /// diario non ha nessuna data.
        /// </summary>
        public static string UltimoGiorno(List<DiarioPoint> diario, List<HealthPoint> salute)
        {
            return UltimaData(diario, salute) ?? "";
        }

        /// <summary>Il mini-grafico: i valori validi del diario entro la finestra; vuoto se sono meno di PuntiMinimiSerie.</summary>
        public static List<double> Serie(List<DiarioPoint> diario, string oggi, int giorni, Func<DiarioPoint, bool> valido, Func<DiarioPoint, double> misura)
        {
            // The mini-chart covers the whole target span back from today, in history order. Fewer
            // than PuntiMinimiSerie values give an empty list, so no chart is drawn.
            var valori = (diario ?? new List<DiarioPoint>()).Where(p => valido(p) && GiorniTra(p.Date, oggi) <= giorni)
                .Select(misura).ToList();
            if (valori.Count < PuntiMinimiSerie) return new List<double>();
            return valori;
        }

        // ----------------- la parola dell'esito e le date -----------------

        /// <summary>La parola dell'esito: peggiorato, migliorato o uguale.</summary>
        public static string Parola(string verso) => verso == "peggio" ? Loc.T("peggiorato", "worse")
                                    : verso == "meglio" ? Loc.T("migliorato", "better") : Loc.T("uguale", "same");

        /// <summary>Una data così: "18 lug".</summary>
        public static string DataBreve(string data)
        {
            // An empty or unreadable date gives "", so no date is shown.
            if (string.IsNullOrWhiteSpace(data) || !DateTime.TryParse(data, out DateTime d)) return "";
            return d.Day + " " + MeseBreve(d.Month);
        }

        static string MeseBreve(int mese)
        {
            switch (mese)
            {
                case 1: return Loc.T("gen", "Jan");
                case 2: return Loc.T("feb", "Feb");
                case 3: return Loc.T("mar", "Mar");
                case 4: return Loc.T("apr", "Apr");
                case 5: return Loc.T("mag", "May");
                case 6: return Loc.T("giu", "Jun");
                case 7: return Loc.T("lug", "Jul");
                case 8: return Loc.T("ago", "Aug");
                case 9: return Loc.T("set", "Sep");
                case 10: return Loc.T("ott", "Oct");
                case 11: return Loc.T("nov", "Nov");
                // Any month outside 1 to 11 ends up as December. DateTime.Month is always 1 to 12.
                default: return Loc.T("dic", "Dec");
            }
        }

        /// <summary>
        /// La data da mostrare per un confronto di mediane: quella centrale tra le misure
        /// valide attorno al bersaglio. Stringa vuota se non ce ne sono.
        /// </summary>
        static string DataDiRiferimento(List<DiarioPoint> diario, string oggi, int giorni, Func<DiarioPoint, bool> valido)
        {
            int raggio = giorni <= 7 ? 3 : 5;
            var date = (diario ?? new List<DiarioPoint>())
                .Where(p => valido(p) && GiorniTra(p.Date, oggi) > raggio && GiorniTra(p.Date, oggi) >= giorni - raggio && GiorniTra(p.Date, oggi) <= giorni + raggio)
                .Select(p => p.Date).ToList();
            if (date.Count == 0) return "";
            // Picks the middle entry in list order, not a computed middle date: with dates A, B,
            // C, D it returns C (4 / 2 = 2). When the list is empty the method returns "" before
            // indexing.
            return date[date.Count / 2];
        }

        // ----------------- regole piccole -----------------

        /// <summary>
        /// Se la differenza (adesso − prima) supera la soglia in su o in giù si dice il verso,
        /// altrimenti "uguale". piùÈMeglio = un valore "alto è buono" (spazio, salute);
        /// falso = "basso è buono" (avvio, memoria, temperatura).
        /// </summary>
        static string Verso(double delta, double soglia, bool piuEMeglio)
        {
            // A change exactly equal to the threshold already counts as a change, not "same".
            if (Math.Abs(delta) < soglia) return "uguale";
            bool salito = delta > 0;
            // Without a change the result is "uguale" whatever the direction rule, so the sign
            // only matters above the threshold.
            return salito == piuEMeglio ? "meglio" : "peggio";
        }

        static void AggiungiSeNonNulla(List<VoceConfronto> voci, VoceConfronto v)
        {
            if (v != null) voci.Add(v);
        }

        /// <summary>La più recente tra l'ultima data del diario eventi e l'ultima del diario salute.</summary>
        static string UltimaData(List<DiarioPoint> diario, List<HealthPoint> salute)
        {
            // Only the last entry of each list is read, so both histories must be kept in date
            // order. Ultimo and VoceSalute rely on the same ordering.
            string dEv = diario != null && diario.Count > 0 ? diario[diario.Count - 1].Date : null;
            string dSa = salute != null && salute.Count > 0 ? salute[salute.Count - 1].Date : null;
            if (dEv == null) return dSa;
            if (dSa == null) return dEv;
            // Date nel formato invariante "yyyy-MM-dd": il confronto alfabetico coincide con quello cronologico.
            return string.CompareOrdinal(dEv, dSa) >= 0 ? dEv : dSa;
        }

        static DiarioPoint Ultimo(List<DiarioPoint> diario, Func<DiarioPoint, bool> valido)
        {
            if (diario == null) return null;
            // Searches from the end for the latest point that has this reading. A later point
            // without the reading does not hide an earlier valid one.
            for (int i = diario.Count - 1; i >= 0; i--)
                if (valido(diario[i])) return diario[i];
            return null;
        }

        /// <summary>Giorni di calendario tra due date "yyyy-MM-dd" (valore assoluto).</summary>
        static int GiorniTra(string da, string a)
        {
            // Any unparseable date makes the distance 0. Callers that filter with "<= raggio" or
            // "<= giorni" therefore treat such a point as belonging to today.
            if (DateTime.TryParse(da, out DateTime d1) && DateTime.TryParse(a, out DateTime d2))
                return (int)Math.Abs((d2.Date - d1.Date).TotalDays);
            return 0;
        }

        // ---- formattazione leggibile ----

        static string Gb(double v) => TestiVitali.Gb(v);

        static string Percento(double v) => $"{v:0}%";

        static string Gradi(double v) => $"{v:0} °C";

        static string Secondi(double v) => $"{v:0} s";

        /// <summary>Segno + o − davanti al numero (con l'unità), per il riquadro Delta.</summary>
        static string Segno(double v, string unita) => (v > 0 ? "+" : "-") + $"{Math.Abs(v):0.#}{unita}";

        /// <summary>Segno di una variazione di spazio: "+12,3 GB" / "-4,0 GB".</summary>
        static string SegnoGb(double v) => (v > 0 ? "+" : "-") + Gb(Math.Abs(v));
    }
}
