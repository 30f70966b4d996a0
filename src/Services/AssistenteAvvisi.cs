using System;
using System.Collections.Generic;
using System.Windows;
using static BraleTra.Helpers.Loc;

namespace BraleTra.Services;

/// <summary>
/// Le domande cliccabili degli avvisi: un avviso che porta all'Assistente
/// vi deposita la sua domanda, che parte appena la pagina è pronta.
/// </summary>
public static class DomandeDegliAvvisi
{
    /// <summary>
    /// Le domande di ciascun avviso, in italiano e in inglese, con gli
    /// argomenti da cercare e il filtro da applicare alla risposta.
    /// </summary>
    public static readonly (TipoAvviso Tipo, string DomandaIt, string DomandaEn, string[] Cercare, string HintFiltro)[] Tutte =
    {
        (TipoAvviso.Lentezza, "Perché il computer è lento?", "Why is the computer slow?", new[] { "lentezza" }, ""),
        (TipoAvviso.Disco, "Il disco sta per rompersi?", "Is the disk failing?", new[] { "disco-salute" }, ""),
        (TipoAvviso.Spazio, "Quanto spazio libero ho sul disco?", "How much free space do I have on the disk?", new[] { "spazio", "misure" }, "spazio"),
        (TipoAvviso.SpazioInCalo, "Quanto spazio libero ho sul disco?", "How much free space do I have on the disk?", new[] { "spazio", "misure" }, "spazio"),
        (TipoAvviso.Backup, "Il backup è configurato?", "Is the backup set up?", new[] { "backup", "backup-assente" }, ""),
        (TipoAvviso.Crash, "Quali programmi si bloccano?", "Which programs crash?", new[] { "blocchi", "misure" }, "crash"),
        (TipoAvviso.Servizio, "Ci sono servizi di Windows fermi?", "Are there any stopped Windows services?", new[] { "misure" }, "servizi"),
        (TipoAvviso.Periferica, "Ci sono periferiche con problemi?", "Are there devices with problems?", new[] { "periferiche", "misure" }, "periferiche"),
        (TipoAvviso.Batteria, "Come sta la batteria?", "How is the battery doing?", new[] { "batteria" }, ""),
        (TipoAvviso.Salute, "Come sta il mio computer?", "How is my computer doing?", new[] { "salute" }, ""),
        (TipoAvviso.Avvio, "Quanti programmi partono all'avvio?", "How many programs start with Windows?", new[] { "avvio", "misure" }, "avvio-elenco"),
        (TipoAvviso.Errori, "Quali errori ci sono nel registro eventi di Windows?", "What errors are in the Windows event log?", new[] { "errori", "misure" }, "errori-elenco"),
        (TipoAvviso.BatteriaInCalo, "Come sta la batteria?", "How is the battery doing?", new[] { "batteria" }, ""),
    };

