using System.Collections;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

public sealed class GuaioNoto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("kb")] public string Kb { get; set; } = "";
    [JsonPropertyName("build")] public List<BuildColpita> Build { get; set; } = new();
    [JsonPropertyName("uscitoIl")] public DateTime UscitoIl { get; set; }
    [JsonPropertyName("stato")] public string Stato { get; set; } = "";
    [JsonPropertyName("kbCorrezione")] public string KbCorrezione { get; set; } = "";
    [JsonPropertyName("correttoIl")] public DateTime? CorrettoIl { get; set; }
    [JsonPropertyName("sintomo")] public string Sintomo { get; set; } = "";
    [JsonPropertyName("architettura")] public string Architettura { get; set; } = "";
    [JsonPropertyName("soloLinguaNonInglese")] public bool SoloLinguaNonInglese { get; set; }
    [JsonPropertyName("titoloIt")] public string TitoloIt { get; set; } = "";
    [JsonPropertyName("titoloEn")] public string TitoloEn { get; set; } = "";
    [JsonPropertyName("cosaSuccedeIt")] public string CosaSuccedeIt { get; set; } = "";
    [JsonPropertyName("cosaSuccedeEn")] public string CosaSuccedeEn { get; set; } = "";
    [JsonPropertyName("cosaFareIt")] public string CosaFareIt { get; set; } = "";
    [JsonPropertyName("cosaFareEn")] public string CosaFareEn { get; set; } = "";
    [JsonPropertyName("disinstallare")] public string Disinstallare { get; set; } = "";
    [JsonPropertyName("disinstallareIt")] public string DisinstallareIt { get; set; } = "";
    [JsonPropertyName("disinstallareEn")] public string DisinstallareEn { get; set; } = "";
    [JsonPropertyName("fonte")] public string Fonte { get; set; } = "";
    [JsonPropertyName("verificatoIl")] public DateTime VerificatoIl { get; set; }

    /// <summary>Il guaio risulta corretto da Microsoft.</summary>
    public bool Risolto => Stato == "risolto";

    /// <summary>Nella lingua di BraleTra;  in mancanza di una traduzione, l'inglese.</summary>
    public string Titolo => Helpers.Loc.T(TitoloIt, TitoloEn);
    public string CosaSuccede => Helpers.Loc.T(CosaSuccedeIt, CosaSuccedeEn);
    public string CosaFare => Helpers.Loc.T(CosaFareIt, CosaFareEn);

    public string SuDisinstallare => Helpers.Loc.T(DisinstallareIt, DisinstallareEn);
}

public sealed class ElencoGuaiNoti
{
    [JsonPropertyName("aggiornatoIl")] public DateTime AggiornatoIl { get; set; }
    [JsonPropertyName("formato")] public int Formato { get; set; }
    [JsonPropertyName("guai")] public List<GuaioNoto> Guai { get; set; } = new();
}

/// <summary>
/// Che computer è, e che dispositivi ha, quello che arriva alle procedure.  È così da poter essere
/// preso da un finto computer nelle prove.
/// </summary>
public sealed class PcPerIGuaiNoti
{
    public int Build { get; set; }
    public int Ubr { get; set; }
    public bool Arm64 { get; set; }

    /// <summary>La lingua di Windows è l'inglese: i guai che "si accendono" solo in un'altra lingua stanno spenti.</summary>
    public bool LinguaInglese { get; set; }

    /// <summary>Per ciascun sintomo che conosciamo: i dispositivi, o i programmi chiusi di colpo, che lo mostrano.</summary>
    public Dictionary<string, List<string>> Sintomi { get; set; } = new(StringComparer.Ordinal);
}

public sealed class GuaioNotoQui
{
    public GuaioNoto Guaio { get; set; } = new();

    /// <summary>In quali dispositivi o programmi il guaio compare davvero; vuoto se il guaio non ha un sintomo.</summary>
    public List<string> Dispositivi { get; set; } = new();

    /// <summary>
    /// È passato un po' di tempo da quando l'elenco è stato controllato: quel guaio Microsoft potrebbe averlo
    /// già corretto da allora, senza che noi lo sapessimo.
    /// Quindi non dichiariamo che il guasto c'è, lo diciamo come possibilità.
    /// </summary>
    public bool Incerto { get; set; }
}

/// <summary>
/// Gli elenchi di guai noti pubblicati da Microsoft. Sono nell'eseguibile, quindi funzionano anche senza rete.
/// </summary>
public static class GuaiNotiDiMicrosoft
{
    public const string Risorsa = "guai-noti-microsoft.json";

