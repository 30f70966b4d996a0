using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BraleTra.Helpers
{
    /// <summary>
    ///   Stato leggibile di una misura sulla riga del componente: in
    ///   lettura, letta, oppure non letta.
    /// </summary>
    public static class StatoDelDato
    {
        /// <summary>Nessun risultato dal misuratore e si sta ancora aspettando.</summary>
        public const string Lettura = "lettura";

        /// <summary>Risultato arrivato e non è il trattino: il numero si mostra.</summary>
        public const string Letto = "letto";

        /// <summary>Il misuratore non ha dato un valore (trattino) oppure la
        /// lettura è finita senza risultato.</summary>
        public const string NonLetto = "nonletto";

        /// <summary>Lo stato dal valore letto e dalla fase di lettura.</summary>
        public static string Di(string valore, bool faseDiLettura)
        {
            // Il trattino vale come "non letto", non come un valore.
            var v = (valore ?? "").Trim();
            // A lone dash counts as no value, even while the reading is still in progress.
            if (v == "-")
                return NonLetto;
            if (v.Length > 0)
                return Letto;
            // An empty value means still reading during the reading phase, and not read after it.
            return faseDiLettura ? Lettura : NonLetto;
        }
    }

    /// <summary>Converte lo stato del dato in visibilità di una parte della riga, scelta col parametro.</summary>
    public class StatoDelDatoConverter : IValueConverter
    {
        /// <summary>Converte lo stato del dato in visibilità della parte indicata dal parametro.</summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            => Visibile(value as string, parameter as string) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>La regola usata da <c>Convert</c>, utilizzabile anche a mano.</summary>
        public static bool Visibile(string stato, string pezzo)
        {
            // The part names are matched exactly; an unknown or null part behaves like "valore".
            switch (pezzo)
            {
                case "valore":   return stato == StatoDelDato.Letto;
                case "scheletro": return stato == StatoDelDato.Lettura;
                case "finito":    return stato == StatoDelDato.Letto || stato == StatoDelDato.NonLetto;
                case "nonletto":  return stato == StatoDelDato.NonLetto;
                // "attesa" resta visibile finché il dato non è letto.
                case "attesa":   return stato == StatoDelDato.Lettura || stato == StatoDelDato.NonLetto;
                // A null state matches no case and is hidden everywhere except this fallback.
                default:         return stato == StatoDelDato.Letto;
            }
        }

        /// <summary>Legame a doppio senso non supportato.</summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
