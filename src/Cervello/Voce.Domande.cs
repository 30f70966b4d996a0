/*
 * Supplies the fixed Italian and English wording the assistant uses: three points shown before a
 * cleanup is confirmed, a short name and an example question for each area key, and question
 * labels offered before the user has typed anything. Area keys are matched exactly in switch
 * statements, and an unknown key yields an empty string, which PuoChiedereFraLeDue treats as "this
 * area cannot be offered". The opening labels come from six fixed families. DomandeInEvidenza
 * picks one label from each family using an hour counter read from the local clock, and
 * DomandeInEvidenzaPossibili returns all of them. The methods keep no state apart from the static
 * arrays, which are filled once when the type initializes.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Il modo in cui Cervello parla: le frasi con cui presenta conferme,
    /// aree e domande proposte, in italiano e in inglese.
    /// </summary>
    public static partial class Voce
    {
        /// <summary>
        /// I punti che l'anteprima fa leggere prima della conferma della
        /// pulizia: cosa viene cancellato davvero, che il Cestino resta com'è
        /// e che i file personali non vengono toccati.
        /// </summary>
        public static List<string> PuntiDellaConferma()
        {
            // A new list is built on each call, so a caller may reorder or trim it without
            // affecting later calls. The three points keep a fixed order: the deletion is
            // permanent, the Recycle Bin is left alone, and only the listed temporary folders are
            // touched.
            return new List<string>
            {
                Loc.T("Sono file che il computer ricrea da solo, ma vengono cancellati davvero: non finiscono nel Cestino, e da qui non si torna indietro.",
                      "These are files the computer recreates on its own, but they really are deleted: they don't go to the Recycle Bin, and from here there's no going back."),
                Loc.T("Il Cestino non lo tocco: resta com'è, e svuotarlo resta una decisione tua.",
                      "I don't touch the Recycle Bin: it stays as it is, and emptying it remains your decision."),
                Loc.T("Documenti, foto, password e preferiti non vengono toccati: si pulisce solo dentro le cartelle temporanee elencate qui sopra.",
                      "Documents, photos, passwords and bookmarks aren't touched: the cleanup only works inside the temporary folders listed above."),
            };
        }

        /// <summary>
        /// Come si chiama un'area quando compare dentro una domanda.
        /// Un'area fuori da qui restituisce una stringa vuota.
        /// </summary>
        public static string Descrizione(string intento)
        {
            // The string switch compares keys ordinally and case-sensitively, so "Spazio" or "
            // spazio" fall to default and yield an empty string. A null key matches no case and
            // also ends at default. PuoChiedereFraLeDue reads that empty result as "this area has
            // no name".
            switch (intento)
            {
                case "spazio": return Loc.T("lo spazio libero sul disco", "the free space on the drive");
                case "pulizia": return Loc.T("la pulizia dei file di scarto", "cleaning up junk files");
                case "memoria": return Loc.T("la memoria RAM", "the RAM memory");
                case "disco-salute": return Loc.T("la salute del disco, cioè se sta per rompersi", "the drive's health, that is whether it's about to fail");
                case "avvio": return Loc.T("l'accensione del computer", "the computer's startup");
                case "lentezza": return Loc.T("la lentezza in generale", "slowness in general");
                case "temperatura": return Loc.T("le temperature", "the temperatures");
                case "errori": return Loc.T("gli errori di Windows", "Windows errors");
                case "blocchi": return Loc.T("i blocchi e i riavvii improvvisi", "freezes and sudden restarts");
                case "batteria": return Loc.T("la batteria", "the battery");
                case "backup": return Loc.T("il backup dei tuoi file", "the backup of your files");
                case "ripristino": return Loc.T("i punti di ripristino del sistema", "the system restore points");
                case "aggiornamenti": return Loc.T("gli aggiornamenti", "the updates");
                case "sicurezza": return Loc.T("la sicurezza", "security");
                case "disinstalla": return Loc.T("i programmi installati", "the installed programs");
                case "hardware": return Loc.T("com'è fatto il computer", "what the computer is made of");
                case "report": return Loc.T("il report", "the report");
                case "velocizza": return Loc.T("come renderlo più veloce", "how to make it faster");
                case "cambiato": return Loc.T("cosa è cambiato nel tempo", "what has changed over time");
                case "salute": return Loc.T("lo stato di salute generale", "the overall health");
                case "cosa-fare": return Loc.T("cosa conviene fare adesso", "what is worth doing now");
                case "cosa-sai": return Loc.T("cosa so di questo computer", "what I know about this computer");
                case "controlli-fatti": return Loc.T("quali controlli ho fatto", "which checks I ran");
                case "processi": return Loc.T("i programmi attivi in questo momento", "the programs running right now");
                case "doppioni": return Loc.T("i file doppi, cioè le copie identiche", "duplicate files, that is identical copies");
                case "file-grandi": return Loc.T("cosa occupa spazio sul disco", "what is taking up space on the drive");
                case "registro": return Loc.T("il Registro di sistema", "the Windows registry");
                case "residui": return Loc.T("gli avanzi dei programmi che hai tolto", "the leftovers of programs you removed");
                case "riparazioni": return Loc.T("riparare qualcosa che non funziona", "repairing something that isn't working");
                case "gioco": return Loc.T("il Profilo Gioco", "the Gaming Profile");
                case "utilita": return Loc.T("le utilità di sistema", "the system tools");
                case "file-spariti": return Loc.T("dei file che non trovi più", "files you can no longer find");
                case "periferiche": return Loc.T("una periferica che non funziona", "a device that isn't working");
                case "licenza": return Loc.T("il prezzo di BraleTra", "what BraleTra costs");
                case "privacy": return Loc.T("i tuoi dati e la privacy", "your data and privacy");
                case "privacy-windows": return Loc.T("la privacy di Windows", "Windows privacy");
                case "garanzie": return Loc.T("cosa tocco e cosa no su questo computer", "what I touch and what I don't on this computer");
                case "non-ti-ho-aiutato": return Loc.T("una risposta di prima che non andava bene", "an earlier answer that wasn't right");
                // The two settings keys fall through to one shared phrase. So
                // PuoChiedereFraLeDue("impostazioni", "stato-impostazioni") returns false: both
                // names exist, but they are equal.
                case "impostazioni":
                case "stato-impostazioni": return Loc.T("le impostazioni di BraleTra", "BraleTra settings");
                case "lento-adesso": return Loc.T("il computer che rallenta proprio adesso", "the computer slowing down right now");
                case "riavvia-admin": return Loc.T("riaprire BraleTra con i permessi di amministratore", "reopening BraleTra with administrator permissions");
                // Keep this returning an empty string and not null, because PuoChiedereFraLeDue
                // reads Length on the result without checking for null.
                default: return "";
            }
        }

        /// <summary>
        /// Una domanda a due proposte esiste solo se ciascuna delle due ha un
        /// nome per sé e i due nomi sono diversi.
        /// </summary>
        public static bool PuoChiedereFraLeDue(string intento, string alternativa)
        {
            // Both keys go through Descrizione, so the check is made on the phrases the user would
            // read and not on the keys themselves. Two different keys that map to the same phrase
            // count as the same area.
            string a = Descrizione(intento);
            string b = Descrizione(alternativa);
            // With ("spazio", "memoria"), the two phrases are non-empty and different, so the
            // result is true. With ("spazio", "sconosciuto"), the second phrase is empty, so the
            // result is false. With ("spazio", "spazio"), the phrases match, so the result is
            // false. The comparison is ordinal and ignores case, so phrases that differ only in
            // capitals also count as equal.
            return a.Length > 0 && b.Length > 0
                && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// La domanda d'esempio con cui un'area si presenta.
        /// Un'area fuori da qui restituisce una stringa vuota.
        /// </summary>
        public static string Esempio(string intento)
        {
            // Only ten area keys have an example question. Every other key returns an empty string
            // here, including keys that Descrizione does name, such as "pulizia" or "backup", so a
            // caller must check for an empty result before showing it. Matching uses the same
            // exact, case-sensitive switch as Descrizione.
            switch (intento)
            {
                case "lentezza": return Loc.T("Perché è lento?", "Why is it slow?");
                case "cambiato": return Loc.T("Cosa è cambiato rispetto a un mese fa?", "What has changed since a month ago?");
                case "spazio": return Loc.T("Posso liberare spazio?", "Can I free up space?");
                case "avvio": return Loc.T("Cosa rallenta l'accensione?", "What is slowing down the startup?");
                case "memoria": return Loc.T("La memoria è sempre piena?", "Is the memory always full?");
                case "temperatura": return Loc.T("Il PC scalda troppo?", "Is the PC running too hot?");
                case "salute": return Loc.T("Come sta il mio PC?", "How is my PC doing?");
                case "disco-salute": return Loc.T("Il disco sta per rompersi?", "Is the drive about to fail?");
                case "cosa-fare": return Loc.T("Cosa dovrei fare adesso?", "What should I do now?");
                case "sicurezza": return Loc.T("Il PC è protetto?", "Is the PC protected?");
                default: return "";
            }
        }

        /// <summary>
        /// Le sei etichette di apertura, una per famiglia. Il giro cambia
        /// ogni ora, così chi apre il programma spesso vede proposte diverse.
        /// </summary>
        public static List<string> DomandeInEvidenza()
        {
            // This overload only supplies the current hour counter. All the selection logic is in
            // the overload that takes a giro, which can be called directly with a fixed value to
            // get a repeatable result.
            return DomandeInEvidenza(GiroDiAdesso());
        }

        /// <summary>
        /// Counts the whole hours that have passed since the zero point of DateTime, in local time.
        /// The value changes once per hour, and that change is what rotates the opening labels.
        /// </summary>
        private static int GiroDiAdesso()
        {
            // 36,000,000,000 ticks of 100 nanoseconds each make 3,600 seconds, which is one hour.
            // The quotient stays well inside int range: the largest DateTime tick count divided by
            // this gives under 90 million. Any exception falls back to counter 0, which still
            // produces a valid selection.
            try { DateTime n = DateTime.Now; return (int)(n.Ticks / 36000000000L); }
            catch { return 0; }
        }

        /// <summary>
        /// Una per famiglia: il giro sceglie quale frase della famiglia
        /// compare. Sempre esattamente sei, una per famiglia.
        /// </summary>
        public static List<string> DomandeInEvidenza(int giro)
        {
            // One entry is added per family, in family order. The list length therefore equals the
            // number of families (six as declared), and position f always holds a label from
            // family f.
            List<string> dentro = new List<string>();
            // Increasing giro by one moves every family to its next label. A family with three
            // labels cycles every three hours, and the first family, with six labels, cycles every
            // six.
            for (int f = 0; f < FamiglieInEvidenza.Length; f++)
            {
                string[] scelte = FamiglieInEvidenza[f];
                // Adding f to giro offsets each family, so in the same hour the families are not
                // all at the same position. In C#, % keeps the sign of its left operand; adding
                // the length and taking % again maps a negative giro + f into 0 to length minus 1.
                // For giro 7, family 0 has six labels: (7 % 6 + 6) % 6 = 1, which is the printer
                // label. For family 1, with three labels: (8 % 3 + 3) % 3 = 2. For giro -1, family
                // 0: (-1 + 6) % 6 = 5. An empty family would make % divide by zero, so each family
                // needs at least one label.
                int i = ((giro + f) % scelte.Length + scelte.Length) % scelte.Length;
                dentro.Add(scelte[i]);
            }
            return dentro;
        }

        /// <summary>Tutte le etichette di tutte le famiglie assieme.</summary>
        public static List<string> DomandeInEvidenzaPossibili()
        {
            // Flattens the families family by family, in the order they are declared. This gives
            // every label that DomandeInEvidenza can ever return: 6 + 3 + 3 + 3 + 3 + 3 = 21
            // entries for the families as declared. No deduplication is done, so a label repeated
            // in two families would appear twice.
            List<string> tutte = new List<string>();
            foreach (string[] scelte in FamiglieInEvidenza)
                foreach (string s in scelte)
                    tutte.Add(s);
            return tutte;
        }

        /// <summary>
        /// Le domande suggerite quando l'utente non ha ancora scritto nulla.
        /// </summary>
        public static List<string> DomandeSuggerite()
        {
            // A new list is built on each call, with its phrases computed at that moment. The
            // opening families are different: their phrases are fixed when the type initializes.
            // Every label of the six opening families also appears here as its own copy,
            // typographic apostrophes included. So does every example from Esempio except the
            // startup one. Editing a phrase in one place therefore leaves the other copy
            // unchanged.
            return new List<string> { Loc.T("Internet non va", "The internet is not working"),
        Loc.T("Non riesco a stampare", "The printer will not print"),
        Loc.T("Non si sente l’audio", "There is no sound"),
        Loc.T("Windows non si aggiorna", "Windows will not update"),
        Loc.T("Il menu Start non si apre", "The Start menu will not open"),
        Loc.T("La chiavetta USB non viene vista", "The USB stick is not recognized"),
        Loc.T("Il Wi-Fi cade di continuo", "The Wi-Fi keeps dropping"),
        Loc.T("La ricerca di Windows non trova niente", "Windows search finds nothing"),
        Loc.T("L’orologio del PC è sbagliato", "The clock is wrong"),
        Loc.T("Il Bluetooth non si collega", "Bluetooth will not connect"),
        Loc.T("Il Microsoft Store non funziona", "The Microsoft Store does not work"),
        Loc.T("Mi esce la schermata blu", "I keep getting the blue screen"),
        Loc.T("Il disco sta per rompersi?", "Is the drive about to fail?"),
        Loc.T("Perché è lento?", "Why is it slow?"),
        Loc.T("Il PC va peggio di prima?", "Is the PC worse than it was?"),
        Loc.T("Cosa dovrei fare adesso?", "What should I do now?"),
        Loc.T("Sono messo bene?", "Am I in good shape?"),
        Loc.T("Cosa è cambiato rispetto a un mese fa?", "What has changed since a month ago?"),
        Loc.T("Posso liberare spazio?", "Can I free up space?"),
        Loc.T("Cosa occupa tutto questo spazio?", "What is taking up all this space?"),
        Loc.T("Posso fare pulizia?", "Can I do a cleanup?"),
        Loc.T("Il PC ci mette una vita ad accendersi", "The PC takes forever to start up"),
        Loc.T("Cosa parte insieme a Windows?", "What starts with Windows?"),
        Loc.T("Come rendo il PC più veloce?", "How do I make the PC faster?"),
        Loc.T("La memoria è sempre piena?", "Is the memory always full?"),
        Loc.T("Come sta il mio PC?", "How is my PC doing?"),
        Loc.T("Il PC scalda troppo?", "Is the PC running too hot?"),
        Loc.T("Quanta corrente sta consumando?", "How much power is it drawing?"),
        Loc.T("Cosa sta usando la memoria adesso?", "What is using the memory right now?"),
        Loc.T("I driver sono aggiornati?", "Are the drivers up to date?"),
        Loc.T("Ci sono errori di Windows?", "Are there any Windows errors?"),
        Loc.T("Come faccio un backup?", "How do I make a backup?"),
        Loc.T("Impostami il backup", "Set up the backup for me"),
        Loc.T("Crea un punto di ripristino", "Create a restore point"),
        Loc.T("Ci sono aggiornamenti da fare?", "Are there any updates to install?"),
        Loc.T("Come disinstallo un programma?", "How do I uninstall a program?"),
        Loc.T("Il PC è protetto?", "Is the PC protected?"),
        Loc.T("Come faccio durare di più la batteria?", "How do I make the battery last longer?"),
        Loc.T("Che componenti ho dentro?", "What parts are inside it?"),
        Loc.T("Cosa sai di questo computer?", "What do you know about this computer?"),
        Loc.T("Crea il report", "Create the report"),
        Loc.T("Cosa sai fare?", "What can you do?") };
        }

        /// <summary>Le parole che da sole non portano un argomento: articoli,
        /// pronomi e altre parole di servizio della frase.</summary>
        private static readonly string[] ParoleDiServizio = new string[] {
            "il", "lo", "la", "i", "gli", "le", "un", "una", "uno", "l",
            "all", "c", "d", "nel", "ci", "non", "sono", "in", "alcuni",
            "alcune", "manca", "mancano", "parte", "so", "troppa", "troppo",
            "troppi", "troppe", "molta", "molto", "molti", "molte", "poca",
            "poco", "pochi", "nessun", "nessuna", "siti", "programma",
            "voce", "ho", "si" };

        /// <summary>Le aree che hanno una pagina propria che risponde.</summary>
        private static readonly string[] AreeConUnaPaginaCheRisponde = new string[] { "cambiato" };

        /// <summary>
        /// Le sei famiglie di apertura: problemi comuni, cosa fare, lentezza
        /// e avvio, spazio, temperature e memoria, cambiamenti nel tempo.
        /// </summary>
        private static readonly string[][] FamiglieInEvidenza = new string[][] {
            new string[] { Loc.T("Internet non va", "The internet is not working"),
        Loc.T("Non riesco a stampare", "The printer will not print"),
        Loc.T("Non si sente l’audio", "There is no sound"),
        Loc.T("Il menu Start non si apre", "The Start menu will not open"),
        Loc.T("Windows non si aggiorna", "Windows will not update"),
        Loc.T("Il disco sta per rompersi?", "Is the drive about to fail?") },
            new string[] { Loc.T("Cosa dovrei fare adesso?", "What should I do now?"),
        Loc.T("Come sta il mio PC?", "How is my PC doing?"),
        Loc.T("Sono messo bene?", "Am I in good shape?") },
            new string[] { Loc.T("Perché è lento?", "Why is it slow?"),
        Loc.T("Il PC ci mette una vita ad accendersi", "The PC takes forever to start up"),
        Loc.T("Cosa parte insieme a Windows?", "What starts with Windows?") },
            new string[] { Loc.T("Posso liberare spazio?", "Can I free up space?"),
        Loc.T("Cosa occupa tutto questo spazio?", "What is taking up all this space?"),
        Loc.T("Posso fare pulizia?", "Can I do a cleanup?") },
            new string[] { Loc.T("Il PC scalda troppo?", "Is the PC running too hot?"),
        Loc.T("Quanta corrente sta consumando?", "How much power is it drawing?"),
        Loc.T("Cosa sta usando la memoria adesso?", "What is using the memory right now?") },
            new string[] { Loc.T("Il PC va peggio di prima?", "Is the PC worse than it was?"),
        Loc.T("Cosa è cambiato rispetto a un mese fa?", "What has changed since a month ago?"),
        Loc.T("Cosa sai fare?", "What can you do?") },
        };
    }
}
