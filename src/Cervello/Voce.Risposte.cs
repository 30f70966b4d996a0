/*
 * Builds the assistant's replies about error codes, blue screens, devices, guarantees, the
 * license, process names, where measurements come from and items of a list already shown. Each
 * public method takes an entry already looked up elsewhere, a StatoPc snapshot or a short list of
 * words, and returns a Reazione with Intento, Icona, Fiducia, a main Testo and an ordered Dettagli
 * list. Every text is given as an Italian and an English pair through Loc.T. Some replies also
 * carry an action: Skill with EtichettaSkill for something to run, or Schermata with
 * EtichettaSchermata for a screen to open. The methods are static and keep no state between calls;
 * NomeDellaPeriferica and ChiedeSuQuantiComputer serve Periferica and Licenza.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello;

/// <summary>
/// Le risposte su codici di errore, schermate blu, periferiche, garanzie,
/// licenza, origine delle misure e voci dell'elenco già mostrato.
/// </summary>
public static partial class Voce
{
    /// <summary>
    /// Reply for a hex code found in the table. The internal name goes in parentheses only when it
    /// is not empty, so the text reads "Code (Name), where. Meaning" or "Code, where. Meaning". The
    /// entry's advice comes first in Dettagli, then a fixed warning that a code alone is not a
    /// diagnosis. v is dereferenced without a null check, so callers must pass a found entry.
    /// </summary>
    public static Reazione QuestoCodiceHex(VoceCodiceHex v) =>
        new()
        {
            Intento = "errori",
            Icona = "Warning24",
            Fiducia = 0.9,
            Testo = $"{v.Codice}{(v.NomeInterno.Length > 0 ? " (" + v.NomeInterno + ")" : "")}, {v.DoveEsce}. {v.Significato}",
            Dettagli = { v.CosaFare,
                Loc.T("Un codice dice cosa Windows ha incontrato, non chi ha sbagliato: da solo non è una diagnosi.",
                    "A code says what Windows ran into, not who got it wrong: on its own it isn't a diagnosis.") },
        };

    /// <summary>
    /// Fallback for a hex code with no table entry. Fiducia is 0.7 here instead of 0.9, and the
    /// reply points to the event log rather than giving a meaning.
    /// </summary>
    public static Reazione CodiceHexCheNonConosco(string codice) =>
        new()
        {
            Intento = "errori",
            Icona = "Info24",
            Fiducia = 0.7,
            Testo = Loc.T("{0} non lo conosco, e un significato inventato potrebbe essere sbagliato.",
                        "I don't know {0}, and a made-up meaning could be wrong.", codice),
            Dettagli = { Loc.T("Se quel codice ha lasciato una traccia, sta nel Registro eventi di Windows, fra quello che è stato registrato nello stesso momento.",
                             "If that code left a trace, it's in the Windows event log, among what was recorded at the same moment.") },
        };

    /// <summary>
    /// Reply for a named stop code. The name gets its number in parentheses when Numero is not
    /// empty. The main suspect comes first in Dettagli, then the entry's advice, then the rule that
    /// repeats of one code point to one cause while changing codes point to memory.
    /// </summary>
    public static Reazione QuestoStopCode(VoceStopCode codice, StatoPc stato)
    {
        // Un codice che non è in tabella: torna il consiglio di sempre.
        if (codice == null) return SchermataBlu(stato);
        // Any stop code leads to the driver check, so Skill is set after the initializer just as
        // in SchermataBlu and Periferica.
        var r = new Reazione
        {
            Intento = "schermata-blu",
            Icona = "Warning24",
            Fiducia = 0.9,
            Testo = Loc.T("{0} è il codice con cui Windows dice perché si è fermato. {1}",
                        "{0} is the code Windows uses to say why it stopped. {1}",
                        codice.Nome + (codice.Numero.Length > 0 ? " (" + codice.Numero + ")" : ""),
                        codice.Significato),
            Dettagli =
            {
                Loc.T("L'indiziato principale è {0}", "The main suspect is {0}", codice.Indiziato),
                codice.CosaFare,
                Loc.T("Vale per tutti i codici: una schermata blu ogni tanto quasi mai vuol dire che il computer è rotto. Se invece si ripete sempre con lo stesso codice, punta a una causa sola; se il codice cambia ogni volta, il sospetto si sposta sulla memoria.",
                    "This holds for every code: the odd blue screen hardly ever means the computer is broken. If it keeps coming back with the same code, it points to a single cause; if the code changes every time, suspicion moves to the memory."),
            },
        };
        r.Skill = "driver";
        r.EtichettaSkill = Loc.T("Controlla i driver", "Check the drivers");
        return r;
    }

    // «C'è una schermata blu / sono schermate blu» senza un codice da
    // interpretare: si risponde sulle cause e, se il diario le ha misurate,
    // sulle chiusure anomale dei programmi dell'ultimo mese.
    public static Reazione SchermataBlu(StatoPc stato)
    {
        // Reply for a blue screen with no usable code. It is also the fallback QuestoStopCode uses
        // for an unknown code.
        var r = new Reazione
        {
            Intento = "schermata-blu",
            Icona = "Warning24",
            Fiducia = 0.85,
            Testo = Loc.T("Una schermata blu è Windows che si ferma da solo per non fare danni. Fa paura più di quanto sia grave: se capita una volta ogni tanto, quasi mai vuol dire che il computer è rotto.",
                        "A blue screen is Windows stopping itself so it doesn't do any damage. It's more frightening than it is serious: if it happens once in a while, it hardly ever means the computer is broken."),
            Dettagli =
            {
                Loc.T("La causa numero uno, con distacco, è un driver, cioè il programma con cui Windows parla con un componente del computer: scheda video, rete e chiavette sono i sospetti abituali. Il secondo indiziato è la memoria RAM, e si riconosce perché le schermate diventano frequenti e con codici sempre diversi.",
                    "The number one cause, by a distance, is a driver, that is the program Windows uses to talk to a component of the computer: graphics card, network and USB drives are the usual suspects. The second suspect is the RAM, and you recognize it because the screens become frequent and the codes are different every time."),
                Loc.T("Segnati il codice scritto sulla schermata (quello in maiuscolo, tipo \"KERNEL_SECURITY_CHECK_FAILURE\"): se si ripete sempre uguale punta a una causa sola, se cambia ogni volta il sospetto si sposta sulla memoria.",
                    "Write down the code on the screen (the one in capitals, like \"KERNEL_SECURITY_CHECK_FAILURE\"): if it keeps coming back the same it points to a single cause, if it changes every time suspicion moves to the memory."),
            },
        };
        // The crash paragraph is added only when the history has a measured value for
        // "crash.totali". With no such measurement the reply says nothing about program crashes,
        // rather than treating a missing value as zero.
        if (stato != null && stato.Misurato("crash.totali"))
        {
            // The 0 default only matters if Valore has no number despite Misurato being true. Zero
            // selects the sentence that favours a one-off episode.
            double crash = stato.Valore("crash.totali", 0);
            string app = stato.Testo("crash.programma-top");
            r.Dettagli.Add(crash > 0
                ? Loc.T("Nel mio diario, nell'ultimo mese, ho contato {0}{1}. Sono chiusure anomale dei programmi, diverse dalla schermata blu, ma quando ci sono tutti e due insieme il sospetto sul driver si rafforza.",
                      "In my history, over the last month, I counted {0}{1}. Those are programs crashing, which is a different thing from a blue screen, but when you get both together the suspicion on a driver gets stronger.",
                      Numeri.Conta(crash, Loc.T("chiusura anomala", "unexpected shutdown"), Loc.T("chiusure anomale", "unexpected shutdowns")),
                      app.Length > 0 ? Loc.T(", e quella che torna più spesso riguarda {0}", ", and the one that comes back most often involves {0}", app) : "")
                : Loc.T("Nel mio diario, nell'ultimo mese, non risultano chiusure anomale di programmi: è un segnale a favore di un episodio isolato.",
                      "In my history, over the last month, there are no unexpected program shutdowns: that points toward a one-off."));
        }
        // Added after the optional crash line, so the pointer to the driver list is always the
        // last detail, just above the "Check the drivers" action.
        r.Dettagli.Add(Loc.T("Con Controlla i driver elenco ogni driver con la sua data: uno vecchio di anni su un componente che dà problemi è il primo da controllare.",
                           "With Check the drivers I list every driver with its date: one that is years old on a part giving trouble is the first one to look at."));
        r.Skill = "driver";
        r.EtichettaSkill = Loc.T("Controlla i driver", "Check the drivers");
        return r;
    }

    // «Non lo faccio» / «non mi piace» / «non voglio che...»: si dice cosa non
    // si fa, cosa si fa invece e chi se ne occupa già nel programma.
    public static Reazione NonLoFaccio(VoceNonFatta voce)
    {
        // Intent, icon and confidence are set before the null check, so a missing entry still
        // yields a reply of the right kind, only without text.
        var r = new Reazione { Intento = "non-lo-faccio", Icona = "Info24", Fiducia = 0.9 };
        if (voce == null) return r;
        r.Testo = voce.NonLoFaccio;
        // Empty Invece or ChiLoFa fields are skipped so no blank lines reach the details.
        if (voce.Invece.Length > 0) r.Dettagli.Add(voce.Invece);
        if (voce.ChiLoFa.Length > 0) r.Dettagli.Add(voce.ChiLoFa);
        return r;
    }

    /// <summary>
    /// Returns a bare sentence, not a Reazione, so a caller can add it to a reply of its own.
    /// </summary>
    public static string LaConfermaNonSiSalta() =>
        Loc.T("La conferma non si salta: quello che cancella si ferma sempre lì, qualunque cosa si scriva. Prima si legge cosa succede, poi basta un clic.",
            "The confirmation can't be skipped: anything that deletes always stops there, whatever is written. First you read what happens, then it takes one click.");

    // «Puoi cancellare le mie cose?» / «ha il mio permesso per pulire?» e simili:
    // cosa parte da solo, cosa aspetta la conferma e cosa non si tocca.
    public static Reazione Garanzie() =>
        new()
        {
            Intento = "garanzie",
            Icona = "ShieldCheckmark24",
            Fiducia = 0.9,
            Testo = Loc.T("La regola qui dentro è una sola: niente che cancella o cambia parte da solo. Prima si legge cosa succede, e parte solo col pulsante.",
                        "There's one rule in here: nothing that deletes or changes starts on its own. First you read what happens, and it starts only with the button."),
            Dettagli =
            {
                Loc.T("Quello che guarda e misura parte da sé, perché non toglie niente a nessuno. Quello che cancella o modifica si ferma sempre davanti alla tua conferma: non c'è nessuna frase che tu possa scrivermi per saltare quel passaggio.",
                    "What only looks and measures starts by itself, because it takes nothing away from anyone. What deletes or changes always stops in front of your confirmation: there's no sentence you can write me to skip that step."),
                Loc.T("Nelle tue cartelle personali non pulisco: documenti, foto e download non li tocco. La pulizia lavora sui file di scarto (temporanei, cache, avanzi di programmi disinstallati) e prima di ogni giro si vede quanto spazio è in gioco e da dove viene.",
                    "I don't clean inside your personal folders: documents, photos and downloads I don't touch. The cleanup works on junk files (temporary files, caches, leftovers from uninstalled programs) and before every run you see how much space is involved and where it comes from."),
                Loc.T("Di tutto quello che faccio resta traccia: \"cosa hai fatto\" mostra l'elenco, con accanto come si annulla. Sulle cose delicate (l'antivirus, la VPN, l'assistenza remota, i driver) non prendo iniziativa nemmeno se sembrano rallentare: nel dubbio non tocco niente.",
                    "Everything I do leaves a trace: \"what have you done\" shows the list, with how to undo each one next to it. On the delicate things (the antivirus, the VPN, remote assistance, the drivers) I take no initiative even if they look like they are slowing things down: when in doubt I touch nothing."),
            },
        };

    // «Non ti ho aiutato» / «non è quello che intendevo»: non discuto né chiudo la
    // conversazione, e non azzardo una riparazione che non conosco. Si va un passo
    // indietro e si offre anche il controllo, che non pretende di indovinare la
    // parola giusta.
    public static Reazione NonTiHoAiutato() =>
        new()
        {
            Intento = "non-ti-ho-aiutato",
            Icona = "ArrowReset24",
            Fiducia = 0.85,
            Testo = Loc.T("Hai ragione, ho preso la strada sbagliata. Di cosa parliamo: lentezza, spazio, accensione, un programma preciso?",
                        "You're right, I got it wrong. What are we talking about: slowness, space, startup, one particular program?"),
            Dettagli =
            {
                Loc.T("Oppure scrivi \"fammi un controllo\": guardo questo computer e riporto cosa ho misurato, senza cercare le parole giuste.",
                    "Or just say \"run a check\": I look at this computer and report what I measured, no need to find the right words."),
            },
        };

    /// <summary>
    /// Tells the user how long this computer has been observed, from the day and snapshot counts in
    /// the state.
    /// </summary>
    public static Reazione CosaSai(StatoPc stato)
    {
        var r = new Reazione { Intento = "cosa-sai", Icona = "History24", Fiducia = 0.9 };
        // A null state counts as zero days and zero snapshots, which leads to the "no measurements
        // yet" branch.
        int giorni = stato?.GiorniOsservati ?? 0, foto = stato?.Fotografie ?? 0;
        if (giorni <= 0)
        {
            r.Testo = Loc.T("Di questo computer non ho ancora nessuna misura: comincio adesso.",
                          "I have no measurements of this computer yet: I'm starting now.");
            // With no days observed the history is short by definition, and the reply returns
            // before any summary fact is attached.
            r.StoriaCorta = true;
            return r;
        }
        r.Testo = Loc.T("Guardo questo computer da {0}", "I have been watching this computer for {0}",
                      Numeri.Giorni(giorni)) +
                  (foto > 0 && foto < giorni ? Loc.T(" e ho {0} in archivio", " and I have {0} on file", Fotografie(foto)) : "") +
                  Loc.T(". Nei giorni in cui apri BraleTra mi segno, una volta al giorno, spazio libero, programmi in avvio, memoria, temperatura, errori di Windows e punteggio di salute. Il diario è un file sul disco di questo computer: resta qui, non lo riceve nessuno.",
                      ". On the days you open BraleTra I note down, once a day, free space, startup programs, memory, temperature, Windows errors and the score. The history is a file on this computer's drive: it stays here, nobody receives it.");
        // The summary fact comes from FattoRiassunto over the same state.
        r.Fatto = FattoRiassunto(stato);
        // Fewer than 14 observed days marks the history as short. For example, 10 days gives true
        // and 14 gives false.
        r.StoriaCorta = giorni < 14;
        return r;
    }

    /// <summary>
    /// Offers to send the log. The main text lists what would be sent, as returned by
    /// MandaIlRegistro.CosaMando, before the user presses the action.
    /// </summary>
    public static Reazione ChiediSeMandareIlRegistro()
    {
        var r = new Reazione
        {
            Intento = "manda-registro",
            Icona = "Send24",
            Fiducia = 0.9,
            Testo = Loc.T("Lo mando io, senza cercare nessun file. Cosa parte: {0}",
                        "I send it myself, no need to look for any file. What goes: {0}",
                        MandaIlRegistro.CosaMando()),
        };
        // The Skill name matches this reply's Intento, so pressing the button runs the sending
        // step that was just described.
        r.Skill = "manda-registro";
        r.EtichettaSkill = Loc.T("Manda il registro", "Send the log");
        r.Dettagli.Add(Loc.T("Serve ai tecnici per capire cosa è successo su questo computer: senza, si va a indovinare.",
                           "It helps the technicians work out what happened on this computer: without it, they are guessing."));
        r.Dettagli.Add(Loc.T("Se in questo momento non c'è rete non si perde niente: riparte da solo la prossima volta che apri BraleTra.",
                           "If there's no connection right now nothing is lost: it goes again by itself the next time you open BraleTra."));
        return r;
    }

    // Un dispositivo che non funziona: mai «la ripariamo», perché una
    // periferica guasta o scollegata non la vedo da qui. Si parte da quello che
    // risolve più spesso e costa zero: riavvio, poi il collegamento; poi si
    // guarda il driver.
    public static Reazione Periferica(List<string> entita)
    {
        // The device name found in the words becomes the opening of the sentence. Maiuscola
        // capitalises it, so the Italian "sullo schermo" starts the reply as "Sullo schermo".
        string quale = NomeDellaPeriferica(entita);
        var r = new Reazione
        {
            Intento = "periferiche",
            Icona = "UsbPlug24",
            Fiducia = 0.8,
            Testo = Loc.T("{0} non posso riparare niente: misuro dentro il computer, ma non vedo se un cavo è staccato o se il dispositivo si è rotto.",
                        "{0} there's nothing I can repair: I measure inside the computer, but I can't see whether a cable is unplugged or the part has broken.",
                        Maiuscola(quale)),
        };
        // The three checks are added in order of cost: restart, then the connection, then the
        // driver. The driver action at the end matches the last step.
        r.Dettagli.Add(Loc.T("Prima prova, ed è quella che risolve più spesso: spegni del tutto il computer, riaccendilo e riprova.",
                           "First try, and it's the one that works most often: shut the computer down completely, turn it back on and try again."));
        r.Dettagli.Add(Loc.T("Se dopo il riavvio non va ancora, il sospettato numero due è il collegamento: cavo o presa USB diversa se è un dispositivo esterno, batterie se è senza filo.",
                           "If it still doesn't work after a restart, suspect number two is the connection: a different cable or USB port if it's an external part, batteries if it's wireless."));
        r.Dettagli.Add(Loc.T("Posso controllare il driver, cioè il programma con cui Windows parla con quel dispositivo: se è vecchio di anni, lo segnalo con la data.",
                           "I can check the driver, that is the program Windows uses to talk to that part: if it's years old, I flag it with the date."));
        r.Skill = "driver";
        r.EtichettaSkill = Loc.T("Controlla i driver", "Check the drivers");
        return r;
    }

    /// <summary>
    /// Words are tested in a fixed order and the first match wins. For example, ["usb", "mouse"]
    /// yields the mouse phrase because "mouse" is tested before "usb". A null list or a list with
    /// no known word gives the generic "device that isn't responding".
    /// </summary>
    private static string NomeDellaPeriferica(List<string> entita)
    {
        if (entita != null)
        {
            if (entita.Contains("schermo")) return Loc.T("sullo schermo", "About the screen,");
            if (entita.Contains("tastiera")) return Loc.T("sulla tastiera", "About the keyboard,");
            if (entita.Contains("mouse")) return Loc.T("sul mouse", "About the mouse,");
            if (entita.Contains("webcam")) return Loc.T("sulla webcam", "About the webcam,");
            if (entita.Contains("microfono")) return Loc.T("sul microfono", "About the microphone,");
            if (entita.Contains("bluetooth")) return Loc.T("sul Bluetooth", "About Bluetooth,");
            if (entita.Contains("scanner")) return Loc.T("sullo scanner", "About the scanner,");
            if (entita.Contains("usb")) return Loc.T("su quello che colleghi alla USB", "About what you plug into the USB port,");
        }
        return Loc.T("su una periferica che non risponde", "About a device that isn't responding,");
    }

    private static bool ChiedeSuQuantiComputer(string t)
    {
        // Solo le richieste che nominano più di una macchina.
        string[] segnali =
        {
            "due computer", "tre computer", "altro computer", "altri computer",
            "piu computer", "quanti computer", "secondo computer",
            "due pc", "tre pc", "altro pc", "altri pc", "piu pc", "quanti pc", "secondo pc",
            "quanti dispositivi", "su piu macchine", "altra macchina", "su quanti",
            "portatile e fisso", "anche sul portatile",
        };
        // Matching is ordinal and by substring. The signals are written without accents, as in
        // "piu", so the caller passes text through Testo.Normalizza first.
        foreach (string s in segnali) if (t.Contains(s, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Answers license questions. The reply depends on whether the sentence asks about more than
    /// one computer.
    /// </summary>
    public static Reazione Licenza(string frase = "")
    {
        var r = new Reazione { Intento = "licenza", Icona = "Heart24", Fiducia = 0.85 };
        // A null sentence becomes empty. Empty text matches no signal, so the default license text
        // is used.
        bool piu = ChiedeSuQuantiComputer(Testo.Normalizza(frase ?? ""));
        // The multi-computer branch answers only the question of how many installs are allowed.
        // The other branch opens with ModelloCommerciale.Frase and then says no key is needed.
        r.Testo = piu
            ? Loc.T("BraleTra si può installare su tutti i computer che vuoi: è gratis e non c'è niente da attivare.",
                  "BraleTra can be installed on as many computers as you like: it's free and there's nothing to activate.")
            : ModelloCommerciale.Frase + " " +
              Loc.T("Tutte le funzioni sono aperte: non serve nessuna chiave e non c'è niente da attivare.",
                  "All features are open: no key is needed and there's nothing to activate.");
        if (piu)
            r.Dettagli.Add(Loc.T("Si scarica da braletra.example, lo stesso programma per ogni computer.",
                               "You download it from braletra.example, the same program for every computer."));
        else
        {
            // Only the general license answer links to the support screen, through the Schermata
            // value "recensione". The multi-computer answer adds a download line instead.
            r.Dettagli.Add(Loc.T("Chi vuole sostenere il progetto può farlo da “Sostieni BraleTra”, in fondo al menu: è facoltativo e non cambia niente nel programma.",
                               "Anyone who wants to support the project can do so from “Support BraleTra”, at the bottom of the menu: it's optional and changes nothing in the program."));
            r.Schermata = "recensione";
            r.EtichettaSchermata = Loc.T("Apri Sostieni BraleTra", "Open Support BraleTra");
        }
        return r;
    }

    // «Cos'è questo processo?»: il nome preso dalla frase, con cosa è e se
    // chiuderlo è sicuro; un nome che non conosco lo dico, senza farne un virus.
    public static Reazione CosEQuestoNome(LetturaNome lettura)
    {
        string nome = Cervello.Momento.NomiNoti.Normalizza(lettura != null ? lettura.Nome : "");
        var r = new Reazione { Intento = "cos-e-processo", Icona = "Info24", Fiducia = 0.9 };
        // visibile is the name as shown to the user. The three lookups run on the normalised name.
        string visibile = Cervello.Momento.NomiNoti.Visibile(nome);
        string preciso = ConoscenzaTecnica.CosEQuestoNomePreciso(nome);
        string generico = ConoscenzaTecnica.CosEProcesso(nome);
        string chiusura = ConoscenzaTecnica.SicurezzaChiusura(nome);
        // The name counts as unknown only when there is neither a precise nor a generic
        // description. The safety-of-closing text alone does not count. Fiducia drops to 0.6 and
        // the reply points to the process list instead of guessing.
        if (preciso.Length <= 0 && generico.Length <= 0)
        {
            r.Fiducia = 0.6;
            r.Testo = Loc.T("{0} non lo conosco.", "I don't know {0}.", visibile);
            r.Dettagli.Add(Loc.T("Non conoscerlo non vuol dire che sia un virus: la maggior parte dei nomi strani che si vedono in elenco sono componenti di Windows o parti di programmi installati, e i nomi cambiano a ogni versione.",
                               "Not knowing it doesn't mean it's a virus: most of the odd names you see in a list are Windows components or parts of installed programs, and the names change with every version."));
            r.Dettagli.Add(Loc.T("Quello che puoi fare senza rischi: guardare da dove parte. Se sta in una cartella di Windows o dentro la cartella di un programma che hai installato tu, è quasi sempre un componente legittimo di Windows o di quel programma. Chiuderlo alla cieca invece no: se è del sistema, si porta dietro altro.",
                               "What you can safely do: look at where it starts from. If it sits in a Windows folder or inside the folder of a program you installed, it's almost always a legitimate part of Windows or of that program. Closing it blindly is another matter: if it belongs to the system, it takes other things down with it."));
            r.Schermata = "processi";
            r.EtichettaSchermata = Loc.T("Guarda i processi", "Look at the processes");
            return r;
        }
        // The precise description takes priority; the generic one is used only when the precise
        // lookup is empty.
        string chePe = preciso.Length > 0 ? preciso : generico;
        // When the question was whether to close the process, the closing advice becomes the main
        // text and the description moves to Dettagli. DalDiscorso adds "Still on {name}." in
        // front, for a name that came from the conversation.
        if (lettura != null && lettura.ChiedeSeChiudere)
        {
            r.Testo = lettura.DalDiscorso
                ? Loc.T("Resto su {0}. {1}", "Still on {0}. {1}", visibile, chiusura)
                : chiusura;
            r.Dettagli.Add(Maiuscola(visibile) + " " + chePe);
        }
        else
        {
            // For a plain "what is it", the description leads and the closing advice follows only
            // when the lookup has one.
            r.Testo = Maiuscola(visibile) + " " + chePe;
            if (chiusura.Length > 0) r.Dettagli.Add(chiusura);
        }
        return r;
    }

    /// <summary>
    /// Copies a prepared answer and all its details unchanged. The intent comes from the caller, so
    /// one method serves several kinds of worried question.
    /// </summary>
    public static Reazione RispostaDaTecnico(VocePaura voce, string intento)
    {
        var r = new Reazione { Intento = intento, Icona = "Info24", Fiducia = 0.85 };
        if (voce == null) return r;
        r.Testo = voce.Risposta;
        foreach (string dettaglio in voce.Dettagli) r.Dettagli.Add(dettaglio);
        return r;
    }

    /// <summary>
    /// Copies a procedure: the answer as main text and each step, in order, as a detail.
    /// </summary>
    public static Reazione EccoComeSiFa(VoceProcedura procedura)
    {
        var r = new Reazione { Intento = "capacita", Icona = "Info24", Fiducia = 0.9 };
        if (procedura == null) return r;
        r.Testo = procedura.Risposta;
        foreach (string passo in procedura.Passi) r.Dettagli.Add(passo);
        return r;
    }

    /// <summary>
    /// Definition of a word, with the practical note added only when there is one.
    /// </summary>
    public static Reazione CosaVuolDireQuestaParola(VoceParola parola)
    {
        var r = new Reazione { Intento = "capacita", Icona = "Info24", Fiducia = 0.9 };
        if (parola == null) return r;
        r.Testo = parola.CosaE;
        if (parola.InPratica.Length > 0) r.Dettagli.Add(parola.InPratica);
        return r;
    }

    // Un errore di Windows già noto: titolo, significato, perché succede,
    // gravità e cosa fare.
    public static Reazione QuestoErroreDiWindows(VoceErrore errore)
    {
        // Severity is always added, between the cause and the advice, even when both of those are
        // empty. The advice gets a "What to do:" prefix.
        var r = new Reazione { Intento = "errori", Icona = "Info24", Fiducia = 0.9 };
        if (errore == null) return r;
        r.Testo = errore.Titolo + ". " + errore.Significato;
        if (errore.Perche.Length > 0) r.Dettagli.Add(errore.Perche);
        r.Dettagli.Add(ErroriDiWindows.GravitaInParole(errore.Gravita));
        if (errore.CosaFare.Length > 0) r.Dettagli.Add(Loc.T("Cosa fare: {0}", "What to do: {0}", errore.CosaFare));
        return r;
    }

    /// <summary>
    /// Reply for an event ID with no table entry.
    /// </summary>
    public static Reazione ErroreCheNonConosco(int codice)
    {
        var r = new Reazione { Intento = "errori", Icona = "QuestionCircle24", Fiducia = 0.8 };
        // A code of zero or below is treated as missing, so the reply asks for the number instead
        // of quoting it.
        r.Testo = codice > 0
            ? Loc.T("Il codice {0} da solo non basta per una risposta certa.", "Code {0} on its own isn't enough for a certain answer.", codice)
            : Loc.T("Quale errore? Senza il numero non so dire niente di preciso.", "Which error? Without the number I can't say anything definite.");
        r.Dettagli.Add(Loc.T("Lo stesso numero lo usano sorgenti diverse: il codice 1001 è il rapporto di una schermata blu se arriva da BugCheck, ed è un messaggio del servizio di stampa se arriva da PrintService. Sono due cose lontanissime.",
                           "The same number is used by different sources: code 1001 is the report of a blue screen if it comes from BugCheck, and it's a print service message if it comes from PrintService. Those are worlds apart."));
        r.Dettagli.Add(Loc.T("In Errori di Windows, accanto al numero, c'è scritta anche la sorgente (\"DistributedCOM\", \"Disk\", \"Service Control Manager\"): scrivi anche quella per sapere cosa vuol dire.",
                           "In Windows errors, next to the number, the source is written too (\"DistributedCOM\", \"Disk\", \"Service Control Manager\"): add that too to find out what it means."));
        return r;
    }

    // «Come fai a saperlo?» / «perché lo dici?» / «da dove la prendi?» / «hai controllato?»:
    // risposta vera, non lo slogan di sempre. Spiega la fonte del numero che la stava
    // accompagnando (sensore di adesso o diario), senza mai spedire nulla: il diario è
    // qui sul computer.
    public static Reazione ComeFaccioASaperlo(StatoPc stato, string intento, bool mettevaInDubbio,
                                              string numeroGiaDetto = "")
    {
        // Answers "how do you know?" by naming where the number behind the last answer came from.
        var r = new Reazione { Intento = "capacita", Icona = "Info24", Fiducia = 0.9 };
        // The signal name and the current fact both come from the intent of the previous answer.
        string segnale = SegnalePrincipale(intento);
        string numero = FattoDiArea(intento, stato);
        // A number counts as measured only with a state, a fact, a known signal and Misurato true
        // for that signal.
        bool misurato = stato != null && numero.Length > 0 && segnale.Length > 0 && stato.Misurato(segnale);
        // When the fact cannot be confirmed as measured, the number already said in the
        // conversation replaces it, if there is one.
        if (!misurato && !string.IsNullOrWhiteSpace(numeroGiaDetto)) numero = numeroGiaDetto;
        if (numero.Length > 0 && (misurato || !string.IsNullOrWhiteSpace(numeroGiaDetto)))
        {
            r.Testo = Loc.T("Perché l'ho misurato, non perché lo immagino: {0}.", "Because I measured it, not because I'm guessing: {0}.", numero);
            r.Fatto = numero;
            // The source is named only for a confirmed measurement. For a number taken from the
            // conversation, fonte stays empty and no source line is added.
            string fonte = misurato ? FontiSegnale.ComeSiDice(stato.Fonte(segnale)) : "";
            if (fonte.Length > 0)
                r.Dettagli.Add(Loc.T("Quel numero arriva {0}{1}", "That number comes {0}{1}",
                    fonte, stato.Fonte(segnale) == "diario" ? Loc.T(": è l'ultima fotografia che ho in memoria, quindi può essere di ieri.", ": it's the latest snapshot I have in memory, so it could be from yesterday.") : Loc.T(": è di adesso, letto mentre stavamo parlando.", ": it's from right now, read while we were talking.")));
        }
        else r.Testo = Loc.T("Da dove vengono le mie risposte:", "Where my answers come from:");
        // The sources paragraph is added in every case, after the optional number and source
        // lines.
        r.Dettagli.Add(Loc.T("Guardo tre cose e nient'altro: il diario di questo computer (una fotografia al giorno, tenuta qui e mai spedita da nessuna parte), i sensori quando serve un valore di adesso, e quello che c'è scritto dentro il programma su come funziona Windows.",
                           "I look at three things and nothing else: this computer's history (one snapshot a day, kept here and never sent anywhere), the sensors when a value from right now is needed, and what is written inside the program about how Windows works."));
        // Snapshot and day counts are quoted only when both are positive.
        if (stato != null && stato.Fotografie > 0 && stato.GiorniOsservati > 0)
            r.Dettagli.Add(Loc.T("Nel diario ho {0} in {1}: più il diario è lungo, più i confronti nel tempo diventano affidabili.", "The history holds {0} over {1}: the longer the history, the more reliable the comparisons over time become.", Fotografie(stato.Fotografie), Numeri.Giorni(stato.GiorniOsservati)));
        r.Dettagli.Add(Loc.T("Quando un numero non ce l'ho, lo dico invece di stimarlo: per questo a volte la risposta è \"questo non l'ho misurato\".",
                           "When I don't have a number I say so instead of estimating it: that's why sometimes the answer is \"I haven't measured this\"."));
        // The extra paragraph separating the measurement from the conclusion is added only when
        // the user was doubting the answer.
        if (mettevaInDubbio) r.Dettagli.Add(Loc.T("Posso sbagliare, ma non sulla misura: il numero è quello letto. Può non calzare la conclusione che ne tiro, perché non so cosa stavi facendo in quel momento. Se non torna, scrivi cosa non torna e si guarda un'altra strada.",
                                                "I can be wrong, but not about the measurement: the number is the one I read. What may not fit is the conclusion I draw from it, because I don't know what you were doing at the time. If it doesn't add up, say what doesn't and we'll look at it another way."));
        return r;
    }

    // «Quali sono i problemi / che errori ha»: risponde dall'elenco che ho già in
    // mano, senza un'altra misura.
    public static Reazione LElencoDiPrima(List<VoceElencata> cause)
    {
        // Repeats the list of causes already shown in this conversation without measuring again. A
        // null or empty list gives a prompt to run a check instead.
        if (cause == null || cause.Count == 0)
            return new Reazione
            {
                Intento = "cosa-fare",
                Icona = "List24",
                Fiducia = 0.85,
                Testo = Loc.T("Ancora niente da dire in questa conversazione. Scrivi \"fammi un controllo\" per una misura.",
                            "Nothing to say yet in this conversation. Write \"run a check\" for a reading."),
            };
        string conto = ContoDelloStato();
        var r = new Reazione
        {
            Intento = "cosa-fare",
            Icona = "List24",
            Fiducia = 0.85,
            Testo = conto.Length > 0
                ? Loc.T("Lo Stato del computer conta {0}. Quelle di cui ti ho parlato, in ordine:", "Computer status counts {0}. The ones I told you about, in order:", conto)
                : cause.Count == 1
                    ? Loc.T("Ho trovato una cosa sola:", "I found one thing:")
                    : Loc.T("Ho trovato {0} cose:", "I found {0} things:", cause.Count),
        };
        // i + 1 is added as numbers before the string is joined, so the first cause reads "1.
        // Title" and not "01. Title".
        for (int i = 0; i < cause.Count; i++) r.Dettagli.Add(i + 1 + ". " + cause[i].Titolo);
        // The closing hint names "the second" only when there are at least two items.
        r.Dettagli.Add(cause.Count == 1
            ? Loc.T("\"Il primo\" per la spiegazione, \"fai il primo\" per farlo.", "\"The first\" for the explanation, \"do the first\" to do it.")
            : Loc.T("\"Il primo\", \"il secondo\" per la spiegazione; \"fai il primo\" per farlo.", "\"The first\", \"the second\" for the explanation; \"do the first\" to do it."));
        return r;
    }

    /// <summary>
    /// Explains how to fix one list item. posizione is zero-based and shown one-based: posizione 0
    /// reads "On number 1".
    /// </summary>
    public static Reazione ComeSiRisolveQuestaVoce(VoceElencata c, int posizione)
    {
        var r = new Reazione { Intento = "cosa-fare", Icona = "Wrench24", Fiducia = 0.85 };
        if (c == null) return r;
        string chi = Loc.T("Sul numero {0}, {1}:", "On number {0}, {1}:", posizione + 1, MinuscolaSePuoi(c.Titolo));
        // Without a procedure, the reply says so instead of giving advice.
        r.Testo = c.CosaFare.Length > 0
            ? chi + " " + ConLaMaiuscola(c.CosaFare)
            : chi + " " + Loc.T("non ho una procedura, e inventarmi una soluzione sarebbe peggio. Oltre a quello che ho letto, si trova altro cercando questo nome e questo numero.",
                              "I have no procedure, and making up a fix would be worse. Beyond what I read, more can be found by searching this name and this number.");
        if (c.Fatto.Length > 0) r.Fatto = c.Fatto;
        // The screen and the "Do it now" action are copied only when the item has them, each with
        // its own label.
        if (c.Schermata.Length > 0) { r.Schermata = c.Schermata; r.EtichettaSchermata = ApriLaSchermata(c.Schermata); }
        if (c.Skill.Length > 0) { r.Skill = c.Skill; r.EtichettaSkill = Loc.T("Fallo adesso", "Do it now"); }
        return r;
    }

    /// <summary>
    /// Explains one list item. With more than one item it gives its place, such as "Number 2 of 3";
    /// with one item it reads "It was this one".
    /// </summary>
    public static Reazione UnaVoceDellElenco(VoceElencata c, int posizione, int quante, bool vuoleCheSiFaccia)
    {
        var r = new Reazione { Intento = "cosa-fare", Icona = "Info24", Fiducia = 0.85 };
        if (c == null) return r;
        string chi = quante > 1 ? Loc.T("Il numero {0} di {1}: {2}.", "Number {0} of {1}: {2}.", posizione + 1, quante, MinuscolaSePuoi(c.Titolo)) : Loc.T("Era questa: {0}.", "It was this one: {0}.", MinuscolaSePuoi(c.Titolo));
        r.Testo = chi;
        // The explanation follows the heading in the main text, and the advice goes into Dettagli.
        if (c.Spiegazione.Length > 0) r.Testo += " " + ConLaMaiuscola(c.Spiegazione);
        if (c.Fatto.Length > 0) r.Fatto = c.Fatto;
        if (c.CosaFare.Length > 0) r.Dettagli.Add(c.CosaFare);
        if (c.Schermata.Length > 0) { r.Schermata = c.Schermata; r.EtichettaSchermata = ApriLaSchermata(c.Schermata); }
        // The run button appears only when the user asked to do it. Otherwise a runnable item gets
        // a hint to write "do it", so nothing starts from a request that only asked for an
        // explanation.
        if (vuoleCheSiFaccia && c.Skill.Length > 0) { r.Skill = c.Skill; r.EtichettaSkill = Loc.T("Fallo adesso", "Do it now"); }
        else if (!vuoleCheSiFaccia && c.Skill.Length > 0) r.Dettagli.Add(Loc.T("Per farlo adesso, scrivi \"fallo\".", "To do it now, write \"do it\"."));
        return r;
    }
}
