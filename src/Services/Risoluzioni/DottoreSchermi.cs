/*
 * Diagnoses the display setup by gathering facts from an IMondoSchermi and turning them into
 * signals, a severity and one recommended cure. Rileva reads through LeggiFatti, where each source
 * is queried separately so one failing call only leaves its own fact empty. It then passes the
 * facts to the static Valuta, which also accepts hand-built facts. Valuta adds up to five
 * independent signals, takes the overall severity and picks at most one cure key, then builds the
 * summary through Spiega and Descrivi; nothing here changes the screen arrangement.
 */
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La diagnosi degli schermi: la scheda video in errore, un monitor collegato che Windows non sta usando,
/// un driver video vecchio. La cura consigliata è il riavvio del driver video. Le impostazioni dello
/// schermo non hanno azione: si aprono, non si toccano (disporre gli schermi alla cieca lascia il nero).
/// </summary>
public sealed class DiagnosiSchermi : DiagnosiGuaio
{
    public FattiSchermi Fatti { get; set; } = new();
}

public sealed class FattiSchermi
{
    /// <summary>
    /// True by default; LeggiFatti clears it when no screen or monitor at all was found, and Rileva
    /// when reading threw, so Valuta stops at the "couldn't be read" explanation.
    /// </summary>
    public bool Letti { get; set; } = true;
    public List<SchermoInUso> InUso { get; set; } = new();
    public List<MonitorCollegato> Collegati { get; set; } = new();
    public string SchedaVideo { get; set; } = "";
    /// <summary>
    /// Zero means no card error. Any non-zero code raises the card-error signal and suppresses the
    /// old-driver and single-screen signals; 28 is the one code that does not lead to the
    /// driver-restart cure.
    /// </summary>
    public int CodiceErroreScheda { get; set; }
    public DateTime? DataDriver { get; set; }
    public bool Portatile { get; set; }
}

public sealed class SchermoInUso
{
    public string Nome { get; set; } = "";
    public int Larghezza { get; set; }
    public int Altezza { get; set; }
    public bool Principale { get; set; }
}

public sealed class MonitorCollegato
{
    public string Nome { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a monitor counts as unused only when the reader explicitly marks it
    /// inactive.
    /// </summary>
    public bool Attivo { get; set; } = true;
}

public sealed class DottoreSchermi
{
    public const int AnniDriverVecchio = 3;

    private readonly IMondoSchermi _mondo;
    public DottoreSchermi(IMondoSchermi mondo) => _mondo = mondo;

    /// <summary>
    /// A read failure never escapes: an exception from LeggiFatti is logged and becomes facts with
    /// Letti false, so the caller always gets a diagnosis.
    /// </summary>
    public DiagnosiSchermi Rileva()
    {
        FattiSchermi f;
        try { f = LeggiFatti(); }
        catch (Exception ex) { Log.Warn("dottore-schermi", "lettura non riuscita: " + ex.Message); f = new FattiSchermi { Letti = false }; }
        return Valuta(f);
    }

    /// <summary>
    /// Each source has its own try, so a failing query keeps only that fact's defaults (empty list,
    /// empty card name, code 0, null date, not a laptop).
    /// </summary>
    public FattiSchermi LeggiFatti()
    {
        var f = new FattiSchermi();
        // A null answer becomes an empty list so the counts below never see null.
        try { f.InUso = _mondo.SchermiInUso() ?? new List<SchermoInUso>(); }
        catch (Exception ex) { Log.Warn("dottore-schermi", "schermi: " + ex.Message); }
        try { f.Collegati = _mondo.MonitorCollegati() ?? new List<MonitorCollegato>(); }
        catch (Exception ex) { Log.Warn("dottore-schermi", "monitor: " + ex.Message); }
        try { (f.SchedaVideo, f.CodiceErroreScheda, f.DataDriver) = _mondo.SchedaVideo(); }
        catch { /* la scheda resta senza */ }
        try { f.Portatile = _mondo.Portatile(); } catch { }
        // Nessuno schermo riconosciuto: il "non letti" è questo, non un "non va".
        if (f.InUso.Count == 0 && f.Collegati.Count == 0) f.Letti = false;
        return f;
    }

