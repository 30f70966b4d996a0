using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Un file della cartella dei report, pronto per l'elenco.</summary>
public sealed class VoceReport
{
    public string Path { get; set; } = "";
    public DateTime Quando { get; set; }
    public long Bytes { get; set; }
    public bool IsPiuRecente { get; set; }
    public bool Famiglia { get; set; }

    public string Nome => Famiglia
        ? Loc.T("Riepilogo del {0}", "Summary of {0}", new object[] { Quando.ToString(Loc.FormatoData("d MMMM yyyy"), Loc.CulturaDelleDate) })
        : Loc.T("Report del {0}", "Report of {0}", new object[] { Quando.ToString(Loc.FormatoData("d MMMM yyyy"), Loc.CulturaDelleDate) });
    public string TipoText => Famiglia ? Loc.T("Per la famiglia", "For the family") : Loc.T("Report tecnico", "Technical report");
    public string Icona => Famiglia ? "DocumentOnePage24" : "DocumentPdf24";
    public string NomeApri => Loc.T("Apri {0}", "Open {0}", new object[] { Nome });
    public string NomeCartella => Loc.T("Mostra {0} nella cartella", "Show {0} in the folder", new object[] { Nome });
    public string QuandoText => Quando.ToString(Loc.FormatoData("dd/MM/yyyy, HH:mm"), Loc.CulturaDelleDate);
    /// <summary>
    /// Below 1 MB the size is whole KB with a minimum of 1, so a 200-byte file shows "1 KB";
    /// 1572864 bytes shows "1.5 MB".
    /// </summary>
    public string PesoText => Bytes < 1024L * 1024 ? Math.Max(1L, Bytes / 1024) + " KB" : (Bytes / 1048576.0).ToString("0.#", CultureInfo.CurrentCulture) + " MB";
}

/// <summary>
/// L'elenco dei file della cartella dei report, report tecnici e riepiloghi per la famiglia, con le parole per mostrarli.
/// </summary>
public static class ReportArchivio
{
    /// <summary>I prefissi dei nomi dei report tecnici e dei riepiloghi per la famiglia (in italiano e in inglese).</summary>
    public static readonly string[] Prefissi = { "Report_", "Riepilogo_famiglia_", "Family_summary_" };

    private static readonly char[] Separatori =
        { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

    /// <summary>Le voci per l'elenco, dal più recente al più vecchio: i file con lo stesso nome ed estensioni diverse formano una sola voce, per cui si tiene il PDF; il primo è segnato come "più recente".</summary>
    public static List<VoceReport> Costruisci(IEnumerable<(string Path, DateTime Quando, long Bytes)> file)
    {
        var voci = (file ?? Enumerable.Empty<(string, DateTime, long)>())
            .Where(f => !string.IsNullOrEmpty(f.Path))
            .GroupBy(f => Path.ChangeExtension(f.Path, null), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(f => f.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).First())
            .OrderByDescending(f => f.Quando)
            .Select(f => new VoceReport { Path = f.Path, Quando = f.Quando, Bytes = f.Bytes, Famiglia = EUnRiepilogo(f.Path) })
            .ToList();
        // Only the first after sorting by time is marked; ties keep input order.
        if (voci.Count > 0) voci[0].IsPiuRecente = true;
        return voci;
    }

    /// <summary>Vero per i riepiloghi per la famiglia, con il nome in italiano o in inglese.</summary>
    public static bool EUnRiepilogo(string? percorso)
    {
        var nome = Path.GetFileName(percorso ?? "");
        return nome.StartsWith("Riepilogo_famiglia_", StringComparison.OrdinalIgnoreCase)
            || nome.StartsWith("Family_summary_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>La cartella in parole: la radice dei documenti resa come "Documenti"/"Documents", i separatori resi con frecce.</summary>
    public static string CartellaInParole(string cartella, string documenti) =>
        CartellaInParole(cartella, (documenti, Loc.T("Documenti", "Documents")));

    /// <summary>Se la cartella sta sotto una delle radici date, quella parte si sostituisce con il suo nome (vale la prima che combacia); poi i separatori diventano frecce.</summary>
    public static string CartellaInParole(string cartella, params (string Percorso, string Nome)[] radici)
    {
        if (string.IsNullOrWhiteSpace(cartella)) return "";
        var percorso = cartella.TrimEnd(Separatori);
        foreach (var (radice, nome) in radici)
        {
            if (string.IsNullOrWhiteSpace(radice)) continue;
            var base_ = radice.TrimEnd(Separatori);
            // The trailing backslash stops "C:\Docs" matching "C:\Documents"; only the backslash
            // is tested, not the alternate separator.
            if (percorso.StartsWith(base_ + "\\", StringComparison.OrdinalIgnoreCase)
                || percorso.Equals(base_, StringComparison.OrdinalIgnoreCase))
            {
                // Example: "C:\Users\x\Documents\Report" with that root gives "Documents\Report",
                // then "Documents → Report".
                percorso = nome + percorso[base_.Length..];
                break;
            }
        }
        return string.Join(" → ", percorso.Split(Separatori, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>"generato oggi" / "1 giorno dall'ultimo report" / "N giorni dall'ultimo report".</summary>
    public static string GiorniDaUltimoText(DateTime ultimo, DateTime riferimento)
    {
        // Counts calendar days, not 24-hour spans: 23:00 yesterday to 01:00 today is 1 day; a
        // future date reads as today.
        int giorni = (int)(riferimento.Date - ultimo.Date).TotalDays;
        return giorni <= 0 ? Loc.T("generato oggi", "generated today")
            : giorni == 1 ? Loc.T("1 giorno dall'ultimo report", "1 day since the last report")
            : Loc.T("{0} giorni dall'ultimo report", "{0} days since the last report", new object[] { giorni });
    }

    /// <summary>Quante voci restano oltre quelle mostrate; "" quando sono mostrate tutte.</summary>
    public static string AltriText(int totale, int mostrate) =>
        totale <= mostrate ? "" : Loc.T("e altri {0} nella cartella", "and {0} more in the folder", new object[] { totale - mostrate });

    /// <summary>Quante voci mostrare al più.</summary>
    public const int RigheMassime = 4;
}
