/*
 * Decides when to invite the user to review the app, counts the cleanups that qualify, and posts
 * the star rating to a server. RegisterCleanupCompleted raises a counter in AppSettings.
 * ShouldShowInvite combines that counter, the invite state ("later", "never", "sent") and the
 * postponement date. PostponeInvite, DeclineInvite and a successful SendAsync change the state and
 * save the settings. Every method swallows exceptions, so a failure shows only as false or as no
 * change.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// L'invito a lasciare una recensione, mostrato dopo alcune pulizie riuscite, e l'invio delle stelle.
/// </summary>
public sealed class ReviewService : IReviewService
{
    private static string Endpoint => IndirizziDeiServer.Base(IndirizziDeiServer.Recensioni, "https://reviews.example/") + "recensione.php";
    /// <summary>
    /// One client is shared by all sends, with a ten-second timeout.
    /// </summary>
    private static readonly HttpClient Http =
        new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Pulizie riuscite prima di chiedere una recensione.</summary>
    internal const int PulizieMinime = 2;
    /// <summary>Giorni di attesa dopo «più tardi».</summary>
    internal const int GiorniRinvio = 14;

    private readonly AppSettings _settings;
    private readonly Func<DateTime> _utcNow;

    public ReviewService() : this(AppSettings.Current, () => DateTime.UtcNow) { }

    /// <summary>
    /// The settings and the clock are passed in so the date logic can run against a fixed time.
    /// </summary>
    internal ReviewService(AppSettings settings, Func<DateTime> utcNow)
    {
        _settings = settings;
        _utcNow = utcNow;
    }

    public async Task<bool> SendAsync(int stars, string? text, string? name)
    {
        // Out-of-range ratings are rejected before any network call, and an empty machine code
        // also ends the send with false.
        if (stars < 1 || stars > 5) return false;
        try
        {
            var id = await CodicePc.PerGliInviiAsync().ConfigureAwait(false);
            if (id.Length == 0) return false;
            text = (text ?? "").Trim();
            // After trimming, the text is capped at 600 characters and the name at 40.
            if (text.Length > 600) text = text[..600];
            name = (name ?? "").Trim();
            if (name.Length > 40) name = name[..40];
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["id"]     = id,
                ["ver"]    = AppUpdateService.CurrentVersionText ?? "",
                ["stars"]  = stars.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["text"]   = text,
                ["name"]   = name,
            });
            using var resp = await Http.PostAsync(Endpoint, form).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            var body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            // Success needs both a success status and a body reading "ok", ignoring case and
            // surrounding whitespace. Only then is the invite marked as sent.
            if (!string.Equals(body, "ok", StringComparison.OrdinalIgnoreCase))
                return false;
            _settings.ReviewInviteState = "sent";
            _settings.Save();
            return true;
        }
        catch { return false; }
    }

    // Una pulizia che non ha liberato niente non conta; valori negativi vuol dire «non noti».
    public void RegisterCleanupCompleted(long byteLiberati = -1, int fileRimossi = -1)
    {
        try
        {
            if (byteLiberati >= 0 && fileRimossi >= 0
                && byteLiberati == 0 && fileRimossi == 0) return;
            // The counter stops at 1000. Example: 10 bytes freed with 0 files removed still
            // counts, and so does a call with the defaults, since a negative value means unknown.
            if (_settings.ReviewCleanupCount >= 1000) return;
            _settings.ReviewCleanupCount++;
            _settings.Save();
        }
        catch { }
    }

    /// <summary>Vero se in questo avvio si è già chiesto qualcosa all'utente.</summary>
    public static bool GiaChiestoQualcosaInQuestoAvvio { get; set; }

    public bool ShouldShowInvite()
    {
        try
        {
            if (GiaChiestoQualcosaInQuestoAvvio) return false;
            var state = _settings.ReviewInviteState ?? "";
            if (state == "never" || state == "sent") return false;
            if (_settings.ReviewCleanupCount < PulizieMinime) return false;
            // Example: postponed on UTC day 1, the invite stays hidden on day 14 (13 days) and
            // shows again on day 15. An unreadable date shows it at once.
            if (state == "later")
            {
                if (DateTime.TryParseExact(_settings.ReviewLaterDate, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out var quando))
                    return (_utcNow().Date - quando.Date).TotalDays >= GiorniRinvio;
                return true;
            }
            return true;
        }
        catch { return false; }
    }

    public void PostponeInvite()
    {
        try
        {
            _settings.ReviewInviteState = "later";
            // Only the date is stored, in the invariant format that ShouldShowInvite parses.
            _settings.ReviewLaterDate = _utcNow().ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            _settings.Save();
        }
        catch { }
    }

    public void DeclineInvite()
    {
        try
        {
            _settings.ReviewInviteState = "never";
            _settings.Save();
        }
        catch { }
    }
}
