using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Sa riparare la stampa guardando davvero la stampante e la coda.
/// </summary>
/// <remarks>
/// <para>
/// I documenti della coda non vengono cancellati: vengono <b>messi da parte e conservati</b>, e si
/// possono rimettere in coda da “Cosa è cambiato”.
/// </para>
/// <para>
/// Quello che controlla e, dove si può, ripara:
/// </para>
/// <list type="bullet">
///   <item><description>la <b>Coda di stampa disattivata o ferma</b>: se è disattivata va riattivata
///   per prima cosa, e solo dopo si ripara.</description></item>
///   <item><description>i <b>documenti bloccati</b> e i file rimasti nella cartella della coda.</description></item>
///   <item><description>le <b>stampanti “non in linea”</b>: l'interruttore di Windows che tiene fermi i
///   documenti anche con la stampante accesa.</description></item>
///   <item><description>le <b>stampanti in pausa</b> con documenti che aspettano.</description></item>
///   <item><description>le stampanti di rete che non rispondono e la stampante predefinita mancante.</description></item>
/// </list>
/// </remarks>
public sealed class DottoreStampa
{
    /// <summary>Le voci di riparazione di questo dottore, per riconoscerle nel registro e nel ripristino.</summary>
    public const string RipristinoCoda    = "stampa-coda";
    public const string RipristinoOffline = "stampa-offline";
    public const string RipristinoPausa   = "stampa-pausa";

    /// <summary>Minuti oltre i quali un documento fermo in coda conta come bloccato.</summary>
    public const int MinutiPerDireBloccata = 30;

    private readonly IServiziDiWindows _windows;
    private readonly IMondoStampa _mondo;
    private readonly CuraServizi _cure;
    private readonly RegistroCure _registro;
    private readonly string _cartellaRipristini;

    public DottoreStampa(IServiziDiWindows windows, IMondoStampa mondo, CuraServizi cure, RegistroCure registro)
        : this(windows, mondo, cure, registro, CureDati.Percorso("ripristini")) { }

    public DottoreStampa(IServiziDiWindows windows, IMondoStampa mondo, CuraServizi cure,
        RegistroCure registro, string cartellaRipristini)
    {
        _windows = windows;
        _mondo = mondo;
        _cure = cure;
        _registro = registro;
        _cartellaRipristini = cartellaRipristini;
        // The same Annulla handles all three keys; it tells them apart by voce.Ripristino.
        cure.Annullatori[RipristinoCoda] = Annulla;
        cure.Annullatori[RipristinoOffline] = Annulla;
        cure.Annullatori[RipristinoPausa] = Annulla;
    }

    /// <summary>L'ultima riparazione eseguita, leggibile dall'interfaccia.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    /// <summary>
    /// Legge lo stato e lo interpreta, <b>senza toccare niente</b>. Pochi secondi.
    /// </summary>
    public DiagnosiStampa Rileva()
    {
        FattiStampa fatti;
        try
        {
            fatti = LeggiFatti();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-stampa", "lettura non riuscita: " + ex.Message);
            // A failed reading still produces a diagnosis, marked as unread, so the interface
            // always gets a result.
            fatti = new FattiStampa { Letti = false };
        }

        var diagnosi = Valuta(fatti);
        StoriaDeiServizi.Arricchisci(diagnosi, _windows);
        return diagnosi;
    }

    public FattiStampa LeggiFatti()
    {
        var fatti = new FattiStampa();

        // A spooler that can't be read counts as missing, so the checks that need Esiste are
        // skipped instead of failing the whole reading.
        try { fatti.Servizi["Spooler"] = _windows.Leggi("Spooler"); }
        catch { fatti.Servizi["Spooler"] = new InfoServizio { Nome = "Spooler", Esiste = false }; }

        // If the printer list can't be read, FattiStampa's default list stays in place and the
        // reading goes on with the queue folder.
        try { fatti.Stampanti = _mondo.Stampanti(); }
        catch (Exception ex) { Log.Warn("dottore-stampa", "stampanti: " + ex.Message); }

        // Solo le stampanti con un indirizzo di rete si provano a raggiungere. In parallelo, così
        // la lettura non si allunga.
        Parallel.ForEach(fatti.Stampanti.Where(x => x.Indirizzo.Length > 0).ToList(),
            new ParallelOptions { MaxDegreeOfParallelism = 8 },
            s => { try { s.Raggiungibile = _mondo.Ping(s.Indirizzo); } catch { } });

        try { fatti.FileInCoda = _mondo.FileDellaCoda().Count; }
        catch (Exception ex) { Log.Warn("dottore-stampa", "cartella coda: " + ex.Message); }

        return fatti;
    }

