using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BraleTra.Helpers;

/// <summary>
/// Allineamento di un elenco osservabile alla versione appena calcolata, senza
/// svuotarlo e riempirlo di nuovo: con DataGrid e ItemsControl legati all'elenco
/// il Clear+Add faceva ripartire ad ogni giro tutte le animazioni. Le righe
/// presenti in entrambe le versioni si spostano al posto nuovo, quelle nuove
/// entrano al proprio posto, quelle che non ci sono più escono:
/// INotifyCollectionChanged porta i riquadri a fare la transizione per la sola
/// differenza.
/// </summary>
public static class Elenchi
{
    /// <summary>
    /// Le righe si riconoscono dalla chiave (una chiave nulla vale come vuota);
    /// una riga riconosciuta si sostituisce solo se non è uguale alla nuova.
    /// </summary>
    public static void Allinea<T>(
        ObservableCollection<T> dove,
        IList<T> nuovi,
        Func<T, string> chiave,
        Func<T, T, bool>? uguali = null)
    {
        if (dove is null) return;
        // A null new list empties the collection through the trailing removals.
        if (nuovi is null) nuovi = Array.Empty<T>();
        uguali ??= (a, b) => EqualityComparer<T>.Default.Equals(a, b);

        for (int p = 0; p < nuovi.Count; p++)
        {
            var del = nuovi[p];
            // Keys compare with ordinal ==, so case matters. Duplicate keys in the new list match
            // different rows only if the old list has as many of them.
            string k = chiave(del) ?? "";
            int trovato = -1;
            // Si cerca A PARTIRE dalla posizione di arrivo: le righe più in alto di
            // p sono già al proprio posto.
            for (int i = p; i < dove.Count; i++)
                if ((chiave(dove[i]) ?? "") == k) { trovato = i; break; }
            if (trovato < 0)
                dove.Insert(p, del);
            else
            {
                if (trovato != p) dove.Move(trovato, p);
                // This replace is an indexer set, which tells bound controls the item changed.
                if (!uguali(dove[p], del)) dove[p] = del;
            }
        }
        // After the loop the first nuovi.Count rows match the new list; anything left over is gone
        // from it and is dropped from the end.
        while (dove.Count > nuovi.Count)
            dove.RemoveAt(dove.Count - 1);
    }
}
