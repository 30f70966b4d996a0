// Movimento.cs — Decide se l'interfaccia si anima, rispettando le
// impostazioni di Windows, le sessioni remote e le macchine modeste.

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace BraleTra.Helpers;

public static class Movimento
{
    private static bool? _forzate;
    private static bool? _leggeroForzato;

    /// <summary>Moltiplicatore di velocità: 1 con le animazioni, 1000 senza.</summary>
    public static double Velocita => Attive ? 1.0 : 1000.0;

    /// <summary>Fattore di lentezza: 1 con le animazioni, 0.25 senza.</summary>
    public static double Lentezza => Attive ? 1.0 : 0.25;

    /// <summary>
    ///   Vero quando l'interfaccia si anima. Un valore forzato ha la precedenza.
    /// </summary>
    public static bool Attive => _forzate
        ?? CalcolaAttive(SessioneRemota.Attiva, SystemParameters.ClientAreaAnimation,
                         PresetEffettiVisivi(), Leggero);

    /// <summary>
    /// Mai in una sessione remota; altrimenti sì se Windows anima le finestre,
    /// oppure se il preset degli effetti visivi è 2 e il modo leggero è spento.
    /// </summary>
    internal static bool CalcolaAttive(
        bool remota, bool animazioniWindows, int? preset, bool leggero = false) =>
        !remota && (animazioniWindows
            || (preset == 2 && !leggero));

    /// <summary>
    /// Cached across calls; null means the value was absent, not an integer, or the registry read
    /// threw.
    /// </summary>
    private static int? _preset;
    private static bool _presetLetto;

    /// <summary>
    /// Il preset degli effetti visivi (VisualFXSetting) letto dal registro
    /// dell'utente, una volta finché non cambia ClientAreaAnimation.
    /// </summary>
    private static int? PresetEffettiVisivi()
    {
        // The registry is read once; the flag is reset only by a ClientAreaAnimation change in the
        // static constructor.
        if (_presetLetto) return _preset;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects");
            // Only a DWORD stored as int is accepted; a string or other type yields null, which
            // never equals 2.
            _preset = k?.GetValue("VisualFXSetting") is int v ? v : null;
        }
        catch { _preset = null; }
        _presetLetto = true;
        return _preset;
    }

    /// <summary>
    /// Modo leggero: sessione remota, nessuna accelerazione grafica o grafica
    /// modesta. Un valore forzato ha la precedenza.
    /// </summary>
    public static bool Leggero => _leggeroForzato
        ?? (SessioneRemota.Attiva || PrimoFotogramma.LivelloDiAccelerazione <= 0
            || GraficaModesta.Attiva);

    /// <summary>
    /// Fotogrammi degli indicatori: 20 nel modo leggero, altrimenti nessun limite.
    /// </summary>
    public static int? FotogrammiIndicatori =>
        Leggero ? 20 : (int?)null;

    internal static bool? LeggeroForzato
    {
        get => _leggeroForzato;
        set
        {
            _leggeroForzato = value;
            Avvisa();
        }
    }

    /// <summary>Rilegge lo stato e avvisa chi ascolta.</summary>
    public static void Ricontrolla() => Avvisa();

    internal static bool? Forzate
    {
        get => _forzate;
        set
        {
            _forzate = value;
            Avvisa();
        }
    }

    /// <summary>
    /// Il segnale per chi ascolta Attive e Leggero: senza, li leggerebbe una
    /// volta sola e resterebbe al valore di allora.
    /// </summary>
    public static StatoDelMovimento Stato { get; } = new();

    /// <summary>
    /// Handlers stay attached for the process lifetime; the static class is never unsubscribed.
    /// </summary>
    static Movimento()
    {
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
            {
                _presetLetto = false; // l'utente può aver scelto i suoi effetti
                Avvisa();
            }
        };
        // Il collegamento o lo scollegamento di una sessione arriva su un
        // altro thread: l'avviso passa dal Dispatcher dell'applicazione.
        try
        {
            // SystemEvents can throw when no message window can be created; in that case session
            // changes just go unnoticed.
            SystemEvents.SessionSwitch += (_, e) =>
            {
                // Lock and unlock reasons are ignored; only connecting or disconnecting a console
                // or remote session can change SessioneRemota.
                if (e.Reason is SessionSwitchReason.ConsoleConnect
                    or SessionSwitchReason.ConsoleDisconnect
                    or SessionSwitchReason.RemoteConnect
                    or SessionSwitchReason.RemoteDisconnect)
                    Application.Current?.Dispatcher.BeginInvoke((Action)Avvisa);
            };
        }
        catch { }
    }

    private static void Avvisa() => Stato.Avvisa();
}

/// <summary>Espone Attive e Leggero con notifica dei cambi.</summary>
public sealed class StatoDelMovimento : INotifyPropertyChanged
{
    public bool Attive => Movimento.Attive;

    public bool Leggero => Movimento.Leggero;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Both properties are raised every time, even when their value did not change, so listeners
    /// re-read both.
    /// </summary>
    internal void Avvisa()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Attive)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Leggero)));
    }
}
