/*
 * Defines the shapes of the status data sent to the phone: area cards, an entry for a backup
 * BraleTra does not own, and one snapshot gathering score, disks, backups, temperatures, jobs,
 * errors and repair areas. AltroBackupTelefono.Da merges a backup found on the machine with one
 * named by the user, or returns null. Several counters start at -1 and several values are
 * nullable, so an unset value stays apart from a real zero.
 */
using System;
using System.Collections.Generic;

namespace BraleTra.Services.Telefono;

public sealed class AreaTelefono
{
    public bool Info { get; set; }
    public string Chiave { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>
    /// Starts as "nd" rather than empty, so a card that was never assessed still carries a state.
    /// </summary>
    public string Stato { get; set; } = "nd";
    public string Frase { get; set; } = "";
    public string Cura { get; set; } = "";
    public List<(string Voce, string Valore)> Righe { get; set; } = new();
    /// <summary>
    /// Keys are compared ordinally, so keys differing only in case are separate choices.
    /// </summary>
    public Dictionary<string, string> Scelte { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public string Fuori { get; set; } = "";
    public string TastoSulPc { get; set; } = "";
}

/// <summary>
/// Il backup di cui BraleTra non è il proprietario, letto dalla relazione. O c'è la voce, e si dice
/// cosa fa e quando ha finito; oppure non c'è e la frase resta in silenzio.
/// </summary>
public sealed class AltroBackupTelefono
{
    public string Nome { get; set; } = "";
    public bool Attivo { get; set; }
    public bool Indicato { get; set; }
    public DateTime? Ultima { get; set; }

    /// <summary>
    /// Builds the phone entry for a backup BraleTra does not own; returns null when there is
    /// neither a found entry nor a named one with a reason, so the page stays silent.
    /// </summary>
    public static AltroBackupTelefono? Da(AltroBackup? trovato, string nomeIndicato, string motivoIndicato, DateTime adesso)
    {
        // A null name becomes empty before trimming, so the length checks below work on null,
        // blank and padded input alike.
        var indicato = (nomeIndicato ?? "").Trim();
        // A found backup takes priority over a named one; a found entry whose name is blank or
        // whitespace is treated as not found.
        if (trovato != null && !string.IsNullOrWhiteSpace(trovato.Nome))
        {
            // Attivo is the inverse of NonProtegge at the given time. Indicato is true only when
            // the named backup matches the found one, ignoring case and surrounding spaces: "
            // Copia " matches "copia".
            return new AltroBackupTelefono
            {
                Nome = trovato.Nome.Trim(),
                Attivo = !trovato.NonProtegge(adesso),
                Ultima = trovato.UltimaRiuscita,
                Indicato = indicato.Length > 0 && string.Equals(indicato, trovato.Nome.Trim(), StringComparison.OrdinalIgnoreCase),
            };
        }
        // A named backup with no reason given returns null. With a reason, the entry is inactive
        // and has no last-success time.
        if (indicato.Length > 0 && !string.IsNullOrWhiteSpace(motivoIndicato))
            return new AltroBackupTelefono { Nome = indicato, Attivo = false, Indicato = true };
        return null;
    }
}

public sealed class IngressoStato
{
    /// <summary>
    /// Defaults to -1, so an unset score can be told apart from a score of zero.
    /// </summary>
    public int Punteggio { get; set; } = -1;
    public string Giudizio { get; set; } = "";
    public string Frase { get; set; } = "";
    public List<(string Titolo, string Aperto, bool Bene, string Spiegazione)> Cose { get; set; } = new();
    /// <summary>
    /// Ordinal set, so completed items differing only in case count separately.
    /// </summary>
    public HashSet<string> CoseFatte { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, (string Valore, string Storia)> Strumenti { get; set; } = new(StringComparer.Ordinal);
    public List<(string Scheda, string Riga, string Colore)> Informazioni { get; set; } = new();
    public Dictionary<string, string> ChiaviDelleSchede { get; set; } = new(StringComparer.Ordinal);
    public List<(string Nome, bool Presente, double GiaBraleTra, double Usati, string Colore)> Dischi { get; set; } = new();
    /// <summary>
    /// Disk names are looked up ignoring case, unlike the other dictionaries here.
    /// </summary>
    public IDictionary<string, DiscoDeiBackup.Contenuto> DischiDeiBackup { get; set; }
        = new Dictionary<string, DiscoDeiBackup.Contenuto>(StringComparer.OrdinalIgnoreCase);
    public string BackupEsito { get; set; } = "";
    public string BackupLivello { get; set; } = "";
    public string BackupDove { get; set; } = "";
    public bool RiparazioniDalTelefono { get; set; }
    public AltroBackupTelefono? BackupAltro { get; set; }
    public bool BackupProtettoAltrove { get; set; }
    public string Versione { get; set; } = "";
    public bool BackupConfigurato { get; set; }
    public DateTime? BackupUltimo { get; set; }
    public int BackupSaltatiInUso { get; set; }
    public DateTime Misurato { get; set; }
    public double? TemperaturaCpu { get; set; }
    public double? TemperaturaDisco { get; set; }
    public double? TemperaturaGpu { get; set; }
    public string TemperaturaMotivo { get; set; } = "";
    public SpazioDiBraleTra.Misura? SpazioDaParte { get; set; }
    /// <summary>
    /// Defaults to -1, so an unread count is distinguishable from zero pending updates; the same
    /// applies to startup programs below.
    /// </summary>
    public int AggiornamentiInAttesa { get; set; } = -1;
    public int ProgrammiAllAvvio { get; set; } = -1;
    public List<LavoroInCorso> Lavori { get; set; } = new();
    public double? UptimeOre { get; set; }
    public DateTime? UltimoPuntoRipristino { get; set; }
    public DateTime? UltimoControllo { get; set; }
    /// <summary>
    /// Null when there is no repair list, as opposed to an empty list.
    /// </summary>
    public List<(string Scheda, List<AreaTelefono> Aree)>? Riparazioni { get; set; }
    public Services.Traguardi.DatiTraguardi? Traguardi { get; set; }
    public DateTime? Oggi { get; set; }
    public StoricoGrafici Storico { get; set; }
    public ElencoErroriTelefono Errori { get; set; }
    public System.Text.Json.Nodes.JsonObject Hardware { get; set; }
    public System.Text.Json.Nodes.JsonObject Meccanico { get; set; }
}
