using System;
using System.Linq;
using BraleTra.Cervello;
using BraleTra.Helpers;

namespace BraleTra.Modules;

/// <summary>
/// Risolve la destinazione di un passo di guida nella pagina-scheda e nel nome da mostrare.
///
/// <para>Il nome si cerca, in ordine: nel catalogo dei moduli, nel contenitore della pagina
/// (sezione o famiglia), nell'indice delle funzioni interne e infine nella mappa dell'app.</para>
/// </summary>
public static class DestinazioniGuide
{
    /// <summary>
    /// La pagina (tipo) a cui porta questa chiave, oppure null se la chiave è vuota o non nota.
    /// </summary>
    public static Type? Pagina(string chiave)
    {
        if (string.IsNullOrEmpty(chiave)) return null;
        // Pagina resolution is delegated to the assistant's screen table; an empty key returns
        // null here without reaching it.
        return BraleTra.ViewModels.AssistenteViewModel.PaginaDiSchermata(chiave);
    }

    /// <summary>Nome IT/EN della scheda a quella pagina. Restituisce una stringa vuota per
    /// entrambi i campi se la pagina non risulta in nessuna delle fonti.</summary>
    public static (string It, string En) Nome(string chiave)
    {
        var pagina = Pagina(chiave);
        // No page means no name: the later sources are never consulted, even the app map lookup
        // that uses the key directly.
        if (pagina == null) return ("", "");

        // Prima il catalogo dei moduli, poi il contenitore della pagina, poi le funzioni interne
        // (/funzioni), infine la mappa dell'app.
        var modulo = ModuleCatalog.All.FirstOrDefault(m => m.PageType == pagina);
        if (modulo != null) return (modulo.TitleIt, modulo.TitleEn);
        // La pagina può stare dentro il contenitore di una sezione o di una famiglia:
        // allora il nome è quello del contenitore.
        var (contenitore, _) = Views.MappaDelleSchede.Dove(pagina);
        // A page hosted inside a section or family takes that container's catalogue title, so the
        // label names the tab the user actually lands on.
        if (contenitore != null)
        {
            var mc = ModuleCatalog.All.FirstOrDefault(m => m.PageType == contenitore);
            if (mc != null) return (mc.TitleIt, mc.TitleEn);
        }
        var funzione = AppIndex.Tutte.FirstOrDefault(e => e.PageType == pagina);
        if (funzione != null) return (funzione.TitleIt, funzione.TitleEn);

        // Voce della mappa dell'app: un solo nome per entrambe le lingue.
        var nodo = MappaApp.Trova(chiave);
        // The app map has a single name, so both languages receive the same text.
        if (nodo != null) return (nodo.Nome, nodo.Nome);

        return ("", "");
    }

    /// <summary>Il testo d'invito di una destinazione: «Vai a &lt;scheda&gt;» /
    /// «Go to &lt;scheda&gt;». Nome mancante → stringa vuota.</summary>
    public static string Etichetta(string chiave)
    {
        var (it, en) = Nome(chiave);
        // Only the Italian name is checked; every source above fills both fields together, so an
        // empty Italian name means no name at all.
        if (string.IsNullOrEmpty(it)) return "";
        return Loc.T("Vai a {0}", "Go to {0}", Loc.T(it, en));
    }
}
