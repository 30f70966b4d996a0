using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using static BraleTra.Helpers.Loc;
namespace BraleTra.Cervello;
/// <summary>
/// Skill "processi": senza un nome nella frase elenca chi usa più memoria, senza nessuna
/// mossa; con un nome prepara la chiusura di quel programma, che è un passo approvabile.
/// I processi di sistema si leggono ma non si chiudono.
/// </summary>
public sealed class SkillProcessi : ISkill
{
    /// <summary>
    /// Shared key: Guarda stores the processes to close, Chiudi reads them.
    /// </summary>
    private const string ChiaveDaChiudere = "processi.da-chiudere";
    public string Chiave => "processi";
    public string Nome => T("Processi", "Processes");
    public string Descrizione => T("Guardo cosa sta girando e chiudo il programma che chiedi.", "I look at what is running and close the program you ask for.");
    public string Icona => "Apps24";
    public string Schermata => "prest";
    public string[] IntentiChiamanti => new[] { "processi", "memoria" };

    public string Proposta(StatoPc stato)
        => T("Guardo cosa sta girando adesso?", "Should I look at what is running now?");

    public List<PassoSkill> Passi(ContestoSkill contesto) => new()
    {
        new PassoSkill { Chiave = "processi.guarda", Etichetta = T("Guardo cosa sta girando", "Looking at what is running"), Avanzamento = T("Sto leggendo i processi…", "Reading the processes…"), Livello = LivelloPasso.Verde, Esegui = Guarda },
        new PassoSkill
        {
            Chiave = "processi.chiudi", Etichetta = T("Chiudo il programma", "Closing the program"),
            Avanzamento = T("Sto chiudendo il programma…", "Closing the program…"),
            // Chiudere un processo butta via ciò che non è salvato dentro quel processo:
            // passo vero, approvazione con Comando sul pulsante.
            Livello = LivelloPasso.Giallo,
            Conferma = T("Chiudere questo programma?", "Close this program?"),
            Comando = T("Chiudi il programma", "Close the program"),
            PuntiConferma = new List<string>
            {
                T("Quello che non è stato salvato dentro quel programma si perde: chiudo di forza.", "Anything unsaved inside that program is lost: I close it by force."),
                T("Non si annulla: si riapre il programma a mano.", "It can't be undone: you reopen the program by hand."),
            },
            Cancella = true,
            Esegui = Chiudi,
        },
    };

    // ---- i passi ----

    /// <summary>Senza un nome nella frase: i processi che usano più memoria. Con un nome:
    /// chi, quanta memoria usa, e l'avviso che il lavoro non salvato lì dentro si perde.</summary>
    private EsitoPasso Guarda(ContestoSkill c)
    {
        c.Dico(T("Sto leggendo i processi…", "Reading the processes…"));
        var processi = c.Attrezzi.LeggiProcessi();
        if (processi == null)
            return EsitoPasso.Fallito("lettura processi nulla", T("Non sono riuscito a leggere i processi.", "I wasn't able to read the processes."));

        // The name is looked up inside the user's sentence; no match means the general memory list
        // is shown instead.
        var lei = DentroLaFrase.TrovaPerNome(processi, c.Frase, p => p.Nome);
        if (lei != null && !lei.Critico)
        {
            // Tutti i processi non di sistema con quel nome: il gruppo si chiude insieme.
            var nel = new List<VoceProcesso>();
            var memoria = 0d;
            // Every non-system process with the same name, ignoring case, is queued and its memory
            // summed, so all instances close together.
            foreach (var p in processi)
                if (!p.Critico && string.Equals(p.Nome, lei.Nome, System.StringComparison.OrdinalIgnoreCase)) { nel.Add(p); memoria += p.MemoriaMb; }
            // Only non-critical processes are stored, so the closing step never receives a system
            // process.
            c.Scrivi(ChiaveDaChiudere, nel);
            return new EsitoPasso
            {
                Riuscita = true,
                Racconto = T("Trovato: {0}{1}. Chiudendolo si libera la sua memoria, ma il lavoro non salvato lì dentro si perde: se c'è qualcosa da salvare, fallo prima.", "Found: {0}{1}. Closing it frees its memory, but any unsaved work inside is lost: if there's anything to save, do it first.", lei.Nome, nel.Count > 1 ? T(" ({0} processi)", " ({0} processes)", nel.Count) : ""),
                Fatto = T("{0}: {1} MB di memoria in uso", "{0}: {1} MB of memory in use", lei.Nome, Numeri.Intero(memoria)),
            };
        }
        // I processi di sistema non si chiudono.
        if (lei != null && lei.Critico)
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, FermaQui = true,
                Racconto = T("Quello è un processo di sistema e non lo chiudo: chiuderlo può bloccare il computer, e a quel punto serve un riavvio.", "That's a system process and I won't close it: closing it can freeze the computer, and then a restart is needed.") };

