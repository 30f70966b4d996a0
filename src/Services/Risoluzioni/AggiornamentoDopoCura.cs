using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Le pagine si rileggono quando una cura le tocca. Una cura aggiusta
/// qualcosa: la pagina che guarda quel qualcosa deve dire subito come sta, non restare ferma su ciò
/// che il PC valeva prima.
///
/// <para>Ogni famiglia di cure dice quali pagine tocca; la chiave <see cref="DopoUnaAzione"/>
/// significa «misura di nuovo», eventualmente con la famiglia della cura che l'ha provocata.
/// Una famiglia sconosciuta tocca tutte le pagine.</para>
/// </summary>
public static class AggiornamentoDopoCura
{
    public const string Riparazioni = "riparazioni";
    public const string StatoPc = "stato-pc";
    public const string Controllo = "controllo";
    public const string Avvio = "avvio";
    public const string Prestazioni = "prestazioni";
    public const string Processi = "processi";
    public const string Spazio = "spazio";
    public const string Disinstalla = "disinstalla";
    public const string Errori = "errori";
    public const string Aggiornamenti = "aggiornamenti";
    public const string PuntiDiRipristino = "punti-di-ripristino";
    public const string CosaECambiato = "cosa-e-cambiato";

    /// <summary>
    /// La chiave che vuol dire «il PC va misurato di nuovo».
    /// </summary>
    public const string DopoUnaAzione = "stato.rimisura";

    /// <summary>
    /// La chiave di rimisura: <paramref name="famiglia"/> è la famiglia della cura che si è fatta,
    /// se si sa.
    /// </summary>
    public static string Rimisura(string famiglia) =>
        string.IsNullOrWhiteSpace(famiglia) ? DopoUnaAzione : DopoUnaAzione + ":" + famiglia.Trim();

    /// <summary>È una chiave di rimisura, con o senza il nome della cura dentro.</summary>
    public static bool ERimisura(string chiave)
    {
        // A null key is treated as empty and matches nothing.
        var c = (chiave ?? "").Trim();
        return c == DopoUnaAzione || c.StartsWith(DopoUnaAzione + ":", StringComparison.Ordinal);
    }

    /// <summary>La cura che l'ha provocata, se si sa. Vuoto per le chiavi senza cura.</summary>
    public static string FamigliaRimisurata(string chiave)
    {
        if (!ERimisura(chiave)) return "";
        var c = chiave.Trim();
        // The family follows the colon: for "stato.rimisura:spazio" it is "spazio"; a bare
        // "stato.rimisura:" gives empty.
        return c.Length > DopoUnaAzione.Length + 1 ? c.Substring(DopoUnaAzione.Length + 1) : "";
    }

    /// <summary>La famiglia di una chiave di cura: quel che c'è prima del primo punto.</summary>
    public static string FamigliaDi(string chiave)
    {
        if (string.IsNullOrWhiteSpace(chiave)) return "";
        var c = chiave.Trim();
        // The colon is cut first, so for a rimisura key the family is "stato", never the part
        // after the colon.
        var due = c.IndexOf(':');
        if (due >= 0) c = c.Substring(0, due);
        var uno = c.IndexOf('.');
        // Example: "spazio.pulisci:x" gives "spazio"; with no dot the whole trimmed key is
        // returned.
        return uno < 0 ? c : c.Substring(0, uno);
    }

    /// <summary>Tutte le pagine che si rileggono dopo una cura.</summary>
    public static readonly IReadOnlyList<string> TutteLePagine = new[]
    {
        Riparazioni, StatoPc, Controllo, Avvio, Prestazioni, Processi, Spazio, Errori, Aggiornamenti,
        PuntiDiRipristino, CosaECambiato,
    };

