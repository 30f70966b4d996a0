/*
 * Applies named groups of Windows registry settings and lets each applied batch be undone later.
 * Gruppi is the fixed catalogue. Applica reads each value through IRegistroPrivacy and skips
 * values already at the target. For every value it changes, it stores the old value with
 * VelocizzaPrima and adds the value's code to a LottoPrivacy batch, which is kept in a JSON
 * history file. Annulla goes through a batch's codes, writes back the remembered values and drops
 * the batch from the history. RegistroVero is the implementation that works on the real HKCU and
 * HKLM hives.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Toglie a Windows tutti i suoi modi di spiarti e venderti: pubblicità, consigli
/// delle app, feedback, ricerca con Bing, prompt dell'IA, Copilot.
/// </summary>
public sealed class PrivacyService
{
    /// <summary>
    /// Both file names are combined with the folder passed to the constructor, so the history and
    /// the remembered previous values sit side by side.
    /// </summary>
    public const string FileLotti = "privacy-lotti.json";
    public const string FilePrima = "privacy-prima.json";

    private readonly IRegistroPrivacy _registro;
    /// <summary>
    /// Keeps, per value code, what the registry held before a change; Applica fills it through
    /// Ricorda and Annulla reads it through Ricordato and DaRimettere.
    /// </summary>
    private readonly VelocizzaPrima _prima;
    private readonly string _percorsoLotti;

    public PrivacyService(IRegistroPrivacy registro, string cartella)
    {
        _registro = registro;
        // The previous-values store is created here and owned by this instance; it is never passed
        // in from outside.
        _prima = new VelocizzaPrima(Path.Combine(cartella, FilePrima));
        _percorsoLotti = Path.Combine(cartella, FileLotti);
    }

    /// <summary>
    /// Builds the service on the real registry, with both JSON files in PortablePaths.DataDir.
    /// </summary>
    public static PrivacyService DelProfilo() =>
        new(new RegistroVero(), PortablePaths.DataDir);

    private const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string Avanzate = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Ends with a backslash so that a capability name, such as "generativeAI", can be appended
    /// straight to it.
    /// </summary>
    private const string Consensi = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    /// <summary>
    /// U builds an HKCU value and M an HKLM value; the kind defaults to DWord, so string values
    /// such as "Deny" must pass RegistryValueKind.String.
    /// </summary>
    private static ValorePrivacy U(string chiave, string nome, string valore, RegistryValueKind tipo = RegistryValueKind.DWord)
        => new("HKCU", chiave, nome, valore, tipo);
    private static ValorePrivacy M(string chiave, string nome, string valore, RegistryValueKind tipo = RegistryValueKind.DWord)
        => new("HKLM", chiave, nome, valore, tipo);

    /// <summary>
    /// This is an expression-bodied property, so every access builds a new array; Annulla and
    /// GruppoDi rebuild it on each lookup. The fifth argument is true for every group except
    /// permessi_app.
    /// </summary>
    public static IReadOnlyList<GruppoPrivacy> Gruppi => new[]
    {
        new GruppoPrivacy("suggerimenti", "Megaphone24",
            Loc.T("Niente pubblicità e app installate da sole", "No ads and no apps installed on their own"),
            Loc.T("Windows smette di installare app da solo e di mostrare consigli e promozioni in Start e nelle Impostazioni.", "Windows stops installing apps on its own and stops showing tips and promotions in Start and Settings."),
            true, new[]
            {
                U(Cdm, "SilentInstalledAppsEnabled", "0"),
                U(Cdm, "SystemPaneSuggestionsEnabled", "0"),
                U(Cdm, "SoftLandingEnabled", "0"),
                U(Cdm, "SubscribedContent-338388Enabled", "0"),
                U(Cdm, "SubscribedContent-338389Enabled", "0"),
                U(Cdm, "SubscribedContent-338393Enabled", "0"),
                U(Cdm, "SubscribedContent-353694Enabled", "0"),
                U(Cdm, "SubscribedContent-353696Enabled", "0"),
                U(Avanzate, "Start_IrisRecommendations", "0"),
                U(Avanzate, "Start_AccountNotifications", "0"),
            }),
        new GruppoPrivacy("su_misura", "PersonCircle24",
            Loc.T("Niente pubblicità su misura", "No tailored ads"),
            Loc.T("Le app e Microsoft non usano più il tuo ID pubblicitario e i dati di diagnostica per proporti offerte su misura.", "Apps and Microsoft no longer use your advertising ID and diagnostic data to offer you tailored deals."),
            true, new[]
            {
                U(@"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", "0"),
                U(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", "0"),
            }),
        new GruppoPrivacy("ia", "BrainCircuit24",
            Loc.T("Niente Copilot e IA di Windows", "No Copilot or Windows AI"),
            Loc.T("Toglie Copilot dalla barra, spegne Recall (le foto continue dello schermo) e nega alle app l’IA di Windows.", "Removes Copilot from the taskbar, turns off Recall (continuous snapshots of the screen) and denies apps Windows AI."),
            true, new[]
            {
                U(Avanzate, "ShowCopilotButton", "0"),
                U(@"Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", "1"),
                U(@"Software\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", "1"),
                U(Consensi + "generativeAI", "Value", "Deny", RegistryValueKind.String),
                U(Consensi + "systemAIModels", "Value", "Deny", RegistryValueKind.String),
            }),
        new GruppoPrivacy("ricerca_web", "Search24",
            Loc.T("Ricerca in Start senza internet", "Start search without the internet"),
            Loc.T("Cercando in Start trovi app, file e impostazioni del computer, senza risultati e notizie dal web.", "Searching in Start finds apps, files and settings on the computer, without web results and news."),
            true, new[]
            {
                U(@"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", "1"),
            }),
        new GruppoPrivacy("widget", "News24",
            Loc.T("Niente notizie e widget", "No news and widgets"),
            Loc.T("Toglie dalla barra delle applicazioni il pannello delle notizie, del meteo e dei widget.", "Removes the news, weather and widgets panel from the taskbar."),
            true, new[]
            {
                M(@"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", "0"),
            }),
        new GruppoPrivacy("feedback", "ChatBubblesQuestion24",
            Loc.T("Niente richieste di feedback", "No feedback requests"),
            Loc.T("Windows non ti chiede più di dare un voto o un parere sulle sue funzioni.", "Windows no longer asks you to rate or comment on its features."),
            true, new[]
            {
                U(@"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", "0"),
                U(@"Software\Microsoft\Siuf\Rules", "PeriodInNanoSeconds", "0"),
            }),
        new GruppoPrivacy("scrittura", "Keyboard24",
            Loc.T("Quello che scrivi resta sul computer", "What you type stays on the computer"),
            Loc.T("Windows smette di raccogliere come scrivi e digiti per migliorare i dizionari e i servizi di Microsoft.", "Windows stops collecting how you write and type to improve Microsoft dictionaries and services."),
            true, new[]
            {
                U(@"Software\Microsoft\Personalization\Settings", "AcceptedPrivacyPolicy", "0"),
                U(@"Software\Microsoft\InputPersonalization", "RestrictImplicitInkCollection", "1"),
                U(@"Software\Microsoft\InputPersonalization", "RestrictImplicitTextCollection", "1"),
                U(@"Software\Microsoft\InputPersonalization\TrainedDataStore", "HarvestContacts", "0"),
                U(@"Software\Microsoft\Input\TIPC", "Enabled", "0"),
            }),
        new GruppoPrivacy("diagnostica", "DataUsage24",
            Loc.T("Dati di diagnostica: solo gli obbligatori", "Diagnostic data: required only"),
            Loc.T("Windows manda a Microsoft solo i dati necessari al suo funzionamento. Su Windows Home e Pro sotto questo livello non si scende.", "Windows sends Microsoft only the data it needs to work. On Windows Home and Pro it can't go lower than this."),
            true, new[]
            {
                M(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "AllowTelemetry", "1"),
            }),
        new GruppoPrivacy("permessi_app", "ShieldLock24",
            Loc.T("Le app non leggono il tuo account e le altre app", "Apps don't read your account and other apps"),
            Loc.T("Nega alle app il nome e la foto del tuo account e le informazioni sulle altre app. Alcune app, come posta e chat, potrebbero funzionare peggio: per questo non è spuntata.", "Denies apps your account name and picture and information about other apps. Some apps, such as mail and chat, might work less well: that's why it isn't selected."),
            false,
            new[]
            {
                U(Consensi + "userAccountInformation", "Value", "Deny", RegistryValueKind.String),
                U(Consensi + "appDiagnostics", "Value", "Deny", RegistryValueKind.String),
            }),
    };

    /// <summary>Quanti valori di un gruppo sono già nella forma che proponiamo.</summary>
    public int QuantiGiaCosi(GruppoPrivacy g)
        => g.Valori.Count(v => Uguali(LeggiSicuro(v), v.Valore));

    /// <summary>
    /// Applica la scelta fatta, ricordando per ogni valore com'era prima. I gruppi che
    /// non sono riusciti finiscono in errori; se non è cambiato nulla restituisce null.
    /// </summary>
    public LottoPrivacy? Applica(IEnumerable<GruppoPrivacy> gruppi, DateTime quando, List<string> errori)
    {
        // The batch is identified only by Quando; ScriviLotto and TogliLotto match stored batches
        // by that timestamp, so two batches with the same time replace each other.
        var lotto = new LottoPrivacy { Quando = quando };
        // Le chiavi della macchina si toccano solo se il PC di sicuro non è gestito.
        bool? gestito = null;
        // Any exception leaves gestito null, which the check below treats like a managed PC.
        try { gestito = Risoluzioni.RegolaDellAzione.LeggiGestito(); } catch { }
        foreach (var g in gruppi)
        {
            // Records whether at least one value of this group was actually written, so the group
            // id is kept only in that case.
            var condizione = false;
            foreach (var v in g.Valori)
            {
                // gestito != false covers both true and null, so an HKLM value is written only
                // when the check has returned false.
                if (v.Radice == "HKLM" && gestito != false)
                {
                    // The Contains check stops the group name being added once for each HKLM
                    // value; the loop continues with the group's other values.
                    if (!errori.Contains(g.Nome)) errori.Add(g.Nome);
                    Log.Info("privacy", $"{v.Codice}: PC gestito o non letto, criterio della macchina non toccato");
                    continue;
                }
                try
                {
                    var prima = _registro.Leggi(v);
                    // A value that already matches, compared as Uguali does, is neither remembered
                    // nor put in the batch.
                    if (Uguali(prima, v.Valore)) continue;
                    // The old value is stored before the write, so it is already on record if the
                    // write fails or the process stops.
                    _prima.Ricorda(v.Codice, prima, v.Valore);
                    lotto.Valori.Add(v.Codice);
                    // The group id is added only when it differs from the last one added, so a
                    // group with several changed values appears once.
                    if (g.Id != lotto.Gruppi.LastOrDefault()) lotto.Gruppi.Add(g.Id);
                    // Il lotto si scrive prima del registro: se il processo si ferma
                    // a metà, il valore cambiato resta comunque da annullare.
                    ScriviLotto(lotto);
                    // If the write fails, the code is taken out of the batch in memory and the
                    // exception is passed to the catch below; the saved file keeps the code until
                    // the next ScriviLotto or TogliLotto.
                    try { _registro.Scrivi(v, v.Valore); }
                    catch { lotto.Valori.Remove(v.Codice); throw; }
                    condizione = true;
                }
                catch (Exception e)
                {
                    errori.Add(g.Nome);
                    Log.Warn("privacy", $"{v.Codice}: {e.Message}");
                    // Any value already written in this group stays written and remains in the
                    // batch.
                    break; // Il resto del gruppo non parte se questo non è toccato
                }
            }
            // Removes the id only if it was added in this pass and nothing was written, for
            // example when the only write failed.
            if (!condizione) lotto.Gruppi.Remove(g.Id);
        }
        // Removes any entry that an earlier ScriviLotto saved for this batch, such as one whose
        // write then failed, and returns null.
        if (lotto.Valori.Count == 0) { TogliLotto(lotto); return null; }
        ScriviLotto(lotto);
        return lotto;
    }

    /// <summary>
    /// Loads the whole history, replaces the entry with the same Quando and puts a copy first, so
    /// the newest batch comes first in the file.
    /// </summary>
    private void ScriviLotto(LottoPrivacy lotto)
    {
        var lotti = Lotti();
        lotti.RemoveAll(l => l.Quando == lotto.Quando);
        lotti.Insert(0, new LottoPrivacy
        {
            Quando = lotto.Quando,
            Gruppi = [.. lotto.Gruppi],
            Valori = [.. lotto.Valori],
        });
        SalvaLotti(lotti);
    }

    private void TogliLotto(LottoPrivacy lotto)
    {
        var lotti = Lotti();
        if (lotti.RemoveAll(l => l.Quando == lotto.Quando) > 0) SalvaLotti(lotti);
    }

    /// <summary>Rimette un lotto a come era: solo i valori che sono rimasti così come l’abbiamo lasciati.</summary>
    public List<string> Annulla(LottoPrivacy lotto, List<string> errori)
    {
        // Group names of values that DaRimettere declines to restore; these values are not
        // written.
        var toccati = new List<string>();
        foreach (var codice in lotto.Valori)
        {
            // Codes that are no longer in the catalogue are skipped, and so are codes with no
            // remembered previous value.
            var v = Gruppi.SelectMany(g => g.Valori).FirstOrDefault(x => x.Codice == codice);
            if (v is null || !_prima.Ricordato(codice, out var prima)) continue;
            try
            {
                // Passes the current registry value; if da comes back null, RegistroVero.Scrivi
                // deletes the value instead of writing it.
                if (_prima.DaRimettere(codice, _registro.Leggi(v), null, out var da))
                    _registro.Scrivi(v, da);
                else toccati.Add(GruppoDi(codice));
            }
            catch (Exception e)
            {
                // A failure on one value is recorded by group name, and the loop goes on with the
                // rest.
                errori.Add(GruppoDi(codice));
                Log.Warn("privacy", $"annullo {codice}: {e.Message}");
            }
        }
        var lotti = Lotti();
        // The batch leaves the history only if both the time and the sequence of codes match. It
        // is removed even when some values were skipped or failed.
        lotti.RemoveAll(l => l.Quando == lotto.Quando && l.Valori.SequenceEqual(lotto.Valori));
        SalvaLotti(lotti);
        // Distinct is needed because several codes of one group can map to the same name.
        return toccati.Distinct().ToList();
    }

    /// <summary>
    /// Gives the name of the catalogue group holding the code, or the code itself if no group holds
    /// it.
    /// </summary>
    public static string GruppoDi(string codice) =>
        Gruppi.FirstOrDefault(g => g.Valori.Any(v => v.Codice == codice))?.Nome ?? codice;

    /// <summary>
    /// A missing file, JSON that reads as null, or a read or parse error all give an empty list;
    /// only the error case is logged.
    /// </summary>
    public List<LottoPrivacy> Lotti()
    {
        try
        {
            return File.Exists(_percorsoLotti)
                ? JsonSerializer.Deserialize<List<LottoPrivacy>>(File.ReadAllText(_percorsoLotti)) ?? new()
                : new();
        }
        catch (Exception e) { Log.Warn("privacy", $"cronologia non letta: {e.Message}"); return new(); }
    }

    /// <summary>
    /// Write errors are only logged, so a failed save leaves the earlier history on disk.
    /// </summary>
    private void SalvaLotti(List<LottoPrivacy> lotti)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_percorsoLotti)!);
            File.WriteAllText(_percorsoLotti, JsonSerializer.Serialize(lotti));
        }
        catch (Exception e) { Log.Warn("privacy", $"cronologia non salvata: {e.Message}"); }
    }

    /// <summary>
    /// Turns any read error into null, which never equals a target value, so QuantiGiaCosi counts
    /// that value as not yet applied.
    /// </summary>
    private string? LeggiSicuro(ValorePrivacy v)
    {
        try { return _registro.Leggi(v); } catch { return null; }
    }

    // Il confronto tollera gli spazi e non fa caso a maiuscole.
    private static bool Uguali(string? a, string b)
        => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    public sealed class RegistroVero : IRegistroPrivacy
    {
        /// <summary>
        /// Any root other than "HKLM" goes to HKCU.
        /// </summary>
        private static RegistryKey Radice(ValorePrivacy v)
            => v.Radice == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;

        public string? Leggi(ValorePrivacy v)
        {
            using var k = Radice(v).OpenSubKey(v.Chiave);
            // A missing key gives k as null and so a null result. DoNotExpandEnvironmentNames
            // returns expandable strings as stored.
            var o = k?.GetValue(v.Nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // Uses the invariant culture, so a DWord 0 reads back as "0" and can be compared with
            // the catalogue strings.
            return o is null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public void Scrivi(ValorePrivacy v, string? valore)
        {
            // A null value means delete. With throwOnMissingValue set to false, a missing value is
            // no error, and a missing key makes col null so nothing happens.
            if (valore is null)
            {
                using var col = Radice(v).OpenSubKey(v.Chiave, true);
                col?.DeleteValue(v.Nome, false);
                return;
            }
            // CreateSubKey creates any missing part of the key path before the value is set.
            using var k = Radice(v).CreateSubKey(v.Chiave)!;
            // For DWord values the text is parsed into an int, so "0" is stored as the number 0; a
            // non-numeric string throws. String values are stored as they are.
            object o = v.Tipo == RegistryValueKind.DWord
                ? int.Parse(valore, CultureInfo.InvariantCulture) : valore;
            k.SetValue(v.Nome, o, v.Tipo);
        }
    }
}
