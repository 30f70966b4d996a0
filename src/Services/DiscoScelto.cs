using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Il disco su cui si lavora.
///
/// La scelta vale per tutto il programma. Si può scegliere un disco alla volta,
/// con il disco di Windows per primo, oppure "Tutti i dischi" quando ce ne sono
/// almeno due.</summary>
public static class DiscoScelto
{
    /// <summary>Il valore che vale per tutti i dischi.</summary>
    public const string Tutti = "*";

    public static bool ETutti(string chiave) => string.Equals(chiave, Tutti, StringComparison.Ordinal);

    /// <summary>La scelta considerata in tutto il programma. Nasce leggendo le
    /// impostazioni, altrimenti i dischi.</summary>
    private static string? _corrente;

    private static readonly List<(WeakReference<object> Chi, Action<object> Cosa)> _ascoltatori = [];

    private const string ChiaveSalvata = "spazio-disco";

    /// <summary>I dischi letti adesso. Sostituibile nei test.</summary>
    internal static Func<List<LetturaDisco>> Dischi = SpazioDisco.Tutti;

    /// <summary>L'etichetta di un disco. Sostituibile nei test.</summary>
    internal static Func<string, string?> Etichetta = EtichettaVera;

    /// <summary>Dove la pulizia prende le sue cartelle. Sostituibile nei test.</summary>
    internal static Func<IEnumerable<string>> CartelleDellaPulizia = CartelleDellaPuliziaVere;

    /// <summary>La scelta salvata nelle impostazioni.</summary>
    internal static Func<string?> Ricordata = () =>
        AppSettings.Current.Personalizzazione(ChiaveSalvata);

    internal static Action<string?> Ricorda = (c) =>
    {
        AppSettings.Current.ImpostaPersonalizzazione(ChiaveSalvata, c);
        AppSettings.Current.Save();
    };

