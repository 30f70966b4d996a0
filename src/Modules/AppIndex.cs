using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Cervello;
using BraleTra.ViewModels;
using BraleTra.Views;

namespace BraleTra.Modules;

/// <summary>
/// L'indice di tutte le funzioni di BraleTra: le voci del menu (<see cref="ModuleCatalog"/>), le
/// schermate della mappa dell'app con le loro schede (<see cref="MappaApp"/>), le schede delle
/// impostazioni e le guide (<see cref="CatalogoGuide"/>). Lo leggono «Tutte le funzioni», il menu
/// per i nomi dei gruppi e le guide per il nome delle destinazioni.
/// </summary>
public static class AppIndex
{
    private static readonly Lazy<IReadOnlyList<IndexEntry>> _tutte = new(Componi);

    /// <summary>Tutte le funzioni, nell'ordine del menu; le guide in fondo.</summary>
    public static IReadOnlyList<IndexEntry> Tutte => _tutte.Value;

    /// <summary>Le funzioni del modo scelto: quelle da esperto solo in modo esperto.</summary>
    public static IEnumerable<IndexEntry> VisibiliPer(bool esperto) => Tutte.Where(e => esperto || !e.SoloEsperto);

    /// <summary>
    /// Le funzioni che hanno ogni parola cercata (o la sua radice) nel nome, nel posto o nelle loro
    /// parole, senza accenti né maiuscole; prima quelle col nome che la contiene; al più
    /// <paramref name="quante"/>.
    /// </summary>
    public static IEnumerable<IndexEntry> Cerca(string filtro, bool esperto, int quante)
    {
        var cercato = Testo.Normalizza(filtro ?? "");
        if (cercato.Length == 0) return VisibiliPer(esperto).Take(quante);
        var parole = cercato.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return VisibiliPer(esperto)
            .Select(e => (Voce: e, Nome: Testo.Normalizza(e.TitleIt + " " + e.TitleEn),
                Tutto: Testo.Normalizza(string.Join(" ", e.TitleIt, e.TitleEn, e.SezioneIt, e.SezioneEn,
                    e.DoveIt, e.DoveEn, e.Parole))))
            .Where(x => parole.All(p => x.Tutto.Contains(p, StringComparison.Ordinal)
                // Le parole delle schermate sono radici: «virtual» vale per «virtuale».
                || x.Tutto.Split(' ').Any(r => r.Length >= 4 && p.StartsWith(r, StringComparison.Ordinal))))
            .OrderBy(x => x.Nome.Contains(cercato, StringComparison.Ordinal) ? 0 : 1)
            .Select(x => x.Voce)
            .Take(quante)
            .ToList();
    }

    public static string NomeGruppoIt(ModuleGroup gruppo) => gruppo switch
    {
        ModuleGroup.Overview => "Panoramica",
        ModuleGroup.Cleaning => "Velocità",
        ModuleGroup.Space => "Spazio",
        ModuleGroup.Diagnostics => "Diagnosi",
        ModuleGroup.Maintenance => "Protezione",
        _ => "Sistema",
    };

    public static string NomeGruppoEn(ModuleGroup gruppo) => gruppo switch
    {
        ModuleGroup.Overview => "Overview",
        ModuleGroup.Cleaning => "Speed",
        ModuleGroup.Space => "Space",
        ModuleGroup.Diagnostics => "Diagnostics",
        ModuleGroup.Maintenance => "Protection",
        _ => "System",
    };

    /// <summary>Le schede delle impostazioni, nell'ordine dei numeri di <see cref="SettingsPage"/>.</summary>
    private static readonly (string It, string En)[] SchedeImpostazioni =
    [
        ("BraleTra", "BraleTra"),
        ("Questo computer", "This computer"),
        ("Cosa fa da solo", "What it does on its own"),
        ("Privacy", "Privacy"),
        ("Telefono", "Phone"),
    ];

    private static IReadOnlyList<IndexEntry> Componi()
    {
        var voci = new List<IndexEntry>();

        foreach (var m in ModuleCatalog.All)
            voci.Add(new IndexEntry
            {
                TitleIt = m.TitleIt, TitleEn = m.TitleEn,
                SezioneIt = NomeGruppoIt(m.Group), SezioneEn = NomeGruppoEn(m.Group),
                PageType = m.PageType, SoloEsperto = m.ExpertOnly,
                // La schermata della mappa che fa doppio con la voce le lascia le sue parole.
                Parole = string.Join(" ", MappaApp.Schermate.Where(s => s.Nome == m.TitleIt && AssistenteViewModel.PaginaDiSchermata(s.Chiave) == m.PageType).SelectMany(s => s.Parole)),
            });

        // Le schermate della mappa: la loro sezione è quella della voce del menu che le ospita.
        foreach (var s in MappaApp.Schermate)
        {
            var pagina = AssistenteViewModel.PaginaDiSchermata(s.Chiave);
            if (pagina is null || voci.Any(v => v.PageType == pagina && v.TitleIt == s.Nome)) continue;
            var ospite = MappaDelleSchede.Dove(pagina).Ospite ?? pagina;
            var modulo = ModuleCatalog.All.FirstOrDefault(m => m.PageType == ospite);
            var gruppo = modulo?.Group ?? ModuleGroup.Overview;
            voci.Add(new IndexEntry
            {
                TitleIt = s.Nome, TitleEn = MappaApp.NomeEnDi(s.Chiave, s.Nome),
                SezioneIt = NomeGruppoIt(gruppo), SezioneEn = NomeGruppoEn(gruppo),
                DoveIt = s.Dove, DoveEn = MappaApp.DoveEnDi(s.Chiave, s.Dove),
                PageType = pagina, Schermata = s.Chiave,
                SoloEsperto = s.SoloEsperto || modulo?.ExpertOnly == true,
                Parole = string.Join(" ", s.Parole),
            });
        }

        for (int i = 0; i < SchedeImpostazioni.Length; i++)
            voci.Add(new IndexEntry
            {
                TitleIt = SchedeImpostazioni[i].It, TitleEn = SchedeImpostazioni[i].En,
                SezioneIt = "Impostazioni", SezioneEn = "Settings",
                DoveIt = "Impostazioni, scheda " + SchedeImpostazioni[i].It,
                DoveEn = "Settings, " + SchedeImpostazioni[i].En + " tab",
                PageType = typeof(SettingsPage), SchedaImpostazioni = i,
            });

        foreach (var g in CatalogoGuide.Tutte)
        {
            var (gruppoIt, gruppoEn) = CatalogoGuide.TitoloGruppo(g.Gruppo);
            voci.Add(new IndexEntry
            {
                TitleIt = g.TitoloIt, TitleEn = g.TitoloEn,
                SezioneIt = "Guide", SezioneEn = "Guides",
                DoveIt = gruppoIt, DoveEn = gruppoEn,
                PageType = typeof(GuidePage), ChiaveGuida = g.Chiave, Parole = g.Parole,
            });
        }
        return voci;
    }
}
