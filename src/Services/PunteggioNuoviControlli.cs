using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Le letture nuove che tolgono punti alle aree copie, sicurezza e manutenzione: qui la regola del
/// punteggio, le righe di ogni area e la frase che cita il nome del problema.
/// </summary>
public static class PunteggioNuoviControlli
{
    /// <summary>Le cure le cui righe tolgono punti: copia dei file, firewall, tipo di rete, accesso a
    /// distanza, SMB1, password, browser, trim dei dischi, ottimizzazione automatica dei dischi,
    /// ottimizzazione, DNS piu veloce.</summary>
    public static readonly IReadOnlyCollection<string> CureCheContano = new HashSet<string>(StringComparer.Ordinal)
    {
        "backup.copia",
        "firewall.riaccendi",
        "rete.rendi-privata",
        "remoto.chiudi",
        "smb1.spegni",
        "password.togli-chiaro",
        "browser.togli-imposte",
        "dischi.trim-accendi",
        "dischi.ottimizzazione-accendi",
        "dischi.ottimizza",
        "dns.piu-veloce",
    };

    /// <summary>Le aree che leggono i mondi nuovi.</summary>
    public static readonly IReadOnlyCollection<string> AreeVerificateDallaMisura =
        new[] { "copie", "sicurezza", "manutenzione" };
    /// <summary>
    /// Copies lose a flat ten however many rows fail.
    /// </summary>
    public const int PenalitaCopie = 10;
    public const int PenalitaSicurezza = 5;
    /// <summary>
    /// Security and maintenance lose five per failing row, capped at ten: two rows or more give the
    /// cap.
    /// </summary>
    public const int MassimoSicurezza = 10;

    /// <summary>Una riga toglie punti se non e "ok" e la sua cura e fra quelle che contano.</summary>
    public static bool TogliePunti(VoceControllo? v) =>
        v != null && v.Gravita != "ok" && CureCheContano.Contains(v.Risoluzione ?? "");

    /// <summary>
    /// Le righe di un'area, una per verifica. Le aree che non hanno lettura nuova tornano vuote.
    /// </summary>
    public static List<VoceControllo> Righe(string area, LettureNuove? l)
    {
        var r = new List<VoceControllo>();
        // Without readings every area is empty; an area name not matched here also gives an empty
        // list.
        if (l == null) return r;
        if (area == "copie")
        {
            r.Add(CopiaDeiFile.Voce(l.Copie));
        }
        else if (area == "sicurezza")
        {
            r.Add(ProtezioneDiBase.VoceFirewall(l.Firewall));
            r.Add(ReteDiCasa.Voce(l.TipoDiRete));
            r.Add(AccessoRemoto.Voce(l.AccessoRemoto));
            r.Add(Smb1Acceso.Voce(l.Smb1));
            r.AddRange(PasswordDiAccesso.Voci(l.Password));
            r.Add(BrowserImposto.Voce(l.Browser));
        }
        else if (area == "manutenzione")
        {
            r.AddRange(DischiManutenzione.Voci(l.Dischi));
            r.Add(TestDellaMemoria.Voce(l.TestMemoria));
            r.Add(DnsLento.Voce(l.Dns));
        }
        // A check whose readings are missing may give a null row; removing them keeps the counts
        // and the first-row rule sound.
        r.RemoveAll(v => v == null);
        return r;
    }

    /// <summary>
    /// L'avviso che cita il nome del problema. Con una sola riga si usa il suo esito; con piu righe
    /// i titoli entrano in una frase, con la minuscola iniziale se la seconda lettera non e maiuscola
    /// (quelli che cominciano con una sigla restano come sono).
    /// </summary>
    public static HealthTip? AvvisoDellArea(List<VoceControllo>? righe)
    {
        // A null list is treated as empty, and then no tip is returned.
        var da = (righe ?? new List<VoceControllo>()).Where(TogliePunti).ToList();
        if (da.Count == 0) return null;
        var testo = da.Count == 1
            ? da[0].Esito
            : Loc.T("Da controllare: {0}.", "Needs checking: {0}.",
                    Elenco(da.Select(v => DentroLaFrase(v.Titolo)).ToList()));
        return new HealthTip
        {
            Severity = da.Any(v => v.Gravita == "attenzione") ? "critical" : "warning",
            Text = testo,
        };
    }

    public static string DentroLaFrase(string titolo)
    {
        var t = titolo ?? "";
        // A title like "DNS lento" keeps its capital because the second letter is upper case;
        // "Firewall spento" becomes "firewall spento".
        if (t.Length == 0 || (t.Length > 1 && char.IsUpper(t[1]))) return t;
        return char.ToLowerInvariant(t[0]) + t.Substring(1);
    }

    static string Elenco(List<string> nomi)
    {
        if (nomi.Count <= 1) return string.Join("", nomi);
        // Three names give "a, b e c"; two give "a e b" with no comma.
        return string.Join(", ", nomi.Take(nomi.Count - 1)) + Loc.T(" e ", " and ") + nomi[nomi.Count - 1];
    }

    /// <summary>I punti che togliamo all'area. Copie: dieci se qualcosa manca. Sicurezza e
    /// manutenzione: cinque a voce, fino a dieci.</summary>
    public static int Penalita(string area, List<VoceControllo>? righe)
    {
        // A null list counts as zero rows, so the penalty is zero.
        var n = righe?.Count(TogliePunti) ?? 0;
        if (area == "copie") return n > 0 ? PenalitaCopie : 0;
        return Math.Min(MassimoSicurezza, n * PenalitaSicurezza);
    }

    /// <summary>Il massimo della penalita per area.</summary>
    public static int Massimo(string area) => area == "copie" ? PenalitaCopie : MassimoSicurezza;

    /// <summary>Il dettaglio della scheda: l'esito della prima riga per le copie, la lista dei nomi da
    /// controllare per le altre due aree, altrimenti una frase che dice che e tutto a posto.</summary>
    public static string Dettaglio(string area, List<VoceControllo>? righe)
    {
        // An empty area means nothing was read, which is told apart from "all fine".
        if (righe == null || righe.Count == 0) return Loc.T("Non letto su questo computer", "Not read on this computer");
        var da = righe.Where(TogliePunti).ToList();
        // For copies the first row's outcome is shown even when it costs no points.
        if (area == "copie") return righe[0].Esito;
        if (da.Count > 0)
        {
            var titoli = string.Join(", ", da.Select(v => DentroLaFrase(v.Titolo)));
            // Without any "attenzione" row the wording says to check rather than to fix.
            if (!da.Any(v => v.Gravita == "attenzione"))
                return Loc.N(da.Count,
                    "1 cosa da controllare: {1}", "{0} cose da controllare: {1}",
                    "1 needs checking: {1}", "{0} need checking: {1}",
                    titoli);
            return Loc.N(da.Count,
                "1 cosa da sistemare: {1}", "{0} cose, almeno una da sistemare: {1}",
                "1 needs fixing: {1}", "{0} things, at least one needs fixing: {1}",
                titoli);
        }
        if (area == "manutenzione") return Loc.T("Niente da sistemare fra dischi, memoria e DNS",
                "Nothing to fix among drives, memory and DNS");
        return Loc.T("Nessuna porta lasciata aperta fra quelle che si controllano", "No door left open among those checked");
    }
}
