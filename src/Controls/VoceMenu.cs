/*
 * A dropdown menu entry built on PulsanteDiScelta that adds only dependency properties, with no
 * behaviour of its own. These properties cover an icon symbol or a template, a label, a subtitle
 * with two state flags, a badge kind and text, and a narrow flag. How they appear depends on the
 * style that binds to them.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace BraleTra.Controls;

// Una voce del menù a tendina.
public class VoceMenu : PulsanteDiScelta
{
    /// <summary>
    /// Defaults to SymbolRegular.Empty, so an entry with no symbol set still holds a valid enum
    /// value.
    /// </summary>
    public static readonly DependencyProperty SimboloProperty =
        DependencyProperty.Register(nameof(Simbolo), typeof(SymbolRegular), typeof(VoceMenu), new PropertyMetadata(SymbolRegular.Empty));

    /// <summary>
    /// Null by default. It holds a ControlTemplate that the entry's style can use alongside
    /// Simbolo.
    /// </summary>
    public static readonly DependencyProperty DisegnoProperty =
        DependencyProperty.Register(nameof(Disegno), typeof(ControlTemplate), typeof(VoceMenu), new PropertyMetadata((ControlTemplate?)null));

    public static readonly DependencyProperty EtichettaProperty =
        DependencyProperty.Register(nameof(Etichetta), typeof(string), typeof(VoceMenu), new PropertyMetadata(""));

    public static readonly DependencyProperty SottoProperty =
        DependencyProperty.Register(nameof(Sotto), typeof(string), typeof(VoceMenu), new PropertyMetadata(""));

    /// <summary>
    /// SottoDaGuardare and SottoDaSistemare are independent: nothing here stops both being true at
    /// once.
    /// </summary>
    public static readonly DependencyProperty SottoDaGuardareProperty =
        DependencyProperty.Register(nameof(SottoDaGuardare), typeof(bool), typeof(VoceMenu), new PropertyMetadata(false));

    public static readonly DependencyProperty SottoDaSistemareProperty =
        DependencyProperty.Register(nameof(SottoDaSistemare), typeof(bool), typeof(VoceMenu), new PropertyMetadata(false));

    /// <summary>
    /// Badge kind and text both default to "", so bindings see an empty string, not null, until a
    /// value is set.
    /// </summary>
    public static readonly DependencyProperty BadgeTipoProperty =
        DependencyProperty.Register(nameof(BadgeTipo), typeof(string), typeof(VoceMenu), new PropertyMetadata(""));

    public static readonly DependencyProperty BadgeTestoProperty =
        DependencyProperty.Register(nameof(BadgeTesto), typeof(string), typeof(VoceMenu), new PropertyMetadata(""));

    /// <summary>
    /// Registered with VoceMenu as owner, so it is a different property from
    /// TitoloGruppoMenu.Stretto, despite the shared name. Setting one does not affect the other.
    /// </summary>
    public static readonly DependencyProperty StrettoProperty =
        DependencyProperty.Register(nameof(Stretto), typeof(bool), typeof(VoceMenu), new PropertyMetadata(false));

    public SymbolRegular Simbolo
    {
        get => (SymbolRegular)GetValue(SimboloProperty);
        set => SetValue(SimboloProperty, value);
    }

    public ControlTemplate? Disegno
    {
        get => (ControlTemplate?)GetValue(DisegnoProperty);
        set => SetValue(DisegnoProperty, value);
    }

    public string Etichetta
    {
        get => (string)GetValue(EtichettaProperty);
        set => SetValue(EtichettaProperty, value);
    }

    public string Sotto
    {
        get => (string)GetValue(SottoProperty);
        set => SetValue(SottoProperty, value);
    }

    public bool SottoDaGuardare
    {
        get => (bool)GetValue(SottoDaGuardareProperty);
        set => SetValue(SottoDaGuardareProperty, value);
    }

    public bool SottoDaSistemare
    {
        get => (bool)GetValue(SottoDaSistemareProperty);
        set => SetValue(SottoDaSistemareProperty, value);
    }

    public string BadgeTipo
    {
        get => (string)GetValue(BadgeTipoProperty);
        set => SetValue(BadgeTipoProperty, value);
    }

    public string BadgeTesto
    {
        get => (string)GetValue(BadgeTestoProperty);
        set => SetValue(BadgeTestoProperty, value);
    }

    public bool Stretto
    {
        get => (bool)GetValue(StrettoProperty);
        set => SetValue(StrettoProperty, value);
    }
}
