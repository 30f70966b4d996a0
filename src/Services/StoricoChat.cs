using System.Collections.ObjectModel;
using BraleTra.ViewModels;

namespace BraleTra.Services;

/// <summary>La conversazione per tab, dentro un solo ViewModel.
///
/// Il problema che risolve: il VM è uno solo, la finestra ne costruisce uno solo,
/// e le righe nascevano da un'intestazione ricavata esattamente come quella del
/// messaggio di partenza — cioè per come si arriva. Così una chat aperta da
/// "Riparare errori" partiva con «Apri Riparare il tuo PC»: il collante non
/// sapeva che punto della guida c'era dietro.
///
/// Ora chi apre il tab dice il suo titolo e, se non ha ancora detto nulla, il
/// messaggio capisce; il resto era già per tab.</summary>
public sealed class StoricoChat
{
	/// <summary>Qui i messaggi della chat ancora senza nulla scritto: il coach
	/// capisce che è un inizio e lo dice, contestualizzando sulla scheda.</summary>
	public bool DaSalutare => Righe.Count == 0;

	/// <summary>
	/// Each tab has its own instance. An empty list means nothing has been exchanged yet, and
	/// DaSalutare follows it.
	/// </summary>
	public ObservableCollection<RigaConversazione> Righe { get; } = new();

	/// <summary>Vero se l'unico messaggio che il tab ha scambiato è il saluto di
	/// partenza. Quello inviato dalla schermata è l'ordine riservato della finestra,
	/// non un turno della chat: non resta, non è la domanda più recente e non
	/// entra nelle istruzioni.</summary>
	public bool SoloIlSaluto { get; set; } = true;
}
