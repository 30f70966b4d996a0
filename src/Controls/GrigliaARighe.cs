/*
 * Lays out the visible children as rows of cards, where a short last row widens its cards to fill
 * the width, or, with Muratura on, drops each card into the column that is currently shortest.
 * Measure and arrange both get the column count from ColonneEffettive, so they agree on it.
 * Measure sizes every child and totals the height, and arrange places the children with the same
 * row or masonry rule. Null and Collapsed children are skipped everywhere, while Hidden ones keep
 * their slot.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace BraleTra.Controls;

public class GrigliaARighe : UniformGrid
{
	/// <summary>
	/// Lower bound on the column count used by Colonne and by the masonry branch. Columns still
	/// caps it.
	/// </summary>
	public static readonly DependencyProperty ColonneMinimeProperty = DependencyProperty.Register(
		nameof(ColonneMinime), typeof(int), typeof(GrigliaARighe),
		new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

	public int ColonneMinime
	{
		get => (int)GetValue(ColonneMinimeProperty);
		set => SetValue(ColonneMinimeProperty, value);
	}

	public static readonly DependencyProperty MuraturaProperty = DependencyProperty.Register(
		nameof(Muratura), typeof(bool), typeof(GrigliaARighe),
		new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

	public bool Muratura
	{
		get => (bool)GetValue(MuraturaProperty);
		set => SetValue(MuraturaProperty, value);
	}

	/// <summary>
	/// Each height goes on the lowest pile. For example, heights 100, 50 and 30 in 2 columns give
	/// (0,0), (1,0) and (1,50), with piles 100 and 80, so the total height is 100.
	/// </summary>
	internal static (List<(int Colonna, double Y)> Posti, double AltezzaTotale) PostiAMuratura(
		IReadOnlyList<double> altezze, int colonne)
	{
		var pile = new double[Math.Max(1, colonne)];
		var posti = new List<(int, double)>();
		foreach (var h in altezze)
		{
			var piuBassa = 0;
			for (var c = 1; c < pile.Length; c++)
			{
				// tolleranza: due colonne poco diverse valgono uguale,
				// e allora vince la prima — niente pendio di un pixel
				if (pile[c] < pile[piuBassa] - 0.5) piuBassa = c;
			}
			posti.Add((piuBassa, pile[piuBassa]));
			pile[piuBassa] += h;
		}
		return (posti, pile.Length == 0 ? 0 : pile.Max());
	}

	/// <summary>
	/// Tries counts from chieste down to half of it and keeps the one that fills the last row best,
	/// with ties going to the larger count. For example, 4 requested and 5 cards give fills of .25,
	/// .67 and .5 for 4, 3 and 2 columns, so it returns 3.
	/// </summary>
	internal static int Colonne(int chieste, int minime, int schede)
	{
		if (chieste <= 0 || schede <= 0) return chieste;
		var floor = Math.Min(chieste, Math.Max(1, minime));
		if (schede <= chieste) return Math.Max(schede, floor);

		var fondo = Math.Max(floor, (chieste + 1) / 2);
		var best = chieste;
		double bestFill = -1;
		for (var c = chieste; c >= fondo; c--)
		{
			var resto = schede % c;
			var fill = resto == 0 ? 1.0 : resto / (double)c;
			if (fill > bestFill + 1e-9) { bestFill = fill; best = c; }
		}
		return best;
	}

	/// <summary>
	/// Cards in a partial last row share the full width. For example, with 5 cards in 3 columns,
	/// indices 3 and 4 get 2 each.
	/// </summary>
	internal static int LarghezzaNellaRiga(int indice, int schede, int colonne)
	{
		if (colonne <= 0 || schede <= colonne) return colonne;
		var resto = schede % colonne;
		return resto == 0 || indice < schede - resto ? colonne : resto;
	}

	private int ColonneEffettive()
	{
		// With masonry there are no more columns than cards unless ColonneMinime asks for more.
		// For example, 2 cards with Columns 4 give 2 columns.
		if (Columns > 0 && Muratura)
			return Math.Max(1, Math.Min(Columns, Math.Max(ContaVisibili(), Math.Max(1, ColonneMinime))));

		if (Columns > 0) return Colonne(Columns, ColonneMinime, ContaVisibili());
		var imposta = 0;
		foreach (UIElement f in InternalChildren) if (f is not null && f.Visibility != Visibility.Collapsed) imposta++;
		// Without Columns the grid is near square, so 5 children give 3 columns.
		return Math.Max(1, (int)Math.Ceiling(Math.Sqrt(imposta)));
	}

	protected override Size MeasureOverride(Size constraint)
	{
		var colonne = ColonneEffettive();
		var larghezza = double.IsInfinity(constraint.Width) ? double.PositiveInfinity : constraint.Width / colonne;
		double altezzaTotale = 0, larghezzaMax = 0, altezzaRiga = 0;
		var schede = 0;
		var totaleSchede = ContaVisibili();

		foreach (UIElement figlio in InternalChildren)
		{
			if (figlio is null || figlio.Visibility == Visibility.Collapsed) continue;
			var larghezzaRiga = Muratura ? colonne : LarghezzaNellaRiga(schede, totaleSchede, colonne);
			// Each child is measured at the width of its own row's share, so last-row cards
			// measure wider.
			figlio.Measure(new Size(double.IsInfinity(constraint.Width) ? larghezza : constraint.Width / larghezzaRiga,
				double.PositiveInfinity));
			altezzaRiga = Math.Max(altezzaRiga, figlio.DesiredSize.Height);
			larghezzaMax = Math.Max(larghezzaMax, figlio.DesiredSize.Width);
			schede++;

			if (schede % colonne == 0)
			{
				altezzaTotale += altezzaRiga;
				altezzaRiga = 0;
			}
		}

		// Adds the height of a last row that is not full.
		if (schede % colonne != 0) altezzaTotale += altezzaRiga;

		if (Muratura)
		{
			var alte = Visibili().Select(f => f.DesiredSize.Height).ToList();
			// The row loop still ran to measure the children, but with masonry the stacked height
			// replaces the row sum.
			altezzaTotale = PostiAMuratura(alte, colonne).AltezzaTotale;
		}

		return new Size(double.IsInfinity(constraint.Width) ? larghezzaMax * colonne : constraint.Width, altezzaTotale);
	}

	protected override Size ArrangeOverride(Size arrangeSize)
	{
		var colonne = ColonneEffettive();
		var larghezza = arrangeSize.Width / colonne;
		if (Muratura)
		{
			var alte = Visibili();
			var (posti, altezza) = PostiAMuratura(alte.Select(f => f.DesiredSize.Height).ToList(), colonne);
			for (var i = 0; i < alte.Count; i++)
				alte[i].Arrange(new Rect(posti[i].Colonna * larghezza, posti[i].Y,
					larghezza, alte[i].DesiredSize.Height));
			return new Size(arrangeSize.Width, Math.Max(altezza, arrangeSize.Height));
		}

		double y = 0, altezzaRiga = 0;
		var conta = 0;
		var totaleSchede = ContaVisibili();
		var riga = new List<UIElement>();
		foreach (UIElement figlio in InternalChildren)
		{
			if (figlio is null || figlio.Visibility == Visibility.Collapsed) continue;
			riga.Add(figlio);
			altezzaRiga = Math.Max(altezzaRiga, figlio.DesiredSize.Height);
			conta++;

			// A row is placed when it is full or when the last card has been reached.
			if (conta % colonne == 0 || conta == totaleSchede)
			{
				var larghezzaRiga = arrangeSize.Width / LarghezzaNellaRiga(conta - 1, totaleSchede, colonne);
				for (var col = 0; col < riga.Count; col++)
					riga[col].Arrange(new Rect(col * larghezzaRiga, y, larghezzaRiga, altezzaRiga));
				y += altezzaRiga;
				altezzaRiga = 0;
				riga.Clear();
			}
		}

		return new Size(arrangeSize.Width, Math.Max(y, arrangeSize.Height));
	}

	private List<UIElement> Visibili()
	{
		var L = new List<UIElement>();
		foreach (UIElement f in InternalChildren) if (f is not null && f.Visibility != Visibility.Collapsed) L.Add(f);
		return L;
	}
	private int ContaVisibili()
	{
		var c = 0;
		foreach (UIElement f in InternalChildren) if (f is not null && f.Visibility != Visibility.Collapsed) c++;
		return c;
	}
}
