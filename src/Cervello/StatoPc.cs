using System.Collections.Generic;

namespace BraleTra.Cervello
{
    public sealed class StatoPc
    {
        /// <summary>Su quanti giorni diversi il PC si è osservato davvero.</summary>
        public int GiorniOsservati { get; set; }

        /// <summary>Quante fotografie (diario + salute) ha raccolto.</summary>
        public int Fotografie { get; set; }

        /// <summary>Se il PC è un portatile. Da non chiedere: lo legge alla macchina.</summary>
        public bool Portatile { get; set; }


        /// <summary>Il motivo per cui questo è un avviso.</summary>
        public Dictionary<string, string> CureDegliAvvisi { get; set; } =
            new Dictionary<string, string>(System.StringComparer.Ordinal);

        // ------------------------------------------------------------------
        // Le misure. UNO STRUMENTO PER MISURA: il valore, da dove viene
        // ("diario" o "sensore"), il testo e la variazione nel mese.
        // ------------------------------------------------------------------

        private readonly Dictionary<string, Segnale> _segnali =
            new Dictionary<string, Segnale>(System.StringComparer.Ordinal);

        /// <summary>Registra un numero misurato, con la sua fonte.</summary>
        public StatoPc Metti(string chiave, double valore, string testo = "", string tendenza = "",
                             double variazioneMese = 0, string fonte = "")
        {
            // Writing a key again replaces the whole signal: text, trend and source from the
            // earlier write are lost.
            _segnali[chiave] = new Segnale
            {
                Chiave = chiave, Valore = valore, Misurato = true,
                Testo = testo ?? "", Tendenza = tendenza ?? "", VariazioneMese = variazioneMese,
                Fonte = fonte ?? ""
            };
            return this;
        }

        /// <summary>
        /// Da dove viene una misura: "diario" o "sensore" (le costanti stanno in
        /// <see cref="FontiSegnale"/>). Vuoto se quella chiave non è mai stata misurata.
        /// </summary>
        public string Fonte(string chiave)
            => _segnali.TryGetValue(chiave, out var s) ? s.Fonte : "";

        /// <summary>Le chiavi che hanno davvero un numero.</summary>
        public System.Collections.Generic.IEnumerable<string> ChiaviMisurate()
        {
            foreach (var kv in _segnali)
                if (kv.Value.Misurato) yield return kv.Key;
        }

        /// <summary>
        /// Il segnale così com'è — chi chiede una chiave non misurata prende NonMisurato con la
        /// chiave data.
        /// </summary>
        public Segnale Leggi(string chiave)
            => _segnali.TryGetValue(chiave, out var s) ? s : Segnale.NonMisurato(chiave);

        /// <summary>
        /// Fa dimenticare a questo stato il numero di una chiave — la sua misura passa per
        /// "non misurata" come se il PC non l'avesse letta. Una misura falsa è peggio di
        /// nessuna misura. Chiave vuota non fa niente.
        /// </summary>
        public void Dimentica(string chiave)
        {
            // After removal the key also disappears from Chiavi, and Fonte and Testo return "".
            if (!string.IsNullOrEmpty(chiave)) _segnali.Remove(chiave);
        }

        /// <summary>Se quella cosa è stata davvero misurata su questo PC.</summary>
        public bool Misurato(string chiave)
            => _segnali.TryGetValue(chiave, out var s) && s.Misurato;

        /// <summary>Il valore, o quello dato se non è stato misurato.</summary>
        public double Valore(string chiave, double seNonMisurato = 0)
            => _segnali.TryGetValue(chiave, out var s) && s.Misurato ? s.Valore : seNonMisurato;

        public string Testo(string chiave)
            => _segnali.TryGetValue(chiave, out var s) ? s.Testo : "";

        public string Tendenza(string chiave)
            => _segnali.TryGetValue(chiave, out var s) ? s.Tendenza ?? "" : "";

        /// <summary>Andamenti recenti calcolati dal diario.</summary>
        internal List<Andamento> Andamenti { get; set; } = new List<Andamento>();

        /// <summary>Le chiavi avviso che questo PC ha attivo adesso.</summary>
        public List<string> AvvisiAttivi { get; set; } = new List<string>();

        /// <summary>Quanti numeri ci sono davvero.</summary>
        public int QuantiMisurati
        {
            // Counted on each read by walking all signals.
            get { int n = 0; foreach (var kv in _segnali) if (kv.Value.Misurato) n++; return n; }
        }

        /// <summary>Quali numeri ci sono, per chi deve ispezionarli.</summary>
        public IEnumerable<string> Chiavi => _segnali.Keys;
    }
}
