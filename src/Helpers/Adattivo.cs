using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Responsivita' "leggera": proprieta' allegate che nascondono elementi,
    /// riducono le colonne o mandano a capo un gruppo quando la pagina e' stretta.
    /// </summary>
    public static class Adattivo
    {
        public static readonly DependencyProperty NascondiSottoProperty =
            DependencyProperty.RegisterAttached(
                "NascondiSotto", typeof(double), typeof(Adattivo),
                new PropertyMetadata(0.0, SottoCambiato));

        /// <summary>Larghezza della pagina sotto la quale l'elemento si nasconde.</summary>
        public static void SetNascondiSotto(DependencyObject d, double v) => d.SetValue(NascondiSottoProperty, v);
        public static double GetNascondiSotto(DependencyObject d) => (double)d.GetValue(NascondiSottoProperty);

        public static readonly DependencyProperty MostraSeProperty =
            DependencyProperty.RegisterAttached(
                "MostraSe", typeof(bool), typeof(Adattivo),
                // e TRUE quando la proprieta' non e' stata impostata: senza valore non si cambia nulla
                new PropertyMetadata(true, MostraSeCambiato));

        public static void SetMostraSe(DependencyObject d, bool v) => d.SetValue(MostraSeProperty, v);
        public static bool GetMostraSe(DependencyObject d) => (bool)d.GetValue(MostraSeProperty);

        // vero quando MostraSe ha gia' agganciato l'elemento alla sua pagina
        private static readonly DependencyProperty MostraSeAgganciatoProperty =
            DependencyProperty.RegisterAttached("MostraSeAgganciato", typeof(bool), typeof(Adattivo), new PropertyMetadata(false));

        private static void MostraSeCambiato(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;
            if ((bool)fe.GetValue(MostraSeAgganciatoProperty))
            {
                if (fe.IsLoaded) Applica(fe);
                return;
            }
            fe.SetValue(MostraSeAgganciatoProperty, true);
            Aggancia(fe, () => Applica(fe));
        }

        private static void SottoCambiato(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;
            Aggancia(fe, () => Applica(fe));
        }

        private static void Applica(FrameworkElement fe)
        {
            // Un elemento nascosto in una cella di griglia lascerebbe la sua colonna
            // larga come prima: allora si annulla anche la colonna.
            //
            //    <Border Grid.Column="1" materia:Adattivo.NascondiSotto="1000"
            //            materia:Adattivo.MostraSe="{Binding ...}"/>
            bool nascosto = false;
            // A limit of zero or less means the width rule is off and only MostraSe decides
            // visibility.
            double limite = GetNascondiSotto(fe);
            if (limite > 0)
            {
                // SOLO la larghezza della pagina vale: quella della GRIGLIA cambia
                // proprio collassando la colonna, e la decisione oscillerebbe.
                double largPagina = LarghezzaDellaPagina(fe);
                // A page width of zero, before the first layout pass, leaves the element shown
                // rather than hiding it on a bogus measure.
                if (largPagina > 0) nascosto = largPagina < limite;
            }
            // Either rule can hide the element: too narrow a page, or MostraSe set to false.
            bool mostra = !nascosto && GetMostraSe(fe);
            fe.Visibility = mostra ? Visibility.Visible : Visibility.Collapsed;

            // Il resto serve solo se sta in una cella di una griglia.
            if (VisualTreeHelper.GetParent(fe) is not Grid gr) return;
            int col = Grid.GetColumn(fe);
            // The column is zeroed when hidden and restored when shown, so the same call handles
            // both directions.
            AzzeraColonna(gr, col, !mostra);

            // e la colonna a FIANCO, se in quella colonna non c'e' alcun elemento:
            // altrimenti resterebbe un margine vuoto.
            if (col > 0 && ColonnaVuota(gr, col - 1)) AzzeraColonna(gr, col - 1, !mostra);
        }

        /// <summary>True se nella colonna di una griglia non c'e' alcun elemento.</summary>
        private static bool ColonnaVuota(Grid griglia, int indice)
        {
            // Hidden children still count, so a column holding only collapsed elements is not
            // treated as empty.
            foreach (UIElement figlio in griglia.Children)
                if (Grid.GetColumn(figlio) == indice) return false;
            return true;
        }

        /// <summary>
        /// Annulla (o ripristina) LA COLONNA di una griglia.
        /// La larghezza originale si ricorda, per rimetterla quando l'elemento
        /// torna visibile.
        /// </summary>
        private static void AzzeraColonna(Grid griglia, int indice, bool azzera)
        {
            // An element whose column index is outside the defined columns is ignored rather than
            // throwing.
            if (indice < 0 || indice >= griglia.ColumnDefinitions.Count) return;
            ColumnDefinition colonna = griglia.ColumnDefinitions[indice];
            if (azzera)
            {
                // The original width is stored only the first time, so a second hide does not
                // overwrite it with the already zeroed width of 0.
                if (colonna.GetValue(LarghezzaOriginaleProperty) == null)
                    colonna.SetValue(LarghezzaOriginaleProperty, colonna.Width);
                colonna.Width = new GridLength(0);
            }
            else if (colonna.GetValue(LarghezzaOriginaleProperty) is GridLength orig)
            {
                colonna.Width = orig;
                // Clearing the stored width lets a later hide record the current width again.
                colonna.SetValue(LarghezzaOriginaleProperty, null);
            }
        }

        // la larghezza originale di una colonna GIA' annullata, per ripristinarla
        private static readonly DependencyProperty LarghezzaOriginaleProperty = DependencyProperty.RegisterAttached("LarghezzaOriginale", typeof(GridLength?), typeof(Adattivo), new PropertyMetadata(null));

        // ---- meno colonne quando la pagina e' stretta ----
        //
        // Si attacca alla UniformGrid: sotto la soglia usa ColonneStrette colonne,
        // sopra torna al numero di colonne originale.
        //
        //    <UniformGrid materia:Adattivo.ColonneSotto="1500"/>
        //    <UniformGrid materia:Adattivo.ColonneSotto="1500" materia:Adattivo.ColonneStrette="1"/>

        public static readonly DependencyProperty ColonneSottoProperty =
            DependencyProperty.RegisterAttached("ColonneSotto", typeof(double), typeof(Adattivo), new PropertyMetadata(0.0, ColonneCambiato));
        public static void SetColonneSotto(DependencyObject d, double v) => d.SetValue(ColonneSottoProperty, v);
        public static double GetColonneSotto(DependencyObject d) => (double)d.GetValue(ColonneSottoProperty);

        public static readonly DependencyProperty ColonneStretteProperty =
            DependencyProperty.RegisterAttached("ColonneStrette", typeof(int), typeof(Adattivo), new PropertyMetadata(2));
        public static void SetColonneStrette(DependencyObject d, int v) => d.SetValue(ColonneStretteProperty, v);
        public static int GetColonneStrette(DependencyObject d) => (int)d.GetValue(ColonneStretteProperty);

        // il valore originale: ripristinato quando la pagina torna larga
        private static readonly DependencyProperty ColonneOriginaliProperty =
            DependencyProperty.RegisterAttached("ColonneOriginali", typeof(int), typeof(Adattivo), new PropertyMetadata(-1));

        private static void ColonneCambiato(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UniformGrid ug) return;
            // Il numero di colonne di partenza si ricorda subito, prima di qualsiasi
            // cambio, cosi' resta il valore per la pagina larga.
            if (GetColonneOriginali(ug) < 0 && ug.Columns > 0) ug.SetValue(ColonneOriginaliProperty, ug.Columns);
            Aggancia(ug, () => ApplicaColonne(ug));
        }

        private static void ApplicaColonne(UniformGrid ug)
        {
            double soglia = GetColonneSotto(ug);
            double largPagina = LarghezzaDellaPagina(ug);
            // With no threshold or no measured page, the current column count is left untouched.
            if (soglia <= 0 || largPagina <= 0) return;
            // se la pagina e' larga NON si restringe, e il valore normale torna da solo
            if (GetColonneOriginali(ug) < 0) ug.SetValue(ColonneOriginaliProperty, ug.Columns);
            // Example: with ColonneSotto 1500 and a page 1200 wide, Columns becomes ColonneStrette
            // (2 by default); at 1600 it goes back to the saved count.
            ug.Columns = largPagina < soglia ? GetColonneStrette(ug) : GetColonneOriginali(ug);
        }

        private static int GetColonneOriginali(DependencyObject d) => (int)d.GetValue(ColonneOriginaliProperty);

        // ---- un gruppo che va a capo sotto il gruppo di sopra ----
        //
        // Sotto la soglia il gruppo passa nella riga successiva alla sua, su tutta
        // la larghezza della griglia; sopra la soglia torna al suo posto.
        //
        //    <WrapPanel materia:Adattivo.ACapoSotto="1250" Grid.Row="4" ... />
        //
        // MARGINE sopra il gruppo quando va a capo.
        public static readonly DependencyProperty MargineACapoProperty =
            DependencyProperty.RegisterAttached("MargineACapo", typeof(Thickness), typeof(Adattivo),
                new PropertyMetadata(new Thickness(0, 10, 0, 0)));
        public static void SetMargineACapo(DependencyObject d, Thickness v) => d.SetValue(MargineACapoProperty, v);
        public static Thickness GetMargineACapo(DependencyObject d) => (Thickness)d.GetValue(MargineACapoProperty);

        // la cella dove sta il gruppo all'inizio (riga, colonna, span), per ripristinarla
        private static readonly DependencyProperty PostoOriginaleProperty =
            DependencyProperty.RegisterAttached("PostoOriginale", typeof(int[]), typeof(Adattivo), new PropertyMetadata(null));

        // il margine originale del gruppo, per ripristinarlo quando torna accanto
        private static readonly DependencyProperty MargineOriginaleProperty =
            DependencyProperty.RegisterAttached("MargineOriginale", typeof(Thickness?), typeof(Adattivo), new PropertyMetadata(null));

        public static readonly DependencyProperty ACapoSottoProperty =
            DependencyProperty.RegisterAttached("ACapoSotto", typeof(double), typeof(Adattivo), new PropertyMetadata(0.0, ACapoCambiato));

        public static void SetACapoSotto(DependencyObject d, double v) => d.SetValue(ACapoSottoProperty, v);
        public static double GetACapoSotto(DependencyObject d) => (double)d.GetValue(ACapoSottoProperty);

        private static void ACapoCambiato(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;
            Aggancia(fe, () => ApplicaACapo(fe));
        }

        private static void ApplicaACapo(FrameworkElement fe)
        {
            double limite = GetACapoSotto(fe);
            if (limite <= 0) return;
            double largPagina = LarghezzaDellaPagina(fe);
            if (largPagina <= 0) return;

            if (VisualTreeHelper.GetParent(fe) is not Grid gr) return;

            // il posto di partenza si ricorda una sola volta, prima di spostarlo:
            // cosi' ogni giro parte dalla stessa riga e non ne aggiunge altre.
            int[] orig = fe.GetValue(PostoOriginaleProperty) as int[];
            // Recording the cell only once keeps the target row at orig[0] + 1 every time; reading
            // the current row would push the group one row lower on each resize.
            if (orig == null)
            {
                orig = new[] { Grid.GetRow(fe), Grid.GetColumn(fe), Grid.GetColumnSpan(fe) };
                fe.SetValue(PostoOriginaleProperty, orig);
                fe.SetValue(MargineOriginaleProperty, fe.Margin);
            }

            if (largPagina < limite)
            {
                // una riga sotto, tutta la larghezza, con il margine di a capo.
                int riga = orig[0] + 1;
                while (gr.RowDefinitions.Count <= riga) gr.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(fe, riga);
                Grid.SetColumn(fe, 0);
                // Spanning every column, at least 1 when the grid has no column definitions, puts
                // the group across the full width.
                Grid.SetColumnSpan(fe, Math.Max(1, gr.ColumnDefinitions.Count));
                fe.Margin = GetMargineACapo(fe);
            }
            else
            {
                Grid.SetRow(fe, orig[0]);
                Grid.SetColumn(fe, orig[1]);
                Grid.SetColumnSpan(fe, orig[2]);
                // The margin is restored only if it was recorded, which happens together with the
                // cell.
                if (fe.GetValue(MargineOriginaleProperty) is Thickness m) fe.Margin = m;
            }
        }

        // ---- "agganciarsi" alla pagina e applicare ----
        //
        // Quando l'elemento e' caricato ci si aggancia al SizeChanged della sua
        // pagina e si applica subito; poi si riapplica ogni volta che la pagina
        // cambia misura. Se l'elemento e' gia' caricato si parte subito.
        private static void Aggancia(FrameworkElement fe, Action applica)
        {
            void AlCaricamento(object s, RoutedEventArgs? e)
            {
                // Without a page, the element listens to its own size changes.
                FrameworkElement root = PaginaDi(fe) ?? fe;
                // Removing before adding keeps a single subscription when Loaded fires more than
                // once.
                root.SizeChanged -= AlCambioMisura;
                root.SizeChanged += AlCambioMisura;
                applica();
            }

            void AlCambioMisura(object s, SizeChangedEventArgs e) => applica();

            // Re-registering the same local function is a different delegate each time, so a
            // second attached property on the same element adds its own handler.
            fe.Loaded -= AlCaricamento;
            fe.Loaded += AlCaricamento;
            // An element that is already loaded gets no further Loaded event, so the handler runs
            // directly.
            if (fe.IsLoaded) AlCaricamento(fe, null);
        }

        /// <summary>Applicazione ORA su tutto un albero gia' misurato.</summary>
        public static void ApplicaSubito(DependencyObject radice)
        {
            if (radice == null) return;
            // Only elements that use a rule are applied, so elements without attached properties
            // keep their layout.
            if (radice is FrameworkElement r1 && GetNascondiSotto(r1) > 0) Applica(r1);
            if (radice is FrameworkElement r2 && GetACapoSotto(r2) > 0) ApplicaACapo(r2);
            if (radice is UniformGrid r3 && GetColonneSotto(r3) > 0) ApplicaColonne(r3);
            int n = VisualTreeHelper.GetChildrenCount(radice);
            for (int i = 0; i < n; i++) ApplicaSubito(VisualTreeHelper.GetChild(radice, i));
        }

        /// <summary>
        /// La pagina che contiene QUESTO elemento. Si risale l'albero fino alla
        /// Page; se non c'e', vale il contenitore piu' esterno (sotto la finestra)
        /// che ha una larghezza.
        /// </summary>
        private static FrameworkElement? PaginaDi(DependencyObject nodo)
        {
            FrameworkElement? stretta = null;
            for (DependencyObject? d = nodo; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is Page p) return p;
                // The search stops at the window so the window itself is never used as the page.
                if (d is Window) break;
                // The outermost element with a set or measured width wins, because the walk keeps
                // overwriting it on the way up.
                if (d is FrameworkElement fe && (!double.IsNaN(fe.Width) || fe.ActualWidth > 0))
                    stretta = fe;
            }
            return stretta;
        }

        /// <summary>
        /// La LARGHEZZA DELLA PAGINA: quella che cambia quando si allarga o si
        /// stringe la finestra. Preferisce la misura reale; se manca, usa la
        /// larghezza impostata.
        /// </summary>
        private static double LarghezzaDellaPagina(FrameworkElement fe)
        {
            FrameworkElement? pg = PaginaDi(fe);
            double visibile = pg?.ActualWidth ?? 0;
            // The set Width is a fallback for a page not yet measured; NaN means no width was set.
            if (visibile <= 0 && pg != null && !double.IsNaN(pg.Width)) visibile = pg.Width;
            return visibile;
        }
    }
}
