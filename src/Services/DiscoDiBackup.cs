using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Il disco esterno su cui va il backup: riconoscerlo, dirne il nome e scollegarlo alla fine.</summary>
public static class DiscoDiBackup
{
    /// <summary>Un disco collegato: la sua radice, il nome che gli ha dato chi lo usa, se è rimovibile.</summary>
    public sealed record Letto(string Radice, string Nome, bool Rimovibile);

    /// <summary>Il disco di quella radice, se è collegato.</summary>
    public static Letto? Leggi(string? radice)
    {
        var lettera = CopiaDiSalvataggio.LetteraDi(radice);
        if (lettera.Length == 0) return null;
        try
        {
            var d = new DriveInfo(lettera + "\\");
            if (!d.IsReady) return null;
            return new Letto(d.RootDirectory.FullName, d.VolumeLabel ?? "", d.DriveType == DriveType.Removable);
        }
        catch { return null; }
    }

    /// <summary>La lettera del disco del backup, se è un disco collegato a questo computer; vuoto altrimenti.</summary>
    public static string Trova(BackupConfig? cfg)
    {
        var dove = (cfg?.TargetPath ?? "").Trim();
        if (CopiaDiSalvataggio.EDiRete(dove)) return "";
        var sistema = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
        var lettera = CopiaDiSalvataggio.LetteraDi(dove);
        return lettera.Length > 0 && Leggi(lettera) != null && !BackupService.SulDiscoDiSistema(lettera, sistema) ? lettera : "";
    }

    /// <summary>
    /// Scollega il disco come "Rimozione sicura" di Windows, così si può staccare; <paramref name="nota"/>
    /// dice perché non è riuscito.
    /// </summary>
    public static bool Scollega(string lettera, out string nota)
    {
        nota = "";
        var l = CopiaDiSalvataggio.LetteraDi(lettera);
        if (l.Length == 0) { nota = Loc.T("il disco non si riconosce.", "the drive isn't recognized."); return false; }
        var comando = "$d=(New-Object -ComObject Shell.Application).Namespace(17).ParseName('" + l + "'); if ($d) { $d.InvokeVerb('Eject') }";
        var r = ProcessRunner.Run("powershell", new[] { "-NoProfile", "-NonInteractive", "-Command", comando }, 30000);
        // Windows finisce di scollegare da sé: si aspetta che il disco sparisca.
        for (int i = 0; i < 20 && Leggi(l) != null; i++) Thread.Sleep(500);
        if (Leggi(l) == null) return true;
        nota = r.Ok
            ? Loc.T("qualche programma lo sta ancora usando: chiudilo e scollega il disco dall'icona vicino all'orologio.", "some program is still using it: close it and disconnect the drive from the icon by the clock.")
            : Loc.T("Windows non ha accettato la richiesta.", "Windows didn't accept the request.");
        return false;
    }
}
