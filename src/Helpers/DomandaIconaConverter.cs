/*
 * Picks an icon for a shortcut question's text in a WPF binding. Convert lowercases the value and
 * walks the static keyword table in its declared order, returning the icon of the first keyword
 * found as a substring, or a generic help icon when none matches. ParoleChiave exposes the same
 * keywords in the same order, read from that one table. Conversion is one-way, and ConvertBack
 * throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Sceglie l'icona di una domanda-scorciatoia cercando nel testo, portato in
/// minuscolo, una delle PAROLE CHIAVE della mappa: vince la prima che combacia,
/// nell'ordine in cui sono scritte. Se niente combacia resta l'icona normale.
/// </summary>
public sealed class DomandaIconaConverter : IValueConverter
{
    /// <summary>
    /// Le parole chiave della mappa, nello stesso ordine.
    /// </summary>
    internal static string[] ParoleChiave()
    {
        // The array gets one slot per table entry, so index i here pairs with Mappa[i].
        var parole = new string[Mappa.Length];
        for (int i = 0; i < Mappa.Length; i++) parole[i] = Mappa[i].Parola;
        return parole;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value becomes the empty string, which contains none of the
        // non-empty keywords, so it falls through to the default icon. Invariant lowercasing lets
        // text like "Wi-Fi" match the all-lowercase entry "wi-fi".
        string testo = (value as string ?? "").ToLowerInvariant();
        // Contains is an ordinal substring test, so stems match longer words: "aggiorn" covers
        // both "aggiornare" and "aggiornamento".
        foreach (var (parola, icona) in Mappa)
            if (testo.Contains(parola)) return icona;
        // This is reached only when no keyword in the table appears in the text.
        return SymbolRegular.ChatHelp24;
    }

    /// <summary>
    /// Icons cannot be mapped back to text, so the binding must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Earlier entries take priority over later ones, and several keywords share the same icon. For
    /// example, in "il pc è lento da quando ho aggiornato", "aggiorn" comes before "lent", so
    /// ArrowCircleDown24 wins. A new entry must therefore be placed with care, because one inserted
    /// above an existing keyword can take over questions that used to reach it.
    /// </summary>
    static readonly (string Parola, SymbolRegular Icona)[] Mappa =
    {
        ("internet", SymbolRegular.Wifi124),
        ("stampare", SymbolRegular.Print24), ("print", SymbolRegular.Print24),
        ("audio", SymbolRegular.Speaker224), ("sound", SymbolRegular.Speaker224),
        ("menu start", SymbolRegular.AppFolder24), ("start menu", SymbolRegular.AppFolder24),
        ("usb", SymbolRegular.Flash24), ("wi-fi", SymbolRegular.WifiSettings24),
        ("ricerca di windows", SymbolRegular.Search24), ("search", SymbolRegular.Search24),
        ("orologio", SymbolRegular.Clock24), ("clock", SymbolRegular.Clock24),
        ("bluetooth", SymbolRegular.Bluetooth24),
        ("microsoft store", SymbolRegular.Store24),
        ("schermata blu", SymbolRegular.ShieldError24), ("blue screen", SymbolRegular.ShieldError24),
        ("restore point", SymbolRegular.ShieldCheckmark24),
        ("uninstall", SymbolRegular.AppGeneric24), ("update", SymbolRegular.ArrowCircleDown24),
        ("protected", SymbolRegular.ShieldTask24),
        ("errors", SymbolRegular.WindowDevTools24),
        ("fail", SymbolRegular.DataTrending24),
        ("space", SymbolRegular.HardDrive24), ("cleanup", SymbolRegular.HardDrive24),
        ("memory", SymbolRegular.ChipMultiple24), ("parts are inside", SymbolRegular.ChipMultiple24),
        ("battery", SymbolRegular.Battery224),
        ("hot", SymbolRegular.PlugDisconnected24), ("power", SymbolRegular.PlugDisconnected24),
        ("start up", SymbolRegular.ClockAlarm24), ("starts with", SymbolRegular.ClockAlarm24),
        ("slow", SymbolRegular.ArrowTrending24), ("faster", SymbolRegular.ArrowTrending24),
        ("changed", SymbolRegular.History24), ("worse", SymbolRegular.History24),
        ("can you do", SymbolRegular.Info24), ("sai di questo", SymbolRegular.Info24),
        ("know about this", SymbolRegular.Info24),
        // "how is my pc doing": stato/salute → il cruscotto salute.
        ("pc doing", SymbolRegular.Gauge24), ("should i do", SymbolRegular.Gauge24),
        ("good shape", SymbolRegular.Gauge24),
        ("backup", SymbolRegular.CloudArrowUp24),
        ("ripristino", SymbolRegular.ShieldCheckmark24),
        // Le stesse scelte in italiano.
        ("disinstall", SymbolRegular.AppGeneric24),
        ("aggiorn", SymbolRegular.ArrowCircleDown24),
        ("protett", SymbolRegular.ShieldTask24),
        ("driver", SymbolRegular.WindowProhibited24),
        ("errori", SymbolRegular.WindowDevTools24),
        ("spazi", SymbolRegular.HardDrive24),
        ("occupa", SymbolRegular.HardDrive24),
        ("puliz", SymbolRegular.HardDrive24),
        ("liberare", SymbolRegular.HardDrive24),
        ("rompersi", SymbolRegular.DataTrending24),
        ("disco", SymbolRegular.DataTrending24),
        ("memoria", SymbolRegular.ChipMultiple24),
        ("component", SymbolRegular.ChipMultiple24),
        ("dentro", SymbolRegular.ChipMultiple24),
        ("batteri", SymbolRegular.Battery224),
        ("scalda", SymbolRegular.PlugDisconnected24),
        ("corrente", SymbolRegular.PlugDisconnected24),
        ("consum", SymbolRegular.PlugDisconnected24),
        ("accend", SymbolRegular.ClockAlarm24),
        ("parte insieme", SymbolRegular.ClockAlarm24),
        ("avvi", SymbolRegular.ClockAlarm24),
        ("lent", SymbolRegular.ArrowTrending24),
        ("veloc", SymbolRegular.ArrowTrending24),
        ("report", SymbolRegular.Calendar24),
        ("cambiat", SymbolRegular.History24),
        ("peggio", SymbolRegular.History24),
        ("prima", SymbolRegular.History24),
        ("sai fare", SymbolRegular.Info24),
        ("come sta", SymbolRegular.Gauge24),
        ("messo bene", SymbolRegular.Gauge24),
        ("dovrei fare", SymbolRegular.Gauge24),
        ("stato", SymbolRegular.Gauge24),
    };
}
