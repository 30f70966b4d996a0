/*
 * Models one startup entry. Name, Command and Location are filled in from outside, and the entry
 * derives its display strings from them: readable name, program path, location label, state texts
 * and level strings. RiconosciSistema must run once those three are set, because DiSistema, Gruppo
 * and the BraleTra labels read the two values it stores. The file-derived name and the icon are
 * each computed at most once and then kept.
 */
using System;
using System.Windows.Media;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Una voce d'avvio: dove sta, il comando, lo stato e come mostrarla.
/// </summary>
public class StartupItem
{
    /* Nome da mostrare: se quello dato dal sistema è un identificatore
       illeggibile, se ne cava uno pulito dal file del programma.
       Memorizzato, per non rileggere il file a ogni richiesta. */
    private string _nomeDalFile;
    /// <summary>
    /// _iconTried is kept apart from _icon so that an extraction that yields null is not attempted
    /// again on every binding.
    /// </summary>
    private ImageSource _icon;
    private bool _iconTried;

    /// <summary>
    /// Tries name sources in a fixed order: a spaced Store name, a known-name lookup of Name, the
    /// same lookup of the executable, then a name read from the program file. The first that
    /// applies wins. If none applies, or any step throws, the raw Name is returned.
    /// </summary>
    public string NomeVisibile
    {
        get
        {
            try
            {
                // A Store task name containing a space is taken as already readable.
                if (Location == StartupLocation.StoreStartupTask
                    && Name.IndexOf(' ') >= 0)
                    return Name;

                var noti = Cervello.Momento.NomiNoti.Visibile(Name);
                // A lookup counts only when it gives something other than the plain normalised
                // form, meaning a real known name was found.
                if (noti.Length > 0
                    && noti != Cervello.Momento.NomiNoti.Normalizza(Name)) return noti;

                var eseguibile = NomeEseguibile(Command);
                var daComandoConosciuto = Cervello.Momento.NomiNoti.Visibile(eseguibile);
                if (eseguibile.Length > 0
                    && daComandoConosciuto != Cervello.Momento.NomiNoti.Normalizza(eseguibile))
                    return daComandoConosciuto;

                // The file is read only for non-Store entries whose cleaned name looks like an
                // identifier. The result is cached in _nomeDalFile.
                if (Location != StartupLocation.StoreStartupTask
                    && NomiLeggibili.SembraUnIdentificatore(NomiLeggibili.Pulisci(Name)))
                    return _nomeDalFile ?? (_nomeDalFile = NomeDalFile());
            }
            catch { }
            return Name;
        }
    }

    private string NomeDalFile()
    {
        // Startup-folder entries hold a file path as their command, so it is only trimmed and
        // unquoted. For the other locations the program is parsed out of the command line.
        var (nome, descrizione) = NomiLeggibili.DalFile((Location == StartupLocation.CurrentUserStartupFolder
                                                      || Location == StartupLocation.CommonStartupFolder)
                                                     ? (Command ?? "").Trim().Trim('"')
                                                     : StartupService.ProgrammaDelComando(Command));
        return NomiLeggibili.NomeDaMostrare(Name, nome, descrizione, "");
    }

    /// <summary>
    /// Store tasks have no program path, so nothing is shown for them.
    /// </summary>
    public string ComandoLeggibile
        => Location == StartupLocation.StoreStartupTask ? "" : PercorsoDelProgramma(Command);

    // Solo il percorso del programma, senza virgolette né argomenti.
    internal static string PercorsoDelProgramma(string comando)
    {
        var c = (comando ?? "").Trim();
        if (c.Length == 0) return "";
        // A quoted command yields the text up to the closing quote, so "\"C:\\A\\b.exe\" -x" gives
        // C:\A\b.exe. If the closing quote is missing, or the quotes are empty, the quotes are
        // just trimmed.
        if (c[0] == '"')
        {
            var chiusa = c.IndexOf('"', 1);
            return chiusa > 1 ? c.Substring(1, chiusa - 1) : c.Trim('"');
        }
        // An unquoted command is cut after the first ".exe" in any case, so "C:\p\x.EXE /s" gives
        // C:\p\x.EXE. A command with no ".exe" after its first character is returned whole,
        // arguments included.
        var i = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return i > 0 ? c.Substring(0, i + 4) : c;
    }

    /* Il nome del programma da cui parte, senza il percorso. */
    internal static string NomeEseguibile(string comando)
    {
        var percorso = PercorsoDelProgramma(comando);
        if (percorso.Length == 0) return "";
        // Both separators are accepted, so C:\A\b.exe gives b.exe. A bare name comes back
        // unchanged.
        var i = percorso.LastIndexOfAny(new[] { '\\', '/' });
        return i < 0 ? percorso : percorso.Substring(i + 1);
    }

    public StartupLocation Location { get; set; }

    /// <summary>
    /// An entry is a system entry exactly when a system reason was found.
    /// </summary>
    public bool DiSistema => MotivoSistema.Length > 0;
    public string Gruppo => DiSistema ? "sistema" : "utente";

    public void RiconosciSistema()
    {
        // This must run again if Name, Command or Location change, or the system grouping and the
        // BraleTra labels go stale.
        MotivoSistema = ComponentiDiSistema.Motivo(Name, Command, Location == StartupLocation.StoreStartupTask);
        UsatoDaBraleTra = ComponentiDiBraleTra.NellaCartellaDiUnComponente(PercorsoDelProgramma(Command));
    }

    public bool UsatoDaBraleTra { get; set; }

    public string EtichettaBraleTra => UsatoDaBraleTra ? ComponentiDiBraleTra.Etichetta : "";

    public string PercheBraleTra => UsatoDaBraleTra ? ComponentiDiBraleTra.Perche : "";

