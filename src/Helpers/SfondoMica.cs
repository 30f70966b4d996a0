using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using BraleTra.Services;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Sfondo Mica di Windows 11 (DWM) per le finestre WPF di BraleTra.
    ///
    /// Due cose insieme, entrambe obbligatorie per vedere il Mica e
    /// nessuna delle due basta da sola:
    ///   1. il sistema disegna il drappo: DWMWA_SYSTEMBACKDROP_TYPE + la cornice scura;
    ///   2. il cliente WPF smette di disegnare sopra: clientArea trasparente E
    ///      la cornice di vetro DWM estesa in tutto il client (GlassFrameThickness -1).
    ///
    /// Non si applica se:
    ///   - il contrasto elevato di Windows è acceso;
    ///   - "Effetti di trasparenza" di Windows è spento nelle impostazioni (Personalizza → Colori);
    ///   - il tema non è scuro.
    /// In quei casi si aggiorna comunque il velo sopra al fondo (AggiornaVeli).
    ///
    /// Su versioni di Windows precedenti o quando DWM rifiuta ricade
    /// nello sfondo pieno.
    /// </summary>
    public static class SfondoMica
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_SYSTEMBACKDROP_TYPE     = 38;
        // DWM_SYSTEMBACKDROP_TYPE
        private const int DWMSBT_MAINWINDOW = 2; // Mica
        private const int DWMSBT_TABBEDWINDOW = 4; // Mica Alt
        /// <summary>
        /// The value equals DWMSBT_TABBEDWINDOW; TipoScelto does not read it.
        /// </summary>
        private const int TipoDiSerie = 4;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attributo, ref int valore, int dimensione);

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margini);

        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int Sinistra, Destra, Sopra, Sotto;
        }

        // Mica Alt per tutte le finestre.
        private static int TipoScelto => DWMSBT_TABBEDWINDOW;
        public static bool Acceso { get; private set; }

        // Finestre su cui il Mica è stato applicato davvero.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, object> ConMica =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Window, object>();

        /// <summary>Solo per i collaudi.</summary>
        internal static void SpegniPerTest() => Acceso = false;

        /// <summary>Il tipo di drappo si sceglie da Windows 11 22H2 (build 22621+).</summary>
        public static bool Disponibile
        {
            get
            {
                // Build 22621 is the first that accepts DWMWA_SYSTEMBACKDROP_TYPE; older builds
                // return false without calling DWM.
                try { return Environment.OSVersion.Version >= new Version(10, 0, 22621); }
                catch { return false; }
            }
        }

        /// <summary>Il Mica si usa solo col tema scuro, con la trasparenza
        /// di Windows accesa e senza contrasto elevato.</summary>
        internal static bool DeveUsareIlMica(bool scuro, bool trasparenzaWindows, bool contrastoAcceso)
            => scuro && trasparenzaWindows && !contrastoAcceso;

        /// <summary>Effetti di trasparenza di Windows (Personalizza → Colori).
        /// Vero se la chiave manca, non è un numero o non vale 0.</summary>
        internal static bool TrasparenzaDiWindows
        {
            get
            {
                try
                {
                    var valore = Microsoft.Win32.Registry.GetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                        "EnableTransparency", 1);
                    // The default of 1 and any non-integer value both count as transparency
                    // enabled; only an explicit 0 turns it off.
                    return !(valore is int v) || v != 0;
                }
                catch { return true; }
            }
        }

        /// <summary>Applica il Mica alla finestra, con cornice scura coerente
        /// col tema scelto. Ritorna vero se il Mica è attivo davvero: altrimenti
        /// resta lo sfondo pieno, e cioè con (1) Windows non adatto,
        /// (2) contrasto elevato, (3) trasparenza di Windows spenta o tema
        /// chiaro, (4) finestra senza handle, (5) rifiuto di DWM.</summary>
        public static bool Applica(Window finestra, bool scuro)
        {
            if (finestra == null || !Disponibile) return false;

            // Contrasto elevato di Windows: niente Mica, solo i veli.
            if (ContrastoDiWindows.Acceso)
            {
                AggiornaVeli(scuro);
                return false;
            }

            bool trasparenza = TrasparenzaDiWindows;
            // Contrast is passed as false because it was already handled above.
            if (!DeveUsareIlMica(scuro, trasparenza, false))
            {
                // Il Mica non deve partire: se era acceso si spegne e si
                // torna allo sfondo pieno.
                SpegniMica(finestra);
                // SpegniMica runs first so that AggiornaVeli sees Acceso already false.
                AggiornaVeli(scuro);
                return false;
            }

            IntPtr hwnd;
            try { hwnd = new System.Windows.Interop.WindowInteropHelper(finestra).Handle; }
            catch { return false; } // non ancora presentata
            // Before the window is shown the handle is zero and nothing is changed; the call has
            // to be repeated once the window exists.
            if (hwnd == IntPtr.Zero) return false; // handle non pronto

            try
            {
                int scuroFlag = scuro ? 1 : 0;
                // The dark-mode result is ignored; only a refusal of the backdrop type counts as
                // failure.
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref scuroFlag, sizeof(int));

                int tipoBackdrop = TipoScelto;
                if (DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref tipoBackdrop, sizeof(int)) != 0)
                    return false; // DWM ha rifiutato

                // La cornice DWM deve coprire l'intera client area: con un
                // WindowChrome si passa dalla sua proprietà, altrimenti
                // direttamente da DwmExtendFrameIntoClientArea.
                var chrome = System.Windows.Shell.WindowChrome.GetWindowChrome(finestra);
                if (chrome != null)
                {
                    // A thickness of -1 extends the glass over the whole client area, the same as
                    // -1 margins below.
                    chrome.GlassFrameThickness = new Thickness(-1);
                }
                else
                {
                    var margini = new MARGINS { Sinistra = -1, Destra = -1, Sopra = -1, Sotto = -1 };
                    DwmExtendFrameIntoClientArea(hwnd, ref margini);
                }

                // Il cliente resta trasparente solo in Mica; SpegniMica
                // rimette lo sfondo pieno.
                var sorgente = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
                if (sorgente != null)
                {
                    if (sorgente.CompositionTarget != null)
                        sorgente.CompositionTarget.BackgroundColor = Colors.Transparent;
                }
                finestra.Background = Brushes.Transparent;

                // Set only after every step succeeded, so SpegniMica can later undo it.
                Acceso = true;
                ConMica.Remove(finestra);
                ConMica.Add(finestra, new object());
                AggiornaVeli(scuro);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Riporta la finestra allo sfondo pieno e spegne il drappo,
        /// solo se il Mica era acceso.</summary>
        private static void SpegniMica(Window finestra)
        {
            if (!ConMica.TryGetValue(finestra, out _)) return;
            // Cleared before the DWM calls, so a failure partway still leaves the flag off.
            ConMica.Remove(finestra);
            Acceso = false;
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(finestra).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    // Value 1 selects no system backdrop.
                    int off = 1;
                    DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref off, sizeof(int)); // spegne il drappo
                    var chrome = System.Windows.Shell.WindowChrome.GetWindowChrome(finestra);
                    if (chrome != null)
                        chrome.GlassFrameThickness = new Thickness(0); // restituisce la cornice DWM all'applicazione
                    var sorgente = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
                    if (sorgente?.CompositionTarget != null)
                        sorgente.CompositionTarget.BackgroundColor =
                            finestra.TryFindResource("AppBg") is SolidColorBrush ab
                                ? ab.Color : Colors.White;
                }
            }
            catch { }
            finestra.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        }

        /// <summary>Scrive nelle risorse dell'app il velo sopra al fondo
        /// (AppCanvasVelo e AppTitleBarGrad): col Mica il colore del fondo
        /// con l'opacità di VeloAlfa, col contrasto elevato il colore di
        /// finestra di Windows pieno.</summary>
        public static void AggiornaVeli(bool scuro)
        {
            // Fuori dal Mica e senza il contrasto niente da scrivere.
            if (!(Acceso || ContrastoDiWindows.Acceso) || Application.Current == null) return;
            try
            {
                // Il colore del fondo dalla palette attiva.
                Color bianco = LeggiColore("AppCanvas", scuro
                    ? Color.FromRgb(0x16, 0x16, 0x18)
                    : Color.FromRgb(0xF0, 0xF0, 0xF0));

                // Col contrasto elevato il velo è pieno, del colore di Windows.
                byte velo = VeloAlfa(scuro);
                // In high contrast the system window color fully covers the area, whatever the
                // theme.
                if (ContrastoDiWindows.Acceso) { bianco = SystemColors.WindowColor; velo = 255; }

                var velato = new SolidColorBrush(Color.FromArgb(velo, bianco.R, bianco.G, bianco.B));
                velato.Freeze();
                Application.Current.Resources["AppCanvasVelo"] = velato;
                // Both keys get the same frozen brush.
                Application.Current.Resources["AppTitleBarGrad"] = velato;
            }
            catch { }
        }

        /// <summary>Opacità del velo: in scuro trasparente del tutto (il
        /// drappo si vede), in chiaro piena.</summary>
        private static byte VeloAlfa(bool scuro) => scuro ? (byte)0x00 : (byte)0xFF;

        private static Color LeggiColore(string chiave, Color ripiego)
        {
            try
            {
                // Only merged dictionaries are searched; a key defined directly in
                // Application.Resources is not found here.
                foreach (ResourceDictionary dizionario in Application.Current.Resources.MergedDictionaries)
                    if (dizionario.Contains(chiave) && dizionario[chiave] is SolidColorBrush pennello)
                        return pennello.Color;
            }
            catch { }
            return ripiego;
        }
    }
}
