using System;
using System.Collections.Generic;
using System.IO;

namespace BraleTra.Helpers;

/// <summary>
/// Dove BraleTra tiene i suoi file. Di norma i dati stanno nella cartella protetta dell'utente
/// (<see cref="CartellaSicura.DellUtente"/>), dove <see cref="MigrazioneDati"/> li porta dalla
/// vecchia cartella una volta sola; nella copia portatile, quella con la cartella «Dati» accanto
/// all'eseguibile, stanno lì. Report e copie da consultare stanno in Documenti.
/// </summary>
public static class PortablePaths
{
    private static readonly object Chiave = new();
    private static string? _dataDir;

    /// <summary>La cartella dei dati accanto all'eseguibile, che fa di questa una copia portatile.</summary>
    internal static string CartellaPortatile => Path.Combine(AppContext.BaseDirectory, MigrazioneDati.NomeCartella);

    /// <summary>Se questa è una copia portatile: c'è la cartella «Dati» accanto all'eseguibile.</summary>
    public static bool IsPortable => Directory.Exists(CartellaPortatile);

    /// <summary>La cartella dei dati di prima del trasloco nella cartella protetta.</summary>
    public static string CartellaDatiVecchia => IsPortable
        ? CartellaPortatile
        : Path.Combine(UtenteDellaSessione.Cartella("Local AppData", Environment.SpecialFolder.LocalApplicationData),
            "BraleTra", MigrazioneDati.NomeCartella);

    /// <summary>La cartella dei dati, decisa alla prima lettura e creata se manca.</summary>
    public static string DataDir
    {
        get
        {
            var note = new List<string>();
            lock (Chiave)
            {
                if (_dataDir != null) return _dataDir;
                // Una prova isolata (BRALETRA_DATA_DIR, vedi BackupDiAltriProgrammi.ProvaIsolata) tiene i dati lì.
                var prova = Environment.GetEnvironmentVariable("BRALETRA_DATA_DIR");
                string dir = !string.IsNullOrWhiteSpace(prova) ? prova
                    : IsPortable
                    ? CartellaPortatile
                    : MigrazioneDati.Risolvi(CartellaDatiVecchia, () => CartellaSicura.DellUtente(""), note);
                try { Directory.CreateDirectory(dir); }
                catch (Exception e) { note.Add("cartella dati non creata: " + e.Message); }
                _dataDir = dir;
            }
            // Logged once the folder is known: the log itself lives under it.
            foreach (var n in note) Services.Log.Info("dati", n);
            return _dataDir;
        }
    }

    /// <summary>La cartella del registro degli eventi di BraleTra.</summary>
    public static string GetLogsFolder() => Creata(Path.Combine(DataDir, "Logs"));

    /// <summary>La cartella dei report salvati: fra i dati nella copia portatile, altrimenti in Documenti.</summary>
    public static string GetReportsFolder() =>
        Creata(IsPortable ? Path.Combine(DataDir, "Report") : CartellaDaGuardare("Report"));

    /// <summary>Una cartella che la persona può aprire e guardare: Documenti\BraleTra\nome.</summary>
    public static string CartellaDaGuardare(string nome) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BraleTra", nome);

    private static string Creata(string cartella)
    {
        try { Directory.CreateDirectory(cartella); } catch { }
        return cartella;
    }
}
