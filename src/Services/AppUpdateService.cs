using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La versione di BraleTra e i suoi aggiornamenti. Il server degli aggiornamenti (spostabile con
/// l'impostazione BRALETRA_AGGIORNAMENTI) pubblica in versione.json l'ultima versione, le novità,
/// l'indirizzo del Setup e la sua impronta SHA-256. Con un clic si scarica il Setup, se ne
/// controlla l'impronta, lo si avvia e BraleTra si chiude: si riapre a installazione finita.
/// </summary>
public static class AppUpdateService
{
    private static string Base => IndirizziDeiServer.Base(IndirizziDeiServer.Aggiornamenti, "https://downloads.example/");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>La versione installata, a tre numeri; null se non si legge.</summary>
    public static string? CurrentVersionText => typeof(AppUpdateService).Assembly.GetName().Version?.ToString(3);

    /// <summary>La copia vera: il processo è BraleTra stesso, non un banco di prova che ne carica il codice.</summary>
    public static bool EAppVera => Assembly.GetEntryAssembly() == typeof(AppUpdateService).Assembly;

    /// <summary>Una compilazione di sviluppo (Debug).</summary>
    public static bool CompilazioneDiSviluppo =>
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>Il modo prova delle notifiche, con l'impostazione BRALETRA_PROVA_NOTIFICHE=1.</summary>
    public static bool ModoProvaNotifica => Environment.GetEnvironmentVariable("BRALETRA_PROVA_NOTIFICHE") == "1";

    /// <summary>Chiede al server l'ultima versione pubblicata; non lancia per la rete che manca.</summary>
    public static async Task<UpdateInfo> CheckAsync(CancellationToken annulla = default)
    {
        var attuale = CurrentVersionText ?? "";
        string testo;
        try
        {
            using var r = await Http.GetAsync(Base + "versione.json", annulla).ConfigureAwait(false);
            if (!r.IsSuccessStatusCode)
                return new UpdateInfo { Esito = EsitoControllo.NonRaggiunto, CurrentVersion = attuale };
            testo = await r.Content.ReadAsStringAsync(annulla).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (annulla.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log.Warn("update", "server degli aggiornamenti non raggiunto: " + ex.Message);
            return new UpdateInfo { Esito = EsitoControllo.NonRaggiunto, CurrentVersion = attuale };
        }
        return Leggi(testo, attuale);
    }

    /// <summary>
    /// La risposta del server: {"version", "notes", "url", "sha256"}. Senza una versione leggibile
    /// la risposta non è valida; la versione nuova c'è solo se supera quella installata.
    /// </summary>
    internal static UpdateInfo Leggi(string json, string attuale)
    {
        var info = new UpdateInfo { Esito = EsitoControllo.RispostaNonValida, CurrentVersion = attuale };
        try
        {
            using var doc = JsonDocument.Parse(json);
            var radice = doc.RootElement;
            if (radice.ValueKind != JsonValueKind.Object) return info;
            string Campo(string nome) => radice.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Trim() : "";
            var versione = Campo("version");
            if (Numero(versione) is not { } pubblicata) return info;
            info.Esito = EsitoControllo.Riuscito;
            info.LatestVersion = versione;
            info.Notes = Campo("notes");
            info.DownloadUrl = Campo("url");
            info.Sha256 = Campo("sha256");
            info.Available = Numero(attuale) is { } installata && pubblicata > installata && info.DownloadUrl.Length > 0;
        }
        catch (JsonException) { }
        return info;
    }

    /// <summary>Il numero di una versione, pareggiato a quattro campi («10.2» e «10.2.0.0» sono uguali).</summary>
    internal static Version? Numero(string? testo)
    {
        var pezzi = (testo ?? "").Trim().Split('.');
        if (pezzi.Length is < 2 or > 4) return null;
        return Version.TryParse(string.Join(".", pezzi) + string.Concat(Enumerable.Repeat(".0", 4 - pezzi.Length)), out var v) ? v : null;
    }

    /// <summary>
    /// Il controllo periodico (con l'interruttore degli aggiornamenti acceso): segna quel che sa per
    /// le pagine e, per una versione nuova, lo dice una volta con un avviso.
    /// </summary>
    public static void NotifyViaTrayIfAvailable(INotificatoreAvvisi notificatore)
    {
        if (notificatore == null || !AppSettings.Current.CheckUpdatesOnStart) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var info = await CheckAsync().ConfigureAwait(false);
                AggiornamentoDisponibile.SegnaEsito(info.Esito);
                if (info.CheckFailed) return;
                if (!info.Available) { AggiornamentoDisponibile.Niente(info.LatestVersion); return; }
                AggiornamentoDisponibile.Segna(info.LatestVersion, info.CurrentVersion, info.Notes, info.DownloadUrl, info.Sha256);
                var s = AppSettings.Current;
                if (s.LastUpdateNotifiedVersion == info.LatestVersion) return;
                var avviso = new AvvisoDaMostrare
                {
                    Tipo = TipoAvviso.Aggiornamento,
                    Titolo = Loc.T("C'è una versione nuova di BraleTra", "A new version of BraleTra is available"),
                    Testo = Loc.T("La versione {0} è pronta: si installa dalla pagina Aggiornamenti, con un clic.",
                        "Version {0} is ready: install it from the Updates page, with one click.", info.LatestVersion),
                    Pagina = "UpdatesPage",
                    Impronta = info.LatestVersion,
                    UnaVoltaSola = true,
                };
                if (!notificatore.Mostra(avviso, null)) return;
                s.LastUpdateNotifiedVersion = info.LatestVersion;
                s.LastUpdateNotifyUtc = DateTime.UtcNow;
                s.Save();
            }
            catch (Exception ex) { Log.Warn("update", "controllo periodico non riuscito: " + ex.Message); }
        });
    }

    /// <summary>
    /// Installa la versione nuova: riletto il server, scarica il Setup, ne controlla l'impronta,
    /// lo avvia e chiude BraleTra. Non lancia: l'esito dice com'è andata.
    /// </summary>
    public static async Task<EsitoInstallazione> InstallaOraAsync(string versione, string versioneAttuale, string url,
        string sha256, string note, IProgress<StatoAggiornamento>? progresso, CancellationToken annulla)
    {
        try
        {
            // L'avviso può essere di ieri: vale quel che il server dice adesso.
            var info = await CheckAsync(annulla).ConfigureAwait(false);
            if (!info.CheckFailed)
            {
                if (!info.Available) return new EsitoInstallazione { GiaAggiornato = true };
                (versione, url, sha256) = (info.LatestVersion, info.DownloadUrl, info.Sha256);
            }
            if (string.IsNullOrWhiteSpace(url))
                return new EsitoInstallazione { Errore = Loc.T("Non si sa da dove scaricare la versione nuova.", "It isn't known where to download the new version from.") };

            var cartella = Path.Combine(Path.GetTempPath(), "BraleTra-aggiornamento");
            Directory.CreateDirectory(cartella);
            var setup = Path.Combine(cartella, "BraleTra-Setup-" + versione + ".exe");
            await ScaricaAsync(url, setup, versione, progresso, annulla).ConfigureAwait(false);

            progresso?.Report(new StatoAggiornamento { Fase = FaseAggiornamento.Verifica,
                Testo = Loc.T("Passo 2 di 3: controllo che il pacchetto sia autentico…", "Step 2 of 3: checking the package is genuine…") });
            if (!ImprontaGiusta(setup, sha256))
            {
                try { File.Delete(setup); } catch { }
                return new EsitoInstallazione { Errore = Loc.T("Il pacchetto scaricato non corrisponde a quello pubblicato, quindi non è stato installato.",
                    "The downloaded package doesn't match the published one, so it wasn't installed.") };
            }
            annulla.ThrowIfCancellationRequested();

            progresso?.Report(new StatoAggiornamento { Fase = FaseAggiornamento.Installazione,
                Testo = Loc.T("Passo 3 di 3: installo e riapro BraleTra…", "Step 3 of 3: installing and reopening BraleTra…") });
            AvviaIlSetup(setup);
            var s = AppSettings.Current;
            s.LastUpdateAttemptCount = s.LastUpdateAttemptVersion == versione ? s.LastUpdateAttemptCount + 1 : 1;
            s.LastUpdateAttemptVersion = versione;
            s.Save();
            progresso?.Report(new StatoAggiornamento { Fase = FaseAggiornamento.Fatto,
                Testo = Loc.T("Passo 3 di 3: installo e riapro BraleTra…", "Step 3 of 3: installing and reopening BraleTra…") });
            Log.Info("update", "Setup della versione " + versione + " avviato: BraleTra si chiude");
            var app = System.Windows.Application.Current;
            app?.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
            return new EsitoInstallazione { Partita = true };
        }
        catch (OperationCanceledException) { return new EsitoInstallazione { Annullato = true }; }
        catch (Exception ex)
        {
            return new EsitoInstallazione { Errore = MessaggioDiErrore.PerLUtente("aggiornamenti", "installazione della versione nuova di BraleTra", ex) };
        }
    }

    private static async Task ScaricaAsync(string url, string file, string versione, IProgress<StatoAggiornamento>? progresso, CancellationToken annulla)
    {
        using var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, annulla).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        long totale = r.Content.Headers.ContentLength ?? -1, fatti = 0;
        var testo = Loc.T("Passo 1 di 3: scarico la versione {0}…", "Step 1 of 3: downloading version {0}…", versione);
        await using var da = await r.Content.ReadAsStreamAsync(annulla).ConfigureAwait(false);
        await using var a = File.Create(file);
        var blocco = new byte[81920];
        int n, ultimo = -1;
        while ((n = await da.ReadAsync(blocco, annulla).ConfigureAwait(false)) > 0)
        {
            await a.WriteAsync(blocco.AsMemory(0, n), annulla).ConfigureAwait(false);
            fatti += n;
            // Un segno per punto percentuale (o per megabyte, se il totale non si sa), non per blocco.
            int passo = totale > 0 ? (int)(fatti * 100 / totale) : (int)(fatti >> 20);
            if (passo == ultimo) continue;
            ultimo = passo;
            progresso?.Report(new StatoAggiornamento { Fase = FaseAggiornamento.Download, Scaricati = fatti, Totale = totale,
                Percentuale = totale > 0 ? passo : -1, Testo = testo });
        }
    }

    /// <summary>L'impronta SHA-256 del file è quella pubblicata; senza impronta pubblicata non si installa.</summary>
    internal static bool ImprontaGiusta(string file, string sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256)) return false;
        using var f = File.OpenRead(file);
        return string.Equals(Convert.ToHexString(SHA256.HashData(f)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Il Setup parte da PowerShell, che ne chiede i permessi, ne aspetta la fine e riapre BraleTra.
    /// </summary>
    private static void AvviaIlSetup(string setup)
    {
        static string Tra(string s) => "'" + s.Replace("'", "''") + "'";
        var comando = "Start-Process -FilePath " + Tra(setup) + " -ArgumentList '/passive','/norestart' -Wait; Start-Process -FilePath "
            + Tra(EseguibileCorrente.Aperto);
        Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ArgumentList = { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", comando },
            UseShellExecute = false,
            CreateNoWindow = true,
        })?.Dispose();
    }

    /// <summary>Apre nel browser la pagina del Setup sul server degli aggiornamenti; vero se si è aperta.</summary>
    public static bool ApriScaricamentoDalSito() => ApriDocumento.ApriIndirizzo(Base + "setup.exe");

    /// <summary>
    /// L'esito dell'ultima installazione automatica: vuoto se non ce n'è stata una o se è arrivata
    /// (e allora il ricordo si cancella), altrimenti la frase che dice che non è riuscita.
    /// </summary>
    public static string EsitoUltimaInstallazione()
    {
        var s = AppSettings.Current;
        var frase = FraseDellUltimaInstallazione(s.LastUpdateAttemptVersion, s.LastUpdateAttemptCount, CurrentVersionText ?? "");
        if (frase.Length == 0 && s.LastUpdateAttemptVersion.Length > 0)
        {
            s.LastUpdateAttemptVersion = "";
            s.LastUpdateAttemptCount = 0;
            s.Save();
        }
        return frase;
    }

    internal static string FraseDellUltimaInstallazione(string tentata, int volte, string installata)
    {
        if (string.IsNullOrWhiteSpace(tentata)) return "";
        if (Numero(installata) is { } i && Numero(tentata) is { } t && i >= t) return "";
        return volte > 1
            ? Loc.T("L'installazione automatica della versione {0} non è riuscita per {1} volte: è ancora installata la {2}.",
                "The automatic install of version {0} didn't succeed {1} times: version {2} is still installed.", tentata, volte, installata)
            : Loc.T("L'installazione automatica della versione {0} non è riuscita: è ancora installata la {1}.",
                "The automatic install of version {0} didn't succeed: version {1} is still installed.", tentata, installata);
    }
}
