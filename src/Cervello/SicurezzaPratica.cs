/*
 * Holds a fixed table of security worries, each paired with its trigger phrases, an opening answer
 * and follow-up steps, with every text passed through Loc.T as an Italian and an English version.
 * The worries are extortion emails, taken-over accounts, choosing passwords, someone using the PC,
 * sign-in passwords, mail sent in the user's name, Wi-Fi intruders and hijacked browsers.
 * Riconosci takes a sentence the caller has already normalized and scans the table in order. It
 * returns the first entry that has a trigger phrase somewhere inside that sentence. Every read of
 * Voci rebuilds the table, so each call to Riconosci works on a fresh copy. Matching only works if
 * callers normalize text the same way the stored phrases are written: lowercase, without accents,
 * and with apostrophes turned into spaces or dropped ("l account", "cant").
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// App rubate e computer usati a distanza: ricatto via mail, account presi, sospetto di controllo remoto.
///
/// Qui la risposta è utile quasi sempre, perché la paura di solito nasconde un gesto concreto: cambiare
/// una password, togliere una regola dalla posta, verificare se il PC è davvero usato da qualcun altro.
/// </summary>
internal static class SicurezzaPratica
{
    /// <summary>
    /// Because this is an expression-bodied getter, every read creates a new array of eight new
    /// VocePaura objects and calls Loc.T again for each text. Nothing is cached, and changing a
    /// returned array has no effect on later reads. Each entry passes a key, its trigger phrases,
    /// an opening answer and a list of further steps. The order of the entries matters, because
    /// Riconosci stops at the first hit. For example, "mi hanno rubato la mail, che password metto"
    /// returns account-rubato and not password-sicure, since account-rubato comes earlier. New
    /// phrases must be lowercase and accent-free, or they can never match.
    /// </summary>
    public static VocePaura[] Voci =>
    [
        new VocePaura(
            "ricatto-mail",
            ["mail di ricatto", "email di ricatto", "sanno la mia password", "dicono che sanno la mia password",
             "mi ricattano", "chiedono bitcoin", "dice che mi ha registrato", "minacciano di pubblicare",
             "sextortion", "mi hanno filmato dalla webcam", "dicono di avermi filmato"],
            Loc.T("Non pagare e non rispondere: è una delle truffe più diffuse via email, e quasi sempre chi la manda " +
                "non ha niente in mano. La password che ti hanno scritto quasi sempre viene da una fuga di dati vecchia " +
                "di anni, di un sito qualsiasi dove ti eri iscritto: la comprano a pacchi e la usano per far sembrare " +
                "vera la minaccia.",
                  "Don't pay and don't reply: it's one of the most widespread email scams, and almost always whoever " +
                "sends it has nothing in hand. The password they wrote to you almost always comes from a data leak years old, " +
                "from some site you had signed up to: they buy them by the crate and use them to make the threat look real."),
            [
                Loc.T("Rispondere o pagare fa una cosa sola: dice a chi ha mandato la mail che l'indirizzo è vivo e che la persona si spaventa. Da lì in poi ne arrivano altre.",
                      "Replying or paying does one thing only: it tells whoever sent the email that the address is alive and that the person gets frightened. From then on more of them arrive."),
                Loc.T("La cosa utile da fare, invece: se quella password la usi ancora da qualche parte, cambiala adesso, " +
                      "su tutti i siti dove l'hai riusata. E accendi la verifica in due passaggi almeno sulla posta.",
                      "The useful thing to do instead: if you still use that password somewhere, change it now, " +
                      "on every site where you reused it. And turn on two-step verification at least on your email."),
                Loc.T("Su haveibeenpwned.com puoi controllare in quali fughe di dati è finito il tuo indirizzo: è un servizio serio e non chiede password, solo l'indirizzo email.",
                      "On haveibeenpwned.com you can check which data leaks your address ended up in: it's a serious service and it doesn't ask for passwords, only the email address."),
                Loc.T("E la webcam: se ti tranquillizza, un pezzetto di nastro sull'obiettivo costa niente. Ma quella mail non è la prova che qualcuno ti stia guardando.",
                      "And the webcam: if it puts your mind at rest, a bit of tape over the lens costs nothing. But that email isn't proof that anybody is watching you."),
            ]),

        new VocePaura(
            "account-rubato",
            ["mi hanno rubato l account", "mi hanno rubato la mail", "mi hanno rubato facebook",
             "mi hanno hackerato l account", "non entro piu nel mio account", "hanno cambiato la mia password",
             "qualcuno e entrato nel mio account", "mi hanno rubato il profilo",
             "stole my account", "stole my", "hacked my account", "stolen account", "someone hacked my",
             "cant get into my account", "locked out of my account"],
            Loc.T("C'è un ordine preciso, e conta più di qualsiasi altra cosa: si comincia dalla posta. L'indirizzo email " +
                "è la chiave con cui si recuperano tutti gli altri account: finché quello non è al sicuro, riprendersi " +
                "Facebook non serve a niente.",
                  "There's a precise order, and it counts more than anything else: you start from the email. The email " +
                "address is the key the other accounts are recovered with: until that one is safe, getting Facebook back is worth nothing."),
            [
                Loc.T("1. Entra nella posta e cambia la password. Se non ci riesci nemmeno lì, usa il recupero del " +
                      "provider (Gmail, Libero, Outlook) da un dispositivo che usi di solito, che aiuta a farsi riconoscere.",
                      "1. Get into the email and change the password. If you can't even do that, use the provider's " +
                      "recovery (Gmail, Libero, Outlook) from a device you normally use, which helps them recognize you."),
                Loc.T("2. Nella posta cerca le regole o i filtri, e guarda se qualcuno ne ha aggiunta una che inoltra o " +
                      "cancella i messaggi. Quasi nessuno lo controlla, ed è il modo in cui chi ha preso l'account continua " +
                      "a leggere la posta anche dopo il cambio di password.",
                      "2. In the email look for the rules or the filters, and see whether somebody has added one that forwards or " +
                      "deletes messages. Almost nobody checks this, and it's how whoever took the account keeps reading the email " +
                      "even after the password is changed."),
                Loc.T("3. Accendi la verifica in due passaggi sulla posta, e chiudi le sessioni aperte (nelle impostazioni di sicurezza c'è \"dispositivi collegati\" o \"sessioni attive\": da lì puoi disconnettere tutti i dispositivi).",
                      "3. Turn on two-step verification on the email, and close the open sessions (in the security settings there's \"connected devices\" or \"active sessions\": from there you can sign out every device)."),
                Loc.T("4. Solo a questo punto recupera l'account social e avvisa i tuoi contatti: probabilmente da quel profilo hanno scritto anche a loro chiedendo soldi.",
                      "4. Only at this point recover the social account and warn your contacts: they have probably been written to from that profile asking for money."),
            ]),

        new VocePaura(
            "password-sicure",
            ["password sicure", "come faccio password sicure", "una buona password", "che password metto",
             "password robusta", "come scelgo la password",
             "strong password", "secure password", "good password", "how do i make a password", "what password should i use"],
            Loc.T("La cosa che conta di più è la lunghezza, non i caratteri strani: quattro parole messe in fila " +
                "(\"divano-quercia-nuvola-mare\") sono più difficili da scoprire di \"P@ssw0rd!\" e molto più facili da ricordare.",
                  "What counts most is the length, not the odd characters: four words in a row (\"sofa-oak-cloud-sea\") " +
                "are harder to work out than \"P@ssw0rd!\" and much easier to remember."),
            [
                Loc.T("Soprattutto, una password diversa per ogni sito. Il modo in cui vengono rubati gli account non è " +
                      "quasi mai qualcuno che indovina: è una fuga di dati da un sito qualsiasi, e la stessa password provata su tutti gli altri.",
                      "Above all, a different password for every site. The way accounts get stolen is almost never somebody " +
                      "guessing: it's a data leak from some site or other, and the same password tried on all the rest."),
                Loc.T("Per ricordarle tutte c'è il gestore di password: ne ricordi una sola, lui tiene tutte le altre. Ce ne sono di gratuiti e seri, e uno è già dentro il tuo browser.",
                      "To remember them all there's the password manager: you remember one, it keeps all the others. There are free and serious ones, and one is already inside your browser."),
                Loc.T("E la verifica in due passaggi vale più di qualsiasi password lunga: anche se te la rubano, senza il " +
                      "secondo codice non entrano. Accendila almeno sulla posta e sulla banca.",
                      "And two-step verification is worth more than any long password: even if they steal it, without the second code " +
                      "they don't get in. Turn it on at least on the email and on the bank."),
            ]),

        new VocePaura(
            "qualcuno-usa-il-pc",
            ["qualcuno usa il mio pc", "usa il mio computer di nascosto", "qualcuno entra nel mio pc",
             "qualcuno lo usa quando non ci sono", "controllare se qualcuno usa il pc", "qualcuno mi spia dal computer"],
            Loc.T("Con certezza non te lo so dire: né sì né no. Si guarda in tre posti.",
                  "I can't tell you for certain, neither yes nor no. There are three places to look."),
            [
                Loc.T("Gli accessi: Windows si segna quando qualcuno entra. Si vedono nel Visualizzatore eventi, in Registri di Windows → Sicurezza. È tecnico da leggere, ma le date degli accessi si riconoscono.",
                      "The sign-ins: Windows makes a note when somebody logs in. They can be seen in Event Viewer, under Windows Logs > Security. It's technical to read, but the sign-in dates are recognizable."),
                Loc.T("Cosa è cambiato: i programmi installati di recente e i file modificati quando tu non c'eri. Per i " +
                      "programmi chiedi \"cosa è cambiato?\"; per i file, in Esplora file ordina le tue cartelle per data di modifica.",
                      "What has changed: the recently installed programs and the files modified when you were not there. For the " +
                      "programs, ask \"what changed?\"; for the files, sort your folders by date modified in File Explorer."),
                Loc.T("La cronologia del browser, che è il posto dove si lasciano più tracce.",
                      "The browser history, which is the place where most traces are left."),
                Loc.T("E la protezione, che vale più di qualsiasi controllo: una password all'accesso, il blocco dello " +
                      "schermo (tasto Windows + L quando ti alzi) e il blocco automatico dopo pochi minuti. Se il computer sta in " +
                      "un posto dove passa gente, la cifratura del disco è l'unica cosa che protegge davvero i file.",
                      "And the protection, which is worth more than any check: a password at sign-in, the screen lock (Windows key + L " +
                      "when you get up) and the automatic lock after a few minutes. If the computer sits somewhere people walk past, " +
                      "drive encryption is the only thing that really protects the files."),
            ]),

        new VocePaura(
            "password-accensione",
            ["password all accensione", "mettere una password al computer", "password per entrare nel pc",
             "devo mettere la password al pc", "conviene mettere una password"],
            Loc.T("Sì, e costa due minuti: Impostazioni → Account → Opzioni di accesso. Fra password, PIN e " +
                "riconoscimento del volto o dell'impronta, il PIN è il più comodo, e non è meno sicuro, perché vale solo " +
                "su quel computer e non viaggia da nessuna parte.",
                  "Yes, and it costs two minutes: Settings > Accounts > Sign-in options. Between password, PIN and face or " +
                "fingerprint recognition, the PIN is the handiest, and it is no less safe, because it only works on that " +
                "computer and travels nowhere."),
            [
                Loc.T("Quello che una password non fa: se qualcuno porta via il computer e smonta il disco, i tuoi file si " +
                      "leggono lo stesso da un altro computer. Contro quello serve la cifratura del disco (BitLocker), che è " +
                      "un'altra cosa e va attivata a parte.",
                      "What a password doesn't do: if somebody takes the computer away and pulls out the drive, your files can be " +
                      "read all the same from another computer. Against that you need drive encryption (BitLocker), which is " +
                      "another thing and has to be turned on separately."),
                Loc.T("Se scegli di cifrare: la chiave di ripristino va salvata fuori da quel computer, e senza quella " +
                      "nessuno può recuperare i dati, nemmeno tu. È il prezzo della cifratura, e va saputo prima.",
                      "If you choose to encrypt: the recovery key has to be saved outside that computer, and without it the data " +
                      "can't be recovered, not even by you. That's the price of encryption, and it has to be known beforehand."),
            ]),

        new VocePaura(
            "mail-da-solo",
            ["il pc manda mail da solo", "manda mail da solo", "mandano mail dal mio indirizzo",
             "i miei contatti ricevono mail strane", "hanno mandato mail a nome mio", "il mio indirizzo manda spam"],
            Loc.T("Quasi sempre non è il computer: è l'account di posta. Chi manda quelle email non ha bisogno di " +
                "entrare nel tuo computer: gli basta la password della posta, e la usa da casa sua.",
                  "Almost always it isn't the computer: it's the email account. Whoever sends those messages doesn't need " +
                "to get into your computer: the email password is enough, and they use it from their own home."),
            [
                Loc.T("C'è anche il caso in cui il tuo indirizzo viene solo scritto come mittente (falsificarlo è banale, " +
                      "si chiama spoofing) senza che nessuno sia entrato davvero. Lo capisci da un dettaglio: se nella tua " +
                      "cartella \"Posta inviata\" quei messaggi non ci sono, il tuo account è probabilmente pulito.",
                      "There's also the case where your address is merely written as the sender (faking it is trivial, " +
                      "it's called spoofing) without anybody having got in at all. You can tell from one detail: if those " +
                      "messages aren't in your \"Sent\" folder, your account is probably clean."),
                Loc.T("Se invece ci sono: cambia subito la password della posta, controlla le regole di inoltro (è lì che si nascondono), " +
                      "chiudi le sessioni attive e accendi la verifica in due passaggi.",
                      "If they're there instead: change the email password right away, check the forwarding rules (that is where " +
                      "they hide), close the active sessions and turn on two-step verification."),
                Loc.T("Sul computer, per i programmi installati di recente chiedi \"cosa è cambiato?\", per quelli che " +
                      "partono da soli \"cosa parte insieme a Windows?\".",
                      "On the computer, for recently installed programs ask \"what changed?\", and for the ones that start " +
                      "on their own, \"what starts with Windows?\"."),
            ]),

        new VocePaura(
            "chi-usa-il-wifi",
            ["chi si e collegato al mio wifi", "chi usa il mio wifi", "qualcuno usa il mio wifi",
             "vedere chi e collegato alla rete", "chi e attaccato al mio wifi"],
            Loc.T("Si guarda dal router, non dal computer: si apre il browser e si va all'indirizzo del router (di solito " +
                "192.168.1.1 o 192.168.0.1), si entra con la password stampata sotto l'apparecchio, e si cerca la pagina " +
                "dei dispositivi collegati.",
                  "You look from the router, not from the computer: you open the browser and go to the router's address (usually " +
                "192.168.1.1 or 192.168.0.1), you sign in with the password printed under the box, and you look for the " +
                "connected devices page."),
            [
                Loc.T("L'elenco che trovi è pieno di nomi criptici: telefoni, TV, telecamere e assistenti vocali di casa tua che non riconosci a colpo d'occhio. Il modo pratico di leggerlo è spegnere il Wi-Fi di un dispositivo alla volta e vedere quale sparisce.",
                      "The list you find is full of cryptic names: phones, TVs, cameras and voice assistants of your own home that you don't recognize at a glance. The practical way to read it is to turn off the Wi-Fi of one device at a time and see which one disappears."),
                Loc.T("Senza indagare, la strada più semplice è cambiare la password del Wi-Fi. Tutti i dispositivi ti " +
                      "chiederanno la nuova, e chi non ce l'ha resta fuori. Controlla anche che la protezione sia WPA2 o " +
                      "WPA3, non WEP: quella si apre in pochi minuti.",
                      "Without investigating, the simplest way is to change the Wi-Fi password. Every device will ask you for the new one, " +
                      "and whoever doesn't have it stays out. Check as well that the protection is WPA2 or WPA3, not WEP: that one opens in a few minutes."),
                Loc.T("E la password del router (quella per entrare nella pagina, non quella del Wi-Fi): se è ancora \"admin\", cambiala.",
                      "And the router password (the one to get into the page, not the Wi-Fi one): if it is still \"admin\", change it."),
            ]),
        new VocePaura(
            "browser-dirottato",
            ["mi e cambiata la pagina iniziale", "pagina iniziale del browser", "il browser mi apre pagine strane",
             "si apre una pagina che non conosco", "e cambiato il motore di ricerca", "troppa pubblicita mentre navigo", "mi si aprono finestre di pubblicita"],
            Loc.T("Questo è il segno tipico di un'estensione del browser che nessuno ha invitato: arrivano insieme a " +
                "programmi gratuiti scaricati in fretta, e cambiano pagina iniziale e motore di ricerca perché quello è " +
                "il loro guadagno.",
                  "This is the typical sign of a browser extension nobody invited: they arrive together with free programs " +
                "downloaded in a hurry, and they change the home page and the search engine because that's how they earn."),
            [
                Loc.T("Si guarda nelle estensioni del browser (in Chrome ed Edge: menu → Estensioni) e si toglie tutto quello che non riconosci. Poi si rimette la pagina iniziale nelle impostazioni.",
                      "You look in the browser extensions (in Chrome and Edge: menu > Extensions) and you remove everything " +
                      "you don't recognize. Then you set the home page back in the settings."),
                Loc.T("Se torna, quasi sempre c'è anche un programma installato: per quelli installati di recente chiedi " +
                      "\"cosa è cambiato?\", per quelli che partono da soli \"cosa parte insieme a Windows?\".",
                      "If it comes back, almost always there's an installed program as well: for recently installed ones ask " +
                      "\"what changed?\", for the ones that start on their own \"what starts with Windows?\"."),
                Loc.T("Se non se ne viene fuori: nelle impostazioni del browser c'è una voce per riportarle ai valori " +
                      "predefiniti. Di solito non perdi i preferiti né le password salvate.",
                      "If nothing else works: the browser settings have an option to reset them to their defaults. Usually you " +
                      "don't lose your bookmarks or your saved passwords."),
            ]),
    ];

    /// <summary>La prima voce che ha una delle sue frasi contenuta nella frase data, o null.</summary>
    public static VocePaura? Riconosci(string fraseNormalizzata)
    {
        // Blank or null input returns null before the table is built. The check also keeps
        // Contains from being called on a null string, which would throw an exception.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
        // Voci is read once here, so a single fresh table serves the whole scan. Entries are tried
        // in the order they are declared, and within an entry the phrases are tried in the order
        // listed. The first phrase found as a substring ends the search. The comparison is
        // ordinal, so it is exact about case and accents. "Mi hanno rubato l'account" does not
        // match "mi hanno rubato l account" unless the caller has already lowercased it and
        // replaced the apostrophe with a space. Short phrases such as "stole my" match anywhere
        // inside a longer sentence.
        foreach (var c in Voci)
            foreach (var p in c.Parole)
                if (fraseNormalizzata.Contains(p, StringComparison.Ordinal)) return c;
        // This line is reached only when no phrase of any entry occurs in the sentence. The caller
        // then receives null and has to handle the no-match case itself.
        return null;
    }
}
