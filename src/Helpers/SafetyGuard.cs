using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Helpers;

/// <summary>
/// La guardia di ogni eliminazione: che cosa non si tocca mai (Windows, i programmi installati,
/// gli altri utenti, BraleTra stesso, le cartelle di base), come si manda qualcosa nel Cestino
/// sapendo se ci sta, come si elimina per sempre, e quali chiavi del registro si possono togliere.
/// </summary>
public static class SafetyGuard
{
    /// <summary>Com'è finito uno spostamento nel Cestino.</summary>
    public enum EsitoCestino { Spostata, NonCiSta, Protetta, EliminataPerSempre, NonRiuscita }

    /// <summary>Com'è finita un'eliminazione per sempre.</summary>
    public enum EsitoDefinitivo { Eliminata, Protetta, InParte }

    /// <summary>Se una cosa ci sta nel Cestino del suo disco.</summary>
    public enum PostoNelCestino { CiSta, NonCiSta, NonSiSa }

    private static readonly string[] NomiDiSistemaNellaRadice =
    {
        "$Recycle.Bin", "System Volume Information", "Recovery", "Boot", "$WinREAgent", "$SysReset",
        "Config.Msi", "pagefile.sys", "hiberfil.sys", "swapfile.sys", "bootmgr", "DumpStack.log", "DumpStack.log.tmp",
    };

    private static readonly string[] ProfiliDiWindows = { "Default", "Default User", "All Users" };

    private static readonly string[] CartelleDiBase =
    {
        "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "Favorites", "Contacts", "Links",
        "Saved Games", "Searches", "OneDrive", "AppData", @"AppData\Local", @"AppData\LocalLow", @"AppData\Roaming",
    };

    private static readonly string[] DentroWindowsMaiDaSvuotare = { "System32", "SysWOW64", "WinSxS", "Installer", "assembly" };

    private static readonly Lazy<(CartelleNote Note, string[] DiBraleTra)> Luoghi = new(() =>
    {
        var n = CartelleNote.DiQuestoComputer();
        string profilo = UtenteDellaSessione.CartellaProfilo();
        var note = new CartelleNote
        {
            Windows = n.Windows, Programmi = n.Programmi, Programmi32 = n.Programmi32, DatiComuni = n.DatiComuni,
            Profili = n.Profili, Profilo = profilo.Length > 0 ? profilo : n.Profilo, MemoriaDiRiserva = n.MemoriaDiRiserva,
        };
        var miei = new List<string> { AppContext.BaseDirectory, CartellaSicura.Radice };
        try { miei.Add(PortablePaths.DataDir); } catch { }
        return (note, miei.ToArray());
    });

    // ------------------------------------------------------------------ che cosa non si tocca

    public static bool IsProtectedFile(string? percorso) => PercheProtetto(percorso) != MotivoProtezione.Nessuno;

    /// <summary>Con <paramref name="residuo"/> la cartella di un programma tolto, sotto Programmi o ProgramData, non è protetta: le radici sì.</summary>
    public static bool IsProtectedFolder(string? cartella, bool residuo = false) => PercheNonSiElimina(cartella, true, residuo) != MotivoProtezione.Nessuno;

    /// <summary>Perché un file non si tocca; Nessuno se si può.</summary>
    public static MotivoProtezione PercheProtetto(string? percorso) => PercheNonSiElimina(percorso, false);

    /// <summary>Perché un file o una cartella non si elimina; Nessuno se si può.</summary>
    public static MotivoProtezione PercheNonSiElimina(string? percorso, bool cartella, bool residuo = false)
    {
        try { return Motivo(percorso, cartella, Luoghi.Value.Note, Luoghi.Value.DiBraleTra, residuo); }
        catch { return MotivoProtezione.NelDubbio; }
    }

