using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Quello che si sa di Outlook su questo PC: se c'è, le sue chiusure anormali, i componenti
/// aggiuntivi e i file della posta. Il dottore ne trae la diagnosi.
/// </summary>
public sealed class FattiOutlook
{
    // Letti si mette falso quando la lettura è saltata del tutto: in quel caso niente si valuta,
    // perché un totale a zero vorrebbe dire "non si è chiuso mai" quando la verità è "non ho guardato"
    public bool Letti { get; set; } = true;
    public bool Installato { get; set; }
    public bool InEsecuzione { get; set; }

    // Il tipo di account della casella principale. Ne dipende se la cache della posta si può
    // mettere da parte: le cartelle che stanno soltanto sull'ost, con IMAP non tornerebbero.
    public bool? AccountImap { get; set; }

    // La cartella di Office, per dirci se un file caricato è di Outlook o di qualcosa d'altro
    public string CartellaOffice { get; set; } = "";

    // Le chiusure anormali di Outlook dalla storia di sistema, presenti e passate
    public List<ChiusuraOutlook> Chiusure { get; set; } = new();

    // I componenti aggiuntivi registrati in Outlook, anche quelli spenti
    public List<AddInOutlook> AddIn { get; set; } = new();

    // I file della posta, con il loro peso
    public List<FileDatiOutlook> FileDati { get; set; } = new();

    // -1 se la chiave dei blocchi non c'è o non si è potuta leggere
    public int Blocchi { get; set; } = -1;

    public DateTime Adesso { get; set; } = DateTime.Now;
}

public sealed class DiagnosiOutlook : DiagnosiGuaio
{
    public FattiOutlook Fatti { get; set; } = new();
    public AddInOutlook? AddInColpevole { get; set; }

    // Il file della cache della posta da mettere da parte, quando le chiusure stanno tutte dentro
    // Outlook e nessun componente aggiuntivo le spiega: la sua riparazione si propone soltanto così.
    public FileDatiOutlook? CacheDaRifare { get; set; }
}

/// <summary>
/// L'accesso a Windows, dietro un'interfaccia: il dottore dice cosa conclude, non come lo viene a
/// sapere, e i test mettono al suo posto una versione senza toccare il PC.
/// </summary>
public interface IMondoOutlook
{
    /// <summary>Tutto quello che c'è da sapere su Outlook su questo PC.</summary>
    FattiOutlook Leggi();

    /// <summary>Se Outlook è aperto adesso: né spegnerne un componente aggiuntivo né mettere da
    /// parte la cache della posta si fa con il programma aperto. null se non lo si è visto.</summary>
    bool? OutlookAperto();

    /// <summary>Il LoadBehavior di un componente aggiuntivo di Outlook; null se non si è potuto
    /// leggere.</summary>
    int? LeggiLoadBehavior(AddInOutlook a);

    /// <summary>Cambia soltanto il LoadBehavior del componente aggiuntivo indicato, e ritorna se
    /// il valore c'è scritto davvero.</summary>
    bool ImpostaLoadBehavior(AddInOutlook a, int valore);

    /// <summary>Se il percorso indica un file che c'è adesso.</summary>
    bool Esiste(string percorso);

    /// <summary>Rinomina un file o una cartella: se la destinazione c'è già o non si è potuto,
    /// non cambia niente e ritorna falso.</summary>
    bool Rinomina(string da, string a);

    /// <summary>Lo spazio libero in GB sul disco del percorso; null se non si è potuto leggere.</summary>
    double? SpazioLiberoGb(string percorso) => null;
}

/// <summary>
/// Il dottore di Outlook: si chiude da solo, e nel registro eventi c'è l'errore ogni volta. La
/// prima causa è un componente aggiuntivo (un add-in), codice caricato dentro Outlook: si spegne.
/// La seconda causa è la copia della casella sul disco che Outlook non riesce più a leggere: va
/// messa da parte, non cancellata, e Outlook la riscarica dal server.
/// </summary>
public sealed class DottoreOutlook
{
    // I giorni di chiusure anormali guardate, la soglia per proporre di spegnere un componente
    // aggiuntivo, e quella per proporre il messa-da-parte della cache della posta
    public const int Giorni = 30;
    public const int ChiusureDaGuardare = 2;
    public const int ChiusureDaSistemare = 3;

    // A 50 GB il file dei dati di Outlook si ferma: a 45 si è già lì
    public const double LimiteGb = 50.0;
    public const double VicinoAlLimiteGb = 45.0;

