using System;
using System.Windows;
using System.Windows.Controls;

namespace BraleTra.Views;

/// <summary>
/// Hardware e dischi in una pagina sola, a due schede: l'hardware del computer e la salute dei
/// dischi, ciascuna con la sua pagina (l'elenco sta in <see cref="MappaDelleSchede"/>).
/// </summary>
public partial class HardwareEDischiPage : Page, IPaginaAschede
{
    private static readonly Type[] Schede = { typeof(HardwareInfoPage), typeof(PrevisionePage) };

    private readonly PagineAschede _schede = new();
    /// <summary>La scheda chiesta prima del caricamento; -1 nessuna.</summary>
    private int _schedaChiesta = -1;

    public HardwareEDischiPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _schede.Chiedi = Chiedi;
        _schede.Costruisci(Contenuto, Schede);
        Apri(_schedaChiesta >= 0 ? _schedaChiesta : 0);
        _schedaChiesta = -1;
    }

    public void ApriScheda(int indice)
    {
        if (_schede.Costruite && IsLoaded) { Apri(indice); return; }
        _schedaChiesta = indice;
    }

    public int SchedaAperta => _schede.Aperta;

    private void Apri(int indice)
    {
        Linguetta1.IsChecked = indice == 0;
        Linguetta2.IsChecked = indice == 1;
        _schede.Mostra(indice);
    }

    private void OnLinguetta1(object sender, RoutedEventArgs e) => Apri(0);
    private void OnLinguetta2(object sender, RoutedEventArgs e) => Apri(1);
}