    /// <summary>La regola, su luoghi dati.</summary>
    internal static MotivoProtezione Motivo(string? percorso, bool cartella, CartelleNote l, IEnumerable<string> diBraleTra, bool residuo = false)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return MotivoProtezione.NelDubbio;
        string p;
        try { p = Pieno(percorso); }
        catch { return MotivoProtezione.NelDubbio; }
        string radice = RadiceDi(p);
        if (radice.Length == 0) return MotivoProtezione.NelDubbio;
        if (Uguale(p, radice)) return MotivoProtezione.Windows;
        if (diBraleTra.Any(b => Sotto(p, b, ancheLei: true))) return MotivoProtezione.BraleTra;
        string primo = p[radice.TrimEnd('\\').Length..].TrimStart('\\').Split('\\')[0];
        if (NomiDiSistemaNellaRadice.Any(n => n.Equals(primo, StringComparison.OrdinalIgnoreCase))) return MotivoProtezione.Windows;
        if (Sotto(p, l.Windows, ancheLei: true)) return MotivoProtezione.Windows;
        if (l.MemoriaDiRiserva.Any(r => Uguale(p, r))) return MotivoProtezione.Windows;
        if (new[] { l.Programmi, l.Programmi32, l.DatiComuni }.Any(r => residuo ? Uguale(p, r) : Sotto(p, r, true)))
            return MotivoProtezione.Programma;
        if (Uguale(p, l.Profili)) return MotivoProtezione.Windows;
        if (Sotto(p, l.Profili, ancheLei: false))
        {
            string chi = p[(Normale(l.Profili).Length + 1)..].Split('\\')[0];
            if (ProfiliDiWindows.Any(n => n.Equals(chi, StringComparison.OrdinalIgnoreCase))) return MotivoProtezione.Windows;
            bool mio = Uguale(Normale(l.Profili) + "\\" + chi, l.Profilo);
            if (!mio && !chi.Equals("Public", StringComparison.OrdinalIgnoreCase)) return MotivoProtezione.AltroUtente;
        }
        if (Uguale(p, l.Profilo)) return MotivoProtezione.Windows;
        if (Sotto(p, l.Profilo, ancheLei: false))
        {
            string resto = p[(Normale(l.Profilo).Length + 1)..];
            // The profile's own registry files, and its base folders themselves.
            if (!resto.Contains('\\') && resto.StartsWith("ntuser", StringComparison.OrdinalIgnoreCase)) return MotivoProtezione.Windows;
            if (cartella && CartelleDiBase.Any(b => b.Equals(resto, StringComparison.OrdinalIgnoreCase))) return MotivoProtezione.Windows;
        }
        return MotivoProtezione.Nessuno;
    }

    /// <summary>
    /// Le cartelle da non svuotare mai file per file: i dischi, Windows e il suo cuore, i programmi,
    /// i profili e le cartelle di base. Le cartelle temporanee e le cache dentro di loro vanno bene.
    /// </summary>
    public static bool IsUnsafeFileCleanupRoot(string? percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return true;
        try
        {
            var l = Luoghi.Value.Note;
            string p = Pieno(percorso);
            if (Uguale(p, RadiceDi(p))) return true;
            foreach (var r in new[] { l.Windows, l.Programmi, l.Programmi32, l.DatiComuni, l.Profili, l.Profilo })
                if (Uguale(p, r)) return true;
            if (DentroWindowsMaiDaSvuotare.Any(n => Sotto(p, Path.Combine(l.Windows, n), ancheLei: true))) return true;
            return CartelleDiBase.Any(b => Uguale(p, Path.Combine(l.Profilo, b)));
        }
        catch { return true; }
    }

    /// <summary>Se il percorso sta fra i dati dei programmi d'un utente (AppData).</summary>
    public static bool DentroAppData(string? percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return false;
        try
        {
            string p = Pieno(percorso);
            var l = Luoghi.Value.Note;
            if (!Sotto(p, l.Profili, false)) return false;
            var pezzi = p[(Normale(l.Profili).Length + 1)..].Split('\\');
            return pezzi.Length >= 3 && pezzi[1].Equals("AppData", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------ il Cestino

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OperazioneSuiFile
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref OperazioneSuiFile op);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string radice, StringBuilder volume, uint lunghezza);

    private const uint Elimina = 3;
    private const ushort Silenziosa = 0x4, SenzaDomande = 0x10, ConAnnulla = 0x40, SenzaErrori = 0x400;

    /// <summary>
    /// Se la cosa ci sta nel Cestino del suo disco: non c'è Cestino sui dischi di rete e su quelli
    /// rimovibili, né quando è spento o più piccolo di lei. <paramref name="motivo"/> dice perché no.
    /// </summary>
    public static PostoNelCestino CiStaNelCestino(string? percorso, long byteDeiFile, out string motivo)
    {
        motivo = "";
        try
        {
            var radice = Path.GetPathRoot(Path.GetFullPath(percorso ?? "")) ?? "";
            if (radice.Length == 0 || radice.StartsWith(@"\\", StringComparison.Ordinal))
            {
                motivo = Loc.T("sui dischi di rete il Cestino non c'è", "network drives have no Recycle Bin");
                return PostoNelCestino.NonCiSta;
            }
            var disco = new DriveInfo(radice);
            if (disco.DriveType is DriveType.Network or DriveType.Removable or DriveType.CDRom)
            {
                motivo = Loc.T("su questo disco il Cestino non c'è", "this drive has no Recycle Bin");
                return PostoNelCestino.NonCiSta;
            }
            var (spento, massimoMb) = ImpostazioniDelCestino(radice);
            if (spento)
            {
                motivo = Loc.T("su questo disco il Cestino è spento", "the Recycle Bin is turned off on this drive");
                return PostoNelCestino.NonCiSta;
            }
            // Windows' own default when the size was never chosen: 5% of the drive.
            long massimo = massimoMb > 0 ? massimoMb * 1024L * 1024 : disco.TotalSize / 20;
            if (byteDeiFile > massimo)
            {
                motivo = Loc.T("è più grande del Cestino di questo disco", "it's bigger than this drive's Recycle Bin");
                return PostoNelCestino.NonCiSta;
            }
            return PostoNelCestino.CiSta;
        }
        catch { return PostoNelCestino.NonSiSa; }
    }

    /// <summary>Manda nel Cestino un file o una cartella, e dice com'è finita davvero.</summary>
    public static EsitoCestino TrySpostaNelCestino(string percorso, bool cartella, long byteDeiFile)
    {
        if (PercheNonSiElimina(percorso, cartella) != MotivoProtezione.Nessuno) return EsitoCestino.Protetta;
        if (CiStaNelCestino(percorso, byteDeiFile, out _) == PostoNelCestino.NonCiSta) return EsitoCestino.NonCiSta;
        var inizio = DateTime.UtcNow;
        if (!NelCestino(new[] { percorso }) || Esiste(percorso)) return EsitoCestino.NonRiuscita;
        try
        {
            return FiniteNelCestino(new[] { percorso }, inizio).Contains(percorso.TrimEnd('\\'))
                ? EsitoCestino.Spostata : EsitoCestino.EliminataPerSempre;
        }
        catch { return EsitoCestino.Spostata; }
    }

    /// <summary>Manda i file nel Cestino; restituisce quelli che non ci sono più al loro posto.</summary>
    public static IReadOnlyList<string> TryDeleteFilesToRecycleBin(IEnumerable<string> files)
    {
        var daMandare = (files ?? Enumerable.Empty<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f) && !IsProtectedFile(f)).ToList();
        if (daMandare.Count == 0) return Array.Empty<string>();
        NelCestino(daMandare);
        return daMandare.Where(f => !File.Exists(f)).ToList();
    }

    /// <summary>
    /// Fra i percorsi dati, quelli che stanno nel Cestino, messi lì da <paramref name="inizio"/> in
    /// poi (senza la barra in fondo). Il Cestino si legge dai file $I che Windows vi scrive per ogni
    /// cosa cancellata; se non si legge, si lancia l'errore.
    /// </summary>
    public static ISet<string> FiniteNelCestino(IEnumerable<string> percorsi, DateTime inizio)
    {
        var cercati = new HashSet<string>(percorsi.Select(p => p.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        var trovati = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
        foreach (var radice in cercati.Select(p => Path.GetPathRoot(p) ?? "").Where(r => r.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var cestino = Path.Combine(radice, "$Recycle.Bin", sid);
            if (!Directory.Exists(cestino)) continue;
            foreach (var indice in Directory.EnumerateFiles(cestino, "$I*"))
            {
                var voce = LeggiVoceDelCestino(File.ReadAllBytes(indice));
                if (voce is { } v && v.Quando >= inizio.AddSeconds(-2) && cercati.Contains(v.Originale.TrimEnd('\\')))
                    trovati.Add(v.Originale.TrimEnd('\\'));
            }
        }
        return trovati;
    }

    /// <summary>Un file $I del Cestino: il percorso d'origine e quando è stato cancellato (UTC).</summary>
    internal static (string Originale, DateTime Quando)? LeggiVoceDelCestino(byte[] dati)
    {
        if (dati == null || dati.Length < 24) return null;
        long versione = BitConverter.ToInt64(dati, 0);
        var quando = DateTime.FromFileTimeUtc(BitConverter.ToInt64(dati, 16));
        string nome;
        if (versione == 1 && dati.Length >= 24 + 520)
            nome = Encoding.Unicode.GetString(dati, 24, 520);
        else if (versione == 2 && dati.Length >= 28)
        {
            int caratteri = BitConverter.ToInt32(dati, 24);
            if (caratteri <= 0 || 28 + caratteri * 2 > dati.Length) return null;
            nome = Encoding.Unicode.GetString(dati, 28, caratteri * 2);
        }
        else return null;
        int fine = nome.IndexOf('\0');
        return (fine >= 0 ? nome[..fine] : nome, quando);
    }

    // ------------------------------------------------------------------ per sempre

    /// <summary>Elimina per sempre, senza passare dal Cestino.</summary>
    public static EsitoDefinitivo TryEliminaPerSempre(string percorso, bool cartella)
    {
        if (PercheNonSiElimina(percorso, cartella) != MotivoProtezione.Nessuno) return EsitoDefinitivo.Protetta;
        try
        {
            if (cartella)
            {
                var esito = EliminazioneVeloce.Cartella(percorso);
                return esito.NonTolti == 0 && !Directory.Exists(percorso) ? EsitoDefinitivo.Eliminata : EsitoDefinitivo.InParte;
            }
            var info = new FileInfo(percorso);
            if (info.Exists && info.IsReadOnly) info.IsReadOnly = false;
            info.Delete();
            return File.Exists(percorso) ? EsitoDefinitivo.InParte : EsitoDefinitivo.Eliminata;
        }
        catch (Exception e)
        {
            Log.Warn("spazio", "eliminazione per sempre di " + percorso + ": " + e.Message);
            return EsitoDefinitivo.InParte;
        }
    }

    /// <summary>Toglie una cartella con tutto quello che contiene, se non è protetta; dice se non c'è più.</summary>
    public static bool TryDeleteDirectory(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso) || IsProtectedFolder(percorso)) return false;
        try
        {
            if (!Directory.Exists(percorso)) return true;
            EliminazioneVeloce.Cartella(percorso);
            return !Directory.Exists(percorso);
        }
        catch { return false; }
    }

    /// <summary>
    /// Toglie la cartella anche coi file in sola lettura, senza entrare nei collegamenti. Lancia se
    /// la cartella è protetta o non si toglie tutta.
    /// </summary>
    public static void CancellaAncheSolaLettura(string cartella)
    {
        if (IsProtectedFolder(cartella)) throw new UnauthorizedAccessException("cartella protetta: " + cartella);
        if (!Directory.Exists(cartella)) return;
        TogliSolaLettura(new DirectoryInfo(cartella));
        Directory.Delete(cartella, true);
    }

    private static void TogliSolaLettura(DirectoryInfo cartella)
    {
        if (cartella.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
        foreach (var voce in cartella.EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = 0 }))
        {
            if (voce.Attributes.HasFlag(FileAttributes.ReadOnly))
                voce.Attributes &= ~FileAttributes.ReadOnly;
            if (voce is DirectoryInfo sotto) TogliSolaLettura(sotto);
        }
    }

    // ------------------------------------------------------------------ il registro

    private static readonly Regex VoceDellElenco = new(
        @"^SOFTWARE\\(WOW6432Node\\)?Microsoft\\Windows\\CurrentVersion\\Uninstall\\[^\\]+$", RegexOptions.IgnoreCase);

    private static readonly Regex ChiaveDiAvvio = new(
        @"^SOFTWARE\\(WOW6432Node\\)?Microsoft\\Windows\\CurrentVersion\\(Run|RunOnce|RunServices|RunServicesOnce|Policies\\Explorer\\Run)$",
        RegexOptions.IgnoreCase);

    /// <summary>Se la chiave è una voce dell'elenco dei programmi installati (con o senza il ramo davanti).</summary>
    public static bool EUnaVoceDellElencoProgrammi(string? chiave) => VoceDellElenco.IsMatch(SenzaRamo(chiave));

    /// <summary>Se la chiave è una di quelle da cui Windows avvia i programmi da solo.</summary>
    public static bool EUnaChiaveDiAvvio(string? chiaveCompleta) => ChiaveDiAvvio.IsMatch(SenzaRamo(chiaveCompleta));

    /// <summary>Toglie una voce dell'elenco dei programmi, e nient'altro.</summary>
    public static bool TryDeleteVoceElencoProgrammi(RegistryKey ramo, string sottochiave)
    {
        if (!EUnaVoceDellElencoProgrammi(sottochiave)) return false;
        return TryDeleteRegistryTree(ramo, sottochiave, 5);
    }

    /// <summary>
    /// Toglie una chiave con tutto ciò che contiene, purché stia ad almeno
    /// <paramref name="profonditaMinima"/> livelli sotto il suo ramo. Dice se non c'è più.
    /// </summary>
    public static bool TryDeleteRegistryTree(RegistryKey ramo, string sottochiave, int profonditaMinima)
    {
        var s = (sottochiave ?? "").Trim('\\');
        if (ramo == null || s.Length == 0 || s.Split('\\').Length < Math.Max(1, profonditaMinima)) return false;
        try
        {
            ramo.DeleteSubKeyTree(s, throwOnMissingSubKey: false);
            using var rimasta = ramo.OpenSubKey(s);
            return rimasta == null;
        }
        catch (Exception e)
        {
            Log.Warn("registro", "chiave non tolta " + s + ": " + e.Message);
            return false;
        }
    }

    // ------------------------------------------------------------------ interni

    private static string SenzaRamo(string? chiave)
    {
        var c = (chiave ?? "").Trim().Trim('\\');
        int i = c.IndexOf('\\');
        if (i > 0 && c[..i].ToUpperInvariant() is "HKLM" or "HKCU" or "HKEY_LOCAL_MACHINE" or "HKEY_CURRENT_USER" or "HKU" or "HKEY_USERS")
        {
            c = c[(i + 1)..];
            // Under HKEY_USERS the user's SID comes first.
            if (c.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) && c.IndexOf('\\') is int j and > 0) c = c[(j + 1)..];
        }
        return c;
    }

    private static bool NelCestino(IEnumerable<string> percorsi)
    {
        var op = new OperazioneSuiFile
        {
            wFunc = Elimina,
            pFrom = string.Join("\0", percorsi.Select(p => Path.GetFullPath(p))) + "\0\0",
            fFlags = (ushort)(ConAnnulla | SenzaDomande | Silenziosa | SenzaErrori),
        };
        try { return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted; }
        catch (Exception e)
        {
            Log.Warn("spazio", "spostamento nel Cestino: " + e.Message);
            return false;
        }
    }

    /// <summary>Il Cestino del disco com'è impostato per l'utente: spento, e la misura in MB (0 se mai scelta).</summary>
    private static (bool Spento, long MassimoMb) ImpostazioniDelCestino(string radice)
    {
        var volume = new StringBuilder(64);
        if (!GetVolumeNameForVolumeMountPoint(radice, volume, (uint)volume.Capacity)) return (false, 0);
        var guid = Regex.Match(volume.ToString(), @"\{[0-9a-fA-F-]+\}").Value;
        using var k = UtenteDellaSessione.RamoUtente().OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + guid);
        return (k?.GetValue("NukeOnDelete") is int spento && spento != 0,
                k?.GetValue("MaxCapacity") is int mb ? (uint)mb : 0);
    }

    /// <summary>Il percorso intero e senza «..» (su Windows), senza la barra in fondo.</summary>
    private static string Pieno(string p) => Normale(OperatingSystem.IsWindows() ? Path.GetFullPath(p) : p);

    /// <summary>«C:\» per i percorsi su un disco, «\\server\condivisione» per quelli di rete.</summary>
    private static string RadiceDi(string p) =>
        Regex.IsMatch(p, @"^[A-Za-z]:\\") || Regex.IsMatch(p, @"^[A-Za-z]:$") ? p[..2] + "\\"
        : Normale(Path.GetPathRoot(p) ?? "");

    private static bool Esiste(string p) => File.Exists(p) || Directory.Exists(p);

    private static string Normale(string p) => (p ?? "").Length <= 3 ? (p ?? "").TrimEnd('/') : p.TrimEnd('\\', '/');

    private static bool Uguale(string a, string b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
        string.Equals(Normale(a).TrimEnd('\\'), Normale(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static bool Sotto(string p, string cartella, bool ancheLei)
    {
        if (string.IsNullOrEmpty(cartella)) return false;
        if (ancheLei && Uguale(p, cartella)) return true;
        return p.StartsWith(Normale(cartella).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
