using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Non è la lista delle periferiche senza driver. E' la scelta: marcherebbe in rosso
/// la scheda madre e il chipset, che senza driver di Windows restano buoni.</summary>
public static class DriverDaRimettereRegola
{
    public static readonly int[] CodiciCheUnDriverRisolve = { 1, 10, 18, 28, 31, 37, 39, 52 };

    /// <summary>18 e 39: punto esclamativo con una versione. Col 31 perdere il driver
    /// perde il dispositivo: lo si rimonta a mano.</summary>
    public static readonly int[] CodiciDaReinstallare = { 18, 31, 39 };

    public static DriverDaRimettere? Scegli(VocePeriferica v, PacchettoDriver? attuale, PacchettoDriver? migliore)
    {
        if (v is null || !v.Guasto || !CodiciCheUnDriverRisolve.Contains(v.Codice)) return null;
        if (migliore is null || migliore.Inf.Length == 0) return null;

        // A current package with an empty Inf counts as no driver at all.
        var d = new DriverDaRimettere { Id = v.Id, Nome = v.Nome, Codice = v.Codice, Attuale = attuale?.Inf.Length > 0 ? attuale : null, Nuovo = migliore };
        if (d.Attuale is null) return d;                                        // non puntava a nulla di utile
        // When Reinstalla is set, only codes 18, 31 and 39 go ahead.
        if (d.Reinstalla) return CodiciDaReinstallare.Contains(v.Codice) ? d : null;
        // An older package from the same vendor is never offered: a lower version, or an equal
        // version with an earlier date. A different or empty vendor, or an identical version and
        // date, still returns d.
        return d.Attuale.Fornitore.Length > 0 && d.Attuale.Fornitore.Equals(migliore.Fornitore, StringComparison.OrdinalIgnoreCase)
               && (migliore.Versione < d.Attuale.Versione || (migliore.Versione == d.Attuale.Versione && migliore.Data < d.Attuale.Data))
               ? null : d;
    }

    public static List<DriverDaRimettere> Trova(IMondoDriverPrecedente mondo, IEnumerable<VocePeriferica> guaste, ISet<string> giaConUnaStrada)
    {
        var r = new List<DriverDaRimettere>();
        foreach (var v in guaste ?? Enumerable.Empty<VocePeriferica>())
        {
            if (v is null || v.Id.Length == 0 || giaConUnaStrada.Contains(v.Id)) continue;   // la barra di salute li ha già
            // The code check runs before the mondo queries. Guasto is checked later, inside
            // Scegli.
            if (!CodiciCheUnDriverRisolve.Contains(v.Codice)) continue;
            // A failure on one device is logged and skipped. The rest of the list still goes on.
            try
            {
                var d = Scegli(v, mondo.Attuale(v.Id), mondo.Migliore(v.Id));
                if (d is null) continue;
                // Con 2+ istanze con lo stesso driver la strada automatica potrebbe finire
                // su un'altra istanza: non è sicura, si lascia all'utente.
                if (d.Attuale is not null && mondo.QuantiConLoStessoDriver(v.Id) is > 1) continue;
                r.Add(d);
            }
            catch (Exception e) { Log.Warn("salute-driver", $"{v.Nome}: {e.Message}"); }
        }
        return r;
    }

    public static List<OffertaDriver> Abbina(IEnumerable<VocePeriferica> guaste, IMondoDriverPrecedente mondo, IEnumerable<OffertaDriver> offerte, ISet<string> giaConUnaStrada)
    {
        var r = new List<OffertaDriver>();
        // Offers without an update id or a hardware id can never match, so they are dropped. With
        // none left, nothing is returned.
        var banca = (offerte ?? Enumerable.Empty<OffertaDriver>()).Where(o => o is not null && o.UpdateId.Length > 0 && o.IdHardware.Length > 0).ToList();
        if (banca.Count == 0) return r;
        foreach (var v in guaste ?? Enumerable.Empty<VocePeriferica>())
        {
            if (v is null || v.Id.Length == 0 || !v.Guasto || giaConUnaStrada.Contains(v.Id) || !CodiciCheUnDriverRisolve.Contains(v.Codice)) continue;
            try
            {
                var ids = mondo.IdHardware(v.Id) ?? new List<string>();
                var attuale = mondo.Attuale(v.Id);
                var o = banca
                    .Where(x => ids.Any(h => h.Equals(x.IdHardware, StringComparison.OrdinalIgnoreCase)))
                    .Where(x => attuale is null || attuale.Inf.Length == 0 || attuale.Data == default || x.Data > attuale.Data)
                    .OrderByDescending(x => x.Data)
                    .FirstOrDefault();
                if (o is not null) r.Add(o.PerIl(v, attuale?.Inf.Length > 0 ? attuale : null));
            }
            catch (Exception e) { Log.Warn("salute-driver", $"{v.Nome}: {e.Message}"); }
        }
        return r;
    }
}
