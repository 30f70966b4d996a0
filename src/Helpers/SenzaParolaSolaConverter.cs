using System.Globalization;
using System.Windows.Data;

namespace BraleTra.Helpers
{
    /// <summary>
    ///   Evita che l'ultima parola corta di un titolo resti da sola
    ///   sull'ultima riga, sostituendo l'ULTIMO spazio con uno spazio
    ///   senza ritorno a capo.
    ///   Niente sostituzioni sui testi di una o due parole o con
    ///   l'ultima parola lunga.
    /// </summary>
    public sealed class SenzaParolaSolaConverter : IValueConverter
    {
        /// <summary>Oltre questa lunghezza l'ultima parola può restare da sola.</summary>
        public const int ParolaCorta = 12;

        /// <summary>Unisce l'ultima parola corta alla precedente con uno
        /// spazio senza ritorno a capo.</summary>
        public static string Applica(string testo)
        {
            // Null becomes an empty string; whitespace-only text comes back unchanged.
            if (string.IsNullOrWhiteSpace(testo)) return testo ?? "";
            var corto = testo.TrimEnd();
            int ultimo = corto.LastIndexOf(' ');
            // No space, or a space only at position 0, means a single word: nothing to join.
            if (ultimo <= 0) return testo;
            // Example: in "Pulisci la cache" the last word has 5 characters, at most ParolaCorta
            // (12), so it is joined; a 13-character word is left free.
            if (corto.Length - ultimo - 1 > ParolaCorta) return testo;
            // With only two words the join would glue the whole title together, so it is skipped.
            if (corto.Substring(0, ultimo).IndexOf(' ') < 0) return testo; // una parola sola prima
            // Trailing spaces are dropped from the result; the non-breaking space replaces only
            // the last ordinary space.
            return corto.Substring(0, ultimo) + "\u00A0" + corto.Substring(ultimo + 1);
        }

        /// <summary>Converte il testo col legame.</summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            => Applica(value as string);

        /// <summary>Legame a doppio senso non supportato.</summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }
}
