using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;
using BraleTra.Services.Recupero;

namespace BraleTra.Services
{
    /// <summary>
    /// La misura delle cartelle fatta ogni giorno, e ciò che se ne ricava: quali
    /// cartelle stanno crescendo.
    ///
    /// La misura di oggi si confronta con la più vecchia degli ultimi 30 giorni:
    /// così si vede quale cartella cresce. Se in quei 30 giorni non c'è nessuna
    /// misura, non si dice nulla.
    ///
    /// Regola sulla privacy: delle cartelle si tengono solo il percorso, il nome e
    /// il numero di byte, non cosa c'è dentro.
    /// </summary>
    public sealed class CartelleCheCrescono
    {
        /// <summary>
        /// Guards the lazily loaded state and every read or change of the list of days, so that the
        /// background measurement and the panel never touch the list at the same time.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Quanto in più deve pesare una cartella perché conti come cresciuta: mezzo
        /// gigabyte.
        /// </summary>
        public const long SogliaByte = 512L * 1024 * 1024;

        /// <summary>A quanti giorni indietro si guarda per dire „quella di un mese fa”.</summary>
        public const int GiorniDiConfronto = 30;

        /// <summary>Quanti giorni di misure si tengono.</summary>
        public const int GiorniDaTenere = 90;

        /// <summary>
        /// The instance is cached per folder: a change of folder (automatic tests switched on or
        /// off) opens a new one instead of writing into the wrong file.
        /// </summary>
        private static CartelleCheCrescono? _correnti;
        private static string _cartellaCorrenti = "";
        private static readonly object _serraturaCorrenti = new();

        /// <summary>Lo storico che si usa davvero: quello portabile, o uno a parte se
        /// si stanno facendo le prove automatiche (così non scrive nello storico
        /// vero). Si riapre da solo se cambia quale.</summary>
        public static CartelleCheCrescono Correnti
        {
            get
            {
                // During automatic tests the file goes into a temporary folder named after the
                // process, so parallel test processes do not share the same history.
                string cartella = AccessoAiDischi.SottoProveAutomatiche
                    ? Path.Combine(Path.GetTempPath(), "tf-cartelle-crescono-" + Environment.ProcessId)
                    : PortablePaths.DataDir;
                lock (_serraturaCorrenti)
                {
                    // Built again only when the folder changes; otherwise the same instance is
                    // always returned, and with it the state already in memory.
                    if (_correnti == null || _cartellaCorrenti != cartella)
                    {
                        _correnti = new CartelleCheCrescono(Path.Combine(cartella, "cartelle-che-crescono.json"));
                        _cartellaCorrenti = cartella;
                    }
                    return _correnti;
                }
            }
        }

        public CartelleCheCrescono(string file) => _file = file;

        private Stato Corrente()
        {
            lock (_lock)
            {
                // The file is read only the first time; after that the state in memory is what
                // counts and it is only ever written.
                if (_stato != null) return _stato;
                try
                {
                    _stato = File.Exists(_file)
                        ? JsonSerializer.Deserialize<Stato>(File.ReadAllText(_file)) ?? new Stato()
                        : new Stato();
                    // A file with no list, or with "Giorni": null, would leave the list null and
                    // make every later call fail.
                    _stato.Giorni ??= new List<GiornoDiMisure>();
                    // Una voce rovinata non vale nulla.
                    _stato.Giorni.RemoveAll(g => g == null || string.IsNullOrWhiteSpace(g.Data));
                }
                catch { _stato = new Stato(); }
                return _stato;
            }
        }

        private void Salva()
        {
            try
            {
                // GetDirectoryName gives null for a root or a bare name: in that case the current
                // folder is used.
                Directory.CreateDirectory(Path.GetDirectoryName(_file) ?? ".");
                // Called only with _lock already held; the lock is reentrant, so Corrente() inside
                // it does not block.
                CodaSuDisco.ScriviTesto(_file, JsonSerializer.Serialize(Corrente(),
                    new JsonSerializerOptions { WriteIndented = true }), false);
            }
            catch (Exception ex) { Log.Warn("cartelle", "salvataggio non riuscito: " + ex.Message); }
        }

