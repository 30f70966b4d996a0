using System.Collections.Generic;
using System.Windows.Automation.Peers;
using Wpf.Ui.Controls;

namespace BraleTra.Controls;

/// <summary>
/// Icona decorativa: il suo peer di automazione non si espone né come
/// controllo né come contenuto e non mostra figli, così l'assistente
/// vocale legge solo l'etichetta della riga accanto.
/// </summary>
public class Icona : SymbolIcon
{
	protected override AutomationPeer OnCreateAutomationPeer() => new PeerDecorativo(this);

	private sealed class PeerDecorativo(Icona owner) : FrameworkElementAutomationPeer(owner)
	{
		/// <summary>
		/// Null children hide the inner glyph from the automation tree too.
		/// </summary>
		protected override List<AutomationPeer> GetChildrenCore() => null;
		protected override bool IsControlElementCore() => false;
		protected override bool IsContentElementCore() => false;
		protected override string GetClassNameCore() => "Icona";
	}
}
