using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello
{
    /// <summary>
    /// IL MOTORE DEGLI ANDAMENTI. NON LEGGE E NON SCRIVE NULLA SU DISCO: GUARDA IL
    /// DIARIO DEI GIORNI E DICE COSA È CAMBIATO FRA L'INIZIO E LA FINE DEL PERIODO.
    ///
    /// LE MEDIE SONO MEDIANE DEI GIORNI, E I NOMI DEI PROGRAMMI VENGONO DALLE AREE
    /// DEL DIARIO (avvio.programmi, programmi.nuovi).
    /// </summary>
    internal static class MotoreAndamenti
    {
        /// <summary>DI QUANTO DEVE CRESCERE L'AVVIO, IN SECONDI E IN FRAZIONE, PER PARLARNE.</summary>
        private const double AvvioSecondiInPiu   = 8;
        /// <summary>
        /// BOTH THRESHOLDS MUST BE MET. FROM 20 S TO 28 S IS +8 S AND +40%, SO IT IS REPORTED. FROM
        /// 40 S TO 48 S IS ONLY +20%, SO IT IS NOT.
        /// </summary>
        private const double AvvioFrazioneInPiu  = 0.25;
        private const double SpazioGbInMeno      = 3;

        /// <summary>CON MENO GIORNI DI COSÌ NON MI FIDO DEI DATI.</summary>
        private const int GiorniMinimi           = 7;

        /// <summary>GLI ANDAMENTI TROVATI; VUOTO SE IL DIARIO È TROPPO BREVE.</summary>
        public static List<Andamento> Trova(IReadOnlyList<GiornoDiario> diario)
        {
            var Risultato = new List<Andamento>();
            if (diario == null) return Risultato;

            // IN ORDINE CRONOLOGICO.
            var Giorni = diario.Where(G => G != null && !string.IsNullOrEmpty(G.Data))
                               .OrderBy(G => G.Data, StringComparer.Ordinal)
                               .ToList();
            if (Giorni.Count < GiorniMinimi) return Risultato;

            var AvvioTagliato = AvvioAffollato(Giorni);
            if (AvvioTagliato != null) Risultato.Add(AvvioTagliato);
            var SpazioTagliato = SpazioNelleInstallazioni(Giorni);
            if (SpazioTagliato != null) Risultato.Add(SpazioTagliato);
            return Risultato;
        }

        /// <summary>
        /// L'AVVIO RALLENTATO DA UN PROGRAMMA IN PIÙ. SERVONO PROGRAMMI E TEMPO: SENZA
        /// UNO DEI DUE NON DICO NULLA.
        /// </summary>
        private static Andamento AvvioAffollato(List<GiornoDiario> giorni)
        {
            var Con = giorni.Where(static G => G.AvvioSecondi >= 0).ToList();
            if (Con.Count < GiorniMinimi) return null;
            // "BEFORE" IS THE FIRST THIRD AND "AFTER" THE LAST QUARTER, WITH AT LEAST ONE DAY
            // EACH. WITH 12 DAYS, THAT IS DAYS 1-4 AGAINST DAYS 10-12.
            double KPrima  = Mediana(Con.Take(Math.Max(1, Con.Count / 3)).Select(static G => G.AvvioSecondi));
            double KDopo   = Mediana(Con.Skip(Con.Count - Math.Max(1, Con.Count / 4)).Select(static G => G.AvvioSecondi));
            double KPiuLenta = KDopo - KPrima;
            // SERVE UNA CRESCITA SIA ASSOLUTA SIA IN PROPORZIONE.
            if (KPiuLenta < AvvioSecondiInPiu || KPrima <= 0 || KPiuLenta / KPrima < AvvioFrazioneInPiu)
                return null;

            // IL PRIMO PROGRAMMA DELL'ULTIMO GIORNO CHE ALL'INIZIO NON PARTIVA.
            var Iniziali = new HashSet<string>(Con.Take(Math.Max(1, Con.Count / 3)).SelectMany(G => Puliti(G.ProgrammiAvvio)),
                                               StringComparer.OrdinalIgnoreCase);
            var Ultimo = Puliti(Con[Con.Count - 1].ProgrammiAvvio);
            // ONLY THE FIRST NEW NAME IN THE LAST DAY'S LIST ORDER IS BLAMED, EVEN IF SEVERAL ARE
            // NEW.
            string Colpevole = Ultimo.FirstOrDefault(N => !Iniziali.Contains(N));
            if (Colpevole == null) return null;
            // COUNTS FROM THE FIRST DAY THE NAME APPEARS ANYWHERE IN CON TO THE LAST DAY. IF THE
            // DATES CANNOT BE PARSED, THIS IS ZERO AND NOTHING IS REPORTED.
            int GiorniDaAllora = GiorniDaCheCompare(Con, Colpevole);
            if (GiorniDaAllora <= 0) return null;

            var card = new Andamento();
            card.Chiave = "avvio-affollato-nome";
            card.Aree   = new[] { "cambiato", "avvio", "lentezza", "velocizza" };
            card.Giorni = GiorniDaAllora;
            card.Nome   = Colpevole;
            card.Cura   = "avvio-leggero";
            card.Frase  = Loc.T(
                "L'accensione è più lenta da {0}, ed è da quando è entrato \"{1}\" fra i programmi che partono da soli. " +
                "Prima ci metteva circa {2}, adesso {3}. Togliere \"{1}\" dall'avvio è la prima cosa da provare: " +
                "resta installato, solo non parte più da solo.",
                "The startup has been slower for {0}, ever since \"{1}\" appeared among the programs that start on their own. " +
                "It used to take about {2}, now {3}. Removing \"{1}\" from startup is the first thing to try: it stays installed, " +
                "it just no longer starts on its own.",
                Numeri.Giorni(GiorniDaAllora), Colpevole, Numeri.Secondi(KPrima), Numeri.Secondi(KDopo));
            return card;
        }

        /// <summary>LO SPAZIO SPARITO DAL DISCO DA QUANDO È COMPARSO UN PROGRAMMA NUOVO (PROGRAMMI.NUOVI).</summary>
        private static Andamento SpazioNelleInstallazioni(List<GiornoDiario> giorni)
        {
            var Con = giorni.Where(static G => G.SpazioLiberoGb >= 0).ToList();
            if (Con.Count < GiorniMinimi) return null;
            double Prima   = Mediana(Con.Take(Math.Max(1, Con.Count / 3)).Select(static G => G.SpazioLiberoGb));
            double Dopo    = Mediana(Con.Skip(Con.Count - Math.Max(1, Con.Count / 4)).Select(static G => G.SpazioLiberoGb));
            if (Prima - Dopo < SpazioGbInMeno) return null;

            // IL PRIMO GIORNO CHE SEGNA UN PROGRAMMA NUOVO.
            var PrimoConElenco = giorni.FirstOrDefault(G => Puliti(G.ProgrammiNuovi).Count > 0);
            if (PrimoConElenco == null) return null;
            // ONLY THE FIRST NAME OF THAT DAY IS SHOWN. THE LIST IS NON-EMPTY HERE BECAUSE OF THE
            // CHECK ABOVE.
            string Nome = Puliti(PrimoConElenco.ProgrammiNuovi).First();
            // THE END DATE IS THE LAST DAY OF THE FULL DIARY, NOT THE LAST DAY WITH A SPACE
            // READING.
            int GiorniDaAllora = GiorniFra(PrimoConElenco.Data, giorni[giorni.Count - 1].Data);
            if (GiorniDaAllora <= 0) return null;

            var card = new Andamento();
            card.Chiave = "spazio-installazioni";
            card.Aree   = new[] { "cambiato", "spazio", "pulizia" };
            card.Giorni = GiorniDaAllora;
            card.Nome   = Nome;
            card.Cura   = "file-grandi";
            card.Frase  = Loc.T(
                "Lo spazio non è sparito da solo: il disco è passato da circa {0} liberi a {1} in {2}, ed è da " +
                "quando è stato installato \"{3}\". Se ti serve spazio, è lì che conviene guardare per primo.",
                "The space didn't vanish on its own: the drive went from about {0} free to {1} in {2}, and it's since \"{3}\" was " +
                "installed. If you need space, that is the first place worth looking.",
                Numeri.Gb(Prima), Numeri.Gb(Dopo), Numeri.Giorni(GiorniDaAllora), Nome);
            return card;
        }

        /// <summary>DA QUANTI GIORNI IL PROGRAMMA COMPARE NELL'AVVIO, O ZERO.</summary>
        private static int GiorniDaCheCompare(List<GiornoDiario> conAvvio, string nome)
        {
            string Oggi = conAvvio[conAvvio.Count - 1].Data;
            foreach (var Giorno in conAvvio)
                if (Puliti(Giorno.ProgrammiAvvio).Any(N => string.Equals(N, nome, StringComparison.OrdinalIgnoreCase)))
                    return GiorniFra(Giorno.Data, Oggi);
            return 0;
        }

        /// <summary>I GIORNI CHE PASSANO TRA LE DUE DATE, O ZERO SE NON SONO LEGGIBILI.</summary>
        private static int GiorniFra(string da, string a)
        {
            if (DateTime.TryParse(da, out var Da) && DateTime.TryParse(a, out var Oggi))
                return Math.Max(0, (int)Math.Round((Oggi - Da).TotalDays));
            return 0;
        }

        /// <summary>I NOMI SENZA SPAZI, SENZA VUOTI E SENZA DOPPIONI.</summary>
        private static List<string> Puliti(List<string> nomi)
        {
            var Risultato = new List<string>();
            if (nomi == null) return Risultato;
            foreach (var NomeGrezzo in nomi)
            {
                var N = (NomeGrezzo ?? "").Trim();
                // DUPLICATES ARE FOUND IGNORING CASE. THE FIRST SPELLING AND THE ORIGINAL ORDER
                // ARE KEPT, AND CALLERS RELY ON THAT ORDER.
                if (N.Length != 0 &&
                    !Risultato.Any(X => string.Equals(X, N, StringComparison.OrdinalIgnoreCase)))
                    Risultato.Add(N);
            }
            return Risultato;
        }

        /// <summary>LA MEDIANA DEI VALORI VALIDI (NON NEGATIVI), O -1 SE NON CE NE SONO.</summary>
        private static double Mediana(IEnumerable<double> valori)
        {
            var Ordinati = valori.Where(X => X >= 0).OrderBy(X => X).ToList();
            if (Ordinati.Count == 0) return -1;
            int Indice = Ordinati.Count / 2;
            // FOR AN EVEN COUNT, THIS AVERAGES THE TWO MIDDLE VALUES: 10, 12, 14, 30 GIVES 13.
            return Ordinati.Count % 2 != 1 ? (Ordinati[Indice - 1] + Ordinati[Indice]) / 2.0 : Ordinati[Indice];
        }
    }

    /// <summary>
    /// IL MOTORE DELLA DIAGNOSI. NON LEGGE E NON SCRIVE NULLA: PRENDE LA BASE DI
    /// CONOSCENZA E I SEGNALI MISURATI, E DICE QUALI CAUSE REGGONO.
    ///
    /// UNA CAUSA CONFERMATA DA ALTRE (RINFORZI) GUADAGNA FIDUCIA, FINO A UN MASSIMO.
    /// </summary>
    public static class MotoreDiagnosi
    {
        /// <summary>QUANTA FIDUCIA AGGIUNGE OGNI RINFORZO.</summary>
        private const double PassoRinforzo  = 0.1;
        private const double FiduciaMassima = 0.97;

        /// <summary>
        /// AN EMPTY AREA MEANS EVERY RULE IS IN SCOPE.
        /// </summary>
        public static Diagnosi Valuta(StatoPc stato) => Valuta(stato, "");

        /// <summary>
        /// RAGIONA SOLO SULLE REGOLE DELL'AREA INDICATA; CON AREA VUOTA, SU TUTTE.
        /// </summary>
        public static Diagnosi Valuta(StatoPc stato, string area)
        {
            var Risultato = new Diagnosi();
            if (stato == null) return Risultato;
            Risultato.SegnaliLetti = stato.QuantiMisurati;
            // RESULTS ARE KEYED BY RULE KEY. A LATER RULE WITH THE SAME KEY REPLACES AN EARLIER
            // ONE.
            var Trovate = new Dictionary<string, Causa>(StringComparer.Ordinal);
            var NonMisurate = new List<string>();            // AREE CHE SERVIREBBERO E NON SI SONO POTUTE MISURARE
            var Guardate = new List<string>();

            foreach (var Regola in BaseConoscenza.Regole)
            {
                if (!InScopo(Regola, area)) continue;

                string Mancante = PrimoSegnaleMancante(Regola, stato);
                if (Mancante != null)
                {
                    // A WARNING IS ADDED ONLY FOR SIGNALS THAT HAVE A READABLE NAME AND ARE NOT
                    // NATURALLY ABSENT. DUPLICATES ARE SKIPPED BY COMPARING THE TRANSLATED TEXT.
                    if (!NonEUnaLetturaMancata(Mancante, stato) && NomiAree.TryGetValue(Mancante, out var NomeArea) && !NonMisurate.Contains(NomeArea()))
                        NonMisurate.Add(NomeArea());
                    continue;
                }

                // AREAS ARE MARKED AS LOOKED AT BEFORE SCORING, SO A RULE THAT SCORES ZERO OR
                // THROWS STILL COUNTS AS LOOKED AT.
                foreach (string Richiesto in Regola.Servono)
                    if (NomiAree.TryGetValue(Richiesto, out var NomeArea) && !Guardate.Contains(NomeArea()))
                        Guardate.Add(NomeArea());

                double Punteggio;
                try { Punteggio = Regola.Forza(stato); } catch (Exception) { continue; }   // UNA REGOLA ROTTA NON DEVE FERMARE LE ALTRE

                if (Punteggio <= 0) continue;
                // THIS CAP KEEPS A SINGLE RULE BELOW CERTAINTY BEFORE ANY REINFORCEMENT IS ADDED.
                if (Punteggio > FiduciaMassima) Punteggio = FiduciaMassima;

                string Cosa; try { Cosa = Regola.Fatto(stato); } catch (Exception) { Cosa = ""; }
                // A CAUSE WITHOUT A READABLE FACT IS DROPPED, EVEN WITH A POSITIVE SCORE.
                if (string.IsNullOrWhiteSpace(Cosa)) continue;

                var ProveUsate = new List<string>();
                // THIS COPIES THE LIST, SO THE CAUSE DOES NOT SHARE THE RULE'S ARRAY.
                foreach (var Richiesto in Regola.Servono) ProveUsate.Add(Richiesto);

                Trovate[Regola.Chiave] = new Causa
                {
                    Regola  = Regola.Chiave, Titolo = Regola.Titolo, Perche = Regola.Perche, CosaFare = Regola.CosaFare,
                    Fatto   = Cosa, Fiducia = Punteggio, Impatto = Regola.Impatto, Skill = Regola.Skill,
                    Schermata = Regola.Schermata, Severita = Regola.Severita, Icona = Regola.Icona, Prove = ProveUsate
                };
            }

            // I RINFORZI.
            foreach (var (Chiave, Trovata) in Trovate)
            {
                var Regola = BaseConoscenza.Trova(Chiave);
                if (Regola == null || Regola.Rinforzi.Length == 0) continue;

                foreach (string Altro in Regola.Rinforzi)
                    if (Trovate.ContainsKey(Altro)) Trovata.Rinforzata.Add(Altro);

                // EACH REINFORCING CAUSE ADDS 0.1, CAPPED AT 0.97. FOR EXAMPLE, 0.8 WITH TWO
                // REINFORCEMENTS GIVES 0.97, NOT 1.0.
                if (Trovata.Rinforzata.Count > 0) Trovata.Fiducia = Math.Min(FiduciaMassima, Trovata.Fiducia + PassoRinforzo * Trovata.Rinforzata.Count);
            }

            foreach (var (_, Trovata) in Trovate) Risultato.Cause.Add(Trovata);

            // SORTED BY PESO, THEN IMPACT, BOTH DESCENDING. THE RULE KEY BREAKS TIES, SO THE ORDER
            // IS THE SAME ON EVERY RUN.
            Risultato.Cause.Sort((X, Y) =>
            {
                int Confronto = Y.Peso.CompareTo(X.Peso);
                if (Confronto != 0) return Confronto;
                Confronto = Y.Impatto.CompareTo(X.Impatto);
                if (Confronto != 0) return Confronto;
                return string.CompareOrdinal(X.Regola, Y.Regola);
            });

            // LE AREE GUARDATE SONO QUELLE LETTE, MENO QUELLE CHE NON SI SONO POTUTE GUARDARE.
            Risultato.NonHoPotutoGuardare = NonMisurate;
            // AN AREA THAT IS BOTH READ AND WARNED ABOUT IS LISTED ONLY AS NOT LOOKED AT.
            foreach (string Guardata in Guardate)
                if (!NonMisurate.Contains(Guardata)) Risultato.HoGuardato.Add(Guardata);
            return Risultato;
        }

        private static bool InScopo(RegolaConoscenza regola, string area)
        {
            if (string.IsNullOrEmpty(area)) return true;
            // AREAS ARE COMPARED EXACTLY AND CASE-SENSITIVELY.
            foreach (var AreaDellaRegola in regola.Aree) if (AreaDellaRegola == area) return true;
            return false;
        }

        /// <summary>
        /// UN SEGNALE CHE MANCA PER NATURA (AD ESEMPIO LA BATTERIA SU UN PC NON
        /// PORTATILE) NON VA SEGNALATO ALL'UTENTE COME LETTURA MANCATA.
        /// </summary>
        public static bool NonEUnaLetturaMancata(string segnale, StatoPc stato)
        {
            if (segnale == "batteria.salute" || segnale == "batteria.watt" ||
                segnale == "batteria.minuti" || segnale == "batteria.salute-prima")
                return stato == null || !stato.Portatile;
            return segnale == "salute.variazione-mese" || segnale == "spazio.giorni-alla-fine" || segnale == "smart.segnalazioni";
        }

        /// <summary>
        /// IL PRIMO SEGNALE RICHIESTO DALLA REGOLA CHE NON È STATO MISURATO, O NULL.
        /// </summary>
        private static string PrimoSegnaleMancante(RegolaConoscenza regola, StatoPc stato)
        {
            foreach (string S in regola.Servono)
                if (!stato.Misurato(S)) return S;
            return null;
        }

        /// <summary>QUANTE REGOLE CI SONO PER UN'AREA.</summary>
        public static int QuanteRegole(string area)
        {
            int N = 0;
            foreach (var Regola in BaseConoscenza.Regole)
                if (InScopo(Regola, area)) N++;
            return N;
        }

        /// <summary>I NOMI LEGGIBILI DEI SEGNALI; I SEGNALI SENZA NOME NON VENGONO ELENCATI.</summary>
        private static readonly Dictionary<string, Func<string>> NomiAree = new(StringComparer.Ordinal)
        {
            ["spazio.percento-libero"] = () => Loc.T("lo spazio sul disco", "the space on the drive"),
            ["servizi.fermi"] = () => Loc.T("i servizi di Windows", "the Windows services"),
            ["spazio.giorni-alla-fine"] = () => Loc.T("come sta andando lo spazio nel tempo", "how the space is going over time"),
            ["spazio.recuperabile-byte"] = () => Loc.T("quanto c'è da pulire", "how much there is to clean up"),
            ["cestino.byte"] = () => Loc.T("il Cestino", "the Recycle Bin"),
            ["ram.percento"] = () => Loc.T("la memoria", "the memory"),
            ["processi.attivi"] = () => Loc.T("i programmi in esecuzione", "the running programs"),
            ["avvio.programmi"] = () => Loc.T("i programmi che partono con Windows", "the programs that start with Windows"),
            ["avvio.secondi"] = () => Loc.T("quanto ci mette ad accendersi", "how long it takes to start up"),
            ["temperatura.cpu"] = () => Loc.T("la temperatura", "the temperature"),
            ["errori.settimana"] = () => Loc.T("gli errori di Windows", "the Windows errors"),
            ["smart.segnalazioni"] = () => Loc.T("lo stato interno dei dischi", "the internal state of the drives"),
            ["disco.meccanico"] = () => Loc.T("che tipo di disco è", "what kind of drive it is"),
            ["salute.punteggio"] = () => Loc.T("il punteggio di salute", "the score"),
            ["salute.variazione-mese"] = () => Loc.T("come è andato il punteggio nel mese", "how the score went over the month"),
            ["salute.da-guardare"] = () => Loc.T("quante cose ci sono da controllare", "how many things need checking"),
            ["aggiornamenti.mancanti"] = () => Loc.T("gli aggiornamenti", "the updates"),
            ["batteria.salute"] = () => Loc.T("la batteria", "the battery"),
            ["ripristino.punti"] = () => Loc.T("i punti di ripristino", "the restore points"),
            ["backup.giorni-fa"] = () => Loc.T("il backup", "the backup"),
            ["programmi.installati"] = () => Loc.T("i programmi installati", "the installed programs"),
            ["programmi.nuovi"] = () => Loc.T("i programmi comparsi di recente", "the recently added programs"),
        };
    }

    /// <summary>
    /// I DATI GREZZI CHE SERVONO AI MOTORI: LE MISURE DI ADESSO, IL DIARIO, LA STORIA
    /// DELLA SALUTE E ALCUNE LETTURE SINGOLE. I VALORI NEGATIVI SIGNIFICANO "NON LETTO".
    /// </summary>
    public sealed class DatiGrezzi
    {
        public MisureAdesso           Misure                { get; set; }
        public List<DiarioPoint>      Diario                { get; set; } = new List<DiarioPoint>();
        public List<HealthPoint>      Salute                { get; set; } = new List<HealthPoint>();
        public long                   RecuperabiliByte      { get; set; } = -1;   // -1 = NON LETTO
        public long                   CestinoByte           { get; set; } = -1;
        public int                    SmartSegnalazioni     { get; set; } = -1;
        public int                    DiscoMeccanico        { get; set; } = -1;
        public int                    BackupGiorniFa        { get; set; } = -2;
        public int                    AvvioProgrammiAdesso  { get; set; } = -1;
    }
}
