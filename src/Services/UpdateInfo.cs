namespace BraleTra.Services;

/// <summary>Quello che ha detto il server degli aggiornamenti sull'ultima versione pubblicata.</summary>
public sealed class UpdateInfo
{
    public EsitoControllo Esito { get; set; } = EsitoControllo.Riuscito;
    /// <summary>Il server non si è raggiunto o non si è capito: della versione nuova non si sa niente.</summary>
    public bool CheckFailed => Esito != EsitoControllo.Riuscito;
    /// <summary>La versione pubblicata è più nuova di quella installata, e si sa da dove scaricarla.</summary>
    public bool Available { get; set; }
    public string LatestVersion { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string Notes { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