    /// <summary>Le righe da scegliere: il disco di Windows per primo, poi gli altri,
    /// e in fondo "Tutti i dischi" se i dischi sono almeno due.</summary>
    internal static List<SceltaDisco> Elenco(IReadOnlyList<LetturaDisco> dischi, string radiceDiWindows, Func<string, string?> etichetta)
    {
        var windows = Lettera(radiceDiWindows);
        var elenco = dischi
            .OrderBy(d => string.Equals(d.Lettera, windows, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(d => new SceltaDisco
            {
                Chiave = d.Radice,
                Nome = NomeDelDisco(d.Lettera, windows, etichetta(d.Radice)),
                Lettura = d
            })
            .ToList();
        // With a single drive "All drives" would repeat it, so the row appears only from two
        // drives up.
        if (elenco.Count >= 2)
            elenco.Add(new SceltaDisco { Chiave = Tutti, Nome = Loc.T("Tutti i dischi", "All drives"), Lettura = Somma(dischi) });
        return elenco;
    }

    /// <summary>Il nome che si mostra per un disco: quello di Windows, l'etichetta
    /// oppure solo la lettera.</summary>
    internal static string NomeDelDisco(string lettera, string letteraDiWindows, string? etichetta)
    {
        if (string.Equals(lettera, letteraDiWindows, StringComparison.OrdinalIgnoreCase))
            return Loc.T("Disco di Windows ({0})", "Windows drive ({0})", lettera);
        var nome = (etichetta ?? "").Trim();
        if (nome.Length <= 0)
            return Loc.T("Disco ({0})", "Drive ({0})", lettera);
        return nome + " (" + lettera + ")";
    }

    /// <summary>Lo spazio di tutti i dischi insieme.</summary>
    internal static LetturaDisco Somma(IEnumerable<LetturaDisco> dischi)
    {
        var tutti = dischi.ToList();
        return new LetturaDisco
        {
            Radice = "",
            LiberiByte = tutti.Sum(d => d.LiberiByte),
            TotaleByte = tutti.Sum(d => d.TotaleByte),
            Quando = tutti.Count > 0 ? tutti.Max(d => d.Quando) : DateTime.Now
        };
    }

    /// <summary>La scelta ricordata se è ancora nell'elenco, altrimenti il disco di
    /// Windows, altrimenti la prima riga.</summary>
    internal static string Valida(string? ricordata, IReadOnlyList<SceltaDisco> elenco, string radiceDiWindows)
    {
        // The stored key is returned as written in the list, not as remembered, so "c:" comes back
        // as "C:\".
        if (!string.IsNullOrEmpty(ricordata) && elenco.Any(v => StessaChiave(v.Chiave, ricordata)))
            return elenco.First(v => StessaChiave(v.Chiave, ricordata)).Chiave;
        return elenco.FirstOrDefault(v => StessaChiave(v.Chiave, radiceDiWindows))?.Chiave
               ?? elenco.FirstOrDefault()?.Chiave
               ?? radiceDiWindows;
    }

    /// <summary>Vero se almeno una delle cartelle della pulizia sta sul disco scelto.</summary>
    internal static bool CePuliziaSu(string chiave, IEnumerable<string> cartelleDellaPulizia)
    {
        // "All drives" always includes the cleanup.
        if (ETutti(chiave)) return true;
        var lettera = Lettera(chiave);
        // A folder whose root cannot be read gives an empty letter and matches no drive.
        return cartelleDellaPulizia.Any(c =>
            string.Equals(Lettera(SoloRadice(c)), lettera, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>I dischi che si vedono per scegliere, con le parole di chi legge.</summary>
    public static IReadOnlyList<SceltaDisco> ElencoAdesso()
    {
        // A reading error gives an empty list; Valida then falls back to the Windows root.
        try { return Elenco(Dischi(), DiscoDiWindows.Radice, Etichetta); }
        catch (Exception ex) { Log.Warn("spazio", "elenco dei dischi: " + ex.Message); return []; }
    }

    public static string Corrente
    {
        get
        {
            if (_corrente == null)
            {
                var ricordata = "";
                // An unreadable setting counts as no setting rather than stopping startup.
                try { ricordata = Ricordata() ?? ""; }
                catch { }
                // Computed once and cached; a remembered drive that is no longer present falls
                // back to the Windows drive, then to the first row, then to the Windows root
                // itself when the list is empty.
                _corrente = Valida(ricordata, ElencoAdesso(), DiscoDiWindows.Radice);
            }
            return _corrente;
        }
    }

    /// <summary>La riga a cui corrisponde la scelta. Le stesse regole di Valida: una
    /// scelta ricordata che nell'elenco corrente non c'è più si trasforma in quella
    /// vera.</summary>
    public static SceltaDisco? VoceCorrente()
    {
        var elenco = ElencoAdesso();
        // Corrente is cached, so it is checked again against the drives present now; a drive
        // removed since then gives the Windows drive instead.
        var scelta = Valida(Corrente, elenco, DiscoDiWindows.Radice);
        return elenco.FirstOrDefault(v => StessaChiave(v.Chiave, scelta));
    }

    /// <summary>Vero se la pulizia tocca cartelle sul disco scelto; nel dubbio vero.</summary>
    public static bool CePuliziaQui()
    {
        // If the folders cannot be read, the cleanup is assumed to apply, so it is not hidden by
        // mistake.
        try { return CePuliziaSu(Corrente, CartelleDellaPulizia()); }
        catch { return true; }
    }

    public static void Scegli(string chiave)
    {
        // An empty key or the same drive again does nothing: no save and no notification.
        if (string.IsNullOrEmpty(chiave) || StessaChiave(chiave, Corrente)) return;
        // The choice changes in memory even if saving it below fails.
        _corrente = chiave;
        try { Ricorda(chiave); }
        catch (Exception ex) { Log.Warn("spazio", "disco scelto non salvato: " + ex.Message); }
        List<(object? Chi, Action<object> Cosa)> vivi;
        lock (_ascoltatori)
        {
            _ascoltatori.RemoveAll(a => !a.Chi.TryGetTarget(out _));
            // Targets are taken into strong locals inside the lock, so a listener cannot be
            // collected between the check and the call; the calls run outside the lock, so a
            // listener may call Ascolta without deadlocking.
            vivi = _ascoltatori.Select(a => (a.Chi.TryGetTarget(out var o) ? o : null, a.Cosa))
                               .Where(a => a.Item1 != null).Select(a => (a.Item1, a.Cosa)).ToList()!;
        }
        foreach (var (o, cosa) in vivi)
        {
            // One failing listener is logged and the rest are still notified.
            try { cosa(o!); }
            catch (Exception ex) { Log.Warn("spazio", "cambio del disco: " + ex.Message); }
        }
    }

    public static void Ascolta<T>(T chi, Action<T> cosa) where T : class
    {
        lock (_ascoltatori)
        {
            // Only a weak reference is kept, so registering does not keep the listener alive; dead
            // entries are dropped at the next Scegli.
            _ascoltatori.Add((new WeakReference<object>(chi), o => cosa((T)o)));
        }
    }

    /// <summary>Per i test: non lasciare una scelta appesa tra un controllo e l'altro.</summary>
    internal static void Azzera()
    {
        _corrente = null;
        lock (_ascoltatori)
        {
            _ascoltatori.Clear();
        }
    }

    private static bool StessaChiave(string? a, string? b)
    {
        // "Tutti i dischi" matches only itself, exactly; every other key is compared by its root
        // with trailing slashes trimmed and case ignored, so "c:\" and "C:" are the same drive.
        if (ETutti(a ?? "") || ETutti(b ?? "")) return string.Equals(a, b, StringComparison.Ordinal);
        return string.Equals(Lettera(a), Lettera(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string Lettera(string? radice) => (radice ?? "").TrimEnd('\\', '/');

    /// <summary>La radice di un percorso, vuota se non si riesce a leggerla.</summary>
    private static string SoloRadice(string percorso)
    {
        try { return Path.GetPathRoot(percorso) ?? ""; }
        catch { return ""; }
    }

    /// <summary>L'etichetta vera di un disco, vuota se non si riesce a leggerla.</summary>
    private static string? EtichettaVera(string radice)
    {
        try { return new DriveInfo(radice).VolumeLabel ?? ""; }
        catch { return ""; }
    }

    /// <summary>Le cartelle dove la pulizia prende qualcosa: il disco di Windows, la cartella
    /// temporanea, le cartelle dei dati dell'utente e la cartella di Windows.</summary>
    private static IEnumerable<string> CartelleDellaPuliziaVere()
    {
        var cartelle = new List<string> { DiscoDiWindows.Radice };
        try { cartelle.Add(Path.GetTempPath()); }
        catch { }
        foreach (var cartella in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
                                         Environment.SpecialFolder.Windows })
        {
            try
            {
                var c = Environment.GetFolderPath(cartella);
                if (c.Length > 0) cartelle.Add(c);
            }
            catch { }
        }
        return cartelle;
    }
}
