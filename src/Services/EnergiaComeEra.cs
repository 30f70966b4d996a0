/*
 * Records a power plan's processor and device settings before a change, records what was set after
 * it, and puts the earlier values back on undo. PrimaDiCambiare must run first: it stores one
 * registry entry per plan, with each setting kept as the values read with batteria true and false,
 * and -1 where a value was unread. DopoIlCambio adds "messo:" copies to that same entry. Annulla,
 * which the constructor registers with the cure service, compares those copies with the current
 * values so that settings changed afterwards are left alone. The plan is never switched; it is
 * only reapplied when it is already the active one.
 */
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

public sealed class EnergiaComeEra
{
    /// <summary>
    /// The key under which the constructor registers Annulla in Annullatori; it is also written as
    /// Ripristino in every entry this class records.
    /// </summary>
    public const string Ripristino = "energia-valori";
    public const string Chiave = "energia.regolazioni";
    private const string ChiavePiano = "piano";
    /// <summary>
    /// The prefix for the after-change copies; Annulla skips these keys when it collects the values
    /// to restore.
    /// </summary>
    private const string Messo = "messo:";
    private readonly IMondoEnergia _mondo;
    private readonly RegistroCure? _registro;
    private readonly IReadOnlyList<(string Sub, string Setting)> _regolazioni;
    public static EnergiaComeEra? Attivo { get; set; }

    public EnergiaComeEra(IMondoEnergia mondo, CuraServizi? cure, RegistroCure? registro,
        IReadOnlyList<(string Sub, string Setting)>? regolazioni = null)
    {
        _mondo = mondo; _registro = registro;
        _regolazioni = regolazioni ?? PowerTuningService.RegolazioniDiEnergia;
        if (cure != null) cure.Annullatori[Ripristino] = Annulla;
    }

    /// <summary>
    /// The key of one setting in Dati, for example sub "A" with setting "B" gives "A/B". Annulla
    /// splits it on '/' and ignores any key that does not split into exactly two parts.
    /// </summary>
    private static string Nome(string sub, string setting) => sub + "/" + setting;

    /// <summary>Prima di cambiare qualcosa: annota i valori di prima (a batteria e
    /// a corrente) — giusto una volta per piano.</summary>
    public VoceCura? PrimaDiCambiare(string cosa)
    {
        if (_registro == null) return null;
        string? piano = null;
        // A failed read is treated like a missing plan: nothing is recorded and null is returned.
        try { piano = _mondo.PianoAttivo(); } catch { }
        if (string.IsNullOrWhiteSpace(piano))
        { Log.Warn("energia", "piano attivo non letto: valori di prima non annotati"); return null; }
        try
        {
            // Matches an undoable entry for the same plan, ignoring case. Repeated changes
            // therefore keep the very first values instead of intermediate ones.
            VoceCura? p = _registro.Elenco().FirstOrDefault(v => v.Ripristino == Ripristino
                && v.Annullabile && v.Dati.TryGetValue(ChiavePiano, out string? pv)
                && string.Equals(pv, piano, StringComparison.OrdinalIgnoreCase));
            if (p != null) return p;    // questo piano è già annotato: restano quelli di prima
            var dati = new Dictionary<string, string> { [ChiavePiano] = piano };
            int letti = 0;
            foreach (var (sub, setting) in _regolazioni)
            { int ca = -1, cc = -1;
              // -1 means the value could not be read. Each side is read separately so that one
              // failure does not lose the other.
              try { ca = _mondo.Leggi(piano, sub, setting, batteria: true); } catch { }
              try { cc = _mondo.Leggi(piano, sub, setting, batteria: false); } catch { }
              if (ca < 0 && cc < 0) continue;    // non su questo PC
              // For example, battery read 50 with the other read failing gives "50|-1", and
              // Annulla then restores only the first half.
              dati[Nome(sub, setting)] = ca + "|" + cc; letti++; }
            if (letti == 0)
            { Log.Warn("energia", "nessuna regolazione letta: valori di prima non annotati"); return null; }
            return _registro.Registra(new VoceCura
            {
                Chiave = Chiave, Cosa = Loc.T("Energia: regolazioni del processore e dei dispositivi cambiate ({0})", "Power: processor and device settings changed ({0})", cosa ?? ""),
                Ripristino = Ripristino, Dati = dati, Riuscita = true,
                Esito = Loc.T("Annotati i valori di prima: l'Annulla li rimette, a corrente e a batteria.", "The previous values were saved: Undo puts them back, plugged in and on battery.")
            });
        }
        catch (Exception ex) { Log.Warn("energia", "valori di prima non annotati: " + ex.Message); return null; }
    }

    /// <summary>Dopo il cambio: annota anche quanto messo, per riconoscerlo se al
    /// ripristino trova altro in mezzo. Il piano attivo non si tocca.</summary>
    public void DopoIlCambio(VoceCura voce)
    {
        if (voce == null || _registro == null) return;
        // Without the plan recorded by PrimaDiCambiare, there is nothing to pair the readings
        // with.
        if (!voce.Dati.TryGetValue(ChiavePiano, out string? piano) || string.IsNullOrWhiteSpace(piano)) return;
        try
        {
            var messi = new Dictionary<string, string>();
            foreach (var (sub, setting) in _regolazioni)
            {
                if (!voce.Dati.ContainsKey(Nome(sub, setting))) continue;   // non annotata prima
                int ca = -1, cc = -1;
                try { ca = _mondo.Leggi(piano, sub, setting, batteria: true); } catch { }
                try { cc = _mondo.Leggi(piano, sub, setting, batteria: false); } catch { }
                // The value is stored even when both reads fail ("-1|-1"); Annulla ignores
                // negative halves when comparing.
                messi[Messo + Nome(sub, setting)] = ca + "|" + cc;
            }
            // Both the stored entry and the caller's object are updated, so a later Annulla on
            // this same object sees the messo: values.
            _registro.Aggiorna(voce.Id, v => { foreach (var kv in messi) v.Dati[kv.Key] = kv.Value; });
            foreach (var kv in messi) voce.Dati[kv.Key] = kv.Value;
        }
        catch (Exception ex) { Log.Warn("energia", "valori messi non annotati: " + ex.Message); }
    }

