using System;
using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Cosa risulta all'Ora di Windows: lo scarto dal server, il servizio W32Time, il tipo di
/// sincronizzazione, il server, il fuso e i cambi d'ora recenti.
/// </summary>
public sealed class FattiOra
{
	/// <summary>Lo scarto dal server in secondi; null se non ne esce un numero.</summary>
	public double? ScartoSecondi { get; set; }

	/// <summary>
	/// Without a reading, the service is named but marked as not existing.
	/// </summary>
	public InfoServizio Servizio { get; set; } = new() { Nome = "W32Time", Esiste = false };

	/// <summary>Il tipo di sincronizzazione del servizio (NTP, NT5DS, AllSync…); "" se non si è
	/// potuto leggere.</summary>
	public string TipoSincronizzazione { get; set; } = "";

	public string ServerNtp { get; set; } = "";

	public string FusoOrario { get; set; } = "";

	/// <summary>Se il computer è di un'organizzazione (null se non si è potuto chiedere).</summary>
	public bool? PcGestito { get; set; } = false;

	public bool Letti { get; set; } = true;

	/// <summary>
	/// Il limite di correzione che il computer ha scritto, in secondi.
	/// Vale <c>null</c> se il computer non ne ha uno scritto.
	/// </summary>
	public long? LimiteCorrezioneSecondi { get; set; }

	/// <summary>I cambi d'ora recenti, con l'ora di prima e quella di dopo.</summary>
	public List<CambioOra> Cambi { get; set; }

	/// <summary>Se il fuso orario è impostato da solo.</summary>
	public bool FusoAutomatico { get; set; }

	/// <summary>
	/// Tells apart a service that couldn't be read from the Servizio default, which says it doesn't
	/// exist.
	/// </summary>
	public bool ServizioLetto { get; set; }
}

/// <summary>Un cambio d'ora fatto da Windows su un computer.</summary>
public sealed class CambioOra
{
	/// <summary>L'ora della sincronizzazione o del cambio.</summary>
	public DateTime Quando { get; set; }

	/// <summary>L'ora di sistema un attimo prima del cambio.</summary>
	public DateTime Prima { get; set; }

	/// <summary>L'ora di sistema un attimo dopo il cambio.</summary>
	public DateTime Dopo { get; set; }

	/// <summary>Se la voce segue subito un'accensione del computer.</summary>
	public bool DopoUnAccensione { get; set; }
}

public sealed class DiagnosiOra : DiagnosiGuaio
{
	public FattiOra Fatti { get; set; } = new();

	/// <summary>
	/// Domain-style sync types, or any computer not proven unmanaged, count as being in a domain.
	/// </summary>
	public bool InDominio => string.Equals(Fatti.TipoSincronizzazione, "NT5DS", System.StringComparison.OrdinalIgnoreCase)
		|| string.Equals(Fatti.TipoSincronizzazione, "AllSync", System.StringComparison.OrdinalIgnoreCase)
		|| Fatti.PcGestito != false;
}

/// <summary>
/// Quello che il dottore dell'ora legge e fa sul computer. "Fuso" restituisce zona e flag
/// automatico; i metodi con un corpo hanno un valore di ripiego.
/// </summary>
public interface IMondoOra
{
	/// <summary>Il tipo di sincronizzazione e il server da cui prende l'ora.</summary>
	(string Tipo, string Server) Sincronizzazione();

	/// <summary>Scrive il tipo di sincronizzazione del servizio.</summary>
	bool ImpostaTipo(string tipo);

	/// <summary>Lo scarto dal server indicato, in secondi; null se non esce un numero.</summary>
	double? ScartoDalServer(string server);

	/// <summary>Zona e se si imposta da sola.</summary>
	(string Nome, bool FusoAutomatico) Fuso();

	/// <summary>
	/// Asks the service to sync now; the result is the command's outcome.
	/// </summary>
	EsitoComando Risincronizza();

	void Aspetta(int millisecondi);

	/// <summary>
	/// Fallback: reports exit code 0, as if the configuration update worked.
	/// </summary>
	EsitoComando AggiornaConfigurazione() => new() { Codice = 0 };

	/// <summary>
	/// Fallback: code -1 and not started, so callers see the registration as not done.
	/// </summary>
	EsitoComando Registra() => new() { Codice = -1, Avviato = false };

	/// <summary>
	/// Fallback: the clock is never set and false is returned.
	/// </summary>
	bool ImpostaOraUtc(System.DateTime utc) => false;

	/// <summary>Il limite massimo di correzione in millisecondi, se il computer ne ha uno scritto.</summary>
	int? LimiteCorrezione() => null;

	/// <summary>Gli ultimi cambi d'ora, al più degli ultimi giorni indicati. Null se non si possono
	/// leggere.</summary>
	List<CambioOra>? CambiDOra(int giorni) => null;

	/// <summary>Se il computer è di un'organizzazione, null se non si è potuto leggere.</summary>
	bool? PcGestito() => false;
}
