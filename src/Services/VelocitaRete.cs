using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using BraleTra.Helpers;
using BraleTra.Services.Recupero;

namespace BraleTra.Services;

/// <summary>Il risultato di una misura di velocità di rete.</summary>
public sealed class MisuraVelocita
{
    /// <summary>Quanto si riceve da internet, in megabit al secondo. Null se non si è potuta fare la misura.</summary>
    public double? ScaricaMbps { get; set; }

    /// <summary>Quanto si trasmette verso internet, in megabit al secondo.</summary>
    public double? InviaMbps { get; set; }

    /// <summary>Il tempo di andata e ritorno fino al server di misura, in millisecondi: quanto si fa aspettare ogni cosa.</summary>
    public double? RispostaMs { get; set; }

    /// <summary>False se la misura non è andata a buon fine: in <see cref="Errore"/> il perché in parole semplici.</summary>
    public bool Riuscita => Errore.Length == 0 && ScaricaMbps is not null;

    public DateTime Quando { get; set; } = DateTime.Now;

    public string Errore { get; set; } = "";
}

/// <summary>
/// Misura la velocità della rete facendo scaricare e trasmettere qualche decina di megabyte al server di misura di Cloudflare
/// ("speed.cloudflare.com"), che è fatto apposta perché si possa misurare la velocità.
///
/// Quello che si misura è la quantità di dati che si sposta in un secondo, e vale col tuo provider e per il momento della misura.
/// </summary>
public static class VelocitaRete
{
    /// <summary>L'indirizzo del server di misura (Cloudflare), spostabile con l'impostazione BRALETRA_VELOCITA.</summary>
    public static string Indirizzo => IndirizziDeiServer.Base(IndirizziDeiServer.Velocita, "https://speed.cloudflare.com/");

    /// <summary>Il nome del server di misura, per le frasi.</summary>
    public static string Server => new Uri(Indirizzo).Authority;

    /// <summary>Per quanto si scarica o si trasmette per ognuna delle due parti: otto secondi.</summary>
    public const int SecondiPerParte = 8;

    /// <summary>Il tetto di byte per ciascuna parte, diviso fra i collegamenti.</summary>
    public const long ByteMassimiPerParte = 40L * 1024 * 1024;

    private const int Collegamenti = 4;

    private static readonly object _chiave = new();
    private static MisuraVelocita? _ultima;
    private static MisuraVelocita? _tentativo;

    /// <summary>Chi fa la misura vera: se si viene sostituiti (il test automatico non parla con internet) non si scarica nulla.</summary>
    public static Func<CancellationToken, Task<MisuraVelocita>> Misuratore { get; set; } = MisuraVeraAsync;

    /// <summary>L'ultima misura andata a buon fine, tenuta in memoria per i giri mentre il programma è acceso.</summary>
    public static MisuraVelocita? Ultima { get { lock (_chiave) return _ultima; } }

    /// <summary>L'ultimo tentativo, anche se non è stato possibile misurare.</summary>
    public static MisuraVelocita? UltimoTentativo { get { lock (_chiave) return _tentativo; } }

    /// <summary>Avvisa che è uscita una misura nuova, così chi aspetta questa idea può ricalcolarsi.</summary>
    public static event Action? Misurata;

    /// <summary>Fa una misura e la ricorda. Non è mai un errore chiederla quando non c'è rete.</summary>
    public static async Task<MisuraVelocita> MisuraAsync(CancellationToken annulla = default)
    {
        MisuraVelocita risultato;
        // Col misuratore vero, nelle prove automatiche non si parla con internet.
        if (Misuratore == (Func<CancellationToken, Task<MisuraVelocita>>)MisuraVeraAsync
            && AccessoAiDischi.SottoProveAutomatiche)
        {
            risultato = new MisuraVelocita { Errore = Loc.T("nelle prove automatiche la velocità non si misura", "speed isn't measured in automated tests") };
        }
        else
        {
            // Any exception from the measurer becomes a failed result, so asking without a network
            // never throws.
            try { risultato = await Misuratore(annulla).ConfigureAwait(false); }
            catch (Exception ex) { risultato = new MisuraVelocita { Errore = ex.Message }; }
        }
        lock (_chiave)
        {
            _tentativo = risultato;
            // A failed attempt replaces the last attempt but leaves the last successful measure in
            // place.
            if (risultato.Riuscita) _ultima = risultato;
        }
        // A subscriber that throws must not turn a finished measure into a failure.
        try { Misurata?.Invoke(); } catch { }
        return risultato;
    }

    /// <summary>
    /// La misura se è abbastanza fresca (di norma entro trenta minuti). Niente, se non c'è.
    /// </summary>
    public static MisuraVelocita? Recente(TimeSpan? entro = null)
    {
        // Uses the last attempt, not the last success, so a newer failure hides an older good
        // result.
        var m = UltimoTentativo;
        if (m is null || !m.Riuscita || DateTime.Now - m.Quando > (entro ?? TimeSpan.FromMinutes(30))) return null;
        return m;
    }

