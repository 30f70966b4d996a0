/*
 * Diagnoses why secure (https) sites fail on this computer. Rileva gathers the facts through
 * IMondoConnessione in LeggiFatti, which does all the access, then passes them to the static
 * Valuta, which does none, so Valuta can be tested with hand-built facts. Valuta decides first
 * whether the clock offset is large enough to matter, because the severity and wording of the
 * https signals depend on that verdict. It then turns the probe's error code into at most one
 * signal, adds the policy and authority-error signals, computes the overall severity and asks
 * Spiega for the summary text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Discrimina la sicurezza del browser: i siti https non si aprono, e la causa si cerca
/// col primo sintomo, non con le supposizioni. L'orologio avanti o indietro: ogni
/// certificato è valido fra due date, con la data sbagliata il browser lo rifiuta e dice
/// «la connessione non è privata» su ogni sito sicuro.
/// Oppure la rete sta in mezzo con la propria catena di certificati: portale di una rete
/// pubblica, proxy, antivirus che ispeziona il traffico cifrato, filtro famiglia — nessuno
/// di questi si sistema con un comando, e BraleTra non interviene sui certificati di
/// sistema né sulla sicurezza: lo segnala.
///  - La prova apre un sito via https e ne legge l'esito e le date del certificato.
///  - Quando la prova non si può fare non è segnale di nulla: senza rete la diagnosi resta «non so».
///  - Gli errori di aggiornamento delle autorità contano solo oltre una soglia.
/// </summary>
public sealed class DottoreConnessione
{
    /// <summary>Sito di prova per il https: risponde sempre, un certificato di quelli buoni.</summary>
    public const string SitoDiProva = "www.microsoft.com";

    /// <summary>
    /// Lo scarto oltre cui l'orologio è abbastanza avanti o indietro da pesare davvero,
    /// quello che fa vedere il certificato scaduto.
    /// </summary>
    public const double SecondiDiScartoCheRompono = 60;

    /// <summary>Errori di aggiornamento delle autorità da cui si segnala. Sotto questa soglia: storia vecchia.</summary>
    public const int ErroriDaGuardare = 3;

    /// <summary>Finestra guardata negli avvisi.</summary>
    public const int GiorniGuardati = 14;

    /// <summary>
    /// The only source of external facts; it is used only by LeggiFatti.
    /// </summary>
    private readonly IMondoConnessione _mondo;

    public DottoreConnessione(IMondoConnessione mondo)
    {
        _mondo = mondo;
    }

    /// <summary>
    /// Never throws: any failure becomes unread facts, which Valuta turns into a "couldn't be
    /// tested" diagnosis.
    /// </summary>
    public DiagnosiConnessione Rileva()
    {
        FattiConnessione fatti;
        try
        {
            // LeggiFatti already isolates each individual call, so this catch only covers failures
            // outside those guarded calls.
            fatti = LeggiFatti();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-connessione", $"lettura non riuscita: {ex.Message}");
            // With Letti false, Valuta stops at its first check and adds no signals.
            fatti = new FattiConnessione { Letti = false };
        }

        return Valuta(fatti);
    }

    /// <summary>Carica i fatti: la sola parte che fa accessi. Pubblico per poterla provare.</summary>
    public FattiConnessione LeggiFatti()
    {
        // Each world call has its own try, so one failing probe doesn't discard the facts the
        // others returned.
        var fatti = new FattiConnessione();
        // A failed clock read leaves the offset null, and a null offset never counts as a wrong
        // clock in Valuta.
        try { fatti.ScartoOrologioSecondi = _mondo.ScartoOrologio(); }
        catch { fatti.ScartoOrologioSecondi = null; }

        // A null result and an exception both become error "rete", so Valuta treats them like an
        // unreachable site; the exception text is kept in Dettaglio.
        try { fatti.Https = _mondo.ProvaHttps(SitoDiProva) ?? new EsitoHttps { Errore = "rete" }; }
        catch (Exception ex) { fatti.Https = new EsitoHttps { Errore = "rete", Dettaglio = ex.Message }; }

        // Failures here are swallowed, and the field keeps the value FattiConnessione starts with.
        try { fatti.ErroriCertificati = _mondo.ErroriCertificati(GiorniGuardati); } catch { }
        // Valuta raises the policy signal only when this reads exactly true, so a swallowed
        // failure produces no signal.
        try { fatti.AggiornamentoRadiciVietato = _mondo.AggiornamentoRadiciVietato(); } catch { }
        return fatti;
    }

    /// <summary>La sola valutazione, senza accessi: si prova con tutti i casi a tavolino.</summary>
    public static DiagnosiConnessione Valuta(FattiConnessione f)
    {
        // Letta starts as f.Letti and can be set back to false further down when the https test
        // itself couldn't run.
        var d = new DiagnosiConnessione { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T(
                "La connessione sicura non si è potuta provare.",
                "The secure connection couldn't be tested.");
            return d;
        }

        var segnali = d.Segnali;
        // The threshold is inclusive and applies to both directions. For example, 59.9 s or -59.9
        // s is not wrong, while -60 s is wrong. A positive offset means the clock is ahead.
        bool orologioSbagliato = f.ScartoOrologioSecondi.HasValue
            && Math.Abs(f.ScartoOrologioSecondi.Value) >= SecondiDiScartoCheRompono;

        // ---------- 3b. L'orologio: prima di ogni altra prova e ogni altro allarme. ----------
        if (orologioSbagliato)
        {
            // The null-forgiving operator is sound because orologioSbagliato already required
            // HasValue.
            double scarto = f.ScartoOrologioSecondi!.Value;
            segnali.Add(new SegnaleGuaio
            {
                Codice = "orologio",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = scarto > 0
                    ? Loc.T("L'orologio è avanti di {0}", "The clock is {0} ahead", Durata(Math.Abs(scarto)))
                    : Loc.T("L'orologio è indietro di {0}", "The clock is {0} behind", Durata(Math.Abs(scarto))),
                Dettaglio = Loc.T(
                    "Ogni certificato è valido solo tra due date: con la data sbagliata il browser li considera scaduti o non ancora validi e dice “connessione non privata” su ogni sito. È una delle cause più comuni, e si risolve sincronizzando l'ora (riquadro “Ora e data”).",
                    "Every certificate is valid only between two dates: with the wrong date the browser considers them expired or not yet valid and says “connection not private” on every site. It's one of the most common causes, and it's fixed by synchronizing the time (the “Time and date” panel)."),
            });
        }

        // ---------- 3a. La prova https. ----------
        var https = f.Https ?? new EsitoHttps { Errore = "rete" };
        // An open connection adds no https signal at all, whatever the other fields contain.
        if (!https.Aperta)
        {
            switch (https.Errore)
            {
                // This has no severity on its own, so if nothing else fires, the check near the
                // end marks the diagnosis as unknown rather than fine.
                case "rete":
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "senza-rete",
                        Gravita = GravitaGuaio.Nessuna,
                        Titolo = Loc.T("Il sito di prova non si raggiunge", "The test site can't be reached"),
                        Dettaglio = Loc.T(
                            "Senza internet la prova del certificato non si può fare: prima sistema la rete (riquadro “Rete”), poi riprova.",
                            "Without internet the certificate test can't be done: fix the network first (the “Network” panel), then try again."),
                    });
                    break;
                case "stretta":
                    // When the clock is wrong, the severity drops to Nessuna because the clock
                    // signal already carries InDifficolta; this one only names the clock as the
                    // likely cause.
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "https-stretta",
                        Gravita = orologioSbagliato ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                        Titolo = orologioSbagliato
                            ? Loc.T("La connessione cifrata con {0} non si è aperta: è l'orologio", "The encrypted connection with {0} didn't open: it's the clock", SitoDiProva)
                            : Loc.T("La connessione cifrata con {0} non si è aperta", "The encrypted connection with {0} didn't open", SitoDiProva),
                        Dettaglio = orologioSbagliato
                            ? Loc.T(
                                "Il sito risponde, ma la connessione cifrata si interrompe prima ancora di leggere il certificato: con la data sbagliata succede. Con l'ora corretta la prova si rifà da sola.",
                                "The site answers, but the encrypted connection stops before even reading the certificate: that happens with the wrong date. Once the clock is correct the test runs again on its own.")
                            : Loc.T(
                                "Il sito risponde, ma la connessione cifrata non si completa. Di solito è un filtro in mezzo (proxy, antivirus, rete di lavoro) o un'impostazione di sicurezza che blocca questo tipo di connessione: al prossimo controllo si riprova, e se resta così è da controllare con chi gestisce la rete.",
                                "The site answers, but the encrypted connection doesn't complete. Usually a filter in between (proxy, antivirus, work network) or a security setting that blocks this type of connection: it's tried again at the next check, and if it stays like this it needs checking with whoever runs the network."),
                    });
                    break;
                case "scaduto":
                    // This is always InDifficolta. Only the closing sentence changes with the
                    // clock verdict, and it is appended after the validity dates when both are
                    // known.
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "https-date",
                        Gravita = GravitaGuaio.InDifficolta,
                        Titolo = orologioSbagliato
                            ? Loc.T("Il certificato di {0} risulta fuori data: è l'orologio", "The certificate of {0} appears out of date: it's the clock", SitoDiProva)
                            : Loc.T("Il certificato di {0} risulta fuori data", "The certificate of {0} appears out of date", SitoDiProva),
                        Dettaglio = Date(https)
                            + (orologioSbagliato
                                ? Loc.T(" Con l'ora corretta torna valido.", " Once the clock is correct it becomes valid again.")
                                : Loc.T(
                                    " L'orologio è sincronizzato, quindi il certificato è scaduto o Windows ha un elenco delle autorità vecchio: si aggiorna con Windows Update.",
                                    " The clock is synchronized, so the certificate has expired or Windows has an old list of authorities: it updates through Windows Update.")),
                    });
                    break;
                case "nome":
                    // The same signal is raised whatever the clock verdict is.
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "https-nome",
                        // È la rete che risponde in mezzo (portale pubblico, proxy, antivirus).
                        Gravita = GravitaGuaio.InDifficolta,
                        Titolo = Loc.T("Il certificato ricevuto non è quello di {0}", "The certificate received isn't the one of {0}", SitoDiProva),
                        Dettaglio = Loc.T(
                            "Qualcosa fra il computer e il sito risponde al posto suo: il portale di una rete Wi-Fi pubblica (basta aprire una pagina qualsiasi e accettare), un proxy, o un DNS sbagliato. BraleTra non interviene: lo segnala soltanto.",
                            "Something between the computer and the site answers in its place: a public Wi-Fi portal (just open any page and accept), a proxy, or a wrong DNS. BraleTra doesn't intervene: it only reports it."),
                    });
                    break;
                // Every other error code, including an unrecognized one, ends up here as a
                // chain-of-trust problem.
                default:
                    // A non-empty issuer name switches the title to one that quotes that name.
                    bool filtro = https.EmittenteRadice.Length > 0;
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "https-catena",
                        Gravita = GravitaGuaio.InDifficolta,
                        Titolo = filtro
                            ? Loc.T(
                                "Il certificato è emesso da “{0}”, che Windows non riconosce",
                                "The certificate is issued by “{0}”, which Windows doesn't recognize",
                                https.EmittenteRadice)
                            : Loc.T("Windows non riconosce chi ha emesso il certificato", "Windows doesn't recognize who issued the certificate"),
                        Dettaglio = Loc.T(
                            "Succede quando un antivirus, un filtro famiglia o la rete di un'azienda ispezionano il traffico cifrato con un certificato proprio, o quando la lista delle autorità di Windows non è aggiornata. I certificati non si toccano da qui: se è un programma di sicurezza, ha un'opzione “scansione HTTPS” da disattivare; se è la rete di lavoro, lo sa chi la gestisce; se è la lista, la aggiorna Windows Update.",
                            "It happens when an antivirus, a family filter or a company network inspect encrypted traffic with their own certificate, or when the Windows list of authorities isn't up to date. Certificates aren't touched from here: if it's a security program, it has an “HTTPS scanning” option to turn off; if it's the work network, whoever runs it knows; if it's the list, Windows Update updates it."),
                    });
                    break;
            }
        }

        // ---------- 3c. Basi non aggiornate per criterio: piano amministrativo, come il proxy. ----------
        if (f.AggiornamentoRadiciVietato == true)
        {
            // This is independent of the https result, so it fires even when the test site opened.
            segnali.Add(new SegnaleGuaio
            {
                Codice = "radici-non-aggiornate",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T(
                    "L'aggiornamento automatico delle autorità di certificazione è disattivato",
                    "Automatic update of certificate authorities is turned off"),
                Dettaglio = Loc.T(
                    "Un criterio di Windows impedisce di scaricare le nuove autorità: i siti con certificati recenti risultano non attendibili. È un'impostazione di chi amministra il computer e BraleTra non la cambia; in un computer di casa non dovrebbe esserci.",
                    "A Windows policy prevents downloading new authorities: sites with recent certificates appear untrusted. It's a setting of whoever administers the computer and BraleTra doesn't change it; on a home computer it shouldn't be there."),
            });
        }

        // ---------- 3d. Storicità: errori di aggiornamento delle autorità, solo soglia. ----------
        if (f.ErroriCertificati >= ErroriDaGuardare)
        {
            // This is a threshold on the count over the last GiorniGuardati days. For example, 2
            // errors add nothing, while 3 add a DaGuardare signal with the count and window in the
            // title.
            segnali.Add(new SegnaleGuaio
            {
                Codice = "errori-certificati",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T(
                    "{0} errori di aggiornamento delle autorità negli ultimi {1} giorni",
                    "{0} authority update errors in the last {1} days",
                    f.ErroriCertificati, GiorniGuardati),
                Dettaglio = Loc.T(
                    "Windows non è riuscito a scaricare l'elenco aggiornato delle autorità. Da soli questi errori non causano problemi; se i siti danno errore, è un indizio in più che l'elenco è vecchio. Windows Update lo aggiorna.",
                    "Windows couldn't download the updated list of authorities. On their own these errors cause no problems; if sites fail, they are one more clue that the list is old. Windows Update brings it up to date."),
            });
        }

        // The overall severity is derived from every signal collected above, including the clock
        // signal.
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);

        // Se la prova non si è fatta e tutto il resto tace, non è «tutto ok»: è «non so».
        if (d.Gravita == GravitaGuaio.Nessuna && !https.Aperta)
        {
            // This is only reachable when the test didn't open and nothing has severity. A wrong
            // clock would have added InDifficolta, so in practice it is the unreachable-site case.
            // Spiega's fallback text then describes this diagnosis as not tested.
            d.Letta = false;
        }

        // La cura c'è solo se la causa è l'orologio: altrimenti le righe spiegano cosa fare.
        if (orologioSbagliato)
        {
            // Spiega tests this code's length to decide whether the cause is the clock, so setting
            // it elsewhere would change the explanation.
            d.CuraConsigliata = "ora.sincronizza";
            d.EtichettaCura = Loc.T("Sincronizza l'ora", "Synchronize the time");
        }

        // Spiega reads the final severity and the suggested fix, so it must run after both are
        // set.
        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>
    /// This returns text only when both validity dates are known; otherwise it returns an empty
    /// string, and the https-date detail starts with the clock sentence.
    /// </summary>
    private static string Date(EsitoHttps h)
    {
        if (h.ValidoDal.HasValue && h.ValidoFinoAl.HasValue)
        {
            return Loc.T("Valido dal {0} al {1}.", "Valid from {0} to {1}.",
                h.ValidoDal.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate),
                h.ValidoFinoAl.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate));
        }
        return "";
    }

    /// <summary>
    /// This picks the largest unit the value reaches, checking days first, then hours, then
    /// minutes, then seconds. For example, 129600 s gives 1.5 days and 5400 s gives 1.5 hours.
    /// 90000 s rounds to 1.0 day and so takes the singular form.
    /// </summary>
    private static string Durata(double secondi)
    {
        // Both values are rounded to one decimal before the unit is chosen. For example, 86399 s
        // fails the days test and gives 24 hours.
        double giorni = Math.Round(secondi / 86400, 1);
        double ore = Math.Round(secondi / 3600, 1);
        if (secondi >= 86400) return giorni == 1 ? Loc.T("1 giorno", "1 day") : Loc.T("{0} giorni", "{0} days", Loc.Numero(giorni, 1));
        if (secondi >= 3600) return ore == 1 ? Loc.T("1 ora", "1 hour") : Loc.T("{0} ore", "{0} hours", Loc.Numero(ore, 1));
        if (secondi >= SecondiDiScartoCheRompono)
        {
            // The divisor is the 60-second threshold constant, so it doubles as seconds per
            // minute; changing the threshold would change this conversion too. Math.Round rounds
            // halves to even, so 150 s gives 2 minutes.
            int minuti = (int)Math.Round(secondi / SecondiDiScartoCheRompono);
            return Loc.N(minuti, "1 minuto", "{0} minuti", "1 minute", "{0} minutes");
        }
        // Below 60 s the value is rounded to whole seconds, for example 44.6 s gives 45 seconds.
        int sec = (int)Math.Round(secondi);
        return Loc.N(sec, "1 secondo", "{0} secondi", "1 second", "{0} seconds");
    }

    /// <summary>
    /// This chooses the summary from the final severity and the suggested fix; it never looks at
    /// the individual signals.
    /// </summary>
    private static string Spiega(DiagnosiConnessione d)
    {
        var f = d.Fatti;
        // The branch below needs no clock-signal case, because a wrong clock always adds an
        // InDifficolta signal and so skips it.
        if (d.Gravita == GravitaGuaio.Nessuna)
        {
            // This reads f.Https rather than the fallback built in Valuta.
            if (f.Https.Aperta)
            {
                // Under 30 s the clock is called synchronized; from 30 s up to the 60 s threshold
                // it is reported as off. For example, an offset of 45 s gives the second message
                // with "45 seconds". A null offset gives the plain message without any clock
                // remark.
                return f.ScartoOrologioSecondi.HasValue && Math.Abs(f.ScartoOrologioSecondi.Value) < 30
                    ? Loc.T("La connessione sicura è OK: {0} apre con un certificato valido e l'orologio è sincronizzato (scarto: {1}).",
                        "The secure connection is OK: {0} opens with a valid certificate and the clock is synchronized (off by {1}).",
                        SitoDiProva, Durata(Math.Abs(f.ScartoOrologioSecondi!.Value)))
                    : f.ScartoOrologioSecondi.HasValue
                        ? Loc.T("La connessione sicura è OK: {0} apre con un certificato valido. L'orologio ha uno scarto di {1}: non blocca i siti, ma il riquadro “Ora e data” lo segnala.",
                            "The secure connection is OK: {0} opens with a valid certificate. The clock is off by {1}: it doesn't block sites, but the “Time and date” panel reports it.",
                            SitoDiProva, Durata(Math.Abs(f.ScartoOrologioSecondi.Value)))
                        : Loc.T("La connessione sicura è OK: {0} apre con un certificato valido.",
                            "The secure connection is OK: {0} opens with a valid certificate.", SitoDiProva);
            }
            // This is the Nessuna case where the test site didn't open, the same condition under
            // which Valuta cleared Letta.
            return Loc.T(
                "Non si è potuto provare: il sito di prova non si raggiunge. Quando la rete funziona, la prova si rifà da sola al prossimo controllo.",
                "It couldn't be tested: the test site can't be reached. Once the network works, the test runs again at the next check.");
        }

        // The first sentence separates failing sites (InDifficolta) from signals that only need
        // checking.
        var righe = new List<string>
        {
            d.InDifficolta
                ? Loc.T("I siti sicuri danno errore.", "Secure sites fail.")
                : Loc.T("I siti aprono, ma c'è qualcosa da controllare.", "Sites open, but there is something to check."),
        };
        // A non-empty fix code is set only for a wrong clock, so this line blames the clock. Every
        // other cause falls to the manual-steps sentence.
        if (d.CuraConsigliata.Length > 0)
        {
            righe.Add(Loc.T(
                "La causa è l'orologio: la riparazione è la stessa del riquadro “Ora e data”, e i certificati non si toccano.",
                "The cause is the clock: the fix is the same as on the “Time and date” panel, and certificates aren't touched."));
        }
        else
        {
            righe.Add(Loc.T(
                "Qui non c'è niente da riparare in automatico, di proposito: i certificati di Windows non si toccano da un programma. Cosa fare è indicato nelle righe qui sopra.",
                "Here there is nothing to repair automatically, on purpose: Windows certificates aren't touched by a program. What to do is shown in the lines above."));
        }
        // The sentences are joined with a single space into one paragraph.
        return string.Join(" ", righe);
    }
}
