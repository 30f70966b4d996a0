using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>
/// Tastiera per la barra delle sezioni.
/// 
/// Le linguette sono <c>RadioButton</c> di uno stesso gruppo: Ctrl+Tab e
/// Ctrl+PagGiù passano alla sezione successiva, Ctrl+Maiusc+Tab e Ctrl+PagSu
/// alla precedente.
/// </summary>
public static class LinguetteDaTastiera
{
    /// <summary>+1 avanti, -1 indietro, 0 nessuna: serve il <b>Ctrl</b>,
    /// senza Alt.</summary>
    public static int Direzione(Key tasto, ModifierKeys modificatori)
    {
        // Alt is excluded, so Ctrl+Alt combinations are left to other handlers.
        if ((modificatori & ModifierKeys.Control) == 0
            || (modificatori & ModifierKeys.Alt) != 0)
            return 0;
        bool indietro = (modificatori & ModifierKeys.Shift) != 0;
        switch (tasto)
        {
            case Key.Tab: return indietro ? -1 : 1;
            // With Shift, PageDown and PageUp do nothing; only Tab reverses with Shift.
            case Key.PageDown when !indietro: return 1;
            case Key.PageUp   when !indietro: return -1;
        }
        return 0;
    }

    /// <summary>
    /// Passa alla linguetta successiva o precedente del gruppo, girando in
    /// tondo, la preme e le dà il fuoco.
    /// </summary>
    public static bool Passa(DependencyObject pagina, int direzione)
    {
        if (pagina == null || direzione == 0) return false;
        // Materialised once because the tree walk is lazy and is read several times below.
        var tutte = Linguette(pagina).ToList();
        if (tutte.Count == 0) return false;
        // Il gruppo è quello in cui si cammina: si parte da quello che ha
        // il fuoco, altrimenti dal primo.
        var gruppo = Keyboard.FocusedElement is RadioButton r && tutte.Contains(r)
            ? r.GroupName : tutte[0].GroupName;
        var linguette = tutte.Where(r =>
            string.Equals(r.GroupName, gruppo, StringComparison.Ordinal)).ToList();
        // With one tab there is nowhere to move, so the key is left unhandled.
        if (linguette.Count < 2) return false;
        int attuale = linguette.FindIndex(r => r.IsChecked == true);
        // Nessuna attiva: avanti si parte dalla prima, indietro dall'ultima.
        if (attuale < 0) attuale = direzione > 0 ? -1 : 0;
        // Double modulo keeps the index non-negative: with 4 tabs, attuale 0 and direzione -1
        // gives ((-1 % 4) + 4) % 4 = 3.
        var prossima = linguette[((attuale + direzione) % linguette.Count
                                  + linguette.Count) % linguette.Count];
        // Lo stesso colpo del clic, e il fuoco sulla linguetta scelta.
        GruppoDiScelte.Premi(prossima);
        prossima.Focus();
        return true;
    }

    /// <summary>
    /// Breadth-first walk, so tabs come out in tree order by level, which sets the cycling order.
    /// </summary>
    internal static IEnumerable<RadioButton> Linguette(DependencyObject radice)
    {
        var coda = new Queue<DependencyObject>();
        coda.Enqueue(radice);
        while (coda.Count > 0)
        {
            var nodo = coda.Dequeue();
            // Solo le linguette della barra, visibili e attive: le riconosce
            // lo stile «Tf.Scheda», confrontato per identità con la risorsa.
            if (nodo is RadioButton rb && rb.IsVisible && rb.IsEnabled
                && rb.Style != null && rb.Style == rb.TryFindResource("Tf.Scheda"))
                yield return rb;
            // I figli visuali li ha solo un Visual o un Visual3D.
            int figli = nodo is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetChildrenCount(nodo) : 0;
            for (int i = 0; i < figli; i++) coda.Enqueue(VisualTreeHelper.GetChild(nodo, i));
        }
    }
}
