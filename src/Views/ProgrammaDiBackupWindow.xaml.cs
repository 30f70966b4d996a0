using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Views;

/// <summary>
/// Sceglie il programma di backup da far leggere a BraleTra, quando il rilevamento non lo indovina.
///
/// Si parte dalle cose installate, lette dal registro di Windows. Per qualcosa non installato,
/// o che il registro non racconta bene, si sceglie il file `.exe` con la finestra di Windows:
/// di queste cose il nome lo raccontano il file e le proprietà della versione.
///
/// Quel che resta è la cartella dove il programma salva le copie, scelta con la stessa finestra,
/// perché è l'unica cosa che non è da nessuna parte nel computer.
/// </summary>
public partial class ProgrammaDiBackupWindow : Window
{
    public ProgrammaIndicato? Scelto { get; private set; }

    private List<Riga> _tutte = new();
    private ProgrammaIndicato? _aMano;

    public ProgrammaDiBackupWindow()
    {
        InitializeComponent();
        Cartella.Text = BackupIndicato.Attuale?.Cartella ?? "";
        // Loading starts only once the window is shown, so the dialog opens at once and the list
        // fills in afterwards.
        Loaded += async (_, __) => await CaricaAsync();
    }

    private async System.Threading.Tasks.Task CaricaAsync()
    {
        List<ProgrammaIndicato> letti;
        // Reading the candidates runs off the UI thread; any failure is logged and leaves an empty
        // list, so the dialog still offers the hand-picked file.
        try { letti = await System.Threading.Tasks.Task.Run(BackupIndicato.CandidatiDelComputer); }
        catch (Exception ex) { Log.Warn("copie", $"elenco dei programmi: {ex.Message}"); letti = new(); }

        _tutte = letti.Select(p => new Riga { Programma = p }).ToList();
        InLettura.Text = _tutte.Count == 0
            ? Loc.T("Nessun programma letto: si può scegliere il file a mano.",
                    "No program read: the file can be chosen by hand.")
            : Loc.T("Prima i programmi che sembrano fare copie.",
                    "Programs that look like they make copies come first.");
        Filtra();

        // Se è già indicato un programma, si riparte da quello.
        var attuale = BackupIndicato.Attuale;
        // The earlier choice is matched by Tipo and Riferimento together; if none matches, the
        // selection stays empty and Indica stays disabled.
        if (attuale != null)
            Elenco.SelectedItem = _tutte.FirstOrDefault(r =>
                r.Programma.Tipo == attuale.Tipo && r.Programma.Riferimento == attuale.Riferimento);
        Cerca.Focus();
    }

    private void Filtra()
    {
        var q = (Cerca.Text ?? "").Trim();
        // An empty or blank search shows every row; otherwise the match is a case-insensitive
        // substring of Nome in the current culture.
        var viste = _tutte.Where(r => q.Length == 0
                                   || r.Nome.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0);
        var elenco = viste.ToList();
        // Quel che è stato scelto con il file a mano resta in cima, anche filtrando.
        if (_aMano != null) elenco.Insert(0, new Riga { Programma = _aMano });
        Elenco.ItemsSource = elenco;
    }

    private void Cerca_TextChanged(object sender, TextChangedEventArgs e) => Filtra();

    private void Elenco_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => BottoneIndica.IsEnabled = Elenco.SelectedItem is Riga;

    private void FileAMano_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var f = new OpenFileDialog
            {
                Title  = Loc.T("Il file del programma che fa le copie", "The file of the program that makes the copies"),
                Filter = Loc.T("Programmi (*.exe)|*.exe", "Programs (*.exe)|*.exe"),
            };
            // The dialog's wait is wrapped so the interface knows it is waiting on the person;
            // cancelling returns without touching the list.
            using (AttivitaInterfaccia.AspettaLaPersona("la scelta del programma di backup"))
                if (f.ShowDialog(this) != true) return;

            // Dalla versione indicata nel file esce il nome più pulito;
            // se non c'è, resta il nome del file, che è la seconda scelta migliore.
            var versione = System.Diagnostics.FileVersionInfo.GetVersionInfo(f.FileName);
            // Example: a file with an empty ProductName, such as "copia.exe", gets the name
            // "copia".
            var nome     = !string.IsNullOrWhiteSpace(versione.ProductName)
                ? versione.ProductName!.Trim()
                : Path.GetFileNameWithoutExtension(f.FileName).Trim();

            _aMano = new ProgrammaIndicato
            {
                Tipo        = "eseguibile",
                Nome        = nome,
                Riferimento = f.FileName,
            };
            // Clearing the search makes Cerca_TextChanged call Filtra as well; the explicit call
            // afterwards makes sure the list is rebuilt even if the text was already empty.
            Cerca.Text = "";
            Filtra();
            // Index 0 is the hand-picked row, because Filtra always puts it first.
            Elenco.SelectedIndex = 0;
        }
        catch (Exception ex) { Log.Warn("copie", $"scelta del file: {ex.Message}"); }
    }

    private void Sfoglia_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var f = new OpenFolderDialog
            {
                Title = Loc.T("La cartella dove il programma salva le copie", "The folder where the program saves the copies"),
            };
            using (AttivitaInterfaccia.AspettaLaPersona("la scelta della cartella delle copie"))
                if (f.ShowDialog(this) == true) Cartella.Text = f.FolderName;
        }
        catch (Exception ex) { Log.Warn("copie", $"scelta della cartella: {ex.Message}"); }
    }

    private void Indica_Click(object sender, RoutedEventArgs e)
    {
        if (Elenco.SelectedItem is not Riga r) return;
        // A new object is built so the folder typed in the box joins the chosen program without
        // changing the listed entry; a blank folder is saved as "".
        Scelto = new ProgrammaIndicato
        {
            Tipo        = r.Programma.Tipo,
            Nome        = r.Programma.Nome,
            Riferimento = r.Programma.Riferimento,
            Cartella    = (Cartella.Text ?? "").Trim(),
        };
        DialogResult = true;
    }

    private void Annulla_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnTrascina(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button is no longer pressed; the
        // exception is ignored on purpose.
        try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Mostra la finestra e indica il programma se viene scelto. true: era stato indicato.</summary>
    public static bool Scegli(Window proprietario)
    {
        var dlg = new ProgrammaDiBackupWindow { Owner = proprietario };
        // A dialog confirmed without a Scelto counts as cancelled, and nothing is recorded.
        if (dlg.ShowDialog() != true || dlg.Scelto == null)
            return false;

        // The choice is stored together with the current local time.
        BackupIndicato.Indica(dlg.Scelto, DateTime.Now);
        Toast.Show(Loc.T("Programma di backup indicato: {0}. Vale come backup finché risulta attivo; si toglie dalla pagina Backup.",
                         "Backup program set: {0}. It counts as a backup as long as it shows as active; you can remove it from the Backup page.",
                         dlg.Scelto.Nome),
                   ToastKind.Success);
        return true;
    }

    /// <summary>Una riga dell'elenco: il programma e come si legge su di lui.</summary>
    public sealed class Riga
    {
        public ProgrammaIndicato Programma { get; init; } = new();
        public string Nome => Programma.Nome;
        public string Tipo => BackupIndicato.NomeDelTipo(Programma.Tipo);

        public override string ToString() => $"{Nome}, {Tipo}";
    }
}
