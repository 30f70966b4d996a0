using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Wpf.Ui.Controls;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Views;

/// <summary>
/// Il piccoletto che compare dal vassoio. <b>Non chiede nulla</b>:
/// conosce il verde, il bianco o il rosso, e li legge subito, prima
/// ancora di aprire l'applicazione.
///
/// È una <b>finestra vera</b>, non un menù e non un riquadro:
/// - <b>non</b> ruba il posto, non oscura il desktop dietro;
/// - si chiude con Esc, o con un clic da un'altra parte;
/// - <b>il riquadro grande</b>, dove si può anche andare col Tab:
///   premendolo si apre lo stato del computer. Le frecce spostano
///   il fuoco da una voce all'altra.
/// </summary>
public partial class PannelloVassoio : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Le voci per il vassoio — <see cref="VassoioService"/> le cuce
    /// addosso. Il riquadro è la prima e la più grande, perché quella
    /// è la risposta: le altre sono per chi sa già cosa vuole.
    /// </summary>
    public sealed class Azioni
    {
        public Action? ApriApp, ApriStato, AvviaPercorso, Controlla, EseguiBackup, LiberaSpazio;
        /// <summary>
        /// Il testo del pulsante della prima cosa da fare. Vuoto quando
        /// non c'è cosa da fare, così il pulsante non si vede.
        /// </summary>
        public Func<string>? TestoInizia;
        /// <summary>Come sta, per dirlo sulla voce del backup del vassoio.</summary>
        public Func<StatoDelBackup?>? Backup;
        /// <summary>Se <em>BraleTra</em> si accende con Windows.</summary>
        public Func<bool>? AvvioAcceso;
        /// <summary>Acceso o spento dal vassoio, senza i quattro passi.</summary>
        public Action<bool>? CambiaAvvio;
        public Action? Esci;
    }

    /// <summary>
    /// "Mettilo sempre davanti": senza, Windows può lasciare la finestra
    /// sotto le altre anche se <c>Topmost</c> dice il contrario.
    /// </summary>
    private static readonly IntPtr SempreSopra = new(-1);
    /// <summary>
    /// SWP_NOSIZE and SWP_SHOWWINDOW flags for SetWindowPos.
    /// </summary>
    private const uint SenzaMisura = 0x0001, Mostra = 0x0040;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after,
        int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Il piccoletto cambia mentre è aperto: a ogni <see cref="Aggiorna"/>
    /// tutte le voci si rileggono.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// La versione che gira.
    /// </summary>
    public string Versione { get; private set; } = "";

    public string PunteggioTesto { get; private set; } = "";
    public string Giudizio { get; private set; } = "";
    public string PastigliaConto { get; private set; } = "";
    public string LivelloConto { get; private set; } = "sconosciuto";

    /// <summary>
    /// Il nome del riquadro: lo stato del computer, il punteggio quando
    /// c'è, il giudizio e la pastiglia del conto.
    /// </summary>
    public string NomeDelRiquadro { get; private set; } = "";

    /// <summary>
    /// Il nome della cosa da fare, per il pulsante del vassoio.
    /// Resta vuoto quando non c'è un punteggio, oppure quando la prima
    /// voce non ha nulla da fare, e allora il pulsante non si vede.
    /// </summary>
    public string TestoInizia { get; private set; } = "";

    /// <summary>
    /// Una riga per dire come sta l'ultimo backup, e il semaforino che
    /// lo dice al colpo d'occhio.
    /// </summary>
    public string RigaBackup { get; private set; } = "";
    public Brush PuntoBackup { get; private set; } = Brushes.Transparent;

    /// Come sta l'avvio con Windows, per la voce del vassoio.
    public string NomeAvvio { get; private set; } = "";
    public SymbolRegular IconaAvvio { get; private set; }
    private bool _avvioAcceso;

    private readonly Azioni _azioni;
    private bool _chiuso;

    public PannelloVassoio(Azioni azioni)
    {
        // A null set of actions gives an empty one, so every Invoke below finds null delegates and
        // does nothing.
        _azioni = azioni ?? new Azioni();

        InitializeComponent();
        DataContext = this;
        Aggiorna();

        // Esc chiude, e le frecce spostano il fuoco da una voce
        // all'altra, come in un menù.
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);
        // PreviewKeyDown sees the keys before the focused button does, so arrows move between
        // items instead of being taken by the control.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Chiudi(); }
            else if (e.Key == Key.Down) { e.Handled = true; Sposta(FocusNavigationDirection.Next); }
            else if (e.Key == Key.Up) { e.Handled = true; Sposta(FocusNavigationDirection.Previous); }
        };

        // Come un vero menù di Windows: basta un clic da un'altra parte
        // perché si chiuda.
        Deactivated += (_, _) => Chiudi();
    }

    /// <summary>
    /// Le frecce sulle voci, come su ogni menù di Windows.
    /// </summary>
    private void Sposta(FocusNavigationDirection verso)
    {
        // Se il fuoco non è dentro il piccoletto, si entra dalla prima voce.
        if (Keyboard.FocusedElement is UIElement nel && IsAncestorOf(nel))
        {
            // Cycle navigation makes Down on the last item wrap to the first.
            nel.MoveFocus(new TraversalRequest(verso));
            return;
        }
        // Focus outside the window: start from its first focusable item.
        MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    /// <summary>
    /// Se c'è un punteggio da mostrare (la regola di
    /// <see cref="SaluteCorrente"/>).
    /// </summary>
    public bool CeUnPunteggio { get; private set; }
    public int Punteggio { get; private set; }

    /// <summary>
    /// È un pulsante solo se c'è qualcosa da fare.
    /// </summary>
    public bool MostraInizia => TestoInizia.Length > 0;

    public void Aggiorna()
    {
        Versione = AppUpdateService.CurrentVersionText;

        CeUnPunteggio = SaluteCorrente.CeUnPunteggio;
        Punteggio = CeUnPunteggio ? SaluteCorrente.Punteggio : 0;
        PunteggioTesto = CeUnPunteggio ? Punteggio.ToString() : "-";
        Giudizio = CeUnPunteggio ? SaluteCorrente.Giudizio : Loc.T("Non ancora misurato", "Not measured yet");
        var (pastiglie, livello, _) = SaluteCorrente.PastigliaDelConto();
        PastigliaConto = pastiglie;
        LivelloConto = livello;

        // Il nome del riquadro si ridà da capo a ogni misura: il vassoio
        // può restare aperto mentre il punteggio cambia.
        NomeDelRiquadro = Loc.T("Stato del computer", "Computer status") + ": "
            + (CeUnPunteggio ? Punteggio.ToString() + "/100, " : "")
            + Giudizio
            + (pastiglie.Length > 0 ? ", " + pastiglie : "");
        // With no score there is nothing to start, so the text stays empty and MostraInizia hides
        // the button even if the callback would return text.
        TestoInizia = CeUnPunteggio ? (_azioni.TestoInizia?.Invoke() ?? "") : "";

        StatoDelBackup? b = null;
        // A failing backup callback leaves b null, which shows "not read" and a neutral dot
        // instead of breaking the whole refresh.
        try { b = _azioni.Backup?.Invoke(); } catch { }
        (RigaBackup, string puntoKey) = TestiDelBackup(b);
        // The dot colour comes from a resource key; if the key is missing or there is no
        // Application, it falls back to gray.
        Brush? punto = System.Windows.Application.Current?.TryFindResource(puntoKey) as Brush;
        PuntoBackup = punto ?? Brushes.Gray;

        try { _avvioAcceso = _azioni.AvvioAcceso?.Invoke() ?? false; }
        catch { _avvioAcceso = false; }
        IconaAvvio = _avvioAcceso ? SymbolRegular.CheckmarkCircle24 : SymbolRegular.Empty;
        NomeAvvio = Loc.T("Avvia con Windows", "Start with Windows") + ": "
            + (_avvioAcceso ? Loc.T("acceso", "on") : Loc.T("spento", "off"));

        // An empty property name tells WPF that every property changed, so one notification
        // rereads all the bindings.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    internal static (string Riga, string PuntoKey) TestiDelBackup(StatoDelBackup? b)
    {
        string riga = b is null ? Loc.T("Ultimo backup: non letto", "Last backup: not read")
            : b.ProtettoAltrove ? Loc.T("Dati protetti da {0}", "Data protected by {0}", b.ProtettoDa)
            : b.SoloImmagine ? b.Immagine.FraseBreve() + " · " + Loc.T("nessun backup dei file", "no file backup")
            : b.MaiFatto   ? Loc.T("Ultimo backup: mai fatto", "Last backup: never done")
            : Loc.T("Ultimo backup: ", "Last backup: ") + b.TestoBreve;
        // Se il quadro della salute ha già una voce sul backup, il
        // semaforino dice lo stesso colore; se quella voce è nascosta,
        // resta neutro.
        var tolto = SaluteCorrente.Cose?.FirstOrDefault(c => c.Fonte == "backup");
        bool staccata = SaluteCorrente.Nascoste.Any(c => c.Fonte == "backup");
        // A visible backup entry in the health panel wins over the backup's own state, so the dot
        // and the panel never disagree; a hidden entry forces neutral.
        string key = tolto is not null ? (tolto.DaSistemare ? "SistemaPunto" : "GuardaPunto")
                   : staccata ? "NdPunto"
                   : b is null ? "NdPunto"
                   : b.ProtettoAltrove ? "OkPunto"
                   : b.MaiFatto ? "GuardaPunto"
                   : b.Esito == "fail" ? "SistemaPunto"
                   : "OkPunto";
        return (riga, key);
    }

    private void Esegui(Action? a)
    {
        // Prima si chiude: le finestre che si aprono dopo (rapporto,
        // istruzione) non devono trovarsi il piccoletto in mezzo.
        Chiudi();
        // An exception from an action is only logged: the popup is already closed and the tray
        // keeps working.
        try { a?.Invoke(); } catch (Exception ex) { Log.Warn("tray", "voce del menu: " + ex.Message); }
    }

    private void Stato_Click(object sender, RoutedEventArgs e) => Esegui(_azioni.ApriStato);
    private void Inizia_Click(object sender, RoutedEventArgs e) => Esegui(_azioni.AvviaPercorso);
    private void Apri_Click(object sender, RoutedEventArgs e) => Esegui(_azioni.ApriApp);
    private void Controlla_Click(object sender, RoutedEventArgs e) => Esegui(_azioni.Controlla);
    private void Backup_Click(object sender, RoutedEventArgs e) => Esegui(_azioni.EseguiBackup);
    private void Spazio_Click(object sender, RoutedEventArgs e) => Esegui(_azioni.LiberaSpazio);
    private void Esci_Click(object sender, RoutedEventArgs e) => Esegui(_azioni.Esci);

    private void Avvio_Click(object sender, RoutedEventArgs e)
    {
        // The new value is read before Esegui closes the window, from the state shown at the last
        // Aggiorna.
        bool nuovo = !_avvioAcceso;
        Esegui(() => _azioni.CambiaAvvio?.Invoke(nuovo));
    }

    private void Chiudi()
    {
        // Deactivated also fires while Close is running and after an action opens another window;
        // the flag makes the second call do nothing.
        if (_chiuso) return;
        _chiuso = true;
        try { Close(); } catch { }
    }

    /// <summary>
    /// Lo mette dove il clic è stato fatto, e dove ci sta per intero.
    /// </summary>
    public void ApriVicinoA(System.Drawing.Point cursore)
    {
        // Prima apparire fuori dallo schermo e misurarsi: solo così si
        // conosce davvero l'altezza che avrà — il contenuto si allarga
        // col testo (in inglese è più lungo).
        Left = -20000;
        Top = -20000;
        Show();
        // UpdateLayout forces the measure pass now, so ActualWidth and ActualHeight are real
        // before they are used below.
        UpdateLayout();

        var h = new WindowInteropHelper(this).Handle;

        // Si misura nei pixel <em>fisici</em> del monitor dove sta il
        // cursore, con la sua scala.
        var schermo = Schermi.DelPunto(cursore.X, cursore.Y);
        // ActualWidth and ActualHeight are device-independent units; multiplying by the monitor's
        // scale gives physical pixels, e.g. 320 at scale 1.5 gives 480. Ceiling avoids cutting off
        // a pixel.
        int w = (int)Math.Ceiling(ActualWidth * schermo.Scala);
        int ht = (int)Math.Ceiling(ActualHeight * schermo.Scala);
        var lavoro = schermo.LavoroPx;
        var area = new System.Drawing.Rectangle((int)lavoro.X, (int)lavoro.Y, (int)lavoro.Width, (int)lavoro.Height);
        var (x, y) = Posizione(cursore, area, w, ht);

        // SenzaMisura keeps the size WPF already set, so only the position and z-order change; the
        // second call adds Mostra to show the window once it is in its final place.
        SetWindowPos(h, SempreSopra, x, y, 0, 0, SenzaMisura);
        SetWindowPos(h, SempreSopra, x, y, 0, 0, SenzaMisura | Mostra);

        try
        {
            // Senza questi due, la finestra può restare dietro quella
            // di prima, anche se dice Topmost=true.
            Activate();
            SetForegroundWindow(h);
        }
        catch { }

        // Il fuoco sul riquadro, e non sul primo pulsante che capita:
        // è quello grande, e le frecce partono da lì.
        try { Riquadro.Focus(); } catch { }
    }

    /// <summary>
    /// Accanto al cursore, di solito sopra, e sempre dentro l'area di
    /// lavoro: se il cursore è su un bordo, il piccoletto si appoggia
    /// a quel bordo.
    /// </summary>
    internal static (int X, int Y) Posizione(System.Drawing.Point c, System.Drawing.Rectangle area, int w, int h)
    {
        static int Fra(int a, int min, int max) => Math.Max(min, Math.Min(a, max));

        // Centred on the cursor horizontally; e.g. cursor X 1000 with width 300 starts at 850.
        int x = c.X - w / 2;
        // Cursor at or past the bottom edge (taskbar at the bottom) sits flush on the work area's
        // bottom; at or above the top it hangs from the top; otherwise the bottom of the popup
        // touches the cursor.
        int sopra = c.Y >= area.Bottom ? area.Bottom - h
            : c.Y <= area.Top ? area.Top : c.Y - h;
        int y = sopra;
        if (c.X >= area.Right) x = area.Right - w;
        else if (c.X <= area.Left) x = area.Left;

        // The final clamp keeps the whole popup inside the work area even after the edge rules;
        // e.g. area 0..1920, w 300, x 1800 becomes 1620. If w is wider than the area, Math.Max
        // wins and x becomes area.Left.
        return (Fra(x, area.Left, area.Right - w), Fra(y, area.Top, area.Bottom - h));
    }
}
