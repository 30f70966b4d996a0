using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Due bambini: il titolo e la pastiglia. In una riga se ci stanno tutti e
/// due, uno sotto l'altro se no.
/// </summary>
/// <remarks>
/// L'ordine dei bambini conta: il primo è il titolo, il secondo la pastiglia.
/// </remarks>
public class TitoloEPastiglia : Panel
{
    public double Spazio { get; set; } = 10;

    /// <summary>Se l'ultima misura ha scelto una riga sola.</summary>
    private bool _unaRiga = true;

    private System.Windows.Size MisuraUno(System.Windows.Size disponibile)
    {
        if (InternalChildren.Count == 0) return new System.Windows.Size(0, 0);
        InternalChildren[0].Measure(disponibile);
        return InternalChildren[0].DesiredSize;
    }

    protected override System.Windows.Size MeasureOverride(System.Windows.Size disponibile)
    {
        // Con meno di due bambini si misura solo il primo.
        if (InternalChildren.Count < 2) return MisuraUno(disponibile);

        UIElement titolo = InternalChildren[0], pastiglia = InternalChildren[1];
        // La pastiglia per quanto è lunga: non va mai a capo dentro se stessa.
        pastiglia.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // First measure of the title at unlimited width gives its full single-line width for the
        // test.
        titolo.Measure(new System.Windows.Size(double.PositiveInfinity, disponibile.Height));

        double ampioTitolo = titolo.DesiredSize.Width;
        // Senza larghezza la riga è il titolo e la pastiglia una dopo l'altra.
        double larghezza = double.IsInfinity(disponibile.Width)
            ? ampioTitolo + Spazio + pastiglia.DesiredSize.Width
            : disponibile.Width;

        // The limit is inclusive: title 100, space 10, badge 40 fit exactly in 150.
        _unaRiga = ampioTitolo + Spazio + pastiglia.DesiredSize.Width <= larghezza;
        if (_unaRiga)
        {
            // Measured again at the width left over, so the title's final size matches the slot
            // given in arrange.
            titolo.Measure(new System.Windows.Size(
                Math.Max(0, larghezza - Spazio - pastiglia.DesiredSize.Width), disponibile.Height));
            return new System.Windows.Size(larghezza,
                Math.Max(titolo.DesiredSize.Height, pastiglia.DesiredSize.Height));
        }

        // Le due righe: l'una sotto l'altra a piena larghezza, senza limite d'altezza.
        titolo.Measure(new System.Windows.Size(larghezza, double.PositiveInfinity));
        pastiglia.Measure(new System.Windows.Size(larghezza, double.PositiveInfinity));
        // In two lines only half the spacing goes between title and badge: with Spazio 10 that is
        // 5.
        return new System.Windows.Size(larghezza,
            titolo.DesiredSize.Height + Spazio / 2 + pastiglia.DesiredSize.Height);
    }

    protected override System.Windows.Size ArrangeOverride(System.Windows.Size finale)
    {
        if (InternalChildren.Count < 2)
        {
            if (InternalChildren.Count == 1)
                InternalChildren[0].Arrange(new Rect(finale));
            return finale;
        }

        UIElement titolo = InternalChildren[0], pastiglia = InternalChildren[1];
        if (_unaRiga)
        {
            double larghezzaPastiglia = pastiglia.DesiredSize.Width;
            titolo.Arrange(new Rect(
                0,
                (finale.Height - titolo.DesiredSize.Height) / 2,
                Math.Max(0, finale.Width - larghezzaPastiglia - Spazio),
                titolo.DesiredSize.Height));
            // In one line the badge sits on the right edge and both children are centred
            // vertically.
            pastiglia.Arrange(new Rect(
                finale.Width - larghezzaPastiglia,
                (finale.Height - pastiglia.DesiredSize.Height) / 2,
                larghezzaPastiglia,
                pastiglia.DesiredSize.Height));
        }
        else
        {
            titolo.Arrange(new Rect(0, 0, finale.Width, titolo.DesiredSize.Height));
            pastiglia.Arrange(new Rect(
                0,
                titolo.DesiredSize.Height + Spazio / 2,
                Math.Min(finale.Width, pastiglia.DesiredSize.Width),
                pastiglia.DesiredSize.Height));
        }
        return finale;
    }

    // La stessa regola della misura, provabile da sola. Soglia esatta: a
    // larghezza uguale sta sulla riga.
    public static bool SuUnaRiga(double titoloIntero, double pastiglia,
                                  double larghezza, double spazio = 10)
        => titoloIntero + spazio + pastiglia <= larghezza;
}
