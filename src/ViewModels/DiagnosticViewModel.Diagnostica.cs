/*
 * Holds static settings shared by the diagnostic view model, among them a five-minute span and the
 * list of tile keys that read the registries, plus a helper that defers re-evaluating pending
 * updates.
 */
using System.Collections.Concurrent;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using BraleTra.Services.Risoluzioni.Sistema;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel
{
    private static readonly EmergenzaVista _vistaVuota = new();

    private static readonly TimeSpan TempoDelleLetture = TimeSpan.FromMinutes(5);

    private static readonly List<string> _lettureScadute = new();

    internal static readonly string[] TessereCheLeggonoIRegistri = { "programmi", "schermata-blu",
        "video", "ram", "servizi", "wifi", "connessione", "ora", "store", "esplora", "ricerca", "profilo",
        "sospensione", "avvio-lento",
        "lentezza", "outlook", "windows-update" };

    private void RivalutaGliAggiornamentiPiuTardi()
    {
        var d = Application.Current?.Dispatcher;
        if (d is null) return;
        // BeginInvoke only queues the call, so RivalutaGliAggiornamentiInAttesa runs later on the
        // UI thread; with no running Application there is no dispatcher and nothing is scheduled.
        d.BeginInvoke((System.Action)RivalutaGliAggiornamentiInAttesa);
    }
}