    public const string RipristinoAddIn = "outlook-addin";
    public const string RipristinoCache = "outlook-cache";

    private readonly IMondoOutlook _mondo;
    private RegistroCure? _registro;

    public DottoreOutlook(IMondoOutlook mondo, RegistroCure? registro)
    {
        _mondo = mondo;
        _registro = registro;
    }

    /// <summary>Collega l'annullo delle riparazioni di Outlook alle cure, e ne prende il registro
    /// se non ne ha già uno.</summary>
    public void CollegaAnnulla(CuraServizi cure)
    {
        // A register passed to the constructor always wins over the one from the cures.
        if (_registro == null) _registro = cure.Registro;
        // Both restore keys lead to Annulla, which chooses the kind of undo from voce.Ripristino.
        cure.Annullatori[RipristinoAddIn] = Annulla;
        cure.Annullatori[RipristinoCache] = Annulla;
    }

    /// <summary>L'ultima riparazione: chi ha l'apparecchio in mano la traduce in parole buone.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    public DiagnosiOutlook Rileva()
    {
        FattiOutlook f;
        // A null from Leggi is treated like a failed read, so Valuta reports "couldn't be read"
        // instead of a clean result with zero crashes.
        try { f = _mondo.Leggi() ?? new FattiOutlook { Letti = false }; }
        catch (Exception e)
        {
            Log.Warn("dottore-outlook", e.Message);
            f = new FattiOutlook { Letti = false };
        }
        return Valuta(f);
    }

