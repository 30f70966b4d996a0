/*
 * Defines a fixed catalog of PC situations. Each situation pairs a key with a localized cause, a
 * screen and a skill, and optionally with functions over a measured snapshot: Letto tells whether
 * the value was read, Verifica whether the situation holds, and Misura puts it into words.
 * "backup-assente" sets none of these functions. Trova looks a situation up by its key.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Le situazioni che <see cref="MotoreSituazioni"/> sa leggere dallo stato del PC: i file
    /// spariti, il backup che manca, un programma che consuma adesso.
    /// </summary>
    public static class Situazioni
    {
        /// <summary>Sopra questa quota del processore un solo programma «consuma».</summary>
        private const double CpuCheConsuma = 25;

        /// <summary>
        /// Expression-bodied, so every read builds a new array of new Situazione objects; edits to
        /// one returned instance don't reach the next read of Tutte or Trova.
        /// </summary>
        public static Situazione[] Tutte => new[]
        {
            new Situazione
            {
                // Trova matches this key exactly and case-sensitively, so keys must stay distinct
                // or only the first match is ever returned. Letto and Verifica differ on purpose:
                // a Recycle Bin measured at 0 bytes is read but not confirmed, and then
                // SeNonConfermata applies. Likewise a top process at 25% meets the >= threshold,
                // while 24.9% does not.
                Chiave = "file-spariti",
                Causa = Loc.T("Un file cancellato finisce quasi sempre nel Cestino, e da lì si rimette dov'era. Se non c'è, Recupero file lo cerca sul disco, senza scrivere niente.",
                              "A deleted file almost always ends up in the Recycle Bin, and from there it goes back where it was. If it isn't there, File recovery looks for it on the drive, without writing anything."),
                Schermata = "recupero-file",
                Skill = "recupero-file",
                Letto = s => s.Misurato("cestino.byte"),
                Verifica = s => s.Misurato("cestino.byte") && s.Valore("cestino.byte") > 0,
                Misura = s => Loc.T("nel Cestino ci sono {0}", "the Recycle Bin holds {0}", Numeri.Byte(s.Valore("cestino.byte"))),
                SeNonConfermata = Loc.T("Il Cestino è vuoto: i file cancellati si cercano sul disco con Recupero file, senza scrivere niente.",
                                        "The Recycle Bin is empty: deleted files are searched for on the drive with File recovery, without writing anything."),
            },
            new Situazione
            {
                Chiave = "backup-assente",
                Causa = Loc.T("Una copia su un altro disco è l'unica cosa che salva foto e documenti quando il disco si rompe.",
                              "A copy on another drive is the only thing that saves photos and documents when the drive breaks."),
                Schermata = "backup",
                Skill = "backup",
            },
            new Situazione
            {
                Chiave = "qualcosa-consuma",
                Causa = Loc.T("Quando un solo programma si prende gran parte del processore, tutto il resto va più piano finché non ha finito.",
                              "When a single program takes most of the processor, everything else goes slower until it's done."),
                Schermata = "processi",
                Skill = "processi",
                Letto = s => s.Misurato("consumi.cpu-top"),
                Verifica = s => s.Misurato("consumi.cpu-top") && s.Valore("consumi.cpu-top") >= CpuCheConsuma,
                Misura = s => Loc.T("{0} usa il {1} del processore", "{0} is using {1} of the processor",
                                    Momento.NomiNoti.Visibile(s.Testo("consumi.cpu-top-nome")), Numeri.Percento(s.Valore("consumi.cpu-top"))),
                Bersaglio = s => s.Testo("consumi.cpu-top-nome"),
                EtichettaAzione = s => Loc.T("Chiudi {0}", "Close {0}", Momento.NomiNoti.Visibile(s.Testo("consumi.cpu-top-nome"))),
                SeNonConfermata = Loc.T("In questo momento nessun programma si sta prendendo il processore.",
                                        "Right now no program is taking over the processor."),
            },
        };

        /// <summary>La situazione con questa chiave, o null.</summary>
        public static Situazione? Trova(string chiave)
        {
            // Null and "" return null without building the catalog.
            if (string.IsNullOrEmpty(chiave)) return null;
            // Ordinal comparison, so "File-Spariti" does not match "file-spariti".
            foreach (var s in Tutte)
                if (string.Equals(s.Chiave, chiave, StringComparison.Ordinal)) return s;
            // An unknown key also gives null, so callers must handle null for both bad and missing
            // keys.
            return null;
        }
    }
}
