namespace BraleTra.Views;

/// <summary>
/// Le schede delle pagine unificate: per ogni pagina ospite, le pagine che accoglie come schede.
/// </summary>
internal static class MappaDelleSchede
{
    /// <summary>
    /// La pagina ospite della scheda e il suo indice (-1 di fuori).
    /// </summary>
    public static (Type Ospite, int Indice) Dove(Type pagina)
    {
        // The null tuple item goes with -1; callers must check the index before using Ospite.
        if (pagina is null) return (null!, -1);
        // A page listed under two hosts matches the first host in Tutte order.
        foreach (var (ospite, schede) in Tutte)
        {
            for (int i = 0; i < schede.Length; i++)
            {
                if (schede[i] == pagina) return (ospite, i);
            }
        }

        return (null!, -1);
    }

    /// <summary>
    /// La schermata vera: la scheda aperta dell'istanza, o la prima se la pagina non la tiene.
    /// </summary>
    public static Type? SchermataVera(Type pagina, object? istanza)
    {
        if (pagina is null) return null;
        foreach (var (ospite, schede) in Tutte)
        {
            if (ospite != pagina) continue;
            // Pages that don't implement IPaginaAschede always open on their first tab.
            int indice = istanza is IPaginaAschede aschede ? aschede.SchedaAperta : 0;
            // An out-of-range index, e.g. 5 on a two-tab host, falls back to tab 0 rather than
            // throwing.
            if (indice < 0 || indice >= schede.Length) indice = 0;
            return schede[indice];
        }

        // A type that is not a host is returned unchanged.
        return pagina;
    }

    /// <summary>
    /// Tutte le pagine ospitate come schede.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Type> Ospitate()
    {
        // Yields tabs host by host, in the same order as Tutte.
        foreach (var (_, schede) in Tutte)
            foreach (var scheda in schede)
                yield return scheda;
    }

    /// <summary>
    /// Le pagine unificate e le loro schede, nell'ordine dei tasti.
    /// </summary>
    public static readonly (
        Type Ospite, Type[] Schede
    )[] Tutte =
    [
        (typeof(SaluteNelTempoPage),
            new[] { typeof(CosaECambiatoPage), typeof(HealthTrendPage) }),
        (typeof(SpazioPage),
            new[] { typeof(PuliziaPage), typeof(SpaceAnalyzerPage) }),
        (typeof(RiparazioniHubPage),
            new[] { typeof(RiparazioniPage), typeof(DiagnosticPage),
                    typeof(EventLogPage), typeof(AdvancedToolsPage) }),
        (typeof(HardwareEDischiPage),
            new[] { typeof(HardwareInfoPage), typeof(PrevisionePage) }),
        (typeof(BackupERipristinoPage),
            new[] { typeof(BackupPage), typeof(RestorePointPage) }),
        (typeof(AvvioEProcessiPage),
            new[] { typeof(StartupPage), typeof(ProcessesPage) })
    ];
}
