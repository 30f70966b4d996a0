using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using BraleTra.Services;

namespace BraleTra.Helpers
{
    /// <summary>
    ///   Sorveglia il filo grafico: scrive nel log le operazioni del
    ///   dispatcher che durano oltre la soglia, con il nome del metodo,
    ///   e con una sonda periodica misura il ritardo con cui il filo
    ///   risponde, dicendo quale operazione era in corso.
    /// </summary>
    public static class SorvegliaFiloGrafico
    {
        /// <summary>
        /// These private fields are read by reflection; if a WPF version renames them, GetField
        /// returns null and descriptions fall back to "?" or the plain delegate name.
        /// </summary>
        private static readonly FieldInfo CampoMetodo =
            typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo CampoArgomenti =
            typeof(DispatcherOperation).GetField("_args", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo CampoTick =
            typeof(DispatcherTimer).GetField("Tick", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Nome leggibile Classe.Metodo del delegato, anche per
        /// lambda e metodi generati dal compilatore.</summary>
        public static string Descrivi(Delegate d)
        {
            try
            {
              var m = d?.Method;
              if (m == null) return "?";
            // Un corpo generato dal compilatore sta in una classe annidata
            // dal nome tra parentesi angolari: si cerca il nome del metodo
            // di origine e la classe che lo contiene.
            var classe = m.DeclaringType?.Name ?? "";
            // Example: a lambda compiled as method <Carica>b__0 in class <>c inside Pagina gives
            // "Pagina.Carica".
            if (classe.StartsWith("<", StringComparison.Ordinal) && m.DeclaringType?.DeclaringType != null)
            {
              var daClasse = DentroLeParentesi(m.DeclaringType.Name);
              var daMetodo = DentroLeParentesi(m.Name);
              var nome = daClasse.Length > 0 ? daClasse : daMetodo.Length > 0 ? daMetodo : m.Name;
              return m.DeclaringType.DeclaringType.Name + "." + nome;
            }
            return classe + "." + (DentroLeParentesi(m.Name).Length > 0 ? DentroLeParentesi(m.Name) : m.Name);
            }
            catch { return "?"; }
        }

        /// <summary>Il testo tra la prima '&lt;' e la prima '&gt;' del nome,
        /// vuoto se non c'è.</summary>
        private static string DentroLeParentesi(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "";
            int a = nome.IndexOf('<');
            int b = nome.IndexOf('>');
            // Needs at least one character between the brackets, so "<>c" gives an empty string.
            return a < 0 || b <= a + 1 ? "" : nome.Substring(a + 1, b - a - 1);
        }

        /// <summary>L'ultima operazione partita e non ancora conclusa.</summary>
        public static string InCorsoAdesso => _contabile?.UltimaInCorso ?? "";

        /// <summary>Soglia predefinita oltre la quale un'operazione o un
        /// ritardo della sonda si scrive nel log.</summary>
        public static readonly TimeSpan SogliaDiSerie = TimeSpan.FromMilliseconds(250);

        /// <summary>L'ultimo blocco scritto nel log.</summary>
        public static string UltimoBlocco { get; private set; } = "";

        private static Contabile _contabile;
        private static Timer _sonda;
        private static long _ultimaRispostaTick;
        private static int _avviata;
        private static long _ultimoBloccoTick;

        /// <summary>Accende la sorveglianza, una volta sola.</summary>
        public static void Avvia(Dispatcher dispatcher, TimeSpan? soglia = null)
        {
            // Interlocked.Exchange lets only the first call through, even when called from several
            // threads.
            if (dispatcher == null || Interlocked.Exchange(ref _avviata, 1) == 1) return;
            var s = soglia ?? SogliaDiSerie;
            var contabile = new Contabile(s);
            _contabile = contabile;
            try
            {
                // The handlers capture the local contabile, not the field, so they stay tied to
                // this instance.
                dispatcher.Hooks.OperationStarted += (_, e) => AllInizio(contabile, e.Operation);
                var alla = new DispatcherHookEventHandler((_, e) => AllaFine(contabile, e.Operation));
                dispatcher.Hooks.OperationCompleted += alla;
                // Aborted operations end the same way as completed ones; otherwise they would stay
                // in the in-progress table forever.
                dispatcher.Hooks.OperationAborted += alla;
            }
            catch (Exception ex) { Log.Warn("filo-grafico", "ganci non attivati: " + ex.Message); }
            _ultimaRispostaTick = Stopwatch.GetTimestamp();
            long sogliaTick = s.Ticks;
            // Ogni mezzo secondo, dopo cinque secondi, una sonda in coda col
            // massimo della priorità.
            _sonda = new Timer(_ =>
            {
                // Send priority puts the probe ahead of queued work, so its delay measures how
                // long the thread was busy rather than the queue length.
                try { dispatcher.BeginInvoke(DispatcherPriority.Send,
                    (Delegate)NuovaSonda(Stopwatch.GetTimestamp(), sogliaTick, contabile)); }
                catch { }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(500));
        }

        /// <summary>Nome leggibile dell'operazione: per i timer il gestore
        /// del Tick, per le riprese asincrone il metodo di origine.</summary>
        public static string DescriviOperazione(DispatcherOperation op)
        {
            var d = DelegatoDi(op);
            try
            {
                // A timer tick arrives either as the delegate's target or as the operation's
                // argument; both are checked.
                var timer = (d?.Target as DispatcherTimer) ?? (CampoArgomenti?.GetValue(op) as DispatcherTimer);
                if (timer != null)
                {
                    var tick = CampoTick?.GetValue(timer) as Delegate;
                    if (tick != null)
                        return "timer " + Descrivi(tick.GetInvocationList()[0]);
                }
                // Le riprese dopo un await: "ripresa di Classe.Metodo".
                var tipo = d?.Method.DeclaringType;
                if (tipo != null && (tipo.Name.EndsWith("AwaitTaskContinuation", StringComparison.Ordinal)
                                     || (tipo.DeclaringType?.Name.EndsWith("AwaitTaskContinuation", StringComparison.Ordinal) ?? false)))
                {
                    var riaccesa = MetodoAsincrono((CampoArgomenti?.GetValue(op) as Delegate)?.Target);
                    if (riaccesa.Length > 0) return "ripresa di " + riaccesa;
                }
            }
            catch { }
            return Descrivi(d);
        }

        /// <summary>Il metodo asincrono di origine, cercato tra gli argomenti
        /// generici della macchina a stati generata dal compilatore.</summary>
        private static string MetodoAsincrono(object scatola)
        {
            if (scatola == null) return "";
            foreach (var tipo in scatola.GetType().GetGenericArguments())
            {
                var nome = DentroLeParentesi(tipo.Name);
                if (tipo.Name.StartsWith("<", StringComparison.Ordinal) && nome.Length > 0 && tipo.DeclaringType != null)
                    return tipo.DeclaringType.Name + "." + nome;
            }
            return "";
        }

        /// <summary>Il delegato dell'operazione, letto dal campo privato _method.</summary>
        private static Delegate DelegatoDi(DispatcherOperation op)
        {
            try { return CampoMetodo?.GetValue(op) as Delegate; }
            catch { return null; }
        }

        internal static void AllInizio(Contabile contabile, DispatcherOperation op)
        {
            try
            {
                // The probe is excluded so its own operations are never reported as stalls.
                if (DelegatoDi(op)?.Target is Sonda) return; // la sonda non si conta
                contabile.Inizio(op, DescriviOperazione(op), Stopwatch.GetTimestamp());
            }
            catch { }
        }

        internal static void AllaFine(Contabile contabile, DispatcherOperation op)
        {
            try
            {
              var ms = contabile.Fine(op, Stopwatch.GetTimestamp(), out var cosa);
              if (ms >= 0)
              {
                UltimoBlocco = "bloccato " + ms + " ms da " + cosa;
                _ultimoBloccoTick = Stopwatch.GetTimestamp();
                Log.Warn("filo-grafico", UltimoBlocco);
              }
            }
            catch { }
        }

        /// <summary>La sonda: se arriva oltre la soglia scrive nel log il
        /// ritardo e chi c'era davanti.</summary>
        internal static Action NuovaSonda(long inviata, long sogliaTick, Contabile contabile)
            => new Sonda(inviata, sogliaTick, contabile).Rispondi;

        private sealed class Sonda
        {
            private readonly long _inviata, _sogliaTick;
            private readonly Contabile _contabile;
            public Sonda(long inviata, long sogliaTick, Contabile contabile)
            { _inviata = inviata; _sogliaTick = sogliaTick; _contabile = contabile; }

            public void Rispondi()
            {
                try
                {
                    var ritardo = (Stopwatch.GetTimestamp() - _inviata) * TimeSpan.TicksPerSecond / Stopwatch.Frequency;
                    _ultimaRispostaTick = Stopwatch.GetTimestamp();
                    // The Stopwatch delay is converted to TimeSpan ticks before being compared
                    // with the threshold.
                    if (ritardo < _sogliaTick) return;
                    var cosa = _contabile.UltimaInCorso;
                    // If an operation stall was logged after this probe was sent, the delay is
                    // attributed to that same stall instead of being reported as a separate cause.
                    var chi = _ultimoBloccoTick >= _inviata ? " (lo stesso blocco: " + UltimoBlocco + ")"
                        : cosa.Length > 0 ? " (in corso: " + cosa + ")" : " (fuori dalle operazioni in coda: un gestore o un disegno)";
                    Log.Warn("filo-grafico", "il filo grafico ha risposto dopo " + (ritardo / TimeSpan.TicksPerMillisecond) + " ms" + chi);
                }
                catch { }
            }
        }

        /// <summary>Contabilità pura delle operazioni in coda: niente WPF,
        /// niente log, così si collauda da sola.</summary>
        public sealed class Contabile
        {
            private readonly long _sogliaTick;
            /// <summary>
            /// Keyed by the operation object, so two operations with the same description are
            /// tracked separately.
            /// </summary>
            private readonly Dictionary<object, (long Tick, string Cosa)> _inCorso = new();
            private readonly object _lock = new();

            /// <summary>L'ultima operazione iniziata e non ancora conclusa.</summary>
            public string UltimaInCorso { get; private set; } = "";

            public Contabile(TimeSpan soglia) => _sogliaTick = soglia.Ticks;

            public int InCorso { get { lock (_lock) return _inCorso.Count; } }

            public void Inizio(object chiave, string cosa, long tick)
            {
                if (chiave == null) return;
                // A repeated start for the same key overwrites the earlier start time.
                lock (_lock) { _inCorso[chiave] = (tick, cosa ?? ""); UltimaInCorso = cosa ?? ""; }
            }

            /// <summary>Millisecondi di durata se l'operazione ha raggiunto la soglia, -1 per le altre o se non era conosciuta.</summary>
            public long Fine(object chiave, long tick, out string cosa)
            {
                cosa = "";
                if (chiave == null) return -1;
                lock (_lock)
                {
                    if (!_inCorso.Remove(chiave, out var entrata)) return -1;
                    cosa = entrata.Cosa;
                    // Cleared only if it still names this operation; for nested operations the
                    // name of the outer one is not restored.
                    if (UltimaInCorso == entrata.Cosa) UltimaInCorso = "";
                    var dura = (tick - entrata.Tick) * TimeSpan.TicksPerSecond / Stopwatch.Frequency;
                    // Example: with a 250 ms threshold, a 300 ms operation returns 300 and a 100
                    // ms one returns -1.
                    return dura < _sogliaTick ? -1 : dura / TimeSpan.TicksPerMillisecond;
                }
            }
        }
    }
}
