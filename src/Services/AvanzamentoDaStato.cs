using System;
using System.ComponentModel;
using System.Reflection;

namespace BraleTra.Services
{
    /// Accende e spegne un Avanzamento seguendo una proprieta' bool di uno stato che avvisa i suoi cambi.
    public static class AvanzamentoDaStato
    {
        /// Acceso si apre con la frase della proprieta' di testo (o con quella di ripiego); spento si
        /// chiude. Mentre e' acceso, i cambi della frase seguono con SoloTesto.
        public static Avanzamento Segui(INotifyPropertyChanged chi, string nomeBandiera, string nomeTesto, string frase)
        {
            var avanzamento = new Avanzamento();
            if (chi == null) return avanzamento;
            // GetProperty returns null for an unknown name, and the checks below turn that into a
            // clear exception.
            var bandiera = chi.GetType().GetProperty(nomeBandiera)!;
            PropertyInfo testo = nomeTesto == null ? null : chi.GetType().GetProperty(nomeTesto)!;
            // Un nome sbagliato si segnala subito, dicendo quale proprieta' manca.
            if (bandiera == null)
                throw new ArgumentException($"{chi.GetType().Name} non ha una proprieta' '{nomeBandiera}': " +
                    "il pannello dell'avanzamento non saprebbe quando accendersi.", nameof(nomeBandiera));
            if (nomeTesto != null && testo == null)
                throw new ArgumentException($"{chi.GetType().Name} non ha una proprieta' '{nomeTesto}': " +
                    "il pannello dell'avanzamento non saprebbe quale riga seguire.", nameof(nomeTesto));
            // The handler keeps the returned panel alive for as long as the watched object lives.
            chi.PropertyChanged += (_, evento) =>
            {
                if (evento.PropertyName == nomeBandiera)
                {
                    // A value that is not a bool, or is null, is treated as off and closes the
                    // panel.
                    if (bandiera.GetValue(chi) is bool a && a)
                    {
                        avanzamento.Inizia(Frase(chi, testo, frase));
                    }
                    else
                    {
                        avanzamento.Finisci();
                    }
                }
                else if (testo != null && evento.PropertyName == nomeTesto &&
                         testo.GetValue(chi) is string t && !string.IsNullOrWhiteSpace(t))
                {
                    // Blank text is ignored, and SoloTesto is dropped when the panel is off, so a
                    // late text change cannot relight a closed panel.
                    avanzamento.SoloTesto(t);
                }
            };
            return avanzamento;
        }

        /// <summary>
        /// An empty or whitespace status text falls back to the fixed sentence.
        /// </summary>
        private static string Frase(object chi, PropertyInfo testo, string ripiego) =>
            testo?.GetValue(chi) is string t && !string.IsNullOrWhiteSpace(t) ? t : ripiego;
    }
}