    /// <summary>Per i test: scorda la misura arrivata da quelli precedenti.</summary>
    public static void Dimentica()
    {
        lock (_chiave) { _ultima = null; _tentativo = null; }
    }

    /// <summary>Il numero in una forma che si capisce: niente virgole ovunque se non servono.</summary>
    public static string Mbps(double v)
        => (v >= 10 ? Math.Round(v).ToString("0", Loc.CulturaDeiNumeri) : v.ToString("0.0", Loc.CulturaDeiNumeri)) + " Mbit/s";

    /// <summary>Cosa ci si fa con la velocità in scaricamento, in parole povere.</summary>
    public static string CosaCiSiFa(double scarica)
    {
        if (scarica < 3) return Loc.T("basta per la posta e le pagine semplici; i video vanno a scatti", "enough for email and simple pages; videos stutter");
        if (scarica < 10) return Loc.T("basta per un video in alta definizione alla volta", "enough for one high-definition video at a time");
        if (scarica < 50) return Loc.T("basta per più video e videochiamate insieme", "enough for several videos and video calls at once");
        return Loc.T("è una linea veloce: video in 4K e file grandi senza attese", "it's a fast line: 4K video and big files without waiting");
    }

    /// <summary>Una frase da dire all'utente (o riportare nelle idee): i numeri e cosa ci si fa con la rete.</summary>
    public static string Frase(MisuraVelocita? m)
    {
        if (m is null) return "";
        if (!m.Riuscita)
            return Loc.T("La velocità non si è potuta misurare: {0}.", "The speed couldn't be measured: {0}.", PrimaMinuscola(m.Errore.TrimEnd('.')));

        var dati = new List<string>
        {
            Loc.T("Velocità misurata alle {0} col server di misura di Cloudflare: in arrivo {1}",
                  "Speed measured at {0} with Cloudflare's measuring server: download {1}",
                  m.Quando.ToString("t", Loc.CulturaDelleDate), Mbps(m.ScaricaMbps!.Value)),
        };
        if (m.InviaMbps is not null) dati.Add(Loc.T("in uscita {0}", "upload {0}", Mbps(m.InviaMbps.Value)));
        if (m.RispostaMs is not null) dati.Add(Loc.T("risposta in {0} ms", "response in {0} ms", Math.Round(m.RispostaMs.Value).ToString("0", Loc.CulturaDeiNumeri)));
        var fraseDati = string.Join(", ", dati);

        var b = fraseDati + ". " + Loc.T("In pratica {0}.", "In practice {0}.", CosaCiSiFa(m.ScaricaMbps!.Value));
        // Above 150 ms a warning about calls and games is added.
        if (m.RispostaMs is { } ms && ms > 150)
            b += " " + Loc.T("La risposta è lenta: videochiamate e giochi in rete ne risentono.", "The response is slow: video calls and online games suffer.");

        return b;
    }

    /// <summary>
    /// The error text is embedded mid-sentence, so its first letter is lowered.
    /// </summary>
    private static string PrimaMinuscola(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>I megabit al secondo dati i byte in un tempo: niente se il tempo è troppo breve per fare un conto.</summary>
    public static double? DaByte(long byteTotali, double secondi)
        => secondi <= 0.2 || byteTotali <= 0 ? null : byteTotali * 8d / secondi / 1_000_000;

    private static async Task<MisuraVelocita> MisuraVeraAsync(CancellationToken annulla)
    {
        var m = new MisuraVelocita();

        using var handler = new HttpClientHandler { DefaultProxyCredentials = CredentialCache.DefaultCredentials };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BraleTra");

        // 1) La risposta: quanto si aspetta prima che arrivi qualcosa.
        var tempi = new List<double>();
        for (var i = 0; i < 6; i++)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var r = await http.GetAsync($"{Indirizzo}__down?bytes=0", annulla).ConfigureAwait(false);
                if (!r.IsSuccessStatusCode) break;
                // The first request is not timed, since it also pays for opening the connection;
                // only the later five measure the round trip.
                if (i > 0) tempi.Add(sw.Elapsed.TotalMilliseconds);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !annulla.IsCancellationRequested)
            {
                m.Errore = Loc.T("il server di misura ({0}) non risponde, quindi internet non arriva fin lì", "the measuring server ({0}) doesn't answer, so the internet doesn't reach it", Server);
                return m;
            }
        }
        // The median of up to five timings: with 1, 2 and 90 ms sorted, index 5/2 = 2 is skipped
        // only if more samples follow; the middle value keeps one slow reply from setting the
        // result.
        if (tempi.Count > 0) { tempi.Sort(); m.RispostaMs = tempi[tempi.Count / 2]; }   // la mediana, così un colpo di tosse non falsa

