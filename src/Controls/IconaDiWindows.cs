using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BraleTra.Helpers;

namespace BraleTra.Controls;

public sealed class IconaDiWindows : Image
{
	public static readonly DependencyProperty PercorsoProperty =
		DependencyProperty.Register(nameof(Percorso), typeof(string), typeof(IconaDiWindows),
			new PropertyMetadata("", (o, _) => ((IconaDiWindows)o).Aggiorna()));

	public string Percorso
	{
		get => (string)GetValue(PercorsoProperty);
		set => SetValue(PercorsoProperty, value);
	}

	public static readonly DependencyProperty CartellaProperty =
		DependencyProperty.Register(nameof(Cartella), typeof(bool), typeof(IconaDiWindows),
			new PropertyMetadata(false, (o, _) => ((IconaDiWindows)o).Aggiorna()));

	public bool Cartella
	{
		get => (bool)GetValue(CartellaProperty);
		set => SetValue(CartellaProperty, value);
	}

	// Vero quando non c'è nessuna icona da mostrare, né quella vera né
	// il ripiego del tipo.
	private static readonly DependencyPropertyKey MancaKey =
		DependencyProperty.RegisterReadOnly(nameof(Manca), typeof(bool), typeof(IconaDiWindows),
			new PropertyMetadata(false));

	public static readonly DependencyProperty MancaProperty = MancaKey.DependencyProperty;

	public bool Manca => (bool)GetValue(MancaProperty);

	/// <summary>
	/// HighQuality scaling and pixel snapping keep small system icons from blurring when resized.
	/// </summary>
	public IconaDiWindows()
	{
		Stretch = System.Windows.Media.Stretch.Uniform;
		SnapsToDevicePixels = true;
		RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
		Loaded += (_, _) =>
		{
			// Se l'icona non è ancora stata caricata, la si carica quando
			// l'immagine compare.
			if (Source is null && !Manca) Aggiorna();
		};
	}

	/// <summary>
	/// No peer: the image is invisible to screen readers.
	/// </summary>
	protected override AutomationPeer OnCreateAutomationPeer() => null;

	private void Aggiorna()
	{
		var p = Percorso ?? "";
		// Un disco conta come cartella anche senza il flag Cartella.
		var cartella = Cartella || IconeDiWindows.EUnDisco(p);
		// Only folders and drives get a real icon. Files stay on the type fallback.
		var pronta = cartella ? IconeDiWindows.VeraSeCe(p) : null;
		// Se quella vera non è già pronta si mostra subito il ripiego del
		// tipo; quella vera arriva dopo.
		Source = pronta ?? IconeDiWindows.DelTipo(p, cartella);
		SetValue(MancaKey, Source is null);
		// It requests the real icon only for rooted drive paths, and only when it isn't already
		// cached.
		if (!cartella || !HaUnPercorsoVero(p) || IconeDiWindows.VeraSeCe(p) is not null) return;
		IconeDiWindows.Vera(p, icona =>
		{
			if (icona is null) return;
			// La richiesta può tornare quando la riga ha già un altro percorso.
			Dispatcher.BeginInvoke(() =>
			{
				// Case-insensitive like Windows paths, so a late icon for a previous path is
				// discarded.
				if (!string.Equals(Percorso, p, StringComparison.OrdinalIgnoreCase)) return;
				Source = icona;
				SetValue(MancaKey, false);
			});
		});
	}

	// Un percorso vero comincia con la lettera di un'unità seguita dai due punti.
	internal static bool HaUnPercorsoVero(string percorso) =>
		!string.IsNullOrWhiteSpace(percorso) && percorso.Length >= 2 && char.IsAsciiLetter(percorso[0]) && percorso[1] == ':';
}
