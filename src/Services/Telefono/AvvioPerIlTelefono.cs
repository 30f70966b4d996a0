using System;
using BraleTra.Helpers;

namespace BraleTra.Services.Telefono
{
    /// <summary>
    /// L'avvio con Windows per il telefono.
    /// Perché il telefono raggiunga il computer anche dopo un riavvio serve che BraleTra
    /// riparta da solo, ridotto a icona: l'avvio con Windows si accende appena c'è un
    /// telefono collegato, una volta sola.
    /// L'interruttore sta nel registro di Windows e lo tiene Autostart.
    /// </summary>
    public static class AvvioPerIlTelefono
    {
        /// <summary>Il telefono è acceso e c'è almeno un telefono abbinato.</summary>
        public static bool Collegato(DatiTelefono d) => d != null && d.Acceso && d.Telefoni != null && d.Telefoni.Count > 0;

        /// <summary>Si accende solo se c'è un telefono, l'avvio è spento e nessuno ha ancora deciso.</summary>
        internal static bool VaAcceso(bool collegato, bool acceso, bool giaDeciso)
            => collegato && !acceso && !giaDeciso;

        /// <summary>
        /// All'apertura: c'è un telefono collegato e il titolare non ha ancora deciso?
        /// Va acceso d'ufficio. Una volta sola.
        /// </summary>
        public static void Allinea(DatiTelefono d)
        {
            // During automated tests the Windows setting is never touched.
            if (Recupero.AccessoAiDischi.SottoProveAutomatiche) return;
            if (!Collegato(d) || AppSettings.Current.AvvioPerTelefonoDeciso) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The work runs off the calling thread because reading and writing the
                    // start-up setting can block.
                    bool acceso = Autostart.IsEnabled();
                    // Contrassegnato anche se Windows risponde "No" al permesso:
                    // altrimenti a ogni apertura si ripeterebbe la domanda.
                    AppSettings.Current.AvvioPerTelefonoDeciso = true;
                    AppSettings.Current.AvvioAutomaticoDeciso  = true;
                    AppSettings.Current.Save();
                    // The decision is saved before Set is called, so even if Set throws, the
                    // question is not asked again on the next launch.
                    if (!VaAcceso(true, acceso, giaDeciso: false)) return; // già acceso: non c'è nulla da fare
                    Autostart.Set(true);
                    // The setting is read again because Windows may refuse the change without an
                    // error.
                    Log.Info("avvio", Autostart.IsEnabled()
                        ? "avvio con Windows acceso perche' c'e' un telefono collegato"
                        : "avvio con Windows non accettato da Windows (telefono collegato)");
                }
                catch (Exception ex) { Log.Warn("avvio", "avvio per il telefono non acceso: " + ex.Message); }
            });
        }

        /// <summary>Il rigo nella pagina delle impostazioni: dice se il telefono ritrova il computer dopo un riavvio.</summary>
        public static string Frase(bool collegato, bool acceso)
        {
            if (collegato)
                return acceso
                    ? Loc.T("C'è un telefono collegato: dopo un riavvio BraleTra riparte da solo, ridotto a icona, e il telefono ritrova il computer.", "A phone is connected: after a restart BraleTra starts again by itself, minimized, and the phone finds the computer again.")
                    : Loc.T("Dopo un riavvio il telefono non potrà raggiungere il computer finché BraleTra non viene aperto.", "After a restart the phone cannot reach the computer until you open BraleTra.");
            // With no phone connected the settings page shows no line.
            return "";
        }
    }
}