    /// <summary>
    /// Piazza la domanda dell'avviso e fa scattare la sua risposta sulla pagina
    /// che si apre. Se la pagina è già aperta, la domanda parte lì senza uscirne.
    /// </summary>
    public static void PreparaLaPagina(AvvisoDaMostrare? avviso)
    {
        // Only avvisi that lead to the Assistente page deposit a question; a null avviso or one
        // for another page changes nothing.
        if (avviso is null || avviso.Pagina != "AssistentePage") return;
        // Un avviso d'insieme porta alla domanda sulla salute generale del PC.
        var domanda = DomandaPer(avviso.Insieme is not null ? TipoAvviso.Salute : avviso.Tipo);
        // DomandaPer returns an empty string for types it has no question for, so nothing is
        // deposited and no answer is triggered.
        if (domanda.Length == 0) return;
        // The question is deposited before the dispatcher call, so a page created later still
        // finds it and the page already open can take it from the same place.
        BraleTra.ViewModels.AssistenteViewModel.DepositaDomanda(domanda);
        // Dopo il cambio di pagina, non subito: la pagina è appena creata e
        // non ha ancora legato la domanda alla sua casella; `BeginInvoke` la
        // lascia finire il caricamento prima di toccarla.
        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => Views.AssistentePage.PoniLaDomandaSeGiaAperta()));
    }

    /// <summary>La domanda dell'avviso, «» se non ne ha una.</summary>
    public static string DomandaPer(TipoAvviso tipo) => tipo switch
    {
        TipoAvviso.Lentezza       => T("Perché il computer è lento?", "Why is the computer slow?"),
        TipoAvviso.Disco          => T("Il disco sta per rompersi?", "Is the disk failing?"),
        TipoAvviso.Spazio         => T("Quanto spazio libero ho sul disco?", "How much free space do I have on the disk?"),
        TipoAvviso.SpazioInCalo   => T("Quanto spazio libero ho sul disco?", "How much free space do I have on the disk?"),
        TipoAvviso.Backup         => T("Il backup è configurato?", "Is the backup set up?"),
        TipoAvviso.Crash          => T("Quali programmi si bloccano?", "Which programs crash?"),
        TipoAvviso.Servizio       => T("Ci sono servizi di Windows fermi?", "Are there any stopped Windows services?"),
        TipoAvviso.Periferica     => T("Ci sono periferiche con problemi?", "Are there devices with problems?"),
        TipoAvviso.Batteria       => T("Come sta la batteria?", "How is the battery doing?"),
        TipoAvviso.BatteriaInCalo => T("Come sta la batteria?", "How is the battery doing?"),
        TipoAvviso.Salute         => T("Come sta il mio computer?", "How is my computer doing?"),
        TipoAvviso.Avvio          => T("Quanti programmi partono all'avvio?", "How many programs start with Windows?"),
        TipoAvviso.Errori         => T("Quali errori ci sono nel registro eventi di Windows?", "What errors are in the Windows event log?"),
        _ => "",
    };
}

/// <summary>
/// Un gruppo di driver dello stesso componente, con la data del più recente
/// e dove cercarne uno nuovo.
/// </summary>
public sealed class GruppoDriver
{
    /// <summary>
    /// Date of the group, kept apart from DataPiuRecente; the shown code doesn't say how the two
    /// differ.
    /// </summary>
    public DateTime Data { get; set; }

    public DateTime DataPiuRecente { get; set; }

    /// <summary>
    /// Whole years for the group, in the same unit as VoceDriver.Anni.
    /// </summary>
    public int Anni { get; set; }

    /// <summary>
    /// Derived from Voci, so it can never disagree with the list; there is no setter.
    /// </summary>
    public int Quanti => Voci.Count;
    public string Componente { get; set; } = "";
    public string Categoria { get; set; } = "";
    /// <summary>
    /// A list and not a single string, because the drivers of one component can come from several
    /// makers.
    /// </summary>
    public List<string> Produttori { get; set; } = new();
    public List<VoceDriver> Voci { get; set; } = new();
    /// <summary>
    /// Page to open for this group, empty when none is set.
    /// </summary>
    public string Pagina { get; set; } = "";

    /// <summary>Dove cercare un driver più nuovo per questo gruppo.</summary>
    public string DoveCercare { get; set; } = "";
}

/// <summary>
/// Un driver installato su un componente.
/// </summary>
public sealed class VoceDriver
{
    public string Dispositivo { get; set; } = "";
    public string Produttore { get; set; } = "";
    public string Versione { get; set; } = "";
    public string Classe { get; set; } = "";
    public string Componente { get; set; } = "";
    public string Categoria { get; set; } = "";
    /// <summary>
    /// Null when the driver has no date; in that case Anni stays at -1.
    /// </summary>
    public DateTime? Data { get; set; }

    /// <summary>Vero se la data viene dal registro di Windows.</summary>
    public bool DataDalRegistro { get; set; }

    /// <summary>Anni dalla data, arrotondati per difetto; «-1» se il driver non è datato.</summary>
    public int Anni { get; set; } = -1;

    /// <summary>
    /// GenericoDiWindows and DiMicrosoft are separate flags and can be set independently.
    /// </summary>
    public bool GenericoDiWindows { get; set; }

    public bool DiMicrosoft { get; set; }
}
