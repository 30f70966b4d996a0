using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Il giudizio per area: quello pubblicato dalle Riparazioni e quello degli
/// eventi. Serve a dare agli eventi di sistema e alle tessere lo stesso
/// giudizio della loro area.
/// </summary>
public static class GiudizioDelleAree
{
    public const string WindowsUpdate = "windows-update";

    public const string SchermataBlu = "schermata-blu";

    public static event Action? Cambiato;

    private static readonly object _serratura = new();

    /// <summary>
    /// The repair verdicts and the event verdicts are kept in separate maps, keyed by exact area
    /// string. All three collections are read and written only under _serratura.
    /// </summary>
    private static readonly Dictionary<string, (GravitaGuaio Gravita, string Titolo)>
        _giudizi = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds an area only while its published verdict is informative and of severity Nessuna.
    /// </summary>
    private static readonly HashSet<string> _informative = new(StringComparer.Ordinal);

    private static readonly Dictionary<string, (GravitaGuaio Gravita, string Titolo)>
        _eventi = new(StringComparer.Ordinal);

    public static readonly IReadOnlyDictionary<string, string> AreaDellaTessera =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["avvio"] = "avvio-lento",
            ["salute-disco"] = "disco",
        };

    /// <summary>
    /// Event id 0 matches no id-specific rule, so only the Windows Update source maps to an area
    /// here.
    /// </summary>
    public static string AreaDellaFonte(string fonte) => AreaDellEvento(fonte, 0);

    public static string AreaDellEvento(string fonte, int eventId)
    {
        var f = (fonte ?? "").Trim();
        if (string.Equals(f, "Microsoft-Windows-WindowsUpdateClient", StringComparison.OrdinalIgnoreCase))
            return WindowsUpdate;
        if (eventId == 41
            && (string.Equals(f, "Microsoft-Windows-Kernel-Power", StringComparison.OrdinalIgnoreCase)
                || string.Equals(f, "Kernel-Power", StringComparison.OrdinalIgnoreCase)))
            return SchermataBlu;
        if (eventId == 1001
            && (string.Equals(f, "BugCheck", StringComparison.OrdinalIgnoreCase)
                || string.Equals(f, "Microsoft-Windows-WER-SystemErrorReporting", StringComparison.OrdinalIgnoreCase)))
            return SchermataBlu;
        // Null means the event belongs to no area; Applica then leaves it unchanged.
        return null;
    }

    public static void Pubblica(string area, GravitaGuaio gravita, string frase, bool informativa = false)
    {
        bool cambiato;
        lock (_serratura)
        {
            // A new title alone does not raise Cambiato; only a new area, a different severity or
            // a change in the informative flag does.
            cambiato = !_giudizi.TryGetValue(area, out var prima) || prima.Gravita != gravita
                || _informative.Contains(area) != informativa;
            _giudizi[area] = (gravita, frase ?? "");
            // The informative flag is kept only at severity Nessuna; publishing any real severity
            // clears it even when informativa is true.
            if (informativa && gravita == GravitaGuaio.Nessuna)
                _informative.Add(area);
            else
                _informative.Remove(area);
        }
        // Handlers are called outside the lock, so they can call Di or Informativa without
        // deadlocking.
        if (cambiato)
            Cambiato?.Invoke();
    }

    /// <summary>
    /// I codici dei segnali che contano come eventi dell'area, da soli o
    /// seguiti da ":" e altro.
    /// </summary>
    public static readonly string[] CodiciDegliEventi =
        { "errori-eventi", "aggiornamenti-falliti", "aggiornamento-bloccato", "cura-mirata" };

    /// <summary>Registra per l'area il segnale più grave fra quelli degli eventi.</summary>
    public static void PubblicaGliEventi(string area, IEnumerable<SegnaleGuaio> segnali)
    {
        // Codes must match exactly or as "code:..." with ordinal comparison. When several signals
        // share the top severity, the first one in the input wins. With no matching signal,
        // severity Nessuna is stored.
        var peggio = (segnali ?? Array.Empty<SegnaleGuaio>())
            .Where(s => s != null && CodiciDegliEventi.Any(c => s.Codice == c || (s.Codice ?? "").StartsWith(c + ":", StringComparison.Ordinal)))
            .OrderByDescending(s => s.Gravita).FirstOrDefault();
        bool cambiato;
        lock (_serratura)
        {
            // The title is empty at severity Nessuna, so Applica then writes no reason.
            var ora = (peggio?.Gravita ?? GravitaGuaio.Nessuna, peggio == null || peggio.Gravita == GravitaGuaio.Nessuna ? "" : peggio.Titolo ?? "");
            // As in Pubblica, a change of title alone does not raise Cambiato.
            cambiato = !_eventi.TryGetValue(area, out var prima) || prima.Gravita != ora.Item1;
            _eventi[area] = ora;
        }
        if (cambiato)
            Cambiato?.Invoke();
    }

    /// <summary>Se il giudizio pubblicato per l'area è solo informativo.</summary>
    public static bool Informativa(string area)
    {
        lock (_serratura) return _informative.Contains(area ?? "");
    }

    /// <summary>
    /// Il livello delle Riparazioni quando la tessera guarda un'area con un
    /// giudizio pubblicato. Senza giudizio resta il livello proprio della
    /// tessera.
    /// </summary>
    public static string LivelloDellaTessera(string tessera, string livelloProprio)
    {
        if (!AreaDellaTessera.TryGetValue(tessera ?? "", out var area))
            return livelloProprio;
        var g = Di(area);
        if (g is not { } giudizio)
            return livelloProprio;
        // An area at Nessuna gives "ok", or "informazione" if it was published as informative.
        return giudizio.Gravita switch
        {
            GravitaGuaio.InDifficolta => "da-sistemare",
            GravitaGuaio.DaGuardare => "da-guardare",
            _ => Informativa(area) ? "informazione" : "ok",
        };
    }

    public static (GravitaGuaio Gravita, string Titolo)? Di(string area)
    {
        lock (_serratura)
            return _giudizi.TryGetValue(area, out var g) ? g : null;
    }

    internal static void Dimentica()
    {
        lock (_serratura)
        {
            _giudizi.Clear();
            _informative.Clear();
            _eventi.Clear();
        }
    }

    /// <summary>
    /// Dà all'evento il giudizio della sua area: prima quello degli eventi,
    /// altrimenti quello pubblicato. Restituisce false se l'evento non ha
    /// un'area o l'area non ha un giudizio.
    /// </summary>
    public static bool Applica(SystemEvent ev)
    {
        if (ev == null)
            return false;
        var area = AreaDellEvento(ev.Source, ev.EventId);
        if (area == null)
            return false;
        (GravitaGuaio Gravita, string Titolo)? peggio;
        // A stored event verdict takes precedence even at Nessuna, so it then hides a more severe
        // repair verdict for the same area.
        lock (_serratura)
            peggio = _eventi.TryGetValue(area, out var e) ? e : null;
        peggio ??= Di(area);
        if (peggio == null)
            return false;
        var (stato, parola) = peggio.Value.Gravita switch
        {
            GravitaGuaio.DaGuardare => ("verifica", ParoleDegliStati.DaControllare),
            GravitaGuaio.InDifficolta => ("attenzione", ParoleDegliStati.DaSistemare),
            _ => ("innocuo", ParoleDegliStati.NellaNorma),
        };
        ev.Assessment = stato;
        ev.AssessmentLabel = parola;
        // An empty title leaves any earlier AssessmentReason on the event untouched.
        if (peggio.Value.Titolo.Length > 0)
            ev.AssessmentReason = Helpers.Loc.T(
                "Controllato in Riparazioni: {0}", "Checked in Repairs: {0}", peggio.Value.Titolo);
        return true;
    }
}
