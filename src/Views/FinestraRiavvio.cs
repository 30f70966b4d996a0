using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BraleTra.Helpers;
using Wpf.Ui.Controls;

namespace BraleTra.Views;

/// <summary>
/// Il conto alla rovescia prima del riavvio (o dello spegnimento) chiesto dal telefono: chi è al
/// computer lo vede e può dire di no; anche il telefono lo può annullare. Risponde vero solo se il
/// conto arriva a zero.
/// </summary>
public sealed class FinestraRiavvio : Window
{
    private readonly TaskCompletionSource<bool> _fine;
    private readonly DispatcherTimer _orologio = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly CancellationTokenRegistration _dalTelefono;

    private FinestraRiavvio(int secondi, CancellationToken annullaDalTelefono, TaskCompletionSource<bool> fine, bool spegni)
    {
        _fine = fine;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var c = new CorniceFinestra(this,
            spegni ? Loc.T("Spegnimento chiesto dal telefono", "Shutdown requested from the phone") : Loc.T("Riavvio chiesto dal telefono", "Restart requested from the phone"),
            Loc.T("Telefono", "Phone"), "Tf.Finestra.Icona.Pericolo", SymbolRegular.Power24);
        var testo = c.Paragrafo("");
        int resto = secondi;
        void Scrivi() => testo.Text = spegni
            ? Loc.T("Il computer si spegne fra {0} secondi. Salva il lavoro aperto, oppure annulla.", "The computer shuts down in {0} seconds. Save your open work, or cancel.", resto)
            : Loc.T("Il computer si riavvia fra {0} secondi. Salva il lavoro aperto, oppure annulla.", "The computer restarts in {0} seconds. Save your open work, or cancel.", resto);
        Scrivi();
        var annulla = c.Pulsante(Loc.T("Annulla", "Cancel"), "Tf.Pulsante.Principale");
        annulla.IsCancel = true;
        annulla.Click += (_, _) => Chiudi(false);
        c.Chiudi.Click += (_, _) => Chiudi(false);
        _orologio.Tick += (_, _) => { if (--resto <= 0) Chiudi(true); else Scrivi(); };
        _dalTelefono = annullaDalTelefono.Register(() => Dispatcher.BeginInvoke(() => Chiudi(false)));
        Closed += (_, _) => Chiudi(false);
        _orologio.Start();
    }

    /// <summary>Mostra il conto alla rovescia; l'esito arriva in <paramref name="fine"/>.</summary>
    public static void Mostra(int secondi, CancellationToken annullaDalTelefono, TaskCompletionSource<bool> fine, bool spegni)
        => new FinestraRiavvio(secondi, annullaDalTelefono, fine, spegni).Show();

    private void Chiudi(bool via)
    {
        _orologio.Stop();
        _dalTelefono.Dispose();
        // Solo il primo esito conta: chiudere la finestra dopo non lo cambia.
        if (_fine.TrySetResult(via) && IsVisible) Close();
    }
}
