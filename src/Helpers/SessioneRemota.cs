using System;
using System.Reflection;
using System.Windows;
using BraleTra.Services;

namespace BraleTra.Helpers
{
    /// <summary>
    ///   C'è qualcuno che guarda lo schermo da un altro posto (sessione remota).
    ///   La domanda al sistema (SystemParameters.IsRemoteSession) passa da un
    ///   delegato sostituibile, e il valore si può forzare a mano.
    /// </summary>
    public static class SessioneRemota
    {
        private static bool? _forzata;

        /// <summary>Valore forzato a mano; null per chiedere al sistema.</summary>
        internal static bool? Forzata
        {
            get => _forzata;
            set => _forzata = value;
        }

        /// <summary>Vero in sessione remota oppure quando forzato a mano.</summary>
        public static bool Attiva
        {
            get
            {
                // Il valore forzato a mano ha la precedenza.
                if (_forzata.HasValue) return _forzata.Value;
                // Any exception from the delegate counts as a local session.
                return LetturaSicura();
            }
        }

        private static bool LetturaSicura()
        {
            try { return RilevataDaWindows(); }
            catch { return false; }
        }

        /// <summary>La domanda vera al sistema (SystemParameters.IsRemoteSession).
        /// Vive in un delegato così i collaudi possono sostituire la risposta.</summary>
        internal static Func<bool> RilevataDaWindows = () => SystemParameters.IsRemoteSession;

        /// <summary>Scrive nel log, all'avvio, l'esito del rilevamento, il livello
        /// di accelerazione grafica, la versione e lo stato delle animazioni.</summary>
        public static void Registra()
        {
            try
            {
                // Reading Attiva here also applies a forced value, so the log shows the effective
                // result rather than only what the system reports.
                Log.Info("avvio", "sessione remota: " + (Attiva ? "si" : "no")
                                  + ", accelerazione grafica livello " + PrimoFotogramma.LivelloDiAccelerazione);
                Log.Info("avvio", "build: " + (typeof(SessioneRemota).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "?"));
                Log.Info("avvio", "animazioni: " + (Movimento.Attive ? "accese" : "spente")
                                  + ", disegno leggero " + (Movimento.Leggero ? "si" : "no"));
            }
            catch { }
        }
    }
}
