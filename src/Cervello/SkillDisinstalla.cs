/*
 * Finds the program named in the user's sentence and opens its official uninstaller, in two steps.
 * Passi builds the Giallo launch step and stores that same object in the context. This lets Trova
 * add a restore-point note to its confirmation once it knows the program is installed for the
 * whole computer. Trova reads the installed programs and stores the match under ChiaveScelto; with
 * no match, it lists the eight largest programs and stops. Avvia reads the stored program and asks
 * the tool layer to run its uninstaller.
 */
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.ViewModels;
using static BraleTra.Helpers.Loc;
namespace BraleTra.Cervello;
/// <summary>
/// Disinstallazione: cerca il programma nominato nella frase e ne apre il disinstallatore
/// ufficiale, che poi lavora nella sua finestra. Senza un nome elenca i programmi che
/// occupano di più. Per i programmi installati per tutto il computer la conferma ricorda
/// il punto di ripristino di Windows.
/// </summary>
public sealed class SkillDisinstalla : ISkill
{
    /// <summary>
    /// Context key for the program Trova picked; Avvia reads it.
    /// </summary>
    private const string ChiaveScelto = "disinstalla.scelto";
    /// <summary>
    /// Context key holding the Giallo step object itself, so Trova can change its confirmation
    /// points.
    /// </summary>
    private const string ChiaveGiallo = "disinstalla.giallo";

    public string Chiave => "disinstalla";
    public string Nome => T("Disinstallazione", "Uninstall");
    public string Descrizione => T("Trovo il programma e ne apro il disinstallatore ufficiale.", "I find the program and open its official uninstaller.");
    public string Icona => "Delete24";
    public string Schermata => "disinstalla";
    public string[] IntentiChiamanti => new[] { "disinstalla" };

    public string Proposta(StatoPc stato)
        => T("Dimmi quale programma togliere: ne apro il disinstallatore.", "Tell me which program to remove: I'll open its uninstaller.");

    public List<PassoSkill> Passi(ContestoSkill contesto)
    {
        var disinstalla = new PassoSkill
        {
            Chiave = "disinstalla.avvia", Etichetta = T("Apro il disinstallatore", "Opening the uninstaller"),
            Avanzamento = T("Sto aprendo il disinstallatore…", "Opening the uninstaller…"),
            Livello = LivelloPasso.Giallo,
            Conferma = T("Aprire il disinstallatore del programma?", "Open the program's uninstaller?"),
            Comando = T("Apri il disinstallatore", "Open the uninstaller"),
            PuntiConferma = new List<string>
            {
                T("La disinstallazione vera la fa il programma stesso, con la sua finestra: da lì in poi decidi tu.", "The actual uninstall is done by the program itself, in its own window: from there on it's your call."),
                T("Non la posso annullare io: per riavere il programma va reinstallato.", "I can't undo it: to get the program back it has to be reinstalled."),
            },
            Esegui = Avvia,
        };
        // Written only when a context exists; otherwise Trova finds nothing under this key and
        // skips the restore-point note.
        contesto?.Scrivi(ChiaveGiallo, disinstalla);
        return new List<PassoSkill>
        {
            new() { Chiave = "disinstalla.trova", Etichetta = T("Trovo il programma", "Finding the program"), Avanzamento = T("Sto cercando il programma…", "Looking for the program…"), Livello = LivelloPasso.Verde, Esegui = Trova },
            disinstalla,
        };
    }