    /// <summary>Valuta i fatti e ne ricava segnali, cura e frase. Pura: la prova la gira senza stampanti.</summary>
    public static DiagnosiStampa Valuta(FattiStampa f)
    {
        DiagnosiStampa d = new() { Fatti = f, Letta = f.Letti };
        // Without facts, no signal is made: the diagnosis only says the state couldn't be read,
        // with no severity or cure.
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo stato della stampa non si è potuto leggere.",
                                  "The print state couldn't be read.");
            return d;
        }

        List<SegnaleGuaio> segnali = d.Segnali;

        // ── 1. La Coda di stampa ferma davvero ────────────────────────────────────────────────
        // Se è ferma, nessuna stampante compare e niente si stampa.
        if (f.Servizi.TryGetValue("Spooler", out InfoServizio? sp) && sp.Esiste)
        {
            if (sp.Avvio == TipoAvvio.Disabilitato)
            {
                // Prima di tutto: va riattivata. Un servizio disattivato non riparte, e senza
                // riattivarlo la riparazione non serve.
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-disattivato:Spooler",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("La Coda di stampa è disattivata", "The Print Spooler is disabled"),
                    Dettaglio = Loc.T("È il servizio che manda i documenti alle stampanti. Se è disattivato, non può partire nemmeno quando serve: prima va riattivato, poi si ripara.",
                                      "It's the service that sends documents to the printers. While it's disabled, it can't start even when needed: first re-enable it, then repair."),
                    RisoltoDa = "riattiva",
                });
                d.ServeRiattivare = true;
                d.ServizioDaRiattivare = "Spooler";
            }
            else if (sp.Stato == StatoServizio.Fermo)
            {
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-fermo:Spooler",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("La Coda di stampa è ferma", "The Print Spooler is stopped"),
                    Dettaglio = Loc.T("È il servizio che manda i documenti alle stampanti: se è ferma, nessuna stampante compare e niente si stampa. La riparazione la fa ripartire.",
                                      "It's the service that sends documents to the printers: when it's stopped, no printer shows and nothing prints. The repair starts it again."),
                    RisoltoDa = "ripara",
                });
            }
        }

        // ── 2. Documenti che non passano ──────────────────────────────────────────────────────
        // Si guardano solo le stampanti presenti e non in pausa. I documenti in errore bloccano la
        // coda a qualunque età; quelli fermi senza errore solo se il più vecchio aspetta da
        // almeno MinutiPerDireBloccata minuti. Quelli che aspettano la stampante sono normali.
        var raggiungibili = f.Stampanti.Where(x => x.Presente && x.InPausa != true).ToList();
        int bloccati = raggiungibili.Sum(DottoreStampa.Bloccati);
        int inErrore = raggiungibili.Sum(x => x.LavoriInErrore);
        // DefaultIfEmpty(0) keeps Max from throwing when no printer has stuck jobs, so the age is
        // 0 and the age rule alone never marks the queue as stuck.
        int piuVecchio = raggiungibili.Where(x => Bloccati(x) > 0)
            .Select(x => x.LavoroPiuVecchioMinuti).DefaultIfEmpty(0).Max();
        // Jobs in error make the queue count as stuck at any age; jobs stuck without an error do
        // so only if the oldest among the printers that have them has waited at least
        // MinutiPerDireBloccata. Example: 3 stuck, oldest at 29 minutes, no errors: not stuck; at
        // 30 it is.
        bool bloccata = inErrore > 0 || (bloccati > 0 && piuVecchio >= MinutiPerDireBloccata);
        // Jobs on printers that aren't present and aren't virtual or paused count as waiting,
        // added to the waiting jobs of the reachable ones. Virtual printers are left out so a PDF
        // printer's queue doesn't show up as a printer to wait for.
        int inAttesa = f.Stampanti.Where(x => !x.Presente && !x.Virtuale && x.InPausa != true).Sum(x => x.Lavori)
                     + raggiungibili.Sum(x => x.LavoriCheAspettano);
        // This counts the jobs on every printer, paused and absent ones included, so the orphan
        // check below only fires when Windows lists no job anywhere.
        int lavoriTotali = f.Stampanti.Sum(x => x.Lavori);

        if (bloccata)
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "coda-bloccata",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = inErrore > 0
                    ? Loc.N(inErrore,
                        "1 documento in errore nella coda", "{0} documenti in errore nella coda",
                        "1 document in error in the queue", "{0} documents in error in the queue")
                    : Loc.N(bloccati,
                        "1 documento fermo in coda da {1}", "{0} documenti fermi in coda da {1}",
                        "1 document stuck in the queue for {1}", "{0} documents stuck in the queue for {1}",
                        DurataInParole.Minuti(piuVecchio)),
                Dettaglio = Loc.T("Un documento che non passa tiene fermi tutti quelli dopo. La riparazione ferma la coda, mette da parte i documenti (non li cancella: si possono ripristinare da “Cosa è cambiato”) e la fa ripartire. I documenti vanno poi rimandati in stampa.",
                                  "A document that doesn't go through holds all the ones after it. The repair stops the queue, sets the documents aside (not deleted: they can be restored from “What changed”) and starts it again. The documents then need printing again."),
                RisoltoDa = "ripara|stampa.svuota-coda",
            });
        }

        // I documenti che aspettano che la stampante sia pronta ci sono e non devono spaventare.
        if (inAttesa > 0)
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "lavori-in-attesa",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.N(inAttesa,
                    "1 documento aspetta la stampante", "{0} documenti aspettano la stampante",
                    "1 document is waiting for the printer", "{0} documents are waiting for the printer"),
                Dettaglio = Loc.T("La stampante è spenta, non in linea, senza carta o non risponde: il computer è OK e il documento parte quando la stampante è pronta.",
                                  "The printer is off, offline, out of paper or not answering: the computer is OK and the document goes when the printer is ready."),
                RisoltoDa = "nessuna",
            });
        }
        // Orfani: file nella cartella della coda mentre Windows non conta nessun documento. Si
        // segnalano solo con la Coda in esecuzione (o se il suo stato non si conosce).
        else if (lavoriTotali == 0 && f.FileInCoda > 0 && (sp is null || sp.Stato == StatoServizio.InEsecuzione))
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "file-orfani",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.N(f.FileInCoda,
                    "1 file rimasto nella cartella della coda", "{0} file rimasti nella cartella della coda",
                    "1 file left in the queue folder", "{0} files left in the queue folder"),
                Dettaglio = Loc.T("Windows non li conta più come documenti, ma restano lì: residui di stampe non completate. La riparazione li mette da parte.",
                                  "Windows no longer counts them as documents, but they stay there: leftovers of prints that didn't complete. The repair sets them aside."),
                RisoltoDa = "ripara|stampa.svuota-coda",
            });
        }

        // ── 3. “Non in linea” tenuta dall'utente, ma nascosta ─────────────────────────────────
        foreach (var p in f.Stampanti.Where(x => x.TenutaOffline && !x.Virtuale))
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "stampante-offline:" + p.Nome,
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("{0} è tenuta “non in linea” da Windows", "{0} is kept “offline” by Windows", p.Nome),
                Dettaglio = Loc.T("È acceso “Usa stampante offline”: i documenti si accodano e non partono, anche con la stampante accesa. La riparazione lo spegne; si può ripristinare da “Cosa è cambiato”.",
                                  "“Use Printer Offline” is on: documents queue up and don't go, even with the printer on. The repair turns it off; it can be restored from “What changed”."),
                RisoltoDa = "ripara",
            });
        }

        // ── 4. Stampante in pausa ─────────────────────────────────────────────────────────────
        // Con documenti che aspettano è colpa della pausa, e c'è la sua cura (“Riprendi”). Senza
        // documenti è una scelta di chi usa la stampante: il segnale resta solo informativo.
        foreach (var p in f.Stampanti.Where(x => x.InPausa == true))
        {
            // Only the printer's own jobs decide whether the pause matters: with none, the signal
            // has severity Nessuna and is stored as the user's choice.
            bool conLavori = p.Lavori > 0;
            segnali.Add(new SegnaleGuaio
            {
                Codice = "stampante-in-pausa:" + p.Nome,
                Gravita = conLavori ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
                Titolo = conLavori
                    ? Loc.N(p.Lavori,
                        "{1} è in pausa: 1 documento aspetta", "{1} è in pausa: {0} documenti aspettano",
                        "{1} is paused: 1 document is waiting", "{1} is paused: {0} documents are waiting", p.Nome)
                    : Loc.T("{0} è in pausa", "{0} is paused", p.Nome),
                Dettaglio = conLavori
                    ? Loc.T("Windows non le manda niente finché resta in pausa. “Riprendi” la fa ripartire; si può rimettere in pausa da “Cosa è cambiato”.",
                            "Windows sends it nothing while it stays paused. “Resume” starts it again; it can be paused again from “What changed”.")
                    : Loc.T("Nessun documento aspetta: quando servirà, si riprende dalle impostazioni delle stampanti.",
                            "No document is waiting: when needed, it's resumed from the printer settings."),
                Scelta = conLavori ? "" : Loc.T("la stampante è stata messa in pausa e non ha documenti in attesa",
                                                "the printer was paused and has no documents waiting"),
                RisoltoDa = conLavori ? "stampa.riprendi" : "nessuna",
            });
        }

        // ── 5. Stampante che non risponde in rete ─────────────────────────────────────────────
        foreach (var p in f.Stampanti.Where(x => x.Raggiungibile == false))
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "stampante-non-risponde:" + p.Nome,
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("{0} non risponde in rete ({1})", "{0} doesn't answer on the network ({1})", p.Nome, p.Indirizzo),
                Dettaglio = Loc.T("Il computer è OK: è la stampante che non risponde al suo indirizzo. Spenta, in risparmio energetico, scollegata dal Wi-Fi o con un indirizzo cambiato. Non si ripara da qui: controlla la stampante.",
                                  "The computer is OK: it's the printer that doesn't answer at its address. It may be off, in power-saving mode, disconnected from the Wi-Fi, or on a new address. It isn't fixed from here: check the printer."),
                RisoltoDa = "nessuna",
            });
        }

        // ── 6. Nessuna stampante predefinita ──────────────────────────────────────────────────
        // Solo se c'è almeno una stampante: senza stampanti non c'è niente da predefinire, e il
        // segnale sarebbe un falso positivo — un PC che una stampante non l'ha mai avuta.
        if (f.Stampanti.Count > 0 && f.Stampanti.All(x => !x.Predefinita))
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "nessuna-predefinita",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Nessuna stampante predefinita", "No default printer"),
                Dettaglio = Loc.T("I programmi mandano le stampe alla predefinita: senza, chiedono ogni volta o non stampano. Si sceglie dalle impostazioni delle stampanti.",
                                  "Programs send prints to the default one: without it, they ask each time or don't print. It's chosen from the printer settings."),
                RisoltoDa = "stampa.impostazioni",
            });
        }

        // The overall severity is the worst of the signals, worked out before the recommended
        // cure, which never changes it.
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);

        // Un servizio disattivato va riattivato per primo: finché non lo è, nessuna cura si consiglia.
        if (!d.ServeRiattivare)
        {
            // Order of priority for the recommended cure: clear the queue, then resume, then
            // choose a default. The first match wins, so a paused printer is not offered while the
            // queue is stuck.
            if (d.Ha("coda-bloccata") || d.Ha("file-orfani"))
            {
                d.CuraConsigliata = "stampa.svuota-coda";
                d.EtichettaCura = Loc.T("Svuota la coda di stampa", "Clear the print queue");
            }
            else if (!d.ServeRiattivare && d.Segnali.Any(x => x.Codice.StartsWith("stampante-in-pausa:", StringComparison.Ordinal)
                                                     && x.Gravita != GravitaGuaio.Nessuna))
            {
                d.CuraConsigliata = "stampa.riprendi";
                d.EtichettaCura = Loc.T("Riprendi la stampante", "Resume the printer");
            }
            else if (!d.ServeRiattivare && d.Ha("nessuna-predefinita"))
            {
                d.CuraConsigliata = "stampa.impostazioni";
                d.EtichettaCura = Loc.T("Scegli la stampante predefinita", "Choose the default printer");
            }
        }

        d.Spiegazione = Spiega(d);
        return d;
    }

    private static string Spiega(DiagnosiStampa d)
    {
        FattiStampa f = d.Fatti;
        if (d.Gravita == GravitaGuaio.Nessuna)
        {
            // Counts the physical printers only: with printers installed but all virtual, the text
            // says so instead of reporting printers ready.
            int sulCosaConta = f.Stampanti.Count(x => !x.Virtuale);
            // This is checked before the virtual count, so zero printers gets its own sentence
            // rather than the "all virtual" one.
            if (f.Stampanti.Count == 0)
                return Loc.T("Nessuna stampante installata: niente da controllare. La Coda di stampa è OK.",
                             "No printer installed: nothing to check. The Print Spooler is OK.");
            return sulCosaConta == 0
                ? Loc.T("La stampa è OK: Coda di stampa in esecuzione, nessun documento fermo. Le stampanti presenti sono virtuali (PDF e simili).",
                        "Printing is OK: Print Spooler running, no stuck document. The printers present are virtual (PDF and the like).")
                : Loc.N(f.Stampanti.Count,
                    "La stampa è nella norma: Coda di stampa in esecuzione, nessun documento fermo, 1 stampante pronta.",
                    "La stampa è nella norma: Coda di stampa in esecuzione, nessun documento fermo, {0} stampanti pronte.",
                    "Printing is normal: Print Spooler running, no stuck document, 1 printer ready.",
                    "Printing is normal: Print Spooler running, no stuck document, {0} printers ready.");
        }

        List<string> testo = new();
        testo.Add(d.InDifficolta
            ? Loc.T("La stampa è da sistemare.", "Printing needs fixing.")
            : Loc.T("La stampa funziona, ma c'è qualcosa da controllare.", "Printing works, but there is something to check."));
        if (d.ServeRiattivare)
        {
            testo.Add(Loc.T("Prima di tutto va riattivata la Coda di stampa: finché non può partire, nessuna riparazione serve.",
                            "First of all the Print Spooler must be re-enabled: as long as it can't start, no repair helps."));
        }
        else if (d.Segnali.All(x => x.Codice.StartsWith("stampante-non-risponde", StringComparison.Ordinal)))
        {
            testo.Add(Loc.T("Non è il computer: è la stampante che non risponde. Controlla che la stampante sia accesa, collegata alla stessa rete e con il solito indirizzo.",
                            "It isn't the computer: it's the printer that doesn't answer. Check it: on, on the same network, with its usual address."));
        }
        else if (d.InDifficolta)
        {
            testo.Add(Loc.T("La riparazione ferma la Coda di stampa, mette da parte i documenti bloccati (non li cancella), rimette in linea la stampante e fa ripartire il servizio. Tutto si può annullare da “Cosa è cambiato”. Pochi secondi.",
                            "The repair stops the Print Spooler, sets the stuck documents aside (not deleted), puts the printer back online and starts the service again. Everything can be undone from “What changed”. A few seconds."));
        }
        else if (d.CuraConsigliata == "stampa.riprendi")
        {
            testo.Add(Loc.T("Una stampante è in pausa con documenti che aspettano: “Riprendi” la fa ripartire, senza toccare la coda.",
                            "A printer is paused with documents waiting: “Resume” starts it again, without touching the queue."));
        }
        else
        {
            testo.Add(Loc.T("Non serve riparare adesso.", "No need to repair now."));
        }
        return string.Join(" ", testo);
    }

    /// <summary>Ripara la stampa: Coda di stampa, documenti bloccati e stampanti “non in linea”.</summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null) => Ripara(avanzamento, soloCoda: false);

    /// <summary>La variante “svuota coda” del pulsante di cura: tocca la Coda, non le stampanti.</summary>
    /// <remarks>
    /// I documenti vengono messi da parte invece che cancellati.
    /// </remarks>
    public EsitoRiparazioneGuaio MettiDaParteLaCoda(Action<string>? avanzamento = null) => Ripara(avanzamento, soloCoda: true);

    /// <summary>
    /// Riprende le stampanti in pausa e basta: niente Coda fermata né spostamento di documenti.
    /// La ripresa resta nel registro.
    /// </summary>
    public EsitoRiparazioneGuaio Riprendi(Action<string>? avanzamento = null)
    {
        // A progress callback that throws is swallowed so the interface can never stop a repair
        // halfway.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        EsitoRiparazioneGuaio r = new();
        var prima = Rileva();
        var stampanti = StampantiDaRiprendere(prima.Fatti);
        // Nothing is resumed if the state couldn't be read or no paused printer has waiting jobs;
        // paused printers with no jobs are left as the user chose.
        if (!prima.Letta || stampanti.Count == 0)
        {
            r.NonAvviata = true;
            r.Testo = Loc.T("Riparazione non avviata: nessuna stampante è in pausa con documenti che aspettano.",
                            "Repair not started: no printer is paused with documents waiting.");
            return Finisci(r);
        }
        List<VoceCura> voci = new();
        foreach (StampanteLetta p in stampanti)
        {
            Passo(Loc.T("Ripresa di {0}…", "Resuming {0}…", p.Nome));
            // The resume goes into the log only when ImpostaPausa reports success, so undo never
            // pauses a printer that wasn't resumed.
            if (_mondo.ImpostaPausa(p.Nome, false))
                Registra(voci, "stampa.riprendi",
                    Loc.T("Stampa: {0} ripresa (era in pausa)", "Printing: {0} resumed (it was paused)", p.Nome),
                    RipristinoPausa, new() { ["stampante"] = p.Nome });
        }
        _mondo.Aspetta(1000);
        Passo(Loc.T("Nuova lettura della stampa…", "Reading the print state again…"));
        var dopo = Rileva();
        foreach (StampanteLetta p in stampanti)
        {
            // Checked against a new reading, not the call's result: null means the printer is gone
            // or unreadable, and that counts as a failure, not a success.
            bool? pausaDopo = EsitoDellaPausa(dopo, p.Nome);
            if (pausaDopo == false) r.PassiFatti.Add(Loc.T("{0} ripresa", "{0} resumed", p.Nome));
            else if (pausaDopo == true) r.PassiNonRiusciti.Add(Loc.T("{0} ancora in pausa", "{0} still paused", p.Nome));
            else r.PassiNonRiusciti.Add(Loc.T("{0}: lo stato non si è potuto rileggere", "{0}: the state couldn't be read again", p.Nome));
        }
        // Success needs at least one confirmed resume, so an empty result never counts as a
        // success.
        r.Riuscita = r.PassiNonRiusciti.Count == 0 && r.PassiFatti.Count > 0;
        r.Voce = voci.LastOrDefault();
        r.Testo = Racconta(r, dopo, 0);
        // Every entry written in this run gets the same final text, including the new reading.
        foreach (VoceCura v in voci) v.Esito = r.Testo;
        return Finisci(r);
    }

    /// <summary>
    /// Le stampanti da riprendere a colpo d'occhio: in pausa <b>e</b> con documenti che aspettano.
    /// Le altre in pausa restano come sono — metterle attive di forza sarebbe sostituire una scelta
    /// fatta da chi usa la stampante con una decisione di BraleTra.
    /// </summary>
    public static List<StampanteLetta> StampantiDaRiprendere(FattiStampa? f) =>
        (f?.Stampanti ?? new()).Where(x => x.InPausa == true && x.Lavori > 0).ToList();

    /// <summary>Se la stampante risulta ancora in pausa dopo la ripresa (<c>null</c> se non si sa).</summary>
    public static bool? EsitoDellaPausa(DiagnosiStampa? dopo, string stampante) =>
        dopo is not { Letta: true } ? (bool?)null
            : dopo.Fatti.Stampanti.FirstOrDefault(x => string.Equals(x.Nome, stampante, StringComparison.OrdinalIgnoreCase))?.InPausa;

    private EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento, bool soloCoda)
    {
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }

        EsitoRiparazioneGuaio r = new();
        var prima = Rileva();
        InfoServizio sp = _windows.Leggi("Spooler");

        // A spooler on the list of services BraleTra doesn't touch stops the repair before
        // anything else, and before the disabled check, so nothing is registered or moved.
        if (sp.Esiste && CuraServizi.InListaNera(sp))
        {
            r.NonAvviata = true;
            r.Testo = Loc.T("Riparazione non avviata: la Coda di stampa è fra i servizi che BraleTra non tocca.",
                            "Repair not started: the Print Spooler is among the services BraleTra doesn't touch.");
            return Finisci(r);
        }
        // Uses the diagnosis read above: with the service disabled, stopping and restarting it
        // would fail, so nothing is attempted.
        if (prima.ServeRiattivare)
        {
            r.NonAvviata = true;
            r.Testo = Loc.T("Riparazione non avviata: la Coda di stampa è disattivata e non ripartirebbe. Prima va riattivata (pulsante “Riattiva”).",
                            "Repair not started: the Print Spooler is disabled and wouldn't start again. It must be re-enabled first (“Re-enable” button).");
            return Finisci(r);
        }

        List<VoceCura> voci = new();

        // ── 1. La Coda di stampa si ferma, i documenti si mettono da parte, e riparte ─────────
        // I documenti si spostano solo se richiesto (“svuota coda”) o se la diagnosi ha visto la
        // coda bloccata o file rimasti nella cartella; altrimenti la Coda si riavvia soltanto.
        bool bloccata = soloCoda || prima.Ha("coda-bloccata") || prima.Ha("file-orfani");
        // Cartella con tanto di data: un'altra coda svuotata non si rimescola con questa.
        string cartella = Path.Combine(_cartellaRipristini, "stampa-" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
        int spostati = 0;
        Passo(bloccata
            ? Loc.T("Arresto della Coda di stampa e spostamento dei documenti…", "Stopping the Print Spooler and setting the documents aside…")
            : Loc.T("Riavvio della Coda di stampa…", "Restarting the Print Spooler…"));
        // The move runs inside FermaLavoraRiavvia so the files are moved with the service stopped.
        // A failure is logged and returns false instead of throwing, and the service is still
        // restarted.
        var esitoSp = _cure.FermaLavoraRiavvia("Spooler", bloccata ? () =>
        {
            try { spostati = _mondo.MettiDaParteLaCoda(cartella); return true; }
            catch (Exception ex) { Log.Warn("dottore-stampa", "coda: " + ex.Message); return false; }
        } : (Func<bool>?)null);
        // The final period is trimmed so the text can be joined into the list that Racconta closes
        // with its own period.
        Segna(r, esitoSp.Riuscita, esitoSp.Testo.TrimEnd('.'));
        if (bloccata)
        {
            // The undo entry is written only when at least one document was moved, since an undo
            // with an empty folder would have nothing to put back.
            if (spostati > 0)
            {
                r.PassiFatti.Add(Loc.N(spostati,
                    "1 documento messo da parte in {1}", "{0} documenti messi da parte in {1}",
                    "1 document set aside in {1}", "{0} documents set aside in {1}", cartella));
                Registra(voci, soloCoda ? "stampa.svuota-coda" : "stampa.ripara",
                    Loc.N(spostati, "Stampa: 1 documento della coda messo da parte (non cancellato)",
                        "Stampa: {0} documenti della coda messi da parte (non cancellati)",
                        "Printing: 1 queued document set aside (not deleted)",
                        "Printing: {0} queued documents set aside (not deleted)"),
                    RipristinoCoda, new() { ["cartella"] = cartella, ["quanti"] = spostati.ToString() });
            }
            else if (esitoSp.Riuscita) r.PassiFatti.Add(Loc.T("nessun documento da mettere da parte",
                                                              "no document to set aside"));
        }

        // ── 2. Stampanti “non in linea” ───────────────────────────────────────────────────────
        if (!soloCoda) foreach (StampanteLetta p in prima.Fatti.Stampanti.Where(x => x.TenutaOffline && !x.Virtuale))
        {
            Passo(Loc.T("Rimessa in linea di {0}…", "Putting {0} back online…", p.Nome));
            bool acceso = _mondo.ImpostaOffline(p.Nome, false);
            Segna(r, acceso, acceso ? Loc.T("{0} rimessa in linea", "{0} put back online", p.Nome)
                                    : Loc.T("{0} non rimessa in linea", "{0} not put back online", p.Nome));
            if (acceso)
                Registra(voci, "stampa.ripara",
                    Loc.T("Stampa: {0} rimessa in linea (era attivo “Usa stampante offline”)",
                        "Printing: {0} put back online (“Use Printer Offline” was on)", p.Nome),
                    RipristinoOffline, new() { ["stampante"] = p.Nome });
        }
        // Gives the spooler and the printers time to settle before reading again; reading at once
        // could still show the old state.
        _mondo.Aspetta(2000);
        Passo(Loc.T("Nuova lettura della stampa…", "Reading the print state again…"));
        var dopo = Rileva();
        // “Svuota coda” riesce se non resta nessun documento in coda; la riparazione piena se non
        // resta niente in difficoltà, a parte le stampanti che non rispondono in rete.
        r.Riuscita = r.PassiNonRiusciti.Count == 0
            && (soloCoda
                ? dopo.Fatti.Stampanti.Sum(x => x.Lavori) == 0
                : !dopo.Segnali.Any(x => x.Gravita == GravitaGuaio.InDifficolta && !x.Codice.StartsWith("stampante-non-risponde", StringComparison.Ordinal)));
        r.Voce = voci.LastOrDefault();
        r.Testo = Racconta(r, dopo, spostati);
        foreach (VoceCura v in voci) v.Esito = r.Testo;
        return Finisci(r);
    }

    private void Registra(List<VoceCura> voci, string chiave, string cosa, string ripristino, Dictionary<string, string> dati)
    {
        try
        {
            // A missing log or a failed write doesn't stop the repair: the step stays done, but
            // without an undo entry.
            VoceCura? v = _registro?.Registra(new VoceCura
            {
                Chiave = chiave, Cosa = cosa, Ripristino = ripristino, Dati = dati, Riuscita = true,
            });
            if (v is not null) voci.Add(v);
        }
        catch (Exception ex) { Log.Warn("dottore-stampa", "registro: " + ex.Message); }
    }

    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        if (ok) e.PassiFatti.Add(cosa);
        else e.PassiNonRiusciti.Add(cosa);
    }

    public static string Racconta(EsitoRiparazioneGuaio e, DiagnosiStampa dopo, int spostati)
    {
        List<string> parti = new();
        if (e.PassiFatti.Count > 0) parti.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) parti.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));
        // Without a new reading, the result is said to be unconfirmed instead of reporting the old
        // state as current.
        if (dopo.Letta)
        {
            int lavori = dopo.Fatti.Stampanti.Sum(x => x.Lavori);
            InfoServizio? sp = dopo.Fatti.Servizi.TryGetValue("Spooler", out InfoServizio? s) ? s : null;
            // Any spooler state other than running, including unknown, is reported as stopped.
            parti.Add(Loc.T("Riletto: Coda di stampa {0}, {1}.", "Checked again: Print Spooler {0}, {1}.",
                sp?.Stato == StatoServizio.InEsecuzione ? Loc.T("in esecuzione", "running") : Loc.T("ferma", "stopped"),
                lavori == 0 ? Loc.T("nessun documento in coda", "no document queued")
                            : Loc.N(lavori, "1 documento in coda", "{0} documenti in coda", "1 document queued", "{0} documents queued")));
            string resta = ElencoDiFrasi.Unisci(dopo.Segnali.Where(s => s.Gravita == GravitaGuaio.InDifficolta).Select(s => s.Titolo));
            if (resta.Length > 0) parti.Add(Loc.T("Resta: {0}.", "Remaining: {0}.", resta));
        }
        else parti.Add(Loc.T("La rilettura non è riuscita: l'esito non si può confermare.",
                             "Re-checking failed: the result can't be confirmed."));
        if (spostati > 0)
            parti.Add(Loc.T("I documenti messi da parte vanno rimandati in stampa; da “Cosa è cambiato” si possono rimettere in coda com'erano.",
                            "The documents set aside need printing again; from “What changed” they can be put back in the queue as they were."));
        return string.Join(" ", parti);
    }

    /// <summary>Il ripristino delle tre chiavi di questo dottore.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // A null entry, or one that can't be undone, is refused before any key is looked at.
        if (voce is null || !voce.Annullabile)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        if (voce.Ripristino == RipristinoCoda)
        {
            string cartella = voce.Dati.TryGetValue("cartella", out string? c) ? c : "";
            // A missing or empty folder path is reported, not refused, so the entry stays in the
            // log.
            if (cartella.Length == 0 || !Directory.Exists(cartella))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La cartella con i documenti messi da parte non c'è più: niente da ripristinare.",
                                                                       "The folder with the documents set aside is no longer there: nothing to restore.") };
            int rimessi = 0;
            // La Coda va fermata anche qui: i file si ricopiano a servizio fermo, poi riparte.
            var esito = _cure.FermaLavoraRiavvia("Spooler", () =>
            {
                try { rimessi = _mondo.RimettiLaCoda(cartella); return true; }
                catch (Exception ex) { Log.Warn("dottore-stampa", "rimetti coda: " + ex.Message); return false; }
            });
            // The undo counts only if at least one document went back, so the entry isn't marked
            // undone for an empty folder.
            bool ok = esito.Riuscita && rimessi > 0;
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura { Riuscita = ok,
                Testo = ok ? Loc.N(rimessi,
                    "1 documento rimesso in coda; {1}", "{0} documenti rimessi in coda; {1}",
                    "1 document put back in the queue; {1}", "{0} documents put back in the queue; {1}", esito.Testo)
                           : Loc.T("Documenti non ripristinati del tutto (rimessi in coda {0} di quelli messi da parte). {1}",
                                   "Documents not fully restored ({0} of those set aside were put back in the queue). {1}", rimessi, esito.Testo) };
        }
        if (voce.Ripristino == RipristinoOffline)
        {
            string stampante = voce.Dati.TryGetValue("stampante", out string? s) ? s : "";
            // An empty printer name isn't sent to ImpostaOffline and counts as a failure.
            bool ok = stampante.Length > 0 && _mondo.ImpostaOffline(stampante, true);
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura { Riuscita = ok,
                Testo = ok ? Loc.T("{0} rimessa “non in linea”, com'era prima.", "{0} put back “offline”, as it was before.", stampante)
                           : Loc.T("{0}: non si è potuto rimettere “non in linea”.", "{0}: couldn't be put back “offline”.", stampante) };
        }
        if (voce.Ripristino == RipristinoPausa)
        {
            // Si rilegge lo stato attuale: una stampante sparita o illeggibile non si rimette in
            // pausa, e una già in pausa non si tocca.
            string stampante = voce.Dati.TryGetValue("stampante", out string? s) ? s : "";
            // No name, or a failed reading, gives null and the undo is refused instead of acting
            // without knowing the state.
            bool? inPausaOra = stampante.Length == 0 ? null : EsitoDellaPausa(Rileva(), stampante);
            if (inPausaOra is null)
                return new EsitoCura { Rifiutata = true, Riuscita = false,
                    Testo = Loc.T("{0}: la stampante non c'è più o non si è potuta leggere, niente da rimettere in pausa.",
                                  "{0}: the printer is no longer there or couldn't be read, nothing to pause again.", stampante) };
            // Already paused: it is marked undone without touching the printer, since the goal
            // state is already there.
            if (inPausaOra == true)
            {
                _registro?.SegnaAnnullata(voce.Id);
                return new EsitoCura { Riuscita = true,
                    Testo = Loc.T("{0} è già in pausa, com'era prima: non è stato toccato niente.",
                                  "{0} is already paused, as it was before: nothing was touched.", stampante) };
            }
            // The call's result isn't used: the new reading after a one-second wait decides
            // success.
            _mondo.ImpostaPausa(stampante, true);
            _mondo.Aspetta(1000);
            bool ok = EsitoDellaPausa(Rileva(), stampante) == true;
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura { Riuscita = ok,
                Testo = ok ? Loc.T("{0} rimessa in pausa, com'era prima (riletto).", "{0} paused again, as it was before (checked again).", stampante)
                           : Loc.T("{0}: la rilettura non la vede in pausa.", "{0}: checking again doesn't show it paused.", stampante) };
        }
        // Keys that aren't this doctor's are refused, not reported as failures.
        return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
    }

    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        // Every way out of a repair goes through here, so the interface always sees the last
        // result and every failure or refusal is logged.
        if (!e.Riuscita) Log.Warn("dottore-stampa", e.Testo);
        return e;
    }

    /// <summary>
    /// Documents that count as stuck: all of them minus the paused ones and those waiting for the
    /// printer, never below zero. Example: 5 jobs, 1 paused, 2 waiting gives 2; 1 job with 1 paused
    /// and 1 waiting gives 0, not -1.
    /// </summary>
    internal static int Bloccati(StampanteLetta x) => Math.Max(0, x.Lavori - x.LavoriInPausa - x.LavoriCheAspettano);
}
