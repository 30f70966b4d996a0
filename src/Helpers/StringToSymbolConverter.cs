using System;
using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Converte il nome di un membro di SymbolRegular (stringa da XAML o
    /// dai dati) nel valore enum.
    /// Se il nome non esiste o non è valido ritorna un simbolo di ripiego
    /// per non rompere il binding.
    /// </summary>
    public sealed class StringToSymbolConverter : IValueConverter
    {
        /// <summary>Il nome è convertito nel valore di <c>SymbolRegular</c>.</summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parse is case-sensitive and also accepts numeric strings, which map to the enum
            // value with that number.
            if (value is string s && Enum.TryParse<SymbolRegular>(s, out var simbolo))
                return simbolo;
            return SymbolRegular.QuestionCircle24; // simbolo di ripiego se il nome è sbagliato
        }

        /// <summary>Legame a doppio senso non supportato.</summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
