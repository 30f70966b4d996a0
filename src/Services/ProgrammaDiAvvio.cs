/*
 * Groups the startup entries that share a key into one displayed row. The constructor fixes the
 * key, the main entry and the name. Every other property is recomputed from Voci on each read, so
 * it follows changes to the entries' own state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Un programma dell'avvio: una o più voci raggruppate sotto la stessa chiave,
/// mostrate come una riga sola.
/// </summary>
public sealed class ProgrammaDiAvvio
{
    public ProgrammaDiAvvio(string chiave, IReadOnlyList<StartupItem> voci)
    {
        Chiave = chiave ?? "";
        Voci = voci ?? Array.Empty<StartupItem>();
        Principale = ProgrammiDellAvvio.LaVocePrincipale(Voci);
        // The folder-based name is used only for groups with more than one entry. If it comes back
        // empty, the main entry's visible name is used instead.
        Nome = Voci.Count > 1 ? ProgrammiDellAvvio.NomeDellaCartella(Chiave, Voci) : "";
        if (Nome.Length == 0)
            Nome = Principale?.NomeVisibile ?? "";
    }

    public string Chiave { get; }
    public IReadOnlyList<StartupItem> Voci { get; }
    public StartupItem Principale { get; }
    public string Nome { get; }

    public int Quante => Voci.Count;
    public bool HaPiuVoci => Voci.Count > 1;

    public bool Parte => Voci.Any(v => v.Attivo);
    public int QuanteAccese => Voci.Count(v => v.Attivo);

    /// <summary>
    /// All() is true on an empty list, so the Count guard keeps an empty group from counting as
    /// system, orphan or protected.
    /// </summary>
    public bool DiSistema => Voci.Count > 0 && Voci.All(v => v.DiSistema);
    public string Gruppo => DiSistema ? "sistema" : "utente";

    /// <summary>
    /// The group is worth trimming if at least one entry is on, not a system entry and not
    /// protected.
    /// </summary>
    public bool DaAlleggerire => Voci.Any(v => v.Attivo && !v.DiSistema && !v.Protetto);
    public bool Orfano => Voci.Count > 0 && Voci.All(v => v.Orfana);
    public bool Protetto => Voci.Count > 0 && Voci.All(v => v.Protetto);

    /// <summary>Somma del costo delle voci accese; -1 se nessuna ha un costo noto.</summary>
    public double CostoSecondi
    {
        get
        {
            double totale = 0;
            bool noto = false;
            foreach (var v in Voci)
            {
                // Only active entries with a positive cost count. For example, active 2.5 and 1.0
                // plus an inactive 4.0 gives 3.5, and no qualifying entry gives -1.
                if (v.Attivo && v.CostoAvvioSecondi > 0)
                {
                    totale += v.CostoAvvioSecondi;
                    noto = true;
                }
            }
            return noto ? totale : -1;
        }
    }

    /// <summary>
    /// This is the highest boot count among the same entries counted in CostoSecondi, or 0 if there
    /// are none.
    /// </summary>
    public int CostoAccensioni =>
        Voci.Where(v => v.Attivo && v.CostoAvvioSecondi > 0)
            .Select(v => v.CostoAvvioAccensioni)
            .DefaultIfEmpty(0)
            .Max();

    /// <summary>
    /// This is the latest removal date across the entries, or null if none was removed.
    /// </summary>
    public DateTime? TolteIl =>
        Voci.Where(v => v.TolteIl.HasValue)
            .Select(v => v.TolteIl)
            .DefaultIfEmpty(null)
            .Max();

    public string QuanteVociText =>
        Loc.N(Quante, "1 voce d’avvio", "{0} voci d’avvio", "1 startup entry", "{0} startup entries");

    public string TolteIlText
    {
        get
        {
            // A single-entry group uses that entry's own text. A group with no removal date falls
            // back to the entry count.
            if (!HaPiuVoci) return Principale?.TolteIlText ?? "";
            var quando = TolteIl;
            if (!quando.HasValue) return QuanteVociText;
            return Loc.T("{0} voci, tolte il {1}", "{0} entries, removed on {1}",
                Quante, quando.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate));
        }
    }

    public string NomeRimetti => Loc.T("Rimetti all’avvio: {0}", "Put back at startup: {0}", Nome);

    public override string ToString() => Nome;
}