        /// <summary>Tutti i giorni misurati, dal più vecchio al più recente.</summary>
        public List<GiornoDiMisure> Storico()
        {
            lock (_lock)
                return Corrente().Giorni.OrderBy(g => g.Data, StringComparer.Ordinal).Select(Copia).ToList();
        }

        private static GiornoDiMisure Copia(GiornoDiMisure g) => new()
        {
            Data = g.Data,
            Cartelle = (g.Cartelle ?? new List<MisuraDiCartella>())
                .Select(c => new MisuraDiCartella { Percorso = c.Percorso, Nome = c.Nome, Byte = c.Byte }).ToList()
        };

        /// <summary>
        /// Se quel giorno si è già misurato qualcosa.
        /// </summary>
        public bool MisuratoIl(string oggi)
        {
            lock (_lock) { return Corrente().Giorni.Any(g => g.Data == oggi); }
        }

        /// <summary>
        /// Registra la misura di quel giorno. Se quel giorno c’era già qualcosa, la
        /// si sostituisce.
        /// </summary>
        public void Registra(string data, IEnumerable<VoceSpazio> cartelle)
        {
            // A day with no date could never be found again or compared, so it is not recorded.
            if (string.IsNullOrWhiteSpace(data)) return;
            var giorno = new GiornoDiMisure
            {
                Data = data,
                Cartelle = (cartelle ?? Enumerable.Empty<VoceSpazio>())
                    .Where(v => v != null && !string.IsNullOrWhiteSpace(v.Percorso))
                    .Select(v => new MisuraDiCartella { Percorso = v.Percorso, Nome = v.Nome ?? "", Byte = v.Byte })
                    .ToList()
            };
            lock (_lock)
            {
                var giorni = Corrente().Giorni;
                // At most one measurement per day: the new one replaces the old one.
                giorni.RemoveAll(g => g.Data == data);
                giorni.Add(giorno);
                // Ordinal sorting of yyyy-MM-dd dates is also chronological order, so RemoveAt(0)
                // drops the oldest day. E.g. with 91 days, the oldest goes.
                giorni.Sort((a, b) => string.CompareOrdinal(a.Data, b.Data));
                while (giorni.Count > GiorniDaTenere) giorni.RemoveAt(0);
                Salva();
            }
        }

        /// <summary>
        /// Le cartelle cresciute, confrontando oggi con il giorno più vecchio che
        /// cada entro „trenta giorni fa”. Se non c’è nessun giorno così (è la prima
        /// misura) la lista è vuota e non si dice nulla.
        /// </summary>
        public static List<CartellaCheCresce> Confronta(IEnumerable<GiornoDiMisure> storico, GiornoDiMisure oggi,
            out int giorniDiConfronto)
        {
            giorniDiConfronto = 0;
            var cresciute = new List<CartellaCheCresce>();
            if (oggi == null || string.IsNullOrWhiteSpace(oggi.Data)) return cresciute;
            // Only the yyyy-MM-dd format written by Oggi is accepted; any other text gives an
            // empty list.
            if (!DateTime.TryParseExact(oggi.Data, "yyyy-MM-dd", null,
                    System.Globalization.DateTimeStyles.None, out var quandoOggi)) return cresciute;

            GiornoDiMisure? base_ = null;
            // From oldest to newest: the first day that falls within the window is the furthest
            // back, and the loop stops there.
            foreach (var g in (storico ?? Enumerable.Empty<GiornoDiMisure>())
                     .Where(g => g != null).OrderBy(g => g.Data, StringComparer.Ordinal))
            {
                if (!DateTime.TryParseExact(g.Data, "yyyy-MM-dd", null,
                        System.Globalization.DateTimeStyles.None, out var quando)) continue;
                // Truncated to whole days. E.g. from 2024-03-01 to 2024-03-31 it gives 30, so it
                // still counts; at 31 the day is skipped.
                int giorni = (int)(quandoOggi - quando).TotalDays;
                // Il giorno di confronto è il più vicino a „30 giorni fa”, mai oggi stesso.
                if (giorni > 0 && giorni <= GiorniDiConfronto)
                {
                    base_ = g;
                    giorniDiConfronto = giorni;
                    break;
                }
            }
            if (base_ == null) return cresciute;

            // Paths compared without regard to case, as on Windows; if a path appears twice, the
            // last one wins.
            var prima = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in base_.Cartelle ?? new List<MisuraDiCartella>())
                if (c != null && !string.IsNullOrWhiteSpace(c.Percorso)) prima[c.Percorso] = c.Byte;