        // Nessun nome nella frase: chi usa più memoria adesso.
        processi.Sort((a, b) => b.MemoriaMb.CompareTo(a.MemoriaMb));
        // Sorted by memory, highest first, before the list is built.
        var esito = new EsitoPasso
        {
            Riuscita = true, NienteDaFare = true, FermaQui = true,
            Racconto = T("Chi usa più memoria adesso. Per chiuderne uno, scrivi \"chiudi\" e il nome.", "What's using the most memory right now. To close one, type \"close\" and the name."),
            Fatto = N(processi.Count, "1 processo attivo", "{0} processi attivi", "1 active process", "{0} active processes"),
        };
        var messi = 0;
        foreach (var p in processi)
        {
            // System processes are skipped and don't count towards the eight shown.
            if (p.Critico) continue;
            esito.Dettagli.Add("- " + p.Nome + ": " + Numeri.Intero(p.MemoriaMb) + " MB");
            if (++messi >= 8) break;
        }
        return esito;
    }

    /// <summary>Chiude i processi scelti al passo prima: riuscito solo se ne è stato chiuso
    /// almeno uno. Chiudere è irreversibile, va scritto nel registro.</summary>
    private static EsitoPasso Chiudi(ContestoSkill c)
    {
        var voci = c.Leggi<List<VoceProcesso>>(ChiaveDaChiudere, null);
        // Nothing stored, for example when the plan stopped at the list, is reported as nothing to
        // do, not as a failure.
        if (voci == null || voci.Count == 0)
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, Racconto = T("Non c'era niente da chiudere.", "There was nothing to close.") };

        var chiusi = 0;
        var errori = new List<string>();
        foreach (var p in voci)
        {
            c.Dico(T("Chiudo {0}…", "Closing {0}…", p.Nome));
            // Closing errors with empty text are not collected, so the error list can be shorter
            // than the failures.
            if (c.Attrezzi.ChiudiProcesso(p.Pid, p.Nome, out var errore)) chiusi++;
            else if (!string.IsNullOrWhiteSpace(errore)) errori.Add(errore);
        }
        // Success needs at least one closed process; if all fail, only the first error reaches the
        // user.
        if (chiusi == 0)
            return EsitoPasso.Fallito(ElencoDiFrasi.Unisci(errori), T("Non sono riuscito a chiuderlo{0}", "I wasn't able to close it{0}", errori.Count > 0 ? ": " + errori[0] : "."));

        // All queued entries share one name, so the first one names the whole group.
        var nome = voci[0].Nome;
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = T("Fatto: ho chiuso {0}{1}.", "Done: I closed {0}{1}.", nome, chiusi > 1 ? T(" ({0} processi)", " ({0} processes)", chiusi) : ""),
            Fatto = T("{0} chiuso", "{0} closed", nome),
            Registro = new VoceRegistro
            {
                Skill = "processi",
                Cosa = T("Chiuso il programma {0}{1}", "Closed the program {0}{1}", nome, chiusi > 1 ? T(" ({0} processi)", " ({0} processes)", chiusi) : ""),
                ComeAnnullo = T("Per riaverlo basta riaprirlo. Quello che non era salvato al momento della chiusura non torna.", "To get it back you just reopen it. What was unsaved at the moment it closed doesn't come back."),
            },
        };
    }
}