    /// <summary>
    /// Signals are not exclusive: a card error with code 28 plus an unused monitor yields both
    /// signals and no cure at all, since the settings cure also needs code 0.
    /// </summary>
    public static DiagnosiSchermi Valuta(FattiSchermi f)
    {
        var d = new DiagnosiSchermi { Fatti = f, Letta = f.Letti };
        if (!f.Letti) { d.Spiegazione = Loc.T("Gli schermi non si sono potuti leggere.", "The screens couldn't be read."); return d; }
        var segnali = d.Segnali;

        // Connected monitors marked not active; these alone drive signal 2, the settings cure and
        // the old-driver severity.
        var nonUsati = f.Collegati.Where(m => !m.Attivo).ToList();
        // attivi counts every connected monitor, active or not. Example for signal 3: two screens
        // in use and one connected monitor gives 1 < 2, so an informational "only 1 monitor gives
        // its name" signal is added.
        int attivi = f.Collegati.Count, inUso = f.InUso.Count;

        // 1) La scheda video è in errore: Windows gira su un driver di base e spesso vede un solo schermo.
        //    28 è "driver non installato": si segnala, ma non porta al riavvio del driver.
        if (f.CodiceErroreScheda != 0)
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "scheda-video-errore",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T("La scheda video ({0}) ha un errore (codice {1})", "The graphics card ({0}) has an error (code {1})", f.SchedaVideo, f.CodiceErroreScheda),
                Dettaglio = DottoreAudio.CodiceInParole(f.CodiceErroreScheda) + " " + Loc.T("Con la scheda in errore Windows usa il driver di base di Windows, che spesso vede un solo schermo: la soluzione è il riavvio del driver video, nel riquadro “Scheda video” (con Annulla).", "With the card in error Windows uses the basic Windows display driver, which often sees a single screen: the fix is the graphics driver restart, in the “Graphics card” box (with Undo).")
            });
            d.ServeGestioneDispositivi = true;
        }
        // 2) Segnale senza schermo: il guaio quotidiano. Windows vede il monitor, il cavo va; non sta
        //    mandando niente sullo schermo. Si indica il posto giusto per estendere, non si estende.
        if (nonUsati.Count > 0)
        {
            // The title names the monitor when exactly one is unused and gives the count
            // otherwise; RisoltoDa ties this signal to the settings cure key.
            segnali.Add(new SegnaleGuaio
            {
                Codice = "monitor-non-usato",
                Gravita = GravitaGuaio.DaGuardare,
                RisoltoDa = "schermi.impostazioni",
                Titolo = nonUsati.Count == 1
                    ? Loc.T("Windows vede collegato “{0}” ma non lo sta usando", "Windows sees “{0}” connected but isn't using it", nonUsati[0].Nome)
                    : Loc.T("Windows vede {0} monitor collegati che non sta usando", "Windows sees {0} connected monitors it isn't using", nonUsati.Count),
                Dettaglio = Loc.T("Il cavo e il monitor funzionano: Windows lo rileva. Il problema è la disposizione degli schermi: premi Win+P (Proietta) e scegli “Estendi” o “Duplica”, oppure apri Impostazioni, Schermo, “Rileva” o “Più schermi”. BraleTra non cambia la disposizione da solo, apposta: una disposizione sbagliata può lasciare lo schermo nero.", "Cable and monitor work: Windows detects it. The problem is the screen arrangement: press Win+P (Project) and choose “Extend” or “Duplicate”, or open Settings, Display, “Detect” or “Multiple displays”. BraleTra doesn't change the arrangement on its own, on purpose: a wrong arrangement can leave the screen black.")
            });
        }
        // 3) Più schermi, non tutti nominati: un adattatore VGA o un adattatore economico può disegnare senza
        //    comparire nei nomi. Una dichiarazione, non un "non va".
        if (attivi > 0 && inUso > 0 && attivi < inUso)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "monitor-senza-nome", Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.N(attivi, "{1} schermi in uso, 1 solo monitor si presenta per nome", "{1} schermi in uso, {0} monitor si presentano per nome", "{1} screens in use, only 1 monitor gives its name", "{1} screens in use, {0} monitors give their name", inUso),
                Dettaglio = Loc.T("Uno schermo funziona senza dare il suo nome a Windows (adattatori VGA o economici): è normale, non è un problema.", "One screen works without giving its name to Windows (VGA or cheap adapters): this is OK, not a problem.")
            });
        // 4) Un driver con anni sulle spalle: può non conoscere un monitor nuovo.
        if (VerdettoDriver.Vecchio(f.DataDriver, DateTime.Now) && f.CodiceErroreScheda == 0)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "driver-vecchio", Gravita = VerdettoDriver.GravitaVecchio(nonUsati.Count > 0),
                Titolo = Loc.T("Il driver video è del {0}", "The graphics driver dates from {0}", f.DataDriver!.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate)),
                Dettaglio = Loc.T("Un driver vecchio può non conoscere un monitor nuovo o una risoluzione alta. Si aggiorna dal sito di chi ha fatto la scheda (NVIDIA, AMD, Intel) o da Gestione dispositivi; BraleTra non scarica driver.", "An old driver may not know a new monitor or a high resolution. It can be updated from the card manufacturer's site (NVIDIA, AMD, Intel) or from Device Manager; BraleTra doesn't download drivers.")
            });
        // 5) Tutto normale e un solo schermo usato: è lo stato sano di un computer a uno schermo.
        if (inUso == 1 && nonUsati.Count == 0 && f.CodiceErroreScheda == 0)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "un-solo-schermo", Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Uno schermo in uso: {0}", "One screen in use: {0}", Descrivi(f.InUso[0])),
                Dettaglio = Loc.T("Se un secondo monitor è collegato e non compare qui, Windows non lo vede affatto: cavo, ingresso scelto sul monitor (HDMI 1, HDMI 2…) o alimentazione. La prova più utile: un altro cavo o un'altra porta.", "If a second monitor is connected and doesn't show here, Windows doesn't see it at all: cable, input chosen on the monitor (HDMI 1, HDMI 2…) or power. The most useful test: another cable or another port.")
            });

        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // Only one cure is chosen, driver restart first: any card error except 28 picks it;
        // otherwise unused monitors with code 0 pick the settings. With neither, the cure stays
        // unset.
        if (f.CodiceErroreScheda != 0 && f.CodiceErroreScheda != 28) { d.CuraConsigliata = "video.ripara"; d.EtichettaCura = Loc.T("Riavvia il driver video", "Restart the graphics driver"); }
        else if (nonUsati.Count > 0 && f.CodiceErroreScheda == 0) { d.CuraConsigliata = "schermi.impostazioni"; d.EtichettaCura = Loc.T("Apri le impostazioni dello schermo", "Open the display settings"); }
        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>
    /// Builds "name width×height", dropping the name and its space when empty and adding the main
    /// marker for the primary screen; an unnamed 1920×1080 primary gives "1920×1080 (main)".
    /// </summary>
    public static string Descrivi(SchermoInUso s) =>
        (s.Nome.Length > 0 ? s.Nome + " " : "") + s.Larghezza + "×" + s.Altezza + (s.Principale ? Loc.T(" (principale)", " (main)") : "");

    private static string Spiega(DiagnosiSchermi d)
    {
        var f = d.Fatti;
        // Empty when no screen is in use; the in-use sentence below then shows "none read"
        // instead.
        string inUso = string.Join(", ", f.InUso.Select(Descrivi));
        // With severity Nessuna the summary is one OK sentence, using singular wording only for
        // exactly one screen in use.
        if (d.Gravita == GravitaGuaio.Nessuna)
            return f.InUso.Count == 1
                ? Loc.T("Gli schermi sono OK: uno in uso ({0}), nessun monitor collegato lasciato fuori.", "Screens are OK: one in use ({0}), no connected monitor left out.", inUso)
                : Loc.T("Gli schermi sono OK: {0} in uso ({1}).", "Screens are OK: {0} in use ({1}).", f.InUso.Count, inUso);
        // Otherwise three sentences: failing screen or something to check (from InDifficolta),
        // what is in use now, and one chosen by the cure.
        var voc = new List<string> { d.InDifficolta
            ? Loc.T("C'è uno schermo che non funziona.", "There is a screen not working.")
            : Loc.T("Gli schermi funzionano, ma c'è qualcosa da controllare.", "Screens work, but there is something to check.") };
        voc.Add(Loc.T("In uso adesso: {0}.", "In use now: {0}.", inUso.Length > 0 ? inUso : Loc.T("nessuno letto", "none read")));
        // Any other non-empty cure can only be the driver restart set by Valuta; an empty cure
        // falls back to pointing at Win+P and the Windows settings.
        if (string.Equals(d.CuraConsigliata, "schermi.impostazioni", StringComparison.Ordinal))
            voc.Add(Loc.T("La disposizione degli schermi non la cambia BraleTra, di proposito: il pulsante apre le impostazioni dello schermo di Windows, dove il monitor si accende con “Estendi” o “Duplica” (oppure premi Win+P).", "BraleTra doesn't change the screen arrangement, on purpose: the button opens the Windows display settings, where the monitor is turned on with “Extend” or “Duplicate” (or press Win+P)."));
        else if (d.CuraConsigliata.Length > 0) voc.Add(Loc.T("La soluzione è il riavvio del driver video, nel riquadro “Scheda video” (con Annulla).", "The fix is the graphics driver restart, in the “Graphics card” box (with Undo)."));
        else voc.Add(Loc.T("La disposizione degli schermi non si cambia da qui, di proposito: usa Proietta (Win+P) o le Impostazioni schermo di Windows.", "The screen arrangement isn't changed from here, on purpose: use Project (Win+P) or the Windows Display settings."));
        return string.Join(" ", voc);
    }
}
