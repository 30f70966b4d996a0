using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

// Più voci di avvio per lo STESSO programma: una riga sola per l'utente, con le voci dietro che si possono aprire
// dalla riga stessa. Il programma si accende e si spegne PER INTERO.
public sealed class GruppoAltri : ObservableObject
{
    /// <summary>
    /// Keys and entries are taken as given; null becomes an empty string or an empty list, so Nome
    /// and Principale are "" and null for an empty group.
    /// </summary>
    public GruppoAltri(string chiave, IReadOnlyList<AltroAvvio> voci)
    {
        Chiave = chiave ?? "";
        Voci = voci ?? System.Array.Empty<AltroAvvio>();
        // La più rappresentativa: quella col percorso del programma meno profondo, a parità un servizio prima di
        // un'attività, e poi per nome.
        Principale = Voci
            .OrderBy(v => string.IsNullOrEmpty(v.Programma) ? int.MaxValue : v.Programma.Count(c => c == '\\'))
            .ThenBy(v => v.Tipo == TipoAltroAvvio.Servizio ? 0 : 1)
            .ThenBy(v => v.Nome, StringComparer.CurrentCultureIgnoreCase)
            .FirstOrDefault();
        Nome = NomeDelGruppo(Voci, Principale);
        // Produttore e motivo della protezione si dicono una volta sola sul gruppo quando valgono per tutte le voci.
        foreach (AltroAvvio p in Voci)
        {
            // Both flags are reset on every entry first, so an entry moved from an earlier group
            // never keeps flags that group set.
            p.ProduttoreDettoDalGruppo = false;
            p.PercheDettoDalGruppo = false;
        }
        // Un gruppo con una voce sola e' la voce stessa, non un gruppo che ripete se stesso.
        if (HaPiuVoci)
        {
            // Entries that launch a Windows program are left out, so a shared host does not count
            // as a second vendor; brands are compared by their key, not by how they are written.
            var reali = Voci.Where(v => !v.LanciaUnProgrammaDiWindows)
                .Select(v => NomiLeggibili.ChiaveDelMarchio(v.Produttore))
                .Where(m => m.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            // An unprotected entry adds "" as a cause, so a mixed group always has two causes;
            // together with All(Protetto) this needs every entry protected for the same reason.
            var cause = Voci.Select(v => v.Protetto ? v.PercheProtetto : "").Distinct(StringComparer.Ordinal).ToList();
            bool toccano = Voci.All(v => v.Protetto) && cause.Count == 1;
            foreach (AltroAvvio v in Voci)
            {
                v.ProduttoreDettoDalGruppo = reali.Count == 1;
                v.PercheDettoDalGruppo = toccano;
            }
        }
    }

    // Il nome della riga: il prodotto comune a tutte le voci, poi il marchio più ricorrente se è uno solo, poi la cartella
    // comune delle attività pianificate, poi il nome dell'unico servizio, poi la cartella come sta sul disco.
    internal static string NomeDelGruppo(IReadOnlyList<AltroAvvio> voci, AltroAvvio principale)
    {
        if (voci == null || voci.Count == 0) return "";
        if (voci.Count == 1) return voci[0].Nome;

        // Quando tutte le voci dicono lo stesso prodotto, quello È il nome del programma.
        var prodotti = voci.Select(v => (v.Prodotto ?? "").Trim()).Where(p => p.Length > 2 && !NomiLeggibili.SembraUnIdentificatore(p) && !NomiLeggibili.EUnNomeCrudo(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // One distinct product is not enough: entries with a blank or rejected product would give
        // a list of one too, so every entry must carry exactly that product.
        if (prodotti.Count == 1 && voci.All(v => string.Equals((v.Prodotto ?? "").Trim(), prodotti[0], StringComparison.OrdinalIgnoreCase))) return prodotti[0];

        // Un marchio solo tra le voci: il più ricorrente, e il più corto a parità.
        var produttori = voci.Where(v => !v.LanciaUnProgrammaDiWindows).Select(v => NomiLeggibili.Marchio(v.Produttore)).Where(m => m.Length > 0).ToList();
        // Brands written differently but with the same key count as one; the shown name is the
        // most frequent spelling, and the shortest on a tie.
        if (produttori.Count > 0 && produttori.Distinct(StringComparer.Ordinal).Select(NomiLeggibili.ChiaveDelMarchio).Distinct(StringComparer.Ordinal).Count() == 1)
            return produttori.GroupBy(m => m, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Length).First().Key;

        // Un gruppo di soli compiti prende il nome della cartella sotto cui stanno tutti.
        if (voci.All(v => v.Tipo == TipoAltroAvvio.Attivita))
        {
            // Only the first folder of the task path counts, and a task at the root yields "". For
            // example "\Vendor\Update" gives "Vendor", while "\Update" alone gives "", which
            // blocks this branch.
            var cartelle = voci.Select(v => (v.Id ?? "").Trim('\\')).Select(p => p.Contains('\\') ? p[..p.IndexOf('\\')] : "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (cartelle.Count == 1 && cartelle[0].Length > 0) return NomiLeggibili.NomeDaMostrare(cartelle[0]);
        }

        // Un solo servizio con un nome leggibile: il nome del servizio.
        var servizi = voci.Where(v => v.Tipo == TipoAltroAvvio.Servizio).ToList();
        // Only reached when products, brands and task folders did not settle the name.
        if (servizi.Count == 1 && !NomiLeggibili.SembraUnIdentificatore(servizi[0].Nome)) return servizi[0].Nome;
        string cartella = CartellaComeSulDisco(voci);
        if (cartella.Length > 0) return cartella;
        // The group has at least two entries here, so voci[0] exists when principale is null.
        return principale?.Nome ?? voci[0].Nome;
    }

    // La cartella del produttore comune a tutte le voci, scritta come sta sul disco; "" se non ce n'è una sola.
    private static string CartellaComeSulDisco(IReadOnlyList<AltroAvvio> voci)
    {
        var cartelle = new List<string>();
        foreach (AltroAvvio v in voci)
        {
            string cartella = ProgrammiDellAvvio.CartellaDelProduttore(ProgrammiDellAvvio.Chiave(v));
            if (cartella.Length == 0) continue;
            // The folder is searched with a backslash on each side so that a name matching part of
            // a folder name is not picked up. The spelling comes from the path, and the folder
            // name is kept as-is when it is not found there.
            int i = (v.Programma ?? "").IndexOf("\\" + cartella + "\\", StringComparison.OrdinalIgnoreCase);
            // When i is not negative, Programma held the match, so Substring stays inside it.
            cartelle.Add(i < 0 ? cartella : v.Programma.Substring(i + 1, cartella.Length));
        }
        return cartelle.Count > 0 && cartelle.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 ? cartelle[0] : "";
    }

    public string Chiave { get; }

    public IReadOnlyList<Services.AltroAvvio> Voci { get; }

    // La più rappresentativa del gruppo.
    public AltroAvvio Principale { get; }

    public bool HaPiuVoci => Voci.Count > 1;
    public AltroAvvio Unica => Voci.Count == 1 ? Voci[0] : null;

    public string Nome { get; }

    // Aperto è il desiderio dell'utente, MostraVoci è quello che finisce sullo schermo.
    private bool _aperto;

    public bool Aperto
    {
        get => _aperto;
        set
        {
            // MostraVoci, IconaApri and NomeApri depend on Aperto, so they are raised only when
            // the value really changes.
            if (SetProperty(ref _aperto, value))
            {
                OnPropertyChanged(nameof(MostraVoci));
                OnPropertyChanged(nameof(IconaApri));
                OnPropertyChanged(nameof(NomeApri));
            }
        }
    }

    // Filtro di ricerca attivo (aperto comunque, anche con Aperto false).
    private bool _filtroAttivo;

    public bool FiltroAttivo
    {
        get => _filtroAttivo;
        set { if (SetProperty(ref _filtroAttivo, value)) OnPropertyChanged(nameof(MostraVoci)); }
    }

    /// <summary>
    /// A single entry is shown as the row itself, so it never expands.
    /// </summary>
    public bool MostraVoci => HaPiuVoci && (Aperto || FiltroAttivo);
    public string IconaApri => MostraVoci ? "ChevronDown24" : "ChevronRight24";
    /// <summary>
    /// This follows Aperto, not MostraVoci: while a filter forces the entries open, the button
    /// still offers to open them.
    /// </summary>
    public string NomeApri => Aperto
        ? Loc.T("Nascondi le voci di {0}", "Hide the entries of {0}", Nome)
        : Loc.T("Mostra le voci di {0}", "Show the entries of {0}", Nome);

    public string Dettaglio
    {
        get
        {
            var pezzi = new List<string>();
            int attivita = Voci.Count(v => v.Tipo == TipoAltroAvvio.Attivita), servizi = Voci.Count(v => v.Tipo == TipoAltroAvvio.Servizio), vecchi = Voci.Count(v => v.Tipo == TipoAltroAvvio.VecchioLoad);
            if (attivita > 0) pezzi.Add(Loc.N(attivita, "1 attività pianificata", "{0} attività pianificate", "1 scheduled task", "{0} scheduled tasks"));
            if (servizi > 0) pezzi.Add(Loc.N(servizi, "1 servizio", "{0} servizi", "1 service", "{0} services"));
            if (vecchi > 0) pezzi.Add(Loc.N(vecchi, "1 vecchio valore “Load”", "{0} vecchi valori “Load”", "1 old “Load” value", "{0} old “Load” values"));

            // Il marchio si dice se le voci stanno tutte sotto lo stesso, prendendo il produttore scritto più corto,
            // e solo se il nome del gruppo non lo contiene già.
            var produttori = Voci.Where(v => !v.LanciaUnProgrammaDiWindows && NomiLeggibili.ChiaveDelMarchio(v.Produttore).Length > 0).Select(v => v.Produttore).ToList();
            // Brands are compared by key, and the shortest spelling is shown, e.g. "Contoso"
            // rather than "Contoso Ltd.".
            string produttore = produttori.Count > 0 && produttori.Select(NomiLeggibili.ChiaveDelMarchio).Distinct(StringComparer.Ordinal).Count() == 1 ? produttori.OrderBy(p => p.Length).First() : "";
            string d = Loc.N(Voci.Count, "1 voce", "{0} voci", "1 entry", "{0} entries") + ": " + string.Join(", ", pezzi);
            string marchio = NomiLeggibili.Marchio(produttore);
            // The brand is not appended when the name already contains it, so it is never
            // repeated.
            return marchio.Length > 0 && Nome.IndexOf(marchio, StringComparison.OrdinalIgnoreCase) < 0 ? d + " · " + marchio : d;
        }
    }

    // Del gruppo contano le voci cambiabili; se non ce n'è nessuna, quelle accese che non partono solo a richiesta.
    public List<AltroAvvio> Cambiabili => Voci.Where(v => v.SiPuoCambiare).ToList();
    /// <summary>
    /// When nothing can be changed, entries that start only on demand are ignored, so such a group
    /// reads as "turn back on" even though they are on.
    /// </summary>
    public bool Spegne => Cambiabili.Count > 0 ? Cambiabili.Any(v => v.Acceso) : Voci.Any(v => v.Acceso && !v.SoloARichiesta);

    public bool HaPulsante => Voci.Any(v => v.HaPulsante);
    public bool SiPuoCambiare => Cambiabili.Count > 0;
    public string TestoPulsante => Spegne ? Loc.T("Spegni tutte", "Turn all off") : Loc.T("Riaccendi tutte", "Turn all back on");
    public string NomePulsante => (Spegne
        ? Loc.T("Spegni tutte le voci di ", "Turn off all entries of ")
        : Loc.T("Riaccendi tutte le voci di ", "Turn back on all entries of ")) + Nome;

    // Come quello della riga singola — "" se non parte da sola.
    public string LivelloAccensione
    {
        get
        {
            // Orphan entries count only when no live entry starts, so they lead to the second
            // level and never hide a real automatic start.
            bool v = Voci.Any(x => x.Acceso && !x.Orfana && !x.SoloARichiesta);
            return StatoAccensione.Livello(v, !v && Voci.Any(x => x.Acceso && x.Orfana));
        }
    }

    public string StatoText
    {
        get
        {
            // On-demand entries are left out of both counts, e.g. 3 entries with 1 on demand and 1
            // on give "1 on out of 2".
            int totali = Voci.Count(x => !x.SoloARichiesta), accese = Voci.Count(t => t.Acceso && !t.Orfana && !t.SoloARichiesta);
            if (totali == 0) return Loc.T("Non parte da solo", "Does not start by itself");
            if (accese == 0) return Voci.Any(x => x.Acceso && x.Orfana) ? Loc.T("Voci orfane", "Orphan entries") : (totali <= 1 ? Loc.T("Spento", "Off") : Loc.T("Tutte spente", "All off"));
            if (accese == totali) return totali <= 1 ? Loc.T("OK", "OK") : Loc.T("Tutte OK", "All OK");
            return Loc.N(accese, "1 accesa su {1}", "{0} accese su {1}", "1 on out of {1}", "{0} on out of {1}", totali);
        }
    }

    // Il perché della prima voce protetta; se non lo sono tutte, lo si dice.
    public string PercheProtetto
    {
        get
        {
            var p = Voci.FirstOrDefault(v => v.Protetto);
            if (p == null) return "";
            string causa = p.PercheProtetto ?? "";
            // The first letter is lowercased so the cause reads as a continuation of the sentence;
            // an empty cause is left as it is.
            return Voci.All(v => v.Protetto) ? causa : Loc.T("Alcune voci non si toccano: {0}", "Some entries are not touched: {0}", causa.Length > 0 ? char.ToLower(causa[0], System.Globalization.CultureInfo.CurrentCulture) + causa[1..] : causa);
        }
    }

    // Per le descrizioni dell'automazione.
    public override string ToString() => Nome + ", " + Dettaglio + ", " + StatoText;
}
