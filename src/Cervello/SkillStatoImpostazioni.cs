/*
 * Reports BraleTra's settings without changing any of them. Leggi reads all states once, then,
 * depending on what the sentence names, shows one setting, the "avvisi" group, or every setting.
 * Readable values come from SkillImpostazioni.InChiaro. Every successful reply is marked
 * NienteDaFare, so no change step follows.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>Legge le impostazioni di BraleTra e dice com'è ognuna. Sola lettura.</summary>
    public sealed class SkillStatoImpostazioni : ISkill
    {
        public string Chiave => "stato-impostazioni";
        public string Nome => Loc.T("Stato delle impostazioni", "Settings status");
        public string Descrizione => Loc.T("Leggo come sono impostate adesso le impostazioni di BraleTra.", "I read how BraleTra's settings are set right now.");
        public string Icona => "Settings24";
        public string Schermata => "impostazioni";
        public string[] IntentiChiamanti => new[] { "stato-impostazioni" };

        public string Proposta(StatoPc stato) => Loc.T("Posso leggerle una per una, come sono adesso.", "I can read them one by one, as they are now.");

        public List<PassoSkill> Passi(ContestoSkill contesto) => new List<PassoSkill>
        {
            new PassoSkill
            {
                Chiave = "stato-impostazioni.leggi",
                Etichetta = Loc.T("Leggo come sono impostate", "Reading how they are set"),
                Avanzamento = Loc.T("Sto leggendo le impostazioni…", "Reading the settings…"),
                Livello = LivelloPasso.Verde,
                Esegui = Leggi,
            },
        };

        /// <summary>Le impostazioni: l'elenco intero, o una sola se si capisce quale.</summary>
        private static EsitoPasso Leggi(ContestoSkill c)
        {
            List<StatoImpostazione>? stati = c.Attrezzi.LeggiImpostazioni();
            // A null or empty read fails at once, before the sentence is even examined.
            if (stati == null || stati.Count == 0)
                return EsitoPasso.Fallito("impostazioni non lette", Loc.T("Non sono riuscito a leggere le impostazioni di questo computer.", "I wasn't able to read this computer's settings."));

            // Se si capisce a quale si riferisce, una sola; altrimenti l'elenco intero.
            VoceImpostazione? cantiere = MappaImpostazioni.Riconosci(c.Frase);
            // Naming the "avvisi" group shows its members instead of a single value.
            if (cantiere != null && cantiere.Chiave != "avvisi") return UnaSola(cantiere, stati);
            if (cantiere != null) return SoloGliAvvisi(stati);

            return TutteQuante(stati);
        }

        /// <summary>Una sola impostazione, com'è adesso e cosa cambia.</summary>
        private static EsitoPasso UnaSola(VoceImpostazione voce, List<StatoImpostazione> stati)
        {
            StatoImpostazione? stato = Cerca(stati, voce.Chiave);
            if (stato == null)
                return EsitoPasso.Fallito("impostazione non letta", Loc.T("Non sono riuscito a leggere come è impostata {0} su questo computer.", "I wasn't able to read how {0} is set on this computer.", voce.Breve));

            string racconto = voce.Nome + ": " + SkillImpostazioni.InChiaro(voce, stato.Valore) + ". " + voce.Effetto;
            // The lock reason is shown only when the setting is locked and PercheNo is non-empty.
            // A locked setting with an empty reason gets the "type how you want it" line instead.
            if (!stato.Modificabile && stato.PercheNo.Length > 0) racconto += Loc.T(" Non posso cambiarla: {0}", " I can't change it: {0}", stato.PercheNo);
            else racconto += Loc.T(" Per cambiarla, scrivi come la vuoi.", " To change it, type how you want it.");
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, Racconto = racconto, Fatto = SkillImpostazioni.InChiaro(voce, stato.Valore) };
        }

        /// <summary>Chiesti gli avvisi in blocco: tutti e quattro insieme, che è anche come si cambiano.</summary>
        private static EsitoPasso SoloGliAvvisi(List<StatoImpostazione> stati)
        {
            var tutti = new List<string>();
            int accesi = 0;
            // Skips members that are unknown to the map or were not read, so the totals cover only
            // members actually read. Example: 3 read, 2 on → "2 warnings out of 3 are on".
            foreach (string chiave in MappaImpostazioni.TuttiGliAvvisi)
            {
                VoceImpostazione? voce = MappaImpostazioni.Trova(chiave);
                StatoImpostazione? stato = Cerca(stati, chiave);
                if (voce == null || stato == null) continue;
                bool on = stato.Valore == "on";
                if (on) accesi++;
                tutti.Add(RigaElenco.Interruttore(voce.Nome, on));
            }
            // Fails only when no member could be read at all.
            if (tutti.Count == 0) return EsitoPasso.Fallito("avvisi non letti", Loc.T("Non sono riuscito a leggere gli avvisi.", "I wasn't able to read the warnings."));

            // Three cases: all of those read are on, none are on (with the disk-space warning), or
            // a mixed count.
            string racconto = accesi == tutti.Count ? Loc.T("Gli avvisi sono tutti accesi.", "The warnings are all on.")
                     : accesi == 0 ? Loc.T("Gli avvisi sono tutti spenti: BraleTra non ti dirà niente da solo, nemmeno quando lo spazio sul disco sta per finire.", "The warnings are all off: BraleTra won't tell you anything on its own, not even when the drive is about to fill up.")
                     : Loc.N(accesi, "1 avviso su {1} è acceso.", "{0} avvisi su {1} sono accesi.", "1 warning out of {1} is on.", "{0} warnings out of {1} are on.", tutti.Count);
            racconto += Loc.T(" Per cambiarne uno, scrivi quale accendere o spegnere.", " To change one, type which to turn on or off.");
            return new EsitoPasso { Riuscita = true, NienteDaFare = true, Racconto = racconto, Fatto = Loc.T("{0} di {1} accesi", "{0} of {1} on", accesi, tutti.Count), Dettagli = tutti };
        }

        /// <summary>Tutte quante, una riga ciascuna.</summary>
        private static EsitoPasso TutteQuante(List<StatoImpostazione> stati)
        {
            var righe = new List<string>();
            int lette = 0;
            foreach (VoceImpostazione voce in MappaImpostazioni.Voci)
            {
                // The group entry is skipped, and settings that were not read are left out without
                // being counted.
                if (voce.Chiave == "avvisi") continue;
                StatoImpostazione? stato = Cerca(stati, voce.Chiave);
                if (stato == null) continue;
                lette++;
                string valore = SkillImpostazioni.InChiaro(voce, stato.Valore);
                // Switch settings show as a switch line; choice settings show their readable
                // value.
                string riga = voce.Tipo == TipoImpostazione.Interruttore ? RigaElenco.Interruttore(voce.Nome, stato.Valore == "on") : RigaElenco.Valore(voce.Nome, valore);
                // The locked suffix is added to every locked setting, even when PercheNo is empty.
                if (!stato.Modificabile) riga += Loc.T(" (bloccata: {0})", " (locked: {0})", stato.PercheNo);
                righe.Add(riga);
            }
            // Fails when the read list held none of the known settings.
            if (lette == 0) return EsitoPasso.Fallito("impostazioni non lette", Loc.T("Non sono riuscito a leggere le impostazioni di questo computer.", "I wasn't able to read this computer's settings."));

            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                Racconto = Loc.T("Le impostazioni di BraleTra su questo computer, lette adesso ({0}). Per cambiarne una, scrivi quale.", "BraleTra's settings on this computer, read just now ({0}). To change one, type which.", Numeri.Conta(lette, Loc.T("impostazione", "setting"), Loc.T("impostazioni", "settings"))),
                Fatto = Numeri.Conta(lette, Loc.T("impostazione letta", "setting read"), Loc.T("impostazioni lette", "settings read")),
                Dettagli = righe,
            };
        }

        /// <summary>
        /// Same exact-key lookup as in SkillImpostazioni: first match, or null.
        /// </summary>
        private static StatoImpostazione? Cerca(List<StatoImpostazione> stati, string chiave)
        {
            if (stati == null) return null;
            foreach (StatoImpostazione stato in stati)
                if (string.Equals(stato.Chiave, chiave, StringComparison.Ordinal)) return stato;
            return null;
        }
    }
}
