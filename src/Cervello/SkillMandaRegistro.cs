/*
 * A one-step system tool that sends the last lines of BraleTra's diagnostic log through
 * MandaIlRegistro.Manda and reports the outcome, with no screen and no calling intents.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello
{
    /// <summary>Manda all'assistenza le ultime righe del registro di diagnosi di BraleTra.</summary>
    public sealed class SkillMandaRegistro : ISkill
    {
        public string Chiave => "manda-registro";
        public string Nome => Loc.T("Manda il registro ai tecnici", "Send the log to support");
        public string Descrizione => Loc.T("Impacchetto le ultime righe del registro di diagnosi di BraleTra e le mando all'assistenza.", "I package the last lines of BraleTra's diagnostic log and send them to support.");
        public string Icona => "Send24";
        // Strumento di sistema: non è di una schermata.
        public string Schermata => "";
        /// <summary>
        /// With no calling intents, this skill is not offered from any intent list.
        /// </summary>
        public string[] IntentiChiamanti => Array.Empty<string>();

        public string Proposta(StatoPc stato) => Loc.T("Posso mandare il registro di diagnosi all'assistenza: nessun file da cercare.", "I can send the diagnostic log to support: no file to look for.");

        public List<PassoSkill> Passi(ContestoSkill contesto) => new List<PassoSkill>
        {
            new PassoSkill
            {
                Chiave = "registro.manda",
                Etichetta = Loc.T("Mando il registro", "Sending the log"),
                Avanzamento = Loc.T("Sto impacchettando le ultime righe del registro…", "Packaging the last lines of the log…"),
                Livello = LivelloPasso.Verde,
                Esegui = Manda,
            },
        };

        /// <summary>Manda il registro; se l'invio fallisce lo dice e si ferma.</summary>
        private static EsitoPasso Manda(ContestoSkill _)
        {
            EsitoInvioRegistro esito;
            // Any exception from sending becomes a failed step that stops the run and shows the
            // exception message.
            try { esito = MandaIlRegistro.Manda(); }
            catch (Exception ex) { return new EsitoPasso { Riuscita = false, FermaQui = true, Racconto = Loc.T("Non sono riuscito a mandarlo: {0}", "I wasn't able to send it: {0}", ex.Message) }; }

            // Success and stop are taken from the send result: a failed send stops here. The count
            // of sent lines is reported only on success.
            return new EsitoPasso
            {
                Riuscita = esito.Riuscito,
                FermaQui = !esito.Riuscito,
                Racconto = esito.Racconto,
                Fatto = esito.Riuscito ? Loc.T("{0} righe di registro inviate", "{0} log lines sent", esito.Righe) : "",
            };
        }
    }
}
