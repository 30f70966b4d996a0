/*
 * Measures the space Windows keeps outside ordinary folders, turns those measures into a diagnosis
 * with one signal per item, and runs the component-store cleanup. Rileva reads the facts through
 * LeggiFatti and the injected world interface, then passes them to the static Valuta. Valuta sets
 * each item's severity from its size and from whether free space on the system drive is scarce.
 * Ripara refuses to start while a component analysis is running, runs the cleanup, and reads free
 * space before and after it. Every outcome of Ripara goes through Finisci, which stores it in
 * UltimaRiparazione.
 */
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore dello spazio nascosto: quello che Windows tiene per sé fuori dalle cartelle
/// (l'archivio dei componenti, l'ibernazione, il file di paging, Windows.old, i resti degli
/// aggiornamenti, i dump), con i GB veri. L'unica cosa che fa da solo è la pulizia di Microsoft
/// dell'archivio dei componenti; il resto lo spiega, e la scelta resta all'utente.
/// </summary>
public sealed class DottoreSpazioNascosto
{
    /// <summary>Sotto questi GB una voce non vale la pena di essere nominata come spazio da recuperare.</summary>
    public const double GbDaNominare = 1;
    /// <summary>Sotto questa percentuale di spazio libero lo spazio nascosto diventa un guaio.</summary>
    public const double PercentoLiberoScarso = 10;

    /// <summary>
    /// All readings and the cleanup command go through this interface. Apart from
    /// UltimaRiparazione, the class keeps no other state between calls.
    /// </summary>
    private readonly IMondoSpazioNascosto _mondo;

    public DottoreSpazioNascosto(IMondoSpazioNascosto mondo)
    {
        _mondo = mondo;
    }

    /// <summary>
    /// Only Finisci sets this, so it stays null until Ripara has run at least once.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // — lettura —

    public DiagnosiSpazioNascosto Rileva()
    {
        FattiSpazioNascosto f;
        // LeggiFatti already catches each item on its own. This outer catch only covers anything
        // thrown outside those blocks, and it turns the whole reading into Letti = false, which
        // makes Valuta return just an explanation.
        try { f = LeggiFatti(); }
        catch (Exception ex)
        {
            Log.Warn("dottore-spazio-nascosto", "lettura non riuscita: " + ex.Message);
            f = new FattiSpazioNascosto { Letti = false };
        }
        return Valuta(f);
    }

    /// <summary>Voce per voce: una che non si misura resta a -1 e non ferma le altre.</summary>
    public FattiSpazioNascosto LeggiFatti()
    {
        var f = new FattiSpazioNascosto();
        // Hibernation, paging, the day counts and the disk figures keep the facts object's own
        // defaults when their read throws. The three sizes with an explicit -1 in their catch are
        // marked as not measured, so Valuta's >= and > checks skip them.
        try { (f.IbernazioneGb, f.IbernazioneAbilitata) = _mondo.Ibernazione(); } catch { }
        try { f.PagingGb = _mondo.PagingGb(); } catch { }
        try { f.FileInstallazioneGb = _mondo.FileInstallazioneGb(); } catch { f.FileInstallazioneGb = -1; }
        try { f.DumpGb = _mondo.DumpGb(); } catch { f.DumpGb = -1; }
        try { f.WindowsOldGb = _mondo.WindowsOldGb(); } catch { f.WindowsOldGb = -1; }
        try { f.GiorniPerTornareIndietro = _mondo.GiorniPerTornareIndietro(); } catch { }
        try { f.WindowsOldGiorni = _mondo.WindowsOldGiorni(); } catch { }
        try { (f.LiberiGb, f.TotaleGb) = _mondo.DiscoDiSistema(); } catch { }
        try
        {
            // Never waits for DISM: the last measure, or none while the first one runs.
            if (_mondo.AnalizzaComponenti() is { } c)
            {
                // These fields are filled only when a measure exists. If there is none yet,
                // ComponentiGb stays null, and Valuta reports the store as not measured or as
                // being measured.
                f.ComponentiGb = c.Recuperabile;
                f.ComponentiProvvisoriGb = c.Provvisorio;
                f.PuliziaConsigliata = c.Raccomandato;
            }
        }
        catch { }
        try { f.AnalisiInCorso = _mondo.AnalisiInCorso(); } catch { }
        // The facts count as read if at least one size is non-negative or a component measure
        // exists. TotaleGb is not checked. Example: every size read fails with -1 and there is no
        // DISM result, so Letti is false and Valuta only says nothing could be measured.
        f.Letti = new[] { f.IbernazioneGb, f.PagingGb, f.FileInstallazioneGb, f.DumpGb, f.WindowsOldGb, f.LiberiGb }.Any(gb => gb >= 0) || f.ComponentiGb != null;
        return f;
    }

