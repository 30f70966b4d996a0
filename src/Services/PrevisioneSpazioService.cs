using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Fra quanti giorni, al ritmo misurato, il disco di Windows si riempie.</summary>
public sealed class PrevisioneSpazio
{
    public int GiorniStimati { get; init; }
    /// <summary>I GB che se ne vanno in un giorno, in media.</summary>
    public double GbAlGiorno { get; init; }
    public string Testo { get; init; } = "";
    public string Fatto { get; init; } = "";
}

/// <summary>
/// La previsione dello spazio dal diario: la retta dei GB liberi sugli ultimi giorni, la
/// stessa pendenza del guardiano nel tempo. Niente previsione se lo spazio non cala o se il
/// diario è troppo corto per dirlo.
/// </summary>
public static class PrevisioneSpazioService
{
    /// <summary>Quanti giorni di diario servono per una retta che valga qualcosa.</summary>
    public const int GiorniMinimi = 7;

    /// <summary>Oltre questo orizzonte la previsione non dice niente di utile.</summary>
    public const int GiorniMassimi = 365;

    public static PrevisioneSpazio? Calcola(List<DiarioPoint>? diario)
    {
        var punti = (diario ?? new List<DiarioPoint>())
            .Where(p => p.FreeGb >= 0 && DateTime.TryParseExact(p.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .ToList();
        if (punti.Count < 2) return null;
        var primo = DateTime.ParseExact(punti[0].Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var ultimo = DateTime.ParseExact(punti[^1].Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        if ((ultimo - primo).TotalDays < GiorniMinimi) return null;

        double pendenza = GuardianoNelTempo.PendenzaAlGiorno(punti, p => p.FreeGb);
        if (pendenza >= 0) return null;
        double liberi = punti[^1].FreeGb;
        int giorni = (int)Math.Floor(liberi / -pendenza);
        if (giorni <= 0 || giorni > GiorniMassimi) return null;

        string alGiorno = Loc.Numero(-pendenza, 1) + " GB";
        return new PrevisioneSpazio
        {
            GiorniStimati = giorni,
            GbAlGiorno = -pendenza,
            Testo = Loc.N(giorni,
                "Al ritmo degli ultimi giorni (circa {1} al giorno) il disco di Windows si riempie fra 1 giorno.",
                "Al ritmo degli ultimi giorni (circa {1} al giorno) il disco di Windows si riempie fra circa {0} giorni.",
                "At the pace of recent days (about {1} a day) the Windows drive fills up in 1 day.",
                "At the pace of recent days (about {1} a day) the Windows drive fills up in about {0} days.", alGiorno),
            Fatto = Loc.T("{0} liberi in meno al giorno", "{0} less free space a day", alGiorno),
        };
    }
}