            foreach (var c in oggi.Cartelle ?? new List<MisuraDiCartella>())
            {
                if (c == null || string.IsNullOrWhiteSpace(c.Percorso)) continue;
                // A folder that was not there on the comparison day is not reported, however big
                // it has become now.
                if (!prima.TryGetValue(c.Percorso, out var pesava)) continue;
                long in_piu = c.Byte - pesava;
                // The threshold includes the value: exactly 512 MB more already counts as grown. A
                // folder that shrank gives a negative number and is left out.
                if (in_piu >= SogliaByte)
                    cresciute.Add(new CartellaCheCresce(c.Nome, c.Percorso, c.Byte, in_piu, giorniDiConfronto));
            }
            // Prima quella che cresce di più: è quella da guardare.
            cresciute.Sort((a, b) => b.ByteCresciuti.CompareTo(a.ByteCresciuti));
            return cresciute;
        }

        /// <summary>
        /// La frase del pannello.
        /// </summary>
        public static string Frase(int giorniDiConfronto, int cresciute, bool misurataOggi)
        {
            if (!misurataOggi) return Loc.T("Le cartelle di oggi non sono ancora misurate.", "Today's folders are not measured yet.");
            // Zero means no day was found to compare with, not that the day of comparison is
            // today.
            if (giorniDiConfronto <= 0)
                return Loc.T("Prima misura fatta oggi: da domani si vede quali cartelle crescono.", "First measurement taken today: from tomorrow you will see which folders grow.");
            if (cresciute == 0)
                return Loc.N(giorniDiConfronto,
                    "Nessuna cartella è cresciuta di più di 512 MB da ieri.",
                    "Nessuna cartella è cresciuta di più di 512 MB negli ultimi {0} giorni.",
                    "No folder has grown by more than 512 MB since yesterday.",
                    "No folder has grown by more than 512 MB in the last {0} days.");
            return Loc.N(cresciute,
                "1 cartella è cresciuta negli ultimi {1} giorni.",
                "{0} cartelle sono cresciute negli ultimi {1} giorni.",
                "1 folder has grown in the last {1} days.",
                "{0} folders have grown in the last {1} days.", giorniDiConfronto);
        }

        /// <summary>La data di oggi, nel modo in cui la si tiene: aaaa-mm-gg.</summary>
        public static string Oggi(DateTime adesso) => adesso.ToString("yyyy-MM-dd");

        /// <summary>
        /// La misura del giorno e il confronto, nell’ordine giusto: prima la lettura
        /// di oggi (che viene salvata così com’è), poi il confronto con lo storico
        /// dei giorni prima.
        /// </summary>
        public List<CartellaCheCresce> MisuraEConfronta(SpazioService spazio, DateTime adesso,
            out int giorniDiConfronto, out SpazioOra lettura)
        {
            lettura = spazio.Leggi(null, 20);
            string oggi = Oggi(adesso);
            // The history is taken before recording, leaving out today, so the comparison is never
            // made against today's own measurement.
            var storico = Storico().Where(g => g.Data != oggi).ToList();
            Registra(oggi, lettura.Sospetti);
            // Today's day is read back from what was saved, so it has the same filter as Registra
            // (entries without a path removed).
            var giornoDiOggi = Storico().FirstOrDefault(g => g.Data == oggi);
            return Confronta(storico, giornoDiOggi, out giorniDiConfronto);
        }