    public EsitoCura Annulla(VoceCura voce)
    {
        if (voce == null || voce.Ripristino != Ripristino)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        if (!voce.Dati.TryGetValue(ChiavePiano, out string? piano) || string.IsNullOrWhiteSpace(piano))
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        var cose = new List<(string Chiave, string Sub, string Setting, int Corrente, int Batteria)>();
        foreach (var kv in voce.Dati)
        {
            if (kv.Key == ChiavePiano || kv.Key.StartsWith(Messo, StringComparison.Ordinal)) continue;
            string[] r = kv.Key.Split('/'); string[] v = (kv.Value ?? "").Split('|');
            // Values that fail to parse are dropped silently; if none remain, the undo is refused.
            if (r.Length == 2 && v.Length == 2 && int.TryParse(v[0], out int cc) && int.TryParse(v[1], out int cb))
                cose.Add((kv.Key, r[0], r[1], cc, cb));
        }
        if (cose.Count == 0) return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        // Prima si guarda, poi si tocca: chi ha cambiato qualcosa dopo di te vince lui.
        var lasciati = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in cose)
        {
            if (!voce.Dati.TryGetValue(Messo + c.Chiave, out string? messi)) continue;
            string[] v = (messi ?? "").Split('|');
            if (v.Length != 2 || !int.TryParse(v[0], out int mc) || !int.TryParse(v[1], out int mb)) continue;
            int ca = -1, cb2 = -1;
            try { ca = _mondo.Leggi(piano, c.Sub, c.Setting, true); } catch { }
            try { cb2 = _mondo.Leggi(piano, c.Sub, c.Setting, false); } catch { }
            // A setting is left alone only when a known after-change value differs from a known
            // current value, for example messo "30|-1" with the battery now at 60. Settings
            // without a messo: record are always restored.
            if ((mc >= 0 && ca >= 0 && ca != mc) || (mb >= 0 && cb2 >= 0 && cb2 != mb)) lasciati.Add(c.Chiave);
        }
        cose = cose.Where(x => !lasciati.Contains(x.Chiave)).ToList();

        foreach (var c in cose)
        {
            // Only non-negative halves are written. Write failures are swallowed here and show up
            // in the reread check below.
            if (c.Corrente >= 0) { try { _mondo.Scrivi(piano, c.Sub, c.Setting, true, c.Corrente); } catch { } }
            if (c.Batteria >= 0) { try { _mondo.Scrivi(piano, c.Sub, c.Setting, false, c.Batteria); } catch { } }
        }
        // Riattiva solo se è davvero il piano attivo: se non lo è, non si tocca.
        string? attivo = null; try { attivo = _mondo.PianoAttivo(); } catch { }
        if (string.Equals(attivo, piano, StringComparison.OrdinalIgnoreCase))
            try { _mondo.Riattiva(piano); } catch { }

        // Builds an entry in the same format, with the plan and "a|b" values, holding only the
        // settings whose reread value differs. A failed reread (-1) also counts as not restored.
        var rimasti = new Dictionary<string, string> { [ChiavePiano] = piano };
        foreach (var c in cose)
        {
            int ca = -1, cb = -1;
            try { ca = _mondo.Leggi(piano, c.Sub, c.Setting, true); } catch { }
            try { cb = _mondo.Leggi(piano, c.Sub, c.Setting, false); } catch { }
            if ((c.Corrente >= 0 && ca != c.Corrente) || (c.Batteria >= 0 && cb != c.Batteria))
                rimasti[c.Chiave] = c.Corrente + "|" + c.Batteria;
        }
        // For example, the plan plus two mismatches gives da = 2, and the result fails with those
        // two settings in DatiRimasti.
        int da = rimasti.Count - 1;    // senza il piano
        string extra = lasciati.Count == 0 ? ""
            : " " + Loc.N(lasciati.Count, "1 regolazione cambiata dopo da te è rimasta com'è.",
                "{0} regolazioni cambiate dopo da te sono rimaste come sono.",
                "1 setting you changed afterwards was left as it is.",
                "{0} settings you changed afterwards were left as they are.");
        // Settings left as the user changed them do not make the result fail; they only add the
        // extra sentence.
        if (da == 0)
            return new EsitoCura { Riuscita = true, Testo = Loc.T("Riletto: le regolazioni dell'energia sono tornate com'erano prima.", "Checked again: the power settings are back as they were before.") + extra };
        return new EsitoCura { Riuscita = false, DatiRimasti = rimasti,
            Testo = Loc.N(da, "1 regolazione dell'energia non è tornata com'era: Windows non ha accettato il valore di prima.",
                "{0} regolazioni dell'energia non sono tornate com'erano: Windows non ha accettato i valori di prima.",
                "1 power setting didn't go back as it was: Windows didn't accept the previous value.",
                "{0} power settings didn't go back as they were: Windows didn't accept the previous values.") };
    }
}
