using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;

namespace BraleTra.Views;

// Avvio e processi in una pagina sola, a due schede: il menu dello stato delle parti mostra
// quest'unica voce, e aprirla basta per vederci i programmi.
public partial class AvvioEProcessiPage : Page, IPaginaAschede
{
    // Le due schede hanno già le proprie pagine con tutto il lavoro dentro: questa le tiene montate.
    private static readonly System.Type[] Schede = { typeof(StartupPage), typeof(ProcessesPage) };

    private readonly PagineAschede _schede = new();
    /// <summary>
    /// Tab requested before load; -1 means none.
    /// </summary>
    private int _schedaChiesta = -1;

    public AvvioEProcessiPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Built on Loaded, not in the constructor: the tab pages are mounted into the container
        // only once it is in the tree.
        _schede.Chiedi = Chiedi;
        _schede.Costruisci(Contenuto, Schede);
        // A tab asked for before load wins over the first one, then the request is cleared.
        Apri(_schedaChiesta >= 0 ? _schedaChiesta : 0);
        _schedaChiesta = -1;
    }

    // Il diagramma del sistema apre qui quella giusta. Se la pagina non è ancora caricata la si
    // ricorda e basta: la si apre al caricamento.
    public void ApriScheda(int indice)
    {
        // Before both build and load the index is only stored; out-of-range values are not checked
        // here.
        if (_schede.Costruite && IsLoaded) { Apri(indice); return; }
        _schedaChiesta = indice;
    }

    public int SchedaAperta => _schede.Aperta;

    private void Apri(int indice)
    {
        // Both toggles are set from the index, so exactly one is checked for 0 or 1 and neither
        // for any other value.
        Linguetta1.IsChecked = indice == 0;
        Linguetta2.IsChecked = indice == 1;
        _schede.Mostra(indice);
    }

    private void OnLinguetta1(object sender, RoutedEventArgs e) => Apri(0);
    private void OnLinguetta2(object sender, RoutedEventArgs e) => Apri(1);

    private void OnAggiorna(object sender, RoutedEventArgs e)
    {
        try
        {
            var shell = App.Services.GetService<IShellService>();
            // Refresh acts on the open tab's page from the shell, creating it if needed; the
            // processes tab resumes instead of running a command.
            if (_schede.Aperta == 1)
            {
                if (shell?.GetOrCreatePage(typeof(ProcessesPage)) is Page pr &&
                    pr.DataContext is ViewModels.ProcessesViewModel pvm)
                    pvm.Resume();
            }
            else
            {
                if (shell?.GetOrCreatePage(typeof(StartupPage)) is Page st &&
                    st.DataContext is ViewModels.StartupViewModel vm && vm.RefreshCommand.CanExecute(null))
                    vm.RefreshCommand.Execute(null);
            }
        }
        catch (Exception ex) { Services.Log.Warn("avvio", "aggiorna: " + ex.Message); }
    }
}