        // 2) Si scarica in quattro flussi insieme per un po': quello che si somma è quello che arriva davvero dal server.
        var (byteAlto, sec) = await ParteAsync(Collegamenti, async (cl, fine, conta) =>
        {
            // Each of the four streams asks for a quarter of the cap, so the four together never
            // exceed 40 MB.
            using var r = await cl.GetAsync($"{Indirizzo}__down?bytes={ByteMassimiPerParte / Collegamenti}", HttpCompletionOption.ResponseHeadersRead, fine).ConfigureAwait(false);
            await using var flusso = await r.Content.ReadAsStreamAsync(fine).ConfigureAwait(false);
            var buf = new byte[64 * 1024];
            int k;
            while ((k = await flusso.ReadAsync(buf, fine).ConfigureAwait(false)) > 0) conta(k);
        }, http, annulla).ConfigureAwait(false);
        m.ScaricaMbps = DaByte(byteAlto, sec);

        if (m.ScaricaMbps is null)
        {
            m.Errore = Loc.T("dal server di misura non è arrivato quasi niente", "almost nothing arrived from the measuring server");
            return m;   // ci si ferma qui: senza la velocità in scaricamento la misura non vale nulla
        }

        // 3) E ora in trasmissione: si manda al server, che subito risponde ma almeno ha ricevuto tutto quello che abbiamo spedito.
        var (byteBassi, sec2) = await ParteAsync(Collegamenti, InvioABlocchi($"{Indirizzo}__up"), http, annulla).ConfigureAwait(false);
        m.InviaMbps = DaByte(byteBassi, sec2);

        m.Quando = DateTime.Now;
        return m;
    }

    /// <summary>Manda zeri al server di misura in blocchi crescenti, finché non si arriva al tetto o scade il tempo.</summary>
    internal static Func<HttpClient, CancellationToken, Action<int>, Task> InvioABlocchi(string indirizzo)
        => async (cl, fine, conta) =>
        {
            var zeri = new byte[2 * 1024 * 1024];
            var blocco = 64 * 1024;
            long mandati = 0;
            // Each of the four connections stops at a quarter of the byte cap, 10 MB, or when the
            // time limit fires.
            while (!fine.IsCancellationRequested && mandati < ByteMassimiPerParte / Collegamenti)
            {
                using var corpo = new ByteArrayContent(zeri, 0, blocco);
                using var r = await cl.PostAsync(indirizzo, corpo, fine).ConfigureAwait(false);
                if (!r.IsSuccessStatusCode) break;
                mandati += blocco;
                conta(blocco);
                // Blocks double from 64 KB up to the 2 MB buffer: 64, 128, 256 KB and so on, so
                // slow lines still report progress early and fast lines aren't slowed by tiny
                // requests.
                blocco = Math.Min(blocco * 2, zeri.Length);
            }
        };

    /// <summary>
    /// Fa lavorare <paramref name="quanti"/> collegamenti insieme per al massimo <see cref="SecondiPerParte"/> secondi e somma quello che passa:
    /// ogni "lavoro" (scarica o trasmetti) dice quanto è arrivato.
    /// Il tempo massimo conta già prima che partano: se la rete si blocca la misura finisce e dice quanto è arrivato.
    /// </summary>
    internal static async Task<(long @byte, double secondi)> ParteAsync(
        int quanti, Func<HttpClient, CancellationToken, Action<int>, Task> lavoro, HttpClient http, CancellationToken annulla)
    {
        long totale = 0;
        long ultimo = 0;
        using var tempo = CancellationTokenSource.CreateLinkedTokenSource(annulla);
        // The limit starts before the workers, so a stalled connection still ends the part after
        // eight seconds.
        tempo.CancelAfter(TimeSpan.FromSeconds(SecondiPerParte));

        var sw = Stopwatch.StartNew();
        await Task.WhenAll(Enumerable.Range(0, quanti).Select(_ => Task.Run(async () =>
        {
            // Each worker adds its bytes atomically because the four run on separate threads; the
            // tick of the latest chunk is overwritten each time so the largest one survives.
            try { await lavoro(http, tempo.Token, n => { Interlocked.Add(ref totale, n); Interlocked.Exchange(ref ultimo, sw.ElapsedTicks); }).ConfigureAwait(false); }
            catch { }
        }))).ConfigureAwait(false);
        // Only the caller's own cancellation is raised here; the internal time limit ending the
        // work is the normal way a part finishes.
        annulla.ThrowIfCancellationRequested();
        // Si tiene il tempo fino all'ultimo byte, non il timeout: le prove di trasmissione finiscono quando il server ha ricevuto tutto.
        var ultimoTick = Interlocked.Read(ref ultimo);
        // Time runs to the last counted chunk, not to the cancellation: 40 MB arriving by 3 s
        // gives 40·8/3 ≈ 112 Mbit/s instead of dividing by the 8 s limit. With nothing counted,
        // the whole elapsed time is used.
        var secondi = ultimoTick > 0 ? (double)ultimoTick / Stopwatch.Frequency : sw.Elapsed.TotalSeconds;
        return (Interlocked.Read(ref totale), secondi);
    }
}