        /// <summary>
        /// La misura del giorno, in sottofondo e dopo un’attesa. Saltata quando si
        /// fanno le prove automatiche o quando oggi si è già misurato.
        /// </summary>
        public static void MisuraOggiInSottofondo(Func<SpazioService?> spazio, TimeSpan attesa)
        {
            if (AccessoAiDischi.SottoProveAutomatiche) return;
            // First check before starting the task, so no thread is started when the measurement
            // has already been done.
            if (Correnti.MisuratoIl(Oggi(DateTime.Now))) return;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(attesa);
                    // Ri-guardato dopo l'attesa: la misura può essere già stata fatta
                    // nel frattempo.
                    if (Correnti.MisuratoIl(Oggi(DateTime.Now))) return;
                    var svc = spazio?.Invoke();
                    if (svc == null) return;
                    var lettura = svc.Leggi(null, 20);                  // è la più lunga: resta in sottofondo
                    // The date is computed again after the reading: past midnight the measurement
                    // goes on the new day.
                    Correnti.Registra(Oggi(DateTime.Now), lettura.Sospetti);
                    Log.Info("cartelle", "misura del giorno: " + lettura.Sospetti.Count + " cartelle"
                                         + (lettura.TempoScaduto ? " (tempo scaduto, alcune mancano)" : ""));
                }
                catch (Exception ex) { Log.Warn("cartelle", "misura del giorno non riuscita: " + ex.Message); }
            });
        }

        private readonly string _file;
        private Stato? _stato;

        private sealed class Stato
        {
            public List<GiornoDiMisure> Giorni { get; set; } = new();
        }
    }

    /// <summary>
    /// Le cartelle che i programmi e gli strumenti di sviluppo riempiono da soli
    /// (compilazione, pacchetti, repository, ambienti), riconosciute dal nome.
    /// </summary>
    public static class CartelleDiProgrammazione
    {
        private static readonly string[] Nomi =
        {
            "bin", "obj", "node_modules", ".nuget", ".gradle", ".m2", ".cargo", ".pub-cache",
            "bower_components", "site-packages", "__pycache__", ".venv", "venv", "env-python",
            ".git", ".svn", ".hg", ".vs", ".vscode", ".idea", ".gradle-cache", ".tox",
            ".pytest_cache", ".mypy_cache", ".next", ".nuxt", ".angular", ".parcel-cache", ".turbo",
        };

        /// <summary>Se tra le cartelle del percorso ce n’è una di programmazione.</summary>
        public static bool Contiene(string percorso)
        {
            // An empty path cannot contain any programming folder.
            if (string.IsNullOrWhiteSpace(percorso)) return false;
            try
            {
                // Looks only at the parent folders, not at the last name of the path itself.
                for (var d = Path.GetDirectoryName(percorso); !string.IsNullOrEmpty(d);
                     d = Path.GetDirectoryName(d))
                {
                    if (ENome(Path.GetFileName(d.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))))
                        return true;
                    var sopra = Path.GetDirectoryName(d);
                    // At the root GetDirectoryName gives back the same value or null: this stops
                    // the loop in both cases.
                    if (string.Equals(sopra, d, StringComparison.OrdinalIgnoreCase)) break;
                }
            }
            catch { }
            return false;
        }

        public static bool ENome(string nome) =>
            !string.IsNullOrWhiteSpace(nome) && Nomi.Contains(nome, StringComparer.OrdinalIgnoreCase);
    }
}
