using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La fotografia della Dashboard nella cartella dei dati: si salva a ogni lettura riuscita e si
/// rilegge all'avvio, così la pagina mostra subito i numeri di prima mentre misura quelli nuovi.
/// </summary>
public sealed class DashboardCacheService
{
    private readonly Func<string> _file;

    public DashboardCacheService() : this(() => Path.Combine(PortablePaths.DataDir, "dashboard-cache.json")) { }

    internal DashboardCacheService(Func<string> file) => _file = file;

    /// <summary>L'ultima fotografia, o null se non c'è o non si legge.</summary>
    public DashboardCacheSnapshot? Load()
    {
        try
        {
            var file = _file();
            return File.Exists(file) ? JsonSerializer.Deserialize<DashboardCacheSnapshot>(File.ReadAllText(file)) : null;
        }
        catch (Exception ex)
        {
            Log.Warn("dashboard", "fotografia non leggibile: " + ex.Message);
            return null;
        }
    }

    /// <summary>Salva la fotografia con l'ora di adesso.</summary>
    public void Save(DashboardCacheSnapshot fotografia)
    {
        if (fotografia == null) return;
        fotografia.SavedAt = DateTime.Now;
        AtomicFile.WriteAllText(_file(), JsonSerializer.Serialize(fotografia));
    }

    /// <summary>Da quanto è vecchia la fotografia, in parole: «dati di 5 minuti fa».</summary>
    public static string FreshnessText(DateTime salvata)
    {
        if (salvata == default) return "";
        var fa = DateTime.Now - salvata;
        if (fa < TimeSpan.Zero || fa.TotalMinutes < 1) return Loc.T("dati di adesso", "current data");
        if (fa.TotalHours < 1) return Loc.N((int)fa.TotalMinutes, "dati di 1 minuto fa", "dati di {0} minuti fa", "data from 1 minute ago", "data from {0} minutes ago");
        if (fa.TotalDays < 1) return Loc.N((int)fa.TotalHours, "dati di 1 ora fa", "dati di {0} ore fa", "data from 1 hour ago", "data from {0} hours ago");
        return Loc.N((int)fa.TotalDays, "dati di ieri", "dati di {0} giorni fa", "data from yesterday", "data from {0} days ago");
    }
}