    /// <summary>Lo spazio libero è scarso: le voci da recuperare pesano di più.</summary>
    public static bool SpazioScarso(FattiSpazioNascosto f)
        => f.TotaleGb > 0 && f.LiberiGb >= 0 && f.LiberiGb * 100 / f.TotaleGb < PercentoLiberoScarso;

    /// <summary>
    /// Formats with one decimal through Loc.Numero and adds the unit. All sizes in titles and texts
    /// use this format.
    /// </summary>
    private static string Gb(double gb) => Loc.Numero(gb, 1) + " GB";

    /// <summary>
    /// A static function of the facts alone. Example: with TotaleGb 200 and LiberiGb 15, free space
    /// is 7.5%, which is below 10. SpazioScarso is then true, and every recoverable item is raised
    /// from DaGuardare to InDifficolta.
    /// </summary>
    public static DiagnosiSpazioNascosto Valuta(FattiSpazioNascosto f)
    {
        var d = new DiagnosiSpazioNascosto { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo spazio nascosto non si è potuto misurare.", "The hidden space couldn't be measured.");
            return d;
        }
        bool scarso = SpazioScarso(f);
        // Only the recoverable items use this severity. Hibernation and paging always stay at
        // Nessuna.
        var daRecuperare = scarso ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare;

        // — l'archivio dei componenti: l'unica cosa che si pulisce da qui —
        if (f.ComponentiGb is { } comp && comp >= GbDaNominare && f.PuliziaConsigliata)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "componenti",
                Gravita = daRecuperare,
                Titolo = Loc.T("L'archivio dei componenti di Windows ha circa {0} da pulire", "The Windows component store has about {0} to clean up", Gb(comp)),
                Dettaglio = Loc.T("Sono le versioni vecchie dei file già sostituite dagli aggiornamenti: Windows stesso consiglia la pulizia. È la pulizia di Microsoft, non tocca file personali né programmi, e gli aggiornamenti restano disinstallabili.", "They're old versions of files already replaced by updates: Windows itself recommends the cleanup. It's Microsoft's own cleanup, it touches no personal files or programs, and updates can still be uninstalled."),
                RisoltoDa = "spazio.componenti",
            });

        // — Windows.old —
        if (f.WindowsOldGb > 0)
        {
            // Example: with a 10-day rollback window and a Windows.old that is 4 days old, 4 < 10,
            // so the text says 6 more days. If the window is 0 or less, or the age is negative
            // (unknown), the generic "no longer needed" text is used.
            bool inTempo = f.GiorniPerTornareIndietro > 0 && f.WindowsOldGiorni >= 0 && f.WindowsOldGiorni < f.GiorniPerTornareIndietro;
            // Any positive Windows.old size gets a signal. Below GbDaNominare its severity is
            // Nessuna, but it still counts as "propria" when the explanation is chosen.
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "windows-old",
                Gravita = f.WindowsOldGb >= GbDaNominare ? daRecuperare : GravitaGuaio.Nessuna,
                Titolo = Loc.T("Windows.old occupa {0}", "Windows.old takes {0}", Gb(f.WindowsOldGb)),
                Dettaglio = (inTempo
                        ? Loc.T("È la versione di Windows di prima dell'ultimo aggiornamento: serve per tornare indietro, ancora per {0} giorni. ", "It's the Windows version from before the last upgrade: it's used to go back, for {0} more days. ", f.GiorniPerTornareIndietro - f.WindowsOldGiorni)
                        : Loc.T("È la versione di Windows di prima dell'ultimo aggiornamento: se tutto funziona, non serve più. ", "It's the Windows version from before the last upgrade: if everything works, it's no longer needed. "))
                    + Loc.T("Si toglie con Pulizia disco di Windows («Installazioni di Windows precedenti»): la scelta resta a te.", "It's removed with Windows Disk Cleanup (“Previous Windows installation(s)”): the choice is yours."),
                RisoltoDa = "propria",
            });
        }

        // — i resti degli aggiornamenti e i dump —
        if (f.FileInstallazioneGb >= GbDaNominare)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "file-installazione",
                Gravita = daRecuperare,
                Titolo = Loc.T("I file d'installazione di un aggiornamento occupano {0}", "An upgrade's setup files take {0}", Gb(f.FileInstallazioneGb)),
                Dettaglio = Loc.T("Sono le cartelle $Windows.~BT e $Windows.~WS rimaste da un aggiornamento di Windows. Si tolgono con Pulizia disco («File temporanei di installazione di Windows»).", "They're the $Windows.~BT and $Windows.~WS folders left by a Windows upgrade. They're removed with Disk Cleanup (“Temporary Windows installation files”)."),
                RisoltoDa = "propria",
            });
        // Same 1 GB threshold as the setup files. Unmeasured sizes at -1 never reach it.
        if (f.DumpGb >= GbDaNominare)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "dump",
                Gravita = daRecuperare,
                Titolo = Loc.T("I file delle schermate blu occupano {0}", "Blue screen files take {0}", Gb(f.DumpGb)),
                Dettaglio = Loc.T("Windows li scrive quando si blocca, per capire il perché. Se le schermate blu non si ripetono, si tolgono con Pulizia disco («File di dump della memoria di errore di sistema»).", "Windows writes them when it crashes, to find out why. If the blue screens don't repeat, they're removed with Disk Cleanup (“System error memory dump files”)."),
                RisoltoDa = "propria",
            });

        // — ibernazione e paging: servono, si dicono soltanto —
        if (f.IbernazioneGb >= GbDaNominare)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "ibernazione",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Il file dell'ibernazione occupa {0}", "The hibernation file takes {0}", Gb(f.IbernazioneGb)),
                Dettaglio = Loc.T("Serve all'ibernazione e all'avvio rapido. Spegnere l'ibernazione lo toglie, ma l'avvio rapido smette di funzionare: si fa dagli Strumenti avanzati, se lo spazio serve davvero.", "It's used by hibernation and fast startup. Turning hibernation off removes it, but fast startup stops working: it's done from Advanced tools, if the space is really needed."),
                RisoltoDa = "nessuna",
            });
        // Paging, like hibernation, gets severity Nessuna and resolver "nessuna", so it can never
        // raise the overall severity.
        if (f.PagingGb >= GbDaNominare)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "paging",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Il file di paging occupa {0}", "The paging file takes {0}", Gb(f.PagingGb)),
                Dettaglio = Loc.T("È la memoria di riserva di Windows: serve, e Windows ne regola la grandezza da solo. Non si tocca da qui.", "It's Windows' backup memory: it's needed, and Windows sizes it on its own. It isn't touched from here."),
                RisoltoDa = "nessuna",
            });

        // The overall severity is the worst among the signals. With no signals it is whatever
        // Peggiore returns for an empty list.
        d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
        // Only the component-store signal leads to a suggested cure. The other recoverable items
        // are left for the user to clean up.
        if (d.Ha("componenti"))
        {
            d.CuraConsigliata = "spazio.componenti";
            d.EtichettaCura = Loc.T("Pulisci l'archivio", "Clean up the store");
        }
        // Only positive values are added, so -1 items and a null component measure add nothing.
        // Example: components null, Windows.old 8, hibernation 6.4, paging 4, the rest -1: the
        // total is 18.4 GB.
        double nascosto = new[] { f.ComponentiGb ?? 0, f.WindowsOldGb, f.FileInstallazioneGb, f.DumpGb, f.IbernazioneGb, f.PagingGb }.Where(x => x > 0).Sum();
        var p = new List<string>
        {
            Loc.T("Windows tiene per sé circa {0} che non si vedono nelle cartelle.", "Windows keeps about {0} for itself that don't show in folders.", Gb(nascosto)),
        };
        // The null case splits on AnalisiInCorso: either the figure arrives at the next check, or
        // no measure has been started.
        if (f.ComponentiGb is null)
            p.Add(f.AnalisiInCorso
                ? Loc.T("L'archivio dei componenti si sta misurando in sottofondo: il conto arriva al prossimo controllo.", "The component store is being measured in the background: the figure comes at the next check.")
                : Loc.T("L'archivio dei componenti non è ancora stato misurato.", "The component store hasn't been measured yet."));
        if (scarso) p.Add(Loc.T("Lo spazio libero sul disco di sistema è poco: conviene recuperare quello che si può.", "Free space on the system drive is low: it's worth recovering what can be."));
        // "No hidden space" is added only when nothing has a severity and no signal is resolved by
        // the user's own action. A Windows.old under 1 GB has severity Nessuna but is still
        // recoverable, so it suppresses that sentence.
        d.Spiegazione = d.Gravita == GravitaGuaio.Nessuna && !d.Segnali.Any(s => s.RisoltoDa == "propria")
            ? Loc.T("Niente spazio nascosto da recuperare.", "No hidden space to recover.") + " " + string.Join(" ", p)
            : string.Join(" ", p);
        return d;
    }

    // — la pulizia dell'archivio dei componenti —

    /// <summary>La pulizia di Microsoft dell'archivio dei componenti (DISM /StartComponentCleanup). Non si annulla.</summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Exceptions from the progress callback are swallowed, so a failing display cannot stop
        // the cleanup.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        bool inCorso = false;
        // If the check throws, the analysis is treated as not running and the cleanup proceeds.
        try { inCorso = _mondo.AnalisiInCorso(); } catch { }
        if (inCorso)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Pulizia non avviata: Windows sta ancora misurando l'archivio dei componenti. Riprova fra qualche minuto.", "Cleanup not started: Windows is still measuring the component store. Try again in a few minutes.");
            return Finisci(e);
        }
        // -1 means unknown. The free-space change is reported only when both the before and after
        // reads succeeded.
        double liberiPrima = -1;
        try { liberiPrima = _mondo.DiscoDiSistema().Liberi; } catch { }

        Passo(Loc.T("Pulizia dell'archivio dei componenti (può durare parecchi minuti)…", "Cleaning up the component store (it can take many minutes)…"));
        EsitoComando esito;
        // An exception becomes a not-started result with code -1, so it follows the same failure
        // path as a command that ran and failed.
        try { esito = _mondo.PulisciComponenti(t => Passo(t)); }
        catch (Exception ex) { esito = new EsitoComando { Codice = -1, Avviato = false, Uscita = ex.Message }; }

        double liberiDopo = -1;
        try { liberiDopo = _mondo.DiscoDiSistema().Liberi; } catch { }
        e.Riuscita = esito.Ok;
        // Both branches set Testo. The failure text depends on whether the command is still
        // working past its allowed time.
        if (esito.Ok)
        {
            e.PassiFatti.Add(Loc.T("archivio dei componenti pulito", "component store cleaned up"));
            e.Testo = Loc.T("Fatto: la pulizia di Microsoft dell'archivio dei componenti è finita.", "Done: Microsoft's component store cleanup has finished.")
                + (liberiPrima >= 0 && liberiDopo >= 0
                    ? " " + Loc.T("Spazio libero sul disco di sistema: da {0} a {1}.", "Free space on the system drive: from {0} to {1}.", Gb(liberiPrima), Gb(liberiDopo))
                    : "")
                + " " + Loc.T("Non si annulla: le versioni vecchie tolte non servivano più.", "It can't be undone: the old versions removed were no longer needed.");
        }
        else
            e.Testo = esito.AncoraAlLavoro
                ? Loc.T("La pulizia non ha finito nel tempo previsto e sta ancora lavorando da sola: meglio non spegnere il computer finché non finisce.", "The cleanup didn't finish in the expected time and is still working on its own: better not to turn the computer off until it finishes.")
                : Loc.T("La pulizia non è riuscita ({0}). Niente è stato toccato.", "The cleanup failed ({0}). Nothing was touched.", esito.Motivo("dottore-spazio-nascosto", "pulizia dei componenti"));
        // Both the refused start and the finished run leave through Finisci.
        return Finisci(e);
    }

    /// <summary>
    /// Records the outcome for UltimaRiparazione and logs its text whenever Riuscita is false,
    /// including a refused start.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-spazio-nascosto", e.Testo);
        return e;
    }
}