    public string LocationReadable => Location switch
    {
        StartupLocation.CurrentUserRun => Loc.T("Utente corrente", "Current user"),
        StartupLocation.LocalMachineRun => Loc.T("Tutti gli utenti", "All users"),
        StartupLocation.LocalMachineRunX86 => Loc.T("Tutti gli utenti (32 bit)", "All users (32-bit)"),
        StartupLocation.CurrentUserStartupFolder => Loc.T("Utente corrente (cartella)", "Current user (folder)"),
        StartupLocation.CommonStartupFolder => Loc.T("Tutti gli utenti (cartella)", "All users (folder)"),
        StartupLocation.StoreStartupTask => Loc.T("App dello Store", "Store app"),
        StartupLocation.CurrentUserPolicyRun => Loc.T("Utente corrente (criterio)", "Current user (policy)"),
        StartupLocation.LocalMachinePolicyRun => Loc.T("Tutti gli utenti (criterio)", "All users (policy)"),
        _ => Loc.T("Sconosciuto", "Unknown")
    };

    /// <summary>
    /// Only these three locations are per-user. Every other location, including Store tasks and
    /// unknown ones, is treated as all users.
    /// </summary>
    public bool SoloPerQuestoUtente
        => Location == StartupLocation.CurrentUserRun
        || Location == StartupLocation.CurrentUserPolicyRun
        || Location == StartupLocation.CurrentUserStartupFolder;

    public bool Orfana { get; set; }

    public DateTime? TolteIl { get; set; }

    public bool RimessoDaSolo { get; set; }

    public string NotaRimessoDaSolo
    {
        get
        {
            // The note is shown only for entries that came back after removal. The removal date
            // appears only when it is known.
            if (!RimessoDaSolo) return "";
            if (!TolteIl.HasValue)
                return Loc.T("BraleTra l’aveva tolto: si è rimesso all’avvio da solo. Togliendolo di nuovo si spegne come fa Gestione attività.",
                             "BraleTra had removed it: it put itself back at startup. Removing it again turns it off the way Task Manager does.");
            return Loc.T("BraleTra l’aveva tolto il {0}: si è rimesso all’avvio da solo. Togliendolo di nuovo si spegne come fa Gestione attività.",
                         "BraleTra had removed it on {0}: it put itself back at startup. Removing it again turns it off the way Task Manager does.",
                         TolteIl.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate));
        }
    }

    public string TolteIlText
        => !TolteIl.HasValue ? ""
         : Loc.T("tolto il {0}", "removed on {0}",
                 TolteIl.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate));

    /// <summary>
    /// An orphan entry reports as orphan whatever its Attivo flag says. The same precedence holds
    /// in StatoLeggibile and LivelloStato.
    /// </summary>
    public string StatoInTabella
        => Orfana ? Loc.T("Voce orfana", "Orphan entry")
         : Attivo ? Loc.T("Acceso", "On")
         : Loc.T("Spento", "Off");

    /// <summary>
    /// An entry that is switched off maps to "sconosciuto", not to a warning level.
    /// </summary>
    public string LivelloStato
        => Orfana ? "informazione"
         : Attivo ? "ok"
         : "sconosciuto";

    public string LivelloAccensione => StatoAccensione.Livello(Attivo, Orfana);

    public string PerChi
        => SoloPerQuestoUtente ? Loc.T("Solo questo utente", "This user only") : Loc.T("Tutti gli utenti", "All users");

    public string NomeRimetti => Loc.T("Rimetti all’avvio: {0}", "Put back at startup: {0}", NomeVisibile);

    public bool Protetto { get; set; }

    public string EtichettaProtetto => Loc.T("Sempre all’avvio", "Always at startup");

    /// <summary>
    /// Builds a comma-separated summary. The BraleTra label and the startup cost are included only
    /// when present.
    /// </summary>
    public override string ToString()
        => NomeVisibile
         + (UsatoDaBraleTra ? ", " + EtichettaBraleTra : "")
         + ", " + StatoInTabella
         + ", " + PerChi
         + (CostoAvvioText.Length > 0 ? ", " + CostoAvvioText : "");

    public string StatoLeggibile
        => Orfana ? Loc.T("Voce orfana", "Orphan entry")
         : Attivo ? Loc.T("OK", "OK")
         : Loc.T("Spento", "Off");

    public string StatoFg => Attivo ? "AppInk2" : "AppInk3";

    public bool SiPuoAgire => true;

    private bool SoloPerMe => SoloPerQuestoUtente;

    public string ScopeBg => "AppCardHi";

    public string ScopeFg => "AppInk2";

    /// <summary>
    /// The accent dot marks per-user entries only.
    /// </summary>
    public string ScopeDot => SoloPerMe ? "AppAccent" : "AppInk3";

    public bool CostoAvvioPesante { get; set; }

    public int CostoAvvioAccensioni { get; set; }

    public ImageSource IconSource
    {
        get
        {
            // The icon is loaded on first access only. Store tasks take it from the app family in
            // Command, and other entries from the program in the command line.
            if (!_iconTried)
            {
                _iconTried = true;
                _icon = Location == StartupLocation.StoreStartupTask
                    ? IconeDelleApp.PerFamiglia(Command)
                    : IconExtractor.ForCommand(Command);
            }
            return _icon;
        }
    }

    public Wpf.Ui.Controls.SymbolRegular SimboloDiRipiego
        => IconaDiRipiego.Simbolo(NomeVisibile ?? Name);

    public string Name { get; set; } = "";

    public string Command { get; set; } = "";

    public string MotivoSistema { get; set; } = "";

    public bool Attivo { get; set; } = true;

    public string CostoAvvioText { get; set; } = "";

    public string CostoAvvioDettaglio { get; set; } = "";

    public double CostoAvvioSecondi { get; set; } = -1;
}
