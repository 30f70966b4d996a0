/*
 * Matches Windows error codes written as 0x plus eight hex digits inside a phrase against a fixed
 * table of explained codes, each with texts in two languages picked through Loc.T, and declares a
 * plain entry type for stop codes. Riconosci lowercases the phrase and returns the first table
 * entry whose code occurs in it. CEnUnCodiceCheNonConosco runs Riconosci first, and only when that
 * finds nothing does it pull out the first eight-digit code with a regular expression. A caller
 * can therefore tell a known code, an unknown code and no code apart. No state is kept between
 * calls: the table is rebuilt on every read of Voci.
 */
using System;
using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// I codici numerici che Windows e i programmi mostrano al posto di una
    /// spiegazione: per ciascuno, dove lo si incontra, che cosa vuol dire e
    /// che cosa conviene fare.
    /// </summary>
    internal static class CodiciEsadecimali
    {
        /// <summary>
        /// Expression-bodied property: every read runs the initializer again and builds a new array
        /// with new entries, so a caller that changes the array or an entry affects only its own
        /// copy. It also means every call to Riconosci, and through it to CEnUnCodiceCheNonConosco,
        /// builds the whole table afresh. Codes must be written in lowercase, because Riconosci
        /// compares them against lowercased text with an ordinal match; an entry spelled 0x8007000E
        /// would never be found. Order counts too: when a phrase holds two codes from the table,
        /// the one listed earlier wins.
        /// </summary>
        public static VoceCodiceHex[] Voci => new VoceCodiceHex[]
        {
            new VoceCodiceHex(
                "0x80070002",
                "ERROR_FILE_NOT_FOUND",
                Loc.T("quasi sempre in Windows Update", "almost always in Windows Update"),
                Loc.T(
                    "Windows è andato a prendere un file che gli serviva e non l'ha trovato dove doveva essere.",
                    "Windows went to fetch a file it needed and didn't find it where it was supposed to be."),
                Loc.T(
                    "Negli aggiornamenti è il codice tipico di una cache di download rimasta a metà. Lo strumento di risoluzione problemi di Windows Update la rifà da capo, e non tocca nessun documento.",
                    "In updates it's the typical code of a download cache left half done. The Windows Update troubleshooter rebuilds it from scratch, and it touches no document of yours.")),

            new VoceCodiceHex(
                "0x80070003",
                "ERROR_PATH_NOT_FOUND",
                Loc.T("in Windows Update e nelle installazioni", "in Windows Update and in installations"),
                Loc.T(
                    "È simile a 0x80070002: qui non manca un file, manca la cartella in cui doveva stare.",
                    "It's similar to 0x80070002: here it isn't a file that's missing, it's the folder it was supposed to be in."),
                Loc.T(
                    "Vale la stessa soluzione: fai ricreare a Windows la cartella dei download degli aggiornamenti con il suo strumento di risoluzione problemi.",
                    "The same fix works: let Windows rebuild the update download folder with its troubleshooter.")),

            new VoceCodiceHex(
                "0x80070005",
                "ERROR_ACCESS_DENIED",
                Loc.T("ovunque: aggiornamenti, installazioni, cartelle, servizi", "everywhere: updates, installations, folders, services"),
                Loc.T(
                    "Accesso negato. Qualcuno (Windows, un antivirus o i permessi di una cartella) ha negato l'operazione.",
                    "Access denied. Something (Windows, an antivirus or the permissions on a folder) refused the operation."),
                Loc.T(
                    "È il codice che più spesso si risolve rifacendo la stessa cosa da amministratore. Se capita su una cartella tua, di solito è un antivirus che la sta proteggendo: guarda cosa ha bloccato prima di forzare qualcosa.",
                    "It's the code that most often clears up by doing the same thing again as administrator. If it happens on a folder of yours, usually an antivirus is protecting it: check what it blocked before forcing anything.")),

            new VoceCodiceHex(
                "0x80004005",
                "E_FAIL",
                Loc.T("in molti contesti: app, macchine virtuali, archivi compressi", "in many places: apps, virtual machines, compressed archives"),
                Loc.T(
                    "Errore non specificato. È il modo che ha Windows di dire \"è andata male\" quando il programma non gli ha detto altro.",
                    "Unspecified error. It's the way Windows says it went badly when the program told it nothing more."),
                Loc.T(
                    "Da solo non dice niente, e il programma che lo mostra spesso non sa dire di più. Conta quello che stavi facendo quando è comparso: è quello, non il codice, a dire dove guardare.",
                    "On its own it says nothing, and the program that shows it often can't tell you more. What counts is what you were doing when it appeared: that, not the code, says where to look.")),

            new VoceCodiceHex(
                "0x8007000e",
                "E_OUTOFMEMORY",
                Loc.T("quando la memoria è agli sgoccioli", "when the memory is running out"),
                Loc.T(
                    "Memoria insufficiente: l'operazione ha chiesto più memoria di quanta ce ne fosse libera.",
                    "Not enough memory: the operation asked for more memory than there was free."),
                Loc.T(
                    "Chiudi qualche programma e riprova. Se torna spesso con poco aperto, il problema è quanta memoria ha questo computer, non l'operazione che stavi facendo.",
                    "Close a few programs and try again. If it comes back often with little open, the problem is how much memory this computer has, not the operation you were doing.")),

            new VoceCodiceHex(
                "0x80070070",
                "ERROR_DISK_FULL",
                Loc.T("negli aggiornamenti e nelle installazioni", "in updates and installations"),
                Loc.T(
                    "Spazio su disco insufficiente: l'operazione ha bisogno di più spazio di quanto ne resti libero sul disco di Windows.",
                    "Not enough disk space: the operation needs more space than is left free on the Windows drive."),
                Loc.T(
                    "È uno dei pochi codici che dice esattamente cosa fare: liberare spazio sul disco di Windows. Gli aggiornamenti grossi ne chiedono parecchio in più di quanto pesano.",
                    "It's one of the few codes that says exactly what to do: free space on the Windows drive. Big updates need a good deal more space than their own size.")),

            new VoceCodiceHex(
                "0x8007001f",
                "ERROR_GEN_FAILURE",
                Loc.T("su periferiche e dischi esterni", "on devices and external drives"),
                Loc.T(
                    "Guasto generico della periferica: Windows ha parlato con un dispositivo e la risposta non aveva senso.",
                    "Generic device failure: Windows talked to a device and the answer made no sense."),
                Loc.T(
                    "Su una chiavetta o un disco esterno, prova un'altra porta e un altro cavo prima di concludere qualcosa: sono la causa più frequente e la più facile da escludere.",
                    "On a USB drive or an external drive, try another port and another cable before concluding anything: they're the most frequent cause and the easiest to rule out.")),

            new VoceCodiceHex(
                "0x800705b4",
                "ERROR_TIMEOUT",
                Loc.T("in Windows Update e nei servizi", "in Windows Update and in services"),
                Loc.T(
                    "Tempo scaduto: l'operazione non ha risposto entro il tempo che Windows le aveva dato.",
                    "Time ran out: the operation didn't answer within the time Windows gave it."),
                Loc.T(
                    "Spesso basta riprovare, meglio se il computer non sta già facendo altro. Se si ripete sempre nello stesso punto, il sospetto si sposta su ciò che sta rallentando.",
                    "Often trying again is enough, ideally when the computer isn't busy with something else. If it always happens at the same point, look at whatever is slowing things down.")),

            new VoceCodiceHex(
                "0x80070422",
                "",
                Loc.T("in Windows Update", "in Windows Update"),
                Loc.T(
                    "Il servizio di Windows Update è disattivato, quindi gli aggiornamenti non possono nemmeno partire.",
                    "The Windows Update service is turned off, so the updates can't even start."),
                Loc.T(
                    "Di solito lo ha disattivato qualcosa di proposito: un programma \"ottimizzatore\" o una regola aziendale. Riattivarlo è una scelta da fare sapendo perché era stato spento.",
                    "Usually something turned it off on purpose: a so-called optimizer program or a company rule. Turning it back on is a choice to make knowing why it was turned off.")),

            new VoceCodiceHex(
                "0x8024402c",
                "",
                Loc.T("in Windows Update", "in Windows Update"),
                Loc.T(
                    "Windows non è riuscito a contattare il server degli aggiornamenti.",
                    "Windows couldn't reach the update server."),
                Loc.T(
                    "È un problema di collegamento più che di Windows: rete, proxy o DNS. Se il computer è in azienda e passa da un proxy, spesso è quello.",
                    "It's a connection problem more than a Windows one: network, proxy or DNS. If the computer is at a company and goes through a proxy, often that's it.")),

            new VoceCodiceHex(
                "0x80240034",
                "",
                Loc.T("in Windows Update", "in Windows Update"),
                Loc.T(
                    "Lo scaricamento di un aggiornamento non è andato a buon fine.",
                    "The download of an update didn't go through."),
                Loc.T(
                    "Riprova più tardi: spesso basta. Se insiste sempre sullo stesso aggiornamento, lo strumento di risoluzione problemi di Windows Update rifà la cache.",
                    "Try again later: often that's enough. If it keeps failing on the same update, the Windows Update troubleshooter rebuilds the cache.")),

            new VoceCodiceHex(
                "0x80248007",
                "",
                Loc.T("in Windows Update", "in Windows Update"),
                Loc.T(
                    "Windows non trova i dati che si aspettava nel suo archivio degli aggiornamenti: l'archivio è incompleto o danneggiato.",
                    "Windows can't find the data it expected in its update store: the store is incomplete or damaged."),
                Loc.T(
                    "È il caso in cui lo strumento di risoluzione problemi di Windows Update serve davvero: rifà l'archivio da capo, senza toccare i tuoi file.",
                    "This is the case where the Windows Update troubleshooter really helps: it rebuilds the store from scratch, without touching your files.")),

            new VoceCodiceHex(
                "0x80073712",
                "ERROR_SXS_COMPONENT_STORE_CORRUPT",
                Loc.T("in Windows Update", "in Windows Update"),
                Loc.T(
                    "L'archivio dei componenti di Windows (dove il sistema tiene le proprie parti) risulta danneggiato.",
                    "The Windows component store (where the system keeps its own parts) turns out to be damaged."),
                Loc.T(
                    "È esattamente il caso per cui esistono i due controlli di riparazione di Windows (DISM e SFC): rimettono a posto i file di sistema senza toccare documenti né programmi.",
                    "This is exactly what the two Windows repair checks (DISM and SFC) exist for: they put the system files back in order without touching documents or programs.")),

            new VoceCodiceHex(
                "0x800f0922",
                "",
                Loc.T("quando un aggiornamento non riesce a installarsi", "when an update can't install itself"),
                Loc.T(
                    "L'installazione non è arrivata in fondo. Le cause che Microsoft descrive sono la partizione di avvio (EFI) quasi piena, un'attività di sistema rovinata, un componente di .NET Framework, e la connessione ai server di Microsoft (per esempio una VPN accesa).",
                    "The installation didn't get to the end. The causes Microsoft describes are the boot partition (EFI) almost full, a damaged system task, a .NET Framework component, and the connection to Microsoft's servers (for example a VPN turned on)."),
                Loc.T(
                    "La scheda Windows Update di BraleTra le controlla una per una e dice quale è; per la partizione EFI piena applica la soluzione di Microsoft, con l'annullo. I file della partizione EFI non si cancellano a mano.",
                    "BraleTra's Windows Update card checks them one by one and says which one it is; for the full EFI partition it applies Microsoft's fix, with undo. Files in the EFI partition aren't deleted by hand.")),

            new VoceCodiceHex(
                "0x800f081f",
                "CBS_E_SOURCE_MISSING",
                Loc.T("quando si installa un componente o si ripara Windows", "when installing a component or repairing Windows"),
                Loc.T(
                    "Mancano i file di origine da cui Windows avrebbe dovuto prendere il componente che gli serviva.",
                    "The files Windows needed to get the missing component from aren't there."),
                Loc.T(
                    "È il compagno di 0x80073712: il controllo DISM di Windows sa riscaricare i file mancanti da Windows Update.",
                    "It's the companion of 0x80073712: the Windows DISM check knows how to download the missing files again from Windows Update.")),

            new VoceCodiceHex(
                "0x80070643",
                "",
                Loc.T("negli aggiornamenti di sicurezza", "in security updates"),
                Loc.T(
                    "Errore grave durante l'installazione. È diventato comune con gli aggiornamenti che toccano l'ambiente di ripristino di Windows.",
                    "Serious error during installation. It has become common with the updates that touch the Windows recovery environment."),
                Loc.T(
                    "Non è un codice da inseguire a mano: se torna solo su quel singolo aggiornamento, quasi sempre viene risolto da un aggiornamento successivo di Microsoft.",
                    "It isn't a code to chase by hand: if it comes back only on that one update, almost always a later Microsoft update sorts it out.")),

            new VoceCodiceHex(
                "0x80070652",
                "ERROR_INSTALL_ALREADY_RUNNING",
                Loc.T("quando si installa qualcosa", "when installing something"),
                Loc.T(
                    "C'è già un'installazione in corso: Windows ne fa una alla volta.",
                    "There's already an installation running: Windows does one at a time."),
                Loc.T(
                    "Aspetta che finisca quella in corso, o riavvia e riprova. Non è un guasto.",
                    "Wait for the one in progress to finish, or restart and try again. It isn't a fault.")),

            new VoceCodiceHex(
                "0xc1900101",
                "",
                Loc.T("quando Windows passa a una versione nuova", "when Windows moves to a new version"),
                Loc.T(
                    "L'aggiornamento di versione si è fermato ed è tornato indietro. Questo codice punta quasi sempre a un driver che non ha retto il passaggio.",
                    "The version upgrade stopped and rolled back. This code points almost always to a driver that didn't survive the move."),
                Loc.T(
                    "I sospettati sono i driver più vecchi: scheda video, rete, e i programmi che lavorano in profondità come certi antivirus. Aggiornarli prima di riprovare è la soluzione giusta.",
                    "The suspects are the older drivers: graphics card, network, and the programs that work deep down like certain antivirus software. Updating them before trying again is the way to go.")),

            new VoceCodiceHex(
                "0xc1900208",
                "",
                Loc.T("quando Windows passa a una versione nuova", "when Windows moves to a new version"),
                Loc.T(
                    "Un programma installato è incompatibile con la versione nuova, e Windows si è fermato prima di romperlo.",
                    "An installed program is incompatible with the new version, and Windows stopped before breaking it."),
                Loc.T(
                    "Windows di solito dice quale: se lo nomina, disinstallalo, aggiorna Windows e poi reinstallalo.",
                    "Windows usually says which one: if it names it, uninstall it, upgrade Windows, then reinstall it.")),
        };

        /// <summary>
        /// Restituisce la voce del primo codice della tabella presente nella frase,
        /// o null se la frase non ne contiene nessuno.
        /// </summary>
        public static VoceCodiceHex Riconosci(string fraseNormalizzata)
        {
            // Null, empty or all-blank input returns null straight away, so the lowercasing and
            // the loop never see a null string.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
            // Lowercasing with the invariant culture makes an uppercase spelling in the phrase,
            // such as 0X8007000E, compare equal to the lowercase table code whatever the current
            // culture is.
            string t = fraseNormalizzata.ToLowerInvariant();
            // Voci is read once here, when the loop starts, so the table is built once per call
            // rather than once per entry checked; the walk follows array order and stops at the
            // first hit.
            foreach (var v in Voci)
            {
                // Plain substring test with no boundary check. In "errore 0x80070005 durante la
                // copia" it stops at the third entry. Because nothing checks what follows, a
                // longer run like 0x800700021 still matches 0x80070002. For a phrase holding both
                // 0x80073712 and 0x800f081f, the entry for 0x80073712 comes back because it is
                // listed first.
                if (t.Contains(v.Codice, StringComparison.Ordinal)) return v;
            }
            // Null, not an empty entry, is the signal that none of the table codes occurs in the
            // phrase, so callers have to test for it before reading any field.
            return null;
        }

        /// <summary>
        /// Se la frase contiene un codice esadecimale che NON è in tabella, lo
        /// restituisce; altrimenti restituisce una stringa vuota.
        /// </summary>
        public static string CEnUnCodiceCheNonConosco(string fraseNormalizzata)
        {
            // Blank input yields the empty string, the same value used below for "nothing to
            // report", so this method never returns null and callers can test the result with a
            // length check.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return "";
            // Se quello che abbiamo e' gia' in tabella, lasciamo lavorare
            // Riconosci, che sa darti la spiegazione pronta.
            if (Riconosci(fraseNormalizzata) != null) return "";
            // An unknown code that sits next to a known one is never reported, because the
            // Riconosci check above has already returned. The pattern needs 0x followed by exactly
            // eight hex digits in a row and takes the first such run. Only lowercase digits are
            // matched, which works because the text is lowercased first: "0XC1900204" becomes
            // "0xc1900204" and is returned. A short form like "0x5" or a code with seven digits
            // gives no match, and a longer run such as 0x123456789 is cut to 0x12345678.
            var m = Regex.Match(fraseNormalizzata.ToLowerInvariant(), "0x[0-9a-f]{8}");
            // The returned code is always lowercase, whatever case the phrase used, so it can be
            // compared with other lowercased text or shown without further normalising.
            return m.Success ? m.Value : "";
        }
    }

    /// <summary>
    /// Describes a stop code as seven public, writable fields; nothing in this class checks or
    /// links them, so any consistency between them is up to whoever builds the entries.
    /// </summary>
    public sealed class VoceStopCode
    {
/// <summary>
/// Every field has a non-null initializer, but the only constructor assigns all seven right after,
/// so these defaults are always replaced by what the constructor stores.
/// </summary>
public string Chiave = "";
        public string Nome = "";
        public string Numero = "";
        /// <summary>
        /// An array rather than a single string; an empty array stands for "no entries", so loops
        /// over Forme work without a null check.
        /// </summary>
        public string[] Forme = new string[0];
        /// <summary>
        /// Free text with no format rule; the constructor only guarantees that this field and the
        /// two after it are never null.
        /// </summary>
        public string Significato = "";
        public string Indiziato = "";
        public string CosaFare = "";

        /// <summary>
        /// Being the only constructor, it is the single path by which an instance gets its values,
        /// which is where the null fallbacks below take effect.
        /// </summary>
        public VoceStopCode(string chiave, string nome, string numero, string[] forme,
                            string significato, string indiziato, string cosaFare)
        {
            // Unlike the other six arguments, chiave gets no ?? fallback: passing null leaves
            // Chiave null, while a null in any other argument turns into an empty string or, for
            // forme, a zero-length array.
            Chiave = chiave;
            Nome = nome ?? "";
            Numero = numero ?? "";
            // A null forme gets a new zero-length array for this instance. A caller-supplied array
            // is stored by reference, not copied, so later changes to that array show through
            // Forme.
            Forme = forme ?? new string[0];
            Significato = significato ?? "";
            Indiziato = indiziato ?? "";
            CosaFare = cosaFare ?? "";
        }
    }

}
