using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>L'esito del piano di riparazione del profilo.</summary>
public enum EsitoPianoProfilo
{
    APosto,
    /// <summary>Qualcosa non va, ma non c'è una riparazione sicura da scrivere.</summary>
    NonSicuro,
    DaRiparare,
    /// <summary>Names some callers use for APosto: the profile is already right.</summary>
    Corretto = APosto, Segnalazione = APosto,
}

/// <summary>Una voce del profilo nel registro, com'è stata letta.</summary>
public sealed class VoceProfilo
{
    public string Nome { get; set; } = "";
    public string Percorso { get; set; } = "";
    public bool Esiste { get; set; }
    public bool HaNtUser { get; set; }
    public int Stato { get; set; } = -1;
    public int RefCount { get; set; } = -1;
}

/// <summary>Una fotografia delle voci del profilo dell'utente: la voce e la sua copia .bak,
/// e le cartelle del suo SID trovate su disco.</summary>
public sealed class StatoProfileList
{
    /// <summary>Il SID = il nome della chiave sotto ProfileList.</summary>
    public string Sid { get; set; } = "";
    public VoceProfilo Voce { get; set; } = new();
    public VoceProfilo Bak { get; set; } = new();
    public bool Caricato { get; set; }

    /// <summary>Le cartelle profilo di questo utente trovate su disco, per SID. Vuota se su
    /// disco non ce n'è nessuna.</summary>
    public List<string> CartelleDelSid { get; set; } = new();
}

/// <summary>Quello che la riparazione FARÀ, deciso in anteprima: così l'utente vede proprio
/// quello che verrà scritto.</summary>
public sealed class PianoProfilo
{
    public EsitoPianoProfilo Esito { get; set; }
    /// <summary>".bak" quando la voce da tenere è la copia .bak, vuota per la voce principale.</summary>
    public string Tieni { get; set; } = "";
    /// <summary>Vero quando c'è l'altra voce, da togliere.</summary>
    public bool TogliAltra { get; set; }
    /// <summary>La cartella da indicare a Windows, se diversa da quella in cui la cerca: una
    /// cartella rinominata o spostata resta nel registro con il percorso di prima.</summary>
    public string NuovoPercorso { get; set; } = "";
    /// <summary>La cartella del profilo vera.</summary>
    public string CartellaVera { get; set; } = "";
    public List<string> Motivi { get; set; } = new();
}