    /// <summary>
    /// Se una registrazione è di Outlook: o è outlook.exe, o il modulo carica dalla cartella di
    /// Office (il file WORDMAIL.DLL che cede è di Word, ma il programma che sta cadendo è Outlook).
    /// </summary>
    public static bool DentroOutlook(ChiusuraOutlook c, string cartellaOffice)
    {
        if (string.Equals(c.Modulo, "OUTLOOK.EXE", StringComparison.OrdinalIgnoreCase)) return true;
        // The trailing backslash is added after trimming, so a folder "C:\Office" does not match a
        // module under "C:\OfficeOld\"; an empty folder never matches anything.
        return cartellaOffice.Length > 0 &&
               c.PercorsoModulo.StartsWith(cartellaOffice.TrimEnd('\\') + "\\",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Il file della cache della posta (l'OST) da proporre, se le chiusure sono almeno la soglia e
    /// stanno tutte dentro Outlook, l'account non è IMAP e sul disco c'è un solo OST. Con un
    /// account IMAP lo stesso file contiene anche le cartelle che stanno soltanto sul computer: il
    /// messa-da-parte non si propone, per non perdere le mail spostate lì.
    /// </summary>
    public static FileDatiOutlook? CacheDaProporre(FattiOutlook f,
        IReadOnlyList<ChiusuraOutlook> chiusure)
    {
        // The threshold is counted on the crashes passed in, which Valuta limits to the last
        // Giorni days, not on the whole history.
        if (chiusure.Count < ChiusureDaSistemare) return null;
        // A single crash outside Outlook's own files is enough to block the cache repair: the ost
        // is only suspected when every crash in the window falls inside Outlook.
        if (!chiusure.All(c => DentroOutlook(c, f.CartellaOffice))) return null;
        // Only an explicit false lets the cache repair through: an unknown account type (null) is
        // treated like IMAP, because with IMAP the folders that exist only in the ost would not
        // come back.
        if (f.AccountImap != false) return null;
        var osts = f.FileDati.Where(x => x.Tipo == "ost").ToList();
        // With zero or several ost files there is no way to tell which one belongs to the crashing
        // mailbox, so nothing is proposed.
        if (osts.Count != 1) return null;
        return osts[0];
    }

    /// <summary>Il testo preciso dell'avviso su cosa fa la riparazione consigliata.</summary>
    public static string ConfermaDellaCache(FileDatiOutlook ost) =>
        Loc.T("Il file {0} è la copia sul computer della casella di posta che sta sul server. Viene " +
              "messo da parte con un altro nome, non cancellato, e alla prossima apertura Outlook " +
              "riscarica dal server tutta la casella: con tanta posta ci vogliono ore e molti dati. " +
              "Vale per gli account Exchange e Microsoft 365; con un account IMAP le cartelle che " +
              "stanno solo su questo computer non tornerebbero, per questo con IMAP la riparazione " +
              "non si propone. La copia messa da parte continua a occupare {1} di spazio sul disco: " +
              "da “Cosa è cambiato” si rimette com'era; quando la posta è tornata tutta si può " +
              "cancellare. Outlook deve essere chiuso.",
              "The file {0} is the computer's copy of the mailbox that lives on the server. It's " +
              "set aside under another name, not deleted, and the next time Outlook opens it " +
              "downloads the whole mailbox again from the server: with a lot of mail it takes " +
              "hours and a lot of data. It applies to Exchange and Microsoft 365 accounts; with " +
              "an IMAP account the folders that exist only on this computer wouldn't come back, " +
              "which is why the repair isn't offered with IMAP. The copy set aside keeps taking " +
              "{1} of disk space: it can be put back from “What changed”; once all the mail is " +
              "back it can be deleted. Outlook must be closed.",
              Path.GetFileName(ost.Percorso), TestiVitali.Gb(ost.Gb));

    public static DiagnosiOutlook Valuta(FattiOutlook f)
    {
        // The order of the early returns matters: facts that were not read produce no signals and
        // no advice at all, and a missing installation is reported before any crash is looked at.
        var d = new DiagnosiOutlook { Fatti = f, Letta = f.Letti };
        if (!f.Letti) { d.Spiegazione = Loc.T("Outlook non si è potuto leggere.", "Outlook couldn't be read."); return d; }
        if (!f.Installato) { d.NonPresente = true; d.Spiegazione = Loc.T("Outlook classico non è installato su questo computer.", "Classic Outlook isn't installed on this computer."); return d; }

        var s = d.Segnali;
        // The window is measured from Adesso in the facts, not from the clock, so the same facts
        // always give the same diagnosis.
        var recenti = f.Chiusure
            .Where(c => c.Quando >= f.Adesso.AddDays(-Giorni))
            .OrderByDescending(c => c.Quando)
            .ToList();

        // Le chiusure recenti, e il modulo in cui cadono più spesso
        if (recenti.Count >= ChiusureDaGuardare)
        {
            // On a tie, the module that comes first in the newest-first order wins, since GroupBy
            // keeps first-appearance order and the sort is stable.
            var perModulo = recenti.GroupBy(c => c.Modulo, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).First();
            s.Add(new SegnaleGuaio
            {
                Codice = "si-chiude",
                Gravita = recenti.Count >= ChiusureDaSistemare ? GravitaGuaio.DaSistemare : GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Outlook si è chiuso da solo {0} volte negli ultimi {1} giorni", "Outlook closed by itself {0} times in the last {1} days", recenti.Count, Giorni),
                Dettaglio = Loc.T("L'ultima il {0}. L'errore è quasi sempre in {1}.", "The last one was on {0}. The error is almost always in {1}.", recenti[0].Quando.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate), perModulo.Key),
            });

            // Only an add-in that is still active and whose dll name matches the most frequent
            // module is blamed; an add-in already turned off is never proposed again.
            var add = f.AddIn.FirstOrDefault(x => x.Attivo &&
                string.Equals(x.Dll, perModulo.Key, StringComparison.OrdinalIgnoreCase));
            if (add != null)
            {
                d.AddInColpevole = add;
                s.Add(new SegnaleGuaio
                {
                    Codice = "componente-aggiuntivo",
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("La causa è il componente aggiuntivo “{0}”", "The cause is the add-in “{0}”", add.Nome.Length > 0 ? add.Nome : add.ProgId),
                    Dettaglio = Loc.T("L'errore è proprio nel suo file ({0}). La riparazione lo spegne e basta: Outlook parte " +
                        "senza di lui, e da “Cosa è cambiato” si riaccende. Poi conviene aggiornarlo o " +
                        "chiedere a chi l'ha installato.", "The error is right in its file ({0}). The repair only turns it off: Outlook starts without it, " +
                        "and it can be turned back on from “What changed”. Then it is worth updating it or " +
                        "asking whoever installed it.", add.Dll),
                });
                d.CuraConsigliata = "outlook.componente-spento";
                d.EtichettaCura = Loc.T("Spegni il componente aggiuntivo", "Turn off the add-in");
            }
            else
            {
                // Senza componenti aggiuntivi di mezzo, l'errore è dentro Outlook stesso: si propone
                // di rifare la cache della posta (l'OST) soltanto quando tutte le chiusure stanno
                // dentro Outlook, sul disco c'è un solo OST e l'account non è IMAP
                var ost = CacheDaProporre(f, recenti);
                if (ost != null)
                {
                    d.CacheDaRifare = ost;
                    d.CuraConsigliata = "outlook.cache-rifatta";
                    d.EtichettaCura = Loc.T("Rifai la cache della posta", "Rebuild the mail cache");
                }
            }
        }

        // The large-file and OneDrive warnings are checked even with no crashes, so they can raise
        // the severity to DaGuardare on their own.
        foreach (var p in f.FileDati.Where(x => x.Gb >= VicinoAlLimiteGb))
            s.Add(new SegnaleGuaio
            {
                Codice = "file-grande",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Il file della posta {0} pesa {1}", "The mail file {0} is {1}", Path.GetFileName(p.Percorso), TestiVitali.Gb(p.Gb)),
                Dettaglio = Loc.T("Outlook di serie si ferma a 50 GB, e già prima diventa lento. Archivia la posta vecchia (in " +
                              "Outlook: File, Strumenti, Pulisci gli elementi vecchi).", "Outlook stops at 50 GB by default, and gets slow before that. Archive old mail " +
                              "(in Outlook: File, Tools, Clean up old items)."),
            });
        // Only pst files are flagged here; an ost inside OneDrive produces no signal.
        foreach (var p in f.FileDati.Where(x => x.InOneDrive && x.Tipo == "pst"))
            s.Add(new SegnaleGuaio
            {
                Codice = "pst-in-onedrive",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Un file della posta sta dentro OneDrive: {0}", "A mail file is inside OneDrive: {0}", Path.GetFileName(p.Percorso)),
                Dettaglio = Loc.T("OneDrive lo sincronizza mentre Outlook lo usa, e Outlook può bloccarsi (Microsoft " +
                              "l'ha visto anche a gennaio 2026). Meglio tenerlo fuori da OneDrive: si sposta da " +
                              "Outlook, File, Impostazioni account, File di dati. BraleTra non lo sposta da solo.", "OneDrive syncs it while Outlook uses it, and Outlook can freeze (Microsoft also reported " +
                              "this in January 2026). Better to keep it outside OneDrive: it's moved from Outlook, " +
                              "File, Account settings, Data files. BraleTra doesn't move it by itself."),
            });

        d.Gravita = DiagnosiGuaio.Peggiore(s);
        d.Spiegazione = Spiega(d);
        return d;
    }

    private static string Spiega(DiagnosiOutlook d)
    {
        // The text hardcodes 30 days; it matches Giorni only while that constant stays 30.
        if (d.Gravita == GravitaGuaio.Niente)
            return Loc.N(d.Fatti.FileDati.Count,
                "Outlook classico non si è chiuso da solo negli ultimi 30 giorni. Un file della posta, nella norma.",
                "Outlook classico non si è chiuso da solo negli ultimi 30 giorni. {0} file della posta, nella norma.",
                "Classic Outlook hasn't closed by itself in the last 30 days. One mail file, within normal range.",
                "Classic Outlook hasn't closed by itself in the last 30 days. {0} mail files, within normal range.");
        if (d.AddInColpevole != null)
            return Loc.T("Outlook si chiude per colpa di un componente aggiuntivo: spegnerlo è la riparazione, e non tocca la posta.", "Outlook closes because of an add-in: turning it off is the repair, and it doesn't touch the mail.");
        if (d.CacheDaRifare != null)
            return Loc.T("L'errore è sempre dentro Outlook, non in un componente aggiuntivo né in un file di Windows: " +
                        "la causa più frequente è la copia della casella sul computer (il file .ost) rovinata. " +
                        "La riparazione la mette da parte, non la cancella, e Outlook riscarica la casella dal " +
                        "server: prima di confermare leggi cosa comporta.", "The error is always inside Outlook, not in an add-in or a Windows file: the most " +
                        "frequent cause is the computer's copy of the mailbox (the .ost file) being damaged. " +
                        "The repair sets it aside, doesn't delete it, and Outlook downloads the mailbox again " +
                        "from the server: read what it involves before confirming.");
        if (d.Ha("si-chiude"))
            return Loc.T("Outlook si chiude da solo. Prova ad aprirlo senza componenti aggiuntivi (modalità " +
                        "provvisoria): se così va, la causa è uno di loro. La posta che sta in un file .pst si " +
                        "controlla con lo strumento di Microsoft scanpst (Strumento di ripristino Posta in " +
                        "arrivo), dopo averne fatto una copia.", "Outlook closes by itself. Try opening it without add-ins (safe mode): if it works that way, " +
                        "one of them is the cause. Mail kept in a .pst file is checked with Microsoft's " +
                        "scanpst tool (Inbox Repair Tool), after making a copy.");
        return Loc.T("Outlook funziona, ma c'è qualcosa da controllare nei file della posta.", "Outlook works, but there is something to check in the mail files.");
    }

    private string PercheOutlookAperto()
    {
        var aperto = _mondo.OutlookAperto();
        // An unknown answer (null) is treated like open: a repair starts only when Outlook is
        // known to be closed.
        if (aperto == false) return "";
        return aperto == true
            ? Loc.T("Riparazione non avviata: Outlook è aperto. Chiudilo e riprova; niente è stato toccato.", "Repair not started: Outlook is open. Close it and try again; nothing was touched.")
            : Loc.T("Riparazione non avviata: non si è potuto vedere se Outlook è aperto. Chiudilo e riprova; niente è stato toccato.", "Repair not started: it couldn't be seen whether Outlook is open. Close it and try again; nothing was touched.");
    }

    /// <summary>
    /// Spegne il componente aggiuntivo sospetto: legge il valore prima, lo scrive, legge il valore
    /// dopo. Se la scrittura non c'è, niente si dichiara fatto.
    /// </summary>
    public EsitoRiparazioneGuaio SpegniAddIn(Action<string>? avanzamento = null)
    {
        var e = new EsitoRiparazioneGuaio();
        var perche = PercheOutlookAperto();
        if (perche.Length > 0) return NonAvviata(e, perche);
        // The diagnosis is run again at repair time rather than reused, so the repair acts on what
        // is true now and not on a result that may be stale.
        var d = Rileva();
        if (d.AddInColpevole == null)
            return NonAvviata(e, Loc.T("Nessun componente aggiuntivo indicato dalle chiusure: niente è cambiato.", "No add-in pointed to by the crashes: nothing changed."));
        var add = d.AddInColpevole;
        // Progress reporting cannot stop the repair: an exception from the callback is swallowed.
        try { avanzamento?.Invoke(Loc.T("Spegnimento di {0}…", "Turning off {0}…", add.Nome)); } catch { }
        var prima = _mondo.LeggiLoadBehavior(add);
        if (prima == null) return NonAvviata(e, Loc.T("Il componente aggiuntivo non si è potuto leggere: niente è cambiato.", "The add-in couldn't be read: nothing changed."));
        // LoadBehavior bit 0 is the load-at-startup flag, so clearing only it leaves the other
        // bits as they were: 3 becomes 2, 9 becomes 8, and a value already even stays the same.
        // The value read before is stored in the record so the undo writes back exactly that
        // number.
        var nuovo = prima.Value & ~0x1;
        // The write alone is not trusted: the value is read again and must equal the new one,
        // otherwise nothing is recorded and the repair counts as failed.
        var ok = _mondo.ImpostaLoadBehavior(add, nuovo) &&
                 _mondo.LeggiLoadBehavior(add) == nuovo;
        e.Riuscita = ok;
        if (ok)
            e.Voce = Registra("outlook.componente-spento", RipristinoAddIn,
                Loc.T("Outlook: spento il componente aggiuntivo {0}", "Outlook: add-in {0} turned off", add.Nome),
                new Dictionary<string, string>
                {
                    ["progid"] = add.ProgId, ["chiave"] = add.Chiave, ["dll"] = add.Dll,
                    ["nome"] = add.Nome, ["prima"] = prima.Value.ToString(),
                });
        e.Testo = ok ? Loc.T("Riletto: {0} non parte più con Outlook. Apri Outlook: se non si chiude più, la causa era lui. Da “Cosa è cambiato” si riaccende.", "Checked again: {0} no longer starts with Outlook. Open Outlook: if it no longer closes, it was the cause. It can be turned back on from “What changed”.", add.Nome)
                     : Loc.T("{0} non si è potuto spegnere.", "{0} couldn't be turned off.", add.Nome);
        if (e.Voce != null) e.Voce.Esito = e.Testo;
        return Finisci(e);
    }

    /// <summary>
    /// Mette da parte la cache della posta (l'OST) e Outlook se la riscarica dal server alla
    /// prossima apertura: i dati stanno sul server. L'originale non si cancella: si rinomina con
    /// un suffisso accanto a dove stava. Outlook va chiuso, e sul disco deve esserci spazio per
    /// riscaricare la casella.
    /// </summary>
    public EsitoRiparazioneGuaio RifaiCache(Action<string>? avanzamento = null)
    {
        var e = new EsitoRiparazioneGuaio();
        var perche = PercheOutlookAperto();
        if (perche.Length > 0) return NonAvviata(e, perche);
        var file = Rileva().CacheDaRifare;
        // The file is checked again just before the rename, since it may have gone between reading
        // the facts and repairing.
        if (file == null || !_mondo.Esiste(file.Percorso))
            return NonAvviata(e, Loc.T("Nessuna cache della posta da rifare: niente è cambiato.", "No mail cache to rebuild: nothing changed."));
        // Lo spazio prima di scrivere nulla: riscaricare la casella ci si mette dentro per intero.
        // Se lo spazio non si è letto, si va avanti.
        var libero = _mondo.SpazioLiberoGb(file.Percorso);
        // The free space needed is taken as the current size of the ost, the amount the download
        // will fill again; for example a 12 GB ost with 8 GB free stops here. An unreadable free
        // space does not block the repair.
        if (libero != null && libero.Value < file.Gb)
            return NonAvviata(e, Loc.T("Riparazione non avviata: sul disco ci sono {0} liberi, e per riscaricare la casella ne servono almeno {1}. Libera spazio e riprova; niente è stato toccato.", "Repair not started: the drive has {0} free, and at least {1} are needed to download the mailbox again. Free some space and try again; nothing was touched.", TestiVitali.Gb(libero.Value), Loc.Numero(file.Gb, 1)));
        try { avanzamento?.Invoke(Loc.T("La cache della posta viene messa da parte…", "Setting the mail cache aside…")); } catch { }
        // The timestamp suffix keeps repeated repairs from colliding: each rename gets its own
        // name next to the original, for example "x.ost.tfx-20240101-120000".
        var stampa = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var messa = file.Percorso + ".tfx-" + stampa;
        // Success needs the rename to report true and also the old path gone and the new one
        // present, so a rename that reports true but changes nothing is not recorded.
        var ok = _mondo.Rinomina(file.Percorso, messa) && !_mondo.Esiste(file.Percorso) && _mondo.Esiste(messa);
        e.Riuscita = ok;
        if (ok)
            e.Voce = Registra("outlook.cache-rifatta", RipristinoCache,
                Loc.T("Outlook: cache della posta {0} messa da parte (non cancellata)", "Outlook: mail cache {0} set aside (not deleted)", Path.GetFileName(file.Percorso)),
                new Dictionary<string, string> { ["file"] = file.Percorso, ["messa"] = messa });
        e.Testo = ok
            ? Loc.T("Riletto: la cache {0} è messa da parte accanto all'originale, non cancellata, e occupa " +
                    "ancora {1}. Apri Outlook: riscarica la casella dal server (con tanta posta ci vogliono " +
                    "ore). Se qualcosa manca, da “Cosa è cambiato” si rimette com'era.", "Checked again: the cache {0} is set aside next to the original, not deleted, and still " +
                    "takes {1}. Open Outlook: it downloads the mailbox again from the server (with a lot of " +
                    "mail it takes hours). If something is missing, it can be put back from " +
                    "“What changed”.", Path.GetFileName(file.Percorso), TestiVitali.Gb(file.Gb))
            : Loc.T("La cache della posta non si è potuta mettere da parte: niente è cambiato.", "The mail cache couldn't be set aside: nothing changed.");
        if (e.Voce != null) e.Voce.Esito = e.Testo;
        return Finisci(e);
    }

    /// <summary>Rimette le cose com'erano: il componente aggiuntivo si riaccende, la cache della
    /// posta torna dove stava, mettendo da parte quella che Outlook nel frattempo ha scaricato. Si
    /// rifiuta se Outlook è aperto in quel momento, per lo stesso motivo delle riparazioni.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        if (voce == null) return Niente();
        var aperto = _mondo.OutlookAperto();
        // Undo follows the same rule as the repairs: anything but a confirmed closed Outlook
        // refuses, before any file or value is touched.
        if (aperto != false)
            return new EsitoCura { Riuscita = false,
                Testo = aperto == true ? Loc.T("Outlook è aperto: chiudilo e riprova l'annullo.", "Outlook is open: close it and try the undo again.")
                    : Loc.T("Annullo non fatto: non si è potuto vedere se Outlook è aperto. Chiudilo e riprova; niente è stato toccato.", "Undo not done: it couldn't be seen whether Outlook is open. Close it and try again; nothing was touched.") };
        if (voce.Ripristino == RipristinoAddIn
            && voce.Dati.TryGetValue("prima", out var s) && int.TryParse(s, out var prima))
        {
            var a = new AddInOutlook
            {
                ProgId = voce.Dati.GetValueOrDefault("progid") ?? "",
                Chiave = voce.Dati.GetValueOrDefault("chiave") ?? "",
                Dll = voce.Dati.GetValueOrDefault("dll") ?? "",
                Nome = voce.Dati.GetValueOrDefault("nome") ?? "",
            };
            var ok = _mondo.ImpostaLoadBehavior(a, prima) && _mondo.LeggiLoadBehavior(a) == prima;
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("{0} riacceso, com'era (riletto).", "{0} turned back on, as it was (checked again).", a.Nome) : Loc.T("{0} non si è potuto riaccendere.", "{0} couldn't be turned back on.", a.Nome) };
        }
        if (voce.Ripristino == RipristinoCache
            && voce.Dati.TryGetValue("file", out var file) && voce.Dati.TryGetValue("messa", out var messa)
            && file != null && messa != null)
        {
            // La cache messa da parte e la cache di ora: se ce n'è una nuova (Outlook se l'è
            // scaricata nel frattempo), si mette da parte anche quella invece di sovrascriverla
            if (!_mondo.Esiste(messa))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia messa da parte non c'è più: niente è cambiato.", "The copy set aside is no longer there: nothing changed.") };
            // A cache that Outlook downloaded in the meantime is renamed out of the way, never
            // overwritten or deleted; if that rename fails nothing else is tried.
            if (_mondo.Esiste(file) && !_mondo.Rinomina(file,
                    file + ".tfx-nuova-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La cache nuova non si è potuta mettere da parte: niente è cambiato.", "The new cache couldn't be set aside: nothing changed.") };
            // If this rename fails after the new cache was moved, the new cache stays set aside
            // under its ".tfx-nuova-" name.
            var ok = _mondo.Rinomina(messa, file) && _mondo.Esiste(file);
            return new EsitoCura { Riuscita = ok, Testo = ok ? Loc.T("Cache della posta rimessa com'era (quella nuova resta accanto, messa da parte).", "Mail cache put back as it was (the new one stays next to it, set aside).") : Loc.T("La cache della posta non si è potuta rimettere.", "The mail cache couldn't be put back.") };
        }
        return Niente();
    }

