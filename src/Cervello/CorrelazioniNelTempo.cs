using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Una legge che lega due misure nel tempo: dice quando una è cresciuta abbastanza da contare, e cosa va detto quando succede.
    ///
    /// Va più in là dell'andamento giorno per giorno, che misura una cosa alla volta: qui la stessa misura viene confrontata
    /// con il suo valore di un mese prima, perché è quello il confronto che sta dietro le storie di "prima andava". Il giorno
    /// prima e il giorno adesso, presi da soli, non dicono più di una fotografia: può essere il caso, un giorno anomalo, un
    /// aggiornamento. È quando lo stesso segnale è peggiorato davvero per settimane che la parola "cambiato" è una misura e non
    /// un'impressione, e ha senso portare dietro il perché.
    /// </summary>
    internal sealed class Correlazione
    {
        /// <summary>Il nome della legge, per riconoscerla.</summary>
        public string Chiave = "";

        /// <summary>
        /// Le aree in cui conta: "cambiato" per chi chiede cosa è cambiato, più quelle della materia misurata, per chi lo chiede
        /// dalla parte dei sintomi ("si è riempito il disco" vuole spazio, ma è anche la risposta giusta).
        /// </summary>
        public string[] Aree = new string[0];

        /// <summary>Il segnale di oggi e quello di circa un mese fa: su quelli si decide se c'è davvero qualcosa.</summary>
        public string SegnaleOra = "";
        /// <summary>
        /// Both keys are read from StatoPc. If either is not measured, Vale returns false, so a
        /// missing month-old value never counts as worsening.
        /// </summary>
        public string SegnalePrima = "";

        /// <summary>True quando "è cambiato" vuol dire aumentato (avvio, errori, temperatura); false quando vuol dire calato (spazio, salute, batteria).</summary>
        public bool PeggioraSalendo = true;

        /// <summary>
        /// Facoltativo: un'altra misura che facendo lo stesso giro spiega il primo. Quando c'è, deve essere cresciuta anche lei
        /// perché la legge valga.
        /// </summary>
        public string CausaOra = "";
        /// <summary>
        /// The cause keys are always compared as now minus before, whatever PeggioraSalendo says.
        /// The cause must have grown; a fall never satisfies it.
        /// </summary>
        public string CausaPrima = "";
        /// <summary>
        /// This is on the cause's own scale. For example, 1 on "programmi.installati" means at
        /// least one more program installed.
        /// </summary>
        public double CausaVariazioneMinima;

        /// <summary>
        /// Quanto deve cambiare, in senso peggiore, perché il discorso valga la pena: punti, percento, gradi o quel che è la scala
        /// della misura, non un numero unico per tutte.
        /// </summary>
        public double VariazioneMinima;

        /// <summary>
        /// La frase in sé, fuori da ogni contesto.
        /// </summary>
        public Func<StatoPc, string> Frase = _ => "";

        /// <summary>
        /// Questa legge risponde proprio alla domanda che è stata fatta?
        ///
        /// Si guarda prima della soglia apposta: se no un "cosa è cambiato" ripeterebbe a chiunque la storia degli errori in
        /// aumento, che non è la risposta giusta per nessuno.
        /// </summary>
        public bool RiguardaQuestArea(string intento)
        {
            // An empty intent matches no law. Without an area, nothing is ever said.
            if (string.IsNullOrEmpty(intento)) return false;

            // An intent can appear in several laws. Every law lists "cambiato", so that intent
            // alone can fit all of them.
            foreach (string area in Aree)
            {
                // The comparison is ordinal and exact, so the intent must be spelled exactly as
                // listed. "Cambiato" or "cambiato " would not match.
                if (string.Equals(area, intento, StringComparison.Ordinal)) return true;
            }

            return false;
        }

        /// <summary>
        /// Il cambiamento è vero?
        ///
        /// Conta la misura cambiata in senso peggiore, e conta che entrambi i valori nel tempo siano davvero misurati: una
        /// misura che manca una volta non è un peggioramento.
        /// </summary>
        public bool Vale(StatoPc s)
        {
            // With a null state every law is simply not valid. Trova relies on this and never
            // throws.
            if (s == null) return false;
            // Misurato is checked before Valore, so the default 0 passed to Valore is never what
            // the comparison sees.
            if (!s.Misurato(SegnaleOra) || !s.Misurato(SegnalePrima)) return false;

            double ora = s.Valore(SegnaleOra, 0);
            double prima = s.Valore(SegnalePrima, 0);
            // The sign is turned so that a positive number always means worse. For free space
            // going from 40 to 33 with PeggioraSalendo false, cambio = 40 - 33 = 7.
            double cambio = PeggioraSalendo ? ora - prima : prima - ora;
            // Reaching the threshold exactly counts. A 5-point drop in free space passes a
            // VariazioneMinima of 5, and 4.9 does not.
            if (cambio < VariazioneMinima) return false;

            // An empty CausaOra means the law has no cause condition. CausaPrima is then never
            // read.
            if (CausaOra.Length > 0)
            {
                // A cause that is not measured at both times makes the whole law fail, even when
                // the main signal has clearly worsened.
                if (!s.Misurato(CausaOra) || !s.Misurato(CausaPrima)) return false;
                // If the installed programs go from 50 to 50, then 0 < 1 and the space law stays
                // silent, however much space was lost.
                if (s.Valore(CausaOra, 0) - s.Valore(CausaPrima, 0) < CausaVariazioneMinima) return false;
            }

            // Both conditions hold at this point, so the sentence's claim ("that's where it went")
            // always has both changes behind it.
            return true;
        }
    }

    /// <summary>
    /// Le leggi sul cambiamento fra un mese fa e adesso.
    ///
    /// Una per riga: la frase ha le sue parole e le sue cifre.
    /// </summary>
    internal static class CorrelazioniNelTempo
    {
        /// <summary>
        /// The order is significant. Trova returns the first law that fits, so for "cambiato"
        /// startup is tried before space, health, errors, temperature and battery.
        /// </summary>
        private static readonly Correlazione[] Tutte =
        {
            new Correlazione
            {
                // Keys are only names for recognising a law. Nothing in this file looks a law up
                // by its key.
                Chiave = "avvio-affollato",
                Aree = new[] { "cambiato", "avvio", "lentezza", "velocizza" },
                SegnaleOra = "avvio.programmi", SegnalePrima = "avvio.programmi-prima",
                PeggioraSalendo = true,
                VariazioneMinima = 2,
                Frase = s => Loc.T(
                    "I programmi che partono da soli sono passati da {0} a {1}{2}: è la causa più probabile di un'accensione più lenta. Si aggiungono uno alla volta, senza farsi notare, e alleggerire l'avvio si sente a ogni accensione.",
                    "The programs that launch on their own have gone from {0} to {1}{2}: that's the most likely cause of a slower startup. They pile up one at a time without being noticed, and a lighter startup shows every time the computer comes on.",
                    Numeri.Intero(s.Valore("avvio.programmi-prima", 0)), Numeri.Intero(s.Valore("avvio.programmi", 0)), GiorniCoda(s))
            },
            new Correlazione
            {
                Chiave = "spazio-e-installati",
                Aree = new[] { "cambiato", "spazio", "pulizia" },
                SegnaleOra = "spazio.percento-libero", SegnalePrima = "spazio.percento-libero-prima",
                PeggioraSalendo = false,
                VariazioneMinima = 5,
                CausaOra = "programmi.installati", CausaPrima = "programmi.installati-prima",
                CausaVariazioneMinima = 1,
                Frase = s => Loc.T(
                    "E lo spazio non è sparito da solo: nell'ultimo periodo sono stati installati {0} in più, e il disco è passato da {1} a {2} di spazio libero{3}. È lì che è andato.",
                    "And the space didn't vanish on its own: over the last while {0} more have been installed, and the drive has gone from {1} to {2} of free space{3}. That's where it went.",
                    Numeri.Conta(s.Valore("programmi.installati", 0) - s.Valore("programmi.installati-prima", 0),
                        Loc.T("programma", "program"), Loc.T("programmi", "programs")),
                    Numeri.Percento(s.Valore("spazio.percento-libero-prima", 0)),
                    Numeri.Percento(s.Valore("spazio.percento-libero", 0)), GiorniCoda(s))
            },
            new Correlazione
            {
                Chiave = "salute-in-calo",
                Aree = new[] { "cambiato", "salute" },
                SegnaleOra = "salute.punteggio", SegnalePrima = "salute.punteggio-prima",
                PeggioraSalendo = false,
                VariazioneMinima = 8,
                Frase = s => Loc.T(
                    "Il punteggio di salute è sceso da {0} a {1}{2}: non è un crollo, ma è un calo vero. Guarda cosa lo sta tirando giù.",
                    "The score has dropped from {0} to {1}{2}: it isn't a collapse, but it's a real drop. Check what is pulling it down.",
                    Numeri.Intero(s.Valore("salute.punteggio-prima", 0)), Numeri.Intero(s.Valore("salute.punteggio", 0)), GiorniCoda(s))
            },
            new Correlazione
            {
                Chiave = "errori-in-aumento",
                Aree = new[] { "cambiato", "errori", "blocchi" },
                SegnaleOra = "errori.settimana", SegnalePrima = "errori.settimana-prima",
                PeggioraSalendo = true,
                VariazioneMinima = 15,
                Frase = s => Loc.T(
                    "Gli errori registrati da Windows sono aumentati: erano circa {0} a settimana, adesso sono circa {1}{2}. Da soli non vogliono dire computer rotto, ma un salto così è un segnale da non ignorare.",
                    "The errors Windows records have gone up: there were about {0} a week, now there are about {1}{2}. On their own they don't mean a broken computer, but a jump like that's a sign worth taking seriously.",
                    Numeri.Intero(s.Valore("errori.settimana-prima", 0)), Numeri.Intero(s.Valore("errori.settimana", 0)), GiorniCoda(s))
            },
            new Correlazione
            {
                Chiave = "temperatura-in-salita",
                Aree = new[] { "cambiato", "temperatura" },
                SegnaleOra = "temperatura.cpu", SegnalePrima = "temperatura.cpu-prima",
                PeggioraSalendo = true,
                VariazioneMinima = 6,
                Frase = s => Loc.T(
                    "Il processore gira più caldo di prima: dai {0} di circa un mese fa ai {1} di adesso{2}. Quando succede nel tempo, nove volte su dieci è polvere che si è accumulata nelle prese d'aria.",
                    "The processor runs hotter than it did: from {0} about a month ago to {1} now{2}. When it happens over time, nine times out of ten it's dust that has built up in the air vents.",
                    Numeri.Gradi(s.Valore("temperatura.cpu-prima", 0)), Numeri.Gradi(s.Valore("temperatura.cpu", 0)), GiorniCoda(s))
            },
            new Correlazione
            {
                Chiave = "batteria-in-calo",
                Aree = new[] { "cambiato", "batteria" },
                SegnaleOra = "batteria.salute", SegnalePrima = "batteria.salute-prima",
                PeggioraSalendo = false,
                VariazioneMinima = 4,
                Frase = s => Loc.T(
                    "La salute della batteria è scesa da {0} a {1}{2}. Un po' è normale con l'uso; se il calo è rapido, conviene tenerla d'occhio.",
                    "The battery health has fallen from {0} to {1}{2}. Some of it is normal with use; if the drop is fast, keep an eye on it.",
                    Numeri.Percento(s.Valore("batteria.salute-prima", 0)), Numeri.Percento(s.Valore("batteria.salute", 0)), GiorniCoda(s))
            },
        };

        /// <summary>
        /// Quando è misurato su quanti giorni si fa il confronto, viene detto in coda alla frase.
        /// </summary>
        private static string GiorniCoda(StatoPc s)
        {
            // The suffix is optional. With "confronto.giorni" unmeasured, the sentence ends right
            // after the numbers.
            if (s != null && s.Misurato("confronto.giorni"))
            {
                // Rounding comes before the check: 0.4 days becomes 0 and gives no suffix, while
                // 29.6 becomes 30.
                int giorni = (int)Math.Round(s.Valore("confronto.giorni", 0));
                // The text starts with a space because it is appended directly after the last
                // number of the sentence.
                if (giorni > 0) return Loc.T(" negli ultimi {0}", " over the last {0}", Numeri.Giorni(giorni));
            }
            // An empty return lets every {n} placeholder of the Frase texts be filled without a
            // special case.
            return "";
        }

        /// <summary>La legge, se c'è, che risponde a questa domanda su questo computer.</summary>
        public static Correlazione Trova(StatoPc stato, string intento)
        {
            // A null state or an empty intent gives null, which means no law applies.
            if (stato == null || string.IsNullOrEmpty(intento)) return null;

            // Only one law is returned even when several fit. The rest stay unsaid for this
            // question.
            foreach (Correlazione c in Tutte)
            {
                // The area is checked before Vale, so a law that is valid but off-topic is never
                // returned.
                if (c.RiguardaQuestArea(intento) && c.Vale(stato)) return c;
            }

            // Null means nothing worsened enough, or nothing that fits this question.
            return null;
        }
    }
}
