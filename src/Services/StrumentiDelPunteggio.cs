using BraleTra.Helpers;
using BraleTra.Views;

namespace BraleTra.Services;

/// <summary>
/// Dove si ripara un'area del punteggio: la pagina sul PC e, quando si puo' fare da
/// lontano, il comando del telefono.
///
/// Funzioni pure: cosi' si possono provare senza avviare la finestra.
/// </summary>
public static class StrumentiDelPunteggio
{
    /// <summary>
    /// Le aree che possono togliere punti: tutte quelle della salute tranne la memoria.
    /// </summary>
    public static bool TogliePunti(string area) =>
        Array.IndexOf(AreeSalute.Tutte, area) >= 0 && area != "memoria";

    /// <summary>Quello che il punto «da rifare» fa sul PC: un'azione e la pagina da
    /// aprire. Il passo scelto vale prima della regola generale dell'area.</summary>
    /// <remarks>
    /// Chi parla per il telefono (<see cref="FraseDalPc"/> e
    /// <see cref="SulTelefono"/>) deve ricevere quello che viene <i>mostrato</i>
    /// accanto al punto: per questo passano il passo scelto, non lo decidono un pezzo
    /// alla volta.
    /// </remarks>
    public static (string Azione, Type Pagina) SulPc(string area, PassoSuccessivo passoDopo)
    {
        // A chosen step with a page takes priority. A step without a page falls back to the area's
        // general rule.
        if (passoDopo is { Pagina: not null } p) return (p.Azione, p.Pagina);
        // Only the action and the page of the area's rule are used.
        var (_, azione, pagina, _, _) = DaFare.DellArea(area);
        return (azione, pagina);
    }

    /// <summary>
    /// Il comando del telefono che fa la stessa cosa — o "" se non c'e'
    /// un modo sicuro di farla da lontano.
    /// </summary>
    public static string SulTelefono(string area, PassoSuccessivo passoDopo)
    {
        // Areas that never take points away, and areas that can only be fixed at the PC, get no
        // phone command even if their page matches below.
        if (!TogliePunti(area) || SoloDalPc.ContainsKey(area)) return "";
        // Goes through SulPc, so the phone command matches the page actually shown next to the
        // item.
        Type pagina = SulPc(area, passoDopo).Pagina;
        if (pagina == typeof(PuliziaPage))   return "pulizia.temp";
        if (pagina == typeof(StartupPage))   return "rip:avvio.alleggerisci";
        if (pagina == typeof(EventLogPage))  return "errori.daora";
        // Two different pages lead to the same phone command.
        if (pagina == typeof(BackupPage) || pagina == typeof(PrevisionePage)) return "backup";
        // Any other page has no remote equivalent.
        return "";
    }

    /// <summary>
    /// La frase che rimanda al PC, col nome dell'azione da fare li'.
    /// Vuota quando non c'e' un'azione.
    /// </summary>
    public static string FraseDalPc(string area, PassoSuccessivo passoDopo) =>
        SulPc(area, passoDopo).Azione is { Length: > 0 } nome
            ? FraseDelTasto(nome)
            : "";

    /// <summary>
    /// «Si sistema dal computer» col nome del tasto; vuota per un tasto senza nome.
    /// </summary>
    public static string FraseDelTasto(string tasto)
    {
        // Null, empty or blank names give an empty sentence, not a sentence ending in empty
        // quotes.
        if (string.IsNullOrWhiteSpace(tasto)) return "";
        // The name is trimmed so stray spaces do not show inside the quotes.
        return Loc.T("Si sistema dal computer: “{0}”", "Fix it from the computer: “{0}”", tasto.Trim());
    }

    /// <summary>
    /// Per un punto «area:…»: il comando del telefono e la frase che rimanda al PC.
    /// Vuoti quando il punto non e' di un'area che toglie punti.
    /// </summary>
    public static (string SulTelefono, string DalPc) PerIlTelefono(CosaDaGuardare? c)
    {
        // A null item or a null key is treated like an item of no area.
        var chiave = c?.Chiave ?? "";
        // The comparison is ordinal and case-sensitive: "Area:disco" is not an area item.
        if (!chiave.StartsWith("area:", StringComparison.Ordinal)) return ("", "");
        // Cuts off the five characters of "area:". "area:disco" gives "disco".
        var area = chiave[5..];
        // Checked here as well, so both outputs are empty together.
        if (!TogliePunti(area)) return ("", "");
        return (SulTelefono(area, c!.PassoDopo), FraseDalPc(area, c.PassoDopo));
    }

    /// <summary>
    /// Le aree che si riparano solo davanti al computer, ciascuna col suo motivo.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SoloDalPc =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["temperatura"]  = "l'unico rimedio e' chiudere il programma che scalda: da lontano farebbe perdere il lavoro non salvato a chi e' al computer",
            ["sicurezza"]    = "le riparazioni toccano la rete e l'accesso a distanza e chiedono una conferma a chi e' davanti al computer: da lontano ci si potrebbe chiudere fuori",
            ["manutenzione"] = "le riparazioni cambiano i DNS, prenotano un test al riavvio o tengono il disco occupato per ore, e chiedono una conferma a chi e' davanti al computer",
        };

    /// <summary>
    /// Dopo un backup riuscito segna come finito tutto il percorso del disco, se il
    /// punto del disco c'e' ancora e il percorso non era gia' chiuso.
    /// </summary>
    public static void DopoUnBackupRiuscito(IEnumerable<CosaDaGuardare> coseAdesso,
                                            AzioniFatte dove, DateTime adesso)
    {
        // A null list or null items are skipped, never thrown on.
        var disco = (coseAdesso ?? Enumerable.Empty<CosaDaGuardare>())
            .FirstOrDefault(c => c?.Chiave == "area:disco");
        // Nothing is marked unless the disk item is still present.
        if (disco == null || dove == null) return;

        // Il gradino che chiude il percorso e' quello dopo l'ultimo passo del disco.
        int passo = 1;
        while (AzioniFatte.PassoDopo("area:disco", passo, null) != null) passo++;
        // The closing step is the first number with no next step. A record already at or beyond it
        // is left as it is, so its date is not moved forward.
        if ((dove.Di("area:disco")?.Gradino ?? 0) >= passo) return;   // passo gia' chiuso: non si ringiovanisce

        // The disk item is passed in alongside the step number.
        dove.Segna("area:disco", passo, adesso, disco);
    }
}