    /// <summary>
    /// Rifiutata separates "nothing to undo" from an undo that was tried and failed.
    /// </summary>
    private static EsitoCura Niente() => new() { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

    private VoceCura? Registra(string chiave, string ripristino, string cosa, Dictionary<string, string> dati)
    {
        try
        {
            return _registro?.Registra(new VoceCura
            {
                Chiave = chiave,
                Cosa = cosa,
                Ripristino = ripristino,
                Dati = dati,
                Riuscita = true,
            });
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-outlook", "registro: " + ex.Message);
            return null;
        }
    }

    private EsitoRiparazioneGuaio NonAvviata(EsitoRiparazioneGuaio e, string testo)
    {
        e.NonAvviata = true;
        e.Testo = testo;
        return Finisci(e);
    }

    /// <summary>
    /// Every exit of a repair goes through here, so UltimaRiparazione always holds the latest
    /// result, including the ones that never started.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-outlook", e.Testo);
        return e;
    }
}

/// <summary>
/// Un mondo vuoto: Outlook non risulta installato, non si legge e non si tocca niente.
/// </summary>
public sealed class MondoOutlookVuoto : IMondoOutlook
{
    /// <summary>
    /// Every write here reports failure and OutlookAperto says closed, so no repair or undo against
    /// this world can ever succeed.
    /// </summary>
    public FattiOutlook Leggi() => new() { Installato = false };
    public bool? OutlookAperto() => false;
    public int? LeggiLoadBehavior(AddInOutlook a) => null;
    public bool ImpostaLoadBehavior(AddInOutlook a, int valore) => false;
    public bool Esiste(string percorso) => false;
    public bool Rinomina(string da, string a) => false;
}
