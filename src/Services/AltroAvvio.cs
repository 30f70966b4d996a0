/*
 * Describes one startup entry that is a scheduled task, a service or an old Load value. From its
 * flags it derives the texts, icon and button state the page shows.
 */
using Microsoft.Win32;
using System.ServiceProcess;
using BraleTra.Helpers;

namespace BraleTra.Services;

public sealed class AltroAvvio
{
    public TipoAltroAvvio Tipo { get; set; }
    public string IconaDelTipo => SimboloDelTipo(Tipo);
    public static string SimboloDelTipo(TipoAltroAvvio tipo) => tipo switch
    {
        TipoAltroAvvio.Attivita => "CalendarClock24",
        TipoAltroAvvio.Servizio => "Settings24",
        _ => "Apps24"
    };
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string NomeInterno { get; set; } = "";
    public string Descrizione { get; set; } = "";
    /// <summary>
    /// Services are identified by Id; other entries by NomeInterno, falling back to Id when that is
    /// empty.
    /// </summary>
    public string Tecnico => NomiLeggibili.Tecnico(Nome, NomiLeggibili.Pulisci(Tipo == TipoAltroAvvio.Servizio ? Id : NomeInterno.Length > 0 ? NomeInterno : Id), Programma);
    /// <summary>
    /// Blank parts are skipped and duplicates are removed ignoring case, so a command equal to the
    /// internal name is shown once.
    /// </summary>
    public string SuggerimentoTecnico => string.Join(Environment.NewLine, new[] { NomeInterno, Tipo == TipoAltroAvvio.Servizio ? Id : "", Comando }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase));
    public string Prodotto { get; set; } = "";
    public string Comando { get; set; } = "";
    public string Programma { get; set; } = "";
    public string Produttore { get; set; } = "";
    public string Quando { get; set; } = "";
    public bool Acceso { get; set; } = false;
    public bool Ritardato { get; set; } = false;
    public bool Protetto { get; set; } = false;
    public string TipoText => Tipo switch
    {
        TipoAltroAvvio.Attivita => Loc.T("Attività pianificata", "Scheduled task"),
        TipoAltroAvvio.Servizio => Loc.T("Servizio", "Service"),
        _ => Loc.T("Vecchio valore “Load”", "Old “Load” value")
    };
    /// <summary>
    /// An on-demand entry is passed as not on, and an orphan is flagged only while it is on.
    /// </summary>
    public string LivelloAccensione => StatoAccensione.Livello(Acceso && !SoloARichiesta, Orfana && Acceso);
    public string StatoText
    {
        get
        {
            // A richiesta non è né spenta né accesa: non parte da sola.
            if (SoloARichiesta) return Loc.T("Non parte da solo", "Does not start by itself");
            if (Orfana && Acceso) return Loc.T("Voce orfana", "Orphan entry");
            return Acceso ? Loc.T("Acceso", "On") : Loc.T("Spento", "Off");
        }
    }
    public bool Orfana { get; set; }
    /// <summary>
    /// The text for an orphan depends on Acceso, because only an entry that is still on leaves
    /// something written to remove.
    /// </summary>
    public string NotaOrfana => Orfana
        ? (Acceso
            ? Loc.T("Il programma non c’è più sul disco (disinstallato o spostato): all’avvio non parte niente. Spegnendo la voce si toglie solo quello che è rimasto scritto.", "The program is no longer on the disk (uninstalled or moved): nothing starts. Turning the entry off only removes what was left written.")
            : Loc.T("Il programma non c’è più sul disco (disinstallato o spostato).", "The program is no longer on the disk (uninstalled or moved)."))
        : "";
    public bool LanciaUnProgrammaDiWindows { get; set; }
    /// <summary>
    /// The producer is left out when the entry launches a Windows program or when its group already
    /// states it.
    /// </summary>
    public string Dettaglio => string.Join(" · ", new[] { TipoText, Quando, (LanciaUnProgrammaDiWindows || ProduttoreDettoDalGruppo) ? "" : Produttore }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public bool ProduttoreDettoDalGruppo { get; set; }
    public bool PercheDettoDalGruppo { get; set; }
    public bool MostraPercheProtetto => Protetto && !PercheDettoDalGruppo;
    public string TestoPulsante => Acceso ? Loc.T("Spegni", "Turn off") : Loc.T("Riaccendi", "Turn back on");
    public bool SoloARichiesta { get; set; }
    /// <summary>
    /// An on-demand entry has no button at all, while a protected one keeps its button but cannot
    /// be changed.
    /// </summary>
    public bool SiPuoCambiare => !Protetto && !SoloARichiesta;
    public bool HaPulsante => !SoloARichiesta;
    public string NomePulsante => (Acceso ? Loc.T("Spegni ", "Turn off ") : Loc.T("Riaccendi ", "Turn back on ")) + Nome;
    public string PercheProtetto { get; set; } = "";
}