    /// <summary>Il driver audio USB non si avvia (codice 10 in Gestione dispositivi).</summary>
    public const string SintomoAudioUsbCodice10 = "audio-usb-codice-10";

    /// <summary>Smart App Control risulta spento.</summary>
    public const string SintomoSmartAppControlSpento = "smart-app-control-spento";

    public const string ChiaveSmartAppControl = @"SYSTEM\CurrentControlSet\Control\CI\Policy";
    public const string ValoreSmartAppControl = "VerifiedAndReputablePolicyState";

    /// <summary>Oltre questo, se il guaio ancora c'è, lo si dice come possibilità e non come certezza.</summary>
    public const int GiorniDiValidita = 45;

    /// <summary>Il sintomo di un programma che si chiude da solo: dopo il prefisso, il nome dell'eseguibile.</summary>
    public const string PrefissoChiusoDaSolo = "chiuso-da-solo:";

    /// <summary>
    /// The registry may return the value as either int or long; only a zero counts as off, and a
    /// missing value is not off.
    /// </summary>
    public static bool SmartAppControlSpento(object? valore)
    => valore is int i ? i == 0 : valore is long l && l == 0;

    /// <summary>
    /// Only an issue with a symptom that is marked fixed rates DaGuardare; every other case,
    /// including null, rates Nessuna.
    /// </summary>
    public static GravitaGuaio Gravita(GuaioNoto? g)
    => g is not null && g.Sintomo.Length > 0 && g.Risolto ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna;

    public static ElencoGuaiNoti Elenco => _elenco.Value;

    /// <summary>Legge un elenco in JSON.</summary>
    public static ElencoGuaiNoti Leggi(string json)
    => JsonSerializer.Deserialize<ElencoGuaiNoti>(json) ?? new ElencoGuaiNoti();

    /// <summary>
    /// Lazy loads the resource once, on first use, and the result is kept for the life of the
    /// process.
    /// </summary>
    private static readonly Lazy<ElencoGuaiNoti> _elenco = new(LeggiRisorsa);

