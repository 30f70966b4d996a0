using System.Text.Json.Serialization;
using System.IO;

namespace BraleTra.Helpers;

/// <summary>
/// Impostazioni dell'app, un file solo: settings.json nella cartella dei dati.
/// Al primo avvio si leggono i file separati che c'erano prima (mode.txt,
/// lang.txt, tutorial.done, telemetria.txt), poi non se ne usa più neanche uno.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Checked outside the lock in Current; the lock only guards creation and reset.
    /// </summary>
    private static AppSettings? _current;
    private static readonly object _lock = new();

    /// <summary>
    /// Vero quando settings.json non si apre: si parte con i valori di serie e
    /// in questa sessione non si salva, per non sovrascrivere il file.
    /// </summary>
    private static bool _salvataggioSospeso;

    /// <summary>
    /// Cosa è successo leggendo settings.json: «campi» (tenuti solo i campi
    /// leggibili), «riserva» (letto dalla copia di riserva), «serie» (ripartito
    /// dai valori di serie), vuoto se la lettura è andata bene.
    /// </summary>
    public static string ImpostazioniRipristinate { get; private set; } = "";

    public static void Ricarica()
    {
        // The next read of Current reloads from disk.
        lock (_lock) { _current = null; }
    }

    private static string FilePath => Path.Combine(PortablePaths.DataDir, "settings.json");

    private static readonly System.Text.Json.JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Lettura senza badare a maiuscole e minuscole nei nomi dei campi.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ReadOptions =
        new() { PropertyNameCaseInsensitive = true };

    public static AppSettings Current
    {
        get
        {
            // Fast path without a lock; a null seen here is checked again inside the lock.
            if (_current != null) return _current;
            lock (_lock)
            {
                _current ??= LoadOrMigrate();
                return _current;
            }
        }
    }

    private static AppSettings LoadOrMigrate()
    {
        string path = FilePath;
        bool esiste = false;
        try { esiste = File.Exists(path); } catch { }
        // The backup copy alone counts as an existing file: read it instead of migrating the old
        // files and overwriting it.
        if (esiste || File.Exists(AtomicFile.Riserva(path))) return Leggi(path);
        var firstTime = MigrateFromLegacy();
        firstTime.Normalize();
        // The first run writes settings.json at once, so the old files are never read again.
        firstTime.Save();
        return firstTime;
    }

    /// <summary>
    /// Legge settings.json, o la sua copia di riserva. Se il JSON non si
    /// deserializza intero, tiene i campi che si leggono ancora e mette da
    /// parte una copia del file com'era.
    /// </summary>
    private static AppSettings Leggi(string path)
    {
        var campiLetti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var incompleto = false;
        var esito = LetturaSicura.Leggi(path, testo =>
        {
            try
            {
                var letto = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(testo, ReadOptions);
                if (letto != null)
                {
                    // The callback can run twice, for the main file and then for the backup, so
                    // field names from the first attempt are dropped.
                    campiLetti.Clear();
                    using (var doc = System.Text.Json.JsonDocument.Parse(testo))
                        if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                            foreach (var prop in doc.RootElement.EnumerateObject()) campiLetti.Add(prop.Name);
                    // Reset for the same reason: a partial main file followed by a good backup
                    // must not count as incomplete.
                    incompleto = false;
                    return letto;
                }
            }
            catch (System.Text.Json.JsonException) { }
            catch (System.NotSupportedException) { }
            campiLetti.Clear();
            var parziale = LeggiCampoPerCampo(testo, campiLetti);
            // A null result, not JSON or not an object, leaves incompleto false and lets
            // LetturaSicura move on.
            incompleto = parziale != null;
            return parziale;
        }, "impostazioni");
        AppSettings fonte;
        switch (esito.Stato)
        {
            case StatoLettura.Letto:
            case StatoLettura.RecuperatoDallaRiserva:
                fonte = esito.Valore!;
                if (incompleto)
                {
                    // Il file com'era resta accanto, così i campi persi non spariscono
                    // senza traccia.
                    try
                    {
                        var copia = Path.Combine(Path.GetDirectoryName(path) ?? "",
                            "settings.guasto-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                        // overwrite false: a copy with the same name from the same second is kept,
                        // and the error is ignored.
                        File.Copy(path, copia, overwrite: false);
                    }
                    catch { }
                    BraleTra.Services.Log.Warn(
                        "impostazioni", "settings.json con campi illeggibili: tenuti quelli buoni, file com'era messo da parte.");
                    ImpostazioniRipristinate = "campi";
                }
                // Set after «campi», so recovery from the backup wins when both apply.
                if (esito.Stato == StatoLettura.RecuperatoDallaRiserva)
                    ImpostazioniRipristinate = "riserva";
                break;

            case StatoLettura.Bloccato:
                // Un file che non si apre non è «non c'era»: il programma parte con i
                // valori di serie, ma con il salvataggio chiuso — non si sovrascrive un
                // file rovinato con i valori di questa sessione.
                fonte = new AppSettings();
                _salvataggioSospeso = true;
                campiLetti.Clear();
                BraleTra.Services.Log.Warn("impostazioni",
                    "settings.json non si apre: valori di serie in memoria, nessun salvataggio in questa sessione.");
                break;

            default: // non esiste, o copia già messa da parte senza più un file originale
                fonte = new AppSettings();
                campiLetti.Clear();
                // Only a copy set aside with no original shows «serie»; a missing file shows
                // nothing.
                ImpostazioniRipristinate = esito.Stato == StatoLettura.MessoDaParte ? "serie" : "";
                break;
        }

        // After any imperfect read, if the two crash report fields were not both read back, the
        // choice is taken as made and off rather than falling to on by default through Normalize.
        if ((incompleto || esito.Stato is not (StatoLettura.Letto or StatoLettura.NonEsiste))
            && (!campiLetti.Contains("CrashReportsEnabled")
                || !campiLetti.Contains("CrashReportsChosenByUser")))
        {
            fonte.CrashReportsEnabled = false;
            fonte.CrashReportsChosenByUser = true;
        }
        fonte.Normalize();
        return fonte;
    }

    /// <summary>
    /// I campi pubblici scrivibili e senza [JsonIgnore], nell'ordine dichiarato.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.PropertyInfo> ProprietaSalvate()
    {
        foreach (var p in typeof(AppSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                && p.GetSetMethod() != null
                && p.GetCustomAttributes(typeof(JsonIgnoreAttribute), inherit: true).Length == 0)
                yield return p;
    }

    /// <summary>
    /// Legge campo per campo un JSON che non si deserializza intero: i campi
    /// che si possono ancora leggere non vanno persi in silenzio. Un testo che
    /// non è JSON, o non è un oggetto, dà null.
    /// </summary>
    internal static AppSettings? LeggiCampoPerCampo(string testo, HashSet<string> campiLetti)
    {
        System.Text.Json.JsonDocument doc;
        try { doc = System.Text.Json.JsonDocument.Parse(testo); }
        catch (System.Text.Json.JsonException) { return null; }
        using (doc)
        {
            // An array or a scalar at the root has no fields to take, so null.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var impostazioni = new AppSettings();
            var nomi = new Dictionary<string, System.Reflection.PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in ProprietaSalvate()) nomi[p.Name] = p;
            foreach (var campo in doc.RootElement.EnumerateObject())
            {
                if (!nomi.TryGetValue(campo.Name, out var membro)) continue;
                try
                {
                    var valore = System.Text.Json.JsonSerializer.Deserialize(campo.Value, membro.PropertyType, ReadOptions);
                    // A JSON null for a value type would make SetValue throw or zero it; the
                    // default is kept.
                    if (valore is null && membro.PropertyType.IsValueType) continue;
                    membro.SetValue(impostazioni, valore);
                    campiLetti.Add(membro.Name);
                }
                catch { /* solo questo campo resta sul default */ }
            }
            return impostazioni;
        }
    }

    private static AppSettings MigrateFromLegacy()
    {
        var s = new AppSettings();
        string dir;
        try { dir = PortablePaths.DataDir; } catch { return s; }
        try
        {
            var m = Path.Combine(dir, "mode.txt");
            if (File.Exists(m))
            {
                var v = File.ReadAllText(m).Trim();
                // Any value other than «esperto» counts as «base».
                s.Mode = v.Equals("esperto", StringComparison.OrdinalIgnoreCase) ? "esperto" : "base";
            }
        }
        catch { }
        try
        {
            var l = Path.Combine(dir, "lang.txt");
            if (File.Exists(l))
            {
                var v = File.ReadAllText(l).Trim().ToLowerInvariant();
                if (IsKnownLang(v)) s.Lang = v;
            }
        }
        catch { }
        try { s.TutorialSeen = File.Exists(Path.Combine(dir, "tutorial.done")); } catch { }
        try
        {
            var t = Path.Combine(dir, "telemetria.txt");
            // Only the exact text «off» disables telemetry; a missing file leaves it at the
            // default.
            if (File.Exists(t)) s.TelemetryEnabled = File.ReadAllText(t).Trim() != "off";
        }
        catch { }
        return s;
    }

    public void Save()
    {
        // Si salva da thread diversi: il lucchetto tiene in fila le scritture.
        try { lock (_lock)
        {
            // Checked inside the lock, so no write slips through once saving is suspended.
            if (_salvataggioSospeso) return; // file illeggibile: non sovrascriverlo
            var json = System.Text.Json.JsonSerializer.Serialize(this, WriteOptions);
            if (!CodaSuDisco.ScriviTesto(FilePath, json, true))
                BraleTra.Services.Log.Warn("impostazioni", "settings.json non salvato: il file resta com'era.");
        } }
        catch { }
    }

    /// <summary>
    /// Torna ai valori di serie: li mette in memoria al posto di quelli
    /// correnti e li salva.
    /// </summary>
    public static void RipristinaAiValoriDiSerie()
    {
        lock (_lock)
        {
            var fresh = new AppSettings();
            fresh.Normalize();
            // Set before Save so readers of Current see the defaults even if the write fails.
            _current = fresh;
            fresh.Save();
        }
    }

    /// <summary>
    /// Settings is a plain deserialized bucket; validate enum-like strings so a
    /// hand-edited or stale JSON can't hide the shell behind a mode that doesn't
    /// exist.
    /// </summary>
    internal void Normalize()
    {
        // Mode: an empty Mode means "first run -> show welcome";
        // an unknown value gets the same treatment, NOT a silent default.
        var modeNorm = (Mode ?? "").Trim().ToLowerInvariant();
        Mode = modeNorm == "esperto" ? "esperto" : modeNorm == "base" ? "base" : "";
        // Lang: unknown -> "auto" (the shell resolves from the Windows language).
        var langNorm = (Lang ?? "").Trim().ToLowerInvariant();
        Lang = IsKnownLang(langNorm) ? langNorm : "auto";
        // Finché l'utente non ha scelto, l'invio dei rapporti d'errore resta acceso.
        if (!CrashReportsChosenByUser)
            CrashReportsEnabled = true;
        var reviewNorm = (ReviewInviteState ?? "").Trim().ToLowerInvariant();
        ReviewInviteState = reviewNorm is "later" or "never" or "sent" ? reviewNorm : "";
        // A negative count, from a hand-edited file, becomes zero.
        if (ReviewCleanupCount < 0) ReviewCleanupCount = 0;
        ReviewLaterDate ??= "";
        // Tema: finché l'utente non l'ha scelto resta scuro; una scelta fuori
        // elenco (file modificato a mano) vale scuro anche lei.
        string theme = (Theme ?? "").Trim().ToLowerInvariant();
        // Without a user choice the theme is always dark, whatever the file holds.
        if (!ThemeChosenByUser)
            Theme = "dark";
        else
            Theme = theme == "light" || theme == "system" ? theme : "dark";
        // The opening page is checked against AvviaConAssistente, so the order of the two fields
        // in the file does not matter.
        PaginaApertura = PaginaDiApertura.Normalizza(PaginaApertura, AvviaConAssistente);
        UltimaPagina ??= "";
    }

    private static bool IsKnownLang(string v) => v is "it" or "en" or "auto";

    // "" = first run -> welcome.
    public string Mode { get; set; } = "";

    // "auto" = resolve from Windows language.
    public string Lang { get; set; } = "auto";

    public bool TutorialSeen { get; set; }
    public bool TelemetryEnabled { get; set; }
    public bool AvvioAutomaticoDeciso { get; set; }
    public bool AvvioPerTelefonoDeciso { get; set; }
    public bool TelemetriaChiesta { get; set; }
    public int LicenseNagCount { get; set; }

    public string NovitaViste { get; set; } = "";

    public bool CrashReportsEnabled { get; set; } = true;
    public bool CrashReportsChosenByUser { get; set; }
    public string Theme { get; set; } = "dark";
    public bool ThemeChosenByUser { get; set; }
    public bool TestoGrande { get; set; }
    public bool MenuCompresso { get; set; }
    public bool AltoContrasto { get; set; }
    public bool? FinestraIngrandita { get; set; }
    public string VociFissateInCima { get; set; } = "";
    public bool CheckUpdatesOnStart { get; set; } = true;
    public bool AvviaConAssistente { get; set; } = true;
    public string PaginaApertura { get; set; } = "";
    public string UltimaPagina { get; set; } = "";

    public string TessereNascoste { get; set; } = "";
    public string TessereOrdine { get; set; } = "";

    public string VitaliNascoste { get; set; } = "";
    public string SezioniNascoste { get; set; } = "";
    public string VitaliOrdine { get; set; } = "";
    public string SezioniOrdine { get; set; } = "";

    public Dictionary<string, string> Personalizzazioni { get; set; } = new();

    /// <summary>
    /// A missing key, a null key, a null map or a null value all give an empty string.
    /// </summary>
    public string Personalizzazione(string chiave)
        => (Personalizzazioni is not null && chiave is not null && Personalizzazioni.TryGetValue(chiave, out var v)) ? v ?? "" : "";

    public void ImpostaPersonalizzazione(string chiave, string? valore)
    {
        if (string.IsNullOrWhiteSpace(chiave)) return;
        Personalizzazioni ??= new Dictionary<string, string>();
        // A blank value removes the key instead of storing it, so Personalizzazione returns "" for
        // it.
        if (string.IsNullOrWhiteSpace(valore)) Personalizzazioni.Remove(chiave);
        else Personalizzazioni[chiave] = valore!;
    }

    public string AreeSaluteEscluse { get; set; } = "";

    public string LastUpdateAttemptVersion { get; set; } = "";

    public string LastUpdateNotifiedVersion { get; set; } = "";

    public int LastUpdateAttemptCount { get; set; }

    /// <summary>
    /// MinValue stands for never notified.
    /// </summary>
    public System.DateTime LastUpdateNotifyUtc { get; set; } = System.DateTime.MinValue;

    public bool FacciaAssistente { get; set; } = true;

    public bool FacciaSiFaViva { get; set; } = true;

    public bool AnimazioneMedaglie { get; set; } = true;

    public bool SentinellaAccesa { get; set; } = true;

    public int SentinellaSpazioPercento { get; set; }
    public int SentinellaAvvioAumento { get; set; }
    public int SentinellaSaluteCalo { get; set; }

    public bool InvitoAlCaffe { get; set; } = true;
    public System.DateTime? UltimoInvitoAlCaffe { get; set; }

    public bool AvvisoServizio { get; set; } = true;
    public bool AvvisoSpazio { get; set; } = true;
    public bool AvvisoBackup { get; set; } = true;
    public bool AvvisoSalute { get; set; } = true;
    public bool AvvisoAvvio { get; set; } = true;
    public bool AvvisoDisco { get; set; } = true;
    public bool AvvisoCrash { get; set; } = true;
    public bool AvvisoPeriferica { get; set; } = true;
    public bool AvvisoBatteria { get; set; } = true;
    public bool AvvisoGuardiano { get; set; } = true;

    public int GiorniDiario { get; set; } = 365;

    public string ReviewInviteState { get; set; } = "";

    public string ReviewLaterDate { get; set; } = "";

    public int ReviewCleanupCount { get; set; }

    public string CrashNostriSegnalatiFino { get; set; } = "";

    public bool ChiusuraSenzaConferma { get; set; }

    public bool RestorePointBeforeRiskyOps { get; set; } = true;

    public string ChiaveBitLockerSalvata { get; set; } = "";

    public AppSettings() { }
}
