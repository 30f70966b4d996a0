namespace BraleTra.Services;

/// <summary>
/// Di che cosa parla un avviso. L'ordine è quello di scelta quando ne scatta più d'uno alla
/// stessa ora (<see cref="MotoreAvvisi.TuttiITipi"/>); gli ultimi due non vengono dal motore.
/// </summary>
public enum TipoAvviso
{
    Disco,
    Spazio,
    Backup,
    Servizio,
    Crash,
    Periferica,
    Batteria,
    Salute,
    Avvio,
    Lentezza,
    SpazioInCalo,
    Errori,
    BatteriaInCalo,
    /// <summary>Una versione nuova di BraleTra.</summary>
    Aggiornamento,
    /// <summary>Com'è andata una cura dopo il riavvio.</summary>
    EsitoDiUnaCura,
}
