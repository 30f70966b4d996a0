/*
 * Stores one ProfiloUtente as indented JSON in the data directory. Carica and Salva share a
 * per-instance lock. A missing, empty or unreadable file yields a fresh profile, and Salva writes
 * a temporary file that then takes the real file's place.
 */
using System.IO;
using System.Text.Json;

namespace BraleTra.Cervello;

public sealed class ArchivioProfiloFile : IArchivioProfilo
{
    private const string NomeFile = "cervello-profilo.json";

    private static string Percorso => Path.Combine(Helpers.PortablePaths.DataDir, NomeFile);
    private readonly object _serratura = new();

    private static readonly JsonSerializerOptions Opzioni = new() { WriteIndented = true };

    public ProfiloUtente Carica()
    {
        try
        {
            lock (_serratura)
            {
                var percorso = Percorso;
                if (!File.Exists(percorso)) return new ProfiloUtente();
                using var flusso = new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return JsonSerializer.Deserialize<ProfiloUtente>(flusso) ?? new ProfiloUtente();
            }
        }
        catch (Exception ex)
        {
            // Failures, malformed JSON included, are logged and swallowed, and the next Salva
            // overwrites the file.
            Services.Log.Warn("cervello", "profilo non leggibile, riparto da zero: " + ex.Message);
            return new ProfiloUtente();
        }
    }

    public void Salva(ProfiloUtente profilo)
    {
        if (profilo == null) return;
        try
        {
            lock (_serratura)
            {
                var percorso = Percorso;
                var temp = percorso + ".tmp";
                // The real file is swapped only after the .tmp file is fully written; File.Replace
                // needs an existing target, hence the Move branch.
                File.WriteAllText(temp, JsonSerializer.Serialize(profilo, Opzioni));
                if (File.Exists(percorso)) File.Replace(temp, percorso, null);
                else File.Move(temp, percorso);
            }
        }
        catch (Exception ex)
        {
            Services.Log.Warn("cervello", "profilo non salvato: " + ex.Message);
        }
    }
}
