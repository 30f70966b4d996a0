using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services.Telefono;

/// <summary>
/// Gli stessi errori di Strumenti, perché su telefono il conto si legge in pochi secondi: quanti e
/// quando l'ultimo, non tutto il diario — quello si apre sul computer.
/// </summary>
public sealed class ElencoErroriTelefono
{
    public int Totale { get; set; } = -1;
    public List<(string Nome, int Volte, DateTime Ultimo, string Stato, string Perche, string CosaFare)> Gruppi { get; set; } = new();
    public string Riassunto { get; set; } = "";
    public DateTime Letti { get; set; }

    /// <summary>
    /// Il conto in parole ("quattro errori, di cui uno nuovo") invece della lista delle sigle.
    /// </summary>
    private static string ErroriDaGuardareInParole(IEnumerable<GruppoErrori> gruppi, Func<GruppoErrori, bool> fatto)
    {
        var (errori, nuovi, _) = ErroriQuadro.DaGuardare(gruppi, fatto);
        return ErroriQuadro.ErroriEVolte(errori, nuovi);
    }

    /// <summary>
    /// I due giudizi che contano diventano uno stato; tutto il resto è solo informazione.
    /// </summary>
    public static string StatoDelGiudizio(string assessment) => assessment switch
    {
        "attenzione" => "sistema",
        "verifica" => "guarda",
        _ => "info",
    };

    public static ElencoErroriTelefono Da(int totale, IEnumerable<GruppoErrori> gruppi, DateTime letti)
        => Da(totale, gruppi, letti, _ => false);

    /// <summary>
    /// Null groups and null entries inside them are dropped from the list; a missing reason or
    /// action becomes an empty string.
    /// </summary>
    public static ElencoErroriTelefono Da(int totale, IEnumerable<GruppoErrori> gruppi, DateTime letti, Func<GruppoErrori, bool> fatto)
    {
        return new ElencoErroriTelefono
        {
            Totale = totale,
            Riassunto = ErroriDaGuardareInParole(gruppi, fatto),
            Letti = letti,
            Gruppi = (gruppi ?? Enumerable.Empty<GruppoErrori>()).Where(g => g != null).Select(g =>
                (g.NomeLeggibile, g.Volte, g.UltimoEvento, StatoDelGiudizio(g.Assessment), g.Reason ?? "", g.CosaFare ?? ""))
                .ToList(),
        };
    }
}

/// <summary>Tiene da parte l'ultimo elenco per qualche minuto, così il telefono non rilegge ogni volta il registro.</summary>
public static class ErroriPerIlTelefono
{
    public static readonly TimeSpan Durata = TimeSpan.FromMinutes(10);
    private static readonly object _lock = new();
    private static ElencoErroriTelefono? _ultimo;
    private static DateTime? _da;

    public static void Dimentica()
    {
        lock (_lock) _ultimo = null;
    }

    public static ElencoErroriTelefono Leggi(Func<string, string> nomeInterno, DateTime adesso)
    {
        lock (_lock)
        {
            // A cached list is reused only while under ten minutes old, not read in the future (a
            // clock moved back forces a reread), and built from the same error baseline.
            if (_ultimo != null && adesso - _ultimo.Letti < Durata && adesso >= _ultimo.Letti && _da == LineaDiBaseErrori.Da)
                return _ultimo;
        }
        // Fuori dal lucchetto perché il registro impiega anche un secondo.
        var eventi = new EventLogService().GetRecentErrors(7, 100);
        var stato = new StatoErroriService();
        var gruppi = ErroriQuadro.GruppiDellaPagina(eventi, nomeInterno)
            .Where(g => !stato.EIgnorato(g.Chiave)).ToList();
        var conto = EventLogService.ErroriDellaSettimana();
        // The weekly count is preferred; when it is negative it falls back to the number of events
        // read, which the 100 limit caps.
        var risultato = ElencoErroriTelefono.Da(conto >= 0 ? conto : eventi.Count, gruppi,
            adesso, ErroriQuadro.FattoSecondo(stato));

        // Two concurrent reads may both reach the log; the last to finish wins, and both results
        // are valid.
        lock (_lock)
        {
            _ultimo = risultato;
            // The baseline is stored with the list so that a later baseline change makes the
            // cached list stale.
            _da = LineaDiBaseErrori.Da;
        }
        return risultato;
    }
}
