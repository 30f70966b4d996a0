/*
 * Runs the safe cleanup through CleanupService, reporting progress once per newly named category,
 * records both areas as done unless no result came back or a cleanup was already running, and
 * re-measures space only when the final outcome is "ok".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Services.Telefono;

namespace BraleTra.Services;

/// <summary>La pulizia "sicura" in un posto solo: avanzamento per categoria pulita, poi
/// la registrazione in AzioniFatte e, se riuscita, la nuova misura dello spazio.</summary>
public static class PuliziaRapida
{
    /// <summary>La frase di avvertimento del pulsante.</summary>
    public static string Conferma => BraleTra.Helpers.Loc.T("Toglie file temporanei e cache che Windows e i programmi rifanno da soli. Le voci tolte a mano in BraleTra restano fuori.", "Removes temporary files and caches that Windows and programs rebuild by themselves. Items you excluded in BraleTra stay out.");

    public static EsitoAzioneTelefono Esegui(CleanupService? c, Action<int, string> avanzamento)
    {
        if (c is null)
            return new EsitoAzioneTelefono
            {
                Titolo = BraleTra.Helpers.Loc.T("Pulizia non disponibile", "Cleanup not available"), Stato = "guarda",
            };
        var viste = new List<string>();
        // The total is kept at least 1 even when no category is selected.
        int totali = Math.Max(1, c.BuildCategories().Count(x => x.IsSelected));
        var esito = c.PuliziaSicura((nome, _) =>
        {
            // A name can be reported more than once, so only its first report advances progress.
            if (string.IsNullOrEmpty(nome) || viste.Contains(nome)) return;
            viste.Add(nome);
            // The first new name passes 0, so with 3 selected categories the steps are 0, 1 and 2
            // of 3.
            avanzamento?.Invoke(AzioniDelPcVere.PercentoPulizia(viste.Count - 1, totali),
                        BraleTra.Helpers.Loc.T("Pulizia di: {0}", "Cleaning: {0}", nome));
        });
        // A null result or a run already in progress is not recorded as done.
        if (esito is not null && !esito.GiaInCorso)
        {
            AzioniFatte.Correnti.Segna("area:spazio",   1, DateTime.Now);
            AzioniFatte.Correnti.Segna("area:pulizia",  1, DateTime.Now);
        }
        var es = AzioniDelPcVere.EsitoPulizia(esito,
                    BraleTra.Helpers.Loc.T("Pulizia completata", "Cleanup completed"));
        if (es.Stato == "ok") Risoluzioni.CureEventi.Rimisura("spazio");
        return es;
    }
}
