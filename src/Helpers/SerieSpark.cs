using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace BraleTra.Helpers
{
    /// <summary>
    ///   Disegna l'andamento di una serie di campioni (il grafico
    ///   accanto al valore misurato) come punti di una Polyline
    ///   in un'area di 100 per 30.
    ///   Sotto la variazione minima la linea resta piatta al centro;
    ///   sopra, l'ampiezza cresce in modo continuo fino alla scala piena
    ///   al 20% di variazione, così il disegno non salta col valore che
    ///   oscilla intorno alla soglia. Il primo e l'ultimo punto restano
    ///   sul bordo sinistro e destro: la serie copre tutta la larghezza.
    /// </summary>
    public sealed class SerieToPointsConverter : IValueConverter
    {
        /// <summary>Variazione relativa (massimo meno minimo rispetto al
        /// maggiore, in valore assoluto, tra il primo e l'ultimo campione)
        /// sotto la quale il grafico resta piatto.</summary>
        public const double VariazioneMinima = 0.02;

        private const double Larghezza = 100;
        private const double Altezza = 30;

        /// <summary>Converte la serie nei punti del grafico.</summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a List<double>, such as an array, gives no points at all.
            if (value is not List<double> serie || serie.Count < 2)
                return null;
            return Punti(serie);
        }

        /// <summary>Il calcolo vero, usabile anche senza il legame.
        /// Null con meno di due campioni.</summary>
        public static PointCollection Punti(List<double> serie)
        {
            if (serie == null || serie.Count < 2) return null;
            double min = serie.Min();
            double spanTotale = serie.Max() - min;
            // La scala attiva è derivata dalla variazione relativa della
            // serie (massimo meno minimo, rapportato al maggiore tra primo
            // e ultimo campione in valore assoluto): 0 sotto la soglia,
            // scala piena da 20% in su, lineare in mezzo.
            double denominatore = Math.Max(Math.Abs(serie[0]), Math.Abs(serie[serie.Count - 1]));
            // When the first and last samples are both 0 the variation counts as 0 and the line
            // stays flat.
            double variazione = denominatore > 0 ? spanTotale / denominatore : 0;
            // Example: samples 100..110 give variation 0.1, weight 0.5, so the line spans half the
            // height around the middle; 0.02 or less gives weight 0, 0.2 or more gives weight 1.
            double peso = variazione <= VariazioneMinima
                ? 0
                : Math.Min(1, variazione / 0.2);
            var punti = new PointCollection(serie.Count);
            double step = serie.Count > 1 ? Larghezza / (serie.Count - 1) : Larghezza;
            for (int i = 0; i < serie.Count; i++)
            {
                // A constant series has span 0 and sits at the middle.
                double normalizzato = spanTotale > 0 ? (serie[i] - min) / spanTotale : 0.5;
                double y = 0.5 + (normalizzato - 0.5) * peso;
                // WPF's Y axis points down, so the value is flipped: the top sample lands at 0 and
                // the bottom one at Altezza.
                double canvasY = Altezza - y * Altezza;
                punti.Add(new System.Windows.Point(i * step, canvasY));
            }
            // Frozen so the collection can be shared across threads and bindings without change
            // tracking.
            punti.Freeze();
            return punti;
        }

        /// <summary>Legame a senso unico: non ha senso il ritorno.</summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    ///   Dice se la serie è disegnabile come linea: servono almeno
    ///   due campioni.
    /// </summary>
    public sealed class SerieHaLineaConverter : IValueConverter
    {
        /// <summary>Converte la serie in visibilità della linea.</summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Uses the same two-sample rule as SerieToPointsConverter, so the line is hidden
            // exactly when no points are produced.
            if (value is not List<double> serie || serie.Count < 2)
                return System.Windows.Visibility.Collapsed;
            return System.Windows.Visibility.Visible;
        }

        /// <summary>Legame a senso unico: non ha senso il ritorno.</summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new System.NotSupportedException();
    }
}