    /// <summary>Le pagine che ciascuna cura tocca.</summary>
    public static HashSet<string> PaginePerCura(string chiave)
    {
        // These six pages are in every result, whatever the family.
        var pagine = new HashSet<string>(StringComparer.Ordinal) { Riparazioni, StatoPc, Controllo, Errori, PuntiDiRipristino, CosaECambiato };
        switch (FamigliaDi(chiave))
        {
            case Avvio:
            case "lentezza":
                pagine.Add(Avvio); pagine.Add(Prestazioni);
                break;
            case "processo":
            case "temperatura":
                pagine.Add(Processi); pagine.Add(Prestazioni);
                break;
            case "sospensione":
            case "ram":
            case Prestazioni:
                pagine.Add(Prestazioni);
                break;
            case Spazio:
            case "esplora":
                pagine.Add(Spazio);
                break;
            case "programmi":
            case "programma":
            case "windows-update":
            case Aggiornamenti:
                pagine.Add(Aggiornamenti);
                break;
            case Disinstalla:
                pagine.Add(Spazio); pagine.Add(Avvio); pagine.Add(Aggiornamenti);
                break;
            case "stato":
                // rimisura: si rileggono anche le pagine della cura che l'ha provocata
                var subita = FamigliaRimisurata(chiave);
                // A nested rimisura family is skipped, so the recursion goes one level at most.
                if (subita.Length > 0 && FamigliaDi(subita) != "stato")
                    foreach (var p in PaginePerCura(subita)) pagine.Add(p);
                break;
            // Every family listed here must stay listed, or it falls to the default and reloads
            // every page.
            case "audio": case "video": case "store": case "disco": case "password":
            case "batteria": case "servizio": case "firewall": case "onedrive": case "registri":
            case "dispositivi": case "usb": case "ora": case "dns":
            case "stampa": case "backup": case "remoto": case "dischi": case "driver":
            case Errori: case "energia": case "schermi": case "ricerca": case "profilo":
            case "browser": case "memoria": case "outlook": case "sistema": case "caratteri":
            case "bluetooth": case "integrita": case "sicurezza": case "antivirus":
            case "schermata-blu": case "rete": case "smb1": case "wifi": case "microfono-webcam":
                // famiglie conosciute: solo le pagine di sempre
                break;
            // Empty or unknown keys reach here as well.
            default:
                // una cura che non si sa leggere tocca tutto
                foreach (var p in TutteLePagine) pagine.Add(p);
                break;
        }
        return pagine;
    }

    /// <summary>La cura tocca questa pagina? <paramref name="chiave"/> è la chiave di una cura.</summary>
    public static bool Tocca(string chiave, string pagina) => PaginePerCura(chiave).Contains(pagina);

    /// <summary>L'attesa predefinita prima di rileggere una pagina dopo una cura.</summary>
    public static readonly TimeSpan AttesaPredefinita = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Aggancia «rilegge quando una cura tocca questa pagina». Il bersaglio si tiene con un
    /// riferimento debole, così il gancio non tiene viva una pagina chiusa.
    /// </summary>
    public static Ascoltatore<T> Aggancia<T>(string pagina, T bersaglio,
        System.Func<T, bool> occupato, System.Func<T, IReadOnlyList<CuraSegnalata>, Task> ricarica,
        TimeSpan? attesa = null) where T : class
    {
        var a = new Ascoltatore<T>(pagina, bersaglio, occupato, ricarica, attesa ?? AttesaPredefinita);
        // sotto le prove automatiche non si aggancia niente
        if (!Recupero.AccessoAiDischi.SottoProveAutomatiche) a.Attacca();
        return a;
    }

    /// <summary>
    /// Gli inviti che arrivano mentre se ne aspetta uno si mettono in coda e partono insieme, in
    /// un'attesa sola. Se al momento della rilettura la pagina è occupata, il lotto torna in coda e si
    /// riprova dopo un'attesa, al massimo <see cref="TentativiSeOccupata"/> volte.
    /// </summary>
    public sealed class Ascoltatore<T> where T : class
    {
        private readonly System.WeakReference<T> _bersaglio;
        private readonly System.Func<T, bool> _occupato;
        private readonly System.Func<T, IReadOnlyList<CuraSegnalata>, Task> _ricarica;
        private readonly TimeSpan _attesa;
        private System.Action<CuraSegnalata> _gancio;
        private readonly List<CuraSegnalata> _coda = new();
        private bool _inAttesa;

        /// <summary>Quante volte riprovare se la pagina risulta occupata; poi il lotto si lascia.</summary>
        public const int TentativiSeOccupata = 40;
        private int _tentativiOccupata;

        public Ascoltatore(string pagina, T bersaglio, System.Func<T, bool> occupato,
            System.Func<T, IReadOnlyList<CuraSegnalata>, Task> ricarica, TimeSpan attesa)
        {
            Pagina = pagina;
            _bersaglio = new System.WeakReference<T>(bersaglio);
            _occupato = occupato;
            _ricarica = ricarica;
            _attesa = attesa;
        }

        public string Pagina { get; }

