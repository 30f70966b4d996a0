/*
 * Recognizes a worried phrase and returns a prepared reassurance, with practical steps where there
 * are any. The fears covered are breaking something, a bad click, a phone scam, advice to format,
 * and feeling unable to cope. Riconosci walks Voci in array order, and each entry's words in
 * order, and returns the first entry that has any word inside the already normalized phrase.
 * Unlike the longest-word rule in FuoriTema, the position in the array is the whole priority. Each
 * reply and step is passed to Loc.T as an Italian and an English text when Voci is built, and null
 * means no fear was recognized.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Una voce di preoccupazione: le parole con cui la si riconosce, la reazione da dare e, quando
    /// serve, i passi pratici da suggerire sotto.
    /// </summary>
    public sealed class VocePaura
    {
        /// <summary>
        /// Riconosci never reads this key; matching uses only the words.
        /// </summary>
        public string   Chiave    = "";
        /// <summary>
        /// These are searched as ordinal, case-sensitive substrings. Like the phrase, they must be
        /// lowercase and have no accents or apostrophes ("e pericoloso", "dall assistenza",
        /// "pubblicita"), or they never match.
        /// </summary>
        public string[] Parole    = Array.Empty<string>();
        /// <summary>
        /// The main reaction can point ahead to Dettagli. In ho-cliccato, the reply announces two
        /// checks "in this order"; Dettagli gives them first and second, then adds a third item on
        /// what not to do.
        /// </summary>
        public string   Risposta  = "";
        /// <summary>
        /// The steps are kept in the order written, and that order carries meaning. In
        /// finto-tecnico, hanging up comes before the advice for someone already let in, and
        /// cutting the network and changing passwords comes before checking the computer.
        /// </summary>
        public string[] Dettagli  = Array.Empty<string>();

        /// <summary>
        /// Every entry in Voci passes a single string[] as the last argument, which C# binds
        /// directly as the params array. Separate strings would be gathered into a new array, and
        /// passing nothing gives an empty one.
        /// </summary>
        public VocePaura(string chiave, string[] parole, string risposta, params string[] dettagli)
        {
            Chiave    = chiave;
            // A null word array or reply is replaced, so Riconosci can loop over the words without
            // checks; the key is stored as given.
            Parole    = parole   ?? Array.Empty<string>();
            Risposta  = risposta ?? "";
            // An explicit null for the params argument arrives here as null and becomes an empty
            // array.
            Dettagli  = dettagli ?? Array.Empty<string>();
        }
    }

    /// <summary>
    /// Le preoccupazioni più diffuse di chi usa questo programma: la paura di rompere qualcosa, il
    /// timore di aver cliccato dove non si doveva, la telefonata del finto tecnico, il consiglio di
    /// formattare e il sentirsi incapaci. Vince la prima voce che ha una parola dentro la frase.
    /// </summary>
    internal static class LaPaura
    {
        /// <summary>
        /// The phrase must already be normalized; this method does no lowercasing or accent
        /// stripping, so raw text with capitals or apostrophes can miss every entry.
        /// </summary>
        public static VocePaura Riconosci(string fraseNormalizzata)
        {
            // Null, empty or whitespace-only input returns null without scanning.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
            // The outer loop sets the priority between entries, so an earlier entry hides a later
            // one when their wording overlaps. For example, "ho cliccato dove non dovevo e non so
            // cosa fare" contains words of ho-cliccato and of non-capisco-niente, and ho-cliccato
            // wins because it comes first. The order of words inside an entry never changes the
            // result, since any hit returns that same entry.
            foreach (VocePaura v in Voci)
                foreach (string p in v.Parole)
                    if (fraseNormalizzata.Contains(p, StringComparison.Ordinal)) return v;
            // Reached only when no word of any entry occurs in the phrase.
            return null;
        }

        /// <summary>
        /// The order is the priority. For example, "microsoft mi ha chiamato, posso rompere
        /// qualcosa" contains "posso rompere qualcosa" from the first entry and "microsoft mi ha
        /// chiamato" from finto-tecnico, and Riconosci returns posso-rompere. Moving an entry up or
        /// down changes which reply such mixed phrases get.
        /// </summary>
        public static readonly VocePaura[] Voci = new[]
        {
        new VocePaura("posso-rompere",
            new[] { "posso rompere qualcosa", "rischio di rompere", "rischio di fare danni",
                    "non vorrei fare danni", "ho paura di fare danni", "faccio danni",
                    "non voglio toccare niente di importante", "non vorrei toccare niente",
                    "se schiaccio qui", "se premo qui cosa succede", "e pericoloso premere" },
            Loc.T("Il programma è fatto per non rompere niente per sbaglio: le funzioni che si limitano a guardare partono da sole; tutto quello che modifica il computer si ferma e ti chiede prima, elencandoti cosa sta per fare.",
                  "The program is built so as not to break anything by accident: the features that only look start on their own; everything that changes the computer stops and asks you first, listing what it is about to do."),
            new[] {
                Loc.T("Le cose che cancello sono file di scarto (temporanei, cache dei browser, avanzi degli aggiornamenti) e te le mostro categoria per categoria prima di toccarle. I tuoi documenti e le foto restano sempre fuori, e il Cestino si svuota solo se lo scegli tu.",
                      "The things I delete are junk files (temporary files, browser caches, update leftovers) and I show them to you category by category before touching them. Your documents and photos are always left out, and the Recycle Bin is emptied only if you choose to."),
                Loc.T("Quello che non so fare in sicurezza non lo faccio, e lo dico.",
                      "What I can't do safely, I don't do, and I say so."),
            }),

        // La risposta non dice mai che il programma ha visto qualcosa che non ha visto: dice cosa
        // controllare, che il caso sia grave o no.
        new VocePaura("ho-cliccato",
            new[] { "ho cliccato su una cosa che non dovevo", "ho cliccato dove non dovevo",
                    "ho aperto un allegato strano", "ho cliccato su un link strano",
                    "ho aperto una mail strana", "ho premuto su una pubblicita",
                    "ho scaricato una cosa strana", "temo di aver cliccato" },
            Loc.T("Un clic da solo quasi mai basta a causare problemi: nella maggior parte dei casi non succede niente. Ma due cose vanno guardate subito, e in quest'ordine.",
                  "Clicking on its own is hardly ever enough to cause trouble: most of the time nothing happens. But two things need looking at right away, in this order."),
            new[] {
                Loc.T("Prima di tutto: se hai scritto una password o i dati della carta su quella pagina, cambia quella password adesso, da un altro dispositivo, e se erano dati della carta chiama la banca. Questo viene prima di qualsiasi controllo al computer, perché lì il problema non è il computer.",
                      "First of all: if you typed a password or card details on that page, change that password now, from another device, and if it was card details call your bank. This comes before any check on the computer, because there the problem isn't the computer."),
                Loc.T("Poi il computer: fai partire un controllo completo con l'antivirus che hai già installato (Microsoft Defender va benissimo, si avvia da Sicurezza di Windows). Se è entrato qualcosa, si vede fra i programmi comparsi di recente e fra quelli che partono da soli: per l'elenco, chiedi \"cosa parte insieme a Windows?\".",
                      "Then the computer: run a full scan with the antivirus you already have (Microsoft Defender is perfectly fine, you start it from Windows Security). If something got in, it shows among recently added programs and those that start on their own: for the list, ask \"what starts with Windows?\"."),
                Loc.T("Quello che non serve: installare tre antivirus in più. Entrano in conflitto fra loro e il computer rallenta, senza guadagnare protezione.",
                      "What doesn't help: installing three more antivirus programs. They conflict with each other and the computer slows down, with no protection gained."),
            }),

        new VocePaura("finto-tecnico",
            new[] { "un tizio al telefono", "mi hanno chiamato dicendo", "mi ha chiamato uno",
                    "mi hanno telefonato dicendo", "una telefonata dall assistenza",
                    "microsoft mi ha chiamato", "mi ha chiamato la microsoft",
                    "un tecnico al telefono", "hanno chiamato dicendo che ho un virus",
                    "mi hanno detto al telefono che ho un problema al computer",
                    "mi hanno chiesto di installare un programma per il controllo remoto",
                    "mi ha chiamato dicendo", "mi hanno chiamato dalla", "mi ha chiamato qualcuno",
                    "qualcuno mi ha chiamato", "qualcuno mi ha telefonato",
                    "che sono della microsoft", "che erano della microsoft",
                    "dice di essere della microsoft", "dicono di essere della microsoft",
                    "chiamato dalla microsoft", "telefonato dalla microsoft",
                    "dall assistenza microsoft", "dal supporto microsoft", "dal supporto tecnico" },
            Loc.T("Fermati un attimo: quella è la truffa telefonica più diffusa che ci sia. Microsoft non chiama nessuno, e nessun operatore può \"vedere\" che il tuo computer ha un virus dall'esterno. Se ti stanno chiedendo di installare qualcosa per entrare nel tuo computer, è quello il pericolo, non il computer.",
                  "Stop a moment: that's the most widespread phone scam there is. Microsoft calls nobody, and no operator can \"see\" from outside that your computer has a virus. If they are asking you to install something so they can get into your computer, that is the danger, not the computer."),
            new[] {
                Loc.T("Se non hai ancora fatto niente: riattacca e basta. Non serve richiamare, non serve spiegare.",
                      "If you haven't done anything yet: just hang up. No need to call back, no need to explain."),
                Loc.T("Se hai già lasciato entrare qualcuno: stacca la rete (togli il cavo o spegni il Wi-Fi), poi cambia le password importanti da un altro dispositivo, prima quella della posta, perché da lì si recuperano tutte le altre. Se hai dato dati della carta o fatto un bonifico, chiama la banca subito.",
                      "If you have already let somebody in: disconnect from the network (pull the cable or turn off the Wi-Fi), then change the important passwords from another device, starting with your email, because every other one can be recovered from there. If you gave card details or made a transfer, call the bank right away."),
                Loc.T("Poi il computer: va controllato se è rimasto installato un programma di controllo remoto e cosa parte da solo all'accensione. Per l'elenco, chiedi \"cosa parte insieme a Windows?\".",
                      "Then the computer: check whether a remote control program is still installed and what starts on its own. For the list, ask \"what starts with Windows?\"."),
            }),

        new VocePaura("formattare",
            new[] { "mi ha detto di formattare", "conviene formattare", "e vero che devo formattare",
                    "mi hanno detto di reinstallare windows", "conviene reinstallare windows",
                    "meglio formattare" },
            Loc.T("Formattare risolve quasi sempre i problemi di software, ed è per questo che viene consigliato così spesso: cancella tutto, quindi cancella anche il problema. Ma è l'ultima soluzione: prima conviene sapere cosa non va.",
                  "Formatting fixes almost any software problem, and that's why it gets recommended so often: it wipes everything, so it wipes the problem too. But it's the last resort: first, find out what's wrong."),
            new[] {
                Loc.T("Prima si guardano tre cose, e le misuro io: quanto spazio è rimasto, quanti programmi partono da soli all'accensione, e se il disco dà segnali di guasto. Se il problema è uno di questi, formattare è fatica sprecata: dopo un mese torni al punto di prima.",
                      "There are three things to look at first, and I measure all three: how much space is left, how many programs start by themselves, and whether the drive is reporting faults. If the problem is one of those, formatting is wasted effort: a month later you're back where you started."),
                Loc.T("Se invece decidi di formattare: la copia dei tuoi file su un disco esterno viene prima di tutto, e va controllata aprendo qualche file dalla copia. Un backup che nessuno ha mai riaperto non garantisce niente.",
                      "If you do decide to format: copying your files to an external drive comes before anything else, and the copy has to be checked by opening a few files from it. A backup nobody has ever reopened guarantees nothing."),
                Loc.T("Io comunque non formatto niente e non reinstallo Windows.",
                      "Either way, I don't format anything or reinstall Windows."),
            }),

        new VocePaura("non-capisco-niente",
            new[] { "non ci capisco niente di computer", "non sono capace", "non sono pratico",
                    "sono negato", "non ci capisco nulla", "sono un disastro col computer",
                    "cosa devo premere", "non so cosa fare", "non so da dove cominciare" },
            Loc.T("Non servono conoscenze tecniche: è esattamente per questo che esiste questo programma. Scrivi con parole tue cosa non va (\"è lento\", \"si blocca\", \"lo spazio sta finendo\"): basta quello.",
                  "You don't need to understand any of it: that's exactly why this program exists. Write what's wrong in your own words (\"it's slow\", \"it freezes\", \"I'm running out of space\"): that's enough."),
            new[] {
                Loc.T("Se non sai da dove cominciare, chiedi \"come sta il computer?\": guardo le cose che contano e dico, con i numeri veri, se c'è qualcosa da sistemare.",
                      "If you don't know where to start, ask \"how is the computer doing?\": I look at the things that matter and say, with the real numbers, whether anything needs fixing."),
                Loc.T("Ogni proposta dice prima cosa cambia: se non convince, basta dire di no e non succede niente.",
                      "Every offer says first what it changes: if it doesn't convince you, just say no and nothing happens."),
            }),
        };
    }
}
