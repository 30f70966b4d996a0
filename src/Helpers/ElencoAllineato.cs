using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BraleTra.Helpers;

/// <summary>
/// Allineamento di un elenco per riferimento: per le righe che non cambiano identità
/// fra una lettura e la successiva non c'è ragione di chiedere il confronto a una
/// chiave.
///
/// Una riga uscita sparisce; una nuova nasce al proprio posto; chi sopravvive non
/// viene toccato, perché il rileggere la lista non deve far ripartire tutte le
/// animazioni di comparsa come se ogni riga fosse appena arrivata.
/// </summary>
public static class ElencoAllineato
{
    public static void Allinea<T>(ObservableCollection<T> elenco, IList<T> nuovo)
        where T : class
    {
        // Reference identity on purpose: an overridden Equals must not keep a replaced row alive.
        var vivi = new HashSet<T>(nuovo, ReferenceEqualityComparer.Instance);
        // Backwards, so removing a row does not shift the indices still to be visited.
        for (int i = elenco.Count - 1; i >= 0; i--)
            if (!vivi.Contains(elenco[i]))
                elenco.RemoveAt(i);

        for (int i = 0; i < nuovo.Count; i++)
        {
            if (i < elenco.Count && ReferenceEquals(elenco[i], nuovo[i])) continue;
            int gia = -1;
            // The search starts past i, since rows above i are already in place.
            for (int j = i + 1; j < elenco.Count; j++)
                if (ReferenceEquals(elenco[j], nuovo[i])) { gia = j; break; }
            if (gia >= 0) elenco.Move(gia, i);
            else elenco.Insert(i, nuovo[i]);
        }
    }
}