/// <summary>La regola che decide come riparare un profilo rimasto temporaneo.</summary>
public static class RegolaProfilo
{
    /// <summary>Cartella temporanea sul DISCO: <c>TEMP</c> e le sue varianti <c>TEMP.&lt;nome&gt;</c>.</summary>
    public static bool CartellaTemporanea(string percorso)
    {
        // Trailing backslashes are trimmed before taking the last segment, so "C:\Users\TEMP\"
        // still gives "TEMP". Examples: "TEMP.PC" matches, "TEMPO" does not.
        var ultimo = System.IO.Path.GetFileName((percorso ?? "").TrimEnd('\\'));
        return ultimo.Equals("TEMP", StringComparison.OrdinalIgnoreCase)
               || ultimo.StartsWith("TEMP.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The bit is tested only when State is greater than 0, so -1 (State not read) never counts as
    /// temporary.
    /// </summary>
    public const int BitTemporaneo = 0x800;

    /// <summary>Una voce è temporanea quando punta a una cartella temporanea e porta il bit nel
    /// campo State, oppure è la voce attiva mentre c'è la copia .bak.</summary>
    public static bool VoceTemporanea(VoceProfilo v, StatoProfileList s)
    {
        if (!v.Esiste || !CartellaTemporanea(v.Percorso)) return false;
        // An entry is temporary only if its folder is a temporary one. The second case needs the
        // .bak copy to exist, and it applies only to the main entry, compared by reference.
        return (v.Stato > 0 && (v.Stato & BitTemporaneo) != 0)
               || (v == s.Voce && s.Bak.Esiste);
    }

    /// <summary>Vero quando la sessione gira su un profilo temporaneo: il bit nel campo State,
    /// oppure una cartella temporanea che non è quella della voce vera del profilo.</summary>
    public static bool SessioneTemporanea(string cartella, int stato, StatoProfileList voci)
    {
        if (stato > 0 && (stato & BitTemporaneo) != 0) return true;
        if (!CartellaTemporanea(cartella)) return false;
        // Without a snapshot of the entries, a temporary folder is enough to call the session
        // temporary.
        if (voci == null) return true;
        // A temporary-named folder is accepted as normal only when it is exactly the folder of a
        // real, non-temporary main entry, compared ignoring case and the trailing backslash.
        return !(voci.Voce.Esiste && !VoceTemporanea(voci.Voce, voci)
                 && Normale(voci.Voce.Percorso).Equals(Normale(cartella), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"Vera": esiste, non è temporanea e ha il suo NTUSER.DAT.</summary>
    private static bool VeraSuDisco(VoceProfilo v, StatoProfileList stato)
        => v.Esiste && !VoceTemporanea(v, stato) && v.HaNtUser;

    /// <summary>Il bit temporaneo nel campo State, o un contatore rimasto positivo quando il
    /// profilo non è caricato.</summary>
    private static bool StatoSbagliato(VoceProfilo v, bool caricato)
        => (v.Stato > 0 && (v.Stato & BitTemporaneo) != 0)
           || (!caricato && v.RefCount > 0);

    /// <summary>Il percorso ripulito: senza spazi attorno e senza la barra finale.</summary>
    internal static string Normale(string p) => (p ?? "").Trim().TrimEnd('\\');

    public static PianoProfilo Calcola(StatoProfileList s)
    {
        var piano = new PianoProfilo();
        // Without a SID it is not known which entries to compare, so nothing is proposed.
        if (s == null || s.Sid.Length == 0)
        {
            // niente foto affidabile: nemmeno quali voci guardare
            piano.Esito = EsitoPianoProfilo.NonSicuro;
            piano.Motivi.Add(Loc.T("le voci del profilo non si sono potute leggere",
                "the profile entries couldn't be read"));
            return piano;
        }
        var voce = s.Voce;
        var bak = s.Bak;
        // delle due voci del SID contano quelle VERE
        var vere = new List<VoceProfilo>();
        if (VeraSuDisco(voce, s)) vere.Add(voce);
        if (VeraSuDisco(bak, s)) vere.Add(bak);
        VoceProfilo? tenuta = null;
        if (vere.Count == 2)
        {
            // due voci vere su cartelle diverse: quale tenere non si sceglie in automatico
            if (!Normale(voce.Percorso).Equals(Normale(bak.Percorso), StringComparison.OrdinalIgnoreCase))
            {
                piano.Esito = EsitoPianoProfilo.NonSicuro;
                piano.Motivi.Add(Loc.T(
                    "ci sono due profili veri per lo stesso utente ({0} e {1}): quale tenere lo decidi tu",
                    "there are two real profiles for the same user ({0} and {1}): you decide which one to keep",
                    voce.Percorso, bak.Percorso));
                return piano;
            }
            // Both entries are real and point to the same folder, so the main entry is kept and
            // the .bak is removed.
            tenuta = voce;
        }
        else if (vere.Count == 1)
        {
            tenuta = vere[0];
        }
        else
        {
            // Neither entry is real: the candidates are existing, non-temporary entries whose
            // folder or NTUSER.DAT is missing.
            var buone = new[] { voce, bak }
                .Where(v => v.Esiste && !VoceTemporanea(v, s)).ToList();
            if (buone.Count == 2)
            {
                piano.Esito = EsitoPianoProfilo.NonSicuro;
                piano.Motivi.Add(Loc.T("le due voci del profilo puntano a cartelle che non ci sono più",
                    "both profile entries point to folders that are gone"));
                return piano;
            }
            tenuta = buone.Count == 1 ? buone[0]
                   : voce.Esiste ? voce : bak.Esiste ? bak : null;
            if (tenuta == null)
            {
                piano.Esito = EsitoPianoProfilo.NonSicuro;
                piano.Motivi.Add(Loc.T("nel registro non c'è nessuna voce per questo utente",
                    "the registry has no entry for this user"));
                return piano;
            }
            // la cartella della voce tenuta non c'è: la si cerca tra le cartelle del SID su
            // disco, e la si propone solo se è una sola
            if (s.CartelleDelSid.Count != 1)
            {
                piano.Esito = EsitoPianoProfilo.NonSicuro;
                piano.Motivi.Add(s.CartelleDelSid.Count == 0
                    ? Loc.T(
                        "la cartella del profilo non c'è più dove la cerca Windows ({0}) e non si è trovata un'altra cartella di questo utente",
                        "the profile folder is no longer where Windows looks for it ({0}) and no other folder of this user was found",
                        tenuta.Percorso)
                    : Loc.T(
                        "la cartella del profilo non c'è più dove la cerca Windows ({0}) e le cartelle di questo utente sono più di una: {1}",
                        "the profile folder is no longer where Windows looks for it ({0}) and this user has more than one folder: {1}",
                        tenuta.Percorso, string.Join(", ", s.CartelleDelSid)));
                return piano;
            }
            piano.NuovoPercorso = s.CartelleDelSid[0];
            piano.Motivi.Add(Loc.T(
                "la cartella del profilo è stata rinominata o spostata: Windows la cerca in {0}, ma adesso è {1}",
                "the profile folder was renamed or moved: Windows looks for it in {0}, but it's now {1}",
                tenuta.Percorso, piano.NuovoPercorso));
        }
        // delle due voci del medesimo account si tiene una sola, l'altra si toglie
        var altra = tenuta == voce ? bak : voce;
        piano.Tieni = tenuta == bak ? ".bak" : "";
        piano.TogliAltra = altra.Esiste;
        piano.CartellaVera = piano.NuovoPercorso.Length > 0 ? piano.NuovoPercorso : tenuta.Percorso;
        // Nothing is written only when the main entry is kept, there is no other entry, the path
        // is unchanged and State and RefCount are correct.
        if (piano.Tieni.Length == 0 && !piano.TogliAltra && piano.NuovoPercorso.Length == 0
            && !StatoSbagliato(tenuta, s.Caricato))
        {
            piano.Esito = EsitoPianoProfilo.APosto;
            return piano;
        }
        piano.Esito = EsitoPianoProfilo.DaRiparare;
        if (piano.Tieni.Length > 0)
            piano.Motivi.Add(Loc.T(
                "Windows ha messo da parte la voce del tuo profilo (.bak)",
                "Windows set aside your profile entry (.bak)"));
        // The reason given for removing the other entry depends on whether it is the temporary
        // active entry or just a duplicate.
        if (piano.TogliAltra && VoceTemporanea(altra, s))
            piano.Motivi.Add(Loc.T(
                "la voce attiva punta alla cartella temporanea {0}",
                "the active entry points to the temporary folder {0}", altra.Percorso));
        else if (piano.TogliAltra)
            piano.Motivi.Add(Loc.T(
                "c'è una seconda voce doppia ({0})", "there is a second duplicate entry ({0})", altra.Nome));
        if (StatoSbagliato(tenuta, s.Caricato))
            piano.Motivi.Add(Loc.T(
                "due valori di stato della voce (State e RefCount) sono rimasti sbagliati",
                "two status values of the entry (State and RefCount) were left wrong"));
        return piano;
    }
}

/// <summary>Un lavoro di riparazione del profilo, da eseguire.</summary>
public sealed class LavoroProfilo
{
    public string Id { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Sid { get; set; } = "";
    public string Utente { get; set; } = "";
    public string Tieni { get; set; } = "";
    public string CartellaVera { get; set; } = "";
    public string Riferimento { get; set; } = "";
    public DateTime CreatoIl { get; set; }
}

/// <summary>L'esito di un lavoro di riparazione del profilo.</summary>
public sealed class EsitoLavoroProfilo
{
    public DateTime Quando { get; set; }
    public bool Riuscita { get; set; }
    public bool Rimandato { get; set; }
    public bool Cambiato { get; set; }
    public bool Rimesso { get; set; }
    public string Testo { get; set; } = "";
    public Dictionary<string, string> Prima { get; set; } = new();
}