        /// <summary>Quante volte ha davvero riletto: una per lotto, anche se il lotto conteneva più cure.</summary>
        public int Riletture { get; private set; }

        /// <summary>È agganciata ora.</summary>
        public bool Attaccato => _gancio != null;

        /// <summary>Aggancia la pagina agli inviti di cura.</summary>
        public void Attacca()
        {
            if (_gancio != null) return;
            // The wrapper drops the returned Task; failures inside Ricevi are not observed by the
            // event.
            _gancio = cura => { Ricevi(cura); };
            CureEventi.Eseguita += _gancio;
        }

        /// <summary>Stacca la pagina dagli inviti di cura.</summary>
        public void Stacca()
        {
            if (_gancio == null) return;
            CureEventi.Eseguita -= _gancio;
            _gancio = null;
        }

        /// <summary>Quanti inviti aspettano in coda - a parte quello che si sta leggendo.</summary>
        public int InCoda { get { lock (_coda) return _coda.Count; } }

        /// <summary>Un invito: accoda, e se non si sta già aspettando lo legge dopo l'attesa.</summary>
        public async Task Ricevi(CuraSegnalata cura)
        {
            if (cura == null || !Tocca(cura.Chiave, Pagina)) return;
            // A page that has been collected unhooks itself on the next invite.
            if (!_bersaglio.TryGetTarget(out _)) { Stacca(); return; }

            lock (_coda)
            {
                _coda.Add(cura);
                // One call at a time drains the queue; later invites only add to the batch it will
                // read.
                if (_inAttesa) return;
                _inAttesa = true;
            }

            try
            {
                while (true)
                {
                    if (_attesa > TimeSpan.Zero) await Task.Delay(_attesa);

                    CuraSegnalata[] lotto;
                    lock (_coda)
                    {
                        // The loop ends only when a wait finds the queue empty, so invites that
                        // arrive during a reload are read in the next round.
                        if (_coda.Count == 0) return;
                        lotto = _coda.ToArray();
                        _coda.Clear();
                    }
                    if (!_bersaglio.TryGetTarget(out var vivo)) { Stacca(); return; }

                    // la lettura si fa sul thread delle pagine; il resto - l'attesa - no
                    var d = System.Windows.Application.Current?.Dispatcher;
                    // The reload runs on the UI dispatcher when called from another thread; with
                    // no application, it runs in place.
                    var letta = d != null && !d.CheckAccess()
                        ? await d.InvokeAsync(() => RileggiAsync(vivo, lotto)).Task.Unwrap()
                        : await RileggiAsync(vivo, lotto);

                    // With a zero wait a busy page is not retried, and the batch is dropped.
                    if (!letta && _attesa > TimeSpan.Zero)
                    {
                        // occupata: si prova dopo, non si butta, ma non all'infinito
                        if (++_tentativiOccupata > TentativiSeOccupata)
                        {
                            Log.Warn("dopo-cura", "pagina '" + Pagina + "' occupata troppo a lungo: "
                                + lotto.Length + " cura/e non applicate");
                            // After more than 40 busy retries the batch is dropped and the counter
                            // reset; the loop then ends on the empty queue unless new invites came
                            // in.
                            _tentativiOccupata = 0;
                            continue;
                        }
                        // The batch goes back in front of anything queued meanwhile, keeping the
                        // original order.
                        lock (_coda) _coda.InsertRange(0, lotto);
                        continue;
                    }
                    _tentativiOccupata = 0;
                }
            }
            finally
            {
                lock (_coda) _inAttesa = false;
            }
        }

        private async Task<bool> RileggiAsync(T vivo, IReadOnlyList<CuraSegnalata> lotto)
        {
            var elenco = string.Join(", ", System.Linq.Enumerable.Select(lotto,
                c => c.Chiave + (c.Annullo ? " (annulla)" : "") + (c.Riuscita ? "" : " (non riuscita)")));
            try
            {
                // Only busy returns false; a reload that throws is logged and still counts as
                // read, so it is not retried.
                if (_occupato(vivo)) return false;
                await _ricarica(vivo, lotto);
                Riletture++;
                Log.Info("dopo-cura", "pagina '" + Pagina + "' riletta dopo " + lotto.Count + " cura/e: " + elenco);
            }
            catch (Exception ex)
            {
                Log.Warn("dopo-cura", "rilettura di '" + Pagina + "' dopo " + elenco + " fallita: " + ex.Message);
            }
            return true;
        }
    }
}
