using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Una coincidenza di due sintomi insieme, cercata nel computer.
    ///
    /// Quando due cose ci sono insieme c'è spesso una causa sola dietro, e chi racconta il computer
    /// dovrebbe dirla: non due risposte messe in fila, ma un "perché" che le collega.
    ///
    /// Il perché lo scrivo io, non si misura: è quello che collega le due misure. Sta qui e non nelle
    /// risposte di ogni intento perché il posto giusto per un perché è il punto in cui due cose si
    /// incontrano.
    /// </summary>
    public sealed class Nesso
    {
        /// <summary>
        /// Identifies the link; Trova returns the whole object, so this key is not used for
        /// matching here.
        /// </summary>
        public string   Chiave = "";
        /// <summary>A quali intenti può interessare: il nesso compare solo nelle risposte a uno di questi.</summary>
        public string[] Aree = Array.Empty<string>();

        public string SegnaleA = "";
        /// <summary>
        /// With ASopra the test is a &gt;= SogliaA, otherwise a &lt;= SogliaA; both bounds are
        /// inclusive.
        /// </summary>
        public double SogliaA  = 0;
        public bool   ASopra   = true;

        public string SegnaleB = "";
        /// <summary>
        /// Ignored whenever CondizioneB is set, but SegnaleB must still be measured for Vale to be
        /// true.
        /// </summary>
        public double SogliaB  = 0;
        public bool   BSopra   = true;

        /// <summary>Quando c'è, decide lei per B al posto della soglia.</summary>
        public Func<StatoPc, bool> CondizioneB = null;

        /// <summary>Il perché, nelle stesse parole della risposta: breve, concreto, e senza gergo che il
        /// resto del programma non abbia già detto.</summary>
        public string Frase = "";

        /// <summary>Vero quando entrambe le misure ci sono e tutte e due le condizioni valgono.</summary>
        public bool Vale(StatoPc s)
        {
            // Both signals must have been measured, even when CondizioneB does not read SegnaleB.
            if (s == null || !s.Misurato(SegnaleA) || !s.Misurato(SegnaleB)) return false;
            double a = s.Valore(SegnaleA), b = s.Valore(SegnaleB);
            // Example: a RAM threshold of 90 with ASopra true holds at 90 and above;
            // "ripristino.punti" with 0 and false holds only at 0 or below.
            bool okA = ASopra ? a >= SogliaA : a <= SogliaA;
            // CondizioneB wins over the threshold; BSopra and SogliaB are used only when it is
            // null.
            bool okB = CondizioneB != null ? CondizioneB(s) : BSopra ? b >= SogliaB : b <= SogliaB;
            return okA && okB;
        }

        /// <summary>
        /// Exact, case-sensitive match against Aree; a null or empty intent never matches.
        /// </summary>
        public bool RiguardaQuestArea(string intento)
        {
            if (string.IsNullOrEmpty(intento)) return false;
            foreach (string a in Aree) if (string.Equals(a, intento, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    internal static class INessi
    {
        /// <summary>
        /// A property that builds a new array and new objects on every read, so Trova rebuilds the
        /// whole list each time.
        /// </summary>
        public static Nesso[] Tutti => new Nesso[]
        {
            // Disco quasi pieno + RAM alta: Windows non ha dove appoggiare quello che in memoria non ci sta.
            new Nesso {
                // Order in this array is the priority: Trova returns the first link that holds.
                Chiave = "memoria-e-disco",
                Aree = new[] { "memoria", "spazio", "lentezza", "velocizza", "pulizia" },
                SegnaleA = "ram.percento", SogliaA = 90, ASopra = true,
                SegnaleB = "spazio.percento-libero", SogliaB = 10, BSopra = false,
                CondizioneB = s => LivelloDelloSpazio.QuasiPieno(s),
                Frase = Loc.T("Le due cose sono collegate: quando la memoria si riempie, Windows sposta sul disco quello che non ci sta più, e sul disco lo spazio è finito. Per questo si sente più del previsto. Liberare spazio aiuta anche la memoria, non il contrario: conviene cominciare da lì.",
                              "The two are linked: when the memory fills up, Windows moves what no longer fits onto the drive, and the drive is out of space. That's why it feels worse than you'd expect. Freeing space helps the memory too, not the other way around: start there."),
            },
            // Calore + processi: le temperature alte di solito hanno un programma dietro che sta lavorando senza chiedere.
            new Nesso {
                Chiave = "calore-e-programma",
                Aree = new[] { "temperatura", "lentezza", "processi", "lento-adesso" },
                SegnaleA = "temperatura.cpu", SogliaA = 85, ASopra = true,
                SegnaleB = "consumi.cpu-top", SogliaB = 50, BSopra = true,
                Frase = Loc.T("Il calore ha una causa: un programma sta tenendo il processore quasi al massimo, e finché lavora così le temperature restano alte. Prima di pensare a ventole e polvere, guarda quale programma è: se l'hai avviato tu, il computer sta solo facendo il suo lavoro.",
                              "The heat has a cause: a program is holding the processor almost flat out, and as long as it works like that the temperatures stay high. Before thinking about fans and dust, check which program it is: if you started it yourself, the computer is just doing its job."),
            },
            // Disco meccanico + molti programmi all'avvio: da solo è un rallentamento normale, insieme
            // viene fuori che è proprio lì il tempo che si spende ad aspettare il disco.
            new Nesso {
                Chiave = "meccanico-e-avvio",
                Aree = new[] { "avvio", "lentezza", "velocizza" },
                SegnaleA = "disco.meccanico", SogliaA = 1, ASopra = true,
                SegnaleB = "avvio.programmi", SogliaB = 8, BSopra = true,
                Frase = Loc.T("Questo computer ha un disco meccanico, non a stato solido: lì ogni programma che parte all'accensione costa molto più tempo che su un disco moderno, perché la testina legge i dati un blocco per volta. È il caso in cui alleggerire l'avvio si sente di più, e in cui un disco a stato solido cambierebbe il computer più di qualsiasi altra cosa.",
                              "This computer has a mechanical drive, not a solid state one: there every program that starts with the computer costs far more time than on a modern drive, because the head has to go and read the data one block at a time. This is the case where a lighter startup really shows, and where a solid state drive would change the computer more than anything else."),
            },
            // Errori + SMART: entrambi vengono dal disco, e quando il disco comincia a cedere si vedono entrambi insieme.
            new Nesso {
                Chiave = "errori-e-disco",
                Aree = new[] { "errori", "blocchi", "disco-salute", "lentezza" },
                SegnaleA = "errori.settimana", SogliaA = 20, ASopra = true,
                SegnaleB = "smart.segnalazioni", SogliaB = 1, BSopra = true,
                Frase = Loc.T("Il disco ha già segnalato qualcosa per conto suo, e quando un disco comincia a cedere gli errori di Windows si moltiplicano: sono programmi che non riescono a leggere quello che gli serve. Qui la prima cosa non è sistemare gli errori: è mettere al sicuro i file, finché si può.",
                              "The drive has already reported something on its own, and when a drive starts to fail the Windows errors multiply: they're programs that can't read what they need. Here the first thing isn't to fix the errors: it's to get the files to safety while you still can."),
            },
            // Aggiornamenti mancanti + disco pieno: non riescono a scaricarsi perché non c'è posto.
            new Nesso {
                Chiave = "aggiornamenti-e-spazio",
                Aree = new[] { "aggiornamenti", "spazio", "pulizia" },
                SegnaleA = "aggiornamenti.mancanti", SogliaA = 1, ASopra = true,
                SegnaleB = "spazio.percento-libero", SogliaB = 10, BSopra = false,
                CondizioneB = s => LivelloDelloSpazio.QuasiPieno(s),
                Frase = Loc.T("Le due cose sono collegate: gli aggiornamenti di Windows hanno bisogno di spazio libero per scaricarsi e installarsi, e con il disco così pieno possono fallire in silenzio e riprovare all'infinito. Se ci sono aggiornamenti che non riescono a installarsi, quasi sempre la causa è questa.",
                              "The two are linked: Windows updates need free space to download and install themselves, and with the drive this full they can fail quietly and keep retrying for ever. If there are updates that simply won't install, almost always this is the reason."),
            },
            // Rete di sicurezza assente + disco con segnalazioni: non c'è un posto a cui tornare proprio quando il disco comincia a cedere.
            new Nesso {
                Chiave = "niente-rete-di-sicurezza",
                Aree = new[] { "backup", "ripristino", "disco-salute" },
                SegnaleA = "ripristino.punti", SogliaA = 0, ASopra = false,
                SegnaleB = "smart.segnalazioni", SogliaB = 1, BSopra = true,
                Frase = Loc.T("Il disco ha già segnalato qualcosa, e su questo computer non c'è nemmeno un punto di ripristino a cui tornare. Una cosa non causa l'altra, ma se succede qualcosa adesso non hai niente in mano.",
                              "The drive has already reported something, and this computer doesn't have a single restore point to go back to. One doesn't cause the other, but if something happens, right now you have nothing to fall back on."),
            },
            // Molta RAM occupata + programmi all'avvio: parte della memoria se la prendono i programmi che nessuno ha aperto e che si aprono da soli.
            new Nesso {
                Chiave = "memoria-e-avvio",
                Aree = new[] { "memoria", "avvio", "lentezza" },
                SegnaleA = "ram.percento", SogliaA = 90, ASopra = true,
                SegnaleB = "avvio.programmi", SogliaB = 12, BSopra = true,
                Frase = Loc.T("Buona parte di quella memoria se la prendono programmi che nessuno ha aperto: partono da soli all'accensione e restano lì tutto il giorno. Togliere dall'avvio quelli che non servono libera memoria ogni giorno, non una volta sola.",
                              "A good part of that memory is taken by programs nobody opened: they start on their own when the computer comes on and sit there all day. Taking the ones you don't need out of startup frees memory every day, not just once."),
            },
        };

        /// <summary>Il nesso adatto a questa risposta, se ce n'è uno: uno solo, il primo che vale, così la
        /// risposta ha al massimo un "perché" e non ne infila tre uno dietro l'altro.</summary>
        public static Nesso Trova(StatoPc stato, string intento)
        {
            // No state or no intent means no link, never an exception.
            if (stato == null || string.IsNullOrEmpty(intento)) return null;
            // Only one link is ever returned, the earliest in Tutti that fits both the intent and
            // the readings.
            foreach (Nesso n in Tutti)
                if (n.RiguardaQuestArea(intento) && n.Vale(stato)) return n;
            // Null when no link applies; the caller then gives the answer without a "why".
            return null;
        }
    }
}
