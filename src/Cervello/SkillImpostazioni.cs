/*
 * Turns a sentence into a two-step change of one BraleTra setting. Guarda recognises the setting
 * and the wanted value, reads the current state, and stores the setting, new value and previous
 * value in the context under three keys. Cambia reads those keys back, applies the change through
 * Attrezzi.CambiaImpostazione, rereads the state to verify it, and returns a registro entry whose
 * undo data is "key=previous value". Cambia relies on Guarda having run first: if nothing was
 * stored, it stops with nothing to do. The "avvisi" entry is handled as a group over
 * MappaImpostazioni.TuttiGliAvvisi in both steps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>Accende o spegne le impostazioni di BraleTra. Non tocca nessun
    /// file e si annulla: rimette il valore che c'era prima. Ogni cambiamento entra nel
    /// registro, così si può riportare indietro.</summary>
    public sealed class SkillImpostazioni : ISkill
    {
        /// <summary>
        /// These three keys are the only hand-off between Guarda and Cambia: Guarda writes them
        /// with c.Scrivi, and Cambia reads them with c.Leggi.
        /// </summary>
        private const string ChiaveVoce = "impostazioni.voce";
        private const string ChiaveNuovo = "impostazioni.valore-nuovo";
        /// <summary>
        /// Holds the value read before the change. When Cambia reads it as empty, the registro
        /// entry carries no undo key and only tells the user where to switch it back.
        /// </summary>
        private const string ChiavePrima = "impostazioni.valore-prima";

        public string Chiave => "impostazioni";
        public string Nome => Loc.T("Impostazioni", "Settings");
        public string Descrizione => Loc.T("Accendo e spengo gli interruttori di BraleTra, e rimetto com'era se cambi idea.", "I turn BraleTra's switches on and off, and put them back if you change your mind.");
        public string Icona => "Settings24";
        public string Schermata => "impostazioni";
        public string[] IntentiChiamanti => new[] { "impostazioni" };

        public string Proposta(StatoPc stato) => Loc.T("Posso cambiarla: dimmi quale interruttore e se lo vuoi acceso o spento.", "I can change it: tell me which switch and whether you want it on or off.");

        public List<PassoSkill> Passi(ContestoSkill contesto)
        {
            // A null context or a null sentence is treated as an empty sentence, so recognition
            // still runs and simply finds nothing.
            string frase = contesto?.Frase ?? "";
            // Prima lo capisco io: così so già il valore, la riga delle quattro e il racconto giusto.
            VoceImpostazione? cantiere = MappaImpostazioni.Riconosci(frase);
            string quanto = ValoreVoluto(cantiere, frase);
            // This flag only raises the change step from Verde to Giallo. It needs a recognised
            // setting, a non-empty wanted value, and VuoleUnSi to accept that value.
            bool visto = cantiere != null && quanto.Length > 0 && cantiere.VuoleUnSi(quanto);

            var passi = new List<PassoSkill>();
            // The first step writes nothing outside the context; it only reads the settings and
            // prepares what the second step will apply.
            passi.Add(new PassoSkill
            {
                Chiave = "impostazioni.guarda",
                Etichetta = Loc.T("Guardo com'è adesso", "Checking the current value"),
                Avanzamento = Loc.T("Sto leggendo le impostazioni…", "Reading the settings…"),
                Livello = LivelloPasso.Verde, Esegui = Guarda,
            });
            // The second step asks for confirmation. Its label and command name the setting by
            // Breve only when Passi recognised one.
            passi.Add(new PassoSkill
            {
                Chiave = "impostazioni.cambia",
                Etichetta = cantiere != null ? Loc.T("Cambio {0}", "Changing {0}", cantiere.Breve) : Loc.T("Cambio l'impostazione", "Changing the setting"),
                Avanzamento = Loc.T("Sto cambiando l'impostazione…", "Changing the setting…"),
                Livello = visto ? LivelloPasso.Giallo : LivelloPasso.Verde,
                Conferma = Loc.T("Cambiare questa impostazione di BraleTra?", "Change this BraleTra setting?"),
                Comando = cantiere != null ? Loc.T("Cambia {0}", "Change {0}", cantiere.Breve) : Loc.T("Cambia l'impostazione", "Change the setting"),
                PuntiConferma = new List<string> {
                    Loc.T("Non tocca nessun file: cambia solo come si comporta BraleTra.", "It touches no file: it only changes how BraleTra behaves."),
                    Loc.T("Si annulla: rimetto il valore che avevi prima.", "It can be undone: I put back the value you had before."),
                },
                Esegui = Cambia,
            });
            return passi;
        }

        /// <summary>Valore richiesto: una scelta a parole, un interruttore nel verso della frase.</summary>
        private static string ValoreVoluto(VoceImpostazione? voce, string frase)
            => voce == null ? "" : voce.Tipo == TipoImpostazione.Scelta ? MappaImpostazioni.ValoreChiesto(voce, frase)
                                   : MappaImpostazioni.Direzione(frase);

        /// <summary>
        /// Checks run in a fixed order: setting recognised, value understood, then the group case,
        /// readable, changeable, already equal. Each failed check returns early without writing the
        /// context keys.
        /// </summary>
        private static EsitoPasso Guarda(ContestoSkill c)
        {
            VoceImpostazione? voce = MappaImpostazioni.Riconosci(c.Frase);
            if (voce == null) return NonHoCapitoQuale();
            string dove = ValoreVoluto(voce, c.Frase);
            // An empty value means the sentence named a setting but gave no usable direction or
            // choice.
            if (dove.Length == 0) return NonHoCapitoComeVuoi(voce);

            // A null read becomes an empty list. For the group case this leaves the change counter
            // at zero, so the reply is the "already all" message.
            List<StatoImpostazione> stati = c.Attrezzi.LeggiImpostazioni() ?? new List<StatoImpostazione>();
            StatoImpostazione? stato = Cerca(stati, voce.Chiave);

            // Gli avvisi vanno tutti e quattro insieme.
            if (voce.Chiave == "avvisi")
            {
                // Counts group members whose read value differs from the wanted one; members that
                // were not read are not counted. Example: wanted "off", two members on, one off,
                // one unread → 2.
                int davvero = 0;
                foreach (string seguo in MappaImpostazioni.TuttiGliAvvisi)
                {
                    StatoImpostazione? s = Cerca(stati, seguo);
                    if (s != null && s.Valore != dove) davvero++;
                }
                if (davvero == 0)
                    return GiaCosi(Loc.T("Gli avvisi sono già tutti {0}: non c'è niente da cambiare.", "The warnings are all {0} already: there's nothing to change.", dove == "on" ? Loc.T("accesi", "on") : Loc.T("spenti", "off")));
                c.Scrivi(ChiaveVoce, voce);
                c.Scrivi(ChiaveNuovo, dove);
                // For the group, the previous value is stored as the opposite of the wanted one
                // rather than per member, so the undo data later becomes "avvisi=" plus this
                // single value.
                c.Scrivi(ChiavePrima, dove == "on" ? "off" : "on");
                return new EsitoPasso
                {
                    Riuscita = true,
                    Racconto = (dove == "on"
                        ? Loc.T("Riaccendo tutti e quattro gli avvisi (spazio, backup, salute, programmi all'avvio). ", "I'll turn all four warnings back on (space, backup, health, startup programs). ")
                        : Loc.T("Spengo tutti e quattro gli avvisi (spazio, backup, salute, programmi all'avvio). Da lì in poi BraleTra non ti dirà più niente da solo, nemmeno quando lo spazio sul disco sta per finire. ", "I'll turn all four warnings off (space, backup, health, startup programs). From then on BraleTra won't tell you anything on its own, not even when the drive is about to fill up. ")) +
                        Loc.T("Si rimette com'era quando vuoi.", "It goes back the way it was whenever you want."),
                    Fatto = Numeri.Conta(davvero, Loc.T("avviso da cambiare", "warning to change"), Loc.T("avvisi da cambiare", "warnings to change")),
                };
            }

            // No readable state for this key: the step fails and stores nothing, so Cambia will
            // find no setting and stop.
            if (stato == null)
                return EsitoPasso.Fallito("impostazione non letta", Loc.T("Non sono riuscito a leggere come è impostata {0} su questo computer, quindi non la tocco.", "I wasn't able to read how {0} is set on this computer, so I'm not touching it.", voce.Breve));
            // A locked setting ends the run as success with nothing to do, showing PercheNo or a
            // generic locked text when PercheNo is empty.
            if (!stato.Modificabile)
                return new EsitoPasso { Riuscita = true, NienteDaFare = true, FermaQui = true,
                    Racconto = Loc.T("Questa non posso cambiarla: {0}", "I can't change this one: {0}", stato.PercheNo.Length > 0 ? stato.PercheNo : Loc.T("su questo computer è bloccata.", "on this computer it's locked.")),
                    Fatto = voce.Nome + ": " + Leggibile(voce, stato.Valore) };
            // The comparison is ordinal on the raw stored value, so only an exact match counts as
            // "already so".
            if (string.Equals(stato.Valore, dove, StringComparison.Ordinal))
                return GiaCosi(Loc.T("{0} è già {1}: non c'è niente da cambiare.", "{0} is already {1}: there's nothing to change.", voce.Nome, Leggibile(voce, dove).ToLowerInvariant()));

            // The keys are written only after every check has passed, so Cambia never sees a
            // half-prepared change.
            c.Scrivi(ChiaveVoce, voce);
            c.Scrivi(ChiaveNuovo, dove);
            c.Scrivi(ChiavePrima, stato.Valore);

            var racconto = new StringBuilder();
            racconto.Append(Loc.T("Adesso {0} è {1}. ", "Right now {0} is {1}. ", voce.Nome, Leggibile(voce, stato.Valore).ToLowerInvariant()));
            racconto.Append(voce.Effetto).Append(' ');
            // The extra warning is added only when a switch-type setting is being turned off;
            // choice settings never get it.
            if (voce.Tipo == TipoImpostazione.Interruttore && dove == "off")
                racconto.Append(Loc.T("Spegnendola, questo non succederà più. ", "Once it's off, this will no longer happen. "));
            if (voce.ServeRiavvio)
                racconto.Append(Loc.T("Questa modifica ha effetto dal prossimo avvio di BraleTra. ", "This change takes effect the next time BraleTra starts. "));
            racconto.Append(Loc.T("Si rimette com'era quando vuoi.", "It goes back the way it was whenever you want."));
            return new EsitoPasso { Riuscita = true, Racconto = racconto.ToString(), Fatto = voce.Nome + ": " + Leggibile(voce, stato.Valore) };
        }

        /// <summary>
        /// Reads what Guarda stored. A missing setting or an empty new value ends the step as
        /// success with nothing to do, not as a failure.
        /// </summary>
        private static EsitoPasso Cambia(ContestoSkill c)
        {
            VoceImpostazione? voce = c.Leggi<VoceImpostazione>(ChiaveVoce, null);
            string nuovo = c.Leggi<string>(ChiaveNuovo, "");
            string prima = c.Leggi<string>(ChiavePrima, "");
            if (voce == null || nuovo.Length == 0)
                return new EsitoPasso { Riuscita = true, NienteDaFare = true, FermaQui = true };

            c.Dico(Loc.T("Sto cambiando l'impostazione…", "Changing the setting…"));

            if (voce.Chiave == "avvisi")
            {
                // The loop does not stop at a failed member. It counts successes and keeps only
                // the reason given by the last failure.
                int fatti = 0; string ultimoDubbio = "";
                foreach (string seguo in MappaImpostazioni.TuttiGliAvvisi)
                {
                    if (c.Attrezzi.CambiaImpostazione(seguo, nuovo, out string? dubbio)) fatti++;
                    else ultimoDubbio = dubbio ?? "";
                }
                // The group fails only when no member changed. Partial success is reported as
                // success, with Fatto counting the members that changed, for example 3 out of 4.
                if (fatti == 0)
                    return EsitoPasso.Fallito("avvisi non cambiati", Loc.T("Non sono riuscito a cambiare gli avvisi{0}. Sono rimasti come stavano.", "I wasn't able to change the warnings{0}. They stayed as they were.", ultimoDubbio.Length > 0 ? ": " + ultimoDubbio : ""));
                return new EsitoPasso { Riuscita = true, Racconto = Loc.T("Fatto: gli avvisi adesso sono {0}.", "Done: the warnings are now {0}.", nuovo == "on" ? Loc.T("accesi", "on") : Loc.T("spenti", "off")),
                    Fatto = Numeri.Conta(fatti, Loc.T("avviso cambiato", "warning changed"), Loc.T("avvisi cambiati", "warnings changed")),
                    Registro = new VoceRegistro { Skill = "impostazioni",
                        Cosa = Loc.T("Impostazioni: avvisi {0} (tutti e quattro)", "Settings: warnings {0} (all four)", nuovo == "on" ? Loc.T("accesi", "on") : Loc.T("spenti", "off")),
                        Fatto = fatti.ToString(),
                        ComeAnnullo = Loc.T("Si può annullare: rimetto i quattro avvisi come stavano.", "This can be undone: I put the four warnings back as they were."),
                        ChiaveAnnullo = "impostazione.ripristina", DatiAnnullo = "avvisi=" + prima } };
            }

            // The reason returned by the change call is appended after a colon only when it is
            // non-empty.
            if (!c.Attrezzi.CambiaImpostazione(voce.Chiave, nuovo, out string? dubbio2))
                return EsitoPasso.Fallito("impostazione non cambiata", Loc.T("Non sono riuscito a cambiare {0}{1}. È rimasta com'era.", "I wasn't able to change {0}{1}. It stayed as it was.", voce.Breve, string.IsNullOrEmpty(dubbio2) ? "" : ": " + dubbio2));

            // Rereads the settings after the change. The change counts as verified only when the
            // reread value equals the new one under ordinal comparison.
            StatoImpostazione? rileggi = Cerca(c.Attrezzi.LeggiImpostazioni() ?? new List<StatoImpostazione>(), voce.Chiave);
            bool visto = rileggi != null && string.Equals(rileggi.Valore, nuovo, StringComparison.Ordinal);
            // An unverified change is still returned as Riuscita, but the text says the check
            // shows the old value, or "as it was" when the setting could not be reread.
            string racconto2 = visto
                ? Loc.T("Fatto: {0} adesso è {1}, verificato.", "Done: {0} is now {1}, verified.", voce.Nome, Leggibile(voce, nuovo).ToLowerInvariant())
                : Loc.T("Il comando è stato eseguito, ma il controllo successivo non mostra il cambiamento: risulta ancora {0}.", "The command was run, but the follow-up check doesn't show the change: it still shows as {0}.", rileggi != null ? Leggibile(voce, rileggi.Valore).ToLowerInvariant() : Loc.T("com'era", "as it was"));
            // The restart note is added only to a verified change.
            if (visto && voce.ServeRiavvio) racconto2 += Loc.T(" La modifica ha effetto dal prossimo avvio di BraleTra.", " The change takes effect the next time BraleTra starts.");

            // Fatto prefers the reread value over the requested one. The undo key and DatiAnnullo
            // exist only when a previous value was stored. For example, key "x" with previous
            // "off" gives DatiAnnullo "x=off".
            return new EsitoPasso { Riuscita = true, Racconto = racconto2, Fatto = voce.Nome + ": " + (rileggi != null ? Leggibile(voce, rileggi.Valore) : Leggibile(voce, nuovo)),
                Registro = new VoceRegistro { Skill = "impostazioni",
                    Cosa = Loc.T("Impostazioni: {0} → {1}{2}", "Settings: {0} → {1}{2}", voce.Nome, Leggibile(voce, nuovo), prima.Length > 0 ? Loc.T(" (prima: {0})", " (before: {0})", Leggibile(voce, prima)) : ""),
                    Fatto = Leggibile(voce, nuovo),
                    ComeAnnullo = prima.Length > 0 ? Loc.T("Si può annullare: rimetto {0}, com'era prima.", "This can be undone: I put back {0}, as it was before.", Leggibile(voce, prima).ToLowerInvariant())
                                                   : Loc.T("Si rimette dalle Impostazioni, sull'interruttore \"{0}\".", "You put it back in Settings, on the \"{0}\" switch.", voce.Nome),
                    ChiaveAnnullo = prima.Length > 0 ? "impostazione.ripristina" : "", DatiAnnullo = prima.Length > 0 ? voce.Chiave + "=" + prima : "" } };
        }

        // ---------------------------------------------------------------- frasi --

        private static EsitoPasso NonHoCapitoQuale()
        {
            // Lists every known setting except the "avvisi" group, each as "Nome · Effetto", in
            // the reply's Dettagli.
            var dove = new List<string>();
            foreach (VoceImpostazione voce in MappaImpostazioni.Voci)
                if (voce.Chiave != "avvisi") dove.Add(voce.Nome + " · " + voce.Effetto);
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, FermaQui = true,
                Racconto = Loc.T("Dimmi quale impostazione cambiare: \"spegni l'avviso dello spazio\", \"metti il tema chiaro\", \"attiva l'avvio con Windows\". Qui sotto quelle che so cambiare.", "Tell me which setting to change: \"turn off the space warning\", \"use the light theme\", \"start with Windows\". Below are the ones I can change."),
                Dettagli = dove };
        }

        private static EsitoPasso NonHoCapitoComeVuoi(VoceImpostazione voce)
        {
            // Choice settings list their value names; switch settings offer "on or off".
            string dove = voce.Tipo == TipoImpostazione.Scelta ? NomiDeiValori(voce) : Loc.T("accesa o spenta", "on or off");
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, FermaQui = true,
                Racconto = Loc.T("Ho capito che parli di {0}: la vuoi {1}? {2}", "I understand you mean {0}: do you want it {1}? {2}", voce.Breve, dove, voce.Effetto) };
        }

        /// <summary>
        /// Shared ending for "already set": success, nothing to do, stop here.
        /// </summary>
        private static EsitoPasso GiaCosi(string racconto) => new EsitoPasso { Riuscita = true, NienteDaFare = true, FermaQui = true, Racconto = racconto };

        private static string NomiDeiValori(VoceImpostazione voce)
        {
            var s = new StringBuilder();
            // Joins names with commas and puts "or" before the last one. Three names A, B, C give
            // "A, B or C"; two give "A or B"; one gives just "A".
            for (int i = 0; i < voce.Valori.Length; i++)
            {
                if (i > 0) s.Append(i == voce.Valori.Length - 1 ? Loc.T(" o ", " or ") : ", ");
                s.Append(voce.Valori[i].Nome);
            }
            return s.ToString();
        }

        /// <summary>
        /// Choice values are named through MappaImpostazioni. For other settings, "on" and "off"
        /// become Accesa/Spenta (On/Off), any other value is returned as it is, and null becomes
        /// empty.
        /// </summary>
        private static string Leggibile(VoceImpostazione? voce, string valore)
            => voce != null && voce.Tipo == TipoImpostazione.Scelta ? MappaImpostazioni.NomeDelValore(voce, valore)
             : valore == "on" ? Loc.T("Accesa", "On") : valore == "off" ? Loc.T("Spenta", "Off") : valore ?? "";

        /// <summary>
        /// Returns the first entry whose key matches exactly, or null for a null list or no match.
        /// </summary>
        private static StatoImpostazione? Cerca(List<StatoImpostazione>? stati, string chiave)
        {
            if (stati == null) return null;
            foreach (StatoImpostazione s in stati) if (string.Equals(s.Chiave, chiave, StringComparison.Ordinal)) return s;
            return null;
        }

        /// <summary>
        /// Exposes the readable form to other classes, such as the read-only status skill.
        /// </summary>
        internal static string InChiaro(VoceImpostazione? voce, string valore) => Leggibile(voce, valore);
    }
}