    private static ElencoGuaiNoti LeggiRisorsa()
    {
        try
        {
            using var stream = typeof(GuaiNotiDiMicrosoft).Assembly.GetManifestResourceStream(Risorsa);
            // A missing resource yields an empty list, so nothing matches instead of failing.
            if (stream is null) return new ElencoGuaiNoti();
            using var reader = new StreamReader(stream);
            return Leggi(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            Log.Warn("guai-noti", $"elenco non letto: {ex.Message}");
            return new ElencoGuaiNoti();
        }
    }

    /// <summary>
    /// I guai di questo elenco che riguardano questo PC: la build e la revisione, l'architettura, la lingua
    /// e, se il guaio ne ha uno, il sintomo.
    /// </summary>
    public static List<GuaioNotoQui> Pertinenti(ElencoGuaiNoti elenco, PcPerIGuaiNoti pc)
    => Pertinenti(elenco, pc, DateTime.Today);

    /// <summary>Come sopra, ma con l'oggi passato, così si prova come si comporterebbe fra un anno.</summary>
    public static List<GuaioNotoQui> Pertinenti(ElencoGuaiNoti elenco, PcPerIGuaiNoti pc, DateTime oggi)
    {
        var qui = new List<GuaioNotoQui>();
        // With no readable build or revision nothing can be matched, so the result is empty rather
        // than every issue.
        if (elenco is null || pc is null || pc.Build <= 0 || pc.Ubr <= 0)
            return qui;

        foreach (var g in elenco.Guai)
        {
            // The first matching range is kept, because its upper revision decides whether the
            // issue can be uncertain.
            var colpita = g.Build.FirstOrDefault(b => b.Contiene(pc.Build, pc.Ubr));
            if (colpita is null) continue;
            // A list entry marked ARM64 is skipped on other machines; any other value, including
            // empty, applies to every architecture.
            if (g.Architettura.Equals("ARM64", StringComparison.OrdinalIgnoreCase) && !pc.Arm64) continue;
            if (g.SoloLinguaNonInglese && pc.LinguaInglese) continue;

            var add = new GuaioNotoQui
            {
                Guaio = g,
                Incerto = !g.Risolto && colpita.AUbr <= 0
                          && (oggi - g.VerificatoIl).TotalDays > GiorniDiValidita
            };
            if (g.Sintomo.Length > 0)
            {
                // Un guaio che non lascia traccia in nessun computer non riguarda questo qui.
                if (!pc.Sintomi.TryGetValue(g.Sintomo, out var dove) || dove.Count == 0) continue;
                // A copy, so later additions to pc.Sintomi do not change this result.
                add.Dispositivi = dove.ToList();
            }
            qui.Add(add);
        }
        return qui;
    }

    /// <summary>Il driver USB non si carica: si vede soltanto così, e si conta soltanto il 10.</summary>
    public static bool AudioUsbCodice10(string servizio, int codiceErrore)
    => codiceErrore == 10 && string.Equals(servizio, "usbaudio", StringComparison.OrdinalIgnoreCase);

    // I sintomi che BraleTra sa cercare sul computer.
    public static bool SintomoConosciuto(string sintomo)
    => string.IsNullOrEmpty(sintomo) || sintomo == SintomoAudioUsbCodice10
       || sintomo == SintomoSmartAppControlSpento
       || (sintomo.StartsWith(PrefissoChiusoDaSolo, StringComparison.Ordinal)
           && sintomo[PrefissoChiusoDaSolo.Length..] is var programma
           && programma.Length > 4
           && programma.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
           && programma.IndexOfAny(new[] { '\\', '/', ':' }) < 0);

    private static IEnumerable<GuaioNoto> ColpitiDallaBuild(ElencoGuaiNoti elenco, PcPerIGuaiNoti pc)
    => elenco.Guai.Where(g => g.Build.Any(b => b.Contiene(pc.Build, pc.Ubr)));

    /// <summary>C'è da leggere il registro delle chiusure improvvise, solo se almeno un guaio di Microsoft in questa build se ne serve.</summary>
    public static bool ServonoLeChiusure(ElencoGuaiNoti elenco, PcPerIGuaiNoti pc)
    => ColpitiDallaBuild(elenco, pc).Any(g => g.Sintomo.StartsWith(PrefissoChiusoDaSolo, StringComparison.Ordinal));

    /// <summary>
    /// Si conta solo dopo l'uscita dell'aggiornamento: altrimenti qualunque vecchia chiusura
    /// verrebbe attribuita a un guaio venuto dopo.
    /// </summary>
    public static void AggiungiChiusure(ElencoGuaiNoti elenco, PcPerIGuaiNoti pc, IEnumerable<VoceCrash>? programmi)
    {
        var cosaChiudeSpesso = programmi is null ? new List<VoceCrash>() : programmi.ToList();
        foreach (var g in ColpitiDallaBuild(elenco, pc))
        {
            // Unknown crash symptoms, for example ones carrying a path, are skipped rather than
            // looked up.
            if (!g.Sintomo.StartsWith(PrefissoChiusoDaSolo, StringComparison.Ordinal) || !SintomoConosciuto(g.Sintomo)) continue;
            var programma = g.Sintomo[PrefissoChiusoDaSolo.Length..];
            foreach (var x in cosaChiudeSpesso)
            {
                var nome = x.Programma?.Trim() ?? "";
                // GetFileName reduces a full path to the executable name; if it throws, the
                // trimmed text is kept as it is.
                try { nome = Path.GetFileName(nome); } catch { }
                if (!string.Equals(nome, programma, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(nome + ".exe", programma, StringComparison.OrdinalIgnoreCase)) continue;
                // Crashes from before the update came out are not counted, which keeps older
                // crashes from being blamed on this issue.
                if (x.Chiusure <= 0 || x.Ultima.Date < g.UscitoIl.Date) continue;
                if (!pc.Sintomi.TryGetValue(g.Sintomo, out var dove)) pc.Sintomi[g.Sintomo] = dove = new List<string>();
                dove.Add(x.Chiusure == 1
                    ? Helpers.Loc.T("{0} (si è chiuso da solo una volta negli ultimi 30 giorni)", "{0} (closed unexpectedly once in the last 30 days)", nome)
                    : Helpers.Loc.T("{0} (si è chiuso da solo {1} volte negli ultimi 30 giorni)", "{0} (closed unexpectedly {1} times in the last 30 days)", nome, x.Chiusure));
            }
        }
    }

    /// <summary>Il PC di ora, ricordato per un po' per non rileggerlo a ogni richiesta.</summary>
    public static PcPerIGuaiNoti LeggiPc() => LettureRecenti.Ricordata("guai-noti-pc", () => LeggiPc(Elenco));

    /// <summary>Come sopra, leggendo solo i sintomi che servono ai guai di questo elenco.</summary>
    public static PcPerIGuaiNoti LeggiPc(ElencoGuaiNoti elenco)
    {
        var pc = new PcPerIGuaiNoti
        {
            Build = VersioneWindows.Build,
            Ubr = VersioneWindows.Revisione,
            Arm64 = RuntimeInformation.OSArchitecture == Architecture.Arm64,
            LinguaInglese = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "en"
        };

        // I dispositivi fermi con il codice 10: fra questi, quelli audio USB.
        try
        {
            using var ricerca = new ManagementObjectSearcher(
                @"SELECT Name, Service, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 10");
            foreach (ManagementObject dispositivo in ricerca.Get())
                using (dispositivo)
                    if (AudioUsbCodice10(dispositivo["Service"]?.ToString() ?? "", 10))
                    {
                        if (!pc.Sintomi.TryGetValue(SintomoAudioUsbCodice10, out var dove))
                            pc.Sintomi[SintomoAudioUsbCodice10] = dove = new List<string>();
                        dove.Add(dispositivo["Name"]?.ToString() ?? "?");
                    }
        }
        catch (Exception ex)
        {
            Log.Warn("guai-noti", $"dispositivi: {ex.Message}");
        }

        // Solo se un guaio di questa build riguarda Smart App Control.
        try
        {
            // The registry is read only when an issue in this build needs it, because pc.Build and
            // pc.Ubr are already set above.
            if (ColpitiDallaBuild(elenco, pc).Any(g => g.Sintomo == SintomoSmartAppControlSpento))
            {
                using var chiave = Registry.LocalMachine.OpenSubKey(ChiaveSmartAppControl);
                if (SmartAppControlSpento(chiave?.GetValue(ValoreSmartAppControl)))
                    pc.Sintomi[SintomoSmartAppControlSpento] = new List<string>
                    {
                        Helpers.Loc.T("Smart App Control spento", "Smart App Control off")
                    };
            }
        }
        catch (Exception ex)
        {
            Log.Warn("guai-noti", $"smart app control: {ex.Message}");
        }

        // Solo se c'è un guaio di questo tipo.
        try
        {
            // Reading the crash log happens only when needed; each of the three reads fails on its
            // own and leaves the others in place.
            if (ServonoLeChiusure(elenco, pc))
                AggiungiChiusure(elenco, pc, new CrashService().Leggi(30).Programmi);
        }
        catch (Exception ex)
        {
            Log.Warn("guai-noti", $"chiusure: {ex.Message}");
        }

        return pc;
    }

    /// <summary>I guai noti che riguardano questo PC; nessuno se l'elenco non si legge.</summary>
    public static List<GuaioNotoQui> DiQuestoPc()
    {
        try
        {
            var elenco = Elenco;
            // The same list is used for reading the PC and for matching, so only the symptoms it
            // needs are collected.
            return Pertinenti(elenco, LeggiPc(elenco));
        }
        catch (Exception ex)
        {
            Log.Warn("guai-noti", ex.Message);
            return new List<GuaioNotoQui>();
        }
    }

    /// <summary>
    /// Il testo per l'utente: dove si vede, cosa succede, cosa fare, cosa disinstallare e la fonte.
    /// </summary>
    public static string Racconto(GuaioNotoQui q)
    {
        var g = q.Guaio;
        var dispositivi = q.Dispositivi.Count > 0
            ? Helpers.Loc.T("Qui si vede su: {0}. ", "On this computer it shows up in: {0}. ", string.Join(", ", q.Dispositivi)) : "";
        var quandoChiuso = Helpers.Loc.T("È una possibile causa: l'elenco di BraleTra è stato controllato il {0:dd/MM/yyyy} e nel frattempo Microsoft potrebbe averlo già corretto. Aggiorna Windows; se dopo l'aggiornamento il problema resta, la causa è un'altra.", "It's a possible cause: the BraleTra list was checked on {0:dd/MM/yyyy} and Microsoft may have fixed it since. Update Windows; if the problem stays after the update, the cause is something else.", g.VerificatoIl);
        // An uncertain issue replaces the advice with the suggestion to update Windows first.
        var cosa = q.Incerto ? quandoChiuso : g.CosaFare;
        return dispositivi + g.CosaSuccede + " " + cosa + " " + g.SuDisinstallare
               + " " + Helpers.Loc.T("Fonte: Microsoft, verificato il {0:dd/MM/yyyy}.", "Source: Microsoft, checked on {0:dd/MM/yyyy}.", g.VerificatoIl);
    }
}
