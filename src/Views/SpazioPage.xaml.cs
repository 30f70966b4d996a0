using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views;

// Le due schede dello spazio su disco: la pulizia e l'analisi di dove va a
// finire lo spazio. Si tocca una linguetta e cambia il pannello sotto.
public partial class SpazioPage:Page,IPaginaAschede
{
    private readonly PagineAschede _schede=new();
    private int _schedaChiesta=-1;
    private bool _riempiendo;

    static readonly Type[]Schede={typeof(PuliziaPage),typeof(SpaceAnalyzerPage)};

    public SpazioPage(){InitializeComponent();Loaded+=OnLoaded;}

    private void OnLoaded(object sender,RoutedEventArgs e)
    {
        // Chiedi is the header control named in the XAML.
        _schede.Chiedi=Chiedi;
        RiempiIlSelettore();
        _schede.Costruisci(Contenuto,Schede);
        // Si apre la scheda chiesta; se non ne è stata chiesta nessuna e
        // l'analisi sta ancora girando, si apre la sua scheda.
        var aperta=SchedaDaAprire(_schedaChiesta,SpaceAnalyzerViewModel.LetturaAttiva);
        // The request is used only once: the next loading goes back to the default choice.
        _schedaChiesta=-1;
        Apri(aperta);
    }

    public int SchedaAperta=>_schede.Aperta;

    // La scheda con cui si parte: quella chiesta se c'è, altrimenti quella
    // dove l'analisi sta girando, sennò Pulizia.
    internal static int SchedaDaAprire(int chiesta,bool letturaInCorso)
        =>chiesta<0?(letturaInCorso?1:0):chiesta;

    // Prima che la pagina sia comparsa la scheda chiesta si ricorda e si apre
    // al caricamento.
    public void ApriScheda(int indice)
    {
        // Before the tabs are built and the page is loaded, Apri would find nothing to show, so
        // the index is saved for OnLoaded.
        if(_schede.Costruite&&IsLoaded){Apri(indice);return;}
        _schedaChiesta=indice;
    }

    private void Apri(int indice)
    {
        Linguetta1.IsChecked=indice==0;
        Linguetta2.IsChecked=indice==1;
        _schede.Mostra(indice);
        AccendiIComandi(indice);
    }

    // I comandi stanno nella testata della pagina, insieme al titolo, e
    // prendono il DataContext della scheda aperta.
    private void AccendiIComandi(int indice)
    {
        object contesto=null;
        try
        {
            // The header takes the DataContext of the same page instance the shell hands out, so
            // the header buttons command the tab that is shown.
            contesto=App.Services.GetService<IShellService>()?.GetOrCreatePage(Schede[indice])?.DataContext;
        }
        // I comandi sono comodità della testata: senza, la pagina mostra lo stesso
        // i suoi pulsanti, e un fallimento qui non deve rompere chi guarda.
        catch(System.Exception ex){Log.Warn("spazio","comandi della testata: "+ex.Message);}

        ComandiPulizia.Visibility=indice==0?Visibility.Visible:Visibility.Collapsed;
        ComandiEsplora.Visibility=indice==1?Visibility.Visible:Visibility.Collapsed;
        // Only the visible group gets a DataContext; the hidden one keeps what it had before.
        if(indice==0)ComandiPulizia.DataContext=contesto;
        else ComandiEsplora.DataContext=contesto;
    }

    private void RiempiIlSelettore()
    {
        var dischi=DiscoScelto.ElencoAdesso();
        var scelta=DiscoScelto.Corrente;
        // While the list is being filled, SelectionChanged fires: the flag keeps OnDiscoScelto
        // from treating it as a user choice.
        _riempiendo=true;
        try
        {
            SceltaDelDisco.ItemsSource=dischi;
            // Disk keys are compared case-insensitively; when no disk matches, the first one is
            // picked, and null is used when there are none.
            SceltaDelDisco.SelectedItem=dischi.FirstOrDefault(v=>string.Equals(v.Chiave,scelta,System.StringComparison.OrdinalIgnoreCase))
                ??(dischi.Count>0?dischi[0]:null);
        }
        finally{_riempiendo=false;}

        // Con un solo disco non c'è nulla da scegliere: il selettore resta nascosto.
        SceltaDelDisco.Visibility=dischi.Count>=2?Visibility.Visible:Visibility.Collapsed;

        // Se il disco scelto non c'è più si ripiega sul primo e lo si comunica:
        // senza, il selettore mostrerebbe un disco mentre se ne legge un altro.
        if(SceltaDelDisco.SelectedItem is SceltaDisco v&&!string.Equals(v.Chiave,scelta,System.StringComparison.OrdinalIgnoreCase))
            DiscoScelto.Scegli(v.Chiave);
    }

    private void OnDiscoScelto(object sender,SelectionChangedEventArgs e)
    {
        if(_riempiendo||SceltaDelDisco.SelectedItem is not SceltaDisco v)return;
        DiscoScelto.Scegli(v.Chiave);
    }

    private void OnLinguetta1(object sender,RoutedEventArgs e)=>Apri(0);
    private void OnLinguetta2(object sender,RoutedEventArgs e)=>Apri(1);
}
