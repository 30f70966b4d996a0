/*
 * Drives a three-step backup setup (what, where, when) and checks the chosen destination. Attivo
 * picks the current step from three flags, and Controlla turns a destination path into a result of
 * validity, an error text and a warning text. DiscoDaSuggerire and ReteDaSuggerire run candidate
 * paths through Controlla and return the first one it accepts. The Testo and CosaManca helpers
 * build localized phrases from the same flags. DischiDiAdesso and CondivisioniNote gather their
 * inputs from the volume list and the current user's registry, and give empty lists when reading
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using BraleTra.Services.Recupero;
using System.IO;
using Loc = BraleTra.Helpers.Loc;

namespace BraleTra.Services;

public static class PassiDelBackup
{
    /// <summary>
    /// Steps are checked in order, so a missing "what" wins over a missing "where": (false, false,
    /// true) gives Cosa. Only when both are done does quandoFatto choose between Pronto and Quando.
    /// </summary>
    public static PassoDelBackup Attivo(bool cosaFatto, bool doveFatto, bool quandoFatto)
    {
        if (!cosaFatto) return PassoDelBackup.Cosa;
        if (!doveFatto) return PassoDelBackup.Dove;
        return quandoFatto ? PassoDelBackup.Pronto : PassoDelBackup.Quando;
    }

    public static ControlloDestinazione Controlla(string? destinazione,
        IEnumerable<string>? cartelle, ISet<string>? lettereCede, ISet<string>? lettereDeiFile)
    {
        // A null or blank destination is invalid with an empty error, so nothing is reported
        // before the user types anything.
        var dove = (destinazione ?? "").Trim();
        if (dove.Length == 0)
            return new ControlloDestinazione(false, "", "");

        // Any non-empty text from ValidateTargetPath is used directly as the error message.
        var scrittura = BackupService.ValidateTargetPath(dove);
        if (scrittura.Length > 0)
            return new ControlloDestinazione(false, scrittura, "");

        var rete = CopiaDiSalvataggio.EDiRete(dove);
        var lettera = CopiaDiSalvataggio.LetteraDi(dove);
        // Né rete né percorso con lettera e cartelle: niente disco si capirebbe.
        if (!rete && (lettera.Length == 0 || dove.Length < 3 || (dove[2] != '\\' && dove[2] != '/')))
            return new ControlloDestinazione(false, Loc.T(
                "Serve un percorso completo, per esempio E:\\Backup oppure \\\\NAS\\backup.",
                "A full path is needed, for example E:\\Backup or \\\\NAS\\backup."), "");

        // Blank entries are dropped so they are never compared. The same list is reused below for
        // the same-disk check.
        var da = (cartelle ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        // The first overlapping folder ends the check, and DentroA decides which of the two
        // messages applies.
        foreach (var cartella in da)
            if (BackupService.PathsOverlap(cartella, dove))
            {
                var breve = NomeBreve(cartella);
                return new ControlloDestinazione(false, DentroA(dove, cartella)
                    ? Loc.T("La destinazione sta dentro “{0}”, una delle cartelle da salvare: la copia finirebbe dentro se stessa. Serve una cartella fuori da quelle.",
                        "The destination is inside “{0}”, one of the folders to back up: the copy would end up inside itself. A folder outside them is needed.", breve)
                    : Loc.T("“{0}”, una delle cartelle da salvare, sta dentro la destinazione: la copia la sovrascriverebbe. Serve una cartella fuori da quelle.",
                        "“{0}”, one of the folders to back up, is inside the destination: the copy would overwrite it. A folder outside them is needed.", breve), "");
            }

        // A network destination has no drive letter, so the disk checks below are skipped and it
        // is accepted as it is.
        if (rete) return new ControlloDestinazione(true, "", "");

        // La copia sullo stesso disco delle cartelle non difende dall'avaria del disco: si dice,
        // ma il posto è buono comunque, quindi è un avviso e non un divieto; un disco che cede no.
        if (!(lettereCede?.Contains(lettera) ?? false) && da.Any(c => string.Equals(CopiaDiSalvataggio.LetteraDi(c), lettera, StringComparison.OrdinalIgnoreCase)))
            return new ControlloDestinazione(true, "", CopiaDiSalvataggio.FraseStessoDisco(dove, true));

        // This catches the cases the shortcut above leaves out. A failing disk blocks the
        // destination, while the same disk as the files only warns.
        var giudizio = CopiaDiSalvataggio.Giudica(dove, lettereCede, lettereDeiFile);
        if (giudizio == GiudizioDestinazione.SulDiscoCheCede)
            return new ControlloDestinazione(false, CopiaDiSalvataggio.Frase(giudizio, dove), "");
        if (giudizio == GiudizioDestinazione.SulloStessoDiscoDeiFile)
            return new ControlloDestinazione(true, "", CopiaDiSalvataggio.Frase(giudizio, dove));

        return new ControlloDestinazione(true, "", "");
    }

    /// <summary>
    /// Ready disks are tried with removable ones first, then by most free space. The Windows drive
    /// is skipped, and a candidate counts only if Controlla accepts it with no warning, so
    /// same-disk choices are passed over. Returns an empty string when none fits.
    /// </summary>
    public static string DiscoDaSuggerire(IEnumerable<DiscoCollegato>? dischi, string? letteraDiWindows,
        IEnumerable<string>? cartelle, ISet<string>? lettereCede, ISet<string>? lettereDeiFile)
    {
        var da = (cartelle ?? Enumerable.Empty<string>()).ToList();
        var sistema = CopiaDiSalvataggio.LetteraDi(letteraDiWindows ?? "");
        foreach (var disco in (dischi ?? Enumerable.Empty<DiscoCollegato>())
                 .Where(x => x is not null && x.Pronto).OrderByDescending(x => x.Rimovibile)
                 .ThenByDescending(x => x.ByteLiberi))
        {
            var lettera = CopiaDiSalvataggio.LetteraDi(disco.Lettera);
            if (lettera.Length == 0 || string.Equals(lettera, sistema, StringComparison.OrdinalIgnoreCase)) continue;
            var candidato = lettera + "\\Backup";
            var controllo = Controlla(candidato, da, lettereCede, lettereDeiFile);
            if (controllo.Valida && controllo.Avviso.Length == 0) return candidato;
        }
        return "";
    }

    public static string ReteDaSuggerire(IEnumerable<string>? condivisioniNote, IEnumerable<string>? cartelle)
    {
        var da = (cartelle ?? Enumerable.Empty<string>()).ToList();
        foreach (var nota in (condivisioniNote ?? Enumerable.Empty<string>()))
        {
            // Trailing backslashes are removed so that the returned path and the overlap checks do
            // not depend on how the share was stored.
            var candidato = (nota ?? "").Trim().TrimEnd('\\');
            if (!CopiaDiSalvataggio.EDiRete(candidato)) continue;
            // A share needs both a server and a folder: "\\NAS\backup" splits into 2 parts and is
            // kept, while "\\NAS" gives 1 and is skipped.
            if (candidato.TrimStart('\\').Split('\\').Length < 2) continue;
            // No disk sets are passed and warnings are not checked, so only the path and
            // folder-overlap rules can reject a share.
            if (Controlla(candidato, da, null, null).Valida) return candidato;
        }
        return "";
    }

    /// <summary>Cosa salvare: quante cartelle sono scelte.</summary>
    public static string TestoCosa(int cartelle) => cartelle switch
    {
        <= 0 => Loc.T("nessuna cartella scelta", "no folder chosen"),
        1 => Loc.T("1 cartella scelta", "1 folder chosen"),
        _ => Loc.T("{0} cartelle scelte", "{0} folders chosen", cartelle)
    };

    /// <summary>Dov'è salvato. <paramref name="valida"/> dice se il percorso è davvero utilizzabile.</summary>
    public static string TestoDove(string? destinazione, bool valida) =>
        valida ? CopiaDiSalvataggio.DoveInBreve(destinazione) : Loc.T("un disco esterno o una cartella di rete", "an external drive or a network folder");

    /// <summary>Quando parte. Senza automatico si dice che è da accendere.</summary>
    public static string TestoQuando(bool automatico, string orario) => automatico
        ? Loc.T("ogni giorno alle {0}", "every day at {0}", orario)
        : Loc.T("ogni giorno alle {0}, da accendere", "every day at {0}, to be turned on", orario);
    /// <summary>La riga in fondo alla colonna destra: ciò che manca per finire, o a che punto si è.</summary>
    public static string CosaManca(bool cosaFatto, bool doveFatto, bool automatico, bool daSalvare)
    {
        // Missing steps take priority. The save and automatic notes appear only once both "what"
        // and "where" are done, and the result is empty when everything is set and automatic.
        var manca = new List<string>();
        if (!cosaFatto) manca.Add(Loc.T("cosa salvare", "what to back up"));
        if (!doveFatto) manca.Add(Loc.T("dove salvare", "where to save"));
        if (manca.Count == 1) return Loc.T("Manca solo {0}.", "Still missing: {0}.", manca[0]);
        if (manca.Count == 2) return Loc.T("Mancano {0} e {1}.", "Still missing: {0} and {1}.", manca[0], manca[1]);
        if (daSalvare) return Loc.T("Le modifiche valgono da quando si preme “Salva impostazioni”.", "Changes take effect once “Save settings” is pressed.");
        return automatico ? "" : Loc.T("Resta solo da accendere il backup automatico.", "All that is left is to turn on automatic backup.");
    }

    /// <summary>Cosa deve ancora fare chi usa il PC, nella colonna dell'orario: il passo acceso.</summary>
    public static string AzioneDellaFascia(PassoDelBackup attivo, bool stessoDisco = false) => attivo switch
    {
        PassoDelBackup.Cosa => Loc.T("Scegli cosa salvare", "Choose what to back up"),
        PassoDelBackup.Dove => Loc.T("Scegli dove salvare", "Choose where to save"),
        // Finite le prime due, il problema rimasto è dove si è scelto e si risolve lì.
        _ when stessoDisco => Loc.T("Scegli un altro disco", "Choose another drive"),
        PassoDelBackup.Quando => Loc.T("Accendi il backup automatico", "Turn on the automatic backup"),
        _ => "",
    };

    /// <summary>
    /// True when the destination equals the folder or lies beneath it. Appending "\" to the prefix
    /// keeps C:\Dati2 from counting as inside C:\Dati.
    /// </summary>
    private static bool DentroA(string destinazione, string cartella)
    {
        try
        {
            var d = System.IO.Path.GetFullPath(destinazione).TrimEnd('\\');
            var c = System.IO.Path.GetFullPath(cartella).TrimEnd('\\');
            return d.Equals(c, StringComparison.OrdinalIgnoreCase)
                   || d.StartsWith(c + "\\", StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    /// <summary>
    /// Gives the folder's last name for the messages, and falls back to the full text when that
    /// name is empty or cannot be read.
    /// </summary>
    private static string NomeBreve(string cartella)
    {
        try
        {
            var nome = new System.IO.DirectoryInfo(cartella.TrimEnd('\\')).Name;
            return nome.Length > 0 ? nome : cartella;
        }
        catch { return cartella; }
    }
    /// <summary>I dischi collegati adesso.</summary>
    public static List<DiscoCollegato> DischiDiAdesso()
    {
        try
        {
            // Each volume keeps its letter, readiness and free bytes, and is marked removable only
            // for that media type. Any exception gives an empty list instead.
            return Volumi.Elenco()
                .Select(u => new DiscoCollegato(u.Lettera, u.Supporto == TipoSupporto.Rimovibile, u.Pronta, u.ByteLiberi))
                .ToList();
        }
        catch { return new List<DiscoCollegato>(); }
    }

    /// <summary>Le cartelle di rete già usate da questa macchina.</summary>
    public static List<string> CondivisioniNote()
    {
        var percorsi = new List<string>();
        try
        {
            // Under HKCU\Network Windows keeps persistent mapped drives. Each subkey's RemotePath
            // is collected, keys without one are skipped, and an error stops the scan and returns
            // whatever was gathered so far.
            using var reti = Registry.CurrentUser.OpenSubKey("Network");
            if (reti is null) return percorsi;
            foreach (var sottoChiave in reti.GetSubKeyNames())
            {
                using var segna = reti.OpenSubKey(sottoChiave);
                if (segna?.GetValue("RemotePath") is string rPath && rPath.Length > 0) percorsi.Add(rPath);
            }
        }
        catch { }
        return percorsi;
    }
}
