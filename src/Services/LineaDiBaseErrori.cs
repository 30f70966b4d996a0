using System.Globalization;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Da quando si contano gli errori di Windows. Con «guarda da ora» gli errori di prima non contano
/// più in nessuna schermata, ma il registro eventi resta intatto; «guarda tutto» torna indietro.
/// Il momento scelto (ora locale, come gli eventi) resta in un file della cartella dei dati.
/// Svuotare davvero i registri è un'altra cosa: prima se ne salva una copia.
/// </summary>
public static class LineaDiBaseErrori
{
    private static readonly object Serratura = new();
    private static bool _letta;
    private static DateTime? _da;

    private static string Percorso => Path.Combine(PortablePaths.DataDir, "linea-di-base-errori.txt");

    /// <summary>Il momento da cui si guarda; null se si guarda tutto.</summary>
    public static DateTime? Da
    {
        get
        {
            lock (Serratura)
            {
                if (!_letta)
                {
                    _letta = true;
                    try
                    {
                        if (File.Exists(Percorso)
                            && DateTime.TryParse(File.ReadAllText(Percorso).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                            _da = d;
                    }
                    catch { }
                }
                return _da;
            }
        }
    }

    public static bool Attiva => Da != null;

    /// <summary>Un evento di prima della linea di base: non conta. Senza data non è vecchio.</summary>
    public static bool Vecchio(DateTime? quando) => quando is { } q && Da is { } da && q < da;

    public static void GuardaDaOra() => Imposta(DateTime.Now);

    public static void GuardaTutto() => Imposta(null);

    private static void Imposta(DateTime? da)
    {
        lock (Serratura) { _da = da; _letta = true; }
        try
        {
            if (da is { } d)
            {
                Directory.CreateDirectory(PortablePaths.DataDir);
                File.WriteAllText(Percorso, d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            }
            else if (File.Exists(Percorso)) File.Delete(Percorso);
        }
        catch (Exception ex) { Log.Warn("errori", "linea di base non salvata: " + ex.Message); }
    }

    /// <summary>Com'è andato lo svuotamento dei registri.</summary>
    public sealed class EsitoSvuotamento
    {
        public bool Riuscito { get; init; }
        /// <summary>La cartella con le copie dei registri di prima (.evtx).</summary>
        public string CartellaCopie { get; init; } = "";
        public string Errore { get; init; } = "";
    }

    /// <summary>I registri che si svuotano: quelli da cui si leggono gli errori.</summary>
    private static readonly string[] Registri = { "System", "Application" };

    /// <summary>
    /// Salva una copia dei registri di Windows e poi li svuota. Se una copia non riesce non si
    /// svuota niente.
    /// </summary>
    public static EsitoSvuotamento SvuotaRegistriDiWindows()
    {
        var cartella = Path.Combine(PortablePaths.DataDir, "registri-salvati", DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture));
        try { Directory.CreateDirectory(cartella); }
        catch (Exception ex) { return new EsitoSvuotamento { Errore = ex.Message }; }
        foreach (var registro in Registri)
        {
            var r = ProcessRunner.Run("wevtutil.exe", new[] { "epl", registro, Path.Combine(cartella, registro + ".evtx") }, 120000);
            if (!r.Ok) return new EsitoSvuotamento { Errore = Loc.T("la copia del registro {0} non è riuscita ({1}).", "the copy of the {0} log didn't succeed ({1}).", registro, ProcessRunner.Describe(r)) };
        }
        foreach (var registro in Registri)
        {
            var r = ProcessRunner.Run("wevtutil.exe", new[] { "cl", registro }, 120000);
            if (!r.Ok) return new EsitoSvuotamento { CartellaCopie = cartella, Errore = Loc.T("il registro {0} non si è svuotato ({1}).", "the {0} log wasn't cleared ({1}).", registro, ProcessRunner.Describe(r)) };
        }
        Log.Info("errori", "registri di Windows svuotati; copie in " + cartella);
        return new EsitoSvuotamento { Riuscito = true, CartellaCopie = cartella };
    }
}