    private EsitoPasso Trova(ContestoSkill c)
    {
        c.Dico(T("Sto leggendo i programmi installati…", "Reading the installed programs…"));
        var elenco = c.Attrezzi.LeggiProgrammi();
        // Null means the read failed, so the step fails instead of listing nothing.
        if (elenco == null)
            return EsitoPasso.Fallito("lettura programmi nulla", T("Non sono riuscito a leggere i programmi installati.", "I wasn't able to read the installed programs."));

        // A null result sends the step to the largest-programs listing below.
        var voce = DentroLaFrase.TrovaPerNome(elenco, c.Frase, p => p.Nome);
        if (voce == null)
        {
            // Sorted in place, largest first, so the listing shows the programs taking up the most
            // space.
            elenco.Sort((a, b) => b.Byte.CompareTo(a.Byte));
            var esito = new EsitoPasso
            {
                Riuscita = true, NienteDaFare = true, FermaQui = true,
                Racconto = T("Dimmi quale programma vuoi togliere (\"disinstalla \" e il nome). Questi sono quelli che occupano di più:", "Tell me which program you want gone (\"uninstall \" and the name). These are the ones taking up the most:"),
                Fatto = N(elenco.Count, "1 programma nella sezione Programmi (senza i componenti di Windows)", "{0} programmi nella sezione Programmi (senza i componenti di Windows)", "1 program in the Programs section (without Windows components)", "{0} programs in the Programs section (without Windows components)"),
            };
            // At most eight programs are listed, each both as a text detail and as an entry tied
            // to this skill's key and screen. The size is left out when it is 0.
            var messi = 0;
            foreach (var p in elenco)
            {
                esito.Dettagli.Add("- " + p.Nome + (p.Byte > 0 ? ": " + Numeri.Byte(p.Byte) : ""));
                esito.Elencati.Add(new VoceElencata { Titolo = p.Nome, Fatto = p.Byte > 0 ? Numeri.Byte(p.Byte) : "", Skill = Chiave, Schermata = Schermata });
                if (++messi >= 8) break;
            }
            return esito;
        }

        c.Scrivi(ChiaveScelto, voce);
        // La nota sul punto di ripristino va sulla conferma del passo giallo, solo per i
        // programmi installati per tutto il computer.
        var giallo = c.Leggi<PassoSkill>(ChiaveGiallo, null);
        // The note is inserted at index 0 so it becomes the first confirmation point, and only for
        // programs installed for the whole computer. The object changed is the one Passi stored.
        if (giallo != null && voce.PerTuttoIlComputer)
            giallo.PuntiConferma.Insert(0, T("Prima creo un punto di ripristino di Windows: il disinstallatore non si annulla, il punto sì.", "First I create a Windows restore point: the uninstaller can't be undone, the restore point can."));
        // The publisher is appended only when it is not blank, for example "Found: X by Y."
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = T("Trovato: {0}{1}. Il disinstallatore ufficiale si apre nella sua finestra, e lì decidi tu.", "Found: {0}{1}. The official uninstaller opens in its own window, and you decide there.", voce.Nome, string.IsNullOrWhiteSpace(voce.Editore) ? "" : T(" di {0}", " by {0}", voce.Editore)),
            Fatto = voce.Nome + (voce.Byte > 0 ? T(": {0} occupati", ": {0} taken up", Numeri.Byte(voce.Byte)) : ""),
        };
    }

    private static EsitoPasso Avvia(ContestoSkill c)
    {
        var voce = c.Leggi<VoceProgramma>(ChiaveScelto, null);
        // With no chosen program, the step ends as having nothing to do, not as a failure.
        if (voce == null)
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, Racconto = T("Nessun programma scelto.", "No program chosen.") };

        c.Dico(T("Sto aprendo il disinstallatore di {0}…", "Opening the uninstaller for {0}…", voce.Nome));
        // The uninstall is requested by program name. A non-empty message from it replaces the
        // default text on both failure and success.
        var (ok, msg) = c.Attrezzi.Disinstalla(voce.Nome);
        if (!ok)
            return EsitoPasso.Fallito("disinstallazione non riuscita",
                msg.Length > 0 ? msg : T("Il disinstallatore di {0} non è partito. Puoi provare dalla pagina Disinstallazione, o da Impostazioni di Windows.", "The uninstaller for {0} didn't start. You can try from the Uninstall programs page, or from the Windows Settings.", voce.Nome));

        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = msg.Length > 0 ? msg : T("Ho aperto il disinstallatore di {0}: da qui in poi decidi tu, nella sua finestra.", "I opened the uninstaller for {0}: from here on you decide, in its window.", voce.Nome),
            Fatto = T("disinstallatore di {0} avviato", "uninstaller for {0} started", voce.Nome),
            Registro = new VoceRegistro
            {
                Skill = "disinstalla",
                Cosa = T("Aperto il disinstallatore di {0}", "Opened the uninstaller for {0}", voce.Nome),
                ComeAnnullo = T("Se hai completato la disinstallazione e ci hai ripensato, il programma si reinstalla dal suo sito ufficiale. Se hai annullato nella sua finestra, non è cambiato niente.", "If you completed the uninstall and had second thoughts, the program is reinstalled from its official site. If you canceled in its window, nothing changed."),
            },
        };
    }
}
