/*
 * Recognizes requests for things the program does not do, and pairs each one with a prepared
 * answer. VoceNonFatta holds one entry: a key, the normalized phrases that trigger it, and up to
 * three sentences (what is not done, what can be offered instead, and who does it). CosaNonFaccio
 * keeps the entries in a static array. That array's Loc.T texts are evaluated once, when it is
 * initialized. Riconosci scans the array in order against a sentence the caller has already
 * normalized, and returns the first entry with a matching phrase, or null.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Le cose che sembrano richieste tecniche ma non lo sono, e la risposta giusta.
    ///
    /// "Non la trovo" senza nient'altro costringe chi legge a chiedersi se è lui che ha sbagliato a porre la domanda; "non la
    /// trovo, perché è fatta così" non lascia niente in sospeso.
    /// </summary>
    public sealed class VoceNonFatta
    {
        /// <summary>Per il test, così ogni frase ha la sua chiave e si vede quale è stata scritta male.</summary>
        public string Chiave = "";

        /// <summary>Le parole della persona, già normalizzate: minuscole, senza accenti, spazi singoli.</summary>
        public string[] Parole = new string[0];

        /// <summary>La prima frase, quella che dice cosa non faccio.</summary>
        public string NonLoFaccio = "";

        /// <summary>La seconda: quale fatto posso prendere, quando ci sono fatti in ballo. Niente numeri, niente "perché è sbagliato".</summary>
        public string Invece = "";

        /// <summary>Facoltativa e apposta: per le cose toccate anche da un altro programma dico una volta chi è, invece di sottintenderlo.</summary>
        public string ChiLoFa = "";

        /// <summary>
        /// Every argument except chiave is replaced by an empty value when null, so anyone reading
        /// an entry never meets a null phrase array or a null sentence.
        /// </summary>
        public VoceNonFatta(string chiave, string[] parole, string nonLoFaccio, string invece = "", string chiLoFa = "")
        {
            // The key is stored as given, so a null key stays null; it is the only field with no
            // default.
            Chiave = chiave;
            // A null list becomes an empty array, which Riconosci loops over without ever
            // matching, so such an entry can never be returned.
            Parole = parole ?? new string[0];
            NonLoFaccio = nonLoFaccio ?? "";
            // An empty Invece or ChiLoFa means that sentence is simply absent: the overclock entry
            // leaves ChiLoFa empty, and the password entry passes "" for Invece and fills only
            // ChiLoFa.
            Invece = invece ?? "";
            ChiLoFa = chiLoFa ?? "";
        }
    }

    /// <summary>
    /// Holds no state beyond the table Voci, which is built once and which Riconosci only reads.
    /// </summary>
    internal static class CosaNonFaccio
    {
        /// <summary>La prima voce riconosciuta nella frase, nell'ordine della tabella, altrimenti null.</summary>
        public static VoceNonFatta Riconosci(string fraseNormalizzata)
        {
            // Null, empty or blank input returns null before any padding, so a blank sentence
            // never reaches the phrase loop.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;

            // Uno spazio davanti a ogni parola, così "bios" non prende "abios".
            string q = " " + fraseNormalizzata + " ";

            // Entries are tried in table order and phrases in list order, and the first hit wins
            // no matter where it sits in the sentence. For "vorrei cambiare il bios e togliere il
            // virus", togliere-virus is tried before bios and "togliere il virus" matches, so that
            // entry is returned.
            foreach (VoceNonFatta v in Voci)
            {
                // Phrases are compared exactly as written, so they must already be in the
                // normalized form of the input: lowercase, no accents, single spaces, as in "come
                // si dice in inglese".
                foreach (string p in v.Parole)
                {
                    // Only the start of a phrase is tied to a word boundary, and the leading space
                    // added to q lets a phrase at the very start of the sentence match too.
                    // Nothing requires a space after the phrase, so "cracc" also matches
                    // "craccare" and "overclock" matches "overclocking". An empty phrase would
                    // become a single space and match any sentence.
                    if (q.Contains(" " + p, StringComparison.Ordinal)) return v;
                }
            }

            // Null means no entry was recognized; an empty table gives the same result.
            return null;
        }

        /// <summary>
        /// Tutte le voci, nell'ordine in cui vengono provate. L'ordine non è ornamentale: conta quale parola si trova prima, e fra
        /// le altre possibilità, se una frase ne contiene più d'una ("vorrei cambiare il bios e togliere il virus").
        /// </summary>
        public static readonly VoceNonFatta[] Voci =
        {
            new VoceNonFatta(
                "tradurre",
                new[] { "traduci", "traducimi", "tradurre questa", "traduzione di questa", "traducimi questa", "come si dice in inglese", "come si dice in italiano", "correggimi questo testo" },
                Loc.T("Tradurre e scrivere testi non lo faccio: non è una cosa che so fare.", "Translating and writing text isn't something I do: I'm not able to."),
                Loc.T("Guardo solo dentro questo computer: misuro come sta e sistemo quello che so sistemare. Per tradurre o scrivere serve un altro programma.", "I only look inside this computer: I measure how it's doing and fix what I know how to fix. Translating or writing needs a different program.")),

            new VoceNonFatta(
                "formattare",
                new[] { "formatta il", "formatta tutto", "formatta questo", "formattare il", "formattare tutto", "formattazione", "formattarlo", "formattami", "formatto tutto", "vorrei formattare", "devo formattare", "meglio formattare" },
                Loc.T("Formattare non lo faccio: non è una cosa che so fare. Cancellare un disco intero è una decisione che resta in mano tua.", "Formatting isn't something I do: I simply can't. Wiping a whole drive is a decision that stays in your hands."),
                Loc.T("Quasi sempre chi dice \"formatto tutto\" vuole solo un computer che vada. Per un controllo di spazio, avvio, memoria ed errori di Windows, scrivi \"fammi un controllo\".", "Almost always, someone who says \"I'll wipe it all\" just wants a computer that works. For a check of space, startup, memory and Windows errors, write \"run a check\"."),
                Loc.T("Se decidi davvero di rifare tutto: Windows ha \"Reimposta il PC\" nelle sue impostazioni, e permette di tenere i file personali. Ma prima fai un backup dei tuoi file: è la parte che non si recupera.", "If you really do decide to start over: Windows has \"Reset this PC\" in its own settings, and it can keep your personal files. But back up your files first: that's the part you can't get back.")),

            new VoceNonFatta(
                "reinstallare-windows",
                new[] { "reinstalla windows", "reinstallare windows", "reinstallare il sistema", "rifare windows", "rimettere windows", "reinstallazione di windows", "reinstalla il sistema operativo" },
                Loc.T("Reinstallare Windows non lo faccio: è una cosa che riparte da zero e che deve decidere una persona, non un programma.", "Reinstalling Windows isn't something I do: it starts everything from scratch, and that's a person's decision, not a program's."),
                Loc.T("Prima conviene vedere se serve davvero: molti computer che \"vanno riformattati\" hanno solo un disco pieno, venti programmi in avvio e aggiornamenti fermi da mesi. Se dopo averli sistemati va ancora male, almeno lo sai con certezza.", "First, check whether it's really needed: plenty of computers that \"need wiping\" just have a full drive, twenty programs at startup and updates stuck for months. If it still runs badly once those are sorted, at least you know for sure."),
                Loc.T("Windows lo fa da solo con \"Reimposta il PC\", e sa anche tenere i file personali.", "Windows does it on its own with \"Reset this PC\", and it can keep your personal files.")),

            new VoceNonFatta(
                "togliere-virus",
                new[] { "togli il virus", "togliere il virus", "rimuovi il virus", "eliminare il virus", "togli il malware", "rimuovi il malware", "elimina il malware", "pulisci il virus", "disinfetta", "controlla se ci sono virus", "ci sono virus", "cerca virus", "cerca i virus", "cerca un virus", "scansione virus", "scansione antivirus", "controlla i virus", "controllo virus", "scan for viruses", "check for viruses", "run a virus scan" },
                Loc.T("Togliere un virus non lo faccio: non sono un antivirus e non ho un motore di scansione. Farlo a metà sarebbe peggio che non farlo.", "Removing a virus isn't something I do: I'm not an antivirus and I have no scanning engine. Doing it halfway would be worse than not doing it at all."),
                Loc.T("So guardare i segnali che si vedono da fuori: cosa parte da solo senza una firma riconosciuta, quali siti hanno il permesso di mandarti notifiche, cosa sta consumando adesso.", "I can look at the signs you can see from outside: what starts on its own without a recognized signature, which sites are allowed to send you notifications, what is using the machine right now."),
                Loc.T("La scansione vera la fa Sicurezza di Windows: aprila e lancia un controllo completo. Se hai un altro antivirus installato, usa quello, ma uno solo.", "The real scan is done by Windows Security: open it and run a full check. If you have another antivirus installed, use that one, but only one.")),

            new VoceNonFatta(
                "attivare-windows",
                new[] { "attivare windows", "cracc", "seriale di windows", "chiave di windows gratis", "licenza di windows gratis", "attivatore" },
                Loc.T("L'attivazione di Windows non la tocco: è una cosa di Microsoft, e BraleTra non c'entra niente.", "I don't touch Windows activation: that's Microsoft's business, and BraleTra has nothing to do with it."),
                Loc.T("So dirti se questo Windows risulta attivato: è una misura come le altre.", "I can tell you whether this Windows shows as activated: that's a measurement like any other."),
                Loc.T("Se non lo è, si sistema dalle impostazioni di Windows, alla voce Attivazione.", "If it isn't, you sort it out in the Windows settings, under Activation.")),

            new VoceNonFatta(
                "bios",
                new[] { "cambia il bios", "aggiorna il bios", "flash del bios", "entrare nel bios", "modifica il bios", "impostazioni del bios", "aggiornare il bios" },
                Loc.T("Del BIOS non tocco niente. È l'unica parte del computer dove un errore non si annulla: si resta con un computer che non si accende.", "I touch nothing in the BIOS. It's the one part of a computer where a mistake can't be undone: you're left with a computer that won't turn on."),
                Loc.T("Del BIOS ti so dire la versione e la data, insieme al modello della scheda madre.", "What I can tell you about the BIOS is its version and date, along with the motherboard model."),
                Loc.T("Gli aggiornamenti del BIOS li fa il produttore del computer, dal suo sito e con le sue istruzioni. È l'unico posto da cui prenderli.", "BIOS updates come from the manufacturer of the computer, from their site and with their instructions. That's the only place to get them.")),

            new VoceNonFatta(
                "overclock",
                new[] { "overclock", "overcloccare", "alzare la frequenza", "spingere la cpu", "spingere il processore", "undervolt" },
                Loc.T("L'overclock non lo faccio: si fa dal BIOS, cambia le tensioni, e le conseguenze vanno dal computer instabile al componente danneggiato.", "Overclocking isn't something I do: it's done from the BIOS, it changes voltages, and the outcome ranges from an unstable computer to a damaged component."),
                Loc.T("Per andare più veloce senza rischiare c'è parecchio da fare prima: alleggerire l'avvio, liberare spazio, vedere chi sta consumando adesso. Su un computer normale quello si sente, l'overclock quasi no.", "There's plenty to do before that if you want more speed without the risk: lighten the startup, free up space, see what is using the machine right now. On a normal computer you feel those, overclocking hardly at all.")),

            new VoceNonFatta(
                "recuperare-password",
                new[] { "recupera la password", "recuperare la password", "ho perso la password", "password dimenticata", "sbloccare windows", "togliere la password", "recuperami la password", "recuperami le password", "mi recuperi la password", "recupero della password", "recuperare le password", "dimmi la password" },
                Loc.T("Le password non le recupero e non le tolgo: se un programma potesse farlo, non servirebbero a niente.", "I don't recover passwords and I don't remove them: if a program could do that, they would be worth nothing."),
                "",
                Loc.T("Per l'accesso a Windows la procedura è quella di Microsoft, dalla pagina di recupero dell'account. Per gli altri programmi, ognuno ha la sua.", "For signing in to Windows the way through is Microsoft's, from their account recovery page. Every other program has its own.")),
        };
    }
}
