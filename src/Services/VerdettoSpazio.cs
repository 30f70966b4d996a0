using System.IO;

namespace BraleTra.Services;

/// <summary>Cosa BraleTra dice di una voce della mappa dello spazio, in poche parole: si aiuta, non si procede da soli.</summary>
public enum Verdetto { Normale, Svuotabile, Importante }

/// <summary>
/// Una prudenza in più oltre a "è Windows, non si tocca": dice a colpo d'occhio cosa delle cartelle che si vedono è
/// normale occupare e cosa invece è meglio guardare per decidere da sé, senza mai svuotare né togliere nulla per conto
/// proprio.
/// </summary>
public static class VerdettoSpazio
{
    /// <param name="percorso">La voce.</param>
    /// <param name="cartella">Cartella o file: di un file basta riconoscerne uno di macchina virtuale.</param>
    /// <param name="attributi">Per riconoscere le cartelle segnate come di sistema.</param>
    public static Verdetto Classifica(string percorso, bool cartella, FileAttributes attributi)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return Verdetto.Normale;
        // A file matters only when it is a virtual machine disk; every other file is normal.
        if (!cartella) return EUnFileDiMacchinaVirtuale(percorso) ? Verdetto.Importante : Verdetto.Normale;
        // The Recycle Bin is tested before the important folders, so it is offered for emptying
        // even if it carries the System attribute.
        if (NomiDelDisco.EIlCestino(percorso)) return Verdetto.Svuotabile;
        // Importance wins over being temporary: a temporary folder that is also protected or holds
        // virtual disks is reported as important.
        if (EImportante(percorso, attributi)) return Verdetto.Importante;
        return ESvuotabile(percorso) ? Verdetto.Svuotabile : Verdetto.Normale;
    }

    private static bool EImportante(string cartella, FileAttributes attributi)
    {
        try
        {
            if (Helpers.SafetyGuard.IsProtectedFolder(cartella)) return true;
            if (CartelleProtette.EUnaRadiceDiSistema(cartella) || CartelleProtette.EDentroIlSistema(cartella)) return true;
            if ((attributi & FileAttributes.System) != 0) return true;
            if (EUnaCartellaDiMacchineVirtuali(cartella)) return true;
        }
        catch { return true; } // in dubbio è importante: è l'angolo più prudente
        return false;
    }

    private static bool ESvuotabile(string cartella)
    {
        try
        {
            if (NomiDelDisco.EIlCestino(cartella)) return true;
            // Empty roots are skipped, since an empty prefix would match every path.
            return CartelleTemporanee().Any(t => t.Length > 0 && Dentro(cartella, t));
        }
        catch { return false; }
    }

    private static IEnumerable<string> CartelleTemporanee()
    {
        var locale = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); // …\AppData\Local
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string? temp = null;
        // The temp path is normalised and stripped of the trailing backslash so it compares with
        // the other roots.
        try { temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\'); } catch { }
        if (!string.IsNullOrEmpty(temp)) yield return temp;
        if (locale.Length > 0) yield return Path.Combine(locale, "Temp");
        if (windows.Length > 0)
        {
            yield return Path.Combine(windows, "Temp");
            yield return Path.Combine(windows, "Prefetch");
            yield return Path.Combine(windows, "SoftwareDistribution", "Download");
        }
        if (locale.Length > 0)
        {
            yield return Path.Combine(locale, "Microsoft", "Windows", "INetCache");
            yield return Path.Combine(locale, "Microsoft", "Windows", "Explorer"); // miniature
            yield return Path.Combine(locale, "CrashDumps");
        }
    }

    /// <summary>Dove Hyper-V tiene le macchine virtuali: le radici consuete e le cartelle che contengono dischi virtuali.</summary>
    public static bool EUnaCartellaDiMacchineVirtuali(string cartella)
    {
        try
        {
            foreach (var radice in CartelleHyperV()) if (radice.Length > 0 && (Uguali(cartella, radice) || Dentro(cartella, radice))) return true;
            // Besides the usual roots, a folder counts when it directly holds a virtual disk file;
            // subfolders are not searched.
            if (!Directory.Exists(cartella)) return false;
            foreach (var f in Directory.EnumerateFiles(cartella))
                if (EUnFileDiMacchinaVirtuale(f)) return true;
        }
        catch { }
        return false;
    }

    private static IEnumerable<string> CartelleHyperV()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); // C:\ProgramData
        var pubblici = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);          // C:\Users\Public\Documents
        if (programData.Length > 0)
        {
            yield return Path.Combine(programData, "Microsoft", "Windows", "Hyper-V");
            yield return Path.Combine(programData, "Microsoft", "Windows", "Virtual Hard Disks");
        }
        if (pubblici.Length > 0) yield return Path.Combine(pubblici, "Hyper-V");
    }

    /// <summary>Un disco di macchina virtuale: togliendolo la macchina resta senza disco.</summary>
    public static bool EUnFileDiMacchinaVirtuale(string percorso)
    {
        var p = percorso ?? "";
        return p.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Uguali(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); } catch { return false; }
    }

    private static bool Dentro(string cartella, string radice)
    {
        try
        {
            var qui = Path.GetFullPath(cartella).TrimEnd('\\');
            var sotto = Path.GetFullPath(radice).TrimEnd('\\');
            // The added backslash keeps a sibling with a longer name from matching: C:\Temp2 is
            // not inside C:\Temp.
            return sotto.Length > 0 && (string.Equals(qui, sotto, StringComparison.OrdinalIgnoreCase) || qui.StartsWith(sotto + "\\", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------
    // Le parole del verdetto e del suo avviso
    // ------------------------------------------------------------------

    public static string EtichettaSvuota(string percorso) => NomiDelDisco.EIlCestino(percorso)
        ? Helpers.Loc.T("Svuota il Cestino", "Empty the Recycle Bin")
        : Helpers.Loc.T("Svuota", "Empty");

    /// <summary>Perché qui non si tocca nulla: per le cartelle importanti o per un file di macchina virtuale trovato in una voce.</summary>
    public static string AvvisoImportante(string percorso)
    {
        if (EUnaCartellaDiMacchineVirtuali(percorso) || EUnFileDiMacchinaVirtuale(percorso))
            return Helpers.Loc.T("Contiene le tue macchine virtuali: non va svuotata. Per liberare spazio apri Gestione Hyper-V e togli o sposta una macchina che non usi.",
                                 "It holds your virtual machines: it must not be emptied. To free space, open Hyper-V Manager and remove or move a machine you don't use.");
        try
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Anything under the Windows folder also gets the system message.
            if (CartelleProtette.EUnaRadiceDiSistema(percorso) || CartelleProtette.EDentroIlSistema(percorso) || (windows.Length > 0 && Dentro(percorso, windows)))
                return Helpers.Loc.T("Fa parte di Windows o dei programmi: si guarda, non si svuota. Per liberare spazio disinstalla i programmi che non usi da “Programmi”.",
                                     "It's part of Windows or of the programs: look, don't empty. To free space, uninstall the programs you don't use from “Programs”.");
        }
        catch { }
        return Helpers.Loc.T("Qui ci sono i tuoi file: BraleTra non li cancella in blocco. Aprila per vedere cosa occupa spazio e decidere tu cosa tenere.",
                             "Your files are here: BraleTra doesn't delete them in bulk. Open it to see what takes up space and decide what to keep.");
    }
}
