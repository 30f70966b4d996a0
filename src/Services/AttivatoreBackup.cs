namespace BraleTra.Services;

/// <summary>
/// Attiva un backup impostato dall'assistente attraverso lo stesso <see cref="BackupService"/> della
/// pagina: prima la destinazione (una cartella di rete senza credenziali non si raggiunge), poi le
/// impostazioni salvate, poi l'attività pianificata di Windows.
/// </summary>
public sealed class AttivatoreBackup : IAttivatoreBackup
{
    private readonly BackupService _backup;

    public AttivatoreBackup(BackupService backup) => _backup = backup;

    /// <summary>Un percorso UNC (<c>\\server\cartella</c>).</summary>
    public static bool EUnaCartellaDiRete(string? percorso) => CopiaDiSalvataggio.EDiRete(percorso);

    public EsitoBackup Attiva(BackupConfig configurazione)
    {
        var esito = new EsitoBackup();
        if (configurazione == null) return esito;
        // Le impostazioni già salvate (utente del NAS, password, esiti) restano: cambia solo quello che si è detto.
        var cfg = _backup.Load();
        cfg.TargetPath = (configurazione.TargetPath ?? "").Trim();
        cfg.Folders = new List<string>(configurazione.Folders ?? new List<string>());
        cfg.Hour = configurazione.Hour;
        cfg.Minute = configurazione.Minute;
        cfg.Enabled = configurazione.Enabled;
        cfg.IncrementalOnly = configurazione.IncrementalOnly;
        cfg.KeepVersions = configurazione.KeepVersions;

        var (ok, dettaglio) = _backup.CheckTarget(cfg);
        esito.DestinazioneOk = ok;
        esito.ProblemaDestinazione = ok ? "" : dettaglio;
        esito.ServonoCredenziali = !ok && EUnaCartellaDiRete(cfg.TargetPath) && string.IsNullOrEmpty(cfg.ProtectedPassword);
        if (!ok) return esito;

        try { _backup.SalvaAsync(cfg).GetAwaiter().GetResult(); esito.ConfigurazioneSalvata = true; }
        catch (Exception e) { Log.Warn("backup", "configurazione dall'assistente non salvata: " + e.Message); return esito; }
        esito.AttivitaCreata = _backup.ApplicaLaPianificazione(cfg);
        return esito;
    }
}
