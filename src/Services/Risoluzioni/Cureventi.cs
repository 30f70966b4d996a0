using System;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Le cure che un qualunque percorso ha appena portato a termine. Si segnala in un solo
    /// posto, e gli strati che stanno sopra alla diagnosi — la calma della pagina Riparazioni,
    /// il riquadro «Cosa ho ancora da fare» — si sentono avvisare invece di doversi cercare
    /// ognuno la propria cura.
    /// </summary>
    public static class CureEventi
    {
        /// <summary>
        /// Static events: a subscriber that does not unsubscribe stays referenced for the whole
        /// life of the process.
        /// </summary>
        public static event Action<string> Cambiata;
        public static event Action<CuraSegnalata> Eseguita;

        public static void Segnala(string chiave)
        {
            // The short form reports a successful fix that is not an undo.
            Segnala(chiave, riuscita: true, annullo: false);
        }

        /// <summary>
        /// Una cura che cambia il punteggio di una lettura basta segnalarla col suo nome:
        /// la chiave della nuova misura la dà la famiglia toccata.
        /// </summary>
        public static void Rimisura(string famiglia)
        {
            Segnala(AggiornamentoDopoCura.Rimisura(famiglia));
        }

        public static void Segnala(string chiave, bool riuscita, bool annullo)
        {
            Segnala(chiave, riuscita, annullo, false, false);
        }

        public static void Segnala(string chiave, bool riuscita, bool annullo, bool verificata, bool invito)
        {
            // A null key becomes "", so caches and listeners never get a null key.
            var dati = new CuraSegnalata(chiave ?? "", riuscita, annullo)
            {
                // La misura rifatta conta solo per una cura andata in fondo e non annullata.
                Verificata = verificata && riuscita && !annullo,
                Invito = invito
            };
            // La data nella quale la cura ha cambiato davvero qualcosa si tiene in un
            // posto solo; l'annullo riuscito la toglie.
            try
            {
                // A failed fix changes no date. A successful undo removes the date, so the fix no
                // longer counts as recent.
                if (riuscita && !annullo) UltimeCure.Segna(dati.Chiave, DateTime.Now);
                else if (riuscita && annullo) UltimeCure.Togli(dati.Chiave);
            }
            catch (Exception ex)
            {
                Log.Warn("cure-eventi", "ultima cura non segnata: " + ex.Message);
            }
            // I punti di ripristino si contano di nuovo alla prossima lettura.
            try { RestorePointService.Dimentica(); }
            catch (Exception ex) { Log.Warn("cure-eventi", "punti di ripristino, risultato non azzerato: " + ex.Message); }
            // Le letture dei numeri fatte prima della cura non valgono più: chi torna sul
            // dominio le riceve rifatte.
            try { LettureNuove.Dimentica(); }
            catch (Exception ex) { Log.Warn("cure-eventi", "letture del punteggio, risultato non azzerato: " + ex.Message); }
            // La misura dello spazio di BraleTra non si rifà da sola (legge la cartella):
            // dimenticandola, la volta dopo si ricalcola.
            try { SpazioDiBraleTra.Dimentica(); }
            catch { }
            // Each step and each event has its own try, so a failing cache or listener does not
            // stop the following steps. Cambiata is raised before Eseguita.
            try { Cambiata?.Invoke(dati.Chiave); }
            catch (Exception ex)
            {
                Log.Warn("cure-eventi", "un ascoltatore ha fallito: " + ex.Message);
            }
            try { Eseguita?.Invoke(dati); }
            catch (Exception ex)
            {
                Log.Warn("cure-eventi", "un ascoltatore (esito) ha fallito: " + ex.Message);
            }
        }
    }

    /// <summary>Il notiziario di una cura: la chiave, l'esito e se era un annullo.</summary>
    public sealed class CuraSegnalata
    {
        public CuraSegnalata(string chiave, bool riuscita, bool annullo)
        {
            Chiave = chiave;
            Riuscita = riuscita;
            Annullo = annullo;
        }

        public string Chiave { get; }
        public bool Riuscita { get; }
        public bool Annullo { get; }

        /// <summary>
        /// La misura dello stato è stata rifatta dopo una cura riuscita e non annullata.
        /// </summary>
        public bool Verificata { get; init; }

        /// <summary>
        /// Una relazione di invito, non un risultato: chi relaziona non manda l'utente a
        /// fare nulla.
        /// </summary>
        public bool Invito { get; init; }

        /// <summary>La famiglia toccata, per cui chi ascolta può verificare se tocca a lui.</summary>
        public string Famiglia => AggiornamentoDopoCura.FamigliaDi(Chiave);
    }
}
