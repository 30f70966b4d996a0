using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraleTra.Helpers;
using Wpf.Ui.Controls;

namespace BraleTra.Controls
{
    /// <summary>
    /// Fascia di stato con intestazione e contenuto, il cui tono (verde,
    /// ambra, rosso o neutra) discende dal livello. Segno e parte destra
    /// sono contenuti assegnabili; lo stile è la risorsa "Tf.FasciaDiStato".
    /// </summary>
    public class FasciaDiStato : HeaderedContentControl
    {
        public const string Verde = "verde";
        public const string Ambra = "ambra";
        public const string Rosso = "rosso";
        public const string Neutra = "neutra";

        public static readonly DependencyProperty LivelloProperty = DependencyProperty.Register(
            nameof(Livello), typeof(string), typeof(FasciaDiStato),
            new PropertyMetadata("sconosciuto", (d, e) =>
                d.SetValue(TonoPropertyKey, TonoDelLivello(e.NewValue as string))));

        private static readonly DependencyPropertyKey TonoPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Tono), typeof(string), typeof(FasciaDiStato),
            new PropertyMetadata(Neutra));

        /// <summary>
        /// Il tono deciso dal livello, espresso come uno di quattro valori
        /// semplici: verde, ambra, rosso o neutra. A questo si legano i
        /// trigger dello stile.
        /// </summary>
        public static readonly DependencyProperty TonoProperty = TonoPropertyKey.DependencyProperty;

        public static readonly DependencyProperty ColoreAreaProperty = DependencyProperty.Register(
            nameof(ColoreArea), typeof(Brush), typeof(FasciaDiStato));

        public static readonly DependencyProperty IconaProperty = DependencyProperty.Register(
            nameof(Icona), typeof(SymbolRegular), typeof(FasciaDiStato),
            new PropertyMetadata(SymbolRegular.Empty));

        public static readonly DependencyProperty SegnoProperty = DependencyProperty.Register(
            nameof(Segno), typeof(object), typeof(FasciaDiStato));

        public static readonly DependencyProperty DestraProperty = DependencyProperty.Register(
            nameof(Destra), typeof(object), typeof(FasciaDiStato));

        public static readonly DependencyProperty DestraLargaProperty = DependencyProperty.Register(
            nameof(DestraLarga), typeof(bool), typeof(FasciaDiStato),
            new PropertyMetadata(false));

        public static readonly DependencyProperty NumeriGrandiProperty = DependencyProperty.Register(
            nameof(NumeriGrandi), typeof(bool), typeof(FasciaDiStato),
            new PropertyMetadata(false));

        public string Livello
        {
            get => (string)GetValue(LivelloProperty);
            set => SetValue(LivelloProperty, value);
        }

        public string Tono => (string)GetValue(TonoProperty);

        /// <summary>
        /// Pennello d'area a disposizione di chi ospita il controllo.
        /// </summary>
        public Brush? ColoreArea
        {
            get => (Brush?)GetValue(ColoreAreaProperty);
            set => SetValue(ColoreAreaProperty, value);
        }

        public SymbolRegular Icona
        {
            get => (SymbolRegular)GetValue(IconaProperty);
            set => SetValue(IconaProperty, value);
        }

        public object? Segno
        {
            get => GetValue(SegnoProperty);
            set => SetValue(SegnoProperty, value);
        }

        public object? Destra
        {
            get => GetValue(DestraProperty);
            set => SetValue(DestraProperty, value);
        }

        public bool DestraLarga
        {
            get => (bool)GetValue(DestraLargaProperty);
            set => SetValue(DestraLargaProperty, value);
        }

        public bool NumeriGrandi
        {
            get => (bool)GetValue(NumeriGrandiProperty);
            set => SetValue(NumeriGrandiProperty, value);
        }

        public FasciaDiStato()
        {
            Focusable = false;
            // A resource reference rather than a fixed style, so a theme change swaps the look at
            // runtime; a missing key leaves the default style.
            SetResourceReference(StyleProperty, "Tf.FasciaDiStato");
        }

        /// <summary>
        /// Il livello tradotto in uno dei quattro toni; ogni livello non
        /// riconosciuto dà il tono neutro.
        /// </summary>
        public static string TonoDelLivello(string? livello)
            => livello switch
            {
                "ok" => Verde,
                "da-guardare" or "guarda" => Ambra,
                "da-sistemare" or "sistema" => Rosso,
                _ => Neutra
            };

        /// <summary>
        /// Le chiavi del pennello di area della fascia e del suo bordino per
        /// un tono già tradotto, per chi prende il colore da un punto diverso
        /// da uno stile legato a TonoProperty.
        /// </summary>
        public static (string Area, string Bordo) ChiaviDelTono(string tono) => tono switch
        {
            Verde => ("EroeVerde", "EroeVerdeBordo"),
            Ambra => ("EroeAmbra", "EroeAmbraBordo"),
            Rosso => ("EroeRosso", "EroeRossoBordo"),
            _ => ("EroeNeutra", "EroeNeutraBordo")
        };
    }
}
