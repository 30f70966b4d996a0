using System;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Le domande sul PC che non arrivano da sole a un'azione. "Il PC e' lento", "ho poco
    /// spazio", "come sto messo?": si risponde partendo dallo stato del PC gia' letto, e si
    /// lavora solo con cio' che la macchina ha misurato.
    /// </summary>
    public static class MotoreSituazioni
    {
        /// <summary>
        /// La risposta a una domanda ferma. Niente se nessuna situazione la conosce.
        /// <br/>Il backup e' l'eccezione: se ne occupa <see cref="DalBackup"/>.
        /// </summary>
        public static Reazione Rispondi(string chiaveSituazione, StatoPc stato,
                                        StatoBackup backup, RegistroSkill registro,
                                        string frase = "")
        {
            // Returns null for an unknown key; callers must treat null as "no situation matched",
            // not as an empty answer.
            var s = Situazioni.Trova(chiaveSituazione);
            if (s == null) return null;

            // The backup case is routed before any reading of StatoPc, because it answers from
            // StatoBackup and the user's phrase instead of the PC state.
            if (s.Chiave == "backup-assente") return DalBackup(s, backup, registro, frase);

            // A situation counts as confirmed only when a state exists and its own Verifica
            // returns true; a missing Verifica never confirms.
            var incerto = stato != null && s.Verifica != null && s.Verifica(stato);
            // A missing Letto means the reading is assumed taken whenever a state exists; a null
            // state always counts as not read.
            var letto = stato != null && (s.Letto == null || s.Letto(stato));

            // Unconfirmed answers carry lower confidence (0.85 vs 0.9) and no measure or skill, so
            // nothing is proposed without a reading behind it.
            if (!incerto)
                return new Reazione
                {
                    Intento  = s.Chiave,
                    Fiducia  = 0.85,
                    Icona    = "Info24",
                    Testo    = !letto
                        ? (string.IsNullOrEmpty(s.Schermata)
                            ? Loc.T("Questo dato non è ancora misurato su questo computer.", "This reading isn't measured on this computer yet.")
                            : Loc.T("Questo dato non è ancora misurato su questo computer: si legge nella schermata qui sotto.", "This reading isn't measured on this computer yet: the screen below reads it."))
                        : (s.SeNonConfermata.Length > 0
                            ? Voce.VaBeneSenzaSmentire(s.Skill ?? "", s.SeNonConfermata)
                            : Loc.T("Ho guardato i dati di questo computer: non risulta.", "I checked this computer's readings: nothing of the sort shows up.")),
                    Schermata = s.Schermata,
                    EtichettaSchermata = Voce.ApriLaSchermata(s.Schermata),
                };

            // Misura is called only on the confirmed path, where stato is known to be non-null.
            var misura = s.Misura != null ? s.Misura(stato) : "";
            var r = new Reazione
            {
                Intento            = s.Chiave,
                Fiducia            = 0.9,
                Icona              = "Lightbulb24",
                Testo              = Testo(s, misura),
                Fatto              = misura,
                Schermata          = s.Schermata,
                EtichettaSchermata = Voce.ApriLaSchermata(s.Schermata),
            };

            // s.Skill is dereferenced here without a null check, unlike the ?? "" used above, so
            // this path relies on Skill being non-null.
            if (s.Skill.Length > 0 && registro != null)
            {
                var h = registro.Trova(s.Skill);
                if (h != null)
                {
                    r.Skill         = h.Chiave;
                    r.EtichettaSkill = h.Nome;
                    // A non-blank target turns the generic skill into a targeted one; without it
                    // the skill keeps its registry name and no FraseSkill.
                    var b = s.Bersaglio != null ? s.Bersaglio(stato) : "";
                    if (!string.IsNullOrWhiteSpace(b))
                    {
                        r.FraseSkill = b;
                        var a = s.EtichettaAzione != null ? s.EtichettaAzione(stato) : "";
                        // The custom action label replaces the registry name only when a target
                        // was set, so a label never appears without its target.
                        if (!string.IsNullOrWhiteSpace(a)) r.EtichettaSkill = a;
                    }
                }
            }
            return r;
        }

        /// <summary>La misura con l'iniziale maiuscola, seguita dalla causa.</summary>
        private static string Testo(Situazione s, string misura)
        {
            var sb = new StringBuilder();
            // An empty measure adds nothing, leaving only the cause; for "disco pieno al 95%" the
            // text starts "Disco pieno al 95%. " followed by the cause.
            if (misura.Length > 0)
                sb.Append(char.ToUpperInvariant(misura[0])).Append(misura, 1, misura.Length - 1).Append(". ");
            sb.Append(s.Causa);
            return sb.ToString();
        }

        /// <summary>
        /// Se nella frase la persona ha scritto una paura di perdere i file, la frase che
        /// riconosce il rischio; altrimenti niente.
        /// </summary>
        private static string SeHaPaura(string frase)
        {
            // The phrase is normalised first so the stems, all lowercase, match regardless of case
            // or spacing the normalisation removes.
            var f = Cervello.Testo.Normalizza(frase ?? "");
            if (f.Length == 0) return "";
            // The first matching stem wins and the answer is the same for all, so overlapping
            // stems such as "ho paura" and "ho paura che" are harmless.
            foreach (var stem in new[]
            {
                "ho paura", "mi fa paura", "ho il terrore", "temo di", "ho timore",
                "non vorrei perdere", "se li perdo", "se perdo", "se si rompe perdo",
                "non voglio perdere", "mi spaventa", "ho paura che",
            })
                if (f.Contains(stem, StringComparison.Ordinal))
                    return Loc.T("È un rischio vero: se il disco si rompe senza una copia, i file non si recuperano più. ", "It's a real risk: if the drive fails with no copy, the files can't be recovered. ");
            return "";
        }

        /// <summary>
        /// Il backup assente: se lo stato non si legge lo si dice, se e' configurato si
        /// riporta il suo stato, altrimenti si propone di impostarlo.
        /// </summary>
        private static Reazione DalBackup(Situazione s, StatoBackup backup,
                                          RegistroSkill registro, string frase)
        {
            // The fear sentence is prefixed to both non-configured answers; a configured backup
            // reports its status without it.
            var paura = SeHaPaura(frase);

            // A null StatoBackup means the status couldn't be read: the answer says so, rather
            // than claiming there is no backup.
            if (backup == null)
            {
                var senza = new Reazione
                {
                    Intento            = s.Chiave,
                    Fiducia            = 0.8,
                    Icona              = "Info24",
                    Testo              = paura + Loc.T("Se su questo computer ci sia già una copia dei tuoi file, in questo momento non riesco a leggerlo. ", "Right now I can't read whether this computer already keeps a copy of your files. ") + s.Causa,
                    Schermata          = s.Schermata,
                    EtichettaSchermata = Voce.ApriLaSchermata(s.Schermata),
                };
                senza.Dettagli.Add(Loc.T("Il backup lo imposto io: poche domande (quali cartelle e dove tenere la copia), poi lo attivo. Ogni passo dice prima cosa fa.", "I can set up the backup: a few questions (which folders and where to keep the copy), then I turn it on. Every step says first what it does."));
                // The setup skill is offered only if the registry knows it; otherwise the answer
                // still explains the setup but has no button.
                if (registro != null && s.Skill.Length > 0)
                {
                    var h = registro.Trova(s.Skill);
                    if (h != null)
                    {
                        senza.Skill          = h.Chiave;
                        senza.EtichettaSkill = h.Nome;
                    }
                }
                return senza;
            }
            if (backup.Configurato)
            {
                var da_fare = Voce.StatoDelBackup(backup);
                // The status answer is reused as is and only retagged, so the chat records it
                // under this situation's key.
                da_fare.Intento = s.Chiave;
                return da_fare;
            }

            // Here the skill key "backup" is fixed rather than looked up, so the button shows even
            // if the registry lacks it.
            return new Reazione
            {
                Intento            = s.Chiave,
                Fiducia            = 0.9,
                Icona              = "Warning24",
                Testo              = paura + Loc.T("Su questo computer il backup non è configurato: i tuoi file hanno una copia sola, quella che sta qui dentro. ", "On this computer the backup isn't set up: your files have one copy only, the one sitting in here. ") + s.Causa + Loc.T(" Per impostarlo bastano poche domande: quali cartelle e dove tenere la copia.", " Setting it up takes a few questions: which folders and where to keep the copy."),
                Fatto              = Loc.T("backup: non configurato", "backup: not set up"),
                Skill              = "backup",
                EtichettaSkill     = Loc.T("Imposta il backup", "Set up the backup"),
                Schermata          = s.Schermata,
                EtichettaSchermata = Loc.T("Apri Backup", "Open Backup"),
            };
        }
    }

    /// <summary>
    /// Una parola tecnica della chat spiegata in chiaro: cosa <i>e'</i>, e cosa cambia
    /// sul computer.
    /// </summary>
    public sealed class VoceParola
    {
        public string   Chiave = "";

        /// <summary>Se la voce descrive un meccanismo.</summary>
        public bool     EUnMeccanismo;

        /// <summary>Le parole che richiamano la voce.</summary>
        public string[] Parole = new string[0];

        /// <summary>Cos'e', in una frase sola.</summary>
        public string CosaE = "";

        /// <summary>Cosa cambia sul PC.</summary>
        public string InPratica = "";

        public VoceParola(string chiave, string[] parole, string cosaE, string inPratica, bool eUnMeccanismo = false)
        {
            EUnMeccanismo = eUnMeccanismo;
            Chiave    = chiave;
            // Null arguments become empty values so that callers can iterate Parole and read the
            // texts without null checks.
            Parole    = parole ?? new string[0];
            CosaE     = cosaE ?? "";
            InPratica = inPratica ?? "";
        }
    }
}
