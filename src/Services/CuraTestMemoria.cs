/*
 * Schedules the Windows memory test for the next restart through an IMondoTestMemoria, always
 * rereading the machine state before deciding and again after writing, so an outcome counts only
 * if the reread confirms it. Prenota asks TestDellaMemoria.SiPuoPrenotare whether scheduling is
 * justified, then writes, rereads and, on success, records an entry in the cure registry. The
 * constructor registers Annulla under the Ripristino key, so undoing that entry comes back here.
 * EsitoDopoIlRiavvio reports the test's result once the machine has restarted.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // Prenota il test della memoria al riavvio e rilegge per verificarlo, come le altre cure;
    // finché il test non parte, la prenotazione si può togliere.
    public sealed class CuraTestMemoria
    {
        /// <summary>
        /// The same key is used to register the undo handler, is stored in the recorded entry, and
        /// serves as the log tag; Annulla refuses any entry whose Ripristino differs.
        /// </summary>
        public const string Ripristino = "memoria-test";

        private readonly IMondoTestMemoria _mondo;
        private readonly Risoluzioni.RegistroCure _registro;

        public CuraTestMemoria(IMondoTestMemoria mondo, Risoluzioni.CuraServizi cure, Risoluzioni.RegistroCure registro)
        {
            _mondo = mondo;
            _registro = registro;
            // With a null CuraServizi no undo handler is registered, so recorded entries cannot be
            // undone through it.
            if (cure != null) cure.Annullatori[Ripristino] = Annulla;
        }

        public Risoluzioni.EsitoRiparazioneGuaio UltimaRiparazione { get; private set; }

        // Si rilegge prima di decidere; se la lettura non riesce, null.
        private FattiTestMemoria LeggiOra()
        {
            // A failed read gives null, and SiPuoPrenotare returns false on null, so Prenota then
            // reports the repair as not started.
            try { return _mondo.Leggi(); }
            catch { return null; }
        }

        public Risoluzioni.EsitoRiparazioneGuaio Prenota()
        {
            var esito = new Risoluzioni.EsitoRiparazioneGuaio();
            if (!TestDellaMemoria.SiPuoPrenotare(LeggiOra()))
            {
                esito.NonAvviata = true;
                esito.Testo = Loc.T("Riparazione non avviata: il test è già prenotato, oppure adesso non ci sono segni che lo giustifichino.", "Repair not started: the test is already scheduled, or right now there are no signs that justify it.");
                UltimaRiparazione = esito;
                return esito;
            }
            bool scritto = _mondo.Prenota(true);
            FattiTestMemoria f = LeggiOra();
            // The write must report true and the reread must show Prenotato == true; a failed
            // reread (null) or an undetermined state counts as failure.
            esito.Riuscita = scritto && f != null && f.Prenotato == true;
            esito.ServeRiavvio = esito.Riuscita;
            esito.Testo = esito.Riuscita
                ? Loc.T("Riletto: il test della memoria parte al prossimo riavvio. BraleTra non riavvia da solo; dopo il riavvio legge l'esito e lo mostra.", "Checked again: the memory test starts at the next restart. BraleTra doesn't restart on its own; after the restart it reads the result and shows it.")
                : Loc.T("Il test non risulta prenotato: Windows non ha accettato la modifica.", "The test isn't scheduled: Windows didn't accept the change.");
            if (esito.Riuscita)
            {
                // Registrato, così compare in 'Cosa è cambiato' e si può annullare.
                try
                {
                    // With no registry the entry stays null and the undo sentence is not added; a
                    // registry exception is only logged and does not undo the scheduling.
                    esito.Voce = _registro?.Registra(new Risoluzioni.VoceCura
                    {
                        Chiave = "memoria.test-al-riavvio",
                        Cosa = Loc.T("Test della memoria prenotato al riavvio", "Memory test scheduled at restart"),
                        Ripristino = Ripristino,
                        Riuscita = true,
                    });
                }
                catch (Exception ex) { Log.Warn(Ripristino, "registro: " + ex.Message); }
                if (esito.Voce != null)
                {
                    esito.Testo += " " + Loc.T("Finché il test non parte, da “Cosa è cambiato” si può togliere.", "Until the test starts, it can be removed from “What changed”.");
                    // The recorded entry keeps the full text, including the sentence about
                    // undoing.
                    esito.Voce.Esito = esito.Testo;
                }
            }
            UltimaRiparazione = esito;
            return esito;
        }

        public Risoluzioni.EsitoCura Annulla(Risoluzioni.VoceCura voce)
        {
            if (voce == null || voce.Ripristino != Ripristino)
                return new Risoluzioni.EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
            FattiTestMemoria f = LeggiOra();
            // An undetermined state (Prenotato null) is refused too, just like one already
            // cleared.
            if (f == null || f.Prenotato != true)
                return new Risoluzioni.EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare: il test non è più prenotato (forse è già stato fatto).", "Nothing to undo: the test is no longer scheduled (it may have already run).") };
            bool scritto = _mondo.Prenota(false);
            FattiTestMemoria a = LeggiOra();
            // Success needs a reread that explicitly shows Prenotato == false; null counts as
            // failure.
            bool riuscita = scritto && a != null && a.Prenotato == false;
            return new Risoluzioni.EsitoCura
            {
                Riuscita = riuscita,
                Testo = riuscita ? Loc.T("Riletto: il test della memoria non è più prenotato, com'era prima.", "Checked again: the memory test is no longer scheduled, as before.") : Loc.T("Il test risulta ancora prenotato: Windows non ha accettato la modifica.", "The test is still scheduled: Windows didn't accept the change."),
            };
        }

        // L'esito vero del test si legge dopo il riavvio, da eventi e registro di sistema.
        public Risoluzioni.EsitoDopoIlRiavvio EsitoDopoIlRiavvio()
        {
            // Any read or evaluation exception yields null, the same value EsitoAlRiavvio returns
            // while there is nothing to report yet.
            try { return TestDellaMemoria.EsitoAlRiavvio(_mondo.Leggi(), DateTime.Now); }
            catch { return null; }
        }
    }
}
